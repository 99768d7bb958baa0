/*
 * Wraps a native filling builder. Three parameter groups, the constraint Add calls and the error
 * queries all pass the inherited pointer, cast to the filling type, to Module1. Each setter has
 * overloads that fill trailing arguments with fixed defaults. A short overload therefore sends
 * those defaults, not values set by an earlier call. Add overloads return the int that aloj
 * reports. The G0, G1 and G2 error queries each have an indexed and an unindexed form.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    public sealed unsafe class BRepOffsetAPI_MakeFilling : global::TELVIBEX.Occt.BRepBuilderAPI_MakeShape
    {
        /// <summary>
        /// Hides the base property with the inherited pointer read as the filling type; the methods
        /// below apply the same cast.
        /// </summary>
        public new global::BRepOffsetAPI_MakeFilling* NativeInstance
        {
            get
            {
                return ((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance));
            }
        }
        
        public void SetConstrParam()
        {
            // Defaults are 1E-05, 0.0001, 0.01 and 0.1, in the order Tol2d, Tol3d, TolAng,
            // TolCurv. For example, SetConstrParam(1E-06) sends 1E-06, 0.0001, 0.01 and 0.1.
            global::Module1.alon(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), 1E-05, 0.0001, 0.01, 0.1);
            GC.KeepAlive(this);
        }
        
        public void SetConstrParam(double Tol2d)
        {
            global::Module1.alon(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Tol2d, 0.0001, 0.01, 0.1);
            GC.KeepAlive(this);
        }
        
        public void SetConstrParam(double Tol2d, double Tol3d)
        {
            global::Module1.alon(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Tol2d, Tol3d, 0.01, 0.1);
            GC.KeepAlive(this);
        }
        
        public void SetConstrParam(double Tol2d, double Tol3d, double TolAng)
        {
            global::Module1.alon(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Tol2d, Tol3d, TolAng, 0.1);
            GC.KeepAlive(this);
        }
        
        public void SetConstrParam(double Tol2d, double Tol3d, double TolAng, double TolCurv)
        {
            global::Module1.alon(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Tol2d, Tol3d, TolAng, TolCurv);
            GC.KeepAlive(this);
        }
        
        public void SetResolParam()
        {
            // Defaults are Degree 3, NbPtsOnCur 15, NbIter 2 and Anisotropie false.
            // SetResolParam(4, 20) sends 4, 20, 2 and false.
            global::Module1.alom(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), 3, 15, 2, false);
            GC.KeepAlive(this);
        }
        
        public void SetResolParam(int Degree)
        {
            global::Module1.alom(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Degree, 15, 2, false);
            GC.KeepAlive(this);
        }
        
        public void SetResolParam(int Degree, int NbPtsOnCur)
        {
            global::Module1.alom(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Degree, NbPtsOnCur, 2, false);
            GC.KeepAlive(this);
        }
        
        public void SetResolParam(int Degree, int NbPtsOnCur, int NbIter)
        {
            // NbIter replaces only the third value; Anisotropie stays false unless the
            // five-argument form is used.
            global::Module1.alom(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Degree, NbPtsOnCur, NbIter, false);
            GC.KeepAlive(this);
        }
        
        public void SetResolParam(int Degree, int NbPtsOnCur, int NbIter, [MarshalAs(UnmanagedType.U1)] bool Anisotropie)
        {
            global::Module1.alom(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Degree, NbPtsOnCur, NbIter, Anisotropie);
            GC.KeepAlive(this);
        }
        
        public void SetApproxParam()
        {
            // Defaults are MaxDeg 8 and MaxSegments 9, so SetApproxParam(6) sends 6 and 9.
            global::Module1.alol(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), 8, 9);
            GC.KeepAlive(this);
        }
        
        public void SetApproxParam(int MaxDeg)
        {
            global::Module1.alol(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), MaxDeg, 9);
            GC.KeepAlive(this);
        }
        
        public void SetApproxParam(int MaxDeg, int MaxSegments)
        {
            global::Module1.alol(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), MaxDeg, MaxSegments);
            GC.KeepAlive(this);
        }
        
        public void LoadInitSurface(global::TELVIBEX.Occt.TopoDS_Face Surf)
        {
            // Only the face's native pointer is passed.
            global::Module1.alok(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Surf.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public int Add(double U, double V, global::TELVIBEX.Occt.TopoDS_Face Support, global::TELVIBEX.Occt.GeomAbs_Shape Order)
        {
            // The point constraint sends U, V, the support face and the order, cast by numeric
            // value to the native GeomAbs_Shape. The int from aloj is returned unchanged.
            int _retval = global::Module1.aloj(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), U, V, Support.NativeInstance, ((global::GeomAbs_Shape)(Order)));
            GC.KeepAlive(this);
            return _retval;
        }
        
        public int Add(global::TELVIBEX.Occt.TopoDS_Face Support, global::TELVIBEX.Occt.GeomAbs_Shape Order)
        {
            // Sends the support face and order without U and V, which selects a different aloj
            // overload.
            int _retval = global::Module1.aloj(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Support.NativeInstance, ((global::GeomAbs_Shape)(Order)));
            GC.KeepAlive(this);
            return _retval;
        }
        
        public int Add(global::TELVIBEX.Occt.TopoDS_Edge Constr, global::TELVIBEX.Occt.TopoDS_Face Support, global::TELVIBEX.Occt.GeomAbs_Shape Order)
        {
            // Omitting IsBound sends true, so this equals the four-argument form called with true.
            int _retval = global::Module1.aloj(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Constr.NativeInstance, Support.NativeInstance, ((global::GeomAbs_Shape)(Order)), true);
            GC.KeepAlive(this);
            return _retval;
        }
        
        public int Add(global::TELVIBEX.Occt.TopoDS_Edge Constr, global::TELVIBEX.Occt.TopoDS_Face Support, global::TELVIBEX.Occt.GeomAbs_Shape Order, [MarshalAs(UnmanagedType.U1)] bool IsBound)
        {
            int _retval = global::Module1.aloj(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Constr.NativeInstance, Support.NativeInstance, ((global::GeomAbs_Shape)(Order)), IsBound);
            GC.KeepAlive(this);
            return _retval;
        }
        
        public int Add(global::TELVIBEX.Occt.TopoDS_Edge Constr, global::TELVIBEX.Occt.GeomAbs_Shape Order)
        {
            // The edge-only forms send no support face; IsBound again defaults to true.
            int _retval = global::Module1.aloj(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Constr.NativeInstance, ((global::GeomAbs_Shape)(Order)), true);
            GC.KeepAlive(this);
            return _retval;
        }
        
        public int Add(global::TELVIBEX.Occt.TopoDS_Edge Constr, global::TELVIBEX.Occt.GeomAbs_Shape Order, [MarshalAs(UnmanagedType.U1)] bool IsBound)
        {
            int _retval = global::Module1.aloj(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Constr.NativeInstance, ((global::GeomAbs_Shape)(Order)), IsBound);
            GC.KeepAlive(this);
            return _retval;
        }
        
        public double G0Error(int Index)
        {
            // The indexed and unindexed forms reach different aloi overloads. Index is passed on
            // as given, so any range rule is enforced natively.
            double _retval = global::Module1.aloi(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Index);
            GC.KeepAlive(this);
            return _retval;
        }
        
        public double G0Error()
        {
            double _retval = global::Module1.aloi(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)));
            GC.KeepAlive(this);
            return _retval;
        }
        
        public double G1Error(int Index)
        {
            // Same pairing as G0Error, through aloh.
            double _retval = global::Module1.aloh(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Index);
            GC.KeepAlive(this);
            return _retval;
        }
        
        public double G1Error()
        {
            double _retval = global::Module1.aloh(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)));
            GC.KeepAlive(this);
            return _retval;
        }
        
        public double G2Error(int Index)
        {
            // Same pairing as G0Error, through alog.
            double _retval = global::Module1.alog(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)), Index);
            GC.KeepAlive(this);
            return _retval;
        }
        
        public double G2Error()
        {
            double _retval = global::Module1.alog(((global::BRepOffsetAPI_MakeFilling*)(_NativeInstance)));
            GC.KeepAlive(this);
            return _retval;
        }
    }
}
