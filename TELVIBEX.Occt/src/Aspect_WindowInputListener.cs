using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Window input event listener.
    /// </summary>
    public unsafe class Aspect_WindowInputListener : NativeInputListenerBase
    {
        protected Aspect_WindowInputListener() { }

        /// <summary>
        /// Borrows the listener: disposing this wrapper never frees the native object.
        /// </summary>
        public Aspect_WindowInputListener(global::Aspect_WindowInputListener* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public Aspect_WindowInputListener(global::Aspect_WindowInputListener* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::Aspect_WindowInputListener* NativeInstance
        {
            get { return _NativeInstance; }
        }

        /// <summary>
        /// @return last event time
        /// </summary>
        public double EventTime()
        {
            // Passes the address of a timer embedded at offset 8, so the elapsed time is measured
            // at the moment of the call.
            var __ret = NativeMethods.OSD_Timer_ElapsedTime((global::OSD_Timer*)((byte*)this.NativeInstance + 8));
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Return not touch mouse buttons constructed from Aspect_VKeyMouse_LeftButton, Aspect_VKeyMouse_MiddleButton, Aspect_VKeyMouse_RightButton bits.
        /// </summary>
        public uint PressedMouseButtons()
        {
            // Read as a signed int and returned as uint. The bit pattern is kept, so high button
            // bits survive.
            var __ret = *(int*)((byte*)NativeInstance + 152);
            GC.KeepAlive(this);
            return (uint)__ret;
        }

        /// <summary>
        /// Return last not touch mouse flags constructed from Aspect_VKeyFlags_CTRL, Aspect_VKeyFlags_SHIFT, Aspect_VKeyFlags_ALT bits.
        /// </summary>
        public uint LastMouseFlags()
        {
            // Same reinterpretation as PressedMouseButtons: bits are kept unchanged.
            var __ret = *(int*)((byte*)NativeInstance + 156);
            GC.KeepAlive(this);
            return (uint)__ret;
        }

        /// <summary>
        /// Return true if there are active touch points.
        /// </summary>
        public bool HasTouchPoints()
        {
            var __ret = NativeMethods.Aspect_WindowInputListener_HasTouchPoints(this.NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Return 3d mouse translation scaling.
        /// </summary>
        public float Get3dMouseTranslationScale()
        {
            // Translation and rotation scales are adjacent floats at offsets 232 and 236.
            var __ret = *(float*)((byte*)NativeInstance + 232);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Set 3d mouse translation scaling.
        /// </summary>
        public void Set3dMouseTranslationScale(float theScale)
        {
            *(float*)((byte*)NativeInstance + 232) = theScale;
            // Written straight into native memory; no native validation runs on the value.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return 3d mouse rotation scaling.
        /// </summary>
        public float Get3dMouseRotationScale()
        {
            var __ret = *(float*)((byte*)NativeInstance + 236);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Set 3d mouse rotation scaling.
        /// </summary>
        public void Set3dMouseRotationScale(float theScale)
        {
            *(float*)((byte*)NativeInstance + 236) = theScale;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return true if 3d mouse input treated as precise than quadrant.
        /// </summary>
        public bool To3dMousePreciseInput()
        {
            // Any nonzero byte at offset 240 counts as true.
            var __ret = *((byte*)NativeInstance + 240) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Set 3d mouse input scaling quadric level.
        /// </summary>
        public void Set3dMousePreciseInput(bool theIsQuadric)
        {
            *((byte*)NativeInstance + 240) = (byte)(theIsQuadric ? 1 : 0);
            // Keeps the wrapper alive until the direct write has finished.
            GC.KeepAlive(this);
        }
    }
}
