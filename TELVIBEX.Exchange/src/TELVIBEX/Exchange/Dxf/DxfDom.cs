// The part's DXF object model (DxfDomDocument and the entity classes, DxfVersion, DxfFlags), which its
// callers name and no file held. Written from its callers (SketchPreviewProvider, DxfBodyImporter,
// PlanarVectorExchanger, DwgExchanger). Reads and writes ASCII DXF group codes for the 2D entities the callers use.
using System.Globalization;
using System.Text;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Dxf;

/// <summary>
/// The declaration order matters: WriteToStream tests Version &lt; AC1015 and HasSubclassMarkers
/// tests &gt;= AC1012. The names are parsed from $ACADVER with Enum.TryParse and written back with
/// ToString.
/// </summary>
public enum DxfVersion
{
    Unknown = 0,
    AC1009,
    AC1012,
    AC1014,
    AC1015,
    AC1018,
    AC1021,
    AC1024,
    AC1027,
    AC1032,
    Latest = AC1032,
}

/// <summary>
/// Combined with Added and tested with Has; the import and export paths each read their own bits.
/// </summary>
[Flags]
internal enum DxfFlags
{
    None = 0,
    ExportSplineAsPolygon = 1,
    ExportEllipseAsPolygon = 2,
    ImportDoNotMergePoints = 4,
    ImportAsSingleBody = 8,
}

internal static class DxfFlagsExtensions
{
    public static DxfFlags Added(this DxfFlags flags, DxfFlags flag) => flags | flag;

    /// <summary>
    /// True only when every bit of flag is set; Has(None) is therefore always true.
    /// </summary>
    public static bool Has(this DxfFlags flags, DxfFlags flag) => (flags & flag) == flag;

    public static bool Has(this DxfDomSpline.SplineFlags flags, DxfDomSpline.SplineFlags flag) => (flags & flag) == flag;
}

/// <summary>An entity of the ENTITIES section.</summary>
internal abstract class DxfDomEntity
{
    /// <summary>
    /// The reading constructors pass layer "0", which a group 8 later replaces.
    /// </summary>
    protected DxfDomEntity(string layer) => Layer = layer;

    public string Layer { get; set; }

    /// <summary>DXF entity name (LINE, CIRCLE, ...).</summary>
    internal abstract string EntityName { get; }

    /// <summary>Takes one group of the entity; returns false for codes it does not know.</summary>
    internal virtual void ReadGroup(int code, string value, double scale)
    {
        // The base class knows only the layer group; every other unknown code is ignored.
        if (code == 8) Layer = value;
    }

    /// <summary>Called once the entity's groups are read.</summary>
    internal virtual void EndRead() { }

    /// <summary>
    /// Writes only the entity's own groups; DxfDomDocument._WriteEntity has already written the
    /// name (0) and layer (8).
    /// </summary>
    internal abstract void WriteGroups(DxfGroupWriter writer, DxfDomDocument document);

    /// <summary>
    /// Invariant culture and trimming make padded values such as " 1.5" parse the same on every
    /// locale.
    /// </summary>
    protected static double ParseDouble(string value) => double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    protected static int ParseInt(string value) => int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
}

internal sealed class DxfDomLine : DxfDomEntity
{
    /// <summary>
    /// Used by the reader; the points start at zero until their groups arrive.
    /// </summary>
    internal DxfDomLine() : base("0") { }

    public DxfDomLine(string layer, Pnt2d start, Pnt2d end) : base(layer)
    {
        StartPoint = start;
        EndPoint = end;
    }

    public Pnt2d StartPoint;
    public Pnt2d EndPoint;

    internal override string EntityName => "LINE";

    internal override void ReadGroup(int code, string value, double scale)
    {
        switch (code)
        {
            // Coordinates are scaled as they are read; the Z groups (30, 31) fall through to the
            // base class and are dropped.
            case 10: StartPoint.X = ParseDouble(value) * scale; break;
            case 20: StartPoint.Y = ParseDouble(value) * scale; break;
            case 11: EndPoint.X = ParseDouble(value) * scale; break;
            case 21: EndPoint.Y = ParseDouble(value) * scale; break;
            default: base.ReadGroup(code, value, scale); break;
        }
    }

    internal override void WriteGroups(DxfGroupWriter w, DxfDomDocument document)
    {
        // Point writes X, Y and a zero Z, so the start goes out as 10/20/30 and the end as
        // 11/21/31.
        w.Point(10, StartPoint);
        w.Point(11, EndPoint);
    }
}

