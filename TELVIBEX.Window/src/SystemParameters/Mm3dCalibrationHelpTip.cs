/*
 * A small round "?" marker that shows its Text as a wrapping tooltip on hover or on keyboard focus
 * and hides itself when Text is blank. A change to Text runs UpdateHelp through the property
 * callback. UpdateHelp copies the text into the tooltip's TextBlock and the automation help text
 * and sets Visibility. Gaining keyboard focus opens the tooltip, and losing focus or pressing
 * Escape closes it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public sealed class Mm3dCalibrationHelpTip : ContentControl
{
    /// <summary>
    /// The callback runs only when the value changes, and the default "" doesn't raise it, so the
    /// constructor calls UpdateHelp itself.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(Mm3dCalibrationHelpTip),
            new PropertyMetadata("", (d, _) => ((Mm3dCalibrationHelpTip)d).UpdateHelp()));
    private readonly TextBlock _help;
    private readonly ToolTip _tip;

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public Mm3dCalibrationHelpTip()
    {
        _help = new TextBlock
        {
            MaxWidth = 360,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 21
        };
        Focusable = true;
        Cursor = Cursors.Help;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        Width = Height = 22;
        var marker = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            BorderBrush = new SolidColorBrush(Color.FromRgb(136, 154, 178)),
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent
        };
        marker.Child = new TextBlock
        {
            Text = "?",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(70, 96, 132)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Content = marker;
        // PlacementTarget ties the tooltip to this control, so opening it through IsOpen from the
        // keyboard still places it at the marker.
        _tip = new ToolTip { Content = _help, PlacementTarget = this };
        ToolTip = _tip;
        // Hover opens the tooltip after 250 ms, and it stays open for up to 60000 ms, which is one
        // minute.
        ToolTipService.SetInitialShowDelay(this, 250);
        ToolTipService.SetShowDuration(this, 60000);
        AutomationProperties.SetName(this, CalibrationText.T("CompactHelp"));
        UpdateHelp();
    }

    private void UpdateHelp()
    {
        _help.Text = Text ?? "";
        AutomationProperties.SetHelpText(this, _help.Text);
        // SetCurrentValue changes the effective Visibility without replacing any binding or local
        // value set by the owner; blank or whitespace text collapses the marker.
        SetCurrentValue(VisibilityProperty, string.IsNullOrWhiteSpace(Text) ? Visibility.Collapsed : Visibility.Visible);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Opens only when there is text to show.
        _tip.IsOpen = !string.IsNullOrWhiteSpace(Text);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        _tip.IsOpen = false;
        base.OnLostKeyboardFocus(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _tip.IsOpen = false;
            // Escape is marked handled, but the base handler still runs.
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
}
