/*
 * Holds 2D line segments, circles and ellipses in their source coordinates, and turns them into an
 * OCCT edge compound, laser point tracks, display and boolean polylines, and display bounds. Every
 * one of these outputs applies the same linear map: subtract BaseMinX/BaseMinY, then multiply by a
 * 2×2 matrix built from the signed scales, the mirror signs and the tangents of the skew angles.
 * The laser path also moves the points by a body transform. When OptimizeCurveOrder or AutoConnect
 * is set, _RecomputeSortOrder groups touching lines into chains, orders the groups and stores the
 * result in SortOrder. MakeInternal and GenerateLaserTracksWithNesting then read SortOrder instead
 * of the raw lists.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Clipper2Lib;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Core.Shapes;
using Pnt2d = TELVIBEX.Occt.Pnt2d;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Vector shape composed of straight lines, circles, and ellipses.
/// Supports anchor-based positioning, skew, mirror, and flip.
/// </summary>
[SerializeType]
public class VectorShape : Shape2D, IResizableShape, IEngravable, IDisplay2DProvider
{
    // ── Properties ────────────────────────────────────────────────────────────

    [SerializeMember]
    public List<LineEntry> Lines { get; set; } = new();
    [SerializeMember]
    public List<CircleEntry> Circles { get; set; } = new();
    [SerializeMember]
    public List<EllipseEntry> Ellipses { get; set; } = new();

    /// <summary>Sorted curve order used for building and laser output.</summary>
    [SerializeMember]
    public List<SortEntry> SortOrder { get; set; } = new();

    /// <summary>
    /// Optimize the curve order (nesting-aware nearest-neighbor traversal).
    /// </summary>
    [SerializeMember]
    public bool OptimizeCurveOrder
    {
        get => _OptimizeCurveOrder;
        set
        {
            // The sort order is recomputed before Invalidate, so the rebuild that follows reads
            // the order for the new setting. With both this flag and AutoConnect off, SortOrder is
            // left as an empty list.
            if (_OptimizeCurveOrder != value)
            {
                SaveUndo(nameof(OptimizeCurveOrder));
                _OptimizeCurveOrder = value;
                _RecomputeSortOrder();
                Invalidate();
                RaisePropertyChanged(nameof(OptimizeCurveOrder));
            }
        }
    }

    private bool _OptimizeCurveOrder;

    /// <summary>
    /// Join lines sharing endpoints into connected chains.
    /// </summary>
    [SerializeMember]
    public bool AutoConnect
    {
        get => _AutoConnect;
        set
        {
            if (_AutoConnect != value)
            {
                // Either flag on its own turns grouping on. AutoConnect without OptimizeCurveOrder
                // gives the simple order: chains stay in original index order, with no
                // nesting-aware traversal.
                SaveUndo(nameof(AutoConnect));
                _AutoConnect = value;
                _RecomputeSortOrder();
                Invalidate();
                RaisePropertyChanged(nameof(AutoConnect));
            }
        }
    }

    private bool _AutoConnect;

    /// <summary>
    /// Whether the input file is linked dynamically.
    /// </summary>
    [SerializeMember]
    public bool DynamicInputFile
    {
        get => _DynamicInputFile;
        set
        {
            // DynamicInputFile and the Fix* flags only call SaveUndo and notify. They do not
            // invalidate the geometry or touch SortOrder.
            if (_DynamicInputFile == value) return;
            SaveUndo(nameof(DynamicInputFile));
            _DynamicInputFile = value;
            RaisePropertyChanged(nameof(DynamicInputFile));
        }
    }

    private bool _DynamicInputFile;

    /// <summary>
    /// Preserve the base width on import/relink.
    /// </summary>
    [SerializeMember]
    public bool FixWidth
    {
        get => _FixWidth;
        set
        {
            if (_FixWidth == value) return;
            SaveUndo(nameof(FixWidth));
            _FixWidth = value;
            RaisePropertyChanged(nameof(FixWidth));
        }
    }

    private bool _FixWidth;

    /// <summary>Preserve dimensions (base height) on import/relink.</summary>
    [SerializeMember]
    public bool FixHeight
    {
        get => _FixHeight;
        set
        {
            if (_FixHeight == value) return;
            SaveUndo(nameof(FixHeight));
            _FixHeight = value;
            RaisePropertyChanged(nameof(FixHeight));
        }
    }

    private bool _FixHeight;

    /// <summary>Preserve placement on import/relink.</summary>
    [SerializeMember]
    public bool FixPosition
    {
        get => _FixPosition;
        set
        {
            if (_FixPosition == value) return;
            SaveUndo(nameof(FixPosition));
            _FixPosition = value;
            RaisePropertyChanged(nameof(FixPosition));
        }
    }

    [SerializeMember]
    public AnchorPosition Anchor
    {
        get => _Anchor;
        set
        {
            // Anchor is only stored here. SetDimensionsWithAnchor takes its anchor as an argument
            // and does not read this property.
            if (_Anchor == value) return;
            SaveUndo(nameof(Anchor));
            _Anchor = value;
            RaisePropertyChanged(nameof(Anchor));
        }
    }

    private AnchorPosition _Anchor = AnchorPosition.Center;

    /// <summary>Preserve input-point alignment on import/relink.</summary>
    [SerializeMember]
    public bool FixInputPoint
    {
        get => _FixInputPoint;
        set
        {
            if (_FixInputPoint == value) return;
            SaveUndo(nameof(FixInputPoint));
            _FixInputPoint = value;
            RaisePropertyChanged(nameof(FixInputPoint));
        }
    }

    /// <summary>Input-point X coordinate.</summary>
    [SerializeMember]
    public double InputPointX
    {
        get => _InputPointX;
        set
        {
            // A change smaller than 1e-10 counts as no change, so it produces no undo step and no
            // notification. The other double setters use the same threshold.
            if (Math.Abs(_InputPointX - value) < 1e-10) return;
            SaveUndo(nameof(InputPointX));
            _InputPointX = value;
            RaisePropertyChanged(nameof(InputPointX));
        }
    }

    /// <summary>Input-point Y coordinate.</summary>
    [SerializeMember]
    public double InputPointY
    {
        get => _InputPointY;
        set
        {
            if (Math.Abs(_InputPointY - value) < 1e-10) return;
            SaveUndo(nameof(InputPointY));
            _InputPointY = value;
            RaisePropertyChanged(nameof(InputPointY));
        }
    }

    /// <summary>The source file name.</summary>
    [SerializeMember]
    public string? SourceFileName
    {
        get => _SourceFileName;
        set
        {
            if (_SourceFileName != value)
            {
                SaveUndo(nameof(SourceFileName));
                _SourceFileName = value;
                RaisePropertyChanged(nameof(SourceFileName));
            }
        }
    }

    [SerializeMember]
    public double ScaleX
    {
        get => _ScaleX;
        set
        {
            // ScaleX may be negative. Width uses its absolute value, but every mapping uses the
            // signed value, so a negative scale mirrors the geometry on top of whatever MirrorX
            // does.
            if (Math.Abs(_ScaleX - value) > 1e-10)
            {
                SaveUndo(nameof(ScaleX));
                _ScaleX = value;
                Invalidate();
                RaisePropertyChanged(nameof(ScaleX));
                // Width is derived from ScaleX, so its change is raised here too. ScaleY raises
                // Height the same way.
                RaisePropertyChanged(nameof(Width));
            }
        }
    }

    [SerializeMember]
    public double ScaleY
    {
        get => _ScaleY;
        set
        {
            if (Math.Abs(_ScaleY - value) > 1e-10)
            {
                SaveUndo(nameof(ScaleY));
                _ScaleY = value;
                Invalidate();
                RaisePropertyChanged(nameof(ScaleY));
                RaisePropertyChanged(nameof(Height));
            }
        }
    }

    [SerializeMember]
    public double SkewX
    {
        get => _SkewX;
        set
        {
            // SkewX is an angle in radians. Every mapping uses Math.Tan of it as the shear factor,
            // so values near ±π/2 give a huge factor. The polyline and bounds methods return empty
            // output once the matrix is no longer finite.
            if (Math.Abs(_SkewX - value) > 1e-10)
            {
                SaveUndo(nameof(SkewX));
                _SkewX = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewX));
            }
        }
    }

    [SerializeMember]
    public double SkewY
    {
        get => _SkewY;
        set
        {
            if (Math.Abs(_SkewY - value) > 1e-10)
            {
                SaveUndo(nameof(SkewY));
                _SkewY = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewY));
            }
        }
    }

    [SerializeMember]
    public bool MirrorX
    {
        get => _MirrorX;
        set
        {
            // Mirroring never changes the stored geometry. It only flips the sign of one column of
            // the mapping matrix: MirrorX multiplies m11 and m21, and MirrorY multiplies m12 and
            // m22.
            if (_MirrorX != value)
            {
                SaveUndo(nameof(MirrorX));
                _MirrorX = value;
                Invalidate();
                RaisePropertyChanged(nameof(MirrorX));
            }
        }
    }

    [SerializeMember]
    public bool MirrorY
    {
        get => _MirrorY;
        set
        {
            if (_MirrorY != value)
            {
                SaveUndo(nameof(MirrorY));
                _MirrorY = value;
                Invalidate();
                RaisePropertyChanged(nameof(MirrorY));
            }
        }
    }

    private bool _FixPosition;
    private bool _FixInputPoint;
    private double _InputPointX;
    private double _InputPointY;
    private string? _SourceFileName;
    /// <summary>
    /// Both scales start at 1, so a new shape maps at its source size.
    /// </summary>
    private double _ScaleX = 1.0;
    private double _ScaleY = 1.0;
    private double _SkewX;
    private double _SkewY;
    private bool _MirrorX;
    private bool _MirrorY;
    /// <summary>
    /// The signature starts at -1, so the first GetDisplayBounds call computes the bounds unless
    /// DisplaySignature itself is -1.
    /// </summary>
    private long _DisplayBoundsCacheSignature = -1L;
    /// <summary>
    /// This is returned unchanged for as long as DisplaySignature matches
    /// _DisplayBoundsCacheSignature.
    /// </summary>
    private DisplayBounds2D _DisplayBoundsCache = DisplayBounds2D.Empty;

    /// <summary>Base bounding-rectangle minimum X (the original min X of the geometry)</summary>
    [SerializeMember]
    protected double BaseMinX { get; set; }
    /// <summary>Base bounding-rectangle minimum Y</summary>
    [SerializeMember]
    protected double BaseMinY { get; set; }
    /// <summary>Base bounding-rectangle width (the base size of the source geometry)</summary>
    [SerializeMember]
    public double BaseWidth { get; private set; } = 1.0;
    /// <summary>Base bounding-rectangle height</summary>
    [SerializeMember]
    public double BaseHeight { get; private set; } = 1.0;

    // ── Computed Properties ───────────────────────────────────────────────────

    /// <summary>Actual width = BaseWidth * |ScaleX|</summary>
    public double Width => BaseWidth * Math.Abs(_ScaleX);

    /// <summary>Actual height = BaseHeight * |ScaleY|</summary>
    public double Height => BaseHeight * Math.Abs(_ScaleY);

    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>Engraving settings.</summary>
    [SerializeMember]
    public EngravingConfig? Engraving { get; set; } = new();

    // ── Factory ───────────────────────────────────────────────────────────────

    public static VectorShape Create(
        IEnumerable<(Pnt2d Start, Pnt2d End)>? lines,
        IEnumerable<(Pnt2d Center, double Radius)>? circles,
        IEnumerable<(Pnt2d Center, double RadiusX, double RadiusY, double Rotation)>? ellipses,
        string? sourceFileName = null)
    {
        // A new instance has both sorting flags off, so SortOrder stays empty. MakeInternal builds
        // in plain list order until one of the flags is turned on.
        var vs = new VectorShape();

        // A null sequence adds nothing, so any of the three kinds may be left out.
        if (lines != null)
            foreach (var (s, e) in lines)
                vs.Lines.Add(new LineEntry { Start = s, End = e });

        if (circles != null)
            foreach (var (c, r) in circles)
                vs.Circles.Add(new CircleEntry { Center = c, Radius = r });

        if (ellipses != null)
            foreach (var (c, rx, ry, rot) in ellipses)
                vs.Ellipses.Add(new EllipseEntry { Center = c, RadiusX = rx, RadiusY = ry, Rotation = rot });

        vs.SourceFileName = sourceFileName;
        // Base bounds are computed only after every entry has been added. Every mapping subtracts
        // BaseMinX/BaseMinY, and SetDimensions divides by BaseWidth/BaseHeight.
        vs._ComputeBaseBounds();
        return vs;
    }

    public void ReplaceGeometry(IEnumerable<(Pnt2d Start, Pnt2d End)>? lines,
        IEnumerable<(Pnt2d Center, double Radius)>? circles,
        IEnumerable<(Pnt2d Center, double RadiusX, double RadiusY, double Rotation)>? ellipses)
    {
        // Save undo before replacing.
        SaveUndo(nameof(ReplaceGeometry));

        // Replace data.
        Lines.Clear();
        // Circles and ellipses are cleared together with the lines, so geometry passed as null is
        // removed rather than kept.
        Circles.Clear();
        Ellipses.Clear();

        if (lines != null) foreach (var (s, e) in lines)
            Lines.Add(new LineEntry { Start = s, End = e });
        if (circles != null) foreach (var (c, r) in circles)
            Circles.Add(new CircleEntry { Center = c, Radius = r });
        if (ellipses != null) foreach (var (c, rx, ry, rot) in ellipses)
            Ellipses.Add(new EllipseEntry { Center = c, RadiusX = rx, RadiusY = ry, Rotation = rot });

        // Recompute base bounds.
        _ComputeBaseBounds();

        // Rebuild the sort order when sorting is enabled.
        if (_OptimizeCurveOrder || _AutoConnect)
            _RecomputeSortOrder();
        else
            SortOrder = new List<SortEntry>();

        // Invalidate and notify.
        Invalidate();
        RaisePropertyChanged(nameof(Lines));
        RaisePropertyChanged(nameof(Circles));
        RaisePropertyChanged(nameof(Ellipses));
    }

    private void _ComputeBaseBounds()
    {
        // The sentinels start inverted, so the first coordinate seen replaces them.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        foreach (var l in Lines)
        {
            if (l.Start.X < minX) minX = l.Start.X;
            if (l.Start.Y < minY) minY = l.Start.Y;
            if (l.Start.X > maxX) maxX = l.Start.X;
            if (l.Start.Y > maxY) maxY = l.Start.Y;
            if (l.End.X < minX) minX = l.End.X;
            if (l.End.Y < minY) minY = l.End.Y;
            if (l.End.X > maxX) maxX = l.End.X;
            if (l.End.Y > maxY) maxY = l.End.Y;
        }
        foreach (var c in Circles)
        {
            // A circle adds the axis-aligned square from its center minus Radius to its center
            // plus Radius. Radius is not checked here, so a zero-radius circle still adds its
            // center point.
            if (c.Center.X - c.Radius < minX) minX = c.Center.X - c.Radius;
            if (c.Center.Y - c.Radius < minY) minY = c.Center.Y - c.Radius;
            if (c.Center.X + c.Radius > maxX) maxX = c.Center.X + c.Radius;
            if (c.Center.Y + c.Radius > maxY) maxY = c.Center.Y + c.Radius;
        }
        foreach (var e in Ellipses)
        {
            // The larger radius is used on both axes, which gives a square that encloses the
            // ellipse at any Rotation. That square is wider than the rotated ellipse's exact
            // extent. Example: RadiusX 4 and RadiusY 1 at (0,0) add the box (-4,-4)–(4,4).
            double rad = Math.Max(e.RadiusX, e.RadiusY);
            if (e.Center.X - rad < minX) minX = e.Center.X - rad;
            if (e.Center.Y - rad < minY) minY = e.Center.Y - rad;
            if (e.Center.X + rad > maxX) maxX = e.Center.X + rad;
            if (e.Center.Y + rad > maxY) maxY = e.Center.Y + rad;
        }

        // This fallback fires only when there is no geometry at all. An axis without extent, such
        // as a single horizontal line (minY == maxY), keeps its minimum and gets a base size of 1.
        if (minX > maxX || minY > maxY)
        {
            // Empty shape — keep a minimum 1x1.
            BaseMinX = 0; BaseMinY = 0;
            BaseWidth = 1; BaseHeight = 1;
            return;
        }

        // Example: a single line (2,3)–(8,3) gives BaseMinX 2, BaseMinY 3, BaseWidth 6 and
        // BaseHeight 1.
        BaseMinX = minX;
        BaseMinY = minY;
        BaseWidth = maxX > minX ? maxX - minX : 1;
        BaseHeight = maxY > minY ? maxY - minY : 1;
    }

    // ── Geometry Build ────────────────────────────────────────────────────────

    protected override bool MakeInternal(Shape.MakeFlags flags)
    {
        try
        {
            // With no entries at all, BRep is cleared and false is returned before any transform
            // is built.
            if (Lines.Count == 0 && Circles.Count == 0 && Ellipses.Count == 0)
            {
                BRep = null;
                return false;
            }

            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            // ── Build transform chain ─────────────────────────
            // Mapping order:
            //   1. Translate (move geometry to origin)
            //   2. Skew (XY skew) — XShear and YShear
            //   3. Mirror (flip by axis)
            //   4. Scale (non-uniform scale)

            double tanSkewX = Math.Tan(_SkewX);
            // The tangent turns each skew angle into a shear factor. Example: SkewX 0.5 rad gives
            // about 0.546, so x gains 0.546 times the mirrored y before scaling.
            double tanSkewY = Math.Tan(_SkewY);
            double mirX = _MirrorX ? -1 : 1;
            double mirY = _MirrorY ? -1 : 1;
            double sx = _ScaleX;
            double sy = _ScaleY;

            // 2D linear transform matrix combining scale + mirror + skew:
            //   [sx, isx] [ mx,  0 ]   [sx*mx,  sx*isx*my ]
            //   [0,  sy]  [ 0,  my]  = [sy*ix*mx, sy*my  ]
            double m11 = sx * mirX;
            // Example: ScaleX 2, ScaleY 1, no skew, MirrorY on gives m11 2, m12 0, m21 0 and m22
            // -1. A shifted local point (3,4) then maps to (6,-4).
            double m12 = sx * tanSkewX * mirY;
            double m21 = sy * tanSkewY * mirX;
            double m22 = sy * mirY;

            // Apply the transform to all coordinates.
            bool added = false;

            // Build the OCCT gp_GTrsf used for curve transformation.
            var gtrsf = new gp_GTrsf();
            // Only the upper-left 2×2 block carries the map, and row 3 keeps z unchanged. The
            // translation column is zero because the base shift is applied to the curve centers
            // before the transform, not by the matrix.
            gtrsf.SetValue(1, 1, m11);
            gtrsf.SetValue(1, 2, m12);
            gtrsf.SetValue(2, 1, m21);
            gtrsf.SetValue(2, 2, m22);
            gtrsf.SetValue(3, 3, 1.0);
            gtrsf.SetValue(1, 4, 0);
            gtrsf.SetValue(2, 4, 0);
            gtrsf.SetValue(3, 4, 0);

            // Local 2D mapping helpers: exact OCCT gp_GTrsf semantics on (local - base), w = 1.
            Pnt2d MapLocal(Pnt2d l)
            {
                double lx = l.X - BaseMinX, ly = l.Y - BaseMinY;
                return new Pnt2d(m11 * lx + m12 * ly, m21 * lx + m22 * ly);
            }
            Pnt MapTo3D(Pnt2d cs)
            {
                Pnt2d t = MapLocal(cs);
                return new Pnt(t.X, t.Y, 0);
            }

            void EmitLine(Pnt2d ps, Pnt2d pe)
            {
                var p1 = MapTo3D(ps);
                var p2 = MapTo3D(pe);
                // A segment shorter than 1e-9 after mapping is dropped, so a zero scale drops
                // every line.
                if (p1.Distance(p2) < 1e-9) return;
                // A failing edge is skipped by the empty catch, so one bad segment does not abort
                // the build. added stays false only if no curve succeeds.
                try
                {
                    var edge = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                    if (!edge.IsNull())
                    {
                        builder.Add(compound, edge);
                        added = true;
                    }
                }
                catch { }
            }

            void EmitCircle(CircleEntry c)
            {
                // A circle is built around its shifted center and then passed through gtrsf. Skew
                // or unequal scales turn it into a curve that mapping its center and radius alone
                // could not describe. A radius of zero or less is skipped.
                if (c.Radius <= 0) return;
                try
                {
                    double gcx = c.Center.X - BaseMinX;
                    double gcy = c.Center.Y - BaseMinY;
                    var circEdge = new BRepBuilderAPI_MakeEdge(
                        new Geom_Circle(new Ax2(new Pnt(gcx, gcy, 0), Dir.DZ), c.Radius)).Edge();
                    var mk = new BRepBuilderAPI_GTransform(circEdge, gtrsf, true);
                    if (mk.IsDone())
                    {
                        builder.Add(compound, mk.Shape());
                        added = true;
                    }
                }
                catch { }
            }

            void EmitEllipse(EllipseEntry e)
            {
                if (e.RadiusX <= 0 || e.RadiusY <= 0) return;
                try
                {
                    double ecx = e.Center.X - BaseMinX;
                    double ecy = e.Center.Y - BaseMinY;
                    double emaj = Math.Max(e.RadiusX, e.RadiusY);
                    double emin = Math.Min(e.RadiusX, e.RadiusY);
                    double erot = e.Rotation;
                    // Geom_Ellipse takes the major radius along its X direction, so the axis is
                    // turned by π/2 when RadiusY is the larger one. Example: RadiusX 1, RadiusY 3
                    // and Rotation 0 become major 3 along (0,1) and minor 1.
                    if (e.RadiusY > e.RadiusX) erot += Math.PI / 2;
                    var xDir = new Dir(Math.Cos(erot), Math.Sin(erot), 0);
                    var ellEdge = new BRepBuilderAPI_MakeEdge(
                        new Geom_Ellipse(new Ax2(new Pnt(ecx, ecy, 0), Dir.DZ, xDir),
                                         emaj, emin)).Edge();
                    var mk = new BRepBuilderAPI_GTransform(ellEdge, gtrsf, true);
                    if (mk.IsDone())
                    {
                        builder.Add(compound, mk.Shape());
                        added = true;
                    }
                }
                catch { }
            }

            // Prefer SortOrder for the build.
            if ((_OptimizeCurveOrder || _AutoConnect) && SortOrder != null && SortOrder.Count > 0)
            {
                // SortOrder is used only when a flag is set and it is non-empty. An entry whose
                // OriginalIndex falls outside the current list is skipped, and a reversed line is
                // emitted End→Start so that its edge runs in traversal order.
                foreach (var se in SortOrder)
                {
                    switch (se.Kind)
                    {
                        case SortKind.Line:
                            if (se.OriginalIndex >= 0 && se.OriginalIndex < Lines.Count)
                            {
                                var l = Lines[se.OriginalIndex];
                                if (se.Reversed) EmitLine(l.End, l.Start);
                                else EmitLine(l.Start, l.End);
                            }
                            break;
                        case SortKind.Circle:
                            if (se.OriginalIndex >= 0 && se.OriginalIndex < Circles.Count)
                                EmitCircle(Circles[se.OriginalIndex]);
                            break;
                        case SortKind.Ellipse:
                            if (se.OriginalIndex >= 0 && se.OriginalIndex < Ellipses.Count)
                                EmitEllipse(Ellipses[se.OriginalIndex]);
                            break;
                    }
                }
            }
            else
            {
                // Fallback: original order.
                foreach (var l in Lines) EmitLine(l.Start, l.End);
                foreach (var c in Circles) EmitCircle(c);
                foreach (var e in Ellipses) EmitEllipse(e);
            }

            // If nothing was added, every curve was degenerate or failed. That outcome is reported
            // the same way as empty input.
            if (!added)
            {
                BRep = null;
                return false;
            }

            // When fill is off or the source curves act as the hatch, this compound stays empty
            // but is still passed to HatchBuilder as the hatch source.
            using var selectedFillTopology = new TopoDS_Compound();
            builder.MakeCompound(selectedFillTopology);
            if ((Engraving?.HasEnabledFill ?? false) && !Engraving.UseSourceCurvesAsHatch)
            {
                var mapped = GetDirectHatchContours();
                for (int ci = 0; ci < mapped.Count; ci++)
                {
                    var c2 = mapped[ci];
                    // A contour is used only if it has at least four points and its first and last
                    // points lie within 1e-7 of each other. Four points is the smallest closed
                    // polygon with three distinct vertices.
                    if (c2 == null || c2.Length < 4 || c2[0].Distance(c2[^1]) > 1e-7)
                        continue;
                    using var poly = new BRepBuilderAPI_MakePolygon();
                    // The repeated closing point is left out because Close() adds the final edge
                    // back to the first vertex.
                    for (int q = 0; q < c2.Length - 1; q++)
                        poly.Add(new Pnt(c2[q].X, c2[q].Y, 0));
                    poly.Close();
                    // The method's outer catch handles this exception, so one bad fill boundary
                    // clears BRep and fails the whole build.
                    if (!poly.IsDone())
                        throw new InvalidOperationException("Cannot build imported vector fill boundary.");
                    using var wire = poly.Wire();
                    builder.Add(selectedFillTopology, wire);
                }
            }
            // The outline compound and the selected fill wires are handed over together. Only the
            // first element of the returned tuple becomes BRep.
            BRep = HatchBuilder.CreateHatchedShapeStructured(
                compound, Engraving, fillSameAsOutline: true,
                hatchSourceOverride: selectedFillTopology).Item1;
            if (BRep == null)
                return false;

            var model = Engraving?.Model3D;
            // Slope and cylinder models are left out of this step. Any other enabled Model3D gets
            // a surface sized to the built shape.
            if (Engraving?.Enable3D == true && model != null && model is not SlopeModel && model is not CylinderModel)
            {
                using var bounds = new Bnd_Box();
                BRepBndLib.Add(BRep, bounds);
                if (!bounds.IsVoid())
                {
                    double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
                    bounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                    var center = new Pnt((minX + maxX) * .5, (minY + maxY) * .5, 0);
                    var trsf = Body?.GetTransformation() ?? Trsf.Identity;
                    // The surface is 4 units larger than the box in each direction. Example: a
                    // 30×20 box gives a 34×24 surface centred on the box center at z 0.
                    var surface = Engraving.Model3D.MakeShape(maxX - minX + 4,
                        maxY - minY + 4, center, trsf);
                    if (surface != null)
                    {
                        var projected = Auxiliary.ProjectionHelper.ProjectForEngraving(surface, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                        var compound3d = new TopoDS_Compound();
                        builder.MakeCompound(compound3d);
                        // If projection yields null or no children, the unprojected BRep goes into
                        // the compound, so the engraving is always kept.
                        builder.Add(compound3d, projected != null && projected.NbChildren() > 0 ? projected : BRep);
                        if (Engraving.Model3D.ShouldRender)
                            builder.Add(compound3d, surface);
                        BRep = compound3d;
                    }
                }
            }

            // The base build step runs only after BRep is final. Any exception thrown above clears
            // BRep and returns false.
            return base.MakeInternal(flags);
        }
        catch
        {
            BRep = null;
            return false;
        }
    }

    // ── IResizableShape Implementation ────────────────────────────────────────

    /// <summary>Retrieves the current geometric dimensions (post-scale width and height)</summary>
    public void GetDimensions(out double width, out double height)
    {
        // Sizes below 0.001 are raised to 0.001, so callers never receive zero.
        width = Math.Max(Width, 0.001);
        height = Math.Max(Height, 0.001);
    }

    /// <summary>Updates the scale such that the shape equals the specified dimensions (default anchor: BottomLeft)</summary>
    public void SetDimensions(double newWidth, double newHeight)
    {
        // Signs are discarded, so a negative width still sets a positive ScaleX and mirroring
        // stays with MirrorX/MirrorY. Example: BaseWidth 20 and newWidth 50 give ScaleX 2.5.
        double w = Math.Max(Math.Abs(newWidth), 0.001);
        double h = Math.Max(Math.Abs(newHeight), 0.001);

        // _ComputeBaseBounds never leaves a base below 1, but InstallStockFrameGeometry can set
        // any value. A near-zero base leaves both scales unchanged.
        if (BaseWidth < 1e-10 || BaseHeight < 1e-10) return;

        ScaleX = w / BaseWidth;
        ScaleY = h / BaseHeight;
    }

    // ── Resize with anchor (advanced) ─────────────────────────────────────────

    /// <summary>
    /// Resizes whilst keeping the visual reference point at the specified corner position anchored.
    /// </summary>
    public void SetDimensionsWithAnchor(double newWidth, double newHeight, AnchorPosition anchor)
    {
        double w = Math.Max(Math.Abs(newWidth), 0.001);
        double h = Math.Max(Math.Abs(newHeight), 0.001);

        if (BaseWidth < 1e-10 || BaseHeight < 1e-10) return;

        double oldW = Width;  // 缩放前的渲染宽度
        double oldH = Height;

        // BottomLeft is the local origin and needs no position compensation.
        bool wellKnownAnchor = anchor != AnchorPosition.BottomLeft;
        // The anchor's old world position is taken before the scale setters run, because Width and
        // Height change as soon as ScaleX/ScaleY are set.
        Pnt2d oldLocal = _AnchorLocal(anchor, oldW, oldH);
        Pnt? oldWorld = null;
        if (wellKnownAnchor && Body != null)
        {
            Trsf t = Body.GetTransformation();
            oldWorld = new Pnt(oldLocal.X, oldLocal.Y, 0).Transformed(t);
        }

        // Scaling keeps the local (0,0) corner fixed at the body origin, so any anchor other than
        // BottomLeft would drift without the compensation below.
        ScaleX = w / BaseWidth;
        ScaleY = h / BaseHeight;

        // Keep the anchor point fixed in world coordinates after scaling.
        if (wellKnownAnchor && oldWorld.HasValue && Body != null)
        {
            Pnt2d newLocal = _AnchorLocal(anchor, Width, Height);
            Trsf t = Body.GetTransformation();
            Pnt newWorld = new Pnt(newLocal.X, newLocal.Y, 0).Transformed(t);

            // Example with an identity body transform: a base of 10×5 at scale 1, anchored
            // TopRight and resized to 20×10. The old local point is (10,5) and the new one is
            // (20,10), so dx is -10 and dy is -5. Body.Position moves by (-10,-5).
            double dx = oldWorld.Value.X - newWorld.X;
            double dy = oldWorld.Value.Y - newWorld.Y;
            // An offset within 1e-9 on both axes is ignored, so a resize that changes nothing
            // never writes Body.Position.
            if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
                Body.Position = new Pnt(Body.Position.X + dx, Body.Position.Y + dy, Body.Position.Z);
        }
    }

    /// <summary>
    /// Anchors are points on a w×h rectangle whose bottom-left corner is (0,0). An undefined enum
    /// value falls back to that corner.
    /// </summary>
    private static Pnt2d _AnchorLocal(AnchorPosition pos, double w, double h) => pos switch
    {
        AnchorPosition.TopLeft => new Pnt2d(0, h),
        AnchorPosition.TopCenter => new Pnt2d(w / 2, h),
        AnchorPosition.TopRight => new Pnt2d(w, h),
        AnchorPosition.MiddleLeft => new Pnt2d(0, h / 2),
        AnchorPosition.Center => new Pnt2d(w / 2, h / 2),
        AnchorPosition.MiddleRight => new Pnt2d(w, h / 2),
        AnchorPosition.BottomLeft => new Pnt2d(0, 0),
        AnchorPosition.BottomCenter => new Pnt2d(w / 2, 0),
        AnchorPosition.BottomRight => new Pnt2d(w, 0),
        _ => new Pnt2d(0, 0),
    };

    /// <summary>
    /// This is always false, so resizes through IResizableShape may set width and height
    /// independently.
    /// </summary>
    public bool KeepAspectRatio => false;

    // ── Bounds Query (local coordinates) ───────────────────────────────────────

    /// <summary>
    /// Retrieves the bounding-box minimum XY in local coordinates (before transform).
    /// </summary>
    public void GetBoundingBoxMin(out double minX, out double minY)
    {
        // Every mapping subtracts BaseMinX/BaseMinY before the linear map, so the base box's
        // minimum corner always lands on (0,0).
        minX = 0;
        minY = 0;
    }

    // ── Flip and Enforce Settings ─────────────────────────────────────────────

    /// <summary>Mirrors along the X axis</summary>
    public void FlipX()
    {
        // Toggling through the property rather than the field calls SaveUndo and invalidates the
        // shape.
        MirrorX = !MirrorX;
    }

    /// <summary>Mirrors along the Y axis</summary>
    public void FlipY()
    {
        MirrorY = !MirrorY;
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  SORTING AND OPTIMIZATION
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>Anchor position used for resizing.</summary>
    public enum AnchorPosition
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        Center,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
    }

    /// <summary>Type of sorted item.</summary>
    public enum SortKind { Line, Circle, Ellipse }

    /// <summary>
    /// Manual recompute entry point (e.g. when toggling the option).
    /// </summary>
    public void RecomputeSortOrder()
    {
        // Within this class, only ReplaceGeometry and the two flag setters rebuild SortOrder
        // themselves. Code that edits Lines, Circles or Ellipses directly needs this call.
        _RecomputeSortOrder();
    }

    /// <summary>
    /// Compute and build SortOrder (the sorted curve list).
    /// </summary>
    private void _RecomputeSortOrder()
    {
        // SortOrder is replaced with a new empty list first. With both flags off or no geometry,
        // the result is therefore an empty order rather than the previous one.
        SortOrder = new List<SortEntry>();
        if (!_OptimizeCurveOrder && !_AutoConnect) return;
        if (Lines.Count == 0 && Circles.Count == 0 && Ellipses.Count == 0) return;

        // Use a default tolerance of 0.001 for the sorting phase.
        const double tol = 0.001;

        // ── Step 1: Grouping ──────────────────────────────────────────────────
        var groups = _BuildGroups(tol);
        // The 0.001 tolerance is absolute and in source units, before scaling. Groups can be empty
        // when every circle and ellipse has a non-positive radius and there are no lines.
        if (groups.Count == 0) return;

        // ── Step 2: Sorting ───────────────────────────────────────────────────
        if (_OptimizeCurveOrder)
        {
            // Groups are built once and handed to the chosen mode. Both modes append to the
            // freshly emptied SortOrder.
            _ApplyOptimizedOrder(groups, tol);
        }
        else
        {
            _ApplySimpleOrder(groups);
        }
    }

    // ── Internal data ─────────────────────────────────────────────────────────

    /// <summary>A unified "shape element" representation after grouping.</summary>
    private sealed class _Group
    {
        /// <summary>
        /// Kind decides which fields are used. LineIndices, ChainOrder and ChainReversed apply to
        /// lines; CircleIndex or EllipseIndex applies to the other kinds.
        /// </summary>
        public SortKind Kind;
        // Line indices (Kind == Line).
        public List<int>? LineIndices;
        // Line-chain info (Kind == Line).
        public List<int>? ChainOrder;
        /// <summary>
        /// ChainReversed[i] belongs to ChainOrder[i] and says whether that line is walked
        /// End→Start.
        /// </summary>
        public List<bool>? ChainReversed;
        /// <summary>
        /// For a line chain, StartPoint is the first line's Start and EndPoint is where the walk
        /// stopped. For circles and ellipses both hold the same point: the center shifted along X
        /// by Radius or RadiusX, regardless of Rotation.
        /// </summary>
        public Pnt2d StartPoint, EndPoint;
        /// <summary>
        /// Closed groups are never reversed by the traversal. A closed line chain is rotated
        /// instead, so that it starts near the previous end.
        /// </summary>
        public bool IsClosed;
        // AABB.
        public double Xmin, Ymin, Xmax, Ymax;
        // Hierarchical nesting (filled only when OptimizeCurveOrder is enabled).
        public int NestingLevel;
        // Group ID within the current sort — used to distinguish different shapes with the same NestingLevel.
        public int GroupId;
        // Circle/Ellipse indices: used when Kind == Circle/Ellipse.
        public int CircleIndex = -1;
        /// <summary>
        /// A value of -1 marks a group that is not of this kind.
        /// </summary>
        public int EllipseIndex = -1;
    }

    /// <summary>
    /// Group all line/circle/ellipse entities according to adjacency.
    /// Lines sharing a common endpoint belong to the same group.
    /// Each circle/ellipse forms its own group.
    /// </summary>
    private List<_Group> _BuildGroups(double tol)
    {
        // Union-find over line indices. parent must be set to the identity before any Find call.
        int n = Lines.Count;
        var parent = new int[n];

        // Union-Find: find root.
        int Find(int x)
        {
            while (parent[x] != x)
            {
                // Path halving points each visited node at its grandparent. Example: the chain
                // 3→2→1→0 becomes 3→1 and 1→0 during one Find from 3, which returns 0.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }

        // Union-Find: union.
        void Union(int a, int b)
        {
            int ra = Find(a), rb = Find(b);
            if (ra != rb) parent[ra] = rb;
        }

        // Two points are considered equal within tol.
        bool PntEqual(Pnt2d a, Pnt2d b) =>
            Math.Abs(a.X - b.X) < tol && Math.Abs(a.Y - b.Y) < tol;

        // Union lines that share an endpoint.
        for (int i = 0; i < n; i++) parent[i] = i;
        // Every pair is compared, about n²/2 endpoint tests. Lines linked through a chain of
        // shared ends land in one group even if they do not touch directly.
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                var li = Lines[i];
                var lj = Lines[j];
                // If two lines share at least one endpoint, they belong to the same group.
                if (PntEqual(li.Start, lj.Start) || PntEqual(li.Start, lj.End) ||
                    PntEqual(li.End, lj.Start) || PntEqual(li.End, lj.End))
                {
                    Union(i, j);
                }
            }
        }

        // Collect lines by group.
        var lineGroups = new Dictionary<int, List<int>>();
        for (int i = 0; i < n; i++)
        {
            int root = Find(i);
            if (!lineGroups.TryGetValue(root, out var list))
            {
                list = new List<int>();
                lineGroups[root] = list;
            }
            list.Add(i);
        }

        // Build a _Group for each line group.
        var result = new List<_Group>();
        foreach (var kvp in lineGroups)
        {
            var indices = kvp.Value;
            // After sorting, position 0 holds the group's lowest original index. _OrderLineChain
            // starts its walk there and _GroupFirstIndex compares it.
            indices.Sort(); // Sort by original order to ensure continuity.

            var g = new _Group
            {
                Kind = SortKind.Line,
                LineIndices = new List<int>(indices),
            };

            // Bounds come first, then the chain walk, which sets StartPoint, EndPoint and
            // IsClosed.
            _ComputeLineGroupBounds(g);
            _OrderLineChain(g, tol);

            result.Add(g);
        }

        // Build _Group for each circle (its own group).
        for (int i = 0; i < Circles.Count; i++)
        {
            var c = Circles[i];
            // A circle with a non-positive radius gets no group. It never appears in SortOrder and
            // so is not built while sorting is enabled.
            if (c.Radius <= 0) continue;
            result.Add(new _Group
            {
                Kind = SortKind.Circle,
                CircleIndex = i,
                Xmin = c.Center.X - c.Radius, Ymin = c.Center.Y - c.Radius,
                Xmax = c.Center.X + c.Radius, Ymax = c.Center.Y + c.Radius,
                StartPoint = new Pnt2d(c.Center.X + c.Radius, c.Center.Y),
                EndPoint = new Pnt2d(c.Center.X + c.Radius, c.Center.Y),
                IsClosed = true,
            });
        }

        // Build _Group for each ellipse (own group).
        for (int i = 0; i < Ellipses.Count; i++)
        {
            var e = Ellipses[i];
            if (e.RadiusX <= 0 || e.RadiusY <= 0) continue;
            // The box is a square on the larger radius, the same rule as _ComputeBaseBounds, and
            // it ignores Rotation. Containment tests therefore see the widest box.
            double r = Math.Max(e.RadiusX, e.RadiusY);
            result.Add(new _Group
            {
                Kind = SortKind.Ellipse,
                EllipseIndex = i,
                Xmin = e.Center.X - r, Ymin = e.Center.Y - r,
                Xmax = e.Center.X + r, Ymax = e.Center.Y + r,
                StartPoint = new Pnt2d(e.Center.X + e.RadiusX, e.Center.Y),
                EndPoint = new Pnt2d(e.Center.X + e.RadiusX, e.Center.Y),
                IsClosed = true,
            });
        }

        // Assign GroupIds sequentially.
        for (int i = 0; i < result.Count; i++)
            result[i].GroupId = i;

        // GroupId is the group's position in this list, so it is unique per group. The laser
        // export uses it to split runs that share a NestingLevel.
        return result;
    }

    /// <summary>
    /// Simple mode: order groups by original index order (no reordering).
    /// </summary>
    private void _ApplySimpleOrder(List<_Group> groups)
    {
        // Sort by the current list order.
        var sortedGroups = new List<_Group>(groups);
        sortedGroups.Sort((a, b) =>
        {
            // The cast follows the declaration order Line, Circle, Ellipse, so all line groups
            // come first, then circles, then ellipses. Within a kind, the lowest original index
            // comes first. Example: line groups {3,5} and {0,1,2} are emitted as {0,1,2} and then
            // {3,5}.
            int ka = (int)a.Kind;
            int kb = (int)b.Kind;
            if (ka != kb) return ka.CompareTo(kb); // Sort by type: line, circle, ellipse.
            // Same type: sort by position of the first element.
            int ia = _GroupFirstIndex(a);
            int ib = _GroupFirstIndex(b);
            return ia.CompareTo(ib);
        });

        // Emit groups sequentially, preserving original endpoint direction.
        Pnt2d lastEnd = new Pnt2d(0, 0);
        // lastEnd starts at the origin. In this mode it matters only to closed line chains, which
        // still start at the vertex nearest the previous end.
        foreach (var g in sortedGroups)
        {
            int gid = g.GroupId;
            switch (g.Kind)
            {
                case SortKind.Line:
                    // Open chains are never reversed here, and every entry gets nesting level 0.
                    _EmitLineGroup(g, false, ref lastEnd, 0, gid);
                    break;
                case SortKind.Circle:
                    SortOrder.Add(new SortEntry
                    {
                        Kind = SortKind.Circle,
                        OriginalIndex = g.CircleIndex,
                        NestingLevel = 0,
                        GroupId = gid,
                    });
                    lastEnd = g.EndPoint;
                    break;
                case SortKind.Ellipse:
                    SortOrder.Add(new SortEntry
                    {
                        Kind = SortKind.Ellipse,
                        OriginalIndex = g.EllipseIndex,
                        NestingLevel = 0,
                        GroupId = gid,
                    });
                    lastEnd = g.EndPoint;
                    break;
            }
        }
    }

    /// <summary>第一个元素的原始索引（用于排序比较）</summary>
    private static int _GroupFirstIndex(_Group g) => g.Kind switch
    {
        SortKind.Line => g.LineIndices != null && g.LineIndices.Count > 0 ? g.LineIndices[0] : int.MaxValue,
        SortKind.Circle => g.CircleIndex,
        SortKind.Ellipse => g.EllipseIndex,
        _ => int.MaxValue,
    };

    /// <summary>
    /// Optimized mode: contain-nesting + nearest-neighbor traversal.
    /// </summary>
    private void _ApplyOptimizedOrder(List<_Group> groups, double tol)
    {
        int n = groups.Count;

        // ── 2.1 Nest sub-shapes by contain relations ──
        // parent[i] = -1 means the group is a root; otherwise it is inside parent[i].
        var parent = new int[n];
        // parent[i] ends up as the tightest enclosing group: the candidate with the smallest
        // bounding area whose box contains group i's box within tol.
        for (int i = 0; i < n; i++) parent[i] = -1;

        for (int i = 0; i < n; i++)
        {
            double ixMin = groups[i].Xmin, iyMin = groups[i].Ymin;
            double ixMax = groups[i].Xmax, iyMax = groups[i].Ymax;

            int bestParent = -1;
            double bestArea = double.PositiveInfinity;
            for (int j = 0; j < n; j++)
            {
                if (i == j) continue;
                var jg = groups[j];
                // Check whether group i lies inside group j's bounding rectangle.
                if (jg.Xmin <= ixMin + tol && jg.Ymin <= iyMin + tol &&
                    jg.Xmax + tol >= ixMax && jg.Ymax + tol >= iyMax)
                {
                    // Groups with matching bounds contain each other; only the earlier one may be the parent.
                    bool mutual = ixMin <= jg.Xmin + tol && iyMin <= jg.Ymin + tol &&
                        ixMax + tol >= jg.Xmax && iyMax + tol >= jg.Ymax;
                    // When two boxes match within tol, each contains the other. A candidate with a
                    // higher index is skipped, so only the later group becomes a child. Example:
                    // identical boxes 0 and 1 give parent[1] = 0, while 0 stays a root, so no
                    // cycle forms.
                    if (mutual && j > i) continue;
                    // Containment is tested on axis-aligned boxes only. A group whose box lies
                    // inside another group's box counts as nested even when the outlines do not
                    // enclose each other.
                    double area = (jg.Xmax - jg.Xmin) * (jg.Ymax - jg.Ymin);
                    if (area < bestArea)
                    {
                        bestArea = area;
                        bestParent = j;
                    }
                }
            }
            parent[i] = bestParent;
        }

        // ── 2.2 Build the children lists ──
        var children = new List<List<int>>();
        for (int i = 0; i < n; i++) children.Add(new List<int>());
        var roots = new List<int>();
        for (int i = 0; i < n; i++)
        {
            // Groups without a parent become roots, and the traversal starts from them.
            if (parent[i] >= 0) children[parent[i]].Add(i);
            else roots.Add(i);
        }

        // 计算 NestingLevel（BFS）
        var queue = new Queue<(int idx, int level)>();
        // Levels are breadth-first depths from the roots: a root is 0, its children 1, and so on.
        foreach (int r in roots) queue.Enqueue((r, 0));
        while (queue.Count > 0)
        {
            var (idx, level) = queue.Dequeue();
            groups[idx].NestingLevel = level;
            foreach (int ch in children[idx])
                queue.Enqueue((ch, level + 1));
        }

        // ── 2.3 Nearest-neighbor traversal ──
        var visited = new bool[n];
        var output = new List<int>(); // store group indices in output order
        // The traversal starts from the origin in source coordinates.
        Pnt2d lastEnd = new Pnt2d(0, 0);

        void VisitChildren(List<int> childList)
        {
            var remaining = new List<int>(childList);

            while (remaining.Count > 0)
            {
                // bestCandidate indexes remaining, not groups. On a tie the earliest remaining
                // entry is kept, because only a strictly smaller score replaces it.
                int bestCandidate = 0;
                double bestScore = double.PositiveInfinity;
                bool bestOpenReversed = false;

                for (int i = 0; i < remaining.Count; i++)
                {
                    int gi = remaining[i];
                    var g = groups[gi];

                    double ds = _Dist(lastEnd, g.StartPoint);
                    double de = _Dist(lastEnd, g.EndPoint);
                    double dm = Math.Min(ds, de);

                    if (dm < bestScore)
                    {
                        bestScore = dm;
                        bestCandidate = i;
                        // Only an open group may be reversed, and only when its end is strictly
                        // nearer than its start. Example: with lastEnd (0,0), a chain from (10,0)
                        // to (1,0) gives ds 10 and de 1, so it is walked backwards.
                        bestOpenReversed = !g.IsClosed && de < ds;
                    }
                }

                int selected = remaining[bestCandidate];
                remaining.RemoveAt(bestCandidate);
                // Visit emits the chosen group's children before the group itself. lastEnd moves
                // during the call, so the next choice is measured from wherever that emission
                // ended.
                Visit(selected, bestOpenReversed);
            }
        }

        void Visit(int gi, bool reverseChain)
        {
            // The guard keeps a group from being emitted twice.
            if (visited[gi]) return;
            visited[gi] = true;

            // Visit child nodes first (depth-first into descendants).
            if (children[gi].Count > 0)
                VisitChildren(children[gi]);

            // Emit itself.
            var g = groups[gi];
            int level = g.NestingLevel;
            int gid = g.GroupId;
            switch (g.Kind)
            {
                case SortKind.Line:
                    _EmitLineGroup(g, reverseChain, ref lastEnd, level, gid);
                    break;
                case SortKind.Circle:
                    SortOrder.Add(new SortEntry
                    {
                        Kind = SortKind.Circle,
                        OriginalIndex = g.CircleIndex,
                        NestingLevel = level,
                        GroupId = gid,
                    });
                    lastEnd = g.EndPoint;
                    break;
                case SortKind.Ellipse:
                    SortOrder.Add(new SortEntry
                    {
                        Kind = SortKind.Ellipse,
                        OriginalIndex = g.EllipseIndex,
                        NestingLevel = level,
                        GroupId = gid,
                    });
                    lastEnd = g.EndPoint;
                    break;
            }
            output.Add(gi);
        }

        // Inner shapes are emitted before their enclosing boundary.
        VisitChildren(roots);
    }

    // ── Helper methods ────────────────────────────────────────────────────────

    /// <summary>Compute the AABB for a line group.</summary>
    private void _ComputeLineGroupBounds(_Group g)
    {
        // Infinity sentinels are used here. Line groups always hold at least one index, so the
        // sentinels are always replaced.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;

        foreach (int li in g.LineIndices!)
        {
            var l = Lines[li];
            if (l.Start.X < minX) minX = l.Start.X;
            if (l.Start.Y < minY) minY = l.Start.Y;
            if (l.Start.X > maxX) maxX = l.Start.X;
            if (l.Start.Y > maxY) maxY = l.Start.Y;
            if (l.End.X < minX) minX = l.End.X;
            if (l.End.Y < minY) minY = l.End.Y;
            if (l.End.X > maxX) maxX = l.End.X;
            if (l.End.Y > maxY) maxY = l.End.Y;
        }

        g.Xmin = minX; g.Ymin = minY;
        g.Xmax = maxX; g.Ymax = maxY;
    }

    /// <summary>Determine the traversal order of lines in a line group (chain order + direction).</summary>
    private void _OrderLineChain(_Group g, double tol)
    {
        bool Eq(Pnt2d a, Pnt2d b) =>
            Math.Abs(a.X - b.X) < tol && Math.Abs(a.Y - b.Y) < tol;

        var indices = g.LineIndices!;
        int m = indices.Count;

        // An empty group gets no chain, and _EmitLineGroup then emits nothing for it.
        if (m == 0) return;

        var order = new List<int>(m);
        var reversed = new List<bool>(m);
        var used = new bool[m];

        // Start at the first entity and follow connected endpoints.
        order.Add(indices[0]);
        reversed.Add(false);
        used[0] = true;

        // The walk always starts forward, at the group's lowest-index line.
        var chainStart = Lines[indices[0]].Start;
        var curEnd = Lines[indices[0]].End;

        for (int step = 1; step < m; step++)
        {
            int bestIdx = -1;
            bool bestReversed = false;

            // The first unused line that touches curEnd is taken, with its Start tested before its
            // End. It is marked reversed when its End is the touching point. Where three lines
            // meet, the lowest-index match wins.
            for (int i = 0; i < m; i++)
            {
                if (used[i]) continue;
                var l = Lines[indices[i]];

                if (Eq(l.Start, curEnd))
                {
                    bestIdx = i;
                    bestReversed = false;
                    break;
                }
                else if (Eq(l.End, curEnd))
                {
                    bestIdx = i;
                    bestReversed = true;
                    break;
                }
            }

            // When no unused line touches the current end, all remaining lines are appended
            // forward in index order and the walk stops. curEnd stays at the last joined end, so
            // EndPoint and IsClosed describe only the joined part.
            if (bestIdx < 0)
            {
                for (int i = 0; i < m; i++)
                {
                    if (used[i]) continue;
                    order.Add(indices[i]);
                    reversed.Add(false);
                    used[i] = true;
                }
                break;
            }

            order.Add(indices[bestIdx]);
            reversed.Add(bestReversed);
            used[bestIdx] = true;
            var bestLine = Lines[indices[bestIdx]];
            // A reversed line is left at its Start, which becomes the next end to match. Example:
            // curEnd (5,0) and the line (9,0)–(5,0) give reversed true and a new curEnd of (9,0).
            curEnd = bestReversed ? bestLine.Start : bestLine.End;
        }

        g.ChainOrder = order;
        g.ChainReversed = reversed;
        g.StartPoint = chainStart;
        g.EndPoint = curEnd;
        // A chain is closed when the walk returns to the first line's Start within tol, as the
        // four edges of a square do.
        g.IsClosed = Eq(chainStart, curEnd);
    }

    /// <summary>
    /// Emit a line group's entities and update lastEnd.
    /// </summary>
    private void _EmitLineGroup(_Group g, bool reverseChain, ref Pnt2d lastEnd, int level, int gid)
    {
        // A group with no chain emits nothing and leaves lastEnd unchanged.
        if (g.ChainOrder == null || g.ChainOrder.Count == 0) return;

        if (g.IsClosed)
        {
            // Closed chain: find the best starting edge and rotate from there.
            int m = g.ChainOrder.Count;

            // 1. First compute vertex coordinates (chain-start + each edge's end after reversing).
            var vertices = new Pnt2d[m];
            // vertices[i] is where edge i begins in chain direction: the chain start for edge 0,
            // then the end of each previous edge.
            var p = g.StartPoint;
            for (int i = 0; i < m; i++)
            {
                vertices[i] = p;
                var l = Lines[g.ChainOrder[i]];
                p = g.ChainReversed![i] ? l.Start : l.End;
            }

            // 2. Select the optimal starting vertex (closest to lastEnd).
            int bestVertex = 0;
            double bestDist = double.PositiveInfinity;
            for (int i = 0; i < m; i++)
            {
                double d = _Dist(lastEnd, vertices[i]);
                if (d < bestDist)
                {
                    bestDist = d;
                    bestVertex = i;
                }
            }

            // 3. Rotate the edge order: output starts from edge bestVertex.
            var endpoint = vertices[bestVertex];
            for (int i = 0; i < m; i++)
            {
                // Example: a square with vertices A, B, C, D and lastEnd nearest C gives
                // bestVertex 2. Edges are emitted in the order 2, 3, 0, 1, and each keeps its own
                // Reversed flag.
                int rotIdx = (bestVertex + i) % m;
                SortOrder.Add(new SortEntry
                {
                    Kind = SortKind.Line,
                    OriginalIndex = g.ChainOrder[rotIdx],
                    Reversed = g.ChainReversed![rotIdx],
                    NestingLevel = level,
                    GroupId = gid,
                });
                var l = Lines[g.ChainOrder[rotIdx]];
                endpoint = g.ChainReversed[rotIdx] ? l.Start : l.End;
            }

            // For a closed chain, the last emitted edge ends back near vertices[bestVertex], which
            // becomes the new lastEnd.
            lastEnd = endpoint;
        }
        else
        {
            // Open chain: traverse in chain order (or reversed).
            int m = g.ChainOrder.Count;
            if (!reverseChain)
            {
                for (int i = 0; i < m; i++)
                {
                    SortOrder.Add(new SortEntry
                    {
                        Kind = SortKind.Line,
                        OriginalIndex = g.ChainOrder[i],
                        Reversed = g.ChainReversed![i],
                        NestingLevel = level,
                        GroupId = gid,
                    });
                }
                lastEnd = g.EndPoint;
            }
            else
            {
                // Walking backwards also runs each line the other way, so every Reversed flag is
                // inverted and the traversal ends at the chain's StartPoint.
                for (int i = m - 1; i >= 0; i--)
                {
                    SortOrder.Add(new SortEntry
                    {
                        Kind = SortKind.Line,
                        OriginalIndex = g.ChainOrder[i],
                        Reversed = !g.ChainReversed![i],
                        NestingLevel = level,
                        GroupId = gid,
                    });
                }
                lastEnd = g.StartPoint;
            }
        }
    }

    /// <summary>Distance between two points.</summary>
    private static double _Dist(Pnt2d a, Pnt2d b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // ── Nesting-Aware Laser Export ────────────────────────────────────────────

    /// <summary>
    /// Generate LaserTracks grouped by NestingLevel.
    /// Each track contains a set of Points and NestingLevel.
    /// Preserves the optimized order and endpoint-connection info in SortOrder.
    /// </summary>
    public List<LaserTrack> GenerateLaserTracksWithNesting(Trsf bodyTransform)
    {
        var tracks = new List<LaserTrack>();

        // Tracks are built from SortOrder only. With both sorting flags off, SortOrder is empty
        // and an empty list is returned.
        if (SortOrder == null || SortOrder.Count == 0)
            return tracks;

        // ── Compute the local→world transform ──
        double tanSkewX = Math.Tan(_SkewX);
        double tanSkewY = Math.Tan(_SkewY);
        double mirX = _MirrorX ? -1 : 1;
        double mirY = _MirrorY ? -1 : 1;
        double sx = _ScaleX;
        double sy = _ScaleY;
        // This is the same linear map that MakeInternal builds, from the same fields.
        double m11 = sx * mirX, m12 = sx * tanSkewX * mirY;
        double m21 = sy * tanSkewY * mirX, m22 = sy * mirY;

        // Local coordinates → world coordinates (after applying body transform).
        Pnt MapLine(Pnt2d local)
        {
            double shX = local.X - BaseMinX, shY = local.Y - BaseMinY;
            var scaled = new Pnt(m11 * shX + m12 * shY, m21 * shX + m22 * shY, 0);
            // Unlike MakeInternal, points are also moved by bodyTransform, so the tracks come out
            // in world coordinates.
            return scaled.Transformed(bodyTransform);
        }

        // Build gp_GTrsf for curve discretization.
        var gtrsf = new gp_GTrsf();
        gtrsf.SetValue(1, 1, m11);
        gtrsf.SetValue(1, 2, m12);
        gtrsf.SetValue(2, 1, m21);
        gtrsf.SetValue(2, 2, m22);
        gtrsf.SetValue(3, 3, 1.0);
        gtrsf.SetValue(1, 4, 0);
        gtrsf.SetValue(2, 4, 0);
        gtrsf.SetValue(3, 4, 0);

        // ── Group by (GroupId, NestingLevel) ──
        // Each shape element gets an independent LaserTrack;
        // line elements in a group still traverse sequentially (the traversal already handles connections).
        int pos = 0;
        int n = SortOrder.Count;
        while (pos < n)
        {
            // A run ends when GroupId or NestingLevel changes between consecutive entries. Each
            // group's entries are appended together, so each run is one group.
            int groupId = SortOrder[pos].GroupId;
            int nestLevel = SortOrder[pos].NestingLevel;
            int start = pos;

            // Advance to the end of this same group.
            while (pos < n && SortOrder[pos].GroupId == groupId && SortOrder[pos].NestingLevel == nestLevel)
                pos++;
            int end = pos;

            var track = new LaserTrack { NestingLevel = nestLevel };
            Pnt? lastWorld = null;

            for (int gi = start; gi < end; gi++)
            {
                var se = SortOrder[gi];
                switch (se.Kind)
                {
                    case SortKind.Line:
                    {
                        // continue inside the switch moves to the next entry of this run, not to
                        // the next run.
                        if (se.OriginalIndex < 0 || se.OriginalIndex >= Lines.Count) continue;
                        var l = Lines[se.OriginalIndex];
                        Pnt2d fromPt = se.Reversed ? l.End : l.Start;
                        Pnt2d toPt = se.Reversed ? l.Start : l.End;
                        Pnt from = MapLine(fromPt);
                        Pnt to = MapLine(toPt);

                        // If the gap is a travel segment, add the start point; otherwise it is already connected.
                        if (lastWorld == null || from.Distance(lastWorld.Value) > 1e-7)
                            track.Points.Add(from);

                        track.Points.Add(to);
                        lastWorld = to;
                        break;
                    }
                    case SortKind.Circle:
                    {
                        if (se.OriginalIndex < 0 || se.OriginalIndex >= Circles.Count) continue;
                        var c = Circles[se.OriginalIndex];
                        if (c.Radius <= 0) continue;
                        var segPts = _SampleCircleEdgeInternal(c, gtrsf, bodyTransform);
                        if (segPts == null || segPts.Count == 0) continue;

                        // When the sampled curve starts where the previous piece ended, within
                        // 1e-7, its first point is dropped so the point is not repeated.
                        if (lastWorld == null || segPts[0].Distance(lastWorld.Value) > 1e-7)
                            track.Points.AddRange(segPts);
                        else
                        {
                            for (int ii = 1; ii < segPts.Count; ii++)
                                track.Points.Add(segPts[ii]);
                        }
                        lastWorld = segPts[^1];
                        // A circle or ellipse marks its whole track closed. Groups of these kinds
                        // hold exactly one curve.
                        track.IsClosed = true;
                        break;
                    }
                    case SortKind.Ellipse:
                    {
                        if (se.OriginalIndex < 0 || se.OriginalIndex >= Ellipses.Count) continue;
                        var el = Ellipses[se.OriginalIndex];
                        if (el.RadiusX <= 0 || el.RadiusY <= 0) continue;
                        var segPts = _SampleEllipseEdgeInternal(el, gtrsf, bodyTransform);
                        if (segPts == null || segPts.Count == 0) continue;

                        if (lastWorld == null || segPts[0].Distance(lastWorld.Value) > 1e-7)
                            track.Points.AddRange(segPts);
                        else
                        {
                            for (int ii = 1; ii < segPts.Count; ii++)
                                track.Points.Add(segPts[ii]);
                        }
                        lastWorld = segPts[^1];
                        track.IsClosed = true;
                        break;
                    }
                }
            }

            // A track with fewer than two points is dropped, for example a run whose only line was
            // skipped.
            if (track.Points.Count >= 2)
            {
                // Check whether the track is a closed loop (start == end, shares one vertex).
                if (!track.IsClosed && track.Points.Count >= 2)
                {
                    var first = track.Points[0];
                    var last = track.Points[^1];
                    // A line-only track counts as closed when its two ends are within 1e-6, as a
                    // square chain returning to its start is.
                    if (first.Distance(last) < 1e-6)
                        track.IsClosed = true;
                }
                // For closed tracks snap the last point exactly onto the first.
                if (track.IsClosed && track.Points.Count >= 2)
                {
                    // Snapping removes the small gap the tolerance allowed, so the loop closes
                    // exactly.
                    track.Points[^1] = track.Points[0];
                }
                tracks.Add(track);
            }
        }

        return tracks;
    }

    private List<Pnt>? _SampleCircleEdgeInternal(CircleEntry c, gp_GTrsf gtrsf, Trsf bodyTransform)
    {
        try
        {
            // The edge is built the same way as in EmitCircle, and the transformed edge is then
            // sampled by SketchConverter.SampleEdgeWorld with the body transform.
            double cx = c.Center.X - BaseMinX;
            double cy = c.Center.Y - BaseMinY;
            var circEdge = new BRepBuilderAPI_MakeEdge(
                new Geom_Circle(new Ax2(new Pnt(cx, cy, 0), Dir.DZ), c.Radius)).Edge();
            var mk = new BRepBuilderAPI_GTransform(circEdge, gtrsf, true);
            if (!mk.IsDone()) return null;
            var shape = mk.Shape();
            var pts = new List<Pnt>();
            // The transformed shape is walked edge by edge and the points are concatenated. A null
            // return, from a failed transform or an exception, makes the caller skip this curve.
            using var exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.EDGE);
            while (exp.More())
            {
                var edge = TopoDS.Edge(exp.Current());
                var segPts = SketchConverter.SampleEdgeWorld(edge, bodyTransform);
                if (pts.Count == 0)
                    pts.AddRange(segPts);
                else
                {
                    // Skip the repeated point at the junction between edges.
                    int skip = (segPts.Count > 0 && pts[^1].Distance(segPts[0]) < 1e-7) ? 1 : 0;
                    for (int ii = skip; ii < segPts.Count; ii++)
                        pts.Add(segPts[ii]);
                }
                exp.Next();
            }
            return pts;
        }
        catch { return null; }
    }

    private List<Pnt>? _SampleEllipseEdgeInternal(EllipseEntry e, gp_GTrsf gtrsf, Trsf bodyTransform)
    {
        try
        {
            double cx = e.Center.X - BaseMinX;
            double cy = e.Center.Y - BaseMinY;
            // Major/minor selection and the π/2 turn match EmitEllipse, so the sampled curve
            // matches the built edge.
            double emaj = Math.Max(e.RadiusX, e.RadiusY);
            double emin = Math.Min(e.RadiusX, e.RadiusY);
            double erot = e.Rotation;
            if (e.RadiusY > e.RadiusX) erot += Math.PI / 2;
            var xDir = new Dir(Math.Cos(erot), Math.Sin(erot), 0);
            var ellEdge = new BRepBuilderAPI_MakeEdge(
                new Geom_Ellipse(new Ax2(new Pnt(cx, cy, 0), Dir.DZ, xDir),
                                 emaj, emin)).Edge();
            var mk = new BRepBuilderAPI_GTransform(ellEdge, gtrsf, true);
            if (!mk.IsDone()) return null;
            var shape = mk.Shape();
            var pts = new List<Pnt>();
            using var exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.EDGE);
            while (exp.More())
            {
                var edge = TopoDS.Edge(exp.Current());
                var segPts = SketchConverter.SampleEdgeWorld(edge, bodyTransform);
                if (pts.Count == 0)
                    pts.AddRange(segPts);
                else
                {
                    int skip = (segPts.Count > 0 && pts[^1].Distance(segPts[0]) < 1e-7) ? 1 : 0;
                    for (int ii = skip; ii < segPts.Count; ii++)
                        pts.Add(segPts[ii]);
                }
                exp.Next();
            }
            return pts;
        }
        catch { return null; }
    }

    // ── IDisplay2DProvider / Minkowski offsetting ────────────────────────

    /// <summary>
    /// The true vector contour in the shape's length unit.  This is intentionally not the
    /// OCC display mesh.
    /// </summary>
    public virtual IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
        => _BuildManagedPolylines(0.01, false, 4000);

    /// <summary>Engine-independent stitched boundaries supplied to Clipper/Minkowski operations.</summary>
    public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
        => ManagedBooleanContourStitcher.Stitch(_BuildManagedPolylines(
            localTolerance, true, 2000000), 1e-7, CancellationToken.None);

    /// <summary>
    /// Stitched boolean contours returned as a single contour set.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(double localTolerance, double localClosureTolerance)
    {
        // Stitching uses the caller's closure tolerance, where GetBooleanPolylines fixes 1e-7. The
        // result is wrapped as one set, or no set when stitching yields nothing.
        var stitched = ManagedBooleanContourStitcher.Stitch(
            _BuildManagedPolylines(localTolerance, true,
                2000000), localClosureTolerance, CancellationToken.None);
        return stitched.Count == 0 ? Array.Empty<IReadOnlyList<Pnt2d[]>>()
            : new[] { stitched };
    }

    private IReadOnlyList<Pnt2d[]> _BuildManagedPolylines(
        double chordTolerance, bool compensateInternalTransform, int maxArcSegments)
    {
        // Display calls use chord tolerance 0.01, at most 4000 segments per curve and no
        // compensation. The boolean calls allow 2,000,000 segments and compensate.
        if (Lines.Count == 0 && Circles.Count == 0 && Ellipses.Count == 0)
            return Array.Empty<Pnt2d[]>();

        double tSkx = Math.Tan(_SkewX);
        double tSky = Math.Tan(_SkewY);
        double mx = _MirrorX ? -1 : 1;
        double my = _MirrorY ? -1 : 1;
        double sx = _ScaleX;
        double sy = _ScaleY;
        double m11 = sx * mx, m12 = sx * tSkx * my;
        double m21 = sy * tSky * mx, m22 = sy * my;
        Pnt2d MapLin(double lx, double ly) => new(m11 * lx + m12 * ly, m21 * lx + m22 * ly);
        Pnt2d MapPt(Pnt2d p) => MapLin(p.X - BaseMinX, p.Y - BaseMinY);
        // A skew near ±π/2 can make Math.Tan overflow. A non-finite matrix yields no polylines at
        // all rather than points at infinity.
        if (!double.IsFinite(m11) || !double.IsFinite(m12) || !double.IsFinite(m21) || !double.IsFinite(m22))
            return Array.Empty<Pnt2d[]>();
        // With compensation on, the matrix and tolerance are passed to
        // ManagedCurveTessellator.GetLocalTolerance, and the returned value is used when counting
        // arc segments.
        if (compensateInternalTransform)
            chordTolerance = ManagedCurveTessellator.GetLocalTolerance(
                m11, m12, m21, m22, chordTolerance);

        var output = new List<Pnt2d[]>(Lines.Count + Circles.Count + Ellipses.Count);
        foreach (var l in Lines)
        {
            var p1 = MapPt(l.Start);
            var p2 = MapPt(l.End);
            // Lines become two-point polylines. A line shorter than 1e-9 after mapping is dropped,
            // the same threshold EmitLine uses.
            if (p1.Distance(p2) >= 1e-9) output.Add(new[] { p1, p2 });
        }
        foreach (var ciEntry in Circles)
        {
            if (ciEntry.Radius <= 0) continue;
            double cx = ciEntry.Center.X - BaseMinX;
            double cy = ciEntry.Center.Y - BaseMinY;
            int n = _ArcSegments(ciEntry.Radius, 2 * Math.PI, chordTolerance, maxArcSegments);
            // A curve that would need more than maxArcSegments makes the whole method return
            // empty, not a partial set.
            if (n == 0) return Array.Empty<Pnt2d[]>();
            var pts = new Pnt2d[n + 1];
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                // Points are generated on the shifted, unmapped circle and then mapped. Skew and
                // scale therefore distort the circle the same way gtrsf does in MakeInternal.
                pts[i] = MapLin(cx + ciEntry.Radius * Math.Cos(a), cy + ciEntry.Radius * Math.Sin(a));
            }
            // The extra slot repeats the first point, so each curve polyline is closed.
            pts[^1] = pts[0];
            output.Add(pts);
        }
        foreach (var e in Ellipses)
        {
            if (e.RadiusX <= 0 || e.RadiusY <= 0) continue;
            double cx = e.Center.X - BaseMinX;
            double cy = e.Center.Y - BaseMinY;
            double maj = Math.Max(e.RadiusX, e.RadiusY);
            double min = Math.Min(e.RadiusX, e.RadiusY);
            double rot = e.Rotation; if (e.RadiusY > e.RadiusX) rot += Math.PI / 2;
            double cr = Math.Cos(rot), sr = Math.Sin(rot);
            // The segment count uses the major radius, which has the largest chord error along the
            // ellipse.
            int n = _ArcSegments(maj, 2 * Math.PI, chordTolerance, maxArcSegments);
            if (n == 0) return Array.Empty<Pnt2d[]>();
            var pts = new Pnt2d[n + 1];
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                double ax = maj * Math.Cos(a), by = min * Math.Sin(a);
                // The parametric point (maj·cos a, min·sin a) is rotated by rot about the center.
                double wx = cx + cr * ax - sr * by, wy = cy + sr * ax + cr * by;
                pts[i] = MapLin(wx, wy);
            }
            pts[^1] = pts[0];
            output.Add(pts);
        }
        return output;
    }


    /// <summary>
    /// Geometric bounds of the true line/circle/ellipse contour. No OCC display mesh is used.
    /// </summary>
    public virtual DisplayBounds2D GetDisplayBounds()
    {
        long signature = DisplaySignature;
        // Bounds are cached per DisplaySignature. The cache is written even when the result is
        // Empty, so a failed computation is also reused until the signature changes.
        if (_DisplayBoundsCacheSignature == signature)
            return _DisplayBoundsCache;

        double tSkx = Math.Tan(_SkewX), tSky = Math.Tan(_SkewY);
        double mx = _MirrorX ? -1.0 : 1.0, my = _MirrorY ? -1.0 : 1.0;
        double sx = _ScaleX, sy = _ScaleY;
        double m11 = sx * mx, m12 = sx * tSkx * my;
        double m21 = sy * tSky * mx, m22 = sy * my;
        DisplayBounds2D bounds;
        if (!double.IsFinite(m11) || !double.IsFinite(m12) || !double.IsFinite(m21) || !double.IsFinite(m22))
        {
            bounds = DisplayBounds2D.Empty;
        }
        else
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var l in Lines)
            {
                double lx = l.Start.X - BaseMinX, ly = l.Start.Y - BaseMinY;
                double ex = l.End.X - BaseMinX, ey = l.End.Y - BaseMinY;
                double sxPoint = m11 * lx + m12 * ly, syPoint = m21 * lx + m22 * ly;
                double exPoint = m11 * ex + m12 * ey, eyPoint = m21 * ex + m22 * ey;
                double dx = exPoint - sxPoint, dy = eyPoint - syPoint;
                if (dx * dx + dy * dy < 1e-18) continue; // ignore degenerate displayed segments.
                _IncludeBoundsPoint(sxPoint, syPoint, ref minX, ref minY, ref maxX, ref maxY);
                _IncludeBoundsPoint(exPoint, eyPoint, ref minX, ref minY, ref maxX, ref maxY);
            }
            foreach (var c in Circles)
            {
                if (c.Radius <= 0 || !double.IsFinite(c.Radius)) continue;
                double lx = c.Center.X - BaseMinX, ly = c.Center.Y - BaseMinY;
                double cx = m11 * lx + m12 * ly, cy = m21 * lx + m22 * ly;
                // A circle of radius r under a linear map has half-width r·√(m11²+m12²) and
                // half-height r·√(m21²+m22²). Example: r 2 and ScaleX 3 with no skew or mirror
                // give m11 3 and m12 0, so the half-width is 6.
                double ex = c.Radius * Math.Sqrt(m11 * m11 + m12 * m12);
                double ey = c.Radius * Math.Sqrt(m21 * m21 + m22 * m22);
                _IncludeBoundsExtent(cx, cy, ex, ey, ref minX, ref minY, ref maxX, ref maxY);
            }
            foreach (var e in Ellipses)
            {
                if (e.RadiusX <= 0 || e.RadiusY <= 0 ||
                    !double.IsFinite(e.RadiusX) || !double.IsFinite(e.RadiusY) || !double.IsFinite(e.Rotation)) continue;
                double lx = e.Center.X - BaseMinX, ly = e.Center.Y - BaseMinY;
                double cx = m11 * lx + m12 * ly, cy = m21 * lx + m22 * ly;
                double maj = Math.Max(e.RadiusX, e.RadiusY), min = Math.Min(e.RadiusX, e.RadiusY);
                double rot = e.Rotation;
                if (e.RadiusY > e.RadiusX) rot += Math.PI / 2;
                // x=a*cos(t), y=b*sin(t), t in [0, 2π). This is the exact AABB of the rotated ellipse.
                double cr = Math.Cos(rot), sr = Math.Sin(rot);
                double localX = maj * cr, localY = maj * sr; // cos(t) term
                double localNegY = -min * sr, localMinXTerm = min * cr; // sin(t) term
                // The x coordinate is cx + worldX1·cos t + worldX2·sin t, whose extremes are
                // ±√(worldX1²+worldX2²). Example: maj 4, min 2, rot 0 and an identity matrix give
                // extentX 4 (worldX1 4, worldX2 0) and extentY 2 (worldY1 0, worldY2 2).
                double worldX1 = m11 * localX + m12 * localY;
                double worldX2 = m11 * localNegY + m12 * localMinXTerm;
                double extentX = Math.Sqrt(worldX1 * worldX1 + worldX2 * worldX2);
                double worldY1 = m21 * localX + m22 * localY;
                double worldY2 = m21 * localNegY + m22 * localMinXTerm;
                double extentY = Math.Sqrt(worldY1 * worldY1 + worldY2 * worldY2);
                _IncludeBoundsExtent(cx, cy, extentX, extentY, ref minX, ref minY, ref maxX, ref maxY);
            }
            // If nothing contributed, the sentinels are still inverted and Empty is returned.
            bounds = minX <= maxX && minY <= maxY
                ? new DisplayBounds2D(minX, minY, maxX, maxY)
                : DisplayBounds2D.Empty;
        }

        _DisplayBoundsCache = bounds;
        _DisplayBoundsCacheSignature = signature;
        return bounds;
    }

    private static void _IncludeBoundsPoint(double x, double y,
        ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        // Non-finite coordinates are ignored, so infinity never spreads into the bounds.
        if (!double.IsFinite(x) || !double.IsFinite(y)) return;
        if (x < minX) minX = x;
        if (y < minY) minY = y;
        if (x > maxX) maxX = x;
        if (y > maxY) maxY = y;
    }

    private static void _IncludeBoundsExtent(double centerX, double centerY,
        double extentX, double extentY, ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        if (!double.IsFinite(extentX) || !double.IsFinite(extentY)) return;
        // Two opposite corners are enough to widen an axis-aligned box.
        _IncludeBoundsPoint(centerX - extentX, centerY - extentY, ref minX, ref minY, ref maxX, ref maxY);
        _IncludeBoundsPoint(centerX + extentX, centerY + extentY, ref minX, ref minY, ref maxX, ref maxY);
    }

    /// <summary>
    /// Fill contours use a fixed local tolerance of 5e-3 and go through the same stitched boolean
    /// path as GetBooleanPolylines.
    /// </summary>
    internal IReadOnlyList<Pnt2d[]> GetDirectHatchContours()
        => GetBooleanPolylines(5e-3);

    public virtual bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);

    public virtual IReadOnlyList<Pnt2d[]> GetDisplayHatches()
        => DirectHatchHelper.Hatches(this, Engraving);

    private static int _ArcSegments(double radius, double sweepRad,
        double chordTolerance, int maxSegments)
    {
        const double manufacturingTolerance = 5e-3;
        // A zero, negative or non-finite tolerance falls back to 5e-3.
        chordTolerance = double.IsFinite(chordTolerance) && chordTolerance > 0
            ? chordTolerance : manufacturingTolerance;
        // The radial term keeps each chord's sagitta within the tolerance: one segment may span
        // 2·acos(1 − tol/r). Example: r 10, tol 0.01 and a full circle give acos(0.999) ≈ 0.0447,
        // so 2π/0.0894 ≈ 70.3. The angular term is 2π/0.105 ≈ 59.8, and the result is 71.
        double radial = radius > chordTolerance
            ? sweepRad / (2 * Math.Acos(1 - chordTolerance / radius))
            : sweepRad / 0.105;
        double angular = sweepRad / 0.105;
        double requested = Math.Ceiling(Math.Max(radial, angular));
        // A return of 0 means too many segments are needed. Example: maxSegments 4000, r 1000 and
        // tol 1e-6 give a radial term of about 70,000, so the result is 0.
        if (!double.IsFinite(requested) || requested > maxSegments) return 0;
        int segments = (int)requested;
        if (segments < 2) segments = 2;
        return segments;
    }

    protected sealed record StockFrameGeometry(List<LineEntry> Lines, List<CircleEntry> Circles,
        List<EllipseEntry> Ellipses, List<SortEntry> SortOrder,
        double MinX, double MinY, double Width, double Height);

    /// <summary>
    /// The record holds the same list instances, not copies, so later edits to these lists also
    /// show up in the captured state.
    /// </summary>
    protected StockFrameGeometry CaptureStockFrameGeometry()
        => new(Lines, Circles, Ellipses, SortOrder, BaseMinX, BaseMinY, BaseWidth, BaseHeight);

    protected void InstallStockFrameGeometry(StockFrameGeometry state)
    {
        // The lists are installed by reference. No SaveUndo, Invalidate, sort recompute or
        // notification happens here.
        Lines = state.Lines;
        Circles = state.Circles;
        Ellipses = state.Ellipses;
        SortOrder = state.SortOrder;
        BaseMinX = state.MinX;
        BaseMinY = state.MinY;
        BaseWidth = state.Width;
        BaseHeight = state.Height;
    }


    // ── SortEntry ─────────────────────────────────────────────────────────────

    [SerializeType]
    public sealed class SortEntry
    {
        [SerializeMember]
        public SortKind Kind { get; set; }        // element type
        /// <summary>
        /// Indices are not rechecked when the lists change. MakeInternal and the laser export skip
        /// any entry outside its current list.
        /// </summary>
        [SerializeMember]
        public int OriginalIndex { get; set; }    // index in the original Lines/Circles/Ellipses list
        /// <summary>
        /// MakeInternal and the laser export swap Start and End when this flag is set.
        /// </summary>
        [SerializeMember]
        public bool Reversed { get; set; }        // whether the endpoints were reversed (only for Line)
        [SerializeMember]
        public int NestingLevel { get; set; }     // nesting level (0 = outermost, increases with depth)
        /// <summary>
        /// The group's position in the _BuildGroups list at the time of sorting.
        /// </summary>
        [SerializeMember]
        public int GroupId { get; set; }          // ChainGroup ID (identifies the boundary group of a shape)
    }

    // ── LineEntry ─────────────────────────────────────────────────────────────

    [SerializeType]
    public sealed class LineEntry
    {
        [SerializeMember]
        public Pnt2d Start { get; set; }
        [SerializeMember]
        public Pnt2d End { get; set; }
    }

    // ── CircleEntry ───────────────────────────────────────────────────────────

    [SerializeType]
    public sealed class CircleEntry
    {
        [SerializeMember]
        public Pnt2d Center { get; set; }
        /// <summary>
        /// A Radius of zero or less is skipped by building, sorting, sampling and bounds, but still
        /// affects _ComputeBaseBounds.
        /// </summary>
        [SerializeMember]
        public double Radius { get; set; }
    }

    // ── EllipseEntry ──────────────────────────────────────────────────────────

    [SerializeType]
    public sealed class EllipseEntry
    {
        [SerializeMember]
        public Pnt2d Center { get; set; }
        [SerializeMember]
        public double RadiusX { get; set; }
        [SerializeMember]
        public double RadiusY { get; set; }
        /// <summary>
        /// In radians, measured from the X axis to the RadiusX direction. When RadiusY is the
        /// larger radius, π/2 is added so the major axis comes first.
        /// </summary>
        [SerializeMember]
        public double Rotation { get; set; }
    }
}
