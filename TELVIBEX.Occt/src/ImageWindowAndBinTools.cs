/*
 * Managed wrappers here hold raw pointers to native objects and forward each member either to a
 * Module1 entry point or to a direct read or write at a fixed byte offset inside the native
 * object, so those offsets must match the native layout. Image_Diff, Image_Texture,
 * Image_VideoRecorder, WNT_WClass and WNT_Window hand their pointer to Standard_Transient or
 * Aspect_Window bases. BinTools, BinTools_OStream and BinTools_Curve2dSet sit on disposable bases
 * that free the native object only when built with deleteOnFinalize true, and their shown
 * constructors pass false. Four enumerators walk an inclusive index range by asking a list for
 * Value at each index. Most instance members call GC.KeepAlive(this) after touching native memory
 * so the wrapper stays reachable until that access ends.
 */
namespace TELVIBEX.Occt
{
    public sealed class Image_Diff : Standard_Transient
    {
		
		/// <summary>
		/// Hands the pointer to the base, cast to the base type; every member below reads it back
		/// through the inherited _NativeInstance.
		/// </summary>
		public unsafe Image_Diff(global::Image_Diff* nativeInstance) : base((global::Standard_Transient*)nativeInstance) {}
		
		/// <summary>
		/// Hides the base property and returns the same stored pointer cast to the derived type;
		/// nothing is copied.
		/// </summary>
		public unsafe new global::Image_Diff* NativeInstance {
			get {
				return (global::Image_Diff*) _NativeInstance;
			}
		}


		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool Init(TCollection_AsciiString theImgPathRef, TCollection_AsciiString theImgPathNew)
		{
			// Passes false for the black-and-white flag, so this overload behaves like the
			// three-argument one called with false. Both strings are dereferenced through
			// NativeInstance, so a null argument throws before the native call.
			bool __ret = Module1.Image_Diff_Init((global::Image_Diff*) _NativeInstance, theImgPathRef.NativeInstance, theImgPathNew.NativeInstance, false);
			// Keeps this wrapper reachable until the native call has returned, so its pointer
			// cannot be released while native code still uses it.
			System.GC.KeepAlive(this);
			return __ret;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool Init(TCollection_AsciiString theImgPathRef, TCollection_AsciiString theImgPathNew, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theToBlackWhite)
		{
			bool __ret = Module1.Image_Diff_Init((global::Image_Diff*) _NativeInstance, theImgPathRef.NativeInstance, theImgPathNew.NativeInstance, theToBlackWhite);
			System.GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Writes the double straight into native memory at byte offset 16 with no native call and
		/// no range check; ColorTolerance reads the same offset, so a set value reads back exactly.
		/// </summary>
		public unsafe void SetColorTolerance(double theTolerance)
		{
			*(double*) (((sbyte*)_NativeInstance) + 16) = theTolerance;
			System.GC.KeepAlive(this);
		}

		public unsafe double ColorTolerance()
		{
			double __ret = *(double*)(((sbyte*)_NativeInstance) + 16);
			System.GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Stores a single byte at offset 24; IsBorderFilterOn reads that same byte.
		/// </summary>
		public unsafe void SetBorderFilterOn([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theToIgnore)
		{
			*(bool*) (((sbyte*)_NativeInstance) + 24) = theToIgnore;
			System.GC.KeepAlive(this);
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool IsBorderFilterOn()
		{
			// Any non-zero byte counts as on, so a value other than 1 written by native code still
			// reads as true.
			bool __ret = *(byte*)(((sbyte*)_NativeInstance) + 24) != 0;
			System.GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Returns the native comparison result unchanged; no interpretation of the integer happens
		/// here.
		/// </summary>
		public unsafe int Compare()
		{
			int __ret = Module1.Image_Diff_Compare((global::Image_Diff*) _NativeInstance);
			System.GC.KeepAlive(this);
			return __ret;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool SaveDiffImage(TCollection_AsciiString theDiffPath)
		{
			// Both SaveDiffImage overloads call the same native name; the C# overload picked by
			// the argument type selects the native one.
			bool __ret = Module1.Image_Diff_SaveDiffImage((global::Image_Diff*) _NativeInstance, theDiffPath.NativeInstance);
			System.GC.KeepAlive(this);
			return __ret;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool SaveDiffImage(Image_PixMap theDiffImage)
		{
			// The pixmap is passed by pointer, so the diff image is written into the caller's
			// existing Image_PixMap rather than into a new object.
			bool __ret = Module1.Image_Diff_SaveDiffImage((global::Image_Diff*) _NativeInstance, (global::Image_PixMap*) theDiffImage.NativeInstance);
			System.GC.KeepAlive(this);
			return __ret;
		}

		public static unsafe Image_Diff CreateDowncasted(global::Image_Diff* instance)
		{
			// Builds a fresh wrapper on each call, so two calls with the same pointer give two
			// distinct managed objects over one native object.
			return new Image_Diff(instance);
		}

    }
}
namespace TELVIBEX.Occt
{
    public sealed class Image_Texture : Standard_Transient
    {
		
		public unsafe Image_Texture(global::Image_Texture* nativeInstance) : base((global::Standard_Transient*)nativeInstance) {}
		
		public unsafe new global::Image_Texture* NativeInstance {
			get {
				return (global::Image_Texture*) _NativeInstance;
			}
		}


		/// <summary>
		/// Reads a 64-bit value at byte offset 32 of the native texture directly, without a native
		/// call.
		/// </summary>
		public unsafe long FileOffset()
		{
			long __ret = *(long*)(((sbyte*)_NativeInstance) + 32);
			System.GC.KeepAlive(this);
			return __ret;
		}

		/// <summary>
		/// Reads the 64-bit value at offset 40, the eight bytes right after the one FileOffset
		/// reads.
		/// </summary>
		public unsafe long FileLength()
		{
			long __ret = *(long*)(((sbyte*)_NativeInstance) + 40);
			System.GC.KeepAlive(this);
			return __ret;
		}

		public static unsafe Image_Texture CreateDowncasted(global::Image_Texture* instance)
		{
			return new Image_Texture(instance);
		}

    }
}
namespace TELVIBEX.Occt
{
    public sealed class Image_VideoRecorder : Standard_Transient
    {
		
		public unsafe Image_VideoRecorder(global::Image_VideoRecorder* nativeInstance) : base((global::Standard_Transient*)nativeInstance) {}
		
		public unsafe new global::Image_VideoRecorder* NativeInstance {
			get {
				return (global::Image_VideoRecorder*) _NativeInstance;
			}
		}


		/// <summary>
		/// Forwards to the native close; the wrapper keeps its pointer afterwards.
		/// </summary>
		public unsafe void Close()
		{
			Module1.Image_VideoRecorder_Close((global::Image_VideoRecorder*) _NativeInstance);
			System.GC.KeepAlive(this);
		}

		public unsafe long FrameCount()
		{
			// Read directly from offset 104, so the result reflects the native counter at the
			// moment of the call.
			long __ret = *(long*)(((sbyte*)_NativeInstance) + 104);
			System.GC.KeepAlive(this);
			return __ret;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool PushFrame()
		{
			// Always passes false as the extra native argument; no overload lets a caller set it.
			bool __ret = Module1.Image_VideoRecorder_PushFrame((global::Image_VideoRecorder*) _NativeInstance, false);
			System.GC.KeepAlive(this);
			return __ret;
		}

		public static unsafe Image_VideoRecorder CreateDowncasted(global::Image_VideoRecorder* instance)
		{
			return new Image_VideoRecorder(instance);
		}

    }
}
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Walks an inclusive index range of an ISelectMgrEntityOwnerList, fetching each element from
    /// the list only when Current is read.
    /// </summary>
    public class EntityOwnerEnumerator : System.Collections.Generic.IEnumerator<SelectMgr_EntityOwner>
    {
		private ISelectMgrEntityOwnerList _Enumerable;
		int _CurrentIndex;
		int _UpperIndex;

		/// <summary>
		/// Starts one below lower so the first MoveNext lands on lower. With lower 1 and upper 3
		/// the index moves 0, 1, 2, 3 and the fourth MoveNext returns false; with lower 1 and upper
		/// 0 the first MoveNext already returns false, giving an empty walk.
		/// </summary>
		internal EntityOwnerEnumerator(ISelectMgrEntityOwnerList enumerable, int lower, int upper)
		{
			_Enumerable = enumerable;
			_CurrentIndex = lower - 1;
			_UpperIndex = upper;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public virtual bool MoveNext()
		{
			int a = _CurrentIndex;
			// The index never passes _UpperIndex, so once MoveNext returns false every later call
			// returns false too.
			if (a < _UpperIndex)
			{
				_CurrentIndex = a + 1;
				return true;
			}
			return false;
		}

		public virtual void Reset()
		{
			// Resetting is not supported; iterating again needs a new enumerator.
			throw new System.NotSupportedException();
		}

		public virtual SelectMgr_EntityOwner Current
		{
			get {
				// Calls Value on each read rather than caching, so reading Current twice asks the
				// list twice. It is meaningful only after MoveNext has returned true, since before
				// that the index is lower minus one.
				SelectMgr_EntityOwner __ret = _Enumerable.Value(_CurrentIndex);
				System.GC.KeepAlive(this);
				return __ret;
			}
		}

		object System.Collections.IEnumerator.Current 
		{
			get {
				// Same lookup as the typed Current, returned as object for the non-generic
				// interface.
				SelectMgr_EntityOwner __ret = _Enumerable.Value(_CurrentIndex);
				System.GC.KeepAlive(this);
				return __ret;
			}
		}

		/// <summary>
		/// Nothing to release: the enumerator holds only a reference to the list and two integers,
		/// and does not own the list.
		/// </summary>
		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) 
        {
        }

		public void Dispose() 
		{
			this.Dispose(true);
			// Suppresses finalization even though this class declares no finalizer, so the call
			// has no effect beyond its cost.
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

    }
}
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Same inclusive-range walk as EntityOwnerEnumerator, over an IAisInteractiveObjectList.
    /// </summary>
    public class InteractiveObjectEnumerator : System.Collections.Generic.IEnumerator<AIS_InteractiveObject>
    {
		private IAisInteractiveObjectList _Enumerable;
		int _CurrentIndex;
		int _UpperIndex;

		/// <summary>
		/// Index starts at lower minus one so the first MoveNext yields lower; upper is included.
		/// </summary>
		internal InteractiveObjectEnumerator(IAisInteractiveObjectList enumerable, int lower, int upper)
		{
			_Enumerable = enumerable;
			_CurrentIndex = lower - 1;
			_UpperIndex = upper;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public virtual bool MoveNext()
		{
			int a = _CurrentIndex;
			if (a < _UpperIndex)
			{
				_CurrentIndex = a + 1;
				return true;
			}
			return false;
		}

		public virtual void Reset()
		{
			// Throws; create a new enumerator to iterate a second time.
			throw new System.NotSupportedException();
		}

		public virtual AIS_InteractiveObject Current
		{
			get {
				// Fetched from the list on every read and valid only after MoveNext returned true.
				AIS_InteractiveObject __ret = _Enumerable.Value(_CurrentIndex);
				System.GC.KeepAlive(this);
				return __ret;
			}
		}

		object System.Collections.IEnumerator.Current 
		{
			get {
				AIS_InteractiveObject __ret = _Enumerable.Value(_CurrentIndex);
				System.GC.KeepAlive(this);
				return __ret;
			}
		}

		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) 
        {
        }

		public void Dispose() 
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

    }
}
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wraps a native window class, exposing two raw values read from fixed offsets.
    /// </summary>
    public sealed class WNT_WClass : Standard_Transient
    {
		
		public unsafe WNT_WClass(global::WNT_WClass* nativeInstance) : base((global::Standard_Transient*)nativeInstance) {}
		
		public unsafe new global::WNT_WClass* NativeInstance {
			get {
				return (global::WNT_WClass*) _NativeInstance;
			}
		}


		public unsafe System.IntPtr WndProc()
		{
			// Reads a 32-bit int at offset 20 and widens it into an IntPtr, so only 32 bits come
			// from native memory on any platform.
			System.IntPtr __ret = new System.IntPtr(*(int*)(((sbyte*)_NativeInstance) + 20));
			System.GC.KeepAlive(this);
			return __ret;
		}

		public unsafe System.IntPtr Instance()
		{
			// Same 32-bit read as WndProc, taken from offset 16.
			System.IntPtr __ret = new System.IntPtr(*(int*)(((sbyte*)_NativeInstance) + 16));
			System.GC.KeepAlive(this);
			return __ret;
		}

		public static unsafe WNT_WClass CreateDowncasted(global::WNT_WClass* instance)
		{
			return new WNT_WClass(instance);
		}

    }
}
namespace TELVIBEX.Occt
{
    public sealed partial class WNT_Window : Aspect_Window
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe WNT_Window(global::WNT_Window* nativeInstance) : base((global::Aspect_Window*)nativeInstance)
        {
        }

		public unsafe new global::WNT_Window* NativeInstance {
			get {
				return (global::WNT_Window*) _NativeInstance;
			}
		}


		/// <summary>
		/// Static helper with no window instance; the native result is reinterpreted as uint
		/// without range checks.
		/// </summary>
		public static uint VirtualKeyFromNative(int theKey)
		{
			return (uint) Module1.WNT_Window_VirtualKeyFromNative((int) theKey);
		}

		public static uint MouseKeyFlagsFromEvent(ulong theKeys)
		{
			// Casting theKeys to uint keeps only the low 32 bits: 0x1_0000_0008 is passed as 8.
			return (uint) Module1.WNT_Window_MouseKeyFlagsFromEvent((uint) theKeys);
		}

		public static uint MouseButtonsFromEvent(ulong theKeys)
		{
			// Same low-32-bit truncation of theKeys as MouseKeyFlagsFromEvent.
			return (uint) Module1.WNT_Window_MouseButtonsFromEvent((uint) theKeys);
		}

		public static uint MouseKeyFlagsAsync()
		{
			// Takes no event argument; the state comes from the native call at the time it runs.
			return (uint) Module1.WNT_Window_MouseKeyFlagsAsync();
		}

		public static uint MouseButtonsAsync()
		{
			return (uint) Module1.WNT_Window_MouseButtonsAsync();
		}

		public unsafe void SetCursor(System.IntPtr theCursor)
		{
			// Passes the raw pointer through unchecked; this wrapper does not take ownership of
			// the cursor.
			Module1.WNT_Window_SetCursor((global::WNT_Window*) _NativeInstance, theCursor.ToPointer());
			System.GC.KeepAlive(this);
		}

		public unsafe void Map(int theMapMode)
		{
			Module1.WNT_Window_Map((global::WNT_Window*) _NativeInstance, (int) theMapMode);
			System.GC.KeepAlive(this);
		}

		public unsafe void SetPos(int X, int Y, int X1, int Y1)
		{
			// The four coordinates are forwarded in the order given, with no reordering or
			// validation here.
			Module1.WNT_Window_SetPos((global::WNT_Window*) _NativeInstance, (int) X, (int) Y, (int) X1, (int) Y1);
			System.GC.KeepAlive(this);
		}

		public unsafe System.IntPtr HWindow()
		{
			// Reads a 32-bit value at offset 68 and widens it into an IntPtr.
			System.IntPtr __ret = new System.IntPtr(*(int*)(((sbyte*)_NativeInstance) + 68));
			System.GC.KeepAlive(this);
			return __ret;
		}

		public unsafe System.IntPtr HParentWindow()
		{
			// Reads the 32-bit value at offset 72, four bytes after the one HWindow reads.
			System.IntPtr __ret = new System.IntPtr(*(int*)(((sbyte*)_NativeInstance) + 72));
			System.GC.KeepAlive(this);
			return __ret;
		}

		public unsafe int RegisterRawInputDevices(uint theRawDeviceMask)
		{
			// Returns the native integer result unchanged.
			int __ret = Module1.WNT_Window_RegisterRawInputDevices((global::WNT_Window*) _NativeInstance, (uint) theRawDeviceMask);
			System.GC.KeepAlive(this);
			return __ret;
		}

		public static unsafe WNT_Window CreateDowncasted(global::WNT_Window* instance)
		{
			return new WNT_Window(instance);
		}

    }
}
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Same inclusive-range enumerator over an IAspectTrackedDevicePoseList, with a public
    /// constructor where the two before it are internal.
    /// </summary>
    public class TrackedDevicePoseEnumerator : System.Collections.Generic.IEnumerator<Aspect_TrackedDevicePose>
    {
		private IAspectTrackedDevicePoseList _Enumerable;
		int _CurrentIndex;
		int _UpperIndex;

		/// <summary>
		/// Starting at lower minus one makes the first MoveNext yield lower.
		/// </summary>
		public TrackedDevicePoseEnumerator(IAspectTrackedDevicePoseList enumerable, int lower, int upper)
		{
			_Enumerable = enumerable;
			_CurrentIndex = lower - 1;
			_UpperIndex = upper;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public virtual bool MoveNext()
		{
			int a = _CurrentIndex;
			if (a < _UpperIndex)
			{
				_CurrentIndex = a + 1;
				return true;
			}
			return false;
		}

		public virtual void Reset()
		{
			throw new System.NotSupportedException();
		}

		public virtual Aspect_TrackedDevicePose Current
		{
			get {
				// Looked up from the list on every read; only valid after a successful MoveNext.
				Aspect_TrackedDevicePose __ret = _Enumerable.Value(_CurrentIndex);
				System.GC.KeepAlive(this);
				return __ret;
			}
		}

		object System.Collections.IEnumerator.Current 
		{
			get {
				Aspect_TrackedDevicePose __ret = _Enumerable.Value(_CurrentIndex);
				System.GC.KeepAlive(this);
				return __ret;
			}
		}

		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) 
        {
        }

		public void Dispose() 
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

    }
}
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Inclusive-range enumerator over an IQuantityColorList, reading each color from the list on
    /// demand.
    /// </summary>
    public class ColorEnumerator : System.Collections.Generic.IEnumerator<Quantity_Color>
    {
		private IQuantityColorList _Enumerable;
		int _CurrentIndex;
		int _UpperIndex;

		/// <summary>
		/// With lower 0 and upper 2 the walk yields indices 0, 1 and 2, then MoveNext returns
		/// false.
		/// </summary>
		public ColorEnumerator(IQuantityColorList enumerable, int lower, int upper)
		{
			_Enumerable = enumerable;
			_CurrentIndex = lower - 1;
			_UpperIndex = upper;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public virtual bool MoveNext()
		{
			int a = _CurrentIndex;
			if (a < _UpperIndex)
			{
				_CurrentIndex = a + 1;
				return true;
			}
			return false;
		}

		public virtual void Reset()
		{
			throw new System.NotSupportedException();
		}

		public virtual Quantity_Color Current
		{
			get {
				// Each read calls Value again rather than returning a stored copy.
				Quantity_Color __ret = _Enumerable.Value(_CurrentIndex);
				System.GC.KeepAlive(this);
				return __ret;
			}
		}

		object System.Collections.IEnumerator.Current 
		{
			get {
				Quantity_Color __ret = _Enumerable.Value(_CurrentIndex);
				System.GC.KeepAlive(this);
				return __ret;
			}
		}

		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) 
        {
        }

		public void Dispose() 
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

    }
}
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base for BinTools wrappers: holds the native pointer and an ownership flag, frees the native
    /// object on Dispose or finalization only when that flag is true, and treats a null pointer as
    /// disposed.
    /// </summary>
    public abstract class NativeObjectBase14 : System.IDisposable
    {
		/// <summary>
		/// Null means disposed or never set; every release path writes null here.
		/// </summary>
		protected unsafe global::BinTools* _NativeInstance;
		/// <summary>
		/// When false, releasing only forgets the pointer and leaves the native object alive.
		/// </summary>
		protected bool _DeleteOnFinalize;
		protected virtual unsafe void DeleteInstance()
		{
			// Frees through OperatorDelete and then nulls the pointer, so a repeated call finds
			// null and does nothing.
			global::BinTools *__ptr0 = _NativeInstance;
			if (__ptr0 != null)
			{
				Module1.OperatorDelete((void*)__ptr0);
				_NativeInstance = null;
			}
		}

		public unsafe NativeObjectBase14(global::BinTools* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize) 
		{
			_NativeInstance = null;
			// The defaults set here are overwritten by the two assignments right after.
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe NativeObjectBase14(InitMode init) 
		{
			// Leaves the pointer null, so IsDisposed reports true until a subclass stores a
			// pointer.
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		private unsafe void ReleaseInstance()
		{
			// Guards against freeing twice: after the first release the pointer is null and this
			// block is skipped.
			if (!IsDisposed())
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				// Runs for owning and non-owning wrappers alike, so both end up reporting
				// IsDisposed true.
				_NativeInstance = null;
			}
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			bool result;
			// Decided only by the pointer; no native state is consulted.
			if (this == null || _NativeInstance == null)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe override bool Equals(object obj)
		{
			// Accepts obj when it is of this instance's runtime type or derived from it, then
			// compares native pointers, so two wrappers around the same native BinTools are equal.
			if (this.GetType().IsInstanceOfType(obj))
			{
				System.GC.KeepAlive(this);
				return _NativeInstance == (global::BinTools*) ((NativeObjectBase14) obj)._NativeInstance;
			}
			return false;
		}

		public unsafe override int GetHashCode()
		{
			// Uses the pointer value cast to int, so wrappers that Equals calls equal share a hash
			// code.
			return (int) _NativeInstance;
		}

		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) 
        {
			// The disposing flag is not used; explicit Dispose and the finalizer take the same
			// release path.
			ReleaseInstance();
        }

		public void Dispose() 
		{
			this.Dispose(true);
			// After an explicit Dispose the finalizer is skipped, and a second Dispose finds a
			// null pointer and does nothing.
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

		~NativeObjectBase14()
		{
			// Reached only when Dispose was never called, and releases through the same path with
			// disposing false.
			Dispose(false);
		}

		public enum InitMode
		{
			Uninitialized = 0
		}

	}
}
namespace TELVIBEX.Occt
{
    public sealed class BinTools : NativeObjectBase14
    {
		
		/// <summary>
		/// Passes false for deleteOnFinalize, so disposing this wrapper never frees the native
		/// object.
		/// </summary>
		public unsafe BinTools(global::BinTools* nativeInstance) : base(nativeInstance, false) {}
		
		public unsafe new global::BinTools* NativeInstance {
			get {
				return (global::BinTools*) _NativeInstance;
			}
		}


		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public static unsafe bool Write(TopoDS_Shape theShape, string theFile, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theWithTriangles, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theWithNormals, BinTools_FormatVersion theVersion, Message_ProgressRange theRange)
		{
			// Copies the path into unmanaged memory with the system ANSI code page; the copy is
			// freed right after the native call returns.
			sbyte* arg2_1 = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theFile);
			bool __ret = Module1.BinTools_Write((global::TopoDS_Shape*) theShape.NativeInstance, (sbyte*) arg2_1, (bool) theWithTriangles, (bool) theWithNormals, (global::BinTools_FormatVersion) theVersion, (global::Message_ProgressRange*) theRange.NativeInstance);
			System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)arg2_1);
			return __ret;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public static unsafe bool Write(TopoDS_Shape theShape, string theFile, Message_ProgressRange theRange)
		{
			sbyte* arg2_2 = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theFile);
			// Fills in the defaults of this overload: triangles true, normals false, format
			// VERSION_4.
			bool __ret = Module1.BinTools_Write((global::TopoDS_Shape*) theShape.NativeInstance, (sbyte*) arg2_2, true, false, (global::BinTools_FormatVersion) BinTools_FormatVersion.VERSION_4, (global::Message_ProgressRange*) theRange.NativeInstance);
			System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)arg2_2);
			return __ret;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public static unsafe bool Read(TopoDS_Shape theShape, string theFile, Message_ProgressRange theRange)
		{
			sbyte* arg2_3 = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theFile);
			// The shape is passed by pointer and the native read fills the caller's existing
			// TopoDS_Shape; the return value reports the outcome.
			bool __ret = Module1.BinTools_Read((global::TopoDS_Shape*) theShape.NativeInstance, (sbyte*) arg2_3, (global::Message_ProgressRange*) theRange.NativeInstance);
			System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)arg2_3);
			return __ret;
		}

    }
}
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Disposable base for BinTools_OStream wrappers, with the same ownership flag,
    /// null-means-disposed rule and pointer-based equality as NativeObjectBase14.
    /// </summary>
    public abstract class OStreamBase : System.IDisposable
    {
		protected unsafe global::BinTools_OStream* _NativeInstance;
		protected bool _DeleteOnFinalize;
		protected virtual unsafe void DeleteInstance()
		{
			global::BinTools_OStream *__ptr0 = _NativeInstance;
			if (__ptr0 != null)
			{
				// Releases through Module1.delete with the pointer and the constant 136u, then
				// nulls the field so a later call does nothing.
				Module1.delete((void*)__ptr0, 136u);
				_NativeInstance = null;
			}
		}

		public unsafe OStreamBase(global::BinTools_OStream* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize) 
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			// The last two assignments replace the defaults set just above.
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe OStreamBase(InitMode init) 
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		private unsafe void ReleaseInstance()
		{
			// Skipped once the pointer is null, which makes Dispose safe to call more than once
			// without a second free.
			if (!IsDisposed())
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			bool result;
			if (this == null || _NativeInstance == null)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe override bool Equals(object obj)
		{
			// Equality is identity of the native stream: same pointer, same result, whatever the
			// managed wrappers are.
			if (this.GetType().IsInstanceOfType(obj))
			{
				System.GC.KeepAlive(this);
				return _NativeInstance == (global::BinTools_OStream*) ((OStreamBase) obj)._NativeInstance;
			}
			return false;
		}

		public unsafe override int GetHashCode()
		{
			// Pointer cast to int, matching Equals so equal wrappers hash alike.
			return (int) _NativeInstance;
		}

		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) 
        {
			ReleaseInstance();
        }

		public void Dispose() 
		{
			this.Dispose(true);
			// Stops the finalizer from running again after an explicit Dispose.
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

		~OStreamBase()
		{
			// Finalizer path; frees the native stream only if the wrapper owns it.
			this.Dispose(false);
		}

		public enum InitMode
		{
			Uninitialized = 0
		}

	}
}
namespace TELVIBEX.Occt
{
    public sealed class BinTools_OStream : OStreamBase
    {
		
