// Stands in for the mod loader's plug-in base class, attributes, config files and log sources.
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
        /// <summary>
        /// The version argument is dropped in this stub, whereas the mod loader's attribute keeps
        /// it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        // The example host loads this plug-in alone, so nothing reads the dependency.
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The config file and the log source are named by the class's BepInPlugin attribute.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // This path is relative to the working directory, while the mod loader puts the file
            // in its own config folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    // A plain text file: [Section] headers, each entry's description as a comment, then `Key = value`.
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<(string section, string key, string description, Func<string> value)> entries =
            new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        // A value already in the file is read back; the file is saved with the new entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry in this stub, where the
            // mod loader's ConfigFile returns the entry already bound.
            var entry = new ConfigEntry<T>(this, stored.TryGetValue(section + "." + key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue);
            entries.Add((section, key, description, () => Format(entry.Value)));
            Save();
            return entry;
        }

        static string Format(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var e in section)
                    text.Append("\n## ").Append(e.description).Append('\n').Append(e.key).Append(" = ").Append(e.value()).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        // Setting the value saves the file.
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Lines go straight to standard output here, not through the mod loader's log listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
    }
}
