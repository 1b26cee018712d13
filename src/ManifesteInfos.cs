namespace DSP_Speed_and_Consumption_Tweaks
{
    /// <summary>
    /// Strings shared between the plugin and the attributes that must be compile-time constants.
    /// </summary>
    public static class ManifesteInfos
    {
        /// <summary>The reverse-DNS GUID BepInEx uses as the key for configuration files and mod dependencies.</summary>
        public const string GUID = "com.solvetor.DSP_Speed_and_Consumption_Tweaks";

        /// <summary>The human-readable name shown in the mod manager and BepInEx log.</summary>
        public const string PluginName = "DSP_Speed_and_Consumption_Tweaks";

        /// <summary>The version string used by BepInEx's dependency and compatibility checks.</summary>
        public const string VersionString = "2.5.0";
    }
}