		/// <summary>
		/// Built with deleteOnFinalize false, so this wrapper never frees the native stream.
		/// </summary>
		public unsafe BinTools_OStream(global::BinTools_OStream* nativeInstance) : base(nativeInstance, false) {}
		
		public unsafe new global::BinTools_OStream* NativeInstance {
			get {
				return (global::BinTools_OStream*) _NativeInstance;
			}
		}


		public unsafe ulong Position()
		{
			// Reads a signed 64-bit value at offset 8 and reinterprets its bits as ulong, so a
			// negative value would come back as a very large number.
			long __ret = *(long*)(((sbyte*)_NativeInstance) + 8);
			System.GC.KeepAlive(this);
			return (ulong) __ret;
		}

		public unsafe void PutBools([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue1, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue2, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue3, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue4, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue5, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue6, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue7)
		{
			// Forwards the seven flags to native code in the order given.
			global::Module1.BinTools_OStream_PutBools(_NativeInstance, theValue1, theValue2, theValue3, theValue4, theValue5, theValue6, theValue7);
			System.GC.KeepAlive(this);
		}

		public unsafe void PutBools([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue1, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue2, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue3)
		{
			// Three-flag overload of the same native name; the argument count selects the native
			// overload.
			global::Module1.BinTools_OStream_PutBools(_NativeInstance, theValue1, theValue2, theValue3);
			System.GC.KeepAlive(this);
		}

    }
}
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Disposable base for BinTools_Curve2dSet wrappers; on release it runs a native destructor and
    /// then frees the memory, when it owns the object.
    /// </summary>
    public abstract class Curve2dSetBase : System.IDisposable
    {
		protected unsafe global::BinTools_Curve2dSet* _NativeInstance;
		protected bool _DeleteOnFinalize;
		protected virtual unsafe void DeleteInstance()
		{
			global::BinTools_Curve2dSet *__ptr0 = _NativeInstance;
			if (__ptr0 != null)
			{
				// The destructor runs before OperatorDelete, so the object is torn down while its
				// memory is still valid; the pointer is nulled afterwards so a repeat call does
				// nothing.
				Module1.SurfaceSetNativeDestructor((SurfaceSetNative*)__ptr0);
				Module1.OperatorDelete((void*)__ptr0);
				_NativeInstance = null;
			}
		}

