using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wraps a native one-dimensional array whose lower bound sits at byte offset 4, its length at
    /// 8 and its deletable flag at 16. Every accessor reads these fields directly instead of
    /// calling native code.
    /// </summary>
    public unsafe sealed partial class Extrema_Array1OfPOnSurf : NativeCollectionBase5, IExtremaPOnSurfList
    {
        /// <summary>
        /// The item at theIndex, read through the native collection.
        /// </summary>
        public unsafe Extrema_POnSurf Value(int theIndex)
        {
            var __item = Module1.Extrema_Array1OfPOnSurf_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __item == null ? null : new Extrema_POnSurf(__item);
        }

        /// <summary>
        /// Unsafe Native Pointer to a Extrema_Array1OfPOnSurf
        /// </summary>
        public NativePointOnSurfArray1* NativeInstance
        {
            // The pointer is returned as stored. After Dispose it is null, and any accessor that
            // reads through it would fault.
            get { return _NativeInstance; }
        }
        
        /// <summary>
        /// Initializes a Extrema_Array1OfPOnSurf referencing a native Extrema_Array1OfPOnSurf it does not own
        /// </summary>
        public Extrema_Array1OfPOnSurf(ref NativePointOnSurfArray1 nativeInstance) : base((NativePointOnSurfArray1*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Initializes a managed wrapping container for unsafe Native Pointer Extrema_Array1OfPOnSurf
        /// </summary>
        public Extrema_Array1OfPOnSurf(NativePointOnSurfArray1* nativeInstance)
            : base(nativeInstance, true)
        {
        }
        
        /// <summary>
        /// Return the array size allocated
        /// </summary>
        public System.Int32 Size()
        {
            // Size and Length read the same field, so they always return the same value.
            var __result0 = *(int*)((byte*)_NativeInstance + 8);
            // KeepAlive holds this wrapper reachable until the native field has been read.
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Return the array length allocated
        /// </summary>
        public System.Int32 Length()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 8);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// is it an empty array ?
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public System.Boolean IsEmpty()
        {
            // Emptiness depends only on the length field, whatever the bounds are.
            var __result0 = *(int*)((byte*)_NativeInstance + 8) == 0;
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// returns the index of the first element of this array
        /// </summary>
        public System.Int32 Lower()
        {
            var __result0 = *(int*)((byte*)_NativeInstance + 4);
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// returns the index of the last element of this array
        /// </summary>
        public System.Int32 Upper()
        {
            // Upper is Lower plus Length minus one. A lower bound of 1 and a length of 5 give 5.
            // An empty array gives Lower minus one.
            var __result0 = *(int*)((byte*)_NativeInstance + 4) + *(int*)((byte*)_NativeInstance + 8) - 1;
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// modifies the value of the element of index 'Index'
        /// </summary>
        public void SetValue(System.Int32 theIndex, Extrema_POnSurf theItem)
        {
            // A null theItem throws when its NativeInstance is read, before the native call is
            // made.
            Module1.amfw(_NativeInstance, theIndex, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Changes the lower bound, keeping the size
        /// </summary>
        public void UpdateLowerBound(System.Int32 theLower)
        {
            *(int*)((byte*)_NativeInstance + 4) = theLower;
            // Only the lower bound is written, and the length is unchanged, so the upper bound
            // moves by the same amount.
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Shifts the bounds so that the upper bound becomes theUpper, keeping the size
        /// </summary>
        public void UpdateUpperBound(System.Int32 theUpper)
        {
            *(int*)((byte*)_NativeInstance + 4) = theUpper - *(int*)((byte*)_NativeInstance + 8) + 1;
            // The lower bound was set to theUpper minus the length plus one. A length of 5 and
            // theUpper of 10 give a lower bound of 6.
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// resize the array to new bounds, optionally copying the previous content
        /// </summary>
        public void Resize(System.Int32 theLower, System.Int32 theUpper, [MarshalAsAttribute(UnmanagedType.U1)] System.Boolean theToCopyData)
        {
            // The copy flag crosses to native code as a one-byte value, matching its U1
            // marshaling.
            Module1.amfv(_NativeInstance, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns true if underlying array allocated on heap is deletable. For array wrapper deletable state should be checked.
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public System.Boolean IsDeletable()
        {
            // Any nonzero byte at offset 16 counts as deletable.
            var __result0 = *((byte*)_NativeInstance + 16) != 0;
            GC.KeepAlive(this);
            return __result0;
        }
        
        /// <summary>
        /// Obtain a forward enumerator, to make this class work naturally in a foreach loop
        /// </summary>
        public System.Collections.Generic.IEnumerator<Extrema_POnSurf> GetEnumerator()
        {
            // The enumerator receives the bounds as they stand now. An empty array passes an upper
            // bound one below the lower bound.
            var i0 = *(int*)((byte*)_NativeInstance + 4);
            GC.KeepAlive(this);
            return new ExtremaPOnSurfEnumerator(this, i0, Upper());
        }
        
        /// <summary>
        /// Obtain a forward enumerator, to make this class work naturally in a foreach loop
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator2()
        {
            var i0 = *(int*)((byte*)_NativeInstance + 4);
            GC.KeepAlive(this);
            return new ExtremaPOnSurfEnumerator(this, i0, Upper());
        }
        
        /// <summary>
        /// Obtain a forward enumerator, to make this class work naturally in a foreach loop
        /// </summary>
        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic interface path uses the same enumerator type as the generic one.
            return GetEnumerator2();
        }
    }
}
