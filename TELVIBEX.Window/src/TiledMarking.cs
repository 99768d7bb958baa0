/*
 * Keeps a static, per-document snapshot of the tiled-marking preview for the viewport, and wraps
 * tiled runs with output scopes and production logging. A tiling plan becomes a
 * TiledMarkingViewportLayout, which is enriched with optional device-travel and marking-field
 * rectangles centred on the workspace limit rectangle. Update attaches to the document, the
 * interactive context and its workspace, and subscribes to source edits and context changes so
 * artwork can be marked stale. Every visible change raises Changed for listeners.
 * TiledPreparedOutputScope publishes an async-local ambient scope that nests by restoring its
 * predecessor. TiledProductionLogRun runs a marking delegate inside production log sessions,
 * tracing logging errors while still rethrowing execution failures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Occt;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Interaction;
using TELVIBEX.Resources.Localization;
using TilingText = TELVIBEX.Resources.Localization.TilingText;
using Topology = TELVIBEX.Core.Topology;

using Pnt = TELVIBEX.Occt.Pnt;
using System.Windows;
using TELVIBEX.Core;
using System.Windows.Threading;
namespace TELVIBEX.Window;
/// <summary>
/// Snapshot of one plan taken at construction; Update compares its Tiles by reference against a new
/// plan's Tiles to tell whether the plan is new.
/// </summary>
internal sealed class TiledMarkingViewportLayout
{
    internal TiledMarkingBounds FieldBounds { get; }
    internal TiledMarkingBounds AreaBounds { get; }
    internal TiledMarkingBounds? WorkpieceBounds { get; }
    internal TiledMarkingBounds? DeviceBounds { get; }
    internal TiledMarkingBounds? MarkingBounds { get; }
    internal bool ShowTileGrid { get; }
    internal TiledMarkingAreaOverflow AreaOverflow { get; }
    /// <summary>
    /// Precedence is device travel rectangle, then fixed workpiece bounds, then the plan's field
    /// bounds, so the property is never null.
    /// </summary>
    internal TiledMarkingBounds DisplayBounds
        => DeviceBounds ?? WorkpieceBounds ?? FieldBounds;
    internal double DatumX { get; }
    internal double DatumY { get; }
    internal double FirstMarkX { get; }
    internal double FirstMarkY { get; }
    internal int Columns { get; }
    internal int Rows { get; }
    internal TileSeamStyle SeamStyle { get; }
    internal double SeamWidthMm { get; }
    internal double SeamPeriodMm { get; }
    internal IReadOnlyList<TiledMarkingTile> Tiles { get; }

    internal TiledMarkingViewportLayout(TiledMarkingPlan plan, TiledMarkingBounds? deviceBounds = null,
        TiledMarkingBounds? markingBounds = null)
    {
        FieldBounds = plan.FieldBounds;
        AreaBounds = plan.Bounds;
        // Null unless the plan has fixed workpiece bounds, which lets DisplayBounds and the
        // work-area override fall through.
        WorkpieceBounds = plan.HasFixedWorkpieceBounds ? plan.Bounds : null;
        DeviceBounds = deviceBounds;
        MarkingBounds = markingBounds;
        // The tile grid is drawn when the plan has source points or fixed workpiece bounds; an
        // empty plan without fixed bounds shows no grid.
        ShowTileGrid = plan.SourcePointCount > 0 || plan.HasFixedWorkpieceBounds;
        AreaOverflow = TiledMarkingAreaOverflow.Create(plan, deviceBounds);
        DatumX = plan.TableReferenceX;
        DatumY = plan.TableReferenceY;
        TiledMarkingTile first = plan.FirstTile;
        FirstMarkX = first.MarkCenterX;
        FirstMarkY = first.MarkCenterY;
        Columns = plan.Columns;
        Rows = plan.Rows;
        SeamStyle = plan.SeamStyle;
        SeamWidthMm = plan.SeamWidthMm;
        SeamPeriodMm = plan.SeamPeriodMm;
        Tiles = plan.Tiles;
    }
}

/// <summary>
/// Owns the temporary tiled-output artwork shown in the viewport.
/// </summary>
internal static class TiledMarkingViewportState
{
    /// <summary>
    /// These three references identify what the state is attached to; Update reattaches when any of
    /// them differs from the current one.
    /// </summary>
    private static Topology.Model? _document;
    private static InteractiveContext? _context;
    private static WorkspaceController? _displayWorkspace;
    private static TiledMarkingSourceObserver? _sourceObserver;
    internal static TiledMarkingViewportLayout? Layout { get; private set; }
    internal static TiledMarkingSettings? Settings { get; private set; }
    /// <summary>
    /// -1 means no tile is selected.
    /// </summary>
    internal static int ActiveIndex { get; private set; } = -1;
    /// <summary>
    /// Set by InvalidateArtwork. While it is true, the layout is kept but the old plan is not
    /// accepted again and tile selection is ignored.
    /// </summary>
    private static bool _awaitingFreshPlan;
    internal static event Action? Changed;

    /// <summary>
    /// Requires both a layout and the same document instance; a cleared state matches no document.
    /// </summary>
    internal static bool IsFor(Topology.Model document)
        => Layout != null && ReferenceEquals(_document, document);

    internal static void Update(Topology.Model document, TiledMarkingPlan? plan,
        int activeIndex = -1, bool fitView = false, TiledMarkingSettings? settings = null)
    {
        // A null document drops all state, including the work-area override and subscriptions.
        if (document == null) { Clear(); return; }
        if (plan == null)
        {
            // A null plan for another document clears everything; for the current document it only
            // marks the artwork stale and keeps the layout on screen.
            if (!ReferenceEquals(_document, document)) Clear();
            else InvalidateArtwork();
            return;
        }

        InteractiveContext? context = InteractiveContext.Current;
        WorkspaceController? workspace = context?.WorkspaceController;
        bool reattached = !ReferenceEquals(_document, document)
            || !ReferenceEquals(_context, context)
            || !ReferenceEquals(_displayWorkspace, workspace);
        if (reattached)
        {
            // Detach runs before the new references are stored so the old context handler and
            // source observer are released first; otherwise handlers would pile up across
            // reattachments. Settings are reset so one document's settings never carry over to
            // another.
            Detach();
            Settings = null;
            _awaitingFreshPlan = false;
            _document = document;
            _context = context;
            _displayWorkspace = workspace;
            if (_context != null)
                _context.PropertyChanged += ContextChanged;
            // The observer's callback only marks the artwork stale; it is bound to the dispatcher
            // of the thread calling Update.
            _sourceObserver = new TiledMarkingSourceObserver(Dispatcher.CurrentDispatcher,
                _ => InvalidateArtwork());
            _sourceObserver.Attach(document);
        }
        // While stale, a plan carrying the same tile list as the current layout is the old plan
        // arriving again, so it is ignored and the stale state stays until a plan with new tiles
        // arrives.
        if (_awaitingFreshPlan && ReferenceEquals(Layout?.Tiles, plan.Tiles))
            return;

        if (settings != null)
        {
            // The three runtime fields are assigned onto the clone explicitly, so the stored copy
            // holds the caller's runtime values whatever Clone itself copies.
            Settings = settings.Clone();
            Settings.CapturedDatumPosition = settings.CapturedDatumPosition;
            Settings.CapturedDatumDeviceId = settings.CapturedDatumDeviceId;
            Settings.RuntimeFieldSizeExact = settings.RuntimeFieldSizeExact;
        }
        // Built from the stored Settings, so a call without settings reuses the ones from an
        // earlier call.
        TiledMarkingViewportLayout nextLayout = Describe(plan, Settings, workspace);
        // Both flags are false for the first layout, because Layout is still null.
        bool deviceChanged = Layout != null && !Nullable.Equals(Layout.DeviceBounds, nextLayout.DeviceBounds);
        bool markingChanged = Layout != null && !Nullable.Equals(Layout.MarkingBounds, nextLayout.MarkingBounds);
        // The existing layout object is kept unless the attachment, the tile list or one of the
        // two display rectangles changed. A settings change that moves neither rectangle keeps the
        // old instance.
        if (reattached || Layout == null || !ReferenceEquals(Layout.Tiles, plan.Tiles)
            || deviceChanged || markingChanged)
            Layout = nextLayout;
        _awaitingFreshPlan = false;
        // Out-of-range indices become -1. For example, index 5 with 4 tiles, or any negative
        // index, leaves no tile active.
        ActiveIndex = activeIndex >= 0 && activeIndex < plan.Tiles.Count ? activeIndex : -1;
        // Layout is non-null here because it was assigned just above when it was null. With no
        // device or workpiece rectangle, the override is cleared by passing null.
        TiledMarkingBounds? workArea = Layout.DeviceBounds ?? Layout.WorkpieceBounds;
        workspace?.SetDisplayWorkAreaOverride(workArea is TiledMarkingBounds bounds
            ? new Rect(bounds.MinX, bounds.MinY, bounds.Width, bounds.Height)
            : null);
        Changed?.Invoke();
        // The view is refitted on request, or whenever the device or marking rectangle changed, so
        // a moved rectangle does not leave the view cropped.
        if (fitView || deviceChanged || markingChanged)
            FitCurrentView();
    }

    /// <summary>
    /// A prepared start's runtime state (captured datum, its device and the exact field) replaces
    /// that of the displayed settings it was taken from; the settings object stays the same.
    /// </summary>
    internal static void ReplaceRuntimeState(TiledMarkingSettings expected, TiledMarkingSettings settings)
    {
        // The change is ignored when the displayed settings have since been replaced, for example
        // by InvalidateArtwork or RememberSavedDraft.
        if (!ReferenceEquals(Settings, expected))
            return;
        expected.CapturedDatumPosition = settings.CapturedDatumPosition;
        expected.CapturedDatumDeviceId = settings.CapturedDatumDeviceId;
        expected.RuntimeFieldSizeExact = settings.RuntimeFieldSizeExact;
        Changed?.Invoke();
    }

    /// <summary>
    /// Without an explicit controller, the current context's workspace controller supplies the
    /// centre for both rectangles.
    /// </summary>
    internal static TiledMarkingViewportLayout Describe(TiledMarkingPlan plan,
        TiledMarkingSettings? settings, WorkspaceController? controller = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        controller ??= InteractiveContext.Current?.WorkspaceController;
        return new TiledMarkingViewportLayout(plan, DeviceDisplayBounds(settings, controller),
            MarkingDisplayBounds(settings, controller));
    }

    /// <summary>
    /// Builds a square with side RuntimeFieldSizeExact, centred on the workspace limit rectangle,
    /// or on the origin when there is no workspace. For example, size 100 with limit origin (0,0),
    /// width 300 and height 200 gives centre (150,100) and bounds (100,50)-(200,150). A missing,
    /// zero, negative or non-finite size yields null.
    /// </summary>
    private static TiledMarkingBounds? MarkingDisplayBounds(TiledMarkingSettings? settings,
        WorkspaceController? controller)
    {
        double size = settings?.RuntimeFieldSizeExact ?? 0;
        if (!double.IsFinite(size) || size <= 0)
            return null;
        TELVIBEX.Core.Workspace? workspace = controller?.Workspace;
        double cx = workspace == null ? 0
            : workspace.LimitRectOriginX + workspace.LimitRectWidth / 2;
        double cy = workspace == null ? 0
            : workspace.LimitRectOriginY + workspace.LimitRectHeight / 2;
        if (!double.IsFinite(cx) || !double.IsFinite(cy))
            return null;
        double half = size / 2;
        return new TiledMarkingBounds(cx - half, cy - half, cx + half, cy + half);
    }

    /// <summary>
    /// Needs both axes and both references; the spans from the travel assessment give width and
    /// height around the same centre as the marking square.
    /// </summary>
    private static TiledMarkingBounds? DeviceDisplayBounds(TiledMarkingSettings? settings,
        WorkspaceController? controller)
    {
        if (settings?.XAxis == null || settings.YAxis == null
            || settings.XReference == null || settings.YReference == null)
            return null;
        TELVIBEX.Core.Workspace? workspace = controller?.Workspace;
        try
        {
            double width = MechanicalXYTravelAssessment.Span(settings.XAxis, settings.XReference);
            double height = MechanicalXYTravelAssessment.Span(settings.YAxis, settings.YReference);
            double cx = workspace == null ? 0
                : workspace.LimitRectOriginX + workspace.LimitRectWidth / 2;
            double cy = workspace == null ? 0
                : workspace.LimitRectOriginY + workspace.LimitRectHeight / 2;
            if (!double.IsFinite(cx) || !double.IsFinite(cy))
                return null;
            return new TiledMarkingBounds(cx - width / 2, cy - height / 2,
                cx + width / 2, cy + height / 2);
        }
        catch (ArgumentException)
        {
            // Any ArgumentException raised while computing spans or bounds means no device
            // rectangle is shown, rather than an error.
            return null;
        }
    }

    internal static void Clear()
    {
        // Changed is raised only when a layout was being displayed, so clearing an already empty
        // state is silent.
        bool display = Layout != null;
        Detach();
        Layout = null;
        Settings = null;
        _awaitingFreshPlan = false;
        ActiveIndex = -1;
        if (display) Changed?.Invoke();
    }

    private static void Detach()
    {
        // The override is removed from the old workspace before the reference is dropped;
        // afterwards there is no way to reach it.
        _displayWorkspace?.SetDisplayWorkAreaOverride(null);
        _displayWorkspace = null;
        if (_context != null)
            _context.PropertyChanged -= ContextChanged;
        _sourceObserver?.Dispose();
        _sourceObserver = null;
        _document = null;
        _context = null;
    }

    /// <summary>
    /// Does nothing without a layout or when already stale, so repeated source edits raise Changed
    /// only once per fresh plan.
    /// </summary>
    internal static void InvalidateArtwork()
    {
        if (Layout == null || _awaitingFreshPlan) return;
        _awaitingFreshPlan = true;
        TiledMarkingSettings? previous = Settings;
        if (previous != null)
        {
            // A new settings object is stored, so callers still holding the previous one fail the
            // ReferenceEquals checks in ReplaceRuntimeState and AdoptPreparedStart. Only the field
            // size and speed runtime values are carried over.
            Settings = MainWindow.CloneTiledOutputSettings(previous);
            Settings.RuntimeFieldSizeExact = previous.RuntimeFieldSizeExact;
            Settings.RuntimeSpeedPercent = previous.RuntimeSpeedPercent;
        }
        ActiveIndex = -1;
        Changed?.Invoke();
    }

    private static void ContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to Document or WorkspaceController are relevant; the state is cleared when
        // either one no longer matches what it is attached to.
        if (e.PropertyName is not (nameof(TELVIBEX.Interaction.InteractiveContext.Document)
            or nameof(TELVIBEX.Interaction.InteractiveContext.WorkspaceController)))
            return;
        if (!ReferenceEquals(_context?.Document, _document)
            || !ReferenceEquals(_context?.WorkspaceController, _displayWorkspace))
            Clear();
    }

    /// <summary>
    /// Only the captured position is dropped; the captured device id and the field size stay.
    /// </summary>
    internal static void InvalidateDatum()
    {
        if (Settings != null)
            Settings.CapturedDatumPosition = null;
    }

    internal static bool AdoptPreparedStart(Topology.Model document,
        TiledMarkingSettings expected, TiledMarkingSettings prepared)
    {
        // Succeeds only for the attached document and the exact displayed settings object. When
        // both Settings and expected are null, the reference check passes, but the null test still
        // returns false.
        if (!IsFor(document) || !ReferenceEquals(Settings, expected) || expected == null)
            return false;
        expected.CapturedDatumPosition = prepared.CapturedDatumPosition;
        expected.CapturedDatumDeviceId = prepared.CapturedDatumDeviceId;
        // Unlike ReplaceRuntimeState, this also takes the prepared table origin into the displayed
        // settings.
        expected.Split.TableOriginX = prepared.Split.TableOriginX;
        expected.Split.TableOriginY = prepared.Split.TableOriginY;
        expected.RuntimeFieldSizeExact = prepared.RuntimeFieldSizeExact;
        Changed?.Invoke();
        return true;
    }

    internal static void RememberSavedDraft(Topology.Model document, TiledMarkingSettings settings)
    {
        // Only the settings and the selection change; the layout is not rebuilt.
        if (!IsFor(document)) return;
        Settings = MainWindow.CloneTiledOutputSettings(settings);
        Settings.RuntimeFieldSizeExact = settings.RuntimeFieldSizeExact;
        ActiveIndex = -1;
        Changed?.Invoke();
    }

    internal static void SetActiveIndex(Topology.Model document, int index)
    {
        if (!IsFor(document) || _awaitingFreshPlan) return;
        // IsFor has already ensured that Layout is non-null.
        ActiveIndex = index >= 0 && index < Layout!.Tiles.Count ? index : -1;
        Changed?.Invoke();
    }

    internal static void Enable(Topology.Model document, TiledMarkingSettings settings,
        int fieldSize, bool fitView = true,
        IReadOnlyList<TELVIBEXPenGroup>? groups = null)
    {
        // Converts the integer field size and defers to the double overload.
        Enable(document, settings, (double)fieldSize, fitView, groups);
    }

    /// <summary>
    /// Builds a preview draft from a clone of the settings, validates it, creates a preview plan
    /// and shows it through Update, which stores its own copy of the draft.
    /// </summary>
    internal static void Enable(Topology.Model document, TiledMarkingSettings settings,
        double fieldSize, bool fitView = true,
        IReadOnlyList<TELVIBEXPenGroup>? groups = null)
    {
        TiledMarkingSettings draft = MainWindow.CloneTiledOutputSettings(settings);
        draft.GantryMovesHead = settings.MovesHead;
        draft.RuntimeFieldSizeExact = fieldSize;
        draft.Split.TableDirectionX = draft.TileDirections.TableX;
        draft.Split.TableDirectionY = draft.TileDirections.TableY;
        // With the lens field as default or no manual tile size, both tile sides become the field
        // size.
        if (draft.UseLensFieldByDefault || !draft.ManualTileSize)
            draft.Split.TileWidthMm = draft.Split.TileHeightMm = fieldSize;
        // The field must be finite and positive, and no tile side may exceed it. For example,
        // field 100 with a manual tile width of 120 throws.
        if (!double.IsFinite(fieldSize) || fieldSize <= 0
            || draft.Split.TileWidthMm > fieldSize || draft.Split.TileHeightMm > fieldSize)
            throw new ArgumentException(TilingText.F("FieldError", fieldSize));
        TiledMarkingPlan plan = TiledMarkingExtentPolicy.CreatePreviewPlan(
            groups ?? Array.Empty<TELVIBEXPenGroup>(), draft);
        Update(document, plan, fitView: fitView, settings: draft);
    }

    private static void FitCurrentView()
    {
        ViewportController? controller = InteractiveContext.Current?.ViewportController;
        // Only fits when there is a layout, the viewport shows this same document and the view has
        // a window.
        if (Layout == null || controller?.WorkspaceController?.Workspace?.Model is not { } model
            || !ReferenceEquals(model, _document)
            || controller.V3dView == null || !controller.V3dView.IfWindow())
            return;
        // The box spans the display rectangle, plus the marking square and the plan's field bounds
        // when present, so all shown outlines fit.
        TiledMarkingBounds field = Layout.DisplayBounds;
        using Bnd_Box visible = new();
        visible.Add(new Pnt(field.MinX, field.MinY, 0));
        visible.Add(new Pnt(field.MaxX, field.MaxY, 0));
        if (Layout.MarkingBounds is TiledMarkingBounds marking)
        {
            visible.Add(new Pnt(marking.MinX, marking.MinY, 0));
            visible.Add(new Pnt(marking.MaxX, marking.MaxY, 0));
        }
        if (Layout.ShowTileGrid)
        {
            visible.Add(new Pnt(Layout.FieldBounds.MinX, Layout.FieldBounds.MinY, 0));
            visible.Add(new Pnt(Layout.FieldBounds.MaxX, Layout.FieldBounds.MaxY, 0));
        }
        controller.ZoomFit(visible);
    }
}

/// <summary>
/// An ambient scope carried through AsyncLocal: construction makes it current for this flow and its
/// later async continuations, and Dispose restores the scope that was current before it.
/// </summary>
internal sealed class TiledPreparedOutputScope : IDisposable
{
    private static readonly AsyncLocal<TiledPreparedOutputScope?> Ambient = new();
    private readonly TiledPreparedOutputScope? _previous;
    private readonly TiledVariableBatchSource.Prepared? _prepared;
    private readonly bool _conditional;
    private bool _disposed;
    internal static TiledPreparedOutputScope? Current => Ambient.Value;
    /// <summary>
    /// Set through SkipWithoutOutput; this type only records it.
    /// </summary>
    internal bool Skipped { get; private set; }

    internal TiledPreparedOutputScope(TiledVariableBatchSource.Prepared? prepared, bool conditional)
    {
        _prepared = prepared;
        _conditional = conditional;
        _previous = Ambient.Value;
        Ambient.Value = this;
    }

    /// <summary>
    /// Only conditional scopes with a prepared source do extra output-history preparation; every
    /// other case completes at once.
    /// </summary>
    internal Task PrepareAcceptedLayerAsync(MarkOutputAttribution output, CancellationToken ct)
        => _conditional && _prepared != null
            ? _prepared.PrepareAdditionalOutputHistoryAsync(output, ct)
            : Task.CompletedTask;

    internal void SkipWithoutOutput() => Skipped = true;

    public void Dispose()
    {
        // Repeated disposal is ignored, so the previous scope is restored only once.
        if (_disposed) return;
        _disposed = true;
        Ambient.Value = _previous;
    }
}

internal static class TiledProductionLogRun
{
    /// <summary>
    /// Wraps the execution delegate, giving it an output callback and a copies-completed callback
    /// that feed the logs.
    /// </summary>
    internal static async Task ExecuteAsync(bool preview, CoreContext? context, long initialCount,
        Func<TimeSpan?> activeElapsed,
        Func<Action<MarkOutputAttribution>, Action<int>, Task> execute,
        Action<int>? completed = null)
    {
        ProductionLogRunSession? productionLog = null;
        ProductionLogWorkpieceSession? workpieceLog = null;
        ProductionLogWorkpieceSession.OutputObserver? outputObserver = null;
        // Logging happens only for real, non-dark runs with a context. A failure while creating
        // the logs is traced and the run continues with whichever sessions were created.
        if (!preview && !MarkPipelineTimingLog.IsHardwareDarkRun && context != null)
        {
            try
            {
                productionLog = new ProductionLogRunSession(context);
                workpieceLog = new ProductionLogWorkpieceSession(context, initialCount);
                outputObserver = workpieceLog.ObserveExecution(0);
            }
            catch (Exception logError)
            {
                Diagnostic(logError);
            }
        }

        // Tracks the highest copy count handled so far. Counts that do not increase are ignored,
        // so a sequence of 1, 1, 3 logs and reports 1 and 3 only.
        int recorded = 0;
        bool canceled = false;
        try
        {
            await execute(
                output =>
                {
                    try { outputObserver?.ObserveOutput(output); }
                    catch (Exception logError) { Diagnostic(logError); }
                },
                copies =>
                {
                    if (copies <= recorded) return;
                    recorded = copies;
                    try
                    {
                        workpieceLog?.CompleteCopies(copies, activeElapsed?.Invoke());
                        outputObserver?.ConfirmCopies(copies);
                    }
                    catch (Exception logError) { Diagnostic(logError); }
                    // The caller's callback still runs when logging for these copies failed.
                    completed?.Invoke(copies);
                });
        }
        catch (Exception failure)
        {
            Exception? resolved = MarkingCancellationFailure.Resolve(failure);
            // Counts as canceled only when Resolve returns null and the failure is an
            // OperationCanceledException; a failure reason is logged only when Resolve returns an
            // exception.
            canceled = resolved == null && failure is OperationCanceledException;
            if (resolved != null && productionLog != null)
            {
                try
                {
                    // Tries specific texts in order: a known execution failure, then a safety
                    // exception, then a tiling error that can wait for reconnect. The generic
                    // failed text is used when exception data marks cancellation evidence or an
                    // owned output failure. Otherwise the reason stays null.
                    string? reason = OperatorErrorText.FormatKnownExecutionFailure(resolved);
                    if (reason == null && resolved is NormalThreeDCc3dSafetyException)
                        reason = OperatorErrorText.Format(resolved);
                    if (reason == null && TiledMarkingErrorText.CanWaitForReconnect(resolved))
                        reason = TiledMarkingErrorText.ForTiling(resolved);
                    if (reason == null
                        && (resolved.Data["CC3D.Tiling.CancellationEvidence"]
                        is Exception
                        || resolved.Data["CC3D.Tiling.OwnedOutputFailure"]
                        is true
                        || failure.Data["CC3D.Tiling.OwnedOutputFailure"]
                        is true))
                    {
                        reason = Tr.T("MW_MarkFailed");
                    }
                    productionLog.ObserveFailure(reason);
                }
                catch (Exception logError) { Diagnostic(logError); }
            }
            // The original failure is rethrown after logging, so callers see the execution error
            // and never a logging error.
            throw;
        }
        finally
        {
            // Completion always runs, with the canceled flag, even after a rethrown failure.
            try { productionLog?.Complete(canceled); }
            catch (Exception logError) { Diagnostic(logError); }
        }
    }

    /// <summary>
    /// Logging errors are only written to trace output, never thrown.
    /// </summary>
    private static void Diagnostic(Exception error) =>
        System.Diagnostics.Trace.TraceError("Tiled production log: " + error);
}
