using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Extrema_HArray1OfPOnSurf : Standard_Transient, IExtremaPOnSurfList
    {
        /// <summary>
        /// The item at theIndex, read through the native collection.
        /// </summary>
        public unsafe Extrema_POnSurf Value(int theIndex)
        {
            var __item = Module1.Extrema_HArray1OfPOnSurf_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __item == null ? null : new Extrema_POnSurf(__item);
        }

        /// <summary>
        /// The base class keeps a pointer 20 bytes into the native array, at its Standard_Transient
        /// part; every member subtracts 20 to reach the array fields.
        /// </summary>
        public Extrema_HArray1OfPOnSurf(global::Extrema_HArray1OfPOnSurf* nativeInstance)
            : base((global::Standard_Transient*)((byte*)nativeInstance + 20))
        {
        }


        /// <summary>
        /// The null check stops a disposed wrapper from returning a pointer 20 bytes before null.
        /// </summary>
        public global::Extrema_HArray1OfPOnSurf* NativeInstance => _NativeInstance != null ? (global::Extrema_HArray1OfPOnSurf*)((byte*)_NativeInstance - 20) : null;

        /// <summary>
        /// <para>returns the number of elements</para>
        /// </summary>
        public Int32 Size()
        {
            // Reads the length field at offset 8 of the array; Length() and IsEmpty() read the
            // same field.
            int __result0 = *(int*)((byte*)_NativeInstance - 20U + 8U);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the number of items in the keys array.</para>
        /// </summary>
        public Int32 Length()
        {
            int __result0 = *(int*)((byte*)_NativeInstance - 20U + 8U);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns TRUE if there are no item in the array.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsEmpty()
        {
            bool __result0 = *(int*)((byte*)_NativeInstance - 20U + 8U) == 0;
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the lowest index value of the array (1 based).</para>
        /// <para>The value 0 could be returned on an empty array.</para>
        /// </summary>
        public Int32 Lower()
        {
            // The lower bound sits at offset 4; no upper bound is stored, so Upper() derives it.
            int __result0 = *(int*)((byte*)_NativeInstance - 20U + 4U);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Returns the highest index value of the array</para>
        /// <para>The value -1 could be returned on an empty array.</para>
        /// </summary>
        public Int32 Upper()
        {
            // Upper = lower + length - 1: lower 1 with 5 items gives 5, and lower 0 with no items
            // gives -1.
            int __result0 = *(int*)((byte*)(global::Standard_Transient*)((byte*)_NativeInstance - 20U) + 4U) + *(int*)((byte*)(global::Standard_Transient*)((byte*)_NativeInstance - 20U) + 8U) - 1;
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// <para>Set value for the given key.</para>
        /// </summary>
        /// <param name="theIndex">index to access, should be within [lower, upper] range.</param>
        /// <param name="theItem">setter interface item.</param>
        public void SetValue(Int32 theIndex, TELVIBEX.Occt.Extrema_POnSurf theItem)
        {
            Module1.amfw((global::NativePointOnSurfArray1*)((byte*)_NativeInstance - 20U), theIndex, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Updates lower bound to a new value, keeps the size unchanged.</para>
        /// </summary>
        public void UpdateLowerBound(Int32 theLower)
        {
            *(int*)((byte*)_NativeInstance - 20U + 4U) = theLower;
            // The length is left unchanged, so Upper() moves with the lower bound: with length 5,
            // moving lower from 1 to 3 shifts the upper bound from 5 to 7.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Update upper bound to a new value, keeps the size unchanged.</para>
        /// </summary>
        public void UpdateUpperBound(Int32 theUpper)
        {
            *(int*)((byte*)(global::Standard_Transient*)((byte*)_NativeInstance - 20U) + 4U) = theUpper - *(int*)((byte*)(global::Standard_Transient*)((byte*)_NativeInstance - 20U) + 8U) + 1;
            // Only the lower bound is stored, solved from Upper = lower + length - 1: length 5 and
            // theUpper 10 store lower 6.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>destroys the array and reallocate a new one with a new size - theToCopyData parameter specify whether or not old data should be copied to new array.</para>
        /// </summary>
        public void Resize(Int32 theLower, Int32 theUpper, [MarshalAs(UnmanagedType.U1)] Boolean theToCopyData)
        {
            Module1.amfv((global::NativePointOnSurfArray1*)((byte*)_NativeInstance - 20U), theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Returns TRUE if my memory can be deleted.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean IsDeletable()
        {
            // The deletable flag is the single byte at offset 16; any non-zero value counts as
            // true.
            bool __result0 = *(byte*)((byte*)_NativeInstance - 20U + 16U) != 0;
            GC.KeepAlive(this);
            return __result0;
        }

        public static Extrema_HArray1OfPOnSurf CreateDowncasted(global::Extrema_HArray1OfPOnSurf* instance)
        {
            return new Extrema_HArray1OfPOnSurf(instance);
        }

        public System.Collections.Generic.IEnumerator<TELVIBEX.Occt.Extrema_POnSurf> GetEnumerator()
        {
            // Lower() and Upper() are read once, when the enumerator is created.
            return new ExtremaPOnSurfEnumerator(this, Lower(), Upper());
        }

        public System.Collections.IEnumerator GetEnumerator2()
        {
            return new ExtremaPOnSurfEnumerator(this, Lower(), Upper());
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
    }
}
