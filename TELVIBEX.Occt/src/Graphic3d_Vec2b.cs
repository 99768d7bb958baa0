/*
 * Wraps a two-component signed-byte vector stored in native memory. SetValues, x, y, IsEqual,
 * maxComp and minComp cast the held pointer to sbyte* and read or write slots 0 and 1 directly,
 * while Multiply, Dot, Modulus and SquareModulus delegate to NativeMethods. Lifetime and ownership
 * come from NativeVec2bBase, which decides at construction whether disposal frees the block. Each
 * method that touches native memory ends with GC.KeepAlive so the finalizer cannot free the block
 * while it is still being read. No accessor is usable after Dispose, since the pointer is then
 * null.
 */
namespace TELVIBEX.Occt
{
    public sealed class Graphic3d_Vec2b :
        TELVIBEX.Occt.NativeVec2bBase
    {
        /// <summary>
        /// A void* selects this overload, which wraps the block without owning it, so Dispose and
        /// the finalizer only drop the pointer and the caller stays responsible for freeing it.
        /// </summary>
        public unsafe Graphic3d_Vec2b(void* nativeInstance)
        : base(((NativeVec2bData*)nativeInstance), false)
        {
        }

        /// <summary>
        /// A typed pointer makes this wrapper the owner, so disposal or finalization frees the
        /// two-byte block through DeleteInstance.
        /// </summary>
        public unsafe Graphic3d_Vec2b(NativeVec2bData* nativeInstance)
        : base(nativeInstance, true)
        {
        }

        public unsafe NativeVec2bData* NativeInstance => _NativeInstance;

        public static int Length()
        {
            return 2;
        }

        public unsafe void SetValues(sbyte theX, sbyte theY)
        {
            sbyte* _this = (sbyte*)_NativeInstance;
            _this[0] = theX;
            _this[1] = theY;
            global::System.GC.KeepAlive(this);
        }

        public unsafe sbyte x()
        {
            sbyte obj = ((sbyte*)_NativeInstance)[0];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe sbyte y()
        {
            sbyte obj = ((sbyte*)_NativeInstance)[1];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe bool IsEqual(TELVIBEX.Occt.Graphic3d_Vec2b theOther)
        {
            sbyte* other = (sbyte*)theOther._NativeInstance;
            sbyte* _this = (sbyte*)_NativeInstance;
            bool result = _this[0] == other[0] && _this[1] == other[1];
            global::System.GC.KeepAlive(this);
            return result;
        }

        public unsafe void Multiply(sbyte theFactor)
        {
            NativeMethods.Vec2bMultiply(_NativeInstance, theFactor);
            global::System.GC.KeepAlive(this);
        }

        public unsafe sbyte maxComp()
        {
            sbyte* _this = (sbyte*)_NativeInstance;
            sbyte x = _this[0];
            sbyte y = _this[1];
            // Ties return y, which equals x anyway; for x = -3, y = 5 this gives 5.
            sbyte result = ((x <= y) ? y : x);
            global::System.GC.KeepAlive(this);
            return result;
        }

        public unsafe sbyte minComp()
        {
            sbyte* _this = (sbyte*)_NativeInstance;
            sbyte x = _this[0];
            sbyte y = _this[1];
            sbyte result = ((x >= y) ? y : x);
            global::System.GC.KeepAlive(this);
            return result;
        }

        public unsafe sbyte Dot(TELVIBEX.Occt.Graphic3d_Vec2b theOther)
        {
            sbyte obj = NativeMethods.Vec2bDot(_NativeInstance, theOther._NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe sbyte Modulus()
        {
            sbyte obj = NativeMethods.Vec2bModulus(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe sbyte SquareModulus()
        {
            sbyte obj = NativeMethods.Vec2bSquareModulus(_NativeInstance);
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
            // Because the class is sealed, only a Graphic3d_Vec2b passes this test, so the cast
            // below succeeds; unlike the base class, equality here compares component values
            // rather than addresses.
            if (!(type.Equals(type2) | type2.IsSubclassOf(type)))
            {
                global::System.GC.KeepAlive(this);
                return false;
            }

            sbyte* other = (sbyte*)((TELVIBEX.Occt.Graphic3d_Vec2b)obj)._NativeInstance;
            sbyte* _this = (sbyte*)_NativeInstance;
            bool result = _this[0] == other[0] && _this[1] == other[1];
            global::System.GC.KeepAlive(this);
            return result;
        }
    }
}
