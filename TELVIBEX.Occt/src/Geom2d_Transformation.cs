/*
 * Exposes a native 2D transformation stored through its Standard_Transient base pointer. Queries
 * for sign, form, scale and matrix entries, and the edits Invert and Power, each forward to one
 * Module1 call followed by GC.KeepAlive(this). Form's native result is cast by number to the
 * managed TrsfForm.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{

    public sealed unsafe class Geom2d_Transformation : Standard_Transient
    {
        public Geom2d_Transformation(global::Geom2d_Transformation* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }


        public new global::Geom2d_Transformation* NativeInstance => (global::Geom2d_Transformation*)_NativeInstance;

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsNegative()
        {
            bool ret = Module1.anky((global::Geom2d_Transformation*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public TrsfForm Form()
        {
            var ret = Module1.ankx((global::Geom2d_Transformation*)_NativeInstance);
            GC.KeepAlive(this);
            return (TrsfForm)ret;
        }

        public double ScaleFactor()
        {
            double ret = Module1.ankw((global::Geom2d_Transformation*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Row and Col are passed through unchecked; the managed side adds no bounds handling.
        /// </summary>
        public double Value(int Row, int Col)
        {
            double ret = Module1.anku((global::Geom2d_Transformation*)_NativeInstance, Row, Col);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Invert and Power return nothing; whatever they change stays in the same native object
        /// this wrapper points to.
        /// </summary>
        public void Invert()
        {
            Module1.ankt((global::Geom2d_Transformation*)_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// N goes to native code as given, including zero or negative values.
        /// </summary>
        public void Power(int N)
        {
            Module1.ankp((global::Geom2d_Transformation*)_NativeInstance, N);
            GC.KeepAlive(this);
        }

        public static Geom2d_Transformation CreateDowncasted(global::Geom2d_Transformation* instance)
        {
            return new Geom2d_Transformation(instance);
        }
    }
}
