/*
 * Wraps a native location-set pointer without taking ownership, since the constructor passes
 * false. Clear, Add and Index are each forwarded to a Module1 routine and followed by
 * GC.KeepAlive(this).
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public sealed class TopTools_LocationSet : NativeHandle11
    {
        public unsafe TopTools_LocationSet(global::TopTools_LocationSet* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe new global::TopTools_LocationSet* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe void Clear()
        {
            Module1.arra(_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// L must not be null, because its NativeInstance is read before the call; the int from
        /// Module1.arqz is returned unchanged.
        /// </summary>
        public unsafe int Add(TopLoc_Location L)
        {
            int i = Module1.arqz(_NativeInstance, L.NativeInstance);
            GC.KeepAlive(this);
            return i;
        }

        public unsafe int Index(TopLoc_Location L)
        {
            int i = Module1.arqx(_NativeInstance, L.NativeInstance);
            GC.KeepAlive(this);
            return i;
        }
    }
}
