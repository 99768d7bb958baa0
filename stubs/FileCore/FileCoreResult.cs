// Stand-in for the result codes of the installation integrity check (outside native code that
// isn't here). Only the codes the program reads.
namespace TELVIBEX.Window;

public enum FileCoreResult
{
    Ok,
    MissingModule,
}
