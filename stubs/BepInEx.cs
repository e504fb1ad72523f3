/*
 * Small replacement for the mod loader's API (BepInEx), which is not on this machine: the plug-in
 * attribute, the plug-in base class, the config file with its entries, descriptions and ranges,
 * and the log source. The config file is plain text, "[Section]" headers and "Key = value" lines
 * under "#" comments; values already in the file are read back when their key is bound, and keys
 * not bound yet are kept when the file is written again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Names a plug-in class to the loader by its unique id, display name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Base of every plug-in: its config file is BepInEx/config/&lt;GUID&gt;.cfg under the working
    /// folder and its log source carries the plug-in's name, both taken from its BepInPlugin.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One settings file; binding a section and key gives one shared entry for that pair.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>
        /// Values read from the file whose keys are not bound yet, in file order.
        /// </summary>
        private readonly List<(string Section, string Key, string Value)> _unbound = new List<(string Section, string Key, string Value)>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    _unbound.Add((section, line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()));
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (ConfigEntryBase existing in _entries)
            {
                if (existing.Section == section && existing.Key == key)
                {
                    return (ConfigEntry<T>)existing;
                }
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            for (int i = 0; i < _unbound.Count; i++)
            {
                if (_unbound[i].Section == section && _unbound[i].Key == key)
                {
                    entry.SetSerializedValue(_unbound[i].Value);
                    _unbound.RemoveAt(i);
                    break;
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes every entry under its section, each with its description, default and range, and
        /// keeps the values of keys that are not bound yet.
        /// </summary>
        public void Save()
        {
            var sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries)
            {
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            }
            foreach (var value in _unbound)
            {
                if (!sections.Contains(value.Section)) sections.Add(value.Section);
            }

            var text = new StringBuilder();
            foreach (string section in sections)
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Section != section) continue;
                    text.AppendLine($"# {entry.Description.Description}");
                    text.AppendLine($"# Default: {entry.DefaultText}");
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.AppendLine($"# Range: {entry.Description.AcceptableValues.ToDescriptionString()}");
                    }
                    text.AppendLine($"{entry.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
                foreach (var value in _unbound)
                {
                    if (value.Section == section) text.AppendLine($"{value.Key} = {value.Value}").AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    /// <summary>
    /// What every entry of a file shares, whatever the type of its value.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract string DefaultText { get; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    /// <summary>
    /// One setting; a value out of its range is clamped into it, and setting the value saves the
    /// file.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _defaultValue;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _defaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = Clamp(value);
                _file.Save();
            }
        }

        public override string DefaultText => Format(_defaultValue);

        public override string GetSerializedValue() => Format(_value);

        /// <summary>
        /// Text that does not parse as T leaves the value as it is.
        /// </summary>
        public override void SetSerializedValue(string value)
        {
            try
            {
                _value = Clamp((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
            }
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        private static string Format(T value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A setting's description and, optionally, the values it accepts.
    /// </summary>
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>
    /// The values a setting accepts; any other value is brought into them.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Accepts the values from MinValue to MaxValue, both included.
    /// </summary>
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"{MinValue} to {MaxValue}";
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log source; each message is one console line with its level and the source's name.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}
