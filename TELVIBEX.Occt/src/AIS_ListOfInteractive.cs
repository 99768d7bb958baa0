/*
 * Wraps a native list through the NCollection_BaseList base. Size reads the int at byte offset 16
 * of the list, and Reverse passes the list to Module1.aivh. The nested Iterator's More tests the
 * first int of the native iterator, where zero means no more items. The iterator's ref constructor
 * borrows a caller-owned struct, while its pointer constructor hands ownership to
 * ListIteratorNativeHandle.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using opencascade;


namespace TELVIBEX.Occt
{
    public sealed unsafe class AIS_ListOfInteractive : NCollection_BaseList
    {
        public sealed unsafe class Iterator : ListIteratorNativeHandle
        {
        
            public Iterator(ref NativeListIterator instance) : base((NativeListIterator*) Unsafe.AsPointer(ref instance), false) { }
            public Iterator(NativeListIterator* instance) : base(instance, true) { }
            public NativeListIterator* NativeInstance => _NativeInstance;

            [return : MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                var result = (* (int*)_NativeInstance == 0) ? 0 : 1;
                GC.KeepAlive(this);
                return result == 1  ;
            }
        }
    

        public NativeInteractiveList* NativeInstance => (NativeInteractiveList*) _NativeInstance;

        public int Size()
        {
            var __ret = * (int*)((ulong)_NativeInstance + 16ul);;
            GC.KeepAlive(this);
            return __ret;
        }

        public void Reverse()
        {
            Module1.aivh(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
