#pragma warning disable 1591

namespace TELVIBEX {
	namespace Occt {
		
		
		// Base wrapper holding a native BRepClass3d pointer
		public abstract class NativeSolidHandle : System.IDisposable
		{
		    /// <summary>
		    /// Native classifier this wrapper points at. It is null after release, which IsDisposed
		    /// reports as disposed.
		    /// </summary>
		    protected unsafe global::BRepClass3d* _NativeInstance;
		    protected bool _DeleteOnFinalize;

		    protected virtual unsafe void DeleteInstance()
		    {
		        // Only returns the block to the allocator, and no destructor runs here. The field
		        // is nulled so a repeated call does nothing.
		        global::BRepClass3d* instance = this._NativeInstance;
		        if (instance != null)
		        {
		            global::Module1.OcctFree((void*) instance);
		            this._NativeInstance = (global::BRepClass3d*) 0;
		        }
		    }

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="instance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    ///<param name="deleteOnFinalize"><c>true</c> to free the unmanaged object when the <see cref = "Occt.BRepClass3d" /> instance is garbage collected; otherwise, <c>false</c>.</param>
		    public unsafe NativeSolidHandle(global::BRepClass3d * instance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
		    {
		        // Defaults are replaced by the arguments, and the flag decides whether release
		        // frees the block.
		        this._NativeInstance = (global::BRepClass3d*) 0;
		        this._DeleteOnFinalize = true;
		        this._NativeInstance = instance;
		        this._DeleteOnFinalize = deleteOnFinalize;
		    }

		    /// <summary>Default constructor.</summary>
		    public unsafe NativeSolidHandle(NativeSolidHandle.InitMode init)
		    {
		        // Leaves the pointer null, so the wrapper starts out reporting disposed.
		        this._NativeInstance = (global::BRepClass3d*) 0;
		        this._DeleteOnFinalize = true;
		    }

		    /// <summary>
		    /// Releases the unmanaged instance when the wrapper is garbage collected.
		    /// </summary>
		    ~NativeSolidHandle()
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
		            this._NativeInstance = (global::BRepClass3d*) 0;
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
		            return (byte)((nint) this._NativeInstance == (nint) ((NativeSolidHandle) obj)._NativeInstance ? 1 : 0) != 0;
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
		    /// Releases all resources used by this <see cref = "Occt.BRepClass3d" /> class.
		    /// </summary>
		    public void Dispose()
		    {
		        this.Dispose(true);
		        // Suppression follows the release, so the finalizer cannot run it again.
		        System.GC.SuppressFinalize(this);
		        System.GC.KeepAlive(this);
		    }

		    public enum InitMode : int
		    {
		        Uninitialized = 0
		    }
		}
		
		
		/// <summary>
		/// Exposes only the pointer. Both the pointer overload and the ref overload borrow and never
		/// free.
		/// </summary>
		public sealed class BRepClass3d : Occt.NativeSolidHandle
		{
		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    public unsafe BRepClass3d(global::BRepClass3d * nativeInstance) : 
		            base(nativeInstance, false)
		    {
		    }

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d" /> class from unmanaged memory.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap.</param>
		    public unsafe BRepClass3d(ref global::BRepClass3d nativeInstance) : 
		            base((global::BRepClass3d*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		    {
		    }

		    /// <summary>
		    /// Gets the native instance.
		    /// </summary>
		    public unsafe global::BRepClass3d* NativeInstance
		    {
		        get
		        {
		            return this._NativeInstance;
		        }
		    }
		}
	}
}
#pragma warning restore 1591
