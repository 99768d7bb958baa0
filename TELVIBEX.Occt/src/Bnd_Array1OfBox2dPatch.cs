/*
 * Presents a native array of Bnd_Box2d as an enumerable list. Bounds are read and written directly
 * in the native header: the int at index 1 holds the lower bound and the int at index 2 holds the
 * length. Upper is derived from these two rather than stored. Element writes and resizing go
 * through Module1 calls, and enumeration hands the bounds read at creation to BndBox2dEnumerator.
 */
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public sealed partial class Bnd_Array1OfBox2d : NativeBox2dArrayBase, IBndBox2dList
    {
        public unsafe Bnd_Array1OfBox2d(BndBox2dArrayNative* nativeInstance, bool deleteOnFinalize = false) : base(nativeInstance, deleteOnFinalize)
        {
        }
        public unsafe BndBox2dArrayNative * NativeInstance
        {
            get { return _NativeInstance; }
        }
        public unsafe int Size()
        {
            // Size and Length read the same int, so they always agree.
            var ret = ((int *)_NativeInstance)[2]; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe int Length()
        {
            var ret = ((int *)_NativeInstance)[2]; global::System.GC.KeepAlive(this); return ret;
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            var ret = ((int *)_NativeInstance)[2] == 0; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe int Lower()
        {
            var ret = ((int *)_NativeInstance)[1]; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe int Upper()
        {
            // Upper is lower plus length minus one. Lower 1 and length 5 give 5, and an empty
            // array with lower 1 gives 0, which is below Lower.
            var ret = ((int *)_NativeInstance)[1] + ((int *)_NativeInstance)[2] - 1; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe void SetValue(int theIndex, Bnd_Box2d theItem)
        {
            Module1.akgs(_NativeInstance, theIndex, theItem.NativeInstance); global::System.GC.KeepAlive(this);
        }
        public unsafe void UpdateLowerBound(int theLower)
        {
            ((int *)_NativeInstance)[1] = theLower; global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Keeps the length and shifts the lower bound so that Upper becomes theUpper; with length
        /// 5, theUpper 10 sets lower to 6.
        /// </summary>
        public unsafe void UpdateUpperBound(int theUpper)
        {
            ((int *)_NativeInstance)[1] = theUpper - ((int *)_NativeInstance)[2] + 1; global::System.GC.KeepAlive(this);
        }
        public unsafe void Resize(int theLower, int theUpper, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToCopyData)
        {
            Module1.akgr(_NativeInstance, theLower, theUpper, theToCopyData); global::System.GC.KeepAlive(this);
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDeletable()
        {
            // Reads the byte at offset 16; any nonzero value counts as true.
            var ret = ((byte *)_NativeInstance)[16] != 0; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe IEnumerator<Bnd_Box2d> GetEnumerator()
        {
            var low = ((int *)_NativeInstance)[1]; global::System.GC.KeepAlive(this);
            return new BndBox2dEnumerator(this, low, Upper());
        }
        public unsafe IEnumerator GetEnumerator2()
        {
            var low = ((int *)_NativeInstance)[1]; global::System.GC.KeepAlive(this);
            return new BndBox2dEnumerator(this, low, Upper());
        }
    
        /// <summary>
        /// The non-generic interface path goes through GetEnumerator2 because the public
        /// GetEnumerator returns the generic type.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
    }
}
