/*
 * Wraps a native datum as a Standard_Transient whose pointer is kept by the base class, and reads
 * its transformation form straight from native memory.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TopLoc_Datum3D : Standard_Transient
    {
        /// <summary>
        /// Takes the ref's address, so that storage must stay put while wrapped.
        /// </summary>
        internal TopLoc_Datum3D(ref global::TopLoc_Datum3D nativeInstance)
            : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
        {
        }

        internal TopLoc_Datum3D(global::TopLoc_Datum3D* nativeInstance)
            : base((global::Standard_Transient*)nativeInstance)
        {
        }

        internal global::TopLoc_Datum3D* NativeInstance
        {
            get { return (global::TopLoc_Datum3D*)_NativeInstance; }
        }

        public TrsfForm Form()
        {
            // The form is the int at byte offset 16, cast to TrsfForm without a range check.
            int form = *(int*)((nint)_NativeInstance + 16);
            GC.KeepAlive(this);
            return (TrsfForm)form;
        }

        internal static TopLoc_Datum3D CreateDowncasted(global::TopLoc_Datum3D* instance)
        {
            return new TopLoc_Datum3D(instance);
        }
    }
}
