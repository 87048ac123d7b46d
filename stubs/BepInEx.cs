// Stand-in for BepInEx: the plug-in attributes, the config file under BepInEx/config in the working folder, and
// the chainloader, which creates a plug-in on a game object of its own. Also HarmonyX's UnpatchSelf, which
// Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
    }

    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static BaseUnityPlugin LoadPlugin(string assemblyPath)
        {
            Type type = Assembly.LoadFrom(assemblyPath).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            return (BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile(string configPath)
    {
        private static readonly JsonSerializerOptions Json = new() { IgnoreReadOnlyProperties = true };

        private readonly string[] m_saved = File.Exists(configPath) ? File.ReadAllLines(configPath) : [];
        private readonly List<(string Section, Func<string> Text)> m_entries = [];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string saved = m_saved.SkipWhile(line => line != $"[{section}]").Skip(1).TakeWhile(line => !line.StartsWith("["))
                .FirstOrDefault(line => line.StartsWith(key + " ="));
            // Values are read and written as JSON, so strings are quoted, unlike BepInEx's own
            // format; binding a key again adds a second entry, where BepInEx returns the first.
            ConfigEntry<T> entry = new() { Value = saved == null ? defaultValue : JsonSerializer.Deserialize<T>(saved.Substring(key.Length + 2), Json) };
            m_entries.Add((section, () => $"## {description}\n{key} = {JsonSerializer.Serialize(entry.Value, Json)}\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            File.WriteAllText(configPath, string.Concat(m_entries.GroupBy(e => e.Section, e => e.Text)
                .Select(s => $"[{s.Key}]\n\n" + string.Join("\n", s.Select(text => text())))));
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only stores it; in BepInEx it also raises SettingChanged and by default
        /// saves the file.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
