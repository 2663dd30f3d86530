// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin, the paths, and a
// loader (Chainloader.Load, this stand-in's own entry) that skips a plug-in whose hard dependency is
// not loaded, records its PluginInfo and creates it on a GameObject so that Unity runs its Awake.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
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
            // A malformed version string throws here; BepInEx 5 catches that and leaves Version
            // null.
            this.Version = System.Version.Parse(Version);
        }
    }

    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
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
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>The folders BepInEx works in; the root is a BepInEx folder in the working directory unless set.</summary>
    public static class Paths
    {
        static string _root;
        public static string BepInExRootPath
        {
            // The root defaults to the working directory here; BepInEx sets it at startup from the
            // game's folder.
            get => _root ??= Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => _root = value;
        }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = Chainloader.Metadata(GetType());
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = meta };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            // Passing true writes a new file at once; BepInEx passes false, so its file first
            // appears when a bind saves.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        static GameObject _manager;

        internal static BepInPlugin Metadata(Type t) =>
            (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin)) ?? throw new InvalidOperationException(t + " has no BepInPlugin");

        /// <summary>Loads one plug-in class: null when a hard dependency is not loaded.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            BepInPlugin meta = Metadata(pluginType);
            var deps = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList();
            // Only plug-ins from earlier Load calls count, so call order matters here; BepInEx
            // sorts all plug-ins by their dependencies before loading.
            var missing = deps.Where(d => (d.Flags & DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
            if (missing.Count > 0)
            {
                Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " +
                             string.Join(", ", missing.Select(d => d.DependencyGUID)));
                return null;
            }
            var info = new PluginInfo { Metadata = meta, Dependencies = deps, Location = pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            if (!_manager) _manager = new GameObject("BepInEx_Manager");
            try
            {
                info.Instance = (BaseUnityPlugin)_manager.AddComponent(pluginType);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(meta.GUID);
                Log.LogError("Error loading [" + meta.Name + "]: " + e);
                return null;
            }
            return info.Instance;
        }
    }
}
