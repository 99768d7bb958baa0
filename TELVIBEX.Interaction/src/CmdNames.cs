namespace TELVIBEX.Interaction;

/// <summary>The names of the commands that carry a <see cref="CommandMethodAttribute"/>.</summary>
public static class CmdNames
{
    public const string Connector = "Connector";
}
