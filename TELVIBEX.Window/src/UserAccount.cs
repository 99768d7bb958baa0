using System.Collections.Generic;
using TELVIBEX.Common;

namespace TELVIBEX.Window;

/// <summary>
/// An operator account: its name, the salted hash of its password (UserPassword) and the
/// permissions it is granted.
/// </summary>
public sealed class UserAccount
{
    public string Name { get; set; } = "";

    private string? _DisplayName;

    /// <summary>
    /// The name shown in the login list; the account name when none is set.
    /// </summary>
    public string DisplayName
    {
        get => string.IsNullOrWhiteSpace(_DisplayName) ? Name : _DisplayName;
        set => _DisplayName = value;
    }

    public string PasswordSalt { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public List<UserPermission> Permissions { get; set; } = [];

    public UserAccount Copy() => new()
    {
        Name = Name,
        _DisplayName = _DisplayName,
        PasswordSalt = PasswordSalt,
        PasswordHash = PasswordHash,
        Permissions = [.. Permissions],
    };
}
