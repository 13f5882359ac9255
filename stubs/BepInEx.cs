// Stand-in for BepInEx 5: the plug-in attributes, BaseUnityPlugin with its Config and Logger, the
// plug-in's config file under BepInEx/config in the current folder, and the log source.
using System;
using System.Collections.Generic;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        // The chain loader's start order; here the host's part adds the plug-ins in that order.
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), $"{info.Name} v{info.Version}");
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Read-only here and without a SettingChanged event; in BepInEx, Value has a setter that
        /// raises SettingChanged and can save the file.
        /// </summary>
        public T Value { get; }
    }

    // Reads what the user wrote in the file; each Bind writes the file back with the defaults of
    // entries it lacked, keeping entries no plug-in has bound yet.
    public sealed class ConfigFile
    {
        private readonly string _owner;
        private readonly Dictionary<(string Section, string Key), string> _values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), (string Description, string Default)> _bound = new Dictionary<(string, string), (string, string)>();

        public ConfigFile(string configPath, string owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
            if (!File.Exists(ConfigFilePath)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(text => text.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    _values[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!_values.TryGetValue((section, key), out var written)) _values[(section, key)] = written = Format(defaultValue);
            _bound[(section, key)] = (description, Format(defaultValue));
            Save();
            // A new entry comes back on every call, and a written value that does not convert
            // throws; BepInEx returns the entry already bound for that section and key, and on an
            // unreadable value logs a warning and keeps the default.
            return new ConfigEntry<T>((T)Convert.ChangeType(written, typeof(T), CultureInfo.InvariantCulture));
        }

        private static string Format(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            var text = new StringBuilder($"## Settings file was created by plugin {_owner}\n");
            foreach (var section in _values.Keys.GroupBy(entry => entry.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.Append($"\n[{section.Key}]\n");
                foreach (var entry in section)
                {
                    if (_bound.TryGetValue(entry, out var bound)) text.Append($"\n## {bound.Description}\n# Default value: {bound.Default}\n");
                    text.Append($"{entry.Key} = {_values[entry]}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console; in BepInEx a source raises LogEvent and the registered
        /// listeners write it.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
