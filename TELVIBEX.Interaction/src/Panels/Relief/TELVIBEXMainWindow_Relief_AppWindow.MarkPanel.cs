/*
 * Launches 2.5D marking for the relief panel and keeps the optical-focus state that marking relies
 * on. A mark request is first checked for enabled sources. It then waits out any workspace preview
 * or red-light handoff, and finally goes through LaserOperationLaunchGate, with feedback published
 * on every rejection. Helpers move photo tracks into world coordinates, measure their bounds, and
 * reuse or rebuild a cached dot cloud keyed on the triangles and slice options. The focus drive
 * (optical or external Z) is persisted per CoreContext and forced to optical while the crystal
 * workspace is active. Placement, material or drive changes clear the measured optical surface and
 * advance revision counters that are folded into the snapshot identity checked on inspection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using TELVIBEX.Core;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        /// <summary>
        /// Every path either disposes routedLaunchLease or hands it to the launch gate. Returns
        /// true only when the gate actually ran _StartMarkingAsync.
        /// </summary>
        internal async Task<bool> ExecuteMarkAsync(
            IDisposable routedLaunchLease = null,
            string operationName = null,
            int? batchCopies = null)
        {
            try
            {
                // The rejection applies only when nothing is marking, the crystal workspace is off
                // and no ordinary relief source is enabled. In batch select-only mode, the
                // operator is told to select objects instead of seeing the current status.
                if (!IsMarking && !IsCrystalWorkspaceActive && !HasEnabledOrdinaryReliefSources())
                {
                    routedLaunchLease?.Dispose();
                    HardwareRuntimeLog.Write(
                        "UI.25D.MarkRejected",
                        "No enabled 2.5D marking source.",
                        new Dictionary<string, object>
                        {
                            ["SelectedOnly"] = SelectMark,
                            ["PanelMode"] = PanelModeIndex,
                        });
                    MarkingOperationFeedback.Publish(
                        SupportsBatchControls && SelectMark ? Tr.T("ReliefBatch_SelectObjects") : Status,
                        true);
                    return false;
                }
            }
            catch
            {
                // An exception from the source check must not leak the lease, so it is released
                // before rethrowing.
                routedLaunchLease?.Dispose();
                throw;
            }

            // The lease is released before waiting, and the retried call runs with a null lease,
            // so the deferred mark takes its own lease from the gate.
            if (IsRedLightMarkHandoffPending ||
                ReliefDynamicFocusOutputHost.Current?.IsWorkspacePreviewActive == true)
            {
                routedLaunchLease?.Dispose();
                return await RunAfterWorkspacePreviewStopsAsync(
                    () => ExecuteMarkAsync(null, operationName, batchCopies),
                    null);
            }

            string name = string.IsNullOrWhiteSpace(operationName)
                ? (IsPhotoPanel ? "2.5D 照片内雕标刻" : "2.5D 浮雕/深雕标刻")
                : operationName;
            // The feedback depth is raised for the whole gate attempt and lowered in finally, so
            // it stays balanced on success, refusal and exception alike.
            Interlocked.Increment(ref _operationFeedbackDepth);
            try
            {
                // The gate returns false when another operation already holds it; the lease then
                // goes no further than the gate call.
                if (await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                        name,
                        LaserOperationCapability.Mark,
                        lease => _StartMarkingAsync(lease, batchCopies),
                        routedLaunchLease))
                    return true;
                // The message names the running operation, or falls back to a generic label when
                // the gate reports none.
                Status = (LaserOperationLaunchGate.CurrentOperation ?? "另一加工流程") + "正在启动或运行，请等待其完整结束。";
                MarkingOperationFeedback.Publish(Status, true);
                return false;
            }
            catch (Exception ex)
            {
                // The operator sees a formatted error before the exception propagates to the
                // caller.
                MarkingOperationFeedback.Publish(OperatorErrorText.Format(ex, null), true);
                throw;
            }
            finally
            {
                Interlocked.Decrement(ref _operationFeedbackDepth);
            }
        }

        /// <summary>
        /// Returns one new layer per source layer with ZMm set to 0, and an empty list for a null
        /// source; null tracks are dropped. Each point is shifted by half the width and height,
        /// transformed, and flattened to Z = 0. For width 40 and height 20, the point (-20, -10)
        /// becomes (0, 0) before the transform is applied.
        /// </summary>
        private static List<ReliefLayer> _TransformPhotoLayersToWorld(
            IReadOnlyList<ReliefLayer> source,
            Trsf transform,
            double widthMm,
            double heightMm)
        {
            var world = new List<ReliefLayer>(source?.Count ?? 0);
            if (source == null)
                return world;
            foreach (var layer in source)
            {
                var moved = new ReliefLayer { Index = layer.Index, ZMm = 0.0 };
                foreach (var track in layer.Tracks)
                {
                    if (track is null)
                        continue;
                    // Points are rewritten on the clone returned by DeepClone, not on the source
                    // track.
                    var copy = track.DeepClone();
                    for (int i = 0; i < copy.Points.Count; i++)
                    {
                        var p = copy.Points[i];
                        var w = new Pnt(p.X + widthMm * 0.5, p.Y + heightMm * 0.5, 0.0).Transformed(transform);
                        copy.Points[i] = new Pnt(w.X, w.Y, 0.0);
                    }
                    moved.Tracks.Add(copy);
                }
                world.Add(moved);
            }
            return world;
        }

        /// <summary>
        /// Null layers, tracks and point lists are skipped. For points (1, 2) and (3, -1), the
        /// result is minX 1, maxX 3, minY -1, maxY 2.
        /// </summary>
        private static (double minX, double maxX, double minY, double maxY)? _TrackBounds(IReadOnlyList<ReliefLayer> layers)
        {
            if (layers == null)
                return null;
            double minX = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity;
            double maxY = double.NegativeInfinity;
            foreach (var layer in layers)
            {
                if (layer?.Tracks == null)
                    continue;
                foreach (var track in layer.Tracks)
                {
                    if (track?.Points == null)
                        continue;
                    foreach (var p in track.Points)
                    {
                        minX = Math.Min(minX, p.X);
                        maxX = Math.Max(maxX, p.X);
                        minY = Math.Min(minY, p.Y);
                        maxY = Math.Max(maxY, p.Y);
                    }
                }
            }
            // With no points the infinities remain, and a NaN coordinate turns the Math.Min/Max
            // results into NaN; either case yields null rather than a bogus box.
            if (!double.IsFinite(minX) || !double.IsFinite(maxX) ||
                !double.IsFinite(minY) || !double.IsFinite(maxY))
                return null;
            return (minX, maxX, minY, maxY);
        }

        /// <summary>
        /// Non-ordinary components get only the shared seeding. Ordinary ones are forced to process
        /// mode 0, lose BottomUp when the panel is in mode 1, and then receive the stored defaults
        /// last.
        /// </summary>
        internal void SeedNewComponent(ReliefSettingsComponent settings, bool ordinary)
        {
            if (settings is null)
                return;
            SeedComponent(settings);
            if (!ordinary)
                return;
            settings.ProcessModeIndex = 0;
            if (_processModeIndex == 1)
                settings.BottomUp = false;
            ReliefDefaults.LoadStored(CoreContext.Current)?.ApplyToNewComponent(settings);
        }

        internal static ReliefDotCloudComponent PrepareDotCloud(
            IReadOnlyList<(Pnt, Pnt, Pnt)> tris,
            ReliefMarkRequest req,
            ReliefDotCloudComponent existing,
            Action<int, int> progress,
            CancellationToken ct)
        {
            // Returns null, meaning no cloud, for a missing source body, no triangles, or slice
            // options that cannot be cached.
            if (req?.SourceBody is null || tris == null || tris.Count == 0)
                return null;
            var options = ReliefRequestMapper.ToSliceOptions(req);
            if (!ReliefDotCloudComponent.IsCacheable(options))
                return null;
            // The key is computed from both triangles and options, so the existing cloud is reused
            // only when neither changed.
            string key = ReliefDotCloudComponent.ComputeKey(tris, options);
            if (existing is not null && existing.Matches(key))
                return existing;
            return ReliefDotCloudComponent.Build(tris, options, key, progress, ct);
        }

        private void _AttachDotCloud(Body body, ReliefDotCloudComponent cloud)
        {
            if (body is null || cloud is null)
                return;
            var model = body.OwnerDocument as Model;
            // The cloud is attached only if the body still belongs to the current interactive
            // document; otherwise the preparation is reported as cancelled.
            if (model is null || !ReferenceEquals(model, InteractiveContext.Current?.Document))
                throw new OperationCanceledException("The model document changed during point-cloud preparation.");
            var existing = body.FindComponent<ReliefDotCloudComponent>(false);
            // Attaching the same instance again changes nothing and does not mark the model
            // unsaved; only a different cloud replaces the old one.
            bool attached = !ReferenceEquals(existing, cloud);
            if (attached)
            {
                if (existing is not null)
                    body.RemoveGeneratedComponent(existing);
                body.AddComponent(cloud);
                model.MarkAsUnsaved();
            }
            // StoredBytes divided by 1048576 gives MiB, so 3145728 bytes shows as 3.0.
            Status = attached
                ? string.Format(Tr.T("ReliefVm_Status_DotCloudComputed"), cloud.PointCount, cloud.LayerCount, cloud.StoredBytes / 1048576.0)
                : string.Format(Tr.T("ReliefVm_Status_DotCloudReused"), cloud.PointCount, cloud.LayerCount);
        }

        internal static ObjectProcessSnapshot CaptureModelEngravingParameters(ReliefSettingsComponent settings, PenConfig pen)
        {
            if (settings is null)
                return null;
            var values = settings.ModelEngravingParameters;
            // The bitwise AND keeps only the override flags that apply to the current laser type
            // and pen.
            values.Overrides &= ModelEngravingFields(LaserDeviceState.CurrentType, pen);
            return ObjectProcessSnapshot.Capture(settings.Guid, values);
        }

        /// <summary>
        /// Only a stored preference with UseExternalZ set to true gives ExternalZ; a missing
        /// context or missing settings gives Optical.
        /// </summary>
        private static ReliefFocusDrive ReadFocusDrivePreference()
        {
            try
            {
                return CoreContext.Current?.LoadLocalSettings<ReliefFocusDrivePreference>(FocusDriveSettingsKey)?.UseExternalZ == true
                    ? ReliefFocusDrive.ExternalZ
                    : ReliefFocusDrive.Optical;
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("Relief.FocusDrive.LoadFailed", ex.Message);
                // An unreadable preference falls back to optical focus.
                return ReliefFocusDrive.Optical;
            }
        }

        /// <summary>
        /// The preference is reloaded once per CoreContext and never while the crystal workspace is
        /// active. Recording the context first makes repeated calls for the same context no-ops.
        /// </summary>
        internal void RestoreFocusDriveForCurrentContext()
        {
            var current = CoreContext.Current;
            if (IsCrystalWorkspaceActive || current == null || ReferenceEquals(current, _focusSettingsContext))
                return;
            _focusSettingsContext = current;
            FocusDrive = ReadFocusDrivePreference();
        }

        /// <summary>True while the crystal workspace is active; focus then stays optical.</summary>
        public bool IsCrystalWorkspaceActive { get; private set; }
        /// <summary>
        /// True for the dot panel whenever the crystal workspace is off.
        /// </summary>
        public bool IsLegacyCrystalHidden => IsDotPanel && !IsCrystalWorkspaceActive;

        /// <summary>
        /// Toggling the workspace flips what FocusDrive reports, so the focus-change handling runs
        /// even though _focusDrive itself is unchanged.
        /// </summary>
        internal void SetCrystalWorkspaceActive(bool active)
        {
            if (IsCrystalWorkspaceActive == active)
                return;
            IsCrystalWorkspaceActive = active;
            _OnFocusDriveChanged();
            RaisePropertyChanged(nameof(IsCrystalWorkspaceActive));
            RaisePropertyChanged(nameof(IsLegacyCrystalHidden));
        }

        /// <summary>Crystal process may not silently inherit the
        /// Z fallback selected for a legacy relief job. An explicit switch is the
        /// only durable mode override.</summary>
        public ReliefFocusDrive FocusDrive
        {
            // The stored choice is kept while crystal is active and returns when the workspace is
            // left.
            get => IsCrystalWorkspaceActive ? ReliefFocusDrive.Optical : _focusDrive;
            set
            {
                if (IsCrystalWorkspaceActive || _focusDrive == value)
                    return;
                // A change during marking, optical moves, surface focus moves or focus finding is
                // refused with a Busy status, and the old drive stays.
                if (IsMarking || IsOpticalFocusBusy || IsSurfaceFocusMoving || IsFocusFinding)
                {
                    _SetOpticalStatus("Busy");
                    return;
                }
                // The range check comes after the busy check, so a busy panel reports Busy even
                // for an invalid value.
                if (value < 0 || value > ReliefFocusDrive.ExternalZ)
                    throw new ArgumentOutOfRangeException(nameof(value));
                _focusDrive = value;
                // Tying the choice to the current context stops RestoreFocusDriveForCurrentContext
                // from overwriting it with the stored preference.
                _focusSettingsContext = CoreContext.Current;
                if (value == ReliefFocusDrive.Optical || value == ReliefFocusDrive.ExternalZ)
                {
                    try
                    {
                        CoreContext.Current?.SaveLocalSettings(
                            FocusDriveSettingsKey,
                            new ReliefFocusDrivePreference { UseExternalZ = value == ReliefFocusDrive.ExternalZ });
                    }
                    catch (Exception ex)
                    {
                        // A failed save is only logged; the new drive still takes effect for this
                        // session.
                        HardwareRuntimeLog.Write(
                            "Relief.FocusDrive.SaveFailed",
                            ex.Message);
                    }
                }
                _OnFocusDriveChanged();
            }
        }

        /// <summary>
        /// Any measured optical surface and surface-focus result are discarded before the property
        /// notifications and stage refresh, so bindings never show a surface measured under the
        /// previous drive.
        /// </summary>
        private void _OnFocusDriveChanged()
        {
            _ClearOpticalSurface();
            _surfaceFocus.Invalidate(CrystalSurfaceFocusInvalidation.Cleared);
            _RaiseSurfaceFocusState();
            RaisePropertyChanged(nameof(FocusDrive));
            RaisePropertyChanged(nameof(IsOpticalFocus));
            RaisePropertyChanged(nameof(IsExternalZFocus));
            RefreshMechanicalStageConfiguration();
        }

        public bool IsOpticalFocus
        {
            get => FocusDrive == ReliefFocusDrive.Optical;
            // Assigning false does nothing, so the two flags act as a radio pair and only a true
            // assignment switches the drive.
            set { if (value) FocusDrive = ReliefFocusDrive.Optical; }
        }

        public bool IsExternalZFocus
        {
            get => FocusDrive == ReliefFocusDrive.ExternalZ;
            set { if (value) FocusDrive = ReliefFocusDrive.ExternalZ; }
        }

        public double OpticalTargetHeightMm
        {
            get => _opticalTargetHeightMm;
            set
            {
                // double.Equals treats NaN as equal to NaN, so assigning NaN twice raises the
                // change notification only once.
                if (!_opticalTargetHeightMm.Equals(value))
                {
                    _opticalTargetHeightMm = value;
                    RaisePropertyChanged(nameof(OpticalTargetHeightMm));
                }
            }
        }

        public double OpticalJogStepMm
        {
            get => _opticalJogStepMm;
            set { if (!_opticalJogStepMm.Equals(value)) { _opticalJogStepMm = value; RaisePropertyChanged(nameof(OpticalJogStepMm)); } }
        }

        public bool HasOpticalSurfaceFocus => _opticalSurface.HasRecord;
        public bool IsOpticalSurfaceApplied => _positionedOpticalPlan != null && _opticalSurface.IsPlanValid;
        /// <summary>
        /// Busy exactly while a move cancellation source is held.
        /// </summary>
        public bool IsOpticalFocusBusy => _opticalMoveCts != null;
        /// <summary>
        /// A status set by _SetOpticalStatus wins; otherwise the default text depends on whether
        /// this is dot mode outside the photo panel.
        /// </summary>
        public string OpticalSurfaceStatusText =>
            _opticalSurfaceStatus ??
            OpticalFocusText.T(IsDotMode && !IsPhotoPanel ? "SurfaceNone" : "ReliefReadyOnStart");

        private void _SetOpticalStatus(string key, params object[] values)
        {
            string fmt = OpticalFocusText.T(key);
            // string.Format is used only when values are supplied, so a text with literal braces
            // and no arguments is shown unchanged.
            _opticalSurfaceStatus = values.Length == 0 ? fmt : string.Format(fmt, values);
            Status = _opticalSurfaceStatus;
            RaisePropertyChanged(nameof(OpticalSurfaceStatusText));
        }
        private void _RaiseOpticalState()
        {
            _RaiseOpticalImportRangeHint();
            RaisePropertyChanged(nameof(HasOpticalSurfaceFocus));
            RaisePropertyChanged(nameof(IsOpticalSurfaceApplied));
            RaisePropertyChanged(nameof(IsOpticalFocusBusy));
            RaisePropertyChanged(nameof(OpticalSurfaceStatusText));
        }
        private void _ClearOpticalSurface()
        {
            // Any pending calibration request is taken and dropped together with the surface
            // record and plan.
            TryTakeOpticalCalibrationRequest();
            _opticalSurface.Clear();
            _positionedOpticalPlan = null;
            _opticalExpectedCommandRevision = -1L;
            _opticalExpectedHeight = double.NaN;
            // The input revision advances on every clear, so anything that captured the earlier
            // value can tell the inputs changed.
            Interlocked.Increment(ref _opticalInputRevision);
            _opticalSurfaceStatus = null;
            _RaiseOpticalState();
        }
        /// <summary>
        /// Unlike a clear, this keeps the measured record and drops only the plan; the
        /// auto-position hint appears only when a record exists.
        /// </summary>
        private void _InvalidateOpticalPlan()
        {
            Interlocked.Increment(ref _opticalInputRevision);
            _opticalSurface.InvalidatePlan();
            _positionedOpticalPlan = null;
            if (_opticalSurface.HasRecord)
                _SetOpticalStatus("AutoPositionOnStart");
            _RaiseOpticalState();
        }
        /// <summary>Clears the measured object surface when the placement changes.</summary>
        public void NotifyOpticalPlacementChanged()
        {
            // The placement revision feeds _OpticalIdentity, so snapshots identified before the
            // move no longer match.
            Interlocked.Increment(ref _opticalPlacementRevision);
            _ClearOpticalSurface();
        }
        /// <summary>
        /// A material change clears the measured surface so that a superseded
        /// height is not reused.
        /// </summary>
        public void NotifyOpticalMaterialChanged()
        {
            Interlocked.Increment(ref _opticalMaterialRevision);
            _ClearOpticalSurface();
        }

        private CrystalOpticalFocusIdentity _OpticalIdentity(ReliefOpticalFocusSnapshot snapshot)
        {
            // A null snapshot gives a null identity, which _InspectOptical treats as invalid.
            return snapshot?.Identity(Interlocked.Read(ref _opticalMaterialRevision),
                                      Interlocked.Read(ref _opticalPlacementRevision));
        }

        private static bool _SameOpticalHeight(double a, double b)
        {
            // NaN or infinite heights never match; a difference equal to
            // SurfaceFocusMatchToleranceMm still counts as the same.
            return double.IsFinite(a) && double.IsFinite(b)
                && Math.Abs(a - b) <= SurfaceFocusMatchToleranceMm;
        }

        private static bool _UsableOpticalSnapshot(ReliefOpticalFocusSnapshot snapshot)
        {
            // Requires a non-negative command revision, finite limits with minimum strictly below
            // maximum, and the reference inside them inclusively. Min 0, max 5, reference 5
            // passes; min and max both 3 fails.
            return snapshot != null &&
                   snapshot.CommandRevision >= 0L &&
                   double.IsFinite(snapshot.ReferenceZMm) &&
                   double.IsFinite(snapshot.MinimumZMm) &&
                   double.IsFinite(snapshot.MaximumZMm) &&
                   snapshot.MinimumZMm < snapshot.MaximumZMm &&
                   snapshot.ReferenceZMm >= snapshot.MinimumZMm &&
                   snapshot.ReferenceZMm <= snapshot.MaximumZMm;
        }

        /// <summary>
        /// The same RuntimeUnavailable error is thrown for a missing runtime, an unusable snapshot
        /// or an invalid identity. modelCoordinates picks which runtime inspection is called.
        /// </summary>
        private ReliefOpticalFocusSnapshot _InspectOptical(
            IDisposable lease = null,
            bool modelCoordinates = false)
        {
            var runtime = ReliefOpticalFocusHost.Current;
            if (runtime == null)
                throw new InvalidOperationException(OpticalFocusText.T("RuntimeUnavailable"));
            var snapshot = modelCoordinates
                ? runtime.InspectModelCoordinates(lease)
                : runtime.Inspect(lease);
            if (!_UsableOpticalSnapshot(snapshot) ||
                _OpticalIdentity(snapshot)?.IsValid != true)
                throw new InvalidOperationException(OpticalFocusText.T("RuntimeUnavailable"));
            return snapshot;
        }
    }
}
