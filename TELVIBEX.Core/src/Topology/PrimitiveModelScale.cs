/*
 * Lets a box, cylinder, cone or sphere take a scale by changing its size parameters instead of its
 * geometry. An instance snapshots a shape's sizes, display signature and body pose, and resizes a
 * private clone from that snapshot for previews. IsCurrent reports whether the source still
 * matches the snapshot. PrepareSizeEdit wraps target sizes in a ParameterSizePart, which validates
 * the source, installs or rolls back the sizes, and captures a state whose replay writes the
 * earlier sizes back.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Topology;

internal sealed class PrimitiveModelScale
{
    private readonly Shape _source;
    private readonly Shape _clone;
    private readonly Dictionary<string, double> _before;
    private readonly long _revision;
    internal Body? Body { get; }
    internal Pnt Position { get; }
    internal Quaternion Rotation { get; }
    internal Trsf Pose { get; }

    internal static bool Supports(Shape shape) => shape is Box or Cylinder or Cone or Sphere;
    internal static bool RetainsParameters(Shape shape, double x, double y, double z) => RetainsParameters(shape, null, x, y, z);
    /// <summary>
    /// Spheres need one uniform factor, and cylinders and cones need equal X and Y factors, because
    /// their single radius is scaled by X. Zero or non-finite results are refused, but a box
    /// dimension or a cylinder or cone height may turn negative. Example: a cylinder with radius 5
    /// and height 10, scaled by x = y = 2 and z = -1, gets radius 10 and height -10 and is
    /// accepted. With x = y = -2 it gets radius -10 and is refused.
    /// </summary>
    private static bool RetainsParameters(Shape shape, IReadOnlyDictionary<string, double>? sizes, double x, double y, double z)
    {
        if (!Supports(shape)) return false;
        if (shape is Sphere && (x != y || x != z)) return false;
        if ((shape is Cylinder or Cone) && x != y) return false;
        Dictionary<string, double> values = ScaleValues(shape, sizes ?? ((IPrimitiveSizeFields)shape).ReadSizes(), x, y, z);
        if (values.Values.Any(v => !double.IsFinite(v) || v == 0)) return false;
        return shape switch
        {
            Cylinder => values["Radius"] > 0 && Math.Abs(values["Height"]) >= 0.001,
            Cone => values["Radius"] >= 0.001 && Math.Abs(values["Height"]) >= 0.001,
            Sphere => values["Radius"] > 0,
            _ => true
        };
    }
    /// <summary>
    /// A shape without a body records the origin, a default rotation and the identity pose.
    /// </summary>
    internal PrimitiveModelScale(Shape source)
    {
        _source = source;
        _revision = source.DisplaySignature;
        _before = ((IPrimitiveSizeFields)source).ReadSizes();
        Body = source.Body;
        Position = Body?.Position ?? Pnt.Origin;
        Rotation = Body?.Rotation ?? default;
        Pose = Body?.GetTransformation() ?? Trsf.Identity;
        _clone = (Shape)ExistingGeometryClone.Create(source, out _);
    }
    /// <summary>
    /// True only while the signature, every snapshotted size and the body reference all match the
    /// snapshot. When a body exists, it must also still own this shape and keep its position
    /// (within 1e-12) and rotation.
    /// </summary>
    internal bool IsCurrent
    {
        get
        {
            return _source.DisplaySignature == _revision
                && _before.All(p => ((IPrimitiveSizeFields)_source).ReadSizes()[p.Key] == p.Value)
                && ReferenceEquals(_source.Body, Body)
                && (Body is null || (ReferenceEquals(Body.Shape, _source)
                    && Body.Position.IsEqual(Position, 1e-12)
                    && Body.Rotation.IsEqual(Rotation)));
        }
    }
    internal bool RetainsParameters(double x, double y, double z) => RetainsParameters(_clone, _before, x, y, z);
    /// <summary>
    /// Factors apply to the snapshot, so calls do not compound. A radius of 4 with x = 1.5 gives 6,
    /// and a later call with x = 2 gives 8, not 12. Every call returns the same clone, overwriting
    /// the earlier result.
    /// </summary>
    internal Shape PrepareParameters(double x, double y, double z)
    {
        var values = ScaleValues(_clone, _before, x, y, z);
        ((IPrimitiveSizeFields)_clone).InstallSizes(values);
        _clone.Invalidate();
        return _clone;
    }
    /// <summary>
    /// Each box dimension takes the factor for its own axis. For other shapes, Radius takes x, and
    /// a cylinder or cone Height takes z.
    /// </summary>
    private static Dictionary<string, double> ScaleValues(Shape shape, IReadOnlyDictionary<string, double> before, double x, double y, double z)
    {
        var values = new Dictionary<string, double>(before);
        if (shape is Box) { values["DimensionX"] *= x; values["DimensionY"] *= y; values["DimensionZ"] *= z; }
        else { values["Radius"] *= x; if (shape is Cylinder or Cone) values["Height"] *= z; }
        return values;
    }

    internal static PreparedObjectEditPart PrepareSizeEdit(Model owner, Shape source,
        IReadOnlyDictionary<string, double> values) => new ParameterSizePart(owner, source, values);
    private sealed class ParameterSizePart : PreparedObjectEditPart
    {
        private readonly Shape _shape;
        private readonly Body? _body;
        private readonly IPrimitiveSizeFields _fields;
        private readonly Dictionary<string, double> _before;
        private readonly Dictionary<string, double> _after;
        private readonly long _revision;
        internal override Model Owner { get; }
        internal override string TargetKey => _shape.Guid + "/primitive-size";
        internal override bool IsNoOp => _before.All(p => _after[p.Key] == p.Value);
        internal override IEnumerable<Shape> AffectedShapes { get { yield return _shape; } }
        internal override IEnumerable<Shape> ChangedGeometryShapes => AffectedShapes;
        internal ParameterSizePart(Model owner, Shape shape, IReadOnlyDictionary<string, double> after)
        {
            Owner = owner; _shape = shape; _body = shape.Body; _fields = (IPrimitiveSizeFields)shape;
            _before = _fields.ReadSizes(); _after = new(after); _revision = shape.DisplaySignature;
        }
        /// <summary>
        /// Throws unless the shape is still supported, is registered in this model under its Guid,
        /// is owned by a body of this model, and is unchanged in signature and sizes. A shape
        /// without a body always fails.
        /// </summary>
        internal override void ValidateBeforeInstall()
        {
            if (!Supports(_shape) || !ReferenceEquals(_shape.OwnerDocument, Owner)
                || !ReferenceEquals(Owner.FindInstance(_shape.Guid), _shape)
                || !ReferenceEquals(_body?.Model, Owner) || !ReferenceEquals(_body!.Shape, _shape)
                || _shape.DisplaySignature != _revision || _before.Any(p => _fields.ReadSizes()[p.Key] != p.Value))
                throw new InvalidOperationException("The parameter model changed before scaling.");
        }
        internal override void InstallRaw() => _fields.InstallSizes(_after);
        internal override void RollbackRaw() => _fields.InstallSizes(_before);
        internal override void Publish() => _fields.PublishSizes(_after.Keys.Where(k => _before[k] != _after[k]));
        internal override void ProjectToClone(Func<Guid, Entity?> resolve)
        {
            if (resolve(_shape.Guid) is Shape clone && clone is IPrimitiveSizeFields fields)
            {
                fields.InstallSizes(_after);
                clone.Invalidate();
            }
        }
        /// <summary>
        /// Stores the before sizes, so preparing this state later builds a part that writes them
        /// back.
        /// </summary>
        internal override ObjectEditState CaptureUndoState() => new ParameterSizeState(_shape.Guid, _before);
        internal override bool HasSameResult(PreparedObjectEditPart other) =>
            other is ParameterSizePart part && ReferenceEquals(part._shape, _shape)
            && _after.All(p => part._after[p.Key] == p.Value);
    }
    private sealed class ParameterSizeState : ObjectEditState
    {
        private readonly Guid id;
        private readonly Dictionary<string, double> values;
        public ParameterSizeState(Guid id, Dictionary<string, double> values) { this.id = id; this.values = values; }
        internal override PreparedObjectEditPart Prepare(Model owner) => new ParameterSizePart(owner, (Shape)owner.FindInstance(id)!, values);
    }
}
