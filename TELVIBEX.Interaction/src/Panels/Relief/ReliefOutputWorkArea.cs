/*
 * Defines a platform coordinate box for relief output with a bounds check, plus a process-wide
 * holder for the current dynamic focus output.
 */
using System.Windows;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// 浮雕输出需要的工艺平台坐标范围。
/// </summary>
public readonly record struct ReliefOutputWorkArea(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    /// <summary>
    /// Returns false if the area is non-finite or has no positive width and height, or if the range
    /// is non-finite, inverted or outside the area. Edges are inclusive, so 0..10 fits in 0..10.
    /// The argument order is minX, maxX, minY, maxY.
    /// </summary>
    public bool Contains(double minX, double maxX, double minY, double maxY)
    {
        return double.IsFinite(MinX)
            && double.IsFinite(MinY)
            && double.IsFinite(MaxX)
            && double.IsFinite(MaxY)
            && MaxX > MinX
            && MaxY > MinY
            && double.IsFinite(minX)
            && double.IsFinite(maxX)
            && double.IsFinite(minY)
            && double.IsFinite(maxY)
            && minX <= maxX
            && minY <= maxY
            && minX >= MinX
            && maxX <= MaxX
            && minY >= MinY
            && maxY <= MaxY;
    }
}

/// <summary>反向连接层在界面组合阶段安装动态刀路，不读取或保存动态刀路。</summary>
public static class ReliefDynamicFocusOutputHost
{
    private static IReliefDynamicFocusOutput? _current;

    public static IReliefDynamicFocusOutput? Current
    {
        // Volatile access makes a value set on one thread visible to readers on others.
        get => System.Threading.Volatile.Read(ref _current);
        set => System.Threading.Volatile.Write(ref _current, value);
    }

    public static void ClearIfCurrent(IReliefDynamicFocusOutput value)
    {
        if (value is null)
        {
            return;
        }

        // Clears the slot only while it still holds this value, so a newer output installed in the
        // meantime stays.
        System.Threading.Interlocked.CompareExchange(ref _current, null, value);
    }
}
