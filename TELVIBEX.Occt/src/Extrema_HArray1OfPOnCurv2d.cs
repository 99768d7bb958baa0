/*
 * Presents a native array of Extrema_POnCurv2d items as a managed Standard_Transient with indexed
 * access and enumeration. The base class stores a pointer that sits 20 bytes past the array's own
 * address. Every member subtracts 20 to recover the array, then reads its header directly: the int
 * at +4 is the lower bound, the int at +8 is the length, and the byte at +16 is the deletable
 * flag. Element reads, writes and Resize go through Module1 calls. Enumeration takes the current
 * Lower and Upper and hands them to ExtremaPOnCurv2dEnumerator.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Extrema_HArray1OfPOnCurv2d : Standard_Transient, IEnumerable<Extrema_POnCurv2d>, IExtremaPOnCurv2dList
    {
        /// <summary>
        /// The item at theIndex, read through the native collection.
        /// </summary>
        public unsafe Extrema_POnCurv2d Value(int theIndex)
        {
            var __item = Module1.Extrema_HArray1OfPOnCurv2d_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            // A null native item becomes a null wrapper; otherwise each call creates a new
            // Extrema_POnCurv2d around the returned pointer.
            return __item == null ? null : new Extrema_POnCurv2d(__item);
        }


        /// <summary>
        /// The base receives the array address plus 20. An array at address A is therefore stored
        /// as A+20, and NativeInstance gives back A.
        /// </summary>
        public Extrema_HArray1OfPOnCurv2d(global::Extrema_HArray1OfPOnCurv2d* nativeInstance) : base((global::Standard_Transient*)((nint)nativeInstance + 20)) {}

        public unsafe global::Extrema_HArray1OfPOnCurv2d* NativeInstance {
            get {
                global::Standard_Transient* transient = _NativeInstance;
                nint arrayAddress;
                // A null base pointer maps to a null array pointer instead of to minus 20.
                if (transient != null) {
                    arrayAddress = (nint)transient - 20;
                }
                else {
                    arrayAddress = 0;
                }
                return (global::Extrema_HArray1OfPOnCurv2d*)(arrayAddress);
            }
        }

        public unsafe int Size () {
            global::Standard_Transient* transient = _NativeInstance;
            nint arrayAddress;
            if (transient != null) {
                arrayAddress = (nint)transient - 20;
            }
            else {
                arrayAddress = 0;
            }
            // Reads the length from offset 8; Size and Length return the same value.
            int ret = (*(int*)(arrayAddress + (long)(ulong)8));
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe int Length () {
            global::Standard_Transient* transient = _NativeInstance;
            nint arrayAddress;
            if (transient != null) {
                arrayAddress = (nint)transient - 20;
            }
            else {
                arrayAddress = 0;
            }
            int ret = (*(int*)(arrayAddress + (long)(ulong)8));
            GC.KeepAlive(this);
            return ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty () {
            global::Standard_Transient* transient = _NativeInstance;
            nint arrayAddress;
            if (transient != null) {
                arrayAddress = (nint)transient - 20;
            }
            else {
                arrayAddress = 0;
            }
            // Empty means the length at offset 8 is zero, whatever the lower bound is.
            bool ret = (*(int*)(arrayAddress + (long)(ulong)8) == 0);
            GC.KeepAlive(this);
            return (byte)(ret ? 1 : 0) != 0;
        }


        public unsafe int Lower () {
            global::Standard_Transient* transient = _NativeInstance;
            nint arrayAddress;
            if (transient != null) {
                arrayAddress = (nint)transient - 20;
            }
            else {
                arrayAddress = 0;
            }
            // The lower bound is the int at offset 4.
            int ret = (*(int*)(arrayAddress + (long)(ulong)4));
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe int Upper () {
            global::Standard_Transient* transient = _NativeInstance;
            global::Standard_Transient* arrayPointer;
            if (transient != null) {
                arrayPointer = (global::Standard_Transient*)((nint)transient - 20);
            }
            else {
                arrayPointer = null;
            }
            // Upper is lower plus length minus one; a lower bound of 1 and a length of 5 give 5.
            // With a length of 0, the result is one less than Lower.
            int ret = ((*(int*)((nint)arrayPointer + (long)(ulong)4)) + (*(int*)((nint)arrayPointer + (long)(ulong)8))) - 1;
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe void SetValue (int theIndex, Extrema_POnCurv2d theItem) {
            global::Standard_Transient* transient = _NativeInstance;
            nint arrayAddress;
            if (transient != null) {
                arrayAddress = (nint)transient - 20;
            }
            else {
                arrayAddress = 0;
            }
            // Writing goes through Module1.amgb with the array pointer, the index and the item's
            // native pointer.
            Module1.amgb((global::Curv2dPointArrayData*)(arrayAddress), theIndex, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void UpdateLowerBound (int theLower) {
            global::Standard_Transient* transient = _NativeInstance;
            nint arrayAddress;
            if (transient != null) {
                arrayAddress = (nint)transient - 20;
            }
            else {
                arrayAddress = 0;
            }
            *(int*)(arrayAddress + (long)(ulong)4) = theLower;
            GC.KeepAlive(this);
        }

        public unsafe void UpdateUpperBound (int theUpper) {
            global::Standard_Transient* transient = _NativeInstance;
            global::Standard_Transient* arrayPointer;
            if (transient != null) {
                arrayPointer = (global::Standard_Transient*)((nint)transient - 20);
            }
            else {
                arrayPointer = null;
            }
            *(int*)((nint)arrayPointer + (long)(ulong)4) = (theUpper - *(int*)((nint)arrayPointer + (long)(ulong)8)) + 1;
            GC.KeepAlive(this);
        }

        public unsafe void Resize (int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData) {
            global::Standard_Transient* transient = _NativeInstance;
            nint arrayAddress;
            if (transient != null) {
                arrayAddress = (nint)transient - 20;
            }
            else {
                arrayAddress = 0;
            }
            // Module1.amga receives the new bounds and the copy flag.
            Module1.amga((global::Curv2dPointArrayData*)(arrayAddress), theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDeletable () {
            global::Standard_Transient* transient = _NativeInstance;
            nint arrayAddress;
            if (transient != null) {
                arrayAddress = (nint)transient - 20;
            }
            else {
                arrayAddress = 0;
            }
            // The deletable flag is the byte at offset 16, where any nonzero value counts as true.
            bool ret = (*(byte*)(arrayAddress + (long)(ulong)16) != 0);
            GC.KeepAlive(this);
            return ret;
        }

        public static Extrema_HArray1OfPOnCurv2d CreateDowncasted (global::Extrema_HArray1OfPOnCurv2d* instance) {
            return new Extrema_HArray1OfPOnCurv2d(instance);
        }

        public IEnumerator<Extrema_POnCurv2d> GetEnumerator () {
            // The bounds are read once, when the enumerator is created.
            return new ExtremaPOnCurv2dEnumerator(this, Lower(), Upper());
        }

        public System.Collections.IEnumerator GetEnumerator2 () {
            return new ExtremaPOnCurv2dEnumerator(this, Lower(), Upper());
        }

        /// <summary>
        /// The non-generic interface method hands off to GetEnumerator2, so both enumerators cover
        /// the same range.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator () {
            return this.GetEnumerator2();
        }
    }
} // namespace TELVIBEX.Occt
