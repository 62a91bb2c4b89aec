// Stand-in for the BepInEx plugin loader's plugin model (BepInEx): the attributes a plugin class
// carries, the plugin base component with its log source and its own .cfg file, and the record the
// loader keeps of each loaded plugin.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a plugin class: its unique GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0, 0);
        }
    }

    /// <summary>Another plugin this one needs (hard: not loaded without it) or can use (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>What the loader knows of one plugin.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BepInDependency[] Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }
        public string Location { get; internal set; }
        internal Type PluginType;

        internal static PluginInfo For(Type type)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (meta == null) return null;
            return new PluginInfo
            {
                Metadata = meta,
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                TypeName = type.FullName,
                PluginType = type,
                Location = type.Assembly.Location,
            };
        }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>
    /// Base of every plugin component. Its constructor, which runs before Awake, gives it a log
    /// source named after the plugin and the settings file BepInEx/config/&lt;GUID&gt;.cfg.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                       ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute");
            // The loader registers the plugin before creating it; a plugin created some other way
            // gets its own record.
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var known) && known.TypeName == GetType().FullName
                ? known
                : PluginInfo.For(GetType());
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}
