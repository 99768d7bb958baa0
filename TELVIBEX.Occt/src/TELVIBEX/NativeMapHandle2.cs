#pragma warning disable 1591

namespace TELVIBEX {
	namespace Occt {
		
		
		// Base wrapper holding a native intersection map pointer
		public abstract partial class NativeMapHandle2 : System.IDisposable
		{
		    /// <summary>
		    /// Native map this wrapper points at. It is null after release, which IsDisposed
		    /// reports as disposed.
		    /// </summary>
		    protected unsafe global::MapOfInterNative* _NativeInstance;
		    protected bool _DeleteOnFinalize;

		    /// <summary>
		    /// Frees the native block and clears the pointer, so a repeat call finds null and does nothing.
		    /// </summary>
		    protected virtual unsafe void DeleteInstance()
		    {
		    	var __ptr = _NativeInstance;
		    	if (__ptr != null)
		    	{
		    		global::Module1.delete(__ptr);
		    		_NativeInstance = null;
		    	}
		    }

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_MapOfInter" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="instance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    ///<param name="deleteOnFinalize"><c>true</c> to free the unmanaged object when the <see cref = "Occt.BRepClass3d_MapOfInter" /> instance is garbage collected; otherwise, <c>false</c>.</param>
		    public unsafe NativeMapHandle2(global::MapOfInterNative * instance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
		    {
		        // Defaults are replaced by the arguments, and the flag decides whether release
		        // frees the map.
		        this._NativeInstance = (global::MapOfInterNative*) 0;
		        this._DeleteOnFinalize = true;
		        this._NativeInstance = instance;
		        this._DeleteOnFinalize = deleteOnFinalize;
		    }

		    /// <summary>
		    /// Releases the unmanaged instance when the wrapper is garbage collected.
		    /// </summary>
		    ~NativeMapHandle2()
		    {
		        // The finalizer and Dispose share one release path.
		        this.FinalizeInstance();
		    }

		    private void FinalizeInstance()
		    {
		        this.ReleaseInstance();
		    }

		    private unsafe void ReleaseInstance()
		    {
		        int disposed;
		        // A null pointer makes release a no-op, so it runs at most once.
		        if (this != null && this._NativeInstance != null)
		        {
		            disposed = 0;
		        }
		        else
		        {
		            disposed = 1;
		        }

		        if ((byte)disposed == 0)
		        {
		            if (this._DeleteOnFinalize)
		            {
		                this.DeleteInstance();
		            }

		            // Cleared even when borrowed, so later calls see the wrapper as disposed.
		            this._NativeInstance = (global::MapOfInterNative*) 0;
		        }
		    }

		    /// <summary>
		    /// Checks if the instance is disposed.
		    /// </summary>
		    /// <returns><c>true</c> if instance is disposed; otherwise, <c>false</c>.</returns>
		    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		    public unsafe bool IsDisposed()
		    {
		        int disposed;
		        if (this != null && this._NativeInstance != null)
		        {
		            disposed = 0;
		        }
		        else
		        {
		            disposed = 1;
		        }

		        return (byte)disposed != 0;
		    }

		    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		    public override unsafe bool Equals(object obj)
		    {
		        // Equality is by native address, so two wrappers over one map are equal.
		        if (this.GetType().IsInstanceOfType(obj))
		        {
		            System.GC.KeepAlive(this);
		            return (byte)((nint) this._NativeInstance == (nint) ((NativeMapHandle2) obj)._NativeInstance ? 1 : 0) != 0;
		        }

		        return false;
		    }

		    public override unsafe int GetHashCode()
		    {
		        // Only the low bits of the address survive the int cast. Equal addresses still
		        // hash equally.
		        return (int) (nint) this._NativeInstance;
		    }

		    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
		    {
		        this.ReleaseInstance();
		    }

		    /// <summary>
		    /// Releases all resources used by this <see cref = "Occt.BRepClass3d_MapOfInter" /> class.
		    /// </summary>
		    public void Dispose()
		    {
		        this.Dispose(true);
		        // Suppression comes after the release, so the finalizer cannot repeat it.
		        System.GC.SuppressFinalize(this);
		        System.GC.KeepAlive(this);
		    }

		    public enum InitMode : int
		    {
		        Uninitialized = 0
		    }

		    /// <summary>Default constructor.</summary>
		    public unsafe NativeMapHandle2(NativeMapHandle2.InitMode init)
		    {
		        this._NativeInstance = (global::MapOfInterNative*) 0;
		        this._DeleteOnFinalize = true;
		    }
		}
		
		
		/// <summary>
		/// The pointer overload borrows and never frees, and the ref overload owns the referenced
		/// storage.
		/// </summary>
		public sealed class BRepClass3d_MapOfInter : Occt.NativeMapHandle2
		{
		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_MapOfInter" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    public unsafe BRepClass3d_MapOfInter(global::MapOfInterNative * nativeInstance) : 
		            base(nativeInstance, false)
		    {
		    }

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_MapOfInter" /> class from unmanaged memory.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap.</param>
		    public unsafe BRepClass3d_MapOfInter(ref global::MapOfInterNative nativeInstance) : 
		            base((global::MapOfInterNative*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), true)
		    {
		    }

