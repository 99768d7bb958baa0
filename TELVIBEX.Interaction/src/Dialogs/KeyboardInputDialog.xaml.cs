/*
 * Shows a prompt for an AutoText keyboard entry, holds the typed text and checks its length
 * against the configuration before accepting it. The nested UIProvider opens the dialog from any
 * thread and returns the text, or null if the dialog is cancelled.
 */
using System.Windows;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;
/// <summary>Keyboard input dialog for an AutoText configuration.</summary>
public partial class KeyboardInputDialog : Dialog
{
    private readonly AutoTextConfig _config;

    public string Prompt { get; }
    public string InputText { get; set; } = "";
    public string StatusMessage { get; private set; } = "";

    public KeyboardInputDialog(AutoTextConfig config) : base(null)
    {
        _config = config;
        // Prompt is set before InitializeComponent and has no change notification; a null config
        // prompt falls back to the localized default.
        Prompt = config.KeyboardPrompt ?? Tr.T("Keyboard_DefaultPrompt");
        InitializeComponent();
        InputBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Enforce length when count validation is on
        if (_config.KeyboardCheckCount)
        {
            if (_config.KeyboardMode == KeyboardInputMode.FixedCount)
            {
                if (InputText.Length != _config.KeyboardFixedCount)
                {
                    // FixedCount requires the exact length; the message shows the required and
                    // actual counts, and the dialog stays open.
                    StatusMessage = string.Format(Tr.T("Keyboard_LengthMustBe"), _config.KeyboardFixedCount, InputText.Length);
                    // StatusMessage's setter does not notify, so the change is announced
                    // explicitly.
                    RaisePropertyChanged(nameof(StatusMessage));
                    return; // block confirm
                }
            }
            else if (_config.KeyboardMode == KeyboardInputMode.ValidText)
            {
                // The minimum is start plus length minus one, so start 3 and length 4 require at
                // least 6 characters.
                var minLen = _config.KeyboardStartIndex + _config.KeyboardLength - 1;
                if (InputText.Length < minLen)
                {
                    StatusMessage = string.Format(Tr.T("Keyboard_LengthMustBeAtLeast"), minLen, InputText.Length);
                    RaisePropertyChanged(nameof(StatusMessage));
                    return; // block confirm
                }
            }
        }
        DialogResult = true;
        Close();
    }

    private void InputBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Selecting everything on focus lets typing replace the current text.
        InputBox.SelectAll();
    }

    /// <summary>Asks keyboard auto texts through this dialog, on the UI thread; null when cancelled.</summary>
    public sealed class UIProvider : IAutoTextUIProvider
    {
        /// <summary>
        /// Dispatcher.Invoke runs the dialog on the UI thread and blocks the caller until the
        /// dialog closes; any result other than OK yields null.
        /// </summary>
        public string? RequestKeyboardInput(AutoTextConfig config) => Application.Current.Dispatcher.Invoke(() =>
        {
            var dialog = new KeyboardInputDialog(config) { Owner = Application.Current.MainWindow };
            return dialog.ShowDialog() == true ? dialog.InputText : null;
        });
    }
}
