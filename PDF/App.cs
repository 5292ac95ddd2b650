/*
 * Defines the app's name and file version, plus a version read from INSTALLER_APP_VERSION,
 * defaulting to 2.0.0.
 */
using System;

namespace PDF {
    public static class App {
        public const string AppName = "MeltaRex";
        public static string Version { get; set; } = Environment.GetEnvironmentVariable("INSTALLER_APP_VERSION") ?? "2.0.0";
        public const string AssemblyFileVersion = "1.0.0.0";
    }

    public static class GlobalSettings {
        /// <summary>
        /// Captured once at type initialization, so later assignments to App.Version do not update
        /// this field.
        /// </summary>
        public static string currentAppVersion = App.Version;
    }
}
