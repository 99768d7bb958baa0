namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>Opaque identity for a workspace entity.</summary>
public readonly struct EntityId : IEquatable<EntityId>
{
    /// <summary>Initializes an identity from a non-empty GUID.</summary>
    public EntityId(Guid value)
    {
        // Guid.Empty is reserved as the unassigned marker tested by IsValid, so only
        // default(EntityId) can hold it.
        if (value == Guid.Empty) throw new ArgumentException("The identifier must be non-empty.", nameof(value));
        Value = value;
    }

    /// <summary>Gets the underlying GUID.</summary>
    public Guid Value { get; }
    /// <summary>Gets whether this identity is assigned.</summary>
    public bool IsValid => Value != Guid.Empty;

    /// <inheritdoc />
    public bool Equals(EntityId other) => Value.Equals(other.Value);
    /// <inheritdoc />
    public override int GetHashCode() => Value.GetHashCode();
    /// <inheritdoc />
    public override string ToString() => Value.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
    internal static EntityId New() => new(Guid.NewGuid());
}

/// <summary>Canonical finite Unicode name that is invariant to caller mutation.</summary>
public readonly struct EntityName : IEquatable<EntityName>
{
    private readonly string? _value;

    /// <summary>Initializes a name after Unicode normalization and validation.</summary>
    public EntityName(string value)
    {
        // Normalize throws on null or empty input, so _value has at least one char when the edge
        // checks below index it.
        _value = UnicodeRules.Normalize(value, 128, false, nameof(value));
        // This check runs on the NFC form, and only the first and last chars are tested. Interior
        // spaces are allowed. Line breaks are already rejected because allowLineBreaks is false.
        if (char.IsWhiteSpace(_value[0]) || char.IsWhiteSpace(_value[^1])) throw new ArgumentException("Leading or trailing whitespace is not allowed.", nameof(value));
    }

    /// <summary>Gets the canonical name; invalid defaults return an empty string.</summary>
    public string Value => _value ?? string.Empty;
    /// <summary>Gets whether this name is valid.</summary>
    public bool IsValid => _value is not null;
    /// <inheritdoc />
    public bool Equals(EntityName other) => StringComparer.Ordinal.Equals(Value, other.Value);
    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    /// <inheritdoc />
    public override string ToString() => Value;
}

/// <summary>Canonical finite Unicode text content without control characters.</summary>
public readonly struct TextContent : IEquatable<TextContent>
{
    private readonly string? _value;

    /// <summary>Initializes content after Unicode normalization and validation.</summary>
    public TextContent(string value) => _value = UnicodeRules.Normalize(value, 4096, true, nameof(value));

    /// <summary>Gets the canonical content; invalid defaults return an empty string.</summary>
    public string Value => _value ?? string.Empty;
    /// <summary>Gets whether this content is valid.</summary>
    public bool IsValid => _value is not null;
    /// <inheritdoc />
    public bool Equals(TextContent other) => StringComparer.Ordinal.Equals(Value, other.Value);
    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    /// <inheritdoc />
    public override string ToString() => Value;
}

