/*
 * Wraps a native block of three ints by pointer. The getters and SetValues index that pointer as
 * an int array, and the comparison, scaling, extrema, Dot, Modulus, SquareModulus and Normalize
 * members pass it to Module1 functions. Every member closes with GC.KeepAlive(this), so the
 * wrapper cannot be finalized while its storage is in use. Both constructors hand NativeHandle3i a
 * non-owning pointer.
 */
namespace TELVIBEX.Occt {
    using System;
    using System.Runtime.CompilerServices;
    
    
    public sealed class Graphic3d_Vec3i : NativeHandle3i {
        
        /// <summary>
        /// With false, NativeHandle3i's release only forgets the pointer and never frees it.
        /// Whoever allocated the three ints must free them and keep them alive while this wrapper
        /// is used.
        /// </summary>
        public unsafe Graphic3d_Vec3i(IntVector3* nativeInstance) : base(nativeInstance, false) {
        }
        
        /// <summary>
        /// Passing false means release never deletes the struct's address, as with the pointer
        /// constructor.
        /// </summary>
        public unsafe Graphic3d_Vec3i(ref IntVector3 nativeInstance) : base((IntVector3*)Unsafe.AsPointer(ref nativeInstance), false) {
        }
        
        public unsafe IntVector3* NativeInstance {
            get {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// Three components, matching the 12-byte block that NativeHandle3i frees when it owns the
        /// storage.
        /// </summary>
        public static int Length() {
            return 3;
        }
        
        /// <summary>
        /// Slot order is X, Y, Z and values are stored as given. For example, SetValues(-1, 0, 7)
        /// makes both GetZ() and GetBlue() return 7.
        /// </summary>
        public unsafe void SetValues(int theX, int theY, int theZ) {
            var __ptr = (int*)_NativeInstance;
            __ptr[0] = theX;
            __ptr[1] = theY;
            __ptr[2] = theZ;
            GC.KeepAlive(this);
        }
        
        public unsafe int GetX() {
            var __ret = ((int*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Reads slot 0, the same value that GetX returns.
        /// </summary>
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
        
        /// <summary>
        /// The result is Module1.vud applied to both pointers. theOther must not be null, since its
        /// pointer is read before the call.
        /// </summary>
        public unsafe bool IsEqual(TELVIBEX.Occt.Graphic3d_Vec3i theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.vud(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe void Multiply(int theFactor) {
            Module1.vuc(_NativeInstance, theFactor);
            GC.KeepAlive(this);
        }
        
        public unsafe int maxComp() {
            var __ret = Module1.vtw(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int minComp() {
            var __ret = Module1.vtv(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int Dot(TELVIBEX.Occt.Graphic3d_Vec3i theOther) {
            var __arg0 = theOther._NativeInstance;
            var __ret = Module1.vtu(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns an int from Module1.vtt, unlike the double result of the three-double wrapper.
        /// </summary>
        public unsafe int Modulus() {
            var __ret = Module1.vtt(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int SquareModulus() {
            var __ret = Module1.vts(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe void Normalize() {
            Module1.vtr(_NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Overrides NativeHandle3i's address comparison. After the same-object and null checks
        /// comes a type test, which only another Graphic3d_Vec3i passes because the class is
        /// sealed. The answer then comes from Module1.vud rather than from comparing addresses.
        /// </summary>
        public sealed override unsafe bool Equals(object obj) {
            if (object.ReferenceEquals(this, obj))
                return true;
            if (object.ReferenceEquals(null, obj))
                return false;
            if (this.GetType() != obj.GetType() && !obj.GetType().IsSubclassOf(this.GetType()))
                return false;
            var __arg0 = ((TELVIBEX.Occt.Graphic3d_Vec3i)obj)._NativeInstance;
            var __ret = Module1.vud(_NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
