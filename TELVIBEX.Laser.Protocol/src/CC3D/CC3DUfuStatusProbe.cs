/*
 * Reads a device's UFU1 update status without changing it by running a bundled helper executable
 * in "status" mode and checking the JSON report it writes. ReadAsync first gets the helper through
 * GetRuntimeAsync, which takes it from a per-hash cache or extracts it, then checks its SHA-256
 * against the embedded manifest. It then runs the helper under a 20-second limit, saves its output
 * streams to a per-call audit folder, and passes the report to Parse. Parse accepts only a report
 * that matches this device and this format, and builds a CC3DUfuDeviceStatus that turns role and
 * state codes into display text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Laser.Protocol.CC3D;
/// <summary>
/// When HasProtocolStatus is false only Note carries meaning; Summary then shows Note or a default
/// "not read" text.
/// </summary>
internal sealed record CC3DUfuDeviceStatus
{ internal bool HasProtocolStatus { get; init; } internal string? Note { get; init; }
 internal uint Role { get; init; } internal uint State { get; init; } internal uint BootVersion { get; init; }
 internal uint Generation { get; init; } internal uint Transaction { get; init; } internal uint ConfirmedSlot { get; init; }
 internal uint FallbackSlot { get; init; } internal uint LastError { get; init; } internal uint ResponseStatus { get; init; }
 internal DateTimeOffset ObservedAt { get; init; } internal string? ManifestPath { get; init; }
 internal static CC3DUfuDeviceStatus Unavailable(string reason) => new() { Note = reason };
 internal string Summary => HasProtocolStatus ? $"{RoleText} · {StateText}" : Note ?? "状态未读取";
 string RoleText => Role switch { 0 => $"产品 Boot v{BootVersion}", 1 => $"Golden v{BootVersion}", 2 => $"主固件 / Boot {BootVersion}", _ => $"未知角色 {Role} / Boot {BootVersion}" };
 string StateText => State switch { 1 => "已确认（CONFIRMED）", 2 => "已暂存（STAGED）", 3 => "正在安装（INSTALLING）", 4 => "等待启动确认（PENDING_BOOT）", 5 => "回滚（ROLLBACK）", 6 => "恢复模式（RECOVERY）", 7 => "等待回滚（ROLLBACK_PENDING）", _ => $"未知状态 {State}" };
 /// <summary>
 /// The warning line is added unless Role is 2 and State is 1; a raw status line appears only when
 /// ResponseStatus or LastError is nonzero.
 /// </summary>
 internal string Details => HasProtocolStatus
  ? $"{Summary}\n事务 0x{Transaction:X8} · 日志代次 {Generation} · 确认槽 {Slot(ConfirmedSlot)} · 回退槽 {Slot(FallbackSlot)}"
    + ((ResponseStatus == 0 && LastError == 0) ? "" : $"\n原始响应状态 0x{ResponseStatus:X2} · 设备服务错误 0x{LastError:X8}")
    + (Role != 2 || State != 1 ? "\n当前不是普通更新所需的已确认主固件状态；不会自动恢复、初始化或重启。" : "")
    + $"\n读取于 {ObservedAt.ToLocalTime():HH:mm:ss}（只读）"
  : Summary;
 /// <summary>
 /// uint.MaxValue marks an absent slot and is shown as "none"; any other value prints as its
 /// number.
 /// </summary>
 static string Slot(uint value) => value == uint.MaxValue ? "无" : value.ToString();
}

internal static class CC3DUfuStatusProbe
{
 /// <summary>
 /// Serializes extraction and hash checking so concurrent reads never write or verify the same
 /// cached executable at once.
 /// </summary>
 static readonly SemaphoreSlim CacheGate = new(1, 1);
 internal static async Task<CC3DUfuDeviceStatus> ReadAsync(string devicePath, CancellationToken token, string? auditRoot = null)
 {
  var path = CC3DUfuUpdateService.NormalizeDevicePath(devicePath);
  var serial = CC3DUfuUpdateService.UsbSerial(path); token.ThrowIfCancellationRequested();
  var root = auditRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLROVIA", "FirmwareUpdates", "Status");
  // A UTC millisecond timestamp plus a GUID gives each call its own audit folder, even when calls
  // start in the same millisecond.
  var folder = Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
  var manifest = Path.Combine(folder, "result.json"); var executable = await GetRuntimeAsync(root, token).ConfigureAwait(false);
  using var process = new Process { StartInfo = CreateStartInfo(executable, folder, manifest, path, serial) };
  // Cancelled by the caller's token or after 20 seconds, whichever comes first.
  using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(20)); token.ThrowIfCancellationRequested();
  if (!process.Start()) throw new IOException("只读状态查询进程未启动。");
  // Both pipes are drained from the start so the child cannot block on a full output buffer while
  // we wait for it to exit.
  var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
  // On cancellation the whole process tree is killed and drained, and caller cancellation is
  // rethrown as such. Only the deadline case becomes a TimeoutException.
  try { await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false); }
  catch (OperationCanceledException) { if (!process.HasExited) process.Kill(true); await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); await Task.WhenAll(stdout, stderr).ConfigureAwait(false); token.ThrowIfCancellationRequested(); throw new TimeoutException("状态读取超过 20 秒；本次只读查询已结束，未执行恢复或重启。"); }
  await File.WriteAllTextAsync(Path.Combine(folder, "stdout.log"), await stdout.ConfigureAwait(false), Encoding.UTF8).ConfigureAwait(false);
  await File.WriteAllTextAsync(Path.Combine(folder, "stderr.log"), await stderr.ConfigureAwait(false), Encoding.UTF8).ConfigureAwait(false); token.ThrowIfCancellationRequested();
  // The report must exist even on a nonzero exit. It is parsed before the exit code is checked so
  // that its "error" text can go into the exception.
  if (!File.Exists(manifest)) throw new IOException("设备已枚举，但未获得状态报告。");
  using var document = JsonDocument.Parse(await File.ReadAllTextAsync(manifest, token).ConfigureAwait(false));
  if (process.ExitCode != 0) throw new IOException("状态未读取：" + Text(document.RootElement, "error"));
  return Parse(document.RootElement, path, serial, manifest);
 }
 /// <summary>
 /// ArgumentList quotes each value separately, so paths with spaces reach the helper intact.
 /// </summary>
 internal static ProcessStartInfo CreateStartInfo(string executable, string folder, string manifest, string path, string serial)
 { var item = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
  foreach (var value in new[] { "--operation", "status", "--manifest", manifest, "--device-path", path, "--expected-serial", serial }) item.ArgumentList.Add(value); return item; }
 /// <summary>
 /// The embedded manifest must give a 64-character hex SHA-256 and architecture "win-x86". The
 /// cache folder is named after that hash, so a different helper build gets its own folder.
 /// </summary>
 static async Task<string> GetRuntimeAsync(string root, CancellationToken token)
 {
  using var stream = typeof(CC3DUfuUpdateService).Assembly.GetManifestResourceStream("CC3DUfuHost.manifest.json") ?? throw new IOException("安装缺少状态查询运行器清单。");
  using var metadata = JsonDocument.Parse(stream); var expected = Text(metadata.RootElement, "sha256");
  if (expected?.Length != 64 || Text(metadata.RootElement, "architecture") != "win-x86") throw new IOException("状态查询运行器清单无效。");
  if (expected.Any(value => !Uri.IsHexDigit(value))) throw new IOException("运行器摘要无效。"); var folder = Path.Combine(root, "Runtime", expected); var executable = Path.Combine(folder, "CC3DUfuHost.exe");
  await CacheGate.WaitAsync(token).ConfigureAwait(false); try { Directory.CreateDirectory(folder);
   if (!File.Exists(executable)) CC3DUfuUpdateService.ExtractRuntime(folder);
   // The hash is checked on every call, including cache hits, so a changed cached file fails
   // before any device is opened.
   using var file = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read); if (!string.Equals(Convert.ToHexString(SHA256.HashData(file)), expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("状态查询运行器缓存指纹不匹配，未打开设备。"); return executable;
  } finally { CacheGate.Release(); }
 }
 /// <summary>
 /// Throws unless schema, operation, PASS result, device path (compared case-insensitively) and
 /// serial all match, and both authorization flags are false. Then state.format must be 1 and
 /// state.abi 65536. A missing property makes GetProperty throw.
 /// </summary>
 internal static CC3DUfuDeviceStatus Parse(JsonElement report, string path, string serial, string manifest)
 { if (Text(report, "schema") != "solrovia.cc3d-ufu1/v1" || Text(report, "operation") != "status" || Text(report, "result") != "PASS" || !string.Equals(Text(report, "devicePath"), path, StringComparison.OrdinalIgnoreCase) || Text(report, "expectedSerial") != serial || report.GetProperty("goldenWriteAuthorized").GetBoolean() || report.GetProperty("provisionOrRecoveryAuthorized").GetBoolean()) throw new InvalidDataException("状态报告不属于所选设备，或未获得有效 UFU1 状态。"); var value = report.GetProperty("state"); if (Number(value, "format") != 1U || Number(value, "abi") != 65536U) throw new InvalidDataException("设备状态格式或 ABI 不受支持。");
  return new CC3DUfuDeviceStatus { HasProtocolStatus = true, Role = Number(value, "role"), State = Number(value, "state"), BootVersion = Number(value, "boot_version"), Generation = Number(value, "generation"), Transaction = Number(value, "transaction"), ConfirmedSlot = Number(value, "confirmed_slot"), FallbackSlot = Number(value, "fallback_slot"), LastError = Number(value, "last_error"), ResponseStatus = Number(value, "response_status"), ManifestPath = manifest, ObservedAt = DateTimeOffset.Now }; }
 /// <summary>
 /// Throws if the property is missing or is not a number that fits in a uint.
 /// </summary>
 static uint Number(JsonElement value, string name) => value.GetProperty(name).GetUInt32();
 /// <summary>
 /// Returns null for a missing or non-string property, so the comparisons above simply fail instead
 /// of throwing.
 /// </summary>
 static string? Text(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
}
