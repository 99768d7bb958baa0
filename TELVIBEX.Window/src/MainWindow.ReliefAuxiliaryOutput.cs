/*
 * Prepares laser pen groups for ordered output and drives several main-window tools: the reference
 * navigation window and 3D property tabs, the tiled-panel action buttons, processing estimates,
 * and CC3D auxiliary output. Pen groups are tested for host I/O tracks (input waits and output
 * writes) and are then either stripped of them or cut into batches, with each I/O track in its own
 * batch. Opening a relief auxiliary session runs a fixed chain of checks on cancellation, lease,
 * permission, board, safety, calibration, focus drive and laser type before a backend is built and
 * registered. Init and dispose pairs publish this window, or a runtime it owns, as the current
 * relief stage or rotary output host, and later clear it only if it is still current.
 */
#nullable enable
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using AvalonDock.Layout;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Tools;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using FileMode = System.IO.FileMode;

namespace TELVIBEX.Window
{
public partial class MainWindow : System.Windows.Window,
    TELVIBEX.Interaction.Panels.ExtensionAxis.IRotaryCc3dOutput,
    TELVIBEX.Interaction.Dialogs.Tpm.ITpmMarkingOutput,
    TELVIBEX.Interaction.Panels.Relief.IReliefDynamicFocusOutput
{
    /// <summary>
    /// True when any non-null group has an engraving stage or a track that waits for input or
    /// writes output. A group whose Tracks is null counts as false through the `== true` comparison
    /// rather than throwing.
    /// </summary>
    internal static bool RequiresOrderedNormalProcessing(
        IReadOnlyList<TELVIBEXPenGroup> groups)
    {
        return groups.Any(group => group is not null &&
            (group.EngravingStage is not null ||
             group.Tracks?.Any(track => track.IsInputWait || track.IsOutputWrite) == true));
    }

    /// <summary>
    /// Removes every input-wait and output-write track and then drops groups left with no tracks.
    /// The order of groups and of the remaining tracks is kept.
    /// </summary>
    static IReadOnlyList<TELVIBEXPenGroup> WithoutHostIo(
        IReadOnlyList<TELVIBEXPenGroup> groups) => groups.Select(group =>
            group.WithTracks(group.Tracks.Where(track =>
                !track.IsInputWait && !track.IsOutputWrite).ToList()))
        .Where(group => group.Tracks.Count > 0).ToArray();

    /// <summary>
    /// Yields batches in document order, with each host I/O track in a one-element batch of its own
    /// and normal tracks gathered between them. Example: group A [t1, W, t2] then group B [t3]
    /// gives [A(t1)], [A(W)], [A(t2), B(t3)]. Empty batches are never yielded, so two I/O tracks in
    /// a row give two single batches back to back.
    /// </summary>
    static IEnumerable<IReadOnlyList<TELVIBEXPenGroup>> SplitAtHostIo(
        IReadOnlyList<TELVIBEXPenGroup> groups)
    {
        List<TELVIBEXPenGroup> pending = new();
        foreach (TELVIBEXPenGroup group in groups)
        {
            List<LaserTrack> tracks = new();
            foreach (LaserTrack track in group.Tracks)
            {
                if (!track.IsInputWait && !track.IsOutputWrite)
                    tracks.Add(track);
                else
                {
                    if (tracks.Count > 0)
                    {
                        pending.Add(group.WithTracks(tracks));
                        // A new list is started so later tracks are not added to the list that was
                        // just passed to WithTracks.
                        tracks = new();
                    }
                    if (pending.Count > 0)
                        yield return pending;
                    // The yielded batch now belongs to the consumer, so collection restarts in a
                    // new list.
                    pending = new();
                    yield return new[] { group.WithTracks(new() { track }) };
                }
            }
            if (tracks.Count > 0)
                pending.Add(group.WithTracks(tracks));
        }
        if (pending.Count > 0)
            yield return pending;
    }

    /// <summary>
    /// Copies the track's output fields one-to-one onto the write request, including the pulse
    /// width in milliseconds.
    /// </summary>
    static CC3DOutputWriteRequest OutputRequest(LaserTrack track) => new()
    {
        Mask = track.OutputMask,
        High = track.OutputHigh,
        WholePort = track.OutputWholePortMode,
        WholeValue = track.OutputWholeValue,
        Pulse = track.OutputPulseMode,
        PulseWidthMilliseconds = track.OutputPulseWidthMs,
    };

    /// <summary>
    /// Builds the planar engine bound to this window and the given board manager.
    /// </summary>
    internal SOLROVIA.PlanarMarking.Host.Engine.IPlanarMarkEngine CreatePlanarSdkEngine(
        LaserBoardManager boardManager)
    {
        return new Cc3dPlanarSdkEngine(this, boardManager);
    }

    /// <summary>
    /// Stop applies only while this window owns the tiled panel and that panel has an operation
    /// running.
    /// </summary>
    internal bool IsTiledPanelStopAction => IsTiledPanelOwnerActive && _TilingPanel!.HasActiveOperation;

    /// <summary>
    /// Preparing covers the gap after a main action is requested and before the panel reports an
    /// active operation, so it never overlaps with Stop.
    /// </summary>
    internal bool IsTiledPanelPreparingAction => IsTiledPanelOwnerActive && _tiledMainActionPending &&
        !_TilingPanel!.HasActiveOperation;

    internal void RefreshOwnedTilingActionButtons(TiledMarkingDialog panel)
    {
        // Calls from a panel that is no longer the current tiling panel are ignored.
        if (ReferenceEquals(_TilingPanel, panel) && IsTiledPanelOwnerActive)
            GlobalProcessingBar?.RefreshMarkingMode();
    }

    internal void UpdateTiledProcessingActionButtons(Button? preview, Button? mark)
    {
        // Both buttons show the same Stop or Preparing state. When neither applies, action is null
        // and each button falls back to its own default: red light on F1, mark on F2.
        var action = IsTiledPanelStopAction ? ProcessingAction.Stop :
            IsTiledPanelPreparingAction ? ProcessingAction.Preparing : (ProcessingAction?)null;
        ProcessingActionContent.Set(preview, action ?? ProcessingAction.RedLight, Key.F1);
        ProcessingActionContent.Set(mark, action ?? ProcessingAction.Mark, Key.F2);
    }

    internal void ShowProcessingEstimate()
    {
        // Without a current document nothing is shown. The selected bodies are copied into an
        // array when the dialog opens, so later selection changes do not affect the estimate.
        TELVIBEX.Core.Topology.Model? document = InteractiveContext.Current?.Document;
        if (document is null) return;
        Body[] selection = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities?
            .OfType<Body>().ToArray() ?? Array.Empty<Body>();
        new ProcessingEstimateDialog((selectedOnly, token) =>
            EstimateDocumentProcessingAsync(document, selection, selectedOnly, token))
        { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Preparation runs on the calling thread. An empty group list returns a zero estimate at once
    /// without compiling. Otherwise one compilation context is built here and shared by every
    /// compile that Calculate makes on the worker thread.
    /// </summary>
    internal Task<DocumentProcessingEstimate> EstimateDocumentProcessingAsync(
        TELVIBEX.Core.Topology.Model document, IReadOnlyList<Body> selection,
        bool selectedOnly, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var laserType = LaserDeviceState.CurrentType;
        var groups = DocumentProcessingEstimator.Prepare(document, selection,
            selectedOnly, laserType);
        if (groups.Count == 0)
            return Task.FromResult(new DocumentProcessingEstimate(0, 0, 0, false));
        var context = _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize);
        return Task.Run(() => DocumentProcessingEstimator.Calculate(groups, input =>
        {
            // Each input is compiled with red light included and layer optimisation off. Any
            // compile failure aborts the whole estimate with a localized
            // InvalidOperationException, and the summary of the compiled document is returned.
            if (!_TryCompileNormalThreeDProtocol(out var document, out _, false, input,
                    context, focusHeightResolver: null, canOptimizeLayer: false,
                    includeRedLight: true, laserType: laserType,
                    cancellationToken: token))
                throw new InvalidOperationException(WorkbookToolsText.T("EstimateFailed"));
            return document.Summary;
        }), token);
    }

    internal static bool LoadCc3dBuiltinRedLightMode()
    {
        // Falls back to default settings when there is no current app context or no stored
        // settings.
        ConfigParametersSettings settings = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(nameof(ConfigParametersSettings)) ?? new();
        return settings.ResolveRuntimeSettings().BuiltinRedLightMode;
    }

    internal static bool ResolveCc3dBuiltinFiberRedLight(
        CC3DExecutionMode mode, LaserPhysicalType laserType, bool builtinRedLightMode)
    {
        // True only for red-light preview with the builtin mode on and a MOPA or FIBER1064 source.
        return mode == CC3DExecutionMode.RedLightPreview && builtinRedLightMode && laserType is LaserPhysicalType.MOPA or LaserPhysicalType.FIBER1064;
    }

    /// <summary>
    /// Backed by a dependency property so bindings can follow it. The setter is private, so only
    /// the toggle logic changes it.
    /// </summary>
    public bool IsReferenceNavigationVisible
    {
        get => (bool)GetValue(IsReferenceNavigationVisibleProperty);
        private set => SetValue(IsReferenceNavigationVisibleProperty, value);
    }

    internal static System.Windows.Window CreateReferenceNavigationWindow()
    {
        // A fixed-width tool window whose height follows its content and which centres on its
        // owner.
        System.Windows.Window window = new()
        {
            Title = Tr.T("ReferenceUi_NavigationWindow"),
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Width = 250,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ReferenceViewNavigation(),
        };
        // A resource reference rather than a fixed brush, so the background follows later resource
        // changes.
        window.SetResourceReference(BackgroundProperty, "TELVIBEX.Brushes.Pane.Background");
        AutomationProperties.SetAutomationId(window,
            "ReferenceNavigationWindow");
        return window;
    }

    internal void ToggleReferenceNavigationWindow()
    {
        // A second toggle closes the open window. Its Closed handler then clears the field and the
        // visibility flag.
        if (_referenceNavigationWindow is not null)
        {
            _referenceNavigationWindow.Close();
            return;
        }
        System.Windows.Window window = CreateReferenceNavigationWindow();
        window.Owner = this;
        // The handler is attached before Show so that a close at any time, including during Show,
        // resets the shared state.
        window.Closed += (_, _) =>
        {
            _referenceNavigationWindow = null;
            IsReferenceNavigationVisible = false;
        };
        _referenceNavigationWindow = window;
        try
        {
            window.Show();
        }
        finally
        {
            // If Show threw or the window was not left visible, the field is cleared, but only
            // when it still points to this window, so another window stored meanwhile is kept. The
            // flag is then synced to the field in either case.
            if (!window.IsVisible &&
                ReferenceEquals(_referenceNavigationWindow, window))
            {
                _referenceNavigationWindow = null;
            }
            IsReferenceNavigationVisible = _referenceNavigationWindow is not null;
        }
    }

    private void InitializeReferenceThreeDProperties()
    {
        // Runs only once, and only when the guide panel sits directly inside a ScrollViewer whose
        // content can be swapped.
        if (_referenceThreeDProperties is not null ||
            ThreeDSurfaceGuideSteps.Parent is not ScrollViewer scroll)
        {
            return;
        }

        ThreeDSurfaceGuideSteps.Children.Clear();
        // The local function reads _referenceThreeDProperties when it is called, so the tab
        // control must be assigned before the first Page call below.
        void Page(string key, FrameworkElement content) =>
            _referenceThreeDProperties.Items.Add(new TabItem
            {
                Header = Tr.T(key),
                Content = new ScrollViewer
                {
                    Content = content,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                },
            });

        // The model card and its import button share one tab, so they are stacked in a single
        // panel.
        StackPanel importPanel = new();
        importPanel.Children.Add(ThreeDModelCard);
        importPanel.Children.Add(ThreeDImportModelButton);
        _referenceThreeDProperties = new()
        {
            Margin = new(0),
            Padding = new(4),
        };
        AutomationProperties.SetAutomationId(_referenceThreeDProperties,
            "ReferenceThreeDProperties");
        Page("ReferenceUi_View", new ReferenceViewNavigation());
        Page("ProjectionTask_ModelLabel", importPanel);
        Page("ProjectionTask_ArtworkLabel", ThreeDArtworkCard);
        Page("ReferenceUi_Projection", ThreeDProjectionCard);

        // The step badges are hidden because the tab headers now label each section.
        foreach (Border badge in new[]
        {
            ThreeDModelBadge,
            ThreeDArtworkBadge,
            ThreeDProjectionBadge,
        })
        {
            badge.Visibility = Visibility.Collapsed;
        }
        foreach (Border card in new[]
        {
            ThreeDModelCard,
            ThreeDArtworkCard,
            ThreeDProjectionCard,
        })
        {
            // Card borders and rounding are removed so the cards sit flush inside their tabs.
            card.CornerRadius = new(0);
            card.BorderThickness = new(0);
            card.Padding = new(4);
        }
        scroll.Content = _referenceThreeDProperties;
        // The outer viewer stops scrolling vertically because each tab page has its own vertical
        // auto-scroll viewer.
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }

    Task<TELVIBEX.Interaction.Panels.Relief.IReliefAuxiliarySession>
        TELVIBEX.Interaction.Panels.Relief.IReliefDynamicFocusOutput.OpenAuxiliarySessionAsync(
            IDisposable lease, CancellationToken ct)
    {
        // Calls from another thread are marshalled to the UI thread. On the UI thread, work runs
        // synchronously, so a failed check throws straight to the caller instead of returning a
        // faulted task.
        if (!Dispatcher.CheckAccess())
            return Dispatcher.InvokeAsync(
                () => OpenReliefAuxiliary(lease, ct)).Task;
        return Task.FromResult(OpenReliefAuxiliary(lease, ct));
    }

    Task<TELVIBEX.Interaction.Panels.Relief.IReliefAuxiliarySession>
        TELVIBEX.Interaction.Panels.Relief.IReliefDynamicFocusOutput.OpenAuxiliarySessionAsync(
            IDisposable lease, TELVIBEX.Interaction.Panels.Relief.ReliefFocusDrive drive,
            double? opticalHeightMm, TELVIBEX.Interaction.Panels.Relief.
            CrystalOpticalFocusIdentity identity,
            CancellationToken ct)
    {
        // Same dispatch rule as the legacy overload, also passing the focus drive, optical height
        // and identity.
        if (!Dispatcher.CheckAccess())
            return Dispatcher.InvokeAsync(() => OpenReliefAuxiliary(
                lease, ct, drive, opticalHeightMm, identity)).Task;
        return Task.FromResult(OpenReliefAuxiliary(
            lease, ct, drive, opticalHeightMm, identity));
    }

    internal static void ValidateReliefAuxiliaryWorkspace(bool tiled, bool multiHead)
    {
        // Tiling is checked before the multi-head rule, so a tiled workspace reports the tiling
        // message.
        if (tiled)
            throw new InvalidOperationException(AxisSettingsText.T(
                "AuxiliaryTilingUnsupported"));
        ValidateReliefOutputCombination(multiHead);
    }

    internal static double ResolveReliefAuxiliaryReferenceHeight(
        TELVIBEX.Interaction.Tools.Laser.DynamicFocusMapper mapper)
    {
        ArgumentNullException.ThrowIfNull(mapper);
        // Without height calibration the reference height is 0. With calibration but no finite
        // reference point the call throws, and otherwise the mapper's ReferenceZMm is used.
        if (!mapper.HasHeightCalibration)
            return 0;
        if (!mapper.HasReferenceHeight)
            throw new InvalidOperationException(
                "The selected STF profile has no finite reference-height point.");
        return mapper.ReferenceZMm;
    }

    private TELVIBEX.Interaction.Panels.Relief.IReliefAuxiliarySession
        OpenReliefAuxiliary(
            IDisposable lease, CancellationToken ct,
            TELVIBEX.Interaction.Panels.Relief.ReliefFocusDrive drive =
                TELVIBEX.Interaction.Panels.Relief.ReliefFocusDrive.Legacy,
            double? opticalHeightMm = null,
            TELVIBEX.Interaction.Panels.Relief.CrystalOpticalFocusIdentity? identity = null)
    {
        // TryAuthorizeCurrentLease sets this as its out argument.
        CancellationToken leaseToken = default;
        ct.ThrowIfCancellationRequested();
        // A closed session registry means shutdown has begun, and this is reported as a
        // cancellation.
        if (_reliefAuxiliarySessions.IsClosed)
            throw new OperationCanceledException(
                "CC3D auxiliary host is shutting down.", ct);
        ValidateReliefAuxiliaryWorkspace(
            IsTiledOutputActive, MultiHeadLayoutStore.Load().Enabled);
        // The lease must be the current holder of the Cc3dMark capability. Its token is returned
        // through the out argument.
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(
            lease, LaserOperationCapability.Cc3dMark, out leaseToken))
            throw new UnauthorizedAccessException(
                "CC3D auxiliary output requires its current Cc3dMark lease.");
        if (!UserSession.EnsurePermission(UserPermission.LaserExecute, this))
            throw new OperationCanceledException(ct);
        IReadOnlyList<LaserBoardConnection> selectedBoards =
            LaserHardwareServiceFactory.BoardManager.SelectedBoards;
        // No selection, or more than one board, is rejected; auxiliary output drives exactly one
        // board.
        if (selectedBoards.Count != 1)
            throw new InvalidOperationException(Tr.T("MW_SelectSingleBoard"));
        LaserBoardConnection board = selectedBoards[0];
        // The board must be connected and backed by the SOLROVIA hardware service that the safety
        // capture and backend need.
        if (board?.IsConnected != true ||
            board.Service is not SOLROVIALaserHardwareService service)
            throw new InvalidOperationException(Tr.T("MW_NoBoardConnected"));
        NormalThreeDCc3dSafetyState safety =
            NormalThreeDCc3dSafetyState.Capture(service);
        // Safety is checked for mark mode with both flags false, and any failure reason stops the
        // open.
        string? failure = safety.GetFailureReason(
            CC3DExecutionMode.Mark, false, false);
        if (failure is not null)
            throw new NormalThreeDCc3dSafetyException(failure);
        NormalThreeDCompilationContext context =
            _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize);
        ValidateNormalThreeDProductionCalibration(
            context.FieldSizeMm, context.CorGrid, context.PlaneFocusReady,
            context.IsXyOnly, context.FixedFocusS);
        // When height focus is not ready, an unmeasured exact profile sized to the calibration
        // field is used instead of the context profile.
        TELVIBEX.Interaction.Tools.Laser.CalibrationProfile profile =
            context.HeightFocusReady ? context.Profile :
            CreateUnmeasuredExactProfile(context.CalibrationFieldSizeMm);
        var mapping = new TELVIBEX.Interaction.Tools.Laser.DynamicFocusMapper(
            profile, null, context.LensAffine,
            context.CoordinateSpanMm, context.AreaCorrection);
        double referenceHeight = ResolveReliefAuxiliaryReferenceHeight(mapping);
        // The optical drive replaces the reference height with the confirmed optical height. That
        // height must be finite, height focus must be ready, and it must match the host's snapshot
        // within 1e-8 mm. Example: snapshot 12.5 and request 12.5000001 differ by 1e-7, so the
        // open is rejected.
        if (drive == TELVIBEX.Interaction.Panels.Relief.ReliefFocusDrive.Optical)
        {
            ValidateReliefOpticalIdentity(lease, identity, true);
            var snapshot = TELVIBEX.Interaction.Panels.Relief.
                ReliefOpticalFocusHost.Current.Inspect(lease);
            if (!context.HeightFocusReady || !opticalHeightMm.HasValue ||
                !double.IsFinite(opticalHeightMm.Value) ||
                Math.Abs(opticalHeightMm.Value - snapshot.HeightMm) > 1e-8)
                throw new InvalidOperationException(OpticalFocusText.T(
                    "NeedConfirmedCommand"));
            referenceHeight = opticalHeightMm.Value;
        }
        var physicalType = LaserDeviceState.CurrentType;
        // A fingerprint mismatch invalidates the optical focus runtime before throwing.
        if (drive == TELVIBEX.Interaction.Panels.Relief.ReliefFocusDrive.Optical &&
            ReliefOpticalFingerprint(context, physicalType) !=
            identity!.CalibrationFingerprint)
        {
            InvalidateReliefOpticalFocusRuntime();
            throw new InvalidOperationException(
                OpticalFocusText.T("StateChanged"));
        }
        // Only MOPA, FIBER1064 and XD30 sources are accepted. This check runs after all
        // calibration and optical checks.
        if (physicalType is not (LaserPhysicalType.MOPA
            or LaserPhysicalType.FIBER1064 or LaserPhysicalType.XD30))
            throw new InvalidOperationException(AxisSettingsText.T(
                "AuxiliaryLaserUnsupported"));

        // The backend is built inside the registry callback, after another cancellation check.
        // Disposing the session awaits backend disposal and then unregisters in a finally block,
        // so the registration is removed even when disposal throws.
        return _reliefAuxiliarySessions.Register(unregister =>
        {
            ct.ThrowIfCancellationRequested();
            var backend = new ReliefAuxiliaryCc3dBackend(
                this, board, context, physicalType, lease, referenceHeight, drive, identity);
            return new TELVIBEX.Interaction.Panels.Relief.ReliefAuxiliarySession(
                backend.MarkAsync, backend.MoveByAsync, backend.StopAsync,
                async () => { try { await backend.DisposeAsync().
                    ConfigureAwait(false); } finally { unregister(); } });
        });
    }

