using System;
using System.IO;

namespace TELVIBEX.Window {
    /// <summary>
    /// Where the local settings live: each under Settings/ by its name, the calibration settings
    /// (the controller configuration and the board profiles) in the calibration data root, every
    /// other one in the local data root. Outside the sandbox and the sample editor the calibration
    /// root is the product folder inside the shared user folder.
    /// </summary>
    internal static class CalibrationSettingsStorage {
        internal const string ProductFolder = "SOLROVIA";
        internal const string SettingsFolder = "Settings";
        private static readonly string[] CalibrationNames = { "ConfigParametersSettings", "BoardConfigProfiles" };

        internal static string ProductDirectory(string localRoot) => Path.Combine(localRoot, ProductFolder);

        internal static bool IsCalibrationSetting(string name) =>
            Array.Exists(CalibrationNames, item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));

        internal static string GetPath(string localRoot, string calibrationRoot, string name) {
            if(string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name)
                throw new ArgumentException("A local settings file name is required.", nameof(name));
            return Path.Combine(IsCalibrationSetting(name) ? calibrationRoot : localRoot, SettingsFolder, name);
        }

        /// <summary>
        /// Moves calibration settings written by an earlier version into the local root over to the
        /// calibration root. A file already in the calibration root wins: the old copy stays where
        /// it is and nothing is overwritten.
        /// </summary>
        internal static void MigratePreviousStore(string localRoot, string calibrationRoot) {
            foreach(var name in CalibrationNames) {
                string previous = Path.Combine(localRoot, SettingsFolder, name);
                string current = Path.Combine(calibrationRoot, SettingsFolder, name);
                if(!File.Exists(previous) || File.Exists(current))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                File.Move(previous, current);
            }
        }
    }
}
