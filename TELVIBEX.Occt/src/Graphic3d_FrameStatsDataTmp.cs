/*
 * Adds writable access to the four rate fields at offsets 48, 56, 64 and 72 that
 * Graphic3d_FrameStatsData only reads, plus timer flushing and a reset of its own. Each setter
 * writes straight into native memory with no validation.
 */
namespace TELVIBEX.Occt
{
    public sealed partial class Graphic3d_FrameStatsDataTmp : Graphic3d_FrameStatsData
    {
        public unsafe global::Graphic3d_FrameStatsDataTmp* NativeInstance
        {
            get
            {
                return (global::Graphic3d_FrameStatsDataTmp*)_NativeInstance;
            }
        }

        /// <summary>
        /// A value set here is what the inherited FrameRate returns, since both use offset 48.
        /// </summary>
        public unsafe double ChangeFrameRate
        {
            get
            {
                double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 48);
                System.GC.KeepAlive(this);
                return __ret;
            }

            set
            {
                *(double*)((global::System.IntPtr)_NativeInstance + 48) = value;
                System.GC.KeepAlive(this);
            }
        }

        public unsafe double ChangeFrameRateCpu
        {
            get
            {
                double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 56);
                System.GC.KeepAlive(this);
                return __ret;
            }

            set
            {
                *(double*)((global::System.IntPtr)_NativeInstance + 56) = value;
                System.GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Offset 64 is the field the inherited ImmediateFrameRate reads, so writes here show up
        /// there immediately.
        /// </summary>
        public unsafe double ChangeImmediateFrameRate
        {
            get
            {
                double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 64);
                System.GC.KeepAlive(this);
                return __ret;
            }

            set
            {
                *(double*)((global::System.IntPtr)_NativeInstance + 64) = value;
                System.GC.KeepAlive(this);
            }
        }

        public unsafe double ChangeImmediateFrameRateCpu
        {
            get
            {
                double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 72);
                System.GC.KeepAlive(this);
                return __ret;
            }

            set
            {
                *(double*)((global::System.IntPtr)_NativeInstance + 72) = value;
                System.GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// theNbFrames is cast to uint before the native call, so only its low 32 bits arrive; for
        /// example, 4294967297 arrives as 1.
        /// </summary>
        public unsafe void FlushTimers(ulong theNbFrames, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theIsFinal)
        {
            global::Module1.aojp((global::Graphic3d_FrameStatsDataTmp*)_NativeInstance, (uint)theNbFrames, theIsFinal);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Hides rather than overrides the base Reset, so a reference typed as
        /// Graphic3d_FrameStatsData calls Module1.aojs instead of aojo.
        /// </summary>
        public unsafe void Reset()
        {
            global::Module1.aojo((global::Graphic3d_FrameStatsDataTmp*)_NativeInstance);
            System.GC.KeepAlive(this);
        }
    }
}
