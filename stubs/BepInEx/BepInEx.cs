// Stand-in for BepInEx 5 (BepInEx.dll), the mod loader that starts the plug-in in the game. It
// holds the config in memory and writes log lines to the console; the host (example/) plays the
// loader's part by adding the plug-in component to a GameObject.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, object defaultValue) { Definition = definition; DefaultValue = defaultValue; }
        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;
        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Sets the value from its text form, as a config file or menu would.</summary>
        public void SetSerializedValue(string value)
        {
            var type = BoxedValue.GetType();
            BoxedValue = type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue) : base(definition, defaultValue) { _value = defaultValue; }

        /// <summary>Raises SettingChanged when the value changes.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public IEnumerable<ConfigEntryBase> Entries => _entries;

        /// <summary>
        /// Unlike BepInEx, which keeps the description with the entry and saves it with the value
        /// to a .cfg file, this Bind drops the description.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in _entries)
                if (e.Definition.Section == section && e.Definition.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue);
            _entries.Add(entry);
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// BepInEx passes log lines to its registered listeners, such as the console and the log
        /// file; this one writes straight to the console.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
