/*
 * Checks that a serial number committed to a marking record file makes a later Prepare of that
 * same value throw, while a value not yet in the record still prepares.
 */
using System;
using System.IO;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class AutoTextHistoryTests
{
    /// <summary>A value already in the marking record is refused before the next mark when duplicates are checked.</summary>
    [Fact]
    public void MarkingHistoryRefusesADuplicateSerial()
    {
        // A fresh file name per run, so no earlier run's record can already hold SN0007.
        string path = Path.Combine(Path.GetTempPath(), "c2-autotext-" + Guid.NewGuid().ToString("N") + ".log");
        var config = new AutoTextConfig { Kind = AutoTextKind.SerialNumber, RecordMarkingText = true, CheckDuplicateMarkingText = true, MarkingRecordFile = path };
        try
        {
            var entry = AutoTextHistoryEntry.Capture(config, "SN0007")!;
            var now = DateTimeOffset.UtcNow;
            using (var history = AutoTextMarkingHistory.Prepare(new[] { entry }, now))
                Assert.Empty(history.CommitSuccessfulOutput(now));

            // SN0007 was committed just above, so preparing it again fails before any mark;
            // ThrowsAny also accepts subclasses of InvalidOperationException.
            Assert.ThrowsAny<InvalidOperationException>(() => AutoTextMarkingHistory.Prepare(new[] { entry }, now));
            // SN0008 is not in the record, so this Prepare must succeed.
            using var next = AutoTextMarkingHistory.Prepare(new[] { AutoTextHistoryEntry.Capture(config, "SN0008")! }, now);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
