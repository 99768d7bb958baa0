/*
 * Declares int-backed enumerations whose members mostly take implicit values counting up from 0,
 * so a member's position is its value. Some lists restart at 0 after an explicit -1 member. A few
 * use explicit bit values that combine with OR. Several add second or third names that share a
 * value with an earlier member. A cast from a native int that matches no member still succeeds and
 * just keeps the raw number.
 */
namespace TELVIBEX.Occt;

// Managed counterparts of the native OpenCascade enumerations: the wrappers cast between the two
// by value, so each keeps the native numbering.

public enum AIS_KindOfInteractive : int
{
    AIS_KindOfInteractive_None,
    AIS_KindOfInteractive_Datum,
    AIS_KindOfInteractive_Shape,
    AIS_KindOfInteractive_Object,
    AIS_KindOfInteractive_Relation,
    AIS_KindOfInteractive_Dimension,
    AIS_KindOfInteractive_LightSource,
    /// <summary>
    /// These short names are aliases, not new values: AIS_KOI_Shape equals
    /// AIS_KindOfInteractive_Shape, both 2. Enum.ToString on such a value may return either name,
    /// so code should compare values and never rely on the text.
    /// </summary>
    AIS_KOI_None = AIS_KindOfInteractive_None,
    AIS_KOI_Datum = AIS_KindOfInteractive_Datum,
    AIS_KOI_Shape = AIS_KindOfInteractive_Shape,
    AIS_KOI_Object = AIS_KindOfInteractive_Object,
    AIS_KOI_Relation = AIS_KindOfInteractive_Relation,
    AIS_KOI_Dimension = AIS_KindOfInteractive_Dimension,
    AIS_KOI_LightSource = AIS_KindOfInteractive_LightSource,
}

public enum AIS_ManipulatorMode : int
{
    AIS_MM_None,
    AIS_MM_Translation,
    AIS_MM_Rotation,
    AIS_MM_Scaling,
    AIS_MM_TranslationPlane,
}

public enum AIS_MouseGesture : int
{
    AIS_MouseGesture_NONE,
    AIS_MouseGesture_SelectRectangle,
    AIS_MouseGesture_SelectLasso,
    AIS_MouseGesture_Zoom,
    AIS_MouseGesture_ZoomVertical,
    AIS_MouseGesture_ZoomWindow,
    AIS_MouseGesture_Pan,
    AIS_MouseGesture_RotateOrbit,
    AIS_MouseGesture_RotateView,
    AIS_MouseGesture_Drag,
}

public enum AIS_NavigationMode : int
{
    AIS_NavigationMode_Orbit,
    AIS_NavigationMode_FirstPersonFlight,
    AIS_NavigationMode_FirstPersonWalk,
}

public enum AIS_RotationMode : int
{
    AIS_RotationMode_BndBoxActive,
    AIS_RotationMode_PickLast,
    AIS_RotationMode_PickCenter,
    AIS_RotationMode_CameraAt,
    AIS_RotationMode_BndBoxScene,
}

public enum AIS_SelectionScheme : int
{
    /// <summary>
    /// With UNKNOWN pinned to -1 and Replace reset to 0, Add is 1, Remove 2, XOR 3, Clear 4 and
    /// ReplaceExtra 5. default(AIS_SelectionScheme) is therefore Replace, not UNKNOWN.
    /// </summary>
    AIS_SelectionScheme_UNKNOWN = -1,
    AIS_SelectionScheme_Replace = 0,
    AIS_SelectionScheme_Add,
    AIS_SelectionScheme_Remove,
    AIS_SelectionScheme_XOR,
    AIS_SelectionScheme_Clear,
    AIS_SelectionScheme_ReplaceExtra,
}

public enum AIS_StatusOfPick : int
{
    /// <summary>
    /// Error holds 0, so a default or zero-initialised AIS_StatusOfPick reads as Error.
    /// </summary>
    AIS_SOP_Error,
    AIS_SOP_NothingSelected,
    AIS_SOP_Removed,
    AIS_SOP_OneSelected,
    AIS_SOP_SeveralSelected,
}

public enum AIS_TypeOfAxis : int
{
    AIS_TOAX_Unknown,
    AIS_TOAX_XAxis,
    AIS_TOAX_YAxis,
    AIS_TOAX_ZAxis,
}

public enum AIS_TypeOfIso : int
{
    AIS_TOI_IsoU,
    AIS_TOI_IsoV,
    AIS_TOI_Both,
}

public enum AIS_TypeOfPlane : int
{
    AIS_TOPL_Unknown,
    AIS_TOPL_XYPlane,
    AIS_TOPL_XZPlane,
    AIS_TOPL_YZPlane,
}

