/*
 * Wraps a native list node as a Standard_Transient and hands out a copy of the list kept at byte
 * offset 8 of the node.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class TopLoc_SListNodeOfItemLocation : Standard_Transient
    {
        public TopLoc_SListNodeOfItemLocation(ref global::TopLoc_SListNodeOfItemLocation nativeInstance)
            : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
        {
        }

        public TopLoc_SListNodeOfItemLocation(global::TopLoc_SListNodeOfItemLocation* nativeInstance)
            : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public global::TopLoc_SListNodeOfItemLocation* NativeInstance
        {
            get { return (global::TopLoc_SListNodeOfItemLocation*)_NativeInstance; }
        }

        public TopLoc_SListOfItemLocation Tail()
        {
            // Allocates 4 bytes and zeroes its one word, an empty list by the same zero test
            // IsEmpty uses; Module1.aipz then assigns the list at offset 8 of the node into it.
            // The result owns that block, or is null when allocation returned nothing.
            global::TopLoc_SListOfItemLocation* tail = (global::TopLoc_SListOfItemLocation*)Module1.aipf(4u);
            if (tail != null)
            {
                *(int*)tail = 0;
            }

            Module1.aipz(tail, (global::TopLoc_SListOfItemLocation*)((nint)_NativeInstance + 8));
            GC.KeepAlive(this);
            return tail == null ? null : new TopLoc_SListOfItemLocation(tail);
        }

        public static TopLoc_SListNodeOfItemLocation CreateDowncasted(global::TopLoc_SListNodeOfItemLocation* instance)
        {
            return new TopLoc_SListNodeOfItemLocation(instance);
        }
    }
}
