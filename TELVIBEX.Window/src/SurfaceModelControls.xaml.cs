/*
 * Shows the selected body's dimensions and lets the operator start a move or scale the body to a
 * typed height, reporting messages through NoticeChanged and busy state through BusyChanged. The
 * host calls UpdateScope whenever the target, edit permission or context changes, and that call
 * refreshes the size text, the height box and the button states. ApplyScaleAsync parses the
 * height, marks the control busy and awaits the scale. It drops the result if the target or
 * context changed in the meantime, then reloads the size and height box from the scaled body.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// "Surface Model" block: model size plus Move/Scale.
/// XAML: SurfaceModelControls.xaml.
/// </summary>
public partial class SurfaceModelControls : UserControl {
    TELVIBEX.Core.Topology.Body? _target;
    bool _editingAllowed;
    /// <summary>
    /// Set when the operator types a height; _updatingHeight keeps the control's own writes to the
    /// box from setting it.
    /// </summary>
    bool _heightDirty;
    bool _updatingHeight;
    Func<bool>? _contextIsCurrent;

    public SurfaceModelControls() { InitializeComponent(); }

    public bool IsBusy { get; private set; }
    public event EventHandler? BusyChanged;
    public event Action<string?>? NoticeChanged;

    public void UpdateScope(TELVIBEX.Core.Topology.Body? target, bool editingAllowed, Func<bool> contextIsCurrent) {
        var changed = !ReferenceEquals(_target, target);
        _target = target;
        _editingAllowed = editingAllowed;
        _contextIsCurrent = contextIsCurrent;

        var hasSize = SurfaceModelActions.TryGetSize(target, out var w, out var d, out var h);
        ModelSizeText.Text = hasSize ? $"{w:0.#} × {d:0.#} × {h:0.#} mm" : "—";
        SizePanel.Visibility = target is null ? Visibility.Collapsed : Visibility.Visible;
        ScaleModelRow.Visibility = SurfaceModelActions.CanScaleToHeight(target) ? Visibility.Visible : Visibility.Collapsed;
        // The box is overwritten only for a new target, or when the operator has neither edited it
        // nor is typing in it, so pending input survives repeated refreshes.
        if (changed || (!_heightDirty && !ScaleHeightBox.IsKeyboardFocusWithin)) {
            _updatingHeight = true;
            try { ScaleHeightBox.Text = hasSize ? h.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) : ""; }
            finally { _updatingHeight = false; }
            _heightDirty = false;
        }
        RefreshButtons();
    }

    void RefreshButtons() {
        MoveModelButton.IsEnabled = _editingAllowed && !IsBusy && _target is not null;
        ScaleModelButton.IsEnabled = _editingAllowed && !IsBusy && SurfaceModelActions.CanScaleToHeight(_target);
        ScaleHeightBox.IsEnabled = _editingAllowed && !IsBusy;
    }

    void HeightChanged(object sender, TextChangedEventArgs e) { if (!_updatingHeight) _heightDirty = true; }

    /// <summary>
    /// A body is editable only while it is still the current target and the host's context check
    /// passes; with no check supplied, the context counts as current.
    /// </summary>
    bool CanEdit(TELVIBEX.Core.Topology.Body? target) => _editingAllowed && ReferenceEquals(_target, target) && (_contextIsCurrent?.Invoke() ?? true);

    void MoveClicked(object sender, RoutedEventArgs e) {
        if (IsBusy || !CanEdit(_target!)) return;
        try { NoticeChanged?.Invoke(SurfaceModelActions.TryStartMove(_target!) ? null : Tr.T("ThreeD_Status_Select3DModels")); }
        catch (Exception ex) { NoticeChanged?.Invoke(OperatorErrorText.Format(ex)); }
    }

    async void ScaleClicked(object sender, RoutedEventArgs e) { await ApplyScaleAsync(); }

    internal async Task<bool> ApplyScaleAsync() {
        var target = _target;
        if (IsBusy || !CanEdit(target) || !SurfaceModelActions.CanScaleToHeight(target)) return false;
        // The invariant culture is tried first and then the current culture, so both "12.5" and a
        // local "12,5" are accepted; zero, negative, infinite and NaN heights are rejected.
        if (!double.TryParse(ScaleHeightBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var height)
            && !double.TryParse(ScaleHeightBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out height)
            || !double.IsFinite(height) || height <= 0) {
            NoticeChanged?.Invoke(Tr.T("ThreeD_Status_TargetHeightPositive"));
            return false;
        }
        // The old height gives the reported factor: scaling from 40 mm to 60 mm reports 1.5.
        SurfaceModelActions.TryGetSize(target, out _, out _, out var oldHeight);
        IsBusy = true; RefreshButtons(); BusyChanged?.Invoke(this, EventArgs.Empty);
        try {
            var ok = await SurfaceModelActions.ScaleToHeightAsync(target!, height, () => CanEdit(target));
            // If the target or context changed during the await, the method returns quietly so a
            // stale result is not reported against a different scope.
            if (!CanEdit(target)) return false;
            if (!ok) { NoticeChanged?.Invoke(SurfaceMappingText.T("ScaleModelFailed")); return false; }
            _heightDirty = false;
            // Clearing _heightDirty first lets this call rewrite the height box with the new size,
            // unless the box still has keyboard focus.
            UpdateScope(target, _editingAllowed, _contextIsCurrent!);
            NoticeChanged?.Invoke(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Tr.T("ReliefVm_Status_ModelScaled"), Tr.T("ReliefVm_ScaleReference_Height"), height, height / oldHeight, ModelSizeText.Text));
            return true;
        } catch (Exception ex) {
            // Errors are shown only while the same target and context are still current.
            if (CanEdit(target)) NoticeChanged?.Invoke(OperatorErrorText.Format(ex));
            return false;
        } finally { IsBusy = false; RefreshButtons(); BusyChanged?.Invoke(this, EventArgs.Empty); }
    }
}
