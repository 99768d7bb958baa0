/*
 * Defines the object graph that System.Text.Json turns into the XD model format. It has a header
 * with content type and version, and a model holding workspaces, named layers, a name-suffix table
 * and a list of bodies. Each body holds one shape plus a position vector and a rotation
 * quaternion. Shapes and sketch segments are polymorphic through JsonDerivedType attributes, and
 * each subclass also reports its kind through a read-only _Type property. JSON names are fixed by
 * JsonPropertyName, so renaming a C# property does not change the output.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ezd2DxfGui
{
    // ============================================================
    // 3D XD format models
    // ============================================================

    // --- Document header ---

    public class XdDocumentHeader
    {
        /// <summary>
        /// The defaults give content type "Model", MajorVersion 4 and MinorVersion 2.
        /// </summary>
        [JsonPropertyName("ContentType")]
        public string ContentType { get; set; } = "Model";

        [JsonPropertyName("MajorVersion")]
        public int MajorVersion { get; set; } = 4;

        [JsonPropertyName("MinorVersion")]
        public int MinorVersion { get; set; } = 2;
    }

    // --- Model (root entity) ---

    public class XdModel
    {
        /// <summary>
        /// Type is a settable string defaulting to "Model". Workspaces is a list of object, so
        /// System.Text.Json writes its items by their runtime type.
        /// </summary>
        [JsonPropertyName("_Type")]
        public string Type { get; set; } = "Model";

        [JsonPropertyName("Workspaces")]
        public List<object> Workspaces { get; set; } = new();

        /// <summary>
        /// Layers is keyed by string, and the key is separate from each XdLayer.Name, whose default
        /// is "Default".
        /// </summary>
        [JsonPropertyName("Layers")]
        public Dictionary<string, XdLayer> Layers { get; set; } = new();

        [JsonPropertyName("LastNameSuffices")]
        public Dictionary<string, int> LastNameSuffices { get; set; } = new();

        [JsonPropertyName("_Entities")]
        public List<XdBody> Entities { get; set; } = new();
    }

    // --- Layer ---

    public class XdLayer
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; } = "Default";

        [JsonPropertyName("IsVisible")]
        public bool IsVisible { get; set; } = true;
    }

    // --- Body (one per geometry entity) ---

    public class XdBody
    {
        /// <summary>
        /// Shape has no default and stays null until assigned. Guid defaults to a fresh random GUID
        /// string per instance, so two bodies built without setting it differ; reading JSON that
        /// contains Guid replaces it.
        /// </summary>
        [JsonPropertyName("Shape")]
        public XdShape Shape { get; set; }

        [JsonPropertyName("_Type")]
        public string Type { get; set; } = "Body";

        [JsonPropertyName("Guid")]
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();

        [JsonPropertyName("Name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("Position")]
        public XdVec3 Position { get; set; } = new();

        [JsonPropertyName("Rotation")]
        public XdQuat Rotation { get; set; } = new();
    }

    // --- Vector helpers ---

    public class XdVec3
    {
        [JsonPropertyName("X")]
        public double X { get; set; }

        [JsonPropertyName("Y")]
        public double Y { get; set; }

        [JsonPropertyName("Z")]
        public double Z { get; set; }
    }

    /// <summary>
    /// W defaults to 1 and X, Y and Z to 0, which is the identity quaternion, so a body whose
    /// rotation is never set has no rotation.
    /// </summary>
    public class XdQuat
    {
        [JsonPropertyName("X")]
        public double X { get; set; }

        [JsonPropertyName("Y")]
        public double Y { get; set; }

        [JsonPropertyName("Z")]
        public double Z { get; set; }

        [JsonPropertyName("W")]
        public double W { get; set; } = 1.0;
    }

    // --- Shape base classes ---

    [JsonDerivedType(typeof(XdLine1), "Line1")]
    [JsonDerivedType(typeof(XdEllipseShape), "Ellipse")]
    [JsonDerivedType(typeof(XdRectangle), "Rectangle")]
    [JsonDerivedType(typeof(XdPolyLine), "PolyLine")]
    [JsonDerivedType(typeof(XdSketch), "Sketch")]
    [JsonDerivedType(typeof(XdText), "Text")]
    [JsonDerivedType(typeof(XdQrCode), "QrCode")]
    [JsonDerivedType(typeof(XdBarCode), "BarCode")]
    public abstract class XdShape
    {
        /// <summary>
        /// When the declared type is XdShape, System.Text.Json writes the discriminator from the
        /// matching JsonDerivedType attribute under its default "$type" property, and reads it back
        /// to pick the subclass. ShapeType has no setter, so its _Type value is written but ignored
        /// on reading. Guid is a new random string per instance unless the JSON supplies one.
        /// </summary>
        [JsonPropertyName("_Type")]
        public abstract string ShapeType { get; }

        [JsonPropertyName("Guid")]
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    }

    // --- Line ---

    public class XdLine1 : XdShape
    {
        public override string ShapeType => "Line1";

        [JsonPropertyName("Point1")]
        public XdVec3 Point1 { get; set; } = new();

        [JsonPropertyName("Point2")]
        public XdVec3 Point2 { get; set; } = new();
    }

    // --- Ellipse ---

    public class XdEllipseShape : XdShape
    {
        public override string ShapeType => "Ellipse";

        [JsonPropertyName("RimPoint1")]
        public XdVec3 RimPoint1 { get; set; } = new();

        [JsonPropertyName("RimPoint2")]
        public XdVec3 RimPoint2 { get; set; } = new();
    }

    // --- Rectangle ---

    public class XdRectangle : XdShape
    {
        /// <summary>
        /// Carries only its two sizes and no coordinates, unlike Line1 and PolyLine, which store
        /// their points in the shape.
        /// </summary>
        public override string ShapeType => "Rectangle";

        [JsonPropertyName("DimensionX")]
        public double DimensionX { get; set; }

        [JsonPropertyName("DimensionY")]
        public double DimensionY { get; set; }
    }

    // --- PolyLine ---

    public class XdPolyLine : XdShape
    {
        /// <summary>
        /// IsClosed defaults to false, so a polyline is open unless it is set.
        /// </summary>
        public override string ShapeType => "PolyLine";

        [JsonPropertyName("IsClosed")]
        public bool IsClosed { get; set; }

        [JsonPropertyName("Points")]
        public List<XdVec3> Points { get; set; } = new();
    }

    // --- Sketch ---

    public class XdSketch : XdShape
    {
        public override string ShapeType => "Sketch";

        [JsonPropertyName("Points")]
        public List<XdVec3> Points { get; set; } = new();

        [JsonPropertyName("Segments")]
        public List<XdSketchSegment> Segments { get; set; } = new();
    }

    /// <summary>
    /// Works like XdShape: the JsonDerivedType discriminator selects the subclass on reading, and
    /// SegmentType is written as _Type but never read back.
    /// </summary>
    [JsonDerivedType(typeof(XdSketchSegmentLine), "SketchSegmentLine")]
    [JsonDerivedType(typeof(XdSketchSegmentCircle), "SketchSegmentCircle")]
    public abstract class XdSketchSegment
    {
        [JsonPropertyName("_Type")]
        public abstract string SegmentType { get; }
    }

    public class XdSketchSegmentLine : XdSketchSegment
    {
        public override string SegmentType => "SketchSegmentLine";

        /// <summary>
        /// StartPoint and EndPoint, like RimPoint and CenterPoint below, are integers rather than
        /// coordinates; nothing here checks them against the sketch's Points list.
        /// </summary>
        [JsonPropertyName("StartPoint")]
        public int StartPoint { get; set; }

        [JsonPropertyName("EndPoint")]
        public int EndPoint { get; set; }
    }

    public class XdSketchSegmentCircle : XdSketchSegment
    {
        public override string SegmentType => "SketchSegmentCircle";

        [JsonPropertyName("RimPoint")]
        public int RimPoint { get; set; }

        [JsonPropertyName("CenterPoint")]
        public int CenterPoint { get; set; }
    }

    // --- Text ---

    public class XdText : XdShape
    {
        /// <summary>
        /// The defaults are Arial, size 10 and Regular style, so an unset text is still written
        /// with these values.
        /// </summary>
        public override string ShapeType => "Text";

        [JsonPropertyName("Content")]
        public string Content { get; set; } = "";

        [JsonPropertyName("FontFamily")]
        public string FontFamily { get; set; } = "Arial";

        [JsonPropertyName("FontSize")]
        public double FontSize { get; set; } = 10;

        [JsonPropertyName("FontStyle")]
        public string FontStyle { get; set; } = "Regular";
    }

    // --- QR Code ---

    public class XdQrCode : XdShape
    {
        public override string ShapeType => "QrCode";

        [JsonPropertyName("Content")]
        public string Content { get; set; } = "";

        /// <summary>
        /// The default "QR_CODE" equals BarcodeFormats.QR_CODE, so BarcodeFormats.Is2D returns true
        /// for the Format of a fresh XdQrCode.
        /// </summary>
        [JsonPropertyName("Format")]
        public string Format { get; set; } = "QR_CODE";

        [JsonPropertyName("CodeWidth")]
        public double CodeWidth { get; set; } = 10;

        [JsonPropertyName("CodeHeight")]
        public double CodeHeight { get; set; } = 10;

        [JsonPropertyName("Invert")]
        public bool Invert { get; set; }

        [JsonPropertyName("GenerateFaces")]
        public bool GenerateFaces { get; set; }
    }

    // --- Bar Code (1D: Code128, Code39, EAN, etc.) ---

    public class XdBarCode : XdShape
    {
        public override string ShapeType => "BarCode";

        [JsonPropertyName("Content")]
        public string Content { get; set; } = "";

        /// <summary>
        /// The default "CODE_128" equals BarcodeFormats.CODE_128, for which Is2D returns false. The
        /// default code size is 30 by 10, wider than the QR default of 10 by 10.
        /// </summary>
        [JsonPropertyName("Format")]
        public string Format { get; set; } = "CODE_128";

        [JsonPropertyName("CodeWidth")]
        public double CodeWidth { get; set; } = 30;

        [JsonPropertyName("CodeHeight")]
        public double CodeHeight { get; set; } = 10;

        [JsonPropertyName("FontSize")]
        public double FontSize { get; set; } = 2;

        [JsonPropertyName("TextMargin")]
        public double TextMargin { get; set; } = 1;

        [JsonPropertyName("ShowText")]
        public bool ShowText { get; set; }

        [JsonPropertyName("AddChecksum")]
        public bool AddChecksum { get; set; }

        [JsonPropertyName("Invert")]
        public bool Invert { get; set; }

        [JsonPropertyName("GenerateFaces")]
        public bool GenerateFaces { get; set; }
    }
}
