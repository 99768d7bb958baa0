/*
 * Wraps a native list of curve representations. Size reads the mySize field directly from the
 * native struct, and Reverse passes the inherited pointer to Module1.aivh. The nested Iterator
 * reports More as true while its native myNode pointer is non-null.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class BRep_ListOfCurveRepresentation : NCollection_BaseList
    {
        public global::BRep_ListOfCurveRepresentation* NativeInstance { get => (global::BRep_ListOfCurveRepresentation*)_NativeInstance; }
        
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
        
        public sealed unsafe class Iterator : CurveListIteratorBase
        {
            /// <summary>
            /// Passes false for delete-on-finalize, so disposing an Iterator clears its pointer
            /// without calling Module1.delete.
            /// </summary>
            public Iterator(global::BRep_ListIteratorOfListOfCurveRepresentation* nativeInstance) : base(nativeInstance, false)
            {
            }
            public global::BRep_ListIteratorOfListOfCurveRepresentation* NativeInstance { get => _NativeInstance; }
            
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