public enum AIS_ViewInputBufferType : int
{
    AIS_ViewInputBufferType_UI,
    AIS_ViewInputBufferType_GL,
}

public enum Aspect_FillMethod : int
{
    Aspect_FM_NONE,
    Aspect_FM_CENTERED,
    Aspect_FM_TILED,
    Aspect_FM_STRETCH,
}

public enum Aspect_GradientFillMethod : int
{
    Aspect_GradientFillMethod_None,
    Aspect_GradientFillMethod_Horizontal,
    Aspect_GradientFillMethod_Vertical,
    Aspect_GradientFillMethod_Diagonal1,
    Aspect_GradientFillMethod_Diagonal2,
    Aspect_GradientFillMethod_Corner1,
    Aspect_GradientFillMethod_Corner2,
    Aspect_GradientFillMethod_Corner3,
    Aspect_GradientFillMethod_Corner4,
    Aspect_GradientFillMethod_Elliptical,
    /// <summary>
    /// The Aspect_GFM_* names alias the long names one for one, for example Aspect_GFM_DIAG1 is 3.
    /// Horizontal below is a third name for the value 1.
    /// </summary>
    Aspect_GFM_NONE = Aspect_GradientFillMethod_None,
    Aspect_GFM_HOR = Aspect_GradientFillMethod_Horizontal,
    Aspect_GFM_VER = Aspect_GradientFillMethod_Vertical,
    Aspect_GFM_DIAG1 = Aspect_GradientFillMethod_Diagonal1,
    Aspect_GFM_DIAG2 = Aspect_GradientFillMethod_Diagonal2,
    Aspect_GFM_CORNER1 = Aspect_GradientFillMethod_Corner1,
    Aspect_GFM_CORNER2 = Aspect_GradientFillMethod_Corner2,
    Aspect_GFM_CORNER3 = Aspect_GradientFillMethod_Corner3,
    Aspect_GFM_CORNER4 = Aspect_GradientFillMethod_Corner4,
    Horizontal = Aspect_GradientFillMethod_Horizontal,
}

public enum Aspect_GridDrawMode : int
{
    Aspect_GDM_Lines,
    Aspect_GDM_Points,
    Aspect_GDM_None,
}

public enum Aspect_GridType : int
{
    Aspect_GT_Rectangular,
    Aspect_GT_Circular,
}

public enum Aspect_HatchStyle : int
{
    Aspect_HS_SOLID,
    Aspect_HS_HORIZONTAL,
    Aspect_HS_HORIZONTAL_WIDE,
    Aspect_HS_VERTICAL,
    Aspect_HS_VERTICAL_WIDE,
    Aspect_HS_DIAGONAL_45,
    Aspect_HS_DIAGONAL_45_WIDE,
    Aspect_HS_DIAGONAL_135,
    Aspect_HS_DIAGONAL_135_WIDE,
    Aspect_HS_GRID,
    Aspect_HS_GRID_WIDE,
    Aspect_HS_GRID_DIAGONAL,
    Aspect_HS_GRID_DIAGONAL_WIDE,
    /// <summary>
    /// Aspect_HS_NB comes out as 13, one past Aspect_HS_GRID_DIAGONAL_WIDE (12).
    /// </summary>
    Aspect_HS_NB,
}

public enum Aspect_InteriorStyle : int
{
    /// <summary>
    /// EMPTY is -1 and SOLID is 0, so HATCH is 1, HIDDENLINE 2 and POINT 3. A default value here is
    /// SOLID.
    /// </summary>
    Aspect_IS_EMPTY = -1,
    Aspect_IS_SOLID = 0,
    Aspect_IS_HATCH,
    Aspect_IS_HIDDENLINE,
    Aspect_IS_POINT,
}

public enum Aspect_PolygonOffsetMode : int
{
    /// <summary>
    /// Fill, Line and Point are separate bits, and All is their OR (1|2|4 = 7). None takes its own
    /// bit 0x08, and Mask 0x0F covers all four. The enum has no [Flags] attribute, so a combination
    /// such as Fill|Line prints as "3", not as names.
    /// </summary>
    Aspect_POM_Off = 0x00,
    Aspect_POM_Fill = 0x01,
    Aspect_POM_Line = 0x02,
    Aspect_POM_Point = 0x04,
    Aspect_POM_All = 0x07,
    Aspect_POM_None = 0x08,
    Aspect_POM_Mask = 0x0F,
}

public enum Aspect_TypeOfColorScaleData : int
{
    Aspect_TOCSD_AUTO,
    Aspect_TOCSD_USER,
}

public enum Aspect_TypeOfColorScalePosition : int
{
    Aspect_TOCSP_NONE,
    Aspect_TOCSP_LEFT,
    Aspect_TOCSP_RIGHT,
    Aspect_TOCSP_CENTER,
}