/// <summary>Zero-based pen profile index in the closed 256-profile domain.</summary>
public readonly struct PenProfileIndex : IEquatable<PenProfileIndex>
{
    /// <summary>Initializes an index from zero through 255.</summary>
    public PenProfileIndex(int value)
    {
        // The 0 through 255 range matches the 256-slot pen array kept in the workspace state.
        if (value is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(value));
        Value = value;
    }

    /// <summary>Gets the zero-based index.</summary>
    public int Value { get; }
    /// <inheritdoc />
    public bool Equals(PenProfileIndex other) => Value == other.Value;
    /// <inheritdoc />
    public override int GetHashCode() => Value;
    /// <inheritdoc />
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Canonical finite Unicode pen profile name.</summary>
public readonly struct PenProfileName : IEquatable<PenProfileName>
{
    private readonly string? _value;

    /// <summary>Initializes a profile name after Unicode normalization and validation.</summary>
    public PenProfileName(string value)
    {
        _value = UnicodeRules.Normalize(value, 128, false, nameof(value));
        if (char.IsWhiteSpace(_value[0]) || char.IsWhiteSpace(_value[^1])) throw new ArgumentException("Leading or trailing whitespace is not allowed.", nameof(value));
    }

    /// <summary>Gets the canonical name; invalid defaults return an empty string.</summary>
    public string Value => _value ?? string.Empty;
    /// <summary>Gets whether this name is valid.</summary>
    public bool IsValid => _value is not null;
    /// <inheritdoc />
    public bool Equals(PenProfileName other) => StringComparer.Ordinal.Equals(Value, other.Value);
    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    /// <inheritdoc />
    public override string ToString() => Value;
}

/// <summary>Decimal counter formatting and overflow-checked advancement rule.</summary>
public sealed class DecimalTextSequenceDefinition
{
    /// <summary>Initializes a counter definition without treating the text as a path.</summary>
    public DecimalTextSequenceDefinition(string prefix, string suffix, long startValue, long step, int width)
    {
        // Prefix and suffix may be empty, unlike names, but line breaks are rejected.
        Prefix = UnicodeRules.NormalizeOptional(prefix, 4096, false, nameof(prefix));
        Suffix = UnicodeRules.NormalizeOptional(suffix, 4096, false, nameof(suffix));
        // A zero step would repeat the same text forever. A negative step counts down.
        if (step == 0) throw new ArgumentOutOfRangeException(nameof(step), "The decimal sequence step must be non-zero.");
        // Width is a minimum number of digits, not a cap. 20 covers the 19 digits of
        // long.MaxValue.
        if (width is < 1 or > 20) throw new ArgumentOutOfRangeException(nameof(width));
        StartValue = startValue;
        Step = step;
        Width = width;
    }

    /// <summary>Gets the constant prefix.</summary>
    public string Prefix { get; }
    /// <summary>Gets the constant suffix.</summary>
    public string Suffix { get; }
    /// <summary>Gets the first decimal value.</summary>
    public long StartValue { get; }
    /// <summary>Gets the non-zero decimal step.</summary>
    public long Step { get; }
    /// <summary>Gets the fixed decimal width.</summary>
    public int Width { get; }

    internal TextContent Format(long value)
    {
        // With width 4, the value 42 formats as "0042" and -7 as "-0007". The value 12345 with
        // width 3 keeps all five digits.
        var number = value.ToString("D" + Width.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
        // TextContent validates again. A long prefix plus a long suffix can pass here yet exceed
        // 4096 scalars together, and that throws ArgumentException.
        return new TextContent(Prefix + number + Suffix);
    }
}

/// <summary>Finite two-dimensional workspace coordinate in millimeters.</summary>
public readonly struct Point2 : IEquatable<Point2>
{
    /// <summary>Initializes a coordinate within the workspace numeric domain.</summary>
    public Point2(double x, double y)
    {
        // Each axis must be finite and within ±1,000,000 mm, bounds included.
        NumericRules.RequireCoordinate(x, nameof(x));
        NumericRules.RequireCoordinate(y, nameof(y));
        X = x;
        Y = y;
    }

    /// <summary>Gets the X coordinate.</summary>
    public double X { get; }
    /// <summary>Gets the Y coordinate.</summary>
    public double Y { get; }
    /// <inheritdoc />
    public bool Equals(Point2 other) => X.Equals(other.X) && Y.Equals(other.Y);
    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(X, Y);
    internal static Point2 Unchecked(double x, double y) => new(x, y);
}

/// <summary>Finite three-dimensional workspace coordinate retained by two-dimensional entities.</summary>
public readonly struct Point3 : IEquatable<Point3>
{
    /// <summary>Initializes a finite workspace coordinate.</summary>
    public Point3(double x, double y, double z)
    {
        // Z follows the same domain as X and Y.
        NumericRules.RequireCoordinate(x, nameof(x));
        NumericRules.RequireCoordinate(y, nameof(y));
        NumericRules.RequireCoordinate(z, nameof(z));
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>Gets the X coordinate.</summary>
    public double X { get; }
    /// <summary>Gets the Y coordinate.</summary>
    public double Y { get; }
    /// <summary>Gets the Z coordinate.</summary>
    public double Z { get; }
    /// <inheritdoc />
    public bool Equals(Point3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}

/// <summary>Axis-aligned bounds in millimeters.</summary>
public readonly struct EntityBounds : IEquatable<EntityBounds>
{
    /// <summary>Initializes an ordered axis-aligned box.</summary>
    public EntityBounds(Point2 minimum, Point2 maximum)
    {
        // Equal minimum and maximum are allowed, which gives a zero-width or zero-height box.
        if (minimum.X > maximum.X || minimum.Y > maximum.Y) throw new ArgumentException("Minimum coordinates must not exceed maximum coordinates.");
        Minimum = minimum;
        Maximum = maximum;
    }

    /// <summary>Gets the minimum point.</summary>
    public Point2 Minimum { get; }
    /// <summary>Gets the maximum point.</summary>
    public Point2 Maximum { get; }
    /// <inheritdoc />
    public bool Equals(EntityBounds other) => Minimum.Equals(other.Minimum) && Maximum.Equals(other.Maximum);
    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Minimum, Maximum);
}
