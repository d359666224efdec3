// Stand-in for the BepInEx loader's plug-in API (BepInEx, BepInEx.Configuration, BepInEx.Logging),
// which no package registry serves. It does the work that the plug-in relies on, written from what
// the plug-in calls: a settings file for each plug-in, and a log on the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // A plug-in's settings live in BepInEx/config/<GUID>.cfg under the working folder, and its
        // log lines carry its name.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        // The values read from the file, by "section/key", as written there.
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        // Reads "[section]" and "key = value" lines; lines that start with # are comments.
        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()) : Enumerable.Empty<string>())
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    saved[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        // The entry holds the value saved in the file where there is one that reads as a T, else
        // the default; the file is written again with every entry bound so far.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (saved.TryGetValue(section + "/" + key, out string text))
            {
                try
                {
                    entry.SetSerialized(text);
                }
                catch (Exception error) when (error is FormatException || error is ArgumentException)
                {
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        // Each entry is written under its [section], in the order bound, after its description.
        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").Append(entry.Description.Description).Append('\n')
                        .Append(entry.Key).Append(" = ").Append(entry.GetSerialized()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;

        internal abstract string GetSerialized();

        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            Set(defaultValue);
        }

        // Setting the value keeps it within the entry's acceptable values and saves the file.
        public T Value
        {
            get { return value; }
            set
            {
                Set(value);
                file.Save();
            }
        }

        private void Set(T newValue)
        {
            value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(newValue) : newValue;
        }

        // A shortcut is written as "F1 + LeftShift"; other values in the invariant culture.
        internal override string GetSerialized()
        {
            return value is KeyboardShortcut shortcut ? shortcut.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal override void SetSerialized(string text)
        {
            Set(typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue;
        private readonly T maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        // A value below the range becomes its minimum, one above it its maximum.
        internal override object Clamp(object value)
        {
            return minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        // True in the frame in which the main key goes down while each modifier is held.
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (modifiers ?? new KeyCode[0]).All(Input.GetKey);
        }

        // The main key first, then each modifier, joined by " + ".
        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(modifiers ?? new KeyCode[0]));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        // A line on the console: "[Info   :Meterheim] message".
        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }
    }
}