public enum Aspect_TypeOfDeflection : int
{
    Aspect_TOD_RELATIVE,
    Aspect_TOD_ABSOLUTE,
}

public enum Aspect_TypeOfDisplayText : int
{
    Aspect_TODT_NORMAL,
    Aspect_TODT_SUBTITLE,
    Aspect_TODT_DEKALE,
    Aspect_TODT_BLEND,
    Aspect_TODT_DIMENSION,
    Aspect_TODT_SHADOW,
}

public enum Aspect_TypeOfFacingModel : int
{
    Aspect_TOFM_BOTH_SIDE,
    Aspect_TOFM_BACK_SIDE,
    Aspect_TOFM_FRONT_SIDE,
}

public enum Aspect_TypeOfHighlightMethod : int
{
    Aspect_TOHM_COLOR,
    Aspect_TOHM_BOUNDBOX,
}

public enum Aspect_TypeOfLine : int
{
    /// <summary>
    /// EMPTY at -1 shifts nothing: SOLID is 0, DASH 1, DOT 2, DOTDASH 3, USERDEFINED 4. Solid and
    /// Dash are plain aliases of 0 and 1.
    /// </summary>
    Aspect_TOL_EMPTY = -1,
    Aspect_TOL_SOLID = 0,
    Aspect_TOL_DASH,
    Aspect_TOL_DOT,
    Aspect_TOL_DOTDASH,
    Aspect_TOL_USERDEFINED,
    Solid = Aspect_TOL_SOLID,
    Dash = Aspect_TOL_DASH,
}

public enum Aspect_TypeOfMarker : int
{
    /// <summary>
    /// Values run from POINT 0 to USERDEFINED 13. The aliases O and OPlus resolve to 4 and 6.
    /// </summary>
    Aspect_TOM_EMPTY = -1,
    Aspect_TOM_POINT = 0,
    Aspect_TOM_PLUS,
    Aspect_TOM_STAR,
    Aspect_TOM_X,
    Aspect_TOM_O,
    Aspect_TOM_O_POINT,
    Aspect_TOM_O_PLUS,
    Aspect_TOM_O_STAR,
    Aspect_TOM_O_X,
    Aspect_TOM_RING1,
    Aspect_TOM_RING2,
    Aspect_TOM_RING3,
    Aspect_TOM_BALL,
    Aspect_TOM_USERDEFINED,
    O = Aspect_TOM_O,
    OPlus = Aspect_TOM_O_PLUS,
}

public enum Aspect_TypeOfStyleText : int
{
    Aspect_TOST_NORMAL,
    Aspect_TOST_ANNOTATION,
}

public enum Aspect_TypeOfTriedronPosition : int
{
    /// <summary>
    /// TOP, BOTTOM, LEFT and RIGHT are single bits, and the corner members are their ORs.
    /// LEFT_LOWER is 4|2 = 6, LEFT_UPPER 4|1 = 5, RIGHT_LOWER 8|2 = 10 and RIGHT_UPPER 8|1 = 9.
    /// CENTER is 0, which is also the default.
    /// </summary>
    Aspect_TOTP_CENTER = 0x0000,
    Aspect_TOTP_TOP = 0x0001,
    Aspect_TOTP_BOTTOM = 0x0002,
    Aspect_TOTP_LEFT = 0x0004,
    Aspect_TOTP_RIGHT = 0x0008,
    Aspect_TOTP_LEFT_LOWER = 0x0006,
    Aspect_TOTP_LEFT_UPPER = 0x0005,
    Aspect_TOTP_RIGHT_LOWER = 0x000A,
    Aspect_TOTP_RIGHT_UPPER = 0x0009,
}

public enum Aspect_XRActionType : int
{
    Aspect_XRActionType_InputDigital,
    Aspect_XRActionType_InputAnalog,
    Aspect_XRActionType_InputPose,
    Aspect_XRActionType_InputSkeletal,
    Aspect_XRActionType_OutputHaptic,
}

public enum Aspect_XRTrackedDeviceRole : int
{
    Aspect_XRTrackedDeviceRole_Head,
    Aspect_XRTrackedDeviceRole_LeftHand,
    Aspect_XRTrackedDeviceRole_RightHand,
    Aspect_XRTrackedDeviceRole_Other,
}

public enum BOPAlgo_GlueEnum : int
{
    BOPAlgo_GlueOff,
    BOPAlgo_GlueShift,
    BOPAlgo_GlueFull,
}

