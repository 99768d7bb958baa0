using System;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

/// <summary>
/// Units used in this module:
/// - geometry/internal coordinates: millimeters (mm);
/// - OCC point coordinates: millimeters (mm).
/// </summary>
public static class HatchBuilder
{
    /// <summary>
    /// Creates a hatched shape and returns the filled parts separately for masking.
    /// </summary>
    public static (TopoDS_Shape Hatched, TopoDS_Shape Fill, TopoDS_Shape Outline) CreateHatchedShapeStructured(
        TopoDS_Shape baseShape,
        EngravingConfig config,
        bool repairWires = true,
        TopoDS_Shape hatchSourceOverride = null,
        System.Collections.Generic.IReadOnlyList<Pnt2d[]> contourSourceOverride = null,
        bool usePocketLogic = false,
        bool preserveDepth = false,
        bool preserveFilledBoundaryContours = true,
        bool fillSameAsOutline = false)
    {
        // usePocketLogic: an open wire of the hatch source is closed with a straight edge from its
        // end back to its start, so the pocket it bounds (an arc and its chord) is filled.
        // preserveDepth: the fill is moved from z = 0 to the Z of baseShape, so it lies at the
        // depth of its outline. preserveFilledBoundaryContours: when false, coincident
        // duplicates among the fill boundaries are merged before hatching. fillSameAsOutline: a
        // hatch source holding no geometry falls back to baseShape, so the fill follows the
        // outline.
        // Returns one compound holding the fill group and the outline group in draw order, plus
        // the two groups themselves. Fill and Outline are the same objects nested inside Hatched.
        // A null baseShape gives three nulls.
        var builder = new BRep_Builder();
        var result = new TopoDS_Compound();
        builder.MakeCompound(result);

        var hatchGroup = new TopoDS_Compound();
        builder.MakeCompound(hatchGroup);

        var outline = new TopoDS_Compound();
        builder.MakeCompound(outline);

        if (baseShape == null) return (null, null, null);

        // hatchSource belirleme mantığı
        TopoDS_Shape hatchSource = hatchSourceOverride ?? baseShape;
        if (fillSameAsOutline && hatchSourceOverride != null &&
            !new TopExp_Explorer(hatchSourceOverride, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE).More())
            hatchSource = baseShape;

        // Defensive: if fill is enabled but hatchSource has no faces (wires only),
        // convert wires to faces so the hatching algorithm can detect boundaries.
        // Skip ConvertWiresToFaces when using source curves (lines sit on curve, not inside shape).
        bool hasFillSlot = config != null && ((config.IsFillEnabled && config.Style != HatchStyle.NoFill) ||
                                              (config.Slot2Enabled && config.Slot2Style != HatchStyle.NoFill) ||
                                              (config.Slot3Enabled && config.Slot3Style != HatchStyle.NoFill));
        // Conversion is skipped when explicit contours are given, since _EmitFillSlot then ignores
        // hatchSource.
        if (hasFillSlot && contourSourceOverride == null && config?.UseSourceCurvesAsHatch != true)
        {
            bool hasFace = false;
            var explo = new TopExp_Explorer(hatchSource, TopAbs_ShapeEnum.TopAbs_FACE, TopAbs_ShapeEnum.TopAbs_SHAPE);
            if (explo.More()) hasFace = true;

            if (!hasFace)
            {
                if (usePocketLogic)
                    hatchSource = _CloseOpenWires(hatchSource);

                // Only wires and compounds are converted. A null result keeps the original source.
                if (hatchSource.ShapeType() == TopAbs_ShapeEnum.TopAbs_WIRE || hatchSource.ShapeType() == TopAbs_ShapeEnum.TopAbs_COMPOUND)
                {
                    var faces = PreciseHatchAlgorithm.ConvertWiresToFaces(hatchSource, repairWires,
                        mergeCoincidentFillBoundaries: !preserveFilledBoundaryContours, onlyCircle: true);

                    if (faces != null) hatchSource = faces;
                }
            }
        }

        // UseSourceCurvesAsHatch: kaynak şekli doldur → dolgu yerine çizgileri göster
        // NOT: Slot2/3'teki UseSourceCurvesAsHatch yok, sadece Slot1'deki (base) var
        if (config != null && config.UseSourceCurvesAsHatch && config.IsFillEnabled && config.Style != HatchStyle.NoFill)
        {
            // In this mode the untouched base shape is placed in the fill group, and slots 2 and 3
            // are not emitted.
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            builder.Add(compound, baseShape);
            builder.Add(hatchGroup, compound);
        }
        else
        {
            if (config != null)
            {
                // Slot 1 = Base son slot: base fill config ile üret
                if (config.IsFillEnabled && config.Style != HatchStyle.NoFill)
                {
                    _EmitFillSlot(builder, hatchGroup, hatchSource, config, contourSourceOverride);
                }

                // Slot 2
                if (config.Slot2Enabled && config.Slot2Style != HatchStyle.NoFill)
                {
                    _EmitFillSlot(builder, hatchGroup, hatchSource, config.CreateFillSlotConfig(1), contourSourceOverride);
                }

                // Slot 3
                if (config.Slot3Enabled && config.Slot3Style != HatchStyle.NoFill)
                {
                    _EmitFillSlot(builder, hatchGroup, hatchSource, config.CreateFillSlotConfig(2), contourSourceOverride);
                }
            }
        }

        if (preserveDepth)
            _MoveToBaseDepth(builder, ref hatchGroup, baseShape);

        // Outline (base) — wire'lar faces olarak işleniyor, base'i hatch çizgileriyle karışmasın
        if (baseShape != null)
        {
            // Without a config the outline is included.
            if (config?.IsOutlineEnabled ?? true)
            {
                builder.Add(outline, baseShape);
            }
        }

        // FillBeforeOutline sırası: fill = fill grubu önce, outline grubu sonra; tersi aynı.
        bool fillBeforeOutline = config?.FillBeforeOutline != false;
        // Without a config, or with the flag unset, the fill group is drawn first.
        if (fillBeforeOutline)
        {
            builder.Add(result, hatchGroup);
            builder.Add(result, outline);
        }
        else
        {
            builder.Add(result, outline);
            builder.Add(result, hatchGroup);
        }

        // Called on the final compound, after the draw order is fixed.
        SurfaceMappingPreparation.PlanarStages.Record(config, result, fillBeforeOutline);
        return (result, hatchGroup, outline);
    }


