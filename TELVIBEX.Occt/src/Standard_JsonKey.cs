/*
 * JSON key kinds are numbered 0 to 7, with None at 0 as the default.
 */
namespace TELVIBEX.Occt;

public enum Standard_JsonKey : int
{
    None,
    OpenChild,
    CloseChild,
    OpenContainer,
    CloseContainer,
    Quote,
    SeparatorKeyToValue,
    SeparatorValueToValue,
}
