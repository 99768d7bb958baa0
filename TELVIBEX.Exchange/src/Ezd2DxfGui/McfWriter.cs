/*
 * Converts the engine's entity tree and its typed curves into an McfDocument. BuildDocument walks
 * the top-level entities, and BuildEntity recurses into the children. For each entity it copies
 * the bounds, pen and hatch settings and the curves as point arrays, plus the fields specific to
 * the numeric EZD type id, and ShapeType maps that id to the importer's shape name. A reference
 * set shared across the recursion records every curve an entity claims. BuildDocument then appends
 * each unclaimed typed curve as an entity of its own, with bounds computed from its points. Null
 * input lists are treated as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ezd2DxfGui
{
    /// <summary>
    /// Builds the interchange document from what PureEzdEngine read: one McfEntity per EZD entity
    /// (children nested), its curves, pen and hatch settings, and the shape type the importer
    /// builds a native body from.
    /// </summary>
    public static class McfWriter
    {
        /// <summary>
        /// EZD type ids compared against EntityInfo.TypeId in BuildEntity and ShapeType; an id
        /// outside this set gets the shape type "" and only the generic fields.
        /// </summary>
        private const ushort TypeCurve = 1;
        private const ushort TypeRectangle = 3;
        private const ushort TypeEllipse = 4;
        private const ushort TypeEllipticArc = 5;
        private const ushort TypePolygon = 6;
        private const ushort TypeBitmap = 9;
        private const ushort TypeGroup = 16;
        private const ushort TypeHatch = 32;
        private const ushort TypeCombine = 48;
        private const ushort TypeBitmapData = 64;
        private const ushort TypeVectorFile = 80;
        private const ushort TypeText = 2048;

        /// <summary>
        /// Typed curves that belong to no entity (none do when they come from the engine) are
        /// kept as plain curve entities after the others, so no geometry is dropped.
        /// </summary>
        public static McfDocument BuildDocument(
            List<EntityInfo> entities,
            List<TypedCurve> typedCurves,
            List<double> horizontalGuides,
            List<double> verticalGuides)
        {
            // ToList copies the guide lists, so later changes to the caller's lists do not reach
            // the document.
            var document = new McfDocument
            {
                HorizontalGuides = horizontalGuides?.ToList() ?? new List<double>(),
                VerticalGuides = verticalGuides?.ToList() ?? new List<double>(),
            };

            // Reference equality keeps two distinct curves with equal contents apart; BuildEntity
            // fills the set at every nesting level, children included.
            var owned = new HashSet<TypedCurve>(ReferenceEqualityComparer.Instance);
            foreach (EntityInfo entity in entities ?? new List<EntityInfo>())
            {
                // A null entry is skipped and produces no entity.
                if (entity == null) continue;
                document.Entities.Add(BuildEntity(entity, owned));
            }

            // Loose curves are numbered on from the count of top-level entities: after three
            // entities the first loose curve gets Index 3, the next 4.
            int index = document.Entities.Count;
            foreach (TypedCurve curve in typedCurves ?? new List<TypedCurve>())
            {
                // Curves without points are dropped because SetBounds takes Min and Max over the
                // points, and those throw on an empty sequence.
                if (curve == null || owned.Contains(curve) || curve.Points.Count == 0) continue;
                var loose = new McfEntity { Index = index++, Name = "", Layer = curve.Layer ?? "" };
                loose.Curves = new List<McfCurve> { ToCurve(curve) };
                // A loose curve has no engine bounding box, so the box is computed from its own
                // points.
                SetBounds(loose, curve.Points);
                SetCurveTotals(loose);
                document.Entities.Add(loose);
            }
            return document;
        }

        /// <summary>
        /// Every curve of source and of all its descendants is added to owned before the outermost
        /// call returns, which is how BuildDocument recognises them afterwards.
        /// </summary>
        private static McfEntity BuildEntity(EntityInfo source, HashSet<TypedCurve> owned)
        {
            foreach (TypedCurve curve in source.SourceCurves) owned.Add(curve);

            // Layer comes from the first source curve; size and centre derive from the engine box,
            // e.g. MinX 2 and MaxX 10 give Width 8 and CenterX 6. A negative PenIndex becomes
            // null. ShapeType is set here because the ellipse case below reads it.
            var entity = new McfEntity
            {
                Index = source.Index,
                Name = source.Name,
                EzdTypeId = source.TypeId,
                Layer = source.SourceCurves.FirstOrDefault()?.Layer ?? "",
                PenIndex = source.PenIndex >= 0 ? source.PenIndex : null,
                MarkingParameters = ToMarking(source.MarkingParameters),
                HatchParameters = ToHatch(source.HatchParameters),
                MinX = source.MinX,
                MinY = source.MinY,
                MaxX = source.MaxX,
                MaxY = source.MaxY,
                Width = source.MaxX - source.MinX,
                Height = source.MaxY - source.MinY,
                CenterX = (source.MinX + source.MaxX) / 2.0,
                CenterY = (source.MinY + source.MaxY) / 2.0,
                ShapeType = ShapeType(source),
                Curves = source.SourceCurves.Where(curve => curve != null).Select(ToCurve).ToList(),
                Children = source.Children?.Where(child => child != null)
                    .Select(child => BuildEntity(child, owned)).ToList(),
            };
            // Totals are taken from Curves, which already had null curves filtered out.
            SetCurveTotals(entity);

            // Text fields apply only to the text type id. Zero or negative character sizes leave
            // FontHeight and FontWidth unset.
            if (source.TypeId == TypeText)
            {
                entity.Content = source.TextContent;
                entity.FontName = source.FontName;
                if (source.CharHeight > 0) entity.FontHeight = source.CharHeight;
                if (source.CharWidth > 0) entity.FontWidth = source.CharWidth;
                if (source.IsBarcode)
                {
                    // The raw EzCad font name is kept beside the normalised format.
                    entity.BarcodeFormatRaw = source.BarcodeFormat;
                    entity.BarcodeFormat = BarcodeFormats.FromEzCadFontName(source.BarcodeFormat);
                }
            }

            // Serial-number fields are copied only when VariableType is non-zero, and the type
            // number is written as an invariant-culture string.
            if (source.VariableType != 0)
            {
                entity.VariableType = source.VariableType.ToString(System.Globalization.CultureInfo.InvariantCulture);
                entity.SerialStart = source.SerialStart;
                entity.SerialCurrent = source.SerialCurrent;
                entity.SerialMax = source.SerialMax;
                entity.SerialIncrement = source.SerialIncrement;
                entity.MarksPerNumber = source.MarksPerNumber;
                entity.CurrentMarks = source.CurrentMarks;
                entity.SerialBase = source.SerialBase;
            }

            switch (source.TypeId)
            {
                case TypeRectangle:
                    // Corners in the file's order: bottom-left, bottom-right, top-right, top-left.
                    entity.CornerRadius0 = source.CornerBL;
                    entity.CornerRadius1 = source.CornerBR;
                    entity.CornerRadius2 = source.CornerTR;
                    entity.CornerRadius3 = source.CornerTL;
                    // Exact equality: radii 1.0 on all four corners give true, but 1.0 against
                    // 1.0000001 gives false.
                    entity.UnifiedCornerRadius = source.CornerBL == source.CornerBR &&
                        source.CornerBR == source.CornerTR && source.CornerTR == source.CornerTL;
                    entity.IsClosed = true;
                    break;
                case TypeEllipse:
                case TypeEllipticArc:
                    // The ellipse's own centre replaces the box centre set in the initializer.
                    entity.CenterX = source.EllipseCenterX;
                    entity.CenterY = source.EllipseCenterY;
                    entity.RadiusX = source.EllipseRadiusX;
                    entity.RadiusY = source.EllipseRadiusY;
                    // Radii within 0.01 count as equal: 5.0 and 5.005 give true, while 5.0 and
                    // 5.02 give false.
                    entity.EqualRadius = Math.Abs(source.EllipseRadiusX - source.EllipseRadiusY) < 0.01;
                    // Only an open arc carries angles; the file stores them in radians.
                    if (entity.ShapeType == "EllipticArc")
                    {
                        // Example: a stored StartAngle of π/2 becomes 90 degrees.
                        entity.StartAngleDeg = source.StartAngle * 180.0 / Math.PI;
                        entity.EndAngleDeg = source.EndAngle * 180.0 / Math.PI;
                    }
                    // A full-turn elliptic arc gets ShapeType "Ellipse" and so is marked closed,
                    // like a plain ellipse.
                    entity.IsClosed = entity.ShapeType != "EllipticArc";
                    break;
                case TypePolygon:
                    entity.Sides = source.PolygonSides;
                    // Stays null when the source has no frame point list.
                    entity.PolygonFramePoints = source.PolygonFramePoints?.Select(ToArray).ToList();
                    entity.PolygonRotationAngle = source.PolygonRotationAngle;
                    entity.PolygonOuterRadiusRatio = source.PolygonOuterRadiusRatio;
                    // The parser marks unset values with NaN and -1; they stay null here.
                    if (!double.IsNaN(source.PolygonInnerRotationOffset))
                        entity.PolygonInnerRotationOffset = source.PolygonInnerRotationOffset;
                    if (source.PolygonInnerRadiusRatio >= 0)
                        entity.PolygonInnerRadiusRatio = source.PolygonInnerRadiusRatio;
                    entity.IsClosed = true;
                    break;
                case TypeBitmap:
                case TypeBitmapData:
                    // Both bitmap type ids copy the same fields unchanged; no other type touches
                    // them.
                    entity.BitmapFileName = source.BitmapFileName;
                    entity.BitmapData = source.BitmapData;
                    entity.BitmapOriginX = source.BitmapOriginX;
                    entity.BitmapOriginY = source.BitmapOriginY;
                    entity.BitmapRotationAngle = source.BitmapRotationAngle;
                    entity.BitmapPhysicalWidth = source.BitmapPhysicalWidth;
                    entity.BitmapPhysicalHeight = source.BitmapPhysicalHeight;
                    entity.BitmapDynamicReadFile = source.BitmapDynamicReadFile;
                    entity.BitmapFixedDpi = source.BitmapFixedDpi;
                    entity.BitmapScaleXPercent = source.BitmapScaleXPercent;
                    entity.BitmapScaleYPercent = source.BitmapScaleYPercent;
                    entity.BitmapDpi = source.BitmapDpi;
                    entity.BitmapProcessingFlags = source.BitmapProcessingFlags;
                    entity.BitmapDotDuration = source.BitmapDotDuration;
                    entity.BitmapBiDirectionalScan = source.BitmapBiDirectionalScan;
                    entity.BitmapDotMode = source.BitmapDotMode;
                    entity.BitmapAdjustPower = source.BitmapAdjustPower;
                    entity.BitmapGrayscalePowerMap = source.BitmapGrayscalePowerMap;
                    break;
                case TypeCurve:
                    // Closed only when there is at least one curve and every curve is closed; the
                    // Count check stops an empty list from counting as closed, since All is true
                    // on an empty sequence.
                    entity.IsClosed = source.SourceCurves.Count > 0 && source.SourceCurves.All(curve => curve.Closed);
                    break;
            }

            // StartPoint is the first Bezier segment's start when there are segments, otherwise
            // the first point of the first curve; with neither, it stays unset.
            if (source.BezierSegments is { Count: > 0 } segments)
            {
                entity.BezierSegments = segments.Select(segment => new McfBezierSegment
                {
                    StartPoint = ToArray(segment.StartPoint),
                    EndPoint = ToArray(segment.EndPoint),
                    PointCount = segment.SampledPoints?.Count ?? 0,
                    Points = segment.SampledPoints?.Select(ToArray).ToList() ?? new List<double[]>(),
                }).ToList();
                entity.StartPoint = ToArray(segments[0].StartPoint);
            }
            else if (entity.Curves is { Count: > 0 } curves && curves[0].Points.Count > 0)
            {
                entity.StartPoint = curves[0].Points[0];
            }

            // NodeCount prefers the parser's ControlPointCount when it is positive and falls back
            // to the list length; Nodes always holds the whole list.
            if (source.ControlPoints != null)
            {
                entity.NodeCount = source.ControlPointCount > 0 ? source.ControlPointCount : source.ControlPoints.Count;
                entity.Nodes = source.ControlPoints.Select(ToArray).ToList();
            }
            return entity;
        }

        /// <summary>
        /// The importer's shape names. A text whose glyph outlines were read keeps them
        /// (TextCurves), so it looks as marked even when its font is not installed.
        /// </summary>
        private static string ShapeType(EntityInfo source)
        {
            // Maps the EZD type id to the importer's shape name; BuildEntity's switch reads the
            // "EllipticArc" value to decide between angles and closure.
            switch (source.TypeId)
            {
                case TypeCurve:
                    // A curve entity with Bezier segments is a Bezier curve; without them it is a
                    // polyline.
                    return source.BezierSegments is { Count: > 0 } ? "BezierCurve" : "PolyLine";
                case TypeRectangle:
                    return "Rectangle";
                case TypeEllipse:
                    return "Ellipse";
                case TypeEllipticArc:
                    // The parser names a full-turn arc like an ellipse and an open one "椭圆弧".
                    return source.TypeName != null && source.TypeName.Contains("椭圆弧") ? "EllipticArc" : "Ellipse";
                case TypePolygon:
                    return "Polygon";
                case TypeBitmap:
                case TypeBitmapData:
                    return "Bitmap";
                case TypeGroup:
                    return "Group";
                case TypeHatch:
                    return "HatchGroup";
                case TypeCombine:
                    return "Combine";
                case TypeVectorFile:
                    return "Sketch";
                case TypeText:
                    if (source.IsBarcode)
                        return BarcodeFormats.Is2D(BarcodeFormats.FromEzCadFontName(source.BarcodeFormat)) ? "QrCode" : "BarCode";
                    // Needs a successful extraction and at least one curve with two or more
                    // points. Single-point curves alone still give "Text".
                    return source.SourceCurveExtractionSucceeded && source.SourceCurves.Any(curve => curve.Points.Count > 1)
                        ? "TextCurves"
                        : "Text";
                default:
                    // Any other id yields an empty name.
                    return "";
            }
        }

        /// <summary>
        /// Each point becomes a new two-element array [X, Y].
        /// </summary>
        private static McfCurve ToCurve(TypedCurve curve) => new McfCurve
        {
            Points = curve.Points.Select(ToArray).ToList(),
            IsClosed = curve.Closed,
        };

        private static double[] ToArray(Point2D point) => new[] { point.X, point.Y };

        /// <summary>
        /// A null Curves list counts as zero curves and zero points.
        /// </summary>
        private static void SetCurveTotals(McfEntity entity)
        {
            entity.CurveCount = entity.Curves?.Count ?? 0;
            entity.TotalPoints = entity.Curves?.Sum(curve => curve.Points.Count) ?? 0;
        }

        /// <summary>
        /// Precondition: points is non-empty, as BuildDocument ensures before calling.
        /// </summary>
        private static void SetBounds(McfEntity entity, List<Point2D> points)
        {
            entity.MinX = points.Min(point => point.X);
            entity.MinY = points.Min(point => point.Y);
            entity.MaxX = points.Max(point => point.X);
            entity.MaxY = points.Max(point => point.Y);
            entity.Width = entity.MaxX - entity.MinX;
            entity.Height = entity.MaxY - entity.MinY;
            entity.CenterX = (entity.MinX + entity.MaxX) / 2.0;
            entity.CenterY = (entity.MinY + entity.MaxY) / 2.0;
        }

        /// <summary>
        /// A null source gives null, and a null pen name becomes an empty string.
        /// </summary>
        private static McfMarkingParameters ToMarking(MarkingParametersInfo source) => source == null ? null : new McfMarkingParameters
        {
            PenIndex = source.PenIndex,
            PenName = source.PenName ?? "",
            ColorArgb = source.ColorArgb,
            IsEnabled = source.IsEnabled,
            Passes = source.Passes,
            SpeedMmPerSecond = source.SpeedMmPerSecond,
            PowerPercent = source.PowerPercent,
            FrequencyHz = source.FrequencyHz,
            QPulseWidth = source.QPulseWidth,
            StartDelayMicroseconds = source.StartDelayMicroseconds,
            LaserOffDelayMicroseconds = source.LaserOffDelayMicroseconds,
            EndDelayMicroseconds = source.EndDelayMicroseconds,
            PolygonDelayMicroseconds = source.PolygonDelayMicroseconds,
            JumpSpeedMmPerSecond = source.JumpSpeedMmPerSecond,
            JumpPositionDelayMicroseconds = source.JumpPositionDelayMicroseconds,
            JumpDistanceDelayMicroseconds = source.JumpDistanceDelayMicroseconds,
        };

        /// <summary>
        /// A null slot list becomes an empty list and null slots are dropped. Each slot's own
        /// marking parameters go through ToMarking.
        /// </summary>
        private static McfHatchParameters ToHatch(HatchParametersInfo source) => source == null ? null : new McfHatchParameters
        {
            ContourEnabled = source.ContourEnabled,
            ContourFirst = source.ContourFirst,
            Slots = source.Slots?.Where(slot => slot != null).Select(slot => new McfHatchSlotParameters
            {
                Enabled = slot.Enabled,
                PenIndex = slot.PenIndex,
                MarkingParameters = ToMarking(slot.MarkingParameters),
                Attribute = slot.Attribute,
                EdgeDistance = slot.EdgeDistance,
                LineDistance = slot.LineDistance,
                StartOffset = slot.StartOffset,
                EndOffset = slot.EndOffset,
                AngleDegrees = slot.AngleDegrees,
                RotateAngleDegrees = slot.RotateAngleDegrees,
                LineReduction = slot.LineReduction,
                LoopDistance = slot.LoopDistance,
                CalculationAccuracy = slot.CalculationAccuracy,
                LoopCount = slot.LoopCount,
            }).ToList() ?? new List<McfHatchSlotParameters>(),
        };
    }
}
