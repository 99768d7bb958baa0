using System;

namespace TELVIBEX.Occt.Extensions;

/// <summary>
/// A selection filter that lets through only the owners of the objects added to it.
/// </summary>
public unsafe sealed class AISX_InstanceFilter : SelectMgr_Filter
{
    internal AISX_InstanceFilter(global::AISX_InstanceFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
    {
    }

    public AISX_InstanceFilter() : this(global::Module1.InstanceFilterNew())
    {
    }

    /// <summary>
    /// Lets the object's owners through the filter.
    /// </summary>
    public void Add(AIS_InteractiveObject instance)
    {
        global::Module1.InstanceFilterAdd((global::AISX_InstanceFilter*)NativeInstance, instance.NativeInstance);
        GC.KeepAlive(instance);
        GC.KeepAlive(this);
    }
}
