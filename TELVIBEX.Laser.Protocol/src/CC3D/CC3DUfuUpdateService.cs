/*
 * Runs one firmware update session against a single selected USB device and turns the external
 * updater's written result into a success value or an exception. The request is checked first:
 * lease, device path, derived serial and package signature. A fresh per-session folder then
 * receives a snapshot of the package, optional metadata and the extracted updater executable. The
 * updater is started with arguments that bind it to that device, and its two output pipes are
 * copied to log files while tagged lines become progress reports. After exit, result.json is read
 * and either passed to ValidateSuccess or explained by DescribeFailure. _running rejects
 * overlapping sessions, and _critical changes how cancellation is reported once the process is
 * about to start.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TELVIBEX.Common;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Runs the bundled x86 UFU1 updater. One execution is one complete maintenance
/// session.
/// </summary>
internal sealed class CC3DUfuUpdateService : IDisposable {
    /// <summary>
    /// Holds 0 or 1. UpdateAsync sets it with CompareExchange on entry and its finally block clears
    /// it, so a second concurrent caller gets an exception rather than waiting.
    /// </summary>
    private int _running;
    /// <summary>
    /// Set to 1 just before the updater starts and cleared in finally. While it is set, an
    /// OperationCanceledException falls through to the general catch and is reported as a failed
    /// update.
    /// </summary>
    private int _critical;

    // Once the updater is about to start, cancellation is reported as an update failure.
    internal bool IsCommitCritical => Volatile.Read(ref _critical) != 0;

    // Only one update session may run at a time on this service.
    internal async Task<CC3DUfuUpdateResult> UpdateAsync(
        CC3DUfuUpdateRequest request,
        IProgress<CC3DFirmwareUpdateProgress>? progress,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(request);
        // The guard is claimed outside the try block, so a rejected second caller throws without
        // reaching the finally and cannot clear the flag of the session already running.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            throw new InvalidOperationException("同一更新会话已运行。");
        // Stays null until the session folder exists. The catch block uses null here to decide
        // whether a failure can be wrapped with a manifest path.
        string? manifest = null;
        try {
            cancellationToken.ThrowIfCancellationRequested();
            // The lease is checked before anything is written, and again just
            // before the updater process is started.
            RequireLease(request.OperationLease);
            // The normalized path and the serial taken from it are passed to the updater and later
            // compared against the devicePath and expectedSerial fields of the result.
            string path = NormalizeDevicePath(request.DevicePath);
            string serial = UsbSerial(path);
            var package = request.Package ?? throw new InvalidOperationException("未选择已验签更新包。");
            package.RequireTrustedSignature(
                request.SignatureVerifier ?? new Ufw2PemSignatureVerifier());
            // A blank ManifestDirectory falls back to a folder under the user's local application
            // data; any other value is made absolute.
            var root = string.IsNullOrWhiteSpace(request.ManifestDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SOLROVIA", "FirmwareUpdates")
                : Path.GetFullPath(request.ManifestDirectory);
            // The name is an 18-character UTC stamp with milliseconds, a dash and 32 hex digits,
            // 51 characters in all. Each session therefore gets its own new folder, and the
            // CreateNew writes below do not collide.
            var folder = Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" +
                                           Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            manifest = Path.Combine(folder, "result.json");
            var snapshot = Path.Combine(folder, "input" + package.Extension);
            await using (var source = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write,
                FileShare.None)) {
                // The updater is given this copy of the bytes whose signature was just checked,
                // not a path supplied by the caller.
                await source.WriteAsync(package.Bytes, cancellationToken).ConfigureAwait(false);
            }
            // The metadata sidecar is named after the snapshot with ".json" appended, for example
            // input<extension>.json.
            if (package.HasRtlMetadata) {
                await using var metadata = new FileStream(snapshot + ".json", FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                await metadata.WriteAsync(package.Metadata, cancellationToken).ConfigureAwait(false);
            }
            // ExtractRuntime writes and fingerprint-checks the executable inside the same session
            // folder before it is used here.
            var start = new ProcessStartInfo(ExtractRuntime(folder)) {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            // The updater is bound to the selected device by its exact path and serial.
            foreach (var argument in new[] {
                "--operation", "upgrade",
                "--kind", package.Kind, "--package", snapshot, "--manifest", manifest,
                "--device-path", path, "--expected-serial", serial,
            }) start.ArgumentList.Add(argument);
            // Requests UTF-8 I/O from the child's runtime so its output matches the UTF-8 decoding
            // set for both redirected streams.
            start.Environment["PYTHONUTF8"] = "1";
            start.Environment["PYTHONIOENCODING"] = "utf-8";
            cancellationToken.ThrowIfCancellationRequested();
            // This second check catches a lease revoked or a cancellation made while the files
            // were being written. After it, the session is treated as committed.
            RequireLease(request.OperationLease);
            Volatile.Write(ref _critical, 1);
            progress?.Report(new CC3DFirmwareUpdateProgress(
                CC3DFirmwareUpdateStage.AcquiringChannel,
                "开始 UFU1 维护会话；此后请保持供电，等待启动验收与持久确认。",
                0, 0, 0, true, "status"));
            using var process = new Process { StartInfo = start };
            if (!process.Start()) throw new IOException("随附 UFU1 更新进程未启动。");

            // Both pipes are always drained so the updater cannot block on a full
            // pipe. The final JSON manifest decides the outcome.
            var stdout = DrainAsync(process.StandardOutput, Path.Combine(folder, "stdout.log"),
                progress);
            var stderr = DrainAsync(process.StandardError, Path.Combine(folder, "stderr.log"), null);
            // CancellationToken.None is deliberate: once the updater runs, the caller's token is
            // no longer observed and the method always waits for the process to exit.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            // Waiting for both drains also surfaces a log-write failure, which DrainAsync raises
            // only after its pipe reaches end of stream.
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            if (!File.Exists(manifest))
                throw new IOException("更新进程未留下结果清单，结果未知；请保留供电与操作记录。");
            // The manifest is read without the caller's token for the same reason as the wait
            // above: after the commit point the outcome must still be read.
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(manifest, CancellationToken.None)
                .ConfigureAwait(false));
            var report = doc.RootElement;
            // A nonzero exit code or any result other than "PASS" is a failure. DescribeFailure
            // builds the message, and because the exception is already a CC3DUfuUpdateException
            // the catch rethrows it unchanged.
            if (process.ExitCode != 0 || Text(report, "result") != "PASS")
                throw new CC3DUfuUpdateException(DescribeFailure(report, path, serial), manifest);
            // ValidateSuccess throws on any mismatch, so reaching the Completed report means every
            // check in it passed.
            var result = ValidateSuccess(report, package, path, serial, manifest);
            progress?.Report(new CC3DFirmwareUpdateProgress(CC3DFirmwareUpdateStage.Completed,
                result.AlreadyConfirmed ? "已是相同且已确认的目标文件；未重复轮换回退槽。"
                    : "运行组件、原始 ATSHA PASS 与持久 CONFIRMED 均已核对。",
                0, 0, 0, false, "status"));
            return result;
        } catch (OperationCanceledException) when (!IsCommitCritical) {
            throw;
        } catch (Exception ex) {
            progress?.Report(new CC3DFirmwareUpdateProgress(CC3DFirmwareUpdateStage.Failed,
                "UFU1 更新未完成，请查看实际原因和操作记录。", 0, 0, 0, false, "status"));
            // A failure that happens before the session folder exists keeps its original exception
            // type. Every later failure carries the manifest path for inspection.
            if (ex is CC3DUfuUpdateException || manifest is null) throw;
            throw new CC3DUfuUpdateException(ex.Message, manifest, ex);
        } finally {
            Volatile.Write(ref _critical, 0);
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>
    /// Builds a failure message from a result that did not pass and never reports success. The
    /// identity of the result is checked first, then whether enough final-state evidence is
    /// present, and only then is the observed state described.
    /// </summary>
    internal static string DescribeFailure(JsonElement report, string path, string serial) {
        var raw = Text(report, "error") ?? "运行器未完成健康确认。";
        // Caps the shown error at 480 characters. For example, a 600-character error keeps its
        // first 480 characters plus a note pointing to the operation log.
        var display = raw.Length <= 480 ? raw : raw[..480] + "…（完整错误见操作记录）";
        // If any of schema, operation, serial or path differs from this session, the recorded
        // state is not used and only the raw reason is shown.
        if (Text(report, "schema") != "solrovia.cc3d-ufu1/v1" ||
            Text(report, "operation") != "upgrade" || Text(report, "expectedSerial") != serial ||
            !string.Equals(Text(report, "devicePath"), path, StringComparison.OrdinalIgnoreCase))
            return $"结果记录与所选设备不匹配，不能采用其中的状态。\n原始原因：{display}";
        // Requires operationState.reconciliation.observed to be an object holding role, state,
        // transaction and boot_version as unsigned numbers. A zero value counts as present.
        if (!report.TryGetProperty("operationState", out var op) ||
            op.ValueKind != JsonValueKind.Object ||
            !op.TryGetProperty("reconciliation", out var rec) ||
            rec.ValueKind != JsonValueKind.Object ||
            !rec.TryGetProperty("observed", out var o) ||
            o.ValueKind != JsonValueKind.Object || !TryGetUInt32(o, "role", out var role) ||
            !TryGetUInt32(o, "state", out var state) ||
            !TryGetUInt32(o, "transaction", out var observedTx) ||
            !TryGetUInt32(o, "boot_version", out var boot))
            return $"尚未取得足够的最终状态证据，未报告更新成功。\n原始原因：{display}";
        // The observed state is tied to this session only when reconciliation reports
        // OBSERVED_NO_WRITES and the operation nonce equals the observed transaction.
        var correlated = Text(rec, "result") == "OBSERVED_NO_WRITES" &&
            TryGetUInt32(op, "nonce", out var nonce) && nonce == observedTx;
        var status = new CC3DUfuDeviceStatus { HasProtocolStatus = true,
            Role = role, State = state, BootVersion = boot }.Summary;
        // X8 pads the transaction to eight hex digits, so 255 is shown as 0x000000FF.
        var guidance = $"最近一次只读核对：{status}；事务 0x{observedTx:X8}。";
        // The staged-candidate note for state 2 is added only when the state is correlated; an
        // uncorrelated state always gets the "not continued" note instead.
        if (!correlated)
            guidance += "\n该状态未绑定到本次候选事务，未自动继续。";
        else if (state == 2) guidance += "\n候选固件已暂存；尚未完成安装与最终确认，不是更新成功。";
        else guidance += "\n这只是状态观测，尚未通过本次完整验收。";
        // A last_error that is absent or zero adds nothing. Any other value is appended in
        // eight-digit hex.
        if (TryGetUInt32(o, "last_error", out var serviceError) && serviceError != 0)
            guidance += $"\n设备已有服务错误：0x{serviceError:X8}。";
        return $"{guidance}\n原始原因：{display}";
    }

    internal static string NormalizeDevicePath(string? path) {
        // Trailing NUL characters are stripped first, so only interior NULs, CR, LF or tab cause
        // rejection below.
        path = path?.TrimEnd('\0');
        // Reject empty, overlong or control-character paths before they reach the updater.
        if (string.IsNullOrEmpty(path) || path.Length > 2048 || path.IndexOfAny(['\0', '\r', '\n', '\t']) >= 0)
            throw new ArgumentException("USB 完整路径无效。");
        return path;
    }

    /// <summary>
    /// Only a lease authorized for the Maintenance capability passes. The cancellation token
    /// returned by the gate is discarded.
    /// </summary>
    private static void RequireLease(IDisposable? lease) {
        CancellationToken ignored = default;
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease,
                LaserOperationCapability.Maintenance, out ignored))
            throw new UnauthorizedAccessException(
                "必须持有当前有效的固件维护专用租约；普通作业或已撤销租约不能更新固件。");
    }

    /// <summary>
    /// Splits the rest of the path after a fixed vid/pid prefix on '#' and requires exactly two
    /// parts: a serial starting with CC3D and a GUID. For example, prefix + "cc3d0001#{guid}"
    /// yields "CC3D0001". Extra segments or a missing GUID throw rather than fall back to another
    /// device.
    /// </summary>
    internal static string UsbSerial(string path) {
        const string prefix = @"\\?\usb#vid_04b4&pid_1004#";
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("请选择 CC3D 04B4:1004 生产接口。");
        var rest = path[prefix.Length..].Split('#');
        if (rest.Length != 2 || !rest[0].StartsWith("CC3D", StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParse(rest[1], out _))
            throw new ArgumentException("USB 路径缺少可精确绑定的 CC3D 序列号，未选择第一台设备替代。");
        return rest[0].ToUpperInvariant();
    }

    /// <summary>
    /// Copies the embedded updater into the folder and accepts it only if the embedded manifest
    /// says win-x86 and the file on disk matches the manifest's SHA-256 and has an x86 PE machine
    /// field.
    /// </summary>
    internal static string ExtractRuntime(string folder) {
        var assembly = typeof(CC3DUfuUpdateService).Assembly;
        using var manifestStream = assembly.GetManifestResourceStream("CC3DUfuHost.manifest.json")
            ?? throw new IOException("安装缺少 UFU1 运行器清单。");
        using var manifest = JsonDocument.Parse(manifestStream);
        if (Text(manifest.RootElement, "architecture") != "win-x86")
            throw new IOException("运行器架构不是 win-x86。");
        using var resource = assembly.GetManifestResourceStream("CC3DUfuHost.exe")
            ?? throw new IOException("安装缺少随附 UFU1 运行器。");
        var path = Path.Combine(folder, "CC3DUfuHost.exe");
        using (var destination = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            resource.CopyTo(destination);
        // The file is read back from disk so the hash covers the bytes actually written, not only
        // the resource stream.
        var bytes = File.ReadAllBytes(path);
        // Verify the executable written to disk against the manifest hash and
        // require an x86 (IMAGE_FILE_MACHINE_I386) PE header.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), Text(manifest.RootElement, "sha256"),
                StringComparison.OrdinalIgnoreCase) ||
            bytes.Length < 64 || BitConverter.ToUInt16(bytes, BitConverter.ToInt32(bytes, 60) + 4) != 0x014c)
            throw new IOException("随附 x86 运行器指纹不匹配。");
        return path;
    }

    /// <summary>
    /// Reads its pipe until end of stream whatever happens to the log, so the child never stalls on
    /// a full pipe. A log failure is remembered and thrown only after draining ends.
    /// </summary>
    private static async Task DrainAsync(StreamReader reader, string logPath,
        IProgress<CC3DFirmwareUpdateProgress>? progress) {
        StreamWriter? writer = null;
        Exception? logFailure = null;
        try {
            // If the log cannot be created, lines are still read and progress is still reported;
            // the failure is raised at the end.
            writer = new StreamWriter(logPath, append: false, new UTF8Encoding(false)) {
                AutoFlush = true,
            };
        } catch (Exception ex) {
            logFailure = ex;
        }
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line) {
            // After the first write error, logging stops but reading continues.
            if (writer is not null && logFailure is null) {
                try {
                    await writer.WriteLineAsync(line).ConfigureAwait(false);
                } catch (Exception ex) {
                    logFailure = ex;
                }
            }
            // Only tagged event lines are reported as progress; malformed events are ignored.
            if (progress is null || !line.StartsWith("BUILDCENTER_UPDATE_EVENT=", StringComparison.Ordinal)) continue;
            try {
                // A parse error or an exception from the progress handler is swallowed so that
                // draining continues.
                using var json = JsonDocument.Parse(line[25..]);
                progress.Report(ParseProgress(json.RootElement));
            } catch { }
        }
        // A Dispose error is kept only if no earlier log error was recorded.
        try { writer?.Dispose(); }
        catch (Exception ex) { logFailure ??= ex; }
        // A lost update log fails the update.
        if (logFailure is not null)
            throw new IOException($"进程已结束，但更新日志写入失败：{logPath}", logFailure);
    }

    /// <summary>
    /// Converts one tagged event object into a Committing-stage progress report. Missing text
    /// fields fall back to defaults, and counts that are not integers become 0.
    /// </summary>
    internal static CC3DFirmwareUpdateProgress ParseProgress(JsonElement item) {
        var unit = Text(item, "progress_unit") ?? "status";
        var message = Text(item, "message") ?? "UFU1 更新中";
        // A numeric phase, when present, decides the progress unit.
        int done = item.TryGetProperty("done", out var doneNode) && doneNode.TryGetInt32(out var d) ? d : 0;
        int total = item.TryGetProperty("total", out var totalNode) && totalNode.TryGetInt32(out var t) ? t : 0;
        // An integer phase overrides progress_unit; for example, phase 3 gives sd_sectors, and any
        // integer not listed gives unknown_phase. The usb_input_file_bytes unit can come only from
        // progress_unit, since no phase maps to it.
        if (item.TryGetProperty("phase", out var phase) && phase.TryGetInt32(out var value)) {
            unit = value switch {
                2 or 4 => "sd_complete_package_bytes",
                3 => "sd_sectors",
                5 or 6 => "device_phase_bytes",
                16 or 17 or 18 => "product_nor_sectors",
                _ => "unknown_phase",
            };
        }
        // An unknown phase keeps its raw counts only in the message and is shown
        // as indeterminate.
        if (unit == "unknown_phase") {
            // For example, phase 9 with done 10 and total 20 appends the raw counts 10/20 to the
            // message, then reports 0/0.
            message += $"（未知阶段，原始计数 {done}/{total}；等待最终回复）";
            done = 0; total = 0;
        }
        // Counts are shown only when total is positive and done lies between 0 and total. For
        // example, 1500 of 4096 sectors is appended with culture group separators; any other pair
        // is reset to 0/0.
        if (total > 0 && done >= 0 && done <= total) {
            bool sectors = unit is "product_nor_sectors" or "sd_sectors";
            message += $"：{done:N0}/{total:N0} {(sectors ? "扇区（当前阶段）" :
                unit == "usb_input_file_bytes" ? "字节（USB 输入文件）" :
                unit == "sd_complete_package_bytes" ? "字节（SD 完整候选）" : "字节（当前阶段）")}";
        } else { done = 0; total = 0; }
        return new CC3DFirmwareUpdateProgress(CC3DFirmwareUpdateStage.Committing, message,
            done, total, 0, true, unit);
    }

    /// <summary>
    /// Throws CC3DUfuUpdateException at the first failed Require. A missing property or wrong JSON
    /// type throws from GetProperty, GetUInt32 or GetBoolean instead, and UpdateAsync then wraps
    /// that exception with the manifest path.
    /// </summary>
    internal static CC3DUfuUpdateResult ValidateSuccess(JsonElement report, UfuPackage package, string path,
        string serial, string manifest) {
        void Require(bool condition, string reason) {
            if (!condition) throw new CC3DUfuUpdateException(reason, manifest);
        }
        // Both authorization flags must be present JSON booleans and false; a missing flag throws
        // rather than passing.
        Require(Text(report, "schema") == "solrovia.cc3d-ufu1/v1" && Text(report, "result") == "PASS" &&
                Text(report, "operation") == "upgrade" && Text(report, "kind") == package.Kind &&
                Text(report, "expectedSerial") == serial &&
                string.Equals(Text(report, "devicePath"), path, StringComparison.OrdinalIgnoreCase) &&
                !report.GetProperty("goldenWriteAuthorized").GetBoolean() &&
                !report.GetProperty("provisionOrRecoveryAuthorized").GetBoolean(),
            "结果清单目标、模式或权限不匹配。");
        var state = report.GetProperty("state");
        var op = report.GetProperty("operationState");
        var before = op.GetProperty("baseline");
        var actual = state.GetProperty("actual_components");
        var health = op.GetProperty("health_acceptance");
        var final = health.GetProperty("final_status");
        var raw = health.GetProperty("raw_auth");
        // Exactly two raw authentication entries are required. Each must decode from hex to at
        // least 4 bytes with fixed first three values, and invalid hex throws FormatException.
        Require(raw.GetArrayLength() == 2, "缺少两轮原始 ATSHA 验收。");
        foreach (var item in raw.EnumerateArray()) {
            var bytes = Convert.FromHexString(item.GetString()!);
            Require(bytes.Length >= 4 && bytes[0] == 0x6B && bytes[1] == 0x00 && bytes[2] == 0x01,
                "认证不是原始 ATSHA PASS。");
        }
        // The persisted state must match fixed values exactly. candidate_slot must be
        // uint.MaxValue, confirmed_slot must be below 4 and equal to installed_slot, and the
        // running firmware version and hash must equal the package's.
        Require(Number(state, "role") == 2 && Number(state, "state") == 1 && Number(state, "flags") == 0 &&
                Number(state, "attempts") == 0 && Number(state, "last_error") == 0 &&
                Number(state, "response_status") == 0 && Number(state, "candidate_slot") == uint.MaxValue &&
                Number(state, "confirmed_slot") < 4 && Number(state, "installed_slot") == Number(state, "confirmed_slot") &&
                Number(actual, "firmware_version") == package.FirmwareVersion &&
                SameHash(Text(actual, "firmware_sha256"), package.FirmwareSha256),
            "实际固件、摘要或持久状态未匹配目标。");
        // Cross-checks the manifest's state against the final read-only status from health
        // acceptance.
        Require(Number(state, "transaction") == Number(final, "transaction") &&
                Text(state, "package_sha256") == Text(final, "package_sha256") &&
                Number(final, "state") == 1 && Number(final, "flags") == 0,
            "清单与最终只读状态不一致。");
        var already = Text(state, "update_result") == "ALREADY_CONFIRMED";
        Require(already || Text(state, "update_result") == "CONFIRMED", "没有明确的持久确认结果。");
        // The baseline must show the same role and state values that are required after the
        // update.
        Require(Number(before, "role") == 2 && Number(before, "state") == 1,
            "未从已确认产品基线更新。");
        // A "ufp" package must also match its package, bitstream and boot values. For any other
        // kind, the bitstream and boot version must be unchanged from components_before.
        if (package.Kind == "ufp")
            Require(SameHash(Text(state, "package_sha256"), package.Sha256) &&
                    SameHash(Text(actual, "bit_sha256"), package.BitSha256) &&
                    Number(state, "boot_version") == package.BootVersion &&
                    Number(actual, "boot_version") == package.BootVersion &&
                    Number(state, "release") == package.Release,
                "完整包、位流或 Boot 不匹配。");
        else {
            var beforeComponents = op.GetProperty("components_before");
            Require(SameHash(Text(actual, "bit_sha256"), Text(beforeComponents, "bit_sha256")) &&
                    Number(actual, "boot_version") == Number(beforeComponents, "boot_version") &&
                    Number(state, "boot_version") == Number(beforeComponents, "boot_version") &&
                    Number(state, "release") == package.Release,
                "仅主固件更新改变了保留 RTL/Boot，或构建号不匹配。");
        }
        // An already-confirmed target must leave the transaction, both slots and the package hash
        // equal to the baseline. A new update must rotate slots instead: with baseline
        // confirmed_slot 1 and staged candidate_slot 2, the final state needs confirmed 2 and
        // fallback 1.
        if (already)
            Require(Number(state, "transaction") == Number(before, "transaction") &&
                    Number(state, "confirmed_slot") == Number(before, "confirmed_slot") &&
                    Number(state, "fallback_slot") == Number(before, "fallback_slot") &&
                    Text(state, "package_sha256") == Text(before, "package_sha256"),
                "已是目标却改变了原事务或回退槽。");
        else
            Require(Number(state, "transaction") == Number(op, "nonce") &&
                    Number(state, "confirmed_slot") == Number(op.GetProperty("staged"), "candidate_slot") &&
                    Number(state, "fallback_slot") == Number(before, "confirmed_slot") &&
                    Text(state, "package_sha256") == Text(op.GetProperty("expected"), "package_sha256"),
                "新事务与完整回退轮换未匹配。");
        // The running version is taken from the package after the checks above matched it, and the
        // authentication verdict is a fixed Pass built here rather than read from the report.
        return new CC3DUfuUpdateResult {
            Succeeded = true, AlreadyConfirmed = already,
            RunningFirmwareVersion = package.FirmwareVersion,
            Authentication = new CC3DAuthStatus(CC3DAuthVerdict.Pass, true, 0),
            ManifestPath = manifest,
        };
    }
    /// <summary>
    /// Two null or missing hashes never compare equal; both must be exactly 64 characters.
    /// </summary>
    private static bool SameHash(string? left, string? right) =>
        left?.Length == 64 && right?.Length == 64 && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Throws when the field is absent or not representable as a uint, which ValidateSuccess relies
    /// on for its strictness.
    /// </summary>
    private static uint Number(JsonElement value, string name) => value.GetProperty(name).GetUInt32();
    // Fails only for an absent or non-numeric field; a legitimate value 0 succeeds.
    internal static bool TryGetUInt32(JsonElement value, string name, out uint number) {
        number = 0;
        // The ValueKind check comes first because TryGetUInt32 throws on non-number elements; on
        // failure, number stays 0.
        return value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number &&
            item.TryGetUInt32(out number);
    }
    /// <summary>
    /// Returns null for an absent or non-string field, so comparisons against expected literals
    /// fail instead of throwing.
    /// </summary>
    private static string? Text(JsonElement value, string name) {
        return value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ?
            item.GetString() : null;
    }
    /// <summary>
    /// The service holds no resources, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
