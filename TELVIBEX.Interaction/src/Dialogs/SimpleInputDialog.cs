/*
 * Builds a small prompt window in code with a caption, a wrapping multi-line text box prefilled
 * with a default value, and OK/Cancel buttons. OK copies the box's text into InputText and sets
 * DialogResult to true. Cancel sets DialogResult to false and leaves InputText unassigned. WPF
 * only accepts a DialogResult on a window opened with ShowDialog, so callers read the result and
 * InputText after that call returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Dialogs
{
    public class SimpleInputDialog : Window
    {
        private TextBox _textBox;
        public string InputText { get; private set; }

        public SimpleInputDialog(string title, string prompt, string defaultValue = "")
        {
            System.Windows.Automation.AutomationProperties.SetAutomationId(this, "SimpleInputDialog");
            Title = title;
            Width = 330;
            Height = 200;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The window is owned by the application's main window, and CenterOwner uses that
            // owner to place it.
            Owner = Application.Current.MainWindow;

            StackPanel panel = new StackPanel { Margin = new Thickness(10) };

            panel.Children.Add(new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 10) });

            // Because AcceptsReturn is true, the box handles Enter itself, so Enter adds a line
            // break while the box has focus.
            _textBox = new TextBox
            {
                Text = defaultValue,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Height = 60
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_textBox, "SimpleInputText");
            panel.Children.Add(_textBox);

            StackPanel buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };

            Button okButton = new Button { Content = TELVIBEX.Resources.Localization.Tr.T("Common_OK"), Width = 60, Margin = new Thickness(0, 0, 10, 0) };
            Button cancelButton = new Button { Content = TELVIBEX.Resources.Localization.Tr.T("Common_Cancel"), Width = 60 };
            System.Windows.Automation.AutomationProperties.SetAutomationId(okButton, "SimpleInputOk");
            System.Windows.Automation.AutomationProperties.SetAutomationId(cancelButton, "SimpleInputCancel");


            okButton.IsDefault = true;
            // IsCancel lets Escape raise Cancel's Click, which takes the same path as clicking
            // Cancel.
            cancelButton.IsCancel = true;

            okButton.Click += (s, e) =>
            {
                // InputText is assigned only here, so it stays null after Cancel or after closing
                // from the title bar.
                InputText = _textBox.Text;
                DialogResult = true;
                Close();
            };

            cancelButton.Click += (s, e) =>
            {
                DialogResult = false;
                Close();
            };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            panel.Children.Add(buttonPanel);

            Content = panel;
        }
    }
}
