/*
 * Fluent helpers that chain selection filters into AND or OR composites, so callers can write
 * a.Or(b, c) instead of building the array.
 */
namespace TELVIBEX.Interaction;

public static class SelectionFilterExtensions
{
    /// <summary>
    /// 创建 OR 组合过滤器
    /// </summary>
    public static ISelectionFilter Or(this ISelectionFilter filter, params ISelectionFilter[] others)
    {
        // The receiver goes first and the others follow in order, so a.Or(b, c) builds the array
        // [a, b, c].
        var all = new ISelectionFilter[others.Length + 1];
        all[0] = filter;
        others.CopyTo(all, 1);
        return new OrSelectionFilter(all);
    }

    /// <summary>
    /// 创建 AND 组合过滤器
    /// </summary>
    public static ISelectionFilter And(this ISelectionFilter filter, params ISelectionFilter[] others)
    {
        var all = new ISelectionFilter[others.Length + 1];
        all[0] = filter;
        others.CopyTo(all, 1);
        return new AndSelectionFilter(all);
    }
}