		public unsafe Curve2dSetBase(global::BinTools_Curve2dSet* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize) 
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			// These two assignments override the defaults set just above.
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe Curve2dSetBase(InitMode init) 
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		private unsafe void ReleaseInstance()
		{
			// A null pointer skips the whole block, so a second release frees nothing.
			if (!IsDisposed())
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			bool result;
			if (this == null || _NativeInstance == null)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe override bool Equals(object obj)
		{
			// Compares native pointers after a runtime-type check, so equality means wrapping the
			// same native set.
			if (this.GetType().IsInstanceOfType(obj))
			{
				System.GC.KeepAlive(this);
				return _NativeInstance == (global::BinTools_Curve2dSet*) ((Curve2dSetBase) obj)._NativeInstance;
			}
			return false;
		}

		public unsafe override int GetHashCode()
		{
			// Hash is the pointer cast to int, matching Equals.
			return (int) _NativeInstance;
		}

		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) 
        {
			ReleaseInstance();
        }

		public void Dispose() 
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

		~Curve2dSetBase()
		{
			// Finalizer path; only an owning wrapper frees the native set here.
			this.Dispose(false);
		}

		public enum InitMode
		{
			Uninitialized = 0
		}

	}
}
namespace TELVIBEX.Occt
{
    public sealed class BinTools_Curve2dSet : Curve2dSetBase
    {
		
