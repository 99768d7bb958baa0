/*
 * Mirrors the curve-representation list for point representations. Size is a direct read of the
 * native mySize field, and Reverse goes through the same Module1.aivh call. The nested Iterator's
 * More is true while the native myNode pointer is non-null.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class BRep_ListOfPointRepresentation : NCollection_BaseList
    {
        public global::BRep_ListOfPointRepresentation* NativeInstance { get => (global::BRep_ListOfPointRepresentation*)_NativeInstance; }
        
        public  int Size()
        {
            int result = (*NativeInstance).mySize;
            GC.KeepAlive(this);
            return result;
        }
        
        public  void Reverse()
        {
            Module1.aivh(_NativeInstance);
            GC.KeepAlive(this);
        }
        
        public sealed unsafe class Iterator : PointListIteratorBase
        {
            /// <summary>
            /// With delete-on-finalize false, Dispose or finalization of an Iterator only nulls its
            /// pointer and never hands the native iterator to Module1.delete.
            /// </summary>
            public Iterator(global::BRep_ListIteratorOfListOfPointRepresentation* nativeInstance) : base(nativeInstance, false)
            {
            }
            public global::BRep_ListIteratorOfListOfPointRepresentation* NativeInstance { get => _NativeInstance; }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public  bool More()
            {
                bool result = (*NativeInstance).myNode != null;
                GC.KeepAlive(this);
                return result;
            }
            
        }
    }
}
