/*
 * Shows the galvo axis swap and reverse flags of the active optical calibration as three
 * checkboxes and writes operator changes back to the settings. The panel remembers the board,
 * scene, field size, lens and correction file hashes and saved flags it was filled from. Refresh
 * and Apply compare those with freshly read settings and reload the checkboxes when anything
 * moved. Apply runs after a permission check and while holding an operation lease, persists only
 * changed flags, then pushes the settings to the runtime. If that runtime push fails, Apply stays
 * enabled so it can be retried.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class GalvoDirectionPanel : UserControl
{
    /// <summary>
    /// A value record, so draft and saved flags compare field by field with != and ==.
    /// </summary>
    private readonly record struct Direction(bool SwapXY, bool ReverseX, bool ReverseY);

    /// <summary>
    /// Identifies what the checkboxes belong to. A different board, scene, field size or file hash
    /// makes it a new target.
    /// </summary>
    private readonly record struct CalibrationTarget(
        LaserBoardConnection Board,
        LaserDeviceType Scene,
        double Field,
        string LensHash,
        string GridHash);

    /// <summary>
    /// Null until the first ShowSettings. While it is null, Apply stays disabled.
    /// </summary>
    private CalibrationTarget? _target;
    private Direction _savedDirection;
    /// <summary>
    /// True after the flags were persisted but the runtime apply has not yet succeeded. It keeps
    /// Apply enabled even when the draft equals the saved flags.
    /// </summary>
    private bool _retryRuntimeApply;

    public GalvoDirectionPanel() => InitializeComponent();

    private static ConfigParametersSettings ReadSettings()
    {
        var settings = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings");
        return settings.ResolveRuntimeSettings();
    }

    private static CalibrationTarget Target(
        CalibrationSet scene, LaserBoardConnection board) => new(board, scene.Scene, scene.AreaSizeMm,
            scene.GetThreeDLensFileSha256(scene.AreaSizeMm), scene.GetThreeDCorrectionFileSha256(scene.AreaSizeMm));

    private static Direction Current(CalibrationSet scene) => new(scene.SwapXY, scene.ReverseX, scene.ReverseY);

    private Direction ReadDraft() => new(SwapXYCheck.IsChecked ?? false,
        ReverseXCheck.IsChecked ?? false, ReverseYCheck.IsChecked ?? false);

    internal void Refresh(CalibrationSet scene, LaserBoardConnection? board)
    {
        // A hidden panel does no work. OnVisibilityChanged refreshes it once it is shown.
        if (!IsVisible) return;
        // Reloads only when the target or the saved flags differ, so unsaved checkbox edits
        // survive refreshes that change nothing.
        if (_target != Target(scene, board) || _savedDirection != Current(scene))
            ShowSettings(scene, board);
    }

    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible) return;
        Refresh(ReadSettings().GetOpticalCalibration(), LaserHardwareServiceFactory.BoardManager.ActiveBoard);
    }

    private void ShowSettings(
        CalibrationSet scene,
        LaserBoardConnection board,
        bool retryRuntimeApply = false)
    {
        _target = Target(scene, board);
        _savedDirection = Current(scene);
        _retryRuntimeApply = retryRuntimeApply;
        SwapXYCheck.IsChecked = _savedDirection.SwapXY;
        ReverseXCheck.IsChecked = _savedDirection.ReverseX;
        ReverseYCheck.IsChecked = _savedDirection.ReverseY;
        UpdateApplyButton();
        SetStatus(null);
    }

    private void UpdateApplyButton()
        => ApplyDirectionButton.IsEnabled = _target != null
            && (ReadDraft() != _savedDirection || _retryRuntimeApply);

    private void SetStatus(string? message)
    {
        DirectionStatus.Text = message ?? string.Empty;
        DirectionStatus.Visibility = string.IsNullOrEmpty(message)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Direction_OnClick(object sender, RoutedEventArgs e) => UpdateApplyButton();

    private void ApplyDirection_OnClick(object sender, RoutedEventArgs e)
    {
        var owner = System.Windows.Window.GetWindow(this);
        if (!global::UserSession.EnsurePermission(UserPermission.Advanced, owner)) return;
        if (!LaserOperationLaunchGate.TryAcquire("Apply galvo direction", out var operationLease))
        {
            SetStatus(CalibrationText.T("LensSettingsBusy"));
            return;
        }
        using var _ = operationLease;
        var saved = false;
        try
        {
            var board = LaserHardwareServiceFactory.BoardManager.ActiveBoard;
            var settings = ConfigParametersDialog.CloneSettingsDraft(ReadSettings());
            var current = settings.GetOpticalCalibration();
            // Checks again against settings read just now. If they changed since the panel was
            // filled, it reloads and warns instead of overwriting the other change.
            if (_target != Target(current, board) || _savedDirection != Current(current))
            {
                ShowSettings(current, board);
                SetStatus(CalibrationText.T("GalvoDirectionTargetChanged"));
                return;
            }

            var direction = ReadDraft();
            if (direction != _savedDirection)
            {
                // Sets each flag on both the settings draft and its calibration set, so the
                // remembered area correction and the persisted settings agree.
                settings.SwapXY = current.SwapXY = direction.SwapXY;
                settings.ReverseX = current.ReverseX = direction.ReverseX;
                settings.ReverseY = current.ReverseY = direction.ReverseY;
                current.RememberCurrentAreaCorrection();
                ConfigParametersDialog.PersistUserSettingsForBoard(settings, board);
            }
            // From here on the catch reports a refresh failure rather than a write failure.
            saved = true;
            // Passing true keeps Apply enabled in case the runtime apply on the next line throws.
            ShowSettings(current, board, true);
            ConfigParametersDialog.ApplyPersistedOptionsSettings(settings, board, false);
            // Cleared only once the runtime apply has returned without an exception.
            _retryRuntimeApply = false;
            UpdateApplyButton();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"Galvo directions: {ex}");
            var error = OperatorErrorText.Format(ex);
            SetStatus(saved
                ? Tr.T("Options_SavedRefreshFailed") + " " + error
                : string.Format(Tr.T("Config_WriteFailed"), error));
        }
    }

    private void OpenAdjustment_OnClick(object sender, RoutedEventArgs e)
    {
        var owner = System.Windows.Window.GetWindow(this);
        if (!global::UserSession.EnsurePermission(UserPermission.Advanced, owner)) return;
        // Only checks the gate here without acquiring it, because the dialog does its own saving.
        if (LaserOperationLaunchGate.IsHeld)
        {
            SetStatus(CalibrationText.T("LensSettingsBusy"));
            return;
        }
        var dialog = new ConfigParametersDialog(ConfigParametersDialog.Tab.Area) { Owner = owner };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        // Runs only when the dialog was accepted. It then updates the main window's 3D field and
        // reloads this panel from the new settings.
        MainWindow.Current?.RefreshNormalThreeDFieldFromRuntimeSettings(true, true);
        Refresh(ReadSettings().GetOpticalCalibration(),
            LaserHardwareServiceFactory.BoardManager.ActiveBoard);
    }
}
