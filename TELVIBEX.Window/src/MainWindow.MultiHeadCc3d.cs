/*
 * Prepares and runs one multi-head CC3D marking job. The source is checked against a shared
 * statement budget, split by a tiling planner into per-head jobs, compiled per head, and turned
 * into execution requests that a run coordinator executes together. Each Head snapshots its
 * board's device path, service and connection epoch. IdentityFailure compares that snapshot with
 * the live board before compiling and again through each request's failure delegate. Red-light
 * preview rewrites the planned coordinates and speeds in place before compiling, and IsInputSafe
 * is attached to each request as its input check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    internal sealed partial class Cc3dMultiHeadSession
    {
        /// <summary>
        /// Any budget, plan, identity or request-creation problem throws inside the loop, so the
        /// coordinator is reached only after every planned job has produced a request.
        /// </summary>
        private async Task ExecuteCoreAsync(
            IReadOnlyList<TELVIBEXPenGroup> groups,
            CC3DExecutionMode mode,
            IDisposable lease,
            CancellationToken ct,
            bool previewLoop,
            AutoTextMarkingState autoTextState,
            Action<MarkOutputAttribution> completedOutput)
        {
            ct.ThrowIfCancellationRequested();
            CC3DStartRecovery.FreezeDevices(
                lease,
                _heads.Select(h => (h.DevicePath, (object)h.Service, h.Epoch.Epoch)));
            // Null groups, tracks or point lists count as zero points, and the sum is taken as
            // long.
            MultiHeadCc3dBudget.ValidateSource(
                groups.Sum(g => g?.Tracks?.Sum(t => t?.Points?.Count ?? 0L) ?? 0L),
                _heads.Count,
                _layout.OperationMode);
            var plan = MultiHeadTilingPlanner.Plan(_layout, groups);
            if (!plan.IsValid) throw new InvalidOperationException(MultiHeadPlanMessageFormatter.Describe(plan));
            // The return value is ignored, so this call serves only as a check of the planned
            // point total.
            MultiHeadCc3dBudget.Remaining(plan.Jobs.Sum(j => j.PointCount));
            var requests = new List<MultiHeadCc3dRequest>();
            long compiledStatements = 0;
            foreach (var head in _heads)
            {
                var failure = IdentityFailure(head);
                if (failure != null) throw new InvalidOperationException(failure);
            }
            foreach (var job in plan.Jobs)
            {
                ct.ThrowIfCancellationRequested();
                // Single throws if the planned board id matches no head or more than one; the
                // match ignores case.
                var head = _heads.Single(h => string.Equals(h.StableId, job.Head.StableBoardId, StringComparison.OrdinalIgnoreCase));
                if (mode == CC3DExecutionMode.RedLightPreview)
                    ApplyPointerTransform(job.Groups, head.RedLight);
                // Each head may only use what earlier heads left of the shared budget; when
                // nothing remains the run stops before compiling this head.
                var headBudget = MultiHeadCc3dBudget.Remaining(compiledStatements);
                if (headBudget == 0) throw new InvalidOperationException(AxisSettingsText.T("MultiHeadMemoryBudget"));
                var trace = _owner.CompileMultiHeadCc3dHead(
                    job.Groups, head.Context, head.LaserType, mode, headBudget, ct);
                compiledStatements += trace.Statements.Count;
                // Re-checks the running total after this head's statements are added; the result
                // is again ignored.
                MultiHeadCc3dBudget.Remaining(compiledStatements);
                // A preview loop asks for 1000000 repetitions with timeout 0, while a normal run
                // asks for one pass with a timeout derived from the trace.
                if (!MainWindow.TryCreateNormalThreeDExecutionRequest(
                    head.Board.DevicePath, trace, mode, head.LaserType, out var request,
                    previewLoop ? (uint)1000000 : 1,
                    previewLoop ? 0 : MainWindow.ResolveNormalThreeDMarkTimeoutMilliseconds(trace),
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    false,
                    true,
                    MainWindow.LoadCc3dAnalogPowerOutput(mode, head.LaserType),
                    false,
                    head.RedLight.Builtin,
                    false,
                    null))
                {
                    throw new InvalidOperationException(AxisSettingsText.F("MultiHeadUnsupportedConfiguration", head.StableId));
                }
                // The lambda captures this head's interlock config and the mode, so each request
                // judges inputs against its own head's masks.
                request.InputSafetyCheck = inputs => IsInputSafe(inputs, head.Interlocks, mode);
                head.Service.AttachExecutionObservations(request);
                await MainWindow.PrepareOutputCorrectionAsync(head.Service, request, ct, lease).ConfigureAwait(false);
                // The delegate runs the identity check first and consults the board's safety state
                // only when identity still holds, so a later call can still report a reconnect or
                // an unsafe state.
                requests.Add(new MultiHeadCc3dRequest(
                    head.StableId,
                    request,
                    () => IdentityFailure(head) ??
                        NormalThreeDCc3dSafetyState.Capture(head.Board.Service)
                            .GetFailureReason(mode, true, false)));
                TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("UI.CC3D.MultiHeadPrepared", null, new Dictionary<string, object?>
                {
                    ["head"] = head.StableId,
                    ["devicePath"] = request.DevicePath,
                    ["fieldMm"] = head.Context.FieldSizeMm,
                    ["lensHash"] = trace.HostCorrectionProfileHash,
                    ["focusHash"] = trace.HostCalibrationHash,
                    ["deviceGridHash"] = trace.DeviceCorrectionProfileHash,
                    ["operationMode"] = _layout.OperationMode.ToString(),
                    ["tracks"] = job.TrackCount,
                    ["points"] = job.PointCount,
                    ["mode"] = mode.ToString()
                }, null);
            }
            var coordinator = new MultiHeadCc3dRunCoordinator(
                () => new NormalThreeDCc3dExecutor(() => _owner.CreateMarkingTransport()), null);
            await coordinator.ExecuteAsync(requests, lease, ct, autoTextState, completedOutput).ConfigureAwait(false);
        }

        internal static bool IsInputSafe(
            ushort inputs,
            TELVIBEX.Laser.Protocol.PortMonitorConfig config,
            CC3DExecutionMode mode)
        {
            // Mark mode defers to CC3DXYInputSafety. Other modes require bit 15 clear, no
            // StopIoHighMask bit set and every StopIoLowMask bit set. For example, low mask 0x0001
            // with inputs 0x0000 gives ~inputs & 1 = 1, which is unsafe. A null config leaves only
            // the bit 15 test.
            return mode == CC3DExecutionMode.Mark
                ? TELVIBEX.Laser.Protocol.CC3D.CC3DXYInputSafety.IsSafe(inputs, config, true)
                : (inputs & 0x8000) == 0 &&
                    (inputs & (config?.StopIoHighMask ?? 0)) == 0 &&
                    (((ushort)~inputs) & (config?.StopIoLowMask ?? 0)) == 0;
        }

        internal static void ApplyPointerTransform(IReadOnlyList<TELVIBEXPenGroup> groups, Pointer pointer)
        {
            // Validation finishes before any mutation, so a non-finite value or a non-positive
            // scale or speed leaves the groups untouched.
            if (!double.IsFinite(pointer.OffsetX) || !double.IsFinite(pointer.OffsetY) ||
                !double.IsFinite(pointer.ScaleX) || !double.IsFinite(pointer.ScaleY) ||
                !double.IsFinite(pointer.Speed) || pointer.ScaleX <= 0 || pointer.ScaleY <= 0 || pointer.Speed <= 0)
            {
                throw new InvalidOperationException(AxisSettingsText.T("MultiHeadInvalidPointer"));
            }
            foreach (var g in groups)
            {
                g.SpeedMmPerS = pointer.Speed;
                g.JumpSpeedMmPerS = pointer.Speed;
                foreach (var t in g.Tracks)
                {
                    t.MarkSpeed = t.JumpSpeed = pointer.Speed;
                    // Each point maps to x*ScaleX+OffsetX and y*ScaleY+OffsetY with Z kept; for
                    // example, ScaleX 2 and OffsetX 5 turn x=1 into 7. Each track receives a new
                    // list.
                    t.Points = t.Points.Select(p => new TELVIBEX.Occt.Pnt(p.X * pointer.ScaleX + pointer.OffsetX,
                        p.Y * pointer.ScaleY + pointer.OffsetY, p.Z)).ToList();
                }
            }
        }

        /// <summary>
        /// Returns null only when the captured id, serial, path, service instance and epoch all
        /// still match the live board and it is connected; otherwise it returns a localized message
        /// naming the head.
        /// </summary>
        private static string IdentityFailure(Head head)
        {
            return string.Equals(head.StableId, head.Board.StableId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(head.Serial, head.Board.SerialNumber, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(head.DevicePath, head.Board.DevicePath, StringComparison.OrdinalIgnoreCase) &&
                ReferenceEquals(head.Service, head.Board.Service) && head.Epoch.Valid &&
                head.Service.CaptureConnectionEpoch() == head.Epoch && head.Board.IsConnected
                ? null : AxisSettingsText.F("MultiHeadIdentityChanged", head.StableId);
        }

        /// <summary>
        /// Red-light pointer settings consumed by ApplyPointerTransform, with Builtin passed on to
        /// request creation.
        /// </summary>
        internal sealed record Pointer(
            double OffsetX,
            double OffsetY,
            double ScaleX,
            double ScaleY,
            double Speed,
            bool Builtin = false);
        /// <summary>
        /// DevicePath, Service and Epoch are captured once at construction. Later comparisons
        /// against Board then reveal a reconnect or a swapped board. The cast throws if
        /// Board.Service is not an SOLROVIALaserHardwareService.
        /// </summary>
        internal sealed record Head(
            TELVIBEX.Laser.Protocol.LaserBoardConnection Board,
            string StableId,
            string Serial,
            LaserPhysicalType LaserType,
            NormalThreeDCompilationContext Context,
            TELVIBEX.Laser.Protocol.PortMonitorConfig Interlocks,
            Pointer RedLight)
        {
            internal string DevicePath { get; } = Board.DevicePath;
            internal TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService Service { get; } =
                (TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService)(object)Board.Service;
            /// <summary>
            /// IdentityFailure compares this captured tuple with a fresh CaptureConnectionEpoch and
            /// also requires Valid, so an invalid capture fails the identity check.
            /// </summary>
            internal (long Epoch, bool Valid) Epoch { get; } =
                ((TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService)(object)Board.Service).CaptureConnectionEpoch();
        }
    }
}