public enum BOPAlgo_Operation : int
{
    /// <summary>
    /// COMMON is 0 through SECTION 4, and UNKNOWN follows as 5. Because it is last, a default value
    /// is COMMON rather than UNKNOWN.
    /// </summary>
    BOPAlgo_COMMON,
    BOPAlgo_FUSE,
    BOPAlgo_CUT,
    BOPAlgo_CUT21,
    BOPAlgo_SECTION,
    BOPAlgo_UNKNOWN,
}

public enum BRepBuilderAPI_EdgeError : int
{
    /// <summary>
    /// Each BRepBuilderAPI error enum puts its Done member first, so 0 means success and a zero or
    /// default value reports no error.
    /// </summary>
    BRepBuilderAPI_EdgeDone,
    BRepBuilderAPI_PointProjectionFailed,
    BRepBuilderAPI_ParameterOutOfRange,
    BRepBuilderAPI_DifferentPointsOnClosedCurve,
    BRepBuilderAPI_PointWithInfiniteParameter,
    BRepBuilderAPI_DifferentsPointAndParameter,
    BRepBuilderAPI_LineThroughIdenticPoints,
}

public enum BRepBuilderAPI_FaceError : int
{
    BRepBuilderAPI_FaceDone,
    BRepBuilderAPI_NoFace,
    BRepBuilderAPI_NotPlanar,
    BRepBuilderAPI_CurveProjectionFailed,
    BRepBuilderAPI_ParametersOutOfRange,
}

public enum BRepBuilderAPI_PipeError : int
{
    BRepBuilderAPI_PipeDone,
    BRepBuilderAPI_PipeNotDone,
    BRepBuilderAPI_PlaneNotIntersectGuide,
    BRepBuilderAPI_ImpossibleContact,
}

public enum BRepBuilderAPI_ShellError : int
{
    BRepBuilderAPI_ShellDone,
    BRepBuilderAPI_EmptyShell,
    BRepBuilderAPI_DisconnectedShell,
    BRepBuilderAPI_ShellParametersOutOfRange,
}

public enum BRepBuilderAPI_TransitionMode : int
{
    BRepBuilderAPI_Transformed,
    BRepBuilderAPI_RightCorner,
    BRepBuilderAPI_RoundCorner,
}

public enum BRepBuilderAPI_WireError : int
{
    BRepBuilderAPI_WireDone,
    BRepBuilderAPI_EmptyWire,
    BRepBuilderAPI_DisconnectedWire,
    BRepBuilderAPI_NonManifoldWire,
}

public enum BRepCheck_Status : int
{
    /// <summary>
    /// Numbering is implicit from NoError 0 up to CheckFail 36. Inserting or reordering a member
    /// would shift every later value and break the by-value cast to the native status.
    /// </summary>
    BRepCheck_NoError,
    BRepCheck_InvalidPointOnCurve,
    BRepCheck_InvalidPointOnCurveOnSurface,
    BRepCheck_InvalidPointOnSurface,
    BRepCheck_No3DCurve,
    BRepCheck_Multiple3DCurve,
    BRepCheck_Invalid3DCurve,
    BRepCheck_NoCurveOnSurface,
    BRepCheck_InvalidCurveOnSurface,
    BRepCheck_InvalidCurveOnClosedSurface,
    BRepCheck_InvalidSameRangeFlag,
    BRepCheck_InvalidSameParameterFlag,
    BRepCheck_InvalidDegeneratedFlag,
    BRepCheck_FreeEdge,
    BRepCheck_InvalidMultiConnexity,
    BRepCheck_InvalidRange,
    BRepCheck_EmptyWire,
    BRepCheck_RedundantEdge,
    BRepCheck_SelfIntersectingWire,
    BRepCheck_NoSurface,
    BRepCheck_InvalidWire,
    BRepCheck_RedundantWire,
    BRepCheck_IntersectingWires,
    BRepCheck_InvalidImbricationOfWires,
    BRepCheck_EmptyShell,
    BRepCheck_RedundantFace,
    BRepCheck_InvalidImbricationOfShells,
    BRepCheck_UnorientableShape,
    BRepCheck_NotClosed,
    BRepCheck_NotConnected,
    BRepCheck_SubshapeNotInShape,
    BRepCheck_BadOrientation,
    BRepCheck_BadOrientationOfSubshape,
    BRepCheck_InvalidPolygonOnTriangulation,
    BRepCheck_InvalidToleranceValue,
    BRepCheck_EnclosedRegion,
    BRepCheck_CheckFail,
}

public enum BRepExtrema_SupportType : int
{
    /// <summary>
    /// IsVertex 0, IsOnEdge 1 and IsInFace 2 are taken purely from order. A new member belongs at
    /// the end only if the native list grows there too.
    /// </summary>
    BRepExtrema_IsVertex,
    BRepExtrema_IsOnEdge,
    BRepExtrema_IsInFace,
}