/// <summary>CIRCLE, or ARC when IsArc (angles in degrees, counter-clockwise).</summary>
internal sealed class DxfDomCircle : DxfDomEntity
{
    private readonly bool _ReadAsArc;

    /// <summary>
    /// The reader decides CIRCLE or ARC from the entity name, so the entity writes back under the
    /// same name.
    /// </summary>
    internal DxfDomCircle(bool arc) : base("0") => _ReadAsArc = IsArc = arc;

    public DxfDomCircle(string layer, Pnt2d center, double radius) : base(layer)
    {
        CenterPoint = center;
        Radius = radius;
    }

    public DxfDomCircle(string layer, Pnt2d center, double radius, double startAngle, double endAngle) : this(layer, center, radius)
    {
        IsArc = true;
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    public Pnt2d CenterPoint;
    public double Radius;
    public bool IsArc;
    public double StartAngle;
    public double EndAngle;

    internal override string EntityName => IsArc ? "ARC" : "CIRCLE";

    internal override void ReadGroup(int code, string value, double scale)
    {
        switch (code)
        {
            case 10: CenterPoint.X = ParseDouble(value) * scale; break;
            case 20: CenterPoint.Y = ParseDouble(value) * scale; break;
            // The radius is scaled with the coordinates; the angles in 50/51 are degrees and are
            // not.
            case 40: Radius = ParseDouble(value) * scale; break;
            case 50: StartAngle = ParseDouble(value); break;
            case 51: EndAngle = ParseDouble(value); break;
            default: base.ReadGroup(code, value, scale); break;
        }
    }

    internal override void WriteGroups(DxfGroupWriter w, DxfDomDocument document)
    {
        w.Point(10, CenterPoint);
        w.Double(40, Radius);
        // A CIRCLE ends after its radius. An ARC adds the AcDbArc subclass marker only for
        // versions that have markers, then writes its angles.
        if (!IsArc) return;
        w.Text(100, "AcDbArc", document.HasSubclassMarkers);
        w.Double(50, StartAngle);
        w.Double(51, EndAngle);
    }
}

/// <summary>ELLIPSE: the major axis end relative to the centre, the minor/major ratio, parameters in radians.</summary>
internal sealed class DxfDomEllipse : DxfDomEntity
{
    internal DxfDomEllipse() : base("0") { }

    public DxfDomEllipse(string layer, Pnt2d center, Pnt2d majorAxisPointOffset, double ratio) : base(layer)
    {
        CenterPoint = center;
        MajorAxisPointOffset = majorAxisPointOffset;
        Ratio = ratio;
        // Start stays 0, so a constructed ellipse is a full turn.
        EndParameter = Math.Tau;
    }

    public Pnt2d CenterPoint;
    public Pnt2d MajorAxisPointOffset;
    public double Ratio;
    public double StartParameter;
    /// <summary>
    /// The default is a full turn, so an ELLIPSE read without groups 41/42 spans 0 to 2π.
    /// </summary>
    public double EndParameter = Math.Tau;

    /// <summary>Less than a full turn between the parameters.</summary>
    public bool IsArc => Math.Abs(Math.Abs(EndParameter - StartParameter) - Math.Tau) > 1e-9
        && Math.Abs(EndParameter - StartParameter) > 1e-12;

    internal override string EntityName => "ELLIPSE";

    internal override void ReadGroup(int code, string value, double scale)
    {
        switch (code)
        {
            case 10: CenterPoint.X = ParseDouble(value) * scale; break;
            case 20: CenterPoint.Y = ParseDouble(value) * scale; break;
            case 11: MajorAxisPointOffset.X = ParseDouble(value) * scale; break;
            case 21: MajorAxisPointOffset.Y = ParseDouble(value) * scale; break;
            // Ratio and parameters have no unit and are not scaled.
            case 40: Ratio = ParseDouble(value); break;
            case 41: StartParameter = ParseDouble(value); break;
            case 42: EndParameter = ParseDouble(value); break;
            default: base.ReadGroup(code, value, scale); break;
        }
    }

    internal override void WriteGroups(DxfGroupWriter w, DxfDomDocument document)
    {
        w.Point(10, CenterPoint);
        w.Point(11, MajorAxisPointOffset);
        w.Double(40, Ratio);
        w.Double(41, StartParameter);
        w.Double(42, EndParameter);
    }

