/*
 * Commands a CC3D optical focus capture and records the resulting focus height as a confirmed
 * snapshot. CommandAndConfirmAsync takes a non-waiting operation gate and checks the lease. It
 * captures a binding on the UI dispatcher and drops any earlier confirmation. It then asks the
 * executor to capture the optical command while a SafeNow predicate is rechecked at each stage.
 * The captured focus DAC value becomes a height, and the new confirmation is stored under
 * _stateGate. Any exception invalidates state, and the finally block releases the gate and the
 * active cancellation source.
 */
using AvalonDock.Layout;
using Fluent;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using System.IO.Pipes;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Window;

namespace TELVIBEX.Window;

public partial class MainWindow : System.Windows.Window,
    IRotaryCc3dOutput,
    ITpmMarkingOutput,
    IReliefDynamicFocusOutput
{
    private sealed partial class Cc3dOpticalFocusRuntime : IReliefOpticalFocusRuntime, IDisposable
    {
        private sealed partial record Binding;

        public async Task<ReliefOpticalFocusSnapshot> CommandAndConfirmAsync(
            bool modelCoordinates,
            IDisposable operationLease,
            CancellationToken cancellationToken)
        {
            // A zero timeout makes a second concurrent call fail at once with Busy instead of
            // queueing behind the first.
            if (!await _operationGate.WaitAsync(0, cancellationToken)
                    .ConfigureAwait(false))
                throw new InvalidOperationException(OpticalFocusText.T("Busy"));
            using CancellationTokenSource stop =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // The lease must still grant FrameOrMark. Because this runs inside try, a refusal
                // also reaches Invalidate.
                if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                        operationLease,
                        LaserOperationCapability.FrameOrMark,
                        out _))
                    throw new UnauthorizedAccessException(
                        OpticalFocusText.T("StateChanged"));
                // Publishing stop lets other members cancel this run. The finally block clears it
                // only while it still refers to this source.
                lock (_stateGate) _activeCancellation = stop;
                Binding binding;
                // CaptureBinding must run on the dispatcher thread. It is called directly when
                // already there, otherwise marshalled at Send priority and abandoned if stop is
                // cancelled.
                if (_owner.Dispatcher.CheckAccess())
                    binding = CaptureBinding(true, true);
                else
                    binding = await _owner.Dispatcher.InvokeAsync(
                        () => CaptureBinding(true, true),
                        DispatcherPriority.Send,
                        stop.Token).Task.ConfigureAwait(false);
                // Any launch gate change after this point makes SafeNow false.
                long gateRevision = LaserOperationLaunchGate.Revision;
                // Combines cancellation, lease authority, unchanged gate revision, a current
                // connection and a clean CC3D safety state in OpticalSetup mode. It is handed to
                // the executor and rechecked after every await.
                bool SafeNow() =>
                    !stop.IsCancellationRequested &&
                    Authorized(operationLease) &&
                    LaserOperationLaunchGate.Revision == gateRevision &&
                    ConnectionCurrent(binding) &&
                    NormalThreeDCc3dSafetyState.Capture(binding.Service)
                        .GetFailureReason(
                            CC3DExecutionMode.OpticalSetup,
                            false,
                            false) is null;
                ReliefOpticalFocusSnapshot? confirmed;
                lock (_stateGate)
                {
                    // An earlier confirmation is kept aside only when it belongs to this lease. It
                    // is cleared and the revision bumped before commanding, so a failed run leaves
                    // nothing confirmed.
                    confirmed =
                        _confirmed is not null &&
                        ConfirmationCurrent(operationLease)
                            ? _confirmed
                            : null;
                    _confirmed = null;
                    _confirmationLease = null;
                    _commandRevision++;
                }
                if (!SafeNow()) throw new InvalidOperationException(
                    OpticalFocusText.T("StateChanged"));
                // The input check additionally requires the service to accept the given input bits
                // as safe tiled motion input.
                CC3DEncodedPosition position =
                    await _executor.CaptureOpticalCommandAsync(
                        new CC3DOpticalCaptureRequest
                        {
                            DevicePath = binding.Path,
                            SafetyCheck = SafeNow,
                            InputSafetyCheck = bits =>
                                SafeNow() &&
                                binding.Service.IsTiledMotionInputSafe(
                                    bits,
                                    false)
                        },
                        operationLease,
                        stop.Token).ConfigureAwait(false);
                if (!SafeNow()) throw new InvalidOperationException(
                    OpticalFocusText.T("StateChanged"));
                double height = double.NaN;
                bool reused = false;
                // If the earlier height maps to exactly the captured DAC value without clamping or
                // saturation, that height is kept. For example, a confirmed 2.5 mm whose mapped
                // FocusDac equals position.Z stays 2.5 instead of being resolved back from the DAC
                // value.
                if (confirmed is not null && double.IsFinite(confirmed.HeightMm))
                {
                    DynamicFocusHeightResult mapping =
                        binding.Calibration.Mapper.MapHeight(confirmed.HeightMm);
                    if (!mapping.HeightWasClamped && !mapping.FocusWasSaturated &&
                        mapping.FocusDac == position.Z)
                    {
                        height = confirmed.HeightMm;
                        reused = true;
                    }
                }
                // Without reuse, the height is resolved from the DAC value, and an unresolvable
                // value fails with CaptureUnresolved.
                if (!reused && !binding.Calibration.Mapper.TryResolvePreCorCommandHeight(
                             position.Z,
                             out height))
                    throw new InvalidOperationException(
                        OpticalFocusText.T("CaptureUnresolved"));
                lock (_stateGate)
                {
                    // The last check runs under the lock, so a confirmation is stored only while
                    // the whole context is still valid.
                    if (!SafeNow())
                        throw new InvalidOperationException(
                            OpticalFocusText.T("StateChanged"));
                    _commandRevision++;
                    // The lease and gate revision are stored alongside the snapshot so that
                    // ConfirmationCurrent can later tell whether it still applies.
                    _confirmationLease = operationLease;
                    _confirmationGateRevision = gateRevision;
                    _confirmed = Snapshot(binding, false) with
                    {
                        HeightMm = height,
                        FocusSignal = position.Z,
                        CommandConfirmed = true
                    };
                    return _confirmed;
                }
            }
            catch
            {
                // Every failure, cancellation included, invalidates the runtime's state before the
                // exception propagates.
                Invalidate();
                throw;
            }
            finally
            {
                lock (_stateGate)
                {
                    if (ReferenceEquals(_activeCancellation, stop))
                        _activeCancellation = null;
                }
                // Released only after the cancellation slot is cleared, so the next caller starts
                // with a free slot.
                _operationGate.Release();
            }
        }
    }
}
