// Stand-in for BepInEx, the plug-in loader of the game: plug-in attributes, the chainloader's
// plug-in table, a console logger, and config files under <BepInExRootPath>/config. Not the
// loader itself: the host registers and starts plug-ins (see example/).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable: the host points it at the folder it runs in.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        private BepInPlugin Metadata
        {
            get { return (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)); }
        }

        public ConfigFile Config
        {
            get
            {
                // Made lazily on first use in this stub; BepInEx creates a plug-in's config file
                // when the plug-in is constructed.
                return config ?? (config = new ConfigFile(
                    Path.Combine(Paths.BepInExRootPath, "config", Metadata.GUID + ".cfg")));
            }
        }

        protected ManualLogSource Logger { get { return logger ?? (logger = new ManualLogSource(Metadata.Name)); } }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        /// <summary>
        /// This stub writes straight to the console; the real ManualLogSource hands each entry to
        /// BepInEx's log listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check here; BepInEx throws when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file) { this.file = file; }

        /// <summary>
        /// Setting a value clamps it to the acceptable range and saves the file.
        /// </summary>
        public T Value
        {
            get { return value; }
            // This stub saves the file on every set, even when the value is unchanged, and raises
            // no SettingChanged event, unlike BepInEx, which does nothing for an unchanged value.
            set
            {
                object clamped = Description?.AcceptableValues?.Clamp(value) ?? value;
                this.value = (T)clamped;
                file.Save();
            }
        }

        internal override string Text
        {
            get { return Convert.ToString(value, CultureInfo.InvariantCulture); }
            set { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// An ini-like file of [Section] headers and "Key = value" lines. Values already in the file
    /// win over defaults when bound, and every change rewrites the file.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && equals > 0)
                    saved[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (var existing in entries)
                if (existing.Section == section && existing.Key == key)
                    return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription };
            entries.Add(entry);
            entry.Value = defaultValue;
            if (saved.TryGetValue(section + "/" + key, out string text))
            {
                try { entry.Text = text; }
                catch (FormatException) { }
            }
            return entry;
        }

        internal void Save()
        {
            var lines = new List<string>();
            string section = null;
            foreach (var entry in entries)
            {
                if (entry.Section != section)
                    lines.Add((section == null ? "" : Environment.NewLine) + "[" + (section = entry.Section) + "]");
                if (entry.Description?.Description != null)
                    lines.Add("## " + entry.Description.Description);
                lines.Add(entry.Key + " = " + entry.Text);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// The Harmony that ships with BepInEx also has UnpatchSelf; Lib.Harmony spells it UnpatchAll(Id).
    /// </summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
