#pragma warning disable 1591

namespace TELVIBEX {
	namespace Occt {
		
		
		// Base wrapper holding a native intersection map iterator pointer
		public abstract class NativeMapIteratorHandle : System.IDisposable
		{
		    /// <summary>
		    /// Native map iterator this wrapper points at. It is null after release.
		    /// </summary>
		    protected unsafe global::MapOfInterNative.Iterator* _NativeInstance;
		    protected bool _DeleteOnFinalize;

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_MapOfInter.Iterator" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="instance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    ///<param name="deleteOnFinalize"><c>true</c> to free the unmanaged object when the <see cref = "Occt.BRepClass3d_MapOfInter.Iterator" /> instance is garbage collected; otherwise, <c>false</c>.</param>
		    public unsafe NativeMapIteratorHandle(global::MapOfInterNative.Iterator * instance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
		    {
		        // Defaults are replaced by the arguments, and the flag decides whether release
		        // frees the iterator.
		        this._NativeInstance = (global::MapOfInterNative.Iterator*) 0;
		        this._DeleteOnFinalize = true;
		        this._NativeInstance = instance;
		        this._DeleteOnFinalize = deleteOnFinalize;
		    }

		    /// <summary>
		    /// Releases the unmanaged instance when the wrapper is garbage collected.
		    /// </summary>
		    ~NativeMapIteratorHandle()
		    {
		        // The finalizer and Dispose share one release path.
		        this.FinalizeInstance();
		    }

		    protected virtual unsafe void DeleteInstance()
		    {
		        global::MapOfInterNative.Iterator* instance = this._NativeInstance;
		        if (instance != null)
		        {
		            // Frees with a sized delete of a fixed size and no separate destructor call.
		            // The size must match the native iterator allocation.
		            global::Module1.delete((void*) instance, 16U);
		            this._NativeInstance = (global::MapOfInterNative.Iterator*) 0;
		        }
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

		            // Cleared even when borrowed, so the wrapper then reads as disposed.
		            this._NativeInstance = (global::MapOfInterNative.Iterator*) 0;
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
		        // Equality compares native addresses only.
		        if (this.GetType().IsInstanceOfType(obj))
		        {
		            System.GC.KeepAlive(this);
		            return (byte)((nint) this._NativeInstance == (nint) ((NativeMapIteratorHandle) obj)._NativeInstance ? 1 : 0) != 0;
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
		    /// Releases all resources used by this <see cref = "Occt.BRepClass3d_MapOfInter.Iterator" /> class.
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

		    /// <summary>Default constructor.</summary>
		    public unsafe NativeMapIteratorHandle(NativeMapIteratorHandle.InitMode init)
		    {
		        // Leaves the pointer null, so the wrapper starts out reporting disposed.
		        this._NativeInstance = (global::MapOfInterNative.Iterator*) 0;
		        this._DeleteOnFinalize = true;
		    }
		}
	}
}
#pragma warning restore 1591
