using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TopTools_DataMapOfShapeBox : NativeBoxMapHandleBase
{
    public sealed class Iterator : NativeBoxMapIteratorHandleBase
    {
        public unsafe Iterator(ref NativeBoxMapHandle.Iterator nativeInstance) : base((NativeBoxMapHandle.Iterator*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        public unsafe Iterator(NativeBoxMapHandle.Iterator* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe NativeBoxMapHandle.Iterator* NativeInstance => (NativeBoxMapHandle.Iterator*)(_NativeInstance);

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

    public unsafe TopTools_DataMapOfShapeBox(ref NativeBoxMapHandle nativeInstance) : base((NativeBoxMapHandle*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
    {
    }

    public unsafe TopTools_DataMapOfShapeBox(NativeBoxMapHandle* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
    {
    }

    public unsafe NativeBoxMapHandle* NativeInstance => (NativeBoxMapHandle*)(_NativeInstance);

    public unsafe void Exchange(TopTools_DataMapOfShapeBox theOther)
    {
        Module1.kcf((global::NCollection_BaseMap*)(_NativeInstance), (global::NCollection_BaseMap*)(theOther._NativeInstance));
        GC.KeepAlive(this);
    }

    public unsafe TopTools_DataMapOfShapeBox Assign(TopTools_DataMapOfShapeBox theOther)
    {
        NativeBoxMapHandle* ptr = (NativeBoxMapHandle*)Module1.aipf((uint)32u);
        bool constructed = false;
        NativeBoxMapHandle* result;
        try
        {
            if (ptr != null)
            {
                result = Module1.agar(ptr);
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

        NativeBoxMapHandle* other = theOther._NativeInstance;
        NativeBoxMapHandle* assigned = Module1.agap(_NativeInstance, other);
        Module1.agap(result, assigned);
        GC.KeepAlive(this);
        return (result == null) ? null : new TopTools_DataMapOfShapeBox(result);
    }

    public unsafe void ReSize(int N)
    {
        Module1.agan(_NativeInstance, N);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Bind(TopoDS_Shape theKey, Bnd_Box theItem)
    {
        bool Return = Module1.agam(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return (byte)(Return ? 1 : 0) != 0;
    }

    public unsafe Bnd_Box Bound(TopoDS_Shape theKey, Bnd_Box theItem)
    {
        global::Bnd_Box* result = Module1.agal(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
        return (result == null) ? null : new Bnd_Box((global::Bnd_Box*)result);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool UnBind(TopoDS_Shape theKey)
    {
        bool Return = Module1.agaj(_NativeInstance, theKey.NativeInstance);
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