    /// <summary>
    /// Example: offset (3,4) gives major 5 and rotation atan2(4,3); with Ratio 0.5, t = π/2 gives
    /// local (0, 2.5), which rotates to centre + (-2, 1.5), and t = 0 gives centre + (3, 4).
    /// </summary>
    internal Pnt2d Sample(double t)
    {
        double major = Math.Sqrt(MajorAxisPointOffset.X * MajorAxisPointOffset.X + MajorAxisPointOffset.Y * MajorAxisPointOffset.Y);
        double rotation = Math.Atan2(MajorAxisPointOffset.Y, MajorAxisPointOffset.X);
        double x = major * Math.Cos(t), y = major * Ratio * Math.Sin(t);
        return new Pnt2d(CenterPoint.X + x * Math.Cos(rotation) - y * Math.Sin(rotation),
            CenterPoint.Y + x * Math.Sin(rotation) + y * Math.Cos(rotation));
    }
}

/// <summary>LWPOLYLINE: vertices with one bulge per vertex (the segment to the next vertex).</summary>
internal sealed class DxfDomLwPolyline : DxfDomEntity
{
    /// <summary>
    /// Buffers filled while reading; EndRead turns them into Points and Bulge.
    /// </summary>
    private readonly List<Pnt2d> _Points = [];
    private readonly List<double> _Bulges = [];

    internal DxfDomLwPolyline() : base("0") { }

    public DxfDomLwPolyline(string layer, Pnt2d[] points, bool isClosed, double[]? bulge = null) : base(layer)
    {
        Points = points;
        IsClosed = isClosed;
        Bulge = bulge;
    }

    public Pnt2d[] Points = [];
    public double[]? Bulge;
    public bool IsClosed;

    internal override string EntityName => "LWPOLYLINE";

    internal override void ReadGroup(int code, string value, double scale)
    {
        switch (code)
        {
            // Each group 10 opens a new vertex with Y 0 and bulge 0; the following 20 and 42 fill
            // in that last vertex. A 20 or 42 before any 10 falls to the base class and is
            // dropped.
            case 10: _Points.Add(new Pnt2d(ParseDouble(value) * scale, 0)); _Bulges.Add(0); break;
            case 20 when _Points.Count > 0: _Points[^1] = new Pnt2d(_Points[^1].X, ParseDouble(value) * scale); break;
            case 42 when _Bulges.Count > 0: _Bulges[^1] = ParseDouble(value); break;
            // Only bit 1 of group 70 is read, as the closed flag.
            case 70: IsClosed = (ParseInt(value) & 1) != 0; break;
            default: base.ReadGroup(code, value, scale); break;
        }
    }

    internal override void EndRead()
    {
        // A closed polyline repeats its first vertex, so the closing segment (with the last bulge) is drawn.
        if (IsClosed && _Points.Count > 1 && _Points[0] != _Points[^1])
        {
            _Points.Add(_Points[0]);
            _Bulges.Add(0);
        }
        Points = [.. _Points];
        // Bulge is null when every bulge is zero, so a polyline of straight segments carries no
        // bulge array.
        Bulge = _Bulges.Any(b => b != 0) ? [.. _Bulges] : null;
    }

    internal override void WriteGroups(DxfGroupWriter w, DxfDomDocument document)
    {
        var points = Points;
        // The repeated closing vertex is dropped because the closed flag already implies that
        // segment: five points with first equal to last write 90 = 4 and four vertices.
        if (IsClosed && points.Length > 1 && points[0] == points[^1])
            points = points[..^1];
        w.Int(90, points.Length);
        w.Int(70, IsClosed ? 1 : 0);
        for (int i = 0; i < points.Length; i++)
        {
            // LWPOLYLINE vertices are written without Z.
            w.Point(10, points[i], false);
            // Zero bulges are omitted; a vertex without 42 reads back with bulge 0.
            if (Bulge != null && i < Bulge.Length && Bulge[i] != 0)
                w.Double(42, Bulge[i]);
        }
    }
}

/// <summary>POLYLINE with its VERTEX entities (2D).</summary>
internal sealed class DxfDomPolyline : DxfDomEntity
{
    private readonly List<Pnt2d> _Points = [];
    /// <summary>
    /// Set by the first VERTEX and never cleared, so every later group goes to the current vertex.
    /// The polyline's own 70 must come before the first VERTEX.
    /// </summary>
    private bool _InVertex;

    internal DxfDomPolyline() : base("0") { }

    public Pnt2d[] Points = [];
    public bool IsClosed;

    internal override string EntityName => "POLYLINE";

    /// <summary>Starts a VERTEX sub-entity.</summary>
    internal void BeginVertex()
    {
        _InVertex = true;
        _Points.Add(Pnt2d.Origin);
    }

