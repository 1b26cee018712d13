/*
 * The plug-in's state is process-wide (statics, Harmony patches), so the whole test run loads it
 * once, through the example host, into a fresh work folder. Every test class joins the "plugin"
 * collection, so tests run one at a time against that one load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Example;
using Xunit;

namespace Tests
{
    public sealed class PluginFixture
    {
        /// <summary>Every line the plug-in logged, in order.</summary>
        public readonly List<string> Log = new List<string>();

        public PluginFixture()
        {
            WorkFolder = Path.Combine(Path.GetTempPath(), "sct-tests-" + Guid.NewGuid().ToString("N"));
            BepInEx.Logging.Logger.Listeners.Add(new Recorder(this));
            Host = Host.Load(WorkFolder);
        }

        public string WorkFolder { get; }

        public Host Host { get; }

        /// <summary>The log lines from index start on.</summary>
        public List<string> LogSince(int start)
        {
            lock (Log) return Log.GetRange(start, Log.Count - start);
        }

        private sealed class Recorder : ILogListener
        {
            private readonly PluginFixture _owner;

            public Recorder(PluginFixture owner) { _owner = owner; }

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                lock (_owner.Log) _owner.Log.Add(eventArgs.ToString());
            }

            public void Dispose() { }
        }

        public int LogCount
        {
            get { lock (Log) return Log.Count; }
        }
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
