/*
 * Manages the native shape-proximity pointer behind BRepExtrema_ShapeProximity. When
 * _DeleteOnFinalize is set, release goes through the overridable DeleteInstance, which calls qxx
 * on the instance and then passes it to the sized delete. In every case the field ends up null, so
 * IsDisposed becomes true and later releases do nothing.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe class ShapeProximityBase : IDisposable
{
	protected global::BRepExtrema_ShapeProximity* _NativeInstance;

	protected bool _DeleteOnFinalize;

	/// <summary>Executes custom deletion of the native instance.</summary>
	protected virtual void DeleteInstance()
	{
		global::BRepExtrema_ShapeProximity* nativeInstance = _NativeInstance;
		if (nativeInstance != null)
		{
			Module1.qxx(nativeInstance);
			Module1.@delete((void*)nativeInstance, 664u);
			// Clearing the field here keeps a direct call to DeleteInstance from being followed by
			// a second deletion on disposal.
			_NativeInstance = null;
		}
	}

	public ShapeProximityBase(global::BRepExtrema_ShapeProximity* instance, bool deleteOnFinalize)
	{
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}

	/// <summary>
	/// Starts with no native instance but with deletion enabled, so a pointer stored later is
	/// deleted on release.
	/// </summary>
	public ShapeProximityBase(InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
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

	public bool IsDisposed()
	{
		return _NativeInstance == null;
	}

	public override bool Equals(object obj)
	{
		if (GetType().IsInstanceOfType(obj))
		{
			GC.KeepAlive(this);
			return _NativeInstance == ((ShapeProximityBase)obj)._NativeInstance;
		}
		return false;
	}

	public override int GetHashCode()
	{
		return (int)_NativeInstance;
	}

	protected virtual void Dispose(bool disposing)
	{
		ReleaseNativeInstance();
	}

	~ShapeProximityBase()
	{
		Dispose(false);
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
