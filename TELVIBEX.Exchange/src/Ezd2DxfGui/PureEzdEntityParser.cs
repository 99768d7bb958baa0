/*
 * Turns a raw EZD entity byte stream into a tree of EntityInfo objects that carry sampled polyline
 * geometry, bounds, layer names and per-type parameters. ParseTopLevelEntities reads type tags
 * until it meets a zero tag, and hands each tag to ReadEntity. ReadEntity checks the common base
 * field block, attaches pen parameters from the supplied dictionary, and dispatches to a per-type
 * reader. Groups, hatches, vector files and text recurse through ReadChildren back into
 * ReadEntity. Every reader advances the one shared EzdByteReader cursor, so they must consume
 * exactly their own bytes in file order. After each entity is read, its bounds are finalized and
 * layer names applied; children are always handled before their parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ezd2DxfGui
{
    /// <summary>
    /// Not thread-safe: one instance owns a single read cursor over one entity buffer. Construct it
    /// once per buffer and call ParseTopLevelEntities once.
    /// </summary>
    internal sealed class PureEzdEntityParser
    {
        /// <summary>
        /// Caps the top-level count, each child list, curve section counts and point counts. This
        /// rejects corrupt length fields before they drive huge loops or allocations.
        /// </summary>
        private const int MaximumEntityCount = 1000000;
        /// <summary>
        /// Upper bound for one embedded BMP, so 134,217,728 bytes. It is checked against the length
        /// read from the BMP header before any bytes are copied.
        /// </summary>
        private const int MaximumEmbeddedBitmapBytes = 128 * 1024 * 1024;
        /// <summary>
        /// Number of samples used for a full 2π turn. Partial arcs scale this down by their sweep,
        /// so a π sweep gets 128 samples before the per-caller minimum is applied.
        /// </summary>
        private const int EllipseSamples = 256;
        private const double TwoPi = System.Math.PI * 2.0;

        /// <summary>
        /// Every tag ReadEntity can dispatch. The same set also serves the heuristic child-list
        /// scan in LooksLikeChildList, so adding a tag here widens that scan too.
        /// </summary>
        private static readonly HashSet<int> SupportedEntityTypes = new HashSet<int>
        {
            1, 2, 3, 4, 5, 6, 9, 16, 32, 48, 64, 80, 2048, 8192, 12288, 16384,
        };

        private readonly EzdByteReader _reader;
        /// <summary>
        /// Pen index to marking parameters. Lookups that miss leave the entity's parameters unset
        /// rather than failing.
        /// </summary>
        private readonly IReadOnlyDictionary<int, MarkingParametersInfo> _pens;

        internal PureEzdEntityParser(
            byte[] entityData,
            IReadOnlyDictionary<int, MarkingParametersInfo> pens)
        {
            _reader = new EzdByteReader(entityData);
            _pens = pens;
        }

        /// <summary>
        /// Reads sibling entities until a 32-bit zero tag. Each entity's index is its position in
        /// this list, and the loop throws on the first unsupported tag. The cap is checked before
        /// each add, so at most MaximumEntityCount entities are returned.
        /// </summary>
        internal List<EntityInfo> ParseTopLevelEntities()
        {
            var entities = new List<EntityInfo>();
            while (true)
            {
                int typeOffset = _reader.Position;
                int rawType = _reader.ReadInt32("顶层实体类型");
                if (rawType == 0)
                {
                    break;
                }

                // Validation happens before the count check, so an unknown tag is reported as
                // NotSupportedException with its own offset even when the list is full.
                EnsureSupportedType(rawType, typeOffset);
                if (entities.Count >= MaximumEntityCount)
                {
                    throw new InvalidDataException("EZD 实体数量超过安全上限.");
                }

                entities.Add(ReadEntity(rawType, entities.Count));
            }

            return entities;
        }

        /// <summary>
        /// The caller has already consumed the 4-byte type tag, so this method starts at the base
        /// field block. A type whose case is absent from the switch reads only the base block;
        /// every tag in SupportedEntityTypes has a case.
        /// </summary>
        private EntityInfo ReadEntity(int rawType, int index)
        {
            // Steps back over the tag just read, so error messages point at the entity start
            // rather than its base block.
            int entityOffset = _reader.Position - 4;
            var entity = new EntityInfo
            {
                Index = index,
                TypeId = checked((ushort)rawType),
                TypeName = TypeName(rawType),
            };

            List<EzdField> baseFields = _reader.ReadFieldBlock(
                $"实体 type={rawType} @0x{entityOffset:X} 基类");
            // The base block must repeat the stream tag as a 16-bit value in field 1. A mismatch
            // means the cursor is misaligned, and it fails here rather than misreading the
            // following blocks.
            if (baseFields.Count < 2 ||
                baseFields[1].Length < 2 ||
                baseFields[1].UInt16() != rawType)
            {
                throw new InvalidDataException(
                    $"EZD 实体类型校验失败: stream={rawType}, offset=0x{entityOffset:X}.");
            }

            // Field 0 is the pen index, defaulting to -1 when absent, and field 3 is the entity
            // name. The name later becomes the layer suffix in ApplyLayer.
            entity.PenIndex = PureEzdFile.GetInt32(baseFields, 0, -1);
            entity.Name = PureEzdFile.GetString(baseFields, 3);
            if (_pens.TryGetValue(entity.PenIndex, out MarkingParametersInfo penInfo))
            {
                entity.MarkingParameters = penInfo;
            }

            switch (rawType)
            {
                case 1:
                case 2:
                    ReadCurveEntity(entity);
                    break;
                case 3:
                    ReadRectangle(entity);
                    break;
                case 4:
                    ReadEllipse(entity);
                    break;
                case 5:
                    ReadEllipticArc(entity);
                    break;
                case 6:
                    ReadPolygon(entity);
                    break;
                case 16:
                case 48:
                    // Children are kept on the entity, so FinalizeBounds and ApplyLayer recurse
                    // into them instead of copying their curves.
                    entity.Children = ReadChildren($"实体 type={rawType}");
                    entity.ChildCount = entity.Children.Count;
                    break;
                case 32:
                    ReadHatchGroup(entity);
                    break;
                case 80:
                    ReadVectorFile(entity);
                    break;
                case 9:
                case 64:
                    ReadBitmap(entity);
                    break;
                case 2048:
                    ReadSuperText(entity);
                    break;
                case 8192:
                case 12288:
                case 16384:
                    // These control entities carry no geometry. Their parameter block is consumed
                    // only to keep the cursor aligned, and extraction is still marked successful.
                    _reader.ReadFieldBlock($"控制实体 type={rawType}");
                    entity.SourceCurveExtractionSucceeded = true;
                    break;
            }

            // Runs after the per-type reader, and children were already finalized inside their own
            // ReadEntity calls, so child bounds are ready to merge.
            FinalizeBounds(entity);
            ApplyLayer(entity);
            return entity;
        }

        /// <summary>
        /// Tags 1 and 2 share one section-chain layout. Only tag 1 keeps Bézier structure, and only
        /// when every section was a cubic Bézier and at least one segment exists. Otherwise just
        /// the sampled polyline is stored.
        /// </summary>
        private void ReadCurveEntity(EntityInfo entity)
        {
            ChainGeometry chain = ReadSectionChain($"曲线实体[{entity.Index}]");
            entity.SourceCurves.Add(chain.Curve);
            entity.SourceCurveExtractionSucceeded = true;
            if (entity.TypeId == 1 && chain.AllBezier && chain.BezierSegments.Count > 0)
            {
                entity.BezierSegments = chain.BezierSegments;
                // Nodes are the on-curve points: the first control point plus the end point of
                // each segment. For 7 control points that gives 3 nodes and 2 segments.
                entity.ControlPoints = chain.Nodes;
                entity.ControlPointCount = chain.Nodes.Count;
            }
        }

        /// <summary>
        /// Needs at least 8 fields: start point, end point, four corner radii in fields 2 to 5, and
        /// the matrix in field 7. The outline is built in local coordinates and then transformed,
        /// so rounding happens before any rotation or skew.
        /// </summary>
        private void ReadRectangle(EntityInfo entity)
        {
            List<EzdField> fields = _reader.ReadFieldBlock($"矩形实体[{entity.Index}]");
            RequireFieldCount(fields, 8, "矩形");
            Point2D start = ReadPointField(fields, 0, $"矩形实体[{entity.Index}]起点");
            Point2D end = ReadPointField(fields, 1, $"矩形实体[{entity.Index}]终点");
            var transform = fields[7].Matrix();

            entity.CornerBL = PureEzdFile.GetDouble(fields, 2, 0.0);
            entity.CornerBR = PureEzdFile.GetDouble(fields, 3, 0.0);
            entity.CornerTR = PureEzdFile.GetDouble(fields, 4, 0.0);
            entity.CornerTL = PureEzdFile.GetDouble(fields, 5, 0.0);

            // Normalizes the two corners so the outline runs counter-clockwise from bottom-left
            // whichever corner was stored first. For example, (5,8) and (1,2) give left 1, right
            // 5, bottom 2, top 8.
            double left = System.Math.Min(start.X, end.X);
            double right = System.Math.Max(start.X, end.X);
            double bottom = System.Math.Min(start.Y, end.Y);
            double top = System.Math.Max(start.Y, end.Y);
            // Any radius above 1e-12 switches to the rounded builder and the rounded type name.
            // ApplyLayer later maps that name to the RoundRect layer.
            bool rounded = entity.CornerBL > 1e-12 ||
                entity.CornerBR > 1e-12 ||
                entity.CornerTR > 1e-12 ||
                entity.CornerTL > 1e-12;
            entity.TypeName = rounded ? "圆角矩形" : "矩形";
            var local = rounded
                ? BuildRoundedRectangle(
                    left,
                    bottom,
                    right,
                    top,
                    entity.CornerBL,
                    entity.CornerBR,
                    entity.CornerTR,
                    entity.CornerTL)
                : new List<Point2D>
                {
                    new Point2D(left, bottom),
                    new Point2D(right, bottom),
                    new Point2D(right, top),
                    new Point2D(left, top),
                    new Point2D(left, bottom),
                };
            // Transforms the list in place, so the stored curve is already in the entity's placed
            // coordinates.
            TransformAll(local, transform);
            entity.SourceCurves.Add(CreateCurve(local, CurveType.Rectangle, true));
            entity.SourceCurveExtractionSucceeded = true;
        }

        /// <summary>
        /// Samples a full circle of the stored radius in local space and transforms each point. A
        /// non-uniform matrix therefore yields an ellipse. The start angle defaults to π/2 and the
        /// direction flag to clockwise when those fields are missing.
        /// </summary>
        private void ReadEllipse(EntityInfo entity)
        {
            List<EzdField> fields = _reader.ReadFieldBlock($"椭圆实体[{entity.Index}]");
            RequireFieldCount(fields, 6, "椭圆");
            Point2D center = ReadPointField(fields, 0, $"椭圆实体[{entity.Index}]中心");
            double radius = System.Math.Abs(PureEzdFile.GetDouble(fields, 1, 0.0));
            double start = PureEzdFile.GetDouble(fields, 2, System.Math.PI / 2.0);
            bool clockwise = PureEzdFile.GetInt32(fields, 3, 1) != 0;
            var transform = fields[5].Matrix();

            var points = new List<Point2D>(EllipseSamples + 1);
            double direction = clockwise ? -1.0 : 1.0;
            for (int i = 0; i <= EllipseSamples; i++)
            {
                // With i running 0..256 inclusive, the last angle is start ± 2π, so the 257th
                // point repeats the first and the curve closes itself.
                double angle = start + direction * TwoPi * i / EllipseSamples;
                Point2D point = new Point2D(
                    center.X + radius * System.Math.Cos(angle),
                    center.Y + radius * System.Math.Sin(angle));
                points.Add(transform.Transform(point));
            }

            Point2D transformedCenter = transform.Transform(center);
            entity.EllipseCenterX = transformedCenter.X;
            entity.EllipseCenterY = transformedCenter.Y;
            entity.SourceCurves.Add(CreateCurve(points, CurveType.Ellipse, true));
            entity.SourceCurveExtractionSucceeded = true;
            // Radii are measured from the transformed samples as the largest |dx| and |dy| from
            // the transformed center. A circle scaled by (2,1) with radius 5 gives 10 and 5.
            SetEllipseParametersFromPoints(entity, points, transformedCenter);
            // A difference under 0.01 in those radii is treated as a circle.
            entity.TypeName = System.Math.Abs(
                entity.EllipseRadiusX - entity.EllipseRadiusY) < 0.01
                ? "圆"
                : "椭圆";
        }

        /// <summary>
        /// Needs 7 fields. Fields 1 and 2 are the bounding-box corners, 3 and 4 the start and end
        /// angles, 5 the direction flag and 6 the matrix. Radii are half the box width and height,
        /// so an axis-aligned arc is sampled before the transform is applied.
        /// </summary>
        private void ReadEllipticArc(EntityInfo entity)
        {
            List<EzdField> fields = _reader.ReadFieldBlock(
                $"椭圆弧实体[{entity.Index}]");
            RequireFieldCount(fields, 7, "椭圆弧");

            // 椭圆弧使用外接框模型。
            // center：端点对称中心
            Point2D a = ReadPointField(
                fields,
                1,
                $"椭圆弧实体[{entity.Index}]外接框起点");

            Point2D b = ReadPointField(
                fields,
                2,
                $"椭圆弧实体[{entity.Index}]外接框终点");

            Point2D center = Midpoint(a, b);

            double xRadius = System.Math.Abs(b.X - a.X) / 2.0;

            double yRadius = System.Math.Abs(b.Y - a.Y) / 2.0;

            // A degenerate box would give a zero radius on one axis. It is rejected rather than
            // producing a flat line.
            if (xRadius < 1e-12 || yRadius < 1e-12)
            {
                throw new InvalidDataException(
                    $"EZD 椭圆弧实体[{entity.Index}]外接框尺寸为零.");
            }

            double startAngle =
                PureEzdFile.GetDouble(fields, 3, 0.0);

            double endAngle =
                PureEzdFile.GetDouble(fields, 4, TwoPi);

            bool clockwise =
                PureEzdFile.GetInt32(fields, 5, 0) != 0;

            var transform = fields[6].Matrix();

            double sweep = endAngle - startAngle;

            // A sweep of about zero or about ±2π both mean a closed ellipse. The direction flag
            // then picks the sign of the full turn.
            bool fullEllipse =
                System.Math.Abs(sweep) < 1e-9 ||
                System.Math.Abs(System.Math.Abs(sweep) - TwoPi) < 1e-6;

            if (fullEllipse)
            {
                sweep = clockwise ? -TwoPi : TwoPi;
            }
            else if (clockwise && sweep > 0.0)
            {
                sweep -= TwoPi;
            }
            else if (!clockwise && sweep < 0.0)
            {
                sweep += TwoPi;
            }

            // Sampling is proportional to the sweep with a floor of 16 segments. A π sweep gives
            // ceil(256·π/2π) = 128, while a 0.1 rad sweep gives ceil(4.07) = 5, which is raised to
            // 16.
            int segments = System.Math.Max(
                16,
                (int)System.Math.Ceiling(
                    EllipseSamples *
                    System.Math.Min(TwoPi, System.Math.Abs(sweep)) /
                    TwoPi));

            var local = new List<Point2D>(segments + 1);

            for (int i = 0; i <= segments; i++)
            {
                double angle = startAngle + sweep * i / segments;

                local.Add(
                    new Point2D(
                        center.X + xRadius * System.Math.Cos(angle),
                        center.Y + yRadius * System.Math.Sin(angle)));
            }

            TransformAll(local, transform);

            Point2D transformedCenter = transform.Transform(center);

            entity.EllipseCenterX = transformedCenter.X;
            entity.EllipseCenterY = transformedCenter.Y;
            // The stored angles are the raw field values, not the normalized sweep, so consumers
            // see the file's own start and end.
            entity.StartAngle = startAngle;
            entity.EndAngle = endAngle;

            // Only a full ellipse is marked closed. A partial arc stays an open polyline.
            entity.SourceCurves.Add(
                CreateCurve(local, CurveType.Ellipse, fullEllipse));

            entity.SourceCurveExtractionSucceeded = true;

            SetEllipseParametersFromPoints(
                entity,
                local,
                transformedCenter);

            entity.TypeName = fullEllipse
                ? (System.Math.Abs(
                    entity.EllipseRadiusX -
                    entity.EllipseRadiusY) < 0.01
                        ? "圆"
                        : "椭圆")
                : "椭圆弧";
        }

        /// <summary>
        /// Needs 10 fields. The flags, frame corners, rotation, radius offsets and side count come
        /// from fields 0 to 7, and the matrix from field 9. The side count must be 3 to 100000. It
        /// builds 2n vertices that alternate outer and inner, starting from the top (π/2) and
        /// stepping 2π/n.
        /// </summary>
        private void ReadPolygon(EntityInfo entity)
        {
            List<EzdField> fields = _reader.ReadFieldBlock($"多边形实体[{entity.Index}]");
            RequireFieldCount(fields, 10, "多边形");
            int flags = PureEzdFile.GetInt32(fields, 0, 0);
            Point2D start = ReadPointField(fields, 1, $"多边形实体[{entity.Index}]起点");
            Point2D end = ReadPointField(fields, 2, $"多边形实体[{entity.Index}]终点");
            double rotationAngle = PureEzdFile.GetDouble(fields, 3, 0.0);
            double outerRadiusOffset = PureEzdFile.GetDouble(fields, 4, 0.0);
            double innerRotationOffset = PureEzdFile.GetDouble(fields, 5, 0.0);
            double innerRadiusOffset = PureEzdFile.GetDouble(fields, 6, 0.0);
            int n = PureEzdFile.GetInt32(fields, 7, 0);
            if (n < 3 || n > 100000)
            {
                throw new InvalidDataException($"EZD 多边形边数异常: {n}.");
            }
            var transform = fields[9].Matrix();

            double cx = (start.X + end.X) / 2.0;
            double cy = (start.Y + end.Y) / 2.0;
            double width = System.Math.Abs(end.X - start.X);
            double height = System.Math.Abs(end.Y - start.Y);
            // The base radius comes from the shorter frame side. xScale and yScale stretch it back
            // to the full frame: a 20×10 frame gives radius 5, xScale 2 and yScale 1.
            double radius = System.Math.Min(width, height) / 2.0;
            if (radius < 1e-12)
            {
                throw new InvalidDataException("EZD 多边形外接框尺寸为零.");
            }

            double angleStep = TwoPi / n;
            double halfStep = angleStep / 2.0;
            // By default the inner vertex sits at the apothem, r·cos(π/n). That places it exactly
            // on the midpoint of each edge, so the shape stays a plain polygon. For n=6 and r=10
            // the inner radius is 8.66.
            double innerRadius = radius * System.Math.Cos(halfStep);
            // With flag bit 0 set and at least 5 sides, the inner radius becomes
            // r·cos(2π/n)/cos(π/n). That is where chords joining every other outer vertex cross.
            // For n=5 it is about 0.382·r.
            if ((flags & 1) != 0 && n >= 5)
            {
                double cosine = System.Math.Cos(halfStep);
                if (System.Math.Abs(cosine) > 1e-12)
                {
                    innerRadius = radius * System.Math.Cos(angleStep) / cosine;
                }
            }

            double outerRadius = radius + outerRadiusOffset;
            double innerRadiusFinal = innerRadius + innerRadiusOffset;
            double xScale = width / (radius * 2.0);
            double yScale = height / (radius * 2.0);

            var points = new List<Point2D>(n * 2 + 1);
            for (int i = 0; i < n; i++)
            {
                double baseAngle = System.Math.PI / 2.0 + angleStep * i;
                double outerAngle = baseAngle + rotationAngle;
                double innerAngle = baseAngle + halfStep + innerRotationOffset;
                points.Add(transform.Transform(new Point2D(
                    cx + xScale * outerRadius * System.Math.Cos(outerAngle),
                    cy + yScale * outerRadius * System.Math.Sin(outerAngle))));
                points.Add(transform.Transform(new Point2D(
                    cx + xScale * innerRadiusFinal * System.Math.Cos(innerAngle),
                    cy + yScale * innerRadiusFinal * System.Math.Sin(innerAngle))));
            }
            // Appends the first vertex again, so the list holds 2n+1 points and the closed curve
            // ends where it starts.
            points.Add(points[0]);

            entity.PolygonSides = n;
            // The frame's four corners go through the same matrix as the outline, so they stay
            // aligned with it.
            entity.PolygonFramePoints = new List<Point2D>
            {
                transform.Transform(new Point2D(System.Math.Min(start.X, end.X), System.Math.Min(start.Y, end.Y))),
                transform.Transform(new Point2D(System.Math.Max(start.X, end.X), System.Math.Min(start.Y, end.Y))),
                transform.Transform(new Point2D(System.Math.Max(start.X, end.X), System.Math.Max(start.Y, end.Y))),
                transform.Transform(new Point2D(System.Math.Min(start.X, end.X), System.Math.Max(start.Y, end.Y))),
            };
            entity.PolygonRotationAngle = rotationAngle;
            // Ratios are relative to the unscaled base radius. Zero offsets give an outer ratio of
            // 1 and an inner ratio of cos(π/n) in the default case.
            entity.PolygonOuterRadiusRatio = outerRadius / radius;
            // Stores the inner angle relative to the outer vertices, removing the outer rotation
            // that the inner angle does not include.
            entity.PolygonInnerRotationOffset = halfStep + innerRotationOffset - rotationAngle;
            entity.PolygonInnerRadiusRatio = innerRadiusFinal / radius;
            entity.SourceCurves.Add(CreateCurve(points, CurveType.Polygon, true));
            entity.SourceCurveExtractionSucceeded = true;
        }

        /// <summary>
        /// The byte order is child contours, then a parameter block, then an optional expanded-line
        /// cache. The children stay attached as Children and supply this entity's geometry and
        /// bounds.
        /// </summary>
        private void ReadHatchGroup(EntityInfo entity)
        {
            entity.Children = ReadChildren($"填充实体[{entity.Index}]源轮廓");
            entity.ChildCount = entity.Children.Count;
            List<EzdField> fields = _reader.ReadFieldBlock(
                $"填充实体[{entity.Index}]参数");
            entity.HatchParameters = BuildHatchParameters(fields);

            // EngParam 在设备运行时保存一份展开后的填充线，
            // 以 15 开头。它与前面已解析的源轮廓表达的是同一个
            // 填充结果。这里只跳过缓存，不把它添加到 HATCH 了；
            // 否则 DXF 中会出现重复填充，甚至像模型 1 的标记图层
            // 一样产生错误的线宽视觉效果。
            if (_reader.Remaining >= 4 && _reader.PeekInt32() == 15)
            {
                List<EzdField> cacheBase = _reader.ReadFieldBlock(
                    "填充展开缓存基类");
                // The cache's base block must carry tag 16 in field 1. Its children are then read
                // only to advance the cursor, and the result is discarded.
                if (cacheBase.Count < 2 || cacheBase[1].UInt16() != 16)
                {
                    throw new InvalidDataException(
                        "EZD 填充展开缓存类型无效.");
                }

                ReadChildren(
                    $"填充实体[{entity.Index}]展开缓存");
            }
        }

        /// <summary>
        /// Picks the layout by field count. With 54 or more fields the three slots use scattered
        /// indices for the rotate, reduction, loop and accuracy values, and contour order comes
        /// from field 44. Otherwise up to three 8-field groups at 1, 9 and 17 are read, and only
        /// those fully present are added.
        /// </summary>
        private HatchParametersInfo BuildHatchParameters(
            List<EzdField> fields)
        {
            var result = new HatchParametersInfo
            {
                ContourEnabled = PureEzdFile.GetInt32(fields, 0, 0) != 0,
            };

            // 设备更高版本把填充参数直接保存在 Field[1..56]。
            if (fields.Count >= 54)
            {
                result.Slots.Add(BuildHatchSlot(
                    fields,
                    start: 1,
                    rotateIndex: 18,
                    reductionIndex: 29,
                    loopCountIndex: 32,
                    loopDistanceIndex: 35,
                    accuracyIndex: 38));
                result.Slots.Add(BuildHatchSlot(
                    fields,
                    start: 9,
                    rotateIndex: 19,
                    reductionIndex: 30,
                    loopCountIndex: 33,
                    loopDistanceIndex: 36,
                    accuracyIndex: 39));
                result.Slots.Add(BuildHatchSlot(
                    fields,
                    start: 20,
                    rotateIndex: 28,
                    reductionIndex: 31,
                    loopCountIndex: 34,
                    loopDistanceIndex: 37,
                    accuracyIndex: 40));
                result.ContourFirst =
                    PureEzdFile.GetInt32(fields, 44, 0) != 0;
                return result;
            }

            // 较老版本仍保留三组 HatchParam，每组 8 个字段。
            foreach (int start in new[] { 1, 9, 17 })
            {
                // A group at start s needs fields s..s+7, so the count must reach s+8. With 20
                // fields only the groups at 1 and 9 are added.
                if (fields.Count >= start + 8)
                {
                    result.Slots.Add(BuildHatchSlot(
                        fields,
                        start,
                        -1,
                        -1,
                        -1,
                        -1,
                        -1));
                }
            }

            // The older layout has no separate order field, so contour order follows the
            // contour-enabled flag.
            result.ContourFirst = result.ContourEnabled;
            return result;
        }

        /// <summary>
        /// Each slot's first 8 fields are, in order, the enable flag, pen index, attribute, edge
        /// distance, line distance, start offset, end offset and angle. The rest come from the
        /// explicit indices. The old layout passes -1 for those.
        /// </summary>
        private HatchSlotParametersInfo BuildHatchSlot(
            List<EzdField> fields,
            int start,
            int rotateIndex,
            int reductionIndex,
            int loopCountIndex,
            int loopDistanceIndex,
            int accuracyIndex)
        {
            int penIndex = PureEzdFile.GetInt32(fields, start + 1, -1);
            // The lookup result is ignored. A missing pen leaves MarkingParameters at its default.
            _pens.TryGetValue(penIndex, out MarkingParametersInfo penInfo);

            return new HatchSlotParametersInfo
            {
                Enabled = PureEzdFile.GetInt32(fields, start, 0) != 0,
                PenIndex = penIndex,
                MarkingParameters = penInfo,
                Attribute =
                    PureEzdFile.GetInt32(fields, start + 2, 0),
                EdgeDistance =
                    PureEzdFile.GetDouble(fields, start + 3, 0.0),
                LineDistance =
                    PureEzdFile.GetDouble(fields, start + 4, 0.0),
                StartOffset =
                    PureEzdFile.GetDouble(fields, start + 5, 0.0),
                EndOffset =
                    PureEzdFile.GetDouble(fields, start + 6, 0.0),
                AngleDegrees =
                    PureEzdFile.GetDouble(fields, start + 7, 0.0),
                RotateAngleDegrees =
                    PureEzdFile.GetDouble(fields, rotateIndex, 0.0),
                LineReduction =
                    PureEzdFile.GetDouble(fields, reductionIndex, 0.0),
                LoopCount =
                    PureEzdFile.GetInt32(fields, loopCountIndex, 0),
                LoopDistance =
                    PureEzdFile.GetDouble(fields, loopDistanceIndex, 0.0),
                CalculationAccuracy =
                    PureEzdFile.GetDouble(fields, accuracyIndex, 0.0),
            };
        }

        /// <summary>
        /// Unlike groups, the children are not attached. Their curves, including nested ones, are
        /// copied into this entity's SourceCurves. Bounds therefore come from those curves
        /// directly, and ApplyLayer later renames the same curve objects to this entity's layer.
        /// </summary>
        private void ReadVectorFile(EntityInfo entity)
        {
            List<EntityInfo> children = ReadChildren(
                $"矢量文件实体[{entity.Index}]");
            entity.ChildCount = children.Count;

            // 矢量文件参数块保存文件名、双字节路径、保存路径和留边，
            // 不能把它误认为几何坐标。
            _reader.ReadFieldBlock($"矢量文件实体[{entity.Index}]参数");

            var curves = new List<TypedCurve>();
            foreach (EntityInfo child in children)
            {
                FlattenCurves(child, curves);
            }
            entity.SourceCurves.AddRange(curves);
            entity.SourceCurveExtractionSucceeded = true;
        }

        /// <summary>
        /// Reads the parameter block, validates placement, then takes the raw BMP bytes that follow
        /// it. The origin point is field 2. Width and height are fields 5 and 4, in that order.
        /// Later fields use their defaults when the block is shorter.
        /// </summary>
        private void ReadBitmap(EntityInfo entity)
        {
            List<EzdField> fields = _reader.ReadFieldBlock(
                $"位图实体[{entity.Index}]参数");
            RequireFieldCount(fields, 6, "位图");
            Point2D origin = ReadPointField(
                fields,
                2,
                $"位图实体[{entity.Index}]原点");
            entity.BitmapFileName = PureEzdFile.GetString(fields, 0);
            entity.BitmapDynamicReadFile =
                PureEzdFile.GetInt32(fields, 1, 0) != 0;
            entity.BitmapOriginX = origin.X;
            entity.BitmapOriginY = origin.Y;
            entity.BitmapRotationAngle =
                PureEzdFile.GetDouble(fields, 3, 0.0);
            entity.BitmapPhysicalHeight =
                PureEzdFile.GetDouble(fields, 4, 0.0);
            entity.BitmapPhysicalWidth =
                PureEzdFile.GetDouble(fields, 5, 0.0);
            entity.BitmapFixedDpi =
                PureEzdFile.GetInt32(fields, 6, 0) != 0;

            // Field[7]和Field[8]是雕刻位图 X/Y 方向的缩放百分比，
            // [9]是位图 DPI，[10]是加工疏密模式。
            // [13]/[14]/[15] 保存 ActDotDuration、双向扫描和点加工模式；
            // [16] 保存启用灰度功率调整，[59..314] 保存 256 个功率映射。
            entity.BitmapScaleXPercent =
                PureEzdFile.GetDouble(fields, 7, 100.0);
            entity.BitmapScaleYPercent =
                PureEzdFile.GetDouble(fields, 8, 100.0);
            entity.BitmapDpi =
                PureEzdFile.GetInt32(fields, 9, 300);
            entity.BitmapProcessingFlags =
                PureEzdFile.GetInt32(fields, 10, 0);
            entity.BitmapDotDuration =
                PureEzdFile.GetDouble(fields, 13, 0.1);
            entity.BitmapBiDirectionalScan =
                PureEzdFile.GetInt32(fields, 14, 0) != 0;
            entity.BitmapDotMode =
                PureEzdFile.GetInt32(fields, 15, 1) != 0;
            entity.BitmapAdjustPower =
                PureEzdFile.GetInt32(fields, 16, 0) != 0;
            entity.BitmapGrayscalePowerMap =
                ReadBitmapGrayscalePowerMap(fields);

            // Non-finite values or a non-positive size would make GetBitmapCorners produce
            // unusable bounds, so they are rejected here.
            if (!double.IsFinite(entity.BitmapOriginX) ||
                !double.IsFinite(entity.BitmapOriginY) ||
                !double.IsFinite(entity.BitmapRotationAngle) ||
                !double.IsFinite(entity.BitmapPhysicalWidth) ||
                !double.IsFinite(entity.BitmapPhysicalHeight) ||
                entity.BitmapPhysicalWidth <= 0.0 ||
                entity.BitmapPhysicalHeight <= 0.0)
            {
                throw new InvalidDataException(
                    $"EZD 位图位置或尺寸异常: origin=({entity.BitmapOriginX},{entity.BitmapOriginY}), " +
                    $"size={entity.BitmapPhysicalWidth}x{entity.BitmapPhysicalHeight}, " +
                    $"angle={entity.BitmapRotationAngle}.");
            }

            // Needs at least the BM signature and the 32-bit size after it. The size sits at
            // offset 2 of a BMP file header, little-endian.
            if (_reader.Remaining < 6 ||
                _reader.PeekByte(0) != 'B' ||
                _reader.PeekByte(1) != 'M')
            {
                throw new NotSupportedException(
                    "EZD 位图实体不是受支持的嵌入 BMP 格式.");
            }

            uint bitmapLength = _reader.PeekUInt32(2);
            // 14 bytes is the BMP file header alone, so anything smaller cannot be a BMP.
            if (bitmapLength < 14 ||
                bitmapLength > MaximumEmbeddedBitmapBytes ||
                bitmapLength > int.MaxValue)
            {
                throw new InvalidDataException(
                    $"EZD 嵌入 BMP 长度异常: {bitmapLength}.");
            }

            // Copies the whole file, header included, using the header's own size. The cursor ends
            // just past the bitmap.
            entity.BitmapData = _reader.ReadBytes(
                (int)bitmapLength,
                "嵌入 BMP");
            entity.SourceCurveExtractionSucceeded = true;
        }

        /// <summary>
        /// Needs 315 fields to reach index 314. Any empty entry in 59..314 discards the whole map.
        /// Entries of 4 bytes or more are read as Int32, shorter ones as a byte, and each is
        /// clamped to 0..255, so 300 becomes 255 and -5 becomes 0.
        /// </summary>
        private static byte[] ReadBitmapGrayscalePowerMap(
            List<EzdField> fields)
        {
            if (fields.Count < 59 + 256)
            {
                return null;
            }

            var result = new byte[256];
            for (int index = 0; index < 256; index++)
            {
                EzdField field = fields[59 + index];
                if (field.Length == 0)
                {
                    return null;
                }

                int value = field.Length >= 4
                    ? field.Int32()
                    : field.Byte();
                result[index] = (byte)System.Math.Clamp(value, 0, 255);
            }

            return result;
        }

        /// <summary>
        /// After the parameter block, the outline children are located by scanning rather than at a
        /// fixed offset. Their curves are flattened into this entity, as with vector files, so
        /// Children stays null.
        /// </summary>
        private void ReadSuperText(EntityInfo entity)
        {
            List<EzdField> fields = _reader.ReadFieldBlock($"文本实体[{entity.Index}]参数");
            entity.TextContent = PureEzdFile.GetString(fields, 10);
            entity.CharHeight = PureEzdFile.GetDouble(fields, 1, 0.0);
            entity.CharWidth = PureEzdFile.GetDouble(fields, 2, 0.0);
            entity.CharAngle = PureEzdFile.GetDouble(fields, 3, 0.0);

            string fontName = PureEzdFile.GetString(fields, 18);
            string nonBarcodeFontName = PureEzdFile.GetString(fields, 44);
            // A barcode keeps its symbology name from field 18 as BarcodeFormat and takes the
            // display font from field 44. Plain text prefers field 18 and falls back to field 44
            // when it is blank.
            entity.IsBarcode = IsBarcodeFont(fontName);
            if (entity.IsBarcode)
            {
                entity.BarcodeFormat = fontName;
                entity.FontName = nonBarcodeFontName;
                entity.TypeName = $"条码[{fontName}](\"{entity.TextContent}\")";
            }
            else
            {
                entity.FontName = !string.IsNullOrWhiteSpace(fontName)
                    ? fontName
                    : nonBarcodeFontName;
                entity.TypeName = $"文本(\"{entity.TextContent}\")";
            }

            int scanStart = _reader.Position;
            List<EntityInfo> children = FindTextChildren(scanStart);
            entity.ChildCount = children.Count;
            foreach (EntityInfo child in children)
            {
                FlattenCurves(child, entity.SourceCurves);
            }
            entity.SourceCurveExtractionSucceeded = true;
        }

        /// <summary>
        /// Probes every even offset from the current position up to 12 bytes before the end. At
        /// each candidate that passes LooksLikeChildList it tries a full ReadChildren. Parse
        /// failures just move on, because the next attempt resets Position. If nothing parses, the
        /// cursor goes back to where the scan started and NotSupportedException is thrown.
        /// </summary>
        private List<EntityInfo> FindTextChildren(int scanStart)
        {
            int closeEntityBoundary = _reader.Position;
            for (int offset = scanStart;
                 offset <= _reader.Length - 12;
                 offset += 2)
            {
                if (!LooksLikeChildList(offset))
                {
                    continue;
                }

                try
                {
                    _reader.Position = offset;
                    return ReadChildren("文本展开轮廓");
                }
                catch (InvalidDataException)
                {
                    continue;
                }
                catch (NotSupportedException)
                {
                    continue;
                }
            }

            _reader.Position = closeEntityBoundary;
            throw new NotSupportedException("未找到 EZD 文本实体的展开轮廓边界.");
        }

        /// <summary>
        /// A cheap prefilter needing three Int32 values: a count in 1..MaximumEntityCount, a
        /// supported first child tag, and the value 15 where that child's base block begins. The
        /// same value is the one the hatch cache check peeks for. Offsets up to Length-12 keep the
        /// last read within the buffer.
        /// </summary>
        private bool LooksLikeChildList(int offset)
        {
            int count = _reader.Int32At(offset);
            if (count <= 0 || count > MaximumEntityCount)
            {
                return false;
            }

            int childType = _reader.Int32At(offset + 4);
            return SupportedEntityTypes.Contains(childType) &&
                _reader.Int32At(offset + 8) == 15;
        }

        /// <summary>
        /// A 32-bit count followed by that many tagged entities, with indices restarting at 0 for
        /// each list. Capacity is capped at 4096, so a large but valid count grows the list instead
        /// of preallocating it.
        /// </summary>
        private List<EntityInfo> ReadChildren(string context)
        {
            int count = _reader.ReadInt32(context + "子实体数量");
            if (count < 0 || count > MaximumEntityCount)
            {
                throw new InvalidDataException(
                    $"{context}子实体数量异常: {count}.");
            }

            var result = new List<EntityInfo>(System.Math.Min(count, 4096));
            for (int i = 0; i < count; i++)
            {
                int typeOffset = _reader.Position;
                int rawType = _reader.ReadInt32($"{context}子实体[{i}]类型");
                EnsureSupportedType(rawType, typeOffset);
                result.Add(ReadEntity(rawType, i));
            }
            return result;
        }

        /// <summary>
        /// Layout: section count, closed flag, then per section a 16-bit type and a length-prefixed
        /// metadata blob that is skipped, followed by the type's payload. All sections append to
        /// one polyline through AppendPoint, so a point equal to the previous one is dropped at
        /// each join.
        /// </summary>
        private ChainGeometry ReadSectionChain(string context)
        {
            int sectionCount = _reader.ReadInt32(context + "段数量");
            bool closed = _reader.ReadInt32(context + "闭合标记") != 0;
            if (sectionCount < 0 || sectionCount > MaximumEntityCount)
            {
                throw new InvalidDataException(
                    $"{context}段数量异常: {sectionCount}.");
            }

            var points = new List<Point2D>();
            var bezierSegments = new List<BezierSegment>();
            var nodes = new List<Point2D>();
            // Starts true only when sections exist. Any non-Bézier section clears it, so an empty
            // chain never reports Bézier data.
            bool allBezier = sectionCount > 0;
            for (int sectionIndex = 0;
                 sectionIndex < sectionCount;
                 sectionIndex++)
            {
                ushort sectionType = _reader.ReadUInt16(
                    $"{context}段[{sectionIndex}]类型");
                int metadataLength = _reader.ReadInt32(
                    $"{context}段[{sectionIndex}]元数据长度");
                _reader.Skip(
                    metadataLength,
                    $"{context}段[{sectionIndex}]元数据");

                switch (sectionType)
                {
                    case 0x0001:
                        allBezier = false;
                        AppendPoint(points, _reader.ReadPoint(context + "点"));
                        break;
                    case 0x0100:
                        allBezier = false;
                        int pointCount = _reader.ReadInt32(
                            context + "直线点数量");
                        if (pointCount < 0 || pointCount > MaximumEntityCount)
                        {
                            throw new InvalidDataException(
                                $"{context}直线点数量异常: {pointCount}.");
                        }
                        for (int i = 0; i < pointCount; i++)
                        {
                            AppendPoint(
                                points,
                                _reader.ReadPoint($"{context}直线点[{i}]"));
                        }
                        break;
                    case 0x0002:
                    case 0x0003:
                    {
                        allBezier = false;
                        Point2D arcCenter = _reader.ReadPoint(
                            context + "圆弧中心");
                        double arcRadius = System.Math.Abs(_reader.ReadDouble(
                            context + "圆弧半径"));
                        double arcStart = _reader.ReadDouble(
                            context + "圆弧起角");
                        double arcSweep =
                            _reader.ReadDouble(context + "圆弧终角") - arcStart;
                        // Type 3 always draws a full circle. Type 2 does too when its end equals
                        // its start. Arcs use a floor of 8 samples, so a π/2 arc gets ceil(64) =
                        // 64 segments.
                        if (sectionType == 0x0003 ||
                            System.Math.Abs(arcSweep) < 1e-12)
                        {
                            arcSweep = TwoPi;
                        }
                        int arcSamples = System.Math.Max(
                            8,
                            (int)System.Math.Ceiling(
                                EllipseSamples *
                                System.Math.Min(TwoPi, System.Math.Abs(arcSweep)) /
                                TwoPi));
                        for (int i = 0; i <= arcSamples; i++)
                        {
                            double angle = arcStart + arcSweep * i / arcSamples;
                            AppendPoint(points, new Point2D(
                                arcCenter.X + arcRadius * System.Math.Cos(angle),
                                arcCenter.Y + arcRadius * System.Math.Sin(angle)));
                        }
                        break;
                    }
                    case 0x0004:
                    {
                        allBezier = false;
                        Point2D ellipseCenter = _reader.ReadPoint(
                            context + "椭圆中心");
                        double a = System.Math.Abs(_reader.ReadDouble(
                            context + "椭圆长半径"));
                        double b = System.Math.Abs(_reader.ReadDouble(
                            context + "椭圆短半径"));
                        double rotation = _reader.ReadDouble(
                            context + "椭圆旋转角");
                        double ellipseStart = _reader.ReadDouble(
                            context + "椭圆起角");
                        double ellipseSweep = _reader.ReadDouble(
                            context + "椭圆终角") - ellipseStart;
                        if (System.Math.Abs(ellipseSweep) < 1e-12)
                        {
                            ellipseSweep = TwoPi;
                        }
                        int ellipseSamples = System.Math.Max(
                            8,
                            (int)System.Math.Ceiling(
                                EllipseSamples *
                                System.Math.Min(
                                    TwoPi,
                                    System.Math.Abs(ellipseSweep)) /
                                TwoPi));
                        // Rotates each local ellipse point by the section's angle around its
                        // center. This is the standard 2D rotation applied before translating.
                        double rotationCosine =
                            System.Math.Cos(rotation);
                        double rotationSine =
                            System.Math.Sin(rotation);
                        for (int i = 0; i <= ellipseSamples; i++)
                        {
                            double angle = ellipseStart +
                                ellipseSweep * i / ellipseSamples;
                            double localX = a * System.Math.Cos(angle);
                            double localY = b * System.Math.Sin(angle);
                            AppendPoint(points, new Point2D(
                                ellipseCenter.X +
                                localX * rotationCosine -
                                localY * rotationSine,
                                ellipseCenter.Y +
                                localX * rotationSine +
                                localY * rotationCosine));
                        }
                        break;
                    }
                    case 0x0300:
                    {
                        int controlCount = _reader.ReadInt32(
                            context + "贝塞尔控制点数量");
                        // Cubic chains share end points, so a valid count is 3k+1 with k≥1. 4, 7
                        // and 10 pass; 5 and 6 are rejected.
                        if (controlCount < 4 ||
                            controlCount > MaximumEntityCount ||
                            (controlCount - 1) % 3 != 0)
                        {
                            throw new InvalidDataException(
                                $"{context}贝塞尔控制点数量异常: {controlCount}.");
                        }
                        var controls = new List<Point2D>(controlCount);
                        for (int controlIndex = 0;
                             controlIndex < controlCount;
                             controlIndex++)
                        {
                            controls.Add(_reader.ReadPoint(
                                $"{context}贝塞尔控制点[{controlIndex}]"));
                        }

                        // Only the first Bézier section seeds the start node. Later sections are
                        // assumed to continue from the previous end, so only their segment ends
                        // are added.
                        if (nodes.Count == 0)
                        {
                            nodes.Add(controls[0]);
                        }

                        for (int i = 0; i + 3 < controls.Count; i += 3)
                        {
                            Point2D p0 = controls[i];
                            Point2D p1 = controls[i + 1];
                            Point2D p2 = controls[i + 2];
                            Point2D p3 = controls[i + 3];
                            List<Point2D> sampled =
                                SampleCubicBezier(p0, p1, p2, p3);
                            foreach (Point2D point in sampled)
                            {
                                AppendPoint(points, point);
                            }

                            bezierSegments.Add(new BezierSegment
                            {
                                StartPoint = p0,
                                EndPoint = p3,
                                SampledPoints = sampled,
                            });
                            nodes.Add(p3);
                        }
                        break;
                    }
                    default:
                        throw new NotSupportedException(
                            $"暂不支持 EZD 曲线段类型 0x{sectionType:X}.");
                }
            }

            // Closure adds the start point only when the ends differ by more than SamePoint's 1e-9
            // tolerance.
            if (closed && points.Count > 1 && !SamePoint(points[0], points[points.Count - 1]))
            {
                points.Add(points[0]);
            }

            return new ChainGeometry
            {
                Curve = CreateCurve(points, CurveType.Polyline, closed),
                BezierSegments = bezierSegments,
                Nodes = nodes,
                AllBezier = allBezier,
            };
        }

        /// <summary>
        /// Returns the start point followed by the end point of every flat sub-curve, in order
        /// along the curve.
        /// </summary>
        private static List<Point2D> SampleCubicBezier(
            Point2D p0,
            Point2D p1,
            Point2D p2,
            Point2D p3)
        {
            var result = new List<Point2D> { p0 };
            SubdivideCubic(p0, p1, p2, p3, result, 0);
            return result;
        }

        /// <summary>
        /// Recursive midpoint (de Casteljau) subdivision. A piece stops when both inner control
        /// points lie within 0.002 units of its chord, or at depth 12. That bounds one cubic at
        /// 4096 pieces. Only each piece's end is appended, so shared midpoints are added once.
        /// </summary>
        private static void SubdivideCubic(
            Point2D p0,
            Point2D p1,
            Point2D p2,
            Point2D p3,
            List<Point2D> result,
            int depth)
        {
            if (depth >= 12 ||
                (DistanceToLine(p1, p0, p3) <= 0.002 &&
                 DistanceToLine(p2, p0, p3) <= 0.002))
            {
                result.Add(p3);
                return;
            }

            // These six midpoints split the cubic at t = 0.5 into two cubics that trace the same
            // curve.
            Point2D ab = Midpoint(p0, p1);
            Point2D bc = Midpoint(p1, p2);
            Point2D cd = Midpoint(p2, p3);
            Point2D abc = Midpoint(ab, bc);
            Point2D bcd = Midpoint(bc, cd);
            Point2D middle = Midpoint(abc, bcd);
            SubdivideCubic(p0, ab, abc, middle, result, depth + 1);
            SubdivideCubic(middle, bcd, cd, p3, result, depth + 1);
        }

        /// <summary>
        /// Perpendicular distance via the cross product divided by the chord length. A chord
        /// shorter than 1e-12 falls back to plain point distance, avoiding a divide by zero.
        /// </summary>
        private static double DistanceToLine(Point2D point, Point2D start, Point2D end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length2 = dx * dx + dy * dy;
            if (length2 <= 1e-24)
            {
                return Distance(point, start);
            }

            return System.Math.Abs(
                (point.X - start.X) * dy - (point.Y - start.Y) * dx) /
                System.Math.Sqrt(length2);
        }

        /// <summary>
        /// Walks counter-clockwise from the start of the bottom edge: each straight edge, then that
        /// corner's quarter arc. Radii are clamped to half the shorter side. A 10×4 rectangle with
        /// radius 5 corners therefore uses radius 2, and the straight top and bottom edges become 6
        /// long.
        /// </summary>
        private static List<Point2D> BuildRoundedRectangle(
            double left,
            double bottom,
            double right,
            double top,
            double bottomLeft,
            double bottomRight,
            double topRight,
            double topLeft)
        {
            double maxRadius = System.Math.Max(
                0.0,
                System.Math.Min(right - left, top - bottom) / 2.0);
            bottomLeft = System.Math.Clamp(bottomLeft, 0.0, maxRadius);
            bottomRight = System.Math.Clamp(bottomRight, 0.0, maxRadius);
            topRight = System.Math.Clamp(topRight, 0.0, maxRadius);
            topLeft = System.Math.Clamp(topLeft, 0.0, maxRadius);

            var points = new List<Point2D>();
            points.Add(new Point2D(left + bottomLeft, bottom));
            points.Add(new Point2D(right - bottomRight, bottom));
            AppendCorner(
                points,
                right - bottomRight,
                bottom + bottomRight,
                bottomRight,
                -System.Math.PI / 2.0,
                0.0);

            points.Add(new Point2D(right, top - topRight));
            AppendCorner(
                points,
                right - topRight,
                top - topRight,
                topRight,
                0.0,
                System.Math.PI / 2.0);

            points.Add(new Point2D(left + topLeft, top));
            AppendCorner(
                points,
                left + topLeft,
                top - topLeft,
                topLeft,
                System.Math.PI / 2.0,
                System.Math.PI);

            points.Add(new Point2D(left, bottom + bottomLeft));
            AppendCorner(
                points,
                left + bottomLeft,
                bottom + bottomLeft,
                bottomLeft,
                System.Math.PI,
                System.Math.PI * 1.5);

            // The last corner ends at angle 1.5π, which lands back on the first point. This check
            // only adds a closing point if rounding left a gap.
            if (!SamePoint(points[0], points[points.Count - 1]))
            {
                points.Add(points[0]);
            }

            return points;
        }

        /// <summary>
        /// Starts at i = 1 because the arc's start point is the straight-edge end the caller just
        /// added. Twelve steps cover the quarter turn. A zero radius adds nothing, leaving a sharp
        /// corner from the edge points alone.
        /// </summary>
        private static void AppendCorner(
            List<Point2D> points,
            double centerX,
            double centerY,
            double radius,
            double start,
            double end)
        {
            if (radius <= 1e-12)
            {
                return;
            }

            const int corner = 12;
            for (int i = 1; i <= corner; i++)
            {
                double angle = start + (end - start) * i / corner;
                AppendPoint(points, new Point2D(
                    centerX + radius * System.Math.Cos(angle),
                    centerY + radius * System.Math.Sin(angle)));
            }
        }

        /// <summary>
        /// Measures axis-aligned half-extents from the center, not true axes. For a rotated ellipse
        /// these are half the bounding box, so the circle test in the callers compares those
        /// extents.
        /// </summary>
        private static void SetEllipseParametersFromPoints(
            EntityInfo entity,
            List<Point2D> points,
            Point2D center)
        {
            if (points.Count == 0)
            {
                return;
            }

            entity.EllipseRadiusX = points.Max(
                point => System.Math.Abs(point.X - center.X));
            entity.EllipseRadiusY = points.Max(
                point => System.Math.Abs(point.Y - center.Y));
        }

        private static void TransformAll(List<Point2D> points, Matrix2D matrix)
        {
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = matrix.Transform(points[i]);
            }
        }

        private static TypedCurve CreateCurve(
            List<Point2D> points,
            CurveType type,
            bool closed)
        {
            return new TypedCurve
            {
                Points = points,
                Type = type,
                Closed = closed,
            };
        }

        /// <summary>
        /// Depth-first copy of curve references, not copies of points, so later layer assignment on
        /// the parent also renames the child's curves.
        /// </summary>
        private static void FlattenCurves(
            EntityInfo entity,
            List<TypedCurve> result)
        {
            result.AddRange(entity.SourceCurves);
            if (entity.Children == null)
            {
                return;
            }

            foreach (EntityInfo child in entity.Children)
            {
                FlattenCurves(child, result);
            }
        }

        /// <summary>
        /// Unions the entity's own curve points, its bitmap corners when present, and any child
        /// that has geometry. Children are already finalized, so their stored bounds are used
        /// directly. An entity with nothing gets all-zero bounds.
        /// </summary>
        private static void FinalizeBounds(EntityInfo entity)
        {
            IEnumerable<Point2D> points =
                entity.SourceCurves.SelectMany(curve => curve.Points);
            if (HasBitmapBounds(entity))
            {
                points = points.Concat(GetBitmapCorners(entity));
            }
            bool hasBounds = TryBounds(
                points,
                out double minX,
                out double minY,
                out double maxX,
                out double maxY);

            if (entity.Children != null)
            {
                foreach (EntityInfo child in entity.Children)
                {
                    // A child with no geometry still carries zero bounds. Skipping it keeps (0,0)
                    // from being merged into the parent's box.
                    if (!HasGeometryBounds(child))
                    {
                        continue;
                    }

                    if (!hasBounds)
                    {
                        minX = child.MinX;
                        minY = child.MinY;
                        maxX = child.MaxX;
                        maxY = child.MaxY;
                        hasBounds = true;
                    }
                    else
                    {
                        minX = System.Math.Min(minX, child.MinX);
                        minY = System.Math.Min(minY, child.MinY);
                        maxX = System.Math.Max(maxX, child.MaxX);
                        maxY = System.Math.Max(maxY, child.MaxY);
                    }
                }
            }

            if (!hasBounds)
            {
                minX = minY = maxX = maxY = 0.0;
            }

            entity.MinX = minX;
            entity.MinY = minY;
            entity.MaxX = maxX;
            entity.MaxY = maxY;
        }

        /// <summary>
        /// Recursive, so a group whose only geometry sits several levels down still counts as
        /// having bounds.
        /// </summary>
        private static bool HasGeometryBounds(EntityInfo entity)
        {
            return entity.SourceCurves.Any(curve => curve.Points.Count > 0) ||
                HasBitmapBounds(entity) ||
                (entity.Children?.Any(HasGeometryBounds) ?? false);
        }

        private static bool HasBitmapBounds(EntityInfo entity)
        {
            return entity.BitmapData is { Length: > 0 } &&
                double.IsFinite(entity.BitmapOriginX) &&
                double.IsFinite(entity.BitmapOriginY) &&
                double.IsFinite(entity.BitmapRotationAngle) &&
                double.IsFinite(entity.BitmapPhysicalWidth) &&
                double.IsFinite(entity.BitmapPhysicalHeight) &&
                entity.BitmapPhysicalWidth > 0.0 &&
                entity.BitmapPhysicalHeight > 0.0;
        }

        /// <summary>
        /// The origin is one corner. Width runs along the rotated x axis and height along the
        /// rotated y axis. At angle 0, origin (1,2), width 10 and height 5, the corners are (1,2),
        /// (11,2), (1,7) and (11,7).
        /// </summary>
        private static IEnumerable<Point2D> GetBitmapCorners(EntityInfo entity)
        {
            double cosine = System.Math.Cos(entity.BitmapRotationAngle);
            double sine = System.Math.Sin(entity.BitmapRotationAngle);
            double widthX = entity.BitmapPhysicalWidth * cosine;
            double widthY = entity.BitmapPhysicalWidth * sine;
            double heightX = -entity.BitmapPhysicalHeight * sine;
            double heightY = entity.BitmapPhysicalHeight * cosine;
            double x = entity.BitmapOriginX;
            double y = entity.BitmapOriginY;
            yield return new Point2D(x, y);
            yield return new Point2D(x + widthX, y + widthY);
            yield return new Point2D(x + heightX, y + heightY);
            yield return new Point2D(
                x + widthX + heightX,
                y + widthY + heightY);
        }

        /// <summary>
        /// Non-finite points are ignored. If every point is skipped or none exist, it returns false
        /// and the outputs hold the sentinel extremes.
        /// </summary>
        private static bool TryBounds(
            IEnumerable<Point2D> points,
            out double minX,
            out double minY,
            out double maxX,
            out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            bool found = false;
            foreach (Point2D point in points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                {
                    continue;
                }

                minX = System.Math.Min(minX, point.X);
                minY = System.Math.Min(minY, point.Y);
                maxX = System.Math.Max(maxX, point.X);
                maxY = System.Math.Max(maxY, point.Y);
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Category order matters because several type names contain others. The elliptic-arc name
        /// is tested before the ellipse name, and the rounded-rectangle name before the rectangle
        /// name. The circle name must match exactly. Any name containing the group character also
        /// matches the combination type, and names with no match become Curve.
        /// </summary>
        private static void ApplyLayer(EntityInfo entity)
        {
            string category;
            if (entity.IsBarcode)
            {
                category = "Barcode";
            }
            else if (entity.TypeId == 2048)
            {
                category = "Text";
            }
            else if (entity.TypeId == 9 || entity.TypeId == 64)
            {
                category = "Bitmap";
            }
            else if (entity.TypeName.Contains("椭圆弧"))
            {
                category = "EllipseArc";
            }
            else if (entity.TypeName.Contains("圆角矩形"))
            {
                category = "RoundRect";
            }
            else if (entity.TypeName.Contains("矩形"))
            {
                category = "Rect";
            }
            else if (entity.TypeName == "圆")
            {
                category = "Circle";
            }
            else if (entity.TypeName.Contains("椭圆"))
            {
                category = "Ellipse";
            }
            else if (entity.TypeName.Contains("多边形"))
            {
                category = "Polygon";
            }
            else if (entity.TypeName.Contains("组"))
            {
                category = "Group";
            }
            else
            {
                category = "Curve";
            }

            // The suffix is the entity name, else the text content, else the index. Indices
            // restart in each child list, so siblings under different parents can share a layer
            // name.
            string suffix = !string.IsNullOrEmpty(entity.Name)
                ? "_" + entity.Name
                : !string.IsNullOrEmpty(entity.TextContent)
                    ? "_" + entity.TextContent
                    : $"_{entity.Index}";
            string layer = category + suffix;

            // Sets the layer on the curve objects themselves. Flattened vector-file and text
            // curves are shared with their children, so the parent's name is the one that sticks.
            foreach (TypedCurve curve in entity.SourceCurves)
            {
                curve.Layer = layer;
            }

            if (entity.Children == null)
            {
                return;
            }

            foreach (EntityInfo child in entity.Children)
            {
                ApplyLayer(child);
            }
        }

        private static bool IsBarcodeFont(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Spaces are removed and the name lowercased before the substring test, so "QR Code"
            // becomes "qrcode" and "Code 128" becomes "code128".
            string normalized = value.Replace(" ", string.Empty).ToLowerInvariant();
            return new[]
            {
                "barcode", "code39", "code93", "code128", "ean", "upc",
                "qrcode", "datamatrix", "pdf417", "aztec", "gs1",
            }.Any(normalized.Contains);
        }

        private static void RequireFieldCount(
            List<EzdField> fields,
            int minimum,
            string context)
        {
            if (fields.Count < minimum)
            {
                throw new InvalidDataException(
                    $"EZD {context}字段不足: expected>={minimum}, actual={fields.Count}.");
            }
        }

        /// <summary>
        /// A point field must hold at least 16 bytes, the two doubles X and Y. Shorter fields throw
        /// with the field's offset rather than reading past its end.
        /// </summary>
        private static Point2D ReadPointField(
            List<EzdField> fields,
            int index,
            string context)
        {
            if (index < 0 || index >= fields.Count)
            {
                throw new InvalidDataException(
                    $"EZD {context}字段不存在: index={index}, count={fields.Count}.");
            }
            EzdField field = fields[index];
            if (field.Length < 16)
            {
                throw new InvalidDataException(
                    $"EZD {context}字段长度不足: offset=0x{field.Offset:X}, expected>=16, actual={field.Length}.");
            }
            return field.Point();
        }

        private static void EnsureSupportedType(int type, int offset)
        {
            if (!SupportedEntityTypes.Contains(type))
            {
                throw new NotSupportedException(
                    $"暂不支持 EZD 实体类型 {type} (0x{type:X})，偏移 0x{offset:X}.");
            }
        }

        /// <summary>
        /// Type 2 is labelled as a point but is read as a section chain like a curve. Tags 4 and 5
        /// share the ellipse label until their readers rename them.
        /// </summary>
        private static string TypeName(int type)
        {
            switch (type)
            {
                case 1: return "曲线";
                case 2: return "点";
                case 3: return "矩形";
                case 4: return "椭圆";
                case 5: return "椭圆";
                case 6: return "多边形";
                case 9:
                case 64: return "位图";
                case 16: return "组";
                case 32: return "填充";
                case 48: return "组合";
                case 80: return "矢量文件";
                case 2048: return "超级文本";
                case 8192: return "延时器";
                case 12288: return "输入端口";
                case 16384: return "输出端口";
                default: return $"类型{type}";
            }
        }

        /// <summary>
        /// Drops a point only when it equals the immediately preceding one, within SamePoint's
        /// tolerance. Earlier repeats elsewhere in the list are kept.
        /// </summary>
        private static void AppendPoint(List<Point2D> points, Point2D point)
        {
            if (points.Count == 0 || !SamePoint(points[points.Count - 1], point))
            {
                points.Add(point);
            }
        }

        /// <summary>
        /// Compares squared distance against 1e-18, so points closer than 1e-9 units count as the
        /// same.
        /// </summary>
        private static bool SamePoint(Point2D left, Point2D right)
        {
            double dx = left.X - right.X;
            double dy = left.Y - right.Y;
            return dx * dx + dy * dy <= 1e-18;
        }

        private static double Distance(Point2D left, Point2D right)
        {
            double dx = left.X - right.X;
            double dy = left.Y - right.Y;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        private static Point2D Midpoint(Point2D left, Point2D right)
        {
            return new Point2D(
                (left.X + right.X) / 2.0,
                (left.Y + right.Y) / 2.0);
        }

        /// <summary>
        /// The result of one section chain: the sampled polyline, the cubic segments, the on-curve
        /// nodes, and whether every section was Bézier. Only ReadCurveEntity reads it.
        /// </summary>
        private sealed class ChainGeometry
        {
            internal TypedCurve Curve { get; init; }

            internal List<BezierSegment> BezierSegments { get; init; }

            internal List<Point2D> Nodes { get; init; }

            internal bool AllBezier { get; init; }
        }
    }
}
