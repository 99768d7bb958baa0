/*
 * Wraps a native block of four ints by pointer. The getters, including the red/green/blue/alpha
 * aliases, and SetValues index it as an int array. IsEqual, Multiply, maxComp, minComp and Dot go
 * through Module1 functions. GC.KeepAlive(this) at the end of each member keeps the wrapper alive
 * through the native access. The pointer is always non-owning here, since both constructors pass
 * false to NativeHandle4i.
 */
namespace TELVIBEX.Occt {
    using System;
    using System.Runtime.CompilerServices;
    
    
    public sealed class Graphic3d_Vec4i : NativeHandle4i {
        
        /// <summary>
        /// The four ints behind the pointer must outlive this wrapper. With false, NativeHandle4i
        /// only drops the pointer on release.
        /// </summary>
        public unsafe Graphic3d_Vec4i(IntVector4* nativeInstance) : base(nativeInstance, false) {
        }
        
        /// <summary>
        /// Passing false means release never deletes the struct's address, as with the pointer
        /// constructor.
        /// </summary>
        public unsafe Graphic3d_Vec4i(ref IntVector4 nativeInstance) : base((IntVector4*)Unsafe.AsPointer(ref nativeInstance), false) {
        }
        
        public unsafe IntVector4* NativeInstance {
            get {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// Four components, matching the 16-byte block that NativeHandle4i frees when it owns the
        /// storage.
        /// </summary>
        public static int Length() {
            return 4;
        }
        
        /// <summary>
        /// Fills slots 0 to 3 as X, Y, Z, W. For example, SetValues(10, 20, 30, 40) then GetBlue()
        /// returns 30.
        /// </summary>
        public unsafe void SetValues(int theX, int theY, int theZ, int theW) {
            var __ptr = (int*)_NativeInstance;
            __ptr[0] = theX;
            __ptr[1] = theY;
            __ptr[2] = theZ;
            __ptr[3] = theW;
            GC.KeepAlive(this);
        }
        
        public unsafe int GetX() {
            var __ret = ((int*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int GetRed() {
            var __ret = ((int*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int GetY() {
            var __ret = ((int*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int GetGreen() {
            var __ret = ((int*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int GetZ() {
            var __ret = ((int*)_NativeInstance)[2];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int GetBlue() {
            var __ret = ((int*)_NativeInstance)[2];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int GetW() {
            var __ret = ((int*)_NativeInstance)[3];
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Slot 3, shared with GetW.
        /// </summary>
        public unsafe int GetAlpha() {
            var __ret = ((int*)_NativeInstance)[3];
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns Module1.vqy for the two pointers. A null theOther throws as its pointer is read.
        /// </summary>
        public unsafe bool IsEqual(TELVIBEX.Occt.Graphic3d_Vec4i theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.vqy(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// No return value, so whatever Module1.vqx does shows up through the getters afterwards.
        /// </summary>
        public unsafe void Multiply(int theFactor) {
            Module1.vqx(_NativeInstance, theFactor);
            GC.KeepAlive(this);
        }
        
        public unsafe int maxComp() {
            var __ret = Module1.vqs(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int minComp() {
            var __ret = Module1.vqr(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int Dot(TELVIBEX.Occt.Graphic3d_Vec4i theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.vqq(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// The same object gives true and null gives false directly. Only another Graphic3d_Vec4i
        /// survives the type test, since the class is sealed, and then Module1.vqy decides instead
        /// of an address comparison.
        /// </summary>
        public sealed override unsafe bool Equals(object obj) {
            if (object.ReferenceEquals(this, obj))
                return true;
            if (object.ReferenceEquals(null, obj))
                return false;
            if (this.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(this.GetType()))
                return false;
            var __arg0 = ((TELVIBEX.Occt.Graphic3d_Vec4i)obj)._NativeInstance;
            var __ret = Module1.vqy(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
