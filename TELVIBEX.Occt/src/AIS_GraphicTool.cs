/*
 * Provides a disposable base that holds a raw AIS_GraphicTool pointer and a flag that decides
 * whether releasing the wrapper deletes the native object, plus a sealed wrapper that always
 * passes false for that flag. Dispose and the finalizer both go through ReleaseNative.
 * ReleaseNative deletes through DeleteInstance only when the flag is set, then nulls the pointer,
 * so a second Dispose does nothing. Equality and hashing compare the native address, so two
 * wrappers around one pointer are equal.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public abstract unsafe class NativeObject6 : IDisposable
	{
		protected global::AIS_GraphicTool* _NativeInstance;
		protected bool _DeleteOnFinalize;

		protected virtual void DeleteInstance()
		{
			var native = _NativeInstance;
			if (native != null)
			{
				Module1.aiop(native);
				_NativeInstance = null;
			}
		}

		public NativeObject6(global::AIS_GraphicTool* instance, [MarshalAs(UnmanagedType.I1)] bool deleteOnFinalize)
		{
			_NativeInstance = null;
			// The default of true is overwritten at once by the argument; only the InitMode
			// constructor keeps it, together with a null pointer.
			_DeleteOnFinalize = true;
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public NativeObject6(NativeObject6.InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~NativeObject6()
		{
			Dispose(false);
		}

		private void ReleaseNative()
		{
			if (this != null && _NativeInstance != null)
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public bool IsDisposed()
		{
			return this == null || _NativeInstance == null;
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public override bool Equals(object obj)
		{
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((NativeObject6)obj)._NativeInstance;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// The hash is the address converted to int; on 64-bit, addresses that differ only in
			// their upper bits give the same hash.
			return (int)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.I1)] bool disposing)
		{
			ReleaseNative();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Enumeration for initialization of base class.
		/// </summary>
		public enum InitMode
		{
			Uninitialized = 0,
		}
	}

	public sealed unsafe class AIS_GraphicTool : NativeObject6
	{
		/// <summary>
		/// Passes false, so disposing this wrapper only clears the pointer and never deletes the
		/// native tool.
		/// </summary>
		public AIS_GraphicTool(global::AIS_GraphicTool* nativeInstance) : base(nativeInstance, false)
		{

		}

		public global::AIS_GraphicTool* NativeInstance
		{
			get
			{
				return _NativeInstance;
			}
		}
	}
}
