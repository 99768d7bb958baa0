/*
 * Edits a copy of the saved user access settings. The constructor copies the settings, builds one
 * check box per UserPermission value and shows the first account. Each handler changes the draft
 * directly and calls Edited, which marks it changed unless the session has ended. CaptureDraft
 * returns a further copy only when something changed and DiscardPending was not called. _Suppress
 * is raised while the code fills controls itself, so the change events that filling fires are not
 * taken as user edits.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// 用户管理子页：编辑操作员账户、密码与权限，以及是否要求登录。
///
/// 编辑的是已保存设置的副本；有改动时经 <see cref="CaptureDraft"/> 交给调用方一并保存。
/// </summary>
public partial class UserManagerParametersView : WpfUserControl
{
    /// <summary>
    /// The copy being edited; the caller receives its own copy of it through CaptureDraft.
    /// </summary>
    private UserAccessSettings _draft;
    private bool _changed;
    /// <summary>
    /// Once DiscardPending sets this, Edited records nothing and CaptureDraft returns null for the
    /// rest of the view's life.
    /// </summary>
    private bool _closed;
    /// <summary>Set while the editor is filled from an account, so filling is not recorded as an edit.</summary>
    private bool _Suppress;

    /// <summary>
    /// Starts from the settings currently held by UserAccessStore.
    /// </summary>
    public UserManagerParametersView() : this(UserAccessStore.Current)
    {
    }

    internal UserManagerParametersView(UserAccessSettings saved)
    {
        // A null input starts the draft from new default settings.
        _draft = (saved ?? new UserAccessSettings()).Copy();
        InitializeComponent();
        foreach (var permission in Enum.GetValues<UserPermission>())
        {
            // The permission is stored in Tag so that Permission_OnChanged can tell which
            // permission a box stands for.
            var check = new CheckBox { Content = permission.ToString(), Tag = permission, Margin = new Thickness(0, 1, 0, 1) };
            check.Checked += Permission_OnChanged;
            check.Unchecked += Permission_OnChanged;
            PermissionList.Items.Add(check);
        }
        // Suppressed so RequirePassword_OnChanged does not count the initial value as an edit.
        _Suppress = true;
        RequirePasswordCheck.IsChecked = _draft.RequirePassword;
        _Suppress = false;
        // Selects the first account, or none when the list is empty, in which case ShowUser
        // disables the editor.
        ReloadUsers(_draft.Users.FirstOrDefault());
    }

    /// <summary>
    /// Returns the edited settings, or null after the session ends or when nothing was changed.
    /// </summary>
    internal UserAccessSettings? CaptureDraft() => !_closed && _changed ? _draft.Copy() : null;

    /// <summary>会话结束时丢弃尚未保存的改动。</summary>
    internal void DiscardPending()
    {
        _closed = true;
        _changed = false;
    }

    private UserAccount? SelectedUser => UserList.SelectedItem as UserAccount;

    /// <summary>
    /// Clearing the list and setting SelectedItem both fire SelectionChanged. Under _Suppress those
    /// events are ignored, and ShowUser runs once at the end.
    /// </summary>
    private void ReloadUsers(UserAccount? select)
    {
        _Suppress = true;
        UserList.Items.Clear();
        foreach (var user in _draft.Users) UserList.Items.Add(user);
        UserList.SelectedItem = select;
        _Suppress = false;
        ShowUser();
    }

    private void ShowUser()
    {
        var user = SelectedUser;
        _Suppress = true;
        UserEditor.IsEnabled = RemoveUserButton.IsEnabled = user is not null;
        UserNameBox.Text = user?.Name ?? "";
        // A display name equal to the account name is shown as blank; for example, account "user1"
        // with display name "user1" leaves the box empty.
        DisplayNameBox.Text = user is null || user.DisplayName == user.Name ? "" : user.DisplayName;
        // The box is always emptied; the stored password is never shown.
        PasswordBox.Password = "";
        foreach (CheckBox check in PermissionList.Items)
            check.IsChecked = user?.Permissions.Contains((UserPermission)check.Tag) == true;
        _Suppress = false;
    }

    private void Edited()
    {
        if (_closed) return;
        _changed = true;
        // Hides any earlier name error now that a valid edit has gone through.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void RequirePassword_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_Suppress) return;
        _draft.RequirePassword = RequirePasswordCheck.IsChecked == true;
        Edited();
    }

    private void UserList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_Suppress) ShowUser();
    }

    /// <summary>A new account gets the first free name "userN".</summary>
    private void AddUser_OnClick(object sender, RoutedEventArgs e)
    {
        // The search is case-insensitive. For example, with "user1" and "user3" present the new
        // account gets "user2", and an existing "USER1" also blocks "user1".
        int number = 1;
        while (_draft.Users.Any(u => string.Equals(u.Name, "user" + number, StringComparison.OrdinalIgnoreCase))) number++;
        var user = new UserAccount { Name = "user" + number };
        _draft.Users.Add(user);
        Edited();
        ReloadUsers(user);
    }

    private void RemoveUser_OnClick(object sender, RoutedEventArgs e)
    {
        if (SelectedUser is not { } user) return;
        int index = _draft.Users.IndexOf(user);
        _draft.Users.Remove(user);
        Edited();
        // Selects the account that moved into the removed one's place, or the new last account.
        // For example, removing index 2 of 3 selects index 1. When the list becomes empty, Min
        // gives -1, ElementAtOrDefault returns null and the editor is disabled.
        ReloadUsers(_draft.Users.ElementAtOrDefault(Math.Min(index, _draft.Users.Count - 1)));
    }

    /// <summary>An account name must be unique and not blank; a refused name keeps the old one.</summary>
    private void UserField_OnChanged(object sender, TextChangedEventArgs e)
    {
        // Both the name and the display name are written from the boxes together on any change.
        if (_Suppress || SelectedUser is not { } user) return;
        string name = UserNameBox.Text.Trim();
        // A rejected name writes neither field and does not mark the draft changed, so the account
        // keeps its old name until a valid one is typed.
        if (name.Length == 0 || _draft.Users.Any(u => u != user && string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            ErrorText.Text = "账户名不能为空或重复。";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        user.Name = name;
        user.DisplayName = DisplayNameBox.Text.Trim();
        Edited();
        // Refresh makes the list re-read the renamed account's text.
        UserList.Items.Refresh();
    }

    private void SetPassword_OnClick(object sender, RoutedEventArgs e)
    {
        if (SelectedUser is not { } user) return;
        UserPassword.Set(user, PasswordBox.Password);
        // The box is cleared right after the password is stored, so the typed text does not stay
        // on screen.
        PasswordBox.Password = "";
        Edited();
    }

    private void Permission_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_Suppress || SelectedUser is not { } user || sender is not CheckBox { Tag: UserPermission permission } check) return;
        // Removing first and adding only when checked means a checked permission is added once,
        // whether or not it was already present.
        user.Permissions.Remove(permission);
        if (check.IsChecked == true) user.Permissions.Add(permission);
        Edited();
    }
}
