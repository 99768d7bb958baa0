/*
 * Drives a native BRepFill_AdvancedEvolved object. Perform passes the spine, profile and tolerance
 * to native code, and two setters write fields directly into the native object at fixed byte
 * offsets.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public sealed unsafe class BRepFill_AdvancedEvolved : AdvancedEvolvedHandleBase
	{
		public BRepFill_AdvancedEvolved(global::BRepFill_AdvancedEvolved* nativeInstance)
			: base(nativeInstance, false)
		{
		}

		public BRepFill_AdvancedEvolved(global::BRepFill_AdvancedEvolved* nativeInstance, bool deleteOnFinalize)
			: base(nativeInstance, deleteOnFinalize)
		{
		}

		public unsafe global::BRepFill_AdvancedEvolved* NativeInstance => _NativeInstance;

		private IntPtr _temporaryDirectory;

		/// <summary>
		/// Same as the five-argument overload with theSolidReq set to true.
		/// </summary>
		public unsafe void Perform(TopoDS_Wire theSpine, TopoDS_Wire theProfile, double theTolerance)
		{
			Module1.ajbo(_NativeInstance, theSpine.NativeInstance, theProfile.NativeInstance, theTolerance, true);
			GC.KeepAlive(this);
		}

		public unsafe void Perform(TopoDS_Wire theSpine, TopoDS_Wire theProfile, double theTolerance, [MarshalAs(UnmanagedType.U1)] bool theSolidReq)
		{
			Module1.ajbo(_NativeInstance, theSpine.NativeInstance, theProfile.NativeInstance, theTolerance, theSolidReq);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsDone()
		{
			bool result = *(int*)((void*)_NativeInstance) == -1;
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Copies thePath into an unmanaged ANSI buffer and stores that pointer at byte offset 76.
		/// The previous buffer is freed only after the new pointer is in place. For a null thePath,
		/// StringToHGlobalAnsi gives a zero pointer, which clears the field.
		/// </summary>
		public unsafe void SetTemporaryDirectory(string thePath)
		{
			IntPtr hGlobalAnsi = Marshal.StringToHGlobalAnsi(thePath);
			IntPtr previous = _temporaryDirectory;
			*(sbyte**)((IntPtr)(void*)_NativeInstance + 76) = (sbyte*)(void*)hGlobalAnsi;
			_temporaryDirectory = hGlobalAnsi;
			if (previous != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(previous);
			}
			GC.KeepAlive(this);
		}

		public unsafe void SetParallelMode([MarshalAs(UnmanagedType.U1)] bool theVal)
		{
			bool* parallelMode = (bool*)((IntPtr)(void*)_NativeInstance + 72);
			*parallelMode = theVal;
			GC.KeepAlive(this);
		}
	}
}
