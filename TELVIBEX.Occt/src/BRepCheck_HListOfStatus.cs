/*
 * Wraps a native handle-held list of check statuses whose list body sits 8 bytes into the native
 * object, so each call offsets the pointer before reading it or passing it to the list routines
 * that BRepCheck_ListOfStatus also uses. Size, First, Last and Reverse read or change that
 * embedded list, and the nested Iterator holds its own native cursor.
 */
using System;
using static Module1;
namespace TELVIBEX.Occt
{
	public sealed class BRepCheck_HListOfStatus : Standard_Transient
	{
		public unsafe BRepCheck_HListOfStatus(NativeStatusHList* nativeInstance)
			: base((global::Standard_Transient*)nativeInstance)
		{
		}

		public unsafe NativeStatusHList* NativeInstance
		{
			get
			{
				return (NativeStatusHList*)_NativeInstance;
			}
		}

		public unsafe int Size()
		{
			// The count lives 16 bytes into the list body, so 8 + 16 gives offset 24 here.
			int result = *(int*)((nint)_NativeInstance + 24);
			// Keeps the wrapper reachable until the native read has finished.
			GC.KeepAlive(this);
			return result;
		}

		public unsafe BRepCheck_Status First()
		{
			int result = *(int*)aktd((NativeStatusList*)((nint)_NativeInstance + 8));
			GC.KeepAlive(this);
			return (BRepCheck_Status)result;
		}

		public unsafe BRepCheck_Status Last()
		{
			int result = *(int*)aktc((NativeStatusList*)((nint)_NativeInstance + 8));
			GC.KeepAlive(this);
			return (BRepCheck_Status)result;
		}

		public unsafe void Reverse()
		{
			aivh((global::NCollection_BaseList*)((nint)_NativeInstance + 8));
			GC.KeepAlive(this);
		}

		public static unsafe BRepCheck_HListOfStatus CreateDowncasted(NativeStatusHList* instance)
		{
			return new BRepCheck_HListOfStatus(instance);
		}

		public sealed class Iterator : NativeObject9
		{
			public unsafe NativeStatusIterator* NativeInstance
			{
				get
				{
					return _NativeInstance;
				}
			}

			public unsafe Iterator(NativeStatusIterator* nativeInstance)
				: base(nativeInstance, deleteOnFinalize: true)
			{
			}

			public unsafe bool More()
			{
				bool result = *(int*)_NativeInstance != 0;
				GC.KeepAlive(this);
				return result;
			}
		}
	}
}
