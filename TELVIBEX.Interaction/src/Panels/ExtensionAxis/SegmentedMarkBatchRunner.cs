using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// Wraps a whole segmented mark/preview/red-mark operation in one
    /// segmented marking batch run inside the laser operation launch gate.
    /// On the SOLROVIA service the run goes through the rotary output host.
    /// </summary>
    internal static class SegmentedMarkBatchRunner
    {
        internal const string DefaultOperationName = "extension-axis marking";

        /// <summary>
        /// Runs <paramref name="startMarkAsync"/> inside the launch gate.
        /// Returns false when the gate refuses or the run faults.
        /// </summary>
        /// <param name="onRejected">Called on the caller's synchronization
        /// context (e.g. the ExtAxis panel's WPF dispatcher) when the launch
        /// gate refuses because another laser operation is already running.</param>
        public static async Task<bool> RunAsync(
            ILaserHardwareService svc,
            Func<CancellationToken, Task> startMarkAsync,
            CancellationToken ct = default,
            string operation = null,
            Action<string> onRejected = null,
            Action<Exception> onFault = null,
            object owner = null)
        {
            if (startMarkAsync == null)
            {
                throw new ArgumentNullException(nameof(startMarkAsync));
            }

            // The output-selection scope covers both paths and the whole awaited run. It is
            // disposed after the gate returns or an exception is caught.
            using var outputSelection = LayerOutputPolicy.EnterOutputSelection();
            try
            {
                // The SOLROVIA service uses a lease-based gate and the rotary output host. On this
                // path the runner itself never calls Begin/EndSegmentedMarkingBatch.
                if (svc is SOLROVIALaserHardwareService)
                {
                    // With no explicit owner, the delegate's target object stands in as the owner.
                    // A closure may therefore resolve to something other than a controller.
                    var cc3dOwner = owner ?? startMarkAsync.Target;
                    // Only a ProjectMarkController with UseExtensionAxis off skips these checks.
                    // Any other owner must be an ExtensionAxisMarkController with a
                    // Cc3dRotaryAxisDriver. The resulting NotSupportedException reaches onFault
                    // and the method returns false.
                    if (!(cc3dOwner is ProjectMarkController projectMarkController) ||
                        projectMarkController.UseExtensionAxis)
                    {
                        if (!(cc3dOwner is ExtensionAxisMarkController axisMarkController) ||
                            !(axisMarkController.RotaryDriver is Cc3dRotaryAxisDriver))
                        {
                            throw new NotSupportedException(
                                AxisSettingsText.T("RotaryCc3dUnsupportedMode"));
                        }

                        // Configuration is validated before the launch gate is entered.
                        Cc3dRotaryAxisDriver.ValidateConfigured(axisMarkController.AxisConfiguration);
                    }

                    var cc3dAccepted = await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                        string.IsNullOrWhiteSpace(operation) ? "CC3D rotary marking" : operation,
                        LaserOperationCapability.MachineOutput,
                        lease => RotaryCc3dOutputHost.RunBatchAsync(
                            cc3dOwner,
                            lease,
                            startMarkAsync,
                            ct));
                    if (!cc3dAccepted)
                    {
                        // CurrentOperation is read after the refusal to name whichever operation
                        // holds the gate.
                        NotifyRejected(onRejected, LaserOperationLaunchGate.CurrentOperation);
                    }

                    return cc3dAccepted;
                }

                var accepted = await LaserOperationLaunchGate.TryRunAsync(
                    string.IsNullOrWhiteSpace(operation)
                        ? DefaultOperationName
                        : operation,
                    async () =>
                {
                    var beginAttempted = false;
                    try
                    {
                        // The flag is set before Begin is called, so End still runs if Begin
                        // itself throws.
                        beginAttempted = true;
                        // With a null service the mark runs without any segmented batch around it.
                        svc?.BeginSegmentedMarkingBatch(reuseHandshakeWithinBatch: true);
                        // The awaits here keep the caller's context, so callbacks run on the
                        // caller's dispatcher.
                        await startMarkAsync(ct);
                    }
                    finally
                    {
                        if (beginAttempted)
                        {
                            svc?.EndSegmentedMarkingBatch();
                        }
                    }
                });
                if (!accepted)
                {
                    NotifyRejected(onRejected, LaserOperationLaunchGate.CurrentOperation);
                }

                return accepted;
            }
            catch (OperationCanceledException ex)
            {
                NotifyFault(onFault, ex);
                return false;
            }
            catch (Exception ex)
            {
                NotifyFault(onFault, ex);
                return false;
            }
        }

        private static void NotifyRejected(Action<string> callback, string currentOperation)
        {
            if (callback == null)
            {
                return;
            }

            try
            {
                // Empty or whitespace operation names are replaced with generic text, so the
                // callback always gets a readable name.
                callback(string.IsNullOrWhiteSpace(currentOperation)
                    ? "another laser operation"
                    : currentOperation);
            }
            catch (Exception)
            {
                // A notification failure must not hide the underlying outcome.
            }
        }

        private static void NotifyFault(Action<Exception> callback, Exception error)
        {
            if (callback == null)
            {
                return;
            }

            try
            {
                callback(error);
            }
            catch (Exception)
            {
                // A notification failure must not hide the underlying mark fault.
            }
        }
    }
}
