/*
 * Remembers the inputs of the last inserted spiral (centre, radii, pitch range, loop counts and
 * flags) in local settings under SettingsKey and turns them back into new Spiral shapes. FromShape
 * captures a shape together with its centre, and Load falls back to the built-in initial values
 * when nothing is stored. CreateForPoint and CreateForOutline pass these values to
 * Spiral.CreateFromDefaults. Validate guards both writing and reading: it checks ranges first,
 * then asks a generated spiral to validate itself, so stored values that could not produce a
 * spiral are rejected.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes.Primitives;
using static TELVIBEX.Core.Shapes.Primitives.Spiral;

namespace TELVIBEX.Core;

[SerializeType]
public sealed class SpiralDefaults : BaseObject
{
    public const string SettingsKey = "SOLROVIA.SpiralDefaults";

    /// <summary>Last inserted centre.</summary>
    [SerializeMember]
    public double CenterX { get; set; }

    [SerializeMember]
    public double CenterY { get; set; }

    // These are the generator inputs, not the current Shape's mutable fields.
    [SerializeMember]
    public double RadiusX { get; set; } = 5;

    [SerializeMember]
    public double RadiusY { get; set; } = 5;

    [SerializeMember]
    public double MinRadius { get; set; }

    [SerializeMember]
    public double MinPitch { get; set; } = 0.5;

    [SerializeMember]
    public double MaxPitch { get; set; } = 0.5;

    [SerializeMember]
    public PitchMode Mode { get; set; }

    [SerializeMember]
    public double PitchIncrement { get; set; } = 0.01;

    [SerializeMember]
    public int OuterLoops { get; set; } = 1;

    [SerializeMember]
    public int InnerLoops { get; set; } = 1;

    [SerializeMember]
    public MachiningDir Direction { get; set; } = MachiningDir.InnerToOuter;

    [SerializeMember]
    public bool CounterClockwise { get; set; } = true;

    [SerializeMember]
    public bool EqualRadius { get; set; } = true;

    [SerializeMember]
    public bool FixedPitch { get; set; }

    [SerializeMember]
    public bool OuterCircle { get; set; }

    [SerializeMember]
    public bool InnerCircle { get; set; }

    [SerializeMember]
    public bool DoubleSpiral { get; set; }

    [SerializeMember]
    public DoubleStartMode DoubleStart { get; set; }

    internal static SpiralDefaults FromShape(Spiral shape, double x, double y)
    {
        // The centre is passed in separately and is not read from the shape.
        return new SpiralDefaults
        {
            CenterX = x,
            CenterY = y,
            RadiusX = shape.RadiusX,
            RadiusY = shape.RadiusY,
            MinRadius = shape.MinRadius,
            MinPitch = shape.MinPitch,
            MaxPitch = shape.MaxPitch,
            PitchIncrement = shape.PitchIncrement,
            OuterLoops = shape.OuterLoops,
            InnerLoops = shape.InnerLoops,
            Mode = shape.Mode,
            Direction = shape.Direction,
            CounterClockwise = shape.CounterClockwise,
            EqualRadius = shape.EqualRadius,
            FixedPitch = shape.FixedPitch,
            OuterCircle = shape.OuterCircle,
            InnerCircle = shape.InnerCircle,
            DoubleSpiral = shape.DoubleSpiral,
            DoubleStart = shape.DoubleStart
        };
    }

    internal static SpiralDefaults? LoadStored(CoreContext? context)
    {
        return context?.LoadLocalSettings<SpiralDefaults>(SettingsKey);
    }

    /// <summary>
    /// Unlike LoadStored, this never returns null for a missing record: it yields a fresh instance
    /// with the initial values (radius 5, pitch 0.5, one inner and one outer loop).
    /// </summary>
    public static SpiralDefaults Load(CoreContext context)
    {
        return LoadStored(context) ?? new SpiralDefaults();
    }

    public Spiral CreateForPoint()
    {
        // Uses RadiusX for both radii and forces equal radius, so RadiusY is ignored when
        // inserting at a point.
        return Spiral.CreateFromDefaults(this, RadiusX, RadiusX, true);
    }

    internal Spiral CreateForOutline(double radiusX, double radiusY)
    {
        // Equal radius is kept only when the setting is on and the outline radii match exactly: 4
        // and 4 give true, while 4 and 6 give false even with EqualRadius set.
        return Spiral.CreateFromDefaults(this, radiusX, radiusY, EqualRadius && radiusX.Equals(radiusY));
    }

    internal void Validate()
    {
        // MinRadius is compared only with RadiusX. With EqualRadius set, RadiusY must equal
        // RadiusX exactly, so RadiusX 5 with RadiusY 3 throws. The initial values pass: radii 5
        // and 5, MinRadius 0, both pitches 0.5.
        if (!double.IsFinite(CenterX) ||
            !double.IsFinite(CenterY) ||
            !double.IsFinite(RadiusX) || RadiusX < 0.01 ||
            !double.IsFinite(RadiusY) || RadiusY < 0.01 ||
            !double.IsFinite(MinRadius) || MinRadius < 0 || MinRadius >= RadiusX ||
            !double.IsFinite(MinPitch) || MinPitch < 0.01 ||
            !double.IsFinite(MaxPitch) || MaxPitch < 0.01 ||
            !double.IsFinite(PitchIncrement) || PitchIncrement < 0 ||
            OuterLoops < 1 ||
            InnerLoops < 1 ||
            !Enum.IsDefined(Mode) ||
            !Enum.IsDefined(Direction) ||
            !Enum.IsDefined(DoubleStart) ||
            (EqualRadius && RadiusX != RadiusY))
        {
            throw new ArgumentException("Invalid spiral defaults.");
        }

        // Serialization must reject the same mode/radius combination that cannot be
        // generated. Exercise Shape's validator rather than duplicating its rules.
        Spiral.CreateFromDefaults(this, RadiusX, RadiusY, EqualRadius).ValidateGeneration();
    }

    public override void OnBeginSerializing(SerializationContext context)
    {
        // Validating on both write and read keeps a bad record from being stored and from
        // surviving a load.
        Validate();
        base.OnBeginSerializing(context);
    }

    public override void OnDeserialized(SerializationContext context)
    {
        Validate();
        base.OnDeserialized(context);
    }
}
