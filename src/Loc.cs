/*
 * Turns message keys into text in the chosen language. The tables start with the built-in English
 * and Japanese entries, and files from the plugin's lang folder are merged into them. Current
 * works out the language code again on every call. T looks the key up in that language, then in
 * English, then falls back to the key itself, and formats the text with the given arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace StorageSorter
{
    // Message tables. Built-in English and Japanese; more languages can be added as
    // lang/<code>.txt files ("key = value" per line, '#' starts a comment line).
    internal static class Loc
    {
        /// <summary>
        /// Compared case-insensitively in Current. Plugin also puts it first in the allowed values
        /// of the Language setting.
        /// </summary>
        public const string Auto = "Auto";
        public const string Fallback = "en";

        /// <summary>
        /// Language codes are matched case-insensitively, so a file named JA.txt merges into "ja".
        /// Keys inside each table are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["en"] = new Dictionary<string, string>
                {
                    ["host_only"] = "Only the host can sort the storage.",
                    ["no_shelves"] = "No storage shelves found.",
                    ["aborted"] = "Storage sort aborted (check the BepInEx log).",
                    ["already_sorted"] = "Storage is already sorted.",
                    ["error"] = "An error occurred while sorting the storage (check the BepInEx log).",
                    ["sorted"] = "Storage sorted{1}: {0} slot(s) updated{2}",
                    ["sorted.category"] = " (category shelves first)",
                    ["sorted.merged"] = ", boxes {0} → {1}",
                    ["lost"] = "Warning: {0} box(es) could not be placed. Check the BepInEx log.",
                },
                ["ja"] = new Dictionary<string, string>
                {
                    ["host_only"] = "倉庫の並び替えはホストのみ実行できます。",
                    ["no_shelves"] = "倉庫の棚が見つかりません。",
                    ["aborted"] = "倉庫の並び替えを中止しました（BepInExのログを確認してください）。",
                    ["already_sorted"] = "倉庫はすでに整理されています。",
                    ["error"] = "倉庫の並び替え中にエラーが発生しました（BepInExのログを確認してください）。",
                    ["sorted"] = "倉庫を並び替えました{1}: {0} スロット更新{2}",
                    ["sorted.category"] = "（カテゴリ棚優先）",
                    ["sorted.merged"] = "、箱 {0}→{1}",
                    ["lost"] = "注意: {0} 箱を配置できませんでした。BepInExのログを確認してください。",
                },
            };

        public static IEnumerable<string> Available
        {
            // Plugin reads this once, when it binds the Language setting, so only tables loaded by
            // then appear as choices.
            get { return Tables.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase); }
        }

        public static void LoadExternal(string pluginDir)
        {
            string dir = Path.Combine(pluginDir, "lang");
            // Having no lang folder is normal, and nothing is loaded in that case.
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(dir, "*.txt"))
            {
                string code = Path.GetFileNameWithoutExtension(file);
                // Files whose names start with an underscore are skipped.
                if (code.StartsWith("_") || code.Length == 0)
                {
                    continue;
                }
                try
                {
                    Dictionary<string, string> table;
                    // An existing table, built-in ones included, is extended in place. Keys in the
                    // file replace built-in text, and keys the file lacks keep their built-in
                    // text.
                    if (!Tables.TryGetValue(code, out table))
                    {
                        Tables[code] = table = new Dictionary<string, string>();
                    }
                    int entries = 0;
                    foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#"))
                        {
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        // Skips lines with no '=' and lines with nothing before it, for example "=
                        // text".
                        if (eq <= 0)
                        {
                            continue;
                        }
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        // One pair of surrounding double quotes is removed, so padding can be
                        // kept. For example, `x = " ok "` stores " ok ".
                        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                        {
                            value = value.Substring(1, value.Length - 2);
                        }
                        // A literal backslash-n becomes a line break. A repeated key overwrites
                        // the earlier one, but both lines count toward entries.
                        table[key] = value.Replace("\\n", "\n");
                        entries++;
                    }
                    Plugin.Log.LogInfo(string.Format("Loaded language file '{0}' ({1} entries).", code, entries));
                }
                catch (Exception e)
                {
                    // A file that cannot be read is logged and skipped, and the remaining files
                    // still load.
                    Plugin.Log.LogWarning("Could not read language file " + file + ": " + e.Message);
                }
            }
        }

        public static string Current
        {
            get
            {
                // Language is null until Plugin binds it, and this is then treated as Auto.
                string setting = Plugin.Language?.Value ?? Auto;
                // A setting is honoured only if a table with that code exists. An unknown code
                // falls through to auto-detection rather than straight to English.
                if (!string.Equals(setting, Auto, StringComparison.OrdinalIgnoreCase) && Tables.ContainsKey(setting))
                {
                    return setting;
                }
                return GameIsJapanese() ? "ja" : Fallback;
            }
        }

        /// <summary>
        /// For example, T("lost", 3) in English gives "Warning: 3 box(es) could not be placed…". A
        /// missing key returns the key string itself.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            string text = null;
            Dictionary<string, string> table;
            if (Tables.TryGetValue(Current, out table))
            {
                table.TryGetValue(key, out text);
            }
            if (text == null)
            {
                Tables[Fallback].TryGetValue(key, out text);
            }
            if (text == null)
            {
                return key;
            }
            // Without arguments the text is returned unformatted, so braces stay as they are.
            if (args == null || args.Length == 0)
            {
                return text;
            }
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                // A translation whose placeholders don't match the arguments, such as {3} with one
                // argument, is shown unformatted instead of throwing.
                return text;
            }
        }

        // Looks for kana in the game's own translation table; falls back to the system language.
        private static bool GameIsJapanese()
        {
            var manager = LocalizationManager.instance;
            if (manager == null || manager.LocalizationDictionary == null || manager.LocalizationDictionary.Count == 0)
            {
                // Without the game's translation table, the operating system's language decides.
                return Application.systemLanguage == SystemLanguage.Japanese;
            }
            int scanned = 0;
            foreach (string value in manager.LocalizationDictionary.Values)
            {
                // U+3040 to U+30FF covers the Hiragana and Katakana blocks.
                if (value != null && value.Any(c => c >= '\u3040' && c <= '\u30FF'))
                {
                    return true;
                }
                // At most 300 values are checked. If none contains kana the result is false, and
                // the system language is not consulted.
                if (++scanned >= 300)
                {
                    break;
                }
            }
            return false;
        }
    }
}
