/*
 * Presents a native array of Bnd_Box as an enumerable list, in the same way as the 2D version. The
 * native header keeps the lower bound in the int at index 1 and the length in the int at index 2,
 * and Upper is computed from those two. SetValue and Resize go through Module1. Both enumerators
 * get the lower and upper bounds as they stand when the enumerator is created.
 */
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public sealed partial class Bnd_Array1OfBox : NativeBoxArrayBase, IBndBoxList
    {
        public unsafe Bnd_Array1OfBox(BndBoxArrayNative* nativeInstance, bool deleteOnFinalize = false) : base(nativeInstance, deleteOnFinalize)
        {
        }
        public unsafe BndBoxArrayNative * NativeInstance
        {
            get { return _NativeInstance; }
        }
        public unsafe int Size()
        {
            var ret = ((int *)_NativeInstance)[2]; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe int Length()
        {
            var ret = ((int *)_NativeInstance)[2]; global::System.GC.KeepAlive(this); return ret;
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // Empty means a stored length of zero, whatever the lower bound is.
            var ret = ((int *)_NativeInstance)[2] == 0; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe int Lower()
        {
            var ret = ((int *)_NativeInstance)[1]; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe int Upper()
        {
            // Derived as lower + length - 1, so lower 0 with length 3 gives 2.
            var ret = ((int *)_NativeInstance)[1] + ((int *)_NativeInstance)[2] - 1; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe void SetValue(int theIndex, Bnd_Box theItem)
        {
            Module1.akgx(_NativeInstance, theIndex, theItem.NativeInstance); global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Moves only the lower bound; the length is kept, so Upper shifts by the same amount.
        /// </summary>
        public unsafe void UpdateLowerBound(int theLower)
        {
            ((int *)_NativeInstance)[1] = theLower; global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Sets lower to theUpper - length + 1, keeping the length; theUpper 4 with length 3 gives
        /// lower 2.
        /// </summary>
        public unsafe void UpdateUpperBound(int theUpper)
        {
            ((int *)_NativeInstance)[1] = theUpper - ((int *)_NativeInstance)[2] + 1; global::System.GC.KeepAlive(this);
        }
        public unsafe void Resize(int theLower, int theUpper, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToCopyData)
        {
            Module1.akgw(_NativeInstance, theLower, theUpper, theToCopyData); global::System.GC.KeepAlive(this);
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDeletable()
        {
            var ret = ((byte *)_NativeInstance)[16] != 0; global::System.GC.KeepAlive(this); return ret;
        }
        public unsafe IEnumerator<Bnd_Box> GetEnumerator()
        {
            // The bounds passed are plain ints read now, so later Resize or bound updates do not
            // change them.
            var low = ((int *)_NativeInstance)[1]; global::System.GC.KeepAlive(this);
            return new BndBoxEnumerator(this, low, Upper());
        }
        public unsafe IEnumerator GetEnumerator2()
        {
            var low = ((int *)_NativeInstance)[1]; global::System.GC.KeepAlive(this);
            return new BndBoxEnumerator(this, low, Upper());
        }
    
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
    }
}
