/*
 * Wraps a native tracked-device interactive object and exposes its role, laser length, laser
 * colour and unit factor through the pointer held by the base class. Getters read native fields
 * directly. SetRole and SetUnitFactor write fields directly, while SetLaserColor and
 * SetLaserLength call native methods. Each call ends with GC.KeepAlive so the wrapper outlives the
 * native access.
 */
#pragma warning disable CS1591

using System;

namespace TELVIBEX.Occt
{
    public unsafe sealed partial class AIS_XRTrackedDevice : AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_XRTrackedDevice(global::AIS_XRTrackedDevice* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        /// Pointer to the native class.
        /// This should never be used except by generated code.
        public global::AIS_XRTrackedDevice* NativeInstance
        {
            get { return (global::AIS_XRTrackedDevice*)_NativeInstance; }
        }

        // Natural methods

        public Aspect_XRTrackedDeviceRole Role()
        {
            var ____result = ((global::AIS_XRTrackedDevice*)_NativeInstance)->myRole;
            // Keeping this wrapper reachable until after the read stops the garbage collector from
            // collecting it while the native field is still being accessed.
            GC.KeepAlive(this);
            return (Aspect_XRTrackedDeviceRole)____result;
        }

        public void SetRole(Aspect_XRTrackedDeviceRole theRole)
        {
            ((global::AIS_XRTrackedDevice*)_NativeInstance)->myRole = (global::Aspect_XRTrackedDeviceRole)theRole;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The colour's native struct is passed by reference, so theColor must wrap a live native
        /// instance.
        /// </summary>
        public void SetLaserColor(Quantity_Color theColor)
        {
            ((global::AIS_XRTrackedDevice*)_NativeInstance)->SetLaserColor(ref *(global::Quantity_Color*)theColor.NativeInstance);
            GC.KeepAlive(this);
        }

        public float LaserLength()
        {
            var ____result = ((global::AIS_XRTrackedDevice*)_NativeInstance)->myLength;
            GC.KeepAlive(this);
            return ____result;
        }

        /// <summary>
        /// Unlike SetUnitFactor, this calls the native setter instead of writing myLength directly.
        /// </summary>
        public void SetLaserLength(float theLength)
        {
            ((global::AIS_XRTrackedDevice*)_NativeInstance)->SetLaserLength(theLength);
            GC.KeepAlive(this);
        }

        public float UnitFactor()
        {
            var ____result = ((global::AIS_XRTrackedDevice*)_NativeInstance)->myUnitFactor;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetUnitFactor(float theFactor)
        {
            ((global::AIS_XRTrackedDevice*)_NativeInstance)->myUnitFactor = theFactor;
            GC.KeepAlive(this);
        }

        public static AIS_XRTrackedDevice CreateDowncasted(global::AIS_XRTrackedDevice* instance)
        {
            return new AIS_XRTrackedDevice(instance);
        }
    }
}
