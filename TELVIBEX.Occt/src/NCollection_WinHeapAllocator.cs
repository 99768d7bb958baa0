/*
 * Wraps a native NCollection_WinHeapAllocator pointer as a managed NCollection_BaseAllocator. The
 * base constructor keeps the pointer, and NativeInstance casts the stored base pointer back to the
 * derived type.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class NCollection_WinHeapAllocator
        : global::TELVIBEX.Occt.NCollection_BaseAllocator
    {
        public unsafe NCollection_WinHeapAllocator(global::NCollection_WinHeapAllocator* nativeInstance) : base((global::NCollection_BaseAllocator*)nativeInstance)
        {
        }

        public global::NCollection_WinHeapAllocator* NativeInstance
        {
            get
            {
                return (global::NCollection_WinHeapAllocator*)this._NativeInstance;
            }
        }

        /// <summary>
        /// Wraps the given pointer directly without a null check or type test.
        /// </summary>
        public static NCollection_WinHeapAllocator CreateDowncasted(
            global::NCollection_WinHeapAllocator* instance)
        {
            return new global::TELVIBEX.Occt.NCollection_WinHeapAllocator(instance);
        }
    }
}
