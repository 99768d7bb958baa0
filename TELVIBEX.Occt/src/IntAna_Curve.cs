/*
 * Gives .NET code a disposable handle to a native IntAna_Curve and forwards each curve operation
 * to a matching Module1 function, passing the held pointer first. NativeCurveBase owns the pointer
 * only when built from a pointer. It releases an owned pointer through Module1.StandardFree at
 * most once, either on Dispose or in the finalizer. Every forwarding method calls GC.KeepAlive
 * after the native call so the wrapper cannot be finalized, and its memory freed, while that call
 * runs.
 */
#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    public abstract class NativeCurveBase : IDisposable
    {
        protected unsafe global::IntAna_Curve* _NativeInstance;

        /// <summary>
        /// Chooses whether release frees the native memory or only drops the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected unsafe virtual void DeleteInstance() {
            var native = _NativeInstance;
            if (native != null) {
                Module1.StandardFree(native);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Passing false for deleteOnFinalize suits memory owned elsewhere, such as storage passed
        /// in by reference.
        /// </summary>
        public unsafe NativeCurveBase(global::IntAna_Curve* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {

            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public enum InitMode
        {
            Uninitialized,
        }

        public unsafe NativeCurveBase(InitMode init) {

            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        ~NativeCurveBase() {
            Dispose(false);
        }

        /// <summary>
        /// Idempotent: it works only on a non-null pointer and nulls it afterwards, so Dispose
        /// followed by finalization frees at most once.
        /// </summary>
        private unsafe void _ReleaseUnmanagedResources() {
            int cVar0;
            if (((NativeCurveBase)this != (NativeCurveBase)null)
                && (_NativeInstance != null))
                cVar0 = 0;
            else
                cVar0 = 1;
            if ((byte)cVar0 == 0) {
                if (_DeleteOnFinalize) {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed() {
            int cVar0;
            if (((NativeCurveBase)this != (NativeCurveBase)null)
                && (_NativeInstance != null))
                cVar0 = 0;
            else
                cVar0 = 1;
            return ((byte)cVar0) != (0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj) {
            if (base.GetType().IsInstanceOfType(obj)) {
                GC.KeepAlive(this);
                // The identity of the native object, not its contents, decides equality.
                return ((byte)(((IntPtr)this._NativeInstance == (IntPtr)((NativeCurveBase)obj)._NativeInstance) ? 1 : 0)) != (0);
            }
            else
                return false;
        }

        public unsafe override int GetHashCode() {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            _ReleaseUnmanagedResources();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    public sealed class IntAna_Curve : NativeCurveBase
    {
        /// <summary>
        /// Unsafe.AsPointer takes the address of the referenced storage, and the pointer is not
        /// tracked if that storage moves or goes away. Only pass storage that stays fixed for the
        /// wrapper's lifetime.
        /// </summary>
        public unsafe IntAna_Curve(ref global::IntAna_Curve nativeInstance) : base((global::IntAna_Curve*)Unsafe.AsPointer(ref nativeInstance), false) {
        }

        public unsafe IntAna_Curve(global::IntAna_Curve* nativeInstance) : base(nativeInstance, true) {
        }

        public unsafe global::IntAna_Curve* NativeInstance {
            get {
                return (global::IntAna_Curve*)_NativeInstance;
            }
        }

        /// <summary>
        /// Forwards the cylinder's native pointer, the ten Q values, the tolerance, both domain
        /// bounds and both flags unchanged. A null Cylinder throws on the NativeInstance access
        /// before the native call.
        /// </summary>
        public unsafe void SetCylinderQuadValues(gp_Cylinder Cylinder, double Qxx, double Qyy, double Qzz, double Qxy, double Qxz, double Qyz, double Qx, double Qy, double Qz, double Q1, double Tol, double DomInf, double DomSup, [MarshalAs(UnmanagedType.U1)] bool TwoZForATheta, [MarshalAs(UnmanagedType.U1)] bool ZIsPositive) {
            Module1.IntAnaCurveSetCylinderQuadValues(_NativeInstance, Cylinder.NativeInstance, Qxx, Qyy, Qzz, Qxy, Qxz, Qyz, Qx, Qy, Qz, Q1, Tol, DomInf, DomSup, TwoZForATheta, ZIsPositive);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Does the same forwarding as SetCylinderQuadValues but with a cone's pointer; the two
        /// differ only in which Module1 function receives the values.
        /// </summary>
        public unsafe void SetConeQuadValues(gp_Cone Cone, double Qxx, double Qyy, double Qzz, double Qxy, double Qxz, double Qyz, double Qx, double Qy, double Qz, double Q1, double Tol, double DomInf, double DomSup, [MarshalAs(UnmanagedType.U1)] bool TwoZForATheta, [MarshalAs(UnmanagedType.U1)] bool ZIsPositive) {
            Module1.IntAnaCurveSetConeQuadValues(_NativeInstance, Cone.NativeInstance, Qxx, Qyy, Qzz, Qxy, Qxz, Qyz, Qx, Qy, Qz, Q1, Tol, DomInf, DomSup, TwoZForATheta, ZIsPositive);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Each query returns the native result as is, and the U1 attribute marshals the bool as
        /// one byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsOpen() {
            bool ret_val = Module1.IntAnaCurveIsOpen(_NativeInstance);
            GC.KeepAlive(this);
            return ret_val;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsConstant() {
            bool ret_val = Module1.IntAnaCurveIsConstant(_NativeInstance);
            GC.KeepAlive(this);
            return ret_val;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsFirstOpen() {
            bool ret_val = Module1.IntAnaCurveIsFirstOpen(_NativeInstance);
            GC.KeepAlive(this);
            return ret_val;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsLastOpen() {
            bool ret_val = Module1.IntAnaCurveIsLastOpen(_NativeInstance);
            GC.KeepAlive(this);
            return ret_val;
        }

        public unsafe void SetIsFirstOpen([MarshalAs(UnmanagedType.U1)] bool Flag) {
            Module1.IntAnaCurveSetIsFirstOpen(_NativeInstance, Flag);
            GC.KeepAlive(this);
        }

        public unsafe void SetIsLastOpen([MarshalAs(UnmanagedType.U1)] bool Flag) {
            Module1.IntAnaCurveSetIsLastOpen(_NativeInstance, Flag);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// theFirst and theLast go straight to the native call, with no ordering check on this
        /// side.
        /// </summary>
        public unsafe void SetDomain(double theFirst, double theLast) {
            Module1.IntAnaCurveSetDomain(_NativeInstance, theFirst, theLast);
            GC.KeepAlive(this);
        }
    }
}
