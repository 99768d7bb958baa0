namespace TELVIBEX.Common;

/// <summary>
/// The access state of the signed-in user as the whole program sees it. The session that signs
/// users in applies each change here; panels and commands ask HasPermission and refresh on
/// Changed (which may be raised on any thread).
/// </summary>
public static class UserAccessRuntime
{
    private static readonly object _Gate = new();
    private static string _CurrentUserName = string.Empty;
    private static HashSet<UserPermission>? _Granted;

    /// <summary>
    /// Raised after the user or the user's permissions changed.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// The signed-in user's name; empty when nobody is signed in.
    /// </summary>
    public static string CurrentUserName
    {
        get { lock (_Gate) return _CurrentUserName; }
    }

    /// <summary>
    /// True when the permission is granted. While access control is off (no permission set was
    /// applied, or null was applied) every permission is granted.
    /// </summary>
    public static bool HasPermission(UserPermission permission)
    {
        lock (_Gate)
            return _Granted == null || _Granted.Contains(permission);
    }

    /// <summary>
    /// Makes the user and the granted permissions current and raises Changed. Null permissions
    /// turn access control off; an empty set grants nothing.
    /// </summary>
    public static void Apply(string? userName, IEnumerable<UserPermission>? permissions)
    {
        lock (_Gate)
        {
            _CurrentUserName = userName ?? string.Empty;
            _Granted = permissions == null ? null : new HashSet<UserPermission>(permissions);
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
