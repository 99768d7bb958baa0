/*
 * Wraps a native vertex and reads or writes its myTolerance field directly; Tolerance(T)
 * overwrites it, while UpdateTolerance only ever increases it.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRep_TVertex : TopoDS_TVertex
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_TVertex(global::BRep_TVertex* nativeInstance) : base((global::TopoDS_TVertex*)nativeInstance)
        {
        }

        public global::BRep_TVertex* NativeInstance { get => (global::BRep_TVertex*)_NativeInstance; }
        
        public  void Tolerance(double T)
        {
            (*NativeInstance).myTolerance = T;
            GC.KeepAlive(this);
        }
        
        public  double Tolerance()
        {
            double result = (*NativeInstance).myTolerance;
            GC.KeepAlive(this);
            return result;
        }
        
        public  void UpdateTolerance(double T)
        {
            var __this = NativeInstance;
            // A stored 0.5 stays after UpdateTolerance(0.3) and becomes 0.8 after
            // UpdateTolerance(0.8). An equal value, or a NaN argument that fails the comparison,
            // leaves the field unchanged.
            if (T > (*__this).myTolerance)
            {
                (*__this).myTolerance = T;
            }
            GC.KeepAlive(this);
        }
        
        public static BRep_TVertex CreateDowncasted(global::BRep_TVertex* instance)
        {
            return new BRep_TVertex(instance);
        }
    }
}
