/*
 * Attached behaviour that lets a TextBox commit a relief layer height when it loses keyboard focus
 * or Enter is pressed. On focus it takes a snapshot of the view model and its edit target, and the
 * commit then uses that snapshot. Per-box state is kept in a weak table, so only one commit per
 * box runs at a time. After each commit the binding is reread from its source, so the view model's
 * value replaces whatever was typed.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>Commits the relief-layer-height text on blur or Enter presses.</summary>
public static class ReliefLayerHeightEditor
{
    /// <summary>
    /// Focus-time snapshot for one TextBox, plus the commit that is still running for it.
    /// </summary>
    private sealed class EditState
    {
        public TELVIBEX.Core.Topology.Body? Target;
        public ReliefMarkPanelViewModel? ViewModel;
        public Task<bool>? Pending;
        public bool FocusCaptured;
    }

    /// <summary>
    /// The weak table does not keep a TextBox alive, so state goes away with its box.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, EditState> States = new();

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ReliefLayerHeightEditor),
            new PropertyMetadata(false, OnEnabled));

    public static bool GetEnabled(DependencyObject value) => (bool)value.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject value, bool enabled) => value.SetValue(EnabledProperty, enabled);

    private static void OnEnabled(DependencyObject value, DependencyPropertyChangedEventArgs e)
    {
        if (value is not TextBox box) return;
        if ((bool)e.NewValue)
        {
            box.GotKeyboardFocus += OnFocus;
            box.LostKeyboardFocus += OnLost;
            box.KeyDown += OnKey;
        }
        else
        {
            box.GotKeyboardFocus -= OnFocus;
            box.LostKeyboardFocus -= OnLost;
            box.KeyDown -= OnKey;
        }
    }

    private static void OnFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var box = (TextBox)sender;
        var state = States.GetOrCreateValue(box);
        // Refocusing while a commit is still running takes no new snapshot, so the next commit
        // reads the DataContext live.
        if (state.Pending is { IsCompleted: false }) return;
        state.ViewModel = box.DataContext as ReliefMarkPanelViewModel;
        state.Target = state.ViewModel?.GetLayerHeightEditTarget();
        state.FocusCaptured = true;
    }

    private static async void OnLost(object sender, KeyboardFocusChangedEventArgs e)
    {
        try { await CommitAsync((TextBox)sender); }
        catch (Exception ex) { System.Diagnostics.Trace.TraceError(ex.ToString()); }
    }

    private static async void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled keeps the keystroke from reaching other handlers after the commit
        // starts.
        e.Handled = true;
        try { await CommitAsync((TextBox)sender); }
        catch (Exception ex) { System.Diagnostics.Trace.TraceError(ex.ToString()); }
    }

    internal static Task<bool> GetPending(TextBox box) => States.GetOrCreateValue(box).Pending;

    public static Task<bool> CommitAsync(TextBox box)
    {
        var state = States.GetOrCreateValue(box);
        // Overlapping triggers, such as Enter followed by blur, share the running task instead of
        // applying twice.
        if (state.Pending is { IsCompleted: false }) return state.Pending;
        var vm = state.FocusCaptured ? state.ViewModel : box.DataContext as ReliefMarkPanelViewModel;
        var target = state.FocusCaptured ? state.Target : vm?.GetLayerHeightEditTarget();
        // The snapshot is used only once, so a later commit with no new focus resolves the target
        // live.
        state.FocusCaptured = false;
        var completion = new TaskCompletionSource<bool>();
        state.Pending = completion.Task;
        // Run's result or exception goes into the completion, so callers observe failures through
        // the returned task.
        _ = Run();
        return completion.Task;

        async Task Run()
        {
            // Failures are stored in the returned task; the awaiting handlers catch and log them.
            try { completion.SetResult(await ApplyAsync(box, vm, target)); }
            catch (Exception ex) { completion.SetException(ex); }
        }
    }

    private static async Task<bool> ApplyAsync(TextBox box, ReliefMarkPanelViewModel? vm, TELVIBEX.Core.Topology.Body? target)
    {
        if (vm is null) return false;
        try
        {
            // Current culture is tried first and invariant culture second, so "0.2" still parses
            // where comma is the decimal separator.
            double? height = double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)
                || double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                ? parsed : null;
            // Unparsed, infinite, zero or negative input is passed on as NaN rather than rejected
            // here.
            return height.HasValue && double.IsFinite(height.Value) && height.Value > 0d
                ? await vm.ApplyLayerHeightEditAsync(target, height.Value, Window.GetWindow(box))
                : await vm.ApplyLayerHeightEditAsync(target, double.NaN, Window.GetWindow(box));
        }
        finally
        {
            // Runs even on failure, so the box always shows the bound value afterwards.
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }
    }
}
