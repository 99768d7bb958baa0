/*
 * Holds a raw pointer to a native BRepFill_AdvancedEvolved object and ties its release to
 * IDisposable and the finalizer. Dispose() and the finalizer both reach ReleaseNativeInstance
 * through Dispose(bool). That method runs DeleteInstance only when _DeleteOnFinalize is set, then
 * clears the pointer either way, so a second Dispose or a later finalizer does nothing. Equality
 * and hashing go by the pointer value.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract unsafe class AdvancedEvolvedHandleBase : IDisposable
	{
		protected global::BRepFill_AdvancedEvolved* _NativeInstance;

		/// <summary>
		/// Despite its name, this flag controls release on Dispose() as well as in the finalizer;
		/// when it is false the wrapper only borrows the pointer.
		/// </summary>
		protected bool _DeleteOnFinalize;

		public AdvancedEvolvedHandleBase(global::BRepFill_AdvancedEvolved* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
		{
			_NativeInstance = instance;
			_DeleteOnFinalize = deleteOnFinalize;
		}

		public AdvancedEvolvedHandleBase(InitMode init)
		{
			_NativeInstance = null;
			_DeleteOnFinalize = true;
		}

		~AdvancedEvolvedHandleBase()
		{
			Dispose(false);
		}

		protected virtual void DeleteInstance()
		{
			global::BRepFill_AdvancedEvolved* instance = _NativeInstance;
			if (instance != null)
			{
				Module1.kui(instance);
				Module1.aiop((void*)instance);
				_NativeInstance = null;
			}
		}

		private void ReleaseNativeInstance()
		{
			if (_NativeInstance != null)
			{
				if (_DeleteOnFinalize)
				{
					DeleteInstance();
				}
				_NativeInstance = null;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsDisposed()
		{
			return _NativeInstance == null;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override bool Equals(object obj)
		{
			if (GetType().IsInstanceOfType(obj))
			{
				GC.KeepAlive(this);
				return _NativeInstance == ((AdvancedEvolvedHandleBase)obj)._NativeInstance;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return (int)_NativeInstance;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			ReleaseNativeInstance();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		public enum InitMode
		{
			Uninitialized = 0
		}
	}
}