    internal override void ReadGroup(int code, string value, double scale)
    {
        if (_InVertex)
        {
            // Only a vertex's X and Y are kept; its other groups (layer, bulge, flags) are
            // dropped.
            if (code == 10) _Points[^1] = new Pnt2d(ParseDouble(value) * scale, _Points[^1].Y);
            else if (code == 20) _Points[^1] = new Pnt2d(_Points[^1].X, ParseDouble(value) * scale);
            return;
        }
        if (code == 70) IsClosed = (ParseInt(value) & 1) != 0;
        else base.ReadGroup(code, value, scale);
    }

    internal override void EndRead()
    {
        if (IsClosed && _Points.Count > 1 && _Points[0] != _Points[^1])
            _Points.Add(_Points[0]);
        Points = [.. _Points];
    }

    internal override void WriteGroups(DxfGroupWriter w, DxfDomDocument document)
    {
        // The 66 = 1 group announces that VERTEX entities follow; the header point is written as
        // the origin.
        w.Int(66, 1);
        w.Point(10, Pnt2d.Origin);
        w.Int(70, IsClosed ? 1 : 0);
        foreach (var point in Points)
        {
            // Each vertex is written as a VERTEX entity on the polyline's layer, and SEQEND ends
            // the run.
            w.Text(0, "VERTEX");
            w.Text(8, Layer);
            w.Point(10, point);
        }
        w.Text(0, "SEQEND");
    }
}

/// <summary>SPLINE: control points with knots (and weights), or fit points with optional end tangents.</summary>
internal sealed class DxfDomSpline : DxfDomEntity
{
    /// <summary>
    /// The values match the bits of group 70, which ReadGroup casts directly.
    /// </summary>
    [Flags]
    public enum SplineFlags
    {
        None = 0,
        IsClosed = 1,
        IsPeriodic = 2,
        IsRational = 4,
        IsPlanar = 8,
        IsLinear = 16,
    }

    private readonly List<Pnt2d> _Control = [];
    private readonly List<Pnt2d> _Fit = [];
    private readonly List<double> _Knots = [];
    private readonly List<double> _Weights = [];

    internal DxfDomSpline() : base("0") { }

    public SplineFlags Flags;
    /// <summary>
    /// Degree 3 holds when no group 71 is read.
    /// </summary>
    public int Degree = 3;
    public Pnt2d[] ControlPoints = [];
    public Pnt2d[] FitPoints = [];
    public double[] Knots = [];
    public double[] Weights = [];
    public bool HasTangents;
    public Vec2d StartTangent;
    public Vec2d EndTangent;
    private bool _HasStartTangent, _HasEndTangent;

    internal override string EntityName => "SPLINE";

    internal override void ReadGroup(int code, string value, double scale)
    {
        switch (code)
        {
            case 70: Flags = (SplineFlags)ParseInt(value); break;
            case 71: Degree = ParseInt(value); break;
            case 40: _Knots.Add(ParseDouble(value)); break;
            case 41: _Weights.Add(ParseDouble(value)); break;
            // As in LWPOLYLINE, an X group starts a point and the next Y completes it; control
            // points use 10/20 and fit points use 11/21.
            case 10: _Control.Add(new Pnt2d(ParseDouble(value) * scale, 0)); break;
            case 20 when _Control.Count > 0: _Control[^1] = new Pnt2d(_Control[^1].X, ParseDouble(value) * scale); break;
            case 11: _Fit.Add(new Pnt2d(ParseDouble(value) * scale, 0)); break;
            case 21 when _Fit.Count > 0: _Fit[^1] = new Pnt2d(_Fit[^1].X, ParseDouble(value) * scale); break;
            // Tangents are directions and are not scaled. A tangent counts as present once its X
            // group arrives.
            case 12: StartTangent = new Vec2d(ParseDouble(value), StartTangent.Y); _HasStartTangent = true; break;
            case 22: StartTangent = new Vec2d(StartTangent.X, ParseDouble(value)); break;
            case 13: EndTangent = new Vec2d(ParseDouble(value), EndTangent.Y); _HasEndTangent = true; break;
            case 23: EndTangent = new Vec2d(EndTangent.X, ParseDouble(value)); break;
            default: base.ReadGroup(code, value, scale); break;
        }
    }

    internal override void EndRead()
    {
        ControlPoints = [.. _Control];
        FitPoints = [.. _Fit];
        Knots = [.. _Knots];
        Weights = [.. _Weights];
        // Only both tangents together are kept; with just one, HasTangents is false and neither is
        // written.
        HasTangents = _HasStartTangent && _HasEndTangent;
    }

