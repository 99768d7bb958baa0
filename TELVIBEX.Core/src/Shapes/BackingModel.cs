using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

internal static class BackingModelDefaults
{
    // A fresh model is intentionally identical to CylinderModel's explicit
    // dimensions. Any serialized or edited value makes this comparison fail.
    internal static bool IsPlaceholder(BackingModel? model)
    {
        // Null counts as a placeholder, as does any model equal to a default CylinderModel.
        return model == null || EngravingConfig.ThreeDModelsEqual(model, new CylinderModel());
    }

    /// <summary>
    /// Resizes only the five listed kinds, setting Radius and, for cone and half-pipe, AxialLength
    /// from the artwork bounds. Empty artwork leaves the model unchanged.
    /// </summary>
    internal static void Fit(BackingModel model, Shape2D source)
    {
        if (!(model is CylinderModel or SphereModel or BowlModel or HalfPipeModel or ConeModel))
        {
            return;
        }

        using TopoDS_Shape artwork = PlanarArtwork(source);
        using Bnd_Box bounds = new();
        BRepBndLib.AddOptimal(artwork, bounds, false, false);
        // No tolerance gap is added, so the box is the artwork's own extent.
        bounds.SetGap(0);
        if (bounds.IsVoid())
        {
            return;
        }

        double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
        bounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
        // Only X and Y feed the fit, so Z is not checked.
        if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY))
        {
            throw new InvalidOperationException("Artwork bounds are not finite.");
        }

        // CenterX and CenterY shift the body from the artwork's box center, so the fit covers the
        // artwork as seen from that offset center.
        double centerX = (minX + maxX) / 2 + model.CenterX;
        double centerY = (minY + maxY) / 2 + model.CenterY;
        double cos = Math.Cos(model.Rotation * Math.PI / 180);
        double sin = Math.Sin(model.Rotation * Math.PI / 180);
        double axial = 0, cross = 0, radial = 0;
        // Measures the four box corners against the offset, rotated center. Axial is along the
        // rotated axis, cross is perpendicular to it, radial is the corner distance. Example: box
        // 0..20 by 0..10, no offset or rotation: axial 10, cross 5, radial about 11.18. That gives
        // cylinder radius 10.5, half-pipe 5.35 by 21 long, sphere about 11.74, cone 21 by 42 long.
        foreach (double x in new[] { minX, maxX })
        {
            foreach (double y in new[] { minY, maxY })
            {
                double dx = x - centerX;
                double dy = y - centerY;
                axial = Math.Max(axial, Math.Abs(cos * dx + sin * dy));
                cross = Math.Max(cross, Math.Abs(-sin * dx + cos * dy));
                radial = Math.Max(radial, Math.Sqrt(dx * dx + dy * dy));
            }
        }

        // Five percent leaves numerical margin in the shared half-space set
        // while the artwork extrusion masks any overpaint back to exact XY.
        model.Radius = model switch
        {
            CylinderModel => Math.Max(.001, axial * 1.05),
            HalfPipeModel => Math.Max(.101, cross * 1.05 + 0.1),
            BowlModel bowl => Math.Max(.001, radial * 1.05 + bowl.Thickness),
            SphereModel => Math.Max(.001, radial * 1.05),
            ConeModel => Math.Max(.001, cross * 4 * 1.05),
            _ => model.Radius,
        };
        if (model is ConeModel cone)
        {
            cone.AxialLength = Math.Max(.001, axial * 4 * 1.05);
        }
        // The half-pipe radius floor .101 equals the 0.1 addend plus the .001 floor the other
        // kinds use.
        if (model is HalfPipeModel halfPipe)
        {
            halfPipe.AxialLength = Math.Max(.001, axial * 2 * 1.05);
        }
    }

    private static TopoDS_Shape PlanarArtwork(Shape2D source)
    {
        if (source == null)
        {
            throw new InvalidOperationException("Artwork is unavailable.");
        }

        using TopLoc_Location identity = new();
        // The display BRep is reused only when Enable3D is already off and that shape is empty or
        // a face-less drawing at Z = 0, within 1e-6. Anything else goes through the paths below.
        if (source is IEngravable original && (original.Engraving is { Enable3D: false } config))
        {
            TopoDS_Shape display = source.GetBRep();
            if (display == null || display.IsNull())
            {
                throw new InvalidOperationException("Artwork could not be built.");
            }
            // Text, HatchFill and come other shapes must recreate a private
            // representation for Enable3D, while their normal BRep can remain
            // the measured planar artwork. Accept that cached display shape
            // instead of copying solely to disable a prerequisite.
            using TopExp_Explorer exploreFace = new(display, TopAbs_ShapeEnum.TopAbs_FACE, TopAbs_ShapeEnum.TopAbs_SHAPE);
            using Bnd_Box bounds = new();
            BRepBndLib.AddOptimal(display, bounds, false, false);
            bounds.SetGap(0);
            if (bounds.IsVoid())
            {
                return display.Moved(identity);
            }

            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            bounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            if (!exploreFace.More() && Math.Abs(minZ) < 1e-6 && Math.Abs(maxZ) < 1e-6)
            {
                return display.Moved(identity);
            }
        }

        // Prefer exact (unpadded) cutter material when available: it's
        // the artwork overlap region itself, so the Z-range we derive
        // to size the source cylinder aligns with the actual cutting
        // geometry instead of the visual-overpaint extent. Text and
        // other non-cutter sources still fall through to the recreated
        // workpiece BRep below.
        if (source.TryGetCachedCylinderPlanarDrawing(out TopoDS_Shape visualShape))
        {
            return visualShape.Moved(identity);
        }

        // Engraving, Enable3D and its source graph are configuration, not
        // recipe-relevant geometry. Recreate a private shape from serialized
        // state and temporarily turn Enable3D off there, leaving the newly
        // selected backing enabled and the original artwork untouched.
        using IDisposable _ = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();
        // The clone is found again by the source Guid, so this path depends on cloning keeping
        // entity Guids.
        ExistingGeometryClone.Create((Topology.Entity)source.Body ?? source, out Reader reader);
        object? cloned = null;
        Guid sourceGuid = source.Guid;
        if (!reader.TryGetInstance(ref sourceGuid, ref cloned) ||
            cloned is not Shape2D clonedShape ||
            clonedShape is not IEngravable configurable)
        {
            throw new InvalidOperationException("Artwork could not be copied.");
        }

        // Every recreated entity is indexed by Guid. Entries that do not resolve to an entity are
        // dropped, and a repeated Guid makes ToDictionary throw.
        Dictionary<Guid, Topology.Entity> byId = reader.RecreatedGuids.Keys
            .Select(id =>
            {
                object? value = null;
                return reader.TryGetInstance(ref id, ref value) ? value as Topology.Entity : null;
            })
            .Where(item => item != null)
            .ToDictionary(item => item!.Guid);
        // Operands are pointed at the cloned entities, so the clone builds from cloned inputs. Ids
        // outside the clone resolve to null.
        foreach (ModifierBase2D modifier in byId.Values.OfType<ModifierBase2D>())
        {
            foreach (Topology.BodyShapeOperand operand in modifier.Operands.OfType<Topology.BodyShapeOperand>())
            {
                operand.SetObjectEditCloneResolver(id => byId.TryGetValue(id, out Topology.Entity? item) ? item as Shape : null);
            }
        }

        foreach (PathText text in byId.Values.OfType<PathText>())
        {
            text.PathOperand?.SetObjectEditCloneResolver(id => byId.TryGetValue(id, out Topology.Entity? item) ? item as Shape : null);
        }

        // Enable3D is turned off on the clone only, and the source keeps its setting.
        configurable.Engraving.Enable3D = false;
        clonedShape.Invalidate();
        if (!clonedShape.Make(Shape.MakeFlags.None) || clonedShape.HasErrors)
        {
            throw new InvalidOperationException("Artwork could not be built.");
        }
        // Each path returns a Moved result rather than the fetched shape itself, and Fit disposes
        // what it receives.
        TopoDS_Shape result = clonedShape.GetBRep()?.Moved(identity)!;
        if (result == null)
        {
            throw new InvalidOperationException("Artwork is unavailable.");
        }
        return result;
    }
}

