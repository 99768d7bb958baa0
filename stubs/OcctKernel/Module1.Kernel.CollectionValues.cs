// Stand-in for the OpenCascade kernel and for the native half of this mixed assembly, neither of
// which is rebuilt here (continued from Module1.Kernel.cs): further entries the wrappers call, with
// the parameter types of the call sites. Delete entries give memory back to OcctKernel; members of
// native classes keep what is stored into them and return plain values. No geometry is computed.
#pragma warning disable CS8500

internal static unsafe partial class Module1
{
    // Operator delete of native objects whose construction failed (handed to CxxCallUnwindDelDtor).
    internal static void kgc(void* p0) { OcctKernel.Free(p0); }
    internal static void plt(void* p0) { OcctKernel.Free(p0); }
    internal static void FaceAndOrderDelete(void* p0) { OcctKernel.Free(p0); }
    internal static void DestroyPOnSurfParamsArray2(void* p0) { OcctKernel.Free(p0); }
    internal static void* ____StandardFree => (delegate*<void*, void>)&StandardFree;
}

unsafe partial struct AIS_ViewController
{
    internal void AbortViewAnimation() { }
    internal bool HasPanningAnchorPoint() { return false; }
    internal void SetNavigationMode(global::AIS_NavigationMode theMode) { myNavMode = theMode; }
}

internal static unsafe partial class Module1
{
    // Map binding: the item pointer given sets the type of the bound item handed back.
    internal static T* Bound<T>(void* p0, global::TopoDS_Shape* p1, T* p2) where T : unmanaged { return (T*)OcctKernel.Allocate(256); }

    // Unwind helpers of the two-dimensional arrays: delete thunk and the block it frees.
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::BsyIndexBounds* p1) { p0(p1); }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::BszIndexBounds* p1) { p0(p1); }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::IntMatrixBounds* p1) { p0(p1); }
}

internal static unsafe partial class Module1
{
    // Item access of native collections (the wrappers' Value(int)): a zeroed item of the element type.
    internal static global::Extrema_POnCurv* Extrema_HArray1OfPOnCurv_Value(void* p0, int p1) { return (global::Extrema_POnCurv*)OcctKernel.Allocate(256); }
    internal static global::Extrema_POnCurv2d* Extrema_HArray1OfPOnCurv2d_Value(void* p0, int p1) { return (global::Extrema_POnCurv2d*)OcctKernel.Allocate(256); }
    internal static global::Extrema_POnSurf* Extrema_HArray1OfPOnSurf_Value(void* p0, int p1) { return (global::Extrema_POnSurf*)OcctKernel.Allocate(256); }
    internal static global::Aspect_TrackedDevicePose* Aspect_TrackedDevicePoseArray_Value(void* p0, int p1) { return (global::Aspect_TrackedDevicePose*)OcctKernel.Allocate(256); }
    internal static global::Bnd_Box* Bnd_Array1OfBox_Value(void* p0, int p1) { return (global::Bnd_Box*)OcctKernel.Allocate(256); }
    internal static global::Extrema_POnCurv* Extrema_SequenceOfPOnCurv_Value(void* p0, int p1) { return (global::Extrema_POnCurv*)OcctKernel.Allocate(256); }
    internal static global::Bnd_Box2d* Bnd_Array1OfBox2d_Value(void* p0, int p1) { return (global::Bnd_Box2d*)OcctKernel.Allocate(256); }
    internal static global::Extrema_POnCurv2d* Extrema_SequenceOfPOnCurv2d_Value(void* p0, int p1) { return (global::Extrema_POnCurv2d*)OcctKernel.Allocate(256); }
    internal static global::Bnd_Sphere* Bnd_Array1OfSphere_Value(void* p0, int p1) { return (global::Bnd_Sphere*)OcctKernel.Allocate(256); }
    internal static global::Bnd_Box* Bnd_HArray1OfBox_Value(void* p0, int p1) { return (global::Bnd_Box*)OcctKernel.Allocate(256); }
    internal static global::Bnd_Box2d* Bnd_HArray1OfBox2d_Value(void* p0, int p1) { return (global::Bnd_Box2d*)OcctKernel.Allocate(256); }
    internal static global::Bnd_Sphere* Bnd_HArray1OfSphere_Value(void* p0, int p1) { return (global::Bnd_Sphere*)OcctKernel.Allocate(256); }
    internal static global::Extrema_POnSurf* Extrema_SequenceOfPOnSurf_Value(void* p0, int p1) { return (global::Extrema_POnSurf*)OcctKernel.Allocate(256); }
    internal static global::BRepAdaptor_Curve* BRepAdaptor_HArray1OfCurve_Value(void* p0, int p1) { return (global::BRepAdaptor_Curve*)OcctKernel.Allocate(256); }
    internal static global::Geom2dConvert_PPoint* Geom2dConvert_SequenceOfPPoint_Value(void* p0, int p1) { return (global::Geom2dConvert_PPoint*)OcctKernel.Allocate(256); }
    internal static global::Extrema_POnCurv* Extrema_Array1OfPOnCurv_Value(void* p0, int p1) { return (global::Extrema_POnCurv*)OcctKernel.Allocate(256); }
    internal static global::Extrema_POnCurv2d* Extrema_Array1OfPOnCurv2d_Value(void* p0, int p1) { return (global::Extrema_POnCurv2d*)OcctKernel.Allocate(256); }
    internal static global::Extrema_POnSurf* Extrema_Array1OfPOnSurf_Value(void* p0, int p1) { return (global::Extrema_POnSurf*)OcctKernel.Allocate(256); }
    internal static global::Geom_BSplineSurface* Geom_HSequenceOfBSplineSurface_Value(void* p0, int p1) { return (global::Geom_BSplineSurface*)OcctKernel.Allocate(256); }
    internal static global::Graphic3d_Attribute* Graphic3d_Array1OfAttribute_Value(void* p0, int p1) { return (global::Graphic3d_Attribute*)OcctKernel.Allocate(256); }
    internal static global::Graphic3d_CLight* Graphic3d_LightSet_Value(void* p0, int p1) { return (global::Graphic3d_CLight*)OcctKernel.Allocate(256); }
    internal static global::Graphic3d_ShaderAttribute* Graphic3d_ShaderAttributeList_Value(void* p0, int p1) { return (global::Graphic3d_ShaderAttribute*)OcctKernel.Allocate(256); }
    internal static global::Graphic3d_TextureMap* Graphic3d_TextureSet_Value(void* p0, int p1) { return (global::Graphic3d_TextureMap*)OcctKernel.Allocate(256); }
}

internal static unsafe partial class Module1
{
    // Globals of the native half that Graphic3d_GraduatedTrihedron.SetMinMax fills: the bounds its
    // cubic-axes callback reports. The decompiled names of three of them (gjg, gjf, gje) are taken by
    // the extension half's point accessors, so the wrapper names all six by what they hold.
    internal static double GraduatedTrihedronMinX, GraduatedTrihedronMinY, GraduatedTrihedronMinZ;
    internal static double GraduatedTrihedronMaxX, GraduatedTrihedronMaxY, GraduatedTrihedronMaxZ;

    // Address of that callback, stored into the trihedron's first field to enable the automatic
    // bounds (0 disables them). The stand-in has no native callback, so the address stays 0.
    internal static int gtl;
}
