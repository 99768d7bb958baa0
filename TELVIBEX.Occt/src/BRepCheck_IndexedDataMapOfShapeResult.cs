/*
 * Declares an iterator wrapper for a native indexed data map, built from a raw iterator pointer.
 */
namespace TELVIBEX.Occt;

public sealed unsafe class BRepCheck_IndexedDataMapOfShapeResult : IndexedDataMapBase
{
    public sealed unsafe class Iterator : IteratorBase2
    {
        /// <summary>
        /// Passes false to the base, so the caller keeps ownership of the native iterator.
        /// </summary>
        public Iterator(NativeIndexedDataMap.Iterator* nativeInstance) : base(nativeInstance, false)
        {
        }

        public Iterator(NativeIndexedDataMap.Iterator* nativeInstance, bool ownsNativeInstance) : base(
            nativeInstance, ownsNativeInstance)
        {
        }

        public NativeIndexedDataMap.Iterator* NativeInstance => _NativeInstance;
    }
}
