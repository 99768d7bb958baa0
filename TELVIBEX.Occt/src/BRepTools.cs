/*
 * Wraps native OCCT BRepTools objects in managed classes. Each wrapper stores a raw native pointer
 * and a flag that says whether the wrapper frees that memory when it is disposed or finalized.
 * Instance methods pass the pointer to CoreInterop entry points and then call GC.KeepAlive, so the
 * wrapper cannot be collected while native code still uses its memory. A few accessors skip the
 * native call and read a field straight from native memory at a fixed byte offset. The static
 * BRepTools helpers keep no state. The CreateDowncasted factories ask the native runtime type
 * system which managed wrapper class to build.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base for wrappers whose native pointer is typed as NativeHandle.Iterator. It holds the
    /// pointer and the ownership flag, and gives the dispose, finalize, equality and hashing
    /// behaviour that derived wrappers inherit.
    /// </summary>
    public abstract unsafe class OcctObjectBase : IDisposable
    {
        /// <summary>
        /// Raw native address. A null value means the wrapper was never given an instance or has
        /// already been released. Equals and GetHashCode use this address as the object's identity.
        /// </summary>
        protected global::NativeHandle.Iterator* _NativeInstance;
        /// <summary>
        /// True when this wrapper owns the native memory and must free it on release. The ref-based
        /// constructors pass false, so memory that is only borrowed is never freed here.
        /// </summary>
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Frees the native block with CoreInterop.delete, passing a fixed size argument. It then
        /// clears the pointer, so a second call finds null and does nothing.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var tempValue = _NativeInstance;
            if (tempValue != null)
            {
                CoreInterop.@delete((void*)tempValue, 16u);
                _NativeInstance = null;
            }
        }
        /// <summary>
        /// The field defaults are written first and then replaced by the arguments. The final state
        /// therefore depends only on instance and deleteOnFinalize.
        /// </summary>
        public OcctObjectBase(global::NativeHandle.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        /// <summary>
        /// Does nothing when the pointer is already null, so repeated Dispose calls and a later
        /// finalizer run are harmless. Native memory is freed only for owning wrappers. The pointer
        /// is cleared in both cases, so a borrowing wrapper simply forgets its address.
        /// </summary>
        private void ReleaseNativeInstance()
        {
            int temp_IsNull_22;
            if ((this != null && _NativeInstance != null))
            {
                temp_IsNull_22 = 0;
            }
            else
            {
                temp_IsNull_22 = 1;
            }
            if (temp_IsNull_22 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        /// <summary>
        /// Returns true whenever the pointer is null. That covers a released wrapper and also one
        /// built with the InitMode constructor that never received an instance.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            int temp_IsNull_23;
            if ((this != null && _NativeInstance != null))
            {
                temp_IsNull_23 = 0;
            }
            else
            {
                temp_IsNull_23 = 1;
            }
            return temp_IsNull_23 != 0;
        }
        /// <summary>
        /// Tests if the current BaseClass instance is equal to another object.
        /// </summary>
        /// <param name="obj">The object to be compared.</param>
        /// <returns>True if the objects are equal, false otherwise.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // IsInstanceOfType returns false for a null obj, so null is never equal. When the
            // types match, only the native addresses are compared. Two wrappers of the same type
            // that have both been disposed therefore compare equal, because both pointers are
            // null.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return ((IntPtr)_NativeInstance == (IntPtr)((OcctObjectBase)obj)._NativeInstance);
            }
            return false;
        }
        /// <summary>
        /// Computes a hash code for the BaseClass instance.
        /// </summary>
        /// <returns>A hash code for the current BaseClass instance.</returns>
        public override int GetHashCode()
        {
            // Truncates the native address to 32 bits. Equal addresses give equal hashes, which
            // keeps this consistent with Equals. A disposed wrapper hashes to 0.
            return (int)((long)_NativeInstance);
        }
        /// <summary>
        /// The disposing flag is not looked at. Explicit disposal and finalization take the same
        /// release path.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization. It
        /// releases the native instance the same way Dispose does.
        /// </summary>
        ~OcctObjectBase()
        {
            Dispose(false);
        }
        /// <summary>
        /// SuppressFinalize stops the finalizer from running again after the release. KeepAlive
        /// keeps this object reachable until the release has finished.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Marker type used only to pick the constructor that leaves the wrapper without a native
        /// instance.
        /// </summary>
        public enum InitMode : int
        {
            Uninitialized = 0,
        }
        ///<summary>For internal use only.</summary>
        public OcctObjectBase(InitMode init)
        {
            // The pointer stays null, so IsDisposed reports true. The ownership flag is set to
            // true, so any pointer stored later by derived code is freed on release.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
    /// <summary>
    /// Wraps a native map whose keys are TopoDS_Shape and whose values are TColgp_SequenceOfPnt2d.
    /// Constructing it from a ref borrows the memory. Constructing it from a pointer takes
    /// ownership.
    /// </summary>
    public sealed unsafe class BRepTools_MapOfVertexPnt2d : NativeObject7
    {
        /// <summary>
        /// Unsafe.AsPointer takes the address of the referenced storage. The caller must keep that
        /// storage fixed and alive for the wrapper's lifetime, and the wrapper never frees it.
        /// </summary>
        public BRepTools_MapOfVertexPnt2d(ref NativeHandle nativeInstance) : base((NativeHandle*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        /// <summary>
        /// Hides the base property and returns the stored pointer typed as NativeHandle.
        /// </summary>
        public new NativeHandle* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        /// <summary>
        /// Owning constructor: disposing or finalizing this wrapper frees the native map.
        /// </summary>
        public BRepTools_MapOfVertexPnt2d(NativeHandle* nativeInstance) : base(nativeInstance, true)
        {
        }
        /// <summary>
        /// Exchanges the content of two maps without re-allocations. Notice that allocators will be swapped as well!
        /// </summary>
        public void Exchange(BRepTools_MapOfVertexPnt2d theOther)
        {
            // A null theOther throws NullReferenceException when its pointer is read, before any
            // native call is made.
            CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_Exchange(_NativeInstance, theOther._NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Assignment.
        /// </summary>
        public BRepTools_MapOfVertexPnt2d Assign(BRepTools_MapOfVertexPnt2d theOther)
        {
            // The result pointer stays null if the allocation returned null. Otherwise it holds a
            // newly constructed empty map.
            NativeHandle* temp_forReturn;
            // Asks CoreInterop for a fixed-size raw block. The map is constructed inside that
            // block, not allocated separately.
            NativeHandle* temp_Memory = (NativeHandle*)CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_Allocate(32u);
            // This flag lets the finally block tell a normal exit from an exception thrown by the
            // native constructor.
            bool temp_Constructed = false;
            try
            {
                if (temp_Memory != null)
                {
                    temp_forReturn = CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_Ctor(temp_Memory);
                }
                else
                {
                    temp_forReturn = null;
                }
                // Reached only when the constructor did not throw. It also covers the
                // null-allocation path, where there is nothing to free.
                temp_Constructed = true;
            }
            finally
            {
                // Frees the raw block only when construction failed. A constructed block stays
                // allocated and belongs to the wrapper returned below.
                if (!temp_Constructed)
                {
                    CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_Free((void*)temp_Memory);
                }
            }
            // First Assign_1 call: this map receives theOther's content, and the pointer the call
            // returns is kept.
            NativeHandle* temp_Assigned = CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_Assign_1(_NativeInstance, theOther._NativeInstance);
            // Second Assign_1 call: the returned pointer from the first call is the source and the
            // new map is the target.
            CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_Assign_1(temp_forReturn, temp_Assigned);
            GC.KeepAlive(this);
            BRepTools_MapOfVertexPnt2d temp_Return;
            // A null allocation makes the method return null, not a wrapper around a null pointer.
            if (temp_forReturn == null)
            {
                temp_Return = null;
            }
            else
            {
                // Uses the owning constructor, so the caller must dispose the returned map to free
                // the block allocated above.
                temp_Return = new BRepTools_MapOfVertexPnt2d(temp_forReturn);
            }
            return temp_Return;
        }
        /// <summary>
        /// ReSize
        /// </summary>
        public void ReSize(int N)
        {
            // Passes N to the native map without checking it here. Any validation of N is left to
            // the native code.
            CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_ReSize(_NativeInstance, N);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Bind
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public new bool Bind(TopoDS_Shape theKey, TColgp_SequenceOfPnt2d theItem)
        {
            bool temp_ReturnVal;
            // Returns the native result as a one-byte bool. The key and the sequence are passed as
            // their native pointers.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_Bind(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Bound
        /// </summary>
        public TColgp_SequenceOfPnt2d Bound(TopoDS_Shape theKey, TColgp_SequenceOfPnt2d theItem)
        {
            NativePnt2dSequence* temp_ReturnVal;
            // The native call returns a pointer to a sequence, typed as NativePnt2dSequence. A
            // null pointer becomes a null return value, not an empty wrapper.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_Bound(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
            TColgp_SequenceOfPnt2d temp_Return;
            if (temp_ReturnVal == null)
            {
                temp_Return = null;
            }
            else
            {
                // Wraps the returned pointer in a new TColgp_SequenceOfPnt2d object. Calling this
                // twice gives two separate wrapper objects.
                temp_Return = new TColgp_SequenceOfPnt2d(temp_ReturnVal);
            }
            return temp_Return;
        }
        /// <summary>
        /// UnBind
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public new bool UnBind(TopoDS_Shape theKey)
        {
            bool temp_ReturnVal;
            // Returns the native result as a one-byte bool.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_UnBind(_NativeInstance, theKey.NativeInstance);
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Size
        /// </summary>
        public int Size()
        {
            int temp_ReturnVal;
            // Reads the element count straight from native memory as the int at byte offset 20,
            // with no native call. This depends on the native object's layout matching that
            // offset.
            temp_ReturnVal = *(int*)((byte*)_NativeInstance + 20);
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Iterator over the map. It shares OcctObjectBase's ownership and disposal rules: the ref
        /// constructor borrows and the pointer constructor owns.
        /// </summary>
        public sealed unsafe class Iterator : OcctObjectBase
        {
            /// <summary>
            /// Borrowing constructor: the referenced iterator storage must stay in place while this
            /// wrapper is in use.
            /// </summary>
            public Iterator(ref global::NativeHandle.Iterator nativeInstance) : base((global::NativeHandle.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }
            public global::NativeHandle.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
            /// <summary>
            /// Owning constructor: releasing the wrapper frees the native iterator.
            /// </summary>
            public Iterator(global::NativeHandle.Iterator* nativeInstance) : base(nativeInstance, true)
            {
            }
            /// <summary>
            /// More
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                bool temp_ReturnVal;
                // Reads the int at byte offset 12 of the native iterator. Any nonzero value means
                // more entries remain.
                temp_ReturnVal = *(int*)((byte*)_NativeInstance + 12) != 0;
                GC.KeepAlive(this);
                return temp_ReturnVal;
            }
            /// <summary>
            /// Next
            /// </summary>
            public void Next()
            {
                // Advances the native iterator. Call More first, because this wrapper does no
                // bounds check.
                CoreInterop.Occt_BRepTools_MapOfVertexPnt2d_Iterator_Next(_NativeInstance);
                GC.KeepAlive(this);
            }
        }
    }
    /// <summary>
    /// Base for wrappers over a native BRepTools pointer, with the same ownership pattern as
    /// OcctObjectBase. The pointer field is private protected, so only derived classes in this
    /// assembly can reach it.
    /// </summary>
    public abstract unsafe class BRepToolsWrapperBase : IDisposable
    {
        private protected global::BRepTools* _NativeInstance;
        protected bool _DeleteOnFinalize;
        protected virtual void DeleteInstance()
        {
            var tempValue = _NativeInstance;
            if (tempValue != null)
            {
                // Frees with the plain delete overload, which takes no size argument. It then
                // clears the pointer so later calls do nothing.
                CoreInterop.@delete((void*)tempValue);
                _NativeInstance = null;
            }
        }
        /// <summary>
        /// Internal constructor, so only code in this assembly can wrap a native BRepTools pointer.
        /// </summary>
        internal BRepToolsWrapperBase(global::BRepTools* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        /// <summary>
        /// Same release rules as the other bases: a null pointer is a no-op, memory is freed only
        /// when owned, and the pointer is always cleared.
        /// </summary>
        private void ReleaseNativeInstance()
        {
            int temp_IsNull_24;
            if ((this != null && _NativeInstance != null))
            {
                temp_IsNull_24 = 0;
            }
            else
            {
                temp_IsNull_24 = 1;
            }
            if (temp_IsNull_24 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        /// <summary>
        /// Returns true when no native pointer is held.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            int temp_IsNull_25;
            if ((this != null && _NativeInstance != null))
            {
                temp_IsNull_25 = 0;
            }
            else
            {
                temp_IsNull_25 = 1;
            }
            return temp_IsNull_25 != 0;
        }
        /// <summary>
        /// Tests if the current BaseClass instance is equal to another object.
        /// </summary>
        /// <param name="obj">The object to be compared.</param>
        /// <returns>True if the objects are equal, false otherwise.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // Equality is by native address, limited to objects of this wrapper's runtime type or
            // derived from it.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return ((IntPtr)_NativeInstance == (IntPtr)((BRepToolsWrapperBase)obj)._NativeInstance);
            }
            return false;
        }
        /// <summary>
        /// Computes a hash code for the BaseClass instance.
        /// </summary>
        /// <returns>A hash code for the current BaseClass instance.</returns>
        public override int GetHashCode()
        {
            // Hash of the truncated address, matching Equals. A released wrapper hashes to 0.
            return (int)((long)_NativeInstance);
        }
        /// <summary>
        /// Ignores the disposing flag. Both paths release the same way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        /// <summary>
        /// Safety net for a wrapper that was never disposed.
        /// </summary>
        ~BRepToolsWrapperBase()
        {
            Dispose(false);
        }
        /// <summary>
        /// Releases the pointer, stops the finalizer, and keeps this object alive until the release
        /// is done.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Selects the constructor that leaves the pointer null.
        /// </summary>
        public enum InitMode : int
        {
            Uninitialized = 0,
        }
        ///<summary>For internal use only.</summary>
        public BRepToolsWrapperBase(InitMode init)
        {
            // Null pointer with the ownership flag set to true, so a pointer assigned later would
            // be freed.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
    public sealed unsafe partial class BRepTools : BRepToolsWrapperBase
    {
        /// <summary>
        /// Borrowing constructor: the wrapper will not free the referenced native BRepTools.
        /// </summary>
        internal BRepTools(ref global::BRepTools nativeInstance) : base((global::BRepTools*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        /// <summary>
        /// Internal accessor for the stored native pointer.
        /// </summary>
        internal global::BRepTools* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        /// <summary>
        /// Owning constructor: disposal frees the native object.
        /// </summary>
        internal BRepTools(global::BRepTools* nativeInstance) : base(nativeInstance, true)
        {
        }
        /// <summary>
        /// The AddUVBounds overloads are static pass-throughs with no KeepAlive, since no instance
        /// of this class is involved. A null argument throws NullReferenceException when its
        /// NativeInstance is read.
        /// </summary>
        public static void AddUVBounds(TopoDS_Face F, TopoDS_Edge E, Bnd_Box2d B)
        {
            CoreInterop.BRepTools_AddUVBounds_2(F.NativeInstance, E.NativeInstance, B.NativeInstance);
        }
        /// <summary>
        /// Wire overload, sent to its own numbered native entry point.
        /// </summary>
        public static void AddUVBounds(TopoDS_Face F, TopoDS_Wire W, Bnd_Box2d B)
        {
            CoreInterop.BRepTools_AddUVBounds_3(F.NativeInstance, W.NativeInstance, B.NativeInstance);
        }
        /// <summary>
        /// Face-only overload. It takes no edge or wire and calls the first numbered entry point.
        /// </summary>
        public static void AddUVBounds(TopoDS_Face F, Bnd_Box2d B)
        {
            CoreInterop.BRepTools_AddUVBounds_1(F.NativeInstance, B.NativeInstance);
        }
        /// <summary>
        /// Each Update overload calls its own numbered native function. The suffixes do not follow
        /// the declaration order, so a new overload must be matched to the native function by
        /// parameter type.
        /// </summary>
        public static void Update(TopoDS_Shape S)
        {
            CoreInterop.BRepTools_Update_1(S.NativeInstance);
        }
        public static void Update(TopoDS_Compound C)
        {
            CoreInterop.BRepTools_Update_6(C.NativeInstance);
        }
        public static void Update(TopoDS_CompSolid C)
        {
            CoreInterop.BRepTools_Update_5(C.NativeInstance);
        }
        public static void Update(TopoDS_Solid S)
        {
            CoreInterop.BRepTools_Update_4(S.NativeInstance);
        }
        public static void Update(TopoDS_Shell S)
        {
            CoreInterop.BRepTools_Update_3(S.NativeInstance);
        }
        public static void Update(TopoDS_Face F)
        {
            CoreInterop.BRepTools_Update_2(F.NativeInstance);
        }
        public static void Update(TopoDS_Wire W)
        {
            CoreInterop.BRepTools_Update_8(W.NativeInstance);
        }
        public static void Update(TopoDS_Edge E)
        {
            CoreInterop.BRepTools_Update_7(E.NativeInstance);
        }
        public static void Update(TopoDS_Vertex V)
        {
            CoreInterop.BRepTools_Update_9(V.NativeInstance);
        }
        /// <summary>
        /// Passes only the face's native pointer.
        /// </summary>
        public static void UpdateFaceUVPoints(TopoDS_Face theF)
        {
            CoreInterop.BRepTools_UpdateFaceUVPoints(theF.NativeInstance);
        }
        /// <summary>
        /// Checks if the shape is not already clean from triangulation and polygon on triangulation. If it is not, call Clean (..., Standard_False).
        /// </summary>
        /// <param name="theShape">The shape to be cleaned from triangulation and polygon on triangulation.</param>
        public static void Clean(TopoDS_Shape theShape)
        {
            // The one-argument form passes false for theForce.
            CoreInterop.BRepTools_Clean_1(theShape.NativeInstance, false);
        }
        /// <summary>
        /// Cleans the shape from triangulation and polygon on triangulation.
        /// </summary>
        /// <param name="theShape">The shape to be cleaned from triangulation and polygon on triangulation.</param>
        /// <param name="theForce">If this parameter is set to false, the method checks if shape is already clean and skips cleaning. If this parameter is set to true, the method always performs cleaning.</param>
        public static void Clean(TopoDS_Shape theShape, [MarshalAs(UnmanagedType.U1)] bool theForce)
        {
            // Passes theForce through unchanged.
            CoreInterop.BRepTools_Clean_1(theShape.NativeInstance, theForce);
        }
        /// <summary>
        /// Cleans the shape and edges from a pointer to the triangulation.
        /// </summary>
        /// <param name="theShape">The shape to be cleaned from the triangulation.</param>
        public static void CleanGeometry(TopoDS_Shape theShape)
        {
            // Static pass-through on the shape's native pointer.
            CoreInterop.BRepTools_CleanGeometry(theShape.NativeInstance);
        }
        public static void RemoveUnusedPCurves(TopoDS_Shape S)
        {
            // Static pass-through on the shape's native pointer.
            CoreInterop.BRepTools_RemoveUnusedPCurves(S.NativeInstance);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Triangulation(TopoDS_Shape theShape, double theLinDefl)
        {
            bool temp_ReturnVal;
            // The two-argument form passes false for theToCheckFreeEdges and returns the native
            // result.
            temp_ReturnVal = CoreInterop.BRepTools_Triangulation_1(theShape.NativeInstance, theLinDefl, false);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Returns True if there is a triangulation on each face of the shape and a 3D polygon on each edge.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Triangulation(TopoDS_Shape theShape, double theLinDefl, [MarshalAs(UnmanagedType.U1)] bool theToCheckFreeEdges)
        {
            bool temp_ReturnVal;
            // Same native function, with the caller's free-edge flag.
            temp_ReturnVal = CoreInterop.BRepTools_Triangulation_1(theShape.NativeInstance, theLinDefl, theToCheckFreeEdges);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Free triangulation data from faces or polygon data from edges in this shape (depending on updatePolygonalData flags).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool UnloadTriangulation(TopoDS_Shape theShape)
        {
            bool temp_ReturnVal;
            // Passes -1 as the triangulation index, unlike the overload below, which forwards the
            // caller's index.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_UnloadTriangulation_1(theShape.NativeInstance, -1);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Free triangulation data from faces or polygon data from edges in this shape (depending on updatePolygonalData flags). Unload only triangulation with specific index.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool UnloadTriangulation(TopoDS_Shape theShape, int theTriangulationIdx)
        {
            bool temp_ReturnVal;
            // Forwards theTriangulationIdx without range checking.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_UnloadTriangulation_1(theShape.NativeInstance, theTriangulationIdx);
            return temp_ReturnVal;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool ActivateTriangulation(TopoDS_Shape theShape, int theTriangulationIdx)
        {
            bool temp_ReturnVal;
            // The two-argument form passes false for theToActivateStrictly.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_ActivateTriangulation_1(theShape.NativeInstance, theTriangulationIdx, false);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Activate triangulation with specified index.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool ActivateTriangulation(TopoDS_Shape theShape, int theTriangulationIdx, [MarshalAs(UnmanagedType.U1)] bool theToActivateStrictly)
        {
            bool temp_ReturnVal;
            // Forwards both the index and the strictness flag.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_ActivateTriangulation_1(theShape.NativeInstance, theTriangulationIdx, theToActivateStrictly);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Free triangulation data from faces in this shape.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool UnloadAllTriangulations(TopoDS_Shape theShape)
        {
            bool temp_ReturnVal;
            // Returns the native success flag.
            temp_ReturnVal = CoreInterop.BRepTools_UnloadAllTriangulations(theShape.NativeInstance);
            return temp_ReturnVal;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Compare(TopoDS_Edge E1, TopoDS_Edge E2)
        {
            bool temp_ReturnVal;
            // The edge comparison uses entry point _2 and the vertex comparison below uses _1. The
            // numbering is not by declaration order.
            temp_ReturnVal = CoreInterop.BRepTools_Compare_2(E1.NativeInstance, E2.NativeInstance);
            return temp_ReturnVal;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Compare(TopoDS_Vertex V1, TopoDS_Vertex V2)
        {
            bool temp_ReturnVal;
            // Vertex comparison through entry point _1.
            temp_ReturnVal = CoreInterop.BRepTools_Compare_1(V1.NativeInstance, V2.NativeInstance);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Map all sub-shapes of <c>S</c> which are 3d Edges
        /// </summary>
        public static void Map3DEdges(TopoDS_Shape S, TopTools_IndexedMapOfShape M)
        {
            // M is passed by its native pointer, so the native code works on the caller's map
            // object.
            CoreInterop.BRepTools_Map3DEdges(S.NativeInstance, M.NativeInstance);
        }
        /// <summary>
        /// Returns True if the edge is closed on the face i.e. if the edge has 2 pcurves in the parametric space of the face.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsReallyClosed(TopoDS_Edge E, TopoDS_Face F)
        {
            bool temp_ReturnVal;
            // Returns the native boolean unchanged.
            temp_ReturnVal = CoreInterop.BRepTools_IsReallyClosed(E.NativeInstance, F.NativeInstance);
            return temp_ReturnVal;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Write(TopoDS_Shape theShape, string theFile, [MarshalAs(UnmanagedType.U1)] bool theWithTriangles, [MarshalAs(UnmanagedType.U1)] bool theWithNormals, TopTools_FormatVersion theVersion, Message_ProgressRange theProgress)
        {
            // StringToHGlobalAnsi copies the path into unmanaged memory using the system ANSI code
            // page. The buffer is released with FreeHGlobal once the native call returns.
            sbyte* MR_168_5_14 = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theFile);
            bool temp_ReturnVal;
            // theVersion is cast by numeric value to the native format enum. The managed and
            // native enum values must therefore match.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_Write_2(theShape.NativeInstance, MR_168_5_14, theWithTriangles, theWithNormals, (global::TopTools_FormatVersion)theVersion, theProgress.NativeInstance);
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)MR_168_5_14);
            return temp_ReturnVal;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Write(TopoDS_Shape theShape, string theFile, Message_ProgressRange theProgress)
        {
            sbyte* MR_170_5_14 = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theFile);
            bool temp_ReturnVal;
            Message_ProgressRange copy_theProgress_16 = theProgress;
            // The short overload fixes the options: triangles true, normals false, format version
            // 3.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_Write_2(theShape.NativeInstance, MR_170_5_14, true, false, global::TopTools_FormatVersion.TopTools_FormatVersion_VERSION_3, copy_theProgress_16.NativeInstance);
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)MR_170_5_14);
            return temp_ReturnVal;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Read(TopoDS_Shape Sh, string File, BRep_Builder B, Message_ProgressRange theProgress)
        {
            // The file name is marshalled to ANSI in the same way as in Write and freed after the
            // native call.
            sbyte* MR_171_5_14 = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(File);
            bool temp_ReturnVal;
            temp_ReturnVal = CoreInterop.Occt_BRepTools_Read_1(Sh.NativeInstance, MR_171_5_14, B.NativeInstance, theProgress.NativeInstance);
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)MR_171_5_14);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Determines orientation of given edge within given face and returns it as a result.
        /// </summary>
        public static TopAbs_Orientation OriEdgeInFace(TopoDS_Edge theEdge, TopoDS_Face theFace)
        {
            TopAbs_Orientation temp_ReturnVal;
            // The native integer result is cast straight to TopAbs_Orientation, so the two enums
            // must share numeric values.
            temp_ReturnVal = (TopAbs_Orientation)CoreInterop.Occt_BRepTools_OriEdgeInFace(theEdge.NativeInstance, theFace.NativeInstance);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Removes all internal shapes from given shape. (internal subshapes are those ones which have INTERNAL orientation).
        /// </summary>
        public static void RemoveInternals(TopoDS_Shape theS)
        {
            // The one-argument form passes false for theForce.
            CoreInterop.BRepTools_RemoveInternals_1(theS.NativeInstance, false);
        }
        /// <summary>
        /// Removes all internal shapes from given shape. (internal subshapes are those ones which have INTERNAL orientation). Forces the <c>theS</c> internal if it has INTERNAL ancestor and <c>theForce</c> flag is set. Faces and edges whose ancestors are forced to internal will not be updated.
        /// </summary>
        public static void RemoveInternals(TopoDS_Shape theS, [MarshalAs(UnmanagedType.U1)] bool theForce)
        {
            // Forwards theForce unchanged.
            CoreInterop.BRepTools_RemoveInternals_1(theS.NativeInstance, theForce);
        }
        /// <summary>
        /// Checks if difference of location of the vertex in case of existing proper location for this vertex and his instance for given sub shape is greater than <c>NullPrecision</c> or NOT?
        /// </summary>
        public static void CheckLocations(TopoDS_Shape theS, TopTools_ListOfShape theProblemShapes)
        {
            // theProblemShapes is passed by its native pointer. Any shapes reported by the native
            // check go into that list object.
            CoreInterop.BRepTools_CheckLocations(theS.NativeInstance, theProblemShapes.NativeInstance);
        }
    }
    /// <summary>
    /// Managed view of a native BRepTools_Modification, stored through the Standard_Transient base
    /// pointer and cast back in the NativeInstance accessor.
    /// </summary>
    public unsafe class BRepTools_Modification : Standard_Transient
    {
        /// <summary>
        /// Parameterless constructor kept protected so that only subclasses can use it.
        /// </summary>
        protected BRepTools_Modification() { }

        /// <summary>
        /// Builds the wrapper from the address of the referenced native object, cast to the
        /// Standard_Transient base.
        /// </summary>
        public BRepTools_Modification(ref global::BRepTools_Modification nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
        /// <summary>
        /// Casts the base-typed pointer back to the modification type. This is valid because the
        /// constructors only store modification pointers.
        /// </summary>
        public new global::BRepTools_Modification* NativeInstance
        {
            get
            {
                return (global::BRepTools_Modification*)_NativeInstance;
            }
        }
        public BRepTools_Modification(global::BRepTools_Modification* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        /// <summary>
        /// Picks the most specific managed wrapper by asking the native runtime type system. A null
        /// pointer returns null.
        /// </summary>
        public static new BRepTools_Modification CreateDowncasted(global::BRepTools_Modification* instance)
        {
            if (instance == null)
            {
                return null;
            }
            // The tests run in order and the first match wins. The copy branch delegates to its
            // own factory, so a NurbsConvert instance becomes BRepTools_NurbsConvertModification.
            // A new subtype's test must come before the test for its base type.
            if (CoreInterop.Standard_Transient_IsInstance((global::Standard_Transient*)instance, CoreInterop.Occt_BRepTools_CopyModification_DynamicType()))
            {
                return BRepTools_CopyModification.CreateDowncasted((global::BRepTools_CopyModification*)instance);
            }
            if (CoreInterop.Standard_Transient_IsInstance((global::Standard_Transient*)instance, CoreInterop.Occt_BRepTools_GTrsfModification_DynamicType()))
            {
                return new BRepTools_GTrsfModification((global::BRepTools_GTrsfModification*)instance);
            }
            if (CoreInterop.Standard_Transient_IsInstance((global::Standard_Transient*)instance, CoreInterop.Occt_BRepTools_TrsfModification_DynamicType()))
            {
                return new BRepTools_TrsfModification((global::BRepTools_TrsfModification*)instance);
            }
            // When no known subtype matches, a plain base wrapper is returned.
            return new BRepTools_Modification(instance);
        }
    }
    public unsafe partial class BRepTools_CopyModification : BRepTools_Modification
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRepTools_CopyModification(global::BRepTools_CopyModification* nativeInstance) : base((global::BRepTools_Modification*)nativeInstance)
        {
        }

        /// <summary>
        /// Casts the stored base pointer back to the copy-modification type.
        /// </summary>
        public new global::BRepTools_CopyModification* NativeInstance
        {
            get
            {
                return (global::BRepTools_CopyModification*)_NativeInstance;
            }
        }
        /// <summary>
        /// A null pointer returns null. Otherwise one more native type test is made before falling
        /// back to the copy wrapper.
        /// </summary>
        public static new BRepTools_CopyModification CreateDowncasted(global::BRepTools_CopyModification* instance)
        {
            if (instance == null)
            {
                return null;
            }
            // NurbsConvert instances get their own wrapper, so callers can reach that class's
            // members.
            if (CoreInterop.Standard_Transient_IsInstance((global::Standard_Transient*)instance, CoreInterop.Occt_BRepTools_NurbsConvertModification_DynamicType()))
            {
                return new BRepTools_NurbsConvertModification((global::BRepTools_NurbsConvertModification*)instance);
            }
            // When the NurbsConvert test fails, the plain copy-modification wrapper is built.
            return new BRepTools_CopyModification(instance);
        }
    }
    public sealed unsafe partial class BRepTools_GTrsfModification : BRepTools_Modification
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRepTools_GTrsfModification(global::BRepTools_GTrsfModification* nativeInstance) : base((global::BRepTools_Modification*)nativeInstance)
        {
        }

        /// <summary>
        /// Casts the stored base pointer to the GTrsf modification type.
        /// </summary>
        public new global::BRepTools_GTrsfModification* NativeInstance
        {
            get
            {
                return (global::BRepTools_GTrsfModification*)_NativeInstance;
            }
        }
        /// <summary>
        /// Always builds a new wrapper with no type test or null check, unlike the base-class
        /// factory.
        /// </summary>
        public static new BRepTools_GTrsfModification CreateDowncasted(global::BRepTools_GTrsfModification* instance)
        {
            return new BRepTools_GTrsfModification(instance);
        }
    }
    /// <summary>
    /// Wraps a native history object that records how initial shapes map to generated, modified or
    /// removed shapes.
    /// </summary>
    public sealed unsafe class BRepTools_History : Standard_Transient
    {
        /// <summary>
        /// Builds the wrapper from the address of the referenced native history object.
        /// </summary>
        public BRepTools_History(ref global::BRepTools_History nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
        /// <summary>
        /// Casts the Standard_Transient pointer back to the history type.
        /// </summary>
        public new global::BRepTools_History* NativeInstance
        {
            get
            {
                return (global::BRepTools_History*)_NativeInstance;
            }
        }
        public BRepTools_History(global::BRepTools_History* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        /// <summary>
        /// Is this shape type supported to become history member.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsSupportedType(TopoDS_Shape theShape)
        {
            // Static query on the shape alone. It does not touch any history instance.
            bool temp_ReturnVal;
            temp_ReturnVal = CoreInterop.BRepTools_History_IsSupportedType(theShape.NativeInstance);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Add shape to generated history <c>theInitial</c> shape transforms to <c>theGenerated</c> shape.
        /// </summary>
        public void AddGenerated(TopoDS_Shape theInitial, TopoDS_Shape theGenerated)
        {
            // Records a generated relation in the native history. KeepAlive keeps the wrapper
            // reachable during the call.
            CoreInterop.Occt_BRepTools_History_AddGenerated((global::BRepTools_History*)_NativeInstance, theInitial.NativeInstance, theGenerated.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Add shape to modified history <c>theInitial</c> shape transforms to <c>theModified</c> shape.
        /// </summary>
        public void AddModified(TopoDS_Shape theInitial, TopoDS_Shape theModified)
        {
            // Records a modified relation, using the same calling pattern as AddGenerated.
            CoreInterop.Occt_BRepTools_History_AddModified((global::BRepTools_History*)_NativeInstance, theInitial.NativeInstance, theModified.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Add shape to removed history shape <c>theRemoved</c> should be removed from history.
        /// </summary>
        public void Remove(TopoDS_Shape theRemoved)
        {
            // Marks the shape as removed in the native history.
            CoreInterop.Occt_BRepTools_History_Remove((global::BRepTools_History*)_NativeInstance, theRemoved.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Replace generated <c>theNewGenerated</c> shape is generated instead of <c>theOldGenerated</c> from <c>theInitial</c> shape.
        /// </summary>
        public void ReplaceGenerated(TopoDS_Shape theInitial, TopoDS_Shape theGenerated)
        {
            // The managed parameter is named theGenerated, but it is passed as the native call's
            // second shape argument.
            CoreInterop.Occt_BRepTools_History_ReplaceGenerated((global::BRepTools_History*)_NativeInstance, theInitial.NativeInstance, theGenerated.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Replace modified <c>theNewModified</c> shape is modified instead of <c>theOldModified</c> from <c>theInitial</c> shape.
        /// </summary>
        public void ReplaceModified(TopoDS_Shape theInitial, TopoDS_Shape theModified)
        {
            // Same pattern as ReplaceGenerated, for modified relations.
            CoreInterop.Occt_BRepTools_History_ReplaceModified((global::BRepTools_History*)_NativeInstance, theInitial.NativeInstance, theModified.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Clears all history relations.
        /// </summary>
        public void Clear()
        {
            // Forwards to the native Clear on this history.
            CoreInterop.BRepTools_History_Clear((global::BRepTools_History*)_NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Checks is shape removed from history.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsRemoved(TopoDS_Shape theInitial)
        {
            bool temp_ReturnVal;
            // Returns the native answer for the given initial shape.
            temp_ReturnVal = CoreInterop.BRepTools_History_IsRemoved((global::BRepTools_History*)_NativeInstance, theInitial.NativeInstance);
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Does History store information about generated shapes.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasGenerated()
        {
            bool temp_ReturnVal;
            // Returns the native flag, with no caching on the managed side.
            temp_ReturnVal = CoreInterop.BRepTools_History_HasGenerated((global::BRepTools_History*)_NativeInstance);
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Does History store information about modified shapes.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasModified()
        {
            bool temp_ReturnVal;
            // Returns the native flag, with no caching on the managed side.
            temp_ReturnVal = CoreInterop.BRepTools_History_HasModified((global::BRepTools_History*)_NativeInstance);
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Does History store information about removed shapes.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasRemoved()
        {
            bool temp_ReturnVal;
            // Returns the native flag, with no caching on the managed side.
            temp_ReturnVal = CoreInterop.BRepTools_History_HasRemoved((global::BRepTools_History*)_NativeInstance);
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Always builds a new history wrapper. It performs no type test.
        /// </summary>
        public static new BRepTools_History CreateDowncasted(global::BRepTools_History* instance)
        {
            return new BRepTools_History(instance);
        }
        /// <summary>
        /// Relation kinds numbered 0 to 2. Code that casts these values to or from the native enum
        /// depends on the numbers staying as they are.
        /// </summary>
        public enum TRelationType : int
        {
            Removed = 0,
            Generated = 1,
            Modified = 2,
        }
    }
    /// <summary>
    /// Base for Modifier wrappers, with the same ownership and equality rules as the other bases
    /// but a two-step teardown.
    /// </summary>
    public abstract unsafe class BRepToolsModifierBase : IDisposable
    {
        protected global::BRepTools_Modifier* _NativeInstance;
        protected bool _DeleteOnFinalize;
        protected virtual void DeleteInstance()
        {
            // Destroy runs the native teardown first, and delete then frees the memory. Reversing
            // the two would run teardown on memory that has already been freed.
            var temp = _NativeInstance;
            if (temp != null)
            {
                var instance = temp;
                CoreInterop.Occt_BRepTools_Modifier_Destroy(instance);
                CoreInterop.@delete((void*)instance);
                _NativeInstance = null;
            }
        }
        /// <summary>
        /// Ownership is decided by deleteOnFinalize. The field defaults are overwritten by the
        /// arguments.
        /// </summary>
        public BRepToolsModifierBase(global::BRepTools_Modifier* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        /// <summary>
        /// Clears the pointer in every case, and calls the two-step DeleteInstance only for owned
        /// instances.
        /// </summary>
        private void ReleaseNativeInstance()
        {
            int temp_IsNull_26;
            if ((this != null && _NativeInstance != null))
            {
                temp_IsNull_26 = 0;
            }
            else
            {
                temp_IsNull_26 = 1;
            }
            if (temp_IsNull_26 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        /// <summary>
        /// Returns true once the pointer is null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            int temp_IsNull_27;
            if ((this != null && _NativeInstance != null))
            {
                temp_IsNull_27 = 0;
            }
            else
            {
                temp_IsNull_27 = 1;
            }
            return temp_IsNull_27 != 0;
        }
        /// <summary>
        /// Tests if the current BaseClass instance is equal to another object.
        /// </summary>
        /// <param name="obj">The object to be compared.</param>
        /// <returns>True if the objects are equal, false otherwise.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // Compares native addresses when obj is of this runtime type or a subclass of it.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return ((IntPtr)_NativeInstance == (IntPtr)((BRepToolsModifierBase)obj)._NativeInstance);
            }
            return false;
        }
        /// <summary>
        /// Computes a hash code for the BaseClass instance.
        /// </summary>
        /// <returns>A hash code for the current BaseClass instance.</returns>
        public override int GetHashCode()
        {
            // Truncated address, consistent with Equals.
            return (int)((long)_NativeInstance);
        }
        /// <summary>
        /// The disposing flag is not used.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        /// <summary>
        /// Finalizer path for modifiers that were never disposed.
        /// </summary>
        ~BRepToolsModifierBase()
        {
            Dispose(false);
        }
        /// <summary>
        /// Releases, suppresses finalization, and keeps this object alive through the release.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Marker for the constructor that holds no native instance.
        /// </summary>
        public enum InitMode : int
        {
            Uninitialized = 0,
        }
        ///<summary>For internal use only.</summary>
        public BRepToolsModifierBase(InitMode init)
        {
            // Null pointer with the ownership flag set, so IsDisposed reports true until a pointer
            // is assigned.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }
    /// <summary>
    /// Managed handle to a native BRepTools_Modifier. Call Init with a shape before using the other
    /// members.
    /// </summary>
    public sealed unsafe class BRepTools_Modifier : BRepToolsModifierBase
    {
        /// <summary>
        /// Borrowing constructor: the referenced native modifier is not destroyed by this wrapper.
        /// </summary>
        public BRepTools_Modifier(ref global::BRepTools_Modifier nativeInstance) : base((global::BRepTools_Modifier*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        /// <summary>
        /// Exposes the stored pointer.
        /// </summary>
        public global::BRepTools_Modifier* NativeInstance
        {
            get
            {
                return (global::BRepTools_Modifier*)_NativeInstance;
            }
        }
        /// <summary>
        /// Owning constructor: disposal runs Destroy and then frees the memory.
        /// </summary>
        public BRepTools_Modifier(global::BRepTools_Modifier* nativeInstance) : base(nativeInstance, true)
        {
        }
        public void Init(TopoDS_Shape S)
        {
            // Passes the shape to the native modifier. KeepAlive holds this wrapper alive for the
            // call.
            CoreInterop.Occt_BRepTools_Modifier_Init(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDone()
        {
            bool temp_ReturnVal;
            // Reads the byte at offset 44 of the native modifier with no native call. Any nonzero
            // value counts as done.
            temp_ReturnVal = *((byte*)_NativeInstance + 44) != 0;
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsMutableInput()
        {
            bool temp_ReturnVal;
            // Returns the native flag through an interop call.
            temp_ReturnVal = CoreInterop.Occt_BRepTools_Modifier_IsMutableInput(_NativeInstance);
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        /// <summary>
        /// Sets the flag myMutableInput.
        /// </summary>
        public void SetMutableInput([MarshalAs(UnmanagedType.U1)] bool theMutableInput)
        {
            // Forwards the flag to native code. The value can be read back with IsMutableInput.
            CoreInterop.Occt_BRepTools_Modifier_SetMutableInput(_NativeInstance, theMutableInput);
            GC.KeepAlive(this);
        }
    }
    public sealed unsafe partial class BRepTools_NurbsConvertModification : BRepTools_CopyModification
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRepTools_NurbsConvertModification(global::BRepTools_NurbsConvertModification* nativeInstance) : base((global::BRepTools_CopyModification*)nativeInstance)
        {
        }

        /// <summary>
        /// Casts the stored base pointer to the NurbsConvert type.
        /// </summary>
        public new global::BRepTools_NurbsConvertModification* NativeInstance
        {
            get
            {
                return (global::BRepTools_NurbsConvertModification*)_NativeInstance;
            }
        }
        /// <summary>
        /// Always builds a new wrapper, with no type test or null check.
        /// </summary>
        public static new BRepTools_NurbsConvertModification CreateDowncasted(global::BRepTools_NurbsConvertModification* instance)
        {
            return new BRepTools_NurbsConvertModification(instance);
        }
    }
    /// <summary>
    /// Managed view of a native BRepTools_ReShape, stored through its Standard_Transient base.
    /// </summary>
    public unsafe class BRepTools_ReShape : Standard_Transient
    {
        /// <summary>
        /// Protected parameterless constructor, for subclass use.
        /// </summary>
        protected BRepTools_ReShape() { }

        /// <summary>
        /// Wraps the address of the referenced native object.
        /// </summary>
        public BRepTools_ReShape(ref global::BRepTools_ReShape nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
        /// <summary>
        /// Casts the base pointer back to the reshape type.
        /// </summary>
        public new global::BRepTools_ReShape* NativeInstance
        {
            get
            {
                return (global::BRepTools_ReShape*)_NativeInstance;
            }
        }
        /// <summary>
        /// Wraps an existing native reshape pointer.
        /// </summary>
        public BRepTools_ReShape(global::BRepTools_ReShape* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsNewShape(TopoDS_Shape theShape)
        {
            bool temp_ReturnVal;
            // Returns the native answer for the given shape.
            temp_ReturnVal = CoreInterop.BRepTools_ReShape_IsNewShape((global::BRepTools_ReShape*)_NativeInstance, theShape.NativeInstance);
            GC.KeepAlive(this);
            return temp_ReturnVal;
        }
        /// <summary>
        /// A null pointer returns null. Otherwise it checks whether the instance is a
        /// ShapeBuild_ReShape and delegates to that class's factory if so.
        /// </summary>
        public static new BRepTools_ReShape CreateDowncasted(global::BRepTools_ReShape* instance)
        {
            if (instance == null)
            {
                return null;
            }
            if (CoreInterop.Standard_Transient_IsInstance((global::Standard_Transient*)instance, CoreInterop.Occt_ShapeBuild_ReShape_DynamicType()))
            {
                return ShapeBuild_ReShape.CreateDowncasted((global::ShapeBuild_ReShape*)instance);
            }
            // Falls back to the plain reshape wrapper when the native type test fails.
            return new BRepTools_ReShape(instance);
        }
        /// <summary>
        /// The values are distinct powers of two, so they can be combined with bitwise OR. For
        /// example, Modify | Merge_Main gives 6.
        /// </summary>
        public enum TReplacementKind : int
        {
            Remove = 1,
            Modify = 2,
            Merge_Main = 4,
            Merge_Ordinary = 8,
        }
    }
}
