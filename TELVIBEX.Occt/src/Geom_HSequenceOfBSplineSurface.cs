/*
 * Wraps a native sequence of B-spline surfaces as an enumerable list. The Standard_Transient base
 * stores the sequence pointer shifted 28 bytes forward, and each member shifts it back by 28
 * before touching the sequence. The item count is read directly as an int 24 bytes past the
 * sequence start. Append, reverse, exchange, split and item reads go through Module1. Enumeration
 * runs from Lower, the constant 1, to Upper, the count.
 */
using System.Collections;

namespace TELVIBEX.Occt;

public sealed unsafe class Geom_HSequenceOfBSplineSurface : TELVIBEX.Occt.Standard_Transient, TELVIBEX.Occt.IGeomBSplineSurfaceList
{
    /// <summary>
    /// The item at theIndex, read through the native collection.
    /// </summary>
    public unsafe Geom_BSplineSurface Value(int theIndex)
    {
        // Passes the stored, shifted pointer rather than the sequence address. After KeepAlive, it
        // turns the result into the most specific surface wrapper through
        // Geom_BSplineSurface.CreateDowncasted.
        var __item = Module1.Geom_HSequenceOfBSplineSurface_Value(_NativeInstance, theIndex);
        GC.KeepAlive(this);
        return Geom_BSplineSurface.CreateDowncasted(__item);
    }

    /// <summary>
    /// Stores nativeInstance + 28 in the base; for a sequence at address A, the base holds A + 28.
    /// </summary>
    public Geom_HSequenceOfBSplineSurface(global::Geom_HSequenceOfBSplineSurface* nativeInstance)
        : base((global::Standard_Transient*)((nint)nativeInstance + 28))
    {
    }

    /// <summary>
    /// Undoes the constructor's shift: null stays null, otherwise A + 28 minus 28 gives A again.
    /// </summary>
    public global::Geom_HSequenceOfBSplineSurface* NativeInstance => _NativeInstance == null ? null : (global::Geom_HSequenceOfBSplineSurface*)((nint)_NativeInstance - 28);

