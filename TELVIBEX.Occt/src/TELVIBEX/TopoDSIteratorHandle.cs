#pragma warning disable 1591

namespace TELVIBEX {
	namespace Occt {
		
		
		// Base wrapper holding a native TopoDS_Iterator pointer
		public abstract class TopoDSIteratorHandle : System.IDisposable
		{
		    /// <summary>
		    /// Native object this wrapper points at, owned or borrowed. It is null after release or
		    /// after the Uninitialized constructor, and IsDisposed reports both cases as disposed.
		    /// </summary>
		    private protected unsafe global::TopoDS_Iterator* _NativeInstance;

		    /// <summary>
		    /// When false, release only drops the pointer and leaves the native object to whoever
		    /// created it.
		    /// </summary>
		    protected bool _DeleteOnFinalize;

		    /// <summary>
		    /// Runs the native destructor before freeing the block, then nulls the field so a
		    /// repeated call does nothing.
		    /// </summary>
		    protected virtual unsafe void DeleteInstance()
		    {
		        global::TopoDS_Iterator* instance;

		        global::TopoDS_Iterator* current = this._NativeInstance;
		        if (current != null)
		        {
		            instance = current;
		            global::Module1.TopoDS_Iterator_Destructor(instance);
		            global::Module1.OcctFree((void*) instance);
		            this._NativeInstance = (global::TopoDS_Iterator*) 0;
		        }
		    }

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.TopoDS_Iterator" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="instance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    ///<param name="deleteOnFinalize"><c>true</c> to free the unmanaged object when the <see cref = "Occt.TopoDS_Iterator" /> instance is garbage collected; otherwise, <c>false</c>.</param>
		    internal unsafe TopoDSIteratorHandle(global::TopoDS_Iterator * instance, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
		    {
		        // Defaults are written first and then replaced by the arguments, so the final
		        // state always comes from the caller.
		        this._NativeInstance = (global::TopoDS_Iterator*) 0;
		        this._DeleteOnFinalize = true;
		        this._NativeInstance = instance;
		        this._DeleteOnFinalize = deleteOnFinalize;
		    }

		    /// <summary>
		    /// Releases the unmanaged instance when the wrapper is garbage collected.
		    /// </summary>
		    ~TopoDSIteratorHandle()
		    {
		        // The finalizer takes the same release path as Dispose. A borrowed pointer is
		        // never freed from here.
		        this.FinalizeInstance();
		    }

		    private void FinalizeInstance()
		    {
		        this.ReleaseInstance();
		    }

		    private unsafe void ReleaseInstance()
		    {
		        int disposed;
		        // Nothing happens when the pointer is already null, so a second Dispose or a late
		        // finalizer releases at most once.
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

		            // The pointer is cleared even when the wrapper does not own it, so a borrowed
		            // wrapper also reads as disposed afterwards.
		            this._NativeInstance = (global::TopoDS_Iterator*) 0;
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
		        // Identity is the native address: two wrappers over the same object are equal even
		        // if only one owns it. The check uses this object's runtime type, so an argument
		        // of another sibling type is never equal.
		        if (this.GetType().IsInstanceOfType(obj))
		        {
		            System.GC.KeepAlive(this);
		            return (byte)((nint) this._NativeInstance == (nint) ((TopoDSIteratorHandle) obj)._NativeInstance ? 1 : 0) != 0;
		        }

		        return false;
		    }

		    public override unsafe int GetHashCode()
		    {
		        // The address is cast to int, so on 64-bit only its low bits remain. Equal
		        // addresses still give equal hashes, so this agrees with Equals.
		        return (int) (nint) this._NativeInstance;
		    }

		    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
		    {
		        this.ReleaseInstance();
		    }

		    /// <summary>
		    /// Releases all resources used by this <see cref = "Occt.TopoDS_Iterator" /> class.
		    /// </summary>
		    public void Dispose()
		    {
		        this.Dispose(true);
		        // Suppression comes after the release, so the finalizer never repeats it for this
		        // wrapper.
		        System.GC.SuppressFinalize(this);
		        // Keeps this object reachable until the release above has finished.
		        System.GC.KeepAlive(this);
		    }

		    /// <summary>
		    /// Its only value selects the constructor that leaves the pointer null.
		    /// </summary>
		    public enum InitMode : int
		    {
		        Uninitialized = 0
		    }

		    /// <summary>Default constructor.</summary>
		    public unsafe TopoDSIteratorHandle(TopoDSIteratorHandle.InitMode init)
		    {
		        this._NativeInstance = (global::TopoDS_Iterator*) 0;
		        this._DeleteOnFinalize = true;
		    }
		}		
		
		
		/// <summary>
		/// The pointer overload borrows and never frees, and so does the ref overload.
		/// </summary>
		public sealed partial class TopoDS_Iterator : Occt.TopoDSIteratorHandle
		{
		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.TopoDS_Iterator" /> class with an existing unmanaged instance.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap. Must not be <c>null</c>.</param>
		    internal unsafe TopoDS_Iterator(global::TopoDS_Iterator * nativeInstance) : 
		            base(nativeInstance, false)
		    {
		    }

