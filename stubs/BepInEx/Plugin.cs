// Replacement for the BepInEx loader's plug-in API (BepInEx namespace): the plug-in attributes, BaseUnityPlugin,
// PluginInfo and Paths, written from how the mod's files use them.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Names a plug-in: its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : new Version(0, 0);
        }
    }

    /// <summary>Declares another plug-in this one uses when present (soft dependency).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>What the loader knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>
    /// Base of every plug-in. As the loader does, the constructor reads the class's BepInPlugin attribute, opens
    /// the config file Paths.ConfigPath/GUID.cfg, makes a log source named after the plug-in and lists the plug-in
    /// in Chainloader.PluginInfos.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Chainloader.PluginInfos[metadata.GUID] = Info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    /// <summary>
    /// The loader's folders, all under one root. SetRoot points them at a folder (the example does this before the
    /// plug-in is made); until then the root is the working directory.
    /// </summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }

        static Paths()
        {
            SetRoot(Directory.GetCurrentDirectory());
        }

        /// <summary>Places the game root at dir: BepInEx/, BepInEx/config, BepInEx/patchers below it.</summary>
        public static void SetRoot(string dir)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(dir), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's list of loaded plug-ins, keyed by GUID.</summary>
    public static class Chainloader
    {
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } =
            new System.Collections.Generic.Dictionary<string, PluginInfo>();
    }
}