    /// <summary>
    /// Method which appends sequence theSequence at the end of initial sequence.
    /// </summary>
    public void Append(TELVIBEX.Occt.Geom_SequenceOfBSplineSurface theSequence)
    {
        // Shifts back to the sequence address before Module1.tmm; theSequence contributes its own
        // native pointer unchanged.
        Module1.tmm((global::NativeBSplineSequence*)(_NativeInstance == null ? 0 : (nint)this._NativeInstance - 28), theSequence.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns the number of items.
    /// </summary>
    public int Size()
    {
        // With the sequence at A, the count is the int at A + 24, four bytes before the stored
        // pointer A + 28.
        int ret_val = *(int*)((nint)(_NativeInstance == null ? 0 : (nint)_NativeInstance - 28) + 24);
        GC.KeepAlive(this);
        return ret_val;
    }

    public int Length()
    {
        // Same read as Size and Upper; all three return the same count.
        int ret_val = *(int*)((nint)(_NativeInstance == null ? 0 : (nint)_NativeInstance - 28) + 24);
        GC.KeepAlive(this);
        return ret_val;
    }

    public int Lower()
    {
        // Indexing starts at 1, so Lower needs no native access.
        GC.KeepAlive(this);
        return 1;
    }

    public int Upper()
    {
        // Upper is the count, so an empty sequence gives Lower 1 and Upper 0, and a loop from
        // Lower to Upper runs zero times.
        int ret_val = *(int*)((nint)(_NativeInstance == null ? 0 : (nint)_NativeInstance - 28) + 24);
        GC.KeepAlive(this);
        return ret_val;
    }

    public bool IsEmpty()
    {
        // True exactly when the count at A + 24 is 0.
        bool ret_val = *(int*)((nint)(_NativeInstance == null ? 0 : (nint)_NativeInstance - 28) + 24) == 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public void Reverse()
    {
        // Reverse and Exchange act on this sequence through Module1, passed as the base-sequence
        // type after the same minus-28 shift.
        Module1.aivi((global::NCollection_BaseSequence*)(_NativeInstance == null ? 0 : (nint)this._NativeInstance - 28));
        GC.KeepAlive(this);
    }

    public void Exchange(int I, int J)
    {
        Module1.aivj((global::NCollection_BaseSequence*)(_NativeInstance == null ? 0 : (nint)this._NativeInstance - 28), I, J);
        GC.KeepAlive(this);
    }

    public void Split(int theIndex, TELVIBEX.Occt.Geom_HSequenceOfBSplineSurface theSeq)
    {
        // Makes two native calls in this order. First Module1.ttg gets theSeq's sequence and the
        // address 4 bytes into this sequence. Then Module1.aivn gets this sequence, theIndex and
        // theSeq's sequence.
        Module1.ttg((global::NativeBSplineSequence*)(theSeq._NativeInstance == null ? 0 : (nint)theSeq._NativeInstance - 28), (opencascade.NativeSequenceHeader*)((nint)(_NativeInstance == null ? 0 : (nint)_NativeInstance - 28) + 4));
        Module1.aivn((global::NCollection_BaseSequence*)(_NativeInstance == null ? 0 : (nint)this._NativeInstance - 28), theIndex, (global::NCollection_BaseSequence*)(theSeq._NativeInstance == null ? 0 : (nint)theSeq._NativeInstance - 28));
        GC.KeepAlive(this);
    }

    public static Geom_HSequenceOfBSplineSurface? CreateDowncasted(global::Geom_HSequenceOfBSplineSurface* instance)
    {
        return new Geom_HSequenceOfBSplineSurface(instance);
    }

    public IEnumerator<TELVIBEX.Occt.Geom_BSplineSurface> GetEnumerator()
    {
        // Bounds are read once here, so the enumerator receives the count as it was at this call.
        return new BSplineSurfaceEnumerator(this, Lower(), Upper());
    }

    public IEnumerator GetEnumerator2()
    {
        // Non-generic form used by the explicit IEnumerable implementation; it builds the same
        // enumerator.
        return new BSplineSurfaceEnumerator(this, Lower(), Upper());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator2();
    }

    /// <summary>
    /// Handle over a native sequence iterator; its state and identity are read from the first int
    /// of the native object.
    /// </summary>
    public sealed unsafe class Iterator : TELVIBEX.Occt.NativeIteratorHandle2
    {
        /// <summary>
        /// This form never deletes the native iterator on finalize; the two-argument form lets the
        /// caller pass ownership.
        /// </summary>
        public Iterator(global::NativeBSplineSequence.Iterator* nativeInstance) : base(nativeInstance, deleteOnFinalize: false)
        {
        }

        public Iterator(global::NativeBSplineSequence.Iterator* nativeInstance, bool takeOwnership) : base(nativeInstance, deleteOnFinalize: takeOwnership)
        {
        }

        public global::NativeBSplineSequence.Iterator* NativeInstance => _NativeInstance;

        public bool More()
        {
            // Any nonzero first int gives true, zero gives false.
            bool ret_val = *(int*)_NativeInstance == 0 ? false : true;
            GC.KeepAlive(this);
            return ret_val;
        }

        public bool IsEqual(TELVIBEX.Occt.Geom_HSequenceOfBSplineSurface.Iterator theOther)
        {
            // Two iterators are equal when their first ints match, even if they are different
            // native objects.
            bool ret_val = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            GC.KeepAlive(this);
            return ret_val;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }

            var type1 = GetType();
            var type2 = obj.GetType();
            // Rejects obj unless its runtime type matches or derives from this one, so the cast
            // below cannot fail.
            if (!type1.Equals(type2) && !type2.IsSubclassOf(type1))
            {
                GC.KeepAlive(this);
                return false;
            }

            var other = (TELVIBEX.Occt.Geom_HSequenceOfBSplineSurface.Iterator)obj;
            bool ret_val = *(int*)_NativeInstance == *(int*)other._NativeInstance;
            GC.KeepAlive(this);
            return ret_val;
        }
    }
}
