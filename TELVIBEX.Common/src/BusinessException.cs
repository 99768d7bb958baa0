namespace TELVIBEX.Common;

/// <summary>
/// A value or request the user gave that the program's rules refuse (an out-of-range setting, for
/// example). The message is written for the user; a binding that validates on exceptions shows it
/// at the field.
/// </summary>
public class BusinessException : Exception
{
    public BusinessException(string message)
        : base(message)
    {
    }
}
