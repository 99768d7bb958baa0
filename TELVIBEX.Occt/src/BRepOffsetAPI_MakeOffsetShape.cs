/*
 * Wraps a native offset-shape builder with two ways to run: PerformBySimple through alny and
 * PerformByJoin through alnx. GetJoinType reads the join back through alnw. Unlike its sibling
 * wrappers, this class is not sealed.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    public unsafe class BRepOffsetAPI_MakeOffsetShape : global::TELVIBEX.Occt.BRepBuilderAPI_MakeShape
    {
        public enum OffsetAlgo_Type
        {
            
            NONE = 0,
            
            JOIN = 1,
            
            SIMPLE = 2,
        }
        
        public new global::BRepOffsetAPI_MakeOffsetShape* NativeInstance
        {
            get
            {
                return ((global::BRepOffsetAPI_MakeOffsetShape*)(_NativeInstance));
            }
        }
        
        public void PerformBySimple(global::TELVIBEX.Occt.TopoDS_Shape theS, double theOffsetValue)
        {
            global::Module1.alny(((global::BRepOffsetAPI_MakeOffsetShape*)(_NativeInstance)), theS.NativeInstance, theOffsetValue);
            GC.KeepAlive(this);
        }
        
        public void PerformByJoin(global::TELVIBEX.Occt.TopoDS_Shape S, double Offset, double Tol, global::TELVIBEX.Occt.BRepOffset_Mode Mode, [MarshalAs(UnmanagedType.U1)] bool Intersection, [MarshalAs(UnmanagedType.U1)] bool SelfInter, global::TELVIBEX.Occt.GeomAbs_JoinType Join, [MarshalAs(UnmanagedType.U1)] bool RemoveIntEdges, Message_ProgressRange theRange)
        {
            // Each managed enum is cast by numeric value to its native counterpart, and theRange
            // is passed as its native pointer. All arguments are sent as given, with no defaults.
            global::Module1.alnx(((global::BRepOffsetAPI_MakeOffsetShape*)(_NativeInstance)), S.NativeInstance, Offset, Tol, ((global::BRepOffset_Mode)(Mode)), Intersection, SelfInter, ((global::GeomAbs_JoinType)(Join)), RemoveIntEdges, theRange.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public global::TELVIBEX.Occt.GeomAbs_JoinType GetJoinType()
        {
            // The native result is cast back to the managed enum by number, so a value with no
            // matching managed member still arrives as a bare number.
            global::TELVIBEX.Occt.GeomAbs_JoinType _retval = ((global::TELVIBEX.Occt.GeomAbs_JoinType)(global::Module1.alnw(((global::BRepOffsetAPI_MakeOffsetShape*)(_NativeInstance)))));
            GC.KeepAlive(this);
            return _retval;
        }
    }
}
