/*
 * Wraps a native list of entity owners on top of NCollection_BaseList. Size reads the int at byte
 * offset 16, and Reverse hands the list to Module1.aivh. The nested Iterator's More is true while
 * the first int of the native iterator is non-zero. The iterator's ref constructor borrows a
 * caller-owned struct, and its pointer constructor passes ownership to NListIteratorNativeHandle.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using opencascade;


namespace TELVIBEX.Occt
{
    public sealed unsafe class AIS_NListOfEntityOwner : NCollection_BaseList
    {
        public sealed unsafe class Iterator : NListIteratorNativeHandle
        {
        
            public Iterator(ref NativeEntityOwnerListIterator instance) : base((NativeEntityOwnerListIterator*) Unsafe.AsPointer(ref instance), false) { }
            public Iterator(NativeEntityOwnerListIterator* instance) : base(instance, true) { }
            public NativeEntityOwnerListIterator* NativeInstance => _NativeInstance;

            [return : MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                var result = (* (int*)_NativeInstance == 0) ? 0 : 1;
                GC.KeepAlive(this);
                return result == 1  ;
            }
        }
    

        public NativeEntityOwnerList* NativeInstance => (NativeEntityOwnerList*) _NativeInstance;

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
