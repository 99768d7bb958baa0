/*
 * Saves and restores a calibration session as a JSON file whose payload is guarded by a SHA-256
 * hash. Write builds a payload from the session snapshot, flow state and UI state, hashes its
 * UTF-8 bytes, and writes the wrapping envelope to a temp file that then replaces the target. Read
 * reverses this: it bounds the file size, checks the hash, peeks at the schema number to pick the
 * current or legacy payload type, and migrates legacy sessions. Before returning, Read restores
 * the session and replays the flow into a wizard, so bad content throws before any caller state
 * changes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace SOLROVIA.CalibrationBench;

/// <summary>原子写入、读取并校验独立校正会话。</summary>
internal static class BenchCheckpoint
{
    /// <summary>
    /// Current payload schema; Read also accepts schema 1 through the legacy path.
    /// </summary>
    private const int Schema = 2;
    /// <summary>
    /// 8 MiB ceiling applied to the written envelope, the file read back, and the embedded payload.
    /// </summary>
    private const int MaximumBytes = 8 * 1024 * 1024;
    private const string Algorithm = "SOLROVIA.CalibrationBench/0.5.14";

    internal static string DirectoryPath
    {
        get
        {
            // A non-blank sandbox root redirects storage under that root instead of local
            // application data.
            var sandbox = Environment.GetEnvironmentVariable("TELVIBEX_SANDBOX_ROOT");
            if(!string.IsNullOrWhiteSpace(sandbox))
                return Path.Combine(Path.GetFullPath(sandbox), "ManualCalibration", "Resume");
            var platformRoot = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(platformRoot, "SOLROVIA", "ManualCalibration", "Resume");
        }
    }

    internal static string PathFor(string id, string? root = null)
    {
        // Exactly ten hex digits, so an id such as "../x" or one with a separator is rejected
        // before it reaches Path.Combine.
        if(id == null || !Regex.IsMatch(id, "^[a-fA-F0-9]{10}$", RegexOptions.CultureInvariant))
            throw new InvalidDataException("会话编号无效。");
        return Path.Combine(Path.GetFullPath(root ?? DirectoryPath), id + ".json");
    }
    internal static string? LatestPath(string? exceptId = null, string? root = null)
    {
        var directory = Path.GetFullPath(root ?? DirectoryPath);
        if(!Directory.Exists(directory)) return null;
        // Temp files end in ".tmp" and are not matched; on equal write times the pick among ties
        // is unspecified.
        return Directory.EnumerateFiles(directory, "*.json")
            .Where(path => !string.Equals(Path.GetFileNameWithoutExtension(path), exceptId,
                StringComparison.Ordinal))
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    internal static void Write(string path, BenchSession session,
                               BenchFlowState flow, BenchUiState ui)
    {
        // An unconfigured or null flow is a silent no-op, leaving any earlier file untouched.
        if(flow?.Configured != true) return;
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(ui);
        var payload = new Payload(Schema, Algorithm,
            session.CreateSnapshot(), flow, ui);
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var envelope = new Envelope(
            Convert.ToHexString(SHA256.HashData(payloadBytes)), payloadBytes);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope);
        // Size is checked before touching disk, so an oversized session never overwrites saved
        // progress.
        if(bytes.Length > MaximumBytes)
            throw new InvalidDataException("会话文件过大，未覆盖已保存进度。");
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The temp file sits beside the target so the move stays in one directory; the GUID keeps
        // concurrent writers apart.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using(var stream = new FileStream(temp, FileMode.CreateNew,
                                              FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flush(true) pushes the bytes to disk before the rename makes them visible.
                stream.Flush(true);
            }
            File.Move(temp, full, true);
        }
        finally { if(File.Exists(temp)) File.Delete(temp); }
    }

    internal static BenchResumeState Read(string path)
    {
        byte[] bytes;
        using(var stream = new FileStream(Path.GetFullPath(path), FileMode.Open,
                                          FileAccess.Read, FileShare.Read))
        {
            // Empty files and those over the ceiling are rejected before allocating.
            if(stream.Length <= 0 || stream.Length > MaximumBytes)
                throw new InvalidDataException("会话文件为空或过大。");
            bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
        }
        var envelope = JsonSerializer.Deserialize<Envelope>(bytes)
            ?? throw new InvalidDataException("会话文件为空。");
        // ToHexString yields uppercase, so the comparison ignores case to accept lowercase stored
        // hashes.
        if(envelope.Payload == null || envelope.Payload.Length > MaximumBytes
           || !string.Equals(envelope.Sha256,
               Convert.ToHexString(SHA256.HashData(envelope.Payload)),
               StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("会话文件校验失败，未恢复任何测量结果。");
        using var document = JsonDocument.Parse(envelope.Payload);
        // The schema is read first because it decides which record type the payload is
        // deserialized into.
        if(!document.RootElement.TryGetProperty("Schema", out var s)
           || !s.TryGetInt32(out var actualSchemaVersion))
            throw new InvalidDataException("会话格式不正确。");

        BenchSessionSnapshot session;
        BenchFlowState flow;
        BenchUiState ui;
        if(actualSchemaVersion == Schema)
        {
            var actual = JsonSerializer.Deserialize<Payload>(envelope.Payload)
                ?? throw new InvalidDataException("会话内容为空。");
            // A schema-2 payload written under another algorithm string is refused rather than
            // reinterpreted.
            if(actual.Algorithm != Algorithm)
                throw new InvalidDataException("会话校正算法版本不匹配。");
            session = actual.Session;
            flow = actual.Flow;
            ui = actual.Ui;
        }
        else if(actualSchemaVersion == 1)
        {
            var legacy = JsonSerializer.Deserialize<LegacyPayload>(envelope.Payload)
                ?? throw new InvalidDataException("旧会话内容为空。");
            // Legacy files are migrated only from the single accepted tool version.
            if(legacy.Version != "0.5.14")
                throw new InvalidDataException("只支持迁移独立校正工具 0.5.14 的会话。");
            session = BenchSessionSnapshot.FromLegacy0514(legacy.Session);
            flow = legacy.Flow;
            ui = legacy.Ui;
        }
        else throw new InvalidDataException("会话格式版本不受支持。");

        if(session == null || flow == null || ui == null || ui.Draft == null || !flow.Configured)
            throw new InvalidDataException("会话内容不完整，未恢复任何测量结果。");
        var restoredSession = BenchSession.RestoreSnapshot(session);
        // Validate the full flow contract before the UI mutates.
        new BenchWizardFlow().RestoreState(restoredSession, flow);
        return new BenchResumeState(restoredSession, flow, ui);
    }

    private sealed record Payload(
        [property:JsonPropertyName("Schema")] int Schema,
        [property:JsonPropertyName("Algorithm")] string Algorithm,
        [property:JsonPropertyName("Session")] BenchSessionSnapshot Session,
        [property:JsonPropertyName("Flow")] BenchFlowState Flow,
        [property:JsonPropertyName("Ui")] BenchUiState Ui);

    private sealed record LegacyPayload(
        [property:JsonPropertyName("Schema")] int Schema,
        [property:JsonPropertyName("Version")] string Version,
        [property:JsonPropertyName("Session")] Dictionary<string, JsonElement> Session,
        [property:JsonPropertyName("Flow")] BenchFlowState Flow,
        [property:JsonPropertyName("Ui")] BenchUiState Ui);

    /// <summary>
    /// The payload is a byte array, so System.Text.Json stores it as a base64 string.
    /// </summary>
    private sealed record Envelope(
        [property:JsonPropertyName("Sha256")] string Sha256,
        [property:JsonPropertyName("Payload")] byte[] Payload);
}
