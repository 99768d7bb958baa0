/*
 * Gives managed access to a native block of three doubles that is held by pointer. The X/Y/Z
 * getters, their red/green/blue aliases and SetValues index that pointer directly as a double
 * array. IsEqual, Multiply, maxComp, minComp, Dot, Modulus, SquareModulus and Normalize pass the
 * pointer to Module1 functions and return what those functions return. Each member ends with
 * GC.KeepAlive(this), which keeps the wrapper reachable until the native access has finished.
 */
namespace TELVIBEX.Occt {
    using System;
    using System.Runtime.CompilerServices;
    
    
    public sealed class Graphic3d_Vec3d : NativeVec3DataBase {
        
        /// <summary>
        /// The pointer must address three consecutive doubles that stay valid while this wrapper is
        /// used, because every accessor dereferences it without a check.
        /// </summary>
        public unsafe Graphic3d_Vec3d(DoubleVector3* nativeInstance) : base(nativeInstance, false) {
        }
        
        /// <summary>
        /// Passes false as the ownership flag, as the pointer constructor does. The base
        /// receives the address of the referenced struct.
        /// </summary>
        public unsafe Graphic3d_Vec3d(ref DoubleVector3 nativeInstance) : base((DoubleVector3*)Unsafe.AsPointer(ref nativeInstance), false) {
        }
        
        public unsafe DoubleVector3* NativeInstance {
            get {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// Static count of components, matching the three slots that SetValues writes and the
        /// getters read.
        /// </summary>
        public static int Length() {
            return 3;
        }
        
        /// <summary>
        /// Writes straight into native memory in the order X, Y, Z. For example, after SetValues(1,
        /// 2, 3), both GetY() and GetGreen() return 2.
        /// </summary>
        public unsafe void SetValues(double theX, double theY, double theZ) {
            var __ptr = (double*)_NativeInstance;
            __ptr[0] = theX;
            __ptr[1] = theY;
            __ptr[2] = theZ;
            GC.KeepAlive(this);
        }
        
        public unsafe double GetX() {
            var __ret = ((double*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Reads the same slot 0 as GetX, so the colour getters are second names for the same three
        /// values.
        /// </summary>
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
        
        /// <summary>
        /// The answer is whatever Module1.vzt returns for the two pointers. A null theOther throws
        /// before the call, because its pointer is read first.
        /// </summary>
        public unsafe bool IsEqual(TELVIBEX.Occt.Graphic3d_Vec3d theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.vzt(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Has no return value, so any effect of Module1.ycc lands in the native storage and is
        /// seen by every wrapper over the same address.
        /// </summary>
        public unsafe void Multiply(double theFactor) {
            Module1.ycc(_NativeInstance, theFactor);
            GC.KeepAlive(this);
        }
        
        public unsafe double maxComp() {
            var __ret = Module1.ybz(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double minComp() {
            var __ret = Module1.vzp(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double Dot(TELVIBEX.Occt.Graphic3d_Vec3d theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.yby(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double Modulus() {
            var __ret = Module1.ybx(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe double SquareModulus() {
            var __ret = Module1.nqi(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe void Normalize() {
            Module1.vzo(_NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Because the class is sealed, the type test lets through only another Graphic3d_Vec3d, so
        /// passing a Graphic3d_Vec3i gives false. The same object gives true and null gives false,
        /// both without a native call. Otherwise the result is Module1.vzt, the same call that
        /// IsEqual makes.
        /// </summary>
        public sealed override unsafe bool Equals(object obj) {
            if (object.ReferenceEquals(this, obj))
                return true;
            if (object.ReferenceEquals(null, obj))
                return false;
            if (this.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(this.GetType()))
                return false;
            var __arg0 = ((TELVIBEX.Occt.Graphic3d_Vec3d)obj)._NativeInstance;
            var __ret = Module1.vzt(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
