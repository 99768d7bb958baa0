/*
 * Declares plain data holders for one drawing entity and its laser settings. EntityInfo gathers
 * bounds, text, barcode, polygon, bitmap, curve, corner, ellipse and serial-number values in a
 * single record, and its Children list lets records nest into a tree. Pen settings live in
 * MarkingParametersInfo, attached either to an entity or to each slot of a HatchParametersInfo.
 * Point2D and BezierSegment carry coordinates and sampled curve points. The only logic is
 * DisplayInfo, which formats a one-line summary.
 */
using System;
using System.Collections.Generic;

namespace Ezd2DxfGui
{
	/// <summary>
	/// A mutable struct, so reading it from a property such as BezierSegment.StartPoint returns a
	/// copy. Changing X on that copy leaves the stored point unchanged; assign a whole new Point2D
	/// instead.
	/// </summary>
	public struct Point2D
	{
		public double X;
		public double Y;

		public Point2D(double x, double y)
		{
			X = x;
			Y = y;
		}
	}

	/// <summary>
	/// SampledPoints starts as an empty list, so it can be appended to without a null check.
	/// StartPoint and EndPoint default to (0, 0).
	/// </summary>
	public class BezierSegment
	{
		public Point2D StartPoint { get; set; }
		public Point2D EndPoint { get; set; }
		public List<Point2D> SampledPoints { get; set; } = new List<Point2D>();
	}

    /// <summary>
    /// One record type serves every entity kind. Fields that do not apply to an entity's type keep
    /// their defaults, so branch on TypeId or TypeName before trusting type-specific values.
    /// </summary>
    public class EntityInfo
    {
        public int Index { get; set; }
	public ushort TypeId { get; set; }
        public int ChildCount { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// MarkingParameters and HatchParameters have no initialiser and stay null until assigned.
        /// </summary>
        public MarkingParametersInfo MarkingParameters { get; set; }
        public HatchParametersInfo HatchParameters { get; set; }

        // Text-specific fields
        public string Name { get; set; } = "";
        public string TextContent { get; set; } = "";
        public double CharHeight { get; set; }
        public double CharWidth { get; set; }
        public double CharAngle { get; set; }
        public string TypeName { get; set; } = "";
        /// <summary>
        /// Defaults to -1 rather than 0, so an entity with no pen assigned differs from one that
        /// uses pen 0.
        /// </summary>
        public int PenIndex { get; set; } = -1;

        // Barcode properties
        public bool IsBarcode { get; set; }
        public string BarcodeFormat { get; set; } = "";

        // Font properties
        public string FontName { get; set; } = "";

        // Polygon-specific fields
        public int PolygonSides { get; set; }
        /// <summary>
        /// Null by default, unlike SourceCurves below, so check it before iterating.
        /// </summary>
        public List<Point2D> PolygonFramePoints { get; set; }
        public double PolygonRotationAngle { get; set; }

        // Polygon star / inner angle fields
        public double PolygonOuterRadiusRatio { get; set; } = 1.0;
        public double PolygonInnerRotationOffset { get; set; } = double.NaN;  // NaN = not set
        public double PolygonInnerRadiusRatio { get; set; } = -1.0;           // -1 = not set

        // Bitmap-specific fields
        public byte[] BitmapData { get; set; }
        public string BitmapFileName { get; set; } = "";
        public double BitmapOriginX { get; set; }
        public double BitmapOriginY { get; set; }
        public double BitmapRotationAngle { get; set; }
        /// <summary>
        /// Scale percentages default to 100 and BitmapDpi to 300 rather than 0, so a bitmap entity
        /// that never has these fields set still carries nonzero values.
        /// </summary>
        public double BitmapScaleXPercent { get; set; } = 100.0;
        public double BitmapScaleYPercent { get; set; } = 100.0;
        public double BitmapPhysicalWidth { get; set; }  // mm
        public double BitmapPhysicalHeight { get; set; }  // mm
        public int BitmapDpi { get; set; } = 300;
        public bool BitmapDynamicReadFile { get; set; }
        public bool BitmapFixedDpi { get; set; }
        public int BitmapProcessingFlags { get; set; }
        public double BitmapDotDuration { get; set; } = 0.1;
        public bool BitmapBiDirectionalScan { get; set; }
        public bool BitmapDotMode { get; set; } = true;  // Dot engraving mode
        public bool BitmapAdjustPower { get; set; }  // Grayscale power adjustment
        public byte[] BitmapGrayscalePowerMap { get; set; }  // Grayscale-to-power lookup table

        // Corner radii for rectangles
        public double CornerTL { get; set; }
        public double CornerTR { get; set; }
        public double CornerBL { get; set; }
        public double CornerBR { get; set; }

        // Ellipse angles
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }

