/*
 * Wraps a native draft-angle modifier. Each public method casts the inherited _NativeInstance
 * pointer to the draft type and passes it, with any arguments, to a Module1 entry point. The
 * managed side keeps no state besides that inherited pointer.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    public sealed unsafe class BRepOffsetAPI_DraftAngle : global::TELVIBEX.Occt.BRepBuilderAPI_ModifyShape
    {
        /// <summary>
        /// Hides the base property and returns the same pointer read as the draft type. The cast is
        /// unchecked, so the result is valid only if the base class's pointer is.
        /// </summary>
        public new global::BRepOffsetAPI_DraftAngle* NativeInstance
        {
            get
            {
                return ((global::BRepOffsetAPI_DraftAngle*)(_NativeInstance));
            }
        }
        
        public void Clear()
        {
            global::Module1.alpv(((global::BRepOffsetAPI_DraftAngle*)(_NativeInstance)));
            // Keeps the wrapper reachable until the native call returns, so garbage collection
            // cannot reclaim it while its pointer is in use. The other forwarding methods repeat
            // this call for the same reason.
            GC.KeepAlive(this);
        }
        
        public void Init(global::TELVIBEX.Occt.TopoDS_Shape S)
        {
            global::Module1.alpu(((global::BRepOffsetAPI_DraftAngle*)(_NativeInstance)), S.NativeInstance);
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddDone()
        {
            bool _retval = global::Module1.alps(((global::BRepOffsetAPI_DraftAngle*)(_NativeInstance)));
            GC.KeepAlive(this);
            return _retval;
        }
        
        public void Remove(global::TELVIBEX.Occt.TopoDS_Face F)
        {
            global::Module1.alpr(((global::BRepOffsetAPI_DraftAngle*)(_NativeInstance)), F.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public void CorrectWires()
        {
            global::Module1.alpn(((global::BRepOffsetAPI_DraftAngle*)(_NativeInstance)));
            GC.KeepAlive(this);
        }
    }
}
