#pragma warning disable 1591

namespace TELVIBEX {
	namespace Occt {
		
		
		// Base wrapper holding a native BRepClass3d_Intersector3d pointer
		public abstract class NativeIntersectorHandle : System.IDisposable
		{
		    /// <summary>
		    /// Native intersector this wrapper points at. It is null after release.
		    /// </summary>
		    protected unsafe global::BRepClass3d_Intersector3d* _NativeInstance;

		    protected bool _DeleteOnFinalize;

		    /// <summary>
		    /// Runs the native destructor, then frees the block and nulls the field, so a repeated
		    /// call does nothing.
		    /// </summary>
		    protected virtual unsafe void DeleteInstance()
		    {
		        global::BRepClass3d_Intersector3d* instance;

		        global::BRepClass3d_Intersector3d* current = this._NativeInstance;
		        if (current != null)
		        {
		            instance = current;
		            global::Module1.BRepClass3d_Intersector3d_Destructor(instance);
		            global::Module1.OcctFree((void*) instance);
		            this._NativeInstance = (global::BRepClass3d_Intersector3d*) 0;
		        }
		    }

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_Intersector3d" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="instance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    ///<param name="deleteOnFinalize"><c>true</c> to free the unmanaged object when the <see cref = "Occt.BRepClass3d_Intersector3d" /> instance is garbage collected; otherwise, <c>false</c>.</param>
		    public unsafe NativeIntersectorHandle(global::BRepClass3d_Intersector3d * instance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
		    {
		        // Defaults are replaced by the arguments, and the flag decides whether release
		        // destroys and frees.
		        this._NativeInstance = (global::BRepClass3d_Intersector3d*) 0;
		        this._DeleteOnFinalize = true;
		        this._NativeInstance = instance;
		        this._DeleteOnFinalize = deleteOnFinalize;
		    }

		    /// <summary>
		    /// Releases the unmanaged instance when the wrapper is garbage collected.
		    /// </summary>
		    ~NativeIntersectorHandle()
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

		            // Cleared even when borrowed, so the wrapper then reads as disposed.
		            this._NativeInstance = (global::BRepClass3d_Intersector3d*) 0;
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
		            return (byte)((nint) this._NativeInstance == (nint) ((NativeIntersectorHandle) obj)._NativeInstance ? 1 : 0) != 0;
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
		    /// Releases all resources used by this <see cref = "Occt.BRepClass3d_Intersector3d" /> class.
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
		    public unsafe NativeIntersectorHandle(NativeIntersectorHandle.InitMode init)
		    {
		        this._NativeInstance = (global::BRepClass3d_Intersector3d*) 0;
		        this._DeleteOnFinalize = true;
		    }
		}		
		
		
		/// <summary>
		/// The pointer overload borrows, and the ref overload owns the storage and destroys it on
		/// release.
		/// </summary>
		public sealed class BRepClass3d_Intersector3d : Occt.NativeIntersectorHandle
		{
		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_Intersector3d" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    public unsafe BRepClass3d_Intersector3d(global::BRepClass3d_Intersector3d * nativeInstance) : 
		            base(nativeInstance, false)
		    {
		    }

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.BRepClass3d_Intersector3d" /> class from unmanaged memory.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap.</param>
		    public unsafe BRepClass3d_Intersector3d(ref global::BRepClass3d_Intersector3d nativeInstance) : 
		            base((global::BRepClass3d_Intersector3d*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), true)
		    {
		    }

		    /// <summary>
		    /// Gets the native instance.
		    /// </summary>
		    public unsafe global::BRepClass3d_Intersector3d* NativeInstance
		    {
		        get
		        {
		            return this._NativeInstance;
		        }
		    }

		    public unsafe void Perform(Occt.gp_Lin L, double Prm, double Tol, Occt.TopoDS_Face F)
		    {
		        // Only this wrapper is kept alive by the call, so the caller must keep L and F
		        // reachable until it returns.
		        global::Module1.BRepClass3d_Intersector3d_Perform(this._NativeInstance, L.NativeInstance, Prm, Tol, F.NativeInstance);
		        System.GC.KeepAlive(this);
		    }

		    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		    public unsafe bool IsDone()
		    {
		        // The result getters below read native fields at fixed byte offsets without
		        // checks, and depend on the native layout. They return whatever the last Perform
		        // or construction left there.
		        bool returnVal = *(byte*) ((nint) this._NativeInstance + 52) != 0;
		        System.GC.KeepAlive(this);
		        return returnVal;
		    }

		    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		    public unsafe bool HasAPoint()
		    {
		        // One byte, where nonzero means a point was found.
		        bool returnVal = *(byte*) ((nint) this._NativeInstance + 53) != 0;
		        System.GC.KeepAlive(this);
		        return returnVal;
		    }

		    public unsafe double UParameter()
		    {
		        // The three parameters are consecutive doubles, read directly with no validation.
		        double returnVal = *(double*) ((nint) this._NativeInstance + 24);
		        System.GC.KeepAlive(this);
		        return returnVal;
		    }

		    public unsafe double VParameter()
		    {
		        double returnVal = *(double*) ((nint) this._NativeInstance + 32);
		        System.GC.KeepAlive(this);
		        return returnVal;
		    }

		    public unsafe double WParameter()
		    {
		        double returnVal = *(double*) ((nint) this._NativeInstance + 40);
		        System.GC.KeepAlive(this);
		        return returnVal;
		    }

		    public unsafe Occt.TopAbs_State State()
		    {
		        // The int is cast straight to the enum, so a value outside its named members
		        // passes through unchanged.
		        int returnVal = *(int*) ((nint) this._NativeInstance + 56);
		        System.GC.KeepAlive(this);
		        return (Occt.TopAbs_State) returnVal;
		    }
		}
	}
}
#pragma warning restore 1591
