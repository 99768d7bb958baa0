using System;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Quantity_Array1OfColor : NativeCollectionBase3, IQuantityColorList
{
    /// <summary>
    /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
    /// another from the lower bound at 4). No range check is made.
    /// The item is copied into a new native block of its own, so the wrapper does not point into
    /// this collection.
    /// </summary>
    public unsafe Quantity_Color Value(int theIndex)
    {
        byte* __header = (byte*)_NativeInstance;
        byte* __item = (byte*)*(uint*)(__header + 12) + 12 * (theIndex - *(int*)(__header + 4));
        var __copy = (global::Quantity_Color*)Module1.@new(12u);
        Buffer.MemoryCopy(__item, __copy, 12, 12);
        GC.KeepAlive(this);
        return new Quantity_Color(__copy);
    }

    public sealed unsafe class Iterator : NativeObjectBase13
    {
        /// <summary>
        /// Without the flag, the iterator does not own the native instance.
        /// </summary>
        public Iterator(NativeColorArrayIterator* nativeInstance) : base(nativeInstance, false)
        {
        }

        public Iterator(NativeColorArrayIterator* nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
        {
        }

        public NativeColorArrayIterator* NativeInstance => _NativeInstance;

        /// <summary>
        /// Init and Initialize make the same native call. theList is dereferenced, so null throws
        /// before the call.
        /// </summary>
        public void Init(Quantity_Array1OfColor theList)
        {
            var NativeInstance = theList.NativeInstance;
            Module1.NCollection_BaseVector_Iterator_Init(_NativeInstance, NativeInstance);
            GC.KeepAlive(this);
        }

        public void Initialize(Quantity_Array1OfColor theList)
        {
            var NativeInstance = theList.NativeInstance;
            Module1.NCollection_BaseVector_Iterator_Init(_NativeInstance, NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
