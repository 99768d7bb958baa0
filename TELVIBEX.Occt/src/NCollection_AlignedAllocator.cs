/*
 * Wraps a native NCollection_AlignedAllocator pointer in a managed NCollection_BaseAllocator
 * subclass. The base constructor stores the pointer, and NativeInstance casts that stored base
 * pointer back to the aligned type.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class NCollection_AlignedAllocator
        : global::TELVIBEX.Occt.NCollection_BaseAllocator
    {
        public unsafe NCollection_AlignedAllocator(global::NCollection_AlignedAllocator* nativeInstance) : base((global::NCollection_BaseAllocator*)nativeInstance)
        {
        }

        public global::NCollection_AlignedAllocator* NativeInstance
        {
            get
            {
                return (global::NCollection_AlignedAllocator*)this._NativeInstance;
            }
        }

        /// <summary>
        /// Wraps the given pointer directly, even when it is null, since nothing is checked here.
        /// </summary>
        public static NCollection_AlignedAllocator CreateDowncasted(
            global::NCollection_AlignedAllocator* instance)
        {
            return new global::TELVIBEX.Occt.NCollection_AlignedAllocator(instance);
        }
    }
}
