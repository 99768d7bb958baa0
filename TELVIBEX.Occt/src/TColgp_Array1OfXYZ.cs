/*
 * Gives managed access to a native one-dimensional array of XYZ values by reading its header in
 * place: the lower bound is int 1, the length is int 2, the data address is at byte 12, and an
 * ownership byte is at byte 16. Upper is Lower + Length - 1, so lower 0 with length 4 gives 0..3.
 * Resize is the only member that calls into Module1; the rest read or write header fields
 * directly. Enumeration runs from Lower to Upper through XYZEnumerator.
 */
#pragma warning disable CS0109
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed partial class TColgp_Array1OfXYZ : XYZArrayBase, IXYZList
    {
        /// <summary>
        /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
        /// another from the lower bound at 4). No range check is made.
        /// </summary>
        public unsafe XYZ Value(int theIndex)
        {
            byte* __header = (byte*)_NativeInstance;
            // Example: lower 0, index 2 gives the data address plus 2 * sizeof(XYZ).
            byte* __item = (byte*)*(uint*)(__header + 12) + sizeof(XYZ) * (theIndex - *(int*)(__header + 4));
            XYZ __ret = *(XYZ*)__item;
            // Keeps the wrapper alive so the finalizer cannot release the array mid-read.
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Borrows a caller-held struct; with ownership false, Dispose leaves it in place.
        /// </summary>
        public unsafe TColgp_Array1OfXYZ(ref NativeArrayBaseXYZ nativeInstance) : base((NativeArrayBaseXYZ*) Unsafe.AsPointer(ref nativeInstance), false)
        {}
        /// <summary>
        /// Owning wrapper: release calls DeleteInstance on this pointer.
        /// </summary>
        public unsafe TColgp_Array1OfXYZ(NativeArrayBaseXYZ* nativeInstance) : base(nativeInstance, true)
        {}
        public unsafe NativeArrayBaseXYZ* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        public unsafe int Size()
        {
            int result;
            result = ((int*)this._NativeInstance)[2];
            GC.KeepAlive(this);
            return result;
        }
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
            NativeArrayBaseXYZ* ptr;
            int result;
            ptr = this._NativeInstance;
            // Zero length yields Lower - 1, so the range Lower..Upper is empty.
            result = ((int*)ptr)[1] + ((int*)ptr)[2] - 1;
            GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// The length stays fixed, so Upper shifts along with the new lower bound.
        /// </summary>
        public unsafe void UpdateLowerBound(int theLower)
        {
            ((int*)this._NativeInstance)[1] = theLower;
            GC.KeepAlive(this);
        }
        public unsafe void UpdateUpperBound(int theUpper)
        {
            NativeArrayBaseXYZ* ptr;
            ptr = this._NativeInstance;
            ((int*)ptr)[1] = theUpper - ((int*)ptr)[2] + 1;
            GC.KeepAlive(this);
        }
        public unsafe void Resize(int theLower, int theUpper, bool theToCopyData)
        {
            Module1.ResizeXYZArray(this._NativeInstance, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        public unsafe bool IsDeletable()
        {
            bool result;
            // Only the first byte of int 4 (header byte 16) decides the result.
            result = *(byte*)(&((int*)this._NativeInstance)[4]) != 0;
            GC.KeepAlive(this);
            return result;
        }
        public unsafe IEnumerator<XYZ> GetEnumerator()
        {
            // Bounds are read once here and handed to the enumerator as values.
            int i = this.Lower();
            GC.KeepAlive(this);
            return new XYZEnumerator(this, i, this.Upper());
        }
        unsafe System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            int i = this.Lower();
            GC.KeepAlive(this);
            return new XYZEnumerator(this, i, this.Upper());
        }
    }
}
