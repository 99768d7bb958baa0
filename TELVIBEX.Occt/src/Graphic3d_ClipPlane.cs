/*
 * Wraps a native clip-plane object through the raw pointer held by the Standard_Transient base.
 * Setters and the probe methods call native Module1 functions, while most getters read fields
 * directly at fixed byte offsets of the native object. Each getter and setter pair must agree on
 * that layout: for example, the aspect-flag setters pass masks 1, 2 and 8, which the ToUseObject
 * getters test as bits 0, 1 and 3 of the 32-bit word at byte 196. Every member ends with
 * GC.KeepAlive(this), so the wrapper stays reachable until native access is finished.
 */
using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt;

public sealed class Graphic3d_ClipPlane : Standard_Transient
{
    public unsafe Graphic3d_ClipPlane(global::Graphic3d_ClipPlane* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
    {
    }

    public unsafe global::Graphic3d_ClipPlane* NativeInstance => (global::Graphic3d_ClipPlane*) _NativeInstance;

    public unsafe void SetEquation(Graphic3d_Vec4d theEquation)
    {
        ClipPlane_SetEquation((global::Graphic3d_ClipPlane*) _NativeInstance, theEquation.NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsOn()
    {
        // The on flag is the byte at offset 208, and any nonzero value counts as true.
        var _ret = ((byte*)_NativeInstance)[208] != 0;
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe void SetOn([MarshalAs(UnmanagedType.U1)] bool theIsOn)
    {
        ClipPlane_SetOn((global::Graphic3d_ClipPlane*) _NativeInstance, theIsOn);
        GC.KeepAlive(this);
    }

    public unsafe void SetCapping([MarshalAs(UnmanagedType.U1)] bool theIsOn)
    {
        ClipPlane_SetCapping((global::Graphic3d_ClipPlane*) _NativeInstance, theIsOn);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsCapping()
    {
        // The capping flag is the next byte, at offset 209.
        var _ret = ((byte*) _NativeInstance)[209] != 0;
        GC.KeepAlive(this);
        return _ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsChain()
    {
        // This is a double negation: the result is true exactly when the 32-bit word at byte
        // offset 12 (int index 3) is nonzero. For example, 0 gives false and 5 gives true.
        var _ret = (byte) (((int*) _NativeInstance)[3] == 0 ? 1 : 0) == 0;
        GC.KeepAlive(this);
        return (byte) (_ret ? 1 : 0) != 0;
    }

    public unsafe int NbChainNextPlanes()
    {
        // Int index 48 is byte offset 192.
        var _ret = ((int*) _NativeInstance)[48];
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe void SetCappingColor(Quantity_Color theColor)
    {
        ClipPlane_SetCappingColor((global::Graphic3d_ClipPlane*) _NativeInstance, theColor.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetCappingMaterial(Graphic3d_MaterialAspect theMat)
    {
        ClipPlane_SetCappingMaterial((global::Graphic3d_ClipPlane*) _NativeInstance, theMat.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetCappingHatch(Aspect_HatchStyle theStyle)
    {
        ClipPlane_SetCappingHatch((global::Graphic3d_ClipPlane*) _NativeInstance, (global::Aspect_HatchStyle) theStyle);
        GC.KeepAlive(this);
    }

    public unsafe void SetCappingHatchOn()
    {
        ClipPlane_SetCappingHatchOn((global::Graphic3d_ClipPlane*) _NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetCappingHatchOff()
    {
        ClipPlane_SetCappingHatchOff((global::Graphic3d_ClipPlane*) _NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ToUseObjectMaterial()
    {
        // Reads bit 0 of the aspect-flag word at byte 196 (int index 49); SetUseObjectMaterial
        // passes the matching mask 1.
        var _ret = ((int*) _NativeInstance)[49] & 1;
        GC.KeepAlive(this);
        return (byte) _ret != 0;
    }

    public unsafe void SetUseObjectMaterial([MarshalAs(UnmanagedType.U1)] bool theToUse)
    {
        ClipPlane_SetAspectFlag((global::Graphic3d_ClipPlane*) _NativeInstance, theToUse, 1);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ToUseObjectTexture()
    {
        // Reads bit 1 of the same word, which matches mask 2. For example, a word of 0b1010 gives
        // true here but false for material.
        var _ret = (((int*) _NativeInstance)[49]) >> 1 & 1;
        GC.KeepAlive(this);
        return (byte) _ret != 0;
    }

    public unsafe void SetUseObjectTexture([MarshalAs(UnmanagedType.U1)] bool theToUse)
    {
        ClipPlane_SetAspectFlag((global::Graphic3d_ClipPlane*) _NativeInstance, theToUse, 2);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ToUseObjectShader()
    {
        // Reads bit 3, which matches mask 8; none of the getters here reads bit 2.
        var _ret = (((int*) _NativeInstance)[49]) >> 3 & 1;
        GC.KeepAlive(this);
        return (byte) _ret != 0;
    }

    public unsafe void SetUseObjectShader([MarshalAs(UnmanagedType.U1)] bool theToUse)
    {
        ClipPlane_SetAspectFlag((global::Graphic3d_ClipPlane*) _NativeInstance, theToUse, 8);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ToUseObjectProperties()
    {
        // True when any bit of the word is set, including bits that none of the separate getters
        // tests.
        var _ret = ((int*) _NativeInstance)[49] != 0 ? 1 : 0;
        GC.KeepAlive(this);
        return (byte) _ret != 0;
    }

    public unsafe Graphic3d_ClipState ProbePoint(Graphic3d_Vec4d thePoint)
    {
        // The point is classified in native code, and the int result is cast to the enum
        // unchanged.
        var _ret = ClipPlane_ProbePoint((global::Graphic3d_ClipPlane*) _NativeInstance, thePoint.NativeInstance);
        GC.KeepAlive(this);
        return (Graphic3d_ClipState) _ret;
    }

    public unsafe Graphic3d_ClipState ProbePointHalfspace(Graphic3d_Vec4d thePoint)
    {
        Graphic3d_ClipState _ret;
        global::NativeVec4d* native1 = thePoint.NativeInstance;
        // The dot product of the equation stored at byte 128 with the homogeneous point. For
        // example, equation (0,0,1,-1) and point (0,0,3,1) give 2, so the result is In; point
        // (0,0,1,1) gives exactly 0, so the result is On.
        double p0p0x = Vec4d_Dot((global::NativeVec4d*) ((byte*) _NativeInstance + 128), native1);
        if (p0p0x < 0)
        {
            _ret = Graphic3d_ClipState.Out;
        }
        else if (p0p0x == 0)
        {
            // Only an exact zero counts as On, so a small rounding residue is classified In or
            // Out. A NaN fails both tests and falls through to In.
            _ret = Graphic3d_ClipState.On;
        }
        else
        {
            _ret = Graphic3d_ClipState.In;
        }
        
        GC.KeepAlive(this);
        return _ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsPointOutHalfspace(Graphic3d_Vec4d thePoint)
    {
        var _ret = ClipPlane_IsPointOutHalfspace((global::Graphic3d_ClipPlane*) _NativeInstance, thePoint.NativeInstance);
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe uint MCountEquation()
    {
        // The counter word at byte 200 is reinterpreted as unsigned, so a stored -1 comes back as
        // 4294967295.
        var _ret = ((int*) _NativeInstance)[50];
        GC.KeepAlive(this);
        return (uint) _ret;
    }

    public unsafe uint MCountAspect()
    {
        // The counter word at byte 204 is reinterpreted the same way.
        var _ret = ((int*) _NativeInstance)[51];
        GC.KeepAlive(this);
        return (uint) _ret;
    }

    public static unsafe Graphic3d_ClipPlane CreateDowncasted(global::Graphic3d_ClipPlane* instance)
    {
        // Each call creates a new wrapper, so two wrappers of one pointer are distinct managed
        // objects.
        return new Graphic3d_ClipPlane(instance);
    }
}
