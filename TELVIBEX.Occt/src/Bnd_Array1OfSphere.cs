using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
/// <summary>
/// Native layout read directly here: lower bound as int at offset 4, element count as int at offset
/// 8, deletable flag as byte at offset 16.
/// </summary>
public sealed partial class Bnd_Array1OfSphere : NativeBoxArrayWrapperBase, IBndSphereList
{
    /// <summary>
    /// The item at theIndex, read through the native collection.
    /// </summary>
    public unsafe Bnd_Sphere Value(int theIndex)
    {
        var __item = Module1.Bnd_Array1OfSphere_Value(_NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __item == null ? null : new Bnd_Sphere(__item);
    }

    /// <summary>
    /// Passes false where the pointer constructor passes true. Unsafe.AsPointer does not pin, so
    /// the ref must point to memory the GC will not move and that outlives this wrapper.
    /// </summary>
    public unsafe Bnd_Array1OfSphere(ref BndBoxArrayWrapperNative nativeInstance) : base((BndBoxArrayWrapperNative*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    public unsafe Bnd_Array1OfSphere(BndBoxArrayWrapperNative* nativeInstance) : base(nativeInstance, true)
    {
    }

    public unsafe BndBoxArrayWrapperNative* NativeInstance => _NativeInstance;

    /// <summary>
    /// Size query.
    /// </summary>
    public unsafe int Size()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 8);
        // KeepAlive keeps the wrapper reachable until the raw read is done, so it cannot be
        // collected while its pointer is still in use.
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Length query (range size).
    /// </summary>
    public unsafe int Length()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 8);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Return true if array size is equal to 0.
    /// </summary>
    public unsafe bool IsEmpty()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 8)==0;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Lower bound inclusively.
    /// </summary>
    public unsafe int Lower()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 4);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Upper bound inclusively.
    /// </summary>
    public unsafe int Upper()
    {
        // Upper is Lower + count - 1. For lower 1 and 5 elements it is 5; for an empty array it is
        // Lower - 1, so Lower..Upper is an empty range.
        var __result0 = *(int*)((nint)_NativeInstance + 4)+*(int*)((nint)_NativeInstance + 8)-1;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Sets value at the specified position.
    /// </summary>
    public unsafe void SetValue(int theIndex, Bnd_Sphere theItem)
    {
        // theItem must not be disposed: after Dispose its NativeInstance is null, and that null is
        // passed on as is.
        Module1.akgn(_NativeInstance,theIndex,theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Updates lower bound without touching content.
    /// </summary>
    public unsafe void UpdateLowerBound(int theLower)
    {
        *(int*)((nint)_NativeInstance + 4) = theLower;
        // Only the lower bound moves and the count stays, so Upper shifts by the same amount.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Updates upper bound without touching content.
    /// </summary>
    public unsafe void UpdateUpperBound(int theUpper)
    {
        *(int*)((nint)_NativeInstance + 4) = theUpper - *(int*)((nint)_NativeInstance + 8) + 1;
        // The upper bound is stored as a new lower bound, theUpper - count + 1. With 5 elements
        // and theUpper 10 the lower bound becomes 6, and the count never changes.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Resizes array (throws away data outside the new range, if theToCopyData is false).
    /// </summary>
    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
        Module1.akgm(_NativeInstance,theLower,theUpper,theToCopyData);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// This method returns true if the object has been allocated by a call to new,
    ///  and false otherwise. This allows the user to ensure that this object
    ///  and all its fields have been allocated dynamically.
    /// </summary>
    public unsafe bool IsDeletable()
    {
        // Any nonzero byte counts as true.
        var __result0 = *(byte*)((nint)_NativeInstance + 16)!=0;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Exposes iteration over the collection.
    /// </summary>
    public unsafe System.Collections.Generic.IEnumerator<Bnd_Sphere> GetEnumerator()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 4);
        GC.KeepAlive(this);
        // The bounds are passed to the enumerator as values taken at this call.
        return new BndSphereEnumerator(this,__result0,Upper());
    }

    /// <summary>
    /// Exposes iteration over the collection.
    /// </summary>
    public unsafe System.Collections.IEnumerator GetEnumerator2()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new BndSphereEnumerator(this,__result0,Upper());
    }

    /// <summary>
    /// Exposes iteration over the collection.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        // The non-generic interface goes through GetEnumerator2, which builds the same enumerator.
        return GetEnumerator2();
    }
}
