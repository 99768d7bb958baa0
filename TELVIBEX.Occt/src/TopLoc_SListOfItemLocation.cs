/*
 * Wraps a native list of item locations whose first word is zero when the list is empty. List
 * changes go through Module1 routines, chiefly Module1.aipz, which assigns one list into another;
 * ToTail and Next run the same aipt-then-aipz pair.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class TopLoc_SListOfItemLocation : SListOfItemLocationBase
    {
        public TopLoc_SListOfItemLocation(ref global::TopLoc_SListOfItemLocation nativeInstance)
            : base((global::TopLoc_SListOfItemLocation*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public TopLoc_SListOfItemLocation(global::TopLoc_SListOfItemLocation* nativeInstance)
            : base(nativeInstance, true)
        {
        }

        public global::TopLoc_SListOfItemLocation* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public TopLoc_SListOfItemLocation Assign(TopLoc_SListOfItemLocation Other)
        {
            // Builds an empty 4-byte list, assigns Other into this list, then assigns that result
            // into the new one, so this list changes as well; the returned wrapper owns the copy,
            // or is null when allocation fails.
            global::TopLoc_SListOfItemLocation* copy = (global::TopLoc_SListOfItemLocation*)Module1.aipf(4u);
            if (copy != null)
            {
                *(int*)copy = 0;
            }

            global::TopLoc_SListOfItemLocation* assigned = Module1.aipz(_NativeInstance, Other._NativeInstance);
            Module1.aipz(copy, assigned);
            GC.KeepAlive(this);
            return copy == null ? null : new TopLoc_SListOfItemLocation(copy);
        }

        public bool IsEmpty()
        {
            bool empty = *(int*)_NativeInstance == 0;
            GC.KeepAlive(this);
            return empty;
        }

        public void Clear()
        {
            Module1.jwg((opencascade.NativeList*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public void ToTail()
        {
            global::TopLoc_SListOfItemLocation* list = _NativeInstance;
            // Replaces this list, in place on the same native object, with the list Module1.aipt
            // returns for it.
            Module1.aipz(list, Module1.aipt(list));
            GC.KeepAlive(this);
        }

        public bool More()
        {
            bool more = Module1.kak(_NativeInstance);
            GC.KeepAlive(this);
            return more;
        }

        public void Next()
        {
            global::TopLoc_SListOfItemLocation* list = _NativeInstance;
            Module1.aipz(list, Module1.aipt(list));
            GC.KeepAlive(this);
        }
    }
}
