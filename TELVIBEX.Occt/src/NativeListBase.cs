/*
 * Base for NativeShaderAttributeList wrappers that pairs the pointer with an ownership flag;
 * Graphic3d_ShaderAttributeList passes false from its one-argument constructor. Release is reached
 * from Dispose or the finalizer, deletes only an owned list and then nulls the pointer.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe partial class NativeListBase : IDisposable
{
    protected NativeShaderAttributeList* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    public NativeListBase(NativeShaderAttributeList* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeListBase(InitMode init)
    {
    }

    ~NativeListBase()
    {
        Dispose(false);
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
            // Wrappers are equal when they share the pointer, so one list wrapped twice compares
            // equal.
            return _NativeInstance == ((NativeListBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)(nint)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNativeInstance();
    }

    /// <summary>
    /// SuppressFinalize after releasing stops the finalizer from repeating the work.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}
