// Stand-in of the BepInEx mod loader for the Coastal Fishing mod: not the real loader.
// A plug-in gets its Logger, its Config (BepInEx/config/<GUID>.cfg under the working folder) and Info.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public sealed class ManualLogSource
    {
        /// <summary>Stand-in only: every line logged since the start, as printed.</summary>
        public static readonly List<string> Lines = new();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}: {SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither writes the file nor raises an event, unlike BepInEx, whose
        /// ConfigEntry raises SettingChanged and saves when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: Bind writes a missing entry with its description and default and returns what the file holds.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (_read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            // Binding the same section and key twice adds a second entry, and Save then writes the
            // key twice; BepInEx returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using var w = new StreamWriter(_path);
            w.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            w.WriteLine($"## Plugin GUID: {_owner.GUID}");
            // Only bound entries are written, so a key read from the file but never bound is
            // dropped on the next Save; BepInEx keeps such orphaned entries.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine();
                w.WriteLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    w.WriteLine();
                    w.WriteLine($"## {e.Description}");
                    w.WriteLine($"# Setting type: {e.DefaultValue.GetType().Name}");
                    w.WriteLine($"# Default value: {Text(e.DefaultValue)}");
                    w.WriteLine($"{e.Key} = {Text(e.BoxedValue)}");
                }
            }
        }
    }
}
