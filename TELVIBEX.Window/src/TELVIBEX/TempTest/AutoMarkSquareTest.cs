/*
 * Runs one live laser marking test in the background, driven by a JSON spec file. It reads and
 * validates the spec, then waits for the board to report alive. It then sets up a required
 * diagnostic directory and a JSON Lines audit log, builds a single pen group with the requested
 * geometry and asks the hardware service to mark it. After each stage the whole result object is
 * rewritten to a result JSON file. Its Status moves from WaitingForBoard to Marking and then to
 * Completed, Rejected or Failed, so another process can poll it. PrepareDiagnosticLogging must run
 * before AppendAudit, which throws without an audit path.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.V3;
using TELVIBEX.Occt;

namespace TELVIBEX.TempTest;

public static class AutoMarkSquareTest
{
    /// <summary>
    /// Starts at 0. It flips to 1 on the first call that passes the argument check and is never
    /// reset, so at most one test runs per process.
    /// </summary>
    private static int _started;
    /// <summary>
    /// Returns at once and discards the task. Failures therefore reach only the result file and the
    /// audit log, never the caller.
    /// </summary>
    public static void Start(ILaserHardwareService svc, string specPath)
    {
        // A null service or a blank path returns before the flag is claimed, so a later valid call
        // can still start the test.
        if (svc is null || string.IsNullOrWhiteSpace(specPath)) return;
        // The atomic swap returns the previous value. Only the first caller sees 0 and continues,
        // even if calls race.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            LaserTestSpec? spec = null;
            // Created outside the try so that the catch block can still report StartedAt together
            // with the failure.
            LaserTestResult result = new() { StartedAt = DateTimeOffset.Now };
            string? auditPath = null;
            try
            {
                // Made absolute so that Normalize can resolve relative result and log paths
                // against the spec's own folder, even for a bare file name.
                specPath = Path.GetFullPath(specPath);
                var json = File.ReadAllText(specPath);
                // Property names match case-insensitively, and absent properties keep the class
                // defaults. A JSON literal null yields a default spec, which then fails the
                // approval check in Normalize.
                spec = JsonSerializer.Deserialize<LaserTestSpec>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new LaserTestSpec();
                // Normalize sets ResultPath before it runs any check that can throw. A rejected
                // spec therefore still gets a Failed result written beside it.
                spec.Normalize(specPath);
                result.SpecPath = specPath;
                result.Status = "WaitingForBoard";
                WriteResult(spec.ResultPath, result);

                // Polls every 100 ms. The default of 15000 gives 150 attempts, and any value under
                // 200 still gives one attempt. The loop ends early once the device is alive.
                var attempts = Math.Max(1, spec.BoardReadyTimeoutMs / 100);
                for (int attempt = 0; attempt < attempts && !svc.IsDeviceAlive; attempt++)
                    await Task.Delay(100).ConfigureAwait(false);
                // Checked again after the loop, because the device may come alive during the final
                // delay.
                if (!svc.IsDeviceAlive)
                    throw new InvalidOperationException("TELVIBEX board did not become ready before timeout.");

                // Runs only after the board is ready, because the first audit line records the
                // live device state. An unsupported service type throws here, before any marking
                // starts.
                auditPath = PrepareDiagnosticLogging(svc, spec, result);

                // Both settings change the shared service for the rest of the process and are not
                // restored afterwards.
                svc.DumpOnly = false;
                if (spec.DisableCalibration)
                    svc.Calibration = null;

                var group = BuildGroup(spec);
                var cfg = BuildSessionConfig(spec);
                // These are copies of the spec values used to build the group and the config,
                // recorded for the result file. They are not read back from the device.
                result.VerifiedParameters = BuildVerifiedParameters(spec);
                result.Status = "Marking";
                result.DeviceReadyAt = DateTimeOffset.Now;
                WriteResult(spec.ResultPath, result);

                bool overallSuccess = true;
                var sw = Stopwatch.StartNew();
                // Normalize forces RepeatCount to exactly 1, so in practice this loop runs once.
                for (int run = 1; run <= spec.RepeatCount; run++)
                {
                    AppendAudit(auditPath, "MarkRequested", svc, spec, new { Run = run });
                    var runSw = Stopwatch.StartNew();
                    // A false return means the service rejected the job. Exceptions thrown here go
                    // to the catch block, which marks the test Failed.
                    bool success = await svc.StartProcessingMultiGroupAsync(
                        new List<TELVIBEXPenGroup> { group },
                        spec.FieldSizeMm,
                        cfg,
                        ackTimeoutMs: 3000,
                        runPostProcess: true).ConfigureAwait(false);
                    runSw.Stop();
                    result.Runs.Add(new LaserTestRun
                    {
                        Run = run,
                        Success = success,
                        HostCallDurationMs = runSw.Elapsed.TotalMilliseconds
                    });
                    AppendAudit(auditPath, "MarkCallCompleted", svc, spec, new
                    {
                        Run = run,
                        Success = success,
                        HostCallDurationMs = runSw.Elapsed.TotalMilliseconds
                    });
                    // The service's dump session path points at the diagnostic directory, so the
                    // file list is refreshed after every run to pick up new dumps.
                    RefreshDiagnosticFiles(spec, result);
                    WriteResult(spec.ResultPath, result);
                    // Stops at the first rejected run. Later runs are skipped and the test counts
                    // as Rejected.
                    if (!success)
                    {
                        overallSuccess = false;
                        break;
                    }
                    // Waits only between runs, never after the last one.
                    if (run < spec.RepeatCount && spec.InterRunDelayMs > 0)
                        await Task.Delay(spec.InterRunDelayMs).ConfigureAwait(false);
                }
                sw.Stop();

                result.CompletedAt = DateTimeOffset.Now;
                result.HostCallDurationMs = sw.Elapsed.TotalMilliseconds;
                result.Success = overallSuccess;
                result.Status = overallSuccess ? "Completed" : "Rejected";
                if (!overallSuccess)
                    result.Error = "Hardware service rejected the test (door, laser-ready, busy, or protocol failure).";
                AppendAudit(auditPath, "TestCompleted", svc, spec, new { Success = overallSuccess, HostCallDurationMs = result.HostCallDurationMs });
                RefreshDiagnosticFiles(spec, result);
                WriteResult(spec.ResultPath, result);

                // Delays the ExitWhenDone shutdown in the finally block, and only after success.
                // Normalize clamps the value to the range 0 to 10000 ms.
                if (overallSuccess && spec.PostRunSettleMs > 0)
                    await Task.Delay(spec.PostRunSettleMs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Catches every failure, from reading the file and parsing JSON to validation,
                // board timeout, logging setup and marking.
                result.CompletedAt = DateTimeOffset.Now;
                result.Success = false;
                result.Status = "Failed";
                result.Error = ex.ToString();
                try
                {
                    // The audit path is still null when the failure came before logging was
                    // prepared, and AppendAudit would throw on it.
                    if (!string.IsNullOrWhiteSpace(auditPath))
                        AppendAudit(auditPath, "TestFailed", svc, spec, new { Error = ex.ToString() });
                }
                catch
                {
                    // Preserve the original failure.
                }
                try
                {
                    // The spec is null when reading or parsing failed.
                    if (spec is not null)
                        RefreshDiagnosticFiles(spec, result);
                }
                catch
                {
                    // Preserve the original failure while still writing the best available result.
                }
                // With a null spec there is no known result path, so WriteResult does nothing.
                // Parse failures therefore leave no result file.
                try { WriteResult(spec?.ResultPath, result); } catch { }
            }
            finally
            {
                // The shutdown is posted through the dispatcher because this code runs on a
                // thread-pool thread. It is skipped when the spec never loaded, so the application
                // keeps running.
                if (spec?.ExitWhenDone == true)
                {
                    try { Application.Current?.Dispatcher.BeginInvoke(() => Application.Current.Shutdown()); } catch { }
                }
            }
        });
    }

    /// <summary>
    /// Target type for the JSON spec. Any property missing from the file keeps the initializer
    /// value shown here.
    /// </summary>
    private sealed class LaserTestSpec
    {
        /// <summary>
        /// Shapes other than hatch, rectangle, square or rosette are drawn as a circle by
        /// BuildGroup.
        /// </summary>
        public string Shape { get; set; } = "circle";
        public double DiameterMm { get; set; } = 45.0;
        public double WidthMm { get; set; } = 45.0;
        public double HeightMm { get; set; } = 45.0;
        public int CircleSegments { get; set; } = 105;
        public double RotationDeg { get; set; }
        public int ComplexSegments { get; set; } = 216;
        public int ComplexLobes { get; set; } = 12;
        public int ComplexTurns { get; set; } = 2;
        public double ComplexModulation { get; set; } = 0.18;
        public double HatchSpacingMm { get; set; } = 0.5;
        public bool HatchBidirectional { get; set; } = true;
        public double FieldSizeMm { get; set; } = 150.0;
        public double PowerPercent { get; set; } = 45.0;
        public double MarkSpeedMmPerS { get; set; } = 4000.0;
        public double JumpSpeedMmPerS { get; set; } = 10000.0;
        public double FrequencyHz { get; set; } = 50000.0;
        public int MoDelayUs { get; set; } = 8000;
        /// <summary>
        /// A negative value is split elsewhere. For example, -200 becomes a laser-on delay of 0 and
        /// a lag of 200 in the group and the config, while each track receives the raw -200.
        /// </summary>
        public int LaserOnDelayUs { get; set; } = -200;
        public int LaserOffDelayUs { get; set; } = 183;
        public int JumpDelayUs { get; set; } = 200;
        public int CornerDelayUs { get; set; }
        public int EndDelayUs { get; set; } = 200;
        public string LaserType { get; set; } = "Fiber";
        public bool DisableCalibration { get; set; } = true;
        public bool SkipLaserFeedbackCheck { get; set; }
        public int RepeatCount { get; set; } = 1;
        public int InterRunDelayMs { get; set; } = 100;
        public bool ExitWhenDone { get; set; } = true;
        public int BoardReadyTimeoutMs { get; set; } = 15000;
        public int PostRunSettleMs { get; set; } = 1000;
        public string? ResultPath { get; set; }
        /// <summary>
        /// Together with SafetyApprovalCreatedAt, this must match the exact token expected by
        /// Normalize. The timestamp must also be recent.
        /// </summary>
        public string? LiveSafetyApproval { get; set; }
        public DateTimeOffset SafetyApprovalCreatedAt { get; set; }
        public string? LiveMaterial { get; set; }
        public string? DiagnosticLogDirectory { get; set; }

        /// <summary>
        /// Resolves paths, rejects invalid or unapproved specs with InvalidDataException, and
        /// clamps the shape parameters. The result path is settled first so that later failures can
        /// still be reported.
        /// </summary>
        public void Normalize(string specPath)
        {
            if (string.IsNullOrWhiteSpace(ResultPath))
                ResultPath = Path.ChangeExtension(specPath, ".result.json");
            // A relative path such as out\r.json is placed under the spec's folder, which is
            // already absolute.
            if (!Path.IsPathRooted(ResultPath))
                ResultPath = Path.Combine(Path.GetDirectoryName(specPath)!, ResultPath);
            if (FieldSizeMm <= 0 || MarkSpeedMmPerS <= 0 || JumpSpeedMmPerS <= 0 || FrequencyHz <= 0)
                throw new InvalidDataException("Field size, speeds, and frequency must be positive.");
            if (DiameterMm <= 0 || DiameterMm > FieldSizeMm)
                throw new InvalidDataException("Diameter must be positive and no larger than the field size.");
            if (WidthMm <= 0 || HeightMm <= 0 || WidthMm > FieldSizeMm || HeightMm > FieldSizeMm)
                throw new InvalidDataException("Width and height must be positive and no larger than the field size.");
            // This check is applied whatever the shape, so even a circle test needs a hatch
            // spacing no larger than HeightMm.
            if (HatchSpacingMm <= 0 || HatchSpacingMm > HeightMm)
                throw new InvalidDataException("Hatch spacing must be positive and no larger than the hatch height.");
            if (!string.Equals(LiveSafetyApproval, "I_UNDERSTAND_LASER_WILL_FIRE", StringComparison.Ordinal))
                throw new InvalidDataException("Live laser test safety approval is missing or invalid.");
            // The accepted window runs from 1 minute in the future to 15 minutes in the past. An
            // unset timestamp is rejected explicitly.
            var age = DateTimeOffset.Now - SafetyApprovalCreatedAt;
            if (SafetyApprovalCreatedAt == default || age < TimeSpan.FromMinutes(-1) || age > TimeSpan.FromMinutes(15))
                throw new InvalidDataException("Live laser test safety approval is missing, from the future, or older than 15 minutes.");
            if (string.IsNullOrWhiteSpace(LiveMaterial))
                throw new InvalidDataException("Live laser test requires an explicitly named workpiece material.");
            if (string.IsNullOrWhiteSpace(DiagnosticLogDirectory))
                throw new InvalidDataException("Live laser test requires a diagnostic log directory.");
            if (!Path.IsPathRooted(DiagnosticLogDirectory))
                DiagnosticLogDirectory = Path.Combine(Path.GetDirectoryName(specPath)!, DiagnosticLogDirectory);
            DiagnosticLogDirectory = Path.GetFullPath(DiagnosticLogDirectory);
            // Because only 1 passes this check, the Math.Max applied to RepeatCount below never
            // changes it.
            if (RepeatCount != 1)
                throw new InvalidDataException("The approved first-article live test permits exactly one repetition.");

            // These are the same floors and clamp that BuildGroup applies again when it draws the
            // rosette.
            ComplexSegments = Math.Max(48, ComplexSegments);
            ComplexLobes = Math.Max(2, ComplexLobes);
            ComplexTurns = Math.Max(1, ComplexTurns);
            ComplexModulation = Math.Clamp(ComplexModulation, 0.0, 0.45);
            RepeatCount = Math.Max(1, RepeatCount);
            // InterRunDelayMs and BoardReadyTimeoutMs are not clamped. A negative board timeout
            // still yields one polling attempt.
            PostRunSettleMs = Math.Clamp(PostRunSettleMs, 0, 10000);
        }
    }

    /// <summary>
    /// Serialized in full on every WriteResult, so each write replaces the file with the current
    /// snapshot.
    /// </summary>
    private sealed class LaserTestResult
    {
        public string Schema { get; set; } = "UnifiedLaserMarkRun/1.0";
        public string System { get; set; } = "TELVIBEX-V3";
        public string? SpecPath { get; set; }
        public string? Status { get; set; }
        public bool Success { get; set; }
        public string? Error { get; set; }
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset? DeviceReadyAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
        public double HostCallDurationMs { get; set; }
        public VerifiedParameterResult? VerifiedParameters { get; set; }
        public List<LaserTestRun> Runs { get; set; } = new();
        public string? DiagnosticLogDirectory { get; set; }
        public string? AuditLogPath { get; set; }
        public List<string> DiagnosticFiles { get; set; } = new();
    }

    /// <summary>
    /// Reports the spec values handed to the service. JumpDistanceDelayUs is always 0.
    /// </summary>
    private sealed class VerifiedParameterResult
    {
        public string VerificationMethod { get; set; } = "TELVIBEX service DTO construction from shared test spec";
        public double FieldSizeMm { get; set; }
        public bool CalibrationDisabled { get; set; }
        public double PowerPercent { get; set; }
        public double MarkSpeedMmPerS { get; set; }
        public double JumpSpeedMmPerS { get; set; }
        public double FrequencyHz { get; set; }
        public int MoDelayUs { get; set; }
        public int LaserOnDelayUs { get; set; }
        public int LaserOffDelayUs { get; set; }
        public int JumpPositionDelayUs { get; set; }
        public int JumpDistanceDelayUs { get; set; }
        public int CornerDelayUs { get; set; }
        public int EndDelayUs { get; set; }
    }

    /// <summary>
    /// One entry per attempted run, including a run that failed.
    /// </summary>
    private sealed class LaserTestRun
    {
        public int Run { get; set; }
        public bool Success { get; set; }
        public double HostCallDurationMs { get; set; }
    }

    /// <summary>
    /// The session-wide config. MoDelayUs is passed only here, and an unknown laser type falls back
    /// to the enum's default value.
    /// </summary>
    private static TELVIBEXMarkingConfig BuildSessionConfig(LaserTestSpec s) => new()
    {
        LaserType    = ParseLaserType(s.LaserType),
        MoDelayUs    = s.MoDelayUs,
        LaserOnDelayUs = Math.Max(0, s.LaserOnDelayUs),
        LaserOnLagUs   = Math.Max(0, -s.LaserOnDelayUs),
        EndWaitUs    = s.EndDelayUs,
        JumpSpeedMmPerS = s.JumpSpeedMmPerS,
        JumpBaseUs   = s.JumpDelayUs,
        SkipLaserFeedbackCheck = s.SkipLaserFeedbackCheck
    };

    /// <summary>
    /// Builds geometry in millimetres centred on the origin, rotated by RotationDeg. Hatch shapes
    /// give one open track per line; every other shape gives a single closed track.
    /// </summary>
    private static TELVIBEXPenGroup BuildGroup(LaserTestSpec s)
    {
        var tracks = new List<LaserTrack>();
        if (s.Shape.Equals("filled_hatch", StringComparison.OrdinalIgnoreCase) ||
            s.Shape.Equals("dense_hatch", StringComparison.OrdinalIgnoreCase))
        {
            var halfW = s.WidthMm / 2.0;
            var halfH = s.HeightMm / 2.0;
            var lines = Math.Max(1, (int)Math.Ceiling(s.HeightMm / s.HatchSpacingMm));
            for (var index = 0; index <= lines; index++)
            {
                var y = -halfH + s.HeightMm * index / lines;
                // Odd lines run right to left when bidirectional, giving a serpentine path.
                var reverse = s.HatchBidirectional && (index & 1) == 1;
                var start = reverse ? halfW : -halfW;
                var finish = reverse ? -halfW : halfW;
                var track = CreateTrack(s, isClosed: false);
                track.Points.Add(Rotated(start, y, s.RotationDeg));
                track.Points.Add(Rotated(finish, y, s.RotationDeg));
                tracks.Add(track);
            }
        }
        else
        {
            var track = CreateTrack(s, isClosed: true);
            if (s.Shape.Equals("rectangle", StringComparison.OrdinalIgnoreCase) ||
                s.Shape.Equals("square", StringComparison.OrdinalIgnoreCase))
            {
                var halfW = s.WidthMm / 2.0;
                var halfH = s.HeightMm / 2.0;
                // Five corners, with the first repeated at the end so the outline closes.
                track.Points.AddRange(new[]
                {
                    Rotated(-halfW, -halfH, s.RotationDeg),
                    Rotated( halfW, -halfH, s.RotationDeg),
                    Rotated( halfW,  halfH, s.RotationDeg),
                    Rotated(-halfW,  halfH, s.RotationDeg),
                    Rotated(-halfW, -halfH, s.RotationDeg)
                });
                // Marks every point as a vertex. Circle and rosette tracks leave this set empty.
                track.VertexIndices.UnionWith(new[] { 0, 1, 2, 3, 4 });
            }
            else if (s.Shape.Equals("complex_rosette", StringComparison.OrdinalIgnoreCase) ||
                     s.Shape.Equals("rosette", StringComparison.OrdinalIgnoreCase))
            {
                var segments = Math.Max(48, s.ComplexSegments);
                var lobes = Math.Max(2, s.ComplexLobes);
                var turns = Math.Max(1, s.ComplexTurns);
                var modulation = Math.Clamp(s.ComplexModulation, 0.0, 0.45);
                var radius = s.DiameterMm / 2.0;
                // Produces segments+1 points. Theta ends on a whole number of turns, so the last
                // point repeats the first.
                for (var index = 0; index <= segments; index++)
                {
                    // Each step advances 2π·turns/segments. With the defaults of 2 turns and 216
                    // segments, that is about 3.33 degrees.
                    var theta = 2.0 * Math.PI * turns * index / segments;
                    // The radius swings between radius·(1−2m) and radius. With a 45 mm diameter
                    // and m = 0.18, it ranges from 14.4 mm to 22.5 mm.
                    var r = radius * (1.0 - modulation + modulation * Math.Cos(lobes * theta));
                    track.Points.Add(Rotated(r * Math.Cos(theta), r * Math.Sin(theta), s.RotationDeg));
                }
            }
            else
            {
                // The default of 105 segments gives 106 points, the last equal to the first. At
                // least 12 segments are always used.
                var segments = Math.Max(12, s.CircleSegments);
                var radius = s.DiameterMm / 2.0;
                for (var index = 0; index <= segments; index++)
                {
                    var theta = 2.0 * Math.PI * index / segments;
                    track.Points.Add(Rotated(radius * Math.Cos(theta), radius * Math.Sin(theta), s.RotationDeg));
                }
            }
            tracks.Add(track);
        }

        // Carries the same laser-on delay and lag split as BuildSessionConfig, so the group and
        // the session agree.
        return new TELVIBEXPenGroup
        {
            Label = "UnifiedCaptureTest",
            PowerPercent = s.PowerPercent,
            SpeedMmPerS = s.MarkSpeedMmPerS,
            FrequencyHz = s.FrequencyHz,
            LaserOnDelayUs = Math.Max(0, s.LaserOnDelayUs),
            LaserOnLagUs = Math.Max(0, -s.LaserOnDelayUs),
            EndWaitUs = s.EndDelayUs,
            JumpSpeedMmPerS = s.JumpSpeedMmPerS,
            JumpBaseUs = s.JumpDelayUs,
            Tracks = tracks
        };
    }

    /// <summary>
    /// MarkDelay is fixed at 0. The laser-on delay is passed raw, so it may be negative here,
    /// unlike in the group.
    /// </summary>
    private static LaserTrack CreateTrack(LaserTestSpec s, bool isClosed) => new()
    {
        IsClosed = isClosed,
        MarkSpeed = s.MarkSpeedMmPerS,
        JumpSpeed = s.JumpSpeedMmPerS,
        JumpDelay = s.JumpDelayUs,
        MarkDelay = 0,
        PolyDelay = s.CornerDelayUs,
        LaserOnDelay = s.LaserOnDelayUs,
        LaserOffDelay = s.LaserOffDelayUs,
        VertexIndices = new()
    };

    /// <summary>
    /// Matches enum names without regard to case. Any string that fails to parse falls back to the
    /// enum's default value.
    /// </summary>
    private static LaserPhysicalType ParseLaserType(string value)
        => Enum.TryParse<LaserPhysicalType>(value, ignoreCase: true, out var type)
            ? type
            : default;

    private static VerifiedParameterResult BuildVerifiedParameters(LaserTestSpec s)
    {
        return new VerifiedParameterResult
        {
            FieldSizeMm = s.FieldSizeMm,
            CalibrationDisabled = s.DisableCalibration,
            PowerPercent = s.PowerPercent,
            MarkSpeedMmPerS = s.MarkSpeedMmPerS,
            JumpSpeedMmPerS = s.JumpSpeedMmPerS,
            FrequencyHz = s.FrequencyHz,
            MoDelayUs = s.MoDelayUs,
            LaserOnDelayUs = s.LaserOnDelayUs,
            LaserOffDelayUs = s.LaserOffDelayUs,
            JumpPositionDelayUs = s.JumpDelayUs,
            JumpDistanceDelayUs = 0,
            CornerDelayUs = s.CornerDelayUs,
            EndDelayUs = s.EndDelayUs
        };
    }

    /// <summary>
    /// Counterclockwise rotation about the origin. For example, (1, 0) rotated by 90 degrees
    /// becomes approximately (0, 1). Z is always 0.
    /// </summary>
    private static Pnt Rotated(double x, double y, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        var c = Math.Cos(radians);
        var s = Math.Sin(radians);
        return new Pnt(x * c - y * s, x * s + y * c, 0);
    }

    /// <summary>
    /// A blank path is a no-op. The JSON goes to a .tmp file beside the target and is then moved
    /// over it, so readers see the previous file or the new one, not a half-written file.
    /// </summary>
    private static void WriteResult(string? path, LaserTestResult result)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Creates the directory and proves it is writable with a probe file before any marking. It
    /// points the service's dumps there, starts the audit log and returns the audit log path.
    /// </summary>
    private static string PrepareDiagnosticLogging(ILaserHardwareService svc, LaserTestSpec spec, LaserTestResult result)
    {
        if (string.IsNullOrWhiteSpace(spec.DiagnosticLogDirectory))
            throw new InvalidDataException("Live laser test diagnostic log directory is required.");
        Directory.CreateDirectory(spec.DiagnosticLogDirectory);
        var probeFile = Path.Combine(spec.DiagnosticLogDirectory, ".logging-write-probe");
        File.WriteAllText(probeFile, DateTimeOffset.Now.ToString("O"));
        File.Delete(probeFile);
        // Only these two service types are supported. Both get their dump session path set to the
        // diagnostic directory.
        switch (svc)
        {
            case V3LaserHardwareService v3:
                v3.DumpSessionPath = spec.DiagnosticLogDirectory;
                break;
            case TELVIBEXLaserHardwareService telvibex:
                telvibex.DumpSessionPath = spec.DiagnosticLogDirectory;
                break;
            default:
                throw new InvalidOperationException("Unsupported laser service for mandatory diagnostic logging: " + svc.GetType().FullName);
        }

        var auditPath = Path.Combine(spec.DiagnosticLogDirectory, "test-marking-audit.jsonl");
        // FileMode.Create truncates any audit log left by an earlier test in the same directory.
        // The writer is closed before AppendAudit reopens the file.
        using (var stream = new FileStream(auditPath, FileMode.Create, FileAccess.Write, FileShare.Read))
        using (var writer = new StreamWriter(stream))
        {
            writer.WriteLine(JsonSerializer.Serialize(new
            {
                At = DateTimeOffset.Now,
                Event = "LoggingReady",
                SpecPath = result.SpecPath,
                Material = spec.LiveMaterial,
                Service = svc.GetType().FullName,
                Shape = spec.Shape,
                DiameterMm = spec.DiameterMm,
                WidthMm = spec.WidthMm,
                HeightMm = spec.HeightMm,
                FieldSizeMm = spec.FieldSizeMm,
                LaserType = spec.LaserType,
                PowerPercent = spec.PowerPercent,
                MarkSpeedMmPerS = spec.MarkSpeedMmPerS,
                JumpSpeedMmPerS = spec.JumpSpeedMmPerS,
                FrequencyHz = spec.FrequencyHz,
                RepeatCount = spec.RepeatCount,
                IsDeviceAlive = svc.IsDeviceAlive,
                IsConnectedLive = svc.IsConnectedLive,
                IsDoorOpen = svc.IsDoorOpen,
                IsLaserReadyInputOk = svc.IsLaserReadyInputOk,
                IsLaserReady = svc.IsLaserReady,
                IsDb25StopInterlockLatched = svc.IsDb25StopInterlockLatched,
                Db25StopExpectedState = svc.Db25StopExpectedState.ToString()
            }));
        }
        // Recorded and written at once, so the log location appears in the result even if marking
        // later fails.
        result.DiagnosticLogDirectory = spec.DiagnosticLogDirectory;
        result.AuditLogPath = auditPath;
        RefreshDiagnosticFiles(spec, result);
        WriteResult(spec.ResultPath, result);
        return auditPath;
    }

    /// <summary>
    /// Appends one JSON object per line together with a snapshot of the interlock and ready state.
    /// The file is reopened on each call, and a null spec simply leaves Material null.
    /// </summary>
    private static void AppendAudit(string auditPath, string eventName, ILaserHardwareService svc, LaserTestSpec? spec, object details)
    {
        if (string.IsNullOrWhiteSpace(auditPath))
            throw new InvalidOperationException("Test marking audit log was not initialized.");
        var line = JsonSerializer.Serialize(new
        {
            At = DateTimeOffset.Now,
            Event = eventName,
            Material = spec?.LiveMaterial,
            DoorOpen = svc.IsDoorOpen,
            LaserReadyInputOk = svc.IsLaserReadyInputOk,
            LaserReady = svc.IsLaserReady,
            StopInterlockLatched = svc.IsDb25StopInterlockLatched,
            Db25StopExpectedState = svc.Db25StopExpectedState.ToString(),
            IsProcessing = svc.IsProcessing,
            Details = details
        });
        File.AppendAllText(auditPath, line + Environment.NewLine);
    }

    /// <summary>
    /// Replaces the list with the full paths of top-level files only. A missing directory leaves
    /// the previous list unchanged.
    /// </summary>
    private static void RefreshDiagnosticFiles(LaserTestSpec? spec, LaserTestResult result)
    {
        if (string.IsNullOrWhiteSpace(spec?.DiagnosticLogDirectory) || !Directory.Exists(spec.DiagnosticLogDirectory))
            return;
        result.DiagnosticFiles = new List<string>(Directory.GetFiles(spec.DiagnosticLogDirectory, "*", SearchOption.TopDirectoryOnly));
    }
}
