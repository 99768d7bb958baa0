/*
 * Exposes a native frame-statistics object to managed code, partly by reading and writing fields
 * at fixed byte offsets of its memory and partly by forwarding queries to Module1 routines.
 * FrameRate and FrameRateCpu find a record through the index stored at offset 304, which is also
 * what LastDataFrameIndex returns. They then read the doubles at offsets 48 and 56 of that record,
 * the offsets Graphic3d_FrameStatsData reads. ActiveDataFrame builds a separate native
 * Graphic3d_FrameStatsDataTmp block and wraps it. Every accessor calls GC.KeepAlive after touching
 * native memory so the wrapper stays reachable for the whole access.
 */
namespace TELVIBEX.Occt
{
    public class Graphic3d_FrameStats : Standard_Transient
    {
        /// <summary>
        /// Unsafe.AsPointer takes the address of the reference, so the wrapper points at that
        /// native object in place rather than at a copy.
        /// </summary>
        public unsafe Graphic3d_FrameStats(ref global::Graphic3d_FrameStats nativeInstance) : base((global::Standard_Transient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance))
        {
        }

        public unsafe Graphic3d_FrameStats(global::Graphic3d_FrameStats* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public unsafe global::Graphic3d_FrameStats* NativeInstance
        {
            get
            {
                return (global::Graphic3d_FrameStats*)_NativeInstance;
            }
        }

        /// <summary>
        /// Reads the double at byte offset 88; SetUpdateInterval writes the same field.
        /// </summary>
        public unsafe double UpdateInterval()
        {
            double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 88);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Nothing is validated, so zero or negative intervals are stored exactly as given.
        /// </summary>
        public unsafe void SetUpdateInterval(double theInterval)
        {
            *(double*)((global::System.IntPtr)_NativeInstance + 88) = theInterval;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Any nonzero byte at offset 308 counts as true; SetLongLineFormat stores its bool into
        /// that same byte.
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsLongLineFormat()
        {
            bool __ret = *(byte*)((global::System.IntPtr)_NativeInstance + 308) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe void SetLongLineFormat([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue)
        {
            *(bool*)((global::System.IntPtr)_NativeInstance + 308) = theValue;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads the double at offset 80 directly, with no native call.
        /// </summary>
        public unsafe double FrameDuration()
        {
            double __ret = *(double*)((global::System.IntPtr)_NativeInstance + 80);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// The buffer at offset 100 and the index at offset 304 go to Module1.aojn, and the double
        /// at offset 48 of the pointer it returns is the result. The index is the value
        /// LastDataFrameIndex reports, and offset 48 matches Graphic3d_FrameStatsData.FrameRate.
        /// </summary>
        public unsafe double FrameRate()
        {
            global::Graphic3d_FrameStats* nativeInstance = (global::Graphic3d_FrameStats*)_NativeInstance;
            double __ret = *(double*)((global::System.IntPtr)global::Module1.aojn((NativeBuffer*)((global::System.IntPtr)nativeInstance + 100), *(int*)((global::System.IntPtr)nativeInstance + 304)) + 48);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Same lookup as FrameRate, but reading offset 56, the field
        /// Graphic3d_FrameStatsData.FrameRateCpu reads.
        /// </summary>
        public unsafe double FrameRateCpu()
        {
            global::Graphic3d_FrameStats* nativeInstance = (global::Graphic3d_FrameStats*)_NativeInstance;
            double __ret = *(double*)((global::System.IntPtr)global::Module1.aojn((NativeBuffer*)((global::System.IntPtr)nativeInstance + 100), *(int*)((global::System.IntPtr)nativeInstance + 304)) + 56);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// The managed enum is cast by numeric value to the native enum, and Module1.wml supplies
        /// the count.
        /// </summary>
        public unsafe ulong CounterValue(Graphic3d_FrameStatsCounter theCounter)
        {
            ulong __ret = global::Module1.wml((global::Graphic3d_FrameStats*)_NativeInstance, (global::Graphic3d_FrameStatsCounter)theCounter);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// The timer enum is cast by value as in CounterValue, and Module1.wmk supplies the double.
        /// </summary>
        public unsafe double TimerValue(Graphic3d_FrameStatsTimer theTimer)
        {
            double __ret = global::Module1.wmk((global::Graphic3d_FrameStats*)_NativeInstance, (global::Graphic3d_FrameStatsTimer)theTimer);
            System.GC.KeepAlive(this);
            return __ret;
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool HasCulledLayers()
        {
            bool __ret = global::Module1.wmi((global::Graphic3d_FrameStats*)_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool HasCulledStructs()
        {
            bool __ret = global::Module1.wmh((global::Graphic3d_FrameStats*)_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reads the int at offset 304, the same index FrameRate and FrameRateCpu pass to
        /// Module1.aojn.
        /// </summary>
        public unsafe int LastDataFrameIndex()
        {
            int __ret = *(int*)((global::System.IntPtr)_NativeInstance + 304);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Builds a separate native block instead of pointing into this object. Memory from
        /// Module1.aipf is set up by aojq, then passed to Module1.vap together with the address at
        /// offset 120 of this object.
        /// </summary>
        public unsafe Graphic3d_FrameStatsDataTmp ActiveDataFrame()
        {
            global::Graphic3d_FrameStatsDataTmp* __retval;
            global::Graphic3d_FrameStatsDataTmp* memory = (global::Graphic3d_FrameStatsDataTmp*)global::Module1.aipf(104u);
            global::System.Boolean __didCloneCtorCall = false;
            // If aojq throws, the flag is still false, so the finally block hands the memory to
            // FreeSpan through ___CxxCallUnwindDelDtor before the exception propagates.
            try
            {
                if (memory != null)
                {
                    __retval = global::Module1.aojq(memory);
                    __didCloneCtorCall = true;
                }
                else
                {
                    __retval = null;
                    __didCloneCtorCall = true;
                }
            }
            finally
            {
                if (!__didCloneCtorCall)
                {
                    global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)(&global::Module1.FreeSpan), (void*)memory);
                }
            }
            global::Module1.vap(__retval, (global::Graphic3d_FrameStatsDataTmp*)((global::System.IntPtr)_NativeInstance + 120));
            System.GC.KeepAlive(this);
            // A null pointer is returned as null rather than wrapped.
            return (__retval == null) ? null : new Graphic3d_FrameStatsDataTmp(__retval);
        }

        /// <summary>
        /// Wraps the pointer as this exact type, without inspecting it.
        /// </summary>
        public static new unsafe Graphic3d_FrameStats CreateDowncasted(global::Graphic3d_FrameStats* instance)
        {
            return new Graphic3d_FrameStats(instance);
        }
    }
}
