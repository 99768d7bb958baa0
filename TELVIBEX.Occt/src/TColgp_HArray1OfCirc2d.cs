using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// storage class for 2d circles.
    /// </summary>
    public sealed partial class TColgp_HArray1OfCirc2d : global::TELVIBEX.Occt.Standard_Transient, global::TELVIBEX.Occt.IGpCirc2dList
    {
        /// <summary>
        /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
        /// another from the lower bound at 4). No range check is made.
        /// The item is copied into a new native block of its own, so the wrapper does not point into
        /// this collection.
        /// </summary>
        public unsafe gp_Circ2d Value(int theIndex)
        {
            byte* __header = (byte*)NativeInstance;
            byte* __item = (byte*)*(uint*)(__header + 12) + 56 * (theIndex - *(int*)(__header + 4));
            var __copy = (global::gp_Circ2d*)Module1.@new(56u);
            Buffer.MemoryCopy(__item, __copy, 56, 56);
            GC.KeepAlive(this);
            return new gp_Circ2d(__copy);
        }

        /// <summary>
        /// Distance from the array start to the part handed to the base. The constructor adds it
        /// and NativeInstance subtracts it, so both use this one constant.
        /// </summary>
        private const int TransientOffset = 20;
        private const int LowerBoundOffset = 4;
        private const int SizeOffset = 8;
        private const int DeletableOffset = 16;

        public unsafe TColgp_HArray1OfCirc2d(global::TColgp_HArray1OfCirc2d* nativeInstance) : base((global::Standard_Transient*)((byte*)nativeInstance + TransientOffset))
        {
        }

        public unsafe global::TColgp_HArray1OfCirc2d* NativeInstance
        {
            // A null base pointer stays null instead of becoming an address 20 bytes below zero.
            get { return _NativeInstance == null ? (global::TColgp_HArray1OfCirc2d*)null : (global::TColgp_HArray1OfCirc2d*)((byte*)_NativeInstance - TransientOffset); }
        }

        /// <summary>
        /// Size query
        /// </summary>
        public unsafe int Size() {
            // Offsets are measured from the array start given by NativeInstance, not from the
            // shifted base pointer.
            var __ret = *(int*)((byte*)NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Size query
        /// </summary>
        public unsafe int Length() {
            var __ret = *(int*)((byte*)NativeInstance + SizeOffset);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Size query == 0
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public unsafe bool IsEmpty() {
            var __ret = *(int*)((byte*)NativeInstance + SizeOffset) == 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Lower bound
        /// </summary>
        public unsafe int Lower() {
            var __ret = *(int*)((byte*)NativeInstance + LowerBoundOffset);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Upper bound computed from length and lower bound
        /// </summary>
        public unsafe int Upper() {
            // Upper is Lower + Size - 1, so Lower 0 and Size 11 give 10. An empty array gives
            // Lower - 1.
            var __ret = *(int*)((byte*)NativeInstance + LowerBoundOffset) + *(int*)((byte*)NativeInstance + SizeOffset) - 1;
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Directly set value in the specified position.
        /// <br>Usage:</br>
        /// TColStd_Array1OfCirc2d anArray(0, 10);
        /// Circ2d aCirc2dVar;
        /// anArray.SetValue (2, aCirc2dVar);
        /// @warning No check of the index theIndex is implemented.
        /// </summary>
        public unsafe void SetValue(int theIndex, global::TELVIBEX.Occt.gp_Circ2d theItem) {
            // theItem must be non-null because its NativeInstance is read before the call.
            Module1.aqvr((global::Circ2dArrayData*)NativeInstance, theIndex, theItem.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Only the lower bound changes and Size is kept, so Upper moves by the same amount. Size
        /// 11 with lower 0 moved to 5 shifts Upper from 10 to 15, and no element moves.
        /// </summary>
        public unsafe void UpdateLowerBound(int theLower) {
            *(int*)((byte*)NativeInstance + LowerBoundOffset) = theLower;
            System.GC.KeepAlive(this);
        }

        public unsafe void UpdateUpperBound(int theUpper) {
            *(int*)((byte*)NativeInstance + LowerBoundOffset) = theUpper - *(int*)((byte*)NativeInstance + SizeOffset) + 1;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Method to reshape the array : increases or decreases the size of the array.
        /// </summary>
        public unsafe void Resize(int theLower, int theUpper, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] bool theToCopyData) {
            Module1.aqvq((global::Circ2dArrayData*)NativeInstance, theLower, theUpper, theToCopyData);
            System.GC.KeepAlive(this);
        }

        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
        public unsafe global::System.Boolean IsDeletable() {
            // Any nonzero byte at this offset counts as true.
            var __ret = *((byte*)NativeInstance + DeletableOffset) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        public static unsafe global::TELVIBEX.Occt.TColgp_HArray1OfCirc2d CreateDowncasted(global::TColgp_HArray1OfCirc2d* instance)
        {
            // Each call makes a new wrapper, so several wrappers can share one native array.
            return new TColgp_HArray1OfCirc2d(instance);
        }

        public System.Collections.Generic.IEnumerator<gp_Circ2d> GetEnumerator()
        {
            // The range is Lower..Upper as read now, for example 0..10. An empty array gives Upper
            // below Lower.
            return new global::TELVIBEX.Occt.Circ2dEnumerator(this, Lower(), Upper());
        }

        public System.Collections.IEnumerator GetEnumerator2()
        {
            return new global::TELVIBEX.Occt.Circ2dEnumerator(this, Lower(), Upper());
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }
    }
}