    /// <summary>
    /// The curve of the control points: the file's knot list (each knot repeated by its
    /// multiplicity) becomes distinct knots with multiplicities; one weight per control point
    /// makes it rational. Knots within 1e-12 count as one.
    /// </summary>
    internal Geom2d_BSplineCurve MakeControlCurve(CancellationToken cancellationToken)
    {
        // Example: knots 0,0,0,0,1,1,1,1 become distinct [0, 1] with multiplicities [4, 4]. Each
        // knot is compared only with the last distinct one, so only adjacent repeats merge.
        var distinct = new List<double>();
        var multiplicities = new List<int>();
        foreach (var knot in Knots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (distinct.Count > 0 && Math.Abs(knot - distinct[^1]) <= 1e-12)
                multiplicities[^1]++;
            else
            {
                distinct.Add(knot);
                multiplicities.Add(1);
            }
        }
        // OCCT arrays here are built 1-based, hence i + 1.
        var poles = new TColgp_Array1OfPnt2d(1, ControlPoints.Length);
        for (int i = 0; i < ControlPoints.Length; i++)
            poles.SetValue(i + 1, ControlPoints[i]);
        var knots = new TColStd_Array1OfReal(1, distinct.Count);
        var mults = new TColStd_Array1OfInteger(1, distinct.Count);
        for (int i = 0; i < distinct.Count; i++)
        {
            knots.SetValue(i + 1, distinct[i]);
            mults.SetValue(i + 1, multiplicities[i]);
        }
        // Weights make the curve rational only when there is exactly one per control point;
        // otherwise they are ignored.
        if (Weights.Length != ControlPoints.Length)
            return new Geom2d_BSplineCurve(poles, knots, mults, Degree);
        var weights = new TColStd_Array1OfReal(1, Weights.Length);
        for (int i = 0; i < Weights.Length; i++)
            weights.SetValue(i + 1, Weights[i]);
        return new Geom2d_BSplineCurve(poles, weights, knots, mults, Degree);
    }

    internal override void WriteGroups(DxfGroupWriter w, DxfDomDocument document)
    {
        // The counts are written first, then the knots, weights, control points (10/20/30) and fit
        // points (11/21/31), in that order.
        w.Int(70, (int)Flags);
        w.Int(71, Degree);
        w.Int(72, Knots.Length);
        w.Int(73, ControlPoints.Length);
        w.Int(74, FitPoints.Length);
        foreach (var knot in Knots) w.Double(40, knot);
        foreach (var weight in Weights) w.Double(41, weight);
        foreach (var point in ControlPoints) w.Point(10, point);
        foreach (var point in FitPoints) w.Point(11, point);
        if (HasTangents)
        {
            // Tangents are written with a zero Z (32, 33).
            w.Double(12, StartTangent.X); w.Double(22, StartTangent.Y); w.Double(32, 0);
            w.Double(13, EndTangent.X); w.Double(23, EndTangent.Y); w.Double(33, 0);
        }
    }
}

/// <summary>TEXT or MTEXT: insertion point, height and rotation (radians).</summary>
internal sealed class DxfDomText : DxfDomEntity
{
    private readonly bool _MText;
    /// <summary>
    /// Collects groups 1 and 3 in arrival order; EndRead joins them into Text.
    /// </summary>
    private readonly StringBuilder _Chunks = new();

    internal DxfDomText(bool mtext) : base("0") => _MText = mtext;

    public DxfDomText(string layer, Pnt2d position, string text, double height, double rotation = 0) : base(layer)
    {
        Position = position;
        Text = text;
        TextHeight = height;
        TextRotation = rotation;
    }

    public string Text = "";
    public double TextHeight;
    public Pnt2d Position;
    public double TextRotation;

    internal override string EntityName => _MText ? "MTEXT" : "TEXT";

    internal override void ReadGroup(int code, string value, double scale)
    {
        switch (code)
        {
            case 1: _Chunks.Append(value); break;
            case 3: _Chunks.Append(value); break;
            case 10: Position.X = ParseDouble(value) * scale; break;
            case 20: Position.Y = ParseDouble(value) * scale; break;
            case 40: TextHeight = ParseDouble(value) * scale; break;
            // TEXT rotation is read in degrees and stored in radians.
            case 50: TextRotation = ParseDouble(value) * Math.PI / 180.0; break;
            // For MTEXT the direction's X is stored and its Y yields the angle, overriding any
            // group 50. _DirX starts at 1, so a Y of 1 alone gives π/4, and direction (0, 1) gives
            // π/2.
            case 11 when _MText: _DirX = ParseDouble(value); break;
            case 21 when _MText: TextRotation = Math.Atan2(ParseDouble(value), _DirX); break;
            default: base.ReadGroup(code, value, scale); break;
        }
    }

