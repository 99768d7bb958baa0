/*
 * Wraps a native shape set as a borrowed view, because the constructor passes false, so disposing
 * the wrapper leaves the native set alive. Each method forwards its arguments to one native call
 * on the stored pointer. GC.KeepAlive then keeps the wrapper reachable until that call has
 * returned. Add and Index hand over the shape's native pointer and return the integer the native
 * call gives back.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe class TopTools_ShapeSet : NativeShapeSetBase
    {
        public unsafe TopTools_ShapeSet(global::TopTools_ShapeSet* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe new global::TopTools_ShapeSet* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public void SetFormatNb(int theFormatNb)
        {
            // theFormatNb is passed through unchecked.
            Module1.arqp(_NativeInstance, theFormatNb);
            GC.KeepAlive(this);
        }

        public int FormatNb()
        {
            int i = Module1.arqo(_NativeInstance);
            GC.KeepAlive(this);
            return i;
        }

        public int Add(TopoDS_Shape S)
        {
            // S must not be null, because S.NativeInstance is read before the native call.
            int i = Module1.arqn(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
            return i;
        }

        public int Index(TopoDS_Shape S)
        {
            int i = Module1.arql(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
            return i;
        }

        /// <summary>
        /// Returns a wrapper over this shape set's own location set that does not own it, so
        /// disposing the result never frees it.
        /// </summary>
        public TopTools_LocationSet ChangeLocations()
        {
            global::TopTools_LocationSet* value = Module1.arqj(_NativeInstance);
            GC.KeepAlive(this);
            // A null pointer from the native call gives null instead of a wrapper around nothing.
            return value != null ? new TopTools_LocationSet(value) : null;
        }

        public void DumpExtent(TCollection_AsciiString S)
        {
            Module1.arqi(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe int NbShapes()
        {
            int i = Module1.arqf(_NativeInstance);
            GC.KeepAlive(this);
            return i;
        }
    }
}
