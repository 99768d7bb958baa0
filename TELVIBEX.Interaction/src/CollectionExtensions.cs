namespace TELVIBEX.Interaction;

/// <summary>
/// The collection helpers the tools and editors use on their handle and HUD arrays.
/// </summary>
internal static class CollectionExtensions
{
    /// <summary>
    /// Runs the action on each item, in order.
    /// </summary>
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
            action(item);
    }

    /// <summary>
    /// Sets every element of the array to the value.
    /// </summary>
    public static void Fill<T>(this T[] array, T value)
    {
        Array.Fill(array, value);
    }
}