		/// <summary>
		/// Passes false for ownership, so the native set outlives this wrapper.
		/// </summary>
		public unsafe BinTools_Curve2dSet(global::BinTools_Curve2dSet* nativeInstance) : base(nativeInstance, false) {}
		
		public unsafe new global::BinTools_Curve2dSet* NativeInstance {
			get {
				return (global::BinTools_Curve2dSet*) _NativeInstance;
			}
		}


		public unsafe void Clear()
		{
			// Forwards straight to native code; the wrapper keeps the same pointer afterwards.
			global::Module1.BinTools_Curve2dSet_Clear(_NativeInstance);
			System.GC.KeepAlive(this);
		}

    }
}
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Disposable base for BinTools_CurveSet wrappers, with the same ownership flag and
    /// null-pointer disposal rules as Curve2dSetBase.
    /// </summary>
    public abstract class CurveSetBase : System.IDisposable
    {
		protected unsafe global::BinTools_CurveSet* _NativeInstance;
		protected bool _DeleteOnFinalize;
		protected virtual unsafe void DeleteInstance()
		{
			global::BinTools_CurveSet *__ptr0 = _NativeInstance;
			if (__ptr0 != null)
			{
				// Runs the native destructor through SurfaceSetNativeDestructor before
				// OperatorDelete frees the memory, then clears the field.
				Module1.SurfaceSetNativeDestructor((SurfaceSetNative*)__ptr0);
				Module1.OperatorDelete((void*)__ptr0);
				_NativeInstance = null;
			}
		}

