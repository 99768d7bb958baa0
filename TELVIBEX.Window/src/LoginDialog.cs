/*
 * Login window built in code with a user combo box, a password box and OK/Cancel buttons. OK
 * checks the selected user and password with UserPassword.Verify. On success it stores UserName
 * and Password and closes with DialogResult true. On failure it shows a message and keeps the
 * dialog open for another try. Cancel and Escape close it through IsCancel.
 */
using System.Windows;
using System.Windows.Controls;
using LaserLocalization = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Window;

public sealed class LoginDialog : System.Windows.Window
{
    private readonly IReadOnlyList<UserAccount> _Users;
    private readonly ComboBox _UserComboBox;
    private readonly PasswordBox _PasswordBox;

    public string UserName { get; private set; } = "";
    public string Password { get; private set; } = "";

    public LoginDialog(IReadOnlyList<UserAccount> users)
    {
        // A null list becomes empty, users with blank names are dropped, and the result is a fixed
        // array.
        _Users = users?.Where(user => !string.IsNullOrWhiteSpace(user.Name)).ToArray() ?? [];
        Title = LaserLocalization.T("Login_Title");
        Width = 340;
        Height = 180;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        var grid = new Grid
        {
            Margin = new Thickness(16),
        };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(CreateLabel(LaserLocalization.T("Login_UserLabel"), 0));
        _UserComboBox = new ComboBox
        {
            ItemsSource = _Users,
            DisplayMemberPath = nameof(UserAccount.DisplayName),
            Margin = new Thickness(12, 0, 0, 8),
            MinWidth = 210,
        };
        // Preselects the first user. With no users the index is -1, so OK does nothing.
        _UserComboBox.SelectedIndex = _Users.Count > 0 ? 0 : -1;
        Grid.SetRow(_UserComboBox, 0);
        Grid.SetColumn(_UserComboBox, 1);
        grid.Children.Add(_UserComboBox);

        grid.Children.Add(CreateLabel(LaserLocalization.T("Login_PasswordLabel"), 1));
        _PasswordBox = new PasswordBox
        {
            Margin = new Thickness(12, 0, 0, 12),
            MinWidth = 210,
        };
        Grid.SetRow(_PasswordBox, 1);
        Grid.SetColumn(_PasswordBox, 1);
        grid.Children.Add(_PasswordBox);

        var buttonPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        // IsDefault lets Enter trigger OK from the password box.
        var okButton = new Button
        {
            Content = LaserLocalization.T("Common_OK"),
            Width = 76,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true,
        };
        // IsCancel closes the window with a false DialogResult without any handler.
        var cancelButton = new Button
        {
            Content = LaserLocalization.T("Common_Cancel"),
            Width = 76,
            IsCancel = true,
        };
        okButton.Click += OkButton_OnClick;
        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);
        Grid.SetRow(buttonPanel, 2);
        Grid.SetColumnSpan(buttonPanel, 2);
        grid.Children.Add(buttonPanel);

        Content = grid;
        // A user is already preselected, so focus goes straight to the password.
        Loaded += (_, _) => _PasswordBox.Focus();
    }

    /// <summary>
    /// Labels stay in column 0 by default; only the row is set.
    /// </summary>
    private static TextBlock CreateLabel(string text, int row)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8),
        };
        Grid.SetRow(label, row);
        return label;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // No selected user means a silent return with the dialog left open.
        if (_UserComboBox.SelectedItem is not UserAccount user)
        {
            return;
        }

        var password = _PasswordBox.Password ?? "";
        if (!UserPassword.Verify(user, password))
        {
            System.Windows.MessageBox.Show(this, LaserLocalization.T("Login_InvalidCredentials"),
                LaserLocalization.T("Login_FailedTitle"), System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            // Selecting the typed text lets the retry overwrite it.
            _PasswordBox.SelectAll();
            _PasswordBox.Focus();
            return;
        }

        // Name, not DisplayName, is returned, while the combo box displays DisplayName.
        UserName = user.Name;
        // The entered password is handed to the caller as plain text through this property.
        Password = password;
        DialogResult = true;
    }
}
