using System;
using System.Threading;
using System.Threading.Tasks;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel
    {
        /// <summary>
        /// True while a surface-focus move is being prepared or runs; marking, preview and the
        /// optical actions wait for it.
        /// </summary>
        public bool IsSurfaceFocusMoving => _surfaceFocusMoving || _surfaceFocusPreparing;

        private void _RaiseSurfaceFocusState()
        {
            RaisePropertyChanged(nameof(IsSurfaceFocusMoving));
            RaisePropertyChanged(nameof(HasSurfaceFocusRecord));
            RaisePropertyChanged(nameof(IsSurfaceFocusApplied));
        }

        private void _InvalidateSurfaceFocus(CrystalSurfaceFocusInvalidation reason)
        {
            _surfaceFocus.Invalidate(reason);
            _RaiseSurfaceFocusState();
        }

        /// <summary>
        /// An input of the surface-focus plan changed (layer order, Z step, mark at current Z):
        /// the revision moves on, so a plan computed from the old inputs is not applied.
        /// </summary>
        private void _InvalidateSurfaceFocusPlan()
        {
            Interlocked.Increment(ref _surfaceFocusInputRevision);
            _InvalidateSurfaceFocus(CrystalSurfaceFocusInvalidation.PlanInputsChanged);
        }

        /// <summary>All three crystal sizes are finite and above 1e-6 mm.</summary>
        private bool _HasSurfaceFocusCrystalSize() =>
            double.IsFinite(_crystalSizeXMm) && _crystalSizeXMm > 1e-6
            && double.IsFinite(_crystalSizeYMm) && _crystalSizeYMm > 1e-6
            && double.IsFinite(_crystalSizeZMm) && _crystalSizeZMm > 1e-6;

        /// <summary>The job that starts now takes the surface record; the next one needs a new one.</summary>
        private void ConsumeSurfaceFocusForJobStart() =>
            _InvalidateSurfaceFocus(CrystalSurfaceFocusInvalidation.JobStarted);

        /// <summary>
        /// A record captured before the job's awaits must still be the session's record. Without a
        /// captured record there is nothing to keep.
        /// </summary>
        private bool _RequireUnchangedSurfaceFocus(CrystalSurfaceFocusRecord? captured)
        {
            if (captured is null || ReferenceEquals(_surfaceFocus.Record, captured))
                return true;
            Status = Tr.T("ReliefVm_Status_SurfaceFocusChanged");
            return false;
        }

        /// <summary>
        /// Run after focus preparation: optical focus must still match the confirmed command;
        /// other focus drives pass.
        /// </summary>
        internal bool CheckSurfaceFocusBeforeMark(ReliefMarkRequest req) =>
            req.FocusDrive != ReliefFocusDrive.Optical || CheckOpticalFocusBeforeMark(req);

        /// <summary>
        /// Right before the first run: the surface record captured for the job must be unchanged,
        /// and optical focus gives up its start token. Then the job takes the surface record.
        /// </summary>
        private bool _ConsumeExpectedSurfaceFocus(CrystalSurfaceFocusRecord? captured, ReliefMarkRequest req)
        {
            if (!_RequireUnchangedSurfaceFocus(captured))
                return false;
            if (req.FocusDrive == ReliefFocusDrive.Optical && !_ConsumeOpticalFocusForJobStart(req))
                return false;
            ConsumeSurfaceFocusForJobStart();
            return true;
        }

        /// <summary>The model's geometry changed, so a plan built on the old first layer is stale.</summary>
        private void _OnSurfaceFocusModelGeometryChanged() => _InvalidateSurfaceFocusPlan();

        /// <summary>
        /// Optical focus is prepared before marking through the optical preflight: dot fill first
        /// measures the model's extent for the first-layer position, other requests prepare only
        /// the anchor. Other focus drives pass.
        /// </summary>
        internal async Task<bool> PrepareOpticalFocusForMarkAsync(ReliefMarkRequest request, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            if (request.FocusDrive != ReliefFocusDrive.Optical) return true;
            var extent = request.DotFill ? await _ResolveSurfaceFocusExtentAsync(request, ct) : null;
            return await _PreflightOpticalFocusTargetAsync(request, extent!, ct);
        }
    }
}