		public unsafe CurveSetBase(global::BinTools_CurveSet* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize) 
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
			// The final assignments replace the defaults set on the two lines above.
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public unsafe CurveSetBase(InitMode init) 
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		private unsafe void ReleaseInstance()
		{
			// After the first release the pointer is null, so later Dispose calls do nothing.
			if (!IsDisposed())
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe bool IsDisposed()
		{
			bool result;
			if (this == null || _NativeInstance == null)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public unsafe override bool Equals(object obj)
		{
			// True only for an object of this runtime type or a subtype that wraps the same native
			// pointer.
			if (this.GetType().IsInstanceOfType(obj))
			{
				System.GC.KeepAlive(this);
				return _NativeInstance == (global::BinTools_CurveSet*) ((CurveSetBase) obj)._NativeInstance;
			}
			return false;
		}

		public unsafe override int GetHashCode()
		{
			return (int) _NativeInstance;
		}

		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) 
        {
			// Uses the same release path whether called from Dispose or from the finalizer.
			ReleaseInstance();
        }

		public void Dispose() 
		{
			this.Dispose(true);
			// Explicit Dispose suppresses the finalizer, so the native set is not released twice.
			System.GC.SuppressFinalize(this);
			System.GC.KeepAlive(this);
		}

		~CurveSetBase()
		{
			// Runs only if Dispose was never called, and releases the native set when the wrapper
			// owns it.
			this.Dispose(false);
		}

		public enum InitMode
		{
			Uninitialized = 0
		}

	}
}
