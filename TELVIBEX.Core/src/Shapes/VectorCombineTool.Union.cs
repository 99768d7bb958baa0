using System;
using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    public static partial class VectorCombineTool
    {
        /// <summary>
        /// The union of planar faces by the kernel's Boolean fuse, one face after the other. Null
        /// when there is nothing to fuse or a fuse fails (the failure is logged).
        /// </summary>
        private static TopoDS_Shape ExecuteOcctUnion(List<TopoDS_Face> faces, Action<string> errorLogger)
        {
            if (faces == null || faces.Count == 0)
                return null;
            TopoDS_Shape result = faces[0];
            for (int i = 1; i < faces.Count; i++)
            {
                var fuse = new BRepAlgoAPI_Fuse(result, faces[i]);
                if (!fuse.IsDone())
                {
                    errorLogger?.Invoke($"Union failed at face {i + 1} of {faces.Count}.");
                    return null;
                }
                result = fuse.Shape();
            }
            return result;
        }

        /// <summary>
        /// The region common to every operand: each operand's faces are fused first, then the
        /// operands are intersected one after the other by the kernel's Boolean common. Null when
        /// an operand is empty or a Boolean fails (logged).
        /// </summary>
        private static TopoDS_Shape ExecuteOcctIntersect(List<List<TopoDS_Face>> facesByOperand, Action<string> errorLogger)
        {
            if (facesByOperand == null || facesByOperand.Count == 0)
                return null;
            TopoDS_Shape result = ExecuteOcctUnion(facesByOperand[0], errorLogger);
            for (int i = 1; i < facesByOperand.Count && result != null; i++)
            {
                var operand = ExecuteOcctUnion(facesByOperand[i], errorLogger);
                if (operand == null)
                    return null;
                var common = new BRepAlgoAPI_Common(result, operand);
                if (!common.IsDone())
                {
                    errorLogger?.Invoke($"Intersection failed at operand {i + 1} of {facesByOperand.Count}.");
                    return null;
                }
                result = common.Shape();
            }
            return result;
        }

        /// <summary>
        /// The faces of <paramref name="faces"/> less every face of <paramref name="subtracted"/>,
        /// by the kernel's Boolean cut of the two fused sets. Nothing to subtract gives the fused
        /// faces themselves; null when there is nothing to cut from or the cut fails (logged).
        /// </summary>
        private static TopoDS_Shape ExecuteOcctDifference(List<TopoDS_Face> faces, List<TopoDS_Face> subtracted, Action<string> errorLogger)
        {
            TopoDS_Shape result = ExecuteOcctUnion(faces, errorLogger);
            if (result == null || subtracted == null || subtracted.Count == 0)
                return result;
            TopoDS_Shape tool = ExecuteOcctUnion(subtracted, errorLogger);
            if (tool == null)
                return null;
            var cut = new BRepAlgoAPI_Cut(result, tool);
            if (!cut.IsDone())
            {
                errorLogger?.Invoke("Difference failed.");
                return null;
            }
            return cut.Shape();
        }
    }
}
