/*
 * Wraps a two-component unsigned 32-bit vector held in native memory, reading and writing its
 * slots through a uint* cast of the pointer kept by NativeVec2uBase. Unlike the byte variants,
 * Multiply runs in managed code, while Dot, Modulus and SquareModulus still go to NativeMethods.
 * Which constructor is used decides whether this wrapper owns the block. Every native access is
 * followed by GC.KeepAlive so finalization cannot release the block mid-call.
 */
#nullable disable

namespace TELVIBEX.Occt
{
    public sealed class Graphic3d_Vec2u :
        TELVIBEX.Occt.NativeVec2uBase
    {
        /// <summary>
        /// This is the non-owning wrap: the void* overload passes false, so releasing this wrapper
        /// leaves the native vector allocated.
        /// </summary>
        public unsafe Graphic3d_Vec2u(void* nativeInstance)
        : base(((NativeVec2uData*)nativeInstance), false)
        {
        }

        /// <summary>
        /// This is the owning wrap: the eight-byte block is freed when this wrapper is disposed or
        /// finalized.
        /// </summary>
        public unsafe Graphic3d_Vec2u(NativeVec2uData* nativeInstance)
        : base(nativeInstance, true)
        {
        }

        public unsafe NativeVec2uData* NativeInstance => _NativeInstance;

        public static int Length()
        {
            return 2;
        }

        public unsafe void SetValues(uint theX, uint theY)
        {
            uint* _this = (uint*)_NativeInstance;
            _this[0] = theX;
            _this[1] = theY;
            global::System.GC.KeepAlive(this);
        }

        public unsafe uint x()
        {
            uint obj = ((uint*)_NativeInstance)[0];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe uint y()
        {
            uint obj = ((uint*)_NativeInstance)[1];
            global::System.GC.KeepAlive(this);
            return obj;
        }

        /// <summary>
        /// Both vectors must still hold a pointer, because a disposed theOther has a null pointer
        /// that this method dereferences without a check.
        /// </summary>
        public unsafe bool IsEqual(TELVIBEX.Occt.Graphic3d_Vec2u theOther)
        {
            uint* other = (uint*)theOther._NativeInstance;
            uint* _this = (uint*)_NativeInstance;
            bool result = _this[0] == other[0] && _this[1] == other[1];
            global::System.GC.KeepAlive(this);
            return result;
        }

        public unsafe void Multiply(uint theFactor)
        {
            uint* _this = (uint*)_NativeInstance;
            // Unless the build enables checked arithmetic, products past uint.MaxValue wrap:
            // 3000000000 * 2 stores 1705032704.
            _this[0] = _this[0] * theFactor;
            _this[1] = _this[1] * theFactor;
            global::System.GC.KeepAlive(this);
        }

        public unsafe uint maxComp()
        {
            uint* _this = (uint*)_NativeInstance;
            uint x = _this[0];
            uint y = _this[1];
            // For x = 7, y = 2 this yields 7; minComp below mirrors the comparison.
            uint result = ((x <= y) ? y : x);
            global::System.GC.KeepAlive(this);
            return result;
        }

        public unsafe uint minComp()
        {
            uint* _this = (uint*)_NativeInstance;
            uint x = _this[0];
            uint y = _this[1];
            uint result = ((x >= y) ? y : x);
            global::System.GC.KeepAlive(this);
            return result;
        }

        public unsafe uint Dot(TELVIBEX.Occt.Graphic3d_Vec2u theOther)
        {
            uint obj = NativeMethods.Vec2uDot(_NativeInstance, theOther._NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe uint Modulus()
        {
            uint obj = NativeMethods.Vec2uModulus(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return obj;
        }

        public unsafe uint SquareModulus()
        {
            uint obj = NativeMethods.Vec2uSquareModulus(_NativeInstance);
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
            // Because the class is sealed, passing this test means obj is a Graphic3d_Vec2u, so
            // the cast below succeeds; equality here compares the two components, replacing the
            // base class's address comparison.
            if (!(type.Equals(type2) | type2.IsSubclassOf(type)))
            {
                global::System.GC.KeepAlive(this);
                return false;
            }

            uint* other = (uint*)((TELVIBEX.Occt.Graphic3d_Vec2u)obj)._NativeInstance;
            uint* _this = (uint*)_NativeInstance;
            bool result = _this[0] == other[0] && _this[1] == other[1];
            global::System.GC.KeepAlive(this);
            return result;
        }
    }
}
