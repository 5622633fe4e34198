// Stand-in for BepInEx (not BepInEx): the plug-in base class, its attributes and the log source.
using System;
using BepInEx.Logging;
using StandIn;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        PluginInfo info;
        ManualLogSource logger;

        public PluginInfo Info => info ??= new PluginInfo
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
        };
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata?.Name ?? GetType().Name);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// DependencyFlags has only HardDependency in this stub, unlike BepInEx, which also defines
        /// SoftDependency for plug-ins that load without the dependency.
        /// </summary>
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub's log source offers only LogInfo and LogError and writes straight to Engine.Log,
    /// unlike BepInEx, whose ManualLogSource also has LogWarning, LogDebug, LogMessage and
    /// LogFatal.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        void Write(string level, object data) => Engine.Log($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogError(object data) => Write("Error", data);
    }
}

// Namespaces that src/ imports without using a type from them.
namespace BepInEx.Bootstrap { public static class Chainloader { } }
namespace BepInEx.Configuration { public class ConfigFile { } }