internal static class BackingModelDrawing
{
    /// <summary>
    /// Keeps only wires, edges and vertices, searching compounds recursively. A null or null-handle
    /// input comes back as is. A compound without curves yields an empty compound, not null.
    /// </summary>
    internal static TopoDS_Shape Extract(TopoDS_Shape display)
    {
        if (display == null || display.IsNull())
        {
            return display!;
        }

        using TELVIBEX.Occt.TopLoc_Location identity = new TELVIBEX.Occt.TopLoc_Location();
        TopAbs_ShapeEnum shapeType = display.ShapeType();
        if (shapeType == TopAbs_ShapeEnum.TopAbs_WIRE ||
            shapeType == TopAbs_ShapeEnum.TopAbs_EDGE ||
            shapeType == TopAbs_ShapeEnum.TopAbs_VERTEX)
        {
            return display.Moved(identity);
        }

        // Compounds are searched recursively for their curve parts; any
        // other shape type is left out of the drawing output.
        if (shapeType != TopAbs_ShapeEnum.TopAbs_COMPOUND)
        {
            return null!;
        }

        using BRep_Builder builder = new BRep_Builder();
        TopoDS_Compound compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        using (TopoDS_Iterator iterator = new TopoDS_Iterator(display))
        {
            while (iterator.More())
            {
                using TopoDS_Shape child = iterator.Value();
                using TopoDS_Shape stripped = Extract(child);
                if (stripped != null && !stripped.IsNull())
                {
                    builder.Add(compound, stripped);
                }
                iterator.Next();
            }
        }
        return compound;
    }
}

