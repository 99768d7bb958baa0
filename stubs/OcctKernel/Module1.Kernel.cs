// Stand-in for the OpenCascade kernel and for the native half of this mixed assembly, neither of
// which is rebuilt here: one entry for every native function the wrappers call, with the parameter
// types of the call sites. Construction and allocation entries hand out zeroed memory from
// OcctKernel (below 2 GB, large enough for the offsets the wrappers read and write), free entries give
// it back, and every other entry returns a plain value (nothing, 0, false, null or its first argument
// where the native function returns the object it was given). No geometry is computed.
// Generated from the call sites; the entry names are the wrapper's own.
#pragma warning disable CS8500

internal static unsafe partial class Module1
{
    internal static void AISX_CommitComputedPresentation(global::PrsMgr_PresentableObject* p0, void* p1, void* p2, int p3) { }
    internal static void AIS_InteractiveContext_Activate(global::AIS_InteractiveContext* p0, int p1, bool p2) { }
    internal static bool AIS_InteractiveContext_BeginImmediateDraw(global::AIS_InteractiveContext* p0) { return default; }
    internal static bool AIS_InteractiveContext_ClearDetected(global::AIS_InteractiveContext* p0, bool p1) { return default; }
    internal static void AIS_InteractiveContext_ClearSelected(global::AIS_InteractiveContext* p0, bool p1) { }
    internal static void AIS_InteractiveContext_Deactivate(global::AIS_InteractiveContext* p0) { }
    internal static void AIS_InteractiveContext_Deactivate(global::AIS_InteractiveContext* p0, int p1) { }
    internal static void AIS_InteractiveContext_DisplayAll(global::AIS_InteractiveContext* p0, bool p1) { }
    internal static void AIS_InteractiveContext_DisplaySelected(global::AIS_InteractiveContext* p0, bool p1) { }
    internal static void AIS_InteractiveContext_DisplayedObjects(global::AIS_InteractiveContext* p0, global::AIS_KindOfInteractive p1, int p2, global::NativeInteractiveList* p3) { }
    internal static void AIS_InteractiveContext_DisplayedObjects(global::AIS_InteractiveContext* p0, global::NativeInteractiveList* p1) { }
    internal static bool AIS_InteractiveContext_EndImmediateDraw(global::AIS_InteractiveContext* p0) { return default; }
    internal static void AIS_InteractiveContext_EraseAll(global::AIS_InteractiveContext* p0, bool p1) { }
    internal static void AIS_InteractiveContext_EraseSelected(global::AIS_InteractiveContext* p0, bool p1) { }
    internal static void AIS_InteractiveContext_ErasedObjects(global::AIS_InteractiveContext* p0, global::AIS_KindOfInteractive p1, int p2, global::NativeInteractiveList* p3) { }
    internal static void AIS_InteractiveContext_ErasedObjects(global::AIS_InteractiveContext* p0, global::NativeInteractiveList* p1) { }
    internal static bool AIS_InteractiveContext_HasApplicative(global::AIS_InteractiveContext* p0) { return default; }
    internal static bool AIS_InteractiveContext_HasDetectedShape(global::AIS_InteractiveContext* p0) { return default; }
    internal static bool AIS_InteractiveContext_HasNextDetected(global::AIS_InteractiveContext* p0) { return default; }
    internal static bool AIS_InteractiveContext_HasSelectedShape(global::AIS_InteractiveContext* p0) { return default; }
    internal static void AIS_InteractiveContext_HilightSelected(global::AIS_InteractiveContext* p0, bool p1) { }
    internal static void AIS_InteractiveContext_InitDetected(global::AIS_InteractiveContext* p0) { }
    internal static bool AIS_InteractiveContext_IsImmediateModeOn(global::AIS_InteractiveContext* p0) { return default; }
    internal static int AIS_InteractiveContext_IsoNumber(global::AIS_InteractiveContext* p0, global::AIS_TypeOfIso p1) { return default; }
    internal static bool AIS_InteractiveContext_MoreCurrent(global::AIS_InteractiveContext* p0) { return default; }
    internal static bool AIS_InteractiveContext_MoreDetected(global::AIS_InteractiveContext* p0) { return default; }
    internal static int AIS_InteractiveContext_NbCurrents(global::AIS_InteractiveContext* p0) { return default; }
    internal static void AIS_InteractiveContext_ObjectsByDisplayStatus(global::AIS_InteractiveContext* p0, global::AIS_KindOfInteractive p1, int p2, global::PrsMgr_DisplayStatus p3, global::NativeInteractiveList* p4) { }
    internal static void AIS_InteractiveContext_ObjectsByDisplayStatus(global::AIS_InteractiveContext* p0, global::PrsMgr_DisplayStatus p1, global::NativeInteractiveList* p2) { }
    internal static void AIS_InteractiveContext_ObjectsInside(global::AIS_InteractiveContext* p0, global::NativeInteractiveList* p1, global::AIS_KindOfInteractive p2, int p3) { }
    internal static int AIS_InteractiveContext_PixelTolerance(global::AIS_InteractiveContext* p0) { return default; }
    internal static void AIS_InteractiveContext_RebuildSelectionStructs(global::AIS_InteractiveContext* p0) { }
    internal static void AIS_InteractiveContext_Redisplay(global::AIS_InteractiveContext* p0, global::AIS_KindOfInteractive p1, int p2, bool p3) { }
    internal static void AIS_InteractiveContext_RemoveAll(global::AIS_InteractiveContext* p0, bool p1) { }
    internal static void AIS_InteractiveContext_RemoveFilters(global::AIS_InteractiveContext* p0) { }
    internal static global::TELVIBEX.Occt.AIS_StatusOfPick AIS_InteractiveContext_Select(global::AIS_InteractiveContext* p0, bool p1) { return default; }
    internal static global::TELVIBEX.Occt.AIS_StatusOfPick AIS_InteractiveContext_Select(global::AIS_InteractiveContext* p0, global::NativeEntityOwnerArray* p1, global::AIS_SelectionScheme p2) { return default; }
    internal static global::TELVIBEX.Occt.AIS_StatusOfPick AIS_InteractiveContext_SelectDetected(global::AIS_InteractiveContext* p0, global::AIS_SelectionScheme p1) { return default; }
    internal static void AIS_InteractiveContext_SetDisplayMode(global::AIS_InteractiveContext* p0, int p1, bool p2) { }
    internal static void AIS_InteractiveContext_SetIsoNumber(global::AIS_InteractiveContext* p0, int p1, global::AIS_TypeOfIso p2) { }
    internal static void AIS_InteractiveContext_SetPixelTolerance(global::AIS_InteractiveContext* p0, int p1) { }
    internal static void AIS_InteractiveContext_SetPlaneSize(global::AIS_InteractiveContext* p0, double p1, bool p2) { }
    internal static void AIS_InteractiveContext_SetPlaneSize(global::AIS_InteractiveContext* p0, double p1, double p2, bool p3) { }
    internal static void AIS_InteractiveContext_SetTrihedronSize(global::AIS_InteractiveContext* p0, double p1, bool p2) { }
    internal static global::TELVIBEX.Occt.AIS_StatusOfPick AIS_InteractiveContext_ShiftSelect(global::AIS_InteractiveContext* p0, bool p1) { return default; }
    internal static double AIS_InteractiveContext_TrihedronSize(global::AIS_InteractiveContext* p0) { return default; }
    internal static void AIS_InteractiveContext_UnhilightSelected(global::AIS_InteractiveContext* p0, bool p1) { }
    internal static void AIS_InteractiveContext_UpdateCurrentViewer(global::AIS_InteractiveContext* p0) { }
    internal static void AIS_InteractiveContext_UpdateSelected(global::AIS_InteractiveContext* p0, bool p1) { }
    internal static double AIS_ViewCube_BoxTransparency(global::AIS_ViewCube* p0) { return default; }
    internal static double AIS_ViewCube_Duration(global::AIS_ViewCube* p0) { return default; }
    internal static bool AIS_ViewCube_HasAnimation(global::AIS_ViewCube* p0) { return default; }
    internal static bool AIS_ViewCube_IsBoxCorner(global::V3d_TypeOfOrientation p0) { return default; }
    internal static bool AIS_ViewCube_IsBoxEdge(global::V3d_TypeOfOrientation p0) { return default; }
    internal static bool AIS_ViewCube_IsBoxSide(global::V3d_TypeOfOrientation p0) { return default; }
    internal static void AIS_ViewCube_ResetStyles(global::AIS_ViewCube* p0) { }
    internal static void AIS_ViewCube_SetAxesConeRadius(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetAxesLabels(global::AIS_ViewCube* p0, global::TCollection_AsciiString* p1, global::TCollection_AsciiString* p2, global::TCollection_AsciiString* p3) { }
    internal static void AIS_ViewCube_SetAxesPadding(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetAxesRadius(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetAxesSphereRadius(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetBoxColor(global::AIS_ViewCube* p0, global::Quantity_Color* p1) { }
    internal static void AIS_ViewCube_SetBoxCornerMinSize(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetBoxEdgeGap(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetBoxEdgeMinSize(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetBoxFacetExtension(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetBoxSideLabel(global::AIS_ViewCube* p0, global::V3d_TypeOfOrientation p1, global::TCollection_AsciiString* p2) { }
    internal static void AIS_ViewCube_SetBoxTransparency(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetDuration(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetFont(global::AIS_ViewCube* p0, global::TCollection_AsciiString* p1) { }
    internal static void AIS_ViewCube_SetFontHeight(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetInnerColor(global::AIS_ViewCube* p0, global::Quantity_Color* p1) { }
    internal static void AIS_ViewCube_SetRoundRadius(global::AIS_ViewCube* p0, double p1) { }
    internal static void AIS_ViewCube_SetSize(global::AIS_ViewCube* p0, double p1, bool p2) { }
    internal static void AIS_ViewCube_SetTextColor(global::AIS_ViewCube* p0, global::Quantity_Color* p1) { }
    internal static void AIS_ViewCube_SetYup(global::AIS_ViewCube* p0, bool p1, bool p2) { }
    internal static void AcquireSRWLockExclusive(global::_RTL_SRWLOCK* p0) { }
    internal static void Adaptor2d_Line2d_Load(global::Adaptor2d_Line2d* p0, global::gp_Lin2d* p1) { }
    internal static void Adaptor2d_Line2d_Load(global::Adaptor2d_Line2d* p0, global::gp_Lin2d* p1, double p2, double p3) { }
    internal static void* Adaptor2d_Line2d_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void Adaptor2d_OffsetCurve_Load(global::Adaptor2d_OffsetCurve* p0, double p1) { }
    internal static void Adaptor2d_OffsetCurve_Load(global::Adaptor2d_OffsetCurve* p0, double p1, double p2, double p3) { }
    internal static void* Adaptor2d_OffsetCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Adaptor3d_CurveOnSurface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void Adaptor3d_IsoCurve_Load(global::Adaptor3d_IsoCurve* p0, global::GeomAbs_IsoType p1, double p2) { }
    internal static void Adaptor3d_IsoCurve_Load(global::Adaptor3d_IsoCurve* p0, global::GeomAbs_IsoType p1, double p2, double p3, double p4) { }
    internal static void* Adaptor3d_IsoCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void Adaptor3d_TopolTool_UParameters(global::Adaptor3d_TopolTool* p0, global::NativeRealArrayHandle* p1) { }
    internal static void Adaptor3d_TopolTool_VParameters(global::Adaptor3d_TopolTool* p0, global::NativeRealArrayHandle* p1) { }
    internal static int Add(global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeListOfShape.__Internal* p0, global::TopoDS_Shape* p1, global::NativeShapeList2* p2) { return default; }
    internal static int AddToDataMap(global::NativeDataMap6* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { return default; }
    internal static void Add_2(global::Bnd_BoundSortBox* p0, global::Bnd_Box* p1, int p2) { }
    internal static void* Allocate(uint p0) { return (void*)OcctKernel.Allocate((nuint)p0); }
    internal static void* AllocateArrayMemory(uint p0) { return (void*)OcctKernel.Allocate((nuint)p0); }
    internal static void* AllocateNative(uint p0) { return (void*)OcctKernel.Allocate((nuint)p0); }
    internal static void AppendPOnCurv(global::NativeDoubleArray* p0, global::Extrema_POnCurv* p1) { }
    internal static void AppendPOnCurv2d(global::NativeSequence2d* p0, global::Extrema_POnCurv2d* p1) { }
    internal static void AppendToSequence(global::NativeShapeSequence* p0, void* p1) { }
    internal static bool ApplyIndependentStepDisplay(global::TopoDS_Shape* p0, global::StepTransferPreparation* p1) { return default; }
    internal static void Array1OfAttributeResize(global::NativeAttributeArray* p0, int p1, int p2, bool p3) { }
    internal static void Array1OfAttributeSetValue(global::NativeAttributeArray* p0, int p1, global::Graphic3d_Attribute* p2) { }
    internal static void* Array2Value(global::NativeArray1Struct* p0, uint p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void AsciiSequence_Append(global::TELVIBEX.Occt.NativeAsciiSequence* p0, global::TELVIBEX.Occt.NativeAsciiSequence* p1) { }
    internal static void AsciiSequence_Clear(global::TELVIBEX.Occt.NativeAsciiSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static global::TCollection_AsciiString* AsciiStringArrayChangeValue(global::NativeAsciiStringArray* p0, int p1) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static void AsciiStringArrayResize(global::NativeAsciiStringArray* p0, int p1, int p2, bool p3) { }
    internal static void AsciiStringArraySetValue(global::NativeAsciiStringArray* p0, int p1, global::TCollection_AsciiString* p2) { }
    internal static void* AspectFillArea3dTypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* AspectLine3dTypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* AspectMarker3dTypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* AspectText3dTypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Aspect_AspectFillAreaDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Aspect_AspectLineDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Aspect_AspectMarkerDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Aspect_DisplayConnectionDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Aspect_GraphicDeviceDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Aspect_IdentDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void Aspect_SkydomeBackground_Destroy(global::Aspect_SkydomeBackground* p0) { }
    internal static void Aspect_SkydomeBackground_SetCloudiness(global::Aspect_SkydomeBackground* p0, float p1) { }
    internal static void Aspect_SkydomeBackground_SetFogginess(global::Aspect_SkydomeBackground* p0, float p1) { }
    internal static void Aspect_SkydomeBackground_SetSize(global::Aspect_SkydomeBackground* p0, int p1) { }
    internal static void Aspect_WindowDefinitionError_Raise(sbyte* p0) { }
    internal static void* Aspect_WindowDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void Aspect_WindowError_Raise(sbyte* p0) { }
    internal static void* Aspect_WindowError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static bool Aspect_WindowInputListener_HasTouchPoints(global::Aspect_WindowInputListener* p0) { return default; }
    internal static void* Assign(void* p0, void* p1) { return p0; }
    internal static void AssignArrayXY(global::NativeArrayBaseXY* p0, global::NativeArrayBaseXY* p1) { }
    internal static void AssignArrayXYZ(global::NativeArrayBaseXYZ* p0, global::NativeArrayBaseXYZ* p1) { }
    internal static void AssignBoolArray(global::NativeBoolArrayData* p0, global::NativeBoolArrayData* p1) { }
    internal static void AssignCat_(global::TCollection_AsciiString* p0, double p1) { }
    internal static void AssignCat_(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1) { }
    internal static void AssignCat_(global::TCollection_AsciiString* p0, int p1) { }
    internal static void AssignCat_(global::TCollection_AsciiString* p0, sbyte p1) { }
    internal static void AssignCat_(global::TCollection_ExtendedString* p0, global::TCollection_ExtendedString* p1) { }
    internal static void AssignCharArray(global::CharacterArrayData* p0, global::CharacterArrayData* p1) { }
    internal static void AssignCirc2dArray(global::Circ2dArrayData* p0, global::Circ2dArrayData* p1) { }
    internal static global::NativeDataMap6* AssignDataMap(global::NativeDataMap6* p0, global::NativeDataMap6* p1) { return (global::NativeDataMap6*)p0; }
    internal static void AssignDir2dArray(global::Dir2dArrayData* p0, global::Dir2dArrayData* p1) { }
    internal static void AssignDirArray(global::DirArrayData* p0, global::DirArrayData* p1) { }
    internal static void AssignExtendedString(global::TCollection_ExtendedString* p0, global::TCollection_ExtendedString* p1) { }
    internal static global::HandleMapNative* AssignHandleMapNative(global::HandleMapNative* p0, global::HandleMapNative* p1) { return (global::HandleMapNative*)p0; }
    internal static global::NativeIndexedMap* AssignIndexedMap(global::NativeIndexedMap* p0, global::NativeIndexedMap* p1) { return (global::NativeIndexedMap*)p0; }
    internal static void AssignIntArray(global::IntegerArrayData* p0, global::IntegerArrayData* p1) { }
    internal static void AssignLin2dArray(global::Lin2dArrayData* p0, global::Lin2dArrayData* p1) { }
    internal static void AssignMaterialAspect(global::Graphic3d_MaterialAspect* p0, global::Graphic3d_MaterialAspect* p1) { }
    internal static global::NativeMouseGestureMap* AssignMouseGestureMap(global::NativeMouseGestureMap* p0, global::NativeMouseGestureMap* p1) { return (global::NativeMouseGestureMap*)p0; }
    internal static global::NativeMouseSelectionSchemeMap* AssignMouseSelectionSchemeMap(global::NativeMouseSelectionSchemeMap* p0, global::NativeMouseSelectionSchemeMap* p1) { return (global::NativeMouseSelectionSchemeMap*)p0; }
    internal static void AssignPOnCurv2dAllocator(global::NativeSequence2d* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void AssignPOnCurvAllocator(global::NativeDoubleArray* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void AssignPOnSurfParamsList(global::NativeOnSurfParamsList* p0, global::NativeOnSurfParamsList* p1) { }
    internal static void AssignPnt2dArray(global::Pnt2dArrayNative* p0, global::Pnt2dArrayNative* p1) { }
    internal static void AssignPntArray(global::PntArrayNative* p0, global::PntArrayNative* p1) { }
    internal static void AssignShape(void* p0, global::TopoDS_Shape* p1) { }
    internal static global::NativeShapeListDataMap* AssignShapeListDataMap(global::NativeShapeListDataMap* p0, global::NativeShapeListDataMap* p1) { return (global::NativeShapeListDataMap*)p0; }
    internal static global::NativeShapeRealMap* AssignShapeRealMap(global::NativeShapeRealMap* p0, global::NativeShapeRealMap* p1) { return (global::NativeShapeRealMap*)p0; }
    internal static void AssignVec2dArray(global::NativeHandleOfVec2d* p0, global::NativeHandleOfVec2d* p1) { }
    internal static void AssignVecArray(global::VecArrayNative* p0, global::VecArrayNative* p1) { }
    internal static void BRepAdaptor_Array1OfCurve_Init(global::NativeArray1OfCurve* p0, global::BRepAdaptor_Curve* p1) { }
    internal static void BRepAdaptor_Array1OfCurve_Resize(global::NativeArray1OfCurve* p0, int p1, int p2, bool p3) { }
    internal static void BRepAdaptor_Array1OfCurve_SetValue(global::NativeArray1OfCurve* p0, int p1, global::BRepAdaptor_Curve* p2) { }
    internal static void* BRepAdaptor_CompCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRepAdaptor_Curve2d_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static bool BRepAdaptor_Curve_Is3DCurve(global::BRepAdaptor_Curve* p0) { return default; }
    internal static bool BRepAdaptor_Curve_IsCurveOnSurface(global::BRepAdaptor_Curve* p0) { return default; }
    internal static void BRepAdaptor_Curve_Reset(global::BRepAdaptor_Curve* p0) { }
    internal static double BRepAdaptor_Curve_Tolerance(global::BRepAdaptor_Curve* p0) { return default; }
    internal static void* BRepAdaptor_Curve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRepAdaptor_Surface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void BRepBuilderAPI_Collect_Add(global::TELVIBEX.Occt.BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* p0, global::TopoDS_Shape* p1, global::TELVIBEX.Occt.BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_* p2) { }
    internal static void BRepBuilderAPI_Collect_AddGenerated(global::TELVIBEX.Occt.BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void BRepBuilderAPI_Collect_AddModif(global::TELVIBEX.Occt.BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void BRepBuilderAPI_Collect_BaseDestructor(global::TELVIBEX.Occt.BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* p0) { }
    internal static void BRepBuilderAPI_Collect_Filter(global::TELVIBEX.Occt.BRepBuilderAPI_Collect.BRepBuilderAPI_Collect_* p0, global::TopoDS_Shape* p1) { }
    internal static void BRepBuilderAPI_Command_Check(global::TELVIBEX.Occt.BRepBuilderAPI_Command.BRepBuilderAPI_Command_* p0) { }
    internal static void BRepBuilderAPI_Copy_Perform_0(global::TELVIBEX.Occt.BRepBuilderAPI_Copy.BRepBuilderAPI_Copy_* p0, global::TopoDS_Shape* p1, long p2, long p3) { }
    internal static byte BRepBuilderAPI_FastSewing_Add(global::TELVIBEX.Occt.BRepBuilderAPI_FastSewing.BRepBuilderAPI_FastSewing_* p0, global::TopoDS_Shape* p1) { return default; }
    internal static uint BRepBuilderAPI_FastSewing_GetStatuses(global::TELVIBEX.Occt.BRepBuilderAPI_FastSewing.BRepBuilderAPI_FastSewing_* p0, int p1) { return default; }
    internal static void BRepBuilderAPI_FastSewing_Perform(global::TELVIBEX.Occt.BRepBuilderAPI_FastSewing.BRepBuilderAPI_FastSewing_* p0) { }
    internal static void BRepBuilderAPI_FindPlane_BaseDestructor(global::TELVIBEX.Occt.BRepBuilderAPI_FindPlane.BRepBuilderAPI_FindPlane_* p0) { }
    internal static byte BRepBuilderAPI_FindPlane_Found(global::TELVIBEX.Occt.BRepBuilderAPI_FindPlane.BRepBuilderAPI_FindPlane_* p0) { return default; }
    internal static void BRepBuilderAPI_FindPlane_Init_0(global::TELVIBEX.Occt.BRepBuilderAPI_FindPlane.BRepBuilderAPI_FindPlane_* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static void BRepBuilderAPI_GTransform_Perform_0(global::TELVIBEX.Occt.BRepBuilderAPI_GTransform.BRepBuilderAPI_GTransform_* p0, global::TopoDS_Shape* p1, long p2) { }
    internal static global::TELVIBEX.Occt.BRepBuilderAPI_EdgeError BRepBuilderAPI_MakeEdge2d_Error(global::TELVIBEX.Occt.BRepBuilderAPI_MakeEdge2d.BRepBuilderAPI_MakeEdge2d_* p0) { return default; }
    internal static global::TELVIBEX.Occt.BRepBuilderAPI_EdgeError BRepBuilderAPI_MakeEdge_Error(global::TELVIBEX.Occt.BRepBuilderAPI_MakeEdge.BRepBuilderAPI_MakeEdge_* p0) { return default; }
    internal static void BRepBuilderAPI_MakeFace_Add_0(global::TELVIBEX.Occt.BRepBuilderAPI_MakeFace.BRepBuilderAPI_MakeFace_* p0, global::TopoDS_Wire* p1) { }
    internal static global::TELVIBEX.Occt.BRepBuilderAPI_FaceError BRepBuilderAPI_MakeFace_Error(global::TELVIBEX.Occt.BRepBuilderAPI_MakeFace.BRepBuilderAPI_MakeFace_* p0) { return default; }
    internal static void BRepBuilderAPI_MakeFace_Init_0(global::TELVIBEX.Occt.BRepBuilderAPI_MakeFace.BRepBuilderAPI_MakeFace_* p0, global::TopoDS_Face* p1) { }
    internal static global::TELVIBEX.Occt.BRepBuilderAPI_ShellError BRepBuilderAPI_MakeShell_Error(global::TELVIBEX.Occt.BRepBuilderAPI_MakeShell.BRepBuilderAPI_MakeShell_* p0) { return default; }
    internal static void BRepBuilderAPI_MakeWire_Add_0(global::TELVIBEX.Occt.BRepBuilderAPI_MakeWire.BRepBuilderAPI_MakeWire_* p0, global::NativeShapeList2* p1) { }
    internal static void BRepBuilderAPI_NurbsConvert_Perform_0(global::TELVIBEX.Occt.BRepBuilderAPI_NurbsConvert.BRepBuilderAPI_NurbsConvert_* p0, global::TopoDS_Shape* p1, long p2) { }
    internal static void BRepBuilderAPI_VertexInspector_ClearResList(global::TELVIBEX.Occt.BRepBuilderAPI_VertexInspector.BRepBuilderAPI_VertexInspector_* p0) { }
    internal static global::TELVIBEX.Occt.NCollection_CellFilter_Action BRepBuilderAPI_VertexInspector_Inspect(global::TELVIBEX.Occt.BRepBuilderAPI_VertexInspector.BRepBuilderAPI_VertexInspector_* p0, int p1) { return default; }
    internal static void BRepClass3d_Intersector3d_Destructor(global::BRepClass3d_Intersector3d* p0) { }
    internal static void BRepClass3d_Intersector3d_Perform(global::BRepClass3d_Intersector3d* p0, global::gp_Lin* p1, double p2, double p3, global::TopoDS_Face* p4) { }
    internal static void* BRepClass3d_MapOfInter_ChangeFind(global::MapOfInterNative* p0, global::TopoDS_Shape* p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRepClass3d_MapOfInter_Find(global::MapOfInterNative* p0, global::TopoDS_Shape* p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRepClass3d_MapOfInter_Iterator_ChangeValue(global::MapOfInterNative.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRepClass3d_MapOfInter_Iterator_Value(global::MapOfInterNative.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void BRepClass3d_MapOfInter_ReSize(global::MapOfInterNative* p0, int p1) { }
    internal static bool BRepClass3d_MapOfInter_UnBind(global::MapOfInterNative* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void BRepClass3d_SolidExplorer_Destroy(global::BRepClass3d_SolidExplorer* p0) { }
    internal static int BRepClass3d_SolidExplorer_GetFaceSegmentIndex(global::BRepClass3d_SolidExplorer* p0) { return default; }
    internal static void BRepClass3d_SolidExplorer_InitFace(global::BRepClass3d_SolidExplorer* p0) { }
    internal static void BRepClass3d_SolidExplorer_InitShape(global::BRepClass3d_SolidExplorer* p0, global::TopoDS_Shape* p1) { }
    internal static void BRepClass3d_SolidExplorer_InitShell(global::BRepClass3d_SolidExplorer* p0) { }
    internal static bool BRepClass3d_SolidExplorer_MoreFace(global::BRepClass3d_SolidExplorer* p0) { return default; }
    internal static bool BRepClass3d_SolidExplorer_MoreShell(global::BRepClass3d_SolidExplorer* p0) { return default; }
    internal static void BRepClass3d_SolidExplorer_NextFace(global::BRepClass3d_SolidExplorer* p0) { }
    internal static void BRepClass3d_SolidExplorer_NextShell(global::BRepClass3d_SolidExplorer* p0) { }
    internal static void BRepTools_AddUVBounds_1(global::TopoDS_Face* p0, global::Bnd_Box2d* p1) { }
    internal static void BRepTools_AddUVBounds_2(global::TopoDS_Face* p0, global::TopoDS_Edge* p1, global::Bnd_Box2d* p2) { }
    internal static void BRepTools_AddUVBounds_3(global::TopoDS_Face* p0, global::TopoDS_Wire* p1, global::Bnd_Box2d* p2) { }
    internal static void BRepTools_CheckLocations(global::TopoDS_Shape* p0, global::NativeShapeList2* p1) { }
    internal static void BRepTools_CleanGeometry(global::TopoDS_Shape* p0) { }
    internal static void BRepTools_Clean_1(global::TopoDS_Shape* p0, bool p1) { }
    internal static bool BRepTools_Compare_1(global::TopoDS_Vertex* p0, global::TopoDS_Vertex* p1) { return default; }
    internal static bool BRepTools_Compare_2(global::TopoDS_Edge* p0, global::TopoDS_Edge* p1) { return default; }
    internal static void BRepTools_History_Clear(global::BRepTools_History* p0) { }
    internal static bool BRepTools_History_HasGenerated(global::BRepTools_History* p0) { return default; }
    internal static bool BRepTools_History_HasModified(global::BRepTools_History* p0) { return default; }
    internal static bool BRepTools_History_HasRemoved(global::BRepTools_History* p0) { return default; }
    internal static bool BRepTools_History_IsRemoved(global::BRepTools_History* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool BRepTools_History_IsSupportedType(global::TopoDS_Shape* p0) { return default; }
    internal static bool BRepTools_IsReallyClosed(global::TopoDS_Edge* p0, global::TopoDS_Face* p1) { return default; }
    internal static void BRepTools_Map3DEdges(global::TopoDS_Shape* p0, global::NativeIndexedMap* p1) { }
    internal static bool BRepTools_ReShape_IsNewShape(global::BRepTools_ReShape* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void BRepTools_RemoveInternals_1(global::TopoDS_Shape* p0, bool p1) { }
    internal static void BRepTools_RemoveUnusedPCurves(global::TopoDS_Shape* p0) { }
    internal static bool BRepTools_Triangulation_1(global::TopoDS_Shape* p0, double p1, bool p2) { return default; }
    internal static bool BRepTools_UnloadAllTriangulations(global::TopoDS_Shape* p0) { return default; }
    internal static void BRepTools_UpdateFaceUVPoints(global::TopoDS_Face* p0) { }
    internal static void BRepTools_Update_1(global::TopoDS_Shape* p0) { }
    internal static void BRepTools_Update_2(global::TopoDS_Face* p0) { }
    internal static void BRepTools_Update_3(global::TopoDS_Shell* p0) { }
    internal static void BRepTools_Update_4(global::TopoDS_Solid* p0) { }
    internal static void BRepTools_Update_5(global::TopoDS_CompSolid* p0) { }
    internal static void BRepTools_Update_6(global::TopoDS_Compound* p0) { }
    internal static void BRepTools_Update_7(global::TopoDS_Edge* p0) { }
    internal static void BRepTools_Update_8(global::TopoDS_Wire* p0) { }
    internal static void BRepTools_Update_9(global::TopoDS_Vertex* p0) { }
    internal static void BRepTopAdaptor_FClass2d_FClass2d(global::BRepTopAdaptor_FClass2d* p0) { }
    internal static void* BRep_Curve3D_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_CurveOn2Surfaces_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_CurveOnClosedSurface_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_CurveOnSurface_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_GCurve_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_PointOnCurveOnSurface_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_PointOnSurface_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_Polygon3D_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_PolygonOnClosedSurface_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_PolygonOnClosedTriangulation_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_PolygonOnSurface_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* BRep_PolygonOnTriangulation_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static bool BRep_TEdge_Degenerated(global::BRep_TEdge* p0) { return default; }
    internal static bool BRep_TEdge_Degenerated(global::BRep_TEdge* p0, bool p1) { return default; }
    internal static bool BRep_TEdge_SameParameter(global::BRep_TEdge* p0) { return default; }
    internal static bool BRep_TEdge_SameParameter(global::BRep_TEdge* p0, bool p1) { return default; }
    internal static bool BRep_TEdge_SameRange(global::BRep_TEdge* p0) { return default; }
    internal static bool BRep_TEdge_SameRange(global::BRep_TEdge* p0, bool p1) { return default; }
    internal static void BaseListReverse(global::NCollection_BaseList* p0) { }
    internal static void BaseMapExchange(global::NCollection_BaseMap* p0, global::NCollection_BaseMap* p1) { }
    internal static void BaseMapIteratorNext(global::NCollection_BaseMap.Iterator* p0) { }
    internal static void BaseSequenceExchange(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void BaseSequenceReverse(global::NCollection_BaseSequence* p0) { }
    internal static void BaseSequenceSplit(global::NCollection_BaseSequence* p0, int p1, global::NCollection_BaseSequence* p2) { }
    internal static void BaseSequence_Exchange(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void BaseSequence_Reverse(global::NCollection_BaseSequence* p0) { }
    internal static void BaseSequence_Split(global::NCollection_BaseSequence* p0, int p1, global::NCollection_BaseSequence* p2) { }
    internal static void BinTools_Curve2dSet_Clear(global::BinTools_Curve2dSet* p0) { }
    internal static bool BinTools_IStream_IsReference(global::BinTools_IStream* p0) { return default; }
    internal static ulong BinTools_IStream_ReadReference(global::BinTools_IStream* p0) { return default; }
    internal static global::TELVIBEX.Occt.BinTools_ObjectType BinTools_IStream_ReadType(global::BinTools_IStream* p0) { return default; }
    internal static global::TELVIBEX.Occt.TopAbs_Orientation BinTools_IStream_ShapeOrientation(global::BinTools_IStream* p0) { return default; }
    internal static global::TELVIBEX.Occt.TopAbs_ShapeEnum BinTools_IStream_ShapeType(global::BinTools_IStream* p0) { return default; }
    internal static void BinTools_OStream_PutBools(global::BinTools_OStream* p0, bool p1, bool p2, bool p3) { }
    internal static void BinTools_OStream_PutBools(global::BinTools_OStream* p0, bool p1, bool p2, bool p3, bool p4, bool p5, bool p6, bool p7) { }
    internal static bool BinTools_Read(global::TopoDS_Shape* p0, sbyte* p1, global::Message_ProgressRange* p2) { return default; }
    internal static bool BinTools_Write(global::TopoDS_Shape* p0, sbyte* p1, bool p2, bool p3, global::BinTools_FormatVersion p4, global::Message_ProgressRange* p5) { return default; }
    internal static bool Bind(void* p0, global::TopoDS_Shape* p1, void* p2) { return default; }
    internal static bool BindHandleMapNative(global::HandleMapNative* p0, global::TopoDS_Shape* p1, global::NativeListNodeHandle* p2) { return default; }
    internal static bool BindShapeListDataMap(global::NativeShapeListDataMap* p0, global::TopoDS_Shape* p1, global::NativeShapeList2* p2) { return default; }
    internal static void* BoolArrayChangeValue(global::NativeBoolArrayData* p0, uint p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* BoolArrayValue(global::NativeBoolArrayData* p0, uint p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* BooleanArrayChangeValue(global::NativeBooleanArray* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void BooleanArrayResize(global::NativeBooleanArray* p0, int p1, int p2, bool p3) { }
    internal static void* BooleanArrayValue(global::NativeBooleanArray* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* Bound(void* p0, global::TopoDS_Shape* p1, void* p2) { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeIntegerListHandle* BoundHandleMapNative(global::HandleMapNative* p0, global::TopoDS_Shape* p1, global::NativeListNodeHandle* p2) { return OcctKernel.New<global::NativeIntegerListHandle>(); }
    internal static global::NativeShapeList2* BoundShapeListDataMap(global::NativeShapeListDataMap* p0, global::TopoDS_Shape* p1, global::NativeShapeList2* p2) { return OcctKernel.New<global::NativeShapeList2>(); }
    internal static void ByteArrayResize(global::NativeByteArray* p0, int p1, int p2, bool p3) { }
    internal static void CString_Assign(global::NativeCString* p0, sbyte* p1) { }
    internal static void Capitalize_(global::TCollection_AsciiString* p0) { }
    internal static void Center_(global::TCollection_AsciiString* p0, int p1, sbyte p2) { }
    internal static void ChangeAll_(global::TCollection_AsciiString* p0, sbyte p1, sbyte p2, bool p3) { }
    internal static void* ChangeFind(global::NativeShapeListMap* p0, global::TopoDS_Shape* p1) { return (void*)OcctKernel.Allocate(256); }
    internal static double* ChangeFindShapeRealMap(global::NativeShapeRealMap* p0, global::TopoDS_Shape* p1) { return OcctKernel.New<double>(); }
    internal static double* ChangeFromIndex(global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeReal.__Internal* p0, int p1) { return OcctKernel.New<double>(); }
    internal static double* ChangeFromKey(global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeReal.__Internal* p0, global::TopoDS_Shape* p1) { return OcctKernel.New<double>(); }
    internal static void* ChangeSequenceValue(global::NativeShapeSequence* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static double* ChangeValue(global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeReal.Iterator.__Internal* p0) { return OcctKernel.New<double>(); }
    internal static double* ChangeValueShapeRealMapIterator(global::NativeShapeRealMap.Iterator* p0) { return OcctKernel.New<double>(); }
    internal static sbyte* CharArrayChangeValue(global::CharacterArrayData* p0, uint p1) { return OcctKernel.New<sbyte>(); }
    internal static sbyte* CharArrayValue(global::CharacterArrayData* p0, uint p1) { return OcctKernel.New<sbyte>(); }
    internal static sbyte* CharacterArrayChangeValue(global::CharacterArrayData* p0, long p1) { return OcctKernel.New<sbyte>(); }
    internal static void CharacterArrayResize(global::CharacterArrayData* p0, int p1, int p2, bool p3) { }
    internal static sbyte* CharacterArrayValue(global::CharacterArrayData* p0, long p1) { return OcctKernel.New<sbyte>(); }
    internal static void ClearBaseSequence(global::NCollection_BaseSequence* p0) { }
    internal static void ClearCurv2dPointArray(global::Curv2dPointArrayData* p0) { }
    internal static void ClearCurvPointArray(global::CurvPointArrayData* p0) { }
    internal static void ClearSurfPointArray(global::NativePointOnSurfArray1* p0) { }
    internal static void Clear_(void* p0) { }
    internal static bool ClipPlane_IsPointOutHalfspace(global::Graphic3d_ClipPlane* p0, global::NativeVec4d* p1) { return default; }
    internal static global::TELVIBEX.Occt.Graphic3d_ClipState ClipPlane_ProbePoint(global::Graphic3d_ClipPlane* p0, global::NativeVec4d* p1) { return default; }
    internal static void ClipPlane_SetAspectFlag(global::Graphic3d_ClipPlane* p0, bool p1, int p2) { }
    internal static void ClipPlane_SetCapping(global::Graphic3d_ClipPlane* p0, bool p1) { }
    internal static void ClipPlane_SetCappingColor(global::Graphic3d_ClipPlane* p0, global::Quantity_Color* p1) { }
    internal static void ClipPlane_SetCappingHatch(global::Graphic3d_ClipPlane* p0, global::Aspect_HatchStyle p1) { }
    internal static void ClipPlane_SetCappingHatchOff(global::Graphic3d_ClipPlane* p0) { }
    internal static void ClipPlane_SetCappingHatchOn(global::Graphic3d_ClipPlane* p0) { }
    internal static void ClipPlane_SetCappingMaterial(global::Graphic3d_ClipPlane* p0, global::Graphic3d_MaterialAspect* p1) { }
    internal static void ClipPlane_SetEquation(global::Graphic3d_ClipPlane* p0, global::NativeVec4d* p1) { }
    internal static void ClipPlane_SetOn(global::Graphic3d_ClipPlane* p0, bool p1) { }
    internal static global::NativeArray2Struct* Construct(void* p0) { return OcctKernel.New<global::NativeArray2Struct>(); }
    internal static global::NativeArray2OfPnt2d* ConstructArray2OfPnt2d(global::NativeArray2OfPnt2d* p0) { return p0; }
    internal static global::NativeArray2OfVec* ConstructArray2OfVec(global::NativeArray2OfVec* p0) { return p0; }
    internal static global::NativeArray2OfVec2d* ConstructArray2OfVec2d(global::NativeArray2OfVec2d* p0) { return p0; }
    internal static global::NativeArray2OfXY* ConstructArray2OfXY(global::NativeArray2OfXY* p0) { return p0; }
    internal static global::NativeArray2OfXYZ* ConstructArray2OfXYZ(global::NativeArray2OfXYZ* p0) { return p0; }
    internal static global::TCollection_AsciiString* ConstructAsciiString(global::TCollection_AsciiString* p0) { return (global::TCollection_AsciiString*)p0; }
    internal static global::NativeArray2BoolLayout* ConstructBoolArray2(global::NativeArray2BoolLayout* p0) { return (global::NativeArray2BoolLayout*)p0; }
    internal static global::NativeArray2CharLayout* ConstructCharArray2(global::NativeArray2CharLayout* p0) { return (global::NativeArray2CharLayout*)p0; }
    internal static global::NativeCirc2dHArray2* ConstructCirc2dArray(global::NativeCirc2dHArray2* p0) { return (global::NativeCirc2dHArray2*)p0; }
    internal static global::NativeDataMap6* ConstructDataMap(global::NativeDataMap6* p0) { return (global::NativeDataMap6*)p0; }
    internal static global::Dir2dArrayNative* ConstructDir2dArray(global::Dir2dArrayNative* p0) { return p0; }
    internal static global::NativeDirHArray2* ConstructDirArray(global::NativeDirHArray2* p0) { return (global::NativeDirHArray2*)p0; }
    internal static global::TCollection_ExtendedString* ConstructExtendedString(global::TCollection_ExtendedString* p0) { return (global::TCollection_ExtendedString*)p0; }
    internal static global::HandleMapNative* ConstructHandleMapNative(global::HandleMapNative* p0) { return p0; }
    internal static global::NativeIndexedMap* ConstructIndexedMap(global::NativeIndexedMap* p0) { return (global::NativeIndexedMap*)p0; }
    internal static global::NativeIntArray* ConstructIntArray2(global::NativeIntArray* p0) { return (global::NativeIntArray*)p0; }
    internal static global::Lin2dArrayNative* ConstructLin2dArray(global::Lin2dArrayNative* p0) { return p0; }
    internal static global::Graphic3d_MaterialAspect* ConstructMaterialAspect(global::Graphic3d_MaterialAspect* p0) { return p0; }
    internal static global::NativeMouseGestureMap* ConstructMouseGestureMap(global::NativeMouseGestureMap* p0) { return p0; }
    internal static global::NativeMouseSelectionSchemeMap* ConstructMouseSelectionSchemeMap(global::NativeMouseSelectionSchemeMap* p0) { return p0; }
    internal static global::NativePointOnSurfArray2Handle* ConstructPOnSurfParamsArray2(global::NativePointOnSurfArray2Handle* p0) { return p0; }
    internal static void* ConstructPntArray(void* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeShapeListDataMap* ConstructShapeListDataMap(global::NativeShapeListDataMap* p0) { return p0; }
    internal static global::NativeShapeRealMap* ConstructShapeRealMap(global::NativeShapeRealMap* p0) { return p0; }
    internal static void Convert_CompBezierCurves2dToBSplineCurve2d_AddCurve(global::Convert_CompBezierCurves2dToBSplineCurve2d* p0, global::Pnt2dArrayNative* p1) { }
    internal static int Convert_CompBezierCurves2dToBSplineCurve2d_Degree(global::Convert_CompBezierCurves2dToBSplineCurve2d* p0) { return default; }
    internal static void Convert_CompBezierCurves2dToBSplineCurve2d_Destroy(global::Convert_CompBezierCurves2dToBSplineCurve2d* p0) { }
    internal static void Convert_CompBezierCurves2dToBSplineCurve2d_KnotsAndMults(global::Convert_CompBezierCurves2dToBSplineCurve2d* p0, global::NativeRealArrayHandle* p1, global::NativeIntArrayHandle* p2) { }
    internal static int Convert_CompBezierCurves2dToBSplineCurve2d_NbKnots(global::Convert_CompBezierCurves2dToBSplineCurve2d* p0) { return default; }
    internal static int Convert_CompBezierCurves2dToBSplineCurve2d_NbPoles(global::Convert_CompBezierCurves2dToBSplineCurve2d* p0) { return default; }
    internal static void Convert_CompBezierCurves2dToBSplineCurve2d_Perform(global::Convert_CompBezierCurves2dToBSplineCurve2d* p0) { }
    internal static void Convert_CompBezierCurves2dToBSplineCurve2d_Poles(global::Convert_CompBezierCurves2dToBSplineCurve2d* p0, global::Pnt2dArrayNative* p1) { }
    internal static void Convert_CompBezierCurvesToBSplineCurve_AddCurve(global::Convert_CompBezierCurvesToBSplineCurve* p0, global::PntArrayNative* p1) { }
    internal static int Convert_CompBezierCurvesToBSplineCurve_Degree(global::Convert_CompBezierCurvesToBSplineCurve* p0) { return default; }
    internal static void Convert_CompBezierCurvesToBSplineCurve_Destroy(global::Convert_CompBezierCurvesToBSplineCurve* p0) { }
    internal static void Convert_CompBezierCurvesToBSplineCurve_KnotsAndMults(global::Convert_CompBezierCurvesToBSplineCurve* p0, global::NativeRealArrayHandle* p1, global::NativeIntArrayHandle* p2) { }
    internal static int Convert_CompBezierCurvesToBSplineCurve_NbKnots(global::Convert_CompBezierCurvesToBSplineCurve* p0) { return default; }
    internal static int Convert_CompBezierCurvesToBSplineCurve_NbPoles(global::Convert_CompBezierCurvesToBSplineCurve* p0) { return default; }
    internal static void Convert_CompBezierCurvesToBSplineCurve_Perform(global::Convert_CompBezierCurvesToBSplineCurve* p0) { }
    internal static void Convert_CompBezierCurvesToBSplineCurve_Poles(global::Convert_CompBezierCurvesToBSplineCurve* p0, global::PntArrayNative* p1) { }
    internal static int Convert_CompPolynomialToPoles_Degree(global::Convert_CompPolynomialToPoles* p0) { return default; }
    internal static void Convert_CompPolynomialToPoles_Destroy(global::Convert_CompPolynomialToPoles* p0) { }
    internal static bool Convert_CompPolynomialToPoles_IsDone(global::Convert_CompPolynomialToPoles* p0) { return default; }
    internal static int Convert_CompPolynomialToPoles_NbKnots(global::Convert_CompPolynomialToPoles* p0) { return default; }
    internal static int Convert_CompPolynomialToPoles_NbPoles(global::Convert_CompPolynomialToPoles* p0) { return default; }
    internal static int Convert_ConicToBSplineCurve_Degree(global::Convert_ConicToBSplineCurve* p0) { return default; }
    internal static void Convert_ConicToBSplineCurve_Destroy(global::Convert_ConicToBSplineCurve* p0) { }
    internal static bool Convert_ConicToBSplineCurve_IsPeriodic(global::Convert_ConicToBSplineCurve* p0) { return default; }
    internal static double Convert_ConicToBSplineCurve_Knot(global::Convert_ConicToBSplineCurve* p0, int p1) { return default; }
    internal static int Convert_ConicToBSplineCurve_Multiplicity(global::Convert_ConicToBSplineCurve* p0, int p1) { return default; }
    internal static int Convert_ConicToBSplineCurve_NbKnots(global::Convert_ConicToBSplineCurve* p0) { return default; }
    internal static int Convert_ConicToBSplineCurve_NbPoles(global::Convert_ConicToBSplineCurve* p0) { return default; }
    internal static double Convert_ConicToBSplineCurve_Weight(global::Convert_ConicToBSplineCurve* p0, int p1) { return default; }
    internal static void Convert_ElementarySurfaceToBSplineSurface_Destroy(global::Convert_ElementarySurfaceToBSplineSurface* p0) { }
    internal static bool Convert_ElementarySurfaceToBSplineSurface_IsUPeriodic(global::Convert_ElementarySurfaceToBSplineSurface* p0) { return default; }
    internal static bool Convert_ElementarySurfaceToBSplineSurface_IsVPeriodic(global::Convert_ElementarySurfaceToBSplineSurface* p0) { return default; }
    internal static int Convert_ElementarySurfaceToBSplineSurface_NbUKnots(global::Convert_ElementarySurfaceToBSplineSurface* p0) { return default; }
    internal static int Convert_ElementarySurfaceToBSplineSurface_NbUPoles(global::Convert_ElementarySurfaceToBSplineSurface* p0) { return default; }
    internal static int Convert_ElementarySurfaceToBSplineSurface_NbVKnots(global::Convert_ElementarySurfaceToBSplineSurface* p0) { return default; }
    internal static int Convert_ElementarySurfaceToBSplineSurface_NbVPoles(global::Convert_ElementarySurfaceToBSplineSurface* p0) { return default; }
    internal static int Convert_ElementarySurfaceToBSplineSurface_UDegree(global::Convert_ElementarySurfaceToBSplineSurface* p0) { return default; }
    internal static double Convert_ElementarySurfaceToBSplineSurface_UKnot(global::Convert_ElementarySurfaceToBSplineSurface* p0, int p1) { return default; }
    internal static int Convert_ElementarySurfaceToBSplineSurface_UMultiplicity(global::Convert_ElementarySurfaceToBSplineSurface* p0, int p1) { return default; }
    internal static int Convert_ElementarySurfaceToBSplineSurface_VDegree(global::Convert_ElementarySurfaceToBSplineSurface* p0) { return default; }
    internal static double Convert_ElementarySurfaceToBSplineSurface_VKnot(global::Convert_ElementarySurfaceToBSplineSurface* p0, int p1) { return default; }
    internal static int Convert_ElementarySurfaceToBSplineSurface_VMultiplicity(global::Convert_ElementarySurfaceToBSplineSurface* p0, int p1) { return default; }
    internal static double Convert_ElementarySurfaceToBSplineSurface_Weight(global::Convert_ElementarySurfaceToBSplineSurface* p0, int p1, int p2) { return default; }
    internal static void Convert_GridPolynomialToPoles_Destroy(global::Convert_GridPolynomialToPoles* p0) { }
    internal static void CopyAsciiString(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1) { }
    internal static global::Dir2dArrayNative* CopyDir2dEntryFrom(global::Dir2dArrayNative* p0, global::Dir2dArrayNative* p1) { return (global::Dir2dArrayNative*)p0; }
    internal static global::Lin2dArrayNative* CopyLin2dEntryFrom(global::Lin2dArrayNative* p0, global::Lin2dArrayNative* p1) { return (global::Lin2dArrayNative*)p0; }
    internal static void CopySequenceAllocator(global::NativeSequenceOfDir* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static global::NativeBSplineSequence* CopySequenceCore(global::NativeBSplineSequence* p0, global::NativeBSplineSequence* p1) { return (global::NativeBSplineSequence*)p0; }
    internal static void Copy_(void* p0, void* p1) { }
    internal static int CountStepMissingDisplayFaces(global::TopoDS_Shape* p0) { return default; }
    internal static global::opencascade.MemoryHandle* CreateCurveArrayHandleCore() { return OcctKernel.New<global::opencascade.MemoryHandle>(); }
    internal static global::StepTransferPreparation* CreateStepTransferPreparation() { return OcctKernel.New<global::StepTransferPreparation>(); }
    internal static global::opencascade.MemoryHandle* CreateSurfArrayHandleCore() { return OcctKernel.New<global::opencascade.MemoryHandle>(); }
    internal static global::opencascade.MemoryHandle* CreateUndefinedDerivativeCore() { return OcctKernel.New<global::opencascade.MemoryHandle>(); }
    internal static global::opencascade.MemoryHandle* CreateUndefinedValueCore() { return OcctKernel.New<global::opencascade.MemoryHandle>(); }
    internal static void CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativePointOnSurfArray2Handle* p1) { }
    internal static int DataMapAdd(global::NativeOrientedShapeDataMap* p0, global::TopoDS_Shape* p1, global::NativeShapeList2* p2) { return default; }
    internal static global::NativeOrientedShapeDataMap* DataMapAssign(global::NativeOrientedShapeDataMap* p0, global::NativeOrientedShapeDataMap* p1) { return p0; }
    internal static global::NativeOrientedShapeDataMap* DataMapConstruct(global::NativeOrientedShapeDataMap* p0) { return p0; }
    internal static void DataMapDelete(void* p0) { OcctKernel.Free(p0); }
    internal static void DataMapReSize(global::NativeOrientedShapeDataMap* p0, int p1) { }
    internal static void DataMapRemoveFromIndex(global::NativeOrientedShapeDataMap* p0, int p1) { }
    internal static void DataMapRemoveKey(global::NativeOrientedShapeDataMap* p0, global::TopoDS_Shape* p1) { }
    internal static void DataMapRemoveLast(global::NativeOrientedShapeDataMap* p0) { }
    internal static void DataMapSubstitute(global::NativeOrientedShapeDataMap* p0, int p1, global::TopoDS_Shape* p2, global::NativeShapeList2* p3) { }
    internal static void DataMapSwap(global::NativeOrientedShapeDataMap* p0, int p1, int p2) { }
    internal static void Delete(void* p0) { }
    internal static void Delete(void* p0, uint p1) { }
    internal static void DeleteArray2OfPnt2dStorage(global::NativeArray2OfPnt2d* p0) { }
    internal static void DeleteArray2OfVec2dStorage(global::NativeArray2OfVec2d* p0) { }
    internal static void DeleteArray2OfVecStorage(global::NativeArray2OfVec* p0) { }
    internal static void DeleteArray2OfXY(global::NativeArray2OfXY* p0) { }
    internal static void DeleteArray2OfXYZ(global::NativeArray2OfXYZ* p0) { }
    internal static void DeleteCirc2dArray(global::NativeCirc2dHArray2* p0) { }
    internal static void DeleteDirArray(global::NativeDirHArray2* p0) { }
    internal static void DeleteInstance() { }
    internal static void DeleteNative(void* p0) { }
    internal static void DeleteNativeBody(void* p0) { }
    internal static void DestroyCurveHandle(global::opencascade.CurveHandleStorage* p0) { }
    internal static void DestroyExtCS(global::Extrema_ExtCS* p0) { }
    internal static void DestroyExtSS(global::Extrema_ExtSS* p0) { }
    internal static void DestroyExtremaCurveCurve(global::GeomAPI_ExtremaCurveCurve* p0) { }
    internal static void DestroyGeomIntSS(global::GeomInt_IntSS* p0) { }
    internal static void DestroyIntCS(global::GeomAPI_IntCS* p0) { }
    internal static void DestroyInterpolate(global::GeomAPI_Interpolate* p0) { }
    internal static void DestroyLocationSet(global::NativeBase* p0) { }
    internal static void DestroyPackedMapOfInteger(global::TColStd_PackedMapOfInteger* p0) { }
    internal static void DestroyQuadricData(global::NativeQuadricData* p0) { }
    internal static void DestroySurfaceHandle(global::opencascade.SurfaceHandle* p0) { }
    internal static void Destroy_1(global::Bnd_BoundSortBox* p0) { }
    internal static void Destruct(global::Bnd_BoundSortBox* p0) { }
    internal static void DisplayMeshSnapshot_Result_DisplayMeshSnapshot_Result(global::DisplayMeshSnapshot_Result* p0) { }
    internal static void Dump(global::Bnd_BoundSortBox* p0) { }
    internal static void EdgeProjAuxCompute(global::ShapeFix_EdgeProjAux* p0, double p1) { }
    internal static double EdgeProjAuxFirstParam(global::ShapeFix_EdgeProjAux* p0) { return default; }
    internal static void EdgeProjAuxInit(global::ShapeFix_EdgeProjAux* p0, global::TopoDS_Face* p1, global::TopoDS_Edge* p2) { }
    internal static bool EdgeProjAuxIsFirstDone(global::ShapeFix_EdgeProjAux* p0) { return default; }
    internal static bool EdgeProjAuxIsLastDone(global::ShapeFix_EdgeProjAux* p0) { return default; }
    internal static double EdgeProjAuxLastParam(global::ShapeFix_EdgeProjAux* p0) { return default; }
    internal static bool EndsWith_(void* p0, void* p1) { return default; }
    internal static void Enlarge(global::Bnd_B2d* p0, double p1) { }
    internal static void Enlarge_1(global::Bnd_B2f* p0, double p1) { }
    internal static void Enlarge_2(global::Bnd_B3d* p0, double p1) { }
    internal static void Enlarge_3(global::Bnd_B3f* p0, double p1) { }
    internal static void Exchange(void* p0, void* p1) { }
    internal static void ExchangeBaseMap(global::NCollection_BaseMap* p0, global::NCollection_BaseMap* p1) { }
    internal static void ExchangeInSequence(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void ExchangeMaps(global::NCollection_BaseMap* p0, global::NCollection_BaseMap* p1) { }
    internal static void ExchangeSequence(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void ExploreLevelDown(void* p0) { }
    internal static bool ExtCCIsParallel(global::Extrema_ExtCC* p0) { return default; }
    internal static bool ExtCSIsParallel(global::Extrema_ExtCS* p0) { return default; }
    internal static bool ExtSSIsParallel(global::Extrema_ExtSS* p0) { return default; }
    internal static void ExtStringSequence_Append(global::TELVIBEX.Occt.NativeExtStringSequence* p0, void* p1) { }
    internal static global::TCollection_ExtendedString* ExtStringSequence_ChangeFirst(global::TELVIBEX.Occt.NativeExtStringSequence* p0) { return (global::TCollection_ExtendedString*)OcctKernel.Allocate(256); }
    internal static global::TCollection_ExtendedString* ExtStringSequence_ChangeLast(global::TELVIBEX.Occt.NativeExtStringSequence* p0) { return (global::TCollection_ExtendedString*)OcctKernel.Allocate(256); }
    internal static global::TCollection_ExtendedString* ExtStringSequence_ChangeValue(global::TELVIBEX.Occt.NativeExtStringSequence* p0, int p1) { return (global::TCollection_ExtendedString*)OcctKernel.Allocate(256); }
    internal static void ExtStringSequence_Clear(global::TELVIBEX.Occt.NativeExtStringSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void ExtStringSequence_InsertAfter(global::TELVIBEX.Occt.NativeExtStringSequence* p0, global::TELVIBEX.Occt.NativeExtStringSequence.Iterator* p1, global::TCollection_ExtendedString* p2) { }
    internal static void ExtStringSequence_InsertAfter(global::TELVIBEX.Occt.NativeExtStringSequence* p0, int p1, global::TCollection_ExtendedString* p2) { }
    internal static void ExtStringSequence_Prepend(global::TELVIBEX.Occt.NativeExtStringSequence* p0, global::TCollection_ExtendedString* p1) { }
    internal static void ExtendedStringArrayResize(global::ExtendedStringArrayData* p0, int p1, int p2, bool p3) { }
    internal static void ExtendedStringArraySetValue(global::ExtendedStringArrayData* p0, int p1, global::TCollection_ExtendedString* p2) { }
    internal static global::TCollection_ExtendedString* ExtendedStringArrayValue(global::ExtendedStringArrayData* p0, int p1) { return OcctKernel.New<global::TCollection_ExtendedString>(); }
    internal static global::TCollection_ExtendedString* ExtendedString_Construct(global::TCollection_ExtendedString* p0) { return (global::TCollection_ExtendedString*)p0; }
    internal static double ExtremaCurveCurveDistance(global::GeomAPI_ExtremaCurveCurve* p0, int p1) { return default; }
    internal static double ExtremaCurveCurveLowerDistance(global::GeomAPI_ExtremaCurveCurve* p0) { return default; }
    internal static int ExtremaCurveCurveNbExtrema(global::GeomAPI_ExtremaCurveCurve* p0) { return default; }
    internal static double ExtremaCurveCurveTotalLowerDistance(global::GeomAPI_ExtremaCurveCurve* p0) { return default; }
    internal static double ExtremaCurveSurfaceDistance(global::GeomAPI_ExtremaCurveSurface* p0, int p1) { return default; }
    internal static double ExtremaCurveSurfaceLowerDistance(global::GeomAPI_ExtremaCurveSurface* p0) { return default; }
    internal static int ExtremaCurveSurfaceNbExtrema(global::GeomAPI_ExtremaCurveSurface* p0) { return default; }
    internal static double ExtremaSurfaceSurfaceDistance(global::GeomAPI_ExtremaSurfaceSurface* p0, int p1) { return default; }
    internal static double ExtremaSurfaceSurfaceLowerDistance(global::GeomAPI_ExtremaSurfaceSurface* p0) { return default; }
    internal static int ExtremaSurfaceSurfaceNbExtrema(global::GeomAPI_ExtremaSurfaceSurface* p0) { return default; }
    internal static void Extrema_ELPCOfLocateExtPC2d_Destruct(global::Extrema_ELPCOfLocateExtPC2d* p0) { }
    internal static void Extrema_ELPCOfLocateExtPC2d_Initialize(global::Extrema_ELPCOfLocateExtPC2d* p0, global::Adaptor2d_Curve2d* p1, double p2, double p3, double p4) { }
    internal static bool Extrema_ELPCOfLocateExtPC2d_IsDone(global::Extrema_ELPCOfLocateExtPC2d* p0) { return default; }
    internal static bool Extrema_ELPCOfLocateExtPC2d_IsMin(global::Extrema_ELPCOfLocateExtPC2d* p0, int p1) { return default; }
    internal static int Extrema_ELPCOfLocateExtPC2d_NbExt(global::Extrema_ELPCOfLocateExtPC2d* p0) { return default; }
    internal static double Extrema_ELPCOfLocateExtPC2d_SquareDistance(global::Extrema_ELPCOfLocateExtPC2d* p0, int p1) { return default; }
    internal static void Extrema_EPCOfExtPC2d_Initialize(global::Extrema_EPCOfExtPC2d* p0, global::Adaptor2d_Curve2d* p1) { }
    internal static void Extrema_EPCOfExtPC2d_Initialize(global::Extrema_EPCOfExtPC2d* p0, global::Adaptor2d_Curve2d* p1, int p2, double p3, double p4) { }
    internal static void Extrema_EPCOfExtPC2d_Initialize(global::Extrema_EPCOfExtPC2d* p0, global::Adaptor2d_Curve2d* p1, int p2, double p3, double p4, double p5, double p6) { }
    internal static void Extrema_EPCOfExtPC2d_Initialize(global::Extrema_EPCOfExtPC2d* p0, int p1, double p2, double p3, double p4, double p5) { }
    internal static bool Extrema_EPCOfExtPC2d_IsDone(global::Extrema_EPCOfExtPC2d* p0) { return default; }
    internal static bool Extrema_EPCOfExtPC2d_IsMin(global::Extrema_EPCOfExtPC2d* p0, int p1) { return default; }
    internal static int Extrema_EPCOfExtPC2d_NbExt(global::Extrema_EPCOfExtPC2d* p0) { return default; }
    internal static double Extrema_EPCOfExtPC2d_SquareDistance(global::Extrema_EPCOfExtPC2d* p0, int p1) { return default; }
    internal static void Extrema_EPCOfExtPC_Initialize(global::Extrema_EPCOfExtPC* p0, global::Adaptor3d_Curve* p1) { }
    internal static void Extrema_EPCOfExtPC_Initialize(global::Extrema_EPCOfExtPC* p0, global::Adaptor3d_Curve* p1, int p2, double p3, double p4) { }
    internal static void Extrema_EPCOfExtPC_Initialize(global::Extrema_EPCOfExtPC* p0, global::Adaptor3d_Curve* p1, int p2, double p3, double p4, double p5, double p6) { }
    internal static void Extrema_EPCOfExtPC_Initialize(global::Extrema_EPCOfExtPC* p0, int p1, double p2, double p3, double p4, double p5) { }
    internal static bool Extrema_EPCOfExtPC_IsDone(global::Extrema_EPCOfExtPC* p0) { return default; }
    internal static bool Extrema_EPCOfExtPC_IsMin(global::Extrema_EPCOfExtPC* p0, int p1) { return default; }
    internal static int Extrema_EPCOfExtPC_NbExt(global::Extrema_EPCOfExtPC* p0) { return default; }
    internal static double Extrema_EPCOfExtPC_SquareDistance(global::Extrema_EPCOfExtPC* p0, int p1) { return default; }
    internal static bool Extrema_ExtCC_GetSingleSolutionFlag(global::Extrema_ExtCC* p0) { return default; }
    internal static void Extrema_ExtCC_Initialize(global::Extrema_ExtCC* p0, global::Adaptor3d_Curve* p1, global::Adaptor3d_Curve* p2, double p3, double p4) { }
    internal static void Extrema_ExtCC_Initialize(global::Extrema_ExtCC* p0, global::Adaptor3d_Curve* p1, global::Adaptor3d_Curve* p2, double p3, double p4, double p5, double p6, double p7, double p8) { }
    internal static bool Extrema_ExtCC_IsDone(global::Extrema_ExtCC* p0) { return default; }
    internal static bool Extrema_ExtCC_IsParallel(global::Extrema_ExtCC* p0) { return default; }
    internal static int Extrema_ExtCC_NbExt(global::Extrema_ExtCC* p0) { return default; }
    internal static void Extrema_ExtCC_Perform(global::Extrema_ExtCC* p0) { }
    internal static void Extrema_ExtCC_Points(global::Extrema_ExtCC* p0, int p1, global::Extrema_POnCurv* p2, global::Extrema_POnCurv* p3) { }
    internal static void Extrema_ExtCC_ScalarDeletingDestructor(global::Extrema_ExtCC* p0, uint p1) { }
    internal static void Extrema_ExtCC_SetCurve(global::Extrema_ExtCC* p0, int p1, global::Adaptor3d_Curve* p2) { }
    internal static void Extrema_ExtCC_SetCurve(global::Extrema_ExtCC* p0, int p1, global::Adaptor3d_Curve* p2, double p3, double p4) { }
    internal static void Extrema_ExtCC_SetRange(global::Extrema_ExtCC* p0, int p1, double p2, double p3) { }
    internal static void Extrema_ExtCC_SetSingleSolutionFlag(global::Extrema_ExtCC* p0, bool p1) { }
    internal static void Extrema_ExtCC_SetTolerance(global::Extrema_ExtCC* p0, int p1, double p2) { }
    internal static double Extrema_ExtCC_SquareDistance(global::Extrema_ExtCC* p0, int p1) { return default; }
    internal static bool Extrema_ExtElC2d_IsDone(global::Extrema_ExtElC2d* p0) { return default; }
    internal static bool Extrema_ExtElC2d_IsParallel(global::Extrema_ExtElC2d* p0) { return default; }
    internal static int Extrema_ExtElC2d_NbExt(global::Extrema_ExtElC2d* p0) { return default; }
    internal static void Extrema_ExtElC2d_Points(global::Extrema_ExtElC2d* p0, int p1, global::Extrema_POnCurv2d* p2, global::Extrema_POnCurv2d* p3) { }
    internal static double Extrema_ExtElC2d_SquareDistance(global::Extrema_ExtElC2d* p0, int p1) { return default; }
    internal static bool Extrema_ExtElC_IsDone(global::Extrema_ExtElC* p0) { return default; }
    internal static bool Extrema_ExtElC_IsParallel(global::Extrema_ExtElC* p0) { return default; }
    internal static int Extrema_ExtElC_NbExt(global::Extrema_ExtElC* p0) { return default; }
    internal static void Extrema_ExtElC_Points(global::Extrema_ExtElC* p0, int p1, global::Extrema_POnCurv* p2, global::Extrema_POnCurv* p3) { }
    internal static double Extrema_ExtElC_SquareDistance(global::Extrema_ExtElC* p0, int p1) { return default; }
    internal static void Extrema_PCFOfEPCOfExtPC2d_Destruct(global::Extrema_PCFOfEPCOfExtPC2d* p0) { }
    internal static void Extrema_PCFOfEPCOfExtPC_Destruct(global::Extrema_PCFOfEPCOfExtPC* p0) { }
    internal static global::BRepFill_FaceAndOrder* FaceAndOrderConstruct(global::BRepFill_FaceAndOrder* p0) { return (global::BRepFill_FaceAndOrder*)p0; }
    internal static double* FindFromIndex(global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeReal.__Internal* p0, int p1) { return OcctKernel.New<double>(); }
    internal static double* FindFromKey(global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeReal.__Internal* p0, global::TopoDS_Shape* p1) { return OcctKernel.New<double>(); }
    internal static double* FindShapeRealMap(global::NativeShapeRealMap* p0, global::TopoDS_Shape* p1) { return OcctKernel.New<double>(); }
    internal static int FirstLocationInSet_(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1, int p2, int p3) { return default; }
    internal static int FirstLocationNotInSet_(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1, int p2, int p3) { return default; }
    internal static void Free(void* p0) { OcctKernel.Free(p0); }
    internal static void FreeBoolArray2(global::NativeArray2BoolLayout* p0) { }
    internal static void FreeCharArray2(global::NativeArray2CharLayout* p0) { }
    internal static void FreeIntArray2(global::NativeIntArray* p0) { }
    internal static void FreeMemory(void* p0) { OcctKernel.Free(p0); }
    internal static void FreeNative(void* p0) { }
    internal static void Geom2dAdaptor_Curve_Reset(global::Geom2dAdaptor_Curve* p0) { }
    internal static void* Geom2dAdaptor_Curve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* GeomAdaptor_Curve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* GeomAdaptor_Surface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void Geom_Axis1Placement_Reverse_(global::Geom_Axis1Placement* p0) { }
    internal static void* Geom_Axis1Placement_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_Axis2Placement_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_AxisPlacement_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_BSplineCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_BSplineSurface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void Geom_BezierCurve_Increase_(global::Geom_BezierCurve* p0, int p1) { }
    internal static int Geom_BezierCurve_MaxDegree_() { return default; }
    internal static void Geom_BezierCurve_Poles_(global::Geom_BezierCurve* p0, global::PntArrayNative* p1) { }
    internal static void Geom_BezierCurve_RemovePole_(global::Geom_BezierCurve* p0, int p1) { }
    internal static void Geom_BezierCurve_SetWeight_(global::Geom_BezierCurve* p0, int p1, double p2) { }
    internal static void* Geom_BezierCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeRealArray* Geom_BezierCurve_Weights_(global::Geom_BezierCurve* p0) { return OcctKernel.New<global::NativeRealArray>(); }
    internal static global::NativeRealArray* Geom_BezierCurve_Weights_(global::Geom_BezierCurve* p0, global::NativeRealArrayHandle* p1) { return OcctKernel.New<global::NativeRealArray>(); }
    internal static void Geom_BezierSurface_ExchangeUV_(global::Geom_BezierSurface* p0) { }
    internal static void Geom_BezierSurface_Increase_(global::Geom_BezierSurface* p0, int p1, int p2) { }
    internal static void Geom_BezierSurface_InsertPoleColAfter_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2) { }
    internal static void Geom_BezierSurface_InsertPoleColAfter_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static void Geom_BezierSurface_InsertPoleColBefore_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2) { }
    internal static void Geom_BezierSurface_InsertPoleColBefore_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static void Geom_BezierSurface_InsertPoleRowAfter_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2) { }
    internal static void Geom_BezierSurface_InsertPoleRowAfter_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static void Geom_BezierSurface_InsertPoleRowBefore_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2) { }
    internal static void Geom_BezierSurface_InsertPoleRowBefore_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static bool Geom_BezierSurface_IsURational_(global::Geom_BezierSurface* p0) { return default; }
    internal static bool Geom_BezierSurface_IsVRational_(global::Geom_BezierSurface* p0) { return default; }
    internal static int Geom_BezierSurface_MaxDegree_() { return default; }
    internal static int Geom_BezierSurface_NbUPoles_(global::Geom_BezierSurface* p0) { return default; }
    internal static int Geom_BezierSurface_NbVPoles_(global::Geom_BezierSurface* p0) { return default; }
    internal static void Geom_BezierSurface_Poles_(global::Geom_BezierSurface* p0, global::PntArrayNative2* p1) { }
    internal static void Geom_BezierSurface_RemovePoleCol_(global::Geom_BezierSurface* p0, int p1) { }
    internal static void Geom_BezierSurface_RemovePoleRow_(global::Geom_BezierSurface* p0, int p1) { }
    internal static void Geom_BezierSurface_Segment_(global::Geom_BezierSurface* p0, double p1, double p2, double p3, double p4) { }
    internal static void Geom_BezierSurface_SetPoleCol_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2) { }
    internal static void Geom_BezierSurface_SetPoleCol_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static void Geom_BezierSurface_SetPoleRow_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2) { }
    internal static void Geom_BezierSurface_SetPoleRow_(global::Geom_BezierSurface* p0, int p1, global::PntArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static void Geom_BezierSurface_SetWeightCol_(global::Geom_BezierSurface* p0, int p1, global::NativeRealArrayHandle* p2) { }
    internal static void Geom_BezierSurface_SetWeightRow_(global::Geom_BezierSurface* p0, int p1, global::NativeRealArrayHandle* p2) { }
    internal static void Geom_BezierSurface_SetWeight_(global::Geom_BezierSurface* p0, int p1, int p2, double p3) { }
    internal static void* Geom_BezierSurface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static int Geom_BezierSurface_UDegree_(global::Geom_BezierSurface* p0) { return default; }
    internal static int Geom_BezierSurface_VDegree_(global::Geom_BezierSurface* p0) { return default; }
    internal static double Geom_BezierSurface_Weight_(global::Geom_BezierSurface* p0, int p1, int p2) { return default; }
    internal static global::NativeArray2OfReal* Geom_BezierSurface_Weights_(global::Geom_BezierSurface* p0) { return OcctKernel.New<global::NativeArray2OfReal>(); }
    internal static global::NativeArray2OfReal* Geom_BezierSurface_Weights_(global::Geom_BezierSurface* p0, void* p1) { return OcctKernel.New<global::NativeArray2OfReal>(); }
    internal static void* Geom_BoundedCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_BoundedSurface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_Conic_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_Curve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_ElementarySurface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_Line_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_OffsetCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_OffsetSurface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_Point_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_RectangularTrimmedSurface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_Surface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_SweptSurface_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_TrimmedCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Geom_Vector_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static uint GetLastError() { return default; }
    internal static void* GetModuleHandleW(ushort* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static double GetTrsfValue(global::gp_Trsf* p0, int p1, int p2) { return default; }
    internal static void GetTrsfValues(global::gp_Trsf* p0, double* p1, double* p2, double* p3) { }
    internal static int GetWireCountOrZero(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static void Graphic3d_BSDF_Normalize(global::Graphic3d_BSDF* p0) { }
    internal static void Graphic3d_BufferRange_Unite(global::Graphic3d_BufferRange* p0, global::Graphic3d_BufferRange* p1) { }
    internal static void* Graphic3d_GroupDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeMap* Graphic3d_IndexedMapOfStructure_Ctor(global::NativeMap* p0) { return p0; }
    internal static global::NativeMap* Graphic3d_IndexedMapOfStructure_OperatorEqual(global::NativeMap* p0, global::NativeMap* p1) { return (global::NativeMap*)p0; }
    internal static void Graphic3d_IndexedMapOfStructure_ReSize(global::NativeMap* p0, int p1) { }
    internal static global::NativeViewIndexedMap* Graphic3d_IndexedMapOfView_Ctor(global::NativeViewIndexedMap* p0) { return p0; }
    internal static global::NativeViewIndexedMap* Graphic3d_IndexedMapOfView_OperatorEqual(global::NativeViewIndexedMap* p0, global::NativeViewIndexedMap* p1) { return (global::NativeViewIndexedMap*)p0; }
    internal static void Graphic3d_IndexedMapOfView_ReSize(global::NativeViewIndexedMap* p0, int p1) { }
    internal static global::UnmanagedObjectMap* Graphic3d_MapOfObject_Ctor(global::UnmanagedObjectMap* p0) { return p0; }
    internal static global::UnmanagedObjectMap* Graphic3d_MapOfObject_OperatorEqual(global::UnmanagedObjectMap* p0, global::UnmanagedObjectMap* p1) { return (global::UnmanagedObjectMap*)p0; }
    internal static void Graphic3d_MapOfObject_ReSize(global::UnmanagedObjectMap* p0, int p1) { }
    internal static bool Graphic3d_MarkerImage_IsColoredImage(global::Standard_Transient* p0) { return default; }
    internal static void Graphic3d_MaterialAspect_IncreaseShine(global::Graphic3d_MaterialAspect* p0, float p1) { }
    internal static bool Graphic3d_MaterialAspect_IsEqual(global::Graphic3d_MaterialAspect* p0, global::Graphic3d_MaterialAspect* p1) { return default; }
    internal static char* Graphic3d_MaterialAspect_MaterialName_0(int p0) { return OcctKernel.New<char>(); }
    internal static global::TELVIBEX.Occt.Graphic3d_TypeOfMaterial Graphic3d_MaterialAspect_MaterialType_0(int p0) { return default; }
    internal static bool Graphic3d_MaterialAspect_ReflectionMode(global::Graphic3d_MaterialAspect* p0, global::Graphic3d_TypeOfReflection p1) { return default; }
    internal static void Graphic3d_MaterialAspect_Reset_0(global::Graphic3d_MaterialAspect* p0, global::Graphic3d_NameOfMaterial p1) { }
    internal static void Graphic3d_MaterialAspect_SetAmbientColor(global::Graphic3d_MaterialAspect* p0, global::Quantity_Color* p1) { }
    internal static void Graphic3d_MaterialAspect_SetColor_1(global::Graphic3d_MaterialAspect* p0, global::Quantity_Color* p1) { }
    internal static void Graphic3d_MaterialAspect_SetDiffuseColor(global::Graphic3d_MaterialAspect* p0, global::Quantity_Color* p1) { }
    internal static void Graphic3d_MaterialAspect_SetEmissiveColor(global::Graphic3d_MaterialAspect* p0, global::Quantity_Color* p1) { }
    internal static void Graphic3d_MaterialAspect_SetMaterialType(global::Graphic3d_MaterialAspect* p0, global::Graphic3d_TypeOfMaterial p1) { }
    internal static void Graphic3d_MaterialAspect_SetReflectionModeOff(global::Graphic3d_MaterialAspect* p0, global::Graphic3d_TypeOfReflection p1) { }
    internal static void Graphic3d_MaterialAspect_SetRefractionIndex(global::Graphic3d_MaterialAspect* p0, float p1) { }
    internal static void Graphic3d_MaterialAspect_SetShininess_0(global::Graphic3d_MaterialAspect* p0, float p1) { }
    internal static void Graphic3d_MaterialAspect_SetSpecularColor(global::Graphic3d_MaterialAspect* p0, global::Quantity_Color* p1) { }
    internal static void Graphic3d_MaterialAspect_SetTransparency(global::Graphic3d_MaterialAspect* p0, float p1) { }
    internal static void* Graphic3d_MaterialDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static float Graphic3d_PBRMaterial_RoughnessFromSpecular(global::Quantity_Color* p0, double p1) { return default; }
    internal static float Graphic3d_PBRMaterial_Roughness_0(float p0) { return default; }
    internal static void Graphic3d_PBRMaterial_SetAlpha(global::Graphic3d_PBRMaterial* p0, float p1) { }
    internal static void Graphic3d_PBRMaterial_SetBSDF(global::Graphic3d_PBRMaterial* p0, global::Graphic3d_BSDF* p1) { }
    internal static void Graphic3d_PBRMaterial_SetColor_0(global::Graphic3d_PBRMaterial* p0, global::Quantity_ColorRGBA* p1) { }
    internal static void Graphic3d_PBRMaterial_SetColor_1(global::Graphic3d_PBRMaterial* p0, global::Quantity_Color* p1) { }
    internal static void Graphic3d_PBRMaterial_SetEmission(global::Graphic3d_PBRMaterial* p0, global::NativeVec3fData* p1) { }
    internal static void Graphic3d_PBRMaterial_SetIOR(global::Graphic3d_PBRMaterial* p0, float p1) { }
    internal static void Graphic3d_PBRMaterial_SetMetallic(global::Graphic3d_PBRMaterial* p0, float p1) { }
    internal static void Graphic3d_PBRMaterial_SetRoughness(global::Graphic3d_PBRMaterial* p0, float p1) { }
    internal static float Graphic3d_PBRMaterial_SpecIBLMapSamplesFactor(float p0, float p1) { return default; }
    internal static void* Graphic3d_PriorityDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Graphic3d_StructureDefinitionError_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void HExtSequence_Append(global::TELVIBEX.Occt.NativeHExtSequence* p0, global::TELVIBEX.Occt.NativeHExtSequence* p1) { }
    internal static void HExtSequence_Clear(global::TELVIBEX.Occt.NativeHExtSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static bool HasCommonGen(global::IntAna_QuadQuadGeo* p0) { return default; }
    internal static bool HasCompleteTriangulation(global::TopoDS_Shape* p0) { return default; }
    internal static bool HasNextCurve(global::IntAna_IntQuadQuad* p0, int p1) { return default; }
    internal static bool HasPreviousCurve(global::IntAna_IntQuadQuad* p0, int p1) { return default; }
    internal static ulong HashCode_(void* p0) { return default; }
    internal static bool IdenticalElements(global::IntAna_IntQuadQuad* p0) { return default; }
    internal static int Image_Diff_Compare(global::Image_Diff* p0) { return default; }
    internal static bool Image_Diff_Init(global::Image_Diff* p0, global::TCollection_AsciiString* p1, global::TCollection_AsciiString* p2, bool p3) { return default; }
    internal static bool Image_Diff_SaveDiffImage(global::Image_Diff* p0, void* p1) { return default; }
    internal static void Image_VideoRecorder_Close(global::Image_VideoRecorder* p0) { }
    internal static bool Image_VideoRecorder_PushFrame(global::Image_VideoRecorder* p0, bool p1) { return default; }
    internal static void InitCurv2dPoint(global::Extrema_POnCurv2d* p0) { }
    internal static void InitCurvPoint(global::Extrema_POnCurv* p0) { }
    internal static void Initialize_2(global::Bnd_BoundSortBox* p0, global::Bnd_Box* p1, int p2) { }
    internal static void InsertAfterInSequence(global::NativeShapeSequence* p0, global::NativeShapeSequence.Iterator* p1, global::TopoDS_Shape* p2) { }
    internal static void InsertAfterInSequence(global::NativeShapeSequence* p0, int p1, global::TopoDS_Shape* p2) { }
    internal static void InsertAfter_(global::TCollection_AsciiString* p0, int p1, global::TCollection_AsciiString* p2) { }
    internal static void InsertAtEndOrReallocate(global::std.aws* p0, global::Bnd_Range* p1) { }
    internal static void InsertBaseSequence(global::NCollection_BaseSequence* p0, int p1, global::NCollection_BaseSequence* p2) { }
    internal static void InsertBefore_(global::TCollection_AsciiString* p0, int p1, global::TCollection_AsciiString* p2) { }
    internal static void InsertItemAfter(global::NativeBSplineSequence* p0, int p1, global::opencascade.SharedHandle* p2) { }
    internal static void InsertPOnCurv(global::NativeDoubleArray* p0, global::NativeDoubleArray.Iterator* p1, global::Extrema_POnCurv* p2) { }
    internal static void InsertPOnCurv(global::NativeDoubleArray* p0, int p1, global::Extrema_POnCurv* p2) { }
    internal static void InsertPOnCurv2d(global::NativeSequence2d* p0, global::NativeSequence2d.Iterator* p1, global::Extrema_POnCurv2d* p2) { }
    internal static void InsertPOnCurv2d(global::NativeSequence2d* p0, int p1, global::Extrema_POnCurv2d* p2) { }
    internal static void Insert_(global::TCollection_AsciiString* p0, int p1, global::TCollection_AsciiString* p2) { }
    internal static void Insert_(global::TCollection_AsciiString* p0, int p1, sbyte p2) { }
    internal static void Insert_(global::TCollection_ExtendedString* p0, int p1, global::TCollection_ExtendedString* p2) { }
    internal static bool IntAnaCurveIsConstant(global::IntAna_Curve* p0) { return default; }
    internal static bool IntAnaCurveIsFirstOpen(global::IntAna_Curve* p0) { return default; }
    internal static bool IntAnaCurveIsLastOpen(global::IntAna_Curve* p0) { return default; }
    internal static bool IntAnaCurveIsOpen(global::IntAna_Curve* p0) { return default; }
    internal static void IntAnaCurveSetConeQuadValues(global::IntAna_Curve* p0, global::gp_Cone* p1, double p2, double p3, double p4, double p5, double p6, double p7, double p8, double p9, double p10, double p11, double p12, double p13, double p14, bool p15, bool p16) { }
    internal static void IntAnaCurveSetCylinderQuadValues(global::IntAna_Curve* p0, global::gp_Cylinder* p1, double p2, double p3, double p4, double p5, double p6, double p7, double p8, double p9, double p10, double p11, double p12, double p13, double p14, bool p15, bool p16) { }
    internal static void IntAnaCurveSetDomain(global::IntAna_Curve* p0, double p1, double p2) { }
    internal static void IntAnaCurveSetIsFirstOpen(global::IntAna_Curve* p0, bool p1) { }
    internal static void IntAnaCurveSetIsLastOpen(global::IntAna_Curve* p0, bool p1) { }
    internal static int* IntArrayChangeValue(global::IntegerArrayData* p0, uint p1) { return OcctKernel.New<int>(); }
    internal static int* IntArrayValue(global::IntegerArrayData* p0, uint p1) { return OcctKernel.New<int>(); }
    internal static bool IntCSIsDone(global::GeomAPI_IntCS* p0) { return default; }
    internal static int IntCSNbPoints(global::GeomAPI_IntCS* p0) { return default; }
    internal static int IntCSNbSegments(global::GeomAPI_IntCS* p0) { return default; }
    internal static int* IntegerArray2ChangeValue(global::IntegerArrayData* p0, uint p1) { return OcctKernel.New<int>(); }
    internal static int* IntegerArray2Value(global::IntegerArrayData* p0, uint p1) { return OcctKernel.New<int>(); }
    internal static int IntegerValue_(global::TCollection_AsciiString* p0) { return default; }
    internal static bool InterpolateIsDone(global::GeomAPI_Interpolate* p0) { return default; }
    internal static void InterpolatePerform(global::GeomAPI_Interpolate* p0) { }
    internal static void InvertTrsf(global::gp_Trsf* p0) { }
    internal static bool IsAscii_(void* p0) { return default; }
    internal static bool IsAspectsEqual(global::Graphic3d_Aspects* p0, global::Graphic3d_Aspects* p1) { return default; }
    internal static bool IsAspectsMarkerSprite(global::Graphic3d_Aspects* p0) { return default; }
    internal static bool IsDifferent_(void* p0, void* p1) { return default; }
    internal static bool IsEmpty(global::IntAna_Int3Pln* p0) { return default; }
    internal static bool IsEmpty_(global::TCollection_HExtendedString* p0) { return default; }
    internal static bool IsEqual_(void* p0, void* p1) { return default; }
    internal static bool IsGreater_(void* p0, void* p1) { return default; }
    internal static bool IsInQuadric(global::IntAna_IntConicQuad* p0) { return default; }
    internal static bool IsIn_1(global::Bnd_B2d* p0, global::Bnd_B2d* p1) { return default; }
    internal static bool IsIn_2(global::Bnd_B2f* p0, global::Bnd_B2f* p1) { return default; }
    internal static bool IsIn_3(global::Bnd_B3d* p0, global::Bnd_B3d* p1) { return default; }
    internal static bool IsIn_4(global::Bnd_B3f* p0, global::Bnd_B3f* p1) { return default; }
    internal static bool IsIntegerValue_(global::TCollection_AsciiString* p0) { return default; }
    internal static bool IsKind(global::Standard_Transient* p0, void* p1) { return default; }
    internal static bool IsLess_(void* p0, void* p1) { return default; }
    internal static bool IsOut_1(global::Bnd_B2d* p0, global::Bnd_B2d* p1) { return default; }
    internal static bool IsOut_2(global::Bnd_B2f* p0, global::Bnd_B2f* p1) { return default; }
    internal static bool IsOut_3(global::Bnd_B3d* p0, global::Bnd_B3d* p1) { return default; }
    internal static bool IsOut_4(global::Bnd_B3f* p0, global::Bnd_B3f* p1) { return default; }
    internal static bool IsParallel(global::IntAna_IntConicQuad* p0) { return default; }
    internal static bool IsRealValue_(global::TCollection_AsciiString* p0, bool p1) { return default; }
    internal static bool IsSameString_(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1, bool p2) { return default; }
    internal static bool IsTransientKind(global::Standard_Transient* p0, void* p1) { return default; }
    internal static bool IsWireClosedAndValid(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static bool IsWireLoaded(int p0) { return default; }
    internal static void* IteratorChangeValue(global::NativeShapeListMap.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void IteratorNext(void* p0) { }
    internal static void LeftAdjust_(global::TCollection_AsciiString* p0) { }
    internal static void LeftJustify_(global::TCollection_AsciiString* p0, int p1, sbyte p2) { }
    internal static int LengthOfCString_(global::TCollection_ExtendedString* p0) { return default; }
    internal static int Length_(void* p0) { return default; }
    internal static bool Limit(global::Bnd_B2d* p0, global::Bnd_B2d* p1) { return default; }
    internal static bool Limit_1(global::Bnd_B2f* p0, global::Bnd_B2f* p1) { return default; }
    internal static bool Limit_2(global::Bnd_B3d* p0, global::Bnd_B3d* p1) { return default; }
    internal static bool Limit_3(global::Bnd_B3f* p0, global::Bnd_B3f* p1) { return default; }
    internal static global::BRepFill_OffsetWire* ListAppend(global::NativeOffsetWireList* p0, global::BRepFill_OffsetWire* p1) { return OcctKernel.New<global::BRepFill_OffsetWire>(); }
    internal static global::BRepFill_OffsetWire* ListInsertAfter(global::NativeOffsetWireList* p0, global::BRepFill_OffsetWire* p1, global::NativeOffsetWireListIterator* p2) { return OcctKernel.New<global::BRepFill_OffsetWire>(); }
    internal static global::BRepFill_OffsetWire* ListInsertBefore(global::NativeOffsetWireList* p0, global::BRepFill_OffsetWire* p1, global::NativeOffsetWireListIterator* p2) { return OcctKernel.New<global::BRepFill_OffsetWire>(); }
    internal static void ListOfCurveReverse(global::NCollection_BaseList* p0) { }
    internal static global::BRepFill_OffsetWire* ListPrepend(global::NativeOffsetWireList* p0, global::BRepFill_OffsetWire* p1) { return OcctKernel.New<global::BRepFill_OffsetWire>(); }
    internal static void* LoadLibraryExW(ushort* p0, void* p1, int p2) { return (void*)OcctKernel.Allocate(256); }
    internal static int Location_(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1, int p2, int p3) { return default; }
    internal static int Location_(global::TCollection_AsciiString* p0, int p1, sbyte p2, int p3, int p4) { return default; }
    internal static void LowerCase_(global::TCollection_AsciiString* p0) { }
    internal static void MakeUnion_2(global::Bnd_B2d* p0, global::Bnd_B2d* p1) { }
    internal static void MakeUnion_3(global::Bnd_B2f* p0, global::Bnd_B2f* p1) { }
    internal static void MakeUnion_5(global::Bnd_B3d* p0, global::Bnd_B3d* p1) { }
    internal static void MakeUnion_7(global::Bnd_B3f* p0, global::Bnd_B3f* p1) { }
    internal static global::MapOfInterNative* MapOfInterNative_Assign(global::MapOfInterNative* p0, global::MapOfInterNative* p1) { return (global::MapOfInterNative*)p0; }
    internal static global::MapOfInterNative* MapOfInterNative_Constructor(global::MapOfInterNative* p0) { return (global::MapOfInterNative*)p0; }
    internal static float Mat4DeterminantMat3(global::Vector4fPair* p0) { return default; }
    internal static bool Mat4IsEqual(global::Vector4fPair* p0, global::Vector4fPair* p1) { return default; }
    internal static bool Mat4IsIdentity(global::Vector4fPair* p0) { return default; }
    internal static bool Mat4IsZero(global::Vector4fPair* p0) { return default; }
    internal static void Mat4SetColumn(global::Vector4fPair* p0, uint p1, global::NativeVec3fData* p2) { }
    internal static void Mat4SetDiagonal(global::Vector4fPair* p0, global::NativeVec3fData* p1) { }
    internal static void Mat4SetRow(global::Vector4fPair* p0, uint p1, global::NativeVec3fData* p2) { }
    internal static double Mat4dDeterminantMat3(global::TELVIBEX.Occt.NativeMat4* p0) { return default; }
    internal static bool Mat4dIsEqual(global::TELVIBEX.Occt.NativeMat4* p0, global::TELVIBEX.Occt.NativeMat4* p1) { return default; }
    internal static bool Mat4dIsIdentity(global::TELVIBEX.Occt.NativeMat4* p0) { return default; }
    internal static bool Mat4dIsZero(global::TELVIBEX.Occt.NativeMat4* p0) { return default; }
    internal static void Mat4dSetColumn(global::TELVIBEX.Occt.NativeMat4* p0, uint p1, global::DoubleVector3* p2) { }
    internal static void Mat4dSetDiagonal(global::TELVIBEX.Occt.NativeMat4* p0, global::DoubleVector3* p1) { }
    internal static void Mat4dSetRow(global::TELVIBEX.Occt.NativeMat4* p0, uint p1, global::DoubleVector3* p2) { }
    internal static void* MouseGestureMapIteratorChangeValue(global::NativeMouseGestureMap.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* MouseGestureMapIteratorKey(global::NativeMouseGestureMap.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* MouseGestureMapIteratorValue(global::NativeMouseGestureMap.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* MouseSelectionSchemeMapIteratorChangeValue(global::NativeMouseSelectionSchemeMap.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* MouseSelectionSchemeMapIteratorKey(global::NativeMouseSelectionSchemeMap.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* MouseSelectionSchemeMapIteratorValue(global::NativeMouseSelectionSchemeMap.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeArray2OfPnt2d* MoveArray2OfPnt2d(global::NativeArray2OfPnt2d* p0, global::NativeArray2OfPnt2d* p1) { return (global::NativeArray2OfPnt2d*)p0; }
    internal static global::NativeArray2OfVec* MoveArray2OfVec(global::NativeArray2OfVec* p0, global::NativeArray2OfVec* p1) { return (global::NativeArray2OfVec*)p0; }
    internal static global::NativeArray2OfVec2d* MoveArray2OfVec2d(global::NativeArray2OfVec2d* p0, global::NativeArray2OfVec2d* p1) { return (global::NativeArray2OfVec2d*)p0; }
    internal static void* MoveArray2OfXY(global::NativeArray2OfXY* p0, global::NativeArray2OfXY* p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* MoveArray2OfXYZ(global::NativeArray2OfXYZ* p0, global::NativeArray2OfXYZ* p1) { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeArray2BoolLayout* MoveBoolArray2(global::NativeArray2BoolLayout* p0, global::NativeArray2BoolLayout* p1) { return (global::NativeArray2BoolLayout*)p0; }
    internal static global::NativeArray2CharLayout* MoveCharArray2(global::NativeArray2CharLayout* p0, global::NativeArray2CharLayout* p1) { return (global::NativeArray2CharLayout*)p0; }
    internal static global::NativeCirc2dHArray2* MoveCirc2dArray(global::NativeCirc2dHArray2* p0, global::NativeCirc2dHArray2* p1) { return (global::NativeCirc2dHArray2*)p0; }
    internal static global::NativeDirHArray2* MoveDirArray(global::NativeDirHArray2* p0, global::NativeDirHArray2* p1) { return (global::NativeDirHArray2*)p0; }
    internal static global::NativeIntArray* MoveIntArray2(global::NativeIntArray* p0, global::NativeIntArray* p1) { return (global::NativeIntArray*)p0; }
    internal static void* MovePOnSurfParamsArray2(global::NativePointOnSurfArray2Handle* p0, global::NativePointOnSurfArray2Handle* p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void MultiplyTrsf(global::gp_Trsf* p0, global::gp_Trsf* p1) { }
    internal static void NCollection_Array1_Assign(global::NativeArray1Struct* p0, global::NativeArray1Struct* p1) { }
    internal static void* NCollection_Array1_ChangeValue(global::NativeArray1Struct* p0, uint p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void NCollection_Array1_Resize(global::NativeArray1Struct* p0, int p1, int p2, bool p3) { }
    internal static void NCollection_Array1_SetValue(global::NativeArray1Struct* p0, int p1, global::TopoDS_Shape* p2) { }
    internal static global::NativeArray2Struct* NCollection_Array2_Move(global::NativeArray2Struct* p0, global::NativeArray2Struct* p1) { return (global::NativeArray2Struct*)p0; }
    internal static void NCollection_Array2_Resize(global::NativeArray2Struct* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void NCollection_BaseList_PReverse(global::NCollection_BaseList* p0) { }
    internal static void NCollection_BaseMap_Exchange(global::NCollection_BaseMap* p0, global::NCollection_BaseMap* p1) { }
    internal static void NCollection_BaseMap_Iterator_Initialize(global::NCollection_BaseMap.Iterator* p0, global::NCollection_BaseMap* p1) { }
    internal static void NCollection_BaseMap_Iterator_Next(global::NCollection_BaseMap.Iterator* p0) { }
    internal static void NCollection_BaseSequence_Exchange(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void NCollection_BaseSequence_PExchange(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void NCollection_BaseSequence_PReverse(global::NCollection_BaseSequence* p0) { }
    internal static void NCollection_BaseSequence_PSplit(global::NCollection_BaseSequence* p0, int p1, global::NCollection_BaseSequence* p2) { }
    internal static void NCollection_BaseSequence_Reverse(global::NCollection_BaseSequence* p0) { }
    internal static void NCollection_BaseSequence_Split(global::NCollection_BaseSequence* p0, int p1, global::NCollection_BaseSequence* p2) { }
    internal static void NCollection_BaseVector_Iterator_Init(global::NativeColorArrayIterator* p0, global::ArrayBlock* p1) { }
    internal static global::NativeIntShapeMapStruct* NCollection_DataMap_Assign(void* p0, void* p1) { return OcctKernel.New<global::NativeIntShapeMapStruct>(); }
    internal static void NCollection_DataMap_Exchange(global::NCollection_BaseMap* p0, global::NCollection_BaseMap* p1) { }
    internal static int* NCollection_DataMap_Iterator_Key(void* p0) { return OcctKernel.New<int>(); }
    internal static void NCollection_DataMap_ReSize(void* p0, int p1) { }
    internal static void NCollection_IndexedMap_RemoveFromIndex(global::NativeMap* p0, int p1) { }
    internal static void NCollection_IndexedMap_RemoveFromIndex_2(global::NativeViewIndexedMap* p0, int p1) { }
    internal static void NCollection_IndexedMap_RemoveLast(global::NativeMap* p0) { }
    internal static void NCollection_IndexedMap_RemoveLast_2(global::NativeViewIndexedMap* p0) { }
    internal static void NCollection_IndexedMap_Swap(global::NativeMap* p0, int p1, int p2) { }
    internal static void NCollection_IndexedMap_Swap_2(global::NativeViewIndexedMap* p0, int p1, int p2) { }
    internal static void* NCollection_Map_Iterator_Key(global::UnmanagedObjectMap.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void NativeAdd(global::BRepTools_Quilt* p0, global::TopoDS_Shape* p1) { }
    internal static void NativeArray1Resize(global::NativeArray1Layout* p0, int p1, int p2, bool p3) { }
    internal static void NativeArray2BoolResize(global::NativeArray2BoolLayout* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void NativeArray2CharResize(global::NativeArray2CharLayout* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void NativeArray2OfPnt2d_Resize(global::NativeArray2OfPnt2d* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void NativeArray2OfVec2d_Resize(global::NativeArray2OfVec2d* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void NativeArray2OfVec_Resize(global::NativeArray2OfVec* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void NativeArray2_Resize(global::NativeArray2* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static int* NativeArrayBase_ChangeValue(global::NativeArrayBase* p0, uint p1) { return OcctKernel.New<int>(); }
    internal static int* NativeArrayBase_Value(global::NativeArrayBase* p0, uint p1) { return OcctKernel.New<int>(); }
    internal static void NativeBind(global::BRepTools_Quilt* p0, void* p1, void* p2) { }
    internal static void NativeBind3(global::LocOpe_Gluer* p0, void* p1, void* p2) { }
    internal static void* NativeBoolArrayChangeValue(global::NativeBoolArrayData* p0, uint p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* NativeBoolArrayValue(global::NativeBoolArrayData* p0, uint p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void NativeBuild(global::BRepFeat_MakeCylindricalHole* p0) { }
    internal static void NativeBuild(global::BRepTools_Substitution* p0, global::TopoDS_Shape* p1) { }
    internal static void NativeCheckSolidImages(global::BRepFeat_Builder* p0) { }
    internal static void NativeClear(void* p0) { }
    internal static global::TELVIBEX.Occt.BRepFeat_StatusError NativeCurrentStatusError(global::BRepFeat_Form* p0) { return default; }
    internal static void NativeDelete(void* p0) { }
    internal static void NativeDelete(void* p0, uint p1) { }
    internal static void NativeDestruct(void* p0) { }
    internal static void NativeDestructDataMap(void* p0) { }
    internal static void NativeFaceUntil(global::TopoDS_Shape* p0, global::TopoDS_Face* p1) { }
    internal static void NativeFillRemoved(global::BRepFeat_Builder* p0) { }
    internal static void NativeFillRemoved(global::BRepFeat_Builder* p0, global::TopoDS_Shape* p1, global::NativeShapeMap* p2) { }
    internal static void* NativeGetCopyMeshFlag(global::BRepTools_TrsfModification* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void NativeInit1(global::BRepFeat_Builder* p0, global::TopoDS_Shape* p1) { }
    internal static void NativeInit1(void* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static bool NativeIsCopied(void* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool NativeIsDone(global::BRepTools_PurgeLocations* p0) { return default; }
    internal static bool NativeIsInside(global::TopoDS_Face* p0, global::TopoDS_Face* p1) { return default; }
    internal static void NativeKeepPart(global::BRepFeat_Builder* p0, global::TopoDS_Shape* p1) { }
    internal static void NativeKeepParts(global::BRepFeat_Builder* p0, global::NativeShapeList2* p1) { }
    internal static void NativePartsOfTool(global::BRepFeat_Builder* p0, global::NativeShapeList2* p1) { }
    internal static bool NativePerform(global::BRepTools_PurgeLocations* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void NativePerform2(global::BRepFeat_MakeCylindricalHole* p0, double p1) { }
    internal static void NativePerform2(global::BRepFeat_MakeCylindricalHole* p0, double p1, double p2, double p3, bool p4) { }
    internal static void NativePerformBlind(global::BRepFeat_MakeCylindricalHole* p0, double p1, double p2, bool p3) { }
    internal static void NativePerformResult(global::BRepFeat_Builder* p0, global::Message_ProgressRange* p1) { }
    internal static void NativePerformThruNext(global::BRepFeat_MakeCylindricalHole* p0, double p1, bool p2) { }
    internal static void NativePerformUntilEnd(global::BRepFeat_MakeCylindricalHole* p0, double p1, bool p2) { }
    internal static void NativeRebuildEdge(global::BRepFeat_Builder* p0, global::TopoDS_Shape* p1, global::TopoDS_Face* p2, global::NativeShapeMap* p3, global::NativeShapeList2* p4) { }
    internal static void NativeRebuildFaces(global::BRepFeat_Builder* p0) { }
    internal static void NativeSampleEdges(global::TopoDS_Shape* p0, global::TELVIBEX.Occt.NativePntSequence* p1) { }
    internal static void NativeSequence4_Clear(global::NativeSequence4* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static void NativeSequence5_Clear(global::TELVIBEX.Occt.NativeSequence5* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void NativeSequence6_Append(global::NativeSequence6* p0, global::NativeSequence8* p1) { }
    internal static float* NativeSequence6_ChangeFirst(global::NativeSequence6* p0) { return OcctKernel.New<float>(); }
    internal static float* NativeSequence6_ChangeLast(global::NativeSequence6* p0) { return OcctKernel.New<float>(); }
    internal static int* NativeSequence6_ChangeValue(global::NativeSequence6* p0, int p1) { return OcctKernel.New<int>(); }
    internal static void NativeSequence6_Clear(global::NativeSequence6* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static int* NativeSequence6_First(global::NativeSequence6* p0) { return OcctKernel.New<int>(); }
    internal static int* NativeSequence6_Last(global::NativeSequence6* p0) { return OcctKernel.New<int>(); }
    internal static int* NativeSequence6_Value(global::NativeSequence6* p0, int p1) { return OcctKernel.New<int>(); }
    internal static void NativeSetOperation(global::BRepFeat_Builder* p0, int p1) { }
    internal static void NativeSetOperation(global::BRepFeat_Builder* p0, int p1, bool p2) { }
    internal static void NativeSubstitute(global::BRepTools_Substitution* p0, global::TopoDS_Shape* p1, global::NativeShapeList2* p2) { }
    internal static int NbCurve(global::IntAna_IntQuadQuad* p0) { return default; }
    internal static int NbPnt(global::IntAna_IntQuadQuad* p0) { return default; }
    internal static int NbPoints(void* p0) { return default; }
    internal static int NbSolutions(global::IntAna_QuadQuadGeo* p0) { return default; }
    internal static void* NewNative(uint p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void NextBaseMapIterator(global::NCollection_BaseMap.Iterator* p0) { }
    internal static double OSD_Timer_ElapsedTime(global::OSD_Timer* p0) { return default; }
    internal static void OcctFree(void* p0) { }
    internal static void* OcctMalloc(uint p0) { return (void*)OcctKernel.Allocate(256); }
    internal static bool Occt_BRepTools_ActivateTriangulation_1(global::TopoDS_Shape* p0, int p1, bool p2) { return default; }
    internal static void* Occt_BRepTools_CopyModification_DynamicType() { return (void*)OcctKernel.Allocate(256); }
    internal static void* Occt_BRepTools_GTrsfModification_DynamicType() { return (void*)OcctKernel.Allocate(256); }
    internal static void Occt_BRepTools_History_AddGenerated(global::BRepTools_History* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void Occt_BRepTools_History_AddModified(global::BRepTools_History* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void Occt_BRepTools_History_Remove(global::BRepTools_History* p0, global::TopoDS_Shape* p1) { }
    internal static void Occt_BRepTools_History_ReplaceGenerated(global::BRepTools_History* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void Occt_BRepTools_History_ReplaceModified(global::BRepTools_History* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void* Occt_BRepTools_MapOfVertexPnt2d_Allocate(uint p0) { return (void*)OcctKernel.Allocate(256); }
    internal static global::TELVIBEX.Occt.NativeHandle* Occt_BRepTools_MapOfVertexPnt2d_Assign_1(global::TELVIBEX.Occt.NativeHandle* p0, global::TELVIBEX.Occt.NativeHandle* p1) { return (global::TELVIBEX.Occt.NativeHandle*)p0; }
    internal static bool Occt_BRepTools_MapOfVertexPnt2d_Bind(global::TELVIBEX.Occt.NativeHandle* p0, global::TopoDS_Shape* p1, global::TELVIBEX.Occt.NativePnt2dSequence* p2) { return default; }
    internal static global::TELVIBEX.Occt.NativePnt2dSequence* Occt_BRepTools_MapOfVertexPnt2d_Bound(global::TELVIBEX.Occt.NativeHandle* p0, global::TopoDS_Shape* p1, global::TELVIBEX.Occt.NativePnt2dSequence* p2) { return OcctKernel.New<global::TELVIBEX.Occt.NativePnt2dSequence>(); }
    internal static global::TELVIBEX.Occt.NativeHandle* Occt_BRepTools_MapOfVertexPnt2d_Ctor(global::TELVIBEX.Occt.NativeHandle* p0) { return (global::TELVIBEX.Occt.NativeHandle*)p0; }
    internal static void Occt_BRepTools_MapOfVertexPnt2d_Exchange(global::TELVIBEX.Occt.NativeHandle* p0, global::TELVIBEX.Occt.NativeHandle* p1) { }
    internal static void Occt_BRepTools_MapOfVertexPnt2d_Free(void* p0) { }
    internal static void Occt_BRepTools_MapOfVertexPnt2d_Iterator_Next(global::NativeHandle.Iterator* p0) { }
    internal static void Occt_BRepTools_MapOfVertexPnt2d_ReSize(global::TELVIBEX.Occt.NativeHandle* p0, int p1) { }
    internal static bool Occt_BRepTools_MapOfVertexPnt2d_UnBind(global::TELVIBEX.Occt.NativeHandle* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void Occt_BRepTools_Modifier_Destroy(global::BRepTools_Modifier* p0) { }
    internal static void Occt_BRepTools_Modifier_Init(global::BRepTools_Modifier* p0, global::TopoDS_Shape* p1) { }
    internal static bool Occt_BRepTools_Modifier_IsMutableInput(global::BRepTools_Modifier* p0) { return default; }
    internal static void Occt_BRepTools_Modifier_SetMutableInput(global::BRepTools_Modifier* p0, bool p1) { }
    internal static void* Occt_BRepTools_NurbsConvertModification_DynamicType() { return (void*)OcctKernel.Allocate(256); }
    internal static global::TELVIBEX.Occt.TopAbs_Orientation Occt_BRepTools_OriEdgeInFace(global::TopoDS_Edge* p0, global::TopoDS_Face* p1) { return default; }
    internal static bool Occt_BRepTools_Read_1(global::TopoDS_Shape* p0, sbyte* p1, global::BRep_Builder* p2, global::Message_ProgressRange* p3) { return default; }
    internal static void* Occt_BRepTools_TrsfModification_DynamicType() { return (void*)OcctKernel.Allocate(256); }
    internal static bool Occt_BRepTools_UnloadTriangulation_1(global::TopoDS_Shape* p0, int p1) { return default; }
    internal static bool Occt_BRepTools_Write_2(global::TopoDS_Shape* p0, sbyte* p1, bool p2, bool p3, global::TopTools_FormatVersion p4, global::Message_ProgressRange* p5) { return default; }
    internal static void* Occt_ShapeBuild_ReShape_DynamicType() { return (void*)OcctKernel.Allocate(256); }
    internal static void OffsetWireAssign(global::BRepFill_OffsetWire* p0, global::BRepFill_OffsetWire* p1) { }
    internal static global::BRepFill_OffsetWire* OffsetWireConstruct(global::BRepFill_OffsetWire* p0) { return (global::BRepFill_OffsetWire*)p0; }
    internal static void OperatorDelete(void* p0) { OcctKernel.Free(p0); }
    internal static void OperatorDelete(void* p0, long p1) { OcctKernel.Free(p0); }
    internal static void OperatorDeleteArray2(void* p0) { }
    internal static void OperatorDeleteMap(void* p0) { }
    internal static void* OperatorNew(long p0) { return (void*)OcctKernel.Allocate((nuint)p0); }
    internal static double ParamOnConic(global::IntAna_IntConicQuad* p0, int p1) { return default; }
    internal static double ParamOnLine(global::IntAna_IntLinTorus* p0, int p1) { return default; }
    internal static void Perform(void* p0, void* p1, void* p2) { }
    internal static void Perform(void* p0, void* p1, void* p2, double p3) { }
    internal static void PowerTrsf(global::gp_Trsf* p0, int p1) { }
    internal static void PrependPOnCurv(global::NativeDoubleArray* p0, global::Extrema_POnCurv* p1) { }
    internal static void PrependPOnCurv2d(global::NativeSequence2d* p0, global::Extrema_POnCurv2d* p1) { }
    internal static void PrependToSequence(global::NativeShapeSequence* p0, global::TopoDS_Shape* p1) { }
    internal static void Prepend_(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1) { }
    internal static double ProjLib_CompProjectedCurve_GetResult2dUApproxError(global::ProjLib_CompProjectedCurve* p0, int p1) { return default; }
    internal static double ProjLib_CompProjectedCurve_GetResult2dVApproxError(global::ProjLib_CompProjectedCurve* p0, int p1) { return default; }
    internal static double ProjLib_CompProjectedCurve_GetResult3dApproxError(global::ProjLib_CompProjectedCurve* p0, int p1) { return default; }
    internal static void ProjLib_CompProjectedCurve_Init(global::ProjLib_CompProjectedCurve* p0) { }
    internal static double ProjLib_CompProjectedCurve_MaxDistance(global::ProjLib_CompProjectedCurve* p0, int p1) { return default; }
    internal static int ProjLib_CompProjectedCurve_NbCurves(global::ProjLib_CompProjectedCurve* p0) { return default; }
    internal static void ProjLib_CompProjectedCurve_Perform(global::ProjLib_CompProjectedCurve* p0) { }
    internal static bool ProjLib_CompProjectedCurve_ResultIsPoint(global::ProjLib_CompProjectedCurve* p0, int p1) { return default; }
    internal static void ProjLib_CompProjectedCurve_SetContinuity(global::ProjLib_CompProjectedCurve* p0, global::GeomAbs_Shape p1) { }
    internal static void ProjLib_CompProjectedCurve_SetMaxDegree(global::ProjLib_CompProjectedCurve* p0, int p1) { }
    internal static void ProjLib_CompProjectedCurve_SetMaxSeg(global::ProjLib_CompProjectedCurve* p0, int p1) { }
    internal static void ProjLib_CompProjectedCurve_SetProj2d(global::ProjLib_CompProjectedCurve* p0, bool p1) { }
    internal static void ProjLib_CompProjectedCurve_SetProj3d(global::ProjLib_CompProjectedCurve* p0, bool p1) { }
    internal static void ProjLib_CompProjectedCurve_SetTol3d(global::ProjLib_CompProjectedCurve* p0, double p1) { }
    internal static void* ProjLib_CompProjectedCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void ProjLib_ComputeApproxOnPolarSurface_Delete(global::ProjLib_ComputeApproxOnPolarSurface* p0, uint p1) { }
    internal static bool ProjLib_ComputeApproxOnPolarSurface_IsDone(global::ProjLib_ComputeApproxOnPolarSurface* p0) { return default; }
    internal static void ProjLib_ComputeApproxOnPolarSurface_SetDegree(global::ProjLib_ComputeApproxOnPolarSurface* p0, int p1, int p2) { }
    internal static void ProjLib_ComputeApproxOnPolarSurface_SetMaxDist(global::ProjLib_ComputeApproxOnPolarSurface* p0, double p1) { }
    internal static void ProjLib_ComputeApproxOnPolarSurface_SetMaxSegments(global::ProjLib_ComputeApproxOnPolarSurface* p0, int p1) { }
    internal static void ProjLib_ComputeApproxOnPolarSurface_SetTolerance(global::ProjLib_ComputeApproxOnPolarSurface* p0, double p1) { }
    internal static double ProjLib_ComputeApproxOnPolarSurface_Tolerance(global::ProjLib_ComputeApproxOnPolarSurface* p0) { return default; }
    internal static void ProjLib_ComputeApprox_Delete(global::ProjLib_ComputeApprox* p0, uint p1) { }
    internal static void ProjLib_ComputeApprox_SetDegree(global::ProjLib_ComputeApprox* p0, int p1, int p2) { }
    internal static void ProjLib_ComputeApprox_SetMaxSegments(global::ProjLib_ComputeApprox* p0, int p1) { }
    internal static void ProjLib_ComputeApprox_SetTolerance(global::ProjLib_ComputeApprox* p0, double p1) { }
    internal static double ProjLib_ComputeApprox_Tolerance(global::ProjLib_ComputeApprox* p0) { return default; }
    internal static void ProjLib_Cone_Init(global::ProjLib_Cone* p0, global::gp_Cone* p1) { }
    internal static void ProjLib_Cylinder_Init(global::ProjLib_Cylinder* p0, global::gp_Cylinder* p1) { }
    internal static void ProjLib_Delete(void* p0) { }
    internal static bool ProjLib_PrjResolve_IsDone(global::ProjLib_PrjResolve* p0) { return default; }
    internal static void* ProjLib_ProjectOnPlane_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static double ProjLib_ProjectedCurve_GetTolerance(global::ProjLib_ProjectedCurve* p0) { return default; }
    internal static void ProjLib_ProjectedCurve_Load(global::ProjLib_ProjectedCurve* p0, double p1) { }
    internal static void ProjLib_ProjectedCurve_SetDegree(global::ProjLib_ProjectedCurve* p0, int p1, int p2) { }
    internal static void ProjLib_ProjectedCurve_SetMaxDist(global::ProjLib_ProjectedCurve* p0, double p1) { }
    internal static void ProjLib_ProjectedCurve_SetMaxSegments(global::ProjLib_ProjectedCurve* p0, int p1) { }
    internal static void* ProjLib_ProjectedCurve_Type_() { return (void*)OcctKernel.Allocate(256); }
    internal static void ProjLib_Projector_Done(global::ProjLib_Projector* p0) { }
    internal static global::TELVIBEX.Occt.GeomAbs_CurveType ProjLib_Projector_GetType(global::ProjLib_Projector* p0) { return default; }
    internal static bool ProjLib_Projector_IsDone(global::ProjLib_Projector* p0) { return default; }
    internal static bool ProjLib_Projector_IsPeriodic(global::ProjLib_Projector* p0) { return default; }
    internal static void ProjLib_Projector_SetPeriodic(global::ProjLib_Projector* p0) { }
    internal static void ProjLib_Projector_SetType(global::ProjLib_Projector* p0, global::GeomAbs_CurveType p1) { }
    internal static void ProjLib_Projector_UFrame(global::ProjLib_Projector* p0, double p1, double p2, double p3, double p4) { }
    internal static void ProjLib_Projector_VFrame(global::ProjLib_Projector* p0, double p1, double p2, double p3, double p4) { }
    internal static double Prs3d_Drawer_DeviationAngle(void* p0) { return default; }
    internal static double Prs3d_Drawer_DeviationCoefficient(void* p0) { return default; }
    internal static void Prs3d_Drawer_DisableDrawHiddenLine(void* p0) { }
    internal static bool Prs3d_Drawer_DrawHiddenLine(void* p0) { return default; }
    internal static void Prs3d_Drawer_EnableDrawHiddenLine(void* p0) { }
    internal static void* Prs3d_Drawer_GetTypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static bool Prs3d_Drawer_IsoOnPlane(void* p0) { return default; }
    internal static bool Prs3d_Drawer_IsoOnTriangulation(void* p0) { return default; }
    internal static void Prs3d_Drawer_SetDeviationAngle(void* p0, double p1) { }
    internal static void Prs3d_Drawer_SetDeviationCoefficient(void* p0, double p1) { }
    internal static void Prs3d_Drawer_SetIsoOnPlane(void* p0, bool p1) { }
    internal static void Prs3d_Drawer_SetIsoOnTriangulation(void* p0, bool p1) { }
    internal static double Prs3d_GetDeflection(global::Bnd_Box* p0, double p1, double p2) { return default; }
    internal static double Prs3d_GetDeflection(global::DoubleVector3* p0, global::DoubleVector3* p1, double p2) { return default; }
    internal static void Prs3d_InvalidAngle_Raise(sbyte* p0) { }
    internal static void* Prs3d_PresentationShadow_GetTypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static int Prs3d_ToolQuadric_VerticesNb(global::Prs3d_ToolQuadric* p0, bool p1) { return default; }
    internal static void PrsMgr_PresentableObject_SetToUpdate(global::PrsMgr_PresentableObject* p0, int p1) { }
    internal static void* PrsMgr_Presentation_GetTypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void Quantity_Array1OfColor_Resize(global::ArrayBlock* p0, int p1, int p2, bool p3) { }
    internal static void Quantity_Array1OfColor_SetValue(global::ArrayBlock* p0, int p1, global::Quantity_Color* p2) { }
    internal static void Quantity_Color_Argb2color(int p0, global::Quantity_Color* p1) { }
    internal static void Quantity_Color_ChangeContrast(global::Quantity_Color* p0, double p1) { }
    internal static void Quantity_Color_ChangeIntensity(global::Quantity_Color* p0, double p1) { }
    internal static bool Quantity_Color_ColorFromHex(sbyte* p0, global::Quantity_Color* p1) { return default; }
    internal static float Quantity_Color_Convert_LinearRGB_To_sRGB(float p0) { return default; }
    internal static float Quantity_Color_Convert_sRGB_To_LinearRGB(double p0) { return default; }
    internal static double Quantity_Color_DeltaE2000(global::Quantity_Color* p0, global::Quantity_Color* p1) { return default; }
    internal static double Quantity_Color_Distance(global::Quantity_Color* p0, global::Quantity_Color* p1) { return default; }
    internal static double Quantity_Color_Epsilon() { return default; }
    internal static double Quantity_Color_Hue(global::Quantity_Color* p0) { return default; }
    internal static double Quantity_Color_Saturation(global::Quantity_Color* p0) { return default; }
    internal static void Quantity_Color_SetEpsilon(double p0) { }
    internal static double Quantity_Color_SquareDistance(global::Quantity_Color* p0, global::Quantity_Color* p1) { return default; }
    internal static char* Quantity_Color_StringName(global::Quantity_NameOfColor p0) { return OcctKernel.New<char>(); }
    internal static void ReSize(void* p0, int p1) { }
    internal static void ReSizeHandleMapNative(global::HandleMapNative* p0, int p1) { }
    internal static void ReSizeShapeListDataMap(global::NativeShapeListDataMap* p0, int p1) { }
    internal static void ReSizeShapeRealMap(global::NativeShapeRealMap* p0, int p1) { }
    internal static double* RealArray2ChangeValue(global::NativeRealArray* p0, uint p1) { return OcctKernel.New<double>(); }
    internal static double* RealArray2Value(global::NativeRealArray* p0, uint p1) { return OcctKernel.New<double>(); }
    internal static double RealValue_(global::TCollection_AsciiString* p0) { return default; }
    internal static void ReleaseArrayHandleBaseCore(global::opencascade.ArrayHandleBase* p0) { }
    internal static void ReleaseCurveArrayHandleCore(global::opencascade.CurveArrayHandle* p0) { }
    internal static void ReleaseSRWLockExclusive(global::_RTL_SRWLOCK* p0) { }
    internal static void ReleaseTransformationCore(global::opencascade.TransformationHandle* p0) { }
    internal static void ReleaseUndefinedDerivativeCore(global::opencascade.UndefinedDerivativeHandle* p0) { }
    internal static void ReleaseUndefinedValueCore(global::opencascade.UndefinedValueHandle* p0) { }
    internal static void ReleaseVectorWithMagnitudeCore(global::opencascade.VectorWithMagnitudeHandle* p0) { }
    internal static void RemoveAll_(global::TCollection_AsciiString* p0, sbyte p1) { }
    internal static void RemoveAll_(global::TCollection_AsciiString* p0, sbyte p1, bool p2) { }
    internal static void RemoveFromIndex(void* p0, int p1) { }
    internal static void RemoveFromIndexInDataMap(global::NativeDataMap6* p0, int p1) { }
    internal static void RemoveFromIndexInIndexedMap(global::NativeIndexedMap* p0, int p1) { }
    internal static void RemoveKey(void* p0, global::TopoDS_Shape* p1) { }
    internal static void RemoveKeyFromDataMap(global::NativeDataMap6* p0, global::TopoDS_Shape* p1) { }
    internal static bool RemoveKeyFromIndexedMap(global::NativeIndexedMap* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void RemoveLast(void* p0) { }
    internal static void RemoveLastFromDataMap(global::NativeDataMap6* p0) { }
    internal static void RemoveLastFromIndexedMap(global::NativeIndexedMap* p0) { }
    internal static void Remove_(void* p0, int p1, int p2) { }
    internal static int RepairStepFailedDisplayFaces(global::TopoDS_Shape* p0) { return default; }
    internal static int RepairStepFailedDisplayFacesWithPrecision(global::TopoDS_Shape* p0, double p1, double p2) { return default; }
    internal static void Resize(void* p0, int p1, int p2, bool p3) { }
    internal static void ResizeArray1(global::NativeArray1Struct* p0, int p1, int p2, bool p3) { }
    internal static void ResizeArray2(global::NativeArray2Struct* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeArray2OfPnt2d(global::NativeArray2OfPnt2d* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeArray2OfVec(global::NativeArray2OfVec* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeArray2OfVec2d(global::NativeArray2OfVec2d* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeArray2OfXY(global::NativeArray2OfXY* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeArray2OfXYZ(global::NativeArray2OfXYZ* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeBoolArray2(global::NativeArray2BoolLayout* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeCharArray2(global::NativeArray2CharLayout* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeCirc2dArray(global::NativeCirc2dHArray2* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeDataMap(global::NativeDataMap6* p0, int p1) { }
    internal static void ResizeDir2dArray(global::Dir2dArrayNative* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeDirArray(global::NativeDirHArray2* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeHArray1OfVec2d(global::NativeHandleOfVec2d* p0, int p1, int p2, bool p3) { }
    internal static void ResizeHArray1OfXY(global::NativePointStruct* p0, int p1, int p2, bool p3) { }
    internal static void ResizeHArray1OfXYZ(global::NativeXyzArrayData* p0, int p1, int p2, bool p3) { }
    internal static void ResizeHArray2OfCirc2d(global::NativeCirc2dHArray2* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeHArray2OfDir(global::NativeDirHArray2* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeIndexedMap(global::NativeIndexedMap* p0, int p1) { }
    internal static void ResizeIntArray2(global::NativeIntArray* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeIntegerArray2(global::NativeIntArray* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeLin2dArray(global::Lin2dArrayNative* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeListArray(global::NativeListArray* p0, int p1, int p2, bool p3) { }
    internal static void ResizeMouseGestureMap(global::NativeMouseGestureMap* p0, int p1) { }
    internal static void ResizeMouseSelectionSchemeMap(global::NativeMouseSelectionSchemeMap* p0, int p1) { }
    internal static void ResizePOnSurfParamsArray2(global::NativePointOnSurfArray2Handle* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizePntArray(void* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeRealArray2(global::NativeArray2OfReal* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeTransientArray2(global::NativeArray2OfTransient* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void ResizeXYArray(global::NativePointStruct* p0, int p1, int p2, bool p3) { }
    internal static void ResizeXYZArray(global::NativeArrayBaseXYZ* p0, int p1, int p2, bool p3) { }
    internal static void ReverseBaseSequence(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void ReverseList(global::NCollection_BaseList* p0) { }
    internal static void ReverseSequence(global::NCollection_BaseSequence* p0) { }
    internal static void RightAdjust_(global::TCollection_AsciiString* p0) { }
    internal static void RightJustify_(global::TCollection_AsciiString* p0, int p1, sbyte p2) { }
    internal static int SearchFromEnd_(void* p0, void* p1) { return default; }
    internal static int Search_(void* p0, void* p1) { return default; }
    internal static global::_SelectMgr_MapOfObjectSensitives* SelectMgr_MapOfObjectSensitives_MapAssign(global::_SelectMgr_MapOfObjectSensitives* p0, global::_SelectMgr_MapOfObjectSensitives* p1) { return (global::_SelectMgr_MapOfObjectSensitives*)p0; }
    internal static global::_SelectMgr_MapOfObjectSensitives* SelectMgr_MapOfObjectSensitives_MapConstructor(global::_SelectMgr_MapOfObjectSensitives* p0) { return (global::_SelectMgr_MapOfObjectSensitives*)p0; }
    internal static void SelectMgr_MapOfObjectSensitives_MapReSize(global::_SelectMgr_MapOfObjectSensitives* p0, int p1) { }
    internal static void SelectMgr_SensitiveEntity_Clear(global::SelectMgr_SensitiveEntity* p0) { }
    internal static void SelectMgr_SequenceOfOwner_Clear(global::_SelectMgr_SequenceOfOwner* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static int SelectMgr_ViewerSelector_NbPicked(global::SelectMgr_ViewerSelector* p0) { return default; }
    internal static void SequenceAppend(global::NativeCollection* p0, global::BRepFill_FaceAndOrder* p1) { }
    internal static global::BRepFill_FaceAndOrder* SequenceChangeFirst(global::NativeCollection* p0) { return OcctKernel.New<global::BRepFill_FaceAndOrder>(); }
    internal static global::BRepFill_FaceAndOrder* SequenceChangeLast(global::NativeCollection* p0) { return OcctKernel.New<global::BRepFill_FaceAndOrder>(); }
    internal static global::BRepFill_FaceAndOrder* SequenceChangeValue(global::NativeCollection* p0, int p1) { return OcctKernel.New<global::BRepFill_FaceAndOrder>(); }
    internal static void SequenceClear(void* p0, void* p1) { }
    internal static void SequenceExchange(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void SequenceInsertAfter(global::NativeCollection* p0, global::NativeCollection.Iterator* p1, global::BRepFill_FaceAndOrder* p2) { }
    internal static void SequenceInsertAfter(global::NativeCollection* p0, int p1, global::BRepFill_FaceAndOrder* p2) { }
    internal static bool* SequenceOfBooleanChangeFirst(global::NativeBaseObject* p0) { return OcctKernel.New<bool>(); }
    internal static bool* SequenceOfBooleanChangeLast(global::NativeBaseObject* p0) { return OcctKernel.New<bool>(); }
    internal static void* SequenceOfBooleanChangeValue(global::NativeBaseObject* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* SequenceOfBooleanFirst(global::NativeBaseObject* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* SequenceOfBooleanLast(global::NativeBaseObject* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* SequenceOfBooleanValue(global::NativeBaseObject* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void SequenceOfHSequenceOfPnt_Append(global::TELVIBEX.Occt.NativeSequence5* p0, global::TELVIBEX.Occt.NativeSequence5* p1) { }
    internal static void SequenceOfHSequenceOfPnt_Clear(global::TELVIBEX.Occt.NativeSequence5* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void SequencePrepend(global::NativeCollection* p0, global::BRepFill_FaceAndOrder* p1) { }
    internal static void SequenceReverse(global::NCollection_BaseSequence* p0) { }
    internal static void SequenceSplit(global::NCollection_BaseSequence* p0, int p1, global::NCollection_BaseSequence* p2) { }
    internal static void SetArray1Value(global::NativeArray1Struct* p0, int p1, global::TopoDS_Shape* p2) { }
    internal static void SetAspectText3dFont(global::Graphic3d_AspectText3d* p0, global::TCollection_AsciiString* p1) { }
    internal static void SetAspectsHatchStyle(global::Graphic3d_Aspects* p0, global::Aspect_HatchStyle p1) { }
    internal static void SetAspectsLinePattern(global::Graphic3d_Aspects* p0, ushort p1) { }
    internal static void SetAspectsLineStippleFactor(global::Graphic3d_Aspects* p0, ushort p1) { }
    internal static void SetAspectsLineWidth(global::Graphic3d_Aspects* p0, float p1) { }
    internal static void SetAspectsMarkerScale(global::Graphic3d_Aspects* p0, float p1) { }
    internal static void SetQuadric(global::IntAna_Quadric* p0, void* p1) { }
    internal static void SetSequenceAllocator(global::NativeBSplineSequence* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static void SetTrsfScale(global::gp_Trsf* p0, global::gp_Pnt* p1, double p2) { }
    internal static void SetTrsfTransformation(global::gp_Trsf* p0, global::gp_Ax3* p1) { }
    internal static void SetTrsfTransformation(global::gp_Trsf* p0, global::gp_Ax3* p1, global::gp_Ax3* p2) { }
    internal static void SetTrsfTranslation(global::gp_Trsf* p0, global::gp_Pnt* p1, global::gp_Pnt* p2) { }
    internal static void SetValue_(global::TCollection_AsciiString* p0, int p1, global::TCollection_AsciiString* p2) { }
    internal static void SetValue_(global::TCollection_AsciiString* p0, int p1, sbyte p2) { }
    internal static void SetValue_(global::TCollection_ExtendedString* p0, int p1, global::TCollection_ExtendedString* p2) { }
    internal static void SetWireAnalyzerFace(int p0, global::TopoDS_Face* p1) { }
    internal static void Set_1(global::Bnd_B3d* p0) { }
    internal static void Set_2(global::Bnd_B3f* p0) { }
    internal static void ShaderAttributeListClear(global::NativeShaderAttributeList* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void ShapeAnalysis_WireVertex_destructor(global::ShapeAnalysis_WireVertex* p0) { }
    internal static void ShapeAssign(global::TopoDS_Shape* p0, global::TopoDS_Shape* p1) { }
    internal static global::ShapeFix_ShapeTolerance* ShapeFix_ShapeToleranceNew() { return (global::ShapeFix_ShapeTolerance*)OcctKernel.Allocate(256); }
    internal static bool ShapeFix_ShapeTolerance_LimitTolerance(global::ShapeFix_ShapeTolerance* p0, global::TopoDS_Shape* p1, double p2, double p3, global::TopAbs_ShapeEnum p4) { return default; }
    internal static void ShapeFix_ShapeTolerance_SetTolerance(global::ShapeFix_ShapeTolerance* p0, global::TopoDS_Shape* p1, double p2, global::TopAbs_ShapeEnum p3) { }
    internal static void ShapeFix_SplitCommonVertex_Init(global::ShapeFix_SplitCommonVertex* p0, global::TopoDS_Shape* p1) { }
    internal static void ShapeFix_SplitCommonVertex_Perform(global::ShapeFix_SplitCommonVertex* p0) { }
    internal static global::ShapeFix_SplitTool* ShapeFix_SplitToolNew() { return (global::ShapeFix_SplitTool*)OcctKernel.Allocate(256); }
    internal static bool ShapeFix_SplitTool_SplitEdge(global::ShapeFix_SplitTool* p0, global::TopoDS_Edge* p1, double p2, double p3, global::TopoDS_Vertex* p4, global::TopoDS_Face* p5, global::TopoDS_Edge* p6, global::TopoDS_Edge* p7, double p8, double p9) { return default; }
    internal static bool ShapeFix_SplitTool_SplitEdge(global::ShapeFix_SplitTool* p0, global::TopoDS_Edge* p1, double p2, global::TopoDS_Vertex* p3, global::TopoDS_Face* p4, global::TopoDS_Edge* p5, global::TopoDS_Edge* p6, double p7, double p8) { return default; }
    internal static global::ShapeFix_WireVertex* ShapeFix_WireVertexNew() { return (global::ShapeFix_WireVertex*)OcctKernel.Allocate(256); }
    internal static int ShapeFix_WireVertex_Fix(global::ShapeFix_WireVertex* p0) { return default; }
    internal static int ShapeFix_WireVertex_FixSame(global::ShapeFix_WireVertex* p0) { return default; }
    internal static void ShapeFix_WireVertex_Init(global::ShapeFix_WireVertex* p0, global::ShapeAnalysis_WireVertex* p1) { }
    internal static void ShapeFix_WireVertex_Init(global::ShapeFix_WireVertex* p0, global::TopoDS_Wire* p1, double p2) { }
    internal static bool ShapeFix_Wireframe_CheckSmallEdges(global::ShapeFix_Wireframe* p0, global::NativeShapeMap* p1, global::NativeShapeListDataMap* p2, global::NativeShapeListDataMap* p3, global::NativeShapeMap* p4) { return default; }
    internal static bool ShapeFix_Wireframe_FixSmallEdges(global::ShapeFix_Wireframe* p0) { return default; }
    internal static bool ShapeFix_Wireframe_FixWireGaps(global::ShapeFix_Wireframe* p0) { return default; }
    internal static void ShapeFix_Wireframe_Load(global::ShapeFix_Wireframe* p0, global::TopoDS_Shape* p1) { }
    internal static bool ShapeFix_Wireframe_MergeSmallEdges(global::ShapeFix_Wireframe* p0, global::NativeShapeMap* p1, global::NativeShapeListDataMap* p2, global::NativeShapeListDataMap* p3, global::NativeShapeMap* p4, bool p5, double p6) { return default; }
    internal static bool ShapeIsNull(global::TopoDS_Shape* p0) { return default; }
    internal static global::ShapeUpgrade* ShapeUpgradeNew() { return (global::ShapeUpgrade*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_ClosedEdgeDivide_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static int ShapeUpgrade_ClosedFaceDivide_GetNbSplitPoints(global::ShapeUpgrade_ClosedFaceDivide* p0) { return default; }
    internal static void ShapeUpgrade_ClosedFaceDivide_SetNbSplitPoints(global::ShapeUpgrade_ClosedFaceDivide* p0, int p1) { }
    internal static void* ShapeUpgrade_ClosedFaceDivide_get_type_descriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_ConvertCurve2dToBezier_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_ConvertCurve3dToBezier_get_type_descriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_ConvertSurfaceToBezierBasis_get_type_descriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void ShapeUpgrade_EdgeDivide_Clear(global::ShapeUpgrade_EdgeDivide* p0) { }
    internal static void* ShapeUpgrade_EdgeDivide_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_FaceDivideArea_get_type_descriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void ShapeUpgrade_FaceDivide_Init(global::ShapeUpgrade_FaceDivide* p0, global::TopoDS_Face* p1) { }
    internal static void ShapeUpgrade_FaceDivide_SetSurfaceSegmentMode(global::ShapeUpgrade_FaceDivide* p0, bool p1) { }
    internal static void* ShapeUpgrade_FaceDivide_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_FixSmallBezierCurves_get_type_descriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void ShapeUpgrade_FixSmallCurves_Init(global::ShapeUpgrade_FixSmallCurves* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void* ShapeUpgrade_FixSmallCurves_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void ShapeUpgrade_RemoveInternalWires_Init(global::ShapeUpgrade_RemoveInternalWires* p0, global::TopoDS_Shape* p1) { }
    internal static bool ShapeUpgrade_RemoveInternalWires_Perform(global::ShapeUpgrade_RemoveInternalWires* p0) { return default; }
    internal static bool ShapeUpgrade_RemoveInternalWires_Perform(global::ShapeUpgrade_RemoveInternalWires* p0, global::NativeShapeSequence* p1) { return default; }
    internal static void* ShapeUpgrade_RemoveInternalWires_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static bool ShapeUpgrade_RemoveLocations_Remove(global::ShapeUpgrade_RemoveLocations* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void ShapeUpgrade_ShapeDivide_Init(global::ShapeUpgrade_ShapeDivide* p0, global::TopoDS_Shape* p1) { }
    internal static void ShapeUpgrade_ShapeDivide_SetEdgeMode(global::ShapeUpgrade_ShapeDivide* p0, int p1) { }
    internal static void ShapeUpgrade_ShapeDivide_SetMaxTolerance(global::ShapeUpgrade_ShapeDivide* p0, double p1) { }
    internal static void ShapeUpgrade_ShapeDivide_SetMinTolerance(global::ShapeUpgrade_ShapeDivide* p0, double p1) { }
    internal static void ShapeUpgrade_ShapeDivide_SetPrecision(global::ShapeUpgrade_ShapeDivide* p0, double p1) { }
    internal static void ShapeUpgrade_ShapeDivide_SetSurfaceSegmentMode(global::ShapeUpgrade_ShapeDivide* p0, bool p1) { }
    internal static void* ShapeUpgrade_SplitCurve2dContinuity_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_SplitCurve2d_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_SplitCurve3dContinuity_get_type_descriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_SplitCurve3d_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void ShapeUpgrade_SplitCurve_Init(global::ShapeUpgrade_SplitCurve* p0, double p1, double p2) { }
    internal static void ShapeUpgrade_SplitCurve_Perform(global::ShapeUpgrade_SplitCurve* p0, bool p1) { }
    internal static void* ShapeUpgrade_SplitSurfaceAngle_get_type_descriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_SplitSurfaceArea_get_type_descriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ShapeUpgrade_SplitSurfaceContinuity_get_type_descriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void ShapeUpgrade_SplitSurface_Perform(global::ShapeUpgrade_SplitSurface* p0, bool p1) { }
    internal static void ShapeUpgrade_WireDivide_Init(global::ShapeUpgrade_WireDivide* p0, global::TopoDS_Wire* p1, global::TopoDS_Face* p2) { }
    internal static void ShapeUpgrade_WireDivide_Load(global::ShapeUpgrade_WireDivide* p0, void* p1) { }
    internal static void ShapeUpgrade_WireDivide_SetEdgeMode(global::ShapeUpgrade_WireDivide* p0, int p1) { }
    internal static void ShapeUpgrade_WireDivide_SetFace(global::ShapeUpgrade_WireDivide* p0, global::TopoDS_Face* p1) { }
    internal static void* ShapeUpgrade_WireDivide_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void SplitSequence(global::NCollection_BaseSequence* p0, int p1, global::NCollection_BaseSequence* p2) { }
    internal static double SquareExtent(global::Bnd_B2f* p0) { return default; }
    internal static double SquareExtent_1(global::Bnd_B3d* p0) { return default; }
    internal static double SquareExtent_2(global::Bnd_B3f* p0) { return default; }
    internal static void StandardFree(void* p0) { }
    internal static void Standard_AbortiveTransaction_Raise(sbyte* p0) { }
    internal static bool Standard_Condition_Check(global::Standard_Condition* p0) { return default; }
    internal static bool Standard_Condition_CheckReset(global::Standard_Condition* p0) { return default; }
    internal static void Standard_Condition_Reset(global::Standard_Condition* p0) { }
    internal static void Standard_Condition_Set(global::Standard_Condition* p0) { }
    internal static bool Standard_Condition_Wait(global::Standard_Condition* p0) { return default; }
    internal static bool Standard_Condition_Wait(global::Standard_Condition* p0, int p1) { return default; }
    internal static void Standard_Condition_destructor(global::Standard_Condition* p0) { }
    internal static void Standard_DimensionError_Raise(sbyte* p0) { }
    internal static void Standard_DimensionMismatch_Raise(sbyte* p0) { }
    internal static void* Standard_DimensionMismatch_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void Standard_DivideByZero_Raise(sbyte* p0) { }
    internal static void* Standard_DivideByZero_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static bool Standard_Dump_HasChildKey(global::TCollection_AsciiString* p0) { return default; }
    internal static int Standard_Dump_JsonKeyLength(global::Standard_JsonKey p0) { return default; }
    internal static char* Standard_Dump_JsonKeyToString(global::Standard_JsonKey p0) { return OcctKernel.New<char>(); }
    internal static void Standard_ErrorHandler_Destroy(global::Standard_ErrorHandler* p0) { }
    internal static bool Standard_ErrorHandler_IsInTryBlock() { return default; }
    internal static void Standard_ErrorHandler_Unlink(global::Standard_ErrorHandler* p0) { }
    internal static void Standard_ErrorHandler_deleting_destructor(global::Standard_ErrorHandler* p0, uint p1) { }
    internal static void Standard_GUID_delete(void* p0) { }
    internal static void Standard_NoSuchObject_Raise(sbyte* p0) { }
    internal static void Standard_NotImplemented_Raise(sbyte* p0) { }
    internal static void* Standard_NotImplemented_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void Standard_NumericError_Raise(sbyte* p0) { }
    internal static void Standard_OutOfMemory_Raise(sbyte* p0) { }
    internal static void* Standard_OutOfMemory_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void Standard_OutOfRange_Raise(sbyte* p0) { }
    internal static void* Standard_Overflow_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void Standard_ProgramError_Raise(sbyte* p0) { }
    internal static void Standard_Transient_DecrementRefCounter(global::Standard_Transient* p0) { }
    internal static bool Standard_Transient_IsInstance(global::Standard_Transient* p0, void* p1) { return default; }
    internal static bool Standard_Transient_IsKind(global::Standard_Transient* p0, void* p1) { return default; }
    internal static void Standard_TypeMismatch_Raise(sbyte* p0) { }
    internal static void* Standard_Underflow_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static bool StartsWith_(void* p0, void* p1) { return default; }
    internal static int StepWriter_Write(global::STEPControl_Writer* p0, sbyte* p1) { return default; }
    internal static bool Structure_AcceptConnection(global::Graphic3d_Structure* p0, global::Graphic3d_Structure* p1, global::Graphic3d_TypeOfConnection p2) { return default; }
    internal static void Structure_Ancestors(global::Graphic3d_Structure* p0, global::TELVIBEX.Occt.NativeObject* p1) { }
    internal static void Structure_Connect(global::Graphic3d_Structure* p0, global::Graphic3d_Structure* p1, global::Graphic3d_TypeOfConnection p2, bool p3) { }
    internal static void Structure_Descendants(global::Graphic3d_Structure* p0, global::TELVIBEX.Occt.NativeObject* p1) { }
    internal static void Structure_Disconnect(global::Graphic3d_Structure* p0, global::Graphic3d_Structure* p1) { }
    internal static void Structure_DisconnectAll(global::Graphic3d_Structure* p0, global::Graphic3d_TypeOfConnection p1) { }
    internal static void Structure_GraphicClear(global::Graphic3d_Structure* p0, bool p1) { }
    internal static bool Structure_IsEmpty(global::Graphic3d_Structure* p0) { return default; }
    internal static bool Structure_IsInfinite(global::Graphic3d_Structure* p0) { return default; }
    internal static bool Structure_IsMutable(global::Graphic3d_Structure* p0) { return default; }
    internal static bool Structure_IsTransformed(global::Graphic3d_Structure* p0) { return default; }
    internal static bool Structure_IsVisible(global::Graphic3d_Structure* p0) { return default; }
    internal static void Structure_ReCompute(global::Graphic3d_Structure* p0) { }
    internal static void Structure_Remove(global::Graphic3d_Structure* p0) { }
    internal static void Structure_Remove(global::Graphic3d_Structure* p0, global::Graphic3d_Structure* p1, global::Graphic3d_TypeOfConnection p2) { }
    internal static void Structure_ResetDisplayPriority(global::Graphic3d_Structure* p0) { }
    internal static void Structure_SetDisplayPriority(global::Graphic3d_Structure* p0, global::Graphic3d_DisplayPriority p1) { }
    internal static void Structure_SetHLRValidation(global::Graphic3d_Structure* p0, bool p1) { }
    internal static void Structure_SetInfiniteState(global::Graphic3d_Structure* p0, bool p1) { }
    internal static void Structure_SetIsForHighlight(global::Graphic3d_Structure* p0, bool p1) { }
    internal static void Structure_SetMutable(global::Graphic3d_Structure* p0, bool p1) { }
    internal static void Structure_SetVisible(global::Graphic3d_Structure* p0, bool p1) { }
    internal static void Structure_SetZLayer(global::Graphic3d_Structure* p0, int p1) { }
    internal static void Structure_SetZoomLimit(global::Graphic3d_Structure* p0, double p1, double p2) { }
    internal static void Structure_UnHighlight(global::Graphic3d_Structure* p0) { StructureOf(p0).Highlighted = false; }
    internal static void Substitute(global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeListOfShape.__Internal* p0, int p1, global::TopoDS_Shape* p2, global::NativeShapeList2* p3) { }
    internal static void SubstituteInDataMap(global::NativeDataMap6* p0, int p1, global::TopoDS_Shape* p2, global::TopoDS_Shape* p3) { }
    internal static void SubstituteInIndexedMap(global::NativeIndexedMap* p0, int p1, global::TopoDS_Shape* p2) { }
    internal static void SurfaceSetNativeDestructor(global::SurfaceSetNative* p0) { }
    internal static void Swap(void* p0, int p1, int p2) { }
    internal static void SwapInDataMap(global::NativeDataMap6* p0, int p1, int p2) { }
    internal static void SwapInIndexedMap(global::NativeIndexedMap* p0, int p1, int p2) { }
    internal static void Swap_(void* p0, void* p1) { }
    internal static void TCollection_AsciiString_Copy(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1) { }
    internal static void TCollection_AsciiString_Destruct(global::TCollection_AsciiString* p0) { }
    internal static void Text_ResetOrientation(global::Graphic3d_Text* p0) { }
    internal static void ThrowFailure(global::Standard_Failure* p0) { }
    internal static char* ToExtString_(global::TCollection_ExtendedString* p0) { return OcctKernel.New<char>(); }
    internal static global::TELVIBEX.Occt.TopAbs_Orientation TopAbs_Complement(global::TopAbs_Orientation p0) { return default; }
    internal static global::TELVIBEX.Occt.TopAbs_Orientation TopAbs_Compose(global::TopAbs_Orientation p0, global::TopAbs_Orientation p1) { return default; }
    internal static global::TELVIBEX.Occt.TopAbs_Orientation TopAbs_Reverse(global::TopAbs_Orientation p0) { return default; }
    internal static char* TopAbs_ShapeOrientationToString(global::TopAbs_Orientation p0) { return OcctKernel.New<char>(); }
    internal static char* TopAbs_ShapeTypeToString(global::TopAbs_ShapeEnum p0) { return OcctKernel.New<char>(); }
    internal static void TopLoc_SListOfItemLocation_Assign(global::TopLoc_SListOfItemLocation* p0, global::TopLoc_SListOfItemLocation* p1) { }
    internal static void TopTools_Dummy(int p0) { }
    internal static bool TopTools_MapOfOrientedShape_Add(global::NativeArray* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void TopTools_MapOfOrientedShape_Assign(void* p0, void* p1) { }
    internal static global::NativeMapOfOrientedShape* TopTools_MapOfOrientedShape_Construct(global::NativeMapOfOrientedShape* p0) { return (global::NativeMapOfOrientedShape*)p0; }
    internal static bool TopTools_MapOfOrientedShape_Differ(global::NativeArray* p0, global::NativeArray* p1) { return default; }
    internal static void TopTools_MapOfOrientedShape_Difference(global::NativeArray* p0, global::NativeArray* p1, global::NativeArray* p2) { }
    internal static bool TopTools_MapOfOrientedShape_HasIntersection(global::NativeArray* p0, global::NativeArray* p1) { return default; }
    internal static bool TopTools_MapOfOrientedShape_Intersect(global::NativeArray* p0, global::NativeArray* p1) { return default; }
    internal static void TopTools_MapOfOrientedShape_Intersection(global::NativeArray* p0, global::NativeArray* p1, global::NativeArray* p2) { }
    internal static bool TopTools_MapOfOrientedShape_IsEqual(global::NativeArray* p0, global::NativeArray* p1) { return default; }
    internal static void TopTools_MapOfOrientedShape_ReSize(global::NativeArray* p0, int p1) { }
    internal static bool TopTools_MapOfOrientedShape_Remove(global::NativeArray* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool TopTools_MapOfOrientedShape_Subtract(global::NativeArray* p0, global::NativeArray* p1) { return default; }
    internal static void TopTools_MapOfOrientedShape_Subtraction(global::NativeArray* p0, global::NativeArray* p1, global::NativeArray* p2) { }
    internal static void TopTools_MapOfOrientedShape_Union(global::NativeArray* p0, global::NativeArray* p1, global::NativeArray* p2) { }
    internal static bool TopTools_MapOfOrientedShape_Unite(global::NativeArray* p0, global::NativeArray* p1) { return default; }
    internal static bool TopTools_MapOfShape_Add(global::NativeShapeMap* p0, global::TopoDS_Shape* p1) { return default; }
    internal static global::NativeShapeMap* TopTools_MapOfShape_Assign(global::NativeShapeMap* p0, void* p1) { return p0; }
    internal static global::NativeShapeMap* TopTools_MapOfShape_Construct(global::NativeShapeMap* p0) { return (global::NativeShapeMap*)p0; }
    internal static bool TopTools_MapOfShape_Differ(global::NativeShapeMap* p0, global::NativeShapeMap* p1) { return default; }
    internal static void TopTools_MapOfShape_Difference(global::NativeShapeMap* p0, global::NativeShapeMap* p1, global::NativeShapeMap* p2) { }
    internal static bool TopTools_MapOfShape_HasIntersection(global::NativeShapeMap* p0, global::NativeShapeMap* p1) { return default; }
    internal static bool TopTools_MapOfShape_Intersect(global::NativeShapeMap* p0, global::NativeShapeMap* p1) { return default; }
    internal static void TopTools_MapOfShape_Intersection(global::NativeShapeMap* p0, global::NativeShapeMap* p1, global::NativeShapeMap* p2) { }
    internal static bool TopTools_MapOfShape_IsEqual(global::NativeShapeMap* p0, global::NativeShapeMap* p1) { return default; }
    internal static void TopTools_MapOfShape_ReSize(global::NativeShapeMap* p0, int p1) { }
    internal static bool TopTools_MapOfShape_Remove(global::NativeShapeMap* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool TopTools_MapOfShape_Subtract(global::NativeShapeMap* p0, global::NativeShapeMap* p1) { return default; }
    internal static void TopTools_MapOfShape_Subtraction(global::NativeShapeMap* p0, global::NativeShapeMap* p1, global::NativeShapeMap* p2) { }
    internal static void TopTools_MapOfShape_Union(global::NativeShapeMap* p0, global::NativeShapeMap* p1, global::NativeShapeMap* p2) { }
    internal static bool TopTools_MapOfShape_Unite(global::NativeShapeMap* p0, global::NativeShapeMap* p1) { return default; }
    internal static void TopoDS_FrozenShape_Raise_1(sbyte* p0) { }
    internal static void TopoDS_LockedShape_Raise_1(sbyte* p0) { }
    internal static void TopoDS_Shape_Assign(void* p0, global::TopoDS_Shape* p1) { }
    internal static void TopoDS_UnCompatibleShapes_Raise_1(sbyte* p0) { }
    internal static bool Transient_IsKind(global::Standard_Transient* p0, void* p1) { return default; }
    internal static void Trunc_(void* p0, int p1) { }
    internal static global::IntAna_ResultType TypeInter(global::IntAna_QuadQuadGeo* p0) { return default; }
    internal static bool UnBind(void* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool UnBindHandleMapNative(global::HandleMapNative* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool UnBindShapeListDataMap(global::NativeShapeListDataMap* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool UnBindShapeRealMap(global::NativeShapeRealMap* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void UpperCase_(global::TCollection_AsciiString* p0) { }
    internal static int UsefullLength_(global::TCollection_AsciiString* p0) { return default; }
    internal static void V3d_BadValue_Raise(sbyte* p0) { }
    internal static void* V3d_BadValue_get_type() { return (void*)OcctKernel.Allocate(256); }
    internal static void V3d_DirectionalLight_SetDirection(global::V3d_DirectionalLight* p0, global::V3d_TypeOfOrientation p1) { }
    internal static void* V3d_DirectionalLight_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* V3d_PositionalLight_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static void* V3d_SpotLight_TypeDescriptor() { return (void*)OcctKernel.Allocate(256); }
    internal static char* V3d_TypeOfOrientationToString(global::V3d_TypeOfOrientation p0) { return OcctKernel.New<char>(); }
    internal static void V3d_View_At(global::V3d_View* p0, double* p1, double* p2, double* p3) { }
    internal static void V3d_View_AutoZFit(global::V3d_View* p0) { }
    internal static void V3d_View_AxialScale(global::V3d_View* p0, int p1, int p2, global::V3d_TypeOfAxe p3) { }
    internal static global::TELVIBEX.Occt.Graphic3d_TypeOfBackfacingModel V3d_View_BackFacingModel(global::V3d_View* p0) { return default; }
    internal static global::Graphic3d_RenderingParams* V3d_View_ChangeRenderingParams(global::V3d_View* p0) { return OcctKernel.New<global::Graphic3d_RenderingParams>(); }
    internal static bool V3d_View_ComputedMode(global::V3d_View* p0) { return default; }
    internal static int V3d_View_Convert(global::V3d_View* p0, double p1) { return default; }
    internal static double V3d_View_Depth(global::V3d_View* p0) { return default; }
    internal static void V3d_View_DepthFitAll(global::V3d_View* p0, double p1, double p2) { }
    internal static void V3d_View_DoMapping(global::V3d_View* p0) { }
    internal static void V3d_View_Eye(global::V3d_View* p0, double* p1, double* p2, double* p3) { }
    internal static void V3d_View_FitAll(global::V3d_View* p0, double p1, long p2) { }
    internal static void V3d_View_FitAll(global::V3d_View* p0, double p1, double p2, double p3, double p4) { }
    internal static void V3d_View_FitAll(global::V3d_View* p0, global::Bnd_Box* p1, double p2, long p3) { }
    internal static double V3d_View_Focale(global::V3d_View* p0) { return default; }
    internal static void V3d_View_GradientBackgroundColors(global::V3d_View* p0, global::Quantity_Color* p1, global::Quantity_Color* p2) { }
    internal static void V3d_View_GraduatedTrihedronDisplay(global::V3d_View* p0, global::Graphic3d_GraduatedTrihedron* p1) { }
    internal static void V3d_View_GraduatedTrihedronErase(global::V3d_View* p0) { }
    internal static bool V3d_View_IfMoreLights(global::V3d_View* p0) { return default; }
    internal static bool V3d_View_IfWindow(global::V3d_View* p0) { return default; }
    internal static void V3d_View_Invalidate(global::V3d_View* p0) { }
    internal static bool V3d_View_IsEmpty(global::V3d_View* p0) { return default; }
    internal static bool V3d_View_IsImageBasedLighting(global::V3d_View* p0) { return default; }
    internal static bool V3d_View_IsInvalidated(global::V3d_View* p0) { return default; }
    internal static int V3d_View_LightLimit(global::V3d_View* p0) { return default; }
    internal static void V3d_View_Move(global::V3d_View* p0, double p1, long p2) { }
    internal static void V3d_View_Move(global::V3d_View* p0, double p1, double p2, double p3, long p4) { }
    internal static void V3d_View_Move(global::V3d_View* p0, global::V3d_TypeOfAxe p1, double p2, long p3) { }
    internal static void V3d_View_MustBeResized(global::V3d_View* p0) { }
    internal static void V3d_View_Pan(global::V3d_View* p0, int p1, int p2, double p3, long p4) { }
    internal static void V3d_View_Panning(global::V3d_View* p0, double p1, double p2, double p3, long p4) { }
    internal static void V3d_View_Place(global::V3d_View* p0, int p1, int p2, double p3) { }
    internal static int V3d_View_PlaneLimit(global::V3d_View* p0) { return default; }
    internal static void V3d_View_Redraw(global::V3d_View* p0) { }
    internal static void V3d_View_Remove(global::V3d_View* p0) { }
    internal static bool V3d_View_RemoveSubview(global::V3d_View* p0, global::V3d_View* p1) { return default; }
    internal static global::Graphic3d_RenderingParams* V3d_View_RenderingParams(global::V3d_View* p0) { return OcctKernel.New<global::Graphic3d_RenderingParams>(); }
    internal static void V3d_View_Reset(global::V3d_View* p0, long p1) { }
    internal static void V3d_View_ResetViewMapping(global::V3d_View* p0) { }
    internal static void V3d_View_ResetViewOrientation(global::V3d_View* p0) { }
    internal static void V3d_View_Rotate(global::V3d_View* p0, double p1, long p2) { }
    internal static void V3d_View_Rotate(global::V3d_View* p0, double p1, double p2, double p3, long p4) { }
    internal static void V3d_View_Rotate(global::V3d_View* p0, double p1, double p2, double p3, double p4, double p5, double p6, long p7) { }
    internal static void V3d_View_Rotate(global::V3d_View* p0, global::V3d_TypeOfAxe p1, double p2, long p3) { }
    internal static void V3d_View_Rotate(global::V3d_View* p0, global::V3d_TypeOfAxe p1, double p2, double p3, double p4, double p5, long p6) { }
    internal static void V3d_View_Rotation(global::V3d_View* p0, int p1, int p2) { }
    internal static double V3d_View_Scale(global::V3d_View* p0) { return default; }
    internal static void V3d_View_SetAt(global::V3d_View* p0, double p1, double p2, double p3) { }
    internal static void V3d_View_SetAutoZFitMode(global::V3d_View* p0, byte p1, double p2) { }
    internal static void V3d_View_SetAxialScale(global::V3d_View* p0, double p1, double p2, double p3) { }
    internal static void V3d_View_SetAxis(global::V3d_View* p0, double p1, double p2, double p3, double p4, double p5, double p6) { }
    internal static void V3d_View_SetBackFacingModel(global::V3d_View* p0, global::Graphic3d_TypeOfBackfacingModel p1) { }
    internal static void V3d_View_SetBackgroundColor(global::V3d_View* p0, global::Quantity_Color* p1) { }
    internal static void V3d_View_SetBackgroundColor(global::V3d_View* p0, global::Quantity_TypeOfColor p1, double p2, double p3, double p4) { }
    internal static void V3d_View_SetBackgroundImage(global::V3d_View* p0, sbyte* p1, global::Aspect_FillMethod p2, long p3) { }
    internal static void V3d_View_SetBackgroundSkydome(global::V3d_View* p0, global::Aspect_SkydomeBackground* p1, long p2) { }
    internal static void V3d_View_SetBgGradientColors(global::V3d_View* p0, global::Quantity_Color* p1, global::Quantity_Color* p2, global::Aspect_GradientFillMethod p3, long p4) { }
    internal static void V3d_View_SetBgGradientStyle(global::V3d_View* p0, global::Aspect_GradientFillMethod p1, long p2) { }
    internal static void V3d_View_SetBgImageStyle(global::V3d_View* p0, global::Aspect_FillMethod p1, long p2) { }
    internal static void V3d_View_SetCenter(global::V3d_View* p0, int p1, int p2) { }
    internal static void V3d_View_SetComputedMode(global::V3d_View* p0, byte p1) { }
    internal static void V3d_View_SetDepth(global::V3d_View* p0, double p1) { }
    internal static void V3d_View_SetEye(global::V3d_View* p0, double p1, double p2, double p3) { }
    internal static void V3d_View_SetFocale(global::V3d_View* p0, double p1) { }
    internal static void V3d_View_SetFront(global::V3d_View* p0) { }
    internal static void V3d_View_SetGridActivity(global::V3d_View* p0, byte p1) { }
    internal static void V3d_View_SetImageBasedLighting(global::V3d_View* p0, long p1, long p2) { }
    internal static bool V3d_View_SetImmediateUpdate(global::V3d_View* p0, byte p1) { return default; }
    internal static void V3d_View_SetLightOff(global::V3d_View* p0) { }
    internal static void V3d_View_SetLightOn(global::V3d_View* p0) { }
    internal static void V3d_View_SetProj(global::V3d_View* p0, double p1, double p2, double p3) { }
    internal static void V3d_View_SetProj(global::V3d_View* p0, global::V3d_TypeOfOrientation p1, long p2) { }
    internal static void V3d_View_SetScale(global::V3d_View* p0, double p1) { }
    internal static void V3d_View_SetShadingModel(global::V3d_View* p0, global::Graphic3d_TypeOfShadingModel p1) { }
    internal static void V3d_View_SetSize(global::V3d_View* p0, double p1) { }
    internal static void V3d_View_SetTwist(global::V3d_View* p0, double p1) { }
    internal static void V3d_View_SetUp(global::V3d_View* p0, double p1, double p2, double p3) { }
    internal static void V3d_View_SetUp(global::V3d_View* p0, global::V3d_TypeOfOrientation p1) { }
    internal static void V3d_View_SetViewMappingDefault(global::V3d_View* p0) { }
    internal static void V3d_View_SetViewOrientationDefault(global::V3d_View* p0) { }
    internal static void V3d_View_SetVisualization(global::V3d_View* p0, global::V3d_TypeOfVisualization p1) { }
    internal static void V3d_View_SetZSize(global::V3d_View* p0, double p1) { }
    internal static void V3d_View_SetZoom(global::V3d_View* p0, double p1, long p2) { }
    internal static global::TELVIBEX.Occt.Graphic3d_TypeOfShadingModel V3d_View_ShadingModel(global::V3d_View* p0) { return default; }
    internal static void V3d_View_StartRotation(global::V3d_View* p0, int p1, int p2, double p3) { }
    internal static void V3d_View_StartZoomAtPoint(global::V3d_View* p0, int p1, int p2) { }
    internal static bool V3d_View_ToPixMap(global::V3d_View* p0, global::Image_PixMap* p1, global::V3d_ImageDumpOptions* p2) { return default; }
    internal static void V3d_View_Translate(global::V3d_View* p0, double p1, long p2) { }
    internal static void V3d_View_Translate(global::V3d_View* p0, double p1, double p2, double p3, long p4) { }
    internal static void V3d_View_Translate(global::V3d_View* p0, global::V3d_TypeOfAxe p1, double p2, long p3) { }
    internal static void V3d_View_TriedronDisplay(global::V3d_View* p0, global::Aspect_TypeOfTriedronPosition p1, global::Quantity_Color* p2, double p3, global::V3d_TypeOfVisualization p4) { }
    internal static void V3d_View_TriedronErase(global::V3d_View* p0) { }
    internal static void V3d_View_Turn(global::V3d_View* p0, double p1, long p2) { }
    internal static void V3d_View_Turn(global::V3d_View* p0, double p1, double p2, double p3, long p4) { }
    internal static void V3d_View_Turn(global::V3d_View* p0, global::V3d_TypeOfAxe p1, double p2, long p3) { }
    internal static double V3d_View_Twist(global::V3d_View* p0) { return default; }
    internal static global::TELVIBEX.Occt.V3d_TypeOfView V3d_View_Type(global::V3d_View* p0) { return default; }
    internal static void V3d_View_Update(global::V3d_View* p0) { }
    internal static void V3d_View_UpdateLights(global::V3d_View* p0) { }
    internal static global::TELVIBEX.Occt.V3d_TypeOfVisualization V3d_View_Visualization(global::V3d_View* p0) { return default; }
    internal static void V3d_View_WindowFit(global::V3d_View* p0, int p1, int p2, int p3, int p4) { }
    internal static void V3d_View_ZBufferTriedronSetup(global::V3d_View* p0, global::Quantity_Color* p1, global::Quantity_Color* p2, global::Quantity_Color* p3, double p4, double p5, int p6) { }
    internal static void V3d_View_ZFitAll(global::V3d_View* p0, double p1) { }
    internal static double V3d_View_ZSize(global::V3d_View* p0) { return default; }
    internal static void V3d_View_Zoom(global::V3d_View* p0, int p1, int p2, int p3, int p4) { }
    internal static void V3d_View_ZoomAtPoint(global::V3d_View* p0, int p1, int p2, int p3, int p4) { }
    internal static double* Value(global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeReal.Iterator.__Internal* p0) { return OcctKernel.New<double>(); }
    internal static double* ValueShapeRealMapIterator(global::NativeShapeRealMap.Iterator* p0) { return OcctKernel.New<double>(); }
    internal static sbyte Value_(global::TCollection_AsciiString* p0, int p1) { return default; }
    internal static sbyte Vec2bDot(global::NativeVec2bData* p0, global::NativeVec2bData* p1) { return default; }
    internal static sbyte Vec2bModulus(global::NativeVec2bData* p0) { return default; }
    internal static void Vec2bMultiply(global::NativeVec2bData* p0, sbyte p1) { }
    internal static sbyte Vec2bSquareModulus(global::NativeVec2bData* p0) { return default; }
    internal static uint Vec2uDot(global::NativeVec2uData* p0, global::NativeVec2uData* p1) { return default; }
    internal static uint Vec2uModulus(global::NativeVec2uData* p0) { return default; }
    internal static uint Vec2uSquareModulus(global::NativeVec2uData* p0) { return default; }
    internal static byte Vec2ubDot(global::NativeVec2ubData* p0, global::NativeVec2ubData* p1) { return default; }
    internal static byte Vec2ubModulus(global::NativeVec2ubData* p0) { return default; }
    internal static void Vec2ubMultiply(global::NativeVec2ubData* p0, byte p1) { }
    internal static byte Vec2ubSquareModulus(global::NativeVec2ubData* p0) { return default; }
    internal static float Vec3fDot(global::NativeVec3fData* p0, global::NativeVec3fData* p1) { return default; }
    internal static bool Vec3fIsEqual(global::NativeVec3fData* p0, global::NativeVec3fData* p1) { return default; }
    internal static float Vec3fMaxComp(global::NativeVec3fData* p0) { return default; }
    internal static float Vec3fMinComp(global::NativeVec3fData* p0) { return default; }
    internal static float Vec3fModulus(global::NativeVec3fData* p0) { return default; }
    internal static void Vec3fMultiply(global::NativeVec3fData* p0, float p1) { }
    internal static void Vec3fNormalize(global::NativeVec3fData* p0) { }
    internal static float Vec3fSquareModulus(global::NativeVec3fData* p0) { return default; }
    internal static double Vec4d_Dot(global::NativeVec4d* p0, global::NativeVec4d* p1) { return default; }
    internal static byte Vec4ubDot(global::NativeVec4ub* p0, global::NativeVec4ub* p1) { return default; }
    internal static bool Vec4ubIsEqual(global::NativeVec4ub* p0, global::NativeVec4ub* p1) { return default; }
    internal static byte Vec4ubMaxComp(global::NativeVec4ub* p0) { return default; }
    internal static byte Vec4ubMinComp(global::NativeVec4ub* p0) { return default; }
    internal static void Vec4ubMultiply(global::NativeVec4ub* p0, byte p1) { }
    internal static float Vertex_Distance(global::Graphic3d_Vertex* p0, global::Graphic3d_Vertex* p1) { return default; }
    internal static void WNT_Window_Map(global::WNT_Window* p0, int p1) { }
    internal static uint WNT_Window_MouseButtonsAsync() { return default; }
    internal static uint WNT_Window_MouseButtonsFromEvent(uint p0) { return default; }
    internal static uint WNT_Window_MouseKeyFlagsAsync() { return default; }
    internal static uint WNT_Window_MouseKeyFlagsFromEvent(uint p0) { return default; }
    internal static int WNT_Window_RegisterRawInputDevices(global::WNT_Window* p0, uint p1) { return default; }
    internal static void WNT_Window_SetCursor(global::WNT_Window* p0, void* p1) { }
    internal static void WNT_Window_SetPos(global::WNT_Window* p0, int p1, int p2, int p3, int p4) { }
    internal static uint WNT_Window_VirtualKeyFromNative(int p0) { return default; }
    internal static void WireClearModes(global::ShapeFix_Wire* p0) { }
    internal static void WireClearStatuses(global::ShapeFix_Wire* p0) { }
    internal static bool WireFixClosed(global::ShapeFix_Wire* p0, double p1) { return default; }
    internal static bool WireFixConnected(global::ShapeFix_Wire* p0, double p1) { return default; }
    internal static bool WireFixConnected(global::ShapeFix_Wire* p0, int p1, double p2) { return default; }
    internal static bool WireFixDegenerated(global::ShapeFix_Wire* p0) { return default; }
    internal static bool WireFixDegenerated(global::ShapeFix_Wire* p0, int p1) { return default; }
    internal static bool WireFixEdgeCurves(global::ShapeFix_Wire* p0) { return default; }
    internal static bool WireFixGap2d(global::ShapeFix_Wire* p0, int p1, bool p2) { return default; }
    internal static bool WireFixGap3d(global::ShapeFix_Wire* p0, int p1, bool p2) { return default; }
    internal static bool WireFixGaps2d(global::ShapeFix_Wire* p0) { return default; }
    internal static bool WireFixGaps3d(global::ShapeFix_Wire* p0) { return default; }
    internal static bool WireFixLacking(global::ShapeFix_Wire* p0, bool p1) { return default; }
    internal static bool WireFixLacking(global::ShapeFix_Wire* p0, int p1, bool p2) { return default; }
    internal static bool WireFixNotchedEdges(global::ShapeFix_Wire* p0) { return default; }
    internal static bool WireFixReorder(global::ShapeFix_Wire* p0, bool p1) { return default; }
    internal static bool WireFixReorder(global::ShapeFix_Wire* p0, global::ShapeAnalysis_WireOrder* p1) { return default; }
    internal static bool WireFixSeam(global::ShapeFix_Wire* p0, int p1) { return default; }
    internal static bool WireFixSelfIntersection(global::ShapeFix_Wire* p0) { return default; }
    internal static bool WireFixShifted(global::ShapeFix_Wire* p0) { return default; }
    internal static int WireFixSmall(global::ShapeFix_Wire* p0, bool p1, double p2) { return default; }
    internal static bool WireFixSmall(global::ShapeFix_Wire* p0, int p1, bool p2, double p3) { return default; }
    internal static bool WireFixTails(global::ShapeFix_Wire* p0) { return default; }
    internal static int WireNbEdges(global::ShapeFix_Wire* p0) { return default; }
    internal static bool WirePerform(global::ShapeFix_Wire* p0) { return default; }
    internal static void WireSetMaxTailAngle(global::ShapeFix_Wire* p0, double p1) { }
    internal static void WireSetMaxTailWidth(global::ShapeFix_Wire* p0, double p1) { }
    internal static bool _FindNext() { return default; }
    internal static bool _Init() { return default; }
    internal static void _OnDispose() { }
    internal static global::SelectMgr_SortCriterion* _SelMgrSelMgrIndexedDataMapOfIntegerSelectionChangeFromIndex(global::OwnerCriterionMapNative* p0, int p1) { return OcctKernel.New<global::SelectMgr_SortCriterion>(); }
    internal static void _SelMgrSelMgrIndexedDataMapOfIntegerSelectionRemoveFromIndex(global::OwnerCriterionMapNative* p0, int p1) { }
    internal static void _SelMgrSelMgrIndexedDataMapOfIntegerSelectionRemoveLast(global::OwnerCriterionMapNative* p0) { }
    internal static void _SelMgrSelMgrIndexedDataMapOfIntegerSelectionSwap(global::OwnerCriterionMapNative* p0, int p1, int p2) { }
    internal static global::OwnerCriterionMapNative* _SelectMgr_IndexedDataMapOfOwnerCriterionAssign(global::OwnerCriterionMapNative* p0, global::OwnerCriterionMapNative* p1) { return (global::OwnerCriterionMapNative*)p0; }
    internal static global::OwnerCriterionMapNative* _SelectMgr_IndexedDataMapOfOwnerCriterionConstructor(global::OwnerCriterionMapNative* p0) { return (global::OwnerCriterionMapNative*)p0; }
    internal static void _SelectMgr_IndexedDataMapOfOwnerCriterionExchange(global::NCollection_BaseMap* p0, global::NCollection_BaseMap* p1) { }
    internal static void _SelectMgr_IndexedDataMapOfOwnerCriterionReSize(global::OwnerCriterionMapNative* p0, int p1) { }
    internal static void _SelectMgr_MapOfObjectSensitives_MapIteratorNext(global::NCollection_BaseMap.Iterator* p0) { }
    internal static void _SelectMgr_SequenceOfSelectionClear(global::TELVIBEX.Occt.NativeSequence4* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void _SelectMgr_SequenceOfSelectionExchange(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void _SelectMgr_SequenceOfSelectionReverse(global::NCollection_BaseSequence* p0) { }
    internal static void _SelectMgr_SequenceOfSelectionSplit(global::NCollection_BaseSequence* p0, int p1, global::NCollection_BaseSequence* p2) { }
    internal static void __ExceptionPtrCopy(void* p0, void* p1) { }
    internal static void __ExceptionPtrDestroy(void* p0) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, void* p1) { }
    internal static void ___CxxCallUnwindDelDtor(void* p0, global::OwnerCriterionMapNative* p1) { }
    internal static void ___CxxCallUnwindDelDtor(void* p0, global::_SelectMgr_MapOfObjectSensitives* p1) { }
    internal static void ___CxxCallUnwindDelDtor(void* p0, global::BsyIndexBounds* p1) { }
    internal static void ___CxxCallUnwindDelDtor(void* p0, global::BszIndexBounds* p1) { }
    internal static void ___CxxCallUnwindDelDtor(void* p0, global::IntMatrixBounds* p1) { }
    internal static void ___CxxCallUnwindDelDtor(void* p0, global::SelectMgr_SortCriterion* p1) { }
    internal static void ___CxxCallUnwindDelDtor(void* p0, global::TCollection_AsciiString* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::TCollection_ExtendedString* p1) { }
    internal static void ___CxxCallUnwindDelDtor(void* p0, void* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::BinTools_LocationSet* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::Dir2dArrayNative* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::Lin2dArrayNative* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeArray2* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeCirc2dHArray2* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeCollection* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeContainer* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeDataMap3* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeDirHArray2* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeMapOfLocation* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeMapReal* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeMapTransient* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeMouseGestureMap* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeMouseSelectionSchemeMap* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::PntArrayNative2* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::ShapeFix_WireSegment* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::bhz* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeArray2OfReal* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeArray2OfTransient* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeIntArray* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeArray2OfXY* p1) { }
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::NativeArray2OfXYZ* p1) { }
    internal static void ____AIS_MouseGestureMapAssign(global::NativeMouseGestureMap* p0, global::NativeMouseGestureMap* p1) { }
    internal static global::NativeMouseGestureMap* ____AIS_MouseGestureMapO(nint p0) { return OcctKernel.New<global::NativeMouseGestureMap>(); }
    internal static void ____AIS_MouseSelectionSchemeMapAssign(global::NativeMouseSelectionSchemeMap* p0, global::NativeMouseSelectionSchemeMap* p1) { }
    internal static global::NativeMouseSelectionSchemeMap* ____AIS_MouseSelectionSchemeMapO(nint p0) { return OcctKernel.New<global::NativeMouseSelectionSchemeMap>(); }
    internal static void ____AIS_ViewInputBufferAssign(global::AIS_ViewInputBuffer* p0, void* p1) { }
    internal static global::AIS_ViewInputBuffer* ____AIS_ViewInputBufferO(nint p0) { return OcctKernel.New<global::AIS_ViewInputBuffer>(); }
    internal static int ____Alloc(int p0) { return (int)(nint)OcctKernel.Allocate((nuint)p0); }
    internal static void ____CxxCallUnwindDelDtor(void* p0, nint p1) { }
    internal static void ____Delete(nint p0, int p1) { }
    internal static int ____StandardAllocate(int p0) { return (int)(nint)OcctKernel.Allocate((nuint)p0); }
    internal static void _invoke_watson(int p0, int p1, int p2, uint p3, uint p4) { }
    internal static void _invoke_watson(void* p0, void* p1, void* p2, uint p3, uint p4) { }
    internal static bool aabl(global::SelectMgr_ViewClipRange* p0, double p1) { return default; }
    internal static void aact(global::SelectMgr_ViewClipRange* p0) { }
    internal static void aafo(global::NativeSequence5* p0, global::TELVIBEX.Occt.NativeSequence5* p1) { }
    internal static bool aagh(global::NativeDataMap5* p0, global::TopoDS_Shape* p1) { return default; }
    internal static global::NativeListOfReal* aagj(global::NativeDataMap5* p0, global::TopoDS_Shape* p1, global::NativeListOfReal* p2) { return OcctKernel.New<global::NativeListOfReal>(); }
    internal static bool aagk(global::NativeDataMap5* p0, global::TopoDS_Shape* p1, global::NativeListOfReal* p2) { return default; }
    internal static void aagl(global::NativeDataMap5* p0, int p1) { }
    internal static global::NativeDataMap5* aagn(global::NativeDataMap5* p0, global::NativeDataMap5* p1) { return (global::NativeDataMap5*)p0; }
    internal static global::NativeDataMap5* aagp(global::NativeDataMap5* p0) { return (global::NativeDataMap5*)p0; }
    internal static void aahc(global::ShapeAnalysis_Shell* p0, uint p1) { }
    internal static void aahg(global::ShapeAnalysis_CheckSmallFace* p0, uint p1) { }
    internal static void aahh(global::ShapeAnalysis_CanonicalRecognition* p0, uint p1) { }
    internal static void aahi(global::ShapeAnalysis_WireVertex* p0) { }
    internal static void aahj(global::ShapeAnalysis_WireOrder* p0) { }
    internal static void aahl(global::ShapeAnalysis_ShapeContents* p0) { }
    internal static void aahm(global::ShapeAnalysis_FreeBoundsProperties* p0) { }
    internal static void aahn(global::ShapeAnalysis_FreeBounds* p0) { }
    internal static bool aajg(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static int aamb(global::ShapeAnalysis_FreeBoundsProperties* p0) { return default; }
    internal static bool aame(global::ShapeAnalysis_FreeBoundsProperties* p0) { return default; }
    internal static void aaoo(void* p0, void* p1) { }
    internal static global::ShapeFix_WireSegment* aapo(global::ShapeFix_WireSegment* p0) { return (global::ShapeFix_WireSegment*)p0; }
    internal static void aapp(global::ShapeFix_WireSegment* p0) { }
    internal static bool aaqr(global::NativeShapeBox2dMap* p0, global::TopoDS_Shape* p1) { return default; }
    internal static global::Bnd_Box2d* aaqt(global::NativeShapeBox2dMap* p0, global::TopoDS_Shape* p1, global::Bnd_Box2d* p2) { return p2; }
    internal static bool aaqu(global::NativeShapeBox2dMap* p0, global::TopoDS_Shape* p1, global::Bnd_Box2d* p2) { return default; }
    internal static void aaqv(global::NativeShapeBox2dMap* p0, int p1) { }
    internal static global::NativeShapeBox2dMap* aaqx(global::NativeShapeBox2dMap* p0, void* p1) { return p0; }
    internal static global::NativeShapeBox2dMap* aaqz(global::NativeShapeBox2dMap* p0) { return (global::NativeShapeBox2dMap*)p0; }
    internal static void aard(global::NativeWireSegmentSequence* p0, global::NativeWireSegmentSequence.Iterator* p1, global::ShapeFix_WireSegment* p2) { }
    internal static void aard(global::NativeWireSegmentSequence* p0, int p1, global::ShapeFix_WireSegment* p2) { }
    internal static void aarf(global::NativeWireSegmentSequence* p0, global::ShapeFix_WireSegment* p1) { }
    internal static void aarg(global::NativeWireSegmentSequence* p0, global::ShapeFix_WireSegment* p1) { }
    internal static void aark(global::NativeWireSegmentSequence* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static void aasm(global::ShapeFix_EdgeConnect* p0, int p1) { }
    internal static void aasr(global::ShapeFix_FreeBounds* p0) { }
    internal static void aass(global::ShapeFix_FaceConnect* p0) { }
    internal static void aawx(global::opencascade.chm* p0) { }
    internal static void abaj(global::ShapeUpgrade_ShellSewing* p0, int p1) { }
    internal static void abfo(sbyte* p0) { }
    internal static void* abfs() { return (void*)OcctKernel.Allocate(256); }
    internal static void abgb(sbyte* p0) { }
    internal static void* abgf() { return (void*)OcctKernel.Allocate(256); }
    internal static void abgo(sbyte* p0) { }
    internal static void* abgs() { return (void*)OcctKernel.Allocate(256); }
    internal static void abhb(sbyte* p0) { }
    internal static void* abhf() { return (void*)OcctKernel.Allocate(256); }
    internal static void abho(sbyte* p0) { }
    internal static void abke(sbyte* p0) { }
    internal static void abkm(global::Standard_ReadLineBuffer* p0) { }
    internal static void abma(global::Standard_ReadBuffer* p0, long p1, uint p2, bool p3) { }
    internal static void abmi(sbyte* p0) { }
    internal static void abms(sbyte* p0) { }
    internal static void abnc(sbyte* p0) { }
    internal static void abnj(sbyte* p0) { }
    internal static void abnt(sbyte* p0) { }
    internal static void abod(sbyte* p0) { }
    internal static void abon(sbyte* p0) { }
    internal static void* abot() { return (void*)OcctKernel.Allocate(256); }
    internal static void abpa(sbyte* p0) { }
    internal static void abpk(sbyte* p0) { }
    internal static void* abtx() { return (void*)OcctKernel.Allocate(256); }
    internal static void* abua() { return (void*)OcctKernel.Allocate(256); }
    internal static void abuh(sbyte* p0) { }
    internal static void abuo(sbyte* p0) { }
    internal static void* abur() { return (void*)OcctKernel.Allocate(256); }
    internal static void* abuu() { return (void*)OcctKernel.Allocate(256); }
    internal static void* abux() { return (void*)OcctKernel.Allocate(256); }
    internal static void* abva() { return (void*)OcctKernel.Allocate(256); }
    internal static void* abvd() { return (void*)OcctKernel.Allocate(256); }
    internal static void* abvg() { return (void*)OcctKernel.Allocate(256); }
    internal static void* abvj() { return (void*)OcctKernel.Allocate(256); }
    internal static void abvq(sbyte* p0) { }
    internal static void* abvt() { return (void*)OcctKernel.Allocate(256); }
    internal static void* abvw() { return (void*)OcctKernel.Allocate(256); }
    internal static void* abvz() { return (void*)OcctKernel.Allocate(256); }
    internal static void acro(global::NativeXYZSequence* p0, global::NativeSequenceOfXYZ* p1) { }
    internal static void acse(global::NativeXYSequence* p0, global::NativeXYSequence* p1) { }
    internal static void acsu(global::TELVIBEX.Occt.NativeVec2dSequence* p0, global::TELVIBEX.Occt.NativeVec2dSequence* p1) { }
    internal static void actk(global::TELVIBEX.Occt.NativeVecSequence* p0, global::TELVIBEX.Occt.NativeVecSequence* p1) { }
    internal static void acua(global::TELVIBEX.Occt.NativePnt2dSequence* p0, global::TELVIBEX.Occt.NativePnt2dSequence* p1) { }
    internal static void acuo(global::TELVIBEX.Occt.NativePntSequence* p0, global::TELVIBEX.Occt.NativePntSequence* p1) { }
    internal static void acvc(global::NativeDir2dSequence* p0, global::NativeDir2dSequence* p1) { }
    internal static void acvs(global::NativeDirSequence* p0, global::NativeDirSequence* p1) { }
    internal static void adgk(global::NativeSequenceOfAx1* p0, global::NativeSequenceNode* p1) { }
    internal static void adgo(void* p0, void* p1) { }
    internal static void adgu(global::NativeXYSequence* p0, void* p1) { }
    internal static void adha(global::TELVIBEX.Occt.NativeVec2dSequence* p0, void* p1) { }
    internal static void adhg(global::TELVIBEX.Occt.NativeVecSequence* p0, void* p1) { }
    internal static void adho(void* p0, void* p1) { }
    internal static void adhu(global::NativeDirSequence* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static void adsa(global::NativeSequenceAddress* p0, global::NativeSequenceNode* p1) { }
    internal static void adtb(global::NativeMapTransient* p0, int p1) { }
    internal static global::NativeMapTransient* adtd(global::NativeMapTransient* p0, void* p1) { return p0; }
    internal static global::NativeMapTransient* adtf(global::NativeMapTransient* p0) { return (global::NativeMapTransient*)p0; }
    internal static void adty(global::NativeMapReal* p0, int p1) { }
    internal static global::NativeMapReal* adua(global::NativeMapReal* p0, void* p1) { return p0; }
    internal static global::NativeMapReal* aduc(global::NativeMapReal* p0) { return (global::NativeMapReal*)p0; }
    internal static global::NativeIntegerMap* aduu(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1) { return (global::NativeIntegerMap*)p0; }
    internal static global::NativeIntegerMap* aduw(global::NativeIntegerMap* p0) { return p0; }
    internal static bool advl(global::CollectionListHandle* p0, global::TCollection_AsciiString* p1) { return default; }
    internal static bool advo(global::CollectionListHandle* p0, global::TCollection_AsciiString* p1) { return default; }
    internal static void advp(global::CollectionListHandle* p0, int p1) { }
    internal static global::CollectionListHandle* advr(global::CollectionListHandle* p0, global::CollectionListHandle* p1) { return (global::CollectionListHandle*)p0; }
    internal static global::CollectionListHandle* advt(global::CollectionListHandle* p0) { return p0; }
    internal static global::TCollection_AsciiString* adxc(global::AsciiStringListHandle* p0, global::TCollection_AsciiString* p1, global::AsciiStringIteratorHandle* p2) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static global::TCollection_AsciiString* adxd(global::AsciiStringListHandle* p0, global::TCollection_AsciiString* p1, global::AsciiStringIteratorHandle* p2) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static global::TCollection_AsciiString* adxg(global::AsciiStringListHandle* p0, global::TCollection_AsciiString* p1) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static global::TCollection_AsciiString* adxh(global::AsciiStringListHandle* p0, global::TCollection_AsciiString* p1) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static void adxr(global::TransientSequenceNative* p0, global::TransientSequenceNative* p1) { }
    internal static void adzv(global::NativeHandleCollection* p0, global::TELVIBEX.Occt.NativeExtStringSequence.Iterator* p1, global::TCollection_ExtendedString* p2) { }
    internal static void adzv(global::NativeHandleCollection* p0, int p1, global::TCollection_ExtendedString* p2) { }
    internal static void adzx(global::NativeHandleCollection* p0, global::TCollection_ExtendedString* p1) { }
    internal static void aeai(global::TELVIBEX.Occt.NativeAsciiSequence* p0, global::TELVIBEX.Occt.NativeAsciiSequence.Iterator* p1, global::TCollection_AsciiString* p2) { }
    internal static void aeai(global::TELVIBEX.Occt.NativeAsciiSequence* p0, int p1, global::TCollection_AsciiString* p2) { }
    internal static void aeai(global::NativeAsciiSequence* p0, global::NativeAsciiSequence.Iterator* p1, global::TCollection_AsciiString* p2) { }
    internal static void aeai(global::NativeAsciiSequence* p0, int p1, global::TCollection_AsciiString* p2) { }
    internal static void aeak(void* p0, global::TCollection_AsciiString* p1) { }
    internal static void aebc(global::NativeTransientMap* p0, int p1) { }
    internal static global::NativeTransientMap* aebe(global::NativeTransientMap* p0, global::NativeTransientMap* p1) { return (global::NativeTransientMap*)p0; }
    internal static global::NativeTransientMap* aebg(global::NativeTransientMap* p0) { return p0; }
    internal static bool aebk(global::NativeIntegerOpaqueMap* p0, global::TCollection_ExtendedString* p1) { return default; }
    internal static void aebn(global::NativeIntegerOpaqueMap* p0, int p1) { }
    internal static global::NativeIntegerOpaqueMap* aebp(global::NativeIntegerOpaqueMap* p0, global::NativeIntegerOpaqueMap* p1) { return (global::NativeIntegerOpaqueMap*)p0; }
    internal static global::NativeIntegerOpaqueMap* aebr(global::NativeIntegerOpaqueMap* p0) { return p0; }
    internal static void aebz(global::NativeIntegerTransientMap* p0, int p1) { }
    internal static global::NativeIntegerTransientMap* aecb(global::NativeIntegerTransientMap* p0, global::NativeIntegerTransientMap* p1) { return (global::NativeIntegerTransientMap*)p0; }
    internal static global::NativeIntegerTransientMap* aecd(global::NativeIntegerTransientMap* p0) { return (global::NativeIntegerTransientMap*)p0; }
    internal static void aeck(global::NativeIntegerRealMap* p0, int p1) { }
    internal static global::NativeIntegerRealMap* aecm(global::NativeIntegerRealMap* p0, global::NativeIntegerRealMap* p1) { return (global::NativeIntegerRealMap*)p0; }
    internal static global::NativeIntegerRealMap* aeco(global::NativeIntegerRealMap* p0) { return (global::NativeIntegerRealMap*)p0; }
    internal static void aecz(global::NativeIntegerListMap* p0, int p1) { }
    internal static global::NativeIntegerListMap* aedb(global::NativeIntegerListMap* p0, global::NativeIntegerListMap* p1) { return (global::NativeIntegerListMap*)p0; }
    internal static global::NativeIntegerListMap* aedd(global::NativeIntegerListMap* p0) { return (global::NativeIntegerListMap*)p0; }
    internal static void aedk(void* p0, int p1) { }
    internal static global::NativeIntegerMap2* aedm(void* p0, global::NativeIntegerMap2* p1) { return OcctKernel.New<global::NativeIntegerMap2>(); }
    internal static global::NativeIntegerMap2* aedo(global::NativeIntegerMap2* p0) { return (global::NativeIntegerMap2*)p0; }
    internal static bool aely(global::NativeMapTransient* p0, global::NativeMapTransient* p1) { return default; }
    internal static void aelz(global::NativeMapTransient* p0, global::NativeMapTransient* p1, global::NativeMapTransient* p2) { }
    internal static bool aema(global::NativeMapTransient* p0, global::NativeMapTransient* p1) { return default; }
    internal static void aemb(global::NativeMapTransient* p0, global::NativeMapTransient* p1, global::NativeMapTransient* p2) { }
    internal static bool aemc(global::NativeMapTransient* p0, global::NativeMapTransient* p1) { return default; }
    internal static void aemd(global::NativeMapTransient* p0, global::NativeMapTransient* p1, global::NativeMapTransient* p2) { }
    internal static bool aeme(global::NativeMapTransient* p0, global::NativeMapTransient* p1) { return default; }
    internal static bool aemf(global::NativeMapTransient* p0, global::NativeMapTransient* p1) { return default; }
    internal static void aemg(global::NativeMapTransient* p0, global::NativeMapTransient* p1, global::NativeMapTransient* p2) { }
    internal static bool aemh(global::NativeMapTransient* p0, global::NativeMapTransient* p1) { return default; }
    internal static bool aemj(global::NativeMapReal* p0, global::NativeMapReal* p1) { return default; }
    internal static void aemk(global::NativeMapReal* p0, global::NativeMapReal* p1, global::NativeMapReal* p2) { }
    internal static bool aeml(global::NativeMapReal* p0, global::NativeMapReal* p1) { return default; }
    internal static void aemm(global::NativeMapReal* p0, global::NativeMapReal* p1, global::NativeMapReal* p2) { }
    internal static bool aemn(global::NativeMapReal* p0, global::NativeMapReal* p1) { return default; }
    internal static void aemo(global::NativeMapReal* p0, global::NativeMapReal* p1, global::NativeMapReal* p2) { }
    internal static bool aemp(global::NativeMapReal* p0, global::NativeMapReal* p1) { return default; }
    internal static bool aemq(global::NativeMapReal* p0, global::NativeMapReal* p1) { return default; }
    internal static void aemr(global::NativeMapReal* p0, global::NativeMapReal* p1, global::NativeMapReal* p2) { }
    internal static bool aems(global::NativeMapReal* p0, global::NativeMapReal* p1) { return default; }
    internal static bool aemt(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1) { return default; }
    internal static void aemu(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1, global::NativeIntegerMap* p2) { }
    internal static bool aemv(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1) { return default; }
    internal static void aemw(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1, global::NativeIntegerMap* p2) { }
    internal static bool aemx(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1) { return default; }
    internal static void aemy(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1, global::NativeIntegerMap* p2) { }
    internal static bool aemz(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1) { return default; }
    internal static bool aena(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1) { return default; }
    internal static void aenb(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1, global::NativeIntegerMap* p2) { }
    internal static bool aenc(global::NativeIntegerMap* p0, global::NativeIntegerMap* p1) { return default; }
    internal static bool aend(global::CollectionListHandle* p0, global::CollectionListHandle* p1) { return default; }
    internal static void aene(global::CollectionListHandle* p0, global::CollectionListHandle* p1, global::CollectionListHandle* p2) { }
    internal static bool aenf(global::CollectionListHandle* p0, global::CollectionListHandle* p1) { return default; }
    internal static void aeng(global::CollectionListHandle* p0, global::CollectionListHandle* p1, global::CollectionListHandle* p2) { }
    internal static bool aenh(global::CollectionListHandle* p0, global::CollectionListHandle* p1) { return default; }
    internal static void aeni(global::CollectionListHandle* p0, global::CollectionListHandle* p1, global::CollectionListHandle* p2) { }
    internal static bool aenj(global::CollectionListHandle* p0, global::CollectionListHandle* p1) { return default; }
    internal static bool aenk(global::CollectionListHandle* p0, global::CollectionListHandle* p1) { return default; }
    internal static void aenl(global::CollectionListHandle* p0, global::CollectionListHandle* p1, global::CollectionListHandle* p2) { }
    internal static bool aenm(global::CollectionListHandle* p0, global::CollectionListHandle* p1) { return default; }
    internal static void aeuv(global::NativeSequenceOfReal* p0, global::NativeSequenceOfReal* p1) { }
    internal static void aevj(global::IntegerSequenceNative* p0, global::IntegerSequenceNative* p1) { }
    internal static void aexc(global::NativeHandleCollection* p0, global::TCollection_ExtendedString* p1) { }
    internal static void aexq(void* p0, void* p1) { }
    internal static void aeyh(global::TColStd_PackedMapOfInteger.Iterator* p0) { }
    internal static void aeyj(global::TColStd_PackedMapOfInteger.Iterator* p0) { }
    internal static void aeyk(global::TColStd_PackedMapOfInteger.Iterator* p0, global::TColStd_PackedMapOfInteger* p1) { }
    internal static void afgi(global::NativeIntegerMap* p0, int p1) { }
    internal static void afgv(global::TransientSequenceNative* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void afhd(global::TELVIBEX.Occt.NativeHExtSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void afhk(global::TELVIBEX.Occt.NativeAsciiSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void afht(void* p0, void* p1) { }
    internal static bool afoe(global::NativeMapOfLocation* p0, global::TopLoc_Location* p1) { return default; }
    internal static bool afoh(global::NativeMapOfLocation* p0, global::TopLoc_Location* p1) { return default; }
    internal static void afoi(global::NativeMapOfLocation* p0, int p1) { }
    internal static global::NativeMapOfLocation* afok(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1) { return (global::NativeMapOfLocation*)p0; }
    internal static global::NativeMapOfLocation* afom(global::NativeMapOfLocation* p0) { return (global::NativeMapOfLocation*)p0; }
    internal static bool afop(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1) { return default; }
    internal static void afoq(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1, global::NativeMapOfLocation* p2) { }
    internal static bool afor(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1) { return default; }
    internal static void afos(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1, global::NativeMapOfLocation* p2) { }
    internal static bool afot(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1) { return default; }
    internal static void afou(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1, global::NativeMapOfLocation* p2) { }
    internal static bool afov(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1) { return default; }
    internal static bool afow(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1) { return default; }
    internal static void afox(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1, global::NativeMapOfLocation* p2) { }
    internal static bool afoy(global::NativeMapOfLocation* p0, global::NativeMapOfLocation* p1) { return default; }
    internal static void afux(global::TopoDS_TShape* p0, bool p1) { }
    internal static bool agaj(global::NativeBoxMapHandle* p0, global::TopoDS_Shape* p1) { return default; }
    internal static global::Bnd_Box* agal(global::NativeBoxMapHandle* p0, global::TopoDS_Shape* p1, global::Bnd_Box* p2) { return OcctKernel.New<global::Bnd_Box>(); }
    internal static bool agam(global::NativeBoxMapHandle* p0, global::TopoDS_Shape* p1, global::Bnd_Box* p2) { return default; }
    internal static void agan(global::NativeBoxMapHandle* p0, int p1) { }
    internal static global::NativeBoxMapHandle* agap(global::NativeBoxMapHandle* p0, global::NativeBoxMapHandle* p1) { return (global::NativeBoxMapHandle*)p0; }
    internal static global::NativeBoxMapHandle* agar(global::NativeBoxMapHandle* p0) { return (global::NativeBoxMapHandle*)p0; }
    internal static bool agau(global::AncestorsLinkage* p0, global::TopoDS_Shape* p1) { return default; }
    internal static global::TopoDS_Shape* agav(global::AncestorsLinkage* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { return OcctKernel.New<global::TopoDS_Shape>(); }
    internal static bool agbd(global::NativeSequenceMapHandle* p0, global::TopoDS_Shape* p1) { return default; }
    internal static global::NativeShapeSequence* agbf(global::NativeSequenceMapHandle* p0, global::TopoDS_Shape* p1, global::NativeShapeSequence* p2) { return OcctKernel.New<global::NativeShapeSequence>(); }
    internal static bool agbg(global::NativeSequenceMapHandle* p0, global::TopoDS_Shape* p1, global::NativeShapeSequence* p2) { return default; }
    internal static void agbh(global::NativeSequenceMapHandle* p0, int p1) { }
    internal static global::NativeSequenceMapHandle* agbj(global::NativeSequenceMapHandle* p0, global::NativeSequenceMapHandle* p1) { return (global::NativeSequenceMapHandle*)p0; }
    internal static global::NativeSequenceMapHandle* agbl(global::NativeSequenceMapHandle* p0) { return (global::NativeSequenceMapHandle*)p0; }
    internal static void agbo(global::NativeShapeSequence* p0, global::NativeShapeSequence.Iterator* p1, global::TopoDS_Shape* p2) { }
    internal static void agbo(global::NativeShapeSequence* p0, int p1, global::TopoDS_Shape* p2) { }
    internal static void agbq(global::NativeShapeSequence* p0, global::TopoDS_Shape* p1) { }
    internal static bool agda(global::ShapeIntegerMapNative* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void agdd(global::ShapeIntegerMapNative* p0, int p1) { }
    internal static global::ShapeIntegerMapNative* agdf(global::ShapeIntegerMapNative* p0, global::ShapeIntegerMapNative* p1) { return (global::ShapeIntegerMapNative*)p0; }
    internal static global::ShapeIntegerMapNative* agdh(global::ShapeIntegerMapNative* p0) { return (global::ShapeIntegerMapNative*)p0; }
    internal static bool agdo(global::OrientedShapeShapeMapNative* p0, global::TopoDS_Shape* p1) { return default; }
    internal static global::TopoDS_Shape* agdq(global::OrientedShapeShapeMapNative* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { return OcctKernel.New<global::TopoDS_Shape>(); }
    internal static bool agdr(global::OrientedShapeShapeMapNative* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { return default; }
    internal static void agds(global::OrientedShapeShapeMapNative* p0, int p1) { }
    internal static global::OrientedShapeShapeMapNative* agdu(global::OrientedShapeShapeMapNative* p0, global::OrientedShapeShapeMapNative* p1) { return (global::OrientedShapeShapeMapNative*)p0; }
    internal static global::OrientedShapeShapeMapNative* agdw(global::OrientedShapeShapeMapNative* p0) { return (global::OrientedShapeShapeMapNative*)p0; }
    internal static bool agea(global::NativeHandleStruct2* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void aged(global::NativeHandleStruct2* p0, int p1) { }
    internal static global::NativeHandleStruct2* agef(global::NativeHandleStruct2* p0, global::NativeHandleStruct2* p1) { return (global::NativeHandleStruct2*)p0; }
    internal static global::NativeHandleStruct2* ageh(global::NativeHandleStruct2* p0) { return (global::NativeHandleStruct2*)p0; }
    internal static void agmn(global::NativeShapeSequence* p0, global::TopoDS_Shape* p1) { }
    internal static global::NativeArray2* agsj(global::NativeArray2* p0) { return p0; }
    internal static void agvb(global::NativeSequence8* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void agxx(sbyte* p0) { }
    internal static void agyr(global::V3d_Viewer* p0) { }
    internal static void agyz(global::V3d_Viewer* p0) { }
    internal static void agze(global::V3d_Viewer* p0) { }
    internal static void aion(global::Standard_Failure* p0) { }
    internal static void aiop(void* p0) { OcctKernel.Free(p0); }
    internal static void aiot(global::TCollection_AsciiString* p0) { }
    internal static void aiou(global::NCollection_BasePointerVector* p0) { }
    internal static void* aipf(long p0) { return (void*)OcctKernel.Allocate((nuint)p0); }
    internal static int* aipn(global::ShapeIntegerMapNative.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static int* aipo(global::NativeHandleStruct2.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static void* aipq(void* p0, uint p1) { return (void*)p0; }
    internal static bool aipr(global::TopLoc_Location* p0, global::TopLoc_Location* p1) { return default; }
    internal static nint aips(global::TopLoc_SListOfItemLocation* p0) { return default; }
    internal static void* aipt(global::TopLoc_SListOfItemLocation* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void aipv(global::TopTools_MutexForShapeProvider* p0) { }
    internal static void aiqa(global::BRepClass3d_SolidPassiveClassifier* p0, global::TopoDS_Face* p1, global::TopAbs_Orientation p2) { }
    internal static void aiqb(global::BRepClass3d_SolidPassiveClassifier* p0, global::gp_Lin* p1, double p2, double p3) { }
    internal static void aiqd(global::BRepClass3d_SolidClassifier* p0) { }
    internal static void aiqe(global::BRepClass3d_SolidClassifier* p0, double p1) { }
    internal static void aiqg(global::BRepClass3d_SolidClassifier* p0, global::TopoDS_Shape* p1) { }
    internal static bool aiqj(global::BRepClass3d_SClassifier* p0) { return default; }
    internal static global::TELVIBEX.Occt.TopAbs_State aiqk(global::BRepClass3d_SClassifier* p0) { return default; }
    internal static bool aiql(global::BRepClass3d_SClassifier* p0) { return default; }
    internal static void aiqm(global::BRepClass3d_SClassifier* p0, global::BRepClass3d_SolidExplorer* p1, double p2) { }
    internal static global::BRepClass3d_Intersector3d* airj(void* p0) { return OcctKernel.New<global::BRepClass3d_Intersector3d>(); }
    internal static bool airn(global::Bnd_Box* p0, void* p1) { return default; }
    internal static void* airr(global::NativeCollectionStorage* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* airt(global::NativeCollectionStorage* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* aism(global::NativeSequence* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* aiso(global::NativeSequence* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* aisq(global::NativeSequence* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static global::AncestorsLinkage* aitt(global::NativeDataMap.Iterator* p0) { return OcctKernel.New<global::AncestorsLinkage>(); }
    internal static double* aitx(global::NativeSequenceOfReal* p0) { return OcctKernel.New<double>(); }
    internal static double* aity(global::NativeSequenceOfReal* p0) { return OcctKernel.New<double>(); }
    internal static int* aitz(global::NativeIntegerOpaqueMap.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static double* aiua(global::NativeIntegerRealMap.Iterator* p0) { return OcctKernel.New<double>(); }
    internal static int* aiub(void* p0) { return OcctKernel.New<int>(); }
    internal static int* aiud(global::IntegerSequenceNative* p0) { return OcctKernel.New<int>(); }
    internal static int* aiue(global::IntegerSequenceNative* p0) { return OcctKernel.New<int>(); }
    internal static void aivb(global::TColStd_PackedMapOfInteger* p0) { }
    internal static void aivh(global::NCollection_BaseList* p0) { }
    internal static void aivi(global::NCollection_BaseSequence* p0) { }
    internal static void aivj(global::NCollection_BaseSequence* p0, int p1, int p2) { }
    internal static void aivn(global::NCollection_BaseSequence* p0, int p1, global::NCollection_BaseSequence* p2) { }
    internal static void aivr(global::BRepFill_TrimSurfaceTool* p0, global::TopoDS_Edge* p1, global::TopoDS_Edge* p2, global::TELVIBEX.Occt.NativePntSequence* p3) { }
    internal static void aivt(global::BRepFill_TrimShellCorner* p0, global::TopoDS_Shape* p1, global::NativeShapeList2* p2) { }
    internal static bool aivu(global::BRepFill_TrimShellCorner* p0) { return default; }
    internal static bool aivv(global::BRepFill_TrimShellCorner* p0) { return default; }
    internal static void aivw(global::BRepFill_TrimShellCorner* p0) { }
    internal static double aiwd(global::BRepFill_SectionPlacement* p0) { return default; }
    internal static void aiwg(global::BRepFill_PipeShell* p0, global::TopoDS_Shape* p1, global::NativeShapeList2* p2) { }
    internal static double aiwj(global::BRepFill_PipeShell* p0) { return default; }
    internal static bool aiwl(global::BRepFill_PipeShell* p0) { return default; }
    internal static bool aiwm(global::BRepFill_PipeShell* p0) { return default; }
    internal static void aiwn(global::BRepFill_PipeShell* p0, int p1, global::NativeShapeList2* p2) { }
    internal static void aiwo(global::BRepFill_PipeShell* p0, global::BRepFill_TransitionStyle p1, double p2, double p3) { }
    internal static void aiwp(global::BRepFill_PipeShell* p0, double p1, double p2, double p3) { }
    internal static bool aiwq(global::BRepFill_PipeShell* p0) { return default; }
    internal static void aiwr(global::BRepFill_PipeShell* p0, global::TopoDS_Shape* p1) { }
    internal static void aiws(global::BRepFill_PipeShell* p0, global::TopoDS_Shape* p1, bool p2, bool p3) { }
    internal static void aiws(global::BRepFill_PipeShell* p0, global::TopoDS_Shape* p1, global::TopoDS_Vertex* p2, bool p3, bool p4) { }
    internal static void aiwt(global::BRepFill_PipeShell* p0, bool p1) { }
    internal static void aiwu(global::BRepFill_PipeShell* p0, int p1) { }
    internal static void aiwv(global::BRepFill_PipeShell* p0, int p1) { }
    internal static bool aiww(global::BRepFill_PipeShell* p0, bool p1) { return default; }
    internal static bool aiww(global::BRepFill_PipeShell* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool aiww(global::BRepFill_PipeShell* p0, global::TopoDS_Wire* p1, bool p2, global::BRepFill_TypeOfContact p3) { return default; }
    internal static void aiwx(global::BRepFill_PipeShell* p0) { }
    internal static void aixa(global::BRepFill_Section* p0, bool p1) { }
    internal static void aixf(global::BRepFill_Pipe* p0, global::TopoDS_Shape* p1, global::NativeShapeList2* p2) { }
    internal static double aixi(global::BRepFill_Pipe* p0) { return default; }
    internal static void aixm(global::BRepFill_Pipe* p0, global::TopoDS_Wire* p1, global::TopoDS_Shape* p2, bool p3) { }
    internal static global::TELVIBEX.Occt.GeomAbs_JoinType aizo(global::BRepFill_Evolved* p0) { return default; }
    internal static bool aizr(global::BRepFill_Evolved* p0) { return default; }
    internal static bool aizt(global::BRepFill_EdgeOnSurfLaw* p0) { return default; }
    internal static bool aizz(global::BRepFill_Draft* p0) { return default; }
    internal static void ajaa(global::BRepFill_Draft* p0, double p1) { }
    internal static void ajaa(global::BRepFill_Draft* p0, global::TopoDS_Shape* p1, bool p2) { }
    internal static void ajab(global::BRepFill_Draft* p0, bool p1) { }
    internal static void ajac(global::BRepFill_Draft* p0, global::BRepFill_TransitionStyle p1, double p2, double p3) { }
    internal static void* ajan() { return (void*)OcctKernel.Allocate(256); }
    internal static int ajap(global::BRepFill_ComputeCLine* p0) { return default; }
    internal static bool ajar(global::BRepFill_ComputeCLine* p0) { return default; }
    internal static bool ajas(global::BRepFill_ComputeCLine* p0) { return default; }
    internal static void ajat(global::BRepFill_ComputeCLine* p0, bool p1) { }
    internal static void ajau(global::BRepFill_ComputeCLine* p0, bool p1) { }
    internal static void ajav(global::BRepFill_ComputeCLine* p0, int p1) { }
    internal static void ajaw(global::BRepFill_ComputeCLine* p0, double p1, double p2) { }
    internal static void ajax(global::BRepFill_ComputeCLine* p0, int p1, int p2) { }
    internal static bool ajaz(global::BRepFill_CompatibleWires* p0) { return default; }
    internal static bool ajba(global::BRepFill_CompatibleWires* p0) { return default; }
    internal static bool ajbe(global::BRepFill_CompatibleWires* p0) { return default; }
    internal static void ajbf(global::BRepFill_CompatibleWires* p0, bool p1) { }
    internal static void ajbg(global::BRepFill_CompatibleWires* p0, double p1) { }
    internal static void ajbh(global::BRepFill_CompatibleWires* p0, global::NativeShapeSequence* p1) { }
    internal static bool ajbm(global::BRepFill_ApproxSeewing* p0) { return default; }
    internal static void ajbo(global::BRepFill_AdvancedEvolved* p0, global::TopoDS_Wire* p1, global::TopoDS_Wire* p2, double p3, bool p4) { }
    internal static void* ajbp() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajbq() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajbr() { return (void*)OcctKernel.Allocate(256); }
    internal static bool ajbs(global::Standard_Transient* p0, void* p1) { return default; }
    internal static double ajbt(global::BRepFill_LocationLaw* p0, int p1, double p2) { return default; }
    internal static void ajbv(global::BRepFill_LocationLaw* p0, double p1, global::TopoDS_Shape* p2) { }
    internal static int ajbw(global::BRepFill_LocationLaw* p0, int p1, double p2, double p3) { return default; }
    internal static bool ajbx(global::BRepFill_LocationLaw* p0) { return default; }
    internal static void ajbz(global::BRepFill_LocationLaw* p0, int p1, global::TopoDS_Vertex* p2, double p3, global::TopoDS_Vertex* p4, int p5) { }
    internal static int ajcd(global::BRepFill_LocationLaw* p0) { return default; }
    internal static void ajce(global::BRepFill_LocationLaw* p0, global::NativeIntArrayHandle* p1) { }
    internal static int ajcf(global::BRepFill_LocationLaw* p0, double p1) { return default; }
    internal static void ajcg(global::BRepFill_LocationLaw* p0) { }
    internal static void ajci(global::TopoDS_Wire* p0, global::NativeRealArrayHandle* p1) { }
    internal static void* ajcm(global::NativeCollectionStorage* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static bool ajcp(global::BRepOffset_MakeOffset* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool ajct(global::BRepOffset_MakeOffset* p0, global::Message_ProgressRange* p1) { return default; }
    internal static global::TELVIBEX.Occt.GeomAbs_JoinType ajcv(global::BRepOffset_MakeOffset* p0) { return default; }
    internal static global::TELVIBEX.Occt.BRepOffset_Error ajcw(global::BRepOffset_MakeOffset* p0) { return default; }
    internal static bool ajcy(global::BRepOffset_MakeOffset* p0) { return default; }
    internal static void ajcz(global::BRepOffset_MakeOffset* p0, global::Message_ProgressRange* p1) { }
    internal static void ajda(global::BRepOffset_MakeOffset* p0, global::Message_ProgressRange* p1) { }
    internal static void ajdb(global::BRepOffset_MakeOffset* p0, global::TopoDS_Face* p1, double p2) { }
    internal static void ajdc(global::BRepOffset_MakeOffset* p0, global::TopoDS_Face* p1) { }
    internal static void ajdd(global::BRepOffset_MakeOffset* p0, bool p1) { }
    internal static void ajde(global::BRepOffset_MakeOffset* p0) { }
    internal static void ajdf(global::BRepOffset_MakeOffset* p0, global::TopoDS_Shape* p1, double p2, double p3, global::BRepOffset_Mode p4, bool p5, bool p6, global::GeomAbs_JoinType p7, bool p8, bool p9) { }
    internal static bool ajdi(global::GeomPlate_BuildAveragePlane* p0) { return default; }
    internal static bool ajdj(global::GeomPlate_BuildAveragePlane* p0) { return default; }
    internal static int ajdo(global::IntAna2d_AnaIntersection* p0) { return default; }
    internal static bool ajdp(global::IntAna2d_AnaIntersection* p0) { return default; }
    internal static bool ajdq(global::IntAna2d_AnaIntersection* p0) { return default; }
    internal static bool ajdr(global::IntAna2d_AnaIntersection* p0) { return default; }
    internal static void ajds(global::IntAna2d_AnaIntersection* p0, void* p1, void* p2) { }
    internal static double ajdy(global::IntAna2d_Conic* p0, double p1, double p2) { return default; }
    internal static double ajea(global::IntAna2d_IntPoint* p0) { return default; }
    internal static void ajeh(global::std.ang* p0, int p1) { }
    internal static sbyte* ajei(global::std.ang* p0) { return OcctKernel.New<sbyte>(); }
    internal static ulong ajeo(global::std.ang* p0) { return default; }
    internal static void ajer(global::TCollection_ExtendedString* p0) { }
    internal static char* ajes(global::Message_MetricType p0) { return OcctKernel.New<char>(); }
    internal static void ajev(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1) { }
    internal static global::TCollection_AsciiString* ajew(global::TCollection_AsciiString* p0) { return (global::TCollection_AsciiString*)p0; }
    internal static void* ajex() { return (void*)OcctKernel.Allocate(256); }
    internal static void ajfb(global::Message_Report* p0, global::Message_MetricType p1, bool p2) { }
    internal static void ajfc(global::Message_Report* p0) { }
    internal static void ajfc(global::Message_Report* p0, global::Message_Gravity p1) { }
    internal static void ajfc(int p0, global::Message_Gravity p1) { }
    internal static void ajfk(global::Message_Messenger* p0, void* p1, global::Message_Gravity p2) { }
    internal static int* ajfo(global::avg.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static void ajfp(global::SelectMgr_ToleranceMap* p0) { }
    internal static void ajfq(global::Aspect_SkydomeBackground* p0) { }
    internal static global::StdSelect_TypeOfFace ajfs(global::StdSelect_FaceFilter* p0) { return default; }
    internal static void ajft(global::StdSelect_FaceFilter* p0, global::StdSelect_TypeOfFace p1) { }
    internal static global::StdSelect_TypeOfEdge ajfv(global::StdSelect_EdgeFilter* p0) { return default; }
    internal static void ajfw(global::StdSelect_EdgeFilter* p0, global::StdSelect_TypeOfEdge p1) { }
    internal static double ajgm(global::gp_Dir2d* p0, global::gp_Dir2d* p1) { return default; }
    internal static double ajht(global::gp_Dir* p0, global::gp_Dir* p1) { return default; }
    internal static void ajis(global::gp_Trsf* p0, int p1) { }
    internal static void ajiv(global::gp_Trsf* p0) { }
    internal static double ajiw(global::gp_Trsf* p0, int p1, int p2) { return default; }
    internal static void ajlq(global::NativeEntityOwnerArray* p0, int p1, int p2, bool p3) { }
    internal static void* ajmf(uint p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void ajmq(global::PrsMgr_PresentableObject* p0) { }
    internal static void ajph(global::AIS_TextLabel* p0, global::TCollection_ExtendedString* p1) { }
    internal static void ajqp(global::AIS_Point* p0) { }
    internal static void ajqq(global::AIS_Point* p0, global::Aspect_TypeOfMarker p1) { }
    internal static bool ajqz(global::AIS_Plane* p0) { return default; }
    internal static void ajra(global::AIS_Plane* p0) { }
    internal static void ajrb(global::AIS_Plane* p0, double p1) { }
    internal static void ajrd(global::AIS_Plane* p0) { }
    internal static void ajre(global::AIS_Plane* p0, double p1) { }
    internal static void ajre(global::AIS_Plane* p0, double p1, double p2) { }
    internal static void ajrg(global::AIS_MultipleConnectedInteractive* p0) { }
    internal static bool ajri(global::AIS_MultipleConnectedInteractive* p0) { return default; }
    internal static void ajrk(int p0) { }
    internal static void ajrl(global::AIS_MediaPlayer* p0) { }
    internal static bool ajrm(global::AIS_MediaPlayer* p0, global::IntArrayRef* p1, global::IntArrayRef* p2) { return default; }
    internal static void ajrn(global::AIS_MediaPlayer* p0, global::TCollection_AsciiString* p1, bool p2) { }
    internal static void ajsb(global::AIS_ExclusionFilter* p0, global::AIS_KindOfInteractive p1, global::NativeListNodeHandle* p2) { }
    internal static void ajsc(global::AIS_ExclusionFilter* p0, global::NativeListNodeHandle* p1) { }
    internal static bool ajsd(global::AIS_ExclusionFilter* p0, global::AIS_KindOfInteractive p1) { return default; }
    internal static void ajse(global::AIS_ExclusionFilter* p0) { }
    internal static bool ajsf(global::AIS_ExclusionFilter* p0, global::AIS_KindOfInteractive p1) { return default; }
    internal static bool ajsf(global::AIS_ExclusionFilter* p0, global::AIS_KindOfInteractive p1, int p2) { return default; }
    internal static bool ajsg(global::AIS_ExclusionFilter* p0, global::AIS_KindOfInteractive p1) { return default; }
    internal static bool ajsg(global::AIS_ExclusionFilter* p0, global::AIS_KindOfInteractive p1, int p2) { return default; }
    internal static void ajsi(global::AIS_ConnectedInteractive* p0) { }
    internal static int ajsn(global::AIS_ColorScale* p0, global::TCollection_ExtendedString* p1) { return default; }
    internal static int ajso(global::AIS_ColorScale* p0, global::TCollection_ExtendedString* p1) { return default; }
    internal static void ajsp(global::AIS_ColorScale* p0, global::TCollection_ExtendedString* p1, int p2) { }
    internal static void ajsr(global::AIS_ColorScale* p0, global::NativeColorSequence* p1) { }
    internal static void ajss(global::AIS_ColorScale* p0, global::TELVIBEX.Occt.NativeExtStringSequence* p1) { }
    internal static void ajst(global::AIS_ColorScale* p0, global::TELVIBEX.Occt.NativeExtStringSequence* p1) { }
    internal static void ajsu(global::AIS_ColorScale* p0, global::Quantity_Color* p1, int p2) { }
    internal static void ajsy(global::TCollection_ExtendedString* p0, void* p1) { }
    internal static global::TCollection_ExtendedString* ajsz(global::TCollection_ExtendedString* p0) { return (global::TCollection_ExtendedString*)p0; }
    internal static void ajtb(global::AIS_ColorScale* p0, int p1) { }
    internal static void ajtd(global::AIS_ColorScale* p0, double p1, double p2) { }
    internal static void ajtf(global::AIS_ColoredShape* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static void ajtg(global::AIS_ColoredShape* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static void ajth(global::AIS_ColoredShape* p0, global::TopoDS_Shape* p1, global::Quantity_Color* p2) { }
    internal static void ajti(global::AIS_ColoredShape* p0, global::TopoDS_Shape* p1, bool p2) { }
    internal static void* ajtk() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajtl() { return (void*)OcctKernel.Allocate(256); }
    internal static global::Prs3d_TypeOfHLR ajtn(global::Prs3d_Drawer* p0) { return default; }
    internal static global::Prs3d_TypeOfHLR ajtn(int p0) { return default; }
    internal static void ajto(global::Prs3d_Drawer* p0, global::Prs3d_TypeOfHLR p1) { }
    internal static void ajto(int p0, global::Prs3d_TypeOfHLR p1) { }
    internal static bool ajtr(global::AIS_Shape* p0) { return default; }
    internal static bool ajtr(global::AIS_Shape* p0, double p1) { return default; }
    internal static double ajts(global::AIS_Shape* p0) { return default; }
    internal static void ajtt(global::AIS_Shape* p0, double p1) { }
    internal static bool ajtu(global::AIS_Shape* p0) { return default; }
    internal static bool ajtu(global::AIS_Shape* p0, double p1) { return default; }
    internal static void ajub(global::AIS_BadEdgeFilter* p0, int p1) { }
    internal static void ajuc(global::AIS_BadEdgeFilter* p0, global::TopoDS_Edge* p1, int p2) { }
    internal static void ajud(global::AIS_BadEdgeFilter* p0, int p1) { }
    internal static void* ajuo() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajup() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajus() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajut() { return (void*)OcctKernel.Allocate(256); }
    internal static void ajuz(global::AIS_Animation* p0) { }
    internal static void ajvb(global::AIS_Animation* p0) { }
    internal static void* ajvd() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajve() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvf() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvg() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvh() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvi() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvj() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvk() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvl() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvm() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvn() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvo() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvp() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvq() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvr() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvs() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvt() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvu() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvv() { return (void*)OcctKernel.Allocate(256); }
    internal static void* ajvw() { return (void*)OcctKernel.Allocate(256); }
    internal static bool ajvz(global::AIS_InteractiveObject* p0) { return default; }
    internal static void ajwb(global::AIS_InteractiveObject* p0, bool p1) { }
    internal static void ajwk(void* p0, bool p1) { }
    internal static void ajwl(global::Prs3d_Drawer* p0, bool p1) { }
    internal static void ajwo(global::Prs3d_Drawer* p0) { }
    internal static void ajwp(global::Prs3d_Drawer* p0) { }
    internal static void* akal(global::NativeContainer* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void akam(global::NativeContainer* p0, int p1) { }
    internal static void akan(global::NativeContainer* p0) { }
    internal static void akao(global::NativeContainer* p0, int p1, int p2) { }
    internal static void akaw(global::NativeTrackedPoseArray* p0, int p1, int p2, bool p3) { }
    internal static void akax(global::NativeTrackedPoseArray* p0, int p1, global::Aspect_TrackedDevicePose* p2) { }
    internal static void akbo(global::NativeCollection* p0, int p1) { }
    internal static void akbp(global::NativeCollection* p0) { }
    internal static void akbq(global::NativeCollection* p0, int p1, int p2) { }
    internal static void* akbz() { return (void*)OcctKernel.Allocate(256); }
    internal static double akca(global::Aspect_RectangularGrid* p0) { return default; }
    internal static double akcb(global::Aspect_RectangularGrid* p0) { return default; }
    internal static double akcc(global::Aspect_RectangularGrid* p0) { return default; }
    internal static double akcd(global::Aspect_RectangularGrid* p0) { return default; }
    internal static void akce(global::Aspect_RectangularGrid* p0, double p1, double p2, double p3, double p4, double p5) { }
    internal static void akcf(global::Aspect_RectangularGrid* p0, double p1, double p2) { }
    internal static void akcg(global::Aspect_RectangularGrid* p0, double p1) { }
    internal static void akch(global::Aspect_RectangularGrid* p0, double p1) { }
    internal static bool akci() { return default; }
    internal static void* akck() { return (void*)OcctKernel.Allocate(256); }
    internal static void* akcq() { return (void*)OcctKernel.Allocate(256); }
    internal static void akcs(global::Aspect_Window* p0, void* p1) { }
    internal static void akcs(global::Aspect_Window* p0, global::Quantity_Color* p1, global::Quantity_Color* p2, global::Aspect_GradientFillMethod p3) { }
    internal static global::Aspect_FillMethod akcu(global::Aspect_Window* p0) { return default; }
    internal static void akcw(global::Aspect_Window* p0, bool p1) { }
    internal static bool akcx(global::Aspect_Window* p0) { return default; }
    internal static global::Aspect_GradientFillMethod akdb(global::Aspect_GradientBackground* p0) { return default; }
    internal static void akdc(global::Aspect_GradientBackground* p0, global::Quantity_Color* p1, global::Quantity_Color* p2) { }
    internal static void akdd(global::Aspect_GradientBackground* p0, global::Quantity_Color* p1, global::Quantity_Color* p2, global::Aspect_GradientFillMethod p3) { }
    internal static int akdg(global::Aspect_GenId* p0) { return default; }
    internal static void akdh(global::Aspect_GenId* p0) { }
    internal static void akdh(global::Aspect_GenId* p0, int p1) { }
    internal static void* akdk() { return (void*)OcctKernel.Allocate(256); }
    internal static int akdl(global::Aspect_CircularGrid* p0) { return default; }
    internal static double akdm(global::Aspect_CircularGrid* p0) { return default; }
    internal static void akdn(global::Aspect_CircularGrid* p0, double p1, double p2, double p3, int p4, double p5) { }
    internal static void akdo(global::Aspect_CircularGrid* p0, int p1) { }
    internal static void akdp(global::Aspect_CircularGrid* p0, double p1) { }
    internal static void* akdq() { return (void*)OcctKernel.Allocate(256); }
    internal static void* akdr() { return (void*)OcctKernel.Allocate(256); }
    internal static void akds(global::Aspect_Grid* p0, global::Aspect_GridDrawMode p1) { }
    internal static void akdt(global::Aspect_Grid* p0, global::Quantity_Color* p1, global::Quantity_Color* p2) { }
    internal static void akdv(global::Aspect_Grid* p0, double p1, double p2) { }
    internal static void akdw(global::Aspect_Grid* p0, double p1) { }
    internal static void akdx(global::Aspect_Grid* p0, double p1) { }
    internal static void akdy(global::Aspect_Grid* p0, double p1) { }
    internal static void akdz(global::Aspect_Grid* p0, double p1) { }
    internal static void akec(global::Aspect_Background* p0, global::Quantity_Color* p1) { }
    internal static void akeg(global::Standard_Failure* p0) { }
    internal static void akeg(global::Standard_Failure* p0, sbyte* p1) { }
    internal static void* akei(global::NativeTrackedPoseArray* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static int aken(global::BinTools_ShapeSet* p0) { return default; }
    internal static global::BinTools_LocationSet* akeo(global::BinTools_ShapeSet* p0) { return OcctKernel.New<global::BinTools_LocationSet>(); }
    internal static int akeq(global::BinTools_ShapeSet* p0, global::TopoDS_Shape* p1) { return default; }
    internal static int akes(global::BinTools_ShapeSet* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void akez(global::BinTools_SurfaceSet* p0) { }
    internal static global::TopLoc_Location* akfb(global::BinTools_ShapeReader* p0, global::BinTools_IStream* p1) { return OcctKernel.New<global::TopLoc_Location>(); }
    internal static void akfd(global::BinTools_ShapeSetBase* p0, int p1) { }
    internal static int akfg(global::BinTools_LocationSet* p0) { return default; }
    internal static int akfh(global::BinTools_LocationSet* p0, global::TopLoc_Location* p1) { return default; }
    internal static int akfj(global::BinTools_LocationSet* p0, global::TopLoc_Location* p1) { return default; }
    internal static void akfk(global::BinTools_LocationSet* p0) { }
    internal static void akfy(global::BinTools_CurveSet* p0) { }
    internal static void akgm(global::BndBoxArrayWrapperNative* p0, int p1, int p2, bool p3) { }
    internal static void akgn(global::BndBoxArrayWrapperNative* p0, int p1, global::Bnd_Sphere* p2) { }
    internal static void akgr(global::BndBox2dArrayNative* p0, int p1, int p2, bool p3) { }
    internal static void akgs(global::BndBox2dArrayNative* p0, int p1, global::Bnd_Box2d* p2) { }
    internal static void akgw(global::BndBoxArrayNative* p0, int p1, int p2, bool p3) { }
    internal static void akgx(global::BndBoxArrayNative* p0, int p1, global::Bnd_Box* p2) { }
    internal static int akhc(global::Bnd_Range* p0, double p1, double p2) { return default; }
    internal static bool akhd(global::Bnd_Range* p0, global::Bnd_Range* p1) { return default; }
    internal static void akhe(global::Bnd_Range* p0, global::Bnd_Range* p1) { }
    internal static void akhg(global::Bnd_OBB* p0, global::Bnd_OBB* p1) { }
    internal static bool akhh(global::Bnd_OBB* p0, global::Bnd_OBB* p1) { return default; }
    internal static bool akhi(global::Bnd_OBB* p0, global::Bnd_OBB* p1) { return default; }
    internal static void akhl(global::Bnd_OBB* p0, global::PntArrayNative* p1, void* p2, bool p3) { }
    internal static double akic(global::Bnd_Sphere* p0) { return default; }
    internal static bool akid(global::Bnd_Sphere* p0, global::Bnd_Sphere* p1) { return default; }
    internal static void akie(global::Bnd_Sphere* p0, global::Bnd_Sphere* p1) { }
    internal static void akil(global::Bnd_Box2d* p0) { }
    internal static void akiq(global::Bnd_Box* p0) { }
    internal static double akir(global::Bnd_Box* p0, global::Bnd_Box* p1) { return default; }
    internal static bool akit(global::Bnd_Box* p0, double p1) { return default; }
    internal static bool akiu(global::Bnd_Box* p0, double p1) { return default; }
    internal static bool akiv(global::Bnd_Box* p0, double p1) { return default; }
    internal static bool akiw(global::Bnd_Box* p0, double p1) { return default; }
    internal static void akjf(global::Adaptor3d_Surface* p0, double p1, double p2, double p3, double p4, double p5, global::Bnd_Box* p6) { }
    internal static void akjg(global::Adaptor3d_Surface* p0, double p1, double p2, double p3, double p4, double p5, global::Bnd_Box* p6) { }
    internal static void akjg(global::Adaptor3d_Surface* p0, double p1, global::Bnd_Box* p2) { }
    internal static void akjh(global::Adaptor3d_Surface* p0, double p1, double p2, double p3, double p4, double p5, global::Bnd_Box* p6) { }
    internal static void akjh(global::Adaptor3d_Surface* p0, double p1, global::Bnd_Box* p2) { }
    internal static void akji(global::Adaptor3d_Curve* p0, double p1, double p2, double p3, global::Bnd_Box* p4) { }
    internal static void akjj(global::Adaptor3d_Curve* p0, double p1, double p2, double p3, global::Bnd_Box* p4) { }
    internal static void akjj(global::Adaptor3d_Curve* p0, double p1, global::Bnd_Box* p2) { }
    internal static void akjk(global::Adaptor3d_Curve* p0, double p1, double p2, double p3, global::Bnd_Box* p4) { }
    internal static void akjk(global::Adaptor3d_Curve* p0, double p1, global::Bnd_Box* p2) { }
    internal static void akjm(global::Adaptor2d_Curve2d* p0, double p1, double p2, double p3, global::Bnd_Box2d* p4) { }
    internal static void akjm(global::Adaptor2d_Curve2d* p0, double p1, global::Bnd_Box2d* p2) { }
    internal static void akjn(void* p0, double p1, double p2, double p3, void* p4) { }
    internal static void akjn(void* p0, double p1, void* p2) { }
    internal static void akjn(void* p0, double p1, double p2, double p3, double p4, double p5, global::Bnd_Box* p6) { }
    internal static void akjp(global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeReal.__Internal* p0, double p1, global::NativeListOfLists* p2) { }
    internal static bool akjq(global::TopoDS_Shape* p0, global::TopoDS_Shape* p1, double p2) { return default; }
    internal static int akjr(global::TopoDS_Shape* p0, global::TopoDS_Shape* p1, bool p2, double p3) { return default; }
    internal static global::TELVIBEX.Occt.BOPAlgo_Operation akjt(global::BOPAlgo_BOP* p0) { return default; }
    internal static void akju(global::BOPAlgo_BOP* p0, global::BOPAlgo_Operation p1) { }
    internal static void akkc(global::BOPAlgo_Options* p0, double p1) { }
    internal static void akkd(bool p0) { }
    internal static bool akke() { return default; }
    internal static double akll(global::TopoDS_Shape* p0, global::TopAbs_ShapeEnum p1) { return default; }
    internal static double akln(global::TopoDS_Vertex* p0, global::TopoDS_Edge* p1) { return default; }
    internal static double akln(global::TopoDS_Vertex* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { return default; }
    internal static double aklo(void* p0) { return default; }
    internal static global::TELVIBEX.Occt.GeomAbs_Shape aklq(global::TopoDS_Edge* p0) { return default; }
    internal static bool aklr(global::TopoDS_Edge* p0) { return default; }
    internal static bool aklr(global::TopoDS_Edge* p0, global::TopoDS_Face* p1, global::TopoDS_Face* p2) { return default; }
    internal static global::TELVIBEX.Occt.GeomAbs_Shape akls(global::TopoDS_Edge* p0, global::TopoDS_Face* p1, global::TopoDS_Face* p2) { return default; }
    internal static bool aklw(global::TopoDS_Edge* p0) { return default; }
    internal static bool aklx(global::TopoDS_Edge* p0) { return default; }
    internal static bool akly(global::TopoDS_Edge* p0) { return default; }
    internal static bool aklz(global::TopoDS_Edge* p0, global::TopoDS_Face* p1) { return default; }
    internal static bool aklz(global::TopoDS_Shape* p0) { return default; }
    internal static bool akmd(void* p0) { return default; }
    internal static bool akme(void* p0) { return default; }
    internal static void* akmg() { return (void*)OcctKernel.Allocate(256); }
    internal static void* akmh() { return (void*)OcctKernel.Allocate(256); }
    internal static void akmi(global::BRep_Builder* p0, global::TopoDS_Edge* p1, global::TopoDS_Edge* p2) { }
    internal static void akmi(global::BRep_Builder* p0, global::TopoDS_Edge* p1, global::TopoDS_Edge* p2, global::TopoDS_Vertex* p3, global::TopoDS_Vertex* p4) { }
    internal static void akmk(global::BRep_Builder* p0, global::TopoDS_Edge* p1, bool p2) { }
    internal static void akml(global::BRep_Builder* p0, global::TopoDS_Edge* p1, bool p2) { }
    internal static void akmm(global::BRep_Builder* p0, global::TopoDS_Edge* p1, bool p2) { }
    internal static void akmn(global::BRep_Builder* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2, global::TopoDS_Face* p3, global::GeomAbs_Shape p4) { }
    internal static void akmo(global::BRep_Builder* p0, global::TopoDS_Face* p1, bool p2) { }
    internal static void akmp(global::BRep_Builder* p0, global::TopoDS_Face* p1, double p2) { }
    internal static void akms(global::NativeArray1OfCurve* p0, int p1, int p2, bool p3) { }
    internal static void akmt(global::NativeArray1OfCurve* p0, int p1, global::BRepAdaptor_Curve* p2) { }
    internal static double akmx(global::BRepAdaptor_Surface* p0) { return default; }
    internal static global::TopoDS_Face* akmy(global::BRepAdaptor_Surface* p0) { return OcctKernel.New<global::TopoDS_Face>(); }
    internal static void akng(global::BRepAdaptor_Curve2d* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void aknx(global::NativeArray1OfCurve* p0, global::BRepAdaptor_Curve* p1) { }
    internal static bool aknz(global::BRepAlgoAPI_Section* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { return default; }
    internal static bool akoa(global::BRepAlgoAPI_Section* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { return default; }
    internal static void akob(global::BRepAlgoAPI_Section* p0, bool p1) { }
    internal static void akoc(global::BRepAlgoAPI_Section* p0, bool p1) { }
    internal static void akod(global::BRepAlgoAPI_Section* p0, bool p1) { }
    internal static void akoe(global::BRepAlgoAPI_Section* p0, global::TopoDS_Shape* p1) { }
    internal static void akof(global::BRepAlgoAPI_Section* p0, global::TopoDS_Shape* p1) { }
    internal static void akoo(global::BRepAlgoAPI_Check* p0, global::Message_ProgressRange* p1) { }
    internal static void akot(global::BRepAlgoAPI_BuilderAlgo* p0, bool p1, bool p2, double p3) { }
    internal static void akoz(global::BRepBuilderAPI_Transform* p0, global::TopoDS_Shape* p1, bool p2, bool p3) { }
    internal static void akso(global::NCollection_BasePointerVector* p0, void* p1) { }
    internal static double aksp() { return default; }
    internal static double aksp(double p0) { return default; }
    internal static int* aksr(global::ShapeConstruct_ProjectCurveOnSurface* p0) { return OcctKernel.New<int>(); }
    internal static bool* akss(global::ShapeConstruct_ProjectCurveOnSurface* p0) { return OcctKernel.New<bool>(); }
    internal static void* aktc(global::NativeStatusList* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* aktd(global::NativeStatusList* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void akte(global::BRepCheck_Wire* p0, global::BRepCheck_Status p1) { }
    internal static bool aktf(global::BRepCheck_Wire* p0) { return default; }
    internal static bool aktf(global::BRepCheck_Wire* p0, bool p1) { return default; }
    internal static global::TELVIBEX.Occt.BRepCheck_Status aktg(global::BRepCheck_Wire* p0, global::TopoDS_Face* p1, global::TopoDS_Edge* p2, global::TopoDS_Edge* p3, bool p4) { return default; }
    internal static global::TELVIBEX.Occt.BRepCheck_Status akth(global::BRepCheck_Wire* p0, global::TopoDS_Face* p1, bool p2) { return default; }
    internal static global::TELVIBEX.Occt.BRepCheck_Status akti(global::BRepCheck_Wire* p0, global::TopoDS_Face* p1, bool p2) { return default; }
    internal static global::TELVIBEX.Occt.BRepCheck_Status aktj(global::BRepCheck_Wire* p0, bool p1) { return default; }
    internal static double aktl(global::BRepCheck_Vertex* p0) { return default; }
    internal static int akto(global::BRepCheck_Shell* p0, global::NativeShapeList2* p1) { return default; }
    internal static bool aktp(global::BRepCheck_Shell* p0) { return default; }
    internal static void aktq(global::BRepCheck_Shell* p0) { }
    internal static global::TELVIBEX.Occt.BRepCheck_Status aktr(global::BRepCheck_Shell* p0, bool p1) { return default; }
    internal static int* akvc(global::NativeMap.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static void* akvd(global::NativeMap.Iterator* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* akvh(global::NativeSequence7* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* akvi(global::NativeSequence7* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* akvk(global::NativeSequence7* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void akvm(global::Extrema_GenExtCS* p0) { }
    internal static void akvn(global::Extrema_GenExtSS* p0) { }
    internal static void akvq(global::BRepExtrema_ShapeProximity* p0) { }
    internal static bool akvr(global::BRepExtrema_ShapeProximity* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool akvs(global::BRepExtrema_ShapeProximity* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void akvu(global::BRepExtrema_SelfIntersection* p0) { }
    internal static bool akvv(global::BRepExtrema_SelfIntersection* p0, global::TopoDS_Shape* p1) { return default; }
    internal static void akvy(global::BRepExtrema_ProximityValueTool* p0, int p1, int p2) { }
    internal static void akvz(global::BRepExtrema_ProximityValueTool* p0, global::NativeShapeList* p1, global::NativeShapeList* p2) { }
    internal static global::NCollection_CellFilter_Action akwb(global::BRepExtrema_VertexInspector* p0, int p1) { return default; }
    internal static void akwd(global::Extrema_ExtPS* p0, global::Extrema_ExtAlgo p1) { }
    internal static void akwe(global::Extrema_ExtPS* p0, global::Extrema_ExtFlag p1) { }
    internal static bool akwf(global::Extrema_ExtPS* p0) { return default; }
    internal static void akwg(global::BRepExtrema_ExtPF* p0, global::TopoDS_Vertex* p1, global::TopoDS_Face* p2) { }
    internal static void akwh(global::BRepExtrema_ExtPF* p0, global::TopoDS_Face* p1, global::Extrema_ExtFlag p2, global::Extrema_ExtAlgo p3) { }
    internal static void akwj(global::Extrema_GenExtPS* p0) { }
    internal static void* akwl(global::Extrema_ExtPC* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static double akwm(global::Extrema_ExtPC* p0, int p1) { return default; }
    internal static bool akwn(global::Extrema_ExtPC* p0, int p1) { return default; }
    internal static int akwo(global::Extrema_ExtPC* p0) { return default; }
    internal static bool akwp(global::Extrema_ExtPC* p0) { return default; }
    internal static void akwq(global::BRepExtrema_ExtPC* p0, global::TopoDS_Vertex* p1) { }
    internal static void akwr(global::BRepExtrema_ExtPC* p0, global::TopoDS_Edge* p1) { }
    internal static bool akws(global::Extrema_ExtSS* p0) { return default; }
    internal static bool akwt(global::Extrema_ExtSS* p0) { return default; }
    internal static void akwu(global::BRepExtrema_ExtFF* p0, global::TopoDS_Face* p1, global::TopoDS_Face* p2) { }
    internal static void akwv(global::BRepExtrema_ExtFF* p0, global::TopoDS_Face* p1) { }
    internal static void* akwx(global::NativeDoubleArray* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static bool akwy(global::Extrema_ExtCS* p0) { return default; }
    internal static double* akwz(void* p0, int p1) { return OcctKernel.New<double>(); }
    internal static bool akxa(global::Extrema_ExtCS* p0) { return default; }
    internal static void akxb(global::BRepExtrema_ExtCF* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void akxc(global::BRepExtrema_ExtCF* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static double akxg(global::BRepExtrema_ExtCC* p0, int p1) { return default; }
    internal static double akxi(global::BRepExtrema_ExtCC* p0, int p1) { return default; }
    internal static double akxj(global::Extrema_ExtCC* p0, int p1) { return default; }
    internal static bool akxk(global::Extrema_ExtCC* p0) { return default; }
    internal static int akxl(global::Extrema_ExtCC* p0) { return default; }
    internal static bool akxm(global::Extrema_ExtCC* p0) { return default; }
    internal static void akxn(global::BRepExtrema_ExtCC* p0, global::TopoDS_Edge* p1) { }
    internal static void akxo(global::BRepExtrema_ExtCC* p0, global::TopoDS_Edge* p1) { }
    internal static double akxx(global::BRepExtrema_DistShapeShape* p0) { return default; }
    internal static bool akxy(global::BRepExtrema_DistShapeShape* p0, global::Message_ProgressRange* p1) { return default; }
    internal static void akxz(global::BRepExtrema_DistShapeShape* p0, global::TopoDS_Shape* p1) { }
    internal static void akya(global::BRepExtrema_DistShapeShape* p0, global::TopoDS_Shape* p1) { }
    internal static global::TColStd_PackedMapOfInteger* akyd(global::TColStd_PackedMapOfInteger* p0, void* p1) { return (global::TColStd_PackedMapOfInteger*)p0; }
    internal static nint akye(global::NativeSequence7* p0, int p1) { return default; }
    internal static void akyi(int p0, void* p1, void* p2) { }
    internal static bool akyk(int p0, global::NativeShapeSequence* p1) { return default; }
    internal static void akyn(global::BRepFeat_MakeRevolutionForm* p0) { }
    internal static void akyo(global::BRepFeat_MakeRevolutionForm* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void akyq(global::BRepFeat_MakeRevol* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static void akyr(global::BRepFeat_MakeRevol* p0) { }
    internal static void akys(global::BRepFeat_MakeRevol* p0, double p1) { }
    internal static void akys(global::BRepFeat_MakeRevol* p0, global::TopoDS_Shape* p1) { }
    internal static void akys(global::BRepFeat_MakeRevol* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void akyt(global::BRepFeat_MakeRevol* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void akyv(global::BRepFeat_MakePrism* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static void akyw(global::BRepFeat_MakePrism* p0) { }
    internal static void akyx(global::BRepFeat_MakePrism* p0, global::TopoDS_Shape* p1) { }
    internal static void akyy(global::BRepFeat_MakePrism* p0) { }
    internal static void akyz(global::BRepFeat_MakePrism* p0, double p1) { }
    internal static void akyz(global::BRepFeat_MakePrism* p0, global::TopoDS_Shape* p1) { }
    internal static void akyz(global::BRepFeat_MakePrism* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void akza(global::BRepFeat_MakePrism* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void akzc(global::BRepFeat_MakePipe* p0) { }
    internal static void akzc(global::BRepFeat_MakePipe* p0, global::TopoDS_Shape* p1) { }
    internal static void akzc(global::BRepFeat_MakePipe* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void akzd(global::BRepFeat_MakePipe* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void akze(global::BRepFeat_MakePipe* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2, global::TopoDS_Face* p3, global::TopoDS_Wire* p4, int p5, bool p6) { }
    internal static void akzg(global::BRepFeat_MakeLinearForm* p0) { }
    internal static void akzh(global::BRepFeat_MakeLinearForm* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static global::BRepFeat_StatusError akzj(global::BRepFeat_RibSlot* p0) { return default; }
    internal static void akzt(global::BRepFeat_MakeDPrism* p0, int p1) { }
    internal static void akzu(global::BRepFeat_MakeDPrism* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static void akzv(global::BRepFeat_MakeDPrism* p0) { }
    internal static void akzw(global::BRepFeat_MakeDPrism* p0, global::TopoDS_Shape* p1) { }
    internal static void akzx(global::BRepFeat_MakeDPrism* p0) { }
    internal static void akzy(global::BRepFeat_MakeDPrism* p0, double p1) { }
    internal static void akzy(global::BRepFeat_MakeDPrism* p0, global::TopoDS_Shape* p1) { }
    internal static void akzy(global::BRepFeat_MakeDPrism* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void akzz(global::BRepFeat_MakeDPrism* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void alaa(global::BRepFeat_MakeDPrism* p0, global::TopoDS_Shape* p1, global::TopoDS_Face* p2, global::TopoDS_Face* p3, double p4, int p5, bool p6) { }
    internal static void alah(global::LocOpe_Gluer* p0, void* p1, void* p2) { }
    internal static void alai(global::LocOpe_Gluer* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { }
    internal static void* albj(global::AncestorsLinkage* p0, global::TopoDS_Shape* p1) { return (void*)OcctKernel.Allocate(256); }
    internal static int albl(global::BRepFilletAPI_MakeFillet2d* p0) { return default; }
    internal static void albs(global::BRepFilletAPI_MakeFillet2d* p0, global::TopoDS_Face* p1) { }
    internal static void albs(global::BRepFilletAPI_MakeFillet2d* p0, global::TopoDS_Face* p1, global::TopoDS_Face* p2) { }
    internal static bool albv(global::BRepFilletAPI_MakeFillet* p0) { return default; }
    internal static int albx(global::BRepFilletAPI_MakeFillet* p0) { return default; }
    internal static int albz(global::BRepFilletAPI_MakeFillet* p0, int p1) { return default; }
    internal static int alca(global::BRepFilletAPI_MakeFillet* p0, int p1) { return default; }
    internal static int alcb(global::BRepFilletAPI_MakeFillet* p0) { return default; }
    internal static int alcd(global::BRepFilletAPI_MakeFillet* p0) { return default; }
    internal static global::ChFi3d_FilletShape alce(global::BRepFilletAPI_MakeFillet* p0) { return default; }
    internal static void alcf(global::BRepFilletAPI_MakeFillet* p0, global::ChFi3d_FilletShape p1) { }
    internal static void alch(global::BRepFilletAPI_MakeFillet* p0, double p1, double p2, int p3, int p4) { }
    internal static void alch(global::BRepFilletAPI_MakeFillet* p0, double p1, int p2, global::TopoDS_Edge* p3) { }
    internal static void alch(global::BRepFilletAPI_MakeFillet* p0, double p1, int p2, global::TopoDS_Vertex* p3) { }
    internal static void alch(global::BRepFilletAPI_MakeFillet* p0, double p1, int p2, int p3) { }
    internal static void alch(global::BRepFilletAPI_MakeFillet* p0, global::Pnt2dArrayNative* p1, int p2, int p3) { }
    internal static double alci(global::BRepFilletAPI_MakeFillet* p0, int p1) { return default; }
    internal static double alci(global::BRepFilletAPI_MakeFillet* p0, int p1, global::TopoDS_Edge* p2) { return default; }
    internal static bool alcj(global::BRepFilletAPI_MakeFillet* p0, int p1) { return default; }
    internal static bool alcj(global::BRepFilletAPI_MakeFillet* p0, int p1, global::TopoDS_Edge* p2) { return default; }
    internal static void alck(global::BRepFilletAPI_MakeFillet* p0, double p1, double p2, global::TopoDS_Edge* p3) { }
    internal static void alck(global::BRepFilletAPI_MakeFillet* p0, double p1, global::TopoDS_Edge* p2) { }
    internal static void alck(global::BRepFilletAPI_MakeFillet* p0, global::Pnt2dArrayNative* p1, global::TopoDS_Edge* p2) { }
    internal static void alcl(global::BRepFilletAPI_MakeFillet* p0, global::GeomAbs_Shape p1, double p2) { }
    internal static void alcm(global::BRepFilletAPI_MakeFillet* p0, double p1, double p2, double p3, double p4, double p5, double p6) { }
    internal static bool alco(global::BRepFilletAPI_MakeChamfer* p0, int p1) { return default; }
    internal static bool alcp(global::BRepFilletAPI_MakeChamfer* p0, int p1) { return default; }
    internal static bool alcq(global::BRepFilletAPI_MakeChamfer* p0, int p1) { return default; }
    internal static void alcs(global::BRepFilletAPI_MakeChamfer* p0, double p1, double p2, int p3, global::TopoDS_Face* p4) { }
    internal static void alct(global::BRepFilletAPI_MakeChamfer* p0, double p1, double p2, global::TopoDS_Edge* p3, global::TopoDS_Face* p4) { }
    internal static void alcv(global::BRepFilletAPI_MakeChamfer* p0, double p1, double p2, int p3, global::TopoDS_Face* p4) { }
    internal static void alcw(global::BRepFilletAPI_MakeChamfer* p0, double p1, double p2, global::TopoDS_Edge* p3, global::TopoDS_Face* p4) { }
    internal static void alcw(global::BRepFilletAPI_MakeChamfer* p0, double p1, global::TopoDS_Edge* p2) { }
    internal static void alcy(global::BRepFilletAPI_MakeChamfer* p0, double p1, int p2, global::TopoDS_Face* p3) { }
    internal static double alda(global::BRepGProp_VinertGK* p0, global::BRepGProp_Face* p1, double p2, bool p3, bool p4) { return default; }
    internal static double alda(global::BRepGProp_VinertGK* p0, global::BRepGProp_Face* p1, global::BRepGProp_Domain* p2, double p3, bool p4, bool p5) { return default; }
    internal static double aldb(global::BRepGProp_Vinert* p0) { return default; }
    internal static double aldc(global::BRepGProp_Vinert* p0, global::BRepGProp_Face* p1) { return default; }
    internal static double aldc(global::BRepGProp_Vinert* p0, global::BRepGProp_Face* p1, double p2) { return default; }
    internal static double aldc(global::BRepGProp_Vinert* p0, global::BRepGProp_Face* p1, global::BRepGProp_Domain* p2) { return default; }
    internal static double aldc(global::BRepGProp_Vinert* p0, global::BRepGProp_Face* p1, global::BRepGProp_Domain* p2, double p3) { return default; }
    internal static double aldf(global::BRepGProp_Sinert* p0) { return default; }
    internal static double aldg(global::BRepGProp_Sinert* p0, global::BRepGProp_Face* p1) { return default; }
    internal static double aldg(global::BRepGProp_Sinert* p0, global::BRepGProp_Face* p1, double p2) { return default; }
    internal static double aldg(global::BRepGProp_Sinert* p0, global::BRepGProp_Face* p1, global::BRepGProp_Domain* p2) { return default; }
    internal static double aldg(global::BRepGProp_Sinert* p0, global::BRepGProp_Face* p1, global::BRepGProp_Domain* p2, double p3) { return default; }
    internal static void aldk(global::GProp_GProps* p0) { }
    internal static void aldm(global::BRepGProp_MeshCinert* p0, global::PntArrayNative* p1) { }
    internal static bool aldt(global::BRepGProp_Face* p0, bool p1, global::GeomAbs_IsoType p2) { return default; }
    internal static bool aldt(global::BRepGProp_Face* p0, void* p1) { return default; }
    internal static int aldu(global::BRepGProp_Face* p0) { return default; }
    internal static int aldx(global::BRepGProp_Face* p0) { return default; }
    internal static void aldy(global::BRepGProp_Face* p0, global::NativeRealArrayHandle* p1) { }
    internal static int aldz(global::BRepGProp_Face* p0) { return default; }
    internal static int alea(global::BRepGProp_Face* p0, double p1) { return default; }
    internal static void aleb(global::BRepGProp_Face* p0, global::NativeRealArrayHandle* p1) { }
    internal static void alec(global::BRepGProp_Face* p0, global::NativeRealArrayHandle* p1) { }
    internal static int aled(global::BRepGProp_Face* p0) { return default; }
    internal static int alee(global::BRepGProp_Face* p0) { return default; }
    internal static int alef(global::BRepGProp_Face* p0, double p1) { return default; }
    internal static int aleg(global::BRepGProp_Face* p0) { return default; }
    internal static void alei(global::BRepAdaptor_Curve* p0, global::NativeRealArrayHandle* p1, global::GeomAbs_Shape p2) { }
    internal static int alej(global::BRepAdaptor_Curve* p0, global::GeomAbs_Shape p1) { return default; }
    internal static int alem(global::BRepAdaptor_Curve* p0) { return default; }
    internal static double alen(global::BRepAdaptor_Curve* p0) { return default; }
    internal static double aleo(global::BRepAdaptor_Curve* p0) { return default; }
    internal static void alep(global::BRepGProp_Domain* p0) { }
    internal static void* aleq(global::TopExp_Explorer* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void aler(global::TopExp_Explorer* p0) { }
    internal static void alet(global::TopExp_Explorer* p0) { }
    internal static global::TELVIBEX.Occt.TopAbs_State alfd(global::BRepIntCurveSurface_Inter* p0) { return default; }
    internal static double alfe(global::BRepIntCurveSurface_Inter* p0) { return default; }
    internal static double alff(global::BRepIntCurveSurface_Inter* p0) { return default; }
    internal static double alfg(global::BRepIntCurveSurface_Inter* p0) { return default; }
    internal static void alfi(global::BRepIntCurveSurface_Inter* p0) { }
    internal static bool alfj(global::BRepIntCurveSurface_Inter* p0) { return default; }
    internal static void alfk(global::BRepIntCurveSurface_Inter* p0, global::GeomAdaptor_Curve* p1) { }
    internal static void alfk(global::BRepIntCurveSurface_Inter* p0, global::TopoDS_Shape* p1, void* p2, double p3) { }
    internal static void alfl(global::BRepIntCurveSurface_Inter* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static double alfo(global::BRepLib_ValidateEdge* p0) { return default; }
    internal static bool alfp(global::BRepLib_ValidateEdge* p0, double p1) { return default; }
    internal static void alfq(global::BRepLib_ValidateEdge* p0) { }
    internal static bool alfs(global::BRepLib_PointCloudShape* p0) { return default; }
    internal static bool alft(global::BRepLib_PointCloudShape* p0, double p1) { return default; }
    internal static int alfu(global::BRepLib_PointCloudShape* p0) { return default; }
    internal static int alfv(global::BRepLib_PointCloudShape* p0, double p1) { return default; }
    internal static global::BRepLib_WireError alfz(global::BRepLib_MakeWire* p0) { return default; }
    internal static void alga(global::BRepLib_MakeWire* p0, void* p1) { }
    internal static void algf(global::BRepLib_MakeSolid* p0, global::TopoDS_Shell* p1) { }
    internal static global::BRepLib_ShellError algi(global::BRepLib_MakeShell* p0) { return default; }
    internal static void algp(global::BRepLib_MakePolygon* p0) { }
    internal static bool algq(global::BRepLib_MakePolygon* p0) { return default; }
    internal static void algr(global::BRepLib_MakePolygon* p0, global::TopoDS_Vertex* p1) { }
    internal static global::BRepLib_FaceError algv(global::BRepLib_MakeFace* p0) { return default; }
    internal static void algw(global::BRepLib_MakeFace* p0, global::TopoDS_Wire* p1) { }
    internal static void algx(global::BRepLib_MakeFace* p0, global::TopoDS_Face* p1) { }
    internal static global::BRepLib_EdgeError alhc(global::BRepLib_MakeEdge2d* p0) { return default; }
    internal static global::BRepLib_EdgeError alhi(global::BRepLib_MakeEdge* p0) { return default; }
    internal static void alhm(global::BRepLib_MakeShape* p0) { }
    internal static void alhn(global::BRepLib_FuseEdges* p0) { }
    internal static int alho(global::BRepLib_FuseEdges* p0) { return default; }
    internal static void alhq(global::BRepLib_FuseEdges* p0, global::AncestorsLinkage* p1) { }
    internal static void alhr(global::BRepLib_FuseEdges* p0, global::NativeIntShapeMapStruct* p1) { }
    internal static void alhs(global::BRepLib_FuseEdges* p0, global::NativeIntListMapStruct* p1) { }
    internal static void alht(global::BRepLib_FuseEdges* p0, bool p1) { }
    internal static void alhu(global::BRepLib_FuseEdges* p0, global::NativeIndexedMap* p1) { }
    internal static bool alhx(global::BRepLib_FindSurface* p0) { return default; }
    internal static double alhy(global::BRepLib_FindSurface* p0) { return default; }
    internal static double alhz(global::BRepLib_FindSurface* p0) { return default; }
    internal static bool alib(global::BRepLib_FindSurface* p0) { return default; }
    internal static void alic(global::BRepLib_FindSurface* p0, global::TopoDS_Shape* p1, double p2, bool p3, bool p4) { }
    internal static void alie(global::BRepLib_Command* p0) { }
    internal static bool alif(global::BRepLib_Command* p0) { return default; }
    internal static void alih(global::BRepLib_CheckCurveOnSurface* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void alij(global::TopoDS_Face* p0, double p1, bool p2, bool p3, bool p4, bool p5, global::TopoDS_Face* p6) { }
    internal static void alim(global::TopoDS_Shape* p0) { }
    internal static bool alin(global::TopoDS_Shape* p0, double p1, bool p2) { return default; }
    internal static void alio(global::TopoDS_Shape* p0, global::NativeShapeList2* p1) { }
    internal static void alip(global::TopoDS_Shape* p0, global::NativeShapeList2* p1) { }
    internal static void aliq(global::TopoDS_Edge* p0, global::TopoDS_Face* p1, global::TopoDS_Face* p2, double p3) { }
    internal static void aliq(global::TopoDS_Shape* p0, double p1) { }
    internal static void aliq(global::TopoDS_Shape* p0, global::NativeShapeList2* p1, double p2) { }
    internal static global::TELVIBEX.Occt.GeomAbs_Shape alir(global::TopoDS_Edge* p0, global::TopoDS_Face* p1, global::TopoDS_Face* p2, double p3) { return default; }
    internal static bool alis(global::TopoDS_Solid* p0) { return default; }
    internal static void alit(global::TopoDS_Shape* p0) { }
    internal static void aliu(global::TopoDS_Shape* p0, bool p1) { }
    internal static void aliu(global::TopoDS_Shape* p0, global::BRepTools_ReShape* p1, bool p2) { }
    internal static void aliv(global::TopoDS_Edge* p0, double p1) { }
    internal static void aliv(global::TopoDS_Shape* p0, double p1, bool p2) { }
    internal static void aliv(global::TopoDS_Shape* p0, global::BRepTools_ReShape* p1, double p2, bool p3) { }
    internal static bool aliw(global::TopoDS_Shape* p0, double p1, double p2) { return default; }
    internal static bool alix(global::TopoDS_Edge* p0, double p1, double p2) { return default; }
    internal static void aliy(global::TopoDS_Edge* p0, global::TopoDS_Face* p1) { }
    internal static bool aliz(global::TopoDS_Shape* p0) { return default; }
    internal static bool aliz(global::TopoDS_Shape* p0, double p1, global::GeomAbs_Shape p2, int p3, int p4) { return default; }
    internal static bool alja(global::TopoDS_Edge* p0, double p1, global::GeomAbs_Shape p2, int p3, int p4) { return default; }
    internal static void aljb(global::TopoDS_Edge* p0, double p1) { }
    internal static bool aljc(global::TopoDS_Edge* p0, double p1) { return default; }
    internal static double alje() { return default; }
    internal static double alje(double p0) { return default; }
    internal static double aljf(global::BRepLProp_SLProps* p0) { return default; }
    internal static double aljg(global::BRepLProp_SLProps* p0) { return default; }
    internal static double alji(global::BRepLProp_SLProps* p0) { return default; }
    internal static double aljj(global::BRepLProp_SLProps* p0) { return default; }
    internal static bool aljk(global::BRepLProp_SLProps* p0) { return default; }
    internal static bool aljl(global::BRepLProp_SLProps* p0) { return default; }
    internal static bool aljn(global::BRepLProp_SLProps* p0) { return default; }
    internal static bool aljp(global::BRepLProp_SLProps* p0) { return default; }
    internal static bool aljr(global::BRepLProp_SLProps* p0) { return default; }
    internal static void aljy(global::BRepLProp_SLProps* p0, double p1, double p2) { }
    internal static void aljz(global::BRepLProp_SLProps* p0, global::BRepAdaptor_Surface* p1) { }
    internal static int alkc(global::BRepAdaptor_Surface* p0) { return default; }
    internal static double alkj(global::BRepLProp_CLProps* p0) { return default; }
    internal static bool alkl(global::BRepLProp_CLProps* p0) { return default; }
    internal static void alkq(global::BRepLProp_CLProps* p0, global::BRepAdaptor_Curve* p1) { }
    internal static void alkr(global::BRepLProp_CLProps* p0, double p1) { }
    internal static double alkt(global::BRepAdaptor_Curve* p0) { return default; }
    internal static double alku(global::BRepAdaptor_Curve* p0) { return default; }
    internal static int alkv(global::BRepAdaptor_Curve* p0) { return default; }
    internal static global::TELVIBEX.Occt.GeomAbs_Shape alla(global::BRepAdaptor_Curve* p0, global::BRepAdaptor_Curve* p1, double p2, double p3) { return default; }
    internal static global::TELVIBEX.Occt.GeomAbs_Shape alla(global::BRepAdaptor_Curve* p0, global::BRepAdaptor_Curve* p1, double p2, double p3, double p4, double p5) { return default; }
    internal static void* allb(global::NativeSequence3* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* allh(global::NativeSequence6* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static bool allw(global::BRepOffsetAPI_ThruSections* p0) { return default; }
    internal static void allx(global::BRepOffsetAPI_ThruSections* p0, bool p1) { }
    internal static bool almc(global::BRepOffsetAPI_ThruSections* p0) { return default; }
    internal static int almd(global::BRepOffsetAPI_ThruSections* p0) { return default; }
    internal static global::GeomAbs_Shape alme(global::BRepOffsetAPI_ThruSections* p0) { return default; }
    internal static void almf(global::BRepOffsetAPI_ThruSections* p0, int p1) { }
    internal static void almg(global::BRepOffsetAPI_ThruSections* p0, double p1, double p2, double p3) { }
    internal static void almh(global::BRepOffsetAPI_ThruSections* p0, global::GeomAbs_Shape p1) { }
    internal static void almi(global::BRepOffsetAPI_ThruSections* p0, bool p1) { }
    internal static void almj(global::BRepOffsetAPI_ThruSections* p0, bool p1) { }
    internal static void almk(global::BRepOffsetAPI_ThruSections* p0, global::TopoDS_Vertex* p1) { }
    internal static bool almo(global::BRepOffsetAPI_NormalProjection* p0, global::NativeShapeList2* p1) { return default; }
    internal static void alms(global::BRepOffsetAPI_NormalProjection* p0, bool p1) { }
    internal static void almt(global::BRepOffsetAPI_NormalProjection* p0, bool p1) { }
    internal static void almu(global::BRepOffsetAPI_NormalProjection* p0, double p1) { }
    internal static void almv(global::BRepOffsetAPI_NormalProjection* p0, double p1, double p2, global::GeomAbs_Shape p3, int p4, int p5) { }
    internal static void almw(global::BRepOffsetAPI_NormalProjection* p0, global::TopoDS_Shape* p1) { }
    internal static void almx(global::BRepOffsetAPI_NormalProjection* p0, global::TopoDS_Shape* p1) { }
    internal static void alna(global::BRepOffsetAPI_MakeThickSolid* p0, global::TopoDS_Shape* p1, global::NativeShapeList2* p2, double p3, double p4, global::BRepOffset_Mode p5, bool p6, bool p7, global::GeomAbs_JoinType p8, bool p9, global::Message_ProgressRange* p10) { }
    internal static void alnb(global::BRepOffsetAPI_MakeThickSolid* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static double alnd(global::BRepOffsetAPI_MakePipeShell* p0) { return default; }
    internal static bool alne(global::BRepOffsetAPI_MakePipeShell* p0) { return default; }
    internal static void alnf(global::BRepOffsetAPI_MakePipeShell* p0, int p1, global::NativeShapeList2* p2) { }
    internal static void alng(global::BRepOffsetAPI_MakePipeShell* p0, global::BRepBuilderAPI_TransitionMode p1) { }
    internal static void alnh(global::BRepOffsetAPI_MakePipeShell* p0, bool p1) { }
    internal static void alni(global::BRepOffsetAPI_MakePipeShell* p0, int p1) { }
    internal static void alnj(global::BRepOffsetAPI_MakePipeShell* p0, int p1) { }
    internal static void alnk(global::BRepOffsetAPI_MakePipeShell* p0, double p1, double p2, double p3) { }
    internal static global::BRepBuilderAPI_PipeError alnl(global::BRepOffsetAPI_MakePipeShell* p0) { return default; }
    internal static bool alnm(global::BRepOffsetAPI_MakePipeShell* p0) { return default; }
    internal static void alnn(global::BRepOffsetAPI_MakePipeShell* p0, global::TopoDS_Shape* p1) { }
    internal static void alno(global::BRepOffsetAPI_MakePipeShell* p0, global::TopoDS_Shape* p1, bool p2, bool p3) { }
    internal static void alno(global::BRepOffsetAPI_MakePipeShell* p0, global::TopoDS_Shape* p1, global::TopoDS_Vertex* p2, bool p3, bool p4) { }
    internal static bool alnp(global::BRepOffsetAPI_MakePipeShell* p0, bool p1) { return default; }
    internal static bool alnp(global::BRepOffsetAPI_MakePipeShell* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool alnp(global::BRepOffsetAPI_MakePipeShell* p0, global::TopoDS_Wire* p1, bool p2, global::BRepFill_TypeOfContact p3) { return default; }
    internal static void alnq(global::BRepOffsetAPI_MakePipeShell* p0) { }
    internal static double alns(global::BRepOffsetAPI_MakePipe* p0) { return default; }
    internal static global::TELVIBEX.Occt.GeomAbs_JoinType alnw(global::BRepOffsetAPI_MakeOffsetShape* p0) { return default; }
    internal static void alnx(global::BRepOffsetAPI_MakeOffsetShape* p0, global::TopoDS_Shape* p1, double p2, double p3, global::BRepOffset_Mode p4, bool p5, bool p6, global::GeomAbs_JoinType p7, bool p8, global::Message_ProgressRange* p9) { }
    internal static void alny(global::BRepOffsetAPI_MakeOffsetShape* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static void alob(global::BRepOffsetAPI_MakeOffset* p0, double p1, double p2) { }
    internal static void aloc(global::BRepOffsetAPI_MakeOffset* p0, global::TopoDS_Wire* p1) { }
    internal static void alod(global::BRepOffsetAPI_MakeOffset* p0, bool p1) { }
    internal static void aloe(global::BRepOffsetAPI_MakeOffset* p0, global::GeomAbs_JoinType p1, bool p2) { }
    internal static void aloe(global::BRepOffsetAPI_MakeOffset* p0, global::TopoDS_Face* p1, global::GeomAbs_JoinType p2, bool p3) { }
    internal static double alog(global::BRepOffsetAPI_MakeFilling* p0) { return default; }
    internal static double alog(global::BRepOffsetAPI_MakeFilling* p0, int p1) { return default; }
    internal static double aloh(global::BRepOffsetAPI_MakeFilling* p0) { return default; }
    internal static double aloh(global::BRepOffsetAPI_MakeFilling* p0, int p1) { return default; }
    internal static double aloi(global::BRepOffsetAPI_MakeFilling* p0) { return default; }
    internal static double aloi(global::BRepOffsetAPI_MakeFilling* p0, int p1) { return default; }
    internal static int aloj(global::BRepOffsetAPI_MakeFilling* p0, double p1, double p2, global::TopoDS_Face* p3, global::GeomAbs_Shape p4) { return default; }
    internal static int aloj(global::BRepOffsetAPI_MakeFilling* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2, global::GeomAbs_Shape p3, bool p4) { return default; }
    internal static int aloj(global::BRepOffsetAPI_MakeFilling* p0, global::TopoDS_Edge* p1, global::GeomAbs_Shape p2, bool p3) { return default; }
    internal static int aloj(global::BRepOffsetAPI_MakeFilling* p0, global::TopoDS_Face* p1, global::GeomAbs_Shape p2) { return default; }
    internal static void alok(global::BRepOffsetAPI_MakeFilling* p0, global::TopoDS_Face* p1) { }
    internal static void alol(global::BRepOffsetAPI_MakeFilling* p0, int p1, int p2) { }
    internal static void alom(global::BRepOffsetAPI_MakeFilling* p0, int p1, int p2, int p3, bool p4) { }
    internal static void alon(global::BRepOffsetAPI_MakeFilling* p0, double p1, double p2, double p3, double p4) { }
    internal static void alov(global::BRepOffsetAPI_MakeDraft* p0, double p1) { }
    internal static void alov(global::BRepOffsetAPI_MakeDraft* p0, global::TopoDS_Shape* p1, bool p2) { }
    internal static void alow(global::BRepOffsetAPI_MakeDraft* p0, bool p1) { }
    internal static void alox(global::BRepOffsetAPI_MakeDraft* p0, global::BRepBuilderAPI_TransitionMode p1, double p2, double p3) { }
    internal static void aloz(global::BRepOffsetAPI_FindContigousEdges* p0) { }
    internal static bool alpb(global::BRepOffsetAPI_FindContigousEdges* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool alpc(global::BRepOffsetAPI_FindContigousEdges* p0, global::TopoDS_Shape* p1) { return default; }
    internal static int alpe(global::BRepOffsetAPI_FindContigousEdges* p0) { return default; }
    internal static int alpi(global::BRepOffsetAPI_FindContigousEdges* p0) { return default; }
    internal static void alpj(global::BRepOffsetAPI_FindContigousEdges* p0) { }
    internal static void alpk(global::BRepOffsetAPI_FindContigousEdges* p0, global::TopoDS_Shape* p1) { }
    internal static void alpl(global::BRepOffsetAPI_FindContigousEdges* p0, double p1, bool p2) { }
    internal static void alpn(global::BRepOffsetAPI_DraftAngle* p0) { }
    internal static void alpr(global::BRepOffsetAPI_DraftAngle* p0, global::TopoDS_Face* p1) { }
    internal static bool alps(global::BRepOffsetAPI_DraftAngle* p0) { return default; }
    internal static void alpu(global::BRepOffsetAPI_DraftAngle* p0, global::TopoDS_Shape* p1) { }
    internal static void alpv(global::BRepOffsetAPI_DraftAngle* p0) { }
    internal static bool alqe(global::BRepPrimAPI_MakeRevol* p0) { return default; }
    internal static void alra(global::BRepPrimAPI_MakeBox* p0, double p1, double p2, double p3) { }
    internal static bool alve(global::BSplCLib_Cache* p0, double p1) { return default; }
    internal static int alvg(global::NativeRealArrayHandle* p0, global::NativeIntArrayHandle* p1, int p2, bool p3, int p4, double p5, double p6, double p7, global::NativeRealArrayHandle* p8) { return default; }
    internal static void alvl(int p0, global::NativeRealArrayHandle* p1, global::NativeRealArrayHandle* p2) { }
    internal static int* alvm(int p0) { return OcctKernel.New<int>(); }
    internal static void alvn(double p0, double p1, bool p2, int p3, global::NativeRealArrayHandle* p4, global::Pnt2dArrayNative* p5, global::NativeRealArrayHandle* p6, global::Pnt2dArrayNative* p7, global::NativeRealArrayHandle* p8) { }
    internal static void alvn(double p0, double p1, bool p2, int p3, global::NativeRealArrayHandle* p4, global::PntArrayNative* p5, global::NativeRealArrayHandle* p6, global::PntArrayNative* p7, global::NativeRealArrayHandle* p8) { }
    internal static void alvn(double p0, double p1, bool p2, int p3, int p4, global::NativeRealArrayHandle* p5, global::Pnt2dArrayNative* p6, global::NativeRealArrayHandle* p7, void* p8) { }
    internal static void alvn(double p0, double p1, bool p2, int p3, int p4, global::NativeRealArrayHandle* p5, global::PntArrayNative* p6, global::NativeRealArrayHandle* p7, void* p8) { }
    internal static void alwc(int p0, bool p1, global::NativeRealArrayHandle* p2, global::NativeIntArrayHandle* p3, void* p4, global::NativeRealArrayHandle* p5, double p6, double p7, global::NativeRealArrayHandle* p8, global::NativeIntArrayHandle* p9, void* p10, global::NativeRealArrayHandle* p11) { }
    internal static void alwc(int p0, bool p1, int p2, global::NativeRealArrayHandle* p3, global::NativeIntArrayHandle* p4, global::NativeRealArrayHandle* p5, double p6, double p7, global::NativeRealArrayHandle* p8, global::NativeIntArrayHandle* p9, global::NativeRealArrayHandle* p10) { }
    internal static void alwe(int p0, global::NativeIntArrayHandle* p1, global::NativeRealArrayHandle* p2, void* p3, global::NativeRealArrayHandle* p4, global::NativeIntArrayHandle* p5, global::NativeRealArrayHandle* p6, void* p7, global::NativeRealArrayHandle* p8) { }
    internal static void alwe(int p0, int p1, global::NativeIntArrayHandle* p2, global::NativeRealArrayHandle* p3, global::NativeRealArrayHandle* p4, global::NativeIntArrayHandle* p5, global::NativeRealArrayHandle* p6, global::NativeRealArrayHandle* p7) { }
    internal static void alwg(int p0, void* p1, global::NativeRealArrayHandle* p2, void* p3, global::NativeRealArrayHandle* p4) { }
    internal static void alwg(int p0, int p1, bool p2, void* p3, global::NativeRealArrayHandle* p4, global::NativeRealArrayHandle* p5, global::NativeIntArrayHandle* p6, void* p7, global::NativeRealArrayHandle* p8, global::NativeRealArrayHandle* p9, global::NativeIntArrayHandle* p10) { }
    internal static void alwg(int p0, int p1, bool p2, int p3, global::NativeRealArrayHandle* p4, global::NativeRealArrayHandle* p5, global::NativeIntArrayHandle* p6, global::NativeRealArrayHandle* p7, global::NativeRealArrayHandle* p8, global::NativeIntArrayHandle* p9) { }
    internal static int alwh(int p0, int p1, bool p2, global::NativeIntArrayHandle* p3) { return default; }
    internal static bool alwi(int p0, int p1, int p2, bool p3, void* p4, global::NativeRealArrayHandle* p5, global::NativeRealArrayHandle* p6, global::NativeIntArrayHandle* p7, void* p8, global::NativeRealArrayHandle* p9, global::NativeRealArrayHandle* p10, global::NativeIntArrayHandle* p11, double p12) { return default; }
    internal static bool alwi(int p0, int p1, int p2, bool p3, int p4, global::NativeRealArrayHandle* p5, global::NativeRealArrayHandle* p6, global::NativeIntArrayHandle* p7, global::NativeRealArrayHandle* p8, global::NativeRealArrayHandle* p9, global::NativeIntArrayHandle* p10, double p11) { return default; }
    internal static void alwj(int p0, int p1, int p2, bool p3, void* p4, global::NativeRealArrayHandle* p5, global::NativeRealArrayHandle* p6, global::NativeIntArrayHandle* p7, void* p8, global::NativeRealArrayHandle* p9) { }
    internal static void alwk(int p0, double p1, int p2, int p3, bool p4, void* p5, global::NativeRealArrayHandle* p6, global::NativeRealArrayHandle* p7, global::NativeIntArrayHandle* p8, void* p9, global::NativeRealArrayHandle* p10) { }
    internal static void alwl(int p0, bool p1, void* p2, global::NativeRealArrayHandle* p3, global::NativeRealArrayHandle* p4, global::NativeIntArrayHandle* p5, global::NativeRealArrayHandle* p6, global::NativeIntArrayHandle* p7, void* p8, global::NativeRealArrayHandle* p9, global::NativeRealArrayHandle* p10, global::NativeIntArrayHandle* p11, double p12, bool p13) { }
    internal static void alwl(int p0, bool p1, int p2, global::NativeRealArrayHandle* p3, global::NativeRealArrayHandle* p4, global::NativeIntArrayHandle* p5, global::NativeRealArrayHandle* p6, global::NativeIntArrayHandle* p7, global::NativeRealArrayHandle* p8, global::NativeRealArrayHandle* p9, global::NativeIntArrayHandle* p10, double p11, bool p12) { }
    internal static int alwo(int p0, int p1, int p2) { return default; }
    internal static int alwr(int p0, int p1, bool p2, global::NativeIntArrayHandle* p3) { return default; }
    internal static bool alwx(global::NativeRealArrayHandle* p0, int p1, int p2, double p3) { return default; }
    internal static void alwy(void* p0) { }
    internal static void alwy(void* p0, int p1) { }
    internal static void alwz(double p0, double p1, global::NativeRealArrayHandle* p2) { }
    internal static global::TELVIBEX.Occt.BSplCLib_MultDistribution alxb(global::NativeIntArrayHandle* p0, int p1, int p2) { return default; }
    internal static global::TELVIBEX.Occt.BSplCLib_KnotDistribution alxc(global::NativeRealArrayHandle* p0, int p1, int p2) { return default; }
    internal static void alxd(global::NativeRealArrayHandle* p0, global::NativeRealArrayHandle* p1, global::NativeIntArrayHandle* p2, bool p3) { }
    internal static int alxe(global::NativeRealArrayHandle* p0, bool p1) { return default; }
    internal static void alxf(global::NativeRealArrayHandle* p0, global::NativeIntArrayHandle* p1, global::NativeRealArrayHandle* p2, bool p3) { }
    internal static void alxf(global::NativeRealArrayHandle* p0, global::NativeIntArrayHandle* p1, int p2, bool p3, global::NativeRealArrayHandle* p4) { }
    internal static int alxg(global::NativeIntArrayHandle* p0, int p1, bool p2) { return default; }
    internal static int alxh(int p0, bool p1, global::NativeIntArrayHandle* p2) { return default; }
    internal static int alxi(global::NativeIntArrayHandle* p0, int p1, int p2) { return default; }
    internal static int alxj(global::NativeIntArrayHandle* p0, int p1, int p2) { return default; }
    internal static int alxl(int p0, int p1, global::NativeIntArrayHandle* p2, bool p3) { return default; }
    internal static int alxm(int p0, global::NativeIntArrayHandle* p1) { return default; }
    internal static int alxn(int p0, global::NativeIntArrayHandle* p1) { return default; }
    internal static bool alxu(global::BSplSLib_Cache* p0, double p1, double p2) { return default; }
    internal static void alyc(double p0, double p1, double p2, double p3, bool p4, bool p5, int p6, int p7, int p8, int p9, global::NativeRealArrayHandle* p10, global::NativeRealArrayHandle* p11, global::PntArrayNative2* p12, void* p13, void* p14) { }
    internal static void alyc(double p0, double p1, double p2, double p3, bool p4, bool p5, int p6, int p7, int p8, int p9, global::NativeRealArrayHandle* p10, global::NativeRealArrayHandle* p11, global::PntArrayNative2* p12, void* p13, global::PntArrayNative2* p14, void* p15) { }
    internal static void alyd(bool p0, int p1, global::NativeIntArrayHandle* p2, global::NativeRealArrayHandle* p3, global::PntArrayNative2* p4, void* p5, global::NativeIntArrayHandle* p6, global::NativeRealArrayHandle* p7, global::PntArrayNative2* p8, void* p9) { }
    internal static void alye(bool p0, int p1, int p2, bool p3, global::PntArrayNative2* p4, void* p5, global::NativeRealArrayHandle* p6, global::NativeIntArrayHandle* p7, global::PntArrayNative2* p8, void* p9, global::NativeRealArrayHandle* p10, global::NativeIntArrayHandle* p11) { }
    internal static bool alyf(bool p0, int p1, int p2, int p3, bool p4, global::PntArrayNative2* p5, void* p6, global::NativeRealArrayHandle* p7, global::NativeIntArrayHandle* p8, global::PntArrayNative2* p9, void* p10, global::NativeRealArrayHandle* p11, global::NativeIntArrayHandle* p12, double p13) { return default; }
    internal static void alyg(bool p0, int p1, bool p2, global::PntArrayNative2* p3, void* p4, global::NativeRealArrayHandle* p5, global::NativeIntArrayHandle* p6, global::NativeRealArrayHandle* p7, global::NativeIntArrayHandle* p8, global::PntArrayNative2* p9, void* p10, global::NativeRealArrayHandle* p11, global::NativeIntArrayHandle* p12, double p13, bool p14) { }
    internal static void alyi(global::NativeRealArrayHandle* p0, global::PntArrayNative2* p1, void* p2, bool p3) { }
    internal static void alyi(global::NativeRealArrayHandle* p0, global::PntArrayNative2* p1, bool p2) { }
    internal static void alyj(global::PntArrayNative2* p0, void* p1, global::NativeRealArrayHandle* p2, bool p3) { }
    internal static void alyj(global::PntArrayNative2* p0, global::NativeRealArrayHandle* p1, bool p2) { }
    internal static bool alyk(void* p0, int p1, int p2, int p3, int p4, double p5) { return default; }
    internal static void alyl(void* p0, int p1, bool p2) { }
    internal static void alyo(double p0, bool p1, global::PntArrayNative2* p2, void* p3, global::NativeRealArrayHandle* p4, global::NativeIntArrayHandle* p5, int p6, bool p7, global::PntArrayNative* p8, global::NativeRealArrayHandle* p9) { }
    internal static bool alzl(global::Convert_GridPolynomialToPoles* p0) { return default; }
    internal static int alzq(global::Convert_GridPolynomialToPoles* p0) { return default; }
    internal static int alzr(global::Convert_GridPolynomialToPoles* p0) { return default; }
    internal static int alzs(global::Convert_GridPolynomialToPoles* p0) { return default; }
    internal static int alzt(global::Convert_GridPolynomialToPoles* p0) { return default; }
    internal static int alzv(global::Convert_GridPolynomialToPoles* p0) { return default; }
    internal static int alzw(global::Convert_GridPolynomialToPoles* p0) { return default; }
    internal static int amby(global::CSLib_Class2d* p0, double p1, double p2) { return default; }
    internal static int ambz(global::CSLib_Class2d* p0, double p1, double p2) { return default; }
    internal static double amdj(double p0, double p1, double p2) { return default; }
    internal static void amfs(global::IntMatrixBounds* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void amft(global::BszIndexBounds* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void amfu(global::BsyIndexBounds* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void amfv(global::NativePointOnSurfArray1* p0, int p1, int p2, bool p3) { }
    internal static void amfw(global::NativePointOnSurfArray1* p0, int p1, global::Extrema_POnSurf* p2) { }
    internal static void amfz(global::NativePointOnSurfArray1* p0, global::NativePointOnSurfArray1* p1) { }
    internal static void amga(global::Curv2dPointArrayData* p0, int p1, int p2, bool p3) { }
    internal static void amgb(global::Curv2dPointArrayData* p0, int p1, global::Extrema_POnCurv2d* p2) { }
    internal static void amge(global::Curv2dPointArrayData* p0, global::Curv2dPointArrayData* p1) { }
    internal static void amgf(global::CurvPointArrayData* p0, int p1, int p2, bool p3) { }
    internal static void amgg(global::CurvPointArrayData* p0, int p1, global::Extrema_POnCurv* p2) { }
    internal static void amgj(global::CurvPointArrayData* p0, global::CurvPointArrayData* p1) { }
    internal static void amgp(global::Extrema_LocECC2d* p0, global::Extrema_POnCurv2d* p1, global::Extrema_POnCurv2d* p2) { }
    internal static double amgq(global::Extrema_LocECC2d* p0) { return default; }
    internal static bool amgr(global::Extrema_LocECC2d* p0) { return default; }
    internal static void amgt(global::Extrema_LocECC* p0, global::Extrema_POnCurv* p1, global::Extrema_POnCurv* p2) { }
    internal static double amgu(global::Extrema_LocECC* p0) { return default; }
    internal static bool amgv(global::Extrema_LocECC* p0) { return default; }
    internal static bool amgy(global::Extrema_LocateExtPC2d* p0) { return default; }
    internal static double amgz(global::Extrema_LocateExtPC2d* p0) { return default; }
    internal static bool amha(global::Extrema_LocateExtPC2d* p0) { return default; }
    internal static void amhc(global::Extrema_LocateExtPC2d* p0, global::Adaptor2d_Curve2d* p1, double p2, double p3, double p4) { }
    internal static bool amhf(global::Extrema_LocEPCOfLocateExtPC2d* p0) { return default; }
    internal static double amhg(global::Extrema_LocEPCOfLocateExtPC2d* p0) { return default; }
    internal static bool amhh(global::Extrema_LocEPCOfLocateExtPC2d* p0) { return default; }
    internal static void amhj(global::Extrema_LocEPCOfLocateExtPC2d* p0, global::Adaptor2d_Curve2d* p1, double p2, double p3, double p4) { }
    internal static bool amhm(global::Extrema_LocateExtPC* p0) { return default; }
    internal static double amhn(global::Extrema_LocateExtPC* p0) { return default; }
    internal static bool amho(global::Extrema_LocateExtPC* p0) { return default; }
    internal static void amhq(global::Extrema_LocateExtPC* p0, global::Adaptor3d_Curve* p1, double p2, double p3, double p4) { }
    internal static bool amht(global::Extrema_LocEPCOfLocateExtPC* p0) { return default; }
    internal static double amhu(global::Extrema_LocEPCOfLocateExtPC* p0) { return default; }
    internal static bool amhv(global::Extrema_LocEPCOfLocateExtPC* p0) { return default; }
    internal static void amhx(global::Extrema_LocEPCOfLocateExtPC* p0, global::Adaptor3d_Curve* p1, double p2, double p3, double p4) { }
    internal static void amhz(global::Extrema_LocateExtCC2d* p0, global::Extrema_POnCurv2d* p1, global::Extrema_POnCurv2d* p2) { }
    internal static double amia(global::Extrema_LocateExtCC2d* p0) { return default; }
    internal static bool amib(global::Extrema_LocateExtCC2d* p0) { return default; }
    internal static void amid(global::Extrema_LocateExtCC* p0, global::Extrema_POnCurv* p1, global::Extrema_POnCurv* p2) { }
    internal static double amie(global::Extrema_LocateExtCC* p0) { return default; }
    internal static bool amif(global::Extrema_LocateExtCC* p0) { return default; }
    internal static double amin(global::Extrema_GenLocateExtSS* p0) { return default; }
    internal static bool amio(global::Extrema_GenLocateExtSS* p0) { return default; }
    internal static void amip(global::Extrema_GenLocateExtSS* p0, global::Adaptor3d_Surface* p1, global::Adaptor3d_Surface* p2, double p3, double p4, double p5, double p6, double p7, double p8) { }
    internal static double amit(global::Extrema_GenLocateExtPS* p0) { return default; }
    internal static bool amiu(global::Extrema_GenLocateExtPS* p0) { return default; }
    internal static double amiz(global::Extrema_GenLocateExtCS* p0) { return default; }
    internal static bool amja(global::Extrema_GenLocateExtCS* p0) { return default; }
    internal static void amjb(global::Extrema_GenLocateExtCS* p0, global::Adaptor3d_Curve* p1, global::Adaptor3d_Surface* p2, double p3, double p4, double p5, double p6, double p7) { }
    internal static double amjf(global::Extrema_GenExtSS* p0, int p1) { return default; }
    internal static int amjg(global::Extrema_GenExtSS* p0) { return default; }
    internal static bool amjh(global::Extrema_GenExtSS* p0) { return default; }
    internal static void amji(global::Extrema_GenExtSS* p0, global::Adaptor3d_Surface* p1, double p2) { }
    internal static void amji(global::Extrema_GenExtSS* p0, global::Adaptor3d_Surface* p1, double p2, double p3, double p4, double p5, double p6) { }
    internal static void amjj(global::Extrema_GenExtSS* p0, global::Adaptor3d_Surface* p1, int p2, int p3, double p4) { }
    internal static void amjj(global::Extrema_GenExtSS* p0, global::Adaptor3d_Surface* p1, int p2, int p3, double p4, double p5, double p6, double p7, double p8) { }
    internal static double amjn(global::Extrema_GenExtCS* p0, int p1) { return default; }
    internal static int amjo(global::Extrema_GenExtCS* p0) { return default; }
    internal static bool amjp(global::Extrema_GenExtCS* p0) { return default; }
    internal static void amjq(global::Extrema_GenExtCS* p0, global::Adaptor3d_Curve* p1, int p2, double p3) { }
    internal static void amjq(global::Extrema_GenExtCS* p0, global::Adaptor3d_Curve* p1, int p2, double p3, double p4, double p5) { }
    internal static void amjr(global::Extrema_GenExtCS* p0, global::Adaptor3d_Surface* p1, int p2, int p3, double p4) { }
    internal static void amjr(global::Extrema_GenExtCS* p0, global::Adaptor3d_Surface* p1, int p2, int p3, double p4, double p5, double p6, double p7, double p8) { }
    internal static void amjt(global::Extrema_ExtSS* p0, int p1, global::Extrema_POnSurf* p2, global::Extrema_POnSurf* p3) { }
    internal static double amju(global::Extrema_ExtSS* p0, int p1) { return default; }
    internal static int amjv(global::Extrema_ExtSS* p0) { return default; }
    internal static void amjw(global::Extrema_ExtSS* p0, global::Adaptor3d_Surface* p1, double p2, double p3, double p4, double p5, double p6) { }
    internal static void amjx(global::Extrema_ExtSS* p0, global::Adaptor3d_Surface* p1, double p2, double p3, double p4, double p5, double p6) { }
    internal static double amka(global::Extrema_ExtPS* p0, int p1) { return default; }
    internal static int amkb(global::Extrema_ExtPS* p0) { return default; }
    internal static void amkd(global::Extrema_ExtPS* p0, global::Adaptor3d_Surface* p1, double p2, double p3, double p4, double p5, double p6, double p7) { }
    internal static double amkg(global::Extrema_ExtPRevS* p0, int p1) { return default; }
    internal static int amkh(global::Extrema_ExtPRevS* p0) { return default; }
    internal static bool amki(global::Extrema_ExtPRevS* p0) { return default; }
    internal static double amkn(global::Extrema_ExtPExtS* p0, int p1) { return default; }
    internal static int amko(global::Extrema_ExtPExtS* p0) { return default; }
    internal static bool amkp(global::Extrema_ExtPExtS* p0) { return default; }
    internal static double amku(global::Extrema_GenExtPS* p0, int p1) { return default; }
    internal static int amkv(global::Extrema_GenExtPS* p0) { return default; }
    internal static bool amkw(global::Extrema_GenExtPS* p0) { return default; }
    internal static void amkx(global::Extrema_GenExtPS* p0, global::Extrema_ExtAlgo p1) { }
    internal static void amky(global::Extrema_GenExtPS* p0, global::Extrema_ExtFlag p1) { }
    internal static void amla(global::Extrema_GenExtPS* p0, global::Adaptor3d_Surface* p1, int p2, int p3, double p4, double p5) { }
    internal static void amla(global::Extrema_GenExtPS* p0, global::Adaptor3d_Surface* p1, int p2, int p3, double p4, double p5, double p6, double p7, double p8, double p9) { }
    internal static double amld(global::Extrema_ExtPElS* p0, int p1) { return default; }
    internal static int amle(global::Extrema_ExtPElS* p0) { return default; }
    internal static bool amlf(global::Extrema_ExtPElS* p0) { return default; }
    internal static bool amlk(global::Extrema_ExtPC2d* p0, int p1) { return default; }
    internal static int amll(global::Extrema_ExtPC2d* p0) { return default; }
    internal static double amlm(global::Extrema_ExtPC2d* p0, int p1) { return default; }
    internal static bool amln(global::Extrema_ExtPC2d* p0) { return default; }
    internal static void amlp(global::Extrema_ExtPC2d* p0, global::Adaptor2d_Curve2d* p1, double p2, double p3, double p4) { }
    internal static void amlr(global::Extrema_ExtPC* p0, global::Adaptor3d_Curve* p1, double p2, double p3, double p4) { }
    internal static void amls(global::Extrema_ExtElSS* p0, int p1, global::Extrema_POnSurf* p2, global::Extrema_POnSurf* p3) { }
    internal static double amlt(global::Extrema_ExtElSS* p0, int p1) { return default; }
    internal static int amlu(global::Extrema_ExtElSS* p0) { return default; }
    internal static bool amlv(global::Extrema_ExtElSS* p0) { return default; }
    internal static bool amlw(global::Extrema_ExtElSS* p0) { return default; }
    internal static void amlx(global::Extrema_ExtElSS* p0, global::gp_Sphere* p1, void* p2) { }
    internal static void amly(global::Extrema_ExtCS* p0, int p1, global::Extrema_POnCurv* p2, global::Extrema_POnSurf* p3) { }
    internal static double amlz(global::Extrema_ExtCS* p0, int p1) { return default; }
    internal static int amma(global::Extrema_ExtCS* p0) { return default; }
    internal static void ammb(global::Extrema_ExtCS* p0, global::Adaptor3d_Curve* p1, double p2, double p3) { }
    internal static void ammc(global::Extrema_ExtCS* p0, global::Adaptor3d_Surface* p1, double p2, double p3) { }
    internal static void ammc(global::Extrema_ExtCS* p0, global::Adaptor3d_Surface* p1, double p2, double p3, double p4, double p5, double p6, double p7) { }
    internal static void ammd(global::Extrema_ExtElCS* p0, int p1, global::Extrema_POnCurv* p2, global::Extrema_POnSurf* p3) { }
    internal static double amme(global::Extrema_ExtElCS* p0, int p1) { return default; }
    internal static int ammf(global::Extrema_ExtElCS* p0) { return default; }
    internal static bool ammg(global::Extrema_ExtElCS* p0) { return default; }
    internal static bool ammh(global::Extrema_ExtElCS* p0) { return default; }
    internal static void ammi(global::Extrema_ExtElCS* p0, void* p1, void* p2) { }
    internal static bool ammm(global::Extrema_ExtCC2d* p0) { return default; }
    internal static void ammn(global::Extrema_ExtCC2d* p0, bool p1) { }
    internal static void ammp(global::Extrema_ExtCC2d* p0, int p1, global::Extrema_POnCurv2d* p2, global::Extrema_POnCurv2d* p3) { }
    internal static double ammq(global::Extrema_ExtCC2d* p0, int p1) { return default; }
    internal static bool ammr(global::Extrema_ExtCC2d* p0) { return default; }
    internal static int amms(global::Extrema_ExtCC2d* p0) { return default; }
    internal static bool ammt(global::Extrema_ExtCC2d* p0) { return default; }
    internal static void ammu(global::Extrema_ExtCC2d* p0, global::Adaptor2d_Curve2d* p1, double p2, double p3) { }
    internal static void ammv(global::Extrema_ExtCC2d* p0, global::Adaptor2d_Curve2d* p1, double p2, double p3, double p4, double p5) { }
    internal static global::Extrema_ExtCC2d* ammw() { return (global::Extrema_ExtCC2d*)OcctKernel.Allocate(256); }
    internal static bool amop(global::Extrema_EPCOfELPCOfLocateExtPC2d* p0, int p1) { return default; }
    internal static double amoq(global::Extrema_EPCOfELPCOfLocateExtPC2d* p0, int p1) { return default; }
    internal static int amor(global::Extrema_EPCOfELPCOfLocateExtPC2d* p0) { return default; }
    internal static bool amos(global::Extrema_EPCOfELPCOfLocateExtPC2d* p0) { return default; }
    internal static void amou(global::Extrema_EPCOfELPCOfLocateExtPC2d* p0, global::Adaptor2d_Curve2d* p1) { }
    internal static void amou(global::Extrema_EPCOfELPCOfLocateExtPC2d* p0, global::Adaptor2d_Curve2d* p1, int p2, double p3, double p4) { }
    internal static void amou(global::Extrema_EPCOfELPCOfLocateExtPC2d* p0, global::Adaptor2d_Curve2d* p1, int p2, double p3, double p4, double p5, double p6) { }
    internal static void amou(global::Extrema_EPCOfELPCOfLocateExtPC2d* p0, int p1, double p2, double p3, double p4, double p5) { }
    internal static bool amox(global::Extrema_ExtPElC2d* p0, int p1) { return default; }
    internal static double amoy(global::Extrema_ExtPElC2d* p0, int p1) { return default; }
    internal static int amoz(global::Extrema_ExtPElC2d* p0) { return default; }
    internal static bool ampa(global::Extrema_ExtPElC2d* p0) { return default; }
    internal static bool ampf(global::Extrema_ELPCOfLocateExtPC* p0, int p1) { return default; }
    internal static int ampg(global::Extrema_ELPCOfLocateExtPC* p0) { return default; }
    internal static double amph(global::Extrema_ELPCOfLocateExtPC* p0, int p1) { return default; }
    internal static bool ampi(global::Extrema_ELPCOfLocateExtPC* p0) { return default; }
    internal static void ampk(global::Extrema_ELPCOfLocateExtPC* p0, global::Adaptor3d_Curve* p1, double p2, double p3, double p4) { }
    internal static bool ampn(global::Extrema_EPCOfELPCOfLocateExtPC* p0, int p1) { return default; }
    internal static double ampo(global::Extrema_EPCOfELPCOfLocateExtPC* p0, int p1) { return default; }
    internal static int ampp(global::Extrema_EPCOfELPCOfLocateExtPC* p0) { return default; }
    internal static bool ampq(global::Extrema_EPCOfELPCOfLocateExtPC* p0) { return default; }
    internal static void amps(global::Extrema_EPCOfELPCOfLocateExtPC* p0, global::Adaptor3d_Curve* p1) { }
    internal static void amps(global::Extrema_EPCOfELPCOfLocateExtPC* p0, global::Adaptor3d_Curve* p1, int p2, double p3, double p4) { }
    internal static void amps(global::Extrema_EPCOfELPCOfLocateExtPC* p0, global::Adaptor3d_Curve* p1, int p2, double p3, double p4, double p5, double p6) { }
    internal static void amps(global::Extrema_EPCOfELPCOfLocateExtPC* p0, int p1, double p2, double p3, double p4, double p5) { }
    internal static bool ampv(global::Extrema_ExtPElC* p0, int p1) { return default; }
    internal static double ampw(global::Extrema_ExtPElC* p0, int p1) { return default; }
    internal static int ampx(global::Extrema_ExtPElC* p0) { return default; }
    internal static bool ampy(global::Extrema_ExtPElC* p0) { return default; }
    internal static void amqb(global::Extrema_ECC2d* p0, int p1, global::Extrema_POnCurv2d* p2, global::Extrema_POnCurv2d* p3) { }
    internal static double amqc(global::Extrema_ECC2d* p0, int p1) { return default; }
    internal static int amqd(global::Extrema_ECC2d* p0) { return default; }
    internal static bool amqe(global::Extrema_ECC2d* p0) { return default; }
    internal static bool amqf(global::Extrema_ECC2d* p0) { return default; }
    internal static void amqg(global::Extrema_ECC2d* p0) { }
    internal static bool amqh(global::Extrema_ECC2d* p0) { return default; }
    internal static void amqi(global::Extrema_ECC2d* p0, bool p1) { }
    internal static void amqj(global::Extrema_ECC2d* p0, double p1) { }
    internal static void amqk(global::Extrema_ECC2d* p0, global::Adaptor2d_Curve2d* p1, global::Adaptor2d_Curve2d* p2, double p3, double p4, double p5, double p6) { }
    internal static void amqm(global::Extrema_ECC* p0, int p1, global::Extrema_POnCurv* p2, global::Extrema_POnCurv* p3) { }
    internal static double amqn(global::Extrema_ECC* p0, int p1) { return default; }
    internal static int amqo(global::Extrema_ECC* p0) { return default; }
    internal static bool amqp(global::Extrema_ECC* p0) { return default; }
    internal static bool amqq(global::Extrema_ECC* p0) { return default; }
    internal static void amqr(global::Extrema_ECC* p0) { }
    internal static bool amqs(global::Extrema_ECC* p0) { return default; }
    internal static void amqt(global::Extrema_ECC* p0, bool p1) { }
    internal static void amqu(global::Extrema_ECC* p0, double p1) { }
    internal static void amqv(global::Extrema_ECC* p0, global::Adaptor3d_Curve* p1, global::Adaptor3d_Curve* p2, double p3, double p4, double p5, double p6) { }
    internal static bool amqy(global::Adaptor3d_Curve* p0) { return default; }
    internal static void amue(global::Geom_VectorWithMagnitude* p0) { }
    internal static void amuf(global::Geom_VectorWithMagnitude* p0, double p1) { }
    internal static void amui(global::Geom_VectorWithMagnitude* p0, double p1) { }
    internal static void amul(global::Geom_VectorWithMagnitude* p0, double p1) { }
    internal static void amum(global::Geom_VectorWithMagnitude* p0, double p1) { }
    internal static void amun(global::Geom_VectorWithMagnitude* p0, double p1) { }
    internal static void amup(global::Geom_VectorWithMagnitude* p0, double p1, double p2, double p3) { }
    internal static void amuu(global::Geom_TrimmedCurve* p0, double p1, double p2, bool p3, bool p4) { }
    internal static double amvc(global::Geom_ToroidalSurface* p0) { return default; }
    internal static void amvf(global::Geom_ToroidalSurface* p0, global::NativeRealArrayHandle* p1) { }
    internal static double amvg(global::Geom_ToroidalSurface* p0) { return default; }
    internal static void amvi(global::Geom_ToroidalSurface* p0, global::gp_Torus* p1) { }
    internal static void amvj(global::Geom_ToroidalSurface* p0, double p1) { }
    internal static void amvk(global::Geom_ToroidalSurface* p0, double p1) { }
    internal static void* amvx() { return (void*)OcctKernel.Allocate(256); }
    internal static void* amvy() { return (void*)OcctKernel.Allocate(256); }
    internal static double amwb(global::Geom_SphericalSurface* p0) { return default; }
    internal static double amwe(global::Geom_SphericalSurface* p0) { return default; }
    internal static void amwg(global::Geom_SphericalSurface* p0, global::gp_Sphere* p1) { }
    internal static void amwh(global::Geom_SphericalSurface* p0, double p1) { }
    internal static void amwk(global::Geom_RectangularTrimmedSurface* p0, double p1, double p2, bool p3, bool p4) { }
    internal static void amwk(global::Geom_RectangularTrimmedSurface* p0, double p1, double p2, double p3, double p4, bool p5, bool p6) { }
    internal static double amwq(global::Geom_Parabola* p0) { return default; }
    internal static double amwr(global::Geom_Parabola* p0) { return default; }
    internal static void amwv(global::Geom_Parabola* p0, global::gp_Parab* p1) { }
    internal static void amww(global::Geom_Parabola* p0, double p1) { }
    internal static void amxb(global::Geom_OffsetSurface* p0, double p1) { }
    internal static double amxg(global::Geom_OsculatingSurface* p0) { return default; }
    internal static global::GeomAbs_Shape amxk(global::Geom_OffsetCurve* p0) { return default; }
    internal static double amxl(global::Geom_OffsetCurve* p0) { return default; }
    internal static void amxo(global::Geom_OffsetCurve* p0, double p1) { }
    internal static void amxx(global::Geom_Line* p0, global::gp_Lin* p1) { }
    internal static double amxz(global::Geom_Hyperbola* p0) { return default; }
    internal static double amyb(global::Geom_Hyperbola* p0) { return default; }
    internal static double amyc(global::Geom_Hyperbola* p0) { return default; }
    internal static double amyf(global::Geom_Hyperbola* p0) { return default; }
    internal static void amyn(global::Geom_Hyperbola* p0, double p1) { }
    internal static void amyo(global::Geom_Hyperbola* p0, double p1) { }
    internal static void amyp(global::Geom_Hyperbola* p0, global::gp_Hypr* p1) { }
    internal static double amys(global::Geom_Ellipse* p0) { return default; }
    internal static double amyt(global::Geom_Ellipse* p0) { return default; }
    internal static double amyu(global::Geom_Ellipse* p0) { return default; }
    internal static double amyx(global::Geom_Ellipse* p0) { return default; }
    internal static void amzb(global::Geom_Ellipse* p0, double p1) { }
    internal static void amzc(global::Geom_Ellipse* p0, double p1) { }
    internal static void amzd(global::Geom_Ellipse* p0, global::gp_Elips* p1) { }
    internal static void amzg(global::Geom_Direction* p0, double p1) { }
    internal static void amzh(global::Geom_Direction* p0, double p1) { }
    internal static void amzi(global::Geom_Direction* p0, double p1) { }
    internal static void amzk(global::Geom_Direction* p0, double p1, double p2, double p3) { }
    internal static void* amzm() { return (void*)OcctKernel.Allocate(256); }
    internal static void* amzn() { return (void*)OcctKernel.Allocate(256); }
    internal static double amzr(global::Geom_Vector* p0) { return default; }
    internal static double amzs(global::Geom_Vector* p0) { return default; }
    internal static double amzt(global::Geom_Vector* p0) { return default; }
    internal static void amzy(global::Geom_Vector* p0) { }
    internal static void anac(global::Geom_CylindricalSurface* p0, double p1) { }
    internal static void anad(global::Geom_CylindricalSurface* p0, global::gp_Cylinder* p1) { }
    internal static void anak(global::Geom_ConicalSurface* p0, double p1) { }
    internal static void anal(global::Geom_ConicalSurface* p0, double p1) { }
    internal static void anam(global::Geom_ConicalSurface* p0, global::gp_Cone* p1) { }
    internal static void* anao() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anap() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anaq() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anar() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anas() { return (void*)OcctKernel.Allocate(256); }
    internal static double anat(global::Geom_Circle* p0) { return default; }
    internal static void anav(global::Geom_Circle* p0, double p1) { }
    internal static void anaw(global::Geom_Circle* p0, global::gp_Circ* p1) { }
    internal static void* anay() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anaz() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anba() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anbb() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anbk() { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeArray2OfReal* anbx(global::Geom_BSplineSurface* p0) { return OcctKernel.New<global::NativeArray2OfReal>(); }
    internal static global::NativeArray2OfReal* anbx(global::Geom_BSplineSurface* p0, void* p1) { return OcctKernel.New<global::NativeArray2OfReal>(); }
    internal static double anby(global::Geom_BSplineSurface* p0, int p1, int p2) { return default; }
    internal static void anbz(global::Geom_BSplineSurface* p0, global::NativeIntArrayHandle* p1) { }
    internal static int anca(global::Geom_BSplineSurface* p0, int p1) { return default; }
    internal static void ancb(global::Geom_BSplineSurface* p0, global::NativeRealArrayHandle* p1) { }
    internal static void ancc(global::Geom_BSplineSurface* p0, global::NativeRealArrayHandle* p1) { }
    internal static global::GeomAbs_BSplKnotDistribution ancd(global::Geom_BSplineSurface* p0) { return default; }
    internal static double ance(global::Geom_BSplineSurface* p0, int p1) { return default; }
    internal static void ancg(global::Geom_BSplineSurface* p0, global::NativeIntArrayHandle* p1) { }
    internal static int anch(global::Geom_BSplineSurface* p0, int p1) { return default; }
    internal static void anci(global::Geom_BSplineSurface* p0, global::NativeRealArrayHandle* p1) { }
    internal static void ancj(global::Geom_BSplineSurface* p0, global::NativeRealArrayHandle* p1) { }
    internal static global::GeomAbs_BSplKnotDistribution anck(global::Geom_BSplineSurface* p0) { return default; }
    internal static double ancl(global::Geom_BSplineSurface* p0, int p1) { return default; }
    internal static void ancn(global::Geom_BSplineSurface* p0, global::PntArrayNative2* p1) { }
    internal static int ancq(global::Geom_BSplineSurface* p0) { return default; }
    internal static int ancs(global::Geom_BSplineSurface* p0) { return default; }
    internal static int anct(global::Geom_BSplineSurface* p0) { return default; }
    internal static int ancu(global::Geom_BSplineSurface* p0) { return default; }
    internal static int ancv(global::Geom_BSplineSurface* p0) { return default; }
    internal static int ancw(global::Geom_BSplineSurface* p0) { return default; }
    internal static bool ancx(global::Geom_BSplineSurface* p0) { return default; }
    internal static bool ancy(global::Geom_BSplineSurface* p0) { return default; }
    internal static void anda(global::Geom_BSplineSurface* p0, int p1, global::NativeRealArrayHandle* p2) { }
    internal static void andb(global::Geom_BSplineSurface* p0, int p1, global::NativeRealArrayHandle* p2) { }
    internal static void andc(global::Geom_BSplineSurface* p0, int p1, int p2, double p3) { }
    internal static void andd(global::Geom_BSplineSurface* p0, int p1, global::PntArrayNative* p2) { }
    internal static void andd(global::Geom_BSplineSurface* p0, int p1, global::PntArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static void ande(global::Geom_BSplineSurface* p0, int p1, global::PntArrayNative* p2) { }
    internal static void ande(global::Geom_BSplineSurface* p0, int p1, global::PntArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static void andi(global::Geom_BSplineSurface* p0, int p1, double p2) { }
    internal static void andi(global::Geom_BSplineSurface* p0, int p1, double p2, int p3) { }
    internal static void andj(global::Geom_BSplineSurface* p0, global::NativeRealArrayHandle* p1) { }
    internal static void andk(global::Geom_BSplineSurface* p0, int p1, double p2) { }
    internal static void andk(global::Geom_BSplineSurface* p0, int p1, double p2, int p3) { }
    internal static void andl(global::Geom_BSplineSurface* p0, global::NativeRealArrayHandle* p1) { }
    internal static void andm(global::Geom_BSplineSurface* p0, double p1, double p2, double p3, double p4, double p5, double p6) { }
    internal static void andn(global::Geom_BSplineSurface* p0, double p1, double p2, double p3, double p4, double p5, double p6) { }
    internal static void ando(global::Geom_BSplineSurface* p0, double p1, int p2, double p3, bool p4) { }
    internal static void andp(global::Geom_BSplineSurface* p0, double p1, int p2, double p3, bool p4) { }
    internal static void andq(global::Geom_BSplineSurface* p0, int p1, int p2, int p3) { }
    internal static void andr(global::Geom_BSplineSurface* p0, int p1, int p2) { }
    internal static void andr(global::Geom_BSplineSurface* p0, int p1, int p2, int p3) { }
    internal static void ands(global::Geom_BSplineSurface* p0, int p1, int p2, int p3) { }
    internal static void andt(global::Geom_BSplineSurface* p0, int p1, int p2) { }
    internal static void andt(global::Geom_BSplineSurface* p0, int p1, int p2, int p3) { }
    internal static bool andu(global::Geom_BSplineSurface* p0, int p1, int p2, double p3) { return default; }
    internal static bool andv(global::Geom_BSplineSurface* p0, int p1, int p2, double p3) { return default; }
    internal static void andw(global::Geom_BSplineSurface* p0, global::NativeRealArrayHandle* p1, global::NativeIntArrayHandle* p2, double p3, bool p4) { }
    internal static void andx(global::Geom_BSplineSurface* p0, global::NativeRealArrayHandle* p1, global::NativeIntArrayHandle* p2, double p3, bool p4) { }
    internal static void andy(global::Geom_BSplineSurface* p0, int p1, int p2) { }
    internal static void andz(global::Geom_BSplineSurface* p0) { }
    internal static void anea(global::Geom_BSplineSurface* p0) { }
    internal static void aneb(global::Geom_BSplineSurface* p0, int p1) { }
    internal static void anec(global::Geom_BSplineSurface* p0, int p1) { }
    internal static void anee(global::Geom_BSplineSurface* p0) { }
    internal static void anef(global::Geom_BSplineSurface* p0) { }
    internal static void aneg(global::Geom_BSplineSurface* p0) { }
    internal static global::NativeRealArray* anel(global::Geom_BSplineCurve* p0) { return OcctKernel.New<global::NativeRealArray>(); }
    internal static global::NativeRealArray* anel(global::Geom_BSplineCurve* p0, global::NativeRealArrayHandle* p1) { return OcctKernel.New<global::NativeRealArray>(); }
    internal static void anen(global::Geom_BSplineCurve* p0, global::PntArrayNative* p1) { }
    internal static void aner(global::Geom_BSplineCurve* p0, global::NativeIntArrayHandle* p1) { }
    internal static int aneu(global::Geom_BSplineCurve* p0) { return default; }
    internal static global::GeomAbs_BSplKnotDistribution anev(global::Geom_BSplineCurve* p0) { return default; }
    internal static void anew(global::Geom_BSplineCurve* p0, global::NativeRealArrayHandle* p1) { }
    internal static void anex(global::Geom_BSplineCurve* p0, global::NativeRealArrayHandle* p1) { }
    internal static int anez(global::Geom_BSplineCurve* p0) { return default; }
    internal static bool anfi(global::Geom_BSplineCurve* p0, double p1, double p2, double p3) { return default; }
    internal static void anfl(global::Geom_BSplineCurve* p0, int p1, double p2) { }
    internal static void anfn(global::Geom_BSplineCurve* p0) { }
    internal static void anfo(global::Geom_BSplineCurve* p0, double p1, double p2) { }
    internal static void anfo(global::Geom_BSplineCurve* p0, int p1) { }
    internal static void anfp(global::Geom_BSplineCurve* p0) { }
    internal static void anfr(global::Geom_BSplineCurve* p0, int p1, double p2) { }
    internal static void anfr(global::Geom_BSplineCurve* p0, int p1, double p2, int p3) { }
    internal static void anfs(global::Geom_BSplineCurve* p0, global::NativeRealArrayHandle* p1) { }
    internal static bool anfu(global::Geom_BSplineCurve* p0, int p1, int p2, double p3) { return default; }
    internal static void anfv(global::Geom_BSplineCurve* p0, global::NativeRealArrayHandle* p1, global::NativeIntArrayHandle* p2, double p3, bool p4) { }
    internal static void anfw(global::Geom_BSplineCurve* p0, double p1, int p2, double p3, bool p4) { }
    internal static void anfx(global::Geom_BSplineCurve* p0, int p1, int p2, int p3) { }
    internal static void anfy(global::Geom_BSplineCurve* p0, int p1, int p2) { }
    internal static void anfy(global::Geom_BSplineCurve* p0, int p1, int p2, int p3) { }
    internal static void anfz(global::Geom_BSplineCurve* p0, int p1) { }
    internal static void anju(global::Geom2d_VectorWithMagnitude* p0) { }
    internal static void anjv(global::Geom2d_VectorWithMagnitude* p0, double p1) { }
    internal static void anjy(global::Geom2d_VectorWithMagnitude* p0, double p1) { }
    internal static void ankb(global::Geom2d_VectorWithMagnitude* p0, double p1) { }
    internal static void ankc(global::Geom2d_VectorWithMagnitude* p0, double p1) { }
    internal static void anke(global::Geom2d_VectorWithMagnitude* p0, double p1, double p2) { }
    internal static void ankj(global::Geom2d_TrimmedCurve* p0, double p1, double p2, bool p3, bool p4) { }
    internal static void ankp(global::Geom2d_Transformation* p0, int p1) { }
    internal static void ankt(global::Geom2d_Transformation* p0) { }
    internal static double anku(global::Geom2d_Transformation* p0, int p1, int p2) { return default; }
    internal static double ankw(global::Geom2d_Transformation* p0) { return default; }
    internal static global::TELVIBEX.Occt.TrsfForm ankx(global::Geom2d_Transformation* p0) { return default; }
    internal static bool anky(global::Geom2d_Transformation* p0) { return default; }
    internal static double anlg(global::Geom2d_Parabola* p0) { return default; }
    internal static double anlh(global::Geom2d_Parabola* p0) { return default; }
    internal static void anll(global::Geom2d_Parabola* p0, global::gp_Parab2d* p1) { }
    internal static void anlm(global::Geom2d_Parabola* p0, double p1) { }
    internal static global::TELVIBEX.Occt.GeomAbs_Shape anlo(global::Geom2d_OffsetCurve* p0) { return default; }
    internal static double anlp(global::Geom2d_OffsetCurve* p0) { return default; }
    internal static void anlr(global::Geom2d_OffsetCurve* p0, double p1) { }
    internal static void anmc(global::Geom2d_Line* p0, global::gp_Lin2d* p1) { }
    internal static double anme(global::Geom2d_Hyperbola* p0) { return default; }
    internal static double anmg(global::Geom2d_Hyperbola* p0) { return default; }
    internal static double anmh(global::Geom2d_Hyperbola* p0) { return default; }
    internal static double anmk(global::Geom2d_Hyperbola* p0) { return default; }
    internal static void anms(global::Geom2d_Hyperbola* p0, double p1) { }
    internal static void anmt(global::Geom2d_Hyperbola* p0, double p1) { }
    internal static void anmu(global::Geom2d_Hyperbola* p0, global::gp_Hypr2d* p1) { }
    internal static double anmw(global::Geom2d_Ellipse* p0) { return default; }
    internal static double anmx(global::Geom2d_Ellipse* p0) { return default; }
    internal static double anmy(global::Geom2d_Ellipse* p0) { return default; }
    internal static double annb(global::Geom2d_Ellipse* p0) { return default; }
    internal static void annf(global::Geom2d_Ellipse* p0, double p1) { }
    internal static void anng(global::Geom2d_Ellipse* p0, double p1) { }
    internal static void annh(global::Geom2d_Ellipse* p0, global::gp_Elips2d* p1) { }
    internal static void annk(global::Geom2d_Direction* p0, double p1) { }
    internal static void annl(global::Geom2d_Direction* p0, double p1) { }
    internal static void annn(global::Geom2d_Direction* p0, double p1, double p2) { }
    internal static void* annp() { return (void*)OcctKernel.Allocate(256); }
    internal static void* annq() { return (void*)OcctKernel.Allocate(256); }
    internal static double annt(global::Geom2d_Vector* p0) { return default; }
    internal static double annu(global::Geom2d_Vector* p0) { return default; }
    internal static void anny(global::Geom2d_Vector* p0) { }
    internal static double annz(global::Geom2d_Circle* p0) { return default; }
    internal static void anob(global::Geom2d_Circle* p0, double p1) { }
    internal static void anoc(global::Geom2d_Circle* p0, global::gp_Circ2d* p1) { }
    internal static void* anoe() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anof() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anog() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anoh() { return (void*)OcctKernel.Allocate(256); }
    internal static void anok(global::Geom2d_CartesianPoint* p0, double p1) { }
    internal static void anol(global::Geom2d_CartesianPoint* p0, double p1) { }
    internal static void anon(global::Geom2d_CartesianPoint* p0, double p1, double p2) { }
    internal static void* anop() { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeRealArray* anou(global::Geom2d_BSplineCurve* p0) { return OcctKernel.New<global::NativeRealArray>(); }
    internal static global::NativeRealArray* anou(global::Geom2d_BSplineCurve* p0, global::NativeRealArrayHandle* p1) { return OcctKernel.New<global::NativeRealArray>(); }
    internal static void anow(global::Geom2d_BSplineCurve* p0, global::Pnt2dArrayNative* p1) { }
    internal static void anpa(global::Geom2d_BSplineCurve* p0, global::NativeIntArrayHandle* p1) { }
    internal static int anpd(global::Geom2d_BSplineCurve* p0) { return default; }
    internal static global::GeomAbs_BSplKnotDistribution anpe(global::Geom2d_BSplineCurve* p0) { return default; }
    internal static void anpf(global::Geom2d_BSplineCurve* p0, global::NativeRealArrayHandle* p1) { }
    internal static void anpg(global::Geom2d_BSplineCurve* p0, global::NativeRealArrayHandle* p1) { }
    internal static int anpi(global::Geom2d_BSplineCurve* p0) { return default; }
    internal static bool anpr(global::Geom2d_BSplineCurve* p0, double p1, double p2, double p3) { return default; }
    internal static void anpu(global::Geom2d_BSplineCurve* p0, int p1, double p2) { }
    internal static void anpw(global::Geom2d_BSplineCurve* p0) { }
    internal static void anpx(global::Geom2d_BSplineCurve* p0, int p1) { }
    internal static void anpy(global::Geom2d_BSplineCurve* p0) { }
    internal static void anqa(global::Geom2d_BSplineCurve* p0, int p1, double p2) { }
    internal static void anqa(global::Geom2d_BSplineCurve* p0, int p1, double p2, int p3) { }
    internal static void anqb(global::Geom2d_BSplineCurve* p0, global::NativeRealArrayHandle* p1) { }
    internal static void anqd(global::Geom2d_BSplineCurve* p0, int p1) { }
    internal static bool anqg(global::Geom2d_BSplineCurve* p0, int p1, int p2, double p3) { return default; }
    internal static void anqh(global::Geom2d_BSplineCurve* p0, global::NativeRealArrayHandle* p1, global::NativeIntArrayHandle* p2, double p3, bool p4) { }
    internal static void anqi(global::Geom2d_BSplineCurve* p0, double p1, int p2, double p3) { }
    internal static void anqj(global::Geom2d_BSplineCurve* p0, int p1, int p2, int p3) { }
    internal static void anqk(global::Geom2d_BSplineCurve* p0, int p1, int p2) { }
    internal static void anqk(global::Geom2d_BSplineCurve* p0, int p1, int p2, int p3) { }
    internal static void anql(global::Geom2d_BSplineCurve* p0, int p1) { }
    internal static void anqu(global::Geom2d_BezierCurve* p0, int p1, double p2) { }
    internal static void anqx(global::Geom2d_BezierCurve* p0, int p1) { }
    internal static void anra(global::Geom2d_BezierCurve* p0, int p1) { }
    internal static void* anrc() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anrd() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anre() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anrf() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anrg() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anrh() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anri() { return (void*)OcctKernel.Allocate(256); }
    internal static void anrt(global::Geom2d_AxisPlacement* p0) { }
    internal static void* anrv() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anrw() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anrx() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anry() { return (void*)OcctKernel.Allocate(256); }
    internal static bool answ(void* p0) { return default; }
    internal static void ansy(void* p0, void* p1, double p2, double p3, double p4, int p5, global::GeomAbs_Shape p6, double p7) { }
    internal static void ansy(void* p0, global::Pnt2dArrayNative* p1, global::NativeRealArrayHandle* p2, int p3, int p4, global::GeomAbs_Shape p5, double p6) { }
    internal static void ansy(void* p0, global::Pnt2dArrayNative* p1, int p2, int p3, global::GeomAbs_Shape p4, double p5) { }
    internal static void anud(global::Geom2dConvert_BSplineCurveToBezierCurve* p0, global::NativeRealArrayHandle* p1) { }
    internal static int anug(global::Geom2dConvert_BSplineCurveKnotSplitting* p0, int p1) { return default; }
    internal static void anuh(global::Geom2dConvert_BSplineCurveKnotSplitting* p0, global::NativeIntArrayHandle* p1) { }
    internal static int anui(global::Geom2dConvert_BSplineCurveKnotSplitting* p0) { return default; }
    internal static double anul(global::Geom2dConvert_ApproxCurve* p0) { return default; }
    internal static bool anum(global::Geom2dConvert_ApproxCurve* p0) { return default; }
    internal static bool anun(global::Geom2dConvert_ApproxCurve* p0) { return default; }
    internal static void* anuz() { return (void*)OcctKernel.Allocate(256); }
    internal static void* anva() { return (void*)OcctKernel.Allocate(256); }
    internal static void anvd(global::GeomAdaptor_Curve* p0) { }
    internal static bool anwd(global::GeomAPI_PointsToBSplineSurface* p0) { return default; }
    internal static void anwf(global::GeomAPI_PointsToBSplineSurface* p0, void* p1, double p2, double p3, double p4, double p5, int p6, int p7, global::GeomAbs_Shape p8, double p9) { }
    internal static void anwf(global::GeomAPI_PointsToBSplineSurface* p0, global::PntArrayNative2* p1, double p2, double p3, double p4, int p5, global::GeomAbs_Shape p6, double p7) { }
    internal static void anwf(global::GeomAPI_PointsToBSplineSurface* p0, global::PntArrayNative2* p1, int p2, int p3, global::GeomAbs_Shape p4, double p5) { }
    internal static void anwg(global::GeomAPI_PointsToBSplineSurface* p0, void* p1, double p2, double p3, double p4, double p5) { }
    internal static void anwg(global::GeomAPI_PointsToBSplineSurface* p0, global::PntArrayNative2* p1, bool p2) { }
    internal static bool anwi(global::GeomAPI_PointsToBSpline* p0) { return default; }
    internal static void anwk(global::GeomAPI_PointsToBSpline* p0, global::PntArrayNative* p1, double p2, double p3, double p4, int p5, global::GeomAbs_Shape p6, double p7) { }
    internal static void anwk(global::GeomAPI_PointsToBSpline* p0, global::PntArrayNative* p1, global::NativeRealArrayHandle* p2, int p3, int p4, global::GeomAbs_Shape p5, double p6) { }
    internal static void anwk(global::GeomAPI_PointsToBSpline* p0, global::PntArrayNative* p1, int p2, int p3, global::GeomAbs_Shape p4, double p5) { }
    internal static void anza(global::GeomConvert_CompCurveToBSplineCurve* p0) { }
    internal static bool anze(global::GeomConvert_CompBezierSurfacesToBSplineSurface* p0) { return default; }
    internal static int anzf(global::GeomConvert_BSplineSurfaceToBezierSurface* p0) { return default; }
    internal static int anzg(global::GeomConvert_BSplineSurfaceToBezierSurface* p0) { return default; }
    internal static void anzh(global::GeomConvert_BSplineSurfaceToBezierSurface* p0, global::NativeRealArrayHandle* p1) { }
    internal static void anzi(global::GeomConvert_BSplineSurfaceToBezierSurface* p0, global::NativeRealArrayHandle* p1) { }
    internal static int anzl(global::GeomConvert_BSplineSurfaceKnotSplitting* p0, int p1) { return default; }
    internal static int anzm(global::GeomConvert_BSplineSurfaceKnotSplitting* p0, int p1) { return default; }
    internal static void anzn(global::GeomConvert_BSplineSurfaceKnotSplitting* p0, global::NativeIntArrayHandle* p1, global::NativeIntArrayHandle* p2) { }
    internal static int anzo(global::GeomConvert_BSplineSurfaceKnotSplitting* p0) { return default; }
    internal static int anzp(global::GeomConvert_BSplineSurfaceKnotSplitting* p0) { return default; }
    internal static int anzr(global::GeomConvert_BSplineCurveToBezierCurve* p0) { return default; }
    internal static void anzs(global::GeomConvert_BSplineCurveToBezierCurve* p0, global::NativeRealArrayHandle* p1) { }
    internal static int anzv(global::GeomConvert_BSplineCurveKnotSplitting* p0, int p1) { return default; }
    internal static void anzw(global::GeomConvert_BSplineCurveKnotSplitting* p0, global::NativeIntArrayHandle* p1) { }
    internal static int anzx(global::GeomConvert_BSplineCurveKnotSplitting* p0) { return default; }
    internal static double aoaa(global::GeomConvert_ApproxSurface* p0) { return default; }
    internal static bool aoab(global::GeomConvert_ApproxSurface* p0) { return default; }
    internal static bool aoac(global::GeomConvert_ApproxSurface* p0) { return default; }
    internal static double aoag(global::GeomConvert_ApproxCurve* p0) { return default; }
    internal static bool aoah(global::GeomConvert_ApproxCurve* p0) { return default; }
    internal static bool aoai(global::GeomConvert_ApproxCurve* p0) { return default; }
    internal static void aoav(global::gp_Torus* p0, global::NativeRealArrayHandle* p1) { }
    internal static void aoaw(global::gp_Torus* p0, double p1) { }
    internal static void aoax(global::gp_Torus* p0, double p1) { }
    internal static void aobb(global::gp_Sphere* p0, double p1) { }
    internal static void aobf(global::gp_Parab2d* p0, double p1) { }
    internal static void aobi(global::gp_Parab* p0, double p1) { }
    internal static double aobq(global::gp_Hypr2d* p0) { return default; }
    internal static double aobr(global::gp_Hypr2d* p0) { return default; }
    internal static void aobv(global::gp_Hypr2d* p0, double p1) { }
    internal static void aobw(global::gp_Hypr2d* p0, double p1) { }
    internal static double aobz(global::gp_Hypr* p0) { return default; }
    internal static double aoca(global::gp_Hypr* p0) { return default; }
    internal static void aocd(global::gp_Hypr* p0, double p1) { }
    internal static void aoce(global::gp_Hypr* p0, double p1) { }
    internal static void aocg(global::gp_GTrsf2d* p0, int p1) { }
    internal static void aoch(global::gp_GTrsf2d* p0, global::gp_GTrsf2d* p1) { }
    internal static void aoci(global::gp_GTrsf2d* p0, global::gp_GTrsf2d* p1) { }
    internal static void aocj(global::gp_GTrsf2d* p0) { }
    internal static void aocq(global::gp_GTrsf* p0, int p1) { }
    internal static void aoct(global::gp_GTrsf* p0) { }
    internal static void aocv(global::gp_GTrsf* p0) { }
    internal static void aode(global::gp_Elips2d* p0, double p1) { }
    internal static void aodf(global::gp_Elips2d* p0, double p1) { }
    internal static void aodk(global::gp_Elips* p0, double p1) { }
    internal static void aodl(global::gp_Elips* p0, double p1) { }
    internal static void aodp(global::gp_Cylinder* p0, double p1) { }
    internal static void aodt(global::gp_Cone* p0, double p1) { }
    internal static void aodu(global::gp_Cone* p0, double p1) { }
    internal static void aodx(global::gp_Circ2d* p0, double p1) { }
    internal static void aoea(global::gp_Circ* p0, double p1) { }
    internal static void aohq(global::OSD_Chronometer* p0) { }
    internal static global::Graphic3d_NameOfTexturePlane aoib(global::Graphic3d_Texture2Dplane* p0) { return default; }
    internal static void aoic(global::Graphic3d_Texture2Dplane* p0, float p1) { }
    internal static void aoid(global::Graphic3d_Texture2Dplane* p0, float p1) { }
    internal static void aoie(global::Graphic3d_Texture2Dplane* p0, float p1) { }
    internal static void aoif(global::Graphic3d_Texture2Dplane* p0, float p1) { }
    internal static void aoig(global::Graphic3d_Texture2Dplane* p0, float p1) { }
    internal static void aoih(global::Graphic3d_Texture2Dplane* p0, global::Graphic3d_NameOfTexturePlane p1) { }
    internal static void aoii(global::Graphic3d_Texture2Dplane* p0, float p1, float p2, float p3, float p4) { }
    internal static void aoij(global::Graphic3d_Texture2Dplane* p0, float p1, float p2, float p3, float p4) { }
    internal static void aoim(global::Graphic3d_Texture1Dsegment* p0, float p1, float p2, float p3, float p4, float p5, float p6) { }
    internal static void* aoip() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aoiq() { return (void*)OcctKernel.Allocate(256); }
    internal static int aois() { return default; }
    internal static global::Graphic3d_NameOfTexture1D aoit(global::Graphic3d_Texture1D* p0) { return default; }
    internal static void aoix(global::Graphic3d_TextureRoot* p0) { }
    internal static void* aoiy() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aoiz() { return (void*)OcctKernel.Allocate(256); }
    internal static global::Graphic3d_NameOfTexture2D aojb(global::Graphic3d_Texture2D* p0) { return default; }
    internal static int aojd() { return default; }
    internal static void aojj(global::TCollection_AsciiString* p0) { }
    internal static global::Graphic3d_FrameStatsData* aojn(void* p0, int p1) { return OcctKernel.New<global::Graphic3d_FrameStatsData>(); }
    internal static void aojo(global::Graphic3d_FrameStatsDataTmp* p0) { }
    internal static void aojp(global::Graphic3d_FrameStatsDataTmp* p0, uint p1, bool p2) { }
    internal static global::Graphic3d_FrameStatsDataTmp* aojq(global::Graphic3d_FrameStatsDataTmp* p0) { return (global::Graphic3d_FrameStatsDataTmp*)p0; }
    internal static void aojr(global::Graphic3d_FrameStatsData* p0, global::Graphic3d_FrameStatsData* p1) { }
    internal static void aojs(global::Graphic3d_FrameStatsData* p0) { }
    internal static ulong aoju(global::Graphic3d_LightSet* p0) { return default; }
    internal static int aoka() { return default; }
    internal static global::Graphic3d_NameOfTextureEnv aokb(global::Graphic3d_TextureEnv* p0) { return default; }
    internal static bool aokh(global::Graphic3d_CView* p0, global::Graphic3d_CView* p1) { return default; }
    internal static void aokn(global::Graphic3d_CView* p0) { }
    internal static void aoko(global::Graphic3d_CView* p0) { }
    internal static void aoks(global::Graphic3d_CView* p0) { }
    internal static void aokt(global::Graphic3d_CView* p0) { }
    internal static bool aoku(global::Graphic3d_CView* p0) { return default; }
    internal static void aokv(global::Graphic3d_CView* p0, double p1) { }
    internal static void aokw(global::Graphic3d_CView* p0, global::Aspect_SkydomeBackground* p1, bool p2) { }
    internal static double aokx(global::Graphic3d_CView* p0) { return default; }
    internal static void aola(global::Graphic3d_CView* p0, global::Graphic3d_MapOfStructure* p1) { }
    internal static void aolb(global::Graphic3d_CView* p0) { }
    internal static void aolc(global::Graphic3d_CView* p0, int p1) { }
    internal static void aole(global::Graphic3d_CView* p0, bool p1) { }
    internal static void aolf(global::Graphic3d_CView* p0, global::Graphic3d_TypeOfShadingModel p1) { }
    internal static void* aolg() { return (void*)OcctKernel.Allocate(256); }
    internal static double aolh(global::Graphic3d_CullingTool* p0, global::NativeVec4d* p1, global::NativeVec4d* p2) { return default; }
    internal static void aoli(global::Graphic3d_CullingTool* p0) { }
    internal static void aolj(global::Graphic3d_CullingTool* p0, int p1, int p2, double p3) { }
    internal static bool aolr(global::Graphic3d_CubeMapOrder* p0) { return default; }
    internal static bool aols(global::Graphic3d_CubeMapOrder* p0) { return default; }
    internal static bool aolt(global::Graphic3d_CubeMapOrder* p0) { return default; }
    internal static bool aolu(global::Graphic3d_CubeMapOrder* p0) { return default; }
    internal static byte aolw(global::Graphic3d_CubeMapOrder* p0, global::Graphic3d_CubeMapSide p1) { return default; }
    internal static void aomi(global::Graphic3d_StructureManager* p0) { }
    internal static int aomj(global::Graphic3d_StructureManager* p0) { return default; }
    internal static void aoml(global::Graphic3d_StructureManager* p0, global::Graphic3d_CView* p1) { }
    internal static int aomm(global::Graphic3d_StructureManager* p0, global::Graphic3d_CView* p1) { return default; }
    internal static void aomo(global::Graphic3d_StructureManager* p0, global::Graphic3d_MapOfStructure* p1) { }
    internal static void aomp(global::Graphic3d_StructureManager* p0, global::Graphic3d_MapOfStructure* p1) { }
    internal static void aoms(global::Graphic3d_GraphicDriver* p0, int p1) { }
    internal static int aomt(global::Graphic3d_GraphicDriver* p0) { return default; }
    internal static void aona(global::Graphic3d_Group* p0, void* p1, global::Graphic3d_Vertex* p2, double p3, bool p4) { }
    internal static void aona(global::Graphic3d_Group* p0, global::TCollection_ExtendedString* p1, global::Graphic3d_Vertex* p2, double p3, double p4, global::Graphic3d_TextPath p5, global::Graphic3d_HorizontalTextAlignment p6, global::Graphic3d_VerticalTextAlignment p7, bool p8) { }
    internal static void aonb(global::Graphic3d_Group* p0, global::Graphic3d_Vertex* p1, bool p2) { }
    internal static void aond(global::Graphic3d_Group* p0, double p1, double p2, double p3, double p4, double p5, double p6) { }
    internal static bool aonf(global::Graphic3d_Group* p0) { return default; }
    internal static bool aong(global::Graphic3d_Group* p0) { return default; }
    internal static void aoni(global::Graphic3d_Group* p0) { }
    internal static void* aonj() { return (void*)OcctKernel.Allocate(256); }
    internal static void aonk(global::Graphic3d_TransformPers* p0, global::IntArrayRef* p1) { }
    internal static void aonm(global::Graphic3d_TransformPers* p0, global::Aspect_TypeOfTriedronPosition p1) { }
    internal static global::TELVIBEX.Occt.Aspect_TypeOfTriedronPosition aonn(global::Graphic3d_TransformPers* p0) { return default; }
    internal static void aons(global::Graphic3d_TransformPers* p0, global::Graphic3d_TransModeFlags p1, global::Aspect_TypeOfTriedronPosition p2, global::IntArrayRef* p3) { }
    internal static void* aopl() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aopm() { return (void*)OcctKernel.Allocate(256); }
    internal static void aopo(global::Graphic3d_CLight* p0, float p1) { }
    internal static void aopp(global::Graphic3d_CLight* p0, float p1) { }
    internal static void aopq(global::Graphic3d_CLight* p0, float p1) { }
    internal static void aopr(global::Graphic3d_CLight* p0, float p1) { }
    internal static void aops(global::Graphic3d_CLight* p0, float p1) { }
    internal static void aopt(global::Graphic3d_CLight* p0, float p1) { }
    internal static void aopv(global::Graphic3d_CLight* p0, float p1, float p2) { }
    internal static void aopw(global::Graphic3d_CLight* p0, bool p1) { }
    internal static void aopx(global::Graphic3d_CLight* p0, bool p1) { }
    internal static void aopy(global::Graphic3d_CLight* p0, bool p1) { }
    internal static void aopz(global::Graphic3d_CLight* p0, global::Quantity_Color* p1) { }
    internal static void aoqe(global::Graphic3d_Camera* p0, global::TELVIBEX.Occt.NativeMat4* p1) { }
    internal static void aoqf(global::Graphic3d_Camera* p0, global::TELVIBEX.Occt.NativeMat4* p1, global::TELVIBEX.Occt.NativeMat4* p2, global::TELVIBEX.Occt.NativeMat4* p3, global::TELVIBEX.Occt.NativeMat4* p4) { }
    internal static void aoqg(global::Graphic3d_Camera* p0) { }
    internal static void aoqh(global::Graphic3d_Camera* p0, global::Vector4fPair* p1, global::Vector4fPair* p2, global::Vector4fPair* p3, global::Vector4fPair* p4) { }
    internal static void aoqi(global::Graphic3d_Camera* p0, global::TELVIBEX.Occt.NativeMat4* p1, global::TELVIBEX.Occt.NativeMat4* p2, global::TELVIBEX.Occt.NativeMat4* p3, global::TELVIBEX.Occt.NativeMat4* p4) { }
    internal static void aoqj(global::Graphic3d_Camera* p0) { }
    internal static void aora(global::Graphic3d_Camera* p0) { }
    internal static void aorb(global::Graphic3d_Camera* p0, global::Graphic3d_CameraTile* p1) { }
    internal static void aorc(global::Graphic3d_Camera* p0, global::Graphic3d_Camera.IODType p1, double p2) { }
    internal static void aord(global::Graphic3d_Camera* p0, global::Graphic3d_Camera.FocusType p1, double p2) { }
    internal static void aore(global::Graphic3d_Camera* p0, double p1) { }
    internal static void aorf(global::Graphic3d_Camera* p0) { }
    internal static void aorg(global::Graphic3d_Camera* p0, double p1, double p2) { }
    internal static bool aorh(global::Graphic3d_Camera* p0, global::Bnd_Box* p1, double p2, bool p3) { return default; }
    internal static void aori(global::Graphic3d_Camera* p0, double p1) { }
    internal static void aorj(global::Graphic3d_Camera* p0, double p1) { }
    internal static void aork(global::Graphic3d_Camera* p0, global::Graphic3d_Camera.Projection p1) { }
    internal static void aorm(global::Graphic3d_Camera* p0, double p1) { }
    internal static double aorn(global::Graphic3d_Camera* p0) { return default; }
    internal static void aoro(global::Graphic3d_Camera* p0, double p1) { }
    internal static void aoru(global::Graphic3d_Camera* p0) { }
    internal static void aosb(global::opencascade.awh* p0, global::opencascade.awh* p1, double p2, global::opencascade.awh* p3) { }
    internal static void* aosu() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aosv() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aosw() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aosx() { return (void*)OcctKernel.Allocate(256); }
    internal static void aosy(global::Graphic3d_TextureMap* p0, global::Graphic3d_LevelOfTextureAnisotropy p1) { }
    internal static global::Graphic3d_LevelOfTextureAnisotropy aosz(global::Graphic3d_TextureMap* p0) { return default; }
    internal static bool aota(global::Graphic3d_TextureMap* p0) { return default; }
    internal static void aotb(global::Graphic3d_TextureMap* p0) { }
    internal static void aotc(global::Graphic3d_TextureMap* p0) { }
    internal static bool aotd(global::Graphic3d_TextureMap* p0) { return default; }
    internal static void aote(global::Graphic3d_TextureMap* p0) { }
    internal static void aotf(global::Graphic3d_TextureMap* p0) { }
    internal static void aotg(global::Graphic3d_TextureMap* p0) { }
    internal static bool aoth(global::Graphic3d_TextureMap* p0) { return default; }
    internal static void aoti(global::Graphic3d_TextureMap* p0) { }
    internal static void* aotj() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aotk() { return (void*)OcctKernel.Allocate(256); }
    internal static void aotn(global::Graphic3d_ShaderProgram* p0) { }
    internal static void aoto(global::Graphic3d_ShaderProgram* p0, global::NativeShaderAttributeList* p1) { }
    internal static void aotr(global::TCollection_AsciiString* p0, sbyte* p1) { }
    internal static void aott(global::Graphic3d_TextureParams* p0, global::Graphic3d_TypeOfTextureMode p1, global::FloatVector4 p2, global::FloatVector4 p3) { }
    internal static void aotu(global::Graphic3d_TextureParams* p0, global::NativeVector2 p1) { }
    internal static void aotv(global::Graphic3d_TextureParams* p0, global::NativeVector2 p1) { }
    internal static void aotw(global::Graphic3d_TextureParams* p0, float p1) { }
    internal static void aotx(global::Graphic3d_TextureParams* p0, global::Graphic3d_LevelOfTextureAnisotropy p1) { }
    internal static void aoty(global::Graphic3d_TextureParams* p0, global::Graphic3d_TypeOfTextureFilter p1) { }
    internal static void aotz(global::Graphic3d_TextureParams* p0, bool p1) { }
    internal static void aoua(global::Graphic3d_TextureParams* p0, bool p1) { }
    internal static global::Graphic3d_ValueInterface* aoue(global::Graphic3d_ShaderVariable* p0) { return OcctKernel.New<global::Graphic3d_ValueInterface>(); }
    internal static bool aouf(global::Graphic3d_ShaderVariable* p0) { return default; }
    internal static void* aowo() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aowp() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aowq() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aowr() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aows() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aowt() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aowu() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aowv() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aoww() { return (void*)OcctKernel.Allocate(256); }
    internal static int aowx(global::Graphic3d_ArrayOfPrimitives* p0, int p1) { return default; }
    internal static void aowy(global::Graphic3d_ArrayOfPrimitives* p0, int p1, int p2, bool p3) { }
    internal static void aowz(global::Graphic3d_ArrayOfPrimitives* p0, int p1, int p2, bool p3) { }
    internal static void aoxa(global::Graphic3d_ArrayOfPrimitives* p0, int p1, int p2) { }
    internal static int aoxb(global::Graphic3d_ArrayOfPrimitives* p0, int p1, int p2, int p3, int p4) { return default; }
    internal static int aoxc(global::Graphic3d_ArrayOfPrimitives* p0, void* p1) { return default; }
    internal static int aoxc(global::Graphic3d_ArrayOfPrimitives* p0, int p1, int p2, int p3) { return default; }
    internal static int aoxd(global::Graphic3d_ArrayOfPrimitives* p0, int p1, int p2) { return default; }
    internal static int aoxe(global::Graphic3d_ArrayOfPrimitives* p0, int p1) { return default; }
    internal static int aoxf(global::Graphic3d_ArrayOfPrimitives* p0, int p1) { return default; }
    internal static bool aoxg(global::Graphic3d_ArrayOfPrimitives* p0) { return default; }
    internal static int aoxh(global::Graphic3d_ArrayOfPrimitives* p0) { return default; }
    internal static sbyte* aoxi(global::Graphic3d_ArrayOfPrimitives* p0) { return OcctKernel.New<sbyte>(); }
    internal static void* aoyl(global::NativeBooleanArray* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void apbm(global::IntCurvesFace_ShapeIntersector* p0) { }
    internal static void apbo(global::IntCurvesFace_ShapeIntersector* p0, global::gp_Lin* p1, double p2, double p3) { }
    internal static void apbp(global::IntCurvesFace_ShapeIntersector* p0, global::gp_Lin* p1, double p2, double p3) { }
    internal static void apbq(global::IntCurvesFace_ShapeIntersector* p0, global::TopoDS_Shape* p1, double p2) { }
    internal static bool apbs(global::IntCurvesFace_Intersector* p0) { return default; }
    internal static void apbt(global::IntCurvesFace_Intersector* p0, bool p1) { }
    internal static int* apbw(global::IntegerSequenceNative* p0, int p1) { return OcctKernel.New<int>(); }
    internal static void apcd(global::NCollection_IncAllocator* p0, bool p1) { }
    internal static void apce(global::NCollection_IncAllocator* p0, bool p1) { }
    internal static void* apcg() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apch() { return (void*)OcctKernel.Allocate(256); }
    internal static void apcl(global::NCollection_BasePointerVector* p0, uint p1, void* p2) { }
    internal static void* apcm() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apcn() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apco() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apcp() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apcq() { return (void*)OcctKernel.Allocate(256); }
    internal static void apcx(global::ProjLib_Torus* p0, global::gp_Torus* p1) { }
    internal static void apcz(global::ProjLib_Sphere* p0, double p1) { }
    internal static void apda(global::ProjLib_Sphere* p0, global::gp_Sphere* p1) { }
    internal static void* aphu() { return (void*)OcctKernel.Allocate(256); }
    internal static bool aphv(global::Prs3d_Drawer* p0, global::Graphic3d_TypeOfShadingModel p1, bool p2) { return default; }
    internal static void aphx(global::Prs3d_Drawer* p0) { }
    internal static void aphy(global::Prs3d_Drawer* p0, global::TCollection_AsciiString* p1) { }
    internal static void aphz(global::Prs3d_Drawer* p0, global::TCollection_AsciiString* p1) { }
    internal static void apia(global::Prs3d_Drawer* p0, global::TCollection_AsciiString* p1) { }
    internal static void apib(global::Prs3d_Drawer* p0, global::TCollection_AsciiString* p1) { }
    internal static void apid(global::Prs3d_Drawer* p0, bool p1) { }
    internal static void apig(global::Prs3d_Drawer* p0, bool p1) { }
    internal static void apii(global::Prs3d_Drawer* p0, bool p1) { }
    internal static global::Prs3d_VertexDrawMode apim(global::Prs3d_Drawer* p0) { return default; }
    internal static void apin(global::Prs3d_Drawer* p0, global::Prs3d_VertexDrawMode p1) { }
    internal static void apip(global::Prs3d_Drawer* p0, bool p1) { }
    internal static void apiz(global::Prs3d_Drawer* p0, bool p1) { }
    internal static void apjd(global::Prs3d_Drawer* p0, bool p1) { }
    internal static void apje(global::Prs3d_Drawer* p0, global::Aspect_TypeOfDeflection p1) { }
    internal static void apjf(global::Prs3d_Drawer* p0) { }
    internal static void apkq(global::PrsMgr_Presentation* p0) { }
    internal static void apkz(global::PrsMgr_PresentationManager* p0) { }
    internal static void apla(global::PrsMgr_PresentationManager* p0) { }
    internal static void* apll() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aplm() { return (void*)OcctKernel.Allocate(256); }
    internal static bool apln(global::PrsMgr_PresentableObject* p0, bool p1) { return default; }
    internal static bool apln(global::PrsMgr_PresentableObject* p0, global::NativeListNodeHandle* p1) { return default; }
    internal static void aplq(global::PrsMgr_PresentableObject* p0, global::PrsMgr_TypeOfPresentation3d p1) { }
    internal static void aplr(global::PrsMgr_PresentableObject* p0, bool p1) { }
    internal static void apls(global::PrsMgr_PresentableObject* p0, int p1) { }
    internal static void aplt(global::ArrayBlock* p0, int p1, int p2, bool p3) { }
    internal static void aplu(global::ArrayBlock* p0, int p1, global::Quantity_Color* p2) { }
    internal static bool apmc(int p0, int p1, int p2, int p3, int p4, int p5, int p6, int p7) { return default; }
    internal static bool apmd(global::Quantity_Date* p0, global::Quantity_Date* p1) { return default; }
    internal static bool apme(global::Quantity_Date* p0, global::Quantity_Date* p1) { return default; }
    internal static bool apmf(global::Quantity_Date* p0, global::Quantity_Date* p1) { return default; }
    internal static int apmg(global::Quantity_Date* p0) { return default; }
    internal static int apmh(global::Quantity_Date* p0) { return default; }
    internal static int apmi(global::Quantity_Date* p0) { return default; }
    internal static int apmj(global::Quantity_Date* p0) { return default; }
    internal static int apmk(global::Quantity_Date* p0) { return default; }
    internal static int apml(global::Quantity_Date* p0) { return default; }
    internal static int apmm(global::Quantity_Date* p0) { return default; }
    internal static int apmn(global::Quantity_Date* p0) { return default; }
    internal static void apmq(global::Quantity_Date* p0, int p1, int p2, int p3, int p4, int p5, int p6, int p7, int p8) { }
    internal static bool apmt(int p0, int p1) { return default; }
    internal static bool apmt(int p0, int p1, int p2, int p3, int p4, int p5) { return default; }
    internal static bool apmu(global::Quantity_Period* p0, global::Quantity_Period* p1) { return default; }
    internal static bool apmv(global::Quantity_Period* p0, global::Quantity_Period* p1) { return default; }
    internal static bool apmw(global::Quantity_Period* p0, global::Quantity_Period* p1) { return default; }
    internal static void apmx(global::Quantity_Period* p0, int p1, int p2) { }
    internal static void apmx(global::Quantity_Period* p0, int p1, int p2, int p3, int p4, int p5, int p6) { }
    internal static int* apnt(global::avg.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static void apnx(global::avf* p0, int p1) { }
    internal static void apny(global::avf* p0) { }
    internal static void apnz(global::avf* p0, int p1, int p2) { }
    internal static void appa(global::SelectMgr_TriangularFrustum* p0) { }
    internal static void appt(global::SelectMgr_ViewerSelector* p0) { }
    internal static void appu(global::SelectMgr_ViewerSelector* p0, bool p1, int p2) { }
    internal static void apqa(global::SelectMgr_ViewerSelector* p0, bool p1) { }
    internal static void apqb(global::SelectMgr_ViewerSelector* p0) { }
    internal static void apqd(global::SelectMgr_ViewerSelector* p0, bool p1) { }
    internal static void apqj(global::SelectMgr_ViewerSelector* p0, global::AIS_NListOfEntityOwner* p1) { }
    internal static void apqr(global::SelectMgr_ViewerSelector* p0) { }
    internal static void apqt(global::SelectMgr_ViewerSelector* p0, int p1) { }
    internal static void apqy(global::SelectMgr_SelectableObjectSet* p0) { }
    internal static void* apri() { return (void*)OcctKernel.Allocate(256); }
    internal static void aprn(global::SelectMgr_SelectableObject* p0, bool p1) { }
    internal static void aprp(global::SelectMgr_SelectableObject* p0) { }
    internal static void aprp(global::SelectMgr_SelectableObject* p0, int p1) { }
    internal static void aprr(global::SelectMgr_BVHThreadPool* p0) { }
    internal static void aprs(global::SelectMgr_BVHThreadPool* p0) { }
    internal static void apru(global::SelectMgr_SelectingVolumeManager* p0) { }
    internal static void apru(global::SelectMgr_SelectingVolumeManager* p0, global::Pnt2dArrayNative* p1) { }
    internal static void* aprv(global::SelectMgr_SelectingVolumeManager* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void aprw(global::SelectMgr_SelectingVolumeManager* p0, global::SelectMgr_SelectingVolumeManager* p1) { }
    internal static void aprx(global::SelectMgr_SelectingVolumeManager* p0, int p1, int p2) { }
    internal static void aprz(global::SelectMgr_SelectingVolumeManager* p0, int p1) { }
    internal static void apsa(global::SelectMgr_SelectingVolumeManager* p0, double p1, double p2, double p3, double p4) { }
    internal static void apsf(global::SelectMgr_SelectingVolumeManager* p0, global::Pnt2dArrayNative* p1) { }
    internal static void* apsi() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apsj() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apsn() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apso() { return (void*)OcctKernel.Allocate(256); }
    internal static double apss(global::SelectMgr_FrustumBuilder* p0, global::DoubleVector3* p1, global::DoubleVector3* p2) { return default; }
    internal static void apsu(global::SelectMgr_FrustumBuilder* p0) { }
    internal static void apsv(global::SelectMgr_FrustumBuilder* p0, double p1, double p2, double p3, double p4) { }
    internal static void apsw(global::SelectMgr_FrustumBuilder* p0, int p1, int p2) { }
    internal static void* aptb() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptc() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptd() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptg() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apth() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apti() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptj() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptk() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptl() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptm() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptn() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apto() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptp() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptq() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptr() { return (void*)OcctKernel.Allocate(256); }
    internal static void* apts() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptt() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aptu() { return (void*)OcctKernel.Allocate(256); }
    internal static bool aptv(global::SelectMgr_EntityOwner* p0, global::AIS_SelectionScheme p1, bool p2) { return default; }
    internal static void apty(global::SelectMgr_Selection* p0, int p1) { }
    internal static void aptz(global::SelectMgr_Selection* p0) { }
    internal static void apua(global::SelectMgr_Selection* p0) { }
    internal static int apum(global::ShapeAnalysis_WireVertex* p0, int p1, int p2) { return default; }
    internal static int apun(global::ShapeAnalysis_WireVertex* p0, int p1, int p2) { return default; }
    internal static double apup(global::ShapeAnalysis_WireVertex* p0, int p1) { return default; }
    internal static double apuq(global::ShapeAnalysis_WireVertex* p0, int p1) { return default; }
    internal static int apus(global::ShapeAnalysis_WireVertex* p0, int p1) { return default; }
    internal static int aput(global::ShapeAnalysis_WireVertex* p0) { return default; }
    internal static double apuu(global::ShapeAnalysis_WireVertex* p0) { return default; }
    internal static bool apuv(global::ShapeAnalysis_WireVertex* p0) { return default; }
    internal static void apuw(global::ShapeAnalysis_WireVertex* p0, int p1) { }
    internal static void apva(global::ShapeAnalysis_WireVertex* p0, int p1) { }
    internal static void apvb(global::ShapeAnalysis_WireVertex* p0, int p1) { }
    internal static void apvc(global::ShapeAnalysis_WireVertex* p0, int p1) { }
    internal static void apvd(global::ShapeAnalysis_WireVertex* p0) { }
    internal static void apve(global::ShapeAnalysis_WireVertex* p0, double p1) { }
    internal static void apvf(global::ShapeAnalysis_WireVertex* p0, global::TopoDS_Wire* p1) { }
    internal static void apvg(global::ShapeAnalysis_WireVertex* p0, global::TopoDS_Wire* p1, double p2) { }
    internal static bool apvh(global::ShapeAnalysis_Wire* p0, global::TopoDS_Edge* p1, global::TopoDS_Edge* p2, double p3, double p4, double p5, global::TopoDS_Edge* p6, global::TopoDS_Edge* p7, global::TopoDS_Edge* p8, global::TopoDS_Edge* p9) { return default; }
    internal static bool apvi(global::ShapeAnalysis_Wire* p0, global::NativeIndexedMap* p1, global::NativeShapeListDataMap* p2, global::NativeShapeMap* p3, global::NativeShapeMap* p4) { return default; }
    internal static bool apvj(global::ShapeAnalysis_Wire* p0, global::TopoDS_Shape* p1, double p2) { return default; }
    internal static bool apvk(global::ShapeAnalysis_Wire* p0, global::TopoDS_Wire* p1) { return default; }
    internal static bool apvm(global::ShapeAnalysis_Wire* p0, bool p1) { return default; }
    internal static bool apvn(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static bool apvn(global::ShapeAnalysis_Wire* p0, int p1, double p2) { return default; }
    internal static bool apvo(global::ShapeAnalysis_Wire* p0, int p1) { return default; }
    internal static bool apvo(global::ShapeAnalysis_Wire* p0, int p1, int p2) { return default; }
    internal static bool apvp(global::ShapeAnalysis_Wire* p0, int p1) { return default; }
    internal static bool apvq(global::ShapeAnalysis_Wire* p0, int p1) { return default; }
    internal static bool apvr(global::ShapeAnalysis_Wire* p0, int p1) { return default; }
    internal static bool apvs(global::ShapeAnalysis_Wire* p0, int p1) { return default; }
    internal static bool apvt(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static bool apvt(global::ShapeAnalysis_Wire* p0, int p1) { return default; }
    internal static bool apvu(global::ShapeAnalysis_Wire* p0, int p1) { return default; }
    internal static bool apvv(global::ShapeAnalysis_Wire* p0, double p1) { return default; }
    internal static bool apvv(global::ShapeAnalysis_Wire* p0, int p1, double p2) { return default; }
    internal static bool apvw(global::ShapeAnalysis_Wire* p0, double p1) { return default; }
    internal static bool apvw(global::ShapeAnalysis_Wire* p0, int p1, double p2) { return default; }
    internal static bool apvx(global::ShapeAnalysis_Wire* p0, bool p1, bool p2) { return default; }
    internal static bool apvx(global::ShapeAnalysis_Wire* p0, global::ShapeAnalysis_WireOrder* p1, bool p2, bool p3, bool p4) { return default; }
    internal static bool apvy(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static bool apvz(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static bool apwa(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static bool apwb(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static bool apwc(global::ShapeAnalysis_Wire* p0, double p1) { return default; }
    internal static bool apwd(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static bool apwe(global::ShapeAnalysis_Wire* p0) { return default; }
    internal static void apwg(global::ShapeAnalysis_Wire* p0) { }
    internal static void apwh(global::ShapeAnalysis_Wire* p0, double p1) { }
    internal static void apwj(global::ShapeAnalysis_Wire* p0, global::TopoDS_Face* p1) { }
    internal static void apwk(global::ShapeAnalysis_Wire* p0, global::TopoDS_Wire* p1) { }
    internal static void apwl(global::ShapeAnalysis_Wire* p0, global::TopoDS_Wire* p1, global::TopoDS_Face* p2, double p3) { }
    internal static int apwo(global::ShapeAnalysis_WireOrder* p0) { return default; }
    internal static void apwp(global::ShapeAnalysis_WireOrder* p0, double p1) { }
    internal static int apwr(global::ShapeAnalysis_WireOrder* p0) { return default; }
    internal static void apws(global::ShapeAnalysis_WireOrder* p0, double p1) { }
    internal static double apwt(global::ShapeAnalysis_WireOrder* p0, int p1) { return default; }
    internal static int apww(global::ShapeAnalysis_WireOrder* p0, int p1) { return default; }
    internal static int apwx(global::ShapeAnalysis_WireOrder* p0) { return default; }
    internal static bool apwy(global::ShapeAnalysis_WireOrder* p0) { return default; }
    internal static void apwz(global::ShapeAnalysis_WireOrder* p0, bool p1) { }
    internal static int apxa(global::ShapeAnalysis_WireOrder* p0) { return default; }
    internal static void apxc(global::ShapeAnalysis_WireOrder* p0) { }
    internal static double apxd(global::ShapeAnalysis_WireOrder* p0) { return default; }
    internal static void apxe(global::ShapeAnalysis_WireOrder* p0, bool p1, double p2, bool p3) { }
    internal static void* apxi() { return (void*)OcctKernel.Allocate(256); }
    internal static void apxj(global::ShapeAnalysis_TransferParameters* p0, double p1) { }
    internal static bool apxs(global::ShapeAnalysis_Surface* p0, double p1) { return default; }
    internal static bool apxt(global::ShapeAnalysis_Surface* p0, double p1) { return default; }
    internal static void apxw(global::ShapeAnalysis_Surface* p0) { }
    internal static bool apxy(global::ShapeAnalysis_Surface* p0, int p1, global::TELVIBEX.Occt.NativePntSequence* p2, global::TELVIBEX.Occt.NativePnt2dSequence* p3, double p4, bool p5) { return default; }
    internal static int apyb(global::ShapeAnalysis_Surface* p0, double p1) { return default; }
    internal static bool apyc(global::ShapeAnalysis_Surface* p0, double p1) { return default; }
    internal static void apye(global::ShapeAnalysis_Surface* p0, double p1, double p2, double p3, double p4) { }
    internal static bool apyh(global::ShapeAnalysis_Shell* p0) { return default; }
    internal static bool apyj(global::ShapeAnalysis_Shell* p0) { return default; }
    internal static bool apyl(global::ShapeAnalysis_Shell* p0) { return default; }
    internal static int apyn(global::ShapeAnalysis_Shell* p0) { return default; }
    internal static bool apyo(global::ShapeAnalysis_Shell* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool apyp(global::ShapeAnalysis_Shell* p0, global::TopoDS_Shape* p1, bool p2, bool p3) { return default; }
    internal static void apyq(global::ShapeAnalysis_Shell* p0, global::TopoDS_Shape* p1) { }
    internal static void apyr(global::ShapeAnalysis_Shell* p0) { }
    internal static double apyt(global::ShapeAnalysis_ShapeTolerance* p0, int p1) { return default; }
    internal static void apyu(global::ShapeAnalysis_ShapeTolerance* p0, global::TopoDS_Shape* p1, global::TopAbs_ShapeEnum p2) { }
    internal static void apyv(global::ShapeAnalysis_ShapeTolerance* p0) { }
    internal static double apyy(global::ShapeAnalysis_ShapeTolerance* p0, global::TopoDS_Shape* p1, int p2, global::TopAbs_ShapeEnum p3) { return default; }
    internal static void apza(global::ShapeAnalysis_ShapeContents* p0, global::TopoDS_Shape* p1) { }
    internal static void apzb(global::ShapeAnalysis_ShapeContents* p0) { }
    internal static void apzc(global::ShapeAnalysis_ShapeContents* p0) { }
    internal static bool apzh(global::ShapeAnalysis_FreeBoundsProperties* p0, double p1) { return default; }
    internal static bool apzi(global::ShapeAnalysis_FreeBoundsProperties* p0, double p1) { return default; }
    internal static bool apzj(global::ShapeAnalysis_FreeBoundsProperties* p0) { return default; }
    internal static bool apzk(global::ShapeAnalysis_FreeBoundsProperties* p0) { return default; }
    internal static void apzl(global::ShapeAnalysis_FreeBoundsProperties* p0, global::TopoDS_Shape* p1, bool p2, bool p3) { }
    internal static void apzl(global::ShapeAnalysis_FreeBoundsProperties* p0, global::TopoDS_Shape* p1, double p2, bool p3, bool p4) { }
    internal static double apzt(global::ShapeAnalysis_FreeBoundData* p0, global::TopoDS_Wire* p1) { return default; }
    internal static double apzt(global::ShapeAnalysis_FreeBoundData* p0, int p1) { return default; }
    internal static void apzv(global::ShapeAnalysis_FreeBoundData* p0, global::TopoDS_Wire* p1, double p2) { }
    internal static void apzw(global::ShapeAnalysis_FreeBoundData* p0) { }
    internal static bool aqab(global::ShapeAnalysis_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { return default; }
    internal static bool aqad(global::ShapeAnalysis_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2, double p3, int p4) { return default; }
    internal static bool aqae(global::ShapeAnalysis_Edge* p0, global::TopoDS_Edge* p1, double p2, int p3) { return default; }
    internal static bool aqai(global::ShapeAnalysis_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { return default; }
    internal static bool aqal(global::ShapeAnalysis_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { return default; }
    internal static bool aqam(global::ShapeAnalysis_Edge* p0, global::TopoDS_Edge* p1) { return default; }
    internal static bool aqao(global::ShapeAnalysis_Edge* p0, global::TopoDS_Edge* p1) { return default; }
    internal static bool aqba(global::ShapeAnalysis_CheckSmallFace* p0, global::TopoDS_Edge* p1, global::TopoDS_Edge* p2, double p3, double p4, double p5) { return default; }
    internal static bool aqbb(global::ShapeAnalysis_CheckSmallFace* p0, global::TopoDS_Face* p1, global::AncestorsLinkage* p2, double p3) { return default; }
    internal static int aqbe(global::ShapeAnalysis_CheckSmallFace* p0, global::TopoDS_Face* p1, global::NativeShapeListDataMap* p2, global::NativeDataMap5* p3, global::TopoDS_Compound* p4) { return default; }
    internal static bool aqbf(global::ShapeAnalysis_CheckSmallFace* p0, global::TopoDS_Face* p1, global::TopoDS_Edge* p2, global::TopoDS_Edge* p3, double p4) { return default; }
    internal static bool aqbg(global::ShapeAnalysis_CheckSmallFace* p0, global::TopoDS_Face* p1, global::TopoDS_Edge* p2, global::TopoDS_Edge* p3, double p4) { return default; }
    internal static bool aqbj(global::ShapeAnalysis_CheckSmallFace* p0, global::TopoDS_Face* p1, double p2) { return default; }
    internal static bool aqbk(global::ShapeAnalysis_CheckSmallFace* p0, global::TopoDS_Face* p1, double p2) { return default; }
    internal static bool aqbn(global::ShapeAnalysis_CanonicalRecognition* p0, double p1, global::gp_Elips* p2) { return default; }
    internal static bool aqbo(global::ShapeAnalysis_CanonicalRecognition* p0, double p1, global::gp_Circ* p2) { return default; }
    internal static bool aqbp(global::ShapeAnalysis_CanonicalRecognition* p0, double p1, global::gp_Lin* p2) { return default; }
    internal static bool aqbq(global::ShapeAnalysis_CanonicalRecognition* p0, double p1, global::gp_Sphere* p2) { return default; }
    internal static bool aqbr(global::ShapeAnalysis_CanonicalRecognition* p0, double p1, global::gp_Cone* p2) { return default; }
    internal static bool aqbs(global::ShapeAnalysis_CanonicalRecognition* p0, double p1, global::gp_Cylinder* p2) { return default; }
    internal static void aqbu(global::ShapeAnalysis_CanonicalRecognition* p0, global::TopoDS_Shape* p1) { }
    internal static void aqbx(global::TopoDS_Shape* p0, global::TopoDS_Vertex* p1, global::TopoDS_Vertex* p2) { }
    internal static double aqby(double p0, double p1, double p2) { return default; }
    internal static double aqbz(double p0, double p1, double p2) { return default; }
    internal static bool aqca(global::TopoDS_Face* p0) { return default; }
    internal static double aqcb(global::TopoDS_Wire* p0) { return default; }
    internal static bool* aqce(global::ShapeAnalysis_WireOrder* p0) { return OcctKernel.New<bool>(); }
    internal static bool* aqcf(global::ShapeAnalysis_TransferParametersProj* p0) { return OcctKernel.New<bool>(); }
    internal static bool aqcj(global::ShapeBuild_Edge* p0, global::TopoDS_Edge* p1) { return default; }
    internal static void aqck(global::ShapeBuild_Edge* p0, global::TopoDS_Edge* p1) { }
    internal static bool aqcm(global::ShapeBuild_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2, global::TopoDS_Face* p3) { return default; }
    internal static void aqco(global::ShapeBuild_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { }
    internal static void aqcq(global::ShapeBuild_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Edge* p2) { }
    internal static void aqcr(global::ShapeBuild_Edge* p0, global::TopoDS_Edge* p1, double p2, double p3) { }
    internal static void aqcs(global::ShapeBuild_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Edge* p2, double p3, double p4) { }
    internal static void aqcw(global::ShapeConstruct_ProjectCurveOnSurface* p0, double p1) { }
    internal static bool aqda(global::NativeRealArrayHandle* p0) { return default; }
    internal static void* aqdo(global::NativeWireSegmentSequence* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqdq(global::NativeWireSegmentSequence* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqds(global::NativeWireSegmentSequence* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static bool aqer(global::ShapeFix_Shape* p0, global::Message_ProgressRange* p1) { return default; }
    internal static void aqes(global::ShapeFix_Shape* p0, global::TopoDS_Shape* p1) { }
    internal static int aqev(global::ShapeFix_Shell* p0) { return default; }
    internal static bool aqey(global::ShapeFix_Shell* p0, global::TopoDS_Shell* p1, bool p2, bool p3) { return default; }
    internal static bool aqez(global::ShapeFix_Shell* p0, global::Message_ProgressRange* p1) { return default; }
    internal static void aqfa(global::ShapeFix_Shell* p0, global::TopoDS_Shell* p1) { }
    internal static bool aqfg(global::ShapeFix_IntersectionTool* p0, global::TopoDS_Face* p1) { return default; }
    internal static bool aqfi(global::ShapeFix_IntersectionTool* p0, global::TopoDS_Edge* p1, double p2, global::TopoDS_Vertex* p3, global::TopoDS_Face* p4, global::TopoDS_Edge* p5, global::TopoDS_Edge* p6, double p7) { return default; }
    internal static void aqfn(global::ShapeFix_FixSmallSolid* p0, double p1) { }
    internal static void aqfo(global::ShapeFix_FixSmallSolid* p0, double p1) { }
    internal static void aqfp(global::ShapeFix_FixSmallSolid* p0, int p1) { }
    internal static bool aqfr(global::ShapeFix_FixSmallFace* p0, global::TopoDS_Face* p1) { return default; }
    internal static bool aqfv(global::ShapeFix_FixSmallFace* p0, global::TopoDS_Face* p1, global::TopoDS_Compound* p2) { return default; }
    internal static bool aqfy(global::ShapeFix_FixSmallFace* p0, global::TopoDS_Face* p1) { return default; }
    internal static bool aqfz(global::ShapeFix_FixSmallFace* p0, global::TopoDS_Face* p1, global::TopoDS_Edge* p2, global::TopoDS_Edge* p3, double p4) { return default; }
    internal static bool aqgb(global::ShapeFix_FixSmallFace* p0, global::TopoDS_Face* p1) { return default; }
    internal static bool aqgc(global::ShapeFix_FixSmallFace* p0, global::TopoDS_Face* p1, double p2) { return default; }
    internal static void aqge(global::ShapeFix_FixSmallFace* p0) { }
    internal static void aqgf(global::ShapeFix_FixSmallFace* p0, global::TopoDS_Shape* p1) { }
    internal static void aqgh(global::ShapeFix_FaceConnect* p0) { }
    internal static bool aqgj(global::ShapeFix_FaceConnect* p0, global::TopoDS_Face* p1, global::TopoDS_Face* p2) { return default; }
    internal static bool aqgl(global::ShapeFix_Face* p0) { return default; }
    internal static bool aqgm(global::ShapeFix_Face* p0, global::NativeShapeListDataMap* p1) { return default; }
    internal static bool aqgn(global::ShapeFix_Face* p0) { return default; }
    internal static bool aqgo(global::ShapeFix_Face* p0) { return default; }
    internal static bool aqgp(global::ShapeFix_Face* p0, global::NativeShapeSequence* p1) { return default; }
    internal static bool aqgq(global::ShapeFix_Face* p0, bool p1) { return default; }
    internal static bool aqgr(global::ShapeFix_Face* p0) { return default; }
    internal static bool aqgs(global::ShapeFix_Face* p0) { return default; }
    internal static bool aqgt(global::ShapeFix_Face* p0) { return default; }
    internal static bool aqgt(global::ShapeFix_Face* p0, global::NativeShapeListDataMap* p1) { return default; }
    internal static bool aqgu(global::ShapeFix_Face* p0) { return default; }
    internal static void aqgv(global::ShapeFix_Face* p0, global::TopoDS_Wire* p1) { }
    internal static void aqih(global::ShapeFix_EdgeConnect* p0) { }
    internal static void aqii(global::ShapeFix_EdgeConnect* p0) { }
    internal static void aqij(global::ShapeFix_EdgeConnect* p0, global::TopoDS_Edge* p1, global::TopoDS_Edge* p2) { }
    internal static void aqij(global::ShapeFix_EdgeConnect* p0, global::TopoDS_Shape* p1) { }
    internal static bool aqin(global::ShapeFix_Edge* p0, global::TopoDS_Edge* p1, double p2) { return default; }
    internal static bool aqin(global::ShapeFix_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2, double p3) { return default; }
    internal static bool aqio(global::ShapeFix_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { return default; }
    internal static bool aqip(global::ShapeFix_Edge* p0, global::TopoDS_Edge* p1) { return default; }
    internal static bool aqip(global::ShapeFix_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { return default; }
    internal static bool aqiq(global::ShapeFix_Edge* p0, global::TopoDS_Edge* p1) { return default; }
    internal static bool aqir(global::ShapeFix_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2, bool p3, double p4) { return default; }
    internal static bool aqis(global::ShapeFix_Edge* p0, global::TopoDS_Edge* p1) { return default; }
    internal static bool aqit(global::ShapeFix_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2) { return default; }
    internal static void aqiy(global::ShapeFix_ComposeShell* p0, global::TopTools_SequenceOfShape* p1, global::ShapeFix_SequenceOfWireSegment* p2) { }
    internal static void aqja(global::ShapeFix_ComposeShell* p0) { }
    internal static bool aqjc(global::ShapeFix_WireSegment* p0) { return default; }
    internal static void aqje(global::ShapeFix_WireSegment* p0, global::TopoDS_Vertex* p1) { }
    internal static bool aqjf(global::ShapeFix_WireSegment* p0, int p1) { return default; }
    internal static void aqjh(global::ShapeFix_WireSegment* p0, int p1, int p2) { }
    internal static void aqji(global::ShapeFix_WireSegment* p0, int p1, int p2) { }
    internal static void aqjj(global::ShapeFix_WireSegment* p0, int p1, int p2) { }
    internal static void aqjk(global::ShapeFix_WireSegment* p0, int p1, int p2) { }
    internal static void aqjl(global::ShapeFix_WireSegment* p0, int p1, int p2, int p3, int p4, int p5) { }
    internal static void aqjm(global::ShapeFix_WireSegment* p0, int p1, global::TopoDS_Edge* p2) { }
    internal static void aqjm(global::ShapeFix_WireSegment* p0, int p1, global::TopoDS_Edge* p2, int p3, int p4, int p5, int p6) { }
    internal static void aqjn(global::ShapeFix_WireSegment* p0, int p1, global::TopoDS_Edge* p2) { }
    internal static int aqjp(global::ShapeFix_WireSegment* p0) { return default; }
    internal static bool aqjq(global::ShapeFix_WireSegment* p0) { return default; }
    internal static global::TELVIBEX.Occt.TopAbs_Orientation aqjt(global::ShapeFix_WireSegment* p0) { return default; }
    internal static global::TELVIBEX.Occt.TopAbs_Orientation aqjt(global::ShapeFix_WireSegment* p0, global::TopAbs_Orientation p1) { return default; }
    internal static void aqju(global::ShapeFix_WireSegment* p0) { }
    internal static void* aqjv() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqjw() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqjx() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqjy() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqjz() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqka() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqkb() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqkc() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqkd() { return (void*)OcctKernel.Allocate(256); }
    internal static void* aqke() { return (void*)OcctKernel.Allocate(256); }
    internal static double aqkg(global::TopoDS_Shape* p0) { return default; }
    internal static void aqkj(global::TopoDS_Shape* p0, double p1) { }
    internal static bool* aqkl(global::ShapeFix_ComposeShell* p0) { return OcctKernel.New<bool>(); }
    internal static void aqkm(global::ShapeUpgrade_UnifySameDomain* p0) { }
    internal static void aqkn(global::ShapeUpgrade_UnifySameDomain* p0, bool p1) { }
    internal static void aqko(global::ShapeUpgrade_UnifySameDomain* p0, global::NativeShapeMap* p1) { }
    internal static void aqkp(global::ShapeUpgrade_UnifySameDomain* p0, global::TopoDS_Shape* p1) { }
    internal static void aqkq(global::ShapeUpgrade_UnifySameDomain* p0, bool p1) { }
    internal static void aqkr(global::ShapeUpgrade_UnifySameDomain* p0, global::TopoDS_Shape* p1, bool p2, bool p3, bool p4) { }
    internal static void aqkt(global::ShapeUpgrade_SplitSurfaceContinuity* p0, double p1) { }
    internal static void aqku(global::ShapeUpgrade_SplitSurfaceContinuity* p0, global::GeomAbs_Shape p1) { }
    internal static double aqkx(global::ShapeUpgrade_SplitSurfaceAngle* p0) { return default; }
    internal static void aqky(global::ShapeUpgrade_SplitSurfaceAngle* p0, double p1) { }
    internal static void aqlb(global::ShapeUpgrade_SplitCurve3dContinuity* p0, double p1) { }
    internal static void aqlc(global::ShapeUpgrade_SplitCurve3dContinuity* p0, global::GeomAbs_Shape p1) { }
    internal static void aqle(global::ShapeUpgrade_SplitCurve2dContinuity* p0, double p1) { }
    internal static void aqlf(global::ShapeUpgrade_SplitCurve2dContinuity* p0, global::GeomAbs_Shape p1) { }
    internal static void aqlj(global::ShapeUpgrade_ShapeDivideContinuity* p0, global::GeomAbs_Shape p1) { }
    internal static void aqlk(global::ShapeUpgrade_ShapeDivideContinuity* p0, global::GeomAbs_Shape p1) { }
    internal static void aqll(global::ShapeUpgrade_ShapeDivideContinuity* p0, global::GeomAbs_Shape p1) { }
    internal static void aqlm(global::ShapeUpgrade_ShapeDivideContinuity* p0, double p1) { }
    internal static void aqln(global::ShapeUpgrade_ShapeDivideContinuity* p0, double p1) { }
    internal static void aqlp(global::ShapeUpgrade_ShapeDivideClosedEdges* p0, int p1) { }
    internal static void aqlr(global::ShapeUpgrade_ShapeDivideClosed* p0, int p1) { }
    internal static double aqlu(global::ShapeUpgrade_ShapeDivideAngle* p0) { return default; }
    internal static void aqlv(global::ShapeUpgrade_ShapeDivideAngle* p0, double p1) { }
    internal static void aqlw(global::ShapeUpgrade_ShapeDivideAngle* p0, double p1) { }
    internal static float* aqpr(global::NativeSequence8* p0) { return OcctKernel.New<float>(); }
    internal static float* aqps(global::NativeSequence8* p0) { return OcctKernel.New<float>(); }
    internal static bool aqqd(sbyte* p0) { return default; }
    internal static void aqqe(global::Standard_GUID* p0, global::Standard_GUID* p1) { }
    internal static void aqqf(global::Standard_GUID* p0, void* p1) { }
    internal static bool aqqg(global::Standard_GUID* p0, global::Standard_GUID* p1) { return default; }
    internal static bool aqqh(global::Standard_GUID* p0, global::Standard_GUID* p1) { return default; }
    internal static void aqrx(global::Standard_Failure* p0) { }
    internal static void aqry(int p0) { }
    internal static int aqrz() { return default; }
    internal static void aqsb(sbyte* p0) { }
    internal static int aqsf() { return default; }
    internal static void aqsg(void* p0) { }
    internal static void* aqsh(uint p0, uint p1) { return (void*)OcctKernel.Allocate(256); }
    internal static global::TELVIBEX.Occt.Standard.AllocatorType aqsi() { return default; }
    internal static void aqtz(global::NativeArray2OfXYZ* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void aqua(global::NativeArray2OfXY* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void aqur(global::NativeHandleOfVec2d* p0, int p1, int p2, bool p3) { }
    internal static void aquw(global::VecArrayNative* p0, int p1, int p2, bool p3) { }
    internal static void aqvb(global::Lin2dArrayData* p0, int p1, int p2, bool p3) { }
    internal static void aqvc(global::Lin2dArrayData* p0, int p1, global::gp_Lin2d* p2) { }
    internal static void aqvg(global::Dir2dArrayData* p0, int p1, int p2, bool p3) { }
    internal static void aqvl(global::DirArrayData* p0, int p1, int p2, bool p3) { }
    internal static void aqvq(global::Circ2dArrayData* p0, int p1, int p2, bool p3) { }
    internal static void aqvr(global::Circ2dArrayData* p0, int p1, global::gp_Circ2d* p2) { }
    internal static void aqwj(global::Pnt2dArrayNative* p0, int p1, int p2, bool p3) { }
    internal static void aqwo(global::PntArrayNative* p0, int p1, int p2, bool p3) { }
    internal static int aqyf(int p0) { return default; }
    internal static sbyte aqyh(global::TCollection_HAsciiString* p0, int p1) { return default; }
    internal static int aqyi(global::TCollection_HAsciiString* p0) { return default; }
    internal static void aqyj(global::TCollection_HAsciiString* p0) { }
    internal static void aqyk(global::TCollection_HAsciiString* p0, int p1) { }
    internal static void aqyo(global::TCollection_HAsciiString* p0, int p1, sbyte p2) { }
    internal static int aqyp(global::TCollection_HAsciiString* p0, sbyte* p1) { return default; }
    internal static int aqyq(global::TCollection_HAsciiString* p0, sbyte* p1) { return default; }
    internal static void aqyr(global::TCollection_HAsciiString* p0, int p1, sbyte p2) { }
    internal static void aqys(global::TCollection_HAsciiString* p0) { }
    internal static void aqyt(global::TCollection_HAsciiString* p0, int p1, int p2) { }
    internal static void aqyu(global::TCollection_HAsciiString* p0, sbyte p1) { }
    internal static void aqyu(global::TCollection_HAsciiString* p0, sbyte p1, bool p2) { }
    internal static double aqyv(global::TCollection_HAsciiString* p0) { return default; }
    internal static void aqyy(global::TCollection_HAsciiString* p0) { }
    internal static int aqyz(global::TCollection_HAsciiString* p0, int p1, sbyte p2, int p3, int p4) { return default; }
    internal static void aqza(global::TCollection_HAsciiString* p0, int p1, sbyte p2) { }
    internal static void aqzb(global::TCollection_HAsciiString* p0) { }
    internal static bool aqze(global::TCollection_HAsciiString* p0) { return default; }
    internal static bool aqzf(global::TCollection_HAsciiString* p0) { return default; }
    internal static bool aqzg(global::TCollection_HAsciiString* p0) { return default; }
    internal static int aqzh(global::TCollection_HAsciiString* p0) { return default; }
    internal static bool aqzk(global::TCollection_HAsciiString* p0) { return default; }
    internal static void aqzn(global::TCollection_HAsciiString* p0, int p1, sbyte p2) { }
    internal static void aqzq(global::TCollection_HAsciiString* p0) { }
    internal static void aqzr(global::TCollection_HAsciiString* p0, sbyte p1, sbyte p2, bool p3) { }
    internal static void aqzs(global::TCollection_HAsciiString* p0, int p1, sbyte p2) { }
    internal static void aqzu(global::TCollection_HAsciiString* p0) { }
    internal static double* ardh(global::NativeMapReal.Iterator* p0) { return OcctKernel.New<double>(); }
    internal static double* ardi(global::NativeMapReal.Iterator* p0) { return OcctKernel.New<double>(); }
    internal static int* ardj(global::NativeIntegerMap.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static int* ardk(global::NativeIntegerMap.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static double* ardp(global::NativeListOfReal* p0) { return OcctKernel.New<double>(); }
    internal static double* ardq(global::NativeListOfReal* p0) { return OcctKernel.New<double>(); }
    internal static double* ardz(global::NativeSequenceOfReal* p0, int p1) { return OcctKernel.New<double>(); }
    internal static double* areb(global::NativeSequenceOfReal* p0) { return OcctKernel.New<double>(); }
    internal static double* arec(global::NativeSequenceOfReal* p0) { return OcctKernel.New<double>(); }
    internal static global::TCollection_ExtendedString* arep(global::NativeHandleCollection* p0, int p1) { return OcctKernel.New<global::TCollection_ExtendedString>(); }
    internal static void* arer(global::NativeHandleCollection* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* aret(global::NativeHandleCollection* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static global::TCollection_AsciiString* arev(void* p0, int p1) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static global::TCollection_AsciiString* arex(void* p0) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static global::TCollection_AsciiString* arez(void* p0) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static int* arfh(global::NativeIntegerOpaqueMap.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static int* arfi(global::NativeIntegerOpaqueMap* p0, global::TCollection_ExtendedString* p1) { return OcctKernel.New<int>(); }
    internal static int* arfj(global::NativeIntegerOpaqueMap* p0, global::TCollection_ExtendedString* p1) { return OcctKernel.New<int>(); }
    internal static int* arfk(global::NativeIntegerTransientMap.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static int* arfp(global::NativeIntegerRealMap.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static double* arfq(global::NativeIntegerRealMap.Iterator* p0) { return OcctKernel.New<double>(); }
    internal static int* arft(global::NativeIntegerListMap.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static int* arfy(void* p0) { return OcctKernel.New<int>(); }
    internal static int* arfz(void* p0) { return OcctKernel.New<int>(); }
    internal static void argl(global::NativeTransientArrayHandle* p0, int p1, int p2, bool p3) { }
    internal static void argq(global::NativeListArrayHandle* p0, int p1, int p2, bool p3) { }
    internal static void argt(global::IntegerArrayData* p0, int p1, int p2, bool p3) { }
    internal static void arhk(global::NativeBooleanArray* p0, int p1, int p2, bool p3) { }
    internal static void* arhl(global::NativeBooleanArray* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void arhn(global::NativeAsciiStringArray* p0, int p1, int p2, bool p3) { }
    internal static void arho(global::NativeAsciiStringArray* p0, int p1, global::TCollection_AsciiString* p2) { }
    internal static global::TCollection_AsciiString* arhp(global::NativeAsciiStringArray* p0, int p1) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static void arhs(global::NativeRealArrayHandle* p0, int p1, int p2, bool p3) { }
    internal static int* arhu(global::NativeListNodeHandle* p0) { return OcctKernel.New<int>(); }
    internal static int* arhv(global::NativeListNodeHandle* p0) { return OcctKernel.New<int>(); }
    internal static int* arhw(global::IntegerSequenceNative* p0, int p1) { return OcctKernel.New<int>(); }
    internal static int* arhx(global::IntegerSequenceNative* p0) { return OcctKernel.New<int>(); }
    internal static int* arhy(global::IntegerSequenceNative* p0) { return OcctKernel.New<int>(); }
    internal static int arim(global::TColStd_PackedMapOfInteger.Iterator* p0) { return default; }
    internal static bool ario(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1) { return default; }
    internal static bool arip(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1) { return default; }
    internal static bool ariq(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1) { return default; }
    internal static bool arir(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1) { return default; }
    internal static void aris(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1, global::TColStd_PackedMapOfInteger* p2) { }
    internal static bool arit(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1) { return default; }
    internal static void ariu(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1, global::TColStd_PackedMapOfInteger* p2) { }
    internal static bool ariv(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1) { return default; }
    internal static void ariw(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1, global::TColStd_PackedMapOfInteger* p2) { }
    internal static bool arix(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1) { return default; }
    internal static void ariy(global::TColStd_PackedMapOfInteger* p0, global::TColStd_PackedMapOfInteger* p1, global::TColStd_PackedMapOfInteger* p2) { }
    internal static int arja(global::TColStd_PackedMapOfInteger* p0) { return default; }
    internal static int arjb(global::TColStd_PackedMapOfInteger* p0) { return default; }
    internal static bool arjc(global::TColStd_PackedMapOfInteger* p0, int p1) { return default; }
    internal static bool arjd(global::TColStd_PackedMapOfInteger* p0, int p1) { return default; }
    internal static bool arje(global::TColStd_PackedMapOfInteger* p0, int p1) { return default; }
    internal static void arjf(global::TColStd_PackedMapOfInteger* p0, int p1) { }
    internal static bool arkf(global::TopoDS_Edge* p0, global::TopoDS_Edge* p1, global::TopoDS_Vertex* p2) { return default; }
    internal static void arkg(global::TopoDS_Edge* p0, global::TopoDS_Vertex* p1, global::TopoDS_Vertex* p2, bool p3) { }
    internal static void arkg(global::TopoDS_Wire* p0, global::TopoDS_Vertex* p1, global::TopoDS_Vertex* p2) { }
    internal static void arkj(global::TopoDS_Shape* p0, global::TopAbs_ShapeEnum p1, global::TopAbs_ShapeEnum p2, global::TopTools_IndexedDataMapOfShapeListOfShape* p3, bool p4) { }
    internal static void arkk(global::TopoDS_Shape* p0, global::TopAbs_ShapeEnum p1, global::TopAbs_ShapeEnum p2, global::TopTools_IndexedDataMapOfShapeListOfShape* p3) { }
    internal static void arkl(global::TopoDS_Shape* p0, global::TopAbs_ShapeEnum p1, global::TopTools_IndexedMapOfShape* p2) { }
    internal static void arkl(global::TopoDS_Shape* p0, void* p1, bool p2, bool p3) { }
    internal static bool arkq(global::TopLoc_Location* p0, global::TopLoc_Location* p1) { return default; }
    internal static global::gp_Trsf* arkw(global::TopLoc_Location* p0) { return OcctKernel.New<global::gp_Trsf>(); }
    internal static void* arln() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arlq() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arlr() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arlt() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arlu() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arlv() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arlw() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arlx() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arly() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arlz() { return (void*)OcctKernel.Allocate(256); }
    internal static void* arma() { return (void*)OcctKernel.Allocate(256); }
    internal static void armc(global::TopoDS_Shape* p0, global::gp_Trsf* p1) { }
    internal static void* arok(global::NativeShapeSequence* p0, int p1) { return (void*)OcctKernel.Allocate(256); }
    internal static int* arpa(global::ShapeIntegerMapNative.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static int* arpb(global::ShapeIntegerMapNative* p0, global::TopoDS_Shape* p1) { return OcctKernel.New<int>(); }
    internal static int* arpc(global::ShapeIntegerMapNative* p0, global::TopoDS_Shape* p1) { return OcctKernel.New<int>(); }
    internal static int* arpj(global::NativeHandleStruct2.Iterator* p0) { return OcctKernel.New<int>(); }
    internal static int* arpk(global::NativeHandleStruct2* p0, global::TopoDS_Shape* p1) { return OcctKernel.New<int>(); }
    internal static int* arpl(global::NativeHandleStruct2* p0, global::TopoDS_Shape* p1) { return OcctKernel.New<int>(); }
    internal static void arqb(global::NativeListArray* p0, int p1, int p2, bool p3) { }
    internal static int arqf(global::TopTools_ShapeSet* p0) { return default; }
    internal static void arqi(global::TopTools_ShapeSet* p0, global::TCollection_AsciiString* p1) { }
    internal static global::TopTools_LocationSet* arqj(global::TopTools_ShapeSet* p0) { return OcctKernel.New<global::TopTools_LocationSet>(); }
    internal static int arql(global::TopTools_ShapeSet* p0, global::TopoDS_Shape* p1) { return default; }
    internal static int arqn(global::TopTools_ShapeSet* p0, global::TopoDS_Shape* p1) { return default; }
    internal static int arqo(global::TopTools_ShapeSet* p0) { return default; }
    internal static void arqp(global::TopTools_ShapeSet* p0, int p1) { }
    internal static void arqr(global::TopTools_MutexForShapeProvider* p0) { }
    internal static void arqs(global::TopTools_MutexForShapeProvider* p0, global::TopoDS_Shape* p1) { }
    internal static void arqt(global::TopTools_MutexForShapeProvider* p0, global::TopoDS_Shape* p1, global::TopAbs_ShapeEnum p2) { }
    internal static int arqx(global::TopTools_LocationSet* p0, global::TopLoc_Location* p1) { return default; }
    internal static int arqz(global::TopTools_LocationSet* p0, global::TopLoc_Location* p1) { return default; }
    internal static void arra(global::TopTools_LocationSet* p0) { }
    internal static float* arri(global::NativeSequence8* p0, int p1) { return OcctKernel.New<float>(); }
    internal static float* arrj(global::NativeSequence8* p0, int p1) { return OcctKernel.New<float>(); }
    internal static float* arrk(global::NativeSequence8* p0) { return OcctKernel.New<float>(); }
    internal static float* arrl(global::NativeSequence8* p0) { return OcctKernel.New<float>(); }
    internal static void arrm(global::NativeArray2* p0, int p1, int p2, int p3, int p4, bool p5) { }
    internal static void arrn(void* p0, int p1, int p2, bool p3) { }
    internal static float* arrp(void* p0, int p1) { return OcctKernel.New<float>(); }
    internal static float* arrq(void* p0, int p1) { return OcctKernel.New<float>(); }
    internal static void arrr(global::NativeArray2Const* p0, global::NativeArray2Const* p1) { }
    internal static float* arrs(global::NativeArray2Const* p0, uint p1) { return OcctKernel.New<float>(); }
    internal static void arsb(global::V3d_SpotLight* p0, global::V3d_TypeOfOrientation p1) { }
    internal static bool arse(global::V3d_Plane* p0) { return default; }
    internal static void arsg(global::V3d_Plane* p0) { }
    internal static void arsh(global::V3d_Plane* p0, double p1, double p2, double p3, double p4) { }
    internal static void arsk(global::V3d_Trihedron* p0) { }
    internal static void arsl(global::V3d_Trihedron* p0, global::TCollection_AsciiString* p1, global::TCollection_AsciiString* p2, global::TCollection_AsciiString* p3) { }
    internal static void arsm(global::V3d_Trihedron* p0, global::Quantity_Color* p1, global::Quantity_Color* p2, global::Quantity_Color* p3) { }
    internal static void arsn(global::V3d_Trihedron* p0, global::Quantity_Color* p1) { }
    internal static void arsn(global::V3d_Trihedron* p0, global::Quantity_Color* p1, global::Quantity_Color* p2, global::Quantity_Color* p3) { }
    internal static void arso(global::V3d_Trihedron* p0, int p1) { }
    internal static void arsp(global::V3d_Trihedron* p0, double p1) { }
    internal static void arsq(global::V3d_Trihedron* p0, double p1) { }
    internal static void arsr(global::V3d_Trihedron* p0, double p1) { }
    internal static void arss(global::V3d_Trihedron* p0, global::Aspect_TypeOfTriedronPosition p1) { }
    internal static void arst(global::V3d_RectangularGrid* p0, double p1, double p2, double p3) { }
    internal static void artb(global::V3d_CircularGrid* p0, double p1, double p2) { }
    internal static void arth(global::V3d_Viewer* p0, double p1, double p2, double p3) { }
    internal static void artj(global::V3d_Viewer* p0, double p1, double p2) { }
    internal static void artl(global::V3d_Viewer* p0, double p1, double p2, double p3, int p4, double p5) { }
    internal static void artn(global::V3d_Viewer* p0, double p1, double p2, double p3, double p4, double p5) { }
    internal static global::TELVIBEX.Occt.Aspect_GridDrawMode artp(global::V3d_Viewer* p0) { return default; }
    internal static bool artq(global::V3d_Viewer* p0) { return default; }
    internal static void artr(global::V3d_Viewer* p0, bool p1) { }
    internal static void arts(global::V3d_Viewer* p0) { }
    internal static void artt(global::V3d_Viewer* p0, global::Aspect_GridType p1, global::Aspect_GridDrawMode p2) { }
    internal static void artu(global::V3d_Viewer* p0, bool p1, double p2) { }
    internal static void artw(global::V3d_Viewer* p0) { }
    internal static void artx(global::V3d_Viewer* p0) { }
    internal static void artz(global::V3d_Viewer* p0) { }
    internal static void aruc(global::V3d_Viewer* p0) { }
    internal static void arud(global::V3d_Viewer* p0) { }
    internal static void arue(global::V3d_Viewer* p0) { }
    internal static void aruf(global::V3d_Viewer* p0, int p1, global::Graphic3d_ZLayerSettings* p2) { }
    internal static bool aruh(global::V3d_Viewer* p0, int p1) { return default; }
    internal static void aruk(global::V3d_Viewer* p0, global::IntegerSequenceNative* p1) { }
    internal static void arul(global::V3d_Viewer* p0, double p1) { }
    internal static void arum(global::V3d_Viewer* p0) { }
    internal static void arun(global::V3d_Viewer* p0) { }
    internal static void aruo(global::V3d_Viewer* p0) { }
    internal static void arup(global::V3d_Viewer* p0) { }
    internal static void aruq(global::V3d_Viewer* p0) { }
    internal static void arur(global::V3d_Viewer* p0) { }
    internal static bool arut(global::V3d_Viewer* p0) { return default; }
    internal static global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeReal.__Internal* assign(void* p0, void* p1) { return OcctKernel.New<global::TELVIBEX.Occt.TopTools_IndexedDataMapOfShapeReal.__Internal>(); }
    internal static void auij(void* p0, void* p1) { }
    internal static sbyte* auji(global::std.anx* p0) { return OcctKernel.New<sbyte>(); }
    internal static void aumr(void* p0, void* p1) { }
    internal static global::IntMatrixBounds* aunj(global::IntMatrixBounds* p0, global::IntMatrixBounds* p1) { return (global::IntMatrixBounds*)p0; }
    internal static global::BszIndexBounds* aunl(global::BszIndexBounds* p0, global::BszIndexBounds* p1) { return (global::BszIndexBounds*)p0; }
    internal static global::BsyIndexBounds* aunn(global::BsyIndexBounds* p0, global::BsyIndexBounds* p1) { return (global::BsyIndexBounds*)p0; }
    internal static void auoz(global::Graphic3d_RenderingParams* p0, global::Graphic3d_RenderingParams* p1) { }
    internal static void autv(global::ShapeFix_WireSegment* p0, void* p1) { }
    internal static global::NativeArray2* auyc(global::NativeArray2* p0, global::NativeArray2* p1) { return (global::NativeArray2*)p0; }
    internal static global::TopoDS_Edge* auyr(void* p0) { return OcctKernel.New<global::TopoDS_Edge>(); }
    internal static void auys(global::TCollection_ExtendedString* p0, global::TCollection_ExtendedString* p1) { }
    internal static float* auzq(global::NativeArray2Const* p0, uint p1) { return OcctKernel.New<float>(); }
    internal static global::dl* cyq() { return OcctKernel.New<global::dl>(); }
    internal static global::dl* czw() { return OcctKernel.New<global::dl>(); }
    internal static void dab(global::AISX_Circle* p0, global::gp_Circ* p1) { }
    internal static global::dl* dax() { return OcctKernel.New<global::dl>(); }
    internal static void dbc(global::AISX_Grid* p0, double p1, double p2) { }
    internal static void dbf(global::AISX_Grid* p0, double p1, double p2, int p3) { }
    internal static void dbg(global::AISX_Grid* p0, double p1, double p2) { }
    internal static void dbh(global::AISX_Grid* p0, double p1, double p2) { }
    internal static void dbi(global::AISX_Grid* p0, double p1, double p2) { }
    internal static void dbj(global::AISX_Grid* p0, global::Quantity_Color* p1) { }
    internal static void dbk(global::AISX_Grid* p0, global::Quantity_Color* p1) { }
    internal static void dbl(global::AISX_Grid* p0, bool p1) { }
    internal static void dbm(global::AISX_Grid* p0, bool p1) { }
    internal static void dbn(global::AISX_Grid* p0, bool p1) { }
    internal static void dbo(global::AISX_Grid* p0, bool p1) { }
    internal static void dbp(global::AISX_Grid* p0, bool p1) { }
    internal static void dbq(global::AISX_Grid* p0, bool p1) { }
    internal static void dbr(global::AISX_Grid* p0, bool p1) { }
    internal static void dbt(global::AISX_Grid* p0, global::Quantity_Color* p1) { }
    internal static void dbu(global::AISX_Grid* p0, global::Quantity_Color* p1) { }
    internal static void dbv(global::AISX_Grid* p0, global::Quantity_Color* p1) { }
    internal static global::dl* dda() { return OcctKernel.New<global::dl>(); }
    internal static global::dl* ddg() { return OcctKernel.New<global::dl>(); }
    internal static global::dl* ddp() { return OcctKernel.New<global::dl>(); }
    internal static void deallocate(void* p0) { }
    internal static void dej(global::AISX_BatchCloud* p0, global::dn* p1, global::dp* p2, int p3) { }
    internal static void delete(void* p0, long p1) { OcctKernel.Free(p0); }
    internal static void delete(void* p0) { OcctKernel.Free(p0); }
    internal static void ThrowBadArrayNewLength() { }
    internal static void dla(global::AIS_ColoredShape* p0) { }
    internal static int dlk(global::bs.DisplayCarrierOwner* p0, global::opencascade.dn* p1) { return default; }
    internal static global::opencascade.dl* dlo() { return OcctKernel.New<global::opencascade.dl>(); }
    internal static sbyte* dqe(global::std.pe* p0) { return OcctKernel.New<sbyte>(); }
    internal static global::opencascade.dl* dqy() { return OcctKernel.New<global::opencascade.dl>(); }
    internal static global::opencascade.dl* drf() { return OcctKernel.New<global::opencascade.dl>(); }
    internal static global::opencascade.dl* drv() { return OcctKernel.New<global::opencascade.dl>(); }
    internal static global::opencascade.dl* dsq() { return OcctKernel.New<global::opencascade.dl>(); }
    internal static double dun(global::SolveImpl* p0, int p1) { return default; }
    internal static void duq(global::SolveImpl* p0) { }
    internal static void dwf(global::std.uq* p0) { }
    internal static void dxh(global::std.ug* p0) { }
    internal static void dyj(global::std.wc* p0, global::std.wd* p1, global::std.we* p2) { }
    internal static void dyk(global::std.wc* p0, global::std.wd* p1) { }
    internal static void* dym(global::std.ue* p0, double** p1) { return (void*)OcctKernel.Allocate(256); }
    internal static void dyn(global::std.vo* p0, global::std.wg* p1, global::std.vn* p2) { }
    internal static void dyo(global::std.vo* p0, global::std.wg* p1) { }
    internal static void dyp(global::std.wh* p0, global::std.wi* p1, global::std.wj* p2) { }
    internal static void dyq(global::std.wh* p0, global::std.wi* p1) { }
    internal static void dyu(global::std.un* p0, uint* p1) { }
    internal static void ebl(global::std.ua* p0) { }
    internal static void ecs(global::std.wi* p0, global::std.wj* p1) { }
    internal static void egb(global::std.uk* p0) { }
    internal static void egg(global::std.ue* p0) { }
    internal static void egk(global::std.um* p0) { }
    internal static void egn(global::std.uo* p0) { }
    internal static void exchange(global::NCollection_BaseMap* p0, global::NCollection_BaseMap* p1) { }
    internal static global::opencascade.dl* ezv() { return OcctKernel.New<global::opencascade.dl>(); }
    internal static void fae(global::AIS_ViewCube* p0) { }
    internal static void fbh(global::SOLROVIA_NativeTrihedronLabels* p0) { }
    internal static global::std.ox* fec(global::std.ox* p0, uint p1, uint p2) { return (global::std.ox*)p0; }
    internal static void fen() { }
    internal static void ffihost_Occt_BRepGProp_Cinert_Perform(global::BRepGProp_Cinert* p0, global::BRepAdaptor_Curve* p1) { }
    internal static double ffihost_Occt_BRepGProp_VolumeProperties(global::TopoDS_Shape* p0, global::GProp_GProps* p1, bool p2, bool p3, bool p4) { return default; }
    internal static double ffihost_Occt_BRepGProp_VolumeProperties(global::TopoDS_Shape* p0, global::GProp_GProps* p1, double p2, bool p3, bool p4) { return default; }
    internal static double ffihost_Occt_BRepGProp_VolumePropertiesGK(global::TopoDS_Shape* p0, global::GProp_GProps* p1, double p2, bool p3, bool p4, bool p5, bool p6, bool p7) { return default; }
    internal static void ffihost_Occt_GProp_CelGProps_Perform(global::GProp_CelGProps* p0, void* p1, double p2, double p3) { }
    internal static bool ffihost_Occt_GProp_PEquation_IsLinear(global::GProp_PEquation* p0) { return default; }
    internal static bool ffihost_Occt_GProp_PEquation_IsPlanar(global::GProp_PEquation* p0) { return default; }
    internal static bool ffihost_Occt_GProp_PEquation_IsPoint(global::GProp_PEquation* p0) { return default; }
    internal static bool ffihost_Occt_GProp_PEquation_IsSpace(global::GProp_PEquation* p0) { return default; }
    internal static bool ffihost_Occt_GProp_PrincipalProps_HasSymmetryAxis(global::GProp_PrincipalProps* p0) { return default; }
    internal static bool ffihost_Occt_GProp_PrincipalProps_HasSymmetryAxis(global::GProp_PrincipalProps* p0, double p1) { return default; }
    internal static bool ffihost_Occt_GProp_PrincipalProps_HasSymmetryPoint(global::GProp_PrincipalProps* p0) { return default; }
    internal static bool ffihost_Occt_GProp_PrincipalProps_HasSymmetryPoint(global::GProp_PrincipalProps* p0, double p1) { return default; }
    internal static void ffihost_Occt_GProp_SelGProps_Perform(global::GProp_SelGProps* p0, void* p1, double p2, double p3, double p4, double p5) { }
    internal static void ffihost_Occt_GProp_UndefinedAxis_Raise_string_c(sbyte* p0) { }
    internal static void ffihost_Occt_GProp_VelGProps_Perform(global::GProp_VelGProps* p0, void* p1, double p2, double p3, double p4, double p5) { }
    internal static void ffihost_Occt_delete(void* p0) { }
    internal static void fre(global::std.are* p0, global::TopoDS_Iterator** p1) { }
    internal static void frg(global::std.ari* p0, uint p1) { }
    internal static global::TopoDS_Iterator** frj(global::std.are* p0, uint p1) { return (global::TopoDS_Iterator**)OcctKernel.Allocate(256); }
    internal static void fro(global::std.are* p0) { }
    internal static void ftm(global::BRepTopAdaptor_FClass2d* p0) { }
    internal static void fuf(global::std.ml* p0) { }
    internal static void fup(global::std.art* p0) { }
    internal static void fut(global::std.art* p0, uint p1, global::std._Value_init_tag* p2) { }
    internal static global::std.ua* fuu(global::std.ua* p0, uint p1, global::std.arv* p2) { return (global::std.ua*)p0; }
    internal static bool fze() { return default; }
    internal static bool fzf() { return default; }
    internal static void* gbx(void* p0) { return (void*)p0; }
    internal static void gce(void* p0, double p1, global::Aspect_TypeOfFacingModel p2) { }
    internal static void gcm(global::Quantity_Color* p0, double p1, double p2, double p3, global::Quantity_TypeOfColor p4) { }
    internal static void gcw(global::opencascade.dr* p0) { }
    internal static void* gdf(global::opencascade.dn* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void* gdu(long p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void geg(void* p0, double p1) { }
    internal static void geh(global::PrsMgr_PresentableObject* p0) { }
    internal static double gel(global::Quantity_Color* p0) { return default; }
    internal static double gem(global::Quantity_Color* p0) { return default; }
    internal static double gen(global::Quantity_Color* p0) { return default; }
    internal static void* geq(void* p0) { return (void*)p0; }
    internal static void* ger(void* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void ges(global::Graphic3d_Aspects* p0, global::Quantity_Color* p1) { }
    internal static void* geu(void* p0) { return (void*)p0; }
    internal static void* gev(void* p0) { return (void*)p0; }
    internal static void gew(void* p0, global::Quantity_Color* p1, global::Aspect_TypeOfFacingModel p2) { }
    internal static void* gex(void* p0) { return (void*)p0; }
    internal static void* gez(void* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void gfa(global::PrsMgr_PresentableObject* p0, global::Quantity_Color* p1) { }
    internal static void gfb(global::SelectMgr_SelectableObject* p0, int p1) { }
    internal static void gfc(global::PrsMgr_PresentableObject* p0) { }
    internal static void gfd(global::opencascade.ih* p0) { }
    internal static void gfh(void* p0) { }
    internal static void gfw(global::opencascade.ed* p0) { }
    internal static void* ggt(global::jn* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void ggu(global::jn* p0, global::Graphic3d_Texture2D* p1) { }
    internal static bool ggv(global::jn* p0) { return default; }
    internal static void ggw(global::jn* p0) { }
    internal static bool ggy(global::dv* p0) { return default; }
    internal static bool gha(global::eb* p0) { return default; }
    internal static bool ghb(global::jk* p0) { return default; }
    internal static void gin(global::Graphic3d_TextureMap* p0, global::Graphic3d_LevelOfTextureAnisotropy p1) { }
    internal static global::Graphic3d_Texture2D* gio(global::Graphic3d_Texture2D* p0, global::jk* p1) { return (global::Graphic3d_Texture2D*)p0; }
    internal static void gir(void* p0, double p1) { }
    internal static void* gis(global::dv* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void git(global::Graphic3d_Aspects* p0, global::Quantity_Color* p1) { }
    internal static void giu(global::Graphic3d_Aspects* p0, global::Quantity_Color* p1) { }
    internal static double gje(global::gp_Pnt* p0) { return default; }
    internal static double gjf(global::gp_Pnt* p0) { return default; }
    internal static double gjg(global::gp_Pnt* p0) { return default; }
    internal static int gla(global::lc* p0) { return default; }
    internal static void glj(global::kg* p0, global::AISX_BatchCloud.GradientSeg* p1, global::_Container_base0* p2) { }
    internal static global::AISX_BatchCloud.GradientSeg* glk(global::kf* p0) { return OcctKernel.New<global::AISX_BatchCloud.GradientSeg>(); }
    internal static void gll(global::lg* p0) { }
    internal static void glm(global::lo* p0) { }
    internal static void gln(global::lq* p0) { }
    internal static void gne(void* p0) { }
    internal static void gnx(global::TopoDS_Shape* p0) { }
    internal static void goc(global::Standard_NumericError* p0) { }
    internal static void goe(global::Standard_RangeError* p0) { }
    internal static void gos(global::Bnd_Box* p0, global::gp_Pnt* p1) { }
    internal static void got(global::Bnd_Box* p0) { }
    internal static bool gou(global::Bnd_Box* p0) { return default; }
    internal static void* gpk(global::opencascade.mo* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void gqm(global::opencascade.np* p0) { }
    internal static bool gqn(global::opencascade.mo* p0) { return default; }
    internal static bool gqz(global::opencascade.dn* p0) { return default; }
    internal static void gra(global::std.ob* p0) { }
    internal static bool grb(global::opencascade.ed* p0, global::opencascade.ed* p1) { return default; }
    internal static bool grc(global::opencascade.dr* p0, global::opencascade.dr* p1) { return default; }
    internal static void grt(global::TopoDS_Shape* p0, global::TopoDS_Shape* p1) { }
    internal static void grw(void* p0, void* p1) { }
    internal static bool grz(void* p0, void* p1, int p2) { return default; }
    internal static void gsa(global::opencascade.mo* p0) { }
    internal static void gsr(global::AIS_ColoredShape* p0, global::opencascade.dn* p1, global::opencascade.dp* p2, int p3) { }
    internal static void gsv(global::Standard_Transient* p0) { }
    internal static void guh(global::PrsMgr_PresentableObject* p0, double p1) { }
    internal static void gui(global::Graphic3d_Aspects* p0, global::Graphic3d_TypeOfShadingModel p1) { }
    internal static void* gut(void* p0) { return (void*)p0; }
    internal static void* gvn(void* p0) { return (void*)p0; }
    internal static void gvp(void* p0, global::Quantity_Color* p1) { }
    internal static bool gvq(global::opencascade.dq* p0) { return default; }
    internal static void gvy(global::OpenGl_Element* p0) { }
    internal static void gyg(global::TCollection_AsciiString* p0) { }
    internal static void* gyq(global::opencascade.acp* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static bool gyu(global::TELVIBEX.Occt.Helper.opencascade.dp* p0) { return default; }
    internal static void haf(void* p0, global::TCollection_AsciiString* p1, global::TCollection_AsciiString* p2, global::TCollection_AsciiString* p3) { }
    internal static void hag(global::TCollection_AsciiString* p0, global::TCollection_AsciiString* p1) { }
    internal static bool hah(global::opencascade.acp* p0) { return default; }
    internal static global::TCollection_AsciiString* hak(void* p0, global::V3d_TypeOfAxe p1) { return OcctKernel.New<global::TCollection_AsciiString>(); }
    internal static void haq(global::Graphic3d_Structure* p0) { }
    internal static bool hbf(global::V3d_View* p0, bool p1) { return default; }
    internal static bool hbl(global::TCollection_AsciiString* p0) { return default; }
    internal static void hcn(global::Graphic3d_SequenceOfHClipPlane* p0, bool p1) { }
    internal static global::Graphic3d_SequenceOfHClipPlane* hco(global::Graphic3d_SequenceOfHClipPlane* p0) { return p0; }
    internal static void hcw(uint p0) { }
    internal static void hcx(global::std.aea* p0) { }
    internal static void hdy(global::TELVIBEX.Occt.Helper.BRepTools_ShapeSet* p0, bool p1, bool p2) { }
    internal static void hem(uint p0) { }
    internal static void hen(global::std.aff* p0) { }
    internal static void heo(global::TopoDS_Vertex* p0) { }
    internal static void hep(void* p0) { }
    internal static void hft(global::TELVIBEX.Occt.Helper.OSD_Timer* p0, bool p1) { }
    internal static void* hfu(uint p0) { return (void*)OcctKernel.Allocate(Math.Max(p0, 256u)); }
    internal static void hfv(void* p0) { OcctKernel.Free(p0); }
    internal static void hog(global::std.pj* p0) { }
    internal static void hom(global::std.pi* p0, int p1) { }
    internal static sbyte* hop(global::std.pi* p0) { return OcctKernel.New<sbyte>(); }
    internal static nuint hoq(global::std.pi* p0) { return default; }
    internal static void hot(global::Standard_ProgramError* p0) { }
    internal static void hpb(global::opencascade.asq* p0) { }
    internal static sbyte* hrp(global::std.pe* p0) { return OcctKernel.New<sbyte>(); }
    internal static global::gp_Pnt* htu(global::std.kh* p0) { return OcctKernel.New<global::gp_Pnt>(); }
    internal static global::gp_Pnt* htv(global::std.kh* p0) { return OcctKernel.New<global::gp_Pnt>(); }
    internal static void* hty(global::opencascade.mo* p0) { return (void*)OcctKernel.Allocate(256); }
    internal static void joi(global::Geom2dAPI_ProjectPointOnCurve* p0, uint p1) { }
    internal static void jos(global::Extrema_ExtPC2d* p0) { }
    internal static void joz(global::IntegerSequenceNative* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void jpq(global::NativeSequenceOfReal* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void jqw(global::NativeCleanupState* p0) { }
    internal static void* jrp() { return (void*)OcctKernel.Allocate(256); }
    internal static void* jrv() { return (void*)OcctKernel.Allocate(256); }
    internal static void* jsa() { return (void*)OcctKernel.Allocate(256); }
    internal static void* jsp() { return (void*)OcctKernel.Allocate(256); }
    internal static void jue(global::TopoDS_Shape* p0, uint p1) { }
    internal static void jun(global::TopoDS_Shape* p0, global::TopoDS_Shape* p1) { }
    internal static void* jvt() { return (void*)OcctKernel.Allocate(256); }
    internal static void jwp(global::BRepClass3d_Intersector3d* p0, global::BRepClass3d_Intersector3d* p1) { }
    internal static void jyh(global::BRepClass3d_SClassifier* p0, uint p1) { }
    internal static void jyk(global::BRepClass3d_SolidPassiveClassifier* p0) { }
    internal static bool kak(global::TopLoc_SListOfItemLocation* p0) { return default; }
    internal static ulong kat(global::TopLoc_Location* p0) { return default; }
    internal static void kbd(global::NCollection_BaseMap.Iterator* p0, global::NCollection_BaseMap* p1) { }
    internal static void kbk(global::NativeBase* p0) { }
    internal static void kcf(global::NCollection_BaseMap* p0, global::NCollection_BaseMap* p1) { }
    internal static void kcq(global::NCollection_BaseMap.Iterator* p0) { }
    internal static void kee(global::NativeIntegerListHandle* p0) { }
    internal static void* kem() { return (void*)OcctKernel.Allocate(256); }
    internal static void kfh(global::st* p0) { }
    internal static void kgk(void* p0) { }
    internal static double khb(global::Bnd_Box* p0) { return default; }
    internal static global::BRepFill_EdgeFaceAndOrder* khf(global::BRepFill_EdgeFaceAndOrder* p0) { return p0; }
    internal static global::BRepFill_Section* khr(global::BRepFill_Section* p0) { return (global::BRepFill_Section*)p0; }
    internal static void kir(global::NativeCollectionStorage* p0, global::BRepFill_SequenceOfSection.Iterator* p1, global::BRepFill_Section* p2) { }
    internal static void kir(global::NativeCollectionStorage* p0, int p1, global::BRepFill_Section* p2) { }
    internal static void kit(global::BRepFill_SequenceOfSection* p0, global::BRepFill_Section* p1) { }
    internal static void kiu(global::BRepFill_SequenceOfSection* p0, global::BRepFill_Section* p1) { }
    internal static void klo(global::NativeSequence* p0, int p1, global::BRepFill_EdgeFaceAndOrder* p2) { }
    internal static void klq(global::NativeSequence* p0, global::NativeSequence.Iterator* p1, global::BRepFill_EdgeFaceAndOrder* p2) { }
    internal static void klq(global::NativeSequence* p0, int p1, global::BRepFill_EdgeFaceAndOrder* p2) { }
    internal static void kls(global::NativeSequence* p0, global::BRepFill_EdgeFaceAndOrder* p1) { }
    internal static void klt(global::NativeSequence* p0, global::BRepFill_EdgeFaceAndOrder* p1) { }
    internal static bool kml(global::NativeDataMap* p0, global::TopoDS_Shape* p1) { return default; }
    internal static global::NativeSequenceOfReal* kmn(global::NativeDataMap* p0, global::TopoDS_Shape* p1, global::NativeSequenceOfReal* p2) { return OcctKernel.New<global::NativeSequenceOfReal>(); }
    internal static bool kmo(global::NativeDataMap* p0, global::TopoDS_Shape* p1, global::NativeSequenceOfReal* p2) { return default; }
    internal static void kmp(global::NativeDataMap* p0, int p1) { }
    internal static global::NativeDataMap* kmr(global::NativeDataMap* p0, void* p1) { return p0; }
    internal static global::NativeDataMap* kmt(global::NativeDataMap* p0) { return p0; }
    internal static void kpd(global::NativeNodeMap* p0, int p1) { }
    internal static global::NativeNodeMap* kpf(global::NativeNodeMap* p0, global::NativeNodeMap* p1) { return (global::NativeNodeMap*)p0; }
    internal static global::NativeNodeMap* kph(global::NativeNodeMap* p0) { return (global::NativeNodeMap*)p0; }
    internal static void kpm(global::NativeDataMap* p0, int p1) { }
    internal static global::NativeDataMap* kpo(global::NativeDataMap* p0, global::NativeDataMap* p1) { return (global::NativeDataMap*)p0; }
    internal static global::NativeDataMap* kpq(global::NativeDataMap* p0) { return (global::NativeDataMap*)p0; }
    internal static global::AncestorsLinkage* kpv(global::AncestorsLinkage* p0, global::AncestorsLinkage* p1) { return (global::AncestorsLinkage*)p0; }
    internal static global::AncestorsLinkage* kpv(global::AncestorsLinkage* p0) { return (global::AncestorsLinkage*)p0; }
    internal static void ktm(global::BRepFill_FaceAndOrder* p0, uint p1) { }
    internal static void ktr(global::BRepFill_CompatibleWires* p0, uint p1) { }
    internal static void ktu(global::BRepFill_TrimSurfaceTool* p0) { }
    internal static void ktv(global::BRepFill_TrimShellCorner* p0) { }
    internal static void ktw(global::BRepFill_SectionPlacement* p0) { }
    internal static void ktx(global::BRepFill_Pipe* p0) { }
    internal static void kuc(global::BRepFill_Filling* p0) { }
    internal static void kud(global::BRepFill_Evolved* p0) { }
    internal static void kue(global::BRepFill_Draft* p0) { }
    internal static void kuf(global::BRepFill_ComputeCLine* p0) { }
    internal static void kuh(global::BRepFill_ApproxSeewing* p0) { }
    internal static void kui(global::BRepFill_AdvancedEvolved* p0) { }
    internal static bool kyo(global::AncestorsLinkage* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2) { return default; }
    internal static void kyp(global::AncestorsLinkage* p0, int p1) { }
    internal static global::AncestorsLinkage* kyq(global::AncestorsLinkage* p0, global::AncestorsLinkage* p1) { return (global::AncestorsLinkage*)p0; }
    internal static void ljp(global::NativeShapeList2* p0, global::TopoDS_Shape* p1) { }
    internal static void ljr(int p0, global::NativeShapeList2* p1) { }
    internal static void ljr(global::BRepFill_PipeShell* p0, global::NativeShapeList2* p1) { }
    internal static void llg(global::NativeShapeSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void llp(global::opencascade.tu* p0) { }
    internal static void lmb(void* p0) { }
    internal static void lmo(void* p0) { }
    internal static void lmq(global::BRepFill_Section* p0) { }
    internal static void lmu(global::BRepFill_SequenceOfSection* p0, global::NativeSequenceHeader* p1) { }
    internal static void lpu(global::BRepFill_EdgeFaceAndOrder* p0) { }
    internal static void lpy(global::NativeSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void lqe(void* p0, global::NativeDoublePtr* p1) { }
    internal static void lra(global::TELVIBEX.Occt.NativePntSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void lsc(global::NativeShapeList2* p0, global::NativeShapeList2* p1) { }
    internal static void lsk(global::NativeShapeList2* p0) { }
    internal static void ltg(global::BRepOffset_MakeOffset* p0) { }
    internal static void lvb(global::Message_ProgressRange* p0) { }
    internal static void lvl(global::GeomPlate_BuildAveragePlane* p0, uint p1) { }
    internal static void mab() { }
    internal static void* malloc(uint p0) { return (void*)OcctKernel.Allocate(256); }
    internal static bool mbi(global::Message_ProgressRange* p0) { return default; }
    internal static void mby(global::opencascade.NativeIntHandle* p0) { }
    internal static void mcf(global::opencascade.ana* p0) { }
    internal static void mde(global::opencascade.anb* p0) { }
    internal static void mdg(void* p0) { }
    internal static void mdk(global::opencascade.ani* p0) { }
    internal static void meb(global::TopLoc_SListOfItemLocation* p0, uint p1) { }
    internal static void meh(global::Graphic3d_RenderingParams* p0, uint p1) { }
    internal static void mei(global::Graphic3d_GraduatedTrihedron* p0, uint p1) { }
    internal static void mel(global::Graphic3d_ZLayerSettings* p0, uint p1) { }
    internal static void* memmove(void* p0, void* p1, uint p2) { return (void*)OcctKernel.Allocate(256); }
    internal static void mfc(global::opencascade.awh* p0) { }
    internal static void mfs(global::opencascade.awn* p0) { }
    internal static void mfu(global::opencascade.awo* p0) { }
    internal static void mfw(global::opencascade.awp* p0) { }
    internal static void mgf(global::std.aws* p0) { }
    internal static void mgl(global::opencascade.NativeObject* p0) { }
    internal static void mhd(global::std.axh* p0) { }
    internal static void mhj(global::std.axl* p0) { }
    internal static void mhl(global::Graphic3d_FrameStatsData* p0) { }
    internal static void mho(global::opencascade.axp* p0) { }
    internal static void mhz(global::TopLoc_Location* p0, uint p1) { }
    internal static void mid(global::opencascade.avx* p0) { }
    internal static void mih(global::opencascade.ayn* p0) { }
    internal static void mir(global::opencascade.aym* p0) { }
    internal static void mix(global::opencascade.avy* p0) { }
    internal static void miz(global::opencascade.awa* p0) { }
    internal static void mjb(global::opencascade.avw* p0) { }
    internal static void mjd(global::opencascade.avz* p0) { }
    internal static global::opencascade.MemoryHandle* mjy() { return OcctKernel.New<global::opencascade.MemoryHandle>(); }
    internal static void mkm(global::gp_XY* p0, global::gp_Mat2d* p1) { }
    internal static bool mln(global::gp_Mat2d* p0) { return default; }
    internal static int mlo(global::gp_Mat2d* p0) { return default; }
    internal static bool moe(global::gp_Ax3* p0) { return default; }
    internal static bool mpc(global::gp_Mat* p0) { return default; }
    internal static int mpd(global::gp_Mat* p0) { return default; }
    internal static void* mtn() { return (void*)OcctKernel.Allocate(256); }
    internal static void mxr(global::opencascade.SharedHandle* p0) { }
    internal static void myj(global::opencascade.CurveHandleStorage* p0) { }
    internal static void mzd(void* p0) { }
    internal static void mzr(global::NativeRefTarget* p0, global::NativeEntityOwnerArray* p1) { }
    internal static void ncw(global::bhz* p0, global::bhz* p1) { }
    internal static global::bhz* ncy(global::bhz* p0) { return (global::bhz*)p0; }
    internal static void nes(global::NativeDataMap3* p0, int p1) { }
    internal static global::NativeDataMap3* neu(global::NativeDataMap3* p0, void* p1) { return p0; }
    internal static global::NativeDataMap3* nex(global::NativeDataMap3* p0) { return (global::NativeDataMap3*)p0; }
    internal static void nhx(global::AIS_ViewInputBuffer* p0, uint p1) { }
    internal static void* nnf() { return (void*)OcctKernel.Allocate(256); }
    internal static double nqi(global::DoubleVector3* p0) { return default; }
    internal static bool nsv(global::PrsMgr_PresentableObject* p0) { return default; }
    internal static void nxc(global::AIS_ViewInputBuffer* p0) { }
    internal static void obb(global::bic* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static sbyte* occt_TColStd_HArray1OfCharacter_ChangeValue(global::CharacterArrayData* p0, int p1) { return OcctKernel.New<sbyte>(); }
    internal static void occt_TColStd_HArray1OfCharacter_Resize(global::CharacterArrayData* p0, int p1, int p2, bool p3) { }
    internal static sbyte* occt_TColStd_HArray1OfCharacter_Value(global::CharacterArrayData* p0, int p1) { return OcctKernel.New<sbyte>(); }
    internal static global::TCollection_ExtendedString* occt_TColStd_HArray1OfExtendedString_ChangeValue(global::ExtendedStringArrayData* p0, int p1) { return OcctKernel.New<global::TCollection_ExtendedString>(); }
    internal static void occt_TColStd_HArray1OfExtendedString_Resize(global::ExtendedStringArrayData* p0, int p1, int p2, bool p3) { }
    internal static void occt_TColStd_HArray1OfExtendedString_SetValue(global::ExtendedStringArrayData* p0, int p1, global::TCollection_ExtendedString* p2) { }
    internal static int* occt_TColStd_HArray1OfInteger_ChangeValue(global::IntegerArrayData* p0, int p1) { return OcctKernel.New<int>(); }
    internal static void occt_TColStd_HArray1OfInteger_Resize(global::IntegerArrayData* p0, int p1, int p2, bool p3) { }
    internal static int* occt_TColStd_HArray1OfInteger_Value(global::IntegerArrayData* p0, int p1) { return OcctKernel.New<int>(); }
    internal static void occt_TColStd_HArray1OfListOfInteger_Resize(global::IntegerListArrayData* p0, int p1, int p2, bool p3) { }
    internal static double* occt_TColStd_HArray1OfReal_ChangeValue(global::NativeRealArray* p0, int p1) { return OcctKernel.New<double>(); }
    internal static void occt_TColStd_HArray1OfReal_Resize(global::NativeRealArray* p0, int p1, int p2, bool p3) { }
    internal static double* occt_TColStd_HArray1OfReal_Value(global::NativeRealArray* p0, int p1) { return OcctKernel.New<double>(); }
    internal static void ode(global::PrsMgr_PresentableObject* p0, int p1) { }
    internal static void oex(global::NativeColorSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void oez(global::AIS_ColorScale* p0, global::NativeColorSequence* p1) { }
    internal static void ofi(global::NativeHandleCollection* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void ofy(global::AIS_ColorScale* p0, global::Quantity_Color* p1, global::Quantity_Color* p2) { }
    internal static void ofz(global::AIS_ColorScale* p0, global::Quantity_Color* p1, global::Quantity_Color* p2) { }
    internal static bool ogn(double p0, double p1, double p2, int p3, global::DoubleVector3* p4, global::DoubleVector3* p5, global::Quantity_Color* p6) { return default; }
    internal static bool ogn(double p0, double p1, double p2, int p3, global::Quantity_Color* p4) { return default; }
    internal static bool ogn(global::AIS_ColorScale* p0, double p1, global::Quantity_Color* p2) { return default; }
    internal static void olm(global::AIS_GlobalStatus* p0) { }
    internal static double oml(global::AIS_Animation* p0) { return default; }
    internal static bool oon(global::Prs3d_Drawer* p0) { return default; }
    internal static bool oop(global::Prs3d_Drawer* p0) { return default; }
    internal static bool oot(global::Prs3d_Drawer* p0) { return default; }
    internal static void op_Delete(void* p0) { }
    internal static double ope(global::Prs3d_Drawer* p0) { return default; }
    internal static void operator_delete(void* p0) { }
    internal static double oph(global::Prs3d_Drawer* p0) { return default; }
    internal static bool otq(global::AIS_WalkDelta* p0) { return default; }
    internal static bool otr(global::AIS_WalkDelta* p0) { return default; }
    internal static bool ots(global::AIS_WalkDelta* p0) { return default; }
    internal static void owu(global::NativeContainer* p0, int p1) { }
    internal static global::NativeContainer* oww(global::NativeContainer* p0, global::NativeContainer* p1) { return (global::NativeContainer*)p0; }
    internal static global::NativeContainer* owy(global::NativeContainer* p0) { return (global::NativeContainer*)p0; }
    internal static void oxb(global::NativeColorSequence* p0, global::NativeColorSequence.Iterator* p1, global::Quantity_Color* p2) { }
    internal static void oxb(global::NativeColorSequence* p0, int p1, global::Quantity_Color* p2) { }
    internal static void oxd(global::NativeColorSequence* p0, global::Quantity_Color* p1) { }
    internal static void oxe(global::NativeColorSequence* p0, global::Quantity_Color* p1) { }
    internal static void oyu(global::NativeCollection* p0, global::TCollection_AsciiString* p1) { }
    internal static void* oyy(global::NativeCollection* p0, global::NativeCollection* p1) { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeCollection* oza(global::NativeCollection* p0) { return (global::NativeCollection*)p0; }
    internal static void pfc(sbyte* p0) { }
    internal static void pfp(sbyte* p0) { }
    internal static void pgj(sbyte* p0) { }
    internal static void phe(sbyte* p0) { }
    internal static void phr(sbyte* p0) { }
    internal static void pie(sbyte* p0) { }
    internal static bool pip(global::Aspect_XRHapticActionData* p0) { return default; }
    internal static bool pis(global::NativeVec3fData* p0, global::NativeVec3fData* p1) { return default; }
    internal static bool piu(global::Aspect_XRAnalogActionData* p0) { return default; }
    internal static void pjr(global::NativeCollection* p0, int p1) { }
    internal static global::BinTools_LocationSet* pkb(global::BinTools_LocationSet* p0) { return (global::BinTools_LocationSet*)p0; }
    internal static void pko(global::NativeBase* p0, global::NativeBase* p1) { }
    internal static void pld(global::SurfaceSetNative* p0) { }
    internal static bool pow(global::Bnd_Range* p0, global::Bnd_Range* p1) { return default; }
    internal static void pox(global::Bnd_Range* p0, double p1) { }
    internal static void poy(global::Bnd_Range* p0, double p1) { }
    internal static void ppi(global::Bnd_Range* p0, double p1) { }
    internal static void ppi(global::Bnd_Range* p0, global::Bnd_Range* p1) { }
    internal static double ppl(global::Bnd_OBB* p0) { return default; }
    internal static void ppt(global::Bnd_OBB* p0, double p1) { }
    internal static double pur(global::Bnd_Box2d* p0) { return default; }
    internal static bool pus(global::Bnd_Box2d* p0, void* p1) { return default; }
    internal static bool pvk(global::Bnd_Box* p0) { return default; }
    internal static void pyi(global::BRepBuilderAPI_VertexInspector* p0) { }
    internal static bool qbh(global::BOPAlgo_BuilderShape* p0) { return default; }
    internal static bool qbj(global::BOPAlgo_BuilderShape* p0) { return default; }
    internal static bool qbl(global::BOPAlgo_BuilderShape* p0) { return default; }
    internal static bool qbm(global::BOPAlgo_BuilderShape* p0, global::TopoDS_Shape* p1) { return default; }
    internal static bool qbz(global::BOPAlgo_Options* p0) { return default; }
    internal static bool qca(global::BOPAlgo_Options* p0) { return default; }
    internal static void qet(global::BRep_Builder* p0, global::TopoDS_Vertex* p1, double p2) { }
    internal static void qet(global::BRep_Builder* p0, global::TopoDS_Vertex* p1, double p2, double p3, global::TopoDS_Face* p4, double p5) { }
    internal static void qet(global::BRep_Builder* p0, global::TopoDS_Vertex* p1, double p2, global::TopoDS_Edge* p3, double p4) { }
    internal static void qfa(global::BRep_Builder* p0, global::TopoDS_Edge* p1, global::TopoDS_Face* p2, double p3, double p4) { }
    internal static void qfb(global::BRep_Builder* p0, global::TopoDS_Edge* p1, double p2) { }
    internal static void qie(global::opencascade.OwnedInt32* p0) { }
    internal static void qig(global::BRepAdaptor_Curve* p0) { }
    internal static void qiz(global::BRepAlgoAPI_Defeaturing* p0, global::NativeShapeList2* p1) { }
    internal static void qkh(global::BRepAlgoAPI_Check* p0, global::TopoDS_Shape* p1, bool p2, bool p3) { }
    internal static void qkh(global::BRepAlgoAPI_Check* p0, global::TopoDS_Shape* p1, global::TopoDS_Shape* p2, global::BOPAlgo_Operation p3, bool p4, bool p5) { }
    internal static void qls(global::opencascade.NativeObjectBase* p0) { }
    internal static global::BRepExtrema_SolutionElem* qtb(global::BRepExtrema_SolutionElem* p0) { return p0; }
    internal static void qts(global::NativeShapeList* p0, bool p1) { }
    internal static void qua(global::NativeShapeList* p0) { }
    internal static global::NativeShapeList* qud(global::NativeShapeList* p0, global::NativeShapeList* p1, bool p2) { return (global::NativeShapeList*)p0; }
    internal static global::NativeShapeList* quj(global::NativeShapeList* p0, int p1) { return (global::NativeShapeList*)p0; }
    internal static void qut(global::NativeMap* p0, int p1) { }
    internal static global::NativeMap* quv(void* p0, void* p1) { return (global::NativeMap*)p0; }
    internal static global::NativeMap* qux(global::NativeMap* p0) { return p0; }
    internal static void qva(global::NativeSequence7* p0, global::NativeSequence7.Iterator* p1, global::BRepExtrema_SolutionElem* p2) { }
    internal static void qva(global::NativeSequence7* p0, int p1, global::BRepExtrema_SolutionElem* p2) { }
    internal static void qvc(global::NativeSequence7* p0, global::BRepExtrema_SolutionElem* p1) { }
    internal static void qvd(global::NativeSequence7* p0, global::BRepExtrema_SolutionElem* p1) { }
    internal static void qvw(global::Extrema_LocateExtPC2d* p0, int p1) { }
    internal static void qvy(global::Extrema_LocateExtPC* p0, int p1) { }
    internal static void qwh(global::Extrema_ExtElSS* p0, uint p1) { }
    internal static void qwj(global::Extrema_ExtElCS* p0, uint p1) { }
    internal static void qwk(global::Extrema_ExtCC2d* p0, uint p1) { }
    internal static void qxd(global::BRepExtrema_ExtPC* p0, uint p1) { }
    internal static void qxi(global::BRepExtrema_DistanceSS* p0, int p1) { }
    internal static void qxl(global::NativeShapeList* p0, int p1) { }
    internal static void qxt(global::Extrema_ELPCOfLocateExtPC* p0) { }
    internal static void qxv(global::Extrema_ECC2d* p0) { }
    internal static void qxx(global::BRepExtrema_ShapeProximity* p0) { }
    internal static void qxy(global::BRepExtrema_ProximityValueTool* p0) { }
    internal static void qxz(global::BRepExtrema_VertexInspector* p0) { }
    internal static void qya(global::BRepExtrema_ExtPF* p0) { }
    internal static void qyc(global::BRepExtrema_ExtFF* p0) { }
    internal static void qyd(global::BRepExtrema_ExtCF* p0) { }
    internal static void qye(global::BRepExtrema_ExtCC* p0) { }
    internal static void qyf(global::BRepExtrema_DistShapeShape* p0) { }
    internal static void qyh(global::Extrema_PCLocFOfLocEPCOfLocateExtPC2d* p0) { }
    internal static void qyi(global::Extrema_PCLocFOfLocEPCOfLocateExtPC* p0) { }
    internal static void qyj(global::Extrema_PCFOfEPCOfELPCOfLocateExtPC2d* p0) { }
    internal static void qyk(global::Extrema_PCFOfEPCOfELPCOfLocateExtPC* p0) { }
    internal static void rdk(sbyte* p0) { }
    internal static void* rdo() { return (void*)OcctKernel.Allocate(256); }
    internal static bool rdy(global::BRepExtrema_ShapeProximity* p0) { return default; }
    internal static void rfk(global::Extrema_ExtPS* p0) { }
    internal static void rfq(global::BRepAdaptor_Surface* p0) { }
    internal static void rgd(global::Extrema_ExtPC* p0) { }
    internal static void rgq(global::Extrema_ExtSS* p0) { }
    internal static void rho(global::Extrema_ExtCS* p0) { }
    internal static void rhs(global::SequenceNative* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void rij(global::Extrema_ECC* p0) { }
    internal static void rkp(global::BRepExtrema_SolutionElem* p0) { }
    internal static void rkt(global::NativeSequence7* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void rlb(global::BRepFeat_SplitShape* p0, global::TopoDS_Shape* p1) { }
    internal static void rln(global::opencascade.buo* p0) { }
    internal static void rpz(global::BRepGProp_Face* p0, uint p1) { }
    internal static void rrk(global::BRepGProp_Domain* p0, global::TopoDS_Face* p1) { }
    internal static void rrw(global::BRepIntCurveSurface_Inter* p0) { }
    internal static void rrz(global::opencascade.bve* p0) { }
    internal static void rsj(global::opencascade.bvh* p0) { }
    internal static void rsq(global::BRepLib_FindSurface* p0, uint p1) { }
    internal static void rsr(global::BRepLib_CheckCurveOnSurface* p0, uint p1) { }
    internal static void rst(global::BRepLib_FuseEdges* p0) { }
    internal static void rwt(global::NativeSequence3* p0, global::NativeSequence3.Iterator* p1, global::NativeSequenceOfReal* p2) { }
    internal static void rwt(global::NativeSequence3* p0, int p1, global::NativeDoublePtr* p2) { }
    internal static void rwv(global::NativeSequence3* p0, global::NativeSequenceOfReal* p1) { }
    internal static void rww(global::NativeSequence3* p0, global::NativeSequenceOfReal* p1) { }
    internal static void rxa(global::NativeSequence3* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static void rxl(global::NativeSequence6* p0, global::NativeSequence6.Iterator* p1, global::NativeShapeSequence* p2) { }
    internal static void rxl(global::NativeSequence6* p0, int p1, global::NativeShapeSequence* p2) { }
    internal static void rxn(global::NativeSequence6* p0, global::NativeShapeSequence* p1) { }
    internal static void rxo(global::NativeSequence6* p0, global::NativeShapeSequence* p1) { }
    internal static void rzm(void* p0, global::NativeShapeSequence* p1) { }
    internal static void scn(global::NativeSequence6* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static void sgn(global::TELVIBEX.Occt.NativePnt2dSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void sgr(global::Pnt2dArrayNative* p0, global::NativeRealArrayHandle* p1, global::Pnt2dArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static void sgr(global::Pnt2dArrayNative* p0, int p1, global::Pnt2dArrayNative* p2, int p3) { }
    internal static void sgr(global::PntArrayNative* p0, global::NativeRealArrayHandle* p1, global::PntArrayNative* p2, global::NativeRealArrayHandle* p3) { }
    internal static void sgr(global::PntArrayNative* p0, int p1, global::PntArrayNative* p2, int p3) { }
    internal static bool she(global::BSplCLib_CacheParams* p0, double p1) { return default; }
    internal static double shf(global::BSplCLib_CacheParams* p0, double p1) { return default; }
    internal static void shk(global::PntArrayNative2* p0, void* p1, void* p2, void* p3) { }
    internal static void snk(global::NativeSequenceOfArray1OfPnt2d* p0, void* p1) { }
    internal static void snl(global::CSLib_Class2d* p0, int p1) { }
    internal static void spt(global::NativeOnSurfParamsArray* p0, global::NativeOnSurfParamsList* p1) { }
    internal static void srb(global::SequenceNative* p0, global::SequenceNative.Iterator* p1, global::Extrema_POnSurf* p2) { }
    internal static void srb(global::SequenceNative* p0, int p1, global::Extrema_POnSurf* p2) { }
    internal static void sre(global::SequenceNative* p0, global::Extrema_POnSurf* p1) { }
    internal static void srf(global::SequenceNative* p0, global::Extrema_POnSurf* p1) { }
    internal static global::IntMatrixBounds* suf(global::IntMatrixBounds* p0) { return p0; }
    internal static global::BszIndexBounds* sut(global::BszIndexBounds* p0) { return p0; }
    internal static global::BsyIndexBounds* svh(global::BsyIndexBounds* p0) { return p0; }
    internal static void tmm(global::NativeBSplineSequence* p0, global::NativeBSplineSequence* p1) { }
    internal static void toh(sbyte* p0) { }
    internal static void* tom() { return (void*)OcctKernel.Allocate(256); }
    internal static void tov(sbyte* p0) { }
    internal static void* toz() { return (void*)OcctKernel.Allocate(256); }
    internal static void ttg(global::NativeBSplineSequence* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void tur(sbyte* p0) { }
    internal static void* tuv() { return (void*)OcctKernel.Allocate(256); }
    internal static void tve(sbyte* p0) { }
    internal static void* tvi() { return (void*)OcctKernel.Allocate(256); }
    internal static global::NativeRealArray* twa(global::Geom2d_BezierCurve* p0) { return OcctKernel.New<global::NativeRealArray>(); }
    internal static global::NativeRealArray* twa(global::Geom2d_BezierCurve* p0, global::NativeRealArrayHandle* p1) { return OcctKernel.New<global::NativeRealArray>(); }
    internal static void twd(global::Geom2d_BezierCurve* p0, global::Pnt2dArrayNative* p1) { }
    internal static void* txa() { return (void*)OcctKernel.Allocate(256); }
    internal static void tyy(global::NativePPointSequence* p0, global::NativePPointSequence.Iterator* p1, global::Geom2dConvert_PPoint* p2) { }
    internal static void tyy(global::NativePPointSequence* p0, int p1, global::Geom2dConvert_PPoint* p2) { }
    internal static void tza(global::NativePPointSequence* p0, global::Geom2dConvert_PPoint* p1) { }
    internal static void tzb(global::NativePPointSequence* p0, global::Geom2dConvert_PPoint* p1) { }
    internal static void tzs(global::Geom2dConvert_ApproxArcsSegments* p0, uint p1) { }
    internal static double ubb(global::gp_Pnt2d* p0, global::gp_Pnt2d* p1) { return default; }
    internal static void ubh(global::NativePPointSequence* p0, global::NativeSequenceHeader* p1) { }
    internal static void uci(global::GeomAPI_ProjectPointOnSurf* p0, uint p1) { }
    internal static void ucj(global::GeomAPI_ProjectPointOnCurve* p0, uint p1) { }
    internal static void ugb(global::GeomConvert_BSplineSurfaceKnotSplitting* p0, uint p1) { }
    internal static void ugj(global::GeomConvert_CompBezierSurfacesToBSplineSurface* p0) { }
    internal static float uip(global::NativeVector2* p0) { return default; }
    internal static float uiq(global::NativeVector2* p0) { return default; }
    internal static float uir(global::NativeVector2* p0, global::NativeVector2* p1) { return default; }
    internal static void uiu(global::NativeVector2* p0, float p1) { }
    internal static void uje(global::NativeVec3fData* p0) { }
    internal static float ujf(global::NativeVec3fData* p0) { return default; }
    internal static float ujg(global::NativeVec3fData* p0, global::NativeVec3fData* p1) { return default; }
    internal static float ujh(global::NativeVec3fData* p0) { return default; }
    internal static bool umc(global::gp_Parab2d* p0) { return default; }
    internal static void ume(global::gp_Parab2d* p0) { }
    internal static double unq(global::gp_Lin2d* p0, global::gp_Lin2d* p1) { return default; }
    internal static double unt(global::gp_Lin2d* p0, global::gp_Lin2d* p1) { return default; }
    internal static double uou(global::gp_Lin* p0, global::gp_Lin* p1) { return default; }
    internal static bool upk(global::gp_Hypr2d* p0) { return default; }
    internal static void upm(global::gp_Hypr2d* p0) { }
    internal static bool usk(global::gp_Elips2d* p0) { return default; }
    internal static void usm(global::gp_Elips2d* p0) { }
    internal static double usu(global::gp_Elips2d* p0) { return default; }
    internal static double utq(global::gp_Elips* p0) { return default; }
    internal static void uve(global::gp_Cone* p0) { }
    internal static bool uvv(global::gp_Circ2d* p0) { return default; }
    internal static void uvx(global::gp_Circ2d* p0) { }
    internal static void uxu(sbyte* p0) { }
    internal static void* uxy() { return (void*)OcctKernel.Allocate(256); }
    internal static float uye(global::NativeVec3fData* p0) { return default; }
    internal static float uyf(global::NativeVec3fData* p0) { return default; }
    internal static void uyi(global::NativeVec3fData* p0, float p1) { }
    internal static void* uzt() { return (void*)OcctKernel.Allocate(256); }
    internal static void vao(global::Graphic3d_GraduatedTrihedron.AxisAspect* p0, global::Graphic3d_GraduatedTrihedron.AxisAspect* p1) { }
    internal static void vap(global::Graphic3d_FrameStatsDataTmp* p0, global::Graphic3d_FrameStatsDataTmp* p1) { }
    internal static void vgi(global::TELVIBEX.Occt.NativeObject* p0, int p1) { }
    internal static global::TELVIBEX.Occt.NativeObject* vgk(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1) { return (global::TELVIBEX.Occt.NativeObject*)p0; }
    internal static global::TELVIBEX.Occt.NativeObject* vgm(global::TELVIBEX.Occt.NativeObject* p0) { return (global::TELVIBEX.Occt.NativeObject*)p0; }
    internal static double vog(global::TELVIBEX.Occt.NativeMat4* p0) { return default; }
    internal static bool vot(global::TELVIBEX.Occt.NativeMat4* p0, global::TELVIBEX.Occt.NativeMat4* p1) { return default; }
    internal static bool vou(global::TELVIBEX.Occt.NativeMat4* p0) { return default; }
    internal static bool vov(global::TELVIBEX.Occt.NativeMat4* p0) { return default; }
    internal static void vox(global::TELVIBEX.Occt.NativeMat4* p0, global::DoubleVector3* p1) { }
    internal static void voz(global::TELVIBEX.Occt.NativeMat4* p0, uint p1, global::DoubleVector3* p2) { }
    internal static void vpb(global::TELVIBEX.Occt.NativeMat4* p0, uint p1, global::DoubleVector3* p2) { }
    internal static int vqq(global::IntVector4* p0, global::IntVector4* p1) { return default; }
    internal static int vqr(global::IntVector4* p0) { return default; }
    internal static int vqs(global::IntVector4* p0) { return default; }
    internal static void vqx(global::IntVector4* p0, int p1) { }
    internal static bool vqy(global::IntVector4* p0, global::IntVector4* p1) { return default; }
    internal static int vsy(global::IntArrayRef* p0) { return default; }
    internal static int vsz(global::IntArrayRef* p0) { return default; }
    internal static int vta(global::IntArrayRef* p0, global::IntArrayRef* p1) { return default; }
    internal static void vtr(global::IntVector3* p0) { }
    internal static int vts(global::IntVector3* p0) { return default; }
    internal static int vtt(global::IntVector3* p0) { return default; }
    internal static int vtu(global::IntVector3* p0, global::IntVector3* p1) { return default; }
    internal static int vtv(global::IntVector3* p0) { return default; }
    internal static int vtw(global::IntVector3* p0) { return default; }
    internal static void vuc(global::IntVector3* p0, int p1) { }
    internal static bool vud(global::IntVector3* p0, global::IntVector3* p1) { return default; }
    internal static double vuw(global::NativeVec4d* p0) { return default; }
    internal static double vux(global::NativeVec4d* p0) { return default; }
    internal static bool vvc(global::NativeVec4d* p0, void* p1) { return default; }
    internal static float vxe(global::FloatVector4* p0, global::FloatVector4* p1) { return default; }
    internal static float vxf(global::FloatVector4* p0) { return default; }
    internal static float vxg(global::FloatVector4* p0) { return default; }
    internal static bool vxk(global::FloatVector4* p0, global::FloatVector4* p1) { return default; }
    internal static double vys(global::DoubleArrayRef* p0) { return default; }
    internal static double vyt(global::DoubleArrayRef* p0) { return default; }
    internal static double vyu(global::DoubleArrayRef* p0, global::DoubleArrayRef* p1) { return default; }
    internal static void vzo(global::DoubleVector3* p0) { }
    internal static double vzp(global::DoubleVector3* p0) { return default; }
    internal static bool vzt(global::DoubleVector3* p0, void* p1) { return default; }
    internal static bool wba(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1) { return default; }
    internal static void wbb(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1, global::TELVIBEX.Occt.NativeObject* p2) { }
    internal static bool wbc(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1) { return default; }
    internal static void wbd(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1, global::TELVIBEX.Occt.NativeObject* p2) { }
    internal static bool wbe(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1) { return default; }
    internal static void wbf(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1, global::TELVIBEX.Occt.NativeObject* p2) { }
    internal static bool wbg(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1) { return default; }
    internal static bool wbh(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1) { return default; }
    internal static void wbi(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1, global::TELVIBEX.Occt.NativeObject* p2) { }
    internal static bool wbj(global::TELVIBEX.Occt.NativeObject* p0, global::TELVIBEX.Occt.NativeObject* p1) { return default; }
    internal static void wcv(global::opencascade.awg* p0) { }
    internal static void wjp(global::opencascade.cau* p0) { }
    internal static void wjs(sbyte* p0) { }
    internal static global::MemoryHandle* wjw() { return OcctKernel.New<global::MemoryHandle>(); }
    internal static void wkq(global::opencascade.cav* p0) { }
    internal static void wkt(sbyte* p0) { }
    internal static global::MemoryHandle* wkx() { return OcctKernel.New<global::MemoryHandle>(); }
    internal static void wle(global::opencascade.caw* p0) { }
    internal static void wlh(sbyte* p0) { }
    internal static global::MemoryHandle* wll() { return OcctKernel.New<global::MemoryHandle>(); }
    internal static void wlr(global::opencascade.cax* p0) { }
    internal static void wlu(sbyte* p0) { }
    internal static global::MemoryHandle* wly() { return OcctKernel.New<global::MemoryHandle>(); }
    internal static bool wmh(global::Graphic3d_FrameStats* p0) { return default; }
    internal static bool wmi(global::Graphic3d_FrameStats* p0) { return default; }
    internal static double wmk(global::Graphic3d_FrameStats* p0, global::Graphic3d_FrameStatsTimer p1) { return default; }
    internal static ulong wml(global::Graphic3d_FrameStats* p0, global::Graphic3d_FrameStatsCounter p1) { return default; }
    internal static void wnm(global::Graphic3d_LightSet.Iterator* p0) { }
    internal static bool wqm(global::Graphic3d_CView* p0) { return default; }
    internal static bool wsx(global::Graphic3d_CullingTool* p0, global::DoubleVector3* p1, global::DoubleVector3* p2, int p3) { return default; }
    internal static void wuh(global::Graphic3d_SequenceOfHClipPlane* p0) { }
    internal static bool xbs(global::Graphic3d_CameraTile* p0) { return default; }
    internal static bool xdh(global::Graphic3d_WorldViewProjState* p0, global::Graphic3d_WorldViewProjState* p1) { return default; }
    internal static bool xdy(global::Graphic3d_CStructure* p0) { return default; }
    internal static bool xeq(global::Graphic3d_CStructure* p0, int p1) { return default; }
    internal static bool xmw(global::Graphic3d_ShaderProgram* p0, global::TCollection_AsciiString* p1, global::IntVector4* p2) { return default; }
    internal static bool xmx(global::Graphic3d_ShaderProgram* p0, global::TCollection_AsciiString* p1, global::IntVector3* p2) { return default; }
    internal static bool xmy(global::Graphic3d_ShaderProgram* p0, global::TCollection_AsciiString* p1, global::IntArrayRef* p2) { return default; }
    internal static bool xna(global::Graphic3d_ShaderProgram* p0, global::TCollection_AsciiString* p1, global::FloatVector4* p2) { return default; }
    internal static bool xnb(global::Graphic3d_ShaderProgram* p0, global::TCollection_AsciiString* p1, global::NativeVec3fData* p2) { return default; }
    internal static bool xnc(global::Graphic3d_ShaderProgram* p0, global::TCollection_AsciiString* p1, global::NativeVector2* p2) { return default; }
    internal static void xoj(global::Graphic3d_ShaderProgram* p0, global::TCollection_AsciiString* p1) { }
    internal static global::Graphic3d_ShaderVariable* xpg(global::TCollection_AsciiString* p0, global::IntVector4* p1) { return OcctKernel.New<global::Graphic3d_ShaderVariable>(); }
    internal static global::Graphic3d_ShaderVariable* xpl(global::TCollection_AsciiString* p0, global::IntVector3* p1) { return OcctKernel.New<global::Graphic3d_ShaderVariable>(); }
    internal static global::Graphic3d_ShaderVariable* xpq(global::TCollection_AsciiString* p0, global::IntArrayRef* p1) { return OcctKernel.New<global::Graphic3d_ShaderVariable>(); }
    internal static global::Graphic3d_ShaderVariable* xqa(global::TCollection_AsciiString* p0, global::FloatVector4* p1) { return OcctKernel.New<global::Graphic3d_ShaderVariable>(); }
    internal static global::Graphic3d_ShaderVariable* xqf(global::TCollection_AsciiString* p0, global::NativeVec3fData* p1) { return OcctKernel.New<global::Graphic3d_ShaderVariable>(); }
    internal static global::Graphic3d_ShaderVariable* xqk(global::TCollection_AsciiString* p0, global::NativeVector2* p1) { return OcctKernel.New<global::Graphic3d_ShaderVariable>(); }
    internal static bool xre(global::Quantity_ColorRGBA* p0, global::Quantity_ColorRGBA* p1) { return default; }
    internal static void xuc(global::Graphic3d_ArrayOfPrimitives* p0, int p1, double p2, double p3, double p4) { }
    internal static void xuc(global::Graphic3d_ArrayOfPrimitives* p0, int p1, global::Quantity_Color* p2) { }
    internal static int xud(global::Graphic3d_ArrayOfPrimitives* p0, int p1) { return default; }
    internal static int xud(global::Graphic3d_ArrayOfPrimitives* p0, int p1, double p2, double p3, double p4) { return default; }
    internal static int xud(global::Graphic3d_ArrayOfPrimitives* p0, int p1, global::Quantity_Color* p2) { return default; }
    internal static int xuf(global::Graphic3d_ArrayOfPrimitives* p0) { return default; }
    internal static int xug(global::Graphic3d_ArrayOfPrimitives* p0) { return default; }
    internal static bool xui(global::Graphic3d_ArrayOfPrimitives* p0) { return default; }
    internal static int xuo(global::Graphic3d_ArrayOfPrimitives* p0, global::IntVector4* p1) { return default; }
    internal static int xuw(global::Graphic3d_ArrayOfPrimitives* p0) { return default; }
    internal static int xuz(global::Graphic3d_ArrayOfPrimitives* p0) { return default; }
    internal static void xvc(global::Graphic3d_ArrayOfPrimitives* p0, int p1, global::NativeVec4ub* p2) { }
    internal static void xvf(global::Graphic3d_ArrayOfPrimitives* p0, int p1, double p2, double p3) { }
    internal static void xvg(global::Graphic3d_ArrayOfPrimitives* p0, int p1, double p2, double p3, double p4) { }
    internal static void xvh(global::Graphic3d_ArrayOfPrimitives* p0, int p1, double p2, double p3, double p4) { }
    internal static void xvh(global::Graphic3d_ArrayOfPrimitives* p0, int p1, global::NativeVec4ub* p2) { }
    internal static void xvh(global::Graphic3d_ArrayOfPrimitives* p0, int p1, global::Quantity_Color* p2) { }
    internal static void xvh(global::Graphic3d_ArrayOfPrimitives* p0, int p1, int p2) { }
    internal static void xvi(global::Graphic3d_ArrayOfPrimitives* p0, int p1, float p2, float p3, float p4) { }
    internal static int xvj(global::Graphic3d_ArrayOfPrimitives* p0, double p1, double p2, double p3) { return default; }
    internal static int xvj(global::Graphic3d_ArrayOfPrimitives* p0, double p1, double p2, double p3, double p4, double p5) { return default; }
    internal static int xvj(global::Graphic3d_ArrayOfPrimitives* p0, double p1, double p2, double p3, double p4, double p5, double p6) { return default; }
    internal static int xvj(global::Graphic3d_ArrayOfPrimitives* p0, double p1, double p2, double p3, double p4, double p5, double p6, double p7, double p8) { return default; }
    internal static int xvj(global::Graphic3d_ArrayOfPrimitives* p0, global::NativeVec3fData* p1) { return default; }
    internal static int xvp(global::Graphic3d_ArrayOfPrimitives* p0) { return default; }
    internal static bool xvz(global::Graphic3d_BoundBuffer* p0, int p1, bool p2) { return default; }
    internal static bool xwa(global::NCollection_Buffer* p0, uint p1) { return default; }
    internal static void xwg(global::NCollection_Buffer* p0) { }
    internal static bool xxq(global::Graphic3d_ZLayerSettings* p0) { return default; }
    internal static bool xxt(global::Graphic3d_ZLayerSettings* p0) { return default; }
    internal static void xzf(global::NativeSequence2* p0, global::opencascade.NativeSequenceHeader* p1) { }
    internal static void xzq(global::NativeGroupSequence* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static void yaj(global::NativeShaderVariableList* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static void yaq(global::NativeShaderObjectList* p0, global::opencascade.NativeSequenceNode* p1) { }
    internal static double ybf(global::NativeVec4d* p0, void* p1) { return default; }
    internal static void ybg(global::NativeVec4d* p0, double p1) { }
    internal static void ybj(global::FloatVector4* p0, float p1) { }
    internal static double ybx(global::DoubleVector3* p0) { return default; }
    internal static double yby(global::DoubleVector3* p0, void* p1) { return default; }
    internal static double ybz(global::DoubleVector3* p0) { return default; }
    internal static void ycc(global::DoubleVector3* p0, double p1) { }
    internal static global::TELVIBEX.Occt.TopAbs_State yjj(global::IntCurvesFace_ShapeIntersector* p0, int p1) { return default; }
    internal static double yjl(global::IntCurvesFace_ShapeIntersector* p0, int p1) { return default; }
    internal static double yjm(global::IntCurvesFace_ShapeIntersector* p0, int p1) { return default; }
    internal static double yjv(global::IntCurvesFace_ShapeIntersector* p0, int p1) { return default; }
    internal static double ylr() { return default; }
    internal static void* ysc() { return (void*)OcctKernel.Allocate(256); }
    internal static double ysw(global::Prs3d_Drawer* p0) { return default; }
    internal static void ytb(global::Prs3d_Drawer* p0) { }
    internal static void ytd(global::Prs3d_Drawer* p0) { }
    internal static void yth(global::Prs3d_Drawer* p0) { }
    internal static void ytj(global::Prs3d_Drawer* p0) { }
    internal static global::GeomAbs_Shape ytv(global::Prs3d_Drawer* p0) { return default; }
    internal static bool ytz(global::Prs3d_Drawer* p0) { return default; }
    internal static bool yue(global::Prs3d_Drawer* p0) { return default; }
    internal static bool yuj(global::Prs3d_Drawer* p0) { return default; }
    internal static bool yvc(global::Prs3d_Drawer* p0) { return default; }
    internal static bool yvz(global::Prs3d_Drawer* p0) { return default; }
    internal static bool ywm(global::Prs3d_Drawer* p0) { return default; }
    internal static void ywn(global::Prs3d_Drawer* p0) { }
    internal static void ywq(global::Prs3d_Drawer* p0, double p1) { }
    internal static void ywr(global::Prs3d_Drawer* p0) { }
    internal static void ywu(global::Prs3d_Drawer* p0, double p1) { }
    internal static int ywy(global::Prs3d_Drawer* p0) { return default; }
    internal static double yxh(global::Prs3d_Drawer* p0) { return default; }
    internal static double yxm(global::Prs3d_Drawer* p0) { return default; }
    internal static global::Aspect_TypeOfDeflection yxq(global::Prs3d_Drawer* p0) { return default; }
    internal static bool zgf(global::PrsMgr_PresentableObject* p0) { return default; }
    internal static void zhe(global::PrsMgr_PresentableObject* p0) { }
    internal static int zhf(global::PrsMgr_PresentableObject* p0) { return default; }
    internal static bool zhg(global::PrsMgr_PresentableObject* p0) { return default; }
    internal static void zhi(global::PrsMgr_PresentableObject* p0, int p1) { }
    internal static void zhz(global::NativePresentationListHandle* p0, global::NativeSequenceNode* p1) { }
    internal static void zjs(sbyte* p0) { }
    internal static void* zjw() { return (void*)OcctKernel.Allocate(256); }
    internal static void zkv(sbyte* p0) { }
    internal static void* zkz() { return (void*)OcctKernel.Allocate(256); }
    internal static bool zll(sbyte* p0, global::Quantity_ColorRGBA* p1) { return default; }
    internal static bool zlm(global::Quantity_ColorRGBA* p0, global::Quantity_ColorRGBA* p1) { return default; }
    internal static void zmn(global::Quantity_Color* p0, double p1, double p2, double p3, global::Quantity_TypeOfColor p4) { }
    internal static void znj(global::SelectBasics_PickResult* p0) { }
    internal static void zoz(global::avg* p0, int p1) { }
    internal static global::avg* zpb(global::avg* p0, void* p1) { return p0; }
    internal static global::avg* zpd(global::avg* p0) { return (global::avg*)p0; }
    internal static void zpj(global::avf* p0, int p1) { }
    internal static global::avf* zpl(global::avf* p0, void* p1) { return p0; }
    internal static global::avf* zpn(global::avf* p0) { return (global::avf*)p0; }
    internal static int zyl(global::SelectMgr_ViewerSelector* p0) { return default; }
    internal static double zyn(global::SelectMgr_ViewerSelector* p0) { return default; }
    internal static bool zyv(global::SelectMgr_SelectableObjectSet.Iterator* p0) { return default; }
    internal static void zyy(global::SelectMgr_SelectableObjectSet.Iterator* p0, global::SelectMgr_SelectableObjectSet* p1) { }
    internal static bool zzb(global::SelectMgr_SelectableObjectSet* p0) { return default; }
    internal static bool zzq(global::SelectMgr_SortCriterion* p0, global::SelectMgr_SortCriterion* p1) { return default; }
    internal static bool zzr(global::SelectMgr_SortCriterion* p0, global::SelectMgr_SortCriterion* p1) { return default; }
    internal static bool zzx(global::SelectMgr_SelectableObject* p0, int p1) { return default; }
}
