/*
 * Describes a tilted plane and maps flat 2D drawings onto it, choosing between two mappings with
 * UseMm3dMapping. The default path (MakeShape, Project, ProjectPoint) keeps X and Y and lifts Z by
 * a linear function of them. The Mm3d path tilts about Y, rotates about Z and translates. Both
 * read SlopeAngle, Rotation, CenterX, CenterY, WorkHeight and the base Z-alignment settings.
 * Static helpers derive a slope angle or an arc radius from measured sizes and unpack a display
 * compound made of a drawing plus its projection face.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using OCC = TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public sealed class SlopeModel : BackingModel
    {
        /// <summary>
        /// Defaults to false, so a new or deserialized model without this member uses the default
        /// shear mapping.
        /// </summary>
        bool _useMm3dMapping;

        public override ShapeType ShapeType => ShapeType.Solid;

        [SerializeMember]
        public double SlopeAngle
        {
            get => _SlopeAngle;
            set
            {
                // Skips the change notification when the value is unchanged; double.Equals treats
                // NaN as equal to NaN, so setting NaN twice raises it only once.
                if (_SlopeAngle.Equals(value)) return;
                _SlopeAngle = value;
                RaisePropertyChanged(nameof(SlopeAngle));
            }
        }

        /// <summary>
        /// The default is 15 degrees. The setter does no range check; a non-finite value or one
        /// with magnitude 90 or more is rejected only when geometry is built.
        /// </summary>
        double _SlopeAngle = 15;
        public SlopeModel() { }

        public override BackingModel Clone() => CloneCore(false);

        /// <summary>
        /// Copies the two slope-specific properties onto the new target and then the base
        /// properties, so any new serialized member added here must also be copied in this method.
        /// </summary>
        protected override BackingModel CloneCore(bool objectEditDraft)
        {
            var result = CreateCloneTarget<SlopeModel>(objectEditDraft);
            result.SlopeAngle = SlopeAngle;
            result.UseMm3dMapping = UseMm3dMapping;
            CopyBasePropertiesTo(result);
            return result;
        }

        /// <summary>
        /// Returns the rise angle in degrees over a run of width. For example, width 100, highest
        /// 30 and lowest 10 give atan2(20, 100) ≈ 11.31°. Because highest &gt;= lowest, the result
        /// lies in [0, 90).
        /// </summary>
        public static double CalculateAngle(double width, double highest, double lowest)
        {
            if (!double.IsFinite(width) || width <= 0 ||
                !double.IsFinite(highest) || !double.IsFinite(lowest) ||
                lowest < 0 || highest < lowest)
                throw new ArgumentOutOfRangeException(nameof(width), "W > 0; H1 >= H2 >= 0.");

            double angle = Math.Atan2(highest - lowest, width) * 180 / Math.PI;
            // A finite but extreme ratio such as a rise of 1e300 over a width of 1e-300 rounds
            // atan2 to exactly π/2, which this check rejects.
            if (!double.IsFinite(angle) || Math.Abs(angle) >= 90)
                throw new ArgumentOutOfRangeException(
                    nameof(highest), "A vertical plane cannot be projected along Z.");
            return angle;
        }

        public static double CalculateRadius(double width, double height)
        {
            if (!double.IsFinite(width) || width <= 0 ||
                !double.IsFinite(height) || height <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(width), "W and H must be positive.");
            // Computes W²/(8H) + H/2, the radius of an arc with chord W and height H. For example,
            // W 100 and H 10 give 10 * 12.5 + 5 = 130.
            double radius = width / height * (width / 8) + height / 2;
            // Catches overflow, such as a huge width over a tiny height, which gives infinity.
            if (!double.IsFinite(radius) || radius <= 0)
                throw new ArgumentOutOfRangeException(nameof(height));
            return radius;
        }

        public override OCC.TopoDS_Shape MakeShape(
            double width, double height, OCC.Pnt center2D, OCC.Trsf sourceTransform)
        {
            // The Mm3d branch runs its own validation, which also checks center2D.
            if (UseMm3dMapping) return MakeMm3dShape(width, height, center2D);

            if (!double.IsFinite(SlopeAngle) || Math.Abs(SlopeAngle) >= 90 ||
                !double.IsFinite(width) || !double.IsFinite(height) ||
                !double.IsFinite(CenterX) || !double.IsFinite(CenterY) ||
                !double.IsFinite(Rotation) || !double.IsFinite(WorkHeight))
                throw new InvalidOperationException("Invalid sloped-plane geometry.");

            // Takes magnitudes so that negative sizes still give a valid rectangle, and uses a
            // floor of 0.001 so that a zero size still yields a face.
            double absoluteWidth = Math.Max(Math.Abs(width), 0.001);
            double absoluteHeight = Math.Max(Math.Abs(height), 0.001);
            double angle = Rotation.ToRad();

            // rise is the Z gain per unit along the direction (dx, dy) set by Rotation. Z
            // describes the plane through (cx, cy, WorkHeight). With SlopeAngle 45, Rotation 0 and
            // WorkHeight 5, a point 10 units right of cx gets Z 15.
            double rise = Math.Tan(SlopeAngle.ToRad());
            double dx = Math.Cos(angle), dy = Math.Sin(angle);
            double cx = center2D.X + CenterX, cy = center2D.Y + CenterY;
            double Z(double x, double y) => WorkHeight + rise * ((x - cx) * dx + (y - cy) * dy);

            // The rectangle is centred on center2D, while the plane's pivot is offset from it by
            // CenterX and CenterY.
            double left = center2D.X - absoluteWidth / 2;
            double right = center2D.X + absoluteWidth / 2;
            double bottom = center2D.Y - absoluteHeight / 2;
            double top = center2D.Y + absoluteHeight / 2;
            // The four corners are added counter-clockwise from bottom-left. All of them lie on
            // the plane, so the planar-only face build succeeds.
            using var polygon = new OCC.BRepBuilderAPI_MakePolygon();
            polygon.Add(new OCC.Pnt(left, bottom, Z(left, bottom)));
            polygon.Add(new OCC.Pnt(right, bottom, Z(right, bottom)));
            polygon.Add(new OCC.Pnt(right, top, Z(right, top)));
            polygon.Add(new OCC.Pnt(left, top, Z(left, top)));
            polygon.Close();
            using var wire = polygon.Wire();
            using var face = new OCC.BRepBuilderAPI_MakeFace(wire, true);
            if (!face.IsDone()) throw new InvalidOperationException(
                "The sloped plane could not be constructed.");
            // The face goes through ApplyZAlignment here; the Mm3d shape does not, because its
            // alignment is folded into Mm3dZOffset.
            return ApplyZAlignment(face.Face());
        }

        internal OCC.TopoDS_Shape Project(
            OCC.TopoDS_Shape source, double width, double height, OCC.Pnt centre)
        {
            if (UseMm3dMapping)
                return ProjectMm3d(source, width, height, centre);

            // Must stay identical to ProjectPoint so that projected shapes and single projected
            // points line up.
            double angle = Rotation.ToRad();
            double tangent = Math.Tan(SlopeAngle.ToRad());
            double gradientX = tangent * Math.Cos(angle);
            double gradientY = tangent * Math.Sin(angle);
            // Chooses offset so that the pivot (centre.X + CenterX, centre.Y + CenterY) lands at
            // WorkHeight.
            double offset = WorkHeight
                - gradientX * (centre.X + CenterX)
                - gradientY * (centre.Y + CenterY);

            // With alignment, the pivot moves to centre itself and CenterX and CenterY are
            // ignored. minimum is half the Z span of the width×height rectangle on the plane. For
            // Z = 0 sources, Above puts the lowest corner at WorkHeight, Below puts the highest
            // corner there, and Center puts centre there.
            if (UseZAlignment)
            {
                double minimum = Math.Abs(gradientX * width / 2)
                    + Math.Abs(gradientY * height / 2);
                double target = WorkHeight - gradientX * centre.X
                    - gradientY * centre.Y;
                double targetOffset =
                    ZAlignment == EngravingZAlign.Above ? minimum :
                    ZAlignment == EngravingZAlign.Below ? -minimum :
                    ZAlignment == EngravingZAlign.Center ? 0 :
                    throw new InvalidOperationException("Unknown Z alignment.");
                offset = target + targetOffset;
            }

            // Indices are one-based (row, column), and column 4 holds the translation. Row 3
            // becomes [gX, gY, 1, offset], a shear that sets z' = z + gX·x + gY·y + offset while X
            // and Y stay as they are.
            var transformation = new OCC.gp_GTrsf();
            transformation.SetValue(1, 1, 1);
            transformation.SetValue(2, 2, 1);
            transformation.SetValue(3, 3, 1);
            transformation.SetValue(3, 1, gradientX);
            transformation.SetValue(3, 2, gradientY);
            transformation.SetValue(3, 4, offset);

            // The third argument asks the OCCT builder to copy the geometry instead of modifying
            // the source.
            using var transformer =
                new OCC.BRepBuilderAPI_GTransform(source, transformation, true);
            if (!transformer.IsDone())
                throw new InvalidOperationException("Sloped-plane projection failed.");
            return transformer.Shape();
        }

        internal OCC.Pnt ProjectPoint(
            OCC.Pnt source, double width, double height, OCC.Pnt centre)
        {
            if (UseMm3dMapping)
                return ProjectMm3dPoint(source, width, height, centre);

            double angle = Rotation.ToRad();
            double tangent = Math.Tan(SlopeAngle.ToRad());
            double gradientX = tangent * Math.Cos(angle);
            double gradientY = tangent * Math.Sin(angle);
            double offset = WorkHeight
                - gradientX * (centre.X + CenterX)
                - gradientY * (centre.Y + CenterY);

            if (UseZAlignment)
            {
                double minimum = Math.Abs(gradientX * width / 2)
                    + Math.Abs(gradientY * height / 2);
                double target = WorkHeight - gradientX * centre.X
                    - gradientY * centre.Y;
                double targetOffset =
                    ZAlignment == EngravingZAlign.Above ? minimum :
                    ZAlignment == EngravingZAlign.Below ? -minimum :
                    ZAlignment == EngravingZAlign.Center ? 0 :
                    throw new InvalidOperationException("Unknown Z alignment.");
                offset = target + targetOffset;
            }

            // For example, with gradients 0.5 and 0, offset 2, source (4, 1, 0) maps to (4, 1, 4).
            return new OCC.Pnt(source.X, source.Y,
                source.Z + gradientX * source.X + gradientY * source.Y + offset);
        }

        internal static bool HasExplicitlyDisabledVectorGeometry(Shape source)
        {
            // Image-generated shapes never count as explicitly disabled.
            if (source is ImageGeneratedShape) return false;
            if (source is not IEngravable engravable ||
                engravable.Engraving is not { } engraving || source.HasErrors)
                return false;
            // True only when outline is off and each of fill, slot 2 and slot 3 is either disabled
            // or has style None.
            return !engraving.IsOutlineEnabled &&
                (!engraving.IsFillEnabled || engraving.Style == HatchStyle.None) &&
                (!engraving.Slot2Enabled ||
                    engraving.Slot2Style == HatchStyle.None) &&
                (!engraving.Slot3Enabled ||
                    engraving.Slot3Style == HatchStyle.None);
        }

        internal static bool IsExplicitlyDisabledEmptyDrawing(
            Shape source, OCC.TopoDS_Shape geometry)
        {
            // An empty result is accepted only when the user turned off all vector output, which
            // tells an intentional blank apart from a failed build.
            if (!HasExplicitlyDisabledVectorGeometry(source) ||
                geometry == null || geometry.IsNull())
                return false;

            // True for a compound whose children are all empty compounds, at any depth; an empty
            // compound counts, and any non-compound leaf makes it false.
            static bool EmptyContainers(OCC.TopoDS_Shape item)
            {
                if (item.ShapeType() != OCC.TopAbs_ShapeEnum.TopAbs_COMPOUND)
                    return false;
                using var children = new OCC.TopoDS_Iterator(item);
                while (children.More())
                {
                    using var child = children.Value();
                    if (!EmptyContainers(child)) return false;
                    children.Next();
                }
                return true;
            }

            return EmptyContainers(geometry);
        }

        /// <summary>
        /// Returns the plain 2D drawing from a <c>[2D, projection]</c> sloped-plane
        /// display pair. Any other structure is rejected.
        /// </summary>
        internal static OCC.TopoDS_Shape DrawingOnly(OCC.TopoDS_Shape display)
        {
            // A null display returns null instead of throwing.
            if (display == null || display.IsNull()) return null;
            if (display.ShapeType() != OCC.TopAbs_ShapeEnum.TopAbs_COMPOUND)
                throw new InvalidOperationException(
                    "Sloped-plane projection is missing.");

            // Expects exactly two children: one face, which is the projection, and one non-face,
            // which is the drawing. Faces are disposed at once. The returned drawing is owned by
            // the caller. A second non-face disposes both and throws. A drawing that is itself a
            // face is counted as a projection.
            using var children = new OCC.TopoDS_Iterator(display);
            OCC.TopoDS_Shape drawing = null;
            int projectionCount = 0;
            int total = 0;
            while (children.More())
            {
                var child = children.Value();
                ++total;
                if (child.ShapeType() ==
                        OCC.TopAbs_ShapeEnum.TopAbs_FACE)
                {
                    ++projectionCount;
                    child.Dispose();
                }
                else if (drawing == null)
                {
                    drawing = child;
                }
                else
                {
                    child.Dispose();
                    drawing.Dispose();
                    throw new InvalidOperationException(
                        "Invalid sloped-plane display structure.");
                }
                children.Next();
            }

            // [curves, face] returns the curves. [face, face] gives projectionCount 2 with no
            // drawing, so it reaches the throw.
            if (total == 2 && projectionCount == 1 && drawing != null) return drawing;
            drawing?.Dispose();
            throw new InvalidOperationException(
                "Sloped-plane drawing is missing.");
        }

        /// <summary>
        /// Selects the tilted-plane mapping instead of the default sloped
        /// transform. The default path is kept for drawing compatibility.
        /// </summary>
        [SerializeMember]
        public bool UseMm3dMapping
        {
            get => _useMm3dMapping;
            set
            {
                if (_useMm3dMapping == value) return;
                _useMm3dMapping = value;
                RaisePropertyChanged(nameof(UseMm3dMapping));
            }
        }

        void ValidateMm3dGeometry(double width, double height, OCC.Pnt centre)
        {
            // Unlike the default path, this also checks the centre point.
            if (!double.IsFinite(SlopeAngle) || Math.Abs(SlopeAngle) >= 90 ||
                !double.IsFinite(width) || !double.IsFinite(height) ||
                !double.IsFinite(CenterX) || !double.IsFinite(CenterY) ||
                !double.IsFinite(Rotation) || !double.IsFinite(WorkHeight) ||
                !double.IsFinite(centre.X) || !double.IsFinite(centre.Y))
                throw new InvalidOperationException("Invalid sloped-plane geometry.");
        }

        /// <summary>
        /// Without alignment, the Z offset is WorkHeight plus the lift of CenterX along the tilt.
        /// With alignment, CenterX is ignored and minimumOffset is half the rise across width;
        /// height does not matter because the tilt acts only along local X.
        /// </summary>
        double Mm3dZOffset(double width, double sine)
        {
            double horizontalOffset = CenterX * sine;
            if (!UseZAlignment) return WorkHeight + horizontalOffset;

            // Explicit Z alignment controls the elevation of the drawn plane.
            double minimumOffset = Math.Abs(width * sine / 2);
            double elevationTarget = WorkHeight;
            double targetOffset = ZAlignment switch
            {
                EngravingZAlign.Above => minimumOffset,
                EngravingZAlign.Center => 0,
                EngravingZAlign.Below => -minimumOffset,
                _ => throw new InvalidOperationException("Unknown Z alignment."),
            };
            return elevationTarget + targetOffset;
        }

        /// <summary>
        /// Projects source points onto the tilted plane with a tilted-trapezoid mapping.
        /// </summary>
        internal OCC.Pnt ProjectMm3dPoint(
            OCC.Pnt source, double width, double height, OCC.Pnt centre)
        {
            ValidateMm3dGeometry(width, height, centre);
            double tilt = SlopeAngle * Math.PI / 180;
            double rotation = Rotation * Math.PI / 180;
            double sine = Math.Sin(tilt);
            double cosine = Math.Cos(tilt);
            double rotCos = Math.Cos(rotation), rotSin = Math.Sin(rotation);

            // x and y are taken relative to centre and shifted by CenterX and CenterY. x is then
            // shortened by the cosine of the tilt and rotated about centre, while Z uses the
            // unshifted source.X and ignores source.Z.
            double x = source.X - centre.X + CenterX;
            double y = source.Y - centre.Y + CenterY;
            double zOffset = Mm3dZOffset(width, sine);
            // With tilt 60, rotation 0, centre at the origin, zero centre offsets, WorkHeight 0
            // and no alignment, (10, 5) maps to (5, 5, 8.66).
            return new OCC.Pnt(
                centre.X + rotCos * x * cosine - rotSin * y,
                centre.Y + rotSin * x * cosine + rotCos * y,
                (source.X - centre.X) * sine + zOffset);
        }

        OCC.TopoDS_Shape MakeMm3dShape(
            double width, double height, OCC.Pnt centre)
        {
            ValidateMm3dGeometry(width, height, centre);
            double absoluteWidth = Math.Max(Math.Abs(width), 0.001);
            double absoluteHeight = Math.Max(Math.Abs(height), 0.001);
            // The corners are built at Z = 0 and pass through ProjectMm3dPoint, so the face agrees
            // exactly with projected points.
            var points = new[]
            {
                new OCC.Pnt(centre.X - absoluteWidth / 2,
                    centre.Y - absoluteHeight / 2, 0),
                new OCC.Pnt(centre.X + absoluteWidth / 2,
                    centre.Y - absoluteHeight / 2, 0),
                new OCC.Pnt(centre.X + absoluteWidth / 2,
                    centre.Y + absoluteHeight / 2, 0),
                new OCC.Pnt(centre.X - absoluteWidth / 2,
                    centre.Y + absoluteHeight / 2, 0),
            };
            using var polygon = new OCC.BRepBuilderAPI_MakePolygon();
            foreach (var point in points)
                polygon.Add(ProjectMm3dPoint(point, width, height, centre));
            polygon.Close();
            using var wire = polygon.Wire();
            using var face = new OCC.BRepBuilderAPI_MakeFace(wire, true);
            if (!face.IsDone()) throw new InvalidOperationException(
                "The sloped plane could not be constructed.");
            return face.Face();
        }

        OCC.TopoDS_Shape ProjectMm3d(
            OCC.TopoDS_Shape source, double width, double height, OCC.Pnt centre)
        {
            ValidateMm3dGeometry(width, height, centre);
            double tilt = SlopeAngle * Math.PI / 180;
            double rotation = Rotation * Math.PI / 180;

            // The translation carries the origin to its image under ProjectMm3dPoint, so for Z = 0
            // points this rigid move gives the same result as ProjectMm3dPoint.
            var origin = ProjectMm3dPoint(OCC.Pnt.Origin, width, height, centre);
            var tiltRotation = OCC.Trsf.Identity;
            tiltRotation.SetRotation(OCC.gp.OY, -tilt);
            var planarRotation = OCC.Trsf.Identity;
            planarRotation.SetRotation(OCC.gp.OZ, rotation);
            var translation = OCC.Trsf.Identity;
            translation.SetTranslation(origin.ToVec());
            // Applied right to left: the tilt about Y by -tilt first, giving (x·cos, y, x·sin) for
            // Z = 0, then the rotation about Z, then the translation.
            var transform = translation.Multiplied(planarRotation)
                .Multiplied(tiltRotation);
            // Attaches a location to the source instead of rebuilding its geometry.
            return source.Moved(new OCC.TopLoc_Location(transform));
        }
    }
}
