using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// One progress report of a firmware update. ProgressUnit names what the counts measure when a
/// session reports raw phase counts; it is null for the chunk counts of the UFW2 transfer.
/// </summary>
internal sealed record CC3DFirmwareUpdateProgress(
    CC3DFirmwareUpdateStage Stage,
    string Message,
    int ConfirmedChunks,
    int TotalChunks,
    int Attempt,
    bool CommitIsCritical,
    string? ProgressUnit);

internal sealed class CC3DFirmwareUpdateResult
{
    internal bool Succeeded { get; init; }
    internal bool CommitAckWasLost { get; init; }
    internal uint PreviousFirmwareVersion { get; init; }
    internal uint RunningFirmwareVersion { get; init; }
    internal CC3DAuthStatus Authentication { get; init; }
    internal CC3DSdPrepareResponse Prepare { get; init; }
    internal int ChunkSize { get; init; }
    internal int ChunkCount { get; init; }
    internal int StreamAttempts { get; init; }
    internal string ManifestPath { get; init; } = null!;
}

/// <summary>One published step of an update, as the audit manifest keeps it.</summary>
internal sealed class CC3DFirmwareUpdateAuditEvent
{
    public DateTimeOffset AtUtc { get; set; }
    public string Stage { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string RawResponseHex { get; set; } = string.Empty;
}

/// <summary>
/// Everything one update attempt did, written as JSON: the package identity, the device's
/// answers, every published event and the outcome. Result stays "RUNNING" until the update ends.
/// </summary>
internal sealed class CC3DFirmwareUpdateManifest
{
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset? CompletedAtUtc { get; set; }
    public string Result { get; set; } = "RUNNING";
    public string FailureStage { get; set; } = string.Empty;
    public string FailureMessage { get; set; } = string.Empty;
    public string DevicePath { get; set; } = string.Empty;
    public string PackagePath { get; set; } = string.Empty;
    public long PackageLength { get; set; }
    public string PackageSha256 { get; set; } = string.Empty;
    public string PackageCrc32 { get; set; } = string.Empty;
    public int FormatVersion { get; set; }
    public uint KeyId { get; set; }
    public uint ProductId { get; set; }
    public string FirmwareVersion { get; set; } = string.Empty;
    public uint FirmwareVersionRaw { get; set; }
    public uint BuildId { get; set; }
    public string LoadAddress { get; set; } = string.Empty;
    public string EntryAddress { get; set; } = string.Empty;
    public uint Flags { get; set; }
    public int RequestedChunkSize { get; set; }
    public int DataPacingMilliseconds { get; set; }
    public int MaximumStreamRecoveries { get; set; }
    public string AuthenticationExpectation { get; set; } = string.Empty;
    public string InitialRuntime { get; set; } = string.Empty;
    public uint PreviousFirmwareVersion { get; set; }
    public byte BootVersion { get; set; }
    public List<CC3DSdPrepareAttemptAudit> PrepareAttempts { get; set; } = [];
    public string PrepareResponseHex { get; set; } = string.Empty;
    public string PrepareMode { get; set; } = string.Empty;
    public string TargetSlot { get; set; } = string.Empty;
    public string FallbackSlot { get; set; } = string.Empty;
    public uint NextSequence { get; set; }
    public int StreamAttempts { get; set; }
    public bool CommitAckWasLost { get; set; }
    public string CommitResponseHex { get; set; } = string.Empty;
    public uint RunningFirmwareVersion { get; set; }
    public string AuthenticationVerdict { get; set; } = string.Empty;
    public bool AuthenticationAllowed { get; set; }
    public byte AuthenticationFlags { get; set; }
    public bool IcapRestartRequested { get; set; }
    public bool IcapRestartVerified { get; set; }
    public List<CC3DFirmwareUpdateAuditEvent> Events { get; set; } = [];
}

/// <summary>
/// Keeps one attempt's manifest on disk. Each save replaces the whole file through a temporary
/// copy, so a reader never sees half a manifest; the final save of a successful update leaves the
/// file read-only.
/// </summary>
internal sealed class CC3DFirmwareUpdateAuditWriter
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    internal CC3DFirmwareUpdateAuditWriter(string? directory, DateTimeOffset startedAt, string packageSha256)
    {
        string root = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLROVIA", "FirmwareUpdates")
            : Path.GetFullPath(directory);
        string hash = string.IsNullOrEmpty(packageSha256) ? "unknown" : packageSha256[..Math.Min(12, packageSha256.Length)];
        ArchivePath = Path.Combine(root, $"ufw2-{startedAt.UtcDateTime:yyyyMMdd-HHmmss-fff}-{hash}.json");
    }

    /// <summary>The attempt's manifest file.</summary>
    internal string ArchivePath { get; }

    internal void SaveAttempt(CC3DFirmwareUpdateManifest manifest, bool final = false)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        Directory.CreateDirectory(Path.GetDirectoryName(ArchivePath)!);
        string temporary = ArchivePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(manifest, Json), Encoding.UTF8);
        File.Move(temporary, ArchivePath, overwrite: true);
        if (final) File.SetAttributes(ArchivePath, File.GetAttributes(ArchivePath) | FileAttributes.ReadOnly);
    }
}

/// <summary>
/// Cross-process ownership of one exact CC3D device path: firmware update, marking and board
/// maintenance each hold it while they talk to the device. It is an exclusive lock file named by
/// the path's hash, so it is released when disposed or when the holding process ends.
/// </summary>
internal sealed class CC3DFirmwareDeviceLock : IDisposable
{
    private const int RetryMilliseconds = 50;
    private FileStream? _stream;

    private CC3DFirmwareDeviceLock(FileStream stream) => _stream = stream;

    internal static async Task<CC3DFirmwareDeviceLock> AcquireAsync(string devicePath, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(devicePath)) throw new ArgumentException("An exact CC3D Device Path is required.", nameof(devicePath));
        string path = LockPath(devicePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new CC3DFirmwareDeviceLock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
            }
            catch (IOException) when (clock.Elapsed < timeout)
            {
                await Task.Delay(RetryMilliseconds, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException error)
            {
                throw new TimeoutException($"The CC3D device '{devicePath}' is held by another operation.", error);
            }
        }
    }

    /// <summary>Paths that differ only in case or a trailing NUL name the same device.</summary>
    private static string LockPath(string devicePath)
    {
        string normalized = devicePath.TrimEnd('\0').ToUpperInvariant();
        string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..32];
        return Path.Combine(Path.GetTempPath(), "SOLROVIA", "CC3DDeviceLocks", name + ".lock");
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _stream, null)?.Dispose();
    }
}
