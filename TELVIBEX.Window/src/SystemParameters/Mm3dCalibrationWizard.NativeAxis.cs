/*
 * Builds a modeless Z-axis control window and runs its commands through a single busy-guarded
 * async runner. OpenNativeZControl creates readouts, three input fields, a preset row and command
 * buttons, and wires each one to a NativeAxisPanel that holds the backend's Z control session and
 * the created controls. RunNativeAxisAsync gives each command a fresh cancellation token and
 * clears it once the command ends.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The native Z control window: the axis readouts, the move, jog, zero, home and preset commands of
/// the backend's Z control session, laid out for the NativeAxisPanel that handles them.
/// </summary>
public partial class Mm3dCalibrationWizard
{
    /// <summary>
    /// Runs one axis command as the wizard's busy operation. Stop cancels it; a failure is shown
    /// and left in LastError for the panel.
    /// </summary>
    private async Task RunNativeAxisAsync(Func<CancellationToken, Task> operation)
    {
        // A command started while another runs is dropped, not queued.
        if (_busy) return;
        LastError = null;
        // A new source per command, stored in the field, so each run's token is independent of
        // earlier, disposed ones.
        _trialCancellation = new CancellationTokenSource();
        var token = _trialCancellation.Token;
        SetBusy(true);
        try { await operation(token); }
        catch (OperationCanceledException) { StatusText.Text = T("Stopped"); }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            // The field is nulled after disposal so it never holds a disposed source once the
            // command has ended.
            _trialCancellation?.Dispose();
            _trialCancellation = null;
            SetBusy(false);
        }
    }

    private void OpenNativeZControl()
    {
        // Sharing the wizard's Resources lets the dialog resolve the same styles, and Owner keeps
        // it centered on and above the wizard.
        var dialog = new System.Windows.Window
        {
            Title = T("NativeZControl"),
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = SystemColors.ControlBrush,
            Resources = Resources,
            Owner = this
        };
        ConfigureCalibrationTypography(dialog);
        AutomationProperties.SetAutomationId(dialog, "NativeZControlDialog");
        // The fields panel is added to root before AddField fills it, so the speed, target and
        // step inputs appear between the readouts and the preset row.
        var panel = new NativeAxisPanel
        {
            owner = this,
            dialog = dialog,
            control = _backend.GetNativeZControlSession(),
            fields = new StackPanel()
        };
        var root = new StackPanel { Margin = new Thickness(14) };
        // Each readout is appended as it is created, so call order is layout order.
        TextBlock Readout(string text, string id)
        {
            var readout = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 4) };
            AutomationProperties.SetAutomationId(readout, id);
            root.Children.Add(readout);
            return readout;
        }
        panel.position = Readout("机械位置: — mm", "NativeZPosition");
        panel.program = Readout("程序位置: — mm", "NativeZProgram");
        panel.signals = Readout("正限位: —    原点: —    负限位: —    到位: —", "NativeZSignals");
        root.Children.Add(panel.fields);
        // Defaults are 50 %, 0 mm and 1 mm.
        panel.speed = panel.AddField("速度:", "50", "NativeZSpeed", "%");
        panel.target = panel.AddField("程序位置:", "0", "NativeZTarget", "mm");
        panel.step = panel.AddField("单步距离:", "1", "NativeZStep", "mm");

        // Presets: one entry per stored slot; go moves to the selected one.
        var presetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        // Labels are numbered from 1, e.g. three stored slots give P1, P2, P3; with no slots the
        // list is empty.
        panel.preset = new ComboBox { Width = 120, ItemsSource = Enumerable.Range(1, panel.control.Presets.Count).Select(i => "P" + i).ToList() };
        AutomationProperties.SetAutomationId(panel.preset, "NativeZPreset");
        // The index is set before the handler is attached, so this initial selection does not fire
        // PresetChanged.
        panel.preset.SelectedIndex = panel.control.Presets.Count > 0 ? 0 : -1;
        panel.preset.SelectionChanged += panel.PresetChanged;
        panel.presetValue = new TextBlock { Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        panel.go = NativeFocusButton("前往", "NativeZGoPreset");
        panel.go.Click += panel.GoPresetClicked;
        var store = NativeFocusButton("记录", "NativeZStorePreset");
        store.Margin = new Thickness(6, 0, 0, 0);
        store.Click += panel.StorePresetClicked;
        presetRow.Children.Add(panel.preset);
        presetRow.Children.Add(panel.presetValue);
        presetRow.Children.Add(panel.go);
        presetRow.Children.Add(store);
        root.Children.Add(presetRow);

        var commands = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        void Command(string text, string id, RoutedEventHandler click)
        {
            var button = NativeFocusButton(text, id);
            button.Margin = new Thickness(0, 0, 6, 6);
            button.Click += click;
            commands.Children.Add(button);
        }
        Command("读取", "NativeZRead", panel.ReadClicked);
        Command("移动", "NativeZMove", panel.MoveClicked);
        // Each jog button gets its own handler object carrying that button and its sign, +1 or −1.
        foreach (var item in new[] { ("▲ +", 1, "NativeZJogUp"), ("▼ −", -1, "NativeZJogDown") })
        {
            var jog = NativeFocusButton(item.Item1, item.Item3);
            jog.Margin = new Thickness(0, 0, 6, 6);
            jog.Click += new JogButtonHandler { item = (jog, item.Item2), panel = panel }.OnClick;
            commands.Children.Add(jog);
        }
        Command("设为零点", "NativeZZero", panel.ZeroClicked);
        Command("回原点", "NativeZHome", panel.HomeClicked);
        Command("轴设置", "NativeZAxisSettings", panel.AxisSettingsClicked);
        Command(T("Close"), "NativeZClose", panel.CloseClicked);
        root.Children.Add(commands);
        panel.error = new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(panel.error, "NativeZError");
        root.Children.Add(panel.error);

        dialog.Content = root;
        dialog.Closing += panel.Dialog_OnClosing;
        // Reading on Loaded fills the readouts once the window is shown.
        dialog.Loaded += panel.ReadClicked;
        // Needed because the initial preset selection raised no SelectionChanged.
        panel.UpdatePreset();
        // Show rather than ShowDialog, so this method returns at once and the wizard stays usable.
        dialog.Show();
    }
}
