/*
 * Wraps a native Geom2dConvert_BSplineCurveKnotSplitting pointer and exposes its split results.
 * NbSplits gives the count, SplitValue reads one entry by index, and Splitting hands a
 * caller-supplied TColStd_Array1OfInteger to native code. All three forward the stored pointer to
 * Module1 and keep the wrapper alive for the duration of the call. NativeKnotSplitBase holds the
 * disposal logic. A delete flag fixed at construction decides whether ReleaseNative runs
 * DeleteInstance, and the pointer is nulled in every case.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeKnotSplitBase : IDisposable
    {
        protected unsafe global::Geom2dConvert_BSplineCurveKnotSplitting* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public enum InitMode
        {
            Uninitialized = 0
        }

        protected virtual unsafe void DeleteInstance()
        {
            global::Geom2dConvert_BSplineCurveKnotSplitting* ptr = _NativeInstance;
            if (ptr != null)
            {
                global::Geom2dConvert_BSplineCurveKnotSplitting* instance = ptr;
                // The instance goes first to lmb, cast as KnotSplitData*, and then to aiop. The
                // field is nulled only after both calls.
                Module1.lmb((KnotSplitData*)instance);
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        public unsafe NativeKnotSplitBase(global::Geom2dConvert_BSplineCurveKnotSplitting* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// In the uninitialized form no native object is attached, so every release path finds null
        /// and returns.
        /// </summary>
        public unsafe NativeKnotSplitBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeKnotSplitBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNative()
        {
            // This null check makes a repeated Dispose call do nothing, because the first call
            // left the field null.
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                global::Geom2dConvert_BSplineCurveKnotSplitting* ownInstance = _NativeInstance;
                global::Geom2dConvert_BSplineCurveKnotSplitting* nativeInstance = ((NativeKnotSplitBase)obj)._NativeInstance;
                GC.KeepAlive(this);
                return ownInstance == nativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    public sealed class Geom2dConvert_BSplineCurveKnotSplitting : NativeKnotSplitBase
    {
        public unsafe Geom2dConvert_BSplineCurveKnotSplitting(global::Geom2dConvert_BSplineCurveKnotSplitting* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe Geom2dConvert_BSplineCurveKnotSplitting(global::Geom2dConvert_BSplineCurveKnotSplitting* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::Geom2dConvert_BSplineCurveKnotSplitting* NativeInstance => _NativeInstance;

        public unsafe int NbSplits()
        {
            int result = Module1.anui(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// SplitValues is handed over as its raw NativeInstance pointer together with this
        /// wrapper's pointer. A null SplitValues throws NullReferenceException before the native
        /// call is made.
        /// </summary>
        public unsafe void Splitting(TColStd_Array1OfInteger SplitValues)
        {
            Module1.anuh(_NativeInstance, SplitValues.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Index goes to Module1.anug unchanged, with no managed range check against NbSplits.
        /// </summary>
        public unsafe int SplitValue(int Index)
        {
            int result = Module1.anug(_NativeInstance, Index);
            GC.KeepAlive(this);
            return result;
        }
    }
}
