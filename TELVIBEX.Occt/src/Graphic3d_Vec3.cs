/*
 * Wraps a three-component single-precision vector in native memory. Only SetValues and the
 * component getters touch the floats directly, through a float* cast. Equality, scaling, extrema,
 * dot product, length and normalization are all computed by NativeMethods on the pointer held by
 * NativeVec3Base. The r, g and b getters read the same slots as x, y and z, so the vector can also
 * serve as a colour. Each native access ends in GC.KeepAlive so that finalization cannot free the
 * block during the call.
 */
namespace TELVIBEX.Occt
{
    public sealed class Graphic3d_Vec3 :
        TELVIBEX.Occt.NativeVec3Base
    {
        /// <summary>
        /// Wraps an existing block without taking ownership; the void* overload passes false, so
        /// disposal only clears the pointer.
        /// </summary>
        public unsafe Graphic3d_Vec3(void* nativeInstance)
        : base(((NativeVec3fData*)nativeInstance), false)
        {
        }

        /// <summary>
        /// Takes ownership of the block, which is then released when the wrapper is disposed or
        /// finalized.
        /// </summary>
        public unsafe Graphic3d_Vec3(NativeVec3fData* nativeInstance)
        : base(nativeInstance, true)
        {
        }

        public unsafe NativeVec3fData* NativeInstance => _NativeInstance;

        /// <summary>
        /// The value is fixed at 3, matching the three float slots that SetValues writes.
        /// </summary>
        public static int Length()
        {
            return 3;
        }

        public unsafe void SetValues(float theX, float theY, float theZ)
        {
            float* _this = (float*)_NativeInstance;
            _this[0] = theX;
            _this[1] = theY;
            _this[2] = theZ;
            global::System.GC.KeepAlive(this);
        }

        public unsafe float x()
        {
            float obj = ((float*)_NativeInstance)[0];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        /// <summary>
        /// Reads slot 0, the same float as x(), so writing through SetValues changes both.
        /// </summary>
        public unsafe float r()
        {
            float obj = ((float*)_NativeInstance)[0];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe float y()
        {
            float obj = ((float*)_NativeInstance)[1];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe float g()
        {
            float obj = ((float*)_NativeInstance)[1];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe float z()
        {
            float obj = ((float*)_NativeInstance)[2];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe float b()
        {
            float obj = ((float*)_NativeInstance)[2];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe bool IsEqual(TELVIBEX.Occt.Graphic3d_Vec3 theOther)
        {
            // Equality is decided natively, and Equals below reuses the same call, so both agree
            // on how the floats compare.
            bool obj = NativeMethods.Vec3fIsEqual(_NativeInstance, theOther._NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe void Multiply(float theFactor)
        {
            NativeMethods.Vec3fMultiply(_NativeInstance, theFactor);
            global::System.GC.KeepAlive(this);
        }

        public unsafe float maxComp()
        {
            float obj = NativeMethods.Vec3fMaxComp(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe float minComp()
        {
            float obj = NativeMethods.Vec3fMinComp(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe float Dot(TELVIBEX.Occt.Graphic3d_Vec3 theOther)
        {
            float obj = NativeMethods.Vec3fDot(_NativeInstance, theOther._NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe float Modulus()
        {
            float obj = NativeMethods.Vec3fModulus(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe float SquareModulus()
        {
            float obj = NativeMethods.Vec3fSquareModulus(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        /// <summary>
        /// Rescales the components in place through the native call, so every wrapper over the same
        /// pointer sees the new values.
        /// </summary>
        public unsafe void Normalize()
        {
            NativeMethods.Vec3fNormalize(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        public sealed override unsafe bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            if (object.ReferenceEquals(null, obj))
            {
                global::System.GC.KeepAlive(this);
                return false;
            }

            global::System.Type type = base.GetType();
            global::System.Type type2 = obj.GetType();
            // Because the class is sealed, only a Graphic3d_Vec3 passes, so the cast below
            // succeeds.
            if (!(type.Equals(type2) | type2.IsSubclassOf(type)))
            {
                global::System.GC.KeepAlive(this);
                return false;
            }

            bool obj2 = NativeMethods.Vec3fIsEqual(_NativeInstance, ((TELVIBEX.Occt.Graphic3d_Vec3)obj)._NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj2;
        }
    }
}
