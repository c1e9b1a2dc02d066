// Stand-in for the BepInEx 6 IL2CPP loader surface: BasePlugin (BepInEx.Unity.IL2CPP), the
// chainloader's table of loaded plug-ins, and the namespace of the interpolated log handlers
// (BepInEx.Core.Logging.Interpolation). The loader part (creating a plug-in, giving it its log and
// config, calling Load) is done by the host through IL2CPPChainloader.LoadPlugin; AddUnityComponent
// gives a plug-in's component the loader's manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The base of a BepInEx 6 IL2CPP plug-in; the loader calls Load once.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            string name = meta?.Name ?? GetType().Name;
            Log = new ManualLogSource(name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? name) + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }

    /// <summary>A loaded plug-in as the chainloader lists it.</summary>
    public class Il2CppPluginInfo
    {
        public object Instance { get; internal set; }
    }

    /// <summary>Loads IL2CPP plug-ins and keeps them by GUID.</summary>
    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, Il2CppPluginInfo> Plugins { get; } = new();

        /// <summary>Creates the plug-in, lists it under its GUID and calls its Load.</summary>
        public T LoadPlugin<T>() where T : BasePlugin, new()
        {
            var meta = typeof(T).GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{typeof(T).Name} has no BepInPlugin attribute");
            var plugin = new T();
            Plugins[meta.GUID] = new Il2CppPluginInfo { Instance = plugin };
            plugin.Load();
            return plugin;
        }

        static UnityEngine.GameObject s_manager;

        /// <summary>Adds a component of an IL2CPP-registered (here: registered now) type to the
        /// loader's manager object, which outlives every world, so it gets the game's frames.</summary>
        public static T AddUnityComponent<T>() where T : UnityEngine.Component
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<T>();
            if (s_manager == null) UnityEngine.Object.DontDestroyOnLoad(s_manager = new UnityEngine.GameObject("BepInEx_Manager"));
            return s_manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>The loader's log handler type; the plug-in's files import this namespace, but none of
    /// their log calls takes a handler.</summary>
    public ref struct BepInExLogInterpolatedStringHandler { }
}
