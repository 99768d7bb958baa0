#pragma warning disable 1591

namespace TELVIBEX {
	namespace Occt {
		
		
		// Base wrapper holding a native BRepClass3d_SolidExplorer pointer
		public abstract partial class NativeSolidExplorerHandle : System.IDisposable
		{
		    /// <summary>
		    /// Native explorer this wrapper points at. It is null after release, which IsDisposed
		    /// reports as disposed.
		    /// </summary>
		    protected unsafe global::BRepClass3d_SolidExplorer* _NativeInstance;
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
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_SolidExplorer" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="instance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    ///<param name="deleteOnFinalize"><c>true</c> to free the unmanaged object when the <see cref = "Occt.BRepClass3d_SolidExplorer" /> instance is garbage collected; otherwise, <c>false</c>.</param>
		    public unsafe NativeSolidExplorerHandle(global::BRepClass3d_SolidExplorer * instance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
		    {
		        // Defaults are replaced by the arguments, and the flag decides whether release
		        // frees the explorer.
		        this._NativeInstance = (global::BRepClass3d_SolidExplorer*) 0;
		        this._DeleteOnFinalize = true;
		        this._NativeInstance = instance;
		        this._DeleteOnFinalize = deleteOnFinalize;
		    }

		    /// <summary>
		    /// Releases the unmanaged instance when the wrapper is garbage collected.
		    /// </summary>
		    ~NativeSolidExplorerHandle()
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
		        // A null pointer makes release a no-op, so release happens at most once.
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

		            // Cleared even for a borrowed pointer, so later calls see the wrapper as
		            // disposed.
		            this._NativeInstance = (global::BRepClass3d_SolidExplorer*) 0;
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
		            return (byte)((nint) this._NativeInstance == (nint) ((NativeSolidExplorerHandle) obj)._NativeInstance ? 1 : 0) != 0;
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
		    /// Releases all resources used by this <see cref = "Occt.BRepClass3d_SolidExplorer" /> class.
		    /// </summary>
		    public void Dispose()
		    {
		        this.Dispose(true);
		        // Suppression comes after the release, so the finalizer never repeats it.
		        System.GC.SuppressFinalize(this);
		        System.GC.KeepAlive(this);
		    }

		    public enum InitMode : int
		    {
		        Uninitialized = 0
		    }

		    /// <summary>Default constructor.</summary>
		    public unsafe NativeSolidExplorerHandle(NativeSolidExplorerHandle.InitMode init)
		    {
		        // Leaves the pointer null, so the wrapper starts out reporting disposed.
		        this._NativeInstance = (global::BRepClass3d_SolidExplorer*) 0;
		        this._DeleteOnFinalize = true;
		    }
		}
	}
}
#pragma warning restore 1591
