/*
 * Builds a small tool window in code that asks for one distance in millimetres, prefilled with the
 * constructor's default text. When Apply is clicked, or Enter is pressed, the raw text box content
 * is copied into InputText and the dialog result is set to true. The caller shows the dialog with
 * ShowDialog, checks for a true result, then parses InputText itself.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    public class SplitDistanceDialog : Window
    {
        private TextBox _textBox;
        /// <summary>
        /// Holds the unparsed text exactly as typed, for example "2,5" or an empty string. It stays
        /// null if the window is closed without Apply.
        /// </summary>
        public string InputText { get; private set; }

        public SplitDistanceDialog(string defaultValue = "1.0")
        {
            Title = Strings.WTitle_SetSeparation;
            Width = 250;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // CenterOwner positions the window over this owner; it also keeps the tool window
            // above the main window.
            Owner = Application.Current.MainWindow;

            var panel = new StackPanel { Margin = new Thickness(20) };
            var inputPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            inputPanel.Children.Add(
                new TextBlock
                {
                    Text = Tr.T("SplitDist_DistanceLabel"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 5, 0),
                    FontSize = 14
                });

            _textBox = new TextBox
            {
                Text = defaultValue,
                Width = 60,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(2)
            };
            inputPanel.Children.Add(_textBox);

            inputPanel.Children.Add(
                new TextBlock
                {
                    Text = " " + Tr.T("Common_Millimeter"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 0, 0),
                    FontSize = 14
                });

            panel.Children.Add(inputPanel);

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var btnOk = new Button
            {
                Content = Tr.T("Common_Apply"),
                Width = 90,
                Height = 30,
                IsDefault = true
            };
            btnOk.Click += (s, e) =>
            {
                // The text is captured here because the text box is not exposed to the caller.
                InputText = _textBox.Text;
                // In WPF, setting DialogResult only works for a window opened with ShowDialog;
                // with Show it throws InvalidOperationException.
                DialogResult = true;
                Close();
            };

            btnPanel.Children.Add(btnOk);
            panel.Children.Add(btnPanel);
            Content = panel;
        }
    }
}
