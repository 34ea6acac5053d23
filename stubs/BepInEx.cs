/*
 * Stand-in for the BepInEx loader: the plug-in attribute, BaseUnityPlugin with its Logger and
 * Config, a ConfigFile kept at BepInEx/config/<GUID>.cfg under the working directory, and the log
 * source that writes "[Info   :Name] message" lines to the console. The loader loads a plug-in by
 * adding its class to a GameObject; the constructor sets up Logger and Config, then Awake runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        /// <summary>
        /// The stub roots these paths in the working directory, unlike BepInEx, which roots its
        /// paths at the game's folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string CachePath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "cache");
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// The stub has three levels only, unlike BepInEx, whose LogLevel is a flags enum that also has
    /// None, Fatal, Message, Debug and All.
    /// </summary>
    public enum LogLevel { Error, Warning, Info }

    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// The stub does not check that minValue is below maxValue, unlike BepInEx, which throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly T defaultValue;
        T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
            this.defaultValue = defaultValue;
            Value = defaultValue;
        }

        /// <summary>Clamped to the entry's acceptable values on every write.</summary>
        public T Value
        {
            get => value;
            // The stub clamps the value but does not save it, unlike BepInEx, where setting Value
            // raises SettingChanged and, with SaveOnConfigSet on by default, writes the file.
            set => this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object DefaultValue => defaultValue;
    }

    /// <summary>
    /// Reads the values a user wrote as "Key = Value" under "[Section]". When an entry is bound that
    /// the file lacks, the file is written again with every entry's description and default; lines
    /// of entries not bound yet are kept.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    written[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>An entry bound before is handed back as it is.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var bound = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return bound;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (written.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { Console.WriteLine($"[Warning:BepInEx] {section}.{key}: '{text}' is not a {typeof(T).Name}, default used"); }
            }
            else
            {
                written[(section, key)] = Text(entry.Value);
                // The stub writes the file only when the file lacks the key, unlike BepInEx, which
                // saves after every new bind while SaveOnConfigSet is on.
                Save();
            }
            return entry;
        }

        static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            var bound = entries.ToDictionary(e => (e.Section, e.Key));
            var sb = new StringBuilder();
            foreach (var section in written.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (var ((s, key), text) in written.Where(w => w.Key.Item1 == section))
                {
                    if (bound.TryGetValue((s, key), out var e))
                    {
                        sb.AppendLine("## " + e.Description.Description);
                        sb.AppendLine($"# Setting type: {e.DefaultValue.GetType().Name}");
                        sb.AppendLine("# Default value: " + Text(e.DefaultValue));
                        if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    }
                    sb.AppendLine($"{key} = {text}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
