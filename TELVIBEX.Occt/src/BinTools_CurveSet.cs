using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    ///*********************************<br></br>
    /// Tool for writing the set of shapes<br></br>
    ///*********************************/   <br></br>
    /// </summary>
    public sealed unsafe class BinTools_CurveSet : CurveSetBase
    {
        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BinTools_CurveSet(global::BinTools_CurveSet* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BinTools_CurveSet(void* nativeInstance) : base((global::BinTools_CurveSet *)nativeInstance, true)
        {
        }

        /// <summary>
        /// Obtains the native <c>Standard::Handle</c> pointer.
        /// </summary>
        public global::BinTools_CurveSet* NativeInstance
        {
            // Returns the stored pointer as it is, including null after Dispose, so check
            // IsDisposed before passing it to native code.
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Clear all structures
        /// </summary>
        public void Clear()
        {
            // The wrapper must not be disposed before this call, because the field goes to native
            // code without a null check.
            Module1.akfy(_NativeInstance);
            // Keeps this wrapper reachable until the native call returns. Without it the finalizer
            // could delete the native object while the call is still using it.
            System.GC.KeepAlive(this);
        }
    } // class BinTools_CurveSet

    /// <summary />
    public abstract unsafe class StreamHandleBase : System.IDisposable
    {
        /// <summary>
        /// Pointer to the native C++ instance.
        /// </summary>
        protected global::BinTools_IStream* _NativeInstance;

        /// <summary />
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// For derivatives to contsruct a not fully initialized instance.
        /// </summary>
        protected enum InitMode { Uninitialized }

        /// <summary />
        protected virtual void DeleteInstance()
        {
            // Copy the pointer first so the field can be nulled after deletion. A later Dispose or
            // finalizer then finds null and deletes nothing a second time.
            global::BinTools_IStream* instanceToDelete = _NativeInstance;
            if (instanceToDelete != null)
            {
                Module1.delete(instanceToDelete, 24u);
                _NativeInstance = null;
            }
        }

        /// <summary />
        /// <param name="instance">The native instance pointer.</param>
        /// <param name="deleteOnFinalize">True to delete the native instance when this instance is destroyed or disposed.</param>
        public StreamHandleBase(global::BinTools_IStream* instance, bool deleteOnFinalize)
        {
            // The true default set here is always overwritten by deleteOnFinalize. Afterwards the
            // wrapper owns the native object only when that argument was true.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary />
        ~StreamHandleBase()
        {
            // Runs only if Dispose was never called, since Dispose suppresses finalization. It
            // takes the same release path as Dispose.
            Destruct();
        }

        private void Destruct()
        {
            ReleaseNative();
        }

        private void ReleaseNative()
        {
            if (this != null && _NativeInstance != null)
            {
                // Only an owning wrapper deletes. A borrowed native object stays alive, and this
                // wrapper just stops referring to it.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Cleared even when DeleteInstance has already cleared it, so a non-owning wrapper
                // also reports itself as disposed afterwards.
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Determines whether the underlying native instance has been deleted or is dangling.
        /// </summary>
        /// <returns>True if the underlying native instance has been deleted or is dangling.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            // Becomes true after Dispose or finalization for owning and borrowing wrappers alike,
            // not only when the native object was actually deleted.
            return (this == null || _NativeInstance == null);
        }

        /// <summary>
        /// Evaluates the equality of the instance and another object.
        /// </summary>
        /// <param name="obj">Object to compare.</param>
        /// <returns>True when the objects represent that same native instance.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // obj must be of this object's runtime type or derived from it. Null or any other type
            // gives false.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // Compares native addresses, so two separate wrappers around the same native
                // object are equal.
                return (_NativeInstance == ((StreamHandleBase)obj)._NativeInstance);
            }
            return false;
        }

        /// <summary />
        /// <returns />
        public override int GetHashCode()
        {
            // The hash comes from the native address so that it agrees with Equals. On 64-bit only
            // the low 32 bits count, so address 0x100000010 hashes to 16. It changes to 0 after
            // Dispose, so do not dispose a wrapper while it is a key in a hashed collection.
            return unchecked((int)(_NativeInstance));
        }

        /// <summary />
        /// <param name="disposing" />
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // disposing is never read, so explicit disposal and finalization release the native
            // object in exactly the same way.
            ReleaseNative();
        }

        /// <summary>
        /// Explicitly disposes the managed instance and deletes the underlying native instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Once released, the finalizer has nothing left to do and is suppressed. A second
            // Dispose finds a null pointer and does nothing.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    } // class StreamHandleBase

    /// <summary />
    public abstract unsafe class LocationSetBase : System.IDisposable
    {
        /// <summary>
        /// Pointer to the native C++ instance.
        /// </summary>
        protected global::BinTools_LocationSet* _NativeInstance;

        /// <summary />
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// For derivatives to contsruct a not fully initialized instance.
        /// </summary>
        public enum InitMode { Uninitialized }

        /// <summary />
        protected virtual void DeleteInstance()
        {
            // Take a copy before deleting so the field can be nulled afterwards. A repeated
            // release then skips both native calls.
            global::BinTools_LocationSet* instanceToDelete = _NativeInstance;
            if (instanceToDelete != null)
            {
                global::BinTools_LocationSet* instance = instanceToDelete;
                // These two calls act on the same address in this order, and the field is nulled
                // only after both have run.
                Module1.kbk((NativeBase*)instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        /// <summary />
        /// <param name="instance">The native instance pointer.</param>
        /// <param name="deleteOnFinalize">True to delete the native instance when this instance is destroyed or disposed.</param>
        public LocationSetBase(global::BinTools_LocationSet* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary />
        /// <param name="init">Marker to create an unitialized instance.</param>
        public LocationSetBase(InitMode init)
        {
            // An uninitialised wrapper holds null with ownership set. It reports itself as
            // disposed and deletes nothing until a derived class stores a pointer.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary />
        ~LocationSetBase()
        {
            Destruct();
        }

        private void Destruct()
        {
            ReleaseNative();
        }

        private void ReleaseNative()
        {
            // An owner deletes the native object. A non-owner only drops the pointer.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Determines whether the underlying native instance has been deleted or is dangling.
        /// </summary>
        /// <returns>True if the underlying native instance has been deleted or is dangling.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return (this == null || _NativeInstance == null);
        }

        /// <summary>
        /// Evaluates the equality of the instance and another object.
        /// </summary>
        /// <param name="obj">Object to compare.</param>
        /// <returns>True when the objects represent that same native instance.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // Equality means the same native address, not the same managed wrapper.
                return (_NativeInstance == ((LocationSetBase)obj)._NativeInstance);
            }
            return false;
        }

        /// <summary />
        /// <returns />
        public override int GetHashCode()
        {
            // The hash is the low 32 bits of the native address and is 0 once disposed, so it must
            // not change while the wrapper sits in a hashed collection.
            return unchecked((int)(_NativeInstance));
        }

        /// <summary />
        /// <param name="disposing" />
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        /// <summary>
        /// Explicitly disposes the managed instance and deletes the underlying native instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppress the finalizer only after the release, so an exception thrown while deleting
            // still leaves finalization in place.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    } // class LocationSetBase

    /// <summary>
    ///***********************************<br></br>
    /// class   : BinTools_LocationSet<br></br>
    /// Purpose:  Class for a table of TopLoc_Location.<br></br>
    ///***********************************<br></br>
    /// </summary>
    public sealed unsafe class BinTools_LocationSet : LocationSetBase
    {
        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BinTools_LocationSet(global::BinTools_LocationSet* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BinTools_LocationSet(void* nativeInstance) : base((global::BinTools_LocationSet *)nativeInstance, true)
        {
        }

        /// <summary>
        /// Obtains the native <c>Standard::Handle</c> pointer.
        /// </summary>
        public global::BinTools_LocationSet* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Deletes all the shapes and locations.
        /// </summary>
        public void Clear()
        {
            // The wrapper must not be disposed before this call, because the pointer is passed on
            // without a null check.
            Module1.akfk(_NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Adds a location with <paramref name="L"/>.
        /// </summary>
        /// <returns>Index of added location.</returns>
        /// <param name="L">The <c>TopLoc::Location</c> value to add.</param>
        public int Add(TopLoc_Location L)
        {
            int ret_val = Module1.akfj(_NativeInstance, L.NativeInstance);
            System.GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Returns the Index of <paramref name="L"/> in the table.
        /// </summary>
        /// <returns>Index of location.</returns>
        /// <param name="L">The <c>TopLoc::Location</c> value to lookup.</param>
        public int Index(TopLoc_Location L)
        {
            int ret_val = Module1.akfh(_NativeInstance, L.NativeInstance);
            System.GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Returns the Number of locations
        /// </summary>
        /// <returns>Number of locations.</returns>
        public int NbLocations()
        {
            int ret_val = Module1.akfg(_NativeInstance);
            System.GC.KeepAlive(this);
            return ret_val;
        }
    } // class BinTools_LocationSet

    /// <summary />
    public abstract unsafe partial class ShapeSetHandleBase : System.IDisposable
    {
        protected ShapeSetHandleBase() : this(InitMode.Uninitialized) { }

        /// <summary>
        /// Pointer to the native C++ instance.
        /// </summary>
        protected global::BinTools_ShapeSetBase* _NativeInstance;

        /// <summary />
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// For derivatives to contsruct a not fully initialized instance.
        /// </summary>
        public enum InitMode { Uninitialized }

        /// <summary />
        /// <param name="instance">The native instance pointer.</param>
        /// <param name="deleteOnFinalize">True to delete the native instance when this instance is destroyed or disposed.</param>
        public ShapeSetHandleBase(global::BinTools_ShapeSetBase* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary />
        /// <param name="init">Marker to create an unitialized instance.</param>
        public ShapeSetHandleBase(InitMode init)
        {
            // Starts with no native object and ownership set, so a derived class that later stores
            // a pointer gets it deleted on release.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary />
        ~ShapeSetHandleBase()
        {
            Destruct();
        }

        private void Destruct()
        {
            ReleaseNative();
        }

        private void ReleaseNative()
        {
            // Only owning wrappers reach DeleteInstance. Borrowed pointers are just forgotten.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Determines whether the underlying native instance has been deleted or is dangling.
        /// </summary>
        /// <returns>True if the underlying native instance has been deleted or is dangling.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return (this == null || _NativeInstance == null);
        }

        /// <summary>
        /// Evaluates the equality of the instance and another object.
        /// </summary>
        /// <param name="obj">Object to compare.</param>
        /// <returns>True when the objects represent that same native instance.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (_NativeInstance == ((ShapeSetHandleBase)obj)._NativeInstance);
            }
            return false;
        }

        /// <summary />
        /// <returns />
        public override int GetHashCode()
        {
            // Derived from the native address, consistent with Equals. It becomes 0 after Dispose.
            return unchecked((int)(_NativeInstance));
        }

        /// <summary />
        /// <param name="disposing" />
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        /// <summary>
        /// Explicitly disposes the managed instance and deletes the underlying native instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    } // class ShapeSetHandleBase

    /// <summary>
    ///***********************************<br></br>
    /// class   : BinTools_ShapeSetBase<br></br>
    /// Purpose:  ShapeSetBase is  a tool  to store the  content of  a set of shapes<br></br>
    ///  or  to  read it back  from file(s)<br></br>
    ///<br></br>
    ///***********************************<br></br>
    /// </summary>
    public unsafe class BinTools_ShapeSetBase : ShapeSetHandleBase
    {
        protected BinTools_ShapeSetBase() { }

        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BinTools_ShapeSetBase(global::BinTools_ShapeSetBase* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BinTools_ShapeSetBase(void* nativeInstance) : base((global::BinTools_ShapeSetBase *)nativeInstance, true)
        {
        }

        /// <summary>
        /// Obtains the native <c>Standard::Handle</c> pointer.
        /// </summary>
        public global::BinTools_ShapeSetBase* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Returns if the triangulation is stored in this ShapeSet
        /// </summary>
        /// <returns>If the triangulation is stored in this ShapeSet</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsWithTriangles()
        {
            // Reads the byte at offset 8 of the native object directly, without a native call, and
            // treats any nonzero value as true. SetWithTriangles writes through a bool*, which
            // steps one byte per element, so its +8 is this same byte.
            bool ret_val = *((byte*)_NativeInstance + 8) != 0;
            System.GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Returns if the normals are stored in this ShapeSet
        /// </summary>
        /// <returns>If the normals are stored in this ShapeSet</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsWithNormals()
        {
            // Byte offset 9, the same byte that SetWithNormals writes through its bool*. This
            // direct access holds only while the native layout keeps the flag at that offset.
            bool ret_val = *((byte*)_NativeInstance + 9) != 0;
            System.GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Defines if the triangulation is stored in this ShapeSet
        /// </summary>
        /// <param name="theWithTriangles">If to store the triangulation.</param>
        public void SetWithTriangles([MarshalAs(UnmanagedType.U1)] bool theWithTriangles)
        {
            *((bool*)_NativeInstance + 8) = theWithTriangles;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Defines if the normals are stored in this ShapeSet
        /// </summary>
        /// <param name="theWithNormals">If to store the normals.</param>
        public void SetWithNormals([MarshalAs(UnmanagedType.U1)] bool theWithNormals)
        {
            *((bool*)_NativeInstance + 9) = theWithNormals;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Defines reader's BinTools_FormatVersion (do not read or write other formats)
        /// </summary>
        /// <param name="theFormatNb">The format version to use while reading/writing or version of read file.</param>
        public void SetFormatNb(int theFormatNb)
        {
            // The format is set through a native call, while FormatNb reads the stored int back
            // directly.
            Module1.akfd(_NativeInstance, theFormatNb);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the BinTools_FormatVersion of the read file.
        /// </summary>
        /// <returns>The format version of the read file.</returns>
        public int FormatNb()
        {
            // Reads the int at byte offset 4 of the native object directly, with no native call.
            // The result is whatever is stored there at the moment.
            int ret_val = *(int*)((byte*)_NativeInstance + 4);
            System.GC.KeepAlive(this);
            return ret_val;
        }
    } // class BinTools_ShapeSetBase

    /// <summary>
    ///***********************************<br></br>
    /// class   : BinTools_ShapeReader<br></br>
    ///***********************************<br></br>
    /// </summary>
    public sealed unsafe partial class BinTools_ShapeReader : BinTools_ShapeSetBase
    {
        /// <summary>
        /// Obtains the native <c>Standard::Handle</c> pointer.
        /// </summary>
        public new global::BinTools_ShapeReader* NativeInstance
        {
            get
            {
                // A plain pointer cast with no adjustment or type check. It is only valid if the
                // wrapped native object really is a reader.
                return (global::BinTools_ShapeReader*)_NativeInstance;
            }
        }

        /// <summary>
        /// Reads a Location from <paramref name="theStream"/>
        /// </summary>
        /// <returns>The <c>TopLoc::Location</c> value read from the stream.</returns>
        /// <param name="theStream">The parameter.</param>
        public TopLoc_Location ReadLocation(BinTools_IStream theStream)
        {
            global::TopLoc_Location* __ret = Module1.akfb((global::BinTools_ShapeReader*)_NativeInstance, theStream.NativeInstance);
            System.GC.KeepAlive(this);
            // A null native result gives a null return, not an empty location.
            return __ret == null ? null : new TopLoc_Location(__ret);
        }
    } // class BinTools_ShapeReader

    /// <summary />
    public abstract unsafe class SurfaceSetBase : System.IDisposable
    {
        /// <summary>
        /// Pointer to the native C++ instance.
        /// </summary>
        protected global::BinTools_SurfaceSet* _NativeInstance;

        /// <summary />
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// For derivatives to contsruct a not fully initialized instance.
        /// </summary>
        public enum InitMode { Uninitialized }

        /// <summary />
        /// <param name="instance">The native instance pointer.</param>
        /// <param name="deleteOnFinalize">True to delete the native instance when this instance is destroyed or disposed.</param>
        public SurfaceSetBase(global::BinTools_SurfaceSet* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary />
        /// <param name="init">Marker to create an unitialized instance.</param>
        public SurfaceSetBase(InitMode init)
        {
            // No native object yet and ownership preset to true, so the wrapper reports itself as
            // disposed until a pointer is stored.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary />
        ~SurfaceSetBase()
        {
            Destruct();
        }

        private void Destruct()
        {
            ReleaseNative();
        }

        private void ReleaseNative()
        {
            // A non-owning wrapper never deletes. It only drops the pointer.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Determines whether the underlying native instance has been deleted or is dangling.
        /// </summary>
        /// <returns>True if the underlying native instance has been deleted or is dangling.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return (this == null || _NativeInstance == null);
        }

        /// <summary>
        /// Evaluates the equality of the instance and another object.
        /// </summary>
        /// <param name="obj">Object to compare.</param>
        /// <returns>True when the objects represent that same native instance.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (_NativeInstance == ((SurfaceSetBase)obj)._NativeInstance);
            }
            return false;
        }

        /// <summary />
        /// <returns />
        public override int GetHashCode()
        {
            // Truncated native address, e.g. 0x100000010 gives 16. It becomes 0 after Dispose.
            return unchecked((int)(_NativeInstance));
        }

        /// <summary />
        protected virtual void DeleteInstance()
        {
            global::BinTools_SurfaceSet* instanceToDelete = _NativeInstance;
            if (instanceToDelete != null)
            {
                global::BinTools_SurfaceSet* instance = instanceToDelete;
                // This call and the next act on the same address in this order, and the field is
                // cleared only after both.
                Module1.pld((SurfaceSetNative*)instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        /// <summary />
        /// <param name="disposing" />
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        /// <summary>
        /// Explicitly disposes the managed instance and deletes the underlying native instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    } // class SurfaceSetBase

    /// <summary>
    ///***********************************<br></br>
    /// class   : BinTools_SurfaceSet<br></br>
    /// Purpose:  Class for a table of surface.<br></br>
    ///***********************************<br></br>
    /// </summary>
    public sealed unsafe class BinTools_SurfaceSet : SurfaceSetBase
    {
        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BinTools_SurfaceSet(global::BinTools_SurfaceSet* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary />
        /// <param name="nativeInstance">The native <c>Standard::Handle</c> handle.</param>
        public BinTools_SurfaceSet(void* nativeInstance) : base((global::BinTools_SurfaceSet *)nativeInstance, true)
        {
        }

        /// <summary>
        /// Obtains the native <c>Standard::Handle</c> pointer.
        /// </summary>
        public global::BinTools_SurfaceSet* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Deletes all the shapes and locations.
        /// </summary>
        public void Clear()
        {
            // The wrapper must not be disposed before this call, because the field goes to native
            // code unchecked.
            Module1.akez(_NativeInstance);
            System.GC.KeepAlive(this);
        }
    } // class BinTools_SurfaceSet

    /// <summary>
    ///***********************************<br></br>
    /// class   : BinTools_ShapeSet<br></br>
    /// Purpose:  a tool  to store the  content of  a set of shapes  <br></br>
    ///  or  to  read it back  from file(s)<br></br>
    ///<br></br>
    ///***********************************<br></br>
    /// </summary>
    public sealed unsafe partial class BinTools_ShapeSet : BinTools_ShapeSetBase
    {
        /// <summary>
        /// Obtains the native <c>Standard::Handle</c> pointer.
        /// </summary>
        public new global::BinTools_ShapeSet* NativeInstance
        {
            get
            {
                // A plain reinterpretation of the base pointer. It is valid only when the native
                // object is a shape set.
                return (global::BinTools_ShapeSet*)_NativeInstance;
            }
        }

        /// <summary>
        /// Adds a shape and returns index.
        /// </summary>
        /// <returns>Index of added shape.</returns>
        /// <param name="S">The parameter.</param>
        public int Add(TopoDS_Shape S)
        {
            int ret_val = Module1.akes((global::BinTools_ShapeSet*)_NativeInstance, S.NativeInstance);
            System.GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Returns the index of shape <paramref name="S"/>.
        /// </summary>
        /// <returns>Index of shape.</returns>
        /// <param name="S">The parameter.</param>
        public int Index(TopoDS_Shape S)
        {
            int ret_val = Module1.akeq((global::BinTools_ShapeSet*)_NativeInstance, S.NativeInstance);
            System.GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Returns the table of locations.
        /// </summary>
        /// <returns>Changeable pointer to data.</returns>
        public BinTools_LocationSet ChangeLocations()
        {
            global::BinTools_LocationSet* ret_val;
            global::BinTools_LocationSet* allocated = (global::BinTools_LocationSet*)Module1.aipf(32);
            // Set only after construction returns. If construction throws, the finally block frees
            // the raw allocation.
            bool constructed = false;
            try
            {
                // A null allocation is not constructed and is not treated as a failure, so ret_val
                // stays null and no cleanup runs.
                if (allocated != null)
                {
                    ret_val = Module1.pkb(allocated);
                    constructed = true;
                }
                else
                {
                    ret_val = null;
                    constructed = true;
                }
            }
            finally
            {
                if (!constructed)
                {
                    // Reached only when construction threw partway. It frees memory that never
                    // held a constructed object.
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)&Module1.plt, allocated);
                }
            }
            global::BinTools_LocationSet* locations = Module1.akeo((global::BinTools_ShapeSet*)_NativeInstance);
            Module1.pko((NativeBase*)ret_val, (NativeBase*)locations);
            System.GC.KeepAlive(this);
            return ret_val == null ? null : new BinTools_LocationSet((void*)ret_val);
        }

        /// <summary>
        /// Returns Number of shapes.
        /// </summary>
        /// <returns>The integer.</returns>
        public int NbShapes()
        {
            int ret_val = Module1.aken((global::BinTools_ShapeSet*)_NativeInstance);
            System.GC.KeepAlive(this);
            return ret_val;
        }
    } // class BinTools_ShapeSet
} // namespace TELVIBEX.Occt
