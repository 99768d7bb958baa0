/*
 * Loads a TPM document off the UI thread into a WPF window, previews it one layer or all layers at
 * a time, and can send its paths to a laser through a marking runner. Loading runs LoadFileAsync,
 * then SetDocument, then Refresh; Refresh copies the view settings and builds a frame in the
 * background, and the frame is shown only if it is still the newest request. Layer changes from
 * the slider, the number box, the arrow keys and the buttons all go through SelectLayer, which
 * clamps the index and updates the controls while _updating is set. Marking runs under a
 * launch-gate lease, and F2, Escape and window closing all lead to StopMarkAsync. After OnClosed
 * sets _closed, any async work that finishes late returns without touching the UI.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using TELVIBEX.Exchange.Tpm;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs.Tpm;

public sealed class TpmPreviewWindow : Window
{
    private readonly TextBlock _file = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _info = new();
    private readonly TextBlock _status = new() { Foreground = Brushes.Goldenrod, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _layerInfo = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _layerNumber = new() { Width = 48, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _layerTotal = new();
    private readonly ComboBox _mode = new();
    private readonly CheckBox _contours = new(), _paths = new();
    private readonly Slider _slider = new() { Minimum = 0 };
    private readonly TextBlock _busy = new();
    private readonly Button _previous, _next;
    /// <summary>
    /// _load is shared by every load and is cancelled only when the window closes; _render is
    /// replaced on each Refresh so that only the latest build can be cancelled.
    /// </summary>
    private CancellationTokenSource _load = new(), _render;
    /// <summary>
    /// Each Refresh increments this and the render task captures the new value, so an older build
    /// that finishes late is discarded instead of overwriting a newer frame.
    /// </summary>
    private int _generation;
    /// <summary>
    /// _updating stops Refresh from running while code sets controls whose change events call it;
    /// _closed turns late continuations into no-ops.
    /// </summary>
    private bool _updating, _closed;
    private Button _markAll, _markLayer, _stopMark;
    private readonly TextBlock _markStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TpmMarkingRunner _markRunner = new();
    private CancellationTokenSource _markCancellation;
    /// <summary>
    /// Set when a close was blocked during marking; the finally block of the mark task then calls
    /// Close once marking has ended.
    /// </summary>
    private bool _closeAfterStop;
    /// <summary>
    /// Holds the exception from StopAsync so the cancellation branch of the mark task reports a
    /// failure rather than a plain stop.
    /// </summary>
    private Exception _stopFailure;

    public TpmDocument Document { get; private set; }
    public int SelectedLayerIndex { get; private set; }
    public TpmPreviewViewport Viewport { get; } = new();
    public Task PendingRender { get; private set; }
    /// <summary>
    /// The combo box index is cast directly to the enum, so the order of the combo items must match
    /// the enum values.
    /// </summary>
    public TpmViewMode ViewMode { get => (TpmViewMode)_mode.SelectedIndex; set => _mode.SelectedIndex = (int)value; }
    public bool ShowContours { get => _contours.IsChecked == true; set => _contours.IsChecked = value; }
    public bool ShowPaths { get => _paths.IsChecked == true; set => _paths.IsChecked = value; }

    // User-facing text comes from the editable localization resource.
    private static string T(string key) => TpmPreviewText.T(key);
    /// <summary>
    /// Formats the localized pattern with the current culture, so numbers such as Z heights and
    /// sizes follow the user's locale.
    /// </summary>
    private static string F(string key, params object[] values) => string.Format(CultureInfo.CurrentCulture, T(key), values);

    /// <summary>
    /// Builds a padded button, tags it with an automation id and calls the given action on each
    /// click.
    /// </summary>
    private static Button Button(string text, string id, Action action)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), MinHeight = 30 };
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Shows the window at once and starts the load without awaiting it, because LoadFileAsync
    /// handles its own errors; the method therefore always returns true. The window appears in the
    /// taskbar only when it has no owner.
    /// </summary>
    public static bool Open(string path, Window owner = null)
    {
        var window = new TpmPreviewWindow { Owner = owner ?? Application.Current?.MainWindow };
        window.ShowInTaskbar = window.Owner is null;
        window.Show();
        _ = window.LoadFileAsync(path);
        return true;
    }

    public async Task LoadFileAsync(string path)
    {
        _file.Text = Path.GetFileName(path);
        _file.ToolTip = path;
        _busy.Text = T("Loading");
        try
        {
            var token = _load.Token;
            // TpmReader.Read runs on the thread pool with the load token, so closing the window
            // can stop a long read.
            var document = await Task.Run(() => TpmReader.Read(path, token), token);
            // Checked again after the await because the window may have been closed while the read
            // was running.
            token.ThrowIfCancellationRequested();
            if (_closed) return;
            SetDocument(document);
            // Awaiting the first render means the task returned by LoadFileAsync completes only
            // after the first frame has been presented.
            await PendingRender;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Trace.TraceError("TPM import '{0}': {1}", path, ex);
            Core.Messages.Exception(T("ReadError"), ex);
            if (!_closed)
            {
                // Out-of-memory failures get their own message; the error is logged and reported
                // even if the window has already closed.
                _busy.Text = ex is OutOfMemoryException ? T("MemoryError") : T("ReadError");
                _status.Text = _busy.Text;
            }
        }
    }

    /// <summary>
    /// Resets the selection to layer 0 and sets up all controls while _updating is set, so changing
    /// the slider value and the mode index starts no renders of its own; one Refresh at the end
    /// draws the result. For example, a 12-layer document gives a slider range of 0..11, the text
    /// "1" and a total of "/ 12".
    /// </summary>
    public void SetDocument(TpmDocument document)
    {
        if (_closed) return;
        ArgumentNullException.ThrowIfNull(document);
        Document = document;
        SelectedLayerIndex = 0;
        _updating = true;
        Viewport.Clear();
        Title = T("Title") + " — " + Path.GetFileName(document.SourcePath);
        _file.Text = Path.GetFileName(document.SourcePath);
        _file.ToolTip = document.SourcePath;
        _info.Text = string.Join(" · ", document.PartNames) + "\n" + F("Summary", document.PartNames.Count, document.Layers.Count, document.MaxX - document.MinX, document.MaxY - document.MinY, document.MaxZ - document.MinZ);
        _slider.Maximum = document.Layers.Count - 1; _slider.Value = 0; _layerNumber.Text = "1"; _layerTotal.Text = "/ " + document.Layers.Count;
        _slider.IsEnabled = _layerNumber.IsEnabled = _paths.IsEnabled = _contours.IsEnabled = _mode.IsEnabled = true;
        _mode.SelectedIndex = 0;
        _updating = false;
        RefreshMarkingButtons();
        Viewport.ResetRotation();
        Refresh();
    }

    public void SelectLayer(int index)
    {
        if (Document is null || _closed) return;
        // The index is clamped to the valid layers: with 12 layers, -1 becomes 0 and 12 becomes
        // 11, so the previous and next buttons and the arrow keys stop at either end.
        SelectedLayerIndex = Math.Clamp(index, 0, Document.Layers.Count - 1);
        _updating = true; _slider.Value = SelectedLayerIndex; _layerNumber.Text = (SelectedLayerIndex + 1).ToString(CultureInfo.CurrentCulture);
        // Choosing a specific layer while All is shown switches the mode to combo index 2 so that
        // the chosen layer is visible; because _updating is set, the selection-changed event does
        // not render a second time.
        if (ViewMode == TpmViewMode.All) _mode.SelectedIndex = 2;
        _updating = false;
        Refresh();
    }

    private void Refresh()
    {
        // Every input is copied into a local variable before Task.Run, so the background build
        // never reads WPF controls or properties from another thread.
        if (_updating || _closed || Document is null) return;
        _render?.Cancel();
        _render?.Dispose();
        _render = new CancellationTokenSource();
        var generation = ++_generation;
        var doc = Document;
        var index = SelectedLayerIndex;
        var mode = ViewMode;
        var contours = ShowContours;
        var paths = ShowPaths;
        var token = _render.Token;
        var yaw = Viewport.Yaw;
        var pitch = Viewport.Pitch;
        // The previous and next buttons are enabled from the clamped index bounds, and the
        // viewport mode is set before the frame arrives.
        _previous.IsEnabled = index > 0; _next.IsEnabled = index < doc.Layers.Count - 1; Viewport.Mode = mode;
        _busy.Text = T("Rendering");
        var layer = doc.Layers[index];
        _layerInfo.Text = mode == TpmViewMode.All ? F("Totals", doc.Layers.Count, doc.ContourCount, doc.PathCount)
            : F("Layer", index + 1, doc.Layers.Count, layer.Z, layer.Contours.Count, layer.PathCount);
        // PendingRender lets LoadFileAsync and other callers await the frame that this call
        // started.
        PendingRender = RenderAsync();

        async Task RenderAsync()
        {
            try
            {
                var frame = await Task.Run(() => TpmPreviewRenderer.Build(doc, index, mode, contours, paths, yaw, pitch, token), token);
                // Discards the frame if the window has closed or a newer Refresh has started since
                // this build began.
                if (_closed || generation != _generation || token.IsCancellationRequested) return;
                Viewport.Present(frame);
                // In a single-layer mode, a layer with no contours and no paths shows the Empty
                // hint instead of the navigation hint.
                _busy.Text = ""; _status.Text = mode != TpmViewMode.All && layer.Contours.Count == 0 && layer.PathCount == 0 ? T("Empty") : T("Navigation");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Trace.TraceError("TPM preview: {0}", ex);
                // Only errors from the current generation are shown, so a failure in a build that
                // has been superseded stays silent apart from the log.
                if (!_closed && generation == _generation) { Core.Messages.Exception(T("RenderError"), ex); _busy.Text = ex is OutOfMemoryException ? T("MemoryError") : T("RenderError"); _status.Text = _busy.Text; }
            }
        }
    }

    public bool IsMarking { get; private set; }
    public Task PendingMark { get; private set; }

    private void InitializeMarking(WrapPanel toolbar, StackPanel footer)
    {
        _markAll = Button(T("MarkAll"), "TpmMarkAll", () => _ = StartMarkAsync(false));
        _markLayer = Button(T("MarkLayer"), "TpmMarkLayer", () => _ = StartMarkAsync(true));
        _stopMark = Button(T("StopMark"), "TpmStop", () => _ = StopMarkAsync());
        foreach (var button in new[] { _markAll, _markLayer, _stopMark })
        {
            button.Margin = new Thickness(12, 0, 0, 0);
            toolbar.Children.Add(button);
        }

        footer.Children.Add(new TextBlock { Text = T("MachinePen"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        footer.Children.Add(_markStatus);
        AutomationProperties.SetAutomationId(_markStatus, "TpmMarkStatus");
        PreviewKeyDown += (_, evt) =>
        {
            if (evt.Key == Key.F2)
            {
                // F2 toggles marking: it stops a running mark or starts marking every layer.
                _ = IsMarking ? StopMarkAsync() : StartMarkAsync(false);
                evt.Handled = true;
            }
            else if (evt.Key == Key.Escape && IsMarking)
            {
                _ = StopMarkAsync();
                evt.Handled = true;
            }
        };
        // Closing during marking is cancelled and turned into a stop request; the window closes
        // later from the mark task's finally block.
        Closing += (_, evt) =>
        {
            if (!IsMarking) return;
            evt.Cancel = true;
            _closeAfterStop = true;
            _ = StopMarkAsync();
        };
        RefreshMarkingButtons();
    }

    private void RefreshMarkingButtons()
    {
        // Returns early when called before InitializeMarking has created the buttons, for example
        // from SetDocument.
        if (_markAll is null) return;
        _markAll.IsEnabled = _markLayer.IsEnabled = Document is not null && !IsMarking;
        _stopMark.IsEnabled = IsMarking;
    }

    public Task StartMarkAsync(bool currentLayer)
    {
        // A repeat call returns the task already in progress, which is null before the first mark
        // has started.
        if (IsMarking || Document is null || _closed) return PendingMark;
        var document = Document;
        // For the current layer the range is one layer starting at the selection, for example
        // first 4 and count 1 when layer 5 is shown; otherwise it is every layer starting at 0.
        var first = currentLayer ? SelectedLayerIndex : 0;
        var count = currentLayer ? 1 : document.Layers.Count;
        // Only the single-layer case checks for paths up front; an empty layer is reported without
        // starting a job.
        if (currentLayer && document.Layers[first].PathCount == 0)
        {
            _markStatus.Text = T("Empty");
            return Task.CompletedTask;
        }

        _stopFailure = null;
        IsMarking = true;
        RefreshMarkingButtons();
        _markCancellation = new CancellationTokenSource();
        PendingMark = MarkAsync();
        return PendingMark;

        async Task MarkAsync()
        {
            try
            {
                // The gate's boolean result decides between MarkComplete and MarkBusy; the lease
                // is passed on to the runner.
                var admitted = await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                    "TPM",
                    LaserOperationCapability.Device,
                    async lease =>
                    {
                        var pens = CoreContext.Current?.Document?.Pens;
                        // Uses the pen whose Index equals the current pen index, falls back to the
                        // first pen, and throws if no pen exists.
                        PenConfig pen = pens?.Pens.FirstOrDefault(p => p.Index == pens.CurrentIndex) ?? pens?.Pens.FirstOrDefault()
                            ?? throw new InvalidOperationException(T("PenRequired"));
                        var output = TpmMarkingOutputHost.Current ?? throw new InvalidOperationException(T("BoardRequired"));
                        var job = new TpmMarkingJob(document, pen, Core.Laser.LaserDeviceState.CurrentType);
                        _markStatus.Text = F("MarkStarting", job.PenIndex);
                        var ct = _markCancellation.Token;
                        // The progress callback uses Dispatcher.Invoke to update the status on the
                        // UI thread, showing a 1-based layer number against the total layer count.
                        await Task.Run(() => _markRunner.RunAsync(job, output, lease, first, count, layer => _ = Dispatcher.Invoke(() => _markStatus.Text = F("MarkProgress", layer + 1, document.Layers.Count)), ct), ct);
                    });
                _markStatus.Text = admitted ? T("MarkComplete") : T("MarkBusy");
            }
            catch (OperationCanceledException) when (_markCancellation.IsCancellationRequested)
            {
                _markStatus.Text = _stopFailure is null ? T("MarkStopped") : T("MarkFailed") + " " + _stopFailure.Message;
            }
            catch (Exception ex)
            {
                Trace.TraceError("TPM marking: {0}", ex);
                _markStatus.Text = T("MarkFailed") + " " + ex.Message;
            }
            finally
            {
                // Always resets the marking state and disposes the token source, then carries out
                // a close that was deferred while marking.
                IsMarking = false;
                _markCancellation.Dispose(); _markCancellation = null;
                RefreshMarkingButtons();
                if (_closeAfterStop) Close();
            }
        }
    }

    /// <summary>
    /// Cancels the token first so the mark task ends through its cancellation branch, then asks the
    /// runner to stop; if StopAsync fails, the stored exception lets that branch report the
    /// failure.
    /// </summary>
    public async Task StopMarkAsync()
    {
        if (!IsMarking) return;
        _markCancellation?.Cancel();
        _markStatus.Text = T("MarkStopping");
        try { await _markRunner.StopAsync(); }
        catch (Exception ex) { _stopFailure = ex; Trace.TraceError("TPM stop: {0}", ex); _markStatus.Text = T("MarkFailed") + " " + ex.Message; }
    }

    /// <summary>
    /// Sets up a toolbar check box with localized text, a colour and an automation id.
    /// </summary>
    private static void ConfigureOption(CheckBox box, string key, string id, Color color, WrapPanel toolbar)
    {
        box.Content = T(key);
        box.Margin = new Thickness(16, 6, 0, 0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.Foreground = new SolidColorBrush(color);
        AutomationProperties.SetAutomationId(box, id);
        toolbar.Children.Add(box);
    }

    private void OnFitClicked() => Viewport.Fit();
    private void OnPreviousClicked() => SelectLayer(SelectedLayerIndex - 1);
    private void OnNextClicked() => SelectLayer(SelectedLayerIndex + 1);
    private void OnModeSelectionChanged(object sender, SelectionChangedEventArgs e) => Refresh();
    private void OnOptionChanged(object sender, RoutedEventArgs e) => Refresh();
    private void OnOptionUnchecked(object sender, RoutedEventArgs e) => Refresh();
    private void OnPathOptionChanged(object sender, RoutedEventArgs e) => Refresh();
    private void OnContourOptionChanged(object sender, RoutedEventArgs e) => Refresh();
    /// <summary>
    /// The slider value is rounded because slider values are doubles and the layer index is an
    /// integer.
    /// </summary>
    private void OnLayerValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (!_updating) SelectLayer((int)Math.Round(e.NewValue)); }
    private void OnLayerNumberChanged()
    {
        // The box holds a 1-based number, so "7" selects index 6; text that does not parse leaves
        // the selection as it was.
        if (int.TryParse(_layerNumber.Text, out var value)) SelectLayer(value - 1);
        // Rewrites the box afterwards, so text that did not parse or was out of range is replaced
        // by the number of the layer actually selected.
        _layerNumber.Text = (SelectedLayerIndex + 1).ToString(CultureInfo.CurrentCulture);
    }
    private void OnLayerNumberLostFocus(object sender, KeyboardFocusChangedEventArgs e) => OnLayerNumberChanged();
    private void OnLayerNumberKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { OnLayerNumberChanged(); e.Handled = true; }
    }
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Arrow keys inside a text box edit the text instead of changing the layer.
        if (e.OriginalSource is TextBox) return;
        if (e.Key == Key.Left) { SelectLayer(SelectedLayerIndex - 1); e.Handled = true; }
        if (e.Key == Key.Right) { SelectLayer(SelectedLayerIndex + 1); e.Handled = true; }
    }
    /// <summary>
    /// _closed is set first so that pending continuations return early, and only then are the token
    /// sources cancelled and disposed.
    /// </summary>
    private void OnClosed(object sender, EventArgs e) { _closed = true; _load.Cancel(); _render?.Cancel(); Viewport.Clear(); Document = null; _load.Dispose(); _render?.Dispose(); }
}
