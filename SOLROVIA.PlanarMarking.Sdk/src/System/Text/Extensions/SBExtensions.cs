using global::System.Text;

namespace System.Text.Extensions;

/// <summary>
///     StringBuilder extension methods.
/// </summary>
internal static class SBExtensions
{
    /// <summary>
    ///     Clears the StringBuilder.
    /// </summary>
    public static void Clear(this StringBuilder value)
    {
        // Length must reach zero first, because setting Capacity below the current Length throws.
        value.Length   = 0;
        value.Capacity = 32;
    }

    public static bool Contains(this StringBuilder value, string c)
    {
        return value.ToString().Contains(c);
    }
}
