/*
 * Gives a GProp_GProps-based object a BRepGProp_VinertGK view of its native pointer and runs
 * Perform through Module1.alda, with a face and optionally a domain. The shorter overloads fill in
 * what the caller omits: 1.0E-3 for the tolerance and false for both flags. This way every call
 * reaches Module1.alda with a full set of arguments. GetErrorReached reads one double from the
 * native object directly instead of calling a routine.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class BRepGProp_VinertGK : global::TELVIBEX.Occt.GProp_GProps
    {
        public unsafe global::BRepGProp_VinertGK* NativeInstance => (global::BRepGProp_VinertGK*)_NativeInstance;

        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face theSurface, TELVIBEX.Occt.BRepGProp_Domain theDomain)
        {
            // Equivalent to Perform(theSurface, theDomain, 1.0E-3, false, false): the tolerance
            // and both flags take their defaults.
            var __ret = Module1.alda((global::BRepGProp_VinertGK*)_NativeInstance, theSurface.NativeInstance, theDomain.NativeInstance, 1.0E-3, false, false);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face theSurface, TELVIBEX.Occt.BRepGProp_Domain theDomain, double theTolerance)
        {
            // Only the tolerance comes from the caller; theCGFlag and theIFlag stay false.
            var __ret = Module1.alda((global::BRepGProp_VinertGK*)_NativeInstance, theSurface.NativeInstance, theDomain.NativeInstance, theTolerance, false, false);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face theSurface, TELVIBEX.Occt.BRepGProp_Domain theDomain, double theTolerance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean theCGFlag)
        {
            // theIFlag is still fixed at false; with a domain, only the next overload lets a
            // caller set it.
            var __ret = Module1.alda((global::BRepGProp_VinertGK*)_NativeInstance, theSurface.NativeInstance, theDomain.NativeInstance, theTolerance, theCGFlag, false);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face theSurface, TELVIBEX.Occt.BRepGProp_Domain theDomain, double theTolerance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean theCGFlag, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean theIFlag)
        {
            var __ret = Module1.alda((global::BRepGProp_VinertGK*)_NativeInstance, theSurface.NativeInstance, theDomain.NativeInstance, theTolerance, theCGFlag, theIFlag);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face theSurface)
        {
            // Without a domain the call goes to the other Module1.alda overload. For example,
            // Perform(face) sends face, 1.0E-3, false, false.
            var __ret = Module1.alda((global::BRepGProp_VinertGK*)_NativeInstance, theSurface.NativeInstance, 1.0E-3, false, false);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face theSurface, double theTolerance)
        {
            var __ret = Module1.alda((global::BRepGProp_VinertGK*)_NativeInstance, theSurface.NativeInstance, theTolerance, false, false);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face theSurface, double theTolerance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean theCGFlag)
        {
            // Passes false for theIFlag, so without a domain only the overload below can set that
            // flag.
            var __ret = Module1.alda((global::BRepGProp_VinertGK*)_NativeInstance, theSurface.NativeInstance, theTolerance, theCGFlag, false);
            global::System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// this method performs the GaussKronrod's calculations with the given tolerance.
        /// </summary>
        /// <param name="theSurface">[in] Surface to calculate properties for.</param>
        /// <param name="theTolerance">[in] tolerance for calculation properties.
        ///    default value: 0.001.</param>
        /// <param name="theCGFlag">[in] flag that points out that only 
        ///    volume properties can be calculated. Default value: false.</param>
        /// <param name="theIFlag">[in] flag that points out that only 
        ///    inertia properties can be calculated. Default value: false.</param>
        public unsafe double Perform(TELVIBEX.Occt.BRepGProp_Face theSurface, double theTolerance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean theCGFlag, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)] Boolean theIFlag)
        {
            var __ret = Module1.alda((global::BRepGProp_VinertGK*)_NativeInstance, theSurface.NativeInstance, theTolerance, theCGFlag, theIFlag);
            global::System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns the achieved error.
        /// </summary>
        public unsafe Double GetErrorReached()
        {
            // Reads a double at a fixed byte offset of the native object, with no native call. It
            // returns whatever is stored there at that moment and depends on the native layout
            // keeping that offset.
            var __ret = *(double*)((byte*)_NativeInstance + 128);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
    }
}
