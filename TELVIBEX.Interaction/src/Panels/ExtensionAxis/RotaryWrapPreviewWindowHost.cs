/*
 * Shows a rotary wrap preview in an expandable pane of the main window and leaves the drawing to a
 * RotaryWrapPreviewHelper. OpenAndRefresh expands the pane, builds its scene and attaches the
 * helper to the pane's controller. The first open with a current InteractiveContext also
 * subscribes to that context and to RotaryWorkAreaSession. A document switch or a new work-area
 * revision stops offline playback, clears the positioning angle and raises Closed. Any failure
 * while opening or refreshing runs Cleanup and rethrows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
///     Rotary visualization that lives inside the TELVIBEX main window instead of a second native OCCT
///     render window.
/// </summary>
internal sealed class RotaryWrapPreviewWindowHost
{
    private readonly RotaryWrapPreviewHelper _preview;
    private RotaryPreviewPane? _pane;
    /// <summary>
    /// Optional size source; when set, the pane's open callback reads the size from it instead of
    /// the last stored diameter and length.
    /// </summary>
    private Func<(double Diameter, double Length)>? _size;
    private double _diameter;
    private double _length;
    /// <summary>
    /// Pose angle reapplied after each refresh; it is cleared by a document change, a work-area
    /// change or the start of offline playback.
    /// </summary>
    private double? _positioningAngle;
    /// <summary>
    /// Set only for the duration of Cleanup, so event handlers and nested Cleanup calls return
    /// early.
    /// </summary>
    private bool _closing;
    private InteractiveContext? _sourceContext;
    private object? _sourceDocument;
    /// <summary>
    /// Work-area revision seen at subscription or at the last handled change; an unchanged revision
    /// is ignored.
    /// </summary>
    private long _workAreaRevision;

    public RotaryWrapPreviewWindowHost(
        ExtensionAxisConfig config,
        Func<IEnumerable<Body>>? bodyProvider = null,
        string? logTag = null,
        Func<IEnumerable<RotAngleMarkItem>>? angleItemProvider = null,
        bool useItemAngles = false,
        Func<Trsf>? previewToSourceProvider = null) =>
        _preview = new RotaryWrapPreviewHelper(config)
        {
            BodyProvider = bodyProvider,
            AngleItemProvider = angleItemProvider,
            UseItemAngles = useItemAngles,
            PreviewToSourceProvider = previewToSourceProvider,
        };

    /// <summary>
    /// The pane is created on first access with a callback that reopens at the current size, and
    /// with Cleanup as its second callback.
    /// </summary>
    internal RotaryPreviewPane Pane => _pane ??= new RotaryPreviewPane(
        () =>
        {
            var size = _size?.Invoke() ?? (_diameter, _length);
            OpenAndRefresh(size.Item1, size.Item2);
        },
        Cleanup);

    public System.Windows.Controls.Expander GetPane(Func<(double Diameter, double Length)> size)
    {
        _size = size;
        return Pane;
    }

    /// <summary>True only while the main-window viewport has a native OCCT render window.</summary>
    public bool IsOpen => _pane?.Controller?.ActiveViewControlller.HasRenderWindow is true;

    /// <summary>Raised when a visible preview closes or when its source document or work area changes.</summary>
    public event Action? Closed;

    internal RotaryWrapPreviewHelper Preview => _preview;

    public void OpenAndRefresh(double diameter, double length)
    {
        ValidateSize(diameter, length);
        // Stored before the early return below, so a later open from the pane reuses this size
        // even if no render window existed.
        _diameter = diameter;
        _length = length;
        try
        {
            Pane.IsExpanded = true;
            Pane.EnsureScene();
            // EnsureScene may still leave no render window; the size is kept, but nothing is
            // attached or drawn.
            if (!IsOpen) return;
            _preview.Attach(Pane.Controller!);
            // Subscribes only once, because _sourceContext stays set until Cleanup clears it;
            // repeated opens therefore add no duplicate handlers.
            if (_sourceContext is null && InteractiveContext.Current is { } sourceContext)
            {
                _sourceContext = sourceContext;
                _sourceDocument = sourceContext.Document;
                sourceContext.PropertyChanged += SourceContextChanged;
                _workAreaRevision = RotaryWorkAreaSession.Revision;
                RotaryWorkAreaSession.Changed += WorkAreaChanged;
            }
            RefreshIfOpen(diameter, length);
        }
        catch
        {
            Cleanup();
            throw;
        }
    }

    public void RefreshIfOpen(double diameter, double length)
    {
        _diameter = diameter;
        _length = length;
        if (!IsOpen) return;
        try
        {
            // Validated here as well because callers may refresh without opening; while the
            // preview is closed, a bad size is stored without throwing.
            ValidateSize(diameter, length);
            _preview.Show(diameter, length);
            if (_positioningAngle is { } angle)
                _preview.ShowPositioningPose(angle);
            FitView();
        }
        catch
        {
            Cleanup();
            throw;
        }
    }

    private static void ValidateSize(double diameter, double length)
    {
        // Length may be zero or negative, and only a non-finite length is rejected: diameter 0
        // throws, but length -5 passes.
        if (!double.IsFinite(diameter) || diameter <= 0 || !double.IsFinite(length))
            throw new ArgumentException(Resources.Localization.AxisSettingsText.T(
                "RotaryPositionPreviewInvalidSize"));
    }

    public void ShowPositioningPreview(double diameter, double length, double angle)
    {
        // The angle is stored even while closed, so the next refresh shows this pose.
        if (!double.IsFinite(angle)) throw new ArgumentOutOfRangeException(nameof(angle));
        _positioningAngle = angle;
        _diameter = diameter;
        _length = length;
        if (IsOpen)
            _preview.ShowPositioningPose(angle);
    }

    public void FitView()
    {
        if (_pane is not null)
            _pane.Fit(_preview.PreviewBounds);
    }

    private void SourceContextChanged(object? sender, PropertyChangedEventArgs args)
    {
        // PropertyChanged fires for any property, and only a change of the Document reference
        // counts as a source change.
        if (_closing || ReferenceEquals(_sourceDocument, _sourceContext?.Document)) return;
        _sourceDocument = _sourceContext?.Document;
        _positioningAngle = null;
        _preview.StopOfflinePreview();
        Closed?.Invoke();
        Pane.RefreshSafely();
    }

    private void WorkAreaChanged()
    {
        if (_closing || _workAreaRevision == RotaryWorkAreaSession.Revision) return;
        _workAreaRevision = RotaryWorkAreaSession.Revision;
        _positioningAngle = null;
        _preview.StopOfflinePreview();
        Closed?.Invoke();
        if (IsOpen) Pane.RefreshSafely();
    }

    public void PlayOfflinePreview(RotaryOfflinePreviewPlan plan, Action? completed = null)
    {
        if (!IsOpen)
            throw new InvalidOperationException(Resources.Localization.AxisSettingsText.T(
                "RotaryWorkspacePreviewUnavailable"));
        // Playback takes over the pose, so the positioning angle is no longer reapplied on
        // refresh.
        _positioningAngle = null;
        _preview.PlayOfflinePreview(plan, completed);
    }

    public void StopOfflinePreview(bool resetPose = true) => _preview.StopOfflinePreview(resetPose);

    public void Cleanup()
    {
        if (_closing) return;
        _closing = true;
        // Captured before teardown, because IsOpen reads the pane's render window, which may
        // change once the scene is released.
        bool closeVisibleWindow = IsOpen || _preview.IsActive;
        try
        {
            if (_sourceContext is not null) _sourceContext.PropertyChanged -= SourceContextChanged;
            RotaryWorkAreaSession.Changed -= WorkAreaChanged;
            _sourceContext = null;
            _sourceDocument = null;
            try
            {
                _preview.Hide();
            }
            finally
            {
                // Detach and ReleaseScene run even if Hide throws; the exception then propagates,
                // and Closed is not raised.
                _preview.Detach();
                _pane?.ReleaseScene();
            }
            if (closeVisibleWindow) Closed?.Invoke();
        }
        finally
        {
            // Reset so that the host can be opened and cleaned up again.
            _closing = false;
        }
    }
}
