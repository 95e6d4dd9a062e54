// Stand-in for the BepInEx plug-in loader's base types: plain, lets the plug-in run; not the loader.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    // The base of every plug-in. Like the loader, it hands the plug-in its Info, Logger and
    // Config, made from the class's [BepInPlugin] when the component is made.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo m_info;
        private ManualLogSource m_logger;
        private ConfigFile m_config;

        protected BaseUnityPlugin()
        {
            Init();
        }

        public PluginInfo Info { get { Init(); return m_info; } }

        protected ManualLogSource Logger { get { Init(); return m_logger; } }

        public ConfigFile Config { get { Init(); return m_config; } }

        // Also reached from the getters, in case the component was made without its constructor.
        private void Init()
        {
            if (m_config != null) return;
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            m_info = new PluginInfo(GetType().Assembly.Location);
            m_logger = new ManualLogSource(meta.Name);
            m_config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }

    // Who the plug-in is: its id, display name and version.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // A plug-in that must not be loaded beside this one. The stand-in loader loads one plug-in,
    // so the attribute is only kept.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID)
        {
            this.IncompatibilityGUID = IncompatibilityGUID;
        }

        public string IncompatibilityGUID { get; }
    }

    // Facts about a loaded plug-in.
    public class PluginInfo
    {
        internal PluginInfo(string location)
        {
            Location = location;
        }

        // The plug-in assembly's file.
        public string Location { get; }
    }

    // The loader's folders, under the game folder.
    public static class Paths
    {
        private static string s_gameFolder = AppContext.BaseDirectory;

        public static string ConfigPath => Path.Combine(s_gameFolder, "BepInEx", "config");

        public static string CachePath => Path.Combine(s_gameFolder, "BepInEx", "cache");

        // Stand-in only: the host names the game folder before it loads the plug-in.
        public static void SetGameFolder(string path)
        {
            s_gameFolder = Path.GetFullPath(path);
        }
    }
}
