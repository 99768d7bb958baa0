using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base for the quadric tessellation tools. Subclasses reuse this pointer through casts. Owned
    /// native objects are freed on Dispose or finalization.
    /// </summary>
    public unsafe abstract class ToolQuadricBase : IDisposable
    {
        protected global::Prs3d_ToolQuadric* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::Prs3d_ToolQuadric* instance = _NativeInstance;
            if (instance != null)
            {
                NativeMethods.Delete((void*)instance);
                // Nulled so that a repeated call cannot delete twice.
                _NativeInstance = null;
            }
        }

        public ToolQuadricBase(global::Prs3d_ToolQuadric* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Use this when subclass is going to override instance pointer in constructor.
        /// </summary>
        public ToolQuadricBase(InitMode init)
        {
            _NativeInstance = null;
            // Null but owning, so a pointer that a subclass sets later is freed.
            _DeleteOnFinalize = true;
        }
        ~ToolQuadricBase()
        {
            OnFinal();
        }
        private void OnFinal()
        {
            DelInstance();
        }
        private unsafe void DelInstance()
        {
            if ((this != null) && (_NativeInstance != null))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Cleared even when borrowed, making IsDisposed true and further disposal a no-op.
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Equal only when both wrappers hold the same native pointer. A null argument
                // gives false.
                return _NativeInstance == ((ToolQuadricBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DelInstance();
                return ;
            }
            DelInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps the wrapper alive until the disposal steps have run.
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public unsafe class Prs3d_ToolQuadric :  ToolQuadricBase
    {
        /// <summary>
        /// Always throws. The finally block still runs Dispose, so the object is left with no
        /// pointer.
        /// </summary>
        public Prs3d_ToolQuadric() : base(InitMode.Uninitialized)
        {
            bool __alloc_ownMem = false;
            try
            {
                // Error: Cannot create an instance of an abstract class (native or belongs to a native hierarchy).

                throw new NotImplementedException("Native class is abstract");
            }
            finally
            {
                if (!__alloc_ownMem)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Borrows the native tool, which must outlive this wrapper.
        /// </summary>
        public Prs3d_ToolQuadric(ref global::Prs3d_ToolQuadric nativeInstance) : base((global::Prs3d_ToolQuadric*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Takes ownership, so disposal deletes the native tool.
        /// </summary>
        public Prs3d_ToolQuadric(global::Prs3d_ToolQuadric* nativeInstance) : base(nativeInstance, true)
        {
        }

        public new global::Prs3d_ToolQuadric* NativeInstance => _NativeInstance;

        /// <summary>
        /// Returns the number of expected triangles.
        /// </summary>
        public int TrianglesNb()
        {
            global::Prs3d_ToolQuadric* __native = _NativeInstance;
            // Multiplies the two counts stored at fixed offsets in the native object, two
            // triangles per cell, as in the static overload. The offsets must match the native
            // layout.
            int ret = (*(int*)((byte*)__native + 8)) * (*(int*)((byte*)__native + 4)) * 2;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the number of expected triangles.
        /// </summary>
        /// <param name="theSlicesNb"> number of intervals along Top-Bottom axis </param>
        /// <param name="theStacksNb"> number of intervals along circular direction </param>
        public static int TrianglesNb(int theSlicesNb, int theStacksNb)
        {
            // Two triangles per grid cell. For example, 10 slices and 5 stacks give 10 * 5 * 2 =
            // 100. The arithmetic is int, so very large counts overflow.
            return theSlicesNb * theStacksNb * 2;
        }

        /// <summary>
        /// Returns the number of expected triangle vertices (for non-indexed triangulation) or nodes (for indexed triangulation).
        /// </summary>
        public int VerticesNb()
        {
            // The parameterless form asks for the indexed count.
            int ret = NativeMethods.Prs3d_ToolQuadric_VerticesNb(_NativeInstance, true);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the number of expected triangle vertices (for non-indexed triangulation) or nodes (for indexed triangulation).
        /// </summary>
        /// <param name="theIsIndexed"> flag </param>
        public int VerticesNb([MarshalAs(UnmanagedType.U1)] bool theIsIndexed)
        {
            int ret = NativeMethods.Prs3d_ToolQuadric_VerticesNb(_NativeInstance, theIsIndexed);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the number of expected triangle vertices (for non-indexed triangulation) or nodes (for indexed triangulation).
        /// </summary>
        /// <param name="theSlicesNb"> number of intervals along Top-Bottom axis </param>
        /// <param name="theStacksNb"> number of intervals along circular direction </param>
        public static int VerticesNb(int theSlicesNb, int theStacksNb)
        {
            // Shared grid nodes along both directions. For example, 10 slices and 5 stacks give 11
            // * 6 = 66 nodes.
            return (theSlicesNb + 1) * (theStacksNb + 1);
        }

        /// <summary>
        /// Returns the number of expected triangle vertices (for non-indexed triangulation) or nodes (for indexed triangulation).
        /// </summary>
        /// <param name="theSlicesNb"> number of intervals along Top-Bottom axis </param>
        /// <param name="theStacksNb"> number of intervals along circular direction </param>
        /// <param name="theIsIndexed"> flag </param>
        public static int VerticesNb(int theSlicesNb, int theStacksNb, [MarshalAs(UnmanagedType.U1)] bool theIsIndexed)
        {
            if (theIsIndexed)
            {
                // Indexed: each node is stored once. For example, 10 and 5 give 66.
                return (theSlicesNb + 1) * (theStacksNb + 1);
            }
            // Non-indexed: two triangles of three vertices per cell. For example, 10 and 5 give 10
            // * 5 * 6 = 300.
            return theSlicesNb * theStacksNb * 6;
        }
    }
}
