// Stand-in for BepInEx 6 (IL2CPP): the plugin attributes, the plugin base, logging and paths.
// The host side (the example, the tests) plays BepInEx: it sets Paths and calls Load.
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => (GUID, Name, Version) = (guid, name, version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }

        /// <summary>As BepInEx sets them from the game's folder.</summary>
        public static void SetGameRoot(string game)
        {
            GameRootPath = game;
            BepInExRootPath = System.IO.Path.Combine(game, "BepInEx");
            ConfigPath = System.IO.Path.Combine(BepInExRootPath, "config");
            System.IO.Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plugin's BepInEx settings file.</summary>
    public sealed class ConfigFile { }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        /// <summary>Every line logged, with its level and source (the host's to read).</summary>
        public static event Action<LogLevel, string> Logged;

        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            Logged?.Invoke(level, line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin() => Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public ManualLogSource Log { get; }
        public abstract void Load();

        /// <summary>Makes the component on a hidden object of its own, through its pointer
        /// constructor, once the type is registered.</summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour
        {
            if (!ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException($"{typeof(T).Name} is not registered in IL2CPP");
            var behaviour = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            var host = new UnityEngine.GameObject(typeof(T).Name + " host");
            behaviour.gameObject = host;
            UnityEngine.MonoBehaviour.Running.Add(behaviour);
            return behaviour;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's CreateAndPatchAll, which Lib.Harmony lacks.</summary>
    public static class HarmonyXCompatibility
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? $"harmony-auto-{Guid.NewGuid()}");
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
