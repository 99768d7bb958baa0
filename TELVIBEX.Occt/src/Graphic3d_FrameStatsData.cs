/*
 * Wraps native frame statistics whose four rate values sit at byte offsets 48, 56, 64 and 72 and
 * are read directly, while Reset and FillMax go through Module1. The constructor that is called
 * decides whether the native memory is owned, and NativeStatsBase acts on that choice.
 */
namespace TELVIBEX.Occt
{
    public class Graphic3d_FrameStatsData : NativeStatsBase
    {
        /// <summary>
        /// Wraps the referenced native object in place and passes false to the base, so disposal
        /// never deletes it.
        /// </summary>
        public unsafe Graphic3d_FrameStatsData(ref global::Graphic3d_FrameStatsData nativeInstance) : base((global::Graphic3d_FrameStatsData*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Passes true, so disposing or finalizing this wrapper deletes the native object through
        /// NativeStatsBase.DeleteInstance.
        /// </summary>
        public unsafe Graphic3d_FrameStatsData(global::Graphic3d_FrameStatsData* nativeInstance) : base(nativeInstance, true)
        {
        }

        public unsafe global::Graphic3d_FrameStatsData* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe double FrameRate()
        {
            double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 48);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe double FrameRateCpu()
        {
            double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 56);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe double ImmediateFrameRate()
        {
            double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 64);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe double ImmediateFrameRateCpu()
        {
            double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 72);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe void Reset()
        {
            global::Module1.aojs(_NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// theOther's pointer is read directly, so a null theOther throws NullReferenceException
        /// before Module1.aojr runs.
        /// </summary>
        public unsafe void FillMax(Graphic3d_FrameStatsData theOther)
        {
            global::Module1.aojr(_NativeInstance, theOther._NativeInstance);
            System.GC.KeepAlive(this);
        }
    }
}
