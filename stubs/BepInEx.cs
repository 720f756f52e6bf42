// Stand-in for the BepInEx 5 plug-in loader and for HarmonyX's UnpatchSelf: only the members that the plug-in and the
// start call, kept plain. Settings live in memory; the start plays the loader's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are ignored here, whereas BepInEx's BepInPlugin keeps all three as
        /// properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
        public string Name { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The dependency id and flags are discarded, whereas BepInEx keeps them and its loader
        /// orders plug-ins by them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }
    public sealed class PluginInfo { }
    public static class Paths { public static string ConfigPath { get; set; } }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)); Logger = new ManualLogSource(info.Name); }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
    }
}
namespace BepInEx.Bootstrap { public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>(); } }
namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}
namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Binding the same section and key again replaces the entry here, whereas BepInEx returns
        /// the one already bound; nothing is written to a .cfg file under Paths.ConfigPath either.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        { var entry = new ConfigEntry<T>(configDescription.AcceptableValues, defaultValue); entries[(section, key)] = entry; return entry; }
        /// <summary>
        /// The entry of that section and key, as the in-game configuration manager finds it.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => entries[(section, key)];
    }
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;
        public AcceptableValueBase AcceptableValues { get; }
    }
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => max.CompareTo(value) < 0 ? max : min.CompareTo(value) > 0 ? min : value;
    }
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Sets the value from its text in invariant culture, as the configuration file holds it.
        /// </summary>
        public abstract void SetSerializedValue(string value);
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly AcceptableValueBase range; private T value;
        internal ConfigEntry(AcceptableValueBase range, T value) { this.range = range; Value = value; }
        public T Value { get => value; set => this.value = range == null ? value : (T)range.Clamp(value); }
        public override void SetSerializedValue(string text) => Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// HarmonyX's UnpatchSelf, handed on to Lib.Harmony: removes every patch of this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
