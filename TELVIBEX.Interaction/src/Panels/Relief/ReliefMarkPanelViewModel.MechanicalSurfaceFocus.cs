using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Occt;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Panels.Relief
{
    /// <summary>
    /// Mechanical surface focus (external Z): the operator focuses on the crystal's top surface and
    /// records that Z; the plan computed from the record and the model's first layer then moves Z
    /// down by the refraction-corrected depth. The job checks before its first run that Z still
    /// stands where that plan put it.
    /// </summary>
    public sealed partial class ReliefMarkPanelViewModel
    {
        private string? _surfaceFocusStatus;

        public bool HasSurfaceFocusRecord => _surfaceFocus.Record != null;

        /// <summary>True once Z was moved from the recorded surface to the first layer.</summary>
        public bool IsSurfaceFocusApplied => _surfaceFocus.Applied != null;

        public string SurfaceFocusStatusText =>
            _surfaceFocusStatus ?? Tr.T("Wizard_SurfaceFocus_NeedRecord");

        private void _SetSurfaceFocusStatus(string key, params object[] values)
        {
            string text = Tr.T("ReliefVm_SurfaceFocus_" + key);
            _surfaceFocusStatus = values.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, values);
            Status = _surfaceFocusStatus;
            RaisePropertyChanged(nameof(SurfaceFocusStatusText));
        }

        /// <summary>The Z axis as the surface focus sees it, or null without a Z axis host.</summary>
        private IReliefSurfaceFocusZAxis? _SurfaceFocusAxis()
        {
            try { return SurfaceFocusAxisProvider(); }
            catch (ArgumentNullException) { return null; }
        }

        private bool _SurfaceFocusBusy() =>
            IsMarking || IsPreviewing || IsModelOperationBusy || IsFocusFinding || IsSurfaceFocusMoving;

        /// <summary>Records the current Z as the crystal's top surface for the current crystal size.</summary>
        public void RecordSurfaceFocus()
        {
            if (_SurfaceFocusBusy())
            {
                _SetSurfaceFocusStatus("Busy");
                return;
            }
            if (!_HasSurfaceFocusCrystalSize())
            {
                _SetSurfaceFocusStatus("NeedCrystal");
                return;
            }
            var axis = _SurfaceFocusAxis();
            if (axis is null || !axis.CanConvert || !double.IsFinite(axis.PositionMm))
            {
                _SetSurfaceFocusStatus("ZUnavailable");
                return;
            }
            _surfaceFocus.Record = new CrystalSurfaceFocusRecord(axis.Identity, axis.PositionMm,
                axis.MotionRevision, _crystalSizeXMm, _crystalSizeYMm, _crystalSizeZMm);
            _surfaceFocus.Applied = null;
            _SetSurfaceFocusStatus("Recorded", axis.PositionMm);
            _RaiseSurfaceFocusState();
        }

        /// <summary>
        /// A record holds only while Z stands where the record expects it: a move by anyone else,
        /// another axis or a lost conversion drops it.
        /// </summary>
        public void RefreshSurfaceFocusValidity()
        {
            var record = _surfaceFocus.Record;
            if (record is null || IsSurfaceFocusMoving)
            {
                return;
            }
            if (!_SurfaceFocusAxisAtRecord(_SurfaceFocusAxis(), record))
            {
                _InvalidateSurfaceFocus(CrystalSurfaceFocusInvalidation.ZMoved);
                _SetSurfaceFocusStatus("Moved");
            }
        }

        private static bool _SurfaceFocusAxisAtRecord(IReliefSurfaceFocusZAxis? axis, CrystalSurfaceFocusRecord record) =>
            axis is not null
            && ReferenceEquals(axis.Identity, record.AxisIdentity)
            && axis.CanConvert
            && axis.MotionRevision == record.ExpectedRevision
            && Math.Abs(axis.PositionMm - record.ExpectedZMm) <= SurfaceFocusMatchToleranceMm;

        /// <summary>
        /// Computes the plan from the record and the model's first layer, asks the operator with the
        /// move it will make, and moves Z from the recorded surface to the first layer. The plan
        /// and its job key are kept as applied; the job checks them before its first run.
        /// </summary>
        public async Task MoveZFromSurfaceToFirstLayerAsync(Func<CrystalSurfaceFocusMovePreview, bool> confirm)
        {
            ArgumentNullException.ThrowIfNull(confirm);
            if (_SurfaceFocusBusy())
            {
                _SetSurfaceFocusStatus("Busy");
                return;
            }
            var record = _surfaceFocus.Record;
            if (record is null)
            {
                _SetSurfaceFocusStatus("NeedRecord");
                return;
            }
            // StopOperations cancels this source, during the preparation and during the move.
            using var cancellation = new CancellationTokenSource();
            _surfaceFocusMoveCts = cancellation;
            try
            {
                await _MoveZToFirstLayerAsync(record, confirm, cancellation.Token);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                _SetSurfaceFocusStatus("Stopped");
            }
            finally
            {
                if (ReferenceEquals(_surfaceFocusMoveCts, cancellation))
                    _surfaceFocusMoveCts = null;
            }
        }

        private async Task _MoveZToFirstLayerAsync(CrystalSurfaceFocusRecord record,
            Func<CrystalSurfaceFocusMovePreview, bool> confirm, CancellationToken ct)
        {
            CrystalSurfaceFocusPlan plan;
            CrystalSurfaceFocusJobKey key;
            IReliefSurfaceFocusZAxis? axis;
            _surfaceFocusPreparing = true;
            _RaiseSurfaceFocusState();
            try
            {
                var req = BuildRequest();
                long revision = Interlocked.Read(ref _surfaceFocusInputRevision);
                var provider = SurfaceFocusExtentProvider;
                var extent = provider is null
                    ? await _ResolveSurfaceFocusExtentAsync(req, ct)
                    : await provider(req).WaitAsync(ct);
                // A record taken again or a plan input changed during the await makes this plan stale.
                if (!ReferenceEquals(record, _surfaceFocus.Record)
                    || revision != Interlocked.Read(ref _surfaceFocusInputRevision))
                {
                    _SetSurfaceFocusStatus("Changed");
                    return;
                }
                axis = _SurfaceFocusAxis();
                plan = _BuildSurfaceFocusPlan(req, extent, record, axis, out var anchor);
                if (!plan.IsValid || plan.TargetZMm is null || anchor is null)
                {
                    _SetSurfaceFocusStatus("Invalid", string.Join(", ", plan.Issues));
                    return;
                }
                key = _SurfaceFocusJobKey(req, anchor.Value);
            }
            finally
            {
                _surfaceFocusPreparing = false;
                _RaiseSurfaceFocusState();
            }
            double target = plan.TargetZMm!.Value;
            var preview = new CrystalSurfaceFocusMovePreview(
                Tr.T("ReliefVm_SurfaceFocus_MoveTitle"),
                string.Format(CultureInfo.CurrentCulture, Tr.T("ReliefVm_SurfaceFocus_MoveMessage"),
                    record.SurfaceZMm, plan.OpticalDepthMm, plan.RefractionIndex, plan.MechanicalDepthMm, target));
            if (!confirm(preview))
            {
                return;
            }
            if (!ReferenceEquals(record, _surfaceFocus.Record) || _SurfaceFocusBusy())
            {
                _SetSurfaceFocusStatus("Changed");
                return;
            }
            _surfaceFocusMoving = true;
            _RaiseSurfaceFocusState();
            try
            {
                await axis!.RefreshPositionAsync(ct);
                // Z must still stand where the record expects it; the revision read here is the one
                // the confirmed move checks.
                if (!_SurfaceFocusAxisAtRecord(axis, record))
                {
                    _InvalidateSurfaceFocus(CrystalSurfaceFocusInvalidation.ZMoved);
                    _SetSurfaceFocusStatus("Moved");
                    return;
                }
                await axis.MoveFromConfirmedPositionAsync(record.ExpectedZMm, target - record.ExpectedZMm, ct);
                await axis.RefreshPositionAsync(ct);
                record.ExpectedZMm = target;
                record.CommandedOffsetMm = target - record.SurfaceZMm;
                record.ExpectedRevision = axis.MotionRevision;
                _surfaceFocus.Applied = new CrystalSurfaceFocusApplied(plan, key);
                _SetSurfaceFocusStatus("Applied", target);
            }
            catch
            {
                // A failed or stopped move leaves Z somewhere the record doesn't know.
                _InvalidateSurfaceFocus(CrystalSurfaceFocusInvalidation.MoveInterrupted);
                _SetSurfaceFocusStatus("MoveFailed");
                throw;
            }
            finally
            {
                _surfaceFocusMoving = false;
                _RaiseSurfaceFocusState();
            }
        }

        /// <summary>
        /// The run's model extent for the pre-run check, measured from the triangles the run slices.
        /// Stored layer plans never reach the check (they are not dot fill), so they give none.
        /// </summary>
        private static CrystalSurfaceFocusModelExtent? _MeasureSurfaceFocusExtent(
            OrdinaryReliefLayerPlan? stored, IReadOnlyList<(Pnt, Pnt, Pnt)>? triangles, ReliefMarkRequest req)
            => stored is null ? _SurfaceFocusExtentFromTriangles(triangles, req) : null;

        /// <summary>
        /// Before the first run: optical focus recomputes its plan from the run's extent; external Z
        /// recomputes the surface plan and requires the applied one (same target and job key) with Z
        /// still standing at its target.
        /// </summary>
        internal bool VerifySurfaceFocusBeforeRun(ReliefMarkRequest req, CrystalSurfaceFocusModelExtent? extent)
        {
            if (req.FocusDrive == ReliefFocusDrive.Optical)
            {
                if (extent is not null)
                {
                    return VerifyOpticalFocusBeforeRun(req, extent);
                }
                _SetOpticalStatus("Changed");
                return false;
            }
            var record = _surfaceFocus.Record;
            if (record is null)
            {
                return true;
            }
            var applied = _surfaceFocus.Applied;
            var axis = _SurfaceFocusAxis();
            var fresh = _BuildSurfaceFocusPlan(req, extent, record, axis, out var anchor);
            bool current = applied is not null
                && fresh.IsValid && anchor is not null
                && fresh.TargetZMm is { } target && applied.Plan.TargetZMm is { } appliedTarget
                && Math.Abs(target - appliedTarget) <= SurfaceFocusMatchToleranceMm
                && applied.Key == _SurfaceFocusJobKey(req, anchor.Value)
                && _SurfaceFocusAxisAtRecord(axis, record);
            if (current)
            {
                return true;
            }
            _InvalidateSurfaceFocusPlan();
            Status = Tr.T("ReliefVm_Status_SurfaceFocusChanged");
            return false;
        }

        /// <summary>The job a surface focus was applied for: recording and the pre-run check build it alike.</summary>
        private static CrystalSurfaceFocusJobKey _SurfaceFocusJobKey(ReliefMarkRequest req, CrystalSurfaceFocusLayerPlane anchor) =>
            new(req.ZRefractionIndex, req.BottomUp, req.MarkAtCurrentZ, req.MoveEveryNLayers, anchor.Index, anchor.ZMm);
    }
}
