/*
 * Keeps the most recent completed tiled position as one JSON file under the local application data
 * folder. TrySaveCompleted validates a record, writes it to a uniquely named temporary file,
 * flushes it and moves it over the target under a process-wide lock, then logs the save and
 * notifies Changed subscribers. LoadLatest reads without that lock and turns every failure into
 * null, so callers get either a record that passes the same IsValid checks or nothing.
 * CoordinateSignature hashes the coordinate-related settings into the 64-hex-digit form that
 * IsValid requires.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Window;

/// <summary>
/// Serialized shape of the saved position. A file that lacks any JsonRequired member fails to
/// deserialize, and LoadLatest reports that as null; the four encoder counts may be absent.
/// </summary>
internal sealed record TiledLastPositionRecord
{
    /// <summary>
    /// IsValid accepts only version 1, so a file with any other version is ignored on load and
    /// refused on save.
    /// </summary>
    [JsonRequired] public int Version { get; init; } = 1;
    [JsonRequired] public DateTimeOffset CompletedAt { get; init; }
    [JsonRequired] public string BoardDisplayName { get; init; }
    [JsonRequired] public string BoardStableId { get; init; }
    [JsonRequired] public string BoardDevicePath { get; init; }
    [JsonRequired] public double XMillimeters { get; init; }
    [JsonRequired] public double YMillimeters { get; init; }
    [JsonRequired] public int DeviceXPulses { get; init; }
    [JsonRequired] public int DeviceYPulses { get; init; }
    [JsonRequired] public int LogicalXPulses { get; init; }
    [JsonRequired] public int LogicalYPulses { get; init; }
    public int? DeviceXEncoderCounts { get; init; }
    public int? DeviceYEncoderCounts { get; init; }
    public int? LogicalXEncoderCounts { get; init; }
    public int? LogicalYEncoderCounts { get; init; }
    [JsonRequired] public string CoordinateSettingsSignature { get; init; }
}

internal static class TiledLastPositionStore
{
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };
    /// <summary>
    /// Serializes saves within this process so that two writers cannot interleave the
    /// temporary-file and move steps; loads do not take it.
    /// </summary>
    private static readonly object Gate = new();
    private const int MaximumRecordBytes = 64 * 1024;
    internal static event Action? Changed;

    internal static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SOLROVIA", "Tiling", "last-completed-position.json");

    internal static TiledLastPositionRecord? LoadLatest()
    {
        // The share flags let a save replace or delete the file while it is open for reading. A
        // missing file, an I/O error, malformed JSON or a missing required member all reach the
        // catch below and yield null.
        try
        {
            using FileStream stream = new(FilePath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Empty files and files larger than MaximumRecordBytes are treated as absent and are
            // not parsed.
            if (stream.Length is <= 0 or > MaximumRecordBytes) return null;
            TiledLastPositionRecord? record = JsonSerializer.Deserialize<TiledLastPositionRecord>(stream);
            return IsValid(record) ? record : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static string CoordinateSignature(TiledMarkingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The anonymous object's members are in a fixed order, so identical settings always
        // produce identical JSON; changing the embedded Version constant changes every signature.
        string payload = JsonSerializer.Serialize(new
        {
            Version = 2,
            settings.Positioning.SwapAxes,
            settings.Positioning.ProgramOriginX,
            settings.Positioning.ProgramOriginY,
            X = new
            {
                Mapping = MechanicalXYCoordinateSystem.AxisSignature(settings.XAxis),
                settings.XAxis.EncoderCountsPerMm,
                settings.XAxis.EncoderReverse,
            },
            Y = new
            {
                Mapping = MechanicalXYCoordinateSystem.AxisSignature(settings.YAxis),
                settings.YAxis.EncoderCountsPerMm,
                settings.YAxis.EncoderReverse,
            },
        });
        // SHA-256 gives 32 bytes, and ToHexString turns them into 64 uppercase hex characters, the
        // exact form IsValid checks.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    internal static bool TrySaveCompleted(TiledLastPositionRecord record, CancellationToken token)
    {
        // Workshop verification and sandbox preview can execute the UI but must
        // never replace the operator's physical reference stored in LocalAppData.
        if (!AppContext.HardwareAccessAllowed || AppContext.IsInSandbox || token.IsCancellationRequested)
            return false;

        string? temporaryPath = null;
        try
        {
            // This InvalidDataException is caught by the general handler below, so an invalid
            // record is logged and the method returns false instead of throwing.
            if (!IsValid(record)) throw new InvalidDataException("Invalid completed tiled position record.");
            lock (Gate)
            {
                token.ThrowIfCancellationRequested();
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A GUID in N format is 32 hex digits, which makes the name unique; CreateNew
                // fails rather than overwrites if that file exists.
                temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    JsonSerializer.Serialize(stream, record, WriteOptions);
                    // WriteThrough plus the disk flush make the content durable before the move,
                    // so the target is only ever replaced by a fully written file.
                    stream.Flush(flushToDisk: true);
                }
                token.ThrowIfCancellationRequested();
                // The flags are checked again after the write; returning here still runs the
                // finally block, which removes the temporary file.
                if (!AppContext.HardwareAccessAllowed || AppContext.IsInSandbox) return false;
                File.Move(temporaryPath, path, overwrite: true);
                temporaryPath = null;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation requested through this token returns false without logging; a
            // cancellation raised for any other token falls to the general handler and is logged.
            return false;
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write("UI.CC3D.TilingLastPositionSaveFailed", exception: ex);
            return false;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); }
                catch (Exception ex)
                { HardwareRuntimeLog.Write("UI.CC3D.TilingLastPositionCleanupFailed", exception: ex); }
            }
        }

        HardwareRuntimeLog.Write("UI.CC3D.TilingLastPositionSaved", data: new Dictionary<string, object?>
        {
            ["completedAt"] = record.CompletedAt,
            ["boardStableId"] = record.BoardStableId,
            ["xMm"] = record.XMillimeters,
            ["yMm"] = record.YMillimeters,
        });
        // Each handler runs in its own try block, so an observer that throws is logged and neither
        // stops later observers nor changes the true result.
        foreach (Action observer in Changed?.GetInvocationList() ?? [])
        {
            try { observer(); }
            catch (Exception ex)
            { HardwareRuntimeLog.Write("UI.CC3D.TilingLastPositionObserverFailed", exception: ex); }
        }
        return true;
    }

    /// <summary>
    /// Pulse counts and encoder counts are not checked here. The signature must be exactly 64 hex
    /// digits, which matches CoordinateSignature's output.
    /// </summary>
    private static bool IsValid(TiledLastPositionRecord? record) =>
        record is not null &&
        record.Version == 1 &&
        record.CompletedAt != default &&
        !string.IsNullOrWhiteSpace(record.BoardDisplayName) &&
        !string.IsNullOrWhiteSpace(record.BoardStableId) &&
        !string.IsNullOrWhiteSpace(record.BoardDevicePath) &&
        double.IsFinite(record.XMillimeters) &&
        double.IsFinite(record.YMillimeters) &&
        record.CoordinateSettingsSignature is { Length: 64 } &&
        record.CoordinateSettingsSignature.All(Uri.IsHexDigit);
}
