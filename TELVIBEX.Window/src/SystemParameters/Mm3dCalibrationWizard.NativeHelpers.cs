using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The small builders and number readers the native pages share: numbers typed in the current
/// culture (the invariant one is accepted too), the height page's headings, notes, inputs and
/// buttons, and the placing of the height form's controls on its 1.25-scaled canvas.
/// </summary>
public partial class Mm3dCalibrationWizard
{
    /// <summary>Reads a typed number; empty or unreadable text is null.</summary>
    internal static double? NativeTryNumber(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        return (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ||
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) &&
               double.IsFinite(value) ? value : null;
    }

    /// <summary>Reads a typed number, or throws with the validation message.</summary>
    internal static double NativeNumber(string? text)
        => NativeTryNumber(text) ?? throw new InvalidDataException(T("ValidationError"));

    private static double NativeParseDouble(string? text, string name)
        => NativeTryNumber(text) ?? throw new InvalidDataException(T("ValidationError") + " (" + name + ")");

    private static int NativeParseInt(string? text, string name)
    {
        double value = NativeParseDouble(text, name);
        if (value != Math.Floor(value) || value < int.MinValue || value > int.MaxValue)
            throw new InvalidDataException(T("ValidationError") + " (" + name + ")");
        return (int)value;
    }

    /// <summary>Every element below root in the logical tree (root itself excluded); none for null.</summary>
    private static IEnumerable<FrameworkElement> HeightControls(DependencyObject? root)
    {
        if (root is null) yield break;
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject node) continue;
            if (node is FrameworkElement element) yield return element;
            foreach (var descendant in HeightControls(node)) yield return descendant;
        }
    }

    private static void HeightVisualPlace(Canvas host, FrameworkElement element, double x, double y, double width, double height)
    {
        // The same 1.25 scale as HeightText, so labels and controls line up.
        DetachNative(element);
        Canvas.SetLeft(element, x * 1.25);
        Canvas.SetTop(element, y * 1.25);
        element.Width = width * 1.25;
        element.Height = height * 1.25;
        host.Children.Add(element);
    }

    /// <summary>Places the height control registered under id; a page without that control skips it.</summary>
    private void HeightPlace(Canvas host, string id, double x, double y, double width, double height)
    {
        if (_nativeHeightControls.TryGetValue(id, out var control))
            HeightVisualPlace(host, control, x, y, width, height);
    }

    private void NativeHeading(string text) => NativeHeightFields.Children.Add(new TextBlock
    {
        Text = text, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4)
    });

    private void NativeNote(string text) => NativeHeightFields.Children.Add(new TextBlock
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
    });

    /// <summary>A row the next buttons line up in.</summary>
    private StackPanel NativeActions()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        NativeHeightFields.Children.Add(actions);
        return actions;
    }

    private Button NativeButton(string text, string id, Action action, Panel? host = null)
    {
        var button = NativeFocusButton(text, id);
        button.Margin = new Thickness(0, 0, 6, 6);
        button.Click += (_, _) => Run(action);
        _nativeHeightControls[id] = button;
        (host ?? NativeHeightFields).Children.Add(button);
        return button;
    }

    /// <summary>A labelled input; changed gets the text on each edit.</summary>
    private TextBox NativeInput(string label, string? text, string id, Action<string> changed)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        var box = NativeFocusTextBox(text ?? "");
        AutomationProperties.SetAutomationId(box, id);
        box.TextChanged += (_, _) => { if (!_nativeRendering) changed(box.Text); };
        row.Children.Add(box);
        _nativeHeightControls[id] = box;
        NativeHeightFields.Children.Add(row);
        return box;
    }

    /// <summary>A labelled input in a field panel; returns the row and its box.</summary>
    private (FrameworkElement Row, TextBox Box) AddNativeInput(Panel target, string label, string text, string automationId, string unit)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        row.Children.Add(new TextBlock { Text = label, Width = 96, VerticalAlignment = VerticalAlignment.Center });
        var unitText = new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        DockPanel.SetDock(unitText, Dock.Right);
        row.Children.Add(unitText);
        var box = NativeFocusTextBox(text);
        AutomationProperties.SetAutomationId(box, automationId);
        row.Children.Add(box);
        target.Children.Add(row);
        return (row, box);
    }
}