    private double _DirX = 1;

    internal override void EndRead()
    {
        // Group 3 chunks come before the final group 1 chunk in MTEXT; the order of arrival is kept.
        Text = _Chunks.ToString();
        if (_MText)
            Text = Text.Replace("\\P", "\n");
    }

    internal override void WriteGroups(DxfGroupWriter w, DxfDomDocument document)
    {
        w.Point(10, Position);
        w.Double(40, TextHeight);
        w.Text(1, Text);
        // Rotation is written only when non-zero, converted to degrees: π/2 goes out as 90.
        if (TextRotation != 0)
            w.Double(50, TextRotation * 180.0 / Math.PI);
    }
}

/// <summary>Writes group code / value pairs.</summary>
internal sealed class DxfGroupWriter(TextWriter writer)
{
    public void Text(int code, string value, bool when = true)
    {
        if (!when) return;
        // The code is right-aligned to width 3 (e.g. "  0", " 10"), and lines always end in CR LF.
        writer.Write(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
        writer.Write("\r\n");
        writer.Write(value);
        writer.Write("\r\n");
    }

    public void Int(int code, int value) => Text(code, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The "R" format round-trips, so ParseDouble reads back the same double.
    /// </summary>
    public void Double(int code, double value) => Text(code, value.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// The Y code is code + 10 and the Z code is code + 20: 10, 20, 30.
    /// </summary>
    public void Point(int code, Pnt2d point, bool withZ = true)
    {
        Double(code, point.X);
        Double(code + 10, point.Y);
        if (withZ) Double(code + 20, 0.0);
    }
}

/// <summary>A DXF drawing as a list of 2D entities.</summary>
internal sealed class DxfDomDocument
{
    /// <summary>Distinct unsupported entity names counted one by one; the rest go into the overflow count.</summary>
    internal const int MaximumUnsupportedEntityNames = 32;

    public DxfDomDocument(DxfVersion version, DxfFlags flags)
    {
        // Unknown is replaced by Latest, so the header always names a concrete version.
        Version = version == DxfVersion.Unknown ? DxfVersion.Latest : version;
        Flags = flags;
    }

    public DxfVersion Version { get; private set; }

    public DxfFlags Flags { get; }

    public List<DxfDomEntity> Entities { get; } = [];

    /// <summary>
    /// Ordinal comparison, so names that differ only in case are counted separately.
    /// </summary>
    public Dictionary<string, int> UnsupportedEntityCounts { get; } = new(StringComparer.Ordinal);

    public int UnsupportedEntityOverflowCount { get; private set; }

    /// <summary>
    /// Subclass markers start at AC1012; here only the ARC's 100 group depends on them.
    /// </summary>
    internal bool HasSubclassMarkers => Version >= DxfVersion.AC1012;

    /// <summary>
    /// Reads the ENTITIES section of an ASCII DXF stream; coordinates are multiplied by scale.
    /// Returns false for data that is not DXF (no section, odd group lines, bad numbers).
    /// </summary>
    public bool ReadFromStream(Stream stream, double scale, CancellationToken cancellationToken)
    {
        // Earlier results are cleared, so reading twice into one document does not mix drawings.
        Entities.Clear();
        UnsupportedEntityCounts.Clear();
        UnsupportedEntityOverflowCount = 0;
        try
        {
            // UTF-8 with byte-order-mark detection; leaveOpen leaves the stream open for the
            // caller.
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
            bool sawSection = false, inEntities = false, sawEof = false;
            DxfDomEntity? current = null;
            DxfDomPolyline? openPolyline = null;
            string? pendingVariable = null;
            while (true)
            {
                string? codeLine = reader.ReadLine();
                if (codeLine == null) break;
                // A blank code line at the very end of the stream is treated as trailing
                // whitespace, not as a broken pair.
                if (codeLine.Trim().Length == 0 && reader.Peek() < 0) break;
                string? value = reader.ReadLine();
                // A code without a value means the data is not DXF.
                if (value == null) return false;
                if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    return false;
                cancellationToken.ThrowIfCancellationRequested();
                value = value.TrimEnd('\r');
                if (code != 0)
                {
                    // Group 9 names a header variable; a following group 1 sets Version only for
                    // $ACADVER and only when the name parses, otherwise Version stays as it was.
                    if (code == 9) pendingVariable = value.Trim();
                    else if (code == 1 && pendingVariable == "$ACADVER" && Enum.TryParse(value.Trim(), out DxfVersion version))
                        Version = version;
                    // Non-zero groups go to the open entity; with none open (headers, other
                    // sections) they are dropped.
                    current?.ReadGroup(code, value, scale);
                    continue;
                }
                string name = value.Trim();
                // A VERTEX inside an open POLYLINE does not end it; the following groups fill a
                // new vertex.
                if (name == "VERTEX" && openPolyline != null)
                {
                    openPolyline.BeginVertex();
                    continue;
                }
                // Any other group 0 ends the open entity: EndRead runs after all its groups are
                // in, then the entity is added.
                _Finish(current);
                current = null;
                if (name == "SEQEND")
                {
                    // SEQEND ends the polyline's vertex run; the polyline itself was added just
                    // above.
                    openPolyline = null;
                    continue;
                }
                // Cleared for any other name, so stray VERTEX entities after it do not attach; a
                // new POLYLINE sets it again below.
                openPolyline = null;
                if (name == "SECTION")
                {
                    // The section name follows as group 2; only ENTITIES is read.
                    if (!_PeekSectionName(reader, out string? section)) return false;
                    sawSection = true;
                    inEntities = section == "ENTITIES";
                    continue;
                }
                // After ENDSEC, entity names are ignored until the next ENTITIES section.
                if (name == "ENDSEC") { inEntities = false; continue; }
                if (name == "EOF") { sawEof = true; break; }
                // Group 0 names outside ENTITIES (tables, blocks, ...) are skipped and not counted
                // as unsupported.
                if (!inEntities) continue;
                current = _Create(name);
                if (current == null)
                {
                    _CountUnsupported(name);
                    continue;
                }
                if (current is DxfDomPolyline polyline)
                    openPolyline = polyline;
            }
            _Finish(current);
            // Success needs a SECTION and either EOF or at least one entity, so a file cut short
            // after some entities still succeeds; an empty stream fails.
            return sawSection && (sawEof || Entities.Count > 0);
        }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
        catch (DecoderFallbackException) { return false; }

        // Shared by the loop and the end of input, so the last entity is added even without a
        // following group 0.
        void _Finish(DxfDomEntity? entity)
        {
            if (entity == null) return;
            entity.EndRead();
            Entities.Add(entity);
        }
    }

    /// <summary>
    /// Consumes the pair after SECTION; a missing pair or a code other than 2 makes the read fail.
    /// </summary>
    private static bool _PeekSectionName(StreamReader reader, out string? section)
    {
        section = null;
        // SECTION is always followed by "2 / name"; reading it here keeps the group pairs in step.
        string? code = reader.ReadLine();
        string? value = reader.ReadLine();
        if (code == null || value == null || code.Trim() != "2") return false;
        section = value.Trim();
        return true;
    }

    private void _CountUnsupported(string name)
    {
        // Up to 32 distinct names are counted one by one, and names already stored keep counting.
        // A 33rd new name only raises UnsupportedEntityOverflowCount.
        if (UnsupportedEntityCounts.TryGetValue(name, out int count))
            UnsupportedEntityCounts[name] = count + 1;
        else if (UnsupportedEntityCounts.Count < MaximumUnsupportedEntityNames)
            UnsupportedEntityCounts[name] = 1;
        else
            UnsupportedEntityOverflowCount++;
    }

    /// <summary>
    /// Names not listed here yield null and are counted as unsupported.
    /// </summary>
    private static DxfDomEntity? _Create(string name) => name switch
    {
        "LINE" => new DxfDomLine(),
        "CIRCLE" => new DxfDomCircle(false),
        "ARC" => new DxfDomCircle(true),
        "ELLIPSE" => new DxfDomEllipse(),
        "LWPOLYLINE" => new DxfDomLwPolyline(),
        "POLYLINE" => new DxfDomPolyline(),
        "SPLINE" => new DxfDomSpline(),
        "TEXT" => new DxfDomText(false),
        "MTEXT" => new DxfDomText(true),
        _ => null,
    };

    /// <summary>Writes the drawing as ASCII DXF into a new stream positioned at its start.</summary>
    public MemoryStream WriteToStream()
    {
        var stream = new MemoryStream();
        // UTF-8 without a byte-order mark. leaveOpen lets disposing the writer flush it while the
        // returned stream stays usable.
        using (var text = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true))
        {
            var w = new DxfGroupWriter(text);
            w.Text(0, "SECTION");
            w.Text(2, "HEADER");
            w.Text(9, "$ACADVER");
            // The version name is written as the $ACADVER value that ReadFromStream parses back.
            w.Text(1, Version.ToString());
            w.Text(9, "$INSUNITS");
            w.Int(70, 4);
            w.Text(0, "ENDSEC");
            w.Text(0, "SECTION");
            w.Text(2, "ENTITIES");
            foreach (var entity in Entities)
                _WriteEntity(w, entity);
            w.Text(0, "ENDSEC");
            w.Text(0, "EOF");
        }
        // Rewound so the caller can read from the start.
        stream.Position = 0;
        return stream;
    }

    private void _WriteEntity(DxfGroupWriter w, DxfDomEntity entity)
    {
        // Ellipses (and the older versions, which have no ELLIPSE) become polylines when asked.
        if (entity is DxfDomEllipse ellipse && (Flags.Has(DxfFlags.ExportEllipseAsPolygon) || Version < DxfVersion.AC1015))
        {
            // 72 segments give 73 points; a full ellipse from 0 to 2π is sampled every 5 degrees
            // of parameter, and its first and last points coincide.
            const int Segments = 72;
            // An end below the start is wrapped by a full turn: start 5 and end 1 sample from 5 to
            // 1 + 2π.
            double end = ellipse.EndParameter < ellipse.StartParameter ? ellipse.EndParameter + Math.Tau : ellipse.EndParameter;
            var points = Enumerable.Range(0, Segments + 1)
                .Select(i => ellipse.Sample(ellipse.StartParameter + (end - ellipse.StartParameter) * i / Segments)).ToArray();
            var polyline = new DxfDomPolyline { Layer = entity.Layer, Points = points };
            entity = polyline;
        }
        if (entity is DxfDomSpline spline && Flags.Has(DxfFlags.ExportSplineAsPolygon))
        {
            // More than one fit point wins; otherwise the control points are used, and the
            // polyline follows the control polygon.
            var points = spline.FitPoints.Length > 1 ? spline.FitPoints : spline.ControlPoints;
            entity = new DxfDomPolyline { Layer = entity.Layer, Points = points, IsClosed = spline.Flags.Has(DxfDomSpline.SplineFlags.IsClosed) };
        }
        // Name and layer come first for every entity, then its own groups.
        w.Text(0, entity.EntityName);
        w.Text(8, entity.Layer);
        entity.WriteGroups(w, this);
    }
}

/// <summary>
/// Forward reader of ASCII DXF group pairs: GroupCode is the code of the pair at hand (-1 at the
/// end); ReadString/ReadInteger return its value and move on, Skip moves on.
/// </summary>
internal sealed class DxfReader
{
    private readonly StreamReader _Reader;
    private readonly double _Scale;
    private readonly CancellationToken _CancellationToken;
    private string _Value = "";

    public DxfReader(Stream stream, double scale, CancellationToken cancellationToken)
    {
        _Reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
        _Scale = scale;
        _CancellationToken = cancellationToken;
        // Loads the first pair, so GroupCode is valid right after construction.
        _Next();
    }

    public int GroupCode { get; private set; } = -1;

    /// <summary>Coordinate groups (10-39) multiplied by the reader's scale.</summary>
    public double ReadDouble()
    {
        double value = double.Parse(_Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        // Only codes 10 to 39 are scaled: a group 40 read here comes back unscaled, e.g. 2.5 stays
        // 2.5 at scale 10.
        if (GroupCode is >= 10 and < 40) value *= _Scale;
        _Next();
        return value;
    }

    public int ReadInteger()
    {
        int value = int.Parse(_Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        _Next();
        return value;
    }

    public string ReadString()
    {
        // The value is trimmed here; _Next stores it untrimmed.
        string value = _Value.Trim();
        _Next();
        return value;
    }

    public void Skip() => _Next();

    /// <summary>
    /// Disposes the StreamReader, which leaves the stream open because of leaveOpen.
    /// </summary>
    public void Close() => _Reader.Dispose();

    private void _Next()
    {
        _CancellationToken.ThrowIfCancellationRequested();
        string? code = _Reader.ReadLine();
        // The value line is read only when a code line exists.
        string? value = code == null ? null : _Reader.ReadLine();
        // A missing value or a code that is not a number ends the data.
        if (value == null || !int.TryParse(code!.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int groupCode))
        {
            // At the end GroupCode stays -1: each later _Next reads nothing and sets it again.
            GroupCode = -1;
            _Value = "";
            return;
        }
        GroupCode = groupCode;
        _Value = value;
    }
}
