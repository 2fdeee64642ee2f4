// Stands in for the BepInEx mod loader's plug-in API: the plug-in attribute, its base class, config file and log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx passes each entry to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // One plug-in's settings file: key = value lines under [section] headers.
    public sealed class ConfigFile(string path)
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            // The file is read again on every Bind here; BepInEx loads it once and keeps its
            // entries in memory.
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            string? current = null, text = null;
            foreach (var line in lines.Select(line => line.Trim()))
            {
                if (line.StartsWith('['))
                {
                    current = line;
                }
                else if (current == $"[{section}]" && !line.StartsWith('#') && line.Split('=', 2) is [var name, var rest] && name.Trim() == key)
                {
                    text = rest.Trim();
                }
            }
            var value = defaultValue;
            if (text != null)
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            else
            {
                // A missing setting is written with its default, so the user finds it to edit.
                var header = lines.FindIndex(line => line.Trim() == $"[{section}]");
                if (header < 0)
                {
                    lines.AddRange(new[] { "", $"[{section}]" });
                    header = lines.Count - 1;
                }
                lines.InsertRange(header + 1, new[]
                {
                    "",
                    $"## {configDescription?.Description}",
                    $"{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}",
                });
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllLines(path, lines);
            }
            return new ConfigEntry<T>(configDescription?.AcceptableValues is { } range ? (T)range.Clamp(value!) : value);
        }
    }

    public sealed class ConfigEntry<T>(T value)
    {
        /// <summary>
        /// Read-only in this stub, unlike BepInEx, whose ConfigEntry.Value can be set and then
        /// saved.
        /// </summary>
        public T Value { get; } = value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
