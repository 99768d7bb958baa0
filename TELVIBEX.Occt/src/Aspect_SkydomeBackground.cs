/*
 * Exposes a native skydome background object through a raw pointer and reads and writes its fields
 * in place. The getters read cloudiness, time, fogginess and size from byte offsets 24, 28, 32 and
 * 36 of the native object. Most setters pass the new value to a native function, but the time
 * setter stores into offset 28 directly. Each access ends with GC.KeepAlive, so an owning wrapper
 * cannot be finalized, and its object freed, while the access is still running.
 */
using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Skydome background data class
    /// </summary>
    public sealed unsafe class Aspect_SkydomeBackground : NativeHandleBase4
    {
        /// <summary>
        /// Borrows the pointer without taking ownership, so disposing or finalizing this wrapper
        /// leaves the native object alive.
        /// </summary>
        public Aspect_SkydomeBackground(global::Aspect_SkydomeBackground* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public Aspect_SkydomeBackground(global::Aspect_SkydomeBackground* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::Aspect_SkydomeBackground* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public float Cloudiness()
        {
            // Reads the raw float at offset 24, which works only while the pointer is non-null and
            // not yet freed.
            var __ret = *(float*)((byte*)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public float TimeParameter()
        {
            var __ret = *(float*)((byte*)NativeInstance + 28);
            GC.KeepAlive(this);
            return __ret;
        }

        public float Fogginess()
        {
            var __ret = *(float*)((byte*)NativeInstance + 32);
            GC.KeepAlive(this);
            return __ret;
        }

        public int Size()
        {
            var __ret = *(int*)((byte*)NativeInstance + 36);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// cloudiness setter
        /// </summary>
        public void SetCloudiness(float theCloudiness)
        {
            NativeMethods.Aspect_SkydomeBackground_SetCloudiness(this.NativeInstance, theCloudiness);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// time parameter setter
        /// </summary>
        public void SetTimeParameter(float theTime)
        {
            *(float*)((byte*)NativeInstance + 28) = theTime;
            // The store above writes offset 28, the same float TimeParameter reads, so the new
            // value is visible there at once.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// fogginess setter
        /// </summary>
        public void SetFogginess(float theFogginess)
        {
            NativeMethods.Aspect_SkydomeBackground_SetFogginess(this.NativeInstance, theFogginess);
            GC.KeepAlive(this);
        }

        public void SetSize(int theSize)
        {
            NativeMethods.Aspect_SkydomeBackground_SetSize(this.NativeInstance, theSize);
            GC.KeepAlive(this);
        }
    }
}
