/*
 * Checks that VersionCheck.Parse flags an update only for a newer version, passes the forced flag
 * and URL through, and returns null for an empty dictionary.
 */
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class VersionCheckTests
{
    [Fact]
    public void AnUpdateIsAvailableOnlyForANewerVersion()
    {
        var newer = VersionCheck.Parse(new() { ["UpdateVersion"] = "999.0.0.0", ["UpdateUrl"] = "https://example.invalid/setup.exe", ["ForceUpdate"] = "true" });
        Assert.NotNull(newer);
        Assert.True(newer!.UpdateAvailable);
        Assert.True(newer.IsMandatoryUpdate);
        Assert.Equal("https://example.invalid/setup.exe", newer.UpdateUrl);
        // An explicit UpdateAvailable of true must still lose to the version comparison.
        var older = VersionCheck.Parse(new() { ["UpdateVersion"] = "0.0.0.1", ["UpdateAvailable"] = "true" });
        Assert.False(older!.UpdateAvailable);
        Assert.Null(VersionCheck.Parse(new()));
    }
}
