/*
 * Exposes a native Graphic3d_MaterialAspect. Getters read fields straight out of the native object
 * at fixed byte offsets, while setters and comparisons call native functions, and each instance
 * call ends with GC.KeepAlive so the finalizer cannot free the object mid-access. Several members
 * share fields: the name string at offset 156 is read by MaterialName, overwritten by
 * SetMaterialName and destroyed by MaterialAspectBase. The int at 228 feeds Name, and the int at
 * 232 feeds RequestedName and Reset. The static overloads take a rank and never touch an instance.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class Graphic3d_MaterialAspect : MaterialAspectBase
{
    public Graphic3d_MaterialAspect(void* nativeInstance) : base((global::Graphic3d_MaterialAspect*)nativeInstance, false) { }
    public Graphic3d_MaterialAspect(global::Graphic3d_MaterialAspect* nativeInstance) : base(nativeInstance, true) { }
    public global::Graphic3d_MaterialAspect* NativeInstance { get => (global::Graphic3d_MaterialAspect*)_NativeInstance; }
    /// <summary>
    /// Returns the constant 24 without asking native code.
    /// </summary>
    public static int NumberOfMaterials()
    {
        return 24;
    }
    public string MaterialName()
    {
        // Dereferences the first pointer held in the string object at offset 156 and copies
        // characters up to the terminating zero. The result is a snapshot: later native changes to
        // the name do not show in it.
        string __ret = new string((*(sbyte**)((IntPtr)_NativeInstance + 156)));
        GC.KeepAlive(this);
        return __ret;
    }
    public static string MaterialName(int theRank)
    {
        string __ret = new string(Graphic3d_MaterialAspect_MaterialName_0(theRank));
        return __ret;
    }
    public bool MaterialType(Graphic3d_TypeOfMaterial theType)
    {
        // Compares the int at offset 224 with the enum's integer value; the parameterless
        // MaterialType reads the same field.
        bool __ret = (*(int*)((IntPtr)_NativeInstance + 224)) == (int)theType;
        GC.KeepAlive(this);
        return __ret;
    }
    public Graphic3d_TypeOfMaterial MaterialType()
    {
        Graphic3d_TypeOfMaterial __ret = (Graphic3d_TypeOfMaterial)(*(int*)((IntPtr)_NativeInstance + 224));
        GC.KeepAlive(this);
        return __ret;
    }
    public static Graphic3d_TypeOfMaterial MaterialType(int theRank)
    {
        Graphic3d_TypeOfMaterial __ret = (Graphic3d_TypeOfMaterial)Graphic3d_MaterialAspect_MaterialType_0(theRank);
        return __ret;
    }
    public Graphic3d_NameOfMaterial Name()
    {
        // Name reads offset 228 and RequestedName reads 232, so the two can differ. For example,
        // after SetMaterialName, 228 holds 25 while 232 keeps its old value.
        Graphic3d_NameOfMaterial __ret = (Graphic3d_NameOfMaterial)(*(int*)((IntPtr)_NativeInstance + 228));
        GC.KeepAlive(this);
        return __ret;
    }
    public Graphic3d_NameOfMaterial RequestedName()
    {
        Graphic3d_NameOfMaterial __ret = (Graphic3d_NameOfMaterial)(*(int*)((IntPtr)_NativeInstance + 232));
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetMaterialName(TCollection_AsciiString theName)
    {
        global::Graphic3d_MaterialAspect* __native = _NativeInstance;
        {
            // A null theName throws here, before either field is written. The code then writes 25
            // into the field Name reads and copies theName into the string at 156, leaving
            // RequestedName unchanged.
            global::TCollection_AsciiString* theName_native = theName.NativeInstance;
            *(int*)((IntPtr)__native + 228) = 25;
            TCollection_AsciiString_Copy(((global::TCollection_AsciiString*)((IntPtr)__native + 156)), theName_native);
        }
        GC.KeepAlive(this);
    }
    public void Reset()
    {
        global::Graphic3d_MaterialAspect* __native = _NativeInstance;
        // Passes the value at 232, not the one at 228. Reset therefore goes by the requested
        // material even after SetMaterialName has set Name to 25.
        Graphic3d_MaterialAspect_Reset_0(__native, ((global::Graphic3d_NameOfMaterial)(*(int*)((IntPtr)__native + 232))));
        GC.KeepAlive(this);
    }
    public void SetColor(Quantity_Color theColor)
    {
        Graphic3d_MaterialAspect_SetColor_1(_NativeInstance, theColor.NativeInstance);
        GC.KeepAlive(this);
    }
    public float Transparency()
    {
        float __ret = (*(float*)((IntPtr)_NativeInstance + 212));
        GC.KeepAlive(this);
        return __ret;
    }
    public float Alpha()
    {
        // Computes 1 minus the transparency at offset 212 in double before narrowing; a
        // transparency of 0.25 gives an alpha of 0.75.
        float __ret = (float)(1.0 - (*(float*)((IntPtr)_NativeInstance + 212)));
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetTransparency(float theValue)
    {
        Graphic3d_MaterialAspect_SetTransparency(_NativeInstance, theValue);
        GC.KeepAlive(this);
    }
    public void SetAlpha(float theValue)
    {
        // Stores alpha as transparency through the same native setter: SetAlpha(0.75f) passes
        // 0.25f, and this wrapper applies no range check.
        Graphic3d_MaterialAspect_SetTransparency(_NativeInstance, ((float)(1.0 - theValue)));
        GC.KeepAlive(this);
    }
    public void SetAmbientColor(Quantity_Color theColor)
    {
        Graphic3d_MaterialAspect_SetAmbientColor(_NativeInstance, theColor.NativeInstance);
        GC.KeepAlive(this);
    }
    public void SetDiffuseColor(Quantity_Color theColor)
    {
        Graphic3d_MaterialAspect_SetDiffuseColor(_NativeInstance, theColor.NativeInstance);
        GC.KeepAlive(this);
    }
    public void SetSpecularColor(Quantity_Color theColor)
    {
        Graphic3d_MaterialAspect_SetSpecularColor(_NativeInstance, theColor.NativeInstance);
        GC.KeepAlive(this);
    }
    public void SetEmissiveColor(Quantity_Color theColor)
    {
        Graphic3d_MaterialAspect_SetEmissiveColor(_NativeInstance, theColor.NativeInstance);
        GC.KeepAlive(this);
    }
    public float Shininess()
    {
        float __ret = (*(float*)((IntPtr)_NativeInstance + 220));
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetShininess(float theValue)
    {
        Graphic3d_MaterialAspect_SetShininess_0(_NativeInstance, theValue);
        GC.KeepAlive(this);
    }
    public void IncreaseShine(float theDelta)
    {
        Graphic3d_MaterialAspect_IncreaseShine(_NativeInstance, theDelta);
        GC.KeepAlive(this);
    }
    public float RefractionIndex()
    {
        float __ret = (*(float*)((IntPtr)_NativeInstance + 216));
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetRefractionIndex(float theValue)
    {
        Graphic3d_MaterialAspect_SetRefractionIndex(_NativeInstance, theValue);
        GC.KeepAlive(this);
    }
    public bool ReflectionMode(Graphic3d_TypeOfReflection theType)
    {
        bool __ret = Graphic3d_MaterialAspect_ReflectionMode(_NativeInstance, (global::Graphic3d_TypeOfReflection)theType);
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetMaterialType(Graphic3d_TypeOfMaterial theType)
    {
        Graphic3d_MaterialAspect_SetMaterialType(_NativeInstance, (global::Graphic3d_TypeOfMaterial)theType);
        GC.KeepAlive(this);
    }
    public bool IsDifferent(Graphic3d_MaterialAspect theOther)
    {
        global::Graphic3d_MaterialAspect* theOther_native = theOther._NativeInstance;
        // Negates the native IsEqual result, so IsDifferent and IsEqual always return opposite
        // values for the same pair.
        bool __ret = !Graphic3d_MaterialAspect_IsEqual(_NativeInstance, theOther_native);
        GC.KeepAlive(this);
        return __ret;
    }
    public bool IsEqual(Graphic3d_MaterialAspect theOther)
    {
        global::Graphic3d_MaterialAspect* theOther_native = theOther._NativeInstance;
        bool __ret = Graphic3d_MaterialAspect_IsEqual(_NativeInstance, theOther_native);
        GC.KeepAlive(this);
        return __ret;
    }
    public void SetReflectionModeOff(Graphic3d_TypeOfReflection theType)
    {
        Graphic3d_MaterialAspect_SetReflectionModeOff(_NativeInstance, (global::Graphic3d_TypeOfReflection)theType);
        GC.KeepAlive(this);
    }
    public override bool Equals(object? obj)
    {
        // Unlike the base class, which compares pointers, equality here uses native IsEqual, so
        // distinct objects with equal properties compare equal. The same reference returns true
        // before any native call.
        if (object.ReferenceEquals(this, obj)) return true;
        if (object.ReferenceEquals(null, obj))
        {
            GC.KeepAlive(this);
            return false;
        }
        var t0 = this.GetType();
        var t1 = obj.GetType();
        // obj must be the same type or a subclass; since this class is sealed, only another
        // Graphic3d_MaterialAspect passes.
        if (!t0.Equals(t1) && !t1.IsSubclassOf(t0))
        {
            GC.KeepAlive(this);
            return false;
        }
        global::Graphic3d_MaterialAspect* other_native = ((Graphic3d_MaterialAspect)obj)._NativeInstance;
        bool __ret = Graphic3d_MaterialAspect_IsEqual(_NativeInstance, other_native);
        GC.KeepAlive(this);
        return __ret;
    }
}
