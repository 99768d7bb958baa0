using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Abstract class for tools providing access to native object
    /// </summary>
    public abstract partial class PointCloudShapeHandle : System.IDisposable
    {
        /// <summary>
        /// This is a raw native pointer. Null means there is no object, or it was already released.
        /// </summary>
        protected unsafe global::BRepLib_PointCloudShape* _NativeInstance;
        /// <summary>
        /// When true, this wrapper owns the native object and deletes it on release. When false,
        /// the object is only borrowed and never deleted here.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Initializes a new instance
        /// </summary>
        /// <param name="instance">Native instance</param>
        /// <param name="deleteOnFinalize">dictates whether the native object should be destroyed when this wrapper is garbage-collected</param>
        public unsafe PointCloudShapeHandle(global::BRepLib_PointCloudShape* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // Defaults are set first and then replaced, so the arguments alone decide the pointer
            // and the ownership.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// This creates an empty wrapper: the pointer is null and ownership is on. IsDisposed()
        /// stays true until a pointer is set.
        /// </summary>
        public unsafe PointCloudShapeHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNativeInstance()
        {
            // This runs at most once per object. The pointer is cleared afterwards, so a second
            // Dispose does nothing.
            if ((this == null || _NativeInstance == null) == false)
            {
                // Only owned objects are deleted. A borrowed pointer is just dropped.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // The pointer is cleared even when not owned, so after release the wrapper can
                // never reach a borrowed object.
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Checks whether the object has been destroyed
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed() => this == null || _NativeInstance == null;

        /// <summary>
        /// Determines whether has the same underlying object as another managed instance
        /// </summary>
        /// <param name="obj">the object to compare with this instance</param>
        /// <returns>True if the underlying is the same; false otherwise</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // A null or unrelated obj gives false. obj must be this wrapper's type or derived from
            // it, so swapping the operands can change the result.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                var other = (PointCloudShapeHandle)obj;
                // Equal means the same native address, not equal geometry.
                return _NativeInstance == other._NativeInstance;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Provides a hash code implementation for the wrapper class
        /// </summary>
        /// <returns>a hash code based on the underlying unmanaged object</returns>
        public override unsafe int GetHashCode() => (int) _NativeInstance;

        /// <summary>
        /// Releases all resources used by this object to free them for reuse and schedules this object for destruction
        /// </summary>
        /// <param name="disposing">true if managed resources should be released; false otherwise</param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches release at once. The flag only tells an explicit Dispose apart from a
            // finalizer call.
            if (disposing)
            {
                ReleaseNativeInstance();
            }
            else
            {
                // this is a finalizer invocation
                // free native resources right away if it hasn't been done yet
                ReleaseNativeInstance();
            }
        }

        public enum InitMode
        {
            Uninitialized = 0
        }

        /// <summary>
        /// Releases all resources used by this object to free them for reuse and schedules this object for destruction
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize comes after the release, so no finalizer release follows an
            // explicit Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~PointCloudShapeHandle()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Provides tools to compute points on the shape with given parameters, such as deflection and density.
    /// </summary>
    public class BRepLib_PointCloudShape : PointCloudShapeHandle
    {
        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public unsafe BRepLib_PointCloudShape(global::BRepLib_PointCloudShape* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Initializes a new instance over an existing native object.
        /// </summary>
        public unsafe BRepLib_PointCloudShape(global::BRepLib_PointCloudShape* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Returns the native object handle.
        /// </summary>
        public new unsafe global::BRepLib_PointCloudShape* NativeInstance => _NativeInstance;

        /// <summary>
        /// Setter for TopoDS shape.
        /// </summary>
        /// <param name="theShape">(TopoDS_Shape)</param>
        public unsafe void SetShape(TopoDS_Shape theShape)
        {
            // A null theShape throws here, before the native object is touched.
            var arg0 = theShape.NativeInstance;
            // The shape field is taken to start 8 bytes into the native object. This offset must
            // match the native layout.
            Module1.auhu((global::TopoDS_Shape*)((byte*) _NativeInstance + 8), arg0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Getter for tolerance.
        /// </summary>
        public unsafe double Tolerance()
        {
            // The tolerance is read straight from byte offset 32, with no native call. Nothing
            // checks IsDisposed(), so call this only while the pointer is valid.
            double _ = *(double*)((byte*) _NativeInstance + 32);
            GC.KeepAlive(this);
            return _;
        }

        /// <summary>
        /// Setter for tolerance.
        /// </summary>
        /// <param name="theTol">(double)</param>
        public unsafe void SetTolerance(double theTol)
        {
            *(double*)((byte*) _NativeInstance + 32) = theTol;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Getter for deflection.
        /// </summary>
        public unsafe double GetDistance()
        {
            // The deflection is a double at offset 24, next to the tolerance at 32, so the two
            // fields fill bytes 24 to 39.
            double _ = *(double*)((byte*) _NativeInstance + 24);
            GC.KeepAlive(this);
            return _;
        }

        /// <summary>
        /// Setter for deflection.
        /// </summary>
        /// <param name="theDist">(double)</param>
        public unsafe void SetDistance(double theDist)
        {
            *(double*)((byte*) _NativeInstance + 24) = theDist;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns number of points estimation by the density = 2. The deflection
        ///                will be calculated by the algorithm.
        /// </summary>
        public unsafe int NbPointsByDensity()
        {
            // Same as NbPointsByDensity(0.0).
            int _ = Module1.alfv(NativeInstance, 0.0d);
            GC.KeepAlive(this);
            return _;
        }

        /// <summary>
        /// Returns number of points estimation by the density.
        /// </summary>
        /// <param name="theDensity">(double)</param>
        public unsafe int NbPointsByDensity(double theDensity)
        {
            // The density goes to alfv unchanged, with no range check on the managed side.
            int _ = Module1.alfv(NativeInstance, theDensity);
            GC.KeepAlive(this);
            return _;
        }

        /// <summary>
        /// Returns number of points in the existing triangulations. Then
        ///                `GeneratePointsByTriangulation()` can be called to add points to them.
        /// </summary>
        public unsafe int NbPointsByTriangulation()
        {
            // This counts only what the existing triangulations hold; nothing new is meshed here.
            int _ = Module1.alfu(NativeInstance);
            GC.KeepAlive(this);
            return _;
        }

        /// <summary>
        /// Generates points by the density = 2.
        ///          Deflection will be computed automatically.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool GeneratePointsByDensity()
        {
            // Same as GeneratePointsByDensity(0.0).
            bool _ = Module1.alft(NativeInstance, 0.0d);
            GC.KeepAlive(this);
            return _;
        }

        /// <summary>
        /// Generates points by the density.
        /// </summary>
        /// <param name="theDensity">(double)</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool GeneratePointsByDensity(double theDensity)
        {
            // False means generation did not succeed. The result comes straight from alft.
            bool _ = Module1.alft(NativeInstance, theDensity);
            GC.KeepAlive(this);
            return _;
        }

        /// <summary>
        /// Use nodes from existing mesh, if available (for shapes without triangulation nothing gets computed).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool GeneratePointsByTriangulation()
        {
            // Per the summary, a shape with no triangulation gets nothing computed.
            bool _ = Module1.alfs(NativeInstance);
            GC.KeepAlive(this);
            return _;
        }
    }
}
