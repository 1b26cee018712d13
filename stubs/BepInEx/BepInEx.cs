/*
 * Stand-in for BepInEx 5, the game's plug-in loader, which cannot be had here. It does the loader's
 * real work in small for the members the plug-in calls: plug-in metadata attributes, the base plug-in
 * class with its logger and config file, the config file itself (bound entries, the .cfg text file
 * written and read back, change events, value clamping) and log sources that print to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }

        public string ProcessName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>What the loader knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class MetadataHelper
    {
        /// <summary>The BepInPlugin attribute on the plug-in's type.</summary>
        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());

        public static BepInPlugin GetMetadata(Type pluginType) =>
            (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
    }

    /// <summary>The loader's folders. The host sets ConfigPath before it loads a plug-in.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class Utility
    {
        public static string CombinePaths(params string[] parts) => Path.Combine(parts);
    }

    /// <summary>
    /// The base of every plug-in. As the loader does, it gives the plug-in its metadata, a log source
    /// named after it and its config file, &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg, when it is created.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = MetadataHelper.GetMetadata(this);
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Utility.CombinePaths(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data; Level = level; Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level} :{Source.SourceName}] {Data}";
    }

    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    /// <summary>Receives every line of every log source.</summary>
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>Prints each line as "[Level :Source] message".</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());

        public void Dispose() { }
    }

    public static class Logger
    {
        /// <summary>Where every line goes; the console to begin with.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void InternalLogEvent(object sender, LogEventArgs eventArgs)
        {
            foreach (var listener in Listeners.ToArray()) listener.LogEvent(sender, eventArgs);
        }
    }

    /// <summary>A named log source: each line goes to its LogEvent and to every listener.</summary>
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.InternalLogEvent(this, args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
