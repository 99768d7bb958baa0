/*
 * Wraps a native block of four floats by pointer, with X/Y/Z/W getters aliased as
 * red/green/blue/alpha. Those getters and SetValues index the pointer as a float array. IsEqual,
 * Multiply, maxComp, minComp and Dot delegate to Module1 functions. GC.KeepAlive(this) ends each
 * member, so the wrapper stays reachable until the native access is done. Ownership stays with
 * whoever supplied the pointer, because both constructors pass false to NativeHandle4f.
 */
namespace TELVIBEX.Occt {
    using System;
    using System.Runtime.CompilerServices;
    
    
    public sealed class Graphic3d_Vec4 : NativeHandle4f {
        
        /// <summary>
        /// The pointer must address four consecutive floats that outlive this wrapper. With false,
        /// NativeHandle4f never frees them.
        /// </summary>
        public unsafe Graphic3d_Vec4(FloatVector4* nativeInstance) : base(nativeInstance, false) {
        }
        
        /// <summary>
        /// Passing false means release never deletes the struct's address, as with the pointer
        /// constructor.
        /// </summary>
        public unsafe Graphic3d_Vec4(ref FloatVector4 nativeInstance) : base((FloatVector4*)Unsafe.AsPointer(ref nativeInstance), false) {
        }
        
        public unsafe FloatVector4* NativeInstance {
            get {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// Four components, matching the 16-byte block that NativeHandle4f frees when it owns the
        /// storage.
        /// </summary>
        public static int Length() {
            return 4;
        }
        
        /// <summary>
        /// Writes slots 0 to 3 in the order X, Y, Z, W. For example, SetValues(0.5f, 0f, 0f, 1f)
        /// makes GetAlpha() return 1.
        /// </summary>
        public unsafe void SetValues(float theX, float theY, float theZ, float theW) {
            var __ptr = (float*)_NativeInstance;
            __ptr[0] = theX;
            __ptr[1] = theY;
            __ptr[2] = theZ;
            __ptr[3] = theW;
            GC.KeepAlive(this);
        }
        
        public unsafe float GetX() {
            var __ret = ((float*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe float GetRed() {
            var __ret = ((float*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe float GetY() {
            var __ret = ((float*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe float GetGreen() {
            var __ret = ((float*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe float GetZ() {
            var __ret = ((float*)_NativeInstance)[2];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe float GetBlue() {
            var __ret = ((float*)_NativeInstance)[2];
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// The fourth slot, index 3, which only the four-component wrappers have.
        /// </summary>
        public unsafe float GetW() {
            var __ret = ((float*)_NativeInstance)[3];
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Same slot as GetW, under its colour name.
        /// </summary>
        public unsafe float GetAlpha() {
            var __ret = ((float*)_NativeInstance)[3];
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns Module1.vxk for the two pointers. A null theOther throws when its pointer is
        /// read.
        /// </summary>
        public unsafe bool IsEqual(TELVIBEX.Occt.Graphic3d_Vec4 theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.vxk(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// No result is returned, so any effect of Module1.ybj is visible through this wrapper's
        /// getters afterwards.
        /// </summary>
        public unsafe void Multiply(float theFactor) {
            Module1.ybj(_NativeInstance, theFactor);
            GC.KeepAlive(this);
        }
        
        public unsafe float maxComp() {
            var __ret = Module1.vxg(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe float minComp() {
            var __ret = Module1.vxf(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe float Dot(TELVIBEX.Occt.Graphic3d_Vec4 theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.vxe(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// The same-object and null checks answer without a native call. The type test admits only
        /// Graphic3d_Vec4, since the class is sealed, and the remaining case defers to Module1.vxk,
        /// as IsEqual does.
        /// </summary>
        public sealed override unsafe bool Equals(object obj) {
            if (object.ReferenceEquals(this, obj))
                return true;
            if (object.ReferenceEquals(null, obj))
                return false;
            if (this.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(this.GetType()))
                return false;
            var __arg0 = ((TELVIBEX.Occt.Graphic3d_Vec4)obj)._NativeInstance;
            var __ret = Module1.vxk(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
