/*
 * Runs the auxiliary-output jobs of the relief mark panel: a repeating focus-finding square, a
 * one-pass optical focus trial, a crystal frame outline, and the reading and preview of crystal
 * artwork layers. Focus finding and frame marking each keep their own CancellationTokenSource in a
 * field. Each one stops the red light first, then wraps deep-cloned tracks into a single pen group
 * and runs it through ReliefAuxiliaryWork. The live session is published to _auxiliarySession so
 * StopCc3dAuxiliary can stop it. Focus jogs wait for the first session through a
 * TaskCompletionSource and pass one at a time through _focusJogGate. Crystal artwork plans are
 * prepared from a body snapshot on the thread pool, then read layer by layer for field checks or
 * for a decimated preview.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        /// <summary>
        /// Set only while a crystal frame job runs; the finally block clears it only if it still
        /// holds that job's source.
        /// </summary>
        private CancellationTokenSource? _frameCts;
        /// <summary>
        /// Written with Volatile from the session-changed callbacks and read with Volatile by
        /// StopCc3dAuxiliary, which may run on another thread.
        /// </summary>
        private IReliefAuxiliarySession? _auxiliarySession;
        /// <summary>
        /// Completed with the first non-null session of a focus-finding run and cancelled when the
        /// run ends, so a pending jog fails instead of waiting forever.
        /// </summary>
        private TaskCompletionSource<IReliefAuxiliarySession>? _focusAuxiliaryReady;
        /// <summary>
        /// Holds the gate lease of the running optical trial; a compare-exchange against null lets
        /// only one trial own it at a time.
        /// </summary>
        private IDisposable? _opticalFocusTrialLease;
        private IReliefOpticalFocusRuntime? _opticalFocusTrialRuntime;
        private bool _continuousMark;
        private int _totalMarkCount;
        private int _processModeIndex;
        private int _panelModeIndex;
        internal const double DefaultCrystalLayerHeightMm = 0.05;
        private int _dotSurfaceIndex;
        private bool _dotScanContinuous;
        private double _crystalSizeXMm;
        private double _crystalSizeYMm;
        private bool _layerHeightWasExplicitlySet;
        private int _fillPatternIndex;
        private bool _sliceContourEnabled;
        private bool _sliceCleaningContourEnabled;
        private bool _useAutoConnect;
        private bool _cleaningEnabled;
        private bool _cleaningWholeArea;
        private int _cleaningShapeIndex;
        private double _cleaningHatchMm;
        private int _layerStartN;
        private int _layerEndN;
        private bool _relief;
        private bool _bottomUp;
        private CancellationTokenSource? _focusCts;
        private int _workspacePreviewGeneration;
        private Task? _workspacePreviewObserver;
        private WorkspacePreviewFeedback _workspacePreviewFeedback;
        private bool _frameMarking;
        private bool _useCircleFrame;
        private double _stockSizeMm;
        private double _stockXMm;
        private double _stockYMm;
        private double _stockZMm;
        private bool _cutStockBottom;
        private double _modelCx;
        private double _modelCy;
        private double _modelCz;
        private double _modelSizeX;
        private double _modelSizeY;
        private double _modelSizeZ;
        private Body? _stockBody;
        private Body? _stockTargetBody;
        private const string LegacyWorkpieceFrameLayerName = "工件外框";
        private bool _useZRange;
        private double _zStartMm;
        private double _zEndMm;
        internal const double DotPresetJumpSpeedMmPerS = 6000d;
        internal const double DotPresetJumpDelayUs = 100d;
        internal const double DotPresetJumpDistanceDelayUsPerMm = 20d;
        private double? _dotJumpSpeedMmPerS;
        private double? _dotJumpDelayUs;
        private double? _dotJumpDistanceDelayUsPerMm;
        private int _mechanicalZStepModeIndex;
        private double _mechanicalZStepMm;
        private int _interLayerDelayMs;
        private int _interLayerDelayTopMs;
        private bool _parkBetweenLayers;
        private double _workpieceHeightMm;
        private bool _prePositionZ;
        private bool _invertGray;
        private string? _photoPath;
        private bool _photoInvert;
        private int _operationFeedbackDepth;
        private const int ModelOperationNone = 0;
        private const int ModelOperationMerge = 1;
        private const int ModelOperationImport = 2;
        private int _modelOperationInProgress;
        private int _mergeProgressPercent;
        private CancellationTokenSource? _photoPreviewCts;
        private CancellationTokenSource? _photoDocumentPreviewCts;
        private long _photoInputRevision;
        private IReadOnlyList<(Pnt, Pnt, Pnt)>? _triangles;
        private ReliefContourEstimate _averageContourEstimate;
        private bool _averageContourEstimatePending;
        private CancellationTokenSource? _averageContourEstimateCts;
        private int _averageContourTransformSig;
        private IReadOnlyList<(Pnt, Pnt, Pnt)>? _averageContourSource;
        private bool _averageContourEstimateCompleted;
        private string? _loadedModelName;
        private (int Faces, double Sx, double Sy, double Sz) _liveSizeSig;
        private int _liveTransformSig;
        private Body? _liveSolidBody;
        private int _liveSolidGeometrySig;
        private (double X, double Y, double Z) _liveSolidDimensions;
        private Body? _linkedBody;
        private Body? _photoBody;
        private WeakReference? _syncedDocRef;
        private bool _restoring;
        private ReliefSettingsComponent? _syncedComponent;
        private bool _previewing;
        private bool _marking;
        private bool _preparingStoredGeometry;
        private CancellationTokenSource? _cts;
        private ReliefMarkingWindow? _markWnd;
        private const string FocusDriveSettingsKey = "ReliefFocusDrive";
        private double _opticalTargetHeightMm;
        private string? _opticalSurfaceStatus;
        private long _opticalMaterialRevision;
        private long _opticalPlacementRevision;
        private long _opticalInputRevision;
        private CrystalOpticalSurfacePlan _positionedOpticalPlan;
        private CancellationTokenSource? _opticalMoveCts;
        private IReliefOpticalFocusRuntime? _opticalStoppingRuntime;
        private IReliefOpticalFocusRuntime? _opticalPreparingRuntime;
        private Exception? _opticalStopFailure;
        private string? _opticalImportFitSummary;
        private Body? _opticalImportSummaryBody;
        private int _opticalCalibrationRequested;
        private bool? _autoFitOpticalHeight;
        private bool _opticalModelChoiceBusy;
        private int _opticalModelChoiceStopRevision;
        private OpticalModelRestore _opticalModelRestore;
        private ReliefPreviewMarkHandoff _redLightMarkHandoff;
        private ReliefSliceShape _observedSliceGeometry;
        private CancellationTokenSource? _sliceDisplayCancellation;
        private long _sliceDisplayGeneration;
        private Body? _commandTarget;
        private const double SurfaceFocusMatchToleranceMm = 1e-06;
        private CancellationTokenSource? _surfaceFocusMoveCts;
        private bool _surfaceFocusMoving;
        private bool _surfaceFocusPreparing;
        private long _surfaceFocusInputRevision;
        private double _crystalSizeZMm;

        /// <summary>
        /// The auxiliary output path is used for the crystal workspace, whenever a dynamic focus
        /// output is registered, or on SOLROVIA hardware.
        /// </summary>
        private bool UseCc3dAuxiliaryOutput { get { return IsCrystalWorkspaceActive || ReliefDynamicFocusOutputHost.Current != null || (LaserHardwareServiceFactory.InstanceOrNull is global::TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService); } }

        /// <summary>
        /// Callers call this inside their try blocks, so a missing output becomes a localized error
        /// status rather than an unhandled exception.
        /// </summary>
        private IReliefDynamicFocusOutput RequireAuxiliaryOutput()
        {
            return ReliefDynamicFocusOutputHost.Current
                ?? throw new InvalidOperationException(AxisSettingsText.T("AuxiliaryOutputUnavailable"));
        }

        /// <summary>
        /// Always returns exactly one group, built with the current pen and the current laser type.
        /// </summary>
        private List<TELVIBEXPenGroup> AuxiliaryGroups(List<LaserTrack> tracks, string label)
        {
            return new List<TELVIBEXPenGroup>
            {
                BuildAuxiliaryGroup(tracks, _CurrentPen(), LaserDeviceState.CurrentType, label),
            };
        }

        /// <summary>
        /// Works on copies, so the caller's tracks keep their own speed and passes; null entries
        /// are dropped.
        /// </summary>
        internal static TELVIBEXPenGroup BuildAuxiliaryGroup(List<LaserTrack> sourceTracks, PenConfig? pen, LaserPhysicalType laserType, string label)
        {
            var tracks = new List<LaserTrack>(sourceTracks.Count);
            foreach (var track in sourceTracks)
                if (track != null) tracks.Add(track.DeepClone());
            // A missing pen or a speed of zero or less falls back to 500, e.g. pen null gives
            // every track MarkSpeed 500.
            var markSpeed = pen != null && pen.Speed > 0 ? pen.Speed : 500d;
            foreach (var track in tracks) track.MarkSpeed = markSpeed;
            var group = MarkJobBuilder.BuildGroupFromTracks(tracks, null, pen, laserType, label);
            // Passes is forced to 1 after the group is built, so each run of the group traces
            // every track once.
            foreach (var track in group.Tracks) track.Passes = 1;
            return group;
        }

        /// <summary>
        /// Acts as a toggle: while a run exists, the same command stops it instead of starting
        /// another.
        /// </summary>
        private async Task ToggleCc3dFocusFinderAsync()
        {
            if (_focusCts != null) { StopCc3dAuxiliary(); return; }
            // Refuses to start while any other marking, preview, model, optical or surface-focus
            // work is busy.
            if (_marking || _frameMarking || _previewing || IsModelOperationBusy || IsOpticalFocusBusy || IsSurfaceFocusMoving)
            { Status = Tr.T("ReliefVm_Status_FocusBusy"); return; }
            // A registered output with a work area means tiling, which these auxiliary jobs
            // reject.
            if (ReliefDynamicFocusOutputHost.Current?.WorkArea.HasValue == true)
            { Status = AxisSettingsText.T("AuxiliaryTilingUnsupported"); return; }
            if (!_RequireConnectedBoard(Tr.T("ReliefVm_Action_FindFocus"))) return;
            using var cts = new CancellationTokenSource();
            // Continuations run asynchronously so a waiting jog does not resume inline inside the
            // session callback.
            var readyAuxiliary = new TaskCompletionSource<IReliefAuxiliarySession>(TaskCreationOptions.RunContinuationsAsynchronously);
            _focusAuxiliaryReady = readyAuxiliary;
            _focusCts = cts; RaisePropertyChanged(nameof(IsFocusFinding));
            try
            {
                var output = RequireAuxiliaryOutput();
                var failure = await RedLightHelper.StopForMarkingAsync(LaserHardwareServiceFactory.InstanceOrNull, cts.Token);
                if (failure != null) throw new InvalidOperationException(failure);
                var groups = AuxiliaryGroups(_BuildFocusSquare(5, 0.1), Tr.T("ReliefVm_Action_FindFocus"));
                Status = Tr.T("ReliefVm_Status_FocusRunning");
                // Optical mode runs one finite trial; otherwise repeat is true and the square is
                // redrawn until cancellation.
                var finished = IsOpticalFocus
                    ? await RunCc3dOpticalFocusTrialAsync(output, groups, cts.Token)
                    : await ReliefAuxiliaryWork.RunAsync(output, groups, repeat: true, cts.Token,
                        sessionChanged: session => { Volatile.Write(ref _auxiliarySession, session); if (session != null) readyAuxiliary.TrySetResult(session); },
                        focusDrive: ReliefFocusDrive.Legacy);
                // A false result outside optical mode is reported as the Z axis being busy.
                if (finished) Status = IsOpticalFocus ? OpticalFocusText.T("TrialFinished") : Tr.T("ReliefVm_Status_FocusStopped");
                else if (!IsOpticalFocus) Status = AxisSettingsText.T("ZBusy");
            }
            catch (OperationCanceledException) { Status = Tr.T("ReliefVm_Status_FocusStopped"); }
            catch (Exception ex) { Status = Tr.F("ReliefVm_Status_FocusError", OperatorErrorText.Format(ex)); }
            finally { readyAuxiliary.TrySetCanceled(); if (_focusCts == cts) { _focusCts = null; _focusAuxiliaryReady = null; RaisePropertyChanged(nameof(IsFocusFinding)); } }
        }

        /// <summary>在运行中的寻焦红光会话里按给定毫米数移动机械 Z。</summary>
        public async Task RunFocusJogAsync(double deltaMm, CancellationToken ct = default)
        {
            // Jogging applies only to the ordinary focus finder, never to the optical trial.
            if (IsOpticalFocus) throw new InvalidOperationException(OpticalFocusText.T("Busy"));
            // Both fields are read once so a later stop or restart cannot swap them during this
            // jog.
            var focus = _focusCts; var readyAuxiliary = _focusAuxiliaryReady;
            if (focus == null || readyAuxiliary == null)
                throw new InvalidOperationException(AxisSettingsText.T("AuxiliarySessionNotReady"));
            // Either the caller's token or stopping the focus run cancels the jog.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, focus.Token);
            await _focusJogGate.WaitAsync(linked.Token);
            try
            {
                // Blocks until the focus run publishes its first session, or until cancellation.
                var session = await readyAuxiliary.Task.WaitAsync(linked.Token);
                // If the focus run that was captured has ended or been replaced, the move is
                // abandoned as cancelled.
                if (!ReferenceEquals(_focusCts, focus)) throw new OperationCanceledException(linked.Token);
                await session.MoveMechanicalByMmAsync(deltaMm, linked.Token);
                Status = Tr.T("ReliefVm_Status_FocusJogComplete");
            }
            catch
            {
                // Any failure, cancellation included, stops the captured focus run before the
                // exception propagates.
                if (ReferenceEquals(_focusCts, focus)) StopCc3dAuxiliary();
                throw;
            }
            finally { _focusJogGate.Release(); }
        }

        /// <summary>
        /// Returns true only when the launch gate ran the trial and that trial reached its end with
        /// the same runtime still registered.
        /// </summary>
        internal async Task<bool> RunCc3dOpticalFocusTrialAsync(IReliefDynamicFocusOutput output, IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(output);
            if (output.WorkArea.HasValue) throw new InvalidOperationException(AxisSettingsText.T("AuxiliaryTilingUnsupported"));
            if (groups == null || groups.Count == 0) throw new ArgumentException("groups");
            bool complete = false;
            // The gate holds the auxiliary-output capability for the trial; false means another
            // operation held it.
            var ran = await LaserOperationLaunchGate.TryRunWithLeaseAsync("CC3D optical focus trial", LaserOperationCapability.AuxiliaryOutput, RunTrialAsync, routedLease: null);
            if (!ran)
                _SetOpticalStatus("Busy");
            // Both flags are plain bools, so the non-short-circuit & gives the same result as &&.
            return ran & complete;

            async Task RunTrialAsync(IDisposable lease)
            {
                // Ownership goes to this trial together with the gate's lease. If another trial
                // already owns it, Busy is reported.
                if (Interlocked.CompareExchange(ref _opticalFocusTrialLease, lease, null) != null)
                {
                    _SetOpticalStatus("Busy");
                    return;
                }
                var runtime = ReliefOpticalFocusHost.Current;
                _opticalFocusTrialRuntime = runtime;
                try
                {
                    // No registered runtime, or an already cancelled token, leaves complete false.
                    if (runtime == null || ct.IsCancellationRequested) return;
                    // One finite pass at the height and identity the runtime confirms now.
                    var snapshot = _InspectOptical(lease);
                    await ReliefAuxiliaryWork.RunFiniteWithLeaseAsync(output, groups, lease, ct,
                        session => Volatile.Write(ref _auxiliarySession, session),
                        snapshot.HeightMm, _OpticalIdentity(snapshot)).ConfigureAwait(false);
                    // Any other runtime at the end, or cancellation, ends the trial incomplete.
                    if (ct.IsCancellationRequested || !ReferenceEquals(runtime, ReliefOpticalFocusHost.Current)) return;
                    complete = true;
                }
                finally { _opticalFocusTrialRuntime = null; Volatile.Write(ref _opticalFocusTrialLease, null); }
            }
        }

        /// <summary>
        /// Draws the crystal outline once on the auxiliary output, using the entered crystal X and
        /// Y sizes.
        /// </summary>
        private async Task MarkCc3dCrystalFrameAsync()
        {
            if (_marking || _frameMarking || _previewing || IsFocusFinding) { Status = Tr.T("ReliefVm_Status_FrameBusy"); return; }
            if (ReliefDynamicFocusOutputHost.Current?.WorkArea.HasValue == true) { Status = AxisSettingsText.T("AuxiliaryTilingUnsupported"); return; }
            // Sizes must be finite and larger than 1e-6 mm; e.g. 0 or NaN in either axis asks the
            // operator to enter the crystal size.
            if (!double.IsFinite(_crystalSizeXMm) || !double.IsFinite(_crystalSizeYMm) || _crystalSizeXMm <= 1e-6 || _crystalSizeYMm <= 1e-6)
            { Status = Tr.T("ReliefVm_Status_FrameEnterCrystalSize"); return; }
            if (!_RequireConnectedBoard(Tr.T("ReliefVm_Action_MarkFrame"))) return;
            // _frameMarking feeds IsMarking, so the property change lets the view reflect the
            // running frame job.
            using var cts = new CancellationTokenSource(); _frameCts = cts; _frameMarking = true; RaisePropertyChanged(nameof(IsMarking));
            try
            {
                var output = RequireAuxiliaryOutput();
                var failure = await RedLightHelper.StopForMarkingAsync(LaserHardwareServiceFactory.InstanceOrNull, cts.Token);
                if (failure != null) throw new InvalidOperationException(failure);
                var groups = AuxiliaryGroups(_BuildCrystalFrameTracks(_crystalSizeXMm, _crystalSizeYMm), Tr.T("ReliefVm_Action_MarkFrame"));
                Status = Tr.F("ReliefVm_Status_FrameMarking", _crystalSizeXMm, _crystalSizeYMm);
                // repeat is false, so the frame is traced once; false means the Z axis was busy.
                var completed = await ReliefAuxiliaryWork.RunAsync(output, groups, repeat: false, cts.Token,
                    sessionChanged: session => Volatile.Write(ref _auxiliarySession, session),
                    focusDrive: ReliefFocusDrive.Legacy);
                Status = completed ? Tr.T("ReliefVm_Status_FrameComplete") : AxisSettingsText.T("ZBusy");
            }
            catch (OperationCanceledException) { Status = Tr.T("ReliefVm_Status_Stopped"); }
            catch (Exception ex) { Status = Tr.F("ReliefVm_Status_FrameError", OperatorErrorText.Format(ex)); }
            finally { if (_frameCts == cts) _frameCts = null; _frameMarking = false; RaisePropertyChanged(nameof(IsMarking)); }
        }

        /// <summary>
        /// Cancels both jobs and also stops the live session directly, without waiting for the job
        /// loops to observe cancellation.
        /// </summary>
        private void StopCc3dAuxiliary()
        {
            // The sources are disposed by the jobs' using statements when they finish, so a late
            // Cancel can throw ObjectDisposedException, which is ignored.
            try { _focusCts?.Cancel(); } catch (ObjectDisposedException) { }
            try { _frameCts?.Cancel(); } catch (ObjectDisposedException) { }
            var active = Volatile.Read(ref _auxiliarySession);
            // Fire-and-forget; the helper catches and logs its own failures so none go unobserved.
            if (active != null) _ = ObserveAuxiliaryStopAsync(active);
        }

        private static async Task ObserveAuxiliaryStopAsync(IReliefAuxiliarySession session)
        {
            try { await session.StopAsync().ConfigureAwait(false); }
            catch (Exception ex) { Debug.WriteLine($"[CC3D AUX STOP] {ex}"); }
        }

        /// <summary>
        /// Batch controls are hidden in the crystal workspace and outside the ordinary machining
        /// scope.
        /// </summary>
        internal bool SupportsBatchControls => !IsCrystalWorkspaceActive && UsesOrdinaryMachiningScope;

        /// <summary>
        /// Each setter raises a change only when the value actually differs.
        /// </summary>
        public bool ContinuousMark { get => _continuousMark; set { if (_continuousMark == value) return; _continuousMark = value; RaisePropertyChanged(nameof(ContinuousMark)); } }
        public int TotalCount { get => _totalCount; set { if (_totalCount == value) return; _totalCount = value; RaisePropertyChanged(nameof(TotalCount)); } }
        public int TotalMarkCount { get => _totalMarkCount; private set { if (_totalMarkCount == value) return; _totalMarkCount = value; RaisePropertyChanged(nameof(TotalMarkCount)); } }
        public string TotalTimeText { get => _totalTimeText; private set { if (_totalTimeText == value) return; _totalTimeText = value; RaisePropertyChanged(nameof(TotalTimeText)); } }
        public ICommand ResetCountCommand { get; }
        /// <summary>
        /// Hours are whole total hours, so they can exceed 23, e.g. 26 h 3 min 4.005 s gives
        /// "26:03:04.005".
        /// </summary>
        private void UpdateBatchTime(TimeSpan elapsed) => TotalTimeText = string.Format("{0:00}:{1:00}:{2:00}.{3:000}", (long)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds, elapsed.Milliseconds);
        /// <summary>
        /// A non-empty selection decides the result on its own, keeping only bodies owned by the
        /// current document. Without a selection, the photo body or the linked body is used,
        /// depending on the panel mode.
        /// </summary>
        internal List<Body> CrystalArtworkBodies()
        {
            var context = InteractiveContext.Current; var document = context?.Document;
            var selected = context?.WorkspaceController?.Selection?.SelectedEntities;
            if (document == null) return new();
            bool InCurrentModel(Body? body) => body != null && ReferenceEquals(body.OwnerDocument, document);
            // When the selection holds only non-body entities, this returns an empty list and the
            // photo or linked body is not consulted.
            if (selected?.Count > 0)
                return selected.OfType<Body>().Where(InCurrentModel).ToList();
            Body? body = IsPhotoPanel ? _photoBody : _linkedBody;
            return InCurrentModel(body)
                ? new() { body! } : new();
        }
        /// <summary>
        /// Returns a closed rectangle at Z = 0 around the world bounds of all artwork bodies, or
        /// null when none of them has bounds.
        /// </summary>
        private List<Pnt>? _CrystalArtworkOutline()
        {
            var points = new List<Pnt>();
            foreach (var body in CrystalArtworkBodies())
                if (CrystalModelPlacement.TryGetWorldBounds(body, out var min, out var max)) { points.Add(min); points.Add(max); }
            if (points.Count == 0) return null;
            var bounds = _SurfaceFocusBounds(points)!.Value;
            // Five points with the first repeated, e.g. bounds 0..10 by 0..5 give
            // (0,0),(10,0),(10,5),(0,5),(0,0).
            return new List<Pnt> { new(bounds.MinX, bounds.MinY, 0), new(bounds.MaxX, bounds.MinY, 0), new(bounds.MaxX, bounds.MaxY, 0), new(bounds.MinX, bounds.MaxY, 0), new(bounds.MinX, bounds.MinY, 0) };
        }

        /// <summary>
        /// Collects one focus plane per layer at ZTop plus the layer Z and counts every track
        /// point. When a work area or field size is given, it also rejects any layer that falls
        /// outside.
        /// </summary>
        internal static CrystalSurfaceFocusModelExtent? ReadCrystalArtworkExtent(
            CrystalArtworkPlan plan,
            CancellationToken ct,
            out long pointCount,
            ReliefOutputWorkArea? workArea = null,
            double? fieldMm = null)
        {
            pointCount = 0;
            // An empty plan returns null with pointCount left at zero.
            if (plan.BoundsPoints.Count == 0) return null;
            var planes = new List<CrystalSurfaceFocusLayerPlane>();
            foreach (var layer in plan.ReadLayers(ct))
            {
                planes.Add(new CrystalSurfaceFocusLayerPlane(layer.Index, plan.ZTop + layer.ZMm));
                foreach (var track in layer.Tracks) pointCount += track.Points.Count;
                // A work area takes precedence; otherwise a square field centred on the origin is
                // used, e.g. fieldMm 100 allows -50..50 on both axes.
                if (workArea.HasValue || fieldMm is > 0)
                {
                    var bounds = _TrackBounds(new[] { layer });
                    // A layer whose track bounds cannot be measured skips the check.
                    if (bounds is { } measured)
                    {
                        var half = (fieldMm ?? 0d) / 2d;
                        bool fits = workArea?.Contains(measured.minX, measured.maxX, measured.minY, measured.maxY)
                            ?? (measured.minX >= -half && measured.maxX <= half && measured.minY >= -half && measured.maxY <= half);
                        // A layer spanning x from -52 to 10 in a 100 mm field fails, and the whole
                        // read is aborted.
                        if (!fits) throw new InvalidOperationException(Tr.T("CrystalArtwork_OutsideField"));
                    }
                }
            }
            return new CrystalSurfaceFocusModelExtent
            {
                Bounds = _SurfaceFocusBounds(plan.BoundsPoints),
                PointCloudPlanes = planes
            };
        }

        private async Task<CrystalSurfaceFocusModelExtent?> _ResolveCrystalArtworkExtentAsync(
            ReliefMarkRequest request, CancellationToken ct)
        {
            // Only bodies whose layer output is enabled are captured; the snapshot is disposed
            // when the extent has been read.
            using var snapshot = CrystalArtworkSnapshot.Capture(CrystalArtworkBodies().Where(TELVIBEX.Core.Laser.LayerOutputPolicy.IsEnabled).ToList());
            return await Task.Run(() =>
            {
                var plan = snapshot.Prepare(request, ct);
                return ReadCrystalArtworkExtent(plan, ct, out _);
            }, ct);
        }

        /// <summary>
        /// Shows a layer preview of the crystal artwork, sampling at most about 400 layers and
        /// decimating each to at most 20000 points.
        /// </summary>
        private async Task _PreviewCrystalArtworkAsync()
        {
            // Any previous token source is replaced, so this preview uses a fresh cancellation
            // token.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            try
            {
                var bodies = CrystalArtworkBodies();
                if (bodies.Count == 0)
                {
                    Status = Tr.T("Wizard_NeedModel");
                    return;
                }
                // The mark request is built from the first artwork body only, and its layer height
                // is passed to the preview window.
                var request = BuildRequestForTarget(null, null, bodies[0]);
                using var snapshot = CrystalArtworkSnapshot.Capture(bodies);
                Status = Tr.T("ReliefVm_Status_ComputingDotPattern");
                var (sliceZTop, all, totalLayers, emittedLayers) = await Task.Run(() =>
                {
                    var plan = snapshot.Prepare(request, ct);
                    // Layer stride from the estimate, e.g. an estimate of 1000 layers gives
                    // ceil(2.5) = 3, so every third read layer is kept.
                    var stride = Math.Max(1, (int)Math.Ceiling(plan.LayerEstimate / 400d));
                    List<ReliefLayer> sampled = new();
                    ReliefLayer? lastPreviewLayer = null;
                    int total = 0;
                    int emitted = 0;
                    foreach (var layer in plan.ReadLayers(ct))
                    {
                        var preview = _DecimateForView(layer, 20000);
                        if (emitted++ % stride == 0) sampled.Add(preview);
                        // The total is the highest layer index plus one, not the number of layers
                        // read.
                        total = Math.Max(total, layer.Index + 1);
                        lastPreviewLayer = preview;
                    }
                    // The last layer is appended if the stride skipped it, so the top of the
                    // artwork always appears.
                    if (lastPreviewLayer != null && !ReferenceEquals(sampled[^1], lastPreviewLayer))
                        sampled.Add(lastPreviewLayer);
                    return (plan.ZTop, sampled, total, emitted);
                }, ct);
                // A cancellation that arrives after the background work finishes still stops
                // before the window opens.
                ct.ThrowIfCancellationRequested();
                if (totalLayers == 0)
                {
                    Status = Tr.T("ReliefVm_Status_NoMarkingPoints");
                    return;
                }
                var request2 = Tr.T("Wizard_Crystal_Preview");
                ReliefPreviewWindow.ShowFor(all, totalLayers, request.LayerHeightMm, request2,
                    sliceZTop, 0, 0, all.Count < emittedLayers);
                Status = request2;
            }
            catch (OperationCanceledException) { Status = Tr.T("ReliefVm_Status_MarkingStopped"); }
            catch (Exception ex) { _ReportCrystalArtworkFailure("Relief.CrystalPreviewFailed", ex); }
        }
    }
}
