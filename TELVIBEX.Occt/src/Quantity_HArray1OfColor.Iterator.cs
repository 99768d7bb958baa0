/*
 * Declares an iterator over a color array that is started on a given list through the native
 * vector-iterator Init function.
 */
using System;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Quantity_HArray1OfColor : Standard_Transient, IQuantityColorList
{
    public sealed unsafe class Iterator : NativeObjectBase13
    {
        public Iterator(NativeColorArrayIterator* nativeInstance) : base(nativeInstance, false)
        {
        }

        public Iterator(NativeColorArrayIterator* nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
        {
        }

        public NativeColorArrayIterator* NativeInstance => _NativeInstance;

        /// <summary>
        /// Binds the iterator to theList by passing its native pointer, cast to ArrayBlock*, to the
        /// native Init. A null theList throws NullReferenceException before the native call.
        /// </summary>
        public void Init(Quantity_HArray1OfColor theList)
        {
            Module1.NCollection_BaseVector_Iterator_Init(_NativeInstance,
                (ArrayBlock*) theList.NativeInstance);

            GC.KeepAlive(this);
        }

        public void Initialize(Quantity_HArray1OfColor theList)
        {
            // The local shadows the property of the same name, so this does exactly what Init
            // does.
            var NativeInstance = (ArrayBlock*) theList.NativeInstance;
            Module1.NCollection_BaseVector_Iterator_Init(_NativeInstance, NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
