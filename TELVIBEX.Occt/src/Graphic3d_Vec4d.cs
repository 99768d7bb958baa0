/*
 * Wraps a native block of four doubles by pointer, with X/Y/Z/W getters and their colour aliases.
 * Those getters and SetValues read and write the block as a double array. IsEqual, Multiply,
 * maxComp, minComp and Dot pass the pointer to Module1 functions. Each member ends with
 * GC.KeepAlive(this), so the wrapper cannot be collected while native memory is touched. Both
 * constructors give NativeHandle4d a pointer it will not free.
 */
namespace TELVIBEX.Occt {
    using System;
    using System.Runtime.CompilerServices;
    
    
    public sealed class Graphic3d_Vec4d : NativeHandle4d {
        
        /// <summary>
        /// The pointed-to four doubles must stay valid while this wrapper is used. Passing false
        /// means disposal only clears the pointer.
        /// </summary>
        public unsafe Graphic3d_Vec4d(NativeVec4d* nativeInstance) : base(nativeInstance, false) {
        }
        
        /// <summary>
        /// Passing false means release never deletes the struct's address, as with the pointer
        /// constructor.
        /// </summary>
        public unsafe Graphic3d_Vec4d(ref NativeVec4d nativeInstance) : base((NativeVec4d*)Unsafe.AsPointer(ref nativeInstance), false) {
        }
        
        public unsafe NativeVec4d* NativeInstance {
            get {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// Four components, matching the 32 bytes that NativeHandle4d frees when it owns the
        /// storage.
        /// </summary>
        public static int Length() {
            return 4;
        }
        
        /// <summary>
        /// Stores X, Y, Z, W into slots 0 to 3. For example, SetValues(1, 2, 3, 4) makes GetW() and
        /// GetAlpha() return 4.
        /// </summary>
        public unsafe void SetValues(double theX, double theY, double theZ, double theW) {
            var __ptr = (double*)_NativeInstance;
            __ptr[0] = theX;
            __ptr[1] = theY;
            __ptr[2] = theZ;
            __ptr[3] = theW;
            GC.KeepAlive(this);
        }
        
        public unsafe double GetX() {
            var __ret = ((double*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double GetRed() {
            var __ret = ((double*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double GetY() {
            var __ret = ((double*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double GetGreen() {
            var __ret = ((double*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double GetZ() {
            var __ret = ((double*)_NativeInstance)[2];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double GetBlue() {
            var __ret = ((double*)_NativeInstance)[2];
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double GetW() {
            var __ret = ((double*)_NativeInstance)[3];
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Reads slot 3, the same value as GetW.
        /// </summary>
        public unsafe double GetAlpha() {
            var __ret = ((double*)_NativeInstance)[3];
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Result of Module1.vvc on both pointers. theOther must be non-null.
        /// </summary>
        public unsafe bool IsEqual(TELVIBEX.Occt.Graphic3d_Vec4d theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.vvc(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns nothing, so any effect of Module1.ybg appears in the shared native block.
        /// </summary>
        public unsafe void Multiply(double theFactor) {
            Module1.ybg(_NativeInstance, theFactor);
            GC.KeepAlive(this);
        }
        
        public unsafe double maxComp() {
            var __ret = Module1.vux(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double minComp() {
            var __ret = Module1.vuw(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// The value comes from Module1.ybf on the two pointers, and it is a double here.
        /// </summary>
        public unsafe double Dot(TELVIBEX.Occt.Graphic3d_Vec4d theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.ybf(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Replaces NativeHandle4d's address comparison. Only another Graphic3d_Vec4d passes the
        /// type test, because the class is sealed, and the result then comes from Module1.vvc, the
        /// same call IsEqual uses.
        /// </summary>
        public sealed override unsafe bool Equals(object obj) {
            if (object.ReferenceEquals(this, obj))
                return true;
            if (object.ReferenceEquals(null, obj))
                return false;
            if (this.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(this.GetType()))
                return false;
            var __arg0 = ((TELVIBEX.Occt.Graphic3d_Vec4d)obj)._NativeInstance;
            var __ret = Module1.vvc(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
