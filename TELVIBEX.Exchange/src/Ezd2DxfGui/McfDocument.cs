/*
 * Defines a document model. McfDocument holds version and generator strings, horizontal and
 * vertical guide positions, and a list of McfEntity records. Each McfEntity is one flat record for
 * every entity kind, with nullable properties so that an unset value is null rather than 0 or
 * false. Entities nest through ChildEntities, Children and Curves. The marking, hatch and Bezier
 * types mirror their EntityInfo counterparts but store points as double arrays. BarcodeFormats
 * supplies format-name strings, maps a font name to one of them, and tells 2D formats from linear
 * ones.
 */
using System.Collections.Generic;

namespace Ezd2DxfGui
{
    /// <summary>
    /// Version and Generator default to "2.0" and "Ezd2Dxf", and all three lists start empty, so a
    /// new document never has a null list.
    /// </summary>
    public class McfDocument
    {
        public string Version { get; set; } = "2.0";
        public string Generator { get; set; } = "Ezd2Dxf";
        public List<double> HorizontalGuides { get; set; } = new List<double>();
        public List<double> VerticalGuides { get; set; } = new List<double>();
        public List<McfEntity> Entities { get; set; } = new List<McfEntity>();
    }

    /// <summary>
    /// Only Index, EzdTypeId, the bounds, centre and size values, and the two counts are
    /// non-nullable. Layer and ShapeType start as empty strings, and every other property starts
    /// null.
    /// </summary>
    public class McfEntity
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public ushort EzdTypeId { get; set; }
        public string Layer { get; set; } = "";
        public string GroupName { get; set; }
        /// <summary>
        /// Null marks an unassigned pen here, where EntityInfo.PenIndex uses -1 instead.
        /// </summary>
        public int? PenIndex { get; set; }
        public McfMarkingParameters MarkingParameters { get; set; }
        public McfHatchParameters HatchParameters { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// CenterX, CenterY, Width and Height are stored values, not computed from MinX through
        /// MaxY, so nothing here keeps them consistent when the bounds change.
        /// </summary>
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string BarcodeFormat { get; set; }
        public string BarcodeFormatRaw { get; set; }
        public string Content { get; set; }
        public double? CodeWidth { get; set; }
        public double? CodeHeight { get; set; }
        public string FontName { get; set; }
        public double? FontHeight { get; set; }
        public double? FontWidth { get; set; }
        /// <summary>
        /// A string here, unlike the int VariableType in EntityInfo.
        /// </summary>
        public string VariableType { get; set; }
        public string SerialStart { get; set; }
        public string SerialCurrent { get; set; }
        public string SerialMax { get; set; }
        public int? SerialIncrement { get; set; }
        public int? MarksPerNumber { get; set; }
        public int? CurrentMarks { get; set; }
        public int? SerialBase { get; set; }
        public double? RadiusX { get; set; }
        public double? RadiusY { get; set; }
        public bool? EqualRadius { get; set; }
        public double? StartAngleDeg { get; set; }
        public double? EndAngleDeg { get; set; }
        /// <summary>
        /// The four corner radii are numbered rather than named. This class fixes no corner order,
        /// unlike EntityInfo's CornerTL, CornerTR, CornerBL and CornerBR.
        /// </summary>
        public double? CornerRadius0 { get; set; }
        public double? CornerRadius1 { get; set; }
        public double? CornerRadius2 { get; set; }
        public double? CornerRadius3 { get; set; }
        public bool? UnifiedCornerRadius { get; set; }
        public bool? IsClosed { get; set; }
        public int? Sides { get; set; }
        /// <summary>
        /// Each point is a double array whose length is not enforced, so nothing here guarantees
        /// two coordinates.
        /// </summary>
        public List<double[]> PolygonFramePoints { get; set; }
        public double? PolygonRotationAngle { get; set; }
        public double? PolygonOuterRadiusRatio { get; set; }
        public double? PolygonInnerRotationOffset { get; set; }
        public double? PolygonInnerRadiusRatio { get; set; }
        public string BitmapFileName { get; set; }
        public byte[] BitmapData { get; set; }
        public double? BitmapOriginX { get; set; }
        public double? BitmapOriginY { get; set; }
        public double? BitmapRotationAngle { get; set; }
        public double? BitmapPhysicalWidth { get; set; }
        public double? BitmapPhysicalHeight { get; set; }
        public bool? BitmapDynamicReadFile { get; set; }
        public bool? BitmapFixedDpi { get; set; }
        public double? BitmapScaleXPercent { get; set; }
        public double? BitmapScaleYPercent { get; set; }
        public int? BitmapDpi { get; set; }
        public int? BitmapProcessingFlags { get; set; }
        public double? BitmapDotDuration { get; set; }
        public bool? BitmapBiDirectionalScan { get; set; }
        public bool? BitmapDotMode { get; set; }
        public bool? BitmapAdjustPower { get; set; }
        public byte[] BitmapGrayscalePowerMap { get; set; }
        public double[] StartPoint { get; set; }
        public List<McfBezierSegment> BezierSegments { get; set; }
        public int? NodeCount { get; set; }
        public List<double[]> Nodes { get; set; }
        /// <summary>
        /// ChildEntities and Children share a type and both start null; this class does not tie one
        /// to the other.
        /// </summary>
        public List<McfEntity> ChildEntities { get; set; }
        public List<McfEntity> Children { get; set; }
        public List<McfCurve> Curves { get; set; }
        /// <summary>
        /// CurveCount and TotalPoints are plain ints, not derived from Curves, so they stay 0
        /// unless set.
        /// </summary>
        public int CurveCount { get; set; }
        public int TotalPoints { get; set; }
        public string ShapeType { get; set; } = "";
    }

