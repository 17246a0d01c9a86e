// Stand-in for BepInEx, the mod loader: the plugin base class with its logger and config file,
// the plugin attributes, and config entries bound in memory with their acceptable ranges.
// Also holds the stand-ins for LethalLib's prefab and item registration and Dissonance's voice
// chat component, which the host's other mods supply.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string Name { get; }
        /// <summary>
        /// GUID and Version are dropped in this stub; BepInEx's attribute keeps all three as
        /// properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        /// <summary>
        /// Held only in memory here; BepInEx backs the plugin's ConfigFile with a .cfg file named
        /// after the plugin GUID.
        /// </summary>
        public ConfigFile Config { get; } = new ConfigFile();
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // Without the attribute this stub falls back to the type name, where BepInEx throws
            // instead.
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        /// <summary>
        /// Prints straight to the console, whereas BepInEx passes each message to its registered
        /// log listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            entries[(section, key)] = entry;
            return entry;
        }
    }

    public abstract class ConfigEntryBase { }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly AcceptableValueBase range;
        T value;
        internal ConfigEntry(T defaultValue, ConfigDescription description) { range = description?.AcceptableValues; Value = defaultValue; }
        public T Value
        {
            get => value;
            // Setting a value raises no SettingChanged event in this stub, unlike BepInEx's
            // ConfigEntry.
            set => this.value = range != null ? (T)range.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// An inactive template outside any scene, with a NetworkObject, ready to be instantiated.
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.prefab = true;
            prefab.SetActive(false);
            prefab.AddComponent<Unity.Netcode.NetworkObject>();
            Prefabs.Add(prefab);
            return prefab;
        }
    }

    /// Registered items join the game's item list when a round object wakes, or at once if one is up.
    public static class Items
    {
        public static readonly List<Item> Registered = new List<Item>();
        static Items()
        {
            new HarmonyLib.Harmony("stand-in.lethallib.items").Patch(HarmonyLib.AccessTools.Method(typeof(StartOfRound), "Awake"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(Items), nameof(AddAll)));
        }
        public static void RegisterItem(Item item)
        {
            if (!Registered.Contains(item)) Registered.Add(item);
            if (StartOfRound.Instance != null) AddAll(StartOfRound.Instance);
        }
        static void AddAll(StartOfRound __instance)
        {
            foreach (var item in Registered) if (!__instance.allItemsList.itemsList.Contains(item)) __instance.allItemsList.itemsList.Add(item);
        }
    }
}

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        bool muted;
        public bool IsMuted
        {
            get => muted;
            [MethodImpl(MethodImplOptions.NoInlining)] set => muted = value;
        }
    }
}
