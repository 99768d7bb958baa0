/*
 * Wraps a native sequence of shader attributes. Its length is read from the int 24 bytes into the
 * native object, and its indices run from 1 to that length. Item reads, Reverse, Exchange and
 * Split call native functions, and the reorder operations treat the list pointer as a base
 * sequence. Enumeration walks 1..length by calling back into this wrapper. The nested Iterator
 * wraps a separate native cursor whose first int decides both More and equality.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt;

public sealed unsafe class Graphic3d_ShaderAttributeList : NativeListBase, IGraphic3dShaderAttributeList
{
    /// <summary>
    /// The item at theIndex, read through the native collection.
    /// </summary>
    public unsafe Graphic3d_ShaderAttribute Value(int theIndex)
    {
        var __item = Module1.Graphic3d_ShaderAttributeList_Value(_NativeInstance, theIndex);
        GC.KeepAlive(this);
        // The raw native item goes to CreateDowncasted, which builds the returned wrapper.
        return Graphic3d_ShaderAttribute.CreateDowncasted(__item);
    }

    public Graphic3d_ShaderAttributeList(NativeShaderAttributeList* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Graphic3d_ShaderAttributeList(NativeShaderAttributeList* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public NativeShaderAttributeList* NativeInstance => _NativeInstance;

    public int Size()
    {
        int ret = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return ret;
    }

    public int Length()
    {
        int ret = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return ret;
    }

    /// <summary>
    /// The lower bound is the constant 1 and is not read from native memory, so Upper equals the
    /// length: 3 items span 1..3, and an empty list gives 1..0.
    /// </summary>
    public int Lower()
    {
        GC.KeepAlive(this);
        return 1;
    }

    public int Upper()
    {
        int ret = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return ret;
    }

    public bool IsEmpty()
    {
        var rv = *(int*)((byte*)_NativeInstance + 24) == 0;
        GC.KeepAlive(this);
        return rv;
    }

    public void Reverse()
    {
        NativeMethods.BaseSequenceReverse((NCollection_BaseSequence*) _NativeInstance);
        GC.KeepAlive(this);
    }

    public void Exchange(int I, int J)
    {
        NativeMethods.BaseSequenceExchange((NCollection_BaseSequence*) _NativeInstance, I, J);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// theSeq must not be null, because its NativeInstance is read first. The native clear on
    /// theSeq runs, given the header 4 bytes into this list, and only then is the base split called
    /// with theIndex and theSeq.
    /// </summary>
    public void Split(int theIndex, TELVIBEX.Occt.Graphic3d_ShaderAttributeList theSeq)
    {
        var __arg1 = theSeq.NativeInstance;
        var __ptr = _NativeInstance;
        NativeMethods.ShaderAttributeListClear(__arg1, (opencascade.NativeSequenceHeader*) ((byte*)__ptr + 4));
        NativeMethods.BaseSequenceSplit((NCollection_BaseSequence*) __ptr, theIndex, (NCollection_BaseSequence*) __arg1);
        GC.KeepAlive(this);
    }

    public IEnumerator<Graphic3d_ShaderAttribute> GetEnumerator()
    {
        // Reads the length once; the enumerator gets the range 1..len as it stands at this call,
        // which is empty for a list of length 0.
        int len = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new ShaderAttributeEnumerator(this, 1, len);
    }

    public IEnumerator GetEnumerator2()
    {
        int len = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new ShaderAttributeEnumerator(this, 1, len);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator2();
    }

    public sealed unsafe class Iterator : NativeListIteratorBase
    {
        public Iterator(NativeShaderAttributeList.Iterator* nativeInstance) : base(nativeInstance, false)
        {
        }

        public Iterator(NativeShaderAttributeList.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public NativeShaderAttributeList.Iterator* NativeInstance => _NativeInstance;

        public bool More()
        {
            // A nonzero first int in the native iterator means an item remains.
            var rv = *(int*)_NativeInstance != 0;
            GC.KeepAlive(this);
            return rv;
        }

        /// <summary>
        /// Compares only the first int of each native iterator, so two wrappers over different
        /// cursors compare equal when those ints match; theOther must not be null.
        /// </summary>
        public bool IsEqual(TELVIBEX.Occt.Graphic3d_ShaderAttributeList.Iterator theOther)
        {
            var rv = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            GC.KeepAlive(this);
            return rv;
        }

        public sealed override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (ReferenceEquals(null, obj)) { GC.KeepAlive(this); return false; }
            // Iterator is sealed, so the subclass check can pass only for the exact same type.
            if (GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(GetType())) { GC.KeepAlive(this); return false; }
            var __target = (TELVIBEX.Occt.Graphic3d_ShaderAttributeList.Iterator) obj;
            var rv = *(int*)_NativeInstance == *(int*)__target._NativeInstance;
            GC.KeepAlive(this);
            return rv;
        }
    }
}