    /// <summary>
    /// Holds the same settings as MarkingParametersInfo, member for member, with PenName defaulting
    /// to an empty string.
    /// </summary>
    public class McfMarkingParameters
    {
        public int PenIndex { get; set; }
        public string PenName { get; set; } = "";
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
    }

    /// <summary>
    /// Slots starts as an empty list, and each slot's MarkingParameters starts null.
    /// </summary>
    public class McfHatchParameters
    {
        public bool ContourEnabled { get; set; }
        public bool ContourFirst { get; set; }
        public List<McfHatchSlotParameters> Slots { get; set; } = new List<McfHatchSlotParameters>();
    }

    public class McfHatchSlotParameters
    {
        public bool Enabled { get; set; }
        public int PenIndex { get; set; }
        public McfMarkingParameters MarkingParameters { get; set; }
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

    /// <summary>
    /// PointCount is stored separately from Points, which starts null, so the two are not kept
    /// equal automatically.
    /// </summary>
    public class McfBezierSegment
    {
        public double[] StartPoint { get; set; }
        public double[] EndPoint { get; set; }
        public int PointCount { get; set; }
        public List<double[]> Points { get; set; }
    }

    public class McfCurve
    {
        public List<double[]> Points { get; set; } = new List<double[]>();
        public bool IsClosed { get; set; }
    }

    /// <summary>
    /// Formats are plain string constants, so comparisons such as the one in Is2D are exact,
    /// case-sensitive string matches.
    /// </summary>
    public static class BarcodeFormats
    {
        public const string QR_CODE = "QR_CODE";
        public const string MICRO_QR_CODE = "MICRO_QR_CODE";
        public const string AZTEC = "AZTEC";
        public const string DATA_MATRIX_ECC_200 = "DATA_MATRIX_ECC_200";
        public const string PDF_417 = "PDF_417";
        public const string MAXI_CODE = "MAXI_CODE";
        public const string CODE_128 = "CODE_128";
        public const string CODE_39 = "CODE_39";
        public const string CODE_93 = "CODE_93";
        public const string CODE_25 = "CODE_25";
        public const string EAN_13 = "EAN_13";
        public const string EAN_8 = "EAN_8";
        public const string EAN_128 = "EAN_128";
        public const string UPC_A = "UPC_A";
        public const string UPC_E = "UPC_E";
        public const string ITF = "ITF";
        public const string CODABAR = "CODABAR";

        /// <summary>
        /// Uppercases the name with the invariant culture and strips spaces, hyphens and
        /// underscores. It then tests substrings in a fixed order, and the first match wins; null,
        /// empty or unmatched names give CODE_128. Example: "GS1-128" becomes "GS1128", misses
        /// every test before the EAN128 line and returns EAN_128, while "Code 2 of 5" becomes
        /// "CODE2OF5" and returns CODE_25. Because QR is tested first, "Micro QR" returns QR_CODE,
        /// and MICRO_QR_CODE never comes from this method.
        /// </summary>
        public static string FromEzCadFontName(string fontName)
        {
            if (string.IsNullOrEmpty(fontName)) return CODE_128;

            var upper = fontName.ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");

            if (upper.Contains("QRCODE") || upper.Contains("QR")) return QR_CODE;
            if (upper.Contains("DATAMATRIX")) return DATA_MATRIX_ECC_200;
            if (upper.Contains("PDF417")) return PDF_417;
            if (upper.Contains("AZTEC")) return AZTEC;
            if (upper.Contains("MAXICODE")) return MAXI_CODE;
            if (upper.Contains("CODE128")) return CODE_128;
            if (upper.Contains("CODE39")) return CODE_39;
            if (upper.Contains("CODE93")) return CODE_93;
            if (upper.Contains("CODE25") || upper.Contains("CODE2OF5")) return CODE_25;
            if (upper.Contains("EAN128") || upper.Contains("GS1128") || upper.Contains("UCC128")) return EAN_128;
            if (upper.Contains("EAN13")) return EAN_13;
            if (upper.Contains("EAN8")) return EAN_8;
            if (upper.Contains("UPCA")) return UPC_A;
            if (upper.Contains("UPCE")) return UPC_E;
            if (upper.Contains("ITF") || upper.Contains("INTERLEAVED")) return ITF;
            if (upper.Contains("CODABAR")) return CODABAR;
            // The bare-digit tests run only after all the named ones. So "USS39" gives CODE_39,
            // while "EAN128", matched earlier, never reaches the "128" test.
            if (upper.Contains("39")) return CODE_39;
            if (upper.Contains("128")) return CODE_128;
            if (upper.Contains("93")) return CODE_93;

            return CODE_128;
        }

        /// <summary>
        /// Returns true only for the six listed constants; null, an unknown string or a lowercase
        /// "qr_code" returns false.
        /// </summary>
        public static bool Is2D(string format)
        {
            return format == QR_CODE || format == MICRO_QR_CODE || format == AZTEC ||
                   format == DATA_MATRIX_ECC_200 || format == PDF_417 || format == MAXI_CODE;
        }
    }
}
