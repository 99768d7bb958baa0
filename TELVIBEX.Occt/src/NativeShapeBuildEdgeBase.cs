/*
 * Holds a native ShapeBuild_Edge pointer together with an ownership flag and releases it
 * deterministically through Dispose or, failing that, through the finalizer. Both routes meet in
 * ReleaseNativeInstance, which deletes through DeleteInstance only for owned pointers and then
 * nulls the field. Identity-based Equals and GetHashCode let two wrappers around one native edge
 * builder compare equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// <para>Performs rebuild of edges. Can be used to copy PCurves and 3d curve from one edge to another, prepare edge for building curves (remove PCurves and 3d curve), rebuild PCurves and 3d curves, and to remove PCurve.</para>
    /// </summary>
    public abstract class NativeShapeBuildEdgeBase : IDisposable
    {
        protected unsafe global::ShapeBuild_Edge* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Hands the pointer to Module1.aiop for destruction and clears the field immediately
        /// afterwards, so the field never holds a freed address.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::ShapeBuild_Edge* toDelete = _NativeInstance;
            if (toDelete != (void*)0)
            {
                Module1.aiop(toDelete);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// A true deleteOnFinalize transfers ownership to the wrapper. A false one leaves the
        /// native object alive after release, as for the ref constructor in the sealed subclass.
        /// </summary>
        public unsafe NativeShapeBuildEdgeBase(global::ShapeBuild_Edge* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeShapeBuildEdgeBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns at once on a null pointer, which makes repeated disposal and
        /// dispose-then-finalize safe to call. A borrowed pointer is dropped without deletion.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (!IsDisposed())
            {
                if (this._DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // A null pointer means either released or never assigned after the InitMode
            // constructor.
            return this != null && this._NativeInstance != (void*)0 ? false : true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return this._NativeInstance == ((NativeShapeBuildEdgeBase)obj)._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        public override unsafe int GetHashCode()
        {
            // Casting the address to int truncates it on 64-bit, so hashes can collide, while
            // equal pointers still hash alike.
            return (int)this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both explicit disposal and finalization end here, with disposing unused.
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Owned but empty, so IsDisposed stays true until a subclass fills the pointer.
        /// </summary>
        public NativeShapeBuildEdgeBase(InitMode init)
        {
            this._DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
    #pragma warning restore 1591
}
