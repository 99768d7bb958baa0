/*
 * Wraps a native 2D vector with magnitude and offers edits: setting coordinates, scaling by a
 * scalar and normalizing. Each method casts the base Geom2d_Vector pointer back to this type,
 * makes one Module1 call and then calls GC.KeepAlive(this). None of these methods returns a value.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Geom2d_VectorWithMagnitude : Geom2d_Vector
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom2d_VectorWithMagnitude(global::Geom2d_VectorWithMagnitude* nativeInstance) : base((global::Geom2d_Vector*)nativeInstance)
        {
        }

        public new global::Geom2d_VectorWithMagnitude* NativeInstance => (global::Geom2d_VectorWithMagnitude*)_NativeInstance;

        /// <summary>
        /// Sets both coordinates in one native call, whereas SetX and SetY each change only one.
        /// </summary>
        public void SetCoord(double X, double Y)
        {
            Module1.anke((global::Geom2d_VectorWithMagnitude*)_NativeInstance, X, Y);
            GC.KeepAlive(this);
        }

        public void SetX(double X)
        {
            Module1.ankc((global::Geom2d_VectorWithMagnitude*)_NativeInstance, X);
            GC.KeepAlive(this);
        }

        public void SetY(double Y)
        {
            Module1.ankb((global::Geom2d_VectorWithMagnitude*)_NativeInstance, Y);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Scalar is passed without a check, so a zero divisor reaches native code as is.
        /// </summary>
        public void Divide(double Scalar)
        {
            Module1.anjy((global::Geom2d_VectorWithMagnitude*)_NativeInstance, Scalar);
            GC.KeepAlive(this);
        }

        public void Multiply(double Scalar)
        {
            Module1.anjv((global::Geom2d_VectorWithMagnitude*)_NativeInstance, Scalar);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// No managed check for a zero-length vector is made before the native call.
        /// </summary>
        public void Normalize()
        {
            Module1.anju((global::Geom2d_VectorWithMagnitude*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public static Geom2d_VectorWithMagnitude CreateDowncasted(global::Geom2d_VectorWithMagnitude* instance)
        {
            return new Geom2d_VectorWithMagnitude(instance);
        }
    }
}
