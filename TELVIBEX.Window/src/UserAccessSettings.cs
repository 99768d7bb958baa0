using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Window;

/// <summary>
/// The operator accounts and whether signing in is required. Without it, access control is off
/// and every permission is granted.
/// </summary>
public sealed class UserAccessSettings
{
    public bool RequirePassword { get; set; }
    public List<UserAccount> Users { get; set; } = [];

    public UserAccessSettings Copy() => new()
    {
        RequirePassword = RequirePassword,
        Users = Users.Select(user => user.Copy()).ToList(),
    };
}
