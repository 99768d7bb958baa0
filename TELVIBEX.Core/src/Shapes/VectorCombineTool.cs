/*
 * Builds planar boolean results from a list of operands. Each operand's BRep is fetched by index
 * through a callback and turned into faces: its existing faces, faces built from its closed wires,
 * or one face from a wire assembled from its loose edges. Union groups faces whose XY bounding
 * boxes touch, using a union-find over face indices, and fuses only within each group.
 * Intersection, trim and keep-main keep faces grouped per operand and hand them to
 * ExecuteOcctIntersect, ExecuteOcctDifference and ExecuteOcctUnion. Results are converted to curve
 * paths at the caller's linear deflection, and each public entry reports exceptions through the
 * optional logger and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 向量布尔套件的求值入口：读取各操作数的 BRep，
    /// 委托 OCCT 执行并集、交集、裁剪与保留主对象运算。
    /// </summary>
    public static partial class VectorCombineTool
    {
        /// <summary>
        /// Immutable XY extent of one face, taken from its OCCT bounding box with Z dropped, so
        /// faces are compared only in plane projection.
        /// </summary>
        private readonly struct FaceBounds
        {
            public FaceBounds(double minX, double minY, double maxX, double maxY)
            {
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            public double MinX { get; }
            public double MinY { get; }
            public double MaxX { get; }
            public double MaxY { get; }
        }

        /// <summary>
        /// Unions every face of every operand into one solution. It needs at least two operands,
        /// and the first operand whose BRep is null or yields no faces aborts the call with a
        /// message that counts operands from one. Unlike the other entries, an empty converted
        /// result counts as failure here.
        /// </summary>
        public static bool ExecuteVectorCombine(
            IList<IShapeOperand> operands,
            Func<int, TopoDS_Shape> getOperandBRep,
            double linearDeflection,
            double scaleFactor,
            out List<Boolean2DTool.CurvePath> solution,
            Action<string> errorLogger = null)
        {
            // Assigned before any early return, so a failing call leaves an empty list in the out
            // parameter rather than null.
            solution = new List<Boolean2DTool.CurvePath>();
            if (operands == null || operands.Count < 2)
            {
                errorLogger?.Invoke(Tr.T("Boolean_AtLeastTwoOperands"));
                return false;
            }

            try
            {
                var faces = new List<TopoDS_Face>();
                for (int index = 0; index < operands.Count; index++)
                {
                    TopoDS_Shape prebuilt = getOperandBRep(index);
                    if (prebuilt == null)
                    {
                        errorLogger?.Invoke($"第 {index + 1} 个操作数没有有效轮廓。");
                        return false;
                    }

                    List<TopoDS_Face> operandFaces = CreateFacesFromShape(prebuilt);
                    if (operandFaces.Count == 0)
                    {
                        errorLogger?.Invoke($"第 {index + 1} 个操作数不是有效的闭合区域。");
                        return false;
                    }

                    faces.AddRange(operandFaces);
                }

                if (faces.Count == 0)
                {
                    errorLogger?.Invoke(Tr.T("Boolean_NoValidFaces"));
                    return false;
                }

                TopoDS_Shape resultShape = ExecuteClusteredUnion(faces, errorLogger);
                if (resultShape == null)
                {
                    errorLogger?.Invoke(Tr.T("Boolean_UnionFailed"));
                    return false;
                }

                solution = Boolean2DTool.ConvertShapeToCurvePaths(resultShape, linearDeflection);
                return solution.Count > 0;
            }
            catch (Exception ex)
            {
                errorLogger?.Invoke(Tr.F("Boolean_VectorUnionException", ex.Message));
                return false;
            }
        }


        /// <summary>
        /// Reads each operand's faces as a separate list so callers can tell the first operand from
        /// the rest. A shape that is null or IsNull is treated like one with no faces. On failure,
        /// faces holds only the operands read before the failing one.
        /// </summary>
        private static bool TryReadOperandFaces(
            IList<IShapeOperand> operands,
            Func<int, TopoDS_Shape> getOperandBRep,
            out List<List<TopoDS_Face>> faces,
            Action<string> errorLogger)
        {
            faces = new List<List<TopoDS_Face>>();
            if (operands == null || operands.Count < 2)
            {
                errorLogger?.Invoke(Tr.T("Boolean_AtLeastTwoOperands"));
                return false;
            }

            for (int index = 0; index < operands.Count; index++)
            {
                TopoDS_Shape prebuilt = getOperandBRep(index);
                List<TopoDS_Face> operandFaces = prebuilt == null || prebuilt.IsNull()
                    ? new List<TopoDS_Face>()
                    : CreateFacesFromShape(prebuilt);
                if (operandFaces.Count == 0)
                {
                    errorLogger?.Invoke(string.Format(
                        WorkbookToolsText.T("VectorOperandClosed"), index + 1));
                    return false;
                }

                faces.Add(operandFaces);
            }

            return true;
        }

        /// <summary>
        /// Has three outcomes. A null or IsNull result returns false. A shape with no face returns
        /// true with an empty list. Otherwise it returns true only if conversion gives at least one
        /// path and every path is closed. On that last false, paths keeps whatever the conversion
        /// produced.
        /// </summary>
        private static bool ConvertRegionResult(
            TopoDS_Shape result,
            double tolerance,
            out List<Boolean2DTool.CurvePath> paths)
        {
            paths = new List<Boolean2DTool.CurvePath>();
            if (result == null || result.IsNull()) return false;

            using var faceExplorer = new TopExp_Explorer(
                result, TopAbs_ShapeEnum.TopAbs_FACE, TopAbs_ShapeEnum.TopAbs_SHAPE);
            // Only the first More() is checked. Two disjoint squares intersect to a shape with no
            // face, which takes this branch.
            if (!faceExplorer.More())
            {
                // 空交集不是几何失败：调用工具必须收到有效空 solution 并创建空输出设施。
                return true;
            }

            paths = Boolean2DTool.ConvertShapeToCurvePaths(result, tolerance);
            return paths != null && paths.Count > 0 &&
                paths.All(path => path.IsClosed);
        }

        /// <summary>
        /// Intersects all operands' faces as grouped by TryReadOperandFaces, so an empty
        /// intersection still succeeds with an empty solution.
        /// </summary>
        public static bool ExecuteVectorIntersect(
            IList<IShapeOperand> operands,
            Func<int, TopoDS_Shape> getOperandBRep,
            double linearDeflection,
            double scaleFactor,
            out List<Boolean2DTool.CurvePath> solution,
            Action<string> errorLogger = null)
        {
            solution = new List<Boolean2DTool.CurvePath>();
            try
            {
                if (!TryReadOperandFaces(operands, getOperandBRep,
                        out List<List<TopoDS_Face>> facesByOperand, errorLogger))
                {
                    return false;
                }

                TopoDS_Shape result = ExecuteOcctIntersect(facesByOperand, errorLogger);
                return ConvertRegionResult(result, linearDeflection, out solution);
            }
            catch (Exception ex)
            {
                errorLogger?.Invoke(Tr.F("Boolean_VectorIntersectionException", ex.Message));
                return false;
            }
        }

        public static bool ExecuteVectorTrim(
            IList<IShapeOperand> operands,
            Func<int, TopoDS_Shape> getOperandBRep,
            double linearDeflection,
            double scaleFactor,
            out List<Boolean2DTool.CurvePath> solution,
            Action<string> errorLogger = null)
        {
            solution = new List<Boolean2DTool.CurvePath>();
            try
            {
                if (!TryReadOperandFaces(operands, getOperandBRep,
                        out List<List<TopoDS_Face>> facesByOperand, errorLogger))
                {
                    return false;
                }

                // 向量裁剪：从第一个操作数的面域中减去后续所有对象。
                List<TopoDS_Face> subtracted = facesByOperand.Skip(1).SelectMany(input => input).ToList();
                // Operands A, B, C give A's faces minus B's and C's faces together. Index 0 exists
                // because TryReadOperandFaces rejected fewer than two operands.
                TopoDS_Shape result = ExecuteOcctDifference(
                    facesByOperand[0], subtracted, errorLogger);
                return ConvertRegionResult(result, linearDeflection, out solution);
            }
            catch (Exception ex)
            {
                errorLogger?.Invoke(Tr.F("Boolean_VectorTrimException", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Output entry 0 is the union of the main (first) operand's faces, and entry i is operand
        /// i minus the main operand, so indices match operands. The main result must be non-empty,
        /// but another operand may be cut away entirely and still succeed with an empty list.
        /// solutionsByOperand is only replaced after every operand succeeds.
        /// </summary>
        public static bool ExecuteVectorKeepMain(
            IList<IShapeOperand> operands,
            Func<int, TopoDS_Shape> getOperandBRep,
            double linearDeflection,
            double scaleFactor,
            out List<List<Boolean2DTool.CurvePath>> solutionsByOperand,
            Action<string> errorLogger = null)
        {
            solutionsByOperand = new List<List<Boolean2DTool.CurvePath>>();
            try
            {
                if (!TryReadOperandFaces(operands, getOperandBRep,
                        out List<List<TopoDS_Face>> facesByOperand, errorLogger))
                {
                    return false;
                }

                TopoDS_Shape mainResult = ExecuteOcctUnion(
                    facesByOperand[0], errorLogger);
                if (!ConvertRegionResult(mainResult, linearDeflection, out List<Boolean2DTool.CurvePath> mainSolution) ||
                    mainSolution.Count == 0)
                {
                    return false;
                }

                var results = new List<List<Boolean2DTool.CurvePath>> { mainSolution };
                for (int index = 1; index < facesByOperand.Count; index++)
                {
                    // The cutter is the main operand's raw face list, not mainResult.
                    TopoDS_Shape subtracted = ExecuteOcctDifference(
                        facesByOperand[index], facesByOperand[0], errorLogger);
                    if (!ConvertRegionResult(subtracted, linearDeflection, out List<Boolean2DTool.CurvePath> solution))
                    {
                        return false;
                    }

                    results.Add(solution);
                }

                solutionsByOperand = results;
                return true;
            }
            catch (Exception ex)
            {
                errorLogger?.Invoke(Tr.F("Boolean_KeepPrimaryException", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Tries its sources in a fixed order and stops at the first that yields faces. Any open
        /// wire found anywhere in the shape returns an empty list at once, even if the shape also
        /// has faces. Next come the shape's own faces, then PreciseHatchAlgorithm's wire-to-face
        /// conversion, and last one face from a wire chained from all edges.
        /// </summary>
        private static List<TopoDS_Face> CreateFacesFromShape(TopoDS_Shape shape)
        {
            var faces = new List<TopoDS_Face>();
            if (shape == null) return faces;

            var wireExplorer = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_WIRE, TopAbs_ShapeEnum.TopAbs_SHAPE);
            while (wireExplorer.More())
            {
                TopoDS_Wire wire = TopoDS.Wire(wireExplorer.Current());
                if (wire == null || wire.IsNull() || !wire.Closed())
                {
                    // faces is still empty here, so callers report the operand as not a closed
                    // region.
                    return faces;
                }
                wireExplorer.Next();
            }

            var faceExplorer = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_FACE, TopAbs_ShapeEnum.TopAbs_SHAPE);
            while (faceExplorer.More())
            {
                faces.Add(TopoDS.Face(faceExplorer.Current()));
                faceExplorer.Next();
            }

            if (faces.Count > 0) return faces;

            TopoDS_Shape converted = PreciseHatchAlgorithm.ConvertWiresToFaces(shape, true);
            if (converted != null)
            {
                var convertedFaces = new TopExp_Explorer(converted, TopAbs_ShapeEnum.TopAbs_FACE, TopAbs_ShapeEnum.TopAbs_SHAPE);
                while (convertedFaces.More())
                {
                    faces.Add(TopoDS.Face(convertedFaces.Current()));
                    convertedFaces.Next();
                }
            }

            if (faces.Count > 0) return faces;

            // Reached for shapes without usable wires or faces, such as loose edges. All edges go
            // into one wire regardless of how they connect.
            var edges = new List<TopoDS_Edge>();
            var edgeExplorer = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE);
            while (edgeExplorer.More())
            {
                edges.Add(TopoDS.Edge(edgeExplorer.Current()));
                edgeExplorer.Next();
            }

            if (edges.Count > 0)
            {
                TopoDS_Wire synthesized = CreateWireFromEdges(edges);
                if (synthesized != null)
                {
                    TopoDS_Face face = CreateFaceFromWire(synthesized);
                    if (face != null) faces.Add(face);
                }
            }

            return faces;
        }

        /// <summary>
        /// Reorders and orients the wire before building the face, with the second argument of
        /// BRepBuilderAPI_MakeFace limiting it to a plane. ShapeFix_Face then repairs the result. A
        /// failed build or any exception gives null.
        /// </summary>
        private static TopoDS_Face CreateFaceFromWire(TopoDS_Wire wire)
        {
            if (wire == null) return null;
            try
            {
                var mk = new BRepBuilderAPI_MakeFace(FixWireOrientation(wire), true);
                if (mk.IsDone())
                {
                    var fixer = new ShapeFix_Face(mk.Face());
                    fixer.Perform();
                    return fixer.Face();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Adds edges in list order to one BRepBuilderAPI_MakeWire, so the outcome depends on that
        /// order. A builder left not done, or an exception, gives null.
        /// </summary>
        private static TopoDS_Wire CreateWireFromEdges(List<TopoDS_Edge> edges)
        {
            if (edges == null || edges.Count == 0) return null;
            try
            {
                var mk = new BRepBuilderAPI_MakeWire();
                foreach (var edge in edges) mk.Add(edge);
                if (mk.IsDone()) return mk.Wire();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 先按二维包围盒形成接触分量，再由 OCCT 只在每个分量内做并集；
        /// 互不接触的分量作为各自独立的成员放入 Compound 返回。
        /// </summary>
        private static TopoDS_Shape ExecuteClusteredUnion(
            List<TopoDS_Face> faces,
            Action<string> errorLogger)
        {
            // No faces gives null, which the caller reports as union failure. A single face is
            // returned as is without calling OCCT.
            if (faces == null || faces.Count == 0) return null;
            if (faces.Count == 1) return faces[0];

            // One face with a void bounding box aborts the whole union.
            var entries = new List<FaceBounds>(faces.Count);
            foreach (TopoDS_Face face in faces)
            {
                if (!TryGetFaceBounds(face, out FaceBounds bounds))
                {
                    errorLogger?.Invoke("无法计算向量并集输入面的包围盒。");
                    return null;
                }
                entries.Add(bounds);
            }

            // Union-find over face indices, where parent[i] == i marks a root. It starts as one
            // set per face.
            var parent = new int[faces.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // Sweep in ascending MinX. With A [0,2]x[0,2], B [1,3]x[1,3] and C [5,6]x[0,1], A
            // links B, and both inner loops stop at C. That gives groups {A,B} and {C}. Links are
            // transitive, so a group can join faces whose own boxes never meet.
            int[] ordered = Enumerable.Range(0, faces.Count)
                .OrderBy(index => entries[index].MinX).ToArray();
            for (int left = 0; left < ordered.Length; left++)
            {
                int first = ordered[left];
                for (int right = left + 1; right < ordered.Length; right++)
                {
                    int second = ordered[right];
                    // Every later face in the sorted order starts at least this far right, so none
                    // of them can overlap first in X.
                    if (entries[second].MinX > entries[first].MaxX + 1e-7) break;
                    if (BoundsMayInteract(entries[first], entries[second], 1e-7))
                        UnionSets(parent, first, second);
                }
            }

            // GroupBy keeps groups in order of first appearance over indices 0..n-1, and faces
            // within a group keep their original index order.
            List<List<TopoDS_Face>> groups = Enumerable.Range(0, faces.Count)
                .GroupBy(index => FindRoot(parent, index))
                .Select(group => group.Select(index => faces[index]).ToList())
                .ToList();

            var shapes = new List<TopoDS_Shape>(groups.Count);
            foreach (List<TopoDS_Face> group in groups)
            {
                // Single-face groups skip OCCT. A null union in any group fails the whole call.
                TopoDS_Shape shape = group.Count == 1
                    ? group[0]
                    : ExecuteOcctUnion(group, errorLogger);
                if (shape == null) return null;
                shapes.Add(shape);
            }
            // A single group is returned directly, without a compound wrapper.
            if (shapes.Count == 1) return shapes[0];

            // 离散簇保留为各自的独立 BRep 成员。
            var builder = new BRep_Builder();
            // Each group result becomes a separate member of the compound, not fused with the
            // others.
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            foreach (TopoDS_Shape shape in shapes) builder.Add(compound, shape);
            return compound;
        }

        private static bool TryGetFaceBounds(TopoDS_Face face, out FaceBounds bounds)
        {
            // Set first so the out parameter is assigned on the false paths.
            bounds = default;
            if (face == null) return false;
            var runtimeBox = new Bnd_Box();
            BRepBndLib.Add(face, runtimeBox);
            if (runtimeBox.IsVoid()) return false;
            Pnt min = runtimeBox.CornerMin();
            Pnt max = runtimeBox.CornerMax();
            bounds = new FaceBounds(min.X, min.Y, max.X, max.Y);
            return true;
        }

        /// <summary>
        /// Closed-interval overlap on both axes, widened by tolerance, so boxes that only touch
        /// count. For example, first.MaxX 2 and second.MinX 2.00000005 pass with tolerance 1e-7.
        /// </summary>
        private static bool BoundsMayInteract(FaceBounds first, FaceBounds second, double tolerance)
        {
            return first.MaxX + tolerance >= second.MinX &&
                second.MaxX + tolerance >= first.MinX &&
                first.MaxY + tolerance >= second.MinY &&
                second.MaxY + tolerance >= first.MinY;
        }

        /// <summary>
        /// Walks up to the root, then points every node on that path directly at it (path
        /// compression). With parent [0,0,1,2], FindRoot(3) returns 0 and leaves parent as
        /// [0,0,0,0].
        /// </summary>
        private static int FindRoot(int[] parent, int index)
        {
            int root = index;
            while (parent[root] != root) root = parent[root];
            while (parent[index] != index)
            {
                int next = parent[index];
                parent[index] = root;
                index = next;
            }
            return root;
        }

        private static void UnionSets(int[] parent, int first, int second)
        {
            int firstRoot = FindRoot(parent, first);
            int secondRoot = FindRoot(parent, second);
            // There is no rank, so second's root always goes under first's root.
            if (firstRoot != secondRoot) parent[secondRoot] = firstRoot;
        }

        /// <summary>
        /// Each path becomes a wire and then a face, and paths that fail are dropped silently. All
        /// faces are fused in one OCCT union without clustering. If no face is built or the union
        /// returns null, the input list itself is returned. Otherwise the result is converted at a
        /// fixed deflection of 0.001.
        /// </summary>
        public static List<Boolean2DTool.CurvePath> ExecuteBooleanUnion(
            List<Boolean2DTool.CurvePath> paths,
            Action<string> errorLogger)
        {
            if (paths == null || paths.Count == 0)
            {
                return new List<Boolean2DTool.CurvePath>();
            }

            var faces = new List<TopoDS_Face>();
            foreach (var path in paths)
            {
                TopoDS_Wire wire = path.ToWire();
                if (wire != null)
                {
                    TopoDS_Face face = CreateFaceFromWire(wire);
                    if (face != null) faces.Add(face);
                }
            }

            if (faces.Count == 0)
            {
                return paths; // 维持兼容
            }

            TopoDS_Shape unionShape = ExecuteOcctUnion(faces, errorLogger);
            if (unionShape == null)
            {
                return paths; // 并集失败时返回原始曲线
            }

            return Boolean2DTool.ConvertShapeToCurvePaths(unionShape, 0.001);
        }

        public static TopoDS_Wire FixWireOrientation(TopoDS_Wire wire)
        {
            if (wire == null) return null;
            try
            {
                // The empty TopoDS_Face means the wire is fixed without a supporting surface, at
                // precision 1e-6.
                var ff = new ShapeFix_Wire(wire, new TopoDS_Face(), 1e-6);
                ff.FixReorder();
                ff.FixConnected();
                ff.FixClosed();
                ff.Perform();
                TopoDS_Wire fixedWire = ff.Wire();

                // Open wires have no meaningful signed area, so only closed wires are reoriented.
                if (!fixedWire.Closed()) return fixedWire;
                double area = CalculateWireArea(fixedWire);
                // A negative XY shoelace area means clockwise, so reversing makes closed wires
                // counterclockwise.
                if (area < 0) fixedWire.Reverse();
                return fixedWire;
            }
            catch { return wire; }
        }

        /// <summary>
        /// Takes each edge's start point in wire traversal order, projects it to XY and applies the
        /// shoelace formula. Curved edges therefore count only as chords between vertices. The
        /// square (0,0),(1,0),(1,1),(0,1) sums to 2 and gives +1.
        /// </summary>
        public static double CalculateWireArea(TopoDS_Wire wire)
        {
            double area = 0.0;
            var points = new List<Pnt2d>();
            var explorer = new BRepTools_WireExplorer(wire);
            while (explorer.More())
            {
                var curve = new BRepAdaptor_Curve(explorer.Current());
                bool reversed = explorer.Current().Orientation() == TopAbs_Orientation.TopAbs_REVERSED;
                // A reversed edge is traversed from its last parameter, so that end is its start
                // in the wire.
                Pnt p = curve.Value(reversed ? curve.LastParameter() : curve.FirstParameter());
                points.Add(new Pnt2d(p.X, p.Y));
                explorer.Next();
            }
            // A wire with fewer than three edges, such as one full circle, gives 0 and is never
            // reversed.
            if (points.Count < 3) return 0.0;

            for (int i = 0; i < points.Count; i++)
            {
                // The modulo closes the polygon from the last point back to the first.
                int next = (i + 1) % points.Count;
                area += points[i].X * points[next].Y;
                area -= points[next].X * points[i].Y;
            }
            return area / 2.0;
        }
    }
}
