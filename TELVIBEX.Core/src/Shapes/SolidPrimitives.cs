/*
 * Defines three parametric solids, a box, a cylinder and a sphere, and each turns a few stored
 * numbers into an OCCT solid in MakeInternal. Every size setter floors its value and ignores an
 * unchanged one. It then offers the change to PrimitiveSurfaceResize.TrySet, and only when that
 * returns false does it record undo, store the field, invalidate and raise a change event. The
 * IPrimitiveSizeFields members work on the same fields directly: ReadSizes snapshots them by
 * property name, InstallSizes writes them back with no undo or invalidation, and PublishSizes
 * raises geometry change events separately. Angle and latitude setters never call TrySet and clamp
 * their values instead of flooring them.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// A box from the origin along +X, +Y and +Z.
    /// </summary>
    [SerializeType]
    public sealed class Box : Shape, IPrimitiveSizeFields
    {
        /// <summary>
        /// The defaults give a 10 × 10 × 10 cube.
        /// </summary>
        private double _DimensionX = 10;
        private double _DimensionY = 10;
        private double _DimensionZ = 10;

        [SerializeMember] public double DimensionX { get => _DimensionX; set => SetSize(ref _DimensionX, value); }

        [SerializeMember] public double DimensionY { get => _DimensionY; set => SetSize(ref _DimensionY, value); }

        [SerializeMember] public double DimensionZ { get => _DimensionZ; set => SetSize(ref _DimensionZ, value); }

        public override ShapeType ShapeType => ShapeType.Solid;

        /// <summary>
        /// Called from the DimensionY setter, propertyName becomes "DimensionY", which keys the
        /// TrySet call, the undo entry and the change event, so a call from anywhere else would
        /// record a different name.
        /// </summary>
        private void SetSize(ref double field, double value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Every size is floored at 0.001, like the other primitives.
            value = value >= .001 ? value : .001;
            // The compare runs after flooring, so setting 0 on a dimension already at 0.001 does
            // nothing.
            if (field == value) return;
            // When TrySet returns true, this setter stores nothing and raises no event itself.
            if (PrimitiveSurfaceResize.TrySet(this, propertyName, value)) return;
            SaveUndo(propertyName); field = value; Invalidate(); RaisePropertyChanged(propertyName);
        }

        protected override bool MakeInternal(MakeFlags flags)
        {
            // BRepPrimAPI_MakeBox with three lengths puts one corner at the origin and the
            // opposite corner at (X, Y, Z).
            BRep = new BRepPrimAPI_MakeBox(_DimensionX, _DimensionY, _DimensionZ).Solid();
            return base.MakeInternal(flags);
        }

        Dictionary<string, double> IPrimitiveSizeFields.ReadSizes() => new()
        {
            [nameof(DimensionX)] = _DimensionX,
            [nameof(DimensionY)] = _DimensionY,
            [nameof(DimensionZ)] = _DimensionZ,
        };

        /// <summary>
        /// The dictionary indexer throws if any of the three names is missing. Values are written
        /// exactly as given, with no floor, undo entry or Invalidate, and no event is raised here.
        /// </summary>
        void IPrimitiveSizeFields.InstallSizes(IReadOnlyDictionary<string, double> values)
        {
            _DimensionX = values[nameof(DimensionX)];
            _DimensionY = values[nameof(DimensionY)];
            _DimensionZ = values[nameof(DimensionZ)];
        }

        void IPrimitiveSizeFields.PublishSizes(IEnumerable<string> properties)
        {
            foreach (var property in properties) RaiseGeometryPropertyChanged(property);
        }

        (double X, double Y, double Z) IPrimitiveSizeFields.ResizeAxes => (_DimensionX, _DimensionY, _DimensionZ);
    }

    /// <summary>
    /// A cylinder standing on the XY plane around +Z; a segment angle below 360 cuts a sector.
    /// </summary>
    [SerializeType]
    public sealed class Cylinder : Shape, IPrimitiveSizeFields
    {
        private double _Radius = 5;
        private double _Height = 10;
        /// <summary>
        /// 360 means a full cylinder, and MakeInternal also treats 0 as full.
        /// </summary>
        private double _SegmentAngle = 360;

        [SerializeMember] public double Radius
        {
            get => _Radius;
            set
            {
                value = value >= .001 ? value : .001;
                if (_Radius == value || PrimitiveSurfaceResize.TrySet(this, nameof(Radius), value)) return;
                SaveUndo(); _Radius = value; Invalidate(); RaisePropertyChanged();
            }
        }

        [SerializeMember] public double Height
        {
            get => _Height;
            set
            {
                // The height keeps its sign; only its magnitude is floored.
                value = Math.Abs(value) >= .001 ? value : .001;
                // A tiny negative value such as -0.0005 fails the magnitude test and becomes
                // +0.001, so its sign is lost.
                if (_Height == value || PrimitiveSurfaceResize.TrySet(this, nameof(Height), value)) return;
                SaveUndo(); _Height = value; Invalidate(); RaisePropertyChanged();
            }
        }

        [SerializeMember] public double SegmentAngle
        {
            get => _SegmentAngle;
            // The raw value is compared before clamping, and the stored value is clamped to
            // 0..360.
            set { if (_SegmentAngle != value) { SaveUndo(); _SegmentAngle = value.Clamp(0, 360); Invalidate(); RaisePropertyChanged(); } }
        }

        public override ShapeType ShapeType => ShapeType.Solid;

        protected override bool MakeInternal(MakeFlags flags)
        {
            // Only angles strictly between 0 and 360 cut a sector. For example, 90 gives π/2,
            // while both 0 and 360 give a full 2π turn.
            double angle = _SegmentAngle > 0 && _SegmentAngle < 360 ? _SegmentAngle.ToRad() : 2 * Math.PI;
            // The solid is always built upward from the XY plane, using the magnitude of the
            // height.
            TopoDS_Shape solid = new BRepPrimAPI_MakeCylinder(_Radius, Math.Abs(_Height), angle).Solid();
            if (_Height < 0)
            {
                // A negative height grows the cylinder downwards from the XY plane.
                var down = new Trsf();
                // A height of -10 moves the solid from z 0..10 to z -10..0, so its top stays on
                // the XY plane.
                down.SetTranslation(new Vec(0, 0, _Height));
                solid = solid.Moved(new TopLoc_Location(down));
            }
            BRep = solid;
            return base.MakeInternal(flags);
        }

        /// <summary>
        /// Only radius and height are exposed, so SegmentAngle is not part of the size set.
        /// </summary>
        Dictionary<string, double> IPrimitiveSizeFields.ReadSizes() => new()
        {
            [nameof(Radius)] = _Radius,
            [nameof(Height)] = _Height,
        };

        void IPrimitiveSizeFields.InstallSizes(IReadOnlyDictionary<string, double> values)
        {
            _Radius = values[nameof(Radius)];
            _Height = values[nameof(Height)];
        }

        void IPrimitiveSizeFields.PublishSizes(IEnumerable<string> properties)
        {
            foreach (var property in properties) RaiseGeometryPropertyChanged(property);
        }

        (double X, double Y, double Z) IPrimitiveSizeFields.ResizeAxes => (_Radius, _Radius, _Height);
    }

    /// <summary>
    /// A sphere around the origin.
    /// </summary>
    [SerializeType]
    public sealed class Sphere : Shape, IPrimitiveSizeFields
    {
        private double _Radius = 5;
        private double _SegmentAngle = 360;
        /// <summary>
        /// The defaults of ±90 together with a 360 segment cover the whole sphere.
        /// </summary>
        private double _MaxLatitude = 90;
        private double _MinLatitude = -90;

        [SerializeMember] public double Radius
        {
            get => _Radius;
            set
            {
                value = value >= .001 ? value : .001;
                if (_Radius == value || PrimitiveSurfaceResize.TrySet(this, nameof(Radius), value)) return;
                SaveUndo(); _Radius = value; Invalidate(); RaisePropertyChanged();
            }
        }

        /// <summary>A segment angle below 360 cuts a sector around +Z.</summary>
        [SerializeMember] public double SegmentAngle
        {
            get => _SegmentAngle;
            set { if (_SegmentAngle != value) { SaveUndo(); _SegmentAngle = value.Clamp(0, 360); Invalidate(); RaisePropertyChanged(); } }
        }

        /// <summary>Latitudes in degrees (-90..90) that bound the sphere zone.</summary>
        [SerializeMember] public double MaxLatitude
        {
            get => _MaxLatitude;
            // Each latitude is clamped on its own, and neither setter orders MinLatitude against
            // MaxLatitude.
            set { if (_MaxLatitude != value) { SaveUndo(); _MaxLatitude = value.Clamp(-90, 90); Invalidate(); RaisePropertyChanged(); } }
        }

        [SerializeMember] public double MinLatitude
        {
            get => _MinLatitude;
            set { if (_MinLatitude != value) { SaveUndo(); _MinLatitude = value.Clamp(-90, 90); Invalidate(); RaisePropertyChanged(); } }
        }

        public override ShapeType ShapeType => ShapeType.Solid;

        protected override bool MakeInternal(MakeFlags flags)
        {
            double angle = _SegmentAngle > 0 && _SegmentAngle < 360 ? _SegmentAngle.ToRad() : 2 * Math.PI;
            // The one-argument constructor is used only for the untrimmed sphere. Any narrower
            // latitude range or sector goes through the zone constructor in radians; for example,
            // MinLatitude 0 with MaxLatitude 90 gives the upper hemisphere.
            BRep = _MinLatitude <= -90 && _MaxLatitude >= 90 && angle >= 2 * Math.PI
                ? new BRepPrimAPI_MakeSphere(_Radius).Solid()
                : new BRepPrimAPI_MakeSphere(_Radius, _MinLatitude.ToRad(), _MaxLatitude.ToRad(), angle).Solid();
            return base.MakeInternal(flags);
        }

        /// <summary>
        /// Only the radius takes part in resizing, and ResizeAxes reports it on all three axes.
        /// </summary>
        Dictionary<string, double> IPrimitiveSizeFields.ReadSizes() => new() { [nameof(Radius)] = _Radius };

        /// <summary>
        /// The indexer throws if the "Radius" key is absent, and no floor, undo entry or
        /// invalidation applies.
        /// </summary>
        void IPrimitiveSizeFields.InstallSizes(IReadOnlyDictionary<string, double> values) => _Radius = values[nameof(Radius)];

        void IPrimitiveSizeFields.PublishSizes(IEnumerable<string> properties)
        {
            foreach (var property in properties) RaiseGeometryPropertyChanged(property);
        }

        (double X, double Y, double Z) IPrimitiveSizeFields.ResizeAxes => (_Radius, _Radius, _Radius);
    }
}
