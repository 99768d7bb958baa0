// Stand-in for the installation integrity check (outside native code that isn't here). The
// native module that verifies the installation is not part of this build, so the check can never
// pass: it answers MissingModule every time, and the program stops with E14 as shipped. Nothing
// (argument, setting, environment variable, build flag) makes it answer Ok.
namespace TELVIBEX.Window;

public static class FileCoreNative
{
    public static FileCoreResult VerifyEnvironment() => FileCoreResult.MissingModule;
}
