/*
 * Wraps a native map keyed by TopoDS_Shape with Bnd_Box2d items. Bind, Bound, UnBind, ReSize,
 * Exchange and Assign forward to Module1 routines, while Size and the nested Iterator's More read
 * fields straight from native memory at fixed offsets. Each method keeps the wrapper alive until
 * the native work returns, so the finalizer cannot free the map mid-call.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	#pragma warning disable CS1591
	
	public sealed unsafe class ShapeFix_DataMapOfShapeBox2d : NativeMapBase6
	{
		public ShapeFix_DataMapOfShapeBox2d(ref global::NativeShapeBox2dMap nativeInstance)
			: base((global::NativeShapeBox2dMap *)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
		{
		}
		public ShapeFix_DataMapOfShapeBox2d(global::NativeShapeBox2dMap * nativeInstance)
			: base(nativeInstance, true)
		{
		}
		
		public global::NativeShapeBox2dMap * NativeInstance {
			get { return _NativeInstance; }
		}
		
		public void Exchange(ShapeFix_DataMapOfShapeBox2d theOther)
		{
			Module1.kcf((global::NCollection_BaseMap *)_NativeInstance, (global::NCollection_BaseMap *)theOther._NativeInstance);
			GC.KeepAlive(this);
		}
		
		public ShapeFix_DataMapOfShapeBox2d Assign(ShapeFix_DataMapOfShapeBox2d theOther)
		{
			global::NativeShapeBox2dMap * __ret;
			// Assign builds its result in a newly allocated 32-byte native block constructed by
			// aaqz; if construction throws, the unwind helper runs kgk on the block before the
			// exception is rethrown.
			var __ptr1 = (global::NativeShapeBox2dMap *)Module1.aipf(32);
try {
			if (__ptr1 != null) {
				__ret = Module1.aaqz((global::NativeShapeBox2dMap *)__ptr1);
			} else {
				__ret = null;
			}
} catch {
			Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)&Module1.kgk, (void*)__ptr1);
			throw;
			}
			var __arg1 = (global::NativeShapeBox2dMap *)_NativeInstance;
			var __arg2 = (global::NativeShapeBox2dMap *)theOther._NativeInstance;
			// aaqx is applied to this map and theOther first, and its result is then applied into
			// the new map. The returned wrapper is therefore a separate map that the wrapper owns,
			// not this one.
			var __ret1 = Module1.aaqx(__arg1, __arg2);
			Module1.aaqx(__ret, __ret1);
			GC.KeepAlive(this);
			return __ret == null ? null : new global::TELVIBEX.Occt.ShapeFix_DataMapOfShapeBox2d(__ret);
		}
		
		public void ReSize(System.Int32 N)
		{
			Module1.aaqv((global::NativeShapeBox2dMap *)_NativeInstance, N);
			GC.KeepAlive(this);
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean Bind(TopoDS_Shape theKey, Bnd_Box2d theItem)
		{
			var __ret = Module1.aaqu((global::NativeShapeBox2dMap *)_NativeInstance, (global::TopoDS_Shape *)theKey.NativeInstance, (global::Bnd_Box2d *)theItem.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		public Bnd_Box2d Bound(TopoDS_Shape theKey, Bnd_Box2d theItem)
		{
			var __ret = Module1.aaqt((global::NativeShapeBox2dMap *)_NativeInstance, (global::TopoDS_Shape *)theKey.NativeInstance, (global::Bnd_Box2d *)theItem.NativeInstance);
			GC.KeepAlive(this);
			return __ret == null ? null : new global::TELVIBEX.Occt.Bnd_Box2d(__ret);
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public System.Boolean UnBind(TopoDS_Shape theKey)
		{
			var __ret = Module1.aaqr((global::NativeShapeBox2dMap *)_NativeInstance, (global::TopoDS_Shape *)theKey.NativeInstance);
			GC.KeepAlive(this);
			return __ret;
		}
		
		public System.Int32 Size()
		{
			// Reads the 32-bit integer at byte offset 20 directly without a native call, so it
			// depends on the native map's layout.
			var __ret = *(System.Int32*)((byte*)_NativeInstance + 20);
			GC.KeepAlive(this);
			return __ret;
		}
		
		public sealed unsafe class Iterator : NativeMapIteratorBase6
		{
			public Iterator(ref global::NativeShapeBox2dMap.Iterator nativeInstance)
				: base((global::NativeShapeBox2dMap.Iterator *)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
			{
			}
			public Iterator(global::NativeShapeBox2dMap.Iterator * nativeInstance)
				: base(nativeInstance, true)
			{
			}
			
			public global::NativeShapeBox2dMap.Iterator * NativeInstance {
				get { return _NativeInstance; }
			}
			
			[return: MarshalAs(UnmanagedType.U1)]
			public System.Boolean More()
			{
				// More is true when the integer at byte offset 12 of the native iterator is
				// non-zero.
				var __ret = ((*(System.Int32*)((byte*)_NativeInstance + 12) == 0 ? 0 : 1));
				GC.KeepAlive(this);
				return __ret != 0;
			}
			
			public void Next()
			{
				Module1.kcq((global::NCollection_BaseMap.Iterator *)_NativeInstance);
				GC.KeepAlive(this);
			}
		}
	}
	
	#pragma warning restore CS1591
}
