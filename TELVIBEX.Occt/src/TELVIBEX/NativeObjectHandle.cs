#pragma warning disable 1591

namespace TELVIBEX {
	namespace Occt {
		
		
		// Base wrapper holding a native bounding-box tree pointer
		public abstract partial class NativeObjectHandle : System.IDisposable
		{
		    /// <summary>
		    /// Native tree this wrapper points at. It is null after release, which IsDisposed
		    /// reports as disposed.
		    /// </summary>
		    protected unsafe global::BndBoxTreeNative* _NativeInstance;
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
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_BndBoxTree" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="instance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    ///<param name="deleteOnFinalize"><c>true</c> to free the unmanaged object when the <see cref = "Occt.BRepClass3d_BndBoxTree" /> instance is garbage collected; otherwise, <c>false</c>.</param>
		    public unsafe NativeObjectHandle(global::BndBoxTreeNative * instance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
		    {
		        // Defaults are replaced by the arguments, and deleteOnFinalize decides whether
		        // release frees the native object.
		        this._NativeInstance = (global::BndBoxTreeNative*) 0;
		        this._DeleteOnFinalize = true;
		        this._NativeInstance = instance;
		        this._DeleteOnFinalize = deleteOnFinalize;
		    }

		    /// <summary>Default constructor.</summary>
		    public unsafe NativeObjectHandle(NativeObjectHandle.InitMode init)
		    {
		        this._NativeInstance = (global::BndBoxTreeNative*) 0;
		        this._DeleteOnFinalize = true;
		    }

		    /// <summary>
		    /// Releases the unmanaged instance when the wrapper is garbage collected.
		    /// </summary>
		    ~NativeObjectHandle()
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
		        // A null pointer makes release a no-op, so repeated release is harmless.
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

		            // Cleared even for a borrowed pointer, so the wrapper then reads as disposed.
		            this._NativeInstance = (global::BndBoxTreeNative*) 0;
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
		        // Equality compares native addresses, not wrapper references.
		        if (this.GetType().IsInstanceOfType(obj))
		        {
		            System.GC.KeepAlive(this);
		            return (byte)((nint) this._NativeInstance == (nint) ((NativeObjectHandle) obj)._NativeInstance ? 1 : 0) != 0;
		        }

		        return false;
		    }

		    public override unsafe int GetHashCode()
		    {
		        return (int) (nint) this._NativeInstance;
		    }

		    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
		    {
		        this.ReleaseInstance();
		    }

		    /// <summary>
		    /// Releases all resources used by this <see cref = "Occt.BRepClass3d_BndBoxTree" /> class.
		    /// </summary>
		    public void Dispose()
		    {
		        this.Dispose(true);
		        // Suppression follows the release, so the finalizer never repeats it.
		        System.GC.SuppressFinalize(this);
		        System.GC.KeepAlive(this);
		    }

		    public enum InitMode : int
		    {
		        Uninitialized = 0
		    }
		}		
		
		
		/// <summary>
		/// Both the pointer overload and the ref overload borrow the referenced storage.
		/// </summary>
		public sealed class BRepClass3d_BndBoxTree : Occt.NativeObjectHandle
		{
		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_BndBoxTree" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    public unsafe BRepClass3d_BndBoxTree(global::BndBoxTreeNative * nativeInstance) : 
		            base(nativeInstance, false)
		    {
		    }

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_BndBoxTree" /> class from unmanaged memory.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap.</param>
		    public unsafe BRepClass3d_BndBoxTree(ref global::BndBoxTreeNative nativeInstance) : 
		            base((global::BndBoxTreeNative*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		    {
		    }

		    /// <summary>
		    /// Gets the native instance.
		    /// </summary>
		    public unsafe global::BndBoxTreeNative* NativeInstance
		    {
		        get
		        {
		            return this._NativeInstance;
		        }
		    }

		    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		    public unsafe bool IsEmpty()
		    {
		        // Reads an int at a fixed byte offset in the native tree, and zero means empty.
		        // This depends on the native layout matching.
		        bool returnVal = *(int*) ((nint) this._NativeInstance + 4) == 0;
		        System.GC.KeepAlive(this);
		        return (byte)(returnVal ? 1 : 0) != 0;
		    }
		}
	}
}
#pragma warning restore 1591
