// Stand-in of BepInEx 5 (not BepInEx): the plugin attribute, BaseUnityPlugin, PluginInfo, Paths and the
// chainloader's list of loaded plugins. The host's part sets the game folder (Paths.SetRoot) and starts a
// plugin the way the chainloader does (Chainloader.LoadPlugin).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public System.Version Version { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // As BepInEx does: the metadata comes from the type's BepInPlugin attribute, the info from the
        // chainloader's list (LoadPlugin registers it before adding the component), the log source is
        // named after the plugin and the config file is BepInEx/config/<GUID>.cfg.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
            if (Paths.ConfigPath == null) throw new InvalidOperationException("Paths.SetRoot must be called before a plugin is created.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            if (info.Instance == null) info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ManagedPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        // Lays out <gameRoot>/BepInEx, BepInEx/config and BepInEx/plugins, and starts this launch's
        // BepInEx/LogOutput.log afresh (as a BepInEx launch does). The game's assemblies would be in
        // <gameRoot>/<process name>_Data/Managed.
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            ManagedPath = Path.Combine(GameRootPath, Process.GetCurrentProcess().ProcessName + "_Data", "Managed");
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(BepInExRootPath);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            LogOutput.Open(Path.Combine(BepInExRootPath, "LogOutput.log"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Starts a plugin as the chainloader does: its info (from the BepInPlugin attribute, Location =
        // the type's assembly file) goes into PluginInfos, then the plugin is added to a new GameObject
        // named after its GUID and kept across scene loads, so Awake runs with Info, Config and Logger set.
        // Returns the plugin, or null (with the error in the log) when it couldn't be created.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (pluginType == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException("Not a BaseUnityPlugin: " + pluginType, nameof(pluginType));
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException("BepInPlugin attribute missing on " + pluginType.FullName, nameof(pluginType));
            var info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            Log.LogInfo("Loading [" + info + "]");
            try
            {
                var holder = new GameObject(metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                info.Instance = (BaseUnityPlugin)holder.AddComponent(pluginType);
                return info.Instance;
            }
            catch (Exception e)
            {
                // As the chainloader does: the plugin is dropped from the list and the error logged.
                PluginInfos.Remove(metadata.GUID);
                Log.LogError("Error loading [" + info + "] : " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                return null;
            }
        }

        // The other plugins, as the chainloader finds them: each BaseUnityPlugin type with a BepInPlugin
        // attribute in each *.dll under the folder (BepInEx/plugins), started by LoadPlugin.
        public static void LoadPlugins(string folder)
        {
            foreach (var file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
                foreach (var type in Assembly.LoadFrom(file).GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
                        LoadPlugin(type);
        }

        // Another (pretend) plugin's entry in PluginInfos. Its instance, as a loaded plugin's, is a
        // component on a GameObject named after its GUID; it does nothing.
        public static PluginInfo AddPluginInfo(string guid, string name, string version, string location = null)
        {
            var info = new PluginInfo { Metadata = new BepInPlugin(guid, name, version), Location = location };
            PluginInfos[guid] = info;
            var holder = new GameObject(guid);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            info.Instance = holder.AddComponent<PretendPlugin>();
            return info;
        }
    }

    [BepInPlugin("bepinex.standin.pretend", "Pretend plugin", "1.0")]
    internal sealed class PretendPlugin : BaseUnityPlugin { }
}