        // Ellipse properties
        public double EllipseRadiusX { get; set; }
        public double EllipseRadiusY { get; set; }
        public double EllipseCenterX { get; set; }
        public double EllipseCenterY { get; set; }

	public int ControlPointCount { get; set; }
        /// <summary>
        /// ControlPoints and BezierSegments are null by default. ControlPointCount is a separate
        /// int and is not kept in step with either list here.
        /// </summary>
        public List<Point2D> ControlPoints { get; set; }
        public List<BezierSegment> BezierSegments { get; set; }
        /// <summary>
        /// The empty list and the false flag below are both defaults, so an empty SourceCurves
        /// alone does not show whether extraction ran; check SourceCurveExtractionSucceeded.
        /// </summary>
        public List<TypedCurve> SourceCurves { get; set; } = new List<TypedCurve>();
        public bool SourceCurveExtractionSucceeded { get; set; }

        // Child entities of a group
        public List<EntityInfo> Children { get; set; }

        // Serial number fields
        public int VariableType { get; set; }
        public string SerialStart { get; set; } = "";
        public string SerialCurrent { get; set; } = "";
        public string SerialMax { get; set; } = "";
        public int SerialIncrement { get; set; }
        public int MarksPerNumber { get; set; }
        public int CurrentMarks { get; set; }
        public int SerialBase { get; set; }

        /// <summary>
        /// Starts with TypeName, even when it is empty. It then adds the name and the font in
        /// double quotes, each only when non-empty, and adds the size pair only when CharHeight
        /// &gt; 0, all joined by single spaces. Example: TypeName "Text", Name "A", no font,
        /// CharHeight 2.5 and CharWidth 1 give Text name="A" H=2.5 W=1.0. F1 uses the current
        /// culture, so some cultures print 2,5.
        /// </summary>
        public string DisplayInfo
        {
            get
            {
                var parts = new List<string> { TypeName };
                if (!string.IsNullOrEmpty(Name))
                    parts.Add("name=\"" + Name + "\"");
                if (!string.IsNullOrEmpty(FontName))
                    parts.Add("font=\"" + FontName + "\"");
                if (CharHeight > 0)
                    parts.Add($"H={CharHeight:F1} W={CharWidth:F1}");
                return string.Join(" ", parts);
            }
        }
    }

    /// <summary>
    /// Per-pen laser settings, held both by an entity and by each hatch slot. PenName defaults to
    /// an empty string, and every other value to 0 or false.
    /// </summary>
    public class MarkingParametersInfo
    {
        public int PenIndex { get; set; }
        public uint ColorArgb { get; set; }
        public bool IsEnabled { get; set; }
        public int Passes { get; set; }
        public double SpeedMmPerSecond { get; set; }
        public double PowerPercent { get; set; }
        public int FrequencyHz { get; set; }
        public int QPulseWidth { get; set; }
        public int StartDelayMicroseconds { get; set; }
        public int LaserOffDelayMicroseconds { get; set; }
        public int EndDelayMicroseconds { get; set; }
        public int PolygonDelayMicroseconds { get; set; }
        public double JumpSpeedMmPerSecond { get; set; }
        public int JumpPositionDelayMicroseconds { get; set; }
        public int JumpDistanceDelayMicroseconds { get; set; }
        public string PenName { get; set; } = "";
    }

    /// <summary>
    /// Slots starts empty. Each slot has its own pen index and a MarkingParameters that stays null
    /// until assigned.
    /// </summary>
    public class HatchParametersInfo
    {
        public bool ContourEnabled { get; set; }
        public bool ContourFirst { get; set; }
        public List<HatchSlotParametersInfo> Slots { get; set; } = new List<HatchSlotParametersInfo>();
    }

    public class HatchSlotParametersInfo
    {
        public bool Enabled { get; set; }
        public int PenIndex { get; set; }
        public MarkingParametersInfo MarkingParameters { get; set; }
        public int Attribute { get; set; }
        public double EdgeDistance { get; set; }
        public double LineDistance { get; set; }
        public double StartOffset { get; set; }
        public double EndOffset { get; set; }
        public double AngleDegrees { get; set; }
        public double RotateAngleDegrees { get; set; }
        public double LineReduction { get; set; }
        public double LoopDistance { get; set; }
        public double CalculationAccuracy { get; set; }
        public int LoopCount { get; set; }
    }
}
