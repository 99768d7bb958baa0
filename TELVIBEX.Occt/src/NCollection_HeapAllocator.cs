/*
 * Wraps a native heap allocator and stores its pointer in the base class under the base allocator
 * type.
 */
namespace TELVIBEX.Occt;


public unsafe sealed partial class NCollection_HeapAllocator : NCollection_BaseAllocator
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe NCollection_HeapAllocator(global::NCollection_HeapAllocator* nativeInstance) : base((global::NCollection_BaseAllocator*)nativeInstance)
    {
    }

    /// <summary>
    /// Casts the stored base pointer back to the heap allocator type.
    /// </summary>
    public unsafe global::NCollection_HeapAllocator* NativeInstance { get => (global::NCollection_HeapAllocator*)_NativeInstance; }
    public static NCollection_HeapAllocator CreateDowncasted(global::NCollection_HeapAllocator* instance) => new NCollection_HeapAllocator(instance);
}