		    /// <summary>
		    /// Gets the native instance.
		    /// </summary>
		    public unsafe global::MapOfInterNative* NativeInstance
		    {
		        get
		        {
		            return this._NativeInstance;
		        }
		    }

		    /// <summary>
		    /// Exchanges the contents of two maps without re-allocation.
		    /// </summary>
		    public unsafe void Exchange(Occt.BRepClass3d_MapOfInter theOther)
		    {
		        // Contents move between the two native maps while each wrapper keeps its own
		        // pointer. theOther's pointer is passed as is, so it must not be disposed.
		        global::Module1.NCollection_BaseMap_Exchange((global::NCollection_BaseMap*) this._NativeInstance, (global::NCollection_BaseMap*) theOther._NativeInstance);
		        System.GC.KeepAlive(this);
		    }

		    /// <summary>
		    /// Assigns the contents of <c>theOther</c> to this map and returns a new copy of the result.
		    /// </summary>
		    public unsafe Occt.BRepClass3d_MapOfInter Assign(Occt.BRepClass3d_MapOfInter theOther)
		    {
		        global::MapOfInterNative* copy;

		        // A fresh block is allocated and constructed before any assignment, so the result
		        // never shares storage with this map.
		        global::MapOfInterNative* memory = (global::MapOfInterNative*) global::Module1.OcctMalloc(32U);
		        bool constructed = false;
		        try
		        {
		            if (memory != null)
		            {
		                copy = global::Module1.MapOfInterNative_Constructor(memory);
		            }
		            else
		            {
		                copy = (global::MapOfInterNative*) 0;
		            }

		            // Set only after the constructor returns, so the finally block frees the block
		            // only when construction threw.
		            constructed = true;
		        }
		        finally
		        {
		            if (!constructed)
		            {
		                // On a throw the block goes to the unwinding delete helper, so a failed
		                // construction does not leak it.
		                global::Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&global::Module1.MapOfInterNative_Delete), (void*) memory);
		            }
		        }

		        global::MapOfInterNative* assigned;

		        global::MapOfInterNative* other = theOther._NativeInstance;
		        // This map takes theOther's contents first, and the returned map is then copied
		        // into the fresh block. Both this map and the result end up with the same
		        // contents.
		        assigned = global::Module1.MapOfInterNative_Assign(this._NativeInstance, other);
		        global::Module1.MapOfInterNative_Assign(copy, assigned);
		        System.GC.KeepAlive(this);
		        BRepClass3d_MapOfInter result;
		        // A null copy gives a null result instead of a wrapper.
		        if (copy == null)
		        {
		            result = null;
		        }
		        else
		        {
		            // Wrapped through the owning constructor, so disposing the result frees the
		            // fresh block.
		            result = new BRepClass3d_MapOfInter (ref *copy);
		        }

		        return result;
		    }

		    public unsafe void ReSize(int N)
		    {
		        global::Module1.BRepClass3d_MapOfInter_ReSize(this._NativeInstance, N);
		        System.GC.KeepAlive(this);
		    }

		    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		    public unsafe bool UnBind(Occt.TopoDS_Shape theKey)
		    {
		        // Returns the native result unchanged.
		        bool returnVal = global::Module1.BRepClass3d_MapOfInter_UnBind(this._NativeInstance, theKey.NativeInstance);
		        System.GC.KeepAlive(this);
		        return returnVal;
		    }

