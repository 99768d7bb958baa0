/*
 * Wraps a native sequence of structure handles indexed from 1 to its length. Size, Length, Upper
 * and IsEmpty all read the same int in the native block, while Reverse, Exchange and Split go
 * through Module1. Value turns a stored handle into a managed Graphic3d_Structure, and both
 * enumerators cover indices 1 through the length read when they are created. Iterator wraps a
 * native sequence iterator on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class Graphic3d_SequenceOfStructure : NativeSequenceBase4, IGraphic3dStructureList
    {
        /// <summary>
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe Graphic3d_Structure Value(int theIndex)
        {
            // Gets the item's address for the one-based theIndex; a null address is handled on the
            // next line.
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            var __object = __item == null ? null : (global::Graphic3d_Structure*)*(uint*)__item;
            GC.KeepAlive(this);
            // CreateDowncasted receives the object pointer, which is null when the item address
            // was null.
            return Graphic3d_Structure.CreateDowncasted(__object);
        }

      public unsafe NativeSequence2 *NativeInstance
      {
        get
        {
          return this._NativeInstance;
        }
      }

      /// <summary>
      /// Borrowed storage: this wrapper does not free it.
      /// </summary>
      public unsafe Graphic3d_SequenceOfStructure(ref NativeSequence2 nativeInstance)
        : base((NativeSequence2 *) Unsafe.AsPointer(ref nativeInstance), false)
      {
      }

      /// <summary>
      /// Owned storage: freed on dispose or finalization.
      /// </summary>
      public unsafe Graphic3d_SequenceOfStructure(NativeSequence2 *nativeInstance)
        : base(nativeInstance, true)
      {
      }

      public unsafe int Size()
      {
        int size = *(int *) ((nint) this._NativeInstance + 24);
        GC.KeepAlive(this);
        return size;
      }

      public unsafe int Length()
      {
        // Length, Size and Upper read the same int, so for three items each returns 3.
        int length = *(int *) ((nint) this._NativeInstance + 24);
        GC.KeepAlive(this);
        return length;
      }

      public int Lower()
      {
        GC.KeepAlive(this);
        // Lower is fixed at 1, so valid indices run from 1 to Upper; three items give indices 1, 2
        // and 3.
        return 1;
      }

      public unsafe int Upper()
      {
        int upper = *(int *) ((nint) this._NativeInstance + 24);
        GC.KeepAlive(this);
        return upper;
      }

      [return: MarshalAs(UnmanagedType.U1)]
      public unsafe bool IsEmpty()
      {
        // Empty exactly when that shared count is 0.
        int isEmpty = *(int *) ((nint) this._NativeInstance + 24) == 0 ? 1 : 0;
        GC.KeepAlive(this);
        return isEmpty != 0;
      }

      public unsafe void Reverse()
      {
        Module1.aivi((NCollection_BaseSequence *) this._NativeInstance);
        GC.KeepAlive(this);
      }

      public unsafe void Exchange(int I, int J)
      {
        Module1.aivj((NCollection_BaseSequence *) this._NativeInstance, I, J);
        GC.KeepAlive(this);
      }

      public unsafe void Split(int theIndex, Graphic3d_SequenceOfStructure theSeq)
      {
        // Module1.xzf is called first on theSeq with the header 4 bytes into this sequence's
        // block, then Module1.aivn with this sequence, theIndex and theSeq.
        NativeSequence2 *pParameter = theSeq._NativeInstance;
        NativeSequence2 *nativeInstance = this._NativeInstance;
        Module1.xzf(pParameter, (opencascade.NativeSequenceHeader *) ((nint) nativeInstance + 4));
        Module1.aivn((NCollection_BaseSequence *) nativeInstance, theIndex, (NCollection_BaseSequence *) pParameter);
        GC.KeepAlive(this);
      }

      public unsafe IEnumerator<Graphic3d_Structure> GetEnumerator()
      {
        // The count at this moment becomes the upper bound, with 1 as the lower; an empty sequence
        // gives the range 1 to 0.
        int length = *(int *) ((nint) this._NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new StructureEnumerator(this, 1, length);
      }

      public unsafe IEnumerator GetEnumerator2()
      {
        int length = *(int *) ((nint) this._NativeInstance + 24);
        GC.KeepAlive(this);
        GC.KeepAlive(this);
        return new StructureEnumerator(this, 1, length);
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        // Non-generic enumeration routes to GetEnumerator2, which builds the same range.
        return this.GetEnumerator2();
      }

      public sealed class Iterator : NativeSequenceIteratorBase3
      {
        public unsafe NativeSequence2.Iterator *NativeInstance
        {
          get
          {
            return this._NativeInstance;
          }
        }

        public unsafe Iterator(ref NativeSequence2.Iterator nativeInstance)
          : base((NativeSequence2.Iterator *) Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        public unsafe Iterator(NativeSequence2.Iterator *nativeInstance)
          : base(nativeInstance, true)
        {
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool More()
        {
          // Reports whether the first int of the iterator block is nonzero.
          bool more = *(int *) this._NativeInstance != 0;
          GC.KeepAlive(this);
          return more;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEqual(Graphic3d_SequenceOfStructure.Iterator theOther)
        {
          // Two iterators are equal when their blocks start with the same int, even if the blocks
          // differ.
          bool isEqual = *(int *) this._NativeInstance == *(int *) theOther._NativeInstance;
          GC.KeepAlive(this);
          return isEqual;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
          if (ReferenceEquals(this, obj))
            return true;
          if (ReferenceEquals(null, obj))
          {
            GC.KeepAlive(this);
            return false;
          }
          Type ownType = this.GetType();
          Type otherType = obj.GetType();
          if (!ownType.Equals(otherType))
          {
            if (!otherType.IsSubclassOf(ownType))
            {
              GC.KeepAlive(this);
              return false;
            }
          }
          Graphic3d_SequenceOfStructure.Iterator other = (Graphic3d_SequenceOfStructure.Iterator) obj;
          // The same first-int comparison as IsEqual, made after the reference, null and type
          // checks.
          bool isEqual = *(int *) this._NativeInstance == *(int *) other._NativeInstance;
          GC.KeepAlive(this);
          return isEqual;
        }
      }
    }
}
