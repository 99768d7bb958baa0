using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Common;

/// <summary>
/// An RGB colour with float channels in 0..1, as the model stores it (layers, pens, workspace
/// colours). Conversions to WPF and OpenCascade colours live with their callers.
/// </summary>
[SerializeType]
public struct Color : IEquatable<Color>
{
    public Color(float r, float g, float b)
    {
        Red = r;
        Green = g;
        Blue = b;
    }

    [SerializeMember(SortKey = 0)]
    public float Red { get; private set; }

    [SerializeMember(SortKey = 1)]
    public float Green { get; private set; }

    [SerializeMember(SortKey = 2)]
    public float Blue { get; private set; }

    public static Color Black => new(0f, 0f, 0f);

    public bool Equals(Color other) =>
        Red.Equals(other.Red) && Green.Equals(other.Green) && Blue.Equals(other.Blue);

    public override bool Equals(object? obj) => obj is Color other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Red, Green, Blue);

    public static bool operator ==(Color left, Color right) => left.Equals(right);

    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"({Red}, {Green}, {Blue})");
}
