using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TopTools_DataMapOfShapeShape : NativeShapeMapHandleBase
{
    public sealed class Iterator : NativeShapeMapIteratorHandleBase
    {
        public unsafe Iterator(ref AncestorsLinkage.Iterator nativeInstance) : base((AncestorsLinkage.Iterator*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        public unsafe Iterator(AncestorsLinkage.Iterator* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe AncestorsLinkage.Iterator* NativeInstance => (AncestorsLinkage.Iterator*)(_NativeInstance);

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

    public unsafe TopTools_DataMapOfShapeShape(ref AncestorsLinkage nativeInstance) : base((AncestorsLinkage*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
    {
    }

    public unsafe TopTools_DataMapOfShapeShape(AncestorsLinkage* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
    {
    }

    public unsafe AncestorsLinkage* NativeInstance => (AncestorsLinkage*)(_NativeInstance);

    public unsafe void Exchange(TopTools_DataMapOfShapeShape theOther)
    {
        Module1.kcf((global::NCollection_BaseMap*)(_NativeInstance), (global::NCollection_BaseMap*)(theOther._NativeInstance));
        GC.KeepAlive(this);
    }

    public unsafe TopTools_DataMapOfShapeShape Assign(TopTools_DataMapOfShapeShape theOther)
    {
        AncestorsLinkage* ptr = (AncestorsLinkage*)Module1.aipf((uint)32u);
        bool constructed = false;
        AncestorsLinkage* result;
        try
        {
            if (ptr != null)
            {
                result = Module1.kpv(ptr);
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

        AncestorsLinkage* other = theOther._NativeInstance;
        AncestorsLinkage* assigned = Module1.kyq(_NativeInstance, other);
        Module1.kyq(result, assigned);
        GC.KeepAlive(this);
        return (result == null) ? null : new TopTools_DataMapOfShapeShape(result);
    }

    public unsafe void ReSize(int N)
    {
        Module1.kyp(_NativeInstance, N);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Bind(TopoDS_Shape theKey, TopoDS_Shape theItem)
    {
        bool Return = Module1.kyo(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return (byte)(Return ? 1 : 0) != 0;
    }

    public unsafe TopoDS_Shape Bound(TopoDS_Shape theKey, TopoDS_Shape theItem)
    {
        global::TopoDS_Shape* result = Module1.agav(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return (result == null) ? null : new TopoDS_Shape((global::TopoDS_Shape*)result);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool UnBind(TopoDS_Shape theKey)
    {
        bool Return = Module1.agau(_NativeInstance, theKey.NativeInstance);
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
