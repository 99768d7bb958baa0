/*
 * A modal WPF dialog, built entirely in code, that collects a lens name, a field size and a fixed
 * focus S value, either for a new lens or for editing one when a name is passed in. The
 * constructor fills the text boxes with the given values. The Save button's handler validates them
 * in order: field, then focus, then name. Only when all three checks pass does it store the parsed
 * values and set DialogResult to true. Callers should read LensName, FieldMm and FixedFocusS only
 * after ShowDialog returns true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

internal sealed class NewLensConfigurationDialog : System.Windows.Window
{
    private readonly TextBox _name = new TextBox();
    private readonly TextBox _field = new TextBox();
    private readonly TextBox _focus = new TextBox();
    private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };

    /// <summary>
    /// Assigned only on a successful save, so it stays null after the dialog is cancelled.
    /// </summary>
    internal string LensName { get; private set; } = null!;
    internal double FieldMm { get; private set; }
    /// <summary>
    /// Any short value is accepted, negatives included, from -32768 to 32767.
    /// </summary>
    internal short FixedFocusS { get; private set; }

    internal NewLensConfigurationDialog(double field, short focus, string? name = null)
    {
        // A null name selects create mode; the same test later picks the caption of the save
        // button.
        base.Title = name == null ? Tr.T("Window_NewLensConfigurationDialog_Title") : Tr.T("Window_NewLensConfigurationDialog_EditTitle");
        base.Width = 360;
        base.SizeToContent = SizeToContent.Height;
        base.ResizeMode = ResizeMode.NoResize;
        base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        base.ShowInTaskbar = false;
        StackPanel panel = new StackPanel { Margin = new Thickness(20.0) };
        // In create mode the suggested name comes from the localized format, with the field value
        // formatted invariantly, so 100.5 appears with a dot whatever the system culture is.
        RowInto(Tr.T("Window_NewLensConfigurationDialog_Name"), _name, name ?? string.Format(CultureInfo.InvariantCulture, Tr.T("Window_NewLensConfigurationDialog_BlankFormat"), field), panel);
        RowInto(Tr.T("Window_NewLensConfigurationDialog_Field"), _field, field.ToString(CultureInfo.InvariantCulture), panel);
        RowInto(Tr.T("Window_NewLensConfigurationDialog_FixedFocus"), _focus, focus.ToString(CultureInfo.InvariantCulture), panel);
        panel.Children.Add(_error);
        StackPanel buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
        };
        // IsCancel lets Escape close the dialog without a result, and IsDefault on the save button
        // makes Enter run the validation.
        Button cancel = new Button
        {
            Content = Tr.T("Common_Cancel"),
            MinWidth = 78.0,
            Height = 30.0,
            IsCancel = true,
            Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
        };
        Button save = new Button
        {
            Content = name == null ? Tr.T("Window_NewLensConfigurationDialog_Create") : Tr.T("Window_Laser_ConfigurationNameDialog_Save"),
            MinWidth = 78.0,
            Height = 30.0,
            IsDefault = true
        };
        save.Click += delegate
        {
            // Parsing uses the invariant culture, so the field must use a dot as the decimal
            // separator. NaN, infinity (including text that overflows to it), zero and negative
            // values all fail this check; only the first failing check sets its error message.
            if (!double.TryParse(_field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedField) || !double.IsFinite(parsedField) || !(parsedField > 0.0))
            {
                _error.Text = Tr.T("Window_NewLensConfigurationDialog_InvalidField");
            }
            else if (!short.TryParse(_focus.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedFocus))
            {
                _error.Text = Tr.T("Window_NewLensConfigurationDialog_InvalidFocus");
            }
            else if (string.IsNullOrWhiteSpace(_name.Text))
            {
                _error.Text = Tr.T("Window_NewLensConfigurationDialog_EnterName");
            }
            else
            {
                // Only leading and trailing whitespace is removed. A whitespace-only name was
                // already rejected above, so the stored name is never empty.
                LensName = _name.Text.Trim();
                FieldMm = parsedField;
                FixedFocusS = parsedFocus;
                // Setting DialogResult closes the dialog. After any failed check the dialog stays
                // open and shows the last error message.
                base.DialogResult = true;
            }
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        panel.Children.Add(buttons);
        base.Content = panel;
    }

    /// <summary>
    /// Adds a label above the box and gives the box its starting text, so rows appear in the order
    /// the calls are made.
    /// </summary>
    private static void RowInto(string label, TextBox box, string value, StackPanel panel)
    {
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Margin = new Thickness(0.0, 0.0, 0.0, 5.0)
        });
        box.Text = value;
        box.Height = 28.0;
        box.Padding = new Thickness(5.0, 2.0, 5.0, 2.0);
        box.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
        panel.Children.Add(box);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!double.TryParse(_field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var field) || !double.IsFinite(field) || !(field > 0.0))
        {
            _error.Text = "幅面须为有效的正数。";
        }
        else if (!short.TryParse(_focus.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var focus))
        {
            _error.Text = "固定焦点 S 请输入 -32768～32767 的整数。";
        }
        else if (string.IsNullOrWhiteSpace(_name.Text))
        {
            _error.Text = "请输入名称。";
        }
        else
        {
            LensName = _name.Text.Trim();
            FieldMm = field;
            FixedFocusS = focus;
            base.DialogResult = true;
        }
    }
}
