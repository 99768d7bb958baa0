/*
 * Checks that the production log service writes queued records to a file, keeps only the newest
 * lines under a line limit, and reports a failure when the path cannot be opened. Each test works
 * in its own temporary directory and deletes it afterwards. Records go in through Record and
 * FlushAsync is awaited before Status or the file is checked.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TELVIBEX.Core.Diagnostics;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class ProductionLogTests
{
    /// <summary>
    /// Caps the log at two lines; with archiving off, older lines are dropped rather than moved
    /// aside.
    /// </summary>
    private static ProductionLogSettings Settings(string path) => new()
    {
        Enabled = true,
        FilePath = path,
        Limit = ProductionLogLimit.Lines,
        MaximumLines = 2,
        ArchiveOnLineLimit = false,
    };

    /// <summary>Three mark counts into a two-line log: the oldest line is dropped, the time prefix filled.</summary>
    [Fact]
    public async Task MarkCountsAreWrittenWithinTheLineLimit()
    {
        // A new GUID per run keeps parallel or repeated runs from sharing a log file.
        string directory = Path.Combine(Path.GetTempPath(), "c2-prodlog-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(directory, "production.log");
        try
        {
            await using (var service = new ProductionLogService(Settings(path)))
            {
                var time = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);
                for (int count = 1; count <= 3; count++)
                    Assert.True(service.Record(new ProductionLogRecord(ProductionLogEvent.MarkCount, time) { MarkCount = count }));
                await service.FlushAsync();
                // Written counts all three records, even though the file keeps only the last two.
                Assert.Equal(3, service.Status.Written);
            }
            // The service is disposed before the file is read back.
            Assert.Equal(
                new[] { "[2026/03/04(05:06:07)] Mark Count : 2", "[2026/03/04(05:06:07)] Mark Count : 3" },
                File.ReadAllLines(path));
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Tests that a log path the service cannot open counts one failed write and records the last
    /// error.
    /// </summary>
    [Fact]
    public async Task AnUnwritableLogCountsAFailure()
    {
        string directory = Path.Combine(Path.GetTempPath(), "c2-prodlog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // The log path names an existing directory, so the file cannot be opened.
            string blocked = Path.Combine(directory, "taken.log");
            Directory.CreateDirectory(blocked);
            await using var service = new ProductionLogService(Settings(blocked));
            Assert.True(service.Record(new ProductionLogRecord(ProductionLogEvent.DialogOpened, DateTimeOffset.Now)));
            await service.FlushAsync();
            // Record accepted the entry, so the failure shows only after flushing, in Status.
            Assert.Equal(1, service.Status.Failed);
            Assert.NotNull(service.Status.LastError);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
