using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// The ref constructor borrows the instance. Unsafe.AsPointer does not pin, so the referenced
    /// instance must neither move nor be freed while this wrapper lives.
    /// </summary>
    public sealed class BSplCLib_CacheParams : NativeCacheParamsBase
    {
        /// <see cref="BSplCLib_CacheParams"/>
        public unsafe BSplCLib_CacheParams(ref global::BSplCLib_CacheParams nativeInstance) : base((global::BSplCLib_CacheParams*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <see cref="BSplCLib_CacheParams"/>
        public unsafe BSplCLib_CacheParams(global::BSplCLib_CacheParams* nativeInstance) : base(nativeInstance, true)
        {
        }

        public unsafe global::BSplCLib_CacheParams* NativeInstance
        {
            get
            {
                return (global::BSplCLib_CacheParams*) _NativeInstance;
            }
        }

        /// <summary>
        /// These properties access native memory directly at fixed byte offsets that must match the
        /// native layout. The doubles sit at 32 and 40, eight bytes apart. There is no disposal
        /// check, so they require a live instance.
        /// </summary>
        public unsafe double SpanStart
        {
            get
            {
                return *(double*)((nint)_NativeInstance + 32);
            }
            set
            {
                *(double*)((nint)_NativeInstance + 32) = value;
            }
        }

        public unsafe double SpanLength
        {
            get
            {
                return *(double*)((nint)_NativeInstance + 40);
            }
            set
            {
                *(double*)((nint)_NativeInstance + 40) = value;
            }
        }

        /// <summary>
        /// The int at offset 48 ends at byte 52, inside the 56 bytes that NativeCacheParamsBase
        /// frees.
        /// </summary>
        public unsafe int SpanIndex
        {
            get
            {
                return *(int*)((nint)_NativeInstance + 48);
            }
            set
            {
                *(int*)((nint)_NativeInstance + 48) = value;
            }
        }

        /// <summary>
        /// <para>Normalizes the parameter <c>theParameter</c> according to the knots values of the spans located at cache and according to the period.</para>
        /// </summary>
        public unsafe double PeriodicNormalization(double theParameter)
        {
            double ret = Module1.shf(_NativeInstance, theParameter);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Helper function, returns <c>Standard_True</c> if the cached Span can be applied to the periodic <c>theParameter</c> without normalization, otherwise returns <c>Standard_False</c>.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsCacheValid(double theParameter)
        {
            // Per the summary, true means the cached span applies to this parameter and
            // PeriodicNormalization is not needed.
            bool ret = Module1.she(_NativeInstance, theParameter);
            
            System.GC.KeepAlive(this);
            return ret;
        }
    }
}
