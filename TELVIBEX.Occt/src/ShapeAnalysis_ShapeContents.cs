/*
 * Wraps a native shape-contents object whose counters and mode flags are read and written straight
 * from native memory at fixed byte offsets. NativeContentsBase holds the pointer and the ownership
 * flag that both Dispose and the finalizer go through. The sealed class adds the native Perform,
 * Clear and ClearFlags calls, and the counter reads show whatever those calls leave in the object.
 * A typical order is Perform on a shape, then reading the Nb counters. Every accessor dereferences
 * the shared pointer with no null check, so it needs a live, undisposed wrapper.
 */
using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Owns or borrows a native shape-contents pointer, and only an owning wrapper runs the release
    /// calls on Dispose.
    /// </summary>
    public abstract class NativeContentsBase : IDisposable
    {
        /// <summary>
        /// A null value means the wrapper is disposed, was built in Uninitialized mode, or was
        /// given a null pointer. The derived accessors do not check for it.
        /// </summary>
        protected unsafe global::ShapeAnalysis_ShapeContents* _NativeInstance;
        /// <summary>
        /// Both constructors overwrite this initializer. The public derived constructor passes
        /// false unless the caller asks for ownership.
        /// </summary>
        protected bool _DeleteOnFinalize = true;
        protected virtual unsafe void DeleteInstance()
        {
            if (_NativeInstance == default)
            {
                return;
            }
            // Both release calls get this saved address, and the field is cleared only after they
            // return.
            var __native = _NativeInstance;
            // Release order: this native call runs before the second one. The pointer is cleared
            // afterwards, so repeating Dispose returns early.
            global::Module1.aahl(__native);
            global::Module1.aiop(__native);
            _NativeInstance = default;
        }

        /// <summary>
        /// Neither the pointer nor the flag is checked. A null instance gives a wrapper that
        /// already reports IsDisposed, and whose Dispose does nothing.
        /// </summary>
        public unsafe NativeContentsBase(global::ShapeAnalysis_ShapeContents* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        public unsafe NativeContentsBase(InitMode init)
        {
            // Uninitialized mode starts with a null pointer, so Dispose returns early, while
            // ownership is preset to true.
            _NativeInstance = default;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Dispose and the finalizer both come here. For example, Dispose on a borrowing wrapper
        /// skips DeleteInstance, nulls the pointer and leaves the native object untouched, and
        /// IsDisposed then returns true.
        /// </summary>
        private unsafe void __DisposeImpl()
        {
            if (this == null || _NativeInstance == default)
            {
                return;
            }
            // Only an owning wrapper reaches the release calls. For a borrowing wrapper the
            // release stays with whoever created the native object.
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            // This also detaches a borrowing wrapper. For an owning wrapper DeleteInstance has
            // already cleared the field, so this repeats the same null.
            _NativeInstance = default;
        }

        /// <summary>
        /// Null-constructed, Uninitialized and disposed wrappers all report true, because the null
        /// pointer is the only thing checked.
        /// </summary>
        public unsafe bool IsDisposed()
        {
            return this == null || _NativeInstance == default;
        }

        /// <summary>
        /// Equality follows the native pointer. A null or unrelated obj gives false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            // The runtime type of this decides the check, so obj must be the same type or a
            // subtype. Once the check passes, the cast below cannot fail.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeContentsBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // On 64-bit only the low 32 bits of the pointer form the hash.
            return (int)(nint)_NativeInstance;
        }

        /// <summary>
        /// The disposing argument is ignored, so an explicit Dispose and the finalizer take the
        /// same path. An owning wrapper that is never disposed therefore runs its release calls
        /// from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            __DisposeImpl();
        }

        public void Dispose()
        {
            Dispose(true);
            // Once Dispose has run, the finalizer would only return early on the null pointer, so
            // suppressing it skips that redundant pass.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This runs only for wrappers that were never disposed, because Dispose suppresses it.
        /// </summary>
        ~NativeContentsBase()
        {
            Dispose(false);
        }

        public enum InitMode : int
        {
            Uninitialized = 0,
        }
    }

    /// <summary>
    /// The native layout as read here is 33 int counters at bytes 0 to 128 in steps of 4, followed
    /// by one-byte mode flags at bytes 132 to 137. Every offset must match the native object
    /// exactly.
    /// </summary>
    public sealed class ShapeAnalysis_ShapeContents : NativeContentsBase
    {
        /// <summary>
        /// Borrows by default. Pass deleteOnFinalize true only when this wrapper should free the
        /// native object.
        /// </summary>
        public unsafe ShapeAnalysis_ShapeContents(global::ShapeAnalysis_ShapeContents* nativeInstance, bool deleteOnFinalize = false) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// The stored pointer is returned as is, so it becomes null once the wrapper is disposed.
        /// </summary>
        public unsafe global::ShapeAnalysis_ShapeContents* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        public unsafe bool ModifyBigSplineMode
        {
            get
            {
                // Any nonzero byte reads as true. The setter writes a single bool byte at the same
                // offset.
                bool __ret = *(byte*)((byte*)_NativeInstance + 132) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            // A C# bool is stored as one byte, 1 for true and 0 for false. A native value such as
            // 2 still reads back as true, but writing true always stores 1.
            set
            {
                *(bool*)((byte*)_NativeInstance + 132) = value;
                GC.KeepAlive(this);
            }
        }
        public unsafe bool ModifyIndirectMode
        {
            get
            {
                bool __ret = *(byte*)((byte*)_NativeInstance + 133) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            // The same one-byte scheme holds for each flag at bytes 133 to 137. Each setter
            // changes only its own byte and leaves the counters untouched.
            set
            {
                *(bool*)((byte*)_NativeInstance + 133) = value;
                GC.KeepAlive(this);
            }
        }
        public unsafe bool ModifyOffsetSurfaceMode
        {
            get
            {
                bool __ret = *(byte*)((byte*)_NativeInstance + 134) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                *(bool*)((byte*)_NativeInstance + 134) = value;
                GC.KeepAlive(this);
            }
        }
        public unsafe bool ModifyTrimmed3dMode
        {
            get
            {
                bool __ret = *(byte*)((byte*)_NativeInstance + 135) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                *(bool*)((byte*)_NativeInstance + 135) = value;
                GC.KeepAlive(this);
            }
        }
        public unsafe bool ModifyOffsetCurveMode
        {
            get
            {
                bool __ret = *(byte*)((byte*)_NativeInstance + 136) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                *(bool*)((byte*)_NativeInstance + 136) = value;
                GC.KeepAlive(this);
            }
        }
        public unsafe bool ModifyTrimmed2dMode
        {
            get
            {
                bool __ret = *(byte*)((byte*)_NativeInstance + 137) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                *(bool*)((byte*)_NativeInstance + 137) = value;
                GC.KeepAlive(this);
            }
        }
        public unsafe bool ModifyOffestSurfaceMode
        {
            get
            {
                // Reads and writes byte 134, the same as ModifyOffsetSurfaceMode, so the two
                // properties always agree.
                bool __ret = *(byte*)((byte*)_NativeInstance + 134) != 0;
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                *(bool*)((byte*)_NativeInstance + 134) = value;
                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// The native routine works on the object in place, and no managed state changes here.
        /// Counter reads after this call reflect whatever the routine left in memory.
        /// </summary>
        public unsafe void Clear()
        {
            global::Module1.apzc(_NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Like Clear, this only forwards the pointer to a native routine, and the wrapper keeps no
        /// cache to reset.
        /// </summary>
        public unsafe void ClearFlags()
        {
            global::Module1.apzb(_NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// A null shape throws NullReferenceException before the native call is made.
        /// </summary>
        public unsafe void Perform(TopoDS_Shape shape)
        {
            // The Nb counters are fields of this same native object, so they show this shape's
            // results only after the call returns. Reading them first gives the earlier contents.
            global::Module1.apza(_NativeInstance, shape.NativeInstance);
            // Keeping the wrapper alive until here stops its finalizer from releasing the native
            // object while the native call is still using the pointer.
            GC.KeepAlive(this);
        }
        public unsafe int NbSolids()
        {
            // The counters below are plain field reads with no native call. They show whatever the
            // native object holds at that moment, such as the results of the last Perform.
            int __ret = (*(int*)_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbShells()
        {
            // Field 1, at 1 * 4 = 4 bytes, is the counter right after the solids counter at byte
            // 0.
            int __ret = (*(int*)((byte*)_NativeInstance + 4));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbFaces()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 8));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbWires()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 12));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbEdges()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 16));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbVertices()
        {
            // The offset is the field index times 4: vertices are field 5, so 5 * 4 = 20.
            int __ret = (*(int*)((byte*)_NativeInstance + 20));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbSolidsWithVoids()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 24));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbBigSplines()
        {
            // Field 7 at 7 * 4 = 28 is the count paired by name with ModifyBigSplineMode at byte
            // 132.
            int __ret = (*(int*)((byte*)_NativeInstance + 28));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbC0Surfaces()
        {
            // Field 8 at 32 bytes. The counters from here through byte 96 cover geometry and
            // free-element counts in a fixed native order.
            int __ret = (*(int*)((byte*)_NativeInstance + 32));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbC0Curves()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 36));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbOffsetSurf()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 40));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbIndirectSurf()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 44));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbOffsetCurves()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 48));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbTrimmedCurve2d()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 52));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbTrimmedCurve3d()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 56));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Field 15 at 15 * 4 = 60. The name is used as it stands, and the offset alone selects the
        /// value.
        /// </summary>
        public unsafe int NbBSplibeSurf()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 60));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbBezierSurf()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 64));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbTrimSurf()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 68));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbWireWitnSeam()
        {
            // Field 18 at 72. As with every counter here, a shifted native layout would silently
            // return a neighbouring count.
            int __ret = (*(int*)((byte*)_NativeInstance + 72));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbWireWithSevSeams()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 76));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbFaceWithSevWires()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 80));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbNoPCurve()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 84));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbFreeFaces()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 88));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbFreeWires()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 92));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbFreeEdges()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 96));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbSharedSolids()
        {
            // The shared-element group starts at field 25, byte 100, and runs in steps of 4 up to
            // byte 128.
            int __ret = (*(int*)((byte*)_NativeInstance + 100));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbSharedShells()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 104));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbSharedFaces()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 108));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbSharedWires()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 112));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbSharedFreeWires()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 116));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbSharedFreeEdges()
        {
            int __ret = (*(int*)((byte*)_NativeInstance + 120));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbSharedEdges()
        {
            // Field 31 at 31 * 4 = 124 is the second-to-last counter. A wrong offset here would
            // read into the vertex counter next to it.
            int __ret = (*(int*)((byte*)_NativeInstance + 124));
            GC.KeepAlive(this);
            return __ret;
        }
        public unsafe int NbSharedVertices()
        {
            // This is the last counter, field 32 at byte 128 (32 * 4). The mode flags start right
            // after it, at 132.
            int __ret = (*(int*)((byte*)_NativeInstance + 128));
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
