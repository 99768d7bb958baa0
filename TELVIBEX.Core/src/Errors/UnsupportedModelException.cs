namespace TELVIBEX.Core.Errors;

/// <summary>Thrown when the connected controller model cannot run the requested feature.</summary>
public class UnsupportedModelException : Exception
{
    public UnsupportedModelException(string message) : base(message) { }
}
