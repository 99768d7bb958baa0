/*
 * Commits pending edits and controls how the calibration wizard closes. The closing handler
 * cancels the close while a native auto-mark run, a continuous focus run or a busy operation is
 * still active. It then stops that work, awaits it and calls Close again. Special entry modes are
 * routed through their own return or save paths. A normal close commits the setup text boxes,
 * saves them as preferences and unsubscribes from row change events. Recursive tree walkers push
 * dirty TextBox bindings to their sources and throw on validation errors, so callers stop on
 * invalid input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard : System.Windows.Window
{
    #region 字段
    
    private readonly bool _barrelGridOnly;         // 筒形分组表格编辑专用入口标志。

    private readonly IMm3dCalibrationWizardBackend _backend; // 校正流程所使用的后端实现。

    private TELVIBEX.Window.SystemParameters.Mm3dCalibrationWizardState _state; // 当前向导持有的内部状态数据。

    /// <summary>
    /// Non-null and incomplete while a native auto-mark run is in flight; the closing handler
    /// awaits its task before retrying the close.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource? _nativeAutoMarkFinished; // 原生自动追踪流程的完成句柄。

    private bool _barrelGridExitAccepted;          // 筒形分组表格退出确认标志。

    private bool _barrelGridCloseRequested;        // 筒形分组退出请求标志。

    private bool _bowExitAccepted;                 // 弯曲修正退出确认标志。

    private bool _focusContinuousActive;           // 连续点焦点流程处于活动状态的标志。

    /// <summary>
    /// Makes a second close during a focus stop return at once instead of starting another stop.
    /// </summary>
    private bool _focusCloseRequested;             // 焦点流程请求关闭窗口的标志。

    /// <summary>
    /// While set, every close attempt is cancelled with a retry message, and each deferred close
    /// checks it before calling Close again.
    /// </summary>
    private bool _focusStopFailed;                 // 停止焦点流程失败的标志。

    private Mm3dCalibrationTool _entryTool;        // 进入当前校正流程所对应的校正工具。

    private bool _nativeHeightFromRange;           // 当前高度测量来自原生范围流程的标志。

    private bool _nativeLensPresentation;          // 当前界面按原生镜头流程展示的标志。

    /// <summary>
    /// When null at close time, the busy close path waits on an already completed task instead.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource? _busyCompletion; // 忙碌流程完成后的通知句柄。

    private bool _ordinaryCloseRequested;          // 普通关闭请求标志。

    private bool _busy;                   // 向导正在执行异步操作的忙碌标志。

    private bool _directionalPlaneExitAccepted;    // 定向平面校正退出确认标志。

    #endregion

    #region 属性
    /// <summary>将当前向导状态导出为镜头包并写入指定目录。</summary>
    internal Mm3dLensPackage PublishPackageToDirectory(string directory)
    {
        // Pending edits are pushed into _state before export so the package holds what was typed;
        // CommitBindings throws on a validation error, which aborts the export.
        CommitDirectionalSaveInputs();
        CommitBindings();
        if (!_state.EnableHeight) CommitLensWorkingDistanceDraft();
        ResultPackage = _backend.ExportPackage(directory, _state);
        // Publishing never requests apply; a flag set earlier is reset here.
        ResultApplyRequested = false;
        return ResultPackage;
    }

    /// <summary>获取最后一次向导操作错误。</summary>
    internal System.Exception? LastError { get; private set; }
    #endregion

    #region 方法
    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        // At native XY stage 2 the button returns to the previous page instead of closing; for
        // native factory geometry with apply requested, setting DialogResult closes the dialog
        // with a true result.
        if (NativeXy && _stage == 2) { Run(RequestReturnFromNativeXy); return; }
        if (_state.NativeFactoryGeometry && ResultApplyRequested) { DialogResult = true; return; }
        Close();
    }

    /// <summary>
    /// Cancel must be decided before the first await, so each long-running case cancels first, then
    /// awaits the stop and calls Close again, which re-enters this handler once the work has
    /// finished.
    /// </summary>
    private async void Window_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_focusStopFailed)
        {
            e.Cancel = true;
            StatusText.Text = T("FocusStopRetry");
            return;
        }
        if (_nativeAutoMarkFinished?.Task.IsCompleted == false)
        {
            e.Cancel = true;
            Stop_OnClick(sender, new RoutedEventArgs());
            // Awaits the stop started just above, then the auto-mark completion; the close is
            // retried only if stopping focus did not fail.
            await _stopOperation!;
            await _nativeAutoMarkFinished.Task;
            if (!_focusStopFailed) Close();
            return;
        }
        if (_focusContinuousActive || !_focusContinuousTask.IsCompleted)
        {
            e.Cancel = true;
            // A close is already waiting on the stop, so repeated attempts are only cancelled.
            if (_focusCloseRequested) return;
            _focusCloseRequested = true;
            Stop_OnClick(sender, new RoutedEventArgs());
            try
            {
                await _stopOperation!;
                await _focusContinuousTask;
            }
            catch (Exception ex)
            {
                // Errors are shown rather than rethrown, because an exception from an async void
                // handler would escape to the dispatcher.
                ShowError(ex);
            }
            finally
            {
                _focusCloseRequested = false;
            }
            if (!_focusStopFailed) Close();
            return;
        }
        if (_busy)
        {
            e.Cancel = true;
            if (_ordinaryCloseRequested) return;
            _ordinaryCloseRequested = true;
            // Captured before stopping, so the wait targets the operation that was running when
            // the close began.
            var completion = _busyCompletion?.Task ?? Task.CompletedTask;
            try
            {
                StatusText.Text = T("CloseBusy");
                Stop_OnClick(sender, new RoutedEventArgs());
                await _stopOperation!;
                if (!_focusStopFailed)
                {
                    await completion;
                    Close();
                }
            }
            finally { _ordinaryCloseRequested = false; }
            return;
        }
        if (_barrelGridOnly)
        {
            if (!_barrelGridExitAccepted)
            {
                e.Cancel = true;
                if (!_barrelGridCloseRequested)
                {
                    _barrelGridCloseRequested = true;
                    // The return runs later on the dispatcher, not inside Closing; the flag is
                    // cleared first so a later close can queue another return.
                    Dispatcher.BeginInvoke(() =>
                    {
                        _barrelGridCloseRequested = false;
                        Run(RequestReturnFromNativeXy);
                    });
                }
                return;
            }
            // Accepted exit: the handlers are detached and the close proceeds without saving setup
            // preferences.
            foreach (var row in _observedRows)
                row.PropertyChanged -= Row_OnPropertyChanged;
            return;
        }
        if (_bowExitAccepted)
        {
            foreach (var row in _observedRows)
                row.PropertyChanged -= Row_OnPropertyChanged;
            return;
        }
        // A directional plane at stage 3, entered with the Plane tool, saves the plane and then
        // closes with a true dialog result, deferred through the dispatcher until after this
        // cancelled close.
        if (IsVisible && DirectionalPlane && _stage == 3 && _entryTool == Mm3dCalibrationTool.Plane
            && !_directionalPlaneExitAccepted)
        {
            e.Cancel = true;
            try
            {
                SaveNativePlaneOnExit();
                Dispatcher.BeginInvoke(() => DialogResult = true);
            }
            catch (Exception ex) { ShowError(ex); }
            return;
        }
        // Native lens pages go back instead of closing: always at stage 2, at stage 3 only when
        // entered with a tool other than Plane, and at stage 4 only when the height came from the
        // range flow.
        if (IsVisible && _nativeLensPresentation
            && (_stage == 2 || (_stage == 3 && _entryTool != Mm3dCalibrationTool.Plane)
                || (_stage == 4 && _nativeHeightFromRange)))
        {
            e.Cancel = true;
            try
            {
                ReturnNativePageFromClose();
            }
            catch (Exception ex) { ShowError(ex); }
            return;
        }
        if (IsVisible && _state.NativeFactoryGeometry)
        {
            try
            {
                SaveNativeHeightParametersOnExit();
                SavePendingNativeHeightCandidate();
            }
            catch (Exception ex)
            {
                // A failed save cancels the close and shows the error, so the user can correct it
                // before leaving.
                e.Cancel = true;
                ShowError(ex);
                return;
            }
        }
        if (IsVisible && _state.NativeFactoryGeometry && _state.NativeOutputKEdited)
        {
            try { SaveNativeOutputKCandidate(); }
            catch (Exception ex) { e.Cancel = true;
                ShowError(ex); return; }
        }
        // _loading is raised while committing and restored afterwards, even after an exception.
        var oldLoading = _loading;
        _loading = true;
        try
        {
            CommitSetupBindings(Content as DependencyObject);
            Mm3dCalibrationSetupPreferences.Save(
                _backend.LensPath, _state, _entryTool);
        }
        catch (Exception ex)
        {
            // A failure to save preferences only warns; the window still closes.
            Core.Messages.Warning("常用校正设置未保存：" + ex.Message);
        }
        finally { _loading = oldLoading; }
        foreach (var row in _observedRows)
            row.PropertyChanged -= Row_OnPropertyChanged;
    }

    private void CommitSetupBindings(DependencyObject? node)
    {
        // Commits only editable TextBoxes bound directly to _state on the listed setup paths and
        // leaves all other bindings untouched; it throws on the first such box that has a
        // validation error.
        if (node is null) return;
        if (node is TextBox text && !text.IsReadOnly)
        {
            var binding = text.GetBindingExpression(TextBox.TextProperty);
            if (binding?.ParentBinding.Source == _state
                && (binding.ParentBinding.Path?.Path is "FieldMm" or "K"
                    or "RingCount" or "PlaneRingCount" or "GridSize"
                    or "CalibrationSpanMm" or "WorkingDistanceMm"))
            {
                if (binding.IsDirty) binding.UpdateSource();
                if (Validation.GetHasError(text))
                    throw new InvalidOperationException(T("ValidationError"));
            }
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node)
                     .OfType<DependencyObject>())
            CommitSetupBindings(child);
    }

    private void ValidateTrialPower(bool laser)
    {
        // Ultraviolet trial lasers skip the range check; otherwise power must be finite and within
        // 0 to 100, so 100 passes while 100.5 or NaN throws. The check runs only when laser is
        // true.
        if (laser && TrialLaserType != Core.Laser.LaserPhysicalType.Ultraviolet
            && (!double.IsFinite(_state.Trial.PowerPercent)
                || _state.Trial.PowerPercent < 0
                || _state.Trial.PowerPercent > 100))
            throw new InvalidOperationException(T("ErrorTrialPower"));
    }

    private void CommitTrialBindings(bool laser)
    {
        // Non-native geometry commits everything; native geometry commits the range inputs at
        // stage 1 and the XY grid at stage 2, then Trial text: every Trial. path for laser, only
        // Trial.Red paths otherwise.
        if (!_state.NativeFactoryGeometry) { CommitBindings(); return; }
        if (_stage == 1) CommitNativeRangeInputs(false);
        if (_stage == 2) CommitMeasurementGrid(XyGrid);
        CommitOperationText((DependencyObject)Content, path => laser
            ? path.StartsWith("Trial.", StringComparison.Ordinal)
            : path.StartsWith("Trial.Red", StringComparison.Ordinal));
        // The same filter is applied to Content, TrialFields and TrialAdvancedFields in turn.
        CommitOperationText(TrialFields, path => laser
            ? path.StartsWith("Trial.", StringComparison.Ordinal)
            : path.StartsWith("Trial.Red", StringComparison.Ordinal));
        CommitOperationText(TrialAdvancedFields, path => laser
            ? path.StartsWith("Trial.", StringComparison.Ordinal)
            : path.StartsWith("Trial.Red", StringComparison.Ordinal));
    }

    private void CommitNativeRangeInputs(bool includeMeasurement = true)
    {
        // By default this includes the measured short center line; stage-1 trial commits pass
        // false to leave it out.
        CommitOperationText((DependencyObject)Content, path =>
            path is "FieldMm" or "K" or "RingCount" or "GridSize"
            || (includeMeasurement && path == "CenterLineMeasuredShortMm"));
    }

    private static void CommitOperationText(
        DependencyObject node,
        Func<string, bool> relevant)
    {
        // A binding whose path passes the relevant test is updated if dirty and must have no
        // validation error; a missing path is tested as an empty string.
        if (node is TextBox text && !text.IsReadOnly)
        {
            var binding = text.GetBindingExpression(TextBox.TextProperty);
            if (binding is not null
                && relevant(binding.ParentBinding.Path?.Path ?? ""))
            {
                if (binding.IsDirty) binding.UpdateSource();
                if (Validation.GetHasError(text))
                    throw new InvalidOperationException(T("ValidationError"));
            }
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node)
                     .OfType<DependencyObject>())
            CommitOperationText(child, relevant);
    }

    private static void UpdatePendingTrialText(DependencyObject node)
    {
        if (node is TextBox text && !text.IsReadOnly)
        {
            var binding = text.GetBindingExpression(TextBox.TextProperty);
            // Pushes dirty Trial. edits without checking validation, unlike the other walkers.
            if (binding?.IsDirty == true && (binding.ParentBinding.Path?.Path ?? "")
                .StartsWith("Trial.", StringComparison.Ordinal))
                binding.UpdateSource();
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node)
                     .OfType<DependencyObject>())
            UpdatePendingTrialText(child);
    }

    private static void CommitMeasurementGrid(DataGrid grid)
    {
        // CommitEdit returns false when a cell or row edit cannot be committed; any of the three
        // failures throws the same validation error.
        if (!grid.CommitEdit(DataGridEditingUnit.Cell, true)
            || !grid.CommitEdit(DataGridEditingUnit.Row, true)
            || HasValidationError(grid))
            throw new InvalidOperationException(T("ValidationError"));
    }

    private void CommitBindings()
    {
        foreach (var grid in new[] { XyGrid, PlaneGrid, HeightGrid, ValidationGrid })
        {
            // The commit results are ignored here, unlike in CommitMeasurementGrid; validation is
            // enforced afterwards by the visual tree scan.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        // Commit pending text edits, then surface any remaining binding or
        // model validation error before continuing.
        CommitTextSources((DependencyObject)Content, IgnoreUnusedTrialWidth);
        if (HasValidationError((DependencyObject)Content, IgnoreUnusedTrialWidth))
            throw new InvalidOperationException(T("ValidationError"));
    }

    /// <summary>
    /// Excludes the pulse width box when the trial laser type does not use pulse width, so its
    /// value and errors are skipped by the commit and the scan.
    /// </summary>
    private bool IgnoreUnusedTrialWidth(DependencyObject node) =>
        node is TextBox
        && AutomationProperties.GetAutomationId(node)
            == "CalibrationInput_Trial_PulseWidthUs"
        && !_state.Trial.UsesPulseWidth(TrialLaserType);

    private static void CommitTextSources(
        DependencyObject node,
        Func<DependencyObject, bool>? ignore = null)
    {
        // An ignored node prunes its whole subtree.
        if (node is null || ignore?.Invoke(node) == true) return;
        if (node is TextBox text && !text.IsReadOnly)
        {
            var binding = text.GetBindingExpression(TextBox.TextProperty);
            if (binding?.IsDirty == true) binding.UpdateSource();
            if (Validation.GetHasError(text))
                throw new InvalidOperationException(T("ValidationError"));
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node)
                     .OfType<DependencyObject>())
            CommitTextSources(child, ignore);
    }

    private static bool HasValidationError(
        DependencyObject node,
        Func<DependencyObject, bool>? ignore = null)
    {
        if (ignore?.Invoke(node) == true) return false;
        if (Validation.GetHasError(node)) return true;
        // Walks the visual tree rather than the logical tree, so errors inside templated content
        // such as grid cells are found; an ignored node returns false for its whole subtree.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            if (HasValidationError(VisualTreeHelper.GetChild(node, i), ignore)) return true;
        return false;
    }
    #endregion

    private void Run(Action action, bool allowWhileBusy = false)
    {
        // The action is dropped while busy unless allowWhileBusy is set; exceptions go to
        // ShowError, and _loading is restored either way.
        if (_busy && !allowWhileBusy) return;
        var oldLoading = _loading;
        _loading = true;
        try { action(); }
        catch (Exception ex) { ShowError(ex); }
        finally { _loading = oldLoading; }
    }

    private void ShowError(Exception ex)
    {
        // Records, logs and displays the error, and also disables export.
        LastError = ex;
        HardwareRuntimeLog.Write("Calibration.UiError", exception: ex);
        StatusText.Text = Mm3dCalibrationErrorText.Format(ex);
        ExportButton.IsEnabled = false;
    }

    private static string T(string key) => CalibrationText.T(key);
}
