/*
 * Gives managed access to a native one-dimensional array of XY values by reading its header in
 * place: the lower bound is int 1, the length is int 2, the data address is at byte 12, and an
 * ownership byte is at byte 16. The bounds are derived from these: Upper is Lower + Length - 1, so
 * lower 1 with length 5 gives 1..5. Only Resize calls into Module1; every other member reads or
 * writes header fields directly. The enumerators walk Lower..Upper through XYEnumerator.
 */
#pragma warning disable CS0109
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed partial class TColgp_Array1OfXY : NativePointBase, IXYList
    {
        /// <summary>
        /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
        /// another from the lower bound at 4). No range check is made.
        /// </summary>
        public unsafe XY Value(int theIndex)
        {
            byte* __header = (byte*)_NativeInstance;
            // Example: lower 1, index 3 gives the data address plus 2 * sizeof(XY).
            byte* __item = (byte*)*(uint*)(__header + 12) + sizeof(XY) * (theIndex - *(int*)(__header + 4));
            XY __ret = *(XY*)__item;
            // Keeps the wrapper, and so its finalizer, alive until the native read is done.
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Wraps a caller-held struct without ownership, so Dispose never deletes it.
        /// </summary>
        public unsafe TColgp_Array1OfXY(ref NativeArrayBaseXY nativeInstance) : base((global::NativePointStruct*)(NativeArrayBaseXY*) Unsafe.AsPointer(ref nativeInstance), false)
        {}
        /// <summary>
        /// Takes ownership; releasing this wrapper calls DeleteInstance.
        /// </summary>
        public unsafe TColgp_Array1OfXY(NativeArrayBaseXY* nativeInstance) : base((global::NativePointStruct*)nativeInstance, true)
        {}
        public unsafe NativeArrayBaseXY* NativeInstance
        {
            get
            {
                return (global::NativeArrayBaseXY*)_NativeInstance;
            }
        }
        public unsafe int Size()
        {
            int result;
            result = ((int*)this._NativeInstance)[2];
            GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Reads the same header field as Size.
        /// </summary>
        public unsafe int Length()
        {
            int result;
            result = ((int*)this._NativeInstance)[2];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe bool IsEmpty()
        {
            bool result;
            result = ((int*)this._NativeInstance)[2] == 0;
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int Lower()
        {
            int result;
            result = ((int*)this._NativeInstance)[1];
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int Upper()
        {
            NativeArrayBaseXY* ptr;
            int result;
            ptr = (global::NativeArrayBaseXY*)this._NativeInstance;
            // With length 0 this gives Lower - 1, so a loop from Lower to Upper does not run.
            result = ((int*)ptr)[1] + ((int*)ptr)[2] - 1;
            GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Only the lower bound is written; the length is kept, so Upper moves by the same amount.
        /// </summary>
        public unsafe void UpdateLowerBound(int theLower)
        {
            ((int*)this._NativeInstance)[1] = theLower;
            GC.KeepAlive(this);
        }
        public unsafe void UpdateUpperBound(int theUpper)
        {
            NativeArrayBaseXY* ptr;
            ptr = (global::NativeArrayBaseXY*)this._NativeInstance;
            ((int*)ptr)[1] = theUpper - ((int*)ptr)[2] + 1;
            GC.KeepAlive(this);
        }
        public unsafe void Resize(int theLower, int theUpper, bool theToCopyData)
        {
            Module1.ResizeXYArray(this._NativeInstance, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        public unsafe bool IsDeletable()
        {
            bool result;
            // Tests only the low byte of int 4, that is, byte 16 of the header.
            result = *(byte*)(&((int*)this._NativeInstance)[4]) != 0;
            GC.KeepAlive(this);
            return result;
        }
        public unsafe IEnumerator<XY> GetEnumerator()
        {
            // The bounds are passed by value when the enumerator is built.
            int i = this.Lower();
            GC.KeepAlive(this);
            return new XYEnumerator(this, i, this.Upper());
        }
        unsafe System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // The non-generic path goes through GetEnumerator2 with the same Lower..Upper range.
            return GetEnumerator2();
        }
        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            int i = this.Lower();
            GC.KeepAlive(this);
            return new XYEnumerator(this, i, this.Upper());
        }
    }
}
