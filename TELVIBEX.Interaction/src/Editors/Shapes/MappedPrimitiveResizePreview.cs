/*
 * Holds a working copy of a primitive's size values and position during a resize. It draws a
 * preview box from them through a Solid3DBoxAction and hands them to PrimitiveSurfaceResize only
 * on Apply. TryCreate returns null when the shape's body has no surface resize bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes;

internal sealed class MappedPrimitiveResizePreview
{
    private readonly Shape _shape;
    private readonly Dictionary<string, double> _sizes;

    internal Pnt Position;

    internal static MappedPrimitiveResizePreview? TryCreate(Shape shape)
    {
        var canResize = SurfaceResizeBindings.Find(shape.Body).Any();

        return canResize
            ? new MappedPrimitiveResizePreview(shape)
            : null;
    }

    /// <summary>
    /// Starts from the shape's current sizes and its body's position.
    /// </summary>
    private MappedPrimitiveResizePreview(Shape shape)
    {
        _shape = shape;
        // Shapes that don't implement IPrimitiveSizeFields start with no sizes, so the indexer
        // getter throws KeyNotFoundException for any name.
        _sizes = (shape as IPrimitiveSizeFields)?.ReadSizes() ?? new Dictionary<string, double>();
        Position = shape.Body.Position;
    }

    internal double this[string name]
    {
        get => _sizes[name];
        set
        {
            // Radius is clamped to at least 0.001, so -2 becomes 0.001. Cone and Cylinder sizes
            // keep their sign, but a magnitude under 0.001 becomes 0.001: -5 stays, and -0.0005
            // becomes 0.001. Other sizes change only when exactly zero.
            if (name == "Radius")
                value = value >= 0.001 ? value : 0.001;
            else if (_shape is Cone or Cylinder)
                value = Math.Abs(value) >= 0.001 ? value : 0.001;
            else if (value == 0.0)
                value = 0.001;
            _sizes[name] = value;
        }
    }

    internal void Update(Solid3DBoxAction action)
    {
        Bnd_Box box;
        // A Box spans from the origin to its three dimensions, and a Sphere is centred on the
        // origin. Any other shape gets a radius-wide footprint rising from z = 0 to Height.
        if (_shape is Box)
        {
            box = new Bnd_Box(
                Pnt.Origin,
                new Pnt(this["DimensionX"], this["DimensionY"], this["DimensionZ"]));
        }
        else
        {
            var radius = this["Radius"];
            box = _shape is Sphere
                ? new Bnd_Box(new Pnt(-radius, -radius, -radius), new Pnt(radius, radius, radius))
                : new Bnd_Box(new Pnt(-radius, -radius, 0), new Pnt(radius, radius, this["Height"]));
        }

        // The box is placed with the body's rotation and the preview Position, not the body's own
        // position.
        action.SetBoxGeometry(box, new Trsf(_shape.Body.Rotation, Position.ToVec()));
    }

    internal void Apply()
    {
        // Nothing reaches the shape until this call.
        PrimitiveSurfaceResize.Apply(_shape, _sizes, Position);
    }
}
