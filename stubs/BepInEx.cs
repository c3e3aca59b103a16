// Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), written from what src/ and
// the host example call. Loading a plugin means adding it as a component, which runs its Awake; settings
// are kept in memory; the log goes to the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile();
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // Binding the same section and key again adds a second entry here, and Find returns
            // the first; BepInEx returns the entry already bound.
            m_entries.Add(entry);
            return entry;
        }
        /// <summary>The entry bound under that section and key, or null.</summary>
        public ConfigEntryBase Find(string section, string key)
            => m_entries.Find(entry => entry.Section == section && entry.Key == key);
        internal void OnSettingChanged(ConfigEntryBase entry) { SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry)); }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        /// <summary>Sets the value from its text, as a configuration manager does.</summary>
        public abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
        { m_file = file; Section = section; Key = key; m_value = value; Description = description; }
        public T Value
        {
            get => m_value;
            // The value is stored as given; BepInEx first clamps it to the description's
            // AcceptableValues, such as an AcceptableValueRange.
            set { if (EqualityComparer<T>.Default.Equals(m_value, value)) return; m_value = value; m_file.OnSettingChanged(this); }
        }
        public override void SetText(string text) { Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + SourceName + "] " + data); }
    }
}
