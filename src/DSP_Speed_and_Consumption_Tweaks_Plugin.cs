/*
 * Sets up the plugin's whole life cycle inside BepInEx. Awake builds and saves the configuration,
 * registers it with the settings screens and a throttled change router, and starts the runtime and
 * log writers. In debug mode it then loads a CSV table of expected code instructions from disk or
 * from an embedded copy. After that it applies each Harmony patch group in its own try block, so
 * one failing group does not stop the others. Update then drives the per-frame work: queued
 * main-thread actions, the vessel watchdog, UI resyncs, debounced saves and a once-per-second log
 * flush. OnDestroy forces out whatever is still pending.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Collections.Specialized;
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Reflection;
using BepInEx.Logging;
using BepInEx.Configuration;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text;
using System.Linq;
using DSP_Speed_and_Consumption_Tweaks.Integration;
using DSP_Speed_and_Consumption_Tweaks.Runtime;
using DSP_Speed_and_Consumption_Tweaks.Settings;
using DSP_Speed_and_Consumption_Tweaks.Utils;


namespace DSP_Speed_and_Consumption_Tweaks
{
    /// <summary>
    /// BepInEx loads this plugin only inside the named game process, and only when the mod settings
    /// plugin is present because that dependency is hard. The UX assist dependency is soft, so this
    /// plugin still loads without it but loads after it when it is installed.
    /// </summary>
    [BepInPlugin(ManifesteInfos.GUID, ManifesteInfos.PluginName, ManifesteInfos.VersionString)]
    [BepInProcess("DSPGAME.exe")]
    [BepInDependency("com.solvetor.DSP_mod_settings", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("org.soardev.uxassist", BepInDependency.DependencyFlags.SoftDependency)]

    public class DSP_Speed_and_Consumption_Tweaks_Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Real time, in seconds since startup, of the last log flush in Update. It starts at zero,
        /// so the first flush happens once a second has passed since startup.
        /// </summary>
        private static float _lastModLogFlush;
        /// <summary>
        /// Defaults to true and is overwritten in Awake from the debug config entry once the
        /// configuration is loaded; it gates the CSV table loading and the debug banners.
        /// </summary>
        public static bool DEBUG = true;
        /// <summary>
        /// Set first thing in Awake; LogError and the static patches use it, so any call before
        /// Awake would hit a null logger.
        /// </summary>
        public static ManualLogSource Log;

        public static StringCollection expectedInstructions = null;

        /// <summary>
        /// Folder holding the plugin assembly, filled in Awake; the log writers and the
        /// expected-instructions CSV are placed under it.
        /// </summary>
        public static string pluginPath = "";
        public static bool generateCsvFile = false;

        /// <summary>
        /// The compiler fills caller, file and line at each call site, so callers pass only the
        /// message. The result reads as "caller at file:line - message", with only the file name
        /// kept from the path.
        /// </summary>
        public static void LogError(string message = "", [CallerMemberName] string caller = "",
            [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            Log.LogError($"{caller} at {ShortPath(file)}:{line} - {message}");
        }

        private static readonly char[] PathSeparators = { '/', '\\' };

        /// <summary>
        /// Keeps the text after the last slash or backslash. For example a path ending in
        /// "src\Plugin.cs" gives "Plugin.cs", a name with no separator is returned whole, and a
        /// null or empty path gives "&lt;unknown&gt;".
        /// </summary>
        private static string ShortPath(string file)
        {
            if (string.IsNullOrEmpty(file)) return "<unknown>";
            var i = file.LastIndexOfAny(PathSeparators);
            return i < 0 ? file : file.Substring(i + 1);
        }

        // Awake is called when your plugin is created. Use this to set up your mod.
        public void Awake()
        {
            Log = Logger; // Allows us to call Log.LogInfo() inside static patches in ConfigsPatches.cs

            new ConfigFile(Utility.CombinePaths(Paths.ConfigPath, MetadataHelper.GetMetadata(this).GUID + ".cfg"), false, MetadataHelper.GetMetadata(this)) { SaveOnConfigSet = true };
            // Every patch group below is applied through this single Harmony instance.
            var harmony = new Harmony(ManifesteInfos.GUID);
            // With saving on set turned off, binding each entry in DSP_Config.Init does not write
            // the file each time; the explicit Save that follows writes every bound entry once.
            Config.SaveOnConfigSet = false;
            // Each following setup step has its own try block, so a failure in the settings
            // screens, the router or the runtime is logged and the remaining steps still run.
            DSP_Config.Init(Config);
            try
            {
                Config.Save();
            }
            catch (System.Exception e)
            {
                Log.LogError(e.ToString());
            }
            try
            {
                SettingsRegistry.Build(Config);
            }
            catch (System.Exception e)
            {
                Log.LogError(e.ToString());
            }
            try
            {
                // Route UI changes through the throttled save instead of a
                // disk write per value
                ConfigChangeRouter.Attach(Config);
            }
            catch (System.Exception e)
            {
                Log.LogError(e.ToString());
            }
            try
            {
                ModSettingsBridge.TryRegister();
            }
            catch (System.Exception e)
            {
                Log.LogError(e.ToString());
            }
            try
            {
                TweakRuntime.Init();
            }
            catch (System.Exception e)
            {
                Log.LogError(e.ToString());
            }
            // Read only after the config has been built and saved, so the value comes from the
            // loaded file, or from the entry's default when the file is new.
            DEBUG = DSP_Config.Debug_CONFIG.DEBUG.Value;
            // The directory of this plugin's assembly, where the logs and the CSV live.
            pluginPath = Path.GetDirectoryName(base.Info.Location);
            Log.LogInfo(pluginPath);
            ModLog.Init(pluginPath);
            TraceLog.Init(pluginPath);
            // Dedicated log for the vessel trace
            VesselTrace.Init(pluginPath);
            // The embedded table is read only in debug mode; outside it the variable stays null
            // and nothing is written.
            string expectedInstructionsResource = DEBUG ? ReadExpectedInstructionsResource() : null;
            String expectedInstructionsFilePath = pluginPath + "/expectedInstructions.csv";
            // The embedded copy is written out only when no CSV is on disk yet, so an existing
            // file is never overwritten and its contents are what gets loaded below.
            if (
                DEBUG
                && !File.Exists(expectedInstructionsFilePath)
                && expectedInstructionsResource != null
                )
            {
                // Creates the file with a 16 KB buffer and a sequential-scan hint; the finally
                // block closes it even when the write throws.
                FileStream file = File.Create(expectedInstructionsFilePath, 1024 * 16, FileOptions.SequentialScan);

                try
                {
                    // The text is written as UTF-8 without a byte-order mark, because GetBytes
                    // emits none.
                    byte[] buffer = Encoding.UTF8.GetBytes(expectedInstructionsResource);
                    file.Write(buffer, 0, buffer.Count());
                }
                catch (System.Exception e)
                {
                    Log.LogError("Error writing to file " + expectedInstructionsFilePath);
                    Log.LogError(e.ToString());
                }
                finally
                {
                    file.Close();
                }
            }
            // Load the file into variable
            if (DEBUG && File.Exists(pluginPath + "/expectedInstructions.csv"))
            {
                //Create an object for the class before accessing any methods of the class
                using (TextFieldParser csvParser = new TextFieldParser(pluginPath + "/expectedInstructions.csv"))
                {
                    // FieldType.Delimited is the value the parser's field-type property is given
                    // here.
                    csvParser.TextFieldType = FieldType.Delimited;
                    // The string overload turns each character into its own delimiter, so ","
                    // gives the single delimiter ','.
                    csvParser.SetDelimiters(",");

                    // With quoting on, a comma inside double quotes stays part of the field and
                    // the quote marks themselves are dropped.
                    csvParser.HasFieldsEnclosedInQuotes = true;

                    //Parse the data from the CSV
                    //This Loop iterates through each line in the CSV...
                    while (!csvParser.EndOfStream)
                    {
                        string[] rowData = csvParser.ReadFields();
                        // Only rows with exactly nine fields become entries; blank lines, which
                        // parse to one empty field, and malformed rows are skipped without a
                        // message.
                        if (rowData.Length == 9)
                        {
                            ExpextedInstruction expextedInstruction = new ExpextedInstruction();

                            try
                            {
                                expextedInstruction.functionName = rowData[0];
                                // Columns 1 and 5 are marker columns: the flag is true only when
                                // the cell is exactly ">>>>", and any other text, including an
                                // empty cell, gives false.
                                expextedInstruction.posCurrentMatch = rowData[1] == ">>>>";
                                // An empty position cell becomes Int32.MinValue to mean no
                                // position. Non-numeric text makes Convert.ToInt32 throw, which
                                // moves control to the catch block below.
                                expextedInstruction.instructionPosition = (rowData[2] != "") ? Convert.ToInt32(rowData[2]) : Int32.MinValue;
                                expextedInstruction.opcode = rowData[3];
                                expextedInstruction.operand = rowData[4];
                                expextedInstruction.expectedPosMatch = rowData[5] == ">>>>";

                                expextedInstruction.expectedInstructionPosition = (rowData[6] != "") ? Convert.ToInt32(rowData[6]) : Int32.MinValue;
                                expextedInstruction.expectedOpcode = rowData[7];
                                expextedInstruction.expectedOperand = rowData[8];
                            }
                            catch (System.Exception e)
                            {
                                // Logs the raw row, any data attached to the exception, and the
                                // exception itself; LogError adds Awake and the source location to
                                // each message.
                                LogError("Here are the values of the fields :\n" + string.Join(",", rowData));
                                LogError("Error reading the file " + pluginPath + "/expectedInstructions.csv");
                                foreach (var item in e.Data)
                                {
                                    LogError(item.ToString());
                                }
                                LogError(e.ToString());
                            }
                            // The entry is added even after a conversion error, keeping the fields
                            // set before the failure and defaults for the rest. For example, if
                            // the position in column 2 is "x", only functionName and
                            // posCurrentMatch are filled.
                            expextedInstructionsList.Add(expextedInstruction);
                        }
                    }
                }
            }
            else if (DEBUG)
            {
                // Reached in debug mode when no CSV is on disk and the embedded resource could not
                // be written out.
                Log.LogWarning("[SCT] expectedInstructions unavailable");
            }


            if (DEBUG)
            {
                Log.LogInfo("+-------------------------------+");
                Log.LogInfo("|    Patching ConfigsPatches    |");
                Log.LogInfo("+-------------------------------+");
            }
            try
            {
                // PatchAll applies the Harmony-annotated patches declared in the given class. A
                // failure is logged together with any Data entries on the inner exception, and
                // patching moves on to the next group.
                harmony.PatchAll(typeof(Patches.ConfigsPatches));
            }
            catch (System.Exception e)
            {
                Log.LogError("+-------------------------------+");
                Log.LogError("| Patching ConfigsPatches Error |");
                Log.LogError("+-------------------------------+");
                if (e.InnerException != null)
                {
                    foreach (var item in e.InnerException.Data)
                    {
                        Log.LogError($"|    item : {item}      |");
                    }
                }
                Log.LogError(e.ToString());
            }

            if (DEBUG)
            {
                Log.LogInfo("+----------------------------------------+");
                Log.LogInfo("|    Patching StationComponentPatches    |");
                Log.LogInfo("+----------------------------------------+");
            }

            try
            {
                harmony.PatchAll(typeof(Patches.StationComponentPatches));
            }
            catch (System.Exception e)
            {
                Log.LogError("+----------------------------------------+");
                Log.LogError("| Patching StationComponentPatches Error |");
                Log.LogError("+----------------------------------------+");
                if (e.InnerException != null)
                {
                    foreach (var item in e.InnerException.Data)
                    {
                        Log.LogError($"|    item : {item}      |");
                    }
                }
                Log.LogError(e.ToString());
            }
            /* Patch StationLocal */
            try
            {
                // Unlike the two groups above, the banners from here on are logged whether or not
                // DEBUG is on.
                Log.LogInfo("+--------------------------+");
                Log.LogInfo("| Patching StationLocalPatches |");
                Log.LogInfo("+--------------------------+");
                harmony.PatchAll(typeof(Patches.StationLocalPatches));

            }
            catch (System.Exception e)
            {
                Log.LogError("+--------------------------------+");
                Log.LogError("| Patching StationLocalPatches Error |");
                Log.LogError("+--------------------------------+");
                Log.LogError(e.ToString());
            }

            /* Patch for Mecha Consumption */
            try
            {
                Log.LogInfo("+-----------------------+");
                Log.LogInfo("| Patching MechaPatches |");
                Log.LogInfo("+-----------------------+");
                harmony.PatchAll(typeof(Patches.MechaPatches));

            }
            catch (System.Exception e)
            {
                Log.LogError("+-----------------------------+");
                Log.LogError("| Patching MechaPatches Error |");
                Log.LogError("+-----------------------------+");
                if (e.InnerException != null)
                {
                    foreach (var item in e.InnerException.Data)
                    {
                        Log.LogError($"|    item : {item}      |");
                    }
                }
                Log.LogError(e.ToString());
            }

            /* Patch for Extra DFRelay */
            try
            {
                Log.LogInfo("+----------------------------------------+");
                Log.LogInfo("|        Patching DFRelayComponent       |");
                Log.LogInfo("+----------------------------------------+");
                harmony.PatchAll(typeof(Patches.ExtraDFRelayComponentPatches));

            }
            catch (System.Exception e)
            {
                Log.LogError("+---------------------------------+");
                Log.LogError("| Patching DFRelayComponent Error |");
                Log.LogError("+---------------------------------+");
                if (e.InnerException != null)
                {
                    foreach (var item in e.InnerException.Data)
                    {
                        Log.LogError($"|    item : {item}      |");
                    }
                }
                Log.LogError(e.ToString());
            }

            /* Patch for Extra DFTinder */
            try
            {
                Log.LogInfo("+-----------------------------------------+");
                Log.LogInfo("|        Patching DFTinderComponent       |");
                Log.LogInfo("+-----------------------------------------+");
                harmony.PatchAll(typeof(Patches.ExtraDFTinderComponentPatch));

            }
            catch (System.Exception e)
            {
                Log.LogError("+----------------------------------+");
                Log.LogError("| Patching DFTinderComponent Error |");
                Log.LogError("+----------------------------------+");
                if (e.InnerException != null)
                {
                    foreach (var item in e.InnerException.Data)
                    {
                        Log.LogError($"|    item : {item}      |");
                    }
                }
                Log.LogError(e.ToString());
            }

            /* Patch for Extra Prefab */
            try
            {
                Log.LogInfo("+-----------------------------------+");
                Log.LogInfo("|        Patching PrefabPatch       |");
                Log.LogInfo("+-----------------------------------+");
                harmony.PatchAll(typeof(Patches.ExtraPrefabPatch));

            }
            catch (System.Exception e)
            {
                Log.LogError("+----------------------------+");
                Log.LogError("| Patching PrefabPatch Error |");
                Log.LogError("+----------------------------+");
                if (e.InnerException != null)
                {
                    foreach (var item in e.InnerException.Data)
                    {
                        Log.LogError($"|    item : {item}      |");
                    }
                }
                Log.LogError(e.ToString());
            }

            /* Patch for Extra DysonSphere */
            try
            {
                Log.LogInfo("+-----------------------------------+");
                Log.LogInfo("| Patching DysonSphere & DysonSwarm |");
                Log.LogInfo("+-----------------------------------+");
                harmony.PatchAll(typeof(Patches.ExtraDysonSphere));

            }
            catch (System.Exception e)
            {
                Log.LogError("+-----------------------------------------+");
                Log.LogError("| Patching DysonSphere & DysonSwarm Error |");
                Log.LogError("+-----------------------------------------+");
                if (e.InnerException != null)
                {
                    foreach (var item in e.InnerException.Data)
                    {
                        Log.LogError($"|    item : {item}      |");
                    }
                }
                Log.LogError(e.ToString());
            }

            /* Patch for Extra StarSimulator */
            try
            {
                Log.LogInfo("+------------------------+");
                Log.LogInfo("| Patching StarSimulator |");
                Log.LogInfo("+------------------------+");
                harmony.PatchAll(typeof(Patches.ExtraStarSimulator));

            }
            catch (System.Exception e)
            {
                Log.LogError("+-----------------------------------------+");
                Log.LogError("| Patching StarSimulator Error |");
                Log.LogError("+-----------------------------------------+");
                if (e.InnerException != null)
                {
                    foreach (var item in e.InnerException.Data)
                    {
                        Log.LogError($"|    item : {item}      |");
                    }
                }
                Log.LogError(e.ToString());
            }

            try
            {
                Log.LogInfo("+--------------------------------+");
                Log.LogInfo("| Patching VesselLoadSanitizer   |");
                Log.LogInfo("+--------------------------------+");
                // Applied like the other groups, but this patch class is referenced without the
                // Patches prefix.
                harmony.PatchAll(typeof(VesselLoadSanitizer));
            }
            catch (System.Exception e)
            {
                Log.LogError("+----------------------------------------+");
                Log.LogError("| Patching VesselLoadSanitizer Error     |");
                Log.LogError("+----------------------------------------+");
                Log.LogError(e.ToString());
            }
            try
            {
                Log.LogInfo("+------------------------------+");
                Log.LogInfo("| Patching StationEtaPatches   |");
                Log.LogInfo("+------------------------------+");
                harmony.PatchAll(typeof(Patches.StationEtaPatches));
            }
            catch (System.Exception e)
            {
                Log.LogError("+--------------------------------------+");
                Log.LogError("| Patching StationEtaPatches Error     |");
                Log.LogError("+--------------------------------------+");
                Log.LogError(e.ToString());
            }

            try
            {
                Log.LogInfo("+------------------------+");
                Log.LogInfo("| Patching SaveNameSpy   |");
                Log.LogInfo("+------------------------+");
                harmony.PatchAll(typeof(Patches.SaveNameSpy));
            }
            catch (System.Exception e)
            {
                Log.LogError("+----------------------------+");
                Log.LogError("| Patching SaveNameSpy Error |");
                Log.LogError("+----------------------------+");
                Log.LogError(e.ToString());
            }

            try
            {
                Log.LogInfo("+--------------------------------+");
                Log.LogInfo("| Patching OptionWindowPatches   |");
                Log.LogInfo("+--------------------------------+");
                harmony.PatchAll(typeof(Patches.OptionWindowPatches));
            }
            catch (System.Exception e)
            {
                Log.LogError("+--------------------------------------+");
                Log.LogError("| Patching OptionWindowPatches Error   |");
                Log.LogError("+--------------------------------------+");
                Log.LogError(e.ToString());
            }

            // Writes one line describing the vessel build variant into the BepInEx log at startup.
            Log.LogInfo(VesselBuildVariant.StartupLine());

            // Resolve runs before the trace, watchdog and remote station groups are patched.
            VesselTakeoverGuard.Resolve();
            try
            {
                harmony.PatchAll(typeof(Patches.VesselTracePatches));
            }
            catch (System.Exception e)
            {
                // A failure here is logged on one line with a prefix instead of the boxed banner
                // used above.
                Log.LogError("[SCT] vessel trace: registration failed " + e);
            }
            try
            {
                harmony.PatchAll(typeof(Patches.StationArmingPatches));
            }
            catch (System.Exception e)
            {
                Log.LogError("[SCT] vessel watchdog: registration failed " + e);
            }
            {
                // The assert only reports whether the remote station
                // patches were registered
                bool remotePatched = false;
                // Stays null when the remote patches apply; otherwise it holds the exception text
                // that RecordRegistration receives.
                string remoteError = null;
                try
                {
                    harmony.PatchAll(typeof(Patches.StationRemotePatches));
                    remotePatched = true;
                }
                catch (System.Exception e)
                {
                    remoteError = e.ToString();
                }
                // RecordRegistration is always called, on success as well as failure, with the
                // outcome and the error text if there was one.
                VesselTakeoverGuard.RecordRegistration(remotePatched, remoteError);
                // First pass of the vessel attribution probe
                VesselAttribution.Scan("awake");
            }
        }

        // Start is called before the first frame update
        public void Start()
        {
            // Start runs after Awake, so the logger passed to ModDebug is already set.
            Log.LogInfo("Loaded!");
            ModDebug.SetLogger(Log);
            // Second pass of the vessel attribution probe
            try
            {
                // The Awake pass is labelled "awake" and this one "start".
                VesselAttribution.Scan("start");
            }
            catch (System.Exception e)
            {
                Log.LogError(e.ToString());
            }
            try
            {
                // Each step has its own try block, so a failure to attach to UX assist does not
                // skip anything else and is tried again from Update.
                UxAssistBridge.TryAttach();
            }
            catch (System.Exception e)
            {
                Log.LogError(e.ToString());
            }
        }

        // Update is called once per frame
        public void Update()
        {
            try
            {
                // Update wraps the whole sequence in a single try block, so an exception in any
                // step skips the remaining steps for this frame and they run again on the next
                // frame.
                MainThreadQueue.Drain();
                VesselWatchdog.Check();
                // A sync request is consumed when it is read here, so the two settings UIs are
                // refreshed once for each request.
                if (ConfigChangeRouter.ConsumeUiSyncRequest())
                {
                    // external config change: refresh both UIs
                    UxAssistBridge.SyncControls();
                    SctOptionsPage.SyncControls();
                }
                // Polling comes after the UI sync, so a change found here has its controls
                // refreshed on a later frame, when the request is consumed.
                ConfigChangeRouter.PollExternalChanges();
                ConfigChangeRouter.FlushRejections();
                // Debounced save for UI drags and typed values
                ConfigChangeRouter.FlushSave(false);
                // Called every frame; attaching to UX assist is retried here after the attempt
                // made in Start.
                UxAssistBridge.RetryAttach();
                // Flushes at most once per real-time second. For example, with the last flush at
                // 11.2 and the clock at 12.3, the gap of 1.1 is at least 1, so all three logs
                // flush and 12.3 is stored.
                if (Time.realtimeSinceStartup - _lastModLogFlush >= 1f)
                {
                    _lastModLogFlush = Time.realtimeSinceStartup;
                    ModLog.Flush();
                    TraceLog.Flush();
                    VesselTrace.Flush();
                }
            }
            catch (System.Exception e)
            {
                Log.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Ensures the resource names are listed in the log at most once per process.
        /// </summary>
        static bool _resourceNamesLogged;

        /// <summary>
        /// Returns the whole embedded CSV as text, or null when the assembly has no resource with
        /// that name. The name is the default namespace plus the file name.
        /// </summary>
        static string ReadExpectedInstructionsResource()
        {
            Assembly assembly = typeof(DSP_Speed_and_Consumption_Tweaks_Plugin).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(
                       "DSP_Speed_and_Consumption_Tweaks.expectedInstructions.csv"))
            {
                // List the resources once, so a missing file in a build is
                // diagnosable from the log instead of silent
                if (!_resourceNamesLogged)
                {
                    _resourceNamesLogged = true;
                    // Logged at debug level, whether or not the resource was found.
                    Log.LogDebug("[SCT] expectedInstructions resources: "
                                 + string.Join(",", assembly.GetManifestResourceNames()));
                }
                if (stream == null)
                {
                    Log.LogWarning("[SCT] expectedInstructions resource missing");
                    return null;
                }
                // Byte-order detection is on, so a BOM at the start of the resource is consumed
                // and does not end up in the first header cell.
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        // On quit: write out a pending config save and flush the logs
        public void OnDestroy()
        {
            try
            {
                // Passes true where Update passes false, so the final save is written at shutdown
                // before the logs get a last flush.
                ConfigChangeRouter.FlushSave(true);
                ModLog.Flush();
                TraceLog.Flush();
                VesselTrace.Flush();
            }
            catch (System.Exception e)
            {
                Log.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Holds the value assigned to the parser's TextFieldType property when the CSV is read.
        /// </summary>
        private static class FieldType
        {
            public static int Delimited = 1;
        }

        /// <summary>
        /// One row of the expected-instructions table: columns 0 to 4 describe the instruction
        /// found at a position, and columns 5 to 8 the instruction expected there. A position of
        /// Int32.MinValue means the cell was empty, and a match flag is true only for the
        /// "&gt;&gt;&gt;&gt;" marker.
        /// </summary>
        public class ExpextedInstruction
        {
            public string functionName;
            public bool posCurrentMatch;
            public int instructionPosition;
            public string opcode;
            public string operand;
            public bool expectedPosMatch;
            public int expectedInstructionPosition;
            public string expectedOpcode;
            public string expectedOperand;
        }

        /// <summary>
        /// Filled only in Awake, in file order, one entry per nine-field row.
        /// </summary>
        public static List<ExpextedInstruction> expextedInstructionsList = new List<ExpextedInstruction>();


        /// <summary>
        /// A small CSV reader built on StreamReader. Each ReadFields call consumes one physical
        /// line, so a quoted field cannot span lines. SetDelimiters must be called before
        /// ReadFields, because the delimiter set is null until then.
        /// </summary>
        class TextFieldParser : StreamReader
        {

            /// <summary>
            /// Counts the rows returned; it is only used to tell the first call apart, so the
            /// header line can be skipped.
            /// </summary>
            private int lineNumber = 0;

            private int _textFieldType;
            public int TextFieldType
            {
                get { return _textFieldType; }
                set
                {
                    if (value.GetType() == typeof(FieldType))
                    {
                        _textFieldType = value;
                    }
                }
            }

            /// <summary>
            /// Determines whether the fields inside the text file are enclosed in quotation marks or not
            /// </summary>
            private bool hasFieldsEnclosedInQuotes;

            public bool HasFieldsEnclosedInQuotes
            {
                get { return hasFieldsEnclosedInQuotes; }
                set
                {
                    if (value.GetType() == typeof(bool))
                    {
                        hasFieldsEnclosedInQuotes = value;
                    }
                }
            }

            private HashSet<char> _delimiters;

            /// <summary>
            /// Replaces the delimiter set; repeated characters collapse, so ",," gives one
            /// delimiter, and the distinct set is returned as an array.
            /// </summary>
            public char[] SetDelimiters(char[] delimiters)
            {
                if (_delimiters != null)
                {
                    _delimiters = null;
                }

                _delimiters = new HashSet<char>(delimiters);

                return _delimiters.ToArray();
            }
            public char[] SetDelimiters(string delimiters)
            {
                return SetDelimiters(delimiters.ToArray());
            }

            public TextFieldParser(string path) : base(path)
            {

            }

            /// <summary>
            /// Returns the fields of the next data line, or an empty array when the stream is
            /// exhausted. On the first call it discards one line, the header, before reading.
            /// </summary>
            internal string[] ReadFields()
            {

                if (lineNumber == 0)
                {
                    ReadLine();
                }
                lineNumber++;

                string line = ReadLine();

                if (line != null)
                {
                    List<StringBuilder> fields = new List<StringBuilder>();
                    StringBuilder currentField = new StringBuilder();

                    bool inQuotes = false;

                    char lastChar = ' ';

                    for (int i = 0; i < line.Length; i++)
                    {

                        // A double quote toggles the quoted state and is not copied into the
                        // field. A quote right after a copied backslash instead falls through and
                        // is kept as text.
                        if (hasFieldsEnclosedInQuotes && line[i] == '"' && lastChar != '\\')
                        {
                            inQuotes = !inQuotes;
                        }
                        else if (!inQuotes && _delimiters.Contains(line[i]))
                        {
                            fields.Add(currentField);
                            currentField = new StringBuilder();
                        }
                        else
                        {
                            currentField.Append(line[i]);
                            // lastChar tracks only copied characters, since quotes and delimiters
                            // never update it.
                            lastChar = line[i];
                        }

                    }

                    // The field after the last delimiter is always added, so "a,b," gives three
                    // fields, the last one empty, and an empty line gives one empty field.
                    fields.Add(currentField);

                    return fields.Select(stringBuilder => stringBuilder.ToString()).ToArray();

                }


                // Reached when ReadLine returns null at the end of the stream, including when the
                // file holds nothing but the header.
                return new List<string>().ToArray();
            }

        }



    }

}
