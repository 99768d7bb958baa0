/*
 * Exposes a native Graphic3d_PBRMaterial. Getters read floats at fixed offsets of the native
 * object, setters forward to native functions, and static helpers compute roughness and sampling
 * values without any instance.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_PBRMaterial : PBRMaterialBase
{
    public Graphic3d_PBRMaterial(void* nativeInstance) : base((global::Graphic3d_PBRMaterial*)nativeInstance, false) { }
    public Graphic3d_PBRMaterial(global::Graphic3d_PBRMaterial* nativeInstance) : base(nativeInstance, true) { }
    public global::Graphic3d_PBRMaterial* NativeInstance { get => (global::Graphic3d_PBRMaterial*)_NativeInstance; }
    public float Metallic()
    {
        float __ret = (*(float*)((IntPtr)_NativeInstance + 16));
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetMetallic(float theMetallic)
    {
        Graphic3d_PBRMaterial_SetMetallic(_NativeInstance, theMetallic);
        GC.KeepAlive(this);
    }
    public float Roughness()
    {
        // Converts the stored normalized roughness at offset 20 through the same native routine as
        // the static overload, so Roughness() equals Roughness(NormalizedRoughness()).
        float __ret = Graphic3d_PBRMaterial_Roughness_0(*(float*)((IntPtr)_NativeInstance + 20));
        GC.KeepAlive(this);
        return __ret;
    }
    public static float Roughness(float theNormalizedRoughness)
    {
        float __ret = Graphic3d_PBRMaterial_Roughness_0(theNormalizedRoughness);
        return __ret;
    }
    public float NormalizedRoughness()
    {
        // Returns the raw field at offset 20, before the conversion that Roughness() applies.
        float __ret = (*(float*)((IntPtr)_NativeInstance + 20));
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetRoughness(float theRoughness)
    {
        Graphic3d_PBRMaterial_SetRoughness(_NativeInstance, theRoughness);
        GC.KeepAlive(this);
    }
    public float IOR()
    {
        float __ret = (*(float*)((IntPtr)_NativeInstance + 36));
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetIOR(float theIOR)
    {
        Graphic3d_PBRMaterial_SetIOR(_NativeInstance, theIOR);
        GC.KeepAlive(this);
    }
    public void SetColor(Quantity_Color theColor)
    {
        Graphic3d_PBRMaterial_SetColor_1(_NativeInstance, theColor.NativeInstance);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// The RGBA overload uses a different native setter from the Quantity_Color one, so which runs
    /// depends on the argument's static type.
    /// </summary>
    public void SetColor(Quantity_ColorRGBA theColor)
    {
        Graphic3d_PBRMaterial_SetColor_0(_NativeInstance, theColor.NativeInstance);
        GC.KeepAlive(this);
    }
    public float Alpha()
    {
        // Returns the float at offset 12 as stored, unlike MaterialAspect.Alpha, which derives
        // alpha from transparency.
        float __ret = (*(float*)((IntPtr)_NativeInstance + 12));
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetAlpha(float theAlpha)
    {
        Graphic3d_PBRMaterial_SetAlpha(_NativeInstance, theAlpha);
        GC.KeepAlive(this);
    }
    public void SetEmission(Graphic3d_Vec3 theEmission)
    {
        Graphic3d_PBRMaterial_SetEmission(_NativeInstance, theEmission.NativeInstance);
        GC.KeepAlive(this);
    }
    public void SetBSDF(Graphic3d_BSDF theBSDF)
    {
        // Only theBSDF's native pointer is passed; a null theBSDF throws before the native call.
        Graphic3d_PBRMaterial_SetBSDF(_NativeInstance, theBSDF.NativeInstance);
        GC.KeepAlive(this);
    }
    public static float RoughnessFromSpecular(Quantity_Color theSpecular, double theShiness)
    {
        float __ret = Graphic3d_PBRMaterial_RoughnessFromSpecular(theSpecular.NativeInstance, theShiness);
        return __ret;
    }
    public static float MinRoughness()
    {
        // Returns the constant 0.01f without a native call.
        return 0.01f;
    }
    public static float SpecIBLMapSamplesFactor(float theProbability, float theRoughness)
    {
        float __ret = Graphic3d_PBRMaterial_SpecIBLMapSamplesFactor(theProbability, theRoughness);
        return __ret;
    }
}
