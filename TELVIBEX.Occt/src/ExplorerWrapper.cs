namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class provides for complex explorations
    /// that can not be performed with the methods in the class
    /// Functional specifications
    /// ==========================
    /// ShapeType
    /// =========
    /// A Shape is composed of sub-shapes. Each sub-shape has a type from the
    /// enumeration TopAbs_ShapeEnum. It is used by the following classes or methods:.
    /// 
    /// 
    /// 
    /// Iterators
    /// =========
    /// There are two ways to iterate on the components of a Shape: either on all
    /// sub-shapes or only on the sub-shapes which are not included in some other
    /// sub-shapes. For example, the wires of a face.
    /// The iterator variation is provided in every case. Either it is given as an
    /// argument which takes one of the following values:
    /// Optional arguments are filled in as needed by queries (for example
    /// ToReverse). When an enumeration is given, the enumeration argument will have
    /// the default value TopAbs_FORWARD.
    /// 
    /// 
    /// 
    /// 
    /// 
    /// The name of the iterator is an enumeration of type TopExp_MapIteratorMethod
    /// with 4 values:.
    /// 
    /// 
    /// 
    /// 
    /// Intered-completed-integrated Iterators
    /// =====================================
    /// There are 3 classes of iterators:.
    /// 
    /// 
    /// 
    /// 
    /// 
    /// 
    /// 
    /// 
    /// Exploring methods
    /// =================
    /// All methods are based on the research of all the sub-shapes of a given
    /// type contained in a shape or a list of shapes. The iteration can be Interred, Completed,
    /// Integrated or Exterior. For example, vertices of a Shape
    /// are stored as follows:.
    /// 
    /// 
    /// 
    /// 
    /// 
    /// 
    /// 
    /// 
    /// Not finding a shape means that present search begins at the next element.
    /// ==>
    /// 
    ///  Class TopExp_Explorer
    /// </summary>
    public abstract class ExplorerWrapper : System.IDisposable
    {
        /// <summary>
        /// Base for wrappers of a native TopExp_Explorer. A null pointer here means the wrapper was
        /// disposed or never given an explorer.
        /// </summary>
        private protected unsafe global::TopExp_Explorer* _NativeInstance;
        /// <summary>
        /// When false, the explorer is owned elsewhere and Dispose only drops the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Used by the Dispose method to dispose native resources.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::TopExp_Explorer* impl;

            global::TopExp_Explorer* tmp_pointer = this._NativeInstance;
            if ((tmp_pointer != ((global::TopExp_Explorer*)0)))
            {
                impl = ((global::TopExp_Explorer*)(tmp_pointer));

                // TopExp_Explorer native deleter
                global::Module1.aleu(impl);
                // This runs after the native deleter above. The pointer is cleared right after, so
                // neither call can see it a second time.
                global::Module1.aiop((void*)impl);

                // Clearing the pointer makes a second DeleteInstance or Dispose a no-op.
                this._NativeInstance = ((global::TopExp_Explorer*)(0));
            }
        }

        public enum InitMode
        {
            Uninitialized = 0x0,
        }

        internal unsafe ExplorerWrapper(global::TopExp_Explorer* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = ((global::TopExp_Explorer*)(0));
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe ExplorerWrapper(ExplorerWrapper.InitMode init)
        {
            // The pointer stays null, so IsDisposed is true until a subclass assigns one.
            this._NativeInstance = ((global::TopExp_Explorer*)(0));
            this._DeleteOnFinalize = true;
        }


        private unsafe void ReleaseNativeInstance()
        {
            byte tmp_var;
            if ((this != null) && (this._NativeInstance != null))
            {
                tmp_var = ((byte)(0));
            }
            else
            {
                tmp_var = ((byte)(1));
            }

            if (tmp_var == ((byte)(0)))
            {
                // Only owned explorers go through DeleteInstance; the rest are simply forgotten.
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }

                // Cleared in both cases, so the wrapper never exposes the pointer after Dispose.
                this._NativeInstance = ((global::TopExp_Explorer*)(0));
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            byte tmp_var;
            if ((this != null) && (this._NativeInstance != null))
            {
                tmp_var = ((byte)(0));
            }
            else
            {
                tmp_var = ((byte)(1));
            }

            // Also true for a wrapper built with InitMode that never received a pointer.
            return (tmp_var != ((byte)(0)));
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            //This generated Equals comparison compares references of the encapsulated native object during the comparison.
            if (base.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // Ownership is ignored. Null or an object that is not an instance of this
                // wrapper's runtime type gives false.
                return (((global::TopExp_Explorer*)(this._NativeInstance)) == ((global::TopExp_Explorer*)(((ExplorerWrapper)(obj))._NativeInstance)));
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Uses the same pointer as Equals, so equal wrappers give equal hashes.
            return ((int)(this._NativeInstance));
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // Releases first, then suppresses finalization. KeepAlive keeps this object reachable
            // until both calls have returned.
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        ~ExplorerWrapper()
        {
            this.Dispose(false);
        }
    }
}
