// Stand-in for BepInEx (the plug-in loader): the plug-in base class with its config file and logger,
// written from what the mod and its plug-in class call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The loader creates the plug-in as a component: Config is BepInEx/config/&lt;GUID&gt;.cfg under the working folder.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// An ini-style file: Bind reads a value the file holds, then writes the file anew with every entry bound so far,
    /// its description as "## " lines, so that the user can edit it and run again.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fromFile = new Dictionary<string, string>();
        private readonly List<KeyValuePair<string, Func<string>>> _entries = new List<KeyValuePair<string, Func<string>>>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _fromFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_fromFile.TryGetValue(section + "\n" + key, out string text))
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

            ConfigEntry<T> entry = new ConfigEntry<T> { Value = value };
            _entries.Add(new KeyValuePair<string, Func<string>>(section, () =>
                "## " + description.Replace("\n", "\n## ") + "\n" + key + " = " +
                Convert.ToString(entry.Value, CultureInfo.InvariantCulture) + "\n"));
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (KeyValuePair<string, Func<string>> entry in _entries)
                if (!sections.Contains(entry.Key)) sections.Add(entry.Key);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (KeyValuePair<string, Func<string>> entry in _entries)
                    if (entry.Key == section) text.Append(entry.Value()).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Message,
        Info
    }

    /// <summary>Prints each message on the console with its level and source.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + level + ": " + _sourceName + "] " + data);
        }
    }
}
