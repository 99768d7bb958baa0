/*
 * Models a cone solid whose radius, height and segment angle live in private fields behind
 * change-tracked properties. The Radius and Height setters raise values under 0.001 to 0.001 and
 * first hand the change to PrimitiveSurfaceResize.TrySet; only when that returns false do they
 * save undo, store the field, invalidate and raise notifications, including SemiAngle. SemiAngle
 * is derived from the two sizes, and setting it rewrites Radius. The IPrimitiveSizeFields members
 * read and install both sizes as a dictionary keyed by property name, without undo, and raise
 * geometry notifications separately.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public sealed partial class Cone : Shape, IPrimitiveSizeFields
    {
        private double _Radius;
        [SerializeMember] public double Radius
        {
            get => _Radius;
            set { if (_Radius != value)
                {
                    // When TrySet returns true the setter returns here, leaving _Radius unchanged
                    // and raising no notification from this code. Any value below 0.001, including
                    // zero and negatives, becomes 0.001.
                    if (PrimitiveSurfaceResize.TrySet(this, "Radius", value >= .001 ? value : .001)) return;
                    SaveUndo(); _Radius = value >= .001 ? value : .001; Invalidate(); RaisePropertyChanged();
                    RaisePropertyChanged(nameof(SemiAngle));
                } }
        }

        private double _Height;
        [SerializeMember] public double Height
        {
            get => _Height;
            set { if (_Height != value)
                {
                    // The minimum is checked on the magnitude, so -5 stays -5, but -0.0005 becomes
                    // +0.001 and its sign is lost.
                    if (PrimitiveSurfaceResize.TrySet(this, "Height", Math.Abs(value) >= .001 ? value : .001)) return;
                    SaveUndo(); _Height = Math.Abs(value) >= .001 ? value : .001; Invalidate(); RaisePropertyChanged();
                    RaisePropertyChanged(nameof(SemiAngle));
                } }
        }

        public double SemiAngle
        {
            // Example: radius 1, height 2 gives atan2(1, 2) ≈ 26.57 degrees. A negative height
            // gives the same angle because its absolute value is used.
            get => Math.Atan2(_Radius, Math.Abs(_Height)).ToDeg();
            set
            {
                // The clamp keeps the tangent finite and the resulting radius positive. With
                // height 2, a request for 45 degrees sets the radius to 2.
                var angle = value.Clamp(.1, 89.9);
                // Assigning through Radius rather than _Radius routes the change through resizing,
                // undo and notifications.
                Radius = Math.Abs(_Height) * Math.Tan(angle.ToRad());
            }
        }

        private double _SegmentAngle;
        [SerializeMember] public double SegmentAngle { get => _SegmentAngle; set { if (_SegmentAngle != value) { SaveUndo(); _SegmentAngle = value.Clamp(0, 360); Invalidate(); RaisePropertyChanged(); } } }
        public override ShapeType ShapeType => ShapeType.Solid;

        /// <summary>
        /// The fields are written directly, so the 0.001 minimum is not applied and no undo is
        /// recorded. SegmentAngle keeps the constructor's 360.
        /// </summary>
        public static Cone Create(double radius, double height)
        {
            return new Cone
            {
                _Radius = radius,
                _Height = height
            };
        }

        public Cone()
        {
            _Radius = 1;
            _Height = 2;
            _SegmentAngle = 360;
        }
        /// <summary>
        /// The keys are the property names, which InstallSizes looks up.
        /// </summary>
        Dictionary<string, double> IPrimitiveSizeFields.ReadSizes()
            => new()
            {
                [nameof(Radius)] = _Radius,
                [nameof(Height)] = _Height,
            };
        void IPrimitiveSizeFields.InstallSizes(IReadOnlyDictionary<string, double> values)
        {
            // The dictionary indexer throws KeyNotFoundException if either key is absent.
            _Radius = values[nameof(Radius)];
            _Height = values[nameof(Height)];
        }
        void IPrimitiveSizeFields.PublishSizes(IEnumerable<string> properties)
        {
            foreach (var property in properties) RaiseGeometryPropertyChanged(property);
            RaiseGeometryPropertyChanged(nameof(SemiAngle));
        }
        (double X, double Y, double Z) IPrimitiveSizeFields.ResizeAxes => (_Radius, _Radius, _Height);
    }
}
