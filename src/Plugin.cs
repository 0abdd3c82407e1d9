/*
 * Entry point of the plugin. Awake sets up logging, loads external language files, binds the
 * settings and applies only the SortGuardPatches. Update turns a hotkey press into one run of the
 * StorageSortRunner.Run coroutine, and only the host can start it. While
 * StorageSortRunner.IsSorting is true, the patches stop the game's own storage placement so it
 * cannot work against the sort.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace StorageSorter
{
    // Supermarket Together: host-only storage organiser.
    //
    // Sorts the boxes already in storage so that boxes of one product sit next to each other,
    // optionally topping up partially filled boxes of the same product until each box holds its
    // per-box limit. The total number of items never changes.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.renrarix.supermarkettogether.orderandorganize",
        BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "privevio.supermarkettogether.storagesorter";
        public const string PluginName = "StorageSorter";
        public const string PluginVersion = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;

        internal static ConfigEntry<KeyboardShortcut> SortHotkey;
        internal static ConfigEntry<bool> MergeBoxes;
        internal static ConfigEntry<bool> UseCategoryShelves;
        internal static ConfigEntry<string> Language;

        private Harmony _harmony;
        /// <summary>
        /// Starts far in the past, so the first press is never blocked by the two-second cooldown.
        /// </summary>
        private float _lastSortTime = -999f;

        private void Awake()
        {
            // Assigned first, because Loc.LoadExternal already writes to Plugin.Log.
            Log = Logger;

            // external language files: <plugin dir>/lang/<code>.txt
            Loc.LoadExternal(Path.GetDirectoryName(Info.Location));

            SortHotkey = Config.Bind("General", "SortHotkey", new KeyboardShortcut(KeyCode.F9),
                "Key that sorts the storage (host only).\n倉庫の並び替えを実行するキー（ホストのみ）。");
            MergeBoxes = Config.Bind("General", "MergeBoxes", true,
                "Combine partially filled boxes of the same product up to the per-box limit. The total item count never changes.\n" +
                "同じ商品で中身が中途半端な箱を、1箱の上限まで寄せてまとめます。商品の総数は変わりません。");
            UseCategoryShelves = Config.Bind("General", "UseCategoryShelves", true,
                "Fill shelves that have an OrderAndOrganize category with that category first.\n" +
                "OrderAndOrganize でカテゴリを設定した棚に、そのカテゴリの商品を優先して入れます。");
            // Loc.LoadExternal has to run before this, because the allowed values are fixed from
            // Loc.Available at bind time. Languages from lang files then show up as choices.
            Language = Config.Bind("General", "Language", "Auto", new ConfigDescription(
                "Message language. Auto = Japanese if the game is in Japanese, otherwise English. Add more languages as lang/<code>.txt in the plugin folder.\n" +
                "メッセージの言語。Auto = ゲームが日本語なら日本語、それ以外は英語。",
                new AcceptableValueList<string>(new[] { Loc.Auto }.Concat(Loc.Available).ToArray())));

            _harmony = new Harmony(PluginGuid);
            // Patches only the methods declared in SortGuardPatches.
            _harmony.PatchAll(typeof(SortGuardPatches));

            Log.LogInfo(string.Format("{0} {1} loaded. Hotkey: {2}", PluginName, PluginVersion, SortHotkey.Value));
        }

        private void OnDestroy()
        {
            // Removes only the patches made under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
        }

        private void Update()
        {
            if (!SortHotkey.Value.IsDown())
            {
                return;
            }
            // Ignore the keystroke while the mouse is free (chat window open, menu, loading
            // screen...).
            if (Cursor.lockState != CursorLockMode.Locked)
            {
                return;
            }
            // A press is ignored while a sort runs, or within two seconds of the last start.
            // Unscaled time keeps the cooldown independent of the game's time scale.
            if (StorageSortRunner.IsSorting || Time.unscaledTime - _lastSortTime < 2f)
            {
                return;
            }
            // The press is ignored silently until the game's managers and storage object exist.
            if (NPC_Manager.Instance == null || ProductListing.Instance == null ||
                NPC_Manager.Instance.storageOBJ == null)
            {
                return;
            }
            // Clients get a message instead, and only the server ever runs the sort.
            if (!Mirror.NetworkServer.active)
            {
                Notifier.Show(Loc.T("host_only"));
                return;
            }

            // The cooldown starts only when a sort is really launched. Rejected presses do not
            // reset it.
            _lastSortTime = Time.unscaledTime;
            StartCoroutine(StorageSortRunner.Run());
        }
    }

    // While a sort is running the game's own storage placement is suppressed:
    //  - GetFreeStorageRow / GetStorageRowWithBoxToMerge report no row
    //  - GetStorageBox / BoxItemFromStorageTray are skipped
    [HarmonyPatch]
    internal static class SortGuardPatches
    {
        /// <summary>
        /// Runs after other postfixes, so its -1 ("no row") is the final result while sorting.
        /// </summary>
        [HarmonyPatch(typeof(NPC_Manager), "GetFreeStorageRow")]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void FreeRowPostfix(ref int __result)
        {
            if (StorageSortRunner.IsSorting)
            {
                __result = -1;
            }
        }

        [HarmonyPatch(typeof(NPC_Manager), "GetStorageRowWithBoxToMerge")]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void MergeRowPostfix(ref int __result)
        {
            if (StorageSortRunner.IsSorting)
            {
                __result = -1;
            }
        }

        /// <summary>
        /// Returning false skips the original method. Running first lets these prefixes stop the
        /// call before other prefixes act on it.
        /// </summary>
        [HarmonyPatch(typeof(Data_Container), "GetStorageBox")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool GetStorageBoxPrefix()
        {
            return !StorageSortRunner.IsSorting;
        }

        [HarmonyPatch(typeof(Data_Container), "BoxItemFromStorageTray")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool TrayPrefix()
        {
            return !StorageSortRunner.IsSorting;
        }
    }
}
