/*
 * Checks that MigratePreviousStore brings calibration settings from the local Settings folder into
 * the calibration product directory, and that GetPath then resolves each settings name to the
 * right root.
 */
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class CalibrationSettingsStorageTests
{
    [Fact]
    public void CalibrationSettingsMoveToTheCalibrationRootWithoutOverwriting()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string local = Path.Combine(root, "local"), calibration = CalibrationSettingsStorage.ProductDirectory(Path.Combine(root, "local"));
        try
        {
            Directory.CreateDirectory(Path.Combine(local, "Settings"));
            File.WriteAllText(Path.Combine(local, "Settings", "ConfigParametersSettings"), "old config");
            File.WriteAllText(Path.Combine(local, "Settings", "BoardConfigProfiles"), "old profiles");
            File.WriteAllText(Path.Combine(local, "Settings", "ZAxisConfig"), "z");
            Directory.CreateDirectory(Path.Combine(calibration, "Settings"));
            File.WriteAllText(Path.Combine(calibration, "Settings", "BoardConfigProfiles"), "current profiles");

            // ConfigParametersSettings exists only locally and is carried over.
            // BoardConfigProfiles already exists in the calibration root and keeps its current
            // text.
            CalibrationSettingsStorage.MigratePreviousStore(local, calibration);

            string config = CalibrationSettingsStorage.GetPath(local, calibration, "ConfigParametersSettings");
            Assert.Equal(Path.Combine(calibration, "Settings", "ConfigParametersSettings"), config);
            Assert.Equal("old config", File.ReadAllText(config));
            Assert.Equal("current profiles", File.ReadAllText(CalibrationSettingsStorage.GetPath(local, calibration, "BoardConfigProfiles")));
            // ZAxisConfig is not moved: it stays in the local folder and GetPath still points
            // there.
            Assert.Equal(Path.Combine(local, "Settings", "ZAxisConfig"), CalibrationSettingsStorage.GetPath(local, calibration, "ZAxisConfig"));
            Assert.True(File.Exists(Path.Combine(local, "Settings", "ZAxisConfig")));
            // A name that climbs out of the Settings folder is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => CalibrationSettingsStorage.GetPath(local, calibration, "../escape"));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
