/*
 * Saves a ruler's settings and one tick item to a uniquely named temporary JSON file, opens it
 * back and compares each value, then overwrites the file with broken JSON and expects Open to
 * return null instead of throwing.
 */
using System;
using System.IO;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class RulerFileServiceTests
{
    /// <summary>
    /// A saved ruler file opens back with its settings and tick items; a file that is not ruler
    /// JSON opens as null.
    /// </summary>
    [Fact]
    public void SavedRulerOpensBackAndMalformedFileOpensAsNull()
    {
        // The GUID in the name keeps concurrent test runs from sharing one file.
        string path = Path.Combine(Path.GetTempPath(), "ruler-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var data = new RulerFileData { WorkDiameter = 42.5, TotalCount = 3, EnableYAxis = true };
            data.TickItems.Add(new RulerTickItemData { TickType = 2, FontName = "Arial", TextHeight = 5 });
            Assert.True(RulerFileService.Save(path, data));

            var opened = RulerFileService.Open(path);
            Assert.NotNull(opened);
            // Version is never set on the saved data, yet it must read back as CurrentVersion.
            Assert.Equal(RulerFileService.CurrentVersion, opened.Version);
            Assert.Equal(42.5, opened.WorkDiameter);
            Assert.Equal(3, opened.TotalCount);
            Assert.True(opened.EnableYAxis);
            var tick = Assert.Single(opened.TickItems);
            Assert.Equal((2, "Arial", 5.0), (tick.TickType, tick.FontName, tick.TextHeight));

            // Reusing the same path lets the one delete in finally clean up both cases.
            File.WriteAllText(path, "{ not json");
            Assert.Null(RulerFileService.Open(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
