/*
 * Seeds a first-run calibration settings store under the user data directory, and reads an initial
 * working distance from lens metadata. New settings have ReverseX set on the settings object and
 * on each of its calibration scenes. The store counts as present if a "ConfigParametersSettings"
 * or "BoardConfigProfiles" entry exists in the Settings folder, as either a file or a directory,
 * and then nothing is created. InitializeIfMissing writes the serialized settings to a temporary
 * file and moves it into place, checking the store again just before the move.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window;

internal static class DefaultCalibrationBootstrap
{
    internal const string RelativeLensPath = "DefaultCalibration/Initial3D/initial-3d-300.lens";

    internal static ConfigParametersSettings CreateNewSettings()
    {
        var settings = new ConfigParametersSettings { ReverseX = true };
        // The loop sets ReverseX only on the scenes present after EnsureCalibrationScenes, so
        // scene creation has to come first.
        settings.EnsureCalibrationScenes();
        foreach (var scene in settings.CalibrationScenes)
            scene.ReverseX = true;
        return settings;
    }

    /// <summary>
    /// Returns null when either store entry exists, so callers get fresh settings only for a store
    /// that has neither entry.
    /// </summary>
    internal static ConfigParametersSettings? CreateSettingsForMissingStore(string userDataDirectory) =>
        StoreEntryExists(Path.Combine(Path.GetFullPath(userDataDirectory), "Settings", "ConfigParametersSettings")) ||
        StoreEntryExists(Path.Combine(Path.GetFullPath(userDataDirectory), "Settings", "BoardConfigProfiles"))
            ? null
            : CreateNewSettings();

    /// <summary>
    /// A directory at the path counts as existing, so it blocks initialization just as a file does.
    /// </summary>
    private static bool StoreEntryExists(string path) => File.Exists(path) || Directory.Exists(path);


    /// <summary>
    /// Returns null when there is no lens or no matching metadata line. Exactly one line is
    /// accepted, and the prefix match ignores case. For example, "...Mm=300" yields 300. Two
    /// matching lines, or a value such as "0", "NaN" or "20000", throw instead.
    /// </summary>
    internal static double? GetInitialWorkingDistance(Mm3dLensConfig? lens)
    {
        if (lens == null) return null;
        const string prefix = "[Setting] SOLROVIAInitialWorkingDistanceMm=";
        var entries = lens.MetadataLines.Where(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (entries.Length == 0) return null;
        if (entries.Length == 1 && double.TryParse(entries[0][prefix.Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out var distance) && double.IsFinite(distance) && distance is > 0 and <= 10000)
            return distance;
        throw new InvalidDataException("Invalid initial working distance.");
    }

    internal static bool InitializeIfMissing(string applicationDirectory, string userDataDirectory)
    {
        var settingsDirectory = Path.Combine(Path.GetFullPath(userDataDirectory), "Settings");
        var settingsPath = Path.Combine(settingsDirectory, "ConfigParametersSettings");
        if (StoreEntryExists(settingsPath) || StoreEntryExists(Path.Combine(settingsDirectory, "BoardConfigProfiles")))
            return false;

        var json = Serializer.Serialize(CreateNewSettings(), new SerializationContext(default(SerializationScope)));
        if (json.IsNullOrEmpty()) throw new InvalidDataException("Initial calibration settings could not be serialized.");
        Directory.CreateDirectory(settingsDirectory);
        // A random name per call keeps concurrent initializers from writing into the same
        // temporary file.
        var temporary = Path.Combine(settingsDirectory, "initial-calibration-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporary, Serializer.Format(json), new UTF8Encoding(false));
            // Another writer may have created the store while this file was being written;
            // returning false here leaves the temporary file for the finally block to delete.
            if (StoreEntryExists(settingsPath) || StoreEntryExists(Path.Combine(settingsDirectory, "BoardConfigProfiles"))) return false;
            // Move without overwrite throws if the target appears after the recheck, so existing
            // settings are never replaced.
            File.Move(temporary, settingsPath);
            return true;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
