namespace TELVIBEX.Interaction.Visual;

public static class HintStyleExtensions
{
    /// <summary>
    /// True when every bit of flag is set in style.
    /// </summary>
    public static bool Has(this HintStyle style, HintStyle flag) => (style & flag) == flag;
}