    /// <summary>
    /// Closes every open wire of the shape with a straight edge from its last vertex to its first.
    /// Closed wires are kept as they are. A wire whose ends meet within 1e-7, or that fails to
    /// close, is kept unchanged.
    /// </summary>
    private static TopoDS_Shape _CloseOpenWires(TopoDS_Shape shape)
    {
        var builder = new BRep_Builder();
        var result = new TopoDS_Compound();
        builder.MakeCompound(result);
        bool changed = false;
        var explorer = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_WIRE, TopAbs_ShapeEnum.TopAbs_SHAPE);
        while (explorer.More())
        {
            var wire = TopoDS.Wire(explorer.Current());
            TopoDS_Shape closedWire = wire;
            if (!BRep_Tool.IsClosed(wire))
            {
                try
                {
                    var first = new TopoDS_Vertex();
                    var last = new TopoDS_Vertex();
                    TopExp.Vertices(wire, first, last);
                    Pnt start = BRep_Tool.Pnt(first);
                    Pnt end = BRep_Tool.Pnt(last);
                    if (end.Distance(start) > 1e-7)
                    {
                        var makeWire = new BRepBuilderAPI_MakeWire();
                        makeWire.Add(wire);
                        makeWire.Add(new BRepBuilderAPI_MakeEdge(end, start).Edge());
                        if (makeWire.IsDone())
                        {
                            closedWire = makeWire.Wire();
                            changed = true;
                        }
                    }
                }
                catch
                {
                    // The wire stays open and is not filled.
                }
            }
            builder.Add(result, closedWire);
            explorer.Next();
        }
        // A shape with nothing to close is returned as it came, wires and all.
        return changed ? result : shape;
    }

    /// <summary>
    /// Moves the fill group from z = 0 to the middle of baseShape's Z range, which for a flat base
    /// is its height (the box's tolerance margin cancels out). A void box or a base at z = 0
    /// leaves the group where it is.
    /// </summary>
    private static void _MoveToBaseDepth(BRep_Builder builder, ref TopoDS_Compound hatchGroup, TopoDS_Shape baseShape)
    {
        var box = new Bnd_Box();
        BRepBndLib.Add(baseShape, box);
        if (box.IsVoid()) return;
        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
        box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
        double depth = (zMin + zMax) * 0.5;
        if (Math.Abs(depth) < 1e-9) return;
        var trsf = new Trsf();
        trsf.SetTranslation(new Vec(0, 0, depth));
        var moved = new TopoDS_Compound();
        builder.MakeCompound(moved);
        builder.Add(moved, hatchGroup.Moved(new TopLoc_Location(trsf)));
        hatchGroup = moved;
    }

    /// <summary>
    /// Emit a single fill slot. Handles all styles from TopoDS_Shape (original path).
    /// </summary>
    private static void _EmitFillSlot(BRep_Builder builder, TopoDS_Compound hatchGroup,
        TopoDS_Shape hatchSource, EngravingConfig config, System.Collections.Generic.IReadOnlyList<Pnt2d[]> contours)
    {
        // Each slot gets its own sub-compound, so its output stays grouped inside the fill group.
        var slotGroup = new TopoDS_Compound();
        builder.MakeCompound(slotGroup);

        if (contours != null)
        {
            // Explicit contours take priority over hatchSource: the caller has already
            // clipped glyph contours to the mask (e.g. inverted-text overlap region).
            var lines = PreciseHatchAlgorithm.GenerateSegments(contours, config.CreateFillSlotConfig(0));
            foreach (var line in lines)
            {
                // Consecutive contour points form a polyline, and each pair becomes one straight
                // edge.
                for (int l = 1; l < line.Length; l++)
                {
                    Pnt p1 = new Pnt(line[l - 1].X, line[l - 1].Y, 0);
                    Pnt p2 = new Pnt(line[l].X, line[l].Y, 0);
                    // Segments under 1e-4 mm are dropped. This also keeps MakeLineEdgeFast from
                    // returning null here.
                    if (p1.Distance(p2) >= 1e-4)
                        builder.Add(slotGroup, MakeLineEdgeFast(builder, p1, p2));
                }
            }
        }
        else
        {
            _EmitFill(builder, slotGroup, hatchSource, config);
        }

        builder.Add(hatchGroup, slotGroup);
    }

    /// <summary>
    /// Generate fill for a given shape and config, adding to the given builder/group.
    /// </summary>
    private static void _EmitFill(BRep_Builder builder, TopoDS_Compound hatchGroup,
        TopoDS_Shape hatchSource, EngravingConfig config)
    {
        // Circle: analitik arc parçaları
        if (config.Style == HatchStyle.Circle && PreciseHatchAlgorithm.UseAnalyticCircle)
        {
            var arcs = PreciseHatchAlgorithm.GenerateCircleAsArcs(hatchSource, config);
            _AddArcsToGroup(builder, hatchGroup, arcs);
            return;
        }

        var lines = PreciseHatchAlgorithm.Generate(hatchSource, config);

        // Only Circle without the analytic path uses BRepBuilderAPI_MakeEdge; all other styles use
        // MakeLineEdgeFast.
        bool isWaveOrParallel = config.Style != HatchStyle.Circle;
        _AddLinesToGroup(builder, hatchGroup, lines, isWaveOrParallel);
    }

    private static void _AddLinesToGroup(BRep_Builder builder, TopoDS_Compound group,
        System.Collections.Generic.List<System.ValueTuple<Pnt, Pnt>> lines, bool useFastEdge)
    {
        if (lines == null) return;
        foreach (var line in lines)
        {
            Pnt p1 = line.Item1;
            Pnt p2 = line.Item2;

            // Segments shorter than 1e-4 mm are skipped. An edge that fails to build is dropped
            // and the loop continues.
            if (p1.Distance(p2) < 1e-4) continue;

            try
            {
                TopoDS_Edge edge;

                if (useFastEdge)
                {
                    edge = MakeLineEdgeFast(builder, line.Item1, line.Item2);
                }
                else
                {
                    // Fallback default edge maker
                    edge = new BRepBuilderAPI_MakeEdge(line.Item1, line.Item2).Edge();
                }

                if (edge != null)
                    builder.Add(group, edge);
            }
            catch
            {
                // Skip invalid geometries
            }
        }
    }

    /// <summary>
    /// Dairesel hatch için arc parçalarını ekler — tam daire yerine küçük yaylar.
    /// </summary>
    private static void _AddArcsToGroup(BRep_Builder builder, TopoDS_Compound group,
        System.Collections.Generic.List<PreciseHatchAlgorithm.CircleArcSeg> arcs)
    {
        if (arcs == null) return;
        foreach (var a in arcs)
        {
            try
            {
                // Arcs lie in the XY plane at z = 0. T1 and T2 are angle parameters on the circle,
                // in radians.
                var center = new Pnt(a.Cx, a.Cy, 0);
                var ax2 = gp.XOY; // identity direction
                ax2.Location = center;
                var gecirc = new gp_Circ(ax2, a.R);
                var edge = new BRepBuilderAPI_MakeEdge(gecirc, a.T1, a.T2).Edge();
                builder.Add(group, edge);
            }
            catch { /* skip invalid arcs */ }
        }
    }

    /// <summary>
    /// Builds an edge straight from a Geom_Line, bypassing the checks in BRepBuilderAPI_MakeEdge.
    /// Returns null for points closer than 1e-12.
    /// </summary>
    private static TopoDS_Edge MakeLineEdgeFast(BRep_Builder builder, Pnt p1, Pnt p2)
    {
        double dx = p2.X - p1.X, dy = p2.Y - p1.Y, dz = p2.Z - p1.Z;
        double len = Math.Sqrt(dx*dx + dy*dy + dz*dz);
        if (len < 1e-12) return null;

        // The direction is normalised, so the line parameter equals the distance from p1. That is
        // why the range below is 0 to len: p1 (0,0,0) and p2 (3,4,0) give 0 to 5.
        var dir = new Dir(dx/len, dy/len, dz/len);
        var geomLine = new Geom_Line(p1, dir);

        var v1 = new TopoDS_Vertex();
        builder.MakeVertex(v1, p1, 1e-7);
        var v2 = new TopoDS_Vertex();
        builder.MakeVertex(v2, p2, 1e-7);

        var edge = new TopoDS_Edge();
        builder.MakeEdge(edge, geomLine, 1e-7);

        builder.Add(edge, v1);
        // The reversed vertex marks the end of the edge; the forward one marks its start.
        v2.Orientation(TopAbs_Orientation.TopAbs_REVERSED);
        builder.Add(edge, v2);

        builder.Range(edge, 0, len);

        return edge;
    }
}
