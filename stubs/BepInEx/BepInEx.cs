// Stand-in for the BepInEx mod loader (not available here): the plug-in attributes, BaseUnityPlugin
// with its Logger and Config, and a config file in BepInEx's "[Section]" / "Key = Value" layout.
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
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    /// <summary>Where BepInEx keeps its files; a host sets the config folder before loading plug-ins.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEventArgs(object data, LogLevel level, ManualLogSource source) : EventArgs
    {
        public object Data { get; } = data;
        public LogLevel Level { get; } = level;
        public ManualLogSource Source { get; } = source;
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    /// <summary>Every source's lines pass through here on their way to the console.</summary>
    public static class Logger
    {
        public static event EventHandler<LogEventArgs> Listeners;
        internal static void Write(LogEventArgs line)
        {
            Console.WriteLine(line);
            Listeners?.Invoke(line.Source, line);
        }
    }

    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void Log(LogLevel level, object data) => Logger.Write(new LogEventArgs(data, level, this));
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
    }

    public abstract class ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, string description)
    {
        public ConfigDefinition Definition { get; } = definition;
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public string Description { get; } = description;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
        : ConfigEntryBase(definition, typeof(T), defaultValue, description)
    {
        T value = defaultValue;

        public T Value
        {
            get => value;
            // Every set saves the whole file, even when the new value equals the old one, and no
            // SettingChanged event is raised; BepInEx returns early on an unchanged value and
            // raises SettingChanged when the value changes.
            set
            {
                this.value = value;
                file.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>The settings of one plug-in, kept in its .cfg file.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = [];
        readonly Dictionary<(string, string), string> saved = [];

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (line.Length > 0 && !line.StartsWith('#') && line.IndexOf('=') is int at and > 0)
                    saved[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        /// <summary>A setting under its section and key: the saved value when the file has one, else the default, written back.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> known) return known;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            entries.Add(entry);
            if (saved.TryGetValue((section, key), out string text))
            {
                try { entry.BoxedValue = Parse(text, typeof(T)); }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
            }
            Save();
            return entry;
        }

        static object Parse(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Writes every bound setting, with the saved lines that no setting has claimed kept as they were.</summary>
        public void Save()
        {
            var lines = new Dictionary<string, List<string>>();
            List<string> Section(string name) => lines.TryGetValue(name, out var s) ? s : lines[name] = [];
            foreach (ConfigEntryBase e in entries)
            {
                Section(e.Definition.Section).AddRange([
                    .. e.Description is null ? Array.Empty<string>() : ["## " + e.Description],
                    "# Setting type: " + e.SettingType.Name,
                    "# Default value: " + Format(e.DefaultValue),
                    $"{e.Definition.Key} = {Format(e.BoxedValue)}", ""]);
            }
            foreach (var ((section, key), text) in saved)
                if (!entries.Any(e => e.Definition.Section == section && e.Definition.Key == key))
                    Section(section).AddRange([$"{key} = {text}", ""]);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllLines(ConfigFilePath, lines.OrderBy(s => s.Key).SelectMany(s => new[] { $"[{s.Key}]", "" }.Concat(s.Value)));
        }
    }
}
