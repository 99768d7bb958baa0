/*
 * Wraps a native exclusion-filter object for managed callers. Each method either forwards the
 * pointer held by the SelectMgr_Filter base to a Module1 entry point, or reads and writes a flag
 * byte at offset 8 of the native object. Add and Remove each have two overloads that call the same
 * native entry, one with a signature argument and one without. Every call ends with
 * GC.KeepAlive(this), so the wrapper stays reachable until the native work returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed unsafe partial class AIS_ExclusionFilter : SelectMgr_Filter
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe AIS_ExclusionFilter(global::AIS_ExclusionFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
		{
		}

		/// <summary>
		/// Hides the base property with new and returns the same stored pointer, typed as the
		/// derived native class; the address is not adjusted.
		/// </summary>
		public new global::AIS_ExclusionFilter* NativeInstance
		{
			get
			{
				return (global::AIS_ExclusionFilter*)_NativeInstance;
			}
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool Add(AIS_KindOfInteractive TypeToExclude, int SignatureInType)
		{
			bool __ret = Module1.ajsg((global::AIS_ExclusionFilter*)_NativeInstance, (global::AIS_KindOfInteractive)TypeToExclude, SignatureInType);
			GC.KeepAlive(this);
			return __ret;
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool Add(AIS_KindOfInteractive TypeToExclude)
		{
			bool __ret = Module1.ajsg((global::AIS_ExclusionFilter*)_NativeInstance, (global::AIS_KindOfInteractive)TypeToExclude);
			GC.KeepAlive(this);
			return __ret;
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool Remove(AIS_KindOfInteractive TypeToExclude, int SignatureInType)
		{
			bool __ret = Module1.ajsf((global::AIS_ExclusionFilter*)_NativeInstance, (global::AIS_KindOfInteractive)TypeToExclude, SignatureInType);
			GC.KeepAlive(this);
			return __ret;
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool Remove(AIS_KindOfInteractive TypeToExclude)
		{
			bool __ret = Module1.ajsf((global::AIS_ExclusionFilter*)_NativeInstance, (global::AIS_KindOfInteractive)TypeToExclude);
			GC.KeepAlive(this);
			return __ret;
		}

		public void Clear()
		{
			Module1.ajse((global::AIS_ExclusionFilter*)_NativeInstance);
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool IsExclusionFlagOn()
		{
			// Reads the flag as one raw byte at offset 8, and any nonzero byte counts as true;
			// SetExclusionFlag writes that same byte, so both must use the same offset.
			bool __ret = *((byte*)_NativeInstance + 8) != 0;
			GC.KeepAlive(this);
			return __ret;
		}

		public void SetExclusionFlag([MarshalAs(UnmanagedType.I1)] bool theStatus)
		{
			*(bool*)((byte*)_NativeInstance + 8) = theStatus;
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool IsStored(AIS_KindOfInteractive aType)
		{
			bool __ret = Module1.ajsd((global::AIS_ExclusionFilter*)_NativeInstance, (global::AIS_KindOfInteractive)aType);
			GC.KeepAlive(this);
			return __ret;
		}

		public void ListOfStoredTypes(TColStd_ListOfInteger TheList)
		{
			// The caller supplies the list and native code fills it; TheList must not be null,
			// because its NativeInstance is read before the call.
			Module1.ajsc((global::AIS_ExclusionFilter*)_NativeInstance, TheList.NativeInstance);
			GC.KeepAlive(this);
		}

		public void ListOfSignature(AIS_KindOfInteractive aType, TColStd_ListOfInteger TheStoredList)
		{
			Module1.ajsb((global::AIS_ExclusionFilter*)_NativeInstance, (global::AIS_KindOfInteractive)aType, TheStoredList.NativeInstance);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Builds a new wrapper on every call without checking for null, so several wrappers can
		/// share one native instance.
		/// </summary>
		public static AIS_ExclusionFilter CreateDowncasted(global::AIS_ExclusionFilter* instance)
		{
			return new AIS_ExclusionFilter(instance);
		}
	}
}
