// Stand-in for the BepInEx loader: plug-in attributes, BaseUnityPlugin, Paths and the Chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out var v);
            this.Version = v;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>Folders of the BepInEx install; the host sets the root (game folder/BepInEx).</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
                info = new PluginInfo { Metadata = meta };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Host side: registers every plug-in, then adds each as a component of the hidden manager object.</summary>
        public static void Load(params Type[] pluginTypes)
        {
            foreach (var t in pluginTypes)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                ManagerObject.hideFlags = HideFlags.HideAndDontSave;
            }
            // Plug-ins are added in the given order with no check of BepInDependency. BepInEx
            // orders them by their dependencies and skips one whose hard dependency is missing.
            foreach (var t in pluginTypes)
            {
                var info = PluginInfos[t.GetCustomAttribute<BepInPlugin>().GUID];
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(t); }
                catch (Exception e) { Log.LogError($"Error loading [{info.Metadata.Name}]: {e}"); }
            }
        }
    }
}
