/*
 * Wraps a native Standard_MMgrRoot pointer, relying on NativeHandle10 for lifetime, equality and
 * hashing.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public unsafe class Standard_MMgrRoot : NativeHandle10
    {
        
        public Standard_MMgrRoot()
            : base(InitMode.Uninitialized)
        {
            bool __dummy = false;
            try
            {
                // Always throws. Because __dummy stays false, the finally block disposes first;
                // the pointer is still null, so nothing is freed. A wrapper can therefore only be
                // made from an existing native object.
                throw new NotImplementedException("Native class is abstract");
            }
            finally
            {
                if (!__dummy)
                {
                    Dispose(true);
                }
            }
        }
        
        /// <summary>
        /// Borrows the referenced object: disposal clears the pointer but does not delete it.
        /// </summary>
        public Standard_MMgrRoot(ref global::Standard_MMgrRoot nativeInstance) :
            base((global::Standard_MMgrRoot*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Owns the pointer: disposal or finalization deletes it.
        /// </summary>
        public Standard_MMgrRoot(global::Standard_MMgrRoot* nativeInstance) :
            base(nativeInstance, true)
        {
        }
        
        public unsafe global::Standard_MMgrRoot* NativeInstance
        {
            get { unsafe { return (global::Standard_MMgrRoot*)_NativeInstance; } }
        }
    }
}
