/*
 * Gives read and write access to a native pick result by reading and writing its fields directly,
 * with Invalidate going through Module1.znj. Double.MaxValue acts as the unset marker: IsValid
 * tests the depth against it, and HasPickedPoint tests the picked point's X coordinate.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class SelectBasics_PickResult : PickResultBase
    {
        /// <summary>
        /// Non-owning by default, so the native pick result is not freed when this wrapper is
        /// released.
        /// </summary>
        public SelectBasics_PickResult(global::SelectBasics_PickResult* nativeInstance) : base(nativeInstance, false)
        {
        }
        public SelectBasics_PickResult(global::SelectBasics_PickResult* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        public global::SelectBasics_PickResult* NativeInstance
        {
            get { return ((global::SelectBasics_PickResult*)_NativeInstance); }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsValid()
        {
            int __ret;
            // Any depth other than Double.MaxValue counts as valid, including zero, negative
            // values and NaN.
            if (((global::SelectBasics_PickResult*)_NativeInstance)->myDepth != Double.MaxValue)
            {
                __ret = 1;
            }
            else
            {
                __ret = 0;
            }
            global::System.GC.KeepAlive(this);
            return ((byte)(__ret)) != 0;
        }
        public void Invalidate()
        {
            Module1.znj(((global::SelectBasics_PickResult*)_NativeInstance));
            global::System.GC.KeepAlive(this);
        }
        public double Depth()
        {
            double __ret = ((global::SelectBasics_PickResult*)_NativeInstance)->myDepth;
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Writes the field directly; passing Double.MaxValue makes IsValid return false
        /// afterwards.
        /// </summary>
        public void SetDepth(double theDepth)
        {
            ((global::SelectBasics_PickResult*)_NativeInstance)->myDepth = theDepth;
            global::System.GC.KeepAlive(this);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasPickedPoint()
        {
            int __ret;
            // Only X is checked, so a point whose X is Double.MaxValue reads as absent whatever
            // its Y and Z are.
            if (((global::SelectBasics_PickResult*)_NativeInstance)->myPickPnt.X() != Double.MaxValue)
            {
                __ret = 1;
            }
            else
            {
                __ret = 0;
            }
            global::System.GC.KeepAlive(this);
            return ((byte)(__ret)) != 0;
        }
        public double DistToGeomCenter()
        {
            double __ret = ((global::SelectBasics_PickResult*)_NativeInstance)->myDistToGeomCenter;
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Stored as given with no range check; DistToGeomCenter returns it unchanged.
        /// </summary>
        public void SetDistToGeomCenter(double theDistToCenter)
        {
            ((global::SelectBasics_PickResult*)_NativeInstance)->myDistToGeomCenter = theDistToCenter;
            global::System.GC.KeepAlive(this);
        }
    }
}
