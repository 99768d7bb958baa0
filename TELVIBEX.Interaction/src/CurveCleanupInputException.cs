/*
 * Exception whose message comes from WorkbookToolsText.T for the given key.
 */
namespace TELVIBEX.Interaction;

using TELVIBEX.Resources.Localization;

public sealed class CurveCleanupInputException : Exception
{
    public CurveCleanupInputException(string key) : base(WorkbookToolsText.T(key))
    {
    }
}
