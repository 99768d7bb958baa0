/*
 * Wraps a native SelectMgr_EntityOwner through Standard_Transient and exposes its fields by
 * reading and writing fixed byte offsets in the native object. Those fields are an Int32 at offset
 * 8, the priority Int32 at 12, the selected flag byte at 16 and the decomposition flag byte at 17.
 * Of the instance methods, only Select calls into Module1. CreateDowncasted picks the most
 * specific managed wrapper for a native pointer by testing it against six owner kinds in turn.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

public unsafe class SelectMgr_EntityOwner :
    Standard_Transient
{
    internal SelectMgr_EntityOwner(global::SelectMgr_EntityOwner* nativeInstance) : base((global::Standard_Transient*)nativeInstance) 
    {
    }   

    internal global::SelectMgr_EntityOwner* NativeInstance 
    {
        get => (global::SelectMgr_EntityOwner*)_NativeInstance;   
    }

    public System.Int32 Priority()
    {
        // These offsets must match the native object layout; if that layout changes, these
        // accessors silently read other fields.
        System.Int32 __ret = (*(System.Int32*) ((System.Byte*) _NativeInstance + 12));
        // KeepAlive keeps the wrapper from being collected before the raw access finishes.
        GC.KeepAlive(this);
        return __ret;
    }
    
    public void SetPriority(System.Int32 thePriority)
    {
        (*(System.Int32*) ((System.Byte*) _NativeInstance + 12)) = thePriority;
        GC.KeepAlive(this);
    }

    public System.Boolean HasSelectable()
    {
        var __ret = (*(System.Int32*) ((System.Byte*) _NativeInstance + 8)) != 0;
        GC.KeepAlive(this);
        return __ret;
    }

    public System.Boolean IsSelected()
    {
        var __ret = (*(System.Boolean*) ((System.Byte*) _NativeInstance + 16)) != false;
        GC.KeepAlive(this);
        return __ret;
    }
    
    public void SetSelected([MarshalAs(UnmanagedType.U1)] System.Boolean theIsSelected)
    {
        (*(System.Boolean*) ((System.Byte*) _NativeInstance + 16)) = theIsSelected;
        GC.KeepAlive(this);
    }
    
    /// <summary>
    /// The scheme is cast to the native enum by numeric value, so both enums must share the same
    /// numbering.
    /// </summary>
    public System.Boolean Select(AIS_SelectionScheme theSelScheme, [MarshalAs(UnmanagedType.U1)] System.Boolean theIsDetected)
    {
        var __ret = Module1.aptv ((global::SelectMgr_EntityOwner*)_NativeInstance, (global::AIS_SelectionScheme)theSelScheme, theIsDetected);
        GC.KeepAlive(this);
        return __ret;
    }

    public void State(System.Int32 theStatus)
    {
        (*(System.Boolean*) ((System.Byte*) _NativeInstance + 16)) = theStatus == 1;
        GC.KeepAlive(this);
    }

    public System.Int32 State()
    {
        var __ret = (*(System.Boolean*) ((System.Byte*) _NativeInstance + 16)) == false ? 0 : 1;
        GC.KeepAlive(this);
        return __ret;
    }

    public System.Boolean ComesFromDecomposition()
    {
        var __ret = (*(System.Boolean*) ((System.Byte*) _NativeInstance + 17)) != false;
        GC.KeepAlive(this);
        return __ret;
    }
    
    public void SetComesFromDecomposition([MarshalAs(UnmanagedType.U1)] System.Boolean theIsFromDecomposition)
    {
        (*(System.Boolean*) ((System.Byte*) _NativeInstance + 17)) = theIsFromDecomposition;
        GC.KeepAlive(this);
    }
    
    public void Set(System.Int32 thePriority)
    {
        (*(System.Int32*) ((System.Byte*) _NativeInstance + 12)) = thePriority;
        GC.KeepAlive(this);
    }

    internal static SelectMgr_EntityOwner CreateDowncasted(global::SelectMgr_EntityOwner* instance)
    {
        if (instance is null)
        {
            return null;
        }

        // The first check that succeeds wins, so an instance never reaches a later check once an
        // earlier one matches; order matters if the kinds are related.
        if (Module1.ajbs ((global::Standard_Transient*) instance, Module1.aptu ()))
        {
            return StdSelect_BRepOwner.CreateDowncasted((global::StdSelect_BRepOwner*)instance);
        }
        if (Module1.ajbs ((global::Standard_Transient*) instance, Module1.aptt ()))
        {
            return AIS_LightSourceOwner.CreateDowncasted((global::AIS_LightSourceOwner*)instance);
        }
        if (Module1.ajbs ((global::Standard_Transient*) instance, Module1.apts ()))
        {
            return AIS_ManipulatorOwner.CreateDowncasted((global::AIS_ManipulatorOwner*)instance);
        }
        if (Module1.ajbs ((global::Standard_Transient*) instance, Module1.aptr ()))
        {
            return AIS_PointCloudOwner.CreateDowncasted((global::AIS_PointCloudOwner*)instance);
        }
        if (Module1.ajbs ((global::Standard_Transient*) instance, Module1.aptq ()))
        {
            return AIS_TrihedronOwner.CreateDowncasted((global::AIS_TrihedronOwner*)instance);
        }
        if (Module1.ajbs ((global::Standard_Transient*) instance, Module1.aptp ()))
        {
            return AIS_ViewCubeOwner.CreateDowncasted((global::AIS_ViewCubeOwner*)instance);
        }
        {
            return new SelectMgr_EntityOwner(instance);
        }
    }
}
