/*
 * Wraps a native BRepExtrema_VertexInspector. SetTol and IsNeedAdd write and read its fields
 * directly at fixed byte offsets. Inspect hands a target index to Module1.akwb and converts the
 * returned native action to the managed enum by value.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe sealed class BRepExtrema_VertexInspector : NativeVertexInspectorBase
    {
        public BRepExtrema_VertexInspector(ref global::BRepExtrema_VertexInspector nativeInstance) : base((global::BRepExtrema_VertexInspector*)Unsafe.AsPointer(ref nativeInstance), false)
        {
            return;
        }

        public BRepExtrema_VertexInspector(global::BRepExtrema_VertexInspector* nativeInstance) : base(nativeInstance, true)
        {
            return;
        }

        public global::BRepExtrema_VertexInspector* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public void SetTol(Double theTol)
        {
            *(Double*)_NativeInstance = theTol;
            GC.KeepAlive((Object)this);
            return;
        }

        public Boolean IsNeedAdd()
        {
            Boolean result;
            // Any nonzero byte at offset 8 reads as true.
            result = *(Byte*)((IntPtr)_NativeInstance + 8) != 0;
            GC.KeepAlive((Object)this);
            return result;
        }

        public NCollection_CellFilter_Action Inspect(Int32 theTarget)
        {
            global::NCollection_CellFilter_Action result;
            result = Module1.akwb(_NativeInstance, theTarget);
            GC.KeepAlive((Object)this);
            // The native action is converted by numeric value, so both enums must share the same
            // underlying values.
            return ((NCollection_CellFilter_Action)result);
        }
    }
}
