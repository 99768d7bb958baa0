/*
 * Wraps a two-component unsigned-byte vector in native memory. SetValues, x, y, IsEqual, maxComp
 * and minComp index a byte* view of the pointer from NativeVec2ubBase, and Multiply, Dot, Modulus
 * and SquareModulus are passed to NativeMethods. Changes are made in place, so any other wrapper
 * around the same pointer sees them. Each native access is followed by GC.KeepAlive, which keeps
 * the wrapper, and so its finalizer, from running before the read or write completes.
 */
namespace TELVIBEX.Occt
{
    public sealed class Graphic3d_Vec2ub :
        TELVIBEX.Occt.NativeVec2ubBase
    {
        /// <summary>
        /// This is the borrowing constructor: the void* overload sets deleteOnFinalize to false, so
        /// this wrapper never frees the block.
        /// </summary>
        public unsafe Graphic3d_Vec2ub(void* nativeInstance)
        : base(((NativeVec2ubData*)nativeInstance), false)
        {
        }

        /// <summary>
        /// This is the owning constructor: Dispose or the finalizer hands the two-byte block to
        /// NativeMethods.delete.
        /// </summary>
        public unsafe Graphic3d_Vec2ub(NativeVec2ubData* nativeInstance)
        : base(nativeInstance, true)
        {
        }

        public unsafe NativeVec2ubData* NativeInstance => _NativeInstance;

        /// <summary>
        /// The value is static and fixed at 2, the number of byte slots every method here indexes.
        /// </summary>
        public static int Length()
        {
            return 2;
        }

        public unsafe void SetValues(byte theX, byte theY)
        {
            byte* _this = (byte*)_NativeInstance;
            _this[0] = theX;
            _this[1] = theY;
            global::System.GC.KeepAlive(this);
        }

        public unsafe byte x()
        {
            byte obj = ((byte*)_NativeInstance)[0];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe byte y()
        {
            byte obj = ((byte*)_NativeInstance)[1];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe bool IsEqual(TELVIBEX.Occt.Graphic3d_Vec2ub theOther)
        {
            byte* other = (byte*)theOther._NativeInstance;
            byte* _this = (byte*)_NativeInstance;
            bool result = _this[0] == other[0] && _this[1] == other[1];
            global::System.GC.KeepAlive(this);
            return result;
        }

        public unsafe void Multiply(byte theFactor)
        {
            NativeMethods.Vec2ubMultiply(_NativeInstance, theFactor);
            global::System.GC.KeepAlive(this);
        }

        public unsafe byte maxComp()
        {
            byte* _this = (byte*)_NativeInstance;
            byte x = _this[0];
            byte y = _this[1];
            byte result = ((x <= y) ? y : x);
            global::System.GC.KeepAlive(this);
            return result;
        }

        public unsafe byte minComp()
        {
            byte* _this = (byte*)_NativeInstance;
            byte x = _this[0];
            byte y = _this[1];
            // Ties return x; for x = 200, y = 40 the result is 40.
            byte result = ((x >= y) ? y : x);
            global::System.GC.KeepAlive(this);
            return result;
        }

        public unsafe byte Dot(TELVIBEX.Occt.Graphic3d_Vec2ub theOther)
        {
            byte obj = NativeMethods.Vec2ubDot(_NativeInstance, theOther._NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe byte Modulus()
        {
            byte obj = NativeMethods.Vec2ubModulus(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe byte SquareModulus()
        {
            byte obj = NativeMethods.Vec2ubSquareModulus(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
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
            // Because the class is sealed, only a Graphic3d_Vec2ub passes; both byte slots are
            // then compared, so two wrappers over different blocks holding equal bytes are Equal
            // here, whereas the base class would compare addresses.
            if (!(type.Equals(type2) | type2.IsSubclassOf(type)))
            {
                global::System.GC.KeepAlive(this);
                return false;
            }

            byte* other = (byte*)((TELVIBEX.Occt.Graphic3d_Vec2ub)obj)._NativeInstance;
            byte* _this = (byte*)_NativeInstance;
            bool result = _this[0] == other[0] && _this[1] == other[1];
            global::System.GC.KeepAlive(this);
            return result;
        }
    }
}
