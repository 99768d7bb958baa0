using System.Collections;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Read-only list of hatch segments stored as a flat array of
/// x0, y0, x1, y1 values per segment.
/// </summary>
public sealed class FlatHatchSegments : IReadOnlyList<Pnt2d[]>
{
    private readonly double[] _flat;

    /// <summary>
    /// A null array becomes empty. The array is kept, not copied, so later writes by the caller
    /// show through here and through Flat.
    /// </summary>
    public FlatHatchSegments(double[] flat)
    {
        _flat = flat ?? Array.Empty<double>();
    }

    public double[] Flat => _flat;

    /// <summary>
    /// Trailing values short of four are ignored; for example, 10 values give 2 segments.
    /// </summary>
    public int Count => _flat.Length / 4;

    public Pnt2d[] this[int index]
    {
        get
        {
            // Index 2 reads values 8 to 11. Each access allocates a new two-point array.
            int offset = index * 4;
            return new[]
            {
                new Pnt2d(_flat[offset], _flat[offset + 1]),
                new Pnt2d(_flat[offset + 2], _flat[offset + 3])
            };
        }
    }

    public IEnumerator<Pnt2d[]> GetEnumerator()
    {
        for (int i = 0, n = Count; i < n; i++)
            yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