[SerializeTypeAttribute]
public abstract class BackingModel : Shape
{
    private EngravingZAlign _ZAlignment = EngravingZAlign.Below;

    private bool _UseZAlignment;
    private double _Radius = 10.0;
    private double _WorkHeight = 0.0;
    private double _Rotation = 0.0;
    private double _CenterX = 0.0;
    private double _CenterY = 0.0;

    // Set on edit drafts; while such a draft has no owner document, its
    // property changes are raised as runtime changes only.
    private bool _isObjectEditDraft;

    /// <summary>
    /// Constructs the backing's shape relative to the working plane.
    /// </summary>
    /// <param name="center2D">The center in the plane</param>
    /// <param name="sourceTransform">The transformation resulting in the backing's placement</param>
    public abstract TopoDS_Shape MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform);

    public abstract BackingModel Clone();

    protected abstract BackingModel CloneCore(bool objectEditDraft);

    [SerializeMemberAttribute]
    public EngravingZAlign ZAlignment
    {
        get => _ZAlignment;
        set
        {
            if (_ZAlignment == value)
            {
                return;
            }

            _ZAlignment = value;
            RaisePropertyChanged(nameof(ZAlignment));
        }
    }

    [SerializeMemberAttribute]
    public bool UseZAlignment
    {
        get => _UseZAlignment;
        set
        {
            if (_UseZAlignment == value)
            {
                return;
            }

            _UseZAlignment = value;
            RaisePropertyChanged(nameof(UseZAlignment));
        }
    }

    [SerializeMemberAttribute]
    public double Radius
    {
        get => _Radius;
        set
        {
            if (_Radius == value)
            {
                return;
            }
            _Radius = value;
            RaisePropertyChanged(nameof(Radius));
        }
    }

    [SerializeMemberAttribute]
    public double WorkHeight
    {
        get => _WorkHeight;
        set
        {
            if (_WorkHeight == value)
            {
                return;
            }

            _WorkHeight = value;
            RaisePropertyChanged(nameof(WorkHeight));
        }
    }

    /// <summary>
    /// Rotation of the backing body in degrees, about its own center.
    /// </summary>
    [SerializeMemberAttribute]
    public double Rotation
    {
        get => _Rotation;
        set
        {
            if (_Rotation == value)
            {
                return;
            }
            _Rotation = value;
            RaisePropertyChanged(nameof(Rotation));
        }
    }

    /// <summary>
    /// Center offset of the backing body in designer-plane coordinates en face.
    /// X (aka CenterX) is along the working width, Y (aka CenterY) is along the working height.
    /// </summary>
    [SerializeMemberAttribute]
    public double CenterX
    {
        get => _CenterX;
        set
        {
            if (_CenterX == value)
            {
                return;
            }
            _CenterX = value;
            RaisePropertyChanged(nameof(CenterX));
        }
    }

    [SerializeMemberAttribute]
    public double CenterY
    {
        get => _CenterY;
        set
        {
            if (_CenterY == value)
            {
                return;
            }
            _CenterY = value;
            RaisePropertyChanged(nameof(CenterY));
        }
    }

    public virtual bool ShouldRender => true;

    public BackingModel CreateObjectEditDraft()
    {
        return CloneCore(true);
    }

    public BackingModel CopyConfigurationValue(bool preserveId = false)
    {
        BackingModel copy = CloneCore(true);
        if (preserveId)
        {
            // Without preserveId, the copy keeps whatever Guid it was created with.
            copy.Guid = Guid;
        }

        // The copy is built as a draft, and the flag is then cleared so it raises normal property
        // changes.
        copy._isObjectEditDraft = false;
        return copy;
    }

    /// <summary>
    /// The draft flag is set before any property is copied in, so those sets already follow the
    /// draft notification rule.
    /// </summary>
    protected T CreateCloneTarget<T>(bool objectEditDraft) where T : BackingModel, new()
    {
        T copy = new T();
        copy._isObjectEditDraft = objectEditDraft;
        return copy;
    }

    protected override void RaisePropertyChanged([CallerMemberName] string propertyName = "")
    {
        if (_isObjectEditDraft && OwnerDocument == null)
        {
            RaiseRuntimePropertyChanged(propertyName);
            return;
        }

        base.RaisePropertyChanged(propertyName);
    }

    /// <summary>
    /// Copies go through the setters, so the target raises a change for each differing value. Guid
    /// is not copied.
    /// </summary>
    protected void CopyBasePropertiesTo(BackingModel target)
    {
        target.Radius = Radius;
        target.ZAlignment = ZAlignment;
        target.UseZAlignment = UseZAlignment;
        target.Rotation = Rotation;
        target.CenterX = CenterX;
        target.CenterY = CenterY;
        target.WorkHeight = WorkHeight;
    }

    /// <summary>
    /// Translates generated 3D backings along the z-axis
    /// </summary>
    protected TopoDS_Shape ApplyZAlignment(TopoDS_Shape shape)
    {
        if (!UseZAlignment || shape == null)
        {
            return shape;
        }

        using Bnd_Box bounds = new();
        BRepBndLib.AddOptimal(shape, bounds, false, false);
        if (bounds.IsVoid())
        {
            return shape;
        }

        double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
        bounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);

        // Picks which face of the bounds lands on WorkHeight. Above puts the bottom there, Below
        // the top. Example: z from -5 to 0 with WorkHeight 2 and Above moves by 7 to z 2..7.
        double referenceZ = ZAlignment switch
        {
            EngravingZAlign.Above => minZ,
            EngravingZAlign.Center => (minZ + maxZ) / 2,
            EngravingZAlign.Below => maxZ,
            _ => throw new InvalidOperationException("Unknown Z alignment.")
        };

        Trsf translation = default;
        translation.SetTranslation(new Vec(0, 0, WorkHeight - referenceZ));
        using TopLoc_Location location = new(translation);
        TopoDS_Shape result = shape.Moved(location);
        // Ownership passes on translation: the input shape is disposed and only the returned one
        // may be used. When nothing moves, the same instance comes back undisposed.
        shape.Dispose();
        return result;
    }
}
