using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class BRep_Tool
    {
        /// <summary>
        /// The 3D curve of the edge E with its range in First and Last; null when E has none.
        /// </summary>
        public static Geom_Curve Curve(TopoDS_Edge E, ref double First, ref double Last)
        {
            void* curve = Module1.Edge_Curve((global::TopoDS_Shape*)E.NativeInstance, out First, out Last);
            GC.KeepAlive(E);
            return Geom_Curve.Wrap(curve);
        }
    }
}
