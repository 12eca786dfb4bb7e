// Small working replacement for the mod loader (namespaces BepInEx, BepInEx.Configuration, BepInEx.Logging):
// the plugin base class, its .cfg file (really read and written) and LogOutput.log (really appended).
// Not the real loader. It also adds Harmony.UnpatchSelf, which the loader's own Harmony build has and the
// served Lib.Harmony lacks.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    public static class Paths
    {
        /// <summary>Host: the game folder, the loader's root.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        // "Section\nKey" -> the text after '=' in the file as it was read.
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>The entry, holding the file's value where the file has one; binding a key again gives the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase bound = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, configDescription, defaultValue);
            string text;
            if (read.TryGetValue(section + "\n" + key, out text)) entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var file = new StringBuilder();
            // Only bound entries are written, grouped in the order they were first bound; keys
            // read from the file but never bound are lost at the next save, while BepInEx writes
            // such orphaned keys back and sorts sections by name.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                file.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                    file.Append("## ").Append(entry.Description.Description).Append('\n').Append(entry.Key).Append(" = ").Append(entry.Text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string Text { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description, T defaultValue)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            value = Clamp(defaultValue);
        }

        /// <summary>A value outside the entry's acceptable range is clamped into it; a change is saved.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                T next = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(next, this.value)) return;
                this.value = next;
                // Only the file is saved; no SettingChanged event is raised, as BepInEx does on a
                // change.
                file.Save();
            }
        }

        internal override string Text
        {
            get { return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture); }
        }

        internal override void Load(string text)
        {
            try
            {
                object parsed = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : typeof(T) == typeof(string) ? text : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = Clamp((T)parsed);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // An unreadable value keeps the default, which the next save writes back.
            }
        }

        private T Clamp(T input)
        {
            return Description.AcceptableValues == null ? input : (T)Description.AcceptableValues.Clamp(input);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair is accepted here; BepInEx's constructor throws when the minimum is not below
        /// the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        internal override object Clamp(object value)
        {
            var input = (T)value;
            return input.CompareTo(MinValue) < 0 ? MinValue : input.CompareTo(MaxValue) > 0 ? MaxValue : input;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public KeyCode MainKey { get; private set; }
        public IEnumerable<KeyCode> Modifiers { get; private set; }

        /// <summary>The main key went down this frame.</summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey); }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, and Load then keeps the default; BepInEx catches
            // the failure, logs it and returns an empty shortcut.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; private set; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogError(object data) { Log("Error  ", data); }

        /// <summary>Each line goes to the console and is appended to LogOutput.log.</summary>
        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatch
    {
        /// <summary>Removes only this instance's patches.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
