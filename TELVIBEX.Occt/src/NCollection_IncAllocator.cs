/*
 * Wraps a native NCollection_IncAllocator and forwards its thread-safety and reset calls to
 * Module1, passing the pointer stored by the base class. The parameterless overloads fix the flag:
 * SetThreadSafe() passes true and Reset() passes false, the same as calling the bool overloads
 * with those values.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public sealed unsafe partial class NCollection_IncAllocator
        : global::TELVIBEX.Occt.NCollection_BaseAllocator
    {
        public unsafe NCollection_IncAllocator(global::NCollection_IncAllocator* nativeInstance) : base((global::NCollection_BaseAllocator*)nativeInstance)
        {
        }

        /// <summary>
        /// The values 0 to 4 order the levels from Min up to Max.
        /// </summary>
        public enum IBlockSizeLevel : int
        {
            Min = 0,
            Small = 1,
            Medium = 2,
            Large = 3,
            Max = 4,
        }

        public global::NCollection_IncAllocator* NativeInstance
        {
            get
            {
                return (global::NCollection_IncAllocator*)this._NativeInstance;
            }
        }

        public void SetThreadSafe()
        {
            // Same call as SetThreadSafe(true).
            global::Module1.apce((global::NCollection_IncAllocator*)this._NativeInstance, true);
            global::System.GC.KeepAlive(this);
        }

        public void SetThreadSafe([
            MarshalAs(UnmanagedType.U1)] bool theIsThreadSafe)
        {
            global::Module1.apce((global::NCollection_IncAllocator*)this._NativeInstance, theIsThreadSafe);
            global::System.GC.KeepAlive(this);
        }

        public void Reset()
        {
            // Equivalent to Reset(false), so theReleaseMemory reaches Module1.apcd as false.
            global::Module1.apcd((global::NCollection_IncAllocator*)this._NativeInstance, false);
            global::System.GC.KeepAlive(this);
        }

        public void Reset([
            MarshalAs(UnmanagedType.U1)] bool theReleaseMemory)
        {
            global::Module1.apcd((global::NCollection_IncAllocator*)this._NativeInstance, theReleaseMemory);
            global::System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Builds a new wrapper on each call, so two calls on one pointer give distinct managed
        /// objects.
        /// </summary>
        public static NCollection_IncAllocator CreateDowncasted(
            global::NCollection_IncAllocator* instance)
        {
            return new global::TELVIBEX.Occt.NCollection_IncAllocator(instance);
        }
    }
}