    private void StopReliefAuxiliaryForShutdown()
    {
        try
        {
            // Waits at most five seconds and ignores any exception, so a stuck or failing session
            // cannot block window shutdown.
            _reliefAuxiliarySessions.ShutdownAsync().Wait(
                TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        { }
    }

    private void InitializeReliefMechanicalStageOutput()
    {
        // A fresh runtime is created and published as the current mechanical stage host.
        _ManualZRuntime = new();
        TELVIBEX.Interaction.Panels.Relief.ReliefMechanicalStageHost.Current =
            _ManualZRuntime;
    }

    private void DisposeReliefMechanicalStageOutput()
    {
        if (_ManualZRuntime is null)
            return;
        // The host is cleared before disposal so it does not keep pointing at a disposed runtime.
        // The null check makes repeated calls do nothing.
        TELVIBEX.Interaction.Panels.Relief.ReliefMechanicalStageHost.
            ClearIfCurrent(_ManualZRuntime);
        _ManualZRuntime.Dispose();
        _ManualZRuntime = null;
    }

    private void InitializeRotaryCc3dOutput()
    {
        // Publishes this window as the rotary output host.
        TELVIBEX.Interaction.Panels.ExtensionAxis.RotaryCc3dOutputHost.Current = this;
    }

    private void DisposeRotaryCc3dOutput()
    {
        // The host is cleared only if it still refers to this window. Each session is then given
        // up to five seconds to stop, and its errors are ignored so the remaining sessions are
        // still stopped.
        TELVIBEX.Interaction.Panels.ExtensionAxis.RotaryCc3dOutputHost.
            ClearIfCurrent(this);
        foreach (RotaryCc3dSession session in _rotarySessions.Keys)
        {
            try
            { session.StopAsync().Wait(TimeSpan.FromSeconds(5)); }
            catch (Exception)
            { }
        }
    }

    internal static void ValidateReliefOutputCombination(bool multiHeadEnabled)
    {
        // Relief output is refused whenever multi-head layout is enabled.
        if (multiHeadEnabled)
            throw new InvalidOperationException(AxisSettingsText.T(
                "ReliefMultiHeadUnsupported"));
    }
}
}
