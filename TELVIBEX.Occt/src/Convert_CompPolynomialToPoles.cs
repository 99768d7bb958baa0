/*
 * Exposes read-only queries on a native polynomial-to-poles converter: pole, degree and knot
 * counts and a completion flag. Each query forwards the stored pointer to a Module1 function and
 * keeps the wrapper alive until it returns. Nothing is cached, so every call reads the native
 * object's current state.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public sealed unsafe class Convert_CompPolynomialToPoles : CompPolynomialBase
    {
        /// <summary>
        /// Borrowed pointer; disposing this wrapper leaves the native object in place.
        /// </summary>
        public unsafe Convert_CompPolynomialToPoles(global::Convert_CompPolynomialToPoles* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Owned pointer; disposing this wrapper destroys and deallocates it.
        /// </summary>
        public unsafe Convert_CompPolynomialToPoles(void* nativeInstance) : base((global::Convert_CompPolynomialToPoles*)nativeInstance, true)
        {
        }

        public unsafe global::Convert_CompPolynomialToPoles* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }

        public unsafe int NbPoles()
        {
            int __ret = global::Module1.Convert_CompPolynomialToPoles_NbPoles(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Degree()
        {
            int __ret = global::Module1.Convert_CompPolynomialToPoles_Degree(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbKnots()
        {
            int __ret = global::Module1.Convert_CompPolynomialToPoles_NbKnots(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            // The flag comes straight from the native object, so it reflects whatever state that
            // object is in at the time of the call.
            bool __ret = global::Module1.Convert_CompPolynomialToPoles_IsDone(this._NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
