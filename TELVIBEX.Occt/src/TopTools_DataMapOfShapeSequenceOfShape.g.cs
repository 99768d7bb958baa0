using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TopTools_DataMapOfShapeSequenceOfShape : NativeSequenceMapHandleBase
{
    public sealed class Iterator : NativeSequenceMapIteratorHandleBase
    {
        public unsafe Iterator(ref NativeSequenceMapHandle.Iterator nativeInstance) : base((NativeSequenceMapHandle.Iterator*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        public unsafe Iterator(NativeSequenceMapHandle.Iterator* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe NativeSequenceMapHandle.Iterator* NativeInstance => (NativeSequenceMapHandle.Iterator*)(_NativeInstance);

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool More()
        {
            bool Return = ((int*)this._NativeInstance)[3] != 0;
            GC.KeepAlive(this);
            return (byte)(Return ? 1 : 0) != 0;
        }

        public unsafe void Next()
        {
            Module1.kcq((global::NCollection_BaseMap.Iterator*)(_NativeInstance));
            GC.KeepAlive(this);
        }
    }

    public unsafe TopTools_DataMapOfShapeSequenceOfShape(ref NativeSequenceMapHandle nativeInstance) : base((NativeSequenceMapHandle*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
    {
    }

    public unsafe TopTools_DataMapOfShapeSequenceOfShape(NativeSequenceMapHandle* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
    {
    }

    public unsafe NativeSequenceMapHandle* NativeInstance => (NativeSequenceMapHandle*)(_NativeInstance);

    public unsafe void Exchange(TopTools_DataMapOfShapeSequenceOfShape theOther)
    {
        Module1.kcf((global::NCollection_BaseMap*)(_NativeInstance), (global::NCollection_BaseMap*)(theOther._NativeInstance));
        GC.KeepAlive(this);
    }

    public unsafe TopTools_DataMapOfShapeSequenceOfShape Assign(TopTools_DataMapOfShapeSequenceOfShape theOther)
    {
        NativeSequenceMapHandle* ptr = (NativeSequenceMapHandle*)Module1.aipf((uint)32u);
        bool constructed = false;
        NativeSequenceMapHandle* result;
        try
        {
            if (ptr != null)
            {
                result = Module1.agbl(ptr);
            }
            else
            {
                result = null;
            }

            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&Module1.kgk), (void*)ptr);
            }
        }

        NativeSequenceMapHandle* other = theOther._NativeInstance;
        NativeSequenceMapHandle* assigned = Module1.agbj(_NativeInstance, other);
        Module1.agbj(result, assigned);
        GC.KeepAlive(this);
        return (result == null) ? null : new TopTools_DataMapOfShapeSequenceOfShape(result);
    }

    public unsafe void ReSize(int N)
    {
        Module1.agbh(_NativeInstance, N);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Bind(TopoDS_Shape theKey, TopTools_SequenceOfShape theItem)
    {
        bool Return = Module1.agbg(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return (byte)(Return ? 1 : 0) != 0;
    }

    public unsafe TopTools_SequenceOfShape Bound(TopoDS_Shape theKey, TopTools_SequenceOfShape theItem)
    {
        NativeShapeSequence* result = Module1.agbf(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return (result == null) ? null : new TopTools_SequenceOfShape(result);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool UnBind(TopoDS_Shape theKey)
    {
        bool Return = Module1.agbd(_NativeInstance, theKey.NativeInstance);
        GC.KeepAlive(this);
        return (byte)(Return ? 1 : 0) != 0;
    }

    public unsafe int Size()
    {
        int Return = ((int*)this._NativeInstance)[5];
        GC.KeepAlive(this);
        return Return;
    }
}
