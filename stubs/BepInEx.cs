// Stand-in for BepInEx 5, the game's plug-in loader: attributes, the base plug-in class with what the
// chainloader gives it (log, settings in memory, plug-in info), and keyboard shortcuts.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// This stub drops the arguments. In BepInEx the chainloader reads them to load
        /// dependencies first and to skip a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // What the chainloader does for each plug-in it loads.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            // Here settings live only in memory, start from their defaults each time and keep no
            // description. BepInEx binds them to a .cfg file in its config folder and saves
            // changes there.
            Config = new ConfigFile();
            Info = new PluginInfo { Instance = this, Location = GetType().Assembly.Location };
            Chainloader.PluginInfos[meta.GUID] = Info;
        }

        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
        public PluginInfo Info { get; private set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name)
        {
            _name = name;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine(string.Format("[{0,-7}:{1}] {2}", level, _name, data));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            object entry;
            if (!_entries.TryGetValue(section + "." + key, out entry))
            {
                _entries[section + "." + key] = entry = new ConfigEntry<T>(defaultValue, configDescription.AcceptableValues);
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    // A value outside the list becomes the list's first value, as in BepInEx.
    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            _values = acceptableValues;
        }

        public override object Clamp(object value)
        {
            return Array.IndexOf(_values, (T)value) >= 0 ? value : _values[0];
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _acceptable;
        private T _value;

        internal ConfigEntry(T defaultValue, AcceptableValueBase acceptable)
        {
            _acceptable = acceptable;
            Value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set { _value = _acceptable == null ? value : (T)_acceptable.Clamp(value); }
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; private set; }

        // True in the frame the key went down.
        public bool IsDown()
        {
            // Unlike BepInEx, this stub has no modifier keys, so only the main key is checked.
            return Input.GetKeyDown(MainKey);
        }

        public override string ToString()
        {
            return MainKey.ToString();
        }
    }
}
