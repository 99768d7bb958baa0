using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed class TopTools_SequenceOfShape : ShapeBaseMapHandle, ITopoDSShapeList
{
    /// <summary>
    /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
    /// range check is made.
    /// The item is copied into a new native block of its own, so the wrapper does not point into
    /// this collection.
    /// </summary>
    public unsafe TopoDS_Shape Value(int theIndex)
    {
        byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
        var __copy = (global::TopoDS_Shape*)Module1.@new(12u);
        Buffer.MemoryCopy(__item, __copy, 12, 12);
        GC.KeepAlive(this);
        return new TopoDS_Shape(__copy);
    }

    public sealed class Iterator : ShapeBaseMapIteratorHandle
    {
        public unsafe Iterator(ref NativeShapeSequence.Iterator nativeInstance) : base((NativeShapeSequence.Iterator*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        public unsafe Iterator(NativeShapeSequence.Iterator* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe NativeShapeSequence.Iterator* NativeInstance => (NativeShapeSequence.Iterator*)(_NativeInstance);

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool More()
        {
            bool Return = ((int*)this._NativeInstance)[0] != 0;
            GC.KeepAlive(this);
            return (byte)(Return ? 1 : 0) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEqual(TopTools_SequenceOfShape.Iterator theOther)
        {
            bool Return = ((int*)this._NativeInstance)[0] == ((int*)theOther._NativeInstance)[0];
            GC.KeepAlive(this);
            return (byte)(Return ? 1 : 0) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if ((object)this == obj)
            {
                return true;
            }

            if (null == (object)obj)
            {
                GC.KeepAlive(this);
                return false;
            }

            Type type = typeof(TopTools_SequenceOfShape.Iterator);
            Type type2 = obj.GetType();
            if (!type.Equals(type2) && !type2.IsSubclassOf(type))
            {
                GC.KeepAlive(this);
                return false;
            }

            TopTools_SequenceOfShape.Iterator other = (TopTools_SequenceOfShape.Iterator)obj;
            bool Return = ((int*)this._NativeInstance)[0] == ((int*)other._NativeInstance)[0];
            GC.KeepAlive(this);
            return (byte)(Return ? 1 : 0) != 0;
        }
    }

    public unsafe TopTools_SequenceOfShape(ref NativeShapeSequence nativeInstance) : base((NativeShapeSequence*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
    {
    }

    public unsafe TopTools_SequenceOfShape(NativeShapeSequence* nativeInstance) : base(nativeInstance, deleteOnFinalize: true)
    {
    }

    public unsafe NativeShapeSequence* NativeInstance => (NativeShapeSequence*)(_NativeInstance);

    public unsafe int Size()
    {
        int Return = ((int*)this._NativeInstance)[6];
        GC.KeepAlive(this);
        return Return;
    }

    public unsafe int Length()
    {
        int Return = ((int*)this._NativeInstance)[6];
        GC.KeepAlive(this);
        return Return;
    }

    public int Lower()
    {
        GC.KeepAlive(this);
        return 1;
    }

    public unsafe int Upper()
    {
        int Return = ((int*)this._NativeInstance)[6];
        GC.KeepAlive(this);
        return Return;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        bool Return = ((int*)this._NativeInstance)[6] == 0;
        GC.KeepAlive(this);
        return (byte)(Return ? 1 : 0) != 0;
    }

    public unsafe void Reverse()
    {
        Module1.aivi((global::NCollection_BaseSequence*)(_NativeInstance));
        GC.KeepAlive(this);
    }

    public unsafe void Exchange(int I, int J)
    {
        Module1.aivj((global::NCollection_BaseSequence*)(_NativeInstance), (int)I, (int)J);
        GC.KeepAlive(this);
    }

    public unsafe void Append(TopoDS_Shape theItem)
    {
        Module1.agmn(_NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Prepend(TopoDS_Shape theItem)
    {
        Module1.agbq(_NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void InsertBefore(int theIndex, TopoDS_Shape theItem)
    {
        global::TopoDS_Shape* theItem2 = theItem.NativeInstance;
        Module1.agbo(_NativeInstance, (int)(theIndex - 1), theItem2);
        GC.KeepAlive(this);
    }

    public unsafe void InsertAfter(TopTools_SequenceOfShape.Iterator thePosition, TopoDS_Shape theItem)
    {
        Module1.agbo(_NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Split(int theIndex, TopTools_SequenceOfShape theSeq)
    {
        NativeShapeSequence* seq = theSeq._NativeInstance;
        NativeShapeSequence* ptr = _NativeInstance;
        Module1.llg(seq, (opencascade.NativeSequenceHeader*)((byte*)ptr + 4));
        Module1.aivn((global::NCollection_BaseSequence*)(ptr), (int)(theIndex), (global::NCollection_BaseSequence*)(seq));
        GC.KeepAlive(this);
    }

    public unsafe void SetValue(int theIndex, TopoDS_Shape theItem)
    {
        global::TopoDS_Shape* ptr = theItem.NativeInstance;
        Module1.auhu(Module1.arok(_NativeInstance, theIndex), ptr);
        GC.KeepAlive(this);
    }

    public unsafe IEnumerator<TopoDS_Shape> GetEnumerator()
    {
        int start = 1;
        GC.KeepAlive(this);
        int end = ((int*)this._NativeInstance)[6];
        GC.KeepAlive(this);
        return new ShapeEnumerator(this, start, end);
    }

    public unsafe IEnumerator GetEnumerator2()
    {
        int start = 1;
        GC.KeepAlive(this);
        int end = ((int*)this._NativeInstance)[6];
        GC.KeepAlive(this);
        return new ShapeEnumerator(this, start, end);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator2();
    }
}
