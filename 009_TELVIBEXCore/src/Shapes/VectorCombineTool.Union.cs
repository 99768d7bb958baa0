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
    }
}
