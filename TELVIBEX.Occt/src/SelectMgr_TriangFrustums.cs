/*
 * Extends NCollection_BaseList for a native avi list, reading its size as an Int32 at byte offset
 * 16 and reversing it through Module1.aivh. Its nested Iterator wraps an avh pointer through
 * NativeListIteratorBase2.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;
using NativeTriangFrustums = global::avi;
using NativeTriangFrustumsIterator = global::avh;

public sealed unsafe class SelectMgr_TriangFrustums :
    NCollection_BaseList
{
    /// <summary>
    /// The new modifier hides the base property and returns the same stored pointer typed as avi.
    /// </summary>
    public new NativeTriangFrustums* NativeInstance 
    {
        get => (NativeTriangFrustums*)_NativeInstance;   
    }

    public System.Int32 Size()
    {
        System.Int32 __ret = (*(System.Int32*) ((System.Byte*) _NativeInstance + 16));
        GC.KeepAlive(this);
        return __ret;
    }

    public void Reverse()
    {
        Module1.aivh (_NativeInstance);
        GC.KeepAlive(this);
    }

    public sealed unsafe class Iterator : NativeListIteratorBase2
    {
        public Iterator(NativeTriangFrustumsIterator* nativeInstance, Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) 
        {
        }   

        public Iterator(NativeTriangFrustumsIterator* nativeInstance) : base(nativeInstance, true)
        {
        }   

        public NativeTriangFrustumsIterator* NativeInstance 
        {
            get => (NativeTriangFrustumsIterator*)_NativeInstance;   
        }
        
        public System.Boolean More()
        {
            // More tests the Int32 at the very start of the native iterator; nonzero means true.
            var __ret = (*(System.Int32*) _NativeInstance) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
