/*
 * Pairs a disposable base class, which owns or borrows a native pointer, with a sealed wrapper
 * that forwards edge-search calls. The base stores the pointer and an ownership flag. Dispose and
 * the finalizer both lead to ReleaseUnmanagedResources, which deletes the native object only when
 * the flag is set and then nulls the pointer. Equality and hashing go by native address. The
 * derived class adds no state: each method passes the stored pointer to Module1.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    public abstract unsafe class NativeObject8 : System.IDisposable
    {
        /// <summary>
        /// A null value means released or never set; IsDisposed, Equals and GetHashCode read this
        /// field directly.
        /// </summary>
        protected global::BRepOffsetAPI_FindContigousEdges* _NativeInstance;
        
        /// <summary>
        /// When false, the wrapper only borrows the native object, and release just forgets the
        /// pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        protected virtual void DeleteInstance()
        {
            global::BRepOffsetAPI_FindContigousEdges* @__NativeInstance;
            __NativeInstance = _NativeInstance;
            if ((__NativeInstance != null))
            {
                global::BRepOffsetAPI_FindContigousEdges* ____NativeInstance;
                ____NativeInstance = __NativeInstance;
                // Passes the pointer first to qls as the shared native base type, then to aiop as
                // raw memory. Nulling the field afterwards makes a second call do nothing.
                global::Module1.qls(((global::opencascade.NativeObjectBase*)(____NativeInstance)));
                global::Module1.aiop(((void*)(____NativeInstance)));
                _NativeInstance = null;
            }
        }

        public NativeObject8(global::BRepOffsetAPI_FindContigousEdges* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private void ReleaseUnmanagedResources()
        {
            int opCheck;
            if (((this != null) 
                        && (_NativeInstance != null)))
            {
                opCheck = 0;
            }
            else
            {
                opCheck = 1;
            }
            
            // Only a live pointer enters this block, so repeated Dispose calls have no further
            // effect.
            if (((byte)(opCheck)) == 0)
            {
                if (_DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                
                // Cleared for borrowed pointers too, so after release IsDisposed reports true.
                _NativeInstance = null;
            }
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            int opCheck;
            if (((this != null) 
                        && (_NativeInstance != null)))
            {
                opCheck = 0;
            }
            else
            {
                opCheck = 1;
            }
            
            // Also true for wrappers made with InitMode.Uninitialized that never received an
            // instance.
            return ((byte)(opCheck)) != 0;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // Accepts obj only if it is this runtime type or derives from it; a null obj fails
            // this test and returns false.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Compares addresses, not contents, so an owning wrapper and a borrowing wrapper
                // over one pointer are equal.
                return ((byte)(((nint) _NativeInstance == (nint) ((NativeObject8)(obj))._NativeInstance) ? 1 : 0)) != 0;
            }
            
            return false;
        }
        
        public override int GetHashCode()
        {
            // Uses the address that Equals compares, so equal wrappers hash alike; a null pointer
            // hashes to 0.
            return ((int)(_NativeInstance));
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.ReleaseUnmanagedResources();
        }
        
        public void Dispose()
        {
            this.Dispose(true);
            // Both paths end in the same release; suppressing finalization stops the finalizer
            // from running once the object is already released.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeObject8()
        {
            // Runs only if Dispose was never called; the release ignores the disposing flag, so
            // the result matches an explicit Dispose.
            this.Dispose(false);
        }
        
        /// <summary>
        /// Leaves the pointer null with ownership defaulted to true, so the wrapper reports
        /// disposed until a derived class sets _NativeInstance.
        /// </summary>
        public NativeObject8(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        public enum InitMode
        {
            
            Uninitialized = 0,
        }
    }
    
    public sealed unsafe class BRepOffsetAPI_FindContigousEdges : global::TELVIBEX.Occt.NativeObject8
    {
        /// <summary>
        /// The borrowing form passes false, so disposing this wrapper never deletes the native
        /// object.
        /// </summary>
        public BRepOffsetAPI_FindContigousEdges(global::BRepOffsetAPI_FindContigousEdges* nativeInstance) : 
                base(nativeInstance, false)
        {
        }
        
        public BRepOffsetAPI_FindContigousEdges(global::BRepOffsetAPI_FindContigousEdges* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : 
                base(nativeInstance, deleteOnFinalize)
        {
        }
        
        public global::BRepOffsetAPI_FindContigousEdges* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// This method and the ones below must not be called after Dispose, because the pointer
        /// they hand to Module1 is then null.
        /// </summary>
        public void Init(double tolerance, [MarshalAs(UnmanagedType.U1)] bool option)
        {
            global::Module1.alpl(_NativeInstance, tolerance, option);
            GC.KeepAlive(this);
        }
        
        public void Add(global::TELVIBEX.Occt.TopoDS_Shape shape)
        {
            global::Module1.alpk(_NativeInstance, shape.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public void Perform()
        {
            global::Module1.alpj(_NativeInstance);
            GC.KeepAlive(this);
        }
        
        public int NbContigousEdges()
        {
            // The count is fetched from alpi on every call; nothing is cached on the managed side.
            int _retval = global::Module1.alpi(_NativeInstance);
            GC.KeepAlive(this);
            return _retval;
        }
        
        public int NbDegeneratedShapes()
        {
            int _retval = global::Module1.alpe(_NativeInstance);
            GC.KeepAlive(this);
            return _retval;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDegenerated(global::TELVIBEX.Occt.TopoDS_Shape shape)
        {
            bool _retval = global::Module1.alpc(_NativeInstance, shape.NativeInstance);
            GC.KeepAlive(this);
            return _retval;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsModified(global::TELVIBEX.Occt.TopoDS_Shape shape)
        {
            bool _retval = global::Module1.alpb(_NativeInstance, shape.NativeInstance);
            GC.KeepAlive(this);
            return _retval;
        }
        
        public void Dump()
        {
            global::Module1.aloz(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
