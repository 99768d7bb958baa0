/*
 * Wraps a native planar offset builder. Init overloads come in two sets, with or without a spine
 * face, and all reach aloe, with GeomAbs_Arc and false filled in where omitted. AddWire passes a
 * wire to aloc, and Perform passes an offset and an altitude to alob. Every call casts the base
 * class's pointer to the offset type.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    public sealed unsafe class BRepOffsetAPI_MakeOffset : global::TELVIBEX.Occt.BRepBuilderAPI_MakeShape
    {
        public new global::BRepOffsetAPI_MakeOffset* NativeInstance
        {
            get
            {
                return ((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance));
            }
        }
        
        public void Init()
        {
            // Defaults are GeomAbs_Arc for the join and false for IsOpenResult; Init(join) sends
            // the join and false.
            global::Module1.aloe(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), global::GeomAbs_JoinType.GeomAbs_Arc, false);
            GC.KeepAlive(this);
        }
        
        public void Init(global::TELVIBEX.Occt.GeomAbs_JoinType Join)
        {
            global::Module1.aloe(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), ((global::GeomAbs_JoinType)(Join)), false);
            GC.KeepAlive(this);
        }
        
        public void Init(global::TELVIBEX.Occt.GeomAbs_JoinType Join, [MarshalAs(UnmanagedType.U1)] bool IsOpenResult)
        {
            global::Module1.aloe(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), ((global::GeomAbs_JoinType)(Join)), IsOpenResult);
            GC.KeepAlive(this);
        }
        
        public void Init(global::TELVIBEX.Occt.TopoDS_Face Spine)
        {
            // The face forms send the spine pointer first, followed by the same two defaults where
            // omitted.
            global::Module1.aloe(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), Spine.NativeInstance, global::GeomAbs_JoinType.GeomAbs_Arc, false);
            GC.KeepAlive(this);
        }
        
        public void Init(global::TELVIBEX.Occt.TopoDS_Face Spine, global::TELVIBEX.Occt.GeomAbs_JoinType Join)
        {
            global::Module1.aloe(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), Spine.NativeInstance, ((global::GeomAbs_JoinType)(Join)), false);
            GC.KeepAlive(this);
        }
        
        public void Init(global::TELVIBEX.Occt.TopoDS_Face Spine, global::TELVIBEX.Occt.GeomAbs_JoinType Join, [MarshalAs(UnmanagedType.U1)] bool IsOpenResult)
        {
            global::Module1.aloe(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), Spine.NativeInstance, ((global::GeomAbs_JoinType)(Join)), IsOpenResult);
            GC.KeepAlive(this);
        }
        
        public void SetApprox([MarshalAs(UnmanagedType.U1)] bool ToApprox)
        {
            // ToApprox is forwarded as a one-byte boolean.
            global::Module1.alod(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), ToApprox);
            GC.KeepAlive(this);
        }
        
        public void AddWire(global::TELVIBEX.Occt.TopoDS_Wire Spine)
        {
            // Only the wire's native pointer is sent.
            global::Module1.aloc(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), Spine.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public void Perform(double Offset)
        {
            // Omitting Alt sends 0, so Perform(2.5) equals Perform(2.5, 0).
            global::Module1.alob(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), Offset, 0);
            GC.KeepAlive(this);
        }
        
        public void Perform(double Offset, double Alt)
        {
            global::Module1.alob(((global::BRepOffsetAPI_MakeOffset*)(_NativeInstance)), Offset, Alt);
            GC.KeepAlive(this);
        }
    }
}
