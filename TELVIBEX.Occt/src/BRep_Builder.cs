/*
 * Exposes a native BRep_Builder as instance methods, each passing this wrapper's native pointer
 * and the native pointers of its shape arguments to a Module1 function. Doubles, bools and enum
 * values are passed through as given. The class keeps no state of its own beyond the pointer
 * inherited from TopoDS_Builder, so calls are independent of one another. Every method ends with
 * GC.KeepAlive(this) so the wrapper stays reachable until the native call has returned.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRep_Builder : TopoDS_Builder
    {
        /// <summary>
        /// Reinterprets the base class's stored pointer as a native BRep_Builder pointer; no type
        /// or null check is made here.
        /// </summary>
        internal global::BRep_Builder* NativeInstance { get => (global::BRep_Builder*)_NativeInstance; }
        
        public  void MakeFace(TopoDS_Face F)
        {
            Module1.qfi(this.NativeInstance, F.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public  void UpdateFace(TopoDS_Face F, double Tol)
        {
            Module1.akmp(this.NativeInstance, F.NativeInstance, Tol);
            GC.KeepAlive(this);
        }
        
        public  void NaturalRestriction(TopoDS_Face F, [MarshalAs(UnmanagedType.U1)] bool N)
        {
            Module1.akmo(this.NativeInstance, F.NativeInstance, N);
            GC.KeepAlive(this);
        }
        
        public  void MakeEdge(TopoDS_Edge E)
        {
            Module1.qfc(this.NativeInstance, E.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public  void UpdateEdge(TopoDS_Edge E, double Tol)
        {
            Module1.qfb(this.NativeInstance, E.NativeInstance, Tol);
            GC.KeepAlive(this);
        }
        
        public  void Continuity(TopoDS_Edge E, TopoDS_Face F1, TopoDS_Face F2, GeomAbs_Shape C)
        {
            // The managed GeomAbs_Shape is cast to the native enum by numeric value, so the two
            // enums must keep the same member values.
            Module1.akmn(this.NativeInstance, E.NativeInstance, F1.NativeInstance, F2.NativeInstance, (global::GeomAbs_Shape)(C));
            GC.KeepAlive(this);
        }
        
        public  void SameParameter(TopoDS_Edge E, [MarshalAs(UnmanagedType.U1)] bool S)
        {
            Module1.akmm(this.NativeInstance, E.NativeInstance, S);
            GC.KeepAlive(this);
        }
        
        public  void SameRange(TopoDS_Edge E, [MarshalAs(UnmanagedType.U1)] bool S)
        {
            Module1.akml(this.NativeInstance, E.NativeInstance, S);
            GC.KeepAlive(this);
        }
        
        public  void Degenerated(TopoDS_Edge E, [MarshalAs(UnmanagedType.U1)] bool D)
        {
            Module1.akmk(this.NativeInstance, E.NativeInstance, D);
            GC.KeepAlive(this);
        }
        
        public void Range(TopoDS_Edge E, TopoDS_Face F, double First, double Last)
        {
            Module1.qfa(this.NativeInstance, E.NativeInstance, F.NativeInstance, First, Last);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Same native call as the four-argument overload with Only3d fixed to false: Range(E, 0.0,
        /// 1.0) behaves exactly like Range(E, 0.0, 1.0, false).
        /// </summary>
        public void Range(TopoDS_Edge E, double First, double Last)
        {
            bool Only3d = false;
            Module1.qfa(this.NativeInstance, E.NativeInstance, First, Last, Only3d);
            GC.KeepAlive(this);
        }
        
        public void Range(TopoDS_Edge E, double First, double Last, [MarshalAs(UnmanagedType.U1)] bool Only3d)
        {
            Module1.qfa(this.NativeInstance, E.NativeInstance, First, Last, Only3d);
            GC.KeepAlive(this);
        }
        
        public void Transfert(TopoDS_Edge Ein, TopoDS_Edge Eout, TopoDS_Vertex Vin, TopoDS_Vertex Vout)
        {
            Module1.akmi(this.NativeInstance, Ein.NativeInstance, Eout.NativeInstance, Vin.NativeInstance, Vout.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Shares the name Module1.akmi with the four-argument overload; overload resolution picks
        /// the target by argument count, here only the two edges.
        /// </summary>
        public void Transfert(TopoDS_Edge Ein, TopoDS_Edge Eout)
        {
            Module1.akmi(this.NativeInstance, Ein.NativeInstance, Eout.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public  void MakeVertex(TopoDS_Vertex V)
        {
            Module1.qeu(this.NativeInstance, V.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public  void UpdateVertex(TopoDS_Vertex V, double Tol)
        {
            Module1.qet(this.NativeInstance, V.NativeInstance, Tol);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// The three UpdateVertex overloads all call Module1.qet and differ only in the extra
        /// arguments: none, a (U, V) pair with a face, or a single parameter with an edge.
        /// </summary>
        public  void UpdateVertex(TopoDS_Vertex Ve, double U, double V, TopoDS_Face F, double Tol)
        {
            Module1.qet(this.NativeInstance, Ve.NativeInstance, U, V, F.NativeInstance, Tol);
            GC.KeepAlive(this);
        }
        
        public  void UpdateVertex(TopoDS_Vertex V, double P, TopoDS_Edge E, double Tol)
        {
            Module1.qet(this.NativeInstance, V.NativeInstance, P, E.NativeInstance, Tol);
            GC.KeepAlive(this);
        }
    }
}
