/*
 * Exercises the process-wide UserSession against the two password-protected accounts built by
 * Accounts. The tests cover sign-in, permission checks, the lease RequirePermission returns,
 * re-initializing with changed accounts and the no-password mode. Dispose re-initializes the
 * session with empty settings, so one test's sign-in does not carry into the next. The last test
 * saves accounts through UserAccessStore's prepare and complete steps and reads them back.
 */
using TELVIBEX.Common;
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

// UserSession and UserAccessRuntime are process-wide: these tests run one after another.
[Collection("UserAccess")]
public class UserSessionTests : IDisposable
{
    private static UserAccessSettings Accounts()
    {
        var operatorAccount = new UserAccount { Name = "operator", Permissions = [UserPermission.Draw, UserPermission.Edit] };
        // The password is set on the account itself; the store test later shows that Verify on a
        // read-back account is case-sensitive.
        UserPassword.Set(operatorAccount, "1234");
        var admin = new UserAccount { Name = "admin", Permissions = [UserPermission.Draw, UserPermission.ExecuteMarking] };
        UserPassword.Set(admin, "secret");
        return new UserAccessSettings { RequirePassword = true, Users = [operatorAccount, admin] };
    }

    public void Dispose() => UserSession.Initialize(new UserAccessSettings());

    [Fact]
    public void AnOperatorWithoutThePermissionIsRefused()
    {
        UserSession.Initialize(Accounts());
        // With RequirePassword on, nobody is signed in right after Initialize, so even Draw is
        // refused.
        Assert.False(UserSession.HasPermission(UserPermission.Draw));
        Assert.True(UserSession.SignIn("operator", "1234"));
        Assert.Equal("operator", UserSession.CurrentUser?.Name);
        Assert.True(UserSession.HasPermission(UserPermission.Draw));
        Assert.False(UserSession.HasPermission(UserPermission.ExecuteMarking));
        Assert.Throws<UnauthorizedAccessException>(() =>
            UserSession.RequirePermission(UserPermission.ExecuteMarking, "mark"));
    }

    [Fact]
    public void AWrongPasswordSignsNobodyIn()
    {
        UserSession.Initialize(Accounts());
        Assert.False(UserSession.SignIn("admin", "1234"));
        Assert.Null(UserSession.CurrentUser);
        Assert.False(UserSession.HasPermission(UserPermission.ExecuteMarking));
    }

    [Fact]
    public void TheOperatorCannotChangeWhileAnOperationHoldsThePermission()
    {
        UserSession.Initialize(Accounts());
        Assert.True(UserSession.SignIn("admin", "secret"));
        // The returned lease holds the permission until it is disposed, and while it is held a
        // sign-in throws.
        var lease = UserSession.RequirePermission(UserPermission.ExecuteMarking, "preview");
        Assert.Throws<InvalidOperationException>(() => UserSession.SignIn("operator", "1234"));
        lease.Dispose();
        Assert.True(UserSession.SignIn("operator", "1234"));
    }

    [Fact]
    public void NewAccountsKeepTheSignedInOperatorWithTheNewPermissions()
    {
        var settings = Accounts();
        UserSession.Initialize(settings);
        Assert.True(UserSession.SignIn("operator", "1234"));
        // The same settings object is edited and passed again, so Initialize has to match the
        // signed-in operator by account to keep or drop the session.
        settings.Users[0].Permissions.Add(UserPermission.ExecuteMarking);
        UserSession.Initialize(settings);
        Assert.True(UserSession.HasPermission(UserPermission.ExecuteMarking));
        settings.Users.RemoveAt(0);
        UserSession.Initialize(settings);
        Assert.Null(UserSession.CurrentUser);
        Assert.False(UserSession.HasPermission(UserPermission.Draw));
    }

    [Fact]
    public void WithoutSigningInEveryPermissionIsGranted()
    {
        var settings = Accounts();
        settings.RequirePassword = false;
        UserSession.Initialize(settings);
        Assert.True(UserSession.HasPermission(UserPermission.ExecuteMarking));
    }

    [Fact]
    public void SavedAccountsAreReadBackAndDuplicateNamesRefused()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            UserAccessStore.Configure(folder);
            var draft = Accounts();
            // This name differs from an existing one only in case, and PrepareSave refuses the
            // list as a duplicate.
            draft.Users.Add(new UserAccount { Name = "Operator" });
            Assert.Throws<InvalidOperationException>(() => UserAccessStore.PrepareSave(draft));
            draft.Users.RemoveAt(2);
            // PrepareSave returns the files to write as path and bytes; the test writes them
            // itself before CompletePreparedSave finishes the save.
            var (_, files) = UserAccessStore.PrepareSave(draft);
            foreach (var file in files)
                File.WriteAllBytes(file.Key, file.Value);
            UserAccessStore.CompletePreparedSave();

            // Configuring the same folder again reads the saved accounts back.
            var read = UserAccessStore.Configure(folder);
            Assert.True(read.RequirePassword);
            // Users[1] is the admin account, whose permissions and password both survive the round
            // trip.
            Assert.Equal([UserPermission.Draw, UserPermission.ExecuteMarking], read.Users[1].Permissions);
            Assert.True(UserPassword.Verify(read.Users[1], "secret"));
            Assert.False(UserPassword.Verify(read.Users[1], "Secret"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
