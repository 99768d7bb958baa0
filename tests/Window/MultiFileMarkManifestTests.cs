/*
 * Round-trips a multi-file mark manifest through Save and Load and checks how FindMatch picks an
 * item from input bits. It also checks that a stale-telemetry block reason makes the auto-disarm
 * check count a poll rather than disarm.
 */
using System.IO;
using TELVIBEX.Core.Laser;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class MultiFileMarkManifestTests
{
    [Fact]
    public void TheSavedManifestReadsBack_AndTheInputsSelectTheFirstEnabledMatchingFile()
    {
        var path = Path.Combine(Path.GetTempPath(), $"multifile-{Guid.NewGuid():N}.{MultiFileMarkDocument.FileExtension}");
        try
        {
            var manifest = new MultiFileMarkDocument { LastFileName = "b.xd" };
            // Items are tried in list order; this disabled item would otherwise match any input
            // with bit 0 set.
            manifest.Items.Add(new MultiFileMarkItem { FileName = "off.xd", IoMask = 0x1, IoExpectedValue = 0x1, Enabled = false });
            manifest.Items.Add(new MultiFileMarkItem { FileName = "a.xd", IoMask = 0x6, IoExpectedValue = 0x4, Count = 3 });
            manifest.Items.Add(new MultiFileMarkItem { FileName = "b.xd", IoMask = 0x8, IoExpectedValue = 0x8 });
            manifest.Save(path);

            var loaded = MultiFileMarkDocument.Load(path);

            Assert.Equal(3, loaded.Items.Count);
            Assert.Equal("b.xd", loaded.LastFileName);
            Assert.Equal(3, loaded.Items[1].Count);
            // Mask 0x8 has only bit 3 set, and the trigger port index read back is 3.
            Assert.Equal(3, loaded.Items[2].TriggerPortIndex);
            Assert.False(loaded.Items[0].Enabled);
            // Bits outside the mask are ignored; the disabled item never matches.
            Assert.Equal("a.xd", loaded.FindMatch(0x5)!.FileName);
            // 0x7 masked with 0x6 gives 0x6 rather than 0x4, and masked with 0x8 gives 0, so no
            // enabled item matches.
            Assert.Null(loaded.FindMatch(0x7));
            // 0x9 masked with 0x6 gives 0 and fails a.xd; masked with 0x8 it gives 0x8 and matches
            // b.xd.
            Assert.Equal("b.xd", loaded.FindMatch(0x9)!.FileName);
            // A bare file name is resolved against the folder holding the manifest.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(path)!, "a.xd"), loaded.Items[1].ResolveFileName(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void StaleTelemetry_AsGivenByTheBlockReason_IsHeldForTheGracePeriod()
    {
        // The block reason is the localized text, not the fixed Chinese constant.
        int polls = 0;
        Assert.False(MultiFileMarkManager.ShouldAutoDisarmInputHealth(
            Tr.T("MultiFile_Reason_StaleTelemetry"), false, false, ref polls));
        Assert.Equal(1, polls);
    }
}
