/*
 * Checks that the native environment verification returns a result other than FileCoreResult.Ok.
 */
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class FileCoreTests
{
    [Fact]
    public void IntegrityCheckStandInNeverPasses()
    {
        Assert.NotEqual(FileCoreResult.Ok, FileCoreNative.VerifyEnvironment());
    }
}
