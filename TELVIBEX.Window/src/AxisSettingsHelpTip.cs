/*
 * Small "?" button that shows the Text property in a wrapping tooltip. The tip opens on hover
 * after 250 ms and stays up to 60 s. A click toggles it, and Escape, focus loss or unloading close
 * it. Each Text change is copied into the tooltip body and the automation help text.
 */
using TELVIBEX.Resources.Localization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TELVIBEX.Window;

/// <summary>工艺项旁的右置“?”按钮，悬停（或点按）立即展示专业说明。</summary>
public sealed class AxisSettingsHelpTip : Button
{
    /// <summary>
    /// The callback runs only when the value changes, so the body stays empty until Text is first
    /// set.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(AxisSettingsHelpTip),
            new PropertyMetadata(string.Empty, (sender, _) => ((AxisSettingsHelpTip)sender).UpdateHelp()));
    private readonly TextBlock _body;
    private readonly ToolTip _tip;

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    public AxisSettingsHelpTip()
    {
        _body = new TextBlock { MaxWidth = 360, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        Content = "?";
        Width = Height = MinWidth = MinHeight = 24;
        Padding = new(0);
        Margin = new(6, 0, 0, 0);
        FontSize = 13;
        FontWeight = FontWeights.SemiBold;
        Foreground = new SolidColorBrush(Color.FromRgb(60, 89, 124));
        Background = Brushes.Transparent;
        BorderBrush = new SolidColorBrush(Color.FromRgb(165, 181, 201));
        BorderThickness = new(1);
        VerticalAlignment = VerticalAlignment.Center;
        Cursor = System.Windows.Input.Cursors.Help;
        _tip = new ToolTip { Content = _body, PlacementTarget = this };
        ToolTip = _tip;
        ToolTipService.SetInitialShowDelay(this, 250);
        ToolTipService.SetShowDuration(this, 60000);
        AutomationProperties.SetName(this, AxisSettingsText.T("Help"));
        // Closes the tip when the button leaves the tree so it doesn't stay floating.
        Unloaded += (_, _) => _tip.IsOpen = false;
    }

    private void UpdateHelp()
    {
        _body.Text = Text ?? "";
        AutomationProperties.SetHelpText(this, _body.Text);
    }

    protected override void OnClick()
    {
        base.OnClick();
        // Toggles open and closed, but never opens when Text is blank.
        _tip.IsOpen = !_tip.IsOpen && !string.IsNullOrWhiteSpace(Text);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        _tip.IsOpen = false;
        base.OnLostKeyboardFocus(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape is handled only while the tip is open; otherwise the key passes on to the base
        // handler.
        if (e.Key == Key.Escape && _tip.IsOpen) { _tip.IsOpen = false; e.Handled = true; }
        base.OnKeyDown(e);
    }
}
