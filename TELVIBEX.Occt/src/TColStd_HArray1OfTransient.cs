/*
 * Wraps a native one-dimensional array of object handles and reads or writes its header directly
 * at fixed byte offsets from NativeInstance: lower bound at 4, length at 8, data-block address at
 * 12, a deletable flag at 16, and the base object part at 20. The upper bound is never stored; it
 * is derived from the lower bound plus the length. Value and the enumerator both work over the
 * range from Lower to Upper.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static global::Module1;

#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TColStd_HArray1OfTransient : Standard_Transient, IStandardTransientList
    {
        /// <summary>
        /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
        /// another from the lower bound at 4). No range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe Standard_Transient Value(int theIndex)
        {
            byte* __header = (byte*)NativeInstance;
            // Example: with lower bound 1 and theIndex 3, the item sits 8 bytes past the start of
            // the data block.
            byte* __item = (byte*)*(uint*)(__header + 12) + 4 * (theIndex - *(int*)(__header + 4));
            var __object = (global::Standard_Transient*)*(uint*)__item;
            // Keeps the wrapper reachable until the native reads are done, so it cannot be
            // collected while the header is in use.
            GC.KeepAlive(this);
            return Standard_Transient.CreateDowncasted(__object);
        }

        /// <summary>
        /// The base object part starts 20 bytes into the native object, so the base class keeps
        /// that shifted address and NativeInstance undoes the shift.
        /// </summary>
        public TColStd_HArray1OfTransient(global::TColStd_HArray1OfTransient* nativeInstance)
            : base((global::Standard_Transient*) ((byte*) nativeInstance + 20))
        {
        }

        /// <summary>
        /// A null base pointer stays null rather than being shifted to a nonzero address.
        /// </summary>
        public global::TColStd_HArray1OfTransient* NativeInstance => _NativeInstance != null ? (global::TColStd_HArray1OfTransient*) ((byte*) _NativeInstance - 20) : null;

        public int Size()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 8);
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// Reads the same length field as Size.
        /// </summary>
        public int Length()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 8);
            GC.KeepAlive(this);
            return __result0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 8) == 0;
            GC.KeepAlive(this);
            return __result0;
        }

        public int Lower()
        {
            var __result0 = *(int*) ((byte*) NativeInstance + 4);
            GC.KeepAlive(this);
            return __result0;
        }

        public int Upper()
        {
            var native = (byte*) NativeInstance;
            // Example: lower 1 and length 5 give 5. Length 0 gives lower minus one, which makes an
            // empty range.
            var __result0 = *(int*) (native + 4) + *(int*) (native + 8) - 1;
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// Only the lower bound changes; the length at 8 is kept, so Upper moves by the same
        /// amount.
        /// </summary>
        public void UpdateLowerBound(int theLower)
        {
            *(int*) ((byte*) NativeInstance + 4) = theLower;
            GC.KeepAlive(this);
        }

        public void UpdateUpperBound(int theUpper)
        {
            // Only the lower bound is stored, so the upper bound is set by shifting it. With
            // length 5, theUpper 10 sets the lower bound to 6, and Upper then reads 6 + 5 - 1 =
            // 10.
            var native = (byte*) NativeInstance;
            *(int*) (native + 4) = theUpper - *(int*) (native + 8) + 1;
            GC.KeepAlive(this);
        }

        public void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            // The header is passed to the shared native helper reinterpreted as
            // NativeArray1Layout, so the pointer is reused and no copy is made.
            NativeArray1Resize((NativeArray1Layout*) NativeInstance, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDeletable()
        {
            // The flag is one byte, and any nonzero value counts as true.
            var __result0 = *((byte*) NativeInstance + 16) != 0;
            GC.KeepAlive(this);
            return __result0;
        }

        public static TColStd_HArray1OfTransient CreateDowncasted(global::TColStd_HArray1OfTransient* instance)
        {
            return new TColStd_HArray1OfTransient(instance);
        }

        public IEnumerator<Standard_Transient> GetEnumerator()
        {
            // Both bounds are read once here and handed to the enumerator as plain integers.
            return new TransientEnumerator(this, this.Lower(), this.Upper());
        }

        public System.Collections.IEnumerator GetEnumerator2()
        {
            return new TransientEnumerator(this, this.Lower(), this.Upper());
        }

        /// <summary>
        /// The non-generic path goes through GetEnumerator2 and gets the same Lower to Upper range.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
    }
}