		    public unsafe nint Find(Occt.TopoDS_Shape theKey)
		    {
		        nint found;

		        // Reads a 32-bit int at the address the native lookup returns and widens it to
		        // nint. The result is that stored value, not its address.
		        void* value = (void*) *(int*) global::Module1.BRepClass3d_MapOfInter_Find(this._NativeInstance, theKey.NativeInstance);
		        found = new System.IntPtr (value);
		        nint retVal = found;
		        System.GC.KeepAlive(this);
		        return retVal;
		    }

		    public unsafe nint ChangeFind(Occt.TopoDS_Shape theKey)
		    {
		        nint found;

		        // Same read as Find. The caller gets a copy of the value, so changing it does not
		        // change the map.
		        void* value = (void*) *(int*) global::Module1.BRepClass3d_MapOfInter_ChangeFind(this._NativeInstance, theKey.NativeInstance);
		        found = new System.IntPtr (value);
		        nint retVal = found;
		        System.GC.KeepAlive(this);
		        return retVal;
		    }

		    public unsafe int Size()
		    {
		        // Count is read from a fixed byte offset in the native map and depends on the
		        // native layout.
		        int returnVal = *(int*) ((nint) this._NativeInstance + 20);
		        System.GC.KeepAlive(this);
		        return returnVal;
		    }
		    
		
		    /// <summary>
		    /// Both the pointer overload and the ref overload borrow and never free.
		    /// </summary>
		    public sealed class Iterator : Occt.NativeMapIteratorHandle
		    {
		        /// <summary>
		        /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_MapOfInter.Iterator" /> class with an existing unmanaged instance.
		        /// </summary>
		        ///<param name="nativeInstance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		        public unsafe Iterator(global::MapOfInterNative.Iterator * nativeInstance) : 
		                base(nativeInstance, false)
		        {
		        }
		        
		        /// <summary>
		        /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_MapOfInter.Iterator" /> class from unmanaged memory.
		        /// </summary>
		        ///<param name="nativeInstance">The unmanaged instance to wrap.</param>
		        public unsafe Iterator(ref global::MapOfInterNative.Iterator nativeInstance) : 
		                base((global::MapOfInterNative.Iterator*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		        {
		        }

		        /// <summary>
		        /// Gets the native instance.
		        /// </summary>
		        public unsafe global::MapOfInterNative.Iterator* NativeInstance
		        {
		            get
		            {
		                return this._NativeInstance;
		            }
		        }

		        /// <summary>
		        /// Returns True if there are more active elements in the map.
		        /// </summary>
		        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		        public unsafe bool More()
		        {
		            int more;
		            // Reads a field at a fixed byte offset, and nonzero means more. This depends
		            // on the native iterator layout.
		            if (*(int*) ((nint) this._NativeInstance + 12) == 0)
		            {
		                more = 0;
		            }
		            else
		            {
		                more = 1;
		            }

		            System.GC.KeepAlive(this);
		            return (byte)more != 0;
		        }

		        /// <summary>
		        /// Moves to the next map element.
		        /// </summary>
		        public unsafe void Next()
		        {
		            // Advances through the base map iterator by cast, which relies on the native
		            // iterator being usable as that base.
		            global::Module1.NCollection_BaseMap_Iterator_Next((global::NCollection_BaseMap.Iterator*) this._NativeInstance);
		            System.GC.KeepAlive(this);
		        }

		        /// <summary>
		        /// Returns a map element.
		        /// </summary>
		        public unsafe nint Value()
		        {
		            nint returnVal;

		            // Reads a 32-bit int at the returned address and widens it. The result is the
		            // stored value, not a pointer into the map.
		            void* value = (void*) *(int*) global::Module1.BRepClass3d_MapOfInter_Iterator_Value(this._NativeInstance);
		            returnVal = new System.IntPtr (value);
		            nint retVal = returnVal;
		            System.GC.KeepAlive(this);
		            return retVal;
		        }

		        /// <summary>
		        /// Returns a map element value as non-const for modification.
		        /// </summary>
		        public unsafe nint ChangeValue()
		        {
		            nint returnVal;

		            // Same read as Value, so the returned copy cannot be used to modify the map.
		            void* value = (void*) *(int*) global::Module1.BRepClass3d_MapOfInter_Iterator_ChangeValue(this._NativeInstance);
		            returnVal = new System.IntPtr (value);
		            nint retVal = returnVal;
		            System.GC.KeepAlive(this);
		            return retVal;
		        }
		    }
		}
	}
}
#pragma warning restore 1591
