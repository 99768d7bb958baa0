using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Window;
using Tr = TELVIBEX.Resources.Localization.Tr;

/// <summary>
/// The signed-in operator. The program asks it before each guarded operation; it applies the
/// operator's permissions to UserAccessRuntime, which panels and commands read. While signing in
/// is not required, access control is off and every permission is granted.
/// </summary>
public static class UserSession
{
    private static readonly object Sync = new();
    private static UserAccessSettings _settings = new();
    private static readonly List<PermissionLease> _leases = [];

    public static UserAccount? CurrentUser { get; private set; }

    public static bool RequirePassword
    {
        get { lock (Sync) return _settings.RequirePassword; }
    }

    /// <summary>
    /// Takes the accounts in force. The signed-in operator stays signed in if the account is still
    /// there, with its new permissions; otherwise nobody is signed in.
    /// </summary>
    public static void Initialize(UserAccessSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (Sync)
        {
            _settings = settings.Copy();
            CurrentUser = _settings.RequirePassword && CurrentUser is { } user
                ? _FindUser(user.Name)
                : null;
            _Apply();
        }
    }

    /// <summary>
    /// Signs the operator in when the password matches. Refused while an operation holds the
    /// current operator's permission.
    /// </summary>
    public static bool SignIn(string userName, string password)
    {
        lock (Sync)
        {
            if (_leases.Count > 0)
                throw new InvalidOperationException(
                    $"{Tr.T("UserAccess_OperationRunning")}: {_leases[0].Operation}");
            var user = _FindUser(userName);
            if (user is null || !UserPassword.Verify(user, password))
                return false;
            CurrentUser = user;
            _Apply();
            return true;
        }
    }

    private static UserAccount? _FindUser(string? name) =>
        _settings.Users.FirstOrDefault(user =>
            string.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase));

    private static void _Apply()
    {
        if (!_settings.RequirePassword)
            UserAccessRuntime.Apply(null, null);
        else
            UserAccessRuntime.Apply(CurrentUser?.Name, CurrentUser?.Permissions ?? []);
    }

    public static bool HasPermission(UserPermission permission) =>
        UserAccessRuntime.HasPermission(permission);

    /// <summary>
    /// True when the operator may go on. Without the permission, a sign-in is offered (when
    /// signing in is required); an operator still without it is told so and refused.
    /// </summary>
    public static bool EnsurePermission(UserPermission permission, System.Windows.Window? owner)
    {
        if (HasPermission(permission))
            return true;
        if (RequirePassword)
        {
            List<UserAccount> users;
            lock (Sync)
                users = _settings.Users.Select(user => user.Copy()).ToList();
            var login = new LoginDialog(users);
            if (owner is { IsLoaded: true })
                login.Owner = owner;
            if (login.ShowDialog() == true && SignIn(login.UserName, login.Password) &&
                HasPermission(permission))
                return true;
        }
        if (owner is null)
            System.Windows.MessageBox.Show(Tr.T("UserAccess_NoPermission"), Tr.T("UserAccess_Title"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        else
            System.Windows.MessageBox.Show(owner, Tr.T("UserAccess_NoPermission"), Tr.T("UserAccess_Title"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// For an operation that runs on after the check: refused without the permission, and the
    /// operator stays signed in until the returned lease is disposed.
    /// </summary>
    public static IDisposable RequirePermission(UserPermission permission, string operation)
    {
        lock (Sync)
        {
            if (!HasPermission(permission))
                throw new UnauthorizedAccessException($"{Tr.T("UserAccess_NoPermission")} ({operation})");
            var lease = new PermissionLease(operation);
            _leases.Add(lease);
            return lease;
        }
    }

    private sealed class PermissionLease(string operation) : IDisposable
    {
        public string Operation { get; } = operation;

        public void Dispose()
        {
            lock (Sync)
                _leases.Remove(this);
        }
    }
}