		    /// <summary>
		    /// Initializes a new instance of the <see cref = "Occt.TopoDS_Iterator" /> class from unmanaged memory.
		    /// </summary>
		    ///<param name="nativeInstance">The unmanaged instance to wrap.</param>
		    internal unsafe TopoDS_Iterator(ref global::TopoDS_Iterator nativeInstance) : 
		            base((global::TopoDS_Iterator*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		    {
		    }

		    /// <summary>
		    /// Gets the native instance.
		    /// </summary>
		    internal unsafe global::TopoDS_Iterator* NativeInstance
		    {
		        get
		        {
		            return this._NativeInstance;
		        }
		    }

		    /// <summary>
		    /// Initializes the current Iterator.
		    /// </summary>
		    public unsafe void Initialize(Occt.TopoDS_Shape S)
		    {
		        // Both accumulation flags are true here. The two-argument overload below keeps
		        // cumLoc true.
		        global::Module1.TopoDS_Iterator_Initialize_2(this._NativeInstance, S.NativeInstance, true, true);
		        System.GC.KeepAlive(this);
		    }

		    /// <summary>
		    /// Initializes the current Iterator.
		    /// </summary>
		    public unsafe void Initialize(Occt.TopoDS_Shape S, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool cumOri)
		    {
		        global::Module1.TopoDS_Iterator_Initialize_2(this._NativeInstance, S.NativeInstance, cumOri, true);
		        System.GC.KeepAlive(this);
		    }

		    /// <summary>
		    /// Initializes this iterator to explore the
		    /// Shape <c>S</c>.
		    /// </summary>
		    public unsafe void Initialize(Occt.TopoDS_Shape S, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool cumOri, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool cumLoc)
		    {
		        global::Module1.TopoDS_Iterator_Initialize_2(this._NativeInstance, S.NativeInstance, cumOri, cumLoc);
		        System.GC.KeepAlive(this);
		    }

		    /// <summary>
		    /// Returns true if there are some subShapes in the Iterator.
		    /// </summary>
		    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
		    public unsafe bool More()
		    {
		        int more;
		        // Reads a field at a fixed byte offset instead of calling native code, and nonzero
		        // means more. Any change in the native layout must be mirrored here.
		        if (*(int*) ((nint) this._NativeInstance + 12) == 0)
		        {
		            more = 0;
		        }
		        else
		        {
		            more = 1;
		        }

		        // Stops the finalizer from freeing the native iterator while the raw read above is
		        // in use.
		        System.GC.KeepAlive(this);
		        return (byte)more != 0;
		    }

		    /// <summary>
		    /// Moves to the next Shape in the Iterator.
		    /// </summary>
		    public unsafe void Next()
		    {
		        global::Module1.TopoDS_Iterator_Next(this._NativeInstance);
		        System.GC.KeepAlive(this);
		    }
		}
		
		
		public sealed partial class TopoDS_FrozenShape : Occt.Standard_DomainError
		{
			public unsafe TopoDS_FrozenShape(global::TopoDS_FrozenShape* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
			{
			}

		    public unsafe global::TopoDS_FrozenShape* NativeInstance
		    {
		        get
		        {
		            return (global::TopoDS_FrozenShape*) this._NativeInstance;
		        }
		    }

		    public static unsafe void Raise(string theMessage)
		    {
		        // The message is copied into unmanaged ANSI memory for the native call and freed
		        // after that call returns.
		        sbyte* pAnsiString = (sbyte*) (void*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theMessage);
		        try
		        {
		            global::Module1.TopoDS_FrozenShape_Raise_1(pAnsiString);
		        }
		        finally
		        {
		            System.Runtime.InteropServices.Marshal.FreeHGlobal((nint) (void*) pAnsiString);
		        }
		    }

		    public static unsafe Occt.TopoDS_FrozenShape CreateDowncasted(global::TopoDS_FrozenShape * instance)
		    {
		        // Every call returns a new wrapper, so two results for the same pointer are
		        // separate objects.
		        Occt.TopoDS_FrozenShape returnVal = new Occt.TopoDS_FrozenShape (instance);
		        return returnVal;
		    }
		}
		
		public sealed partial class TopoDS_LockedShape : Occt.Standard_DomainError
		{
			public unsafe TopoDS_LockedShape(global::TopoDS_LockedShape* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
			{
			}

		    public unsafe global::TopoDS_LockedShape* NativeInstance
		    {
		        get
		        {
		            return (global::TopoDS_LockedShape*) this._NativeInstance;
		        }
		    }

		    public static unsafe void Raise(string theMessage)
		    {
		        sbyte* pAnsiString = (sbyte*) (void*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theMessage);
		        try
		        {
		            global::Module1.TopoDS_LockedShape_Raise_1(pAnsiString);
		        }
		        finally
		        {
		            System.Runtime.InteropServices.Marshal.FreeHGlobal((nint) (void*) pAnsiString);
		        }
		    }

		    public static unsafe Occt.TopoDS_LockedShape CreateDowncasted(global::TopoDS_LockedShape * instance)
		    {
		        Occt.TopoDS_LockedShape returnVal = new Occt.TopoDS_LockedShape (instance);
		        return returnVal;
		    }
		}
		
		public sealed partial class TopoDS_UnCompatibleShapes : Occt.Standard_DomainError
		{
			public unsafe TopoDS_UnCompatibleShapes(global::TopoDS_UnCompatibleShapes* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
			{
			}

		    public unsafe global::TopoDS_UnCompatibleShapes* NativeInstance
		    {
		        get
		        {
		            return (global::TopoDS_UnCompatibleShapes*) this._NativeInstance;
		        }
		    }

		    public static unsafe void Raise(string theMessage)
		    {
		        sbyte* pAnsiString = (sbyte*) (void*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theMessage);
		        try
		        {
		            global::Module1.TopoDS_UnCompatibleShapes_Raise_1(pAnsiString);
		        }
		        finally
		        {
		            System.Runtime.InteropServices.Marshal.FreeHGlobal((nint) (void*) pAnsiString);
		        }
		    }

		    public static unsafe Occt.TopoDS_UnCompatibleShapes CreateDowncasted(global::TopoDS_UnCompatibleShapes * instance)
		    {
		        Occt.TopoDS_UnCompatibleShapes returnVal = new Occt.TopoDS_UnCompatibleShapes (instance);
		        return returnVal;
		    }
		}
		
		
		
		/// <summary>
		/// Holds no state, and an instance carries nothing.
		/// </summary>
		public sealed partial class TopoDS
		{
		    public TopoDS()
		    {
		    }
		}
	}
}
#pragma warning restore 1591
