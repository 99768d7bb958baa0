/*
 * Reads back the result of a native elementary-surface-to-BSpline conversion along two parametric
 * directions, U and V. For each direction it reports degree, pole and knot counts and periodicity.
 * It also gives weights on the pole grid and knots with their multiplicities. Every accessor
 * passes the pointer held by ElementarySurfaceBase to a Module1 function and keeps the wrapper
 * alive for that call. The cone and cylinder wrappers derive from it and add only typed pointer
 * accessors.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public unsafe class Convert_ElementarySurfaceToBSplineSurface : ElementarySurfaceBase
    {
        /// <summary>
        /// Parameterless path for derived wrappers, ending in the base Uninitialized constructor
        /// with a null pointer.
        /// </summary>
        protected Convert_ElementarySurfaceToBSplineSurface() { }

        /// <summary>
        /// Borrowing constructor: the base records false, so disposal never frees this native
        /// object.
        /// </summary>
        public unsafe Convert_ElementarySurfaceToBSplineSurface(global::Convert_ElementarySurfaceToBSplineSurface* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Owning constructor: disposal runs the native destroy and deallocate on this pointer.
        /// </summary>
        public unsafe Convert_ElementarySurfaceToBSplineSurface(void* nativeInstance) : base((global::Convert_ElementarySurfaceToBSplineSurface*)nativeInstance, true)
        {
        }

        public unsafe global::Convert_ElementarySurfaceToBSplineSurface* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }

        /// <summary>
        /// The U and V accessors come in matched pairs, each pair member calling its own separately
        /// named native function.
        /// </summary>
        public unsafe int UDegree()
        {
            int __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_UDegree(this._NativeInstance);
            // Holding the wrapper alive through the call prevents the finalizer from freeing the
            // native object while it is in use.
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int VDegree()
        {
            int __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_VDegree(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Poles form a grid of NbUPoles by NbVPoles entries, which Weight addresses with one index
        /// per direction.
        /// </summary>
        public unsafe int NbUPoles()
        {
            int __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_NbUPoles(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbVPoles()
        {
            int __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_NbVPoles(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbUKnots()
        {
            int __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_NbUKnots(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbVKnots()
        {
            int __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_NbVKnots(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Periodicity is reported separately per direction, so one direction can be periodic while
        /// the other is not.
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsUPeriodic()
        {
            bool __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_IsUPeriodic(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsVPeriodic()
        {
            bool __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_IsVPeriodic(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// The two indices select one entry of the pole grid; neither is range-checked before the
        /// native call.
        /// </summary>
        public unsafe double Weight(int UIndex, int VIndex)
        {
            double __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_Weight(this._NativeInstance, UIndex, VIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reads a single U knot by index; there is no bulk array accessor in this class.
        /// </summary>
        public unsafe double UKnot(int UIndex)
        {
            double __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_UKnot(this._NativeInstance, UIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Although the parameter is named UIndex, it is passed to the native VKnot function as the
        /// index along V.
        /// </summary>
        public unsafe double VKnot(int UIndex)
        {
            double __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_VKnot(this._NativeInstance, UIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Multiplicities are read one index at a time, matching the knot accessors for the same
        /// direction.
        /// </summary>
        public unsafe int UMultiplicity(int UIndex)
        {
            int __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_UMultiplicity(this._NativeInstance, UIndex);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int VMultiplicity(int VIndex)
        {
            int __ret = global::Module1.Convert_ElementarySurfaceToBSplineSurface_VMultiplicity(this._NativeInstance, VIndex);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
