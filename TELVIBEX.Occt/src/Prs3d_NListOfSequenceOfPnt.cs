using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;

namespace TELVIBEX.Occt {
    /// <summary>
    /// List of point sequences; Size and the iterator's More read native fields directly rather
    /// than calling native code.
    /// </summary>
    public sealed unsafe class Prs3d_NListOfSequenceOfPnt : NCollection_BaseList {
        /// <summary>
        /// Root iterator - allows to read list items in straight order<br/>
        /// </summary>
        public sealed unsafe class Iterator : NativeListIteratorBase3 {
            /// <summary>
            /// Borrows the native iterator; it is freed only when deleteOnFinalize is true.
            /// </summary>
            public Iterator(global::NativeSequencePntIterator* nativeInstance)
                : base(nativeInstance, false)
            {
            }
            
            public Iterator(global::NativeSequencePntIterator* nativeInstance, bool deleteOnFinalize)
                : base(nativeInstance, deleteOnFinalize)
            {
            }
            
            public global::NativeSequencePntIterator* NativeInstance
            {
                get
                {
                    return (global::NativeSequencePntIterator*)_NativeInstance;
                }
            }
            
            /// <summary>
            /// Returns true if iterator points to the valid object<br/>
            /// </summary>
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            public bool More()
            {
                global::NativeSequencePntIterator* __native = (global::NativeSequencePntIterator*)(_NativeInstance);
                {
                    // A null node marks the end of the list.
                    bool __ret = __native->myNode != null;
                    GC.KeepAlive(this);
                    return __ret;
                }
            }
        }
        
        public new global::NativeSequencePntList* NativeInstance
        {
            get
            {
                return (global::NativeSequencePntList*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// Returns the number of items in the list
        /// </summary>
        public int Size()
        {
            // Reads the stored count directly, without walking the list.
            int ret = ((global::NativeSequencePntList*)_NativeInstance)->mySize;
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Reverses order of elements in the list
        /// </summary>
        public void Reverse()
        {
            // Reverses the native list in place.
            Module1.aivh(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
