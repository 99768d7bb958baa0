/*
 * Wraps a native free-bounds-properties object in a disposable managed handle. NativeHandleBase10
 * holds the native pointer and an ownership flag. Explicit disposal and the finalizer both free
 * the native object only when that flag is set, and then clear the pointer so the handle reports
 * itself disposed. The sealed subclass passes its pointer to a Module1 entry point for every
 * operation except Tolerance, which reads native memory directly. After each call it keeps itself
 * alive until the call returns.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract class NativeHandleBase10 : IDisposable
    {
        /// <summary>
        /// Native object pointer; default (null) means never set or already disposed. Equals and
        /// GetHashCode work on this address, not on the managed object.
        /// </summary>
        protected unsafe global::ShapeAnalysis_FreeBoundsProperties* _NativeInstance;
        /// <summary>
        /// When false, disposal only clears the pointer and leaves the native memory to whoever
        /// owns it.
        /// </summary>
        protected bool _DeleteOnFinalize = true;
        /// <summary>
        /// Makes two native calls on the same pointer, in the order shown, and then clears the
        /// field. A null pointer returns at once, so calling it again does nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            if (_NativeInstance == default)
            {
                return;
            }
            var __native = _NativeInstance;
            global::Module1.aahm(__native);
            global::Module1.aiop(__native);
            // Clearing the field here keeps a later Dispose or the finalizer from passing the same
            // pointer to the native calls a second time.
            _NativeInstance = default;
        }

        public unsafe NativeHandleBase10(global::ShapeAnalysis_FreeBoundsProperties* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        /// <summary>
        /// Starts with no native object but with ownership on, so any pointer stored in the field
        /// later is freed on disposal.
        /// </summary>
        public unsafe NativeHandleBase10(InitMode init)
        {
            _NativeInstance = default;
            _DeleteOnFinalize = true;
        }

        private unsafe void __DisposeImpl()
        {
            // A null pointer makes repeated Dispose calls, and a finalizer run after Dispose, do
            // nothing.
            if (this == null || _NativeInstance == default)
            {
                return;
            }
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            // The pointer is cleared even when it is not owned, so IsDisposed returns true
            // afterwards in both cases.
            _NativeInstance = default;
        }

        public unsafe bool IsDisposed()
        {
            return this == null || _NativeInstance == default;
        }

        public override unsafe bool Equals(object obj)
        {
            // obj must be an instance of this object's runtime type. Two wrappers around the same
            // native address are equal even if they are separate managed objects.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeHandleBase10)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The hash comes from the native address cast to int, so it matches Equals. A disposed
            // wrapper hashes to 0.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            __DisposeImpl();
        }

        public void Dispose()
        {
            Dispose(true);
            // Explicit disposal has already done the finalizer's work, so the finalizer is
            // skipped.
            GC.SuppressFinalize(this);
        }

        ~NativeHandleBase10()
        {
            Dispose(false);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }

    public sealed class ShapeAnalysis_FreeBoundsProperties : NativeHandleBase10
    {
        /// <summary>
        /// deleteOnFinalize defaults to false, so a wrapper made from a bare pointer does not free
        /// it unless the caller asks.
        /// </summary>
        public unsafe ShapeAnalysis_FreeBoundsProperties(global::ShapeAnalysis_FreeBoundsProperties* nativeInstance, bool deleteOnFinalize = false) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::ShapeAnalysis_FreeBoundsProperties* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        public unsafe void Init(TopoDS_Shape shape)
        {
            // Flags the caller leaves out are passed as false. For example, Init(shape, true)
            // calls apzl(ptr, shape, true, false).
            global::Module1.apzl(_NativeInstance, shape.NativeInstance, false, false);
            // Keeps the wrapper reachable until the native call returns, so the finalizer cannot
            // free the pointer during the call.
            GC.KeepAlive(this);
        }
        public unsafe void Init(TopoDS_Shape shape, bool splitclosed)
        {
            global::Module1.apzl(_NativeInstance, shape.NativeInstance, splitclosed, false);
            GC.KeepAlive(this);
        }
        public unsafe void Init(TopoDS_Shape shape, bool splitclosed, bool splitopen)
        {
            global::Module1.apzl(_NativeInstance, shape.NativeInstance, splitclosed, splitopen);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// These overloads use the apzl form that takes a tolerance before the two flags. Omitted
        /// flags are again passed as false.
        /// </summary>
        public unsafe void Init(TopoDS_Shape shape, double tolerance)
        {
            global::Module1.apzl(_NativeInstance, shape.NativeInstance, tolerance, false, false);
            GC.KeepAlive(this);
        }
        public unsafe void Init(TopoDS_Shape shape, double tolerance, bool splitclosed)
        {
            global::Module1.apzl(_NativeInstance, shape.NativeInstance, tolerance, splitclosed, false);
            GC.KeepAlive(this);
        }
        public unsafe void Init(TopoDS_Shape shape, double tolerance, bool splitclosed, bool splitopen)
        {
            global::Module1.apzl(_NativeInstance, shape.NativeInstance, tolerance, splitclosed, splitopen);
            GC.KeepAlive(this);
        }
        public unsafe bool Perform()
        {
            bool __ret = global::Module1.apzk(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe bool IsLoaded()
        {
            bool __ret = global::Module1.aame(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe double Tolerance()
        {
            // Read straight from native memory as a double at byte offset 16, with no native call.
            // This depends on the native object's layout.
            double __ret = (*(double*)((byte*)_NativeInstance + 16));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbFreeBounds()
        {
            int __ret = global::Module1.aamb(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe bool DispatchBounds()
        {
            bool __ret = global::Module1.apzj(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe bool CheckContours()
        {
            // With no precision given, 0 is passed. CheckNotches() does the same with apzh.
            bool __ret = global::Module1.apzi(_NativeInstance, 0);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe bool CheckContours(double prec)
        {
            bool __ret = global::Module1.apzi(_NativeInstance, prec);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe bool CheckNotches()
        {
            bool __ret = global::Module1.apzh(_NativeInstance, 0);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe bool CheckNotches(double prec)
        {
            bool __ret = global::Module1.apzh(_NativeInstance, prec);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
