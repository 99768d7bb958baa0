/*
 * Wraps a native NCollection_AccAllocator pointer as a managed NCollection_BaseAllocator. The base
 * constructor stores the pointer, and NativeInstance casts the stored base pointer back to the
 * derived native type on each read.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class NCollection_AccAllocator
        : global::TELVIBEX.Occt.NCollection_BaseAllocator
    {
        public unsafe NCollection_AccAllocator(global::NCollection_AccAllocator* nativeInstance) : base((global::NCollection_BaseAllocator*)nativeInstance)
        {
        }

        public global::NCollection_AccAllocator* NativeInstance
        {
            get
            {
                return (global::NCollection_AccAllocator*)this._NativeInstance;
            }
        }

        /// <summary>
        /// Every call builds a new wrapper around the given pointer, with no null check or type
        /// test.
        /// </summary>
        public static NCollection_AccAllocator CreateDowncasted(
            global::NCollection_AccAllocator* instance)
        {
            return new global::TELVIBEX.Occt.NCollection_AccAllocator(instance);
        }
    }
}
