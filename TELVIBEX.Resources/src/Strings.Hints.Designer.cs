namespace TELVIBEX.Resources.Localization {
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    public partial class Strings {
        
        public static string Attr_Cat_EndPoint {
            get {
                return ResourceManager.GetString("Attr_Cat_EndPoint", resourceCulture);
            }
        }
        
        public static string Attr_Cat_Radius {
            get {
                return ResourceManager.GetString("Attr_Cat_Radius", resourceCulture);
            }
        }
        
        public static string Attr_Cat_MidPoint {
            get {
                return ResourceManager.GetString("Attr_Cat_MidPoint", resourceCulture);
            }
        }
        
        public static string Attr_Cat_Behavior {
            get {
                return ResourceManager.GetString("Attr_Cat_Behavior", resourceCulture);
            }
        }
        
        public static string Attr_Auto {
            get {
                return ResourceManager.GetString("Attr_Auto", resourceCulture);
            }
        }
        
        public static string Attr_Blue {
            get {
                return ResourceManager.GetString("Attr_Blue", resourceCulture);
            }
        }
        
        public static string Attr_Light {
            get {
                return ResourceManager.GetString("Attr_Light", resourceCulture);
            }
        }
        
        public static string Menu_File {
            get {
                return ResourceManager.GetString("Menu_File", resourceCulture);
            }
        }
        
        public static string Menu_Edit {
            get {
                return ResourceManager.GetString("Menu_Edit", resourceCulture);
            }
        }
        
        public static string Menu_Draw {
            get {
                return ResourceManager.GetString("Menu_Draw", resourceCulture);
            }
        }
        
        public static string Menu_Modify {
            get {
                return ResourceManager.GetString("Menu_Modify", resourceCulture);
            }
        }
        
        public static string Menu_View {
            get {
                return ResourceManager.GetString("Menu_View", resourceCulture);
            }
        }
        
        public static string Menu_Window {
            get {
                return ResourceManager.GetString("Menu_Window", resourceCulture);
            }
        }
        
        public static string Menu_Laser {
            get {
                return ResourceManager.GetString("Menu_Laser", resourceCulture);
            }
        }
        
        public static string Menu_Help {
            get {
                return ResourceManager.GetString("Menu_Help", resourceCulture);
            }
        }
        
        public static string Attr_Desc_WaitTime {
            get {
                return ResourceManager.GetString("Attr_Desc_WaitTime", resourceCulture);
            }
        }
        
        public static string Attr_Desc_16BitMask {
            get {
                return ResourceManager.GetString("Attr_Desc_16BitMask", resourceCulture);
            }
        }
        
        public static string Attr_Desc_16BitExpected {
            get {
                return ResourceManager.GetString("Attr_Desc_16BitExpected", resourceCulture);
            }
        }
        
        public static string Attr_Desc_LineAngle {
            get {
                return ResourceManager.GetString("Attr_Desc_LineAngle", resourceCulture);
            }
        }
        
        public static string Attr_Desc_PointX {
            get {
                return ResourceManager.GetString("Attr_Desc_PointX", resourceCulture);
            }
        }
        
        public static string Attr_Desc_PointY {
            get {
                return ResourceManager.GetString("Attr_Desc_PointY", resourceCulture);
            }
        }
        
        public static string Attr_LabelX {
            get {
                return ResourceManager.GetString("Attr_LabelX", resourceCulture);
            }
        }
        
        public static string Attr_LabelY {
            get {
                return ResourceManager.GetString("Attr_LabelY", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Mode_Snap {
            get {
                return ResourceManager.GetString("Hint_OBB_Mode_Snap", resourceCulture);
            }
        }
        
        public static string Hint_DragInsideBBox_Move {
            get {
                return ResourceManager.GetString("Hint_DragInsideBBox_Move", resourceCulture);
            }
        }
        
        public static string Hint_DragMidpoints_Skew {
            get {
                return ResourceManager.GetString("Hint_DragMidpoints_Skew", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Scale_Green {
            get {
                return ResourceManager.GetString("Hint_AABB_Scale_Green", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Mode_Flip {
            get {
                return ResourceManager.GetString("Hint_AABB_Mode_Flip", resourceCulture);
            }
        }
        
        public static string Hint_Rotate_Black_Tilt {
            get {
                return ResourceManager.GetString("Hint_Rotate_Black_Tilt", resourceCulture);
            }
        }
        
        public static string Hint_DragCorners_Rotate15 {
            get {
                return ResourceManager.GetString("Hint_DragCorners_Rotate15", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Scale_Red {
            get {
                return ResourceManager.GetString("Hint_OBB_Scale_Red", resourceCulture);
            }
        }
        
        public static string Hint_FaceNotPlanar {
            get {
                return ResourceManager.GetString("Hint_FaceNotPlanar", resourceCulture);
            }
        }
        
        public static string Hint_Manip_Offset_Grid {
            get {
                return ResourceManager.GetString("Hint_Manip_Offset_Grid", resourceCulture);
            }
        }
        
        public static string Hint_Rotate_Full {
            get {
                return ResourceManager.GetString("Hint_Rotate_Full", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Scale_LocalAxes {
            get {
                return ResourceManager.GetString("Hint_OBB_Scale_LocalAxes", resourceCulture);
            }
        }
        
        public static string Hint_Manip_Cylinder {
            get {
                return ResourceManager.GetString("Hint_Manip_Cylinder", resourceCulture);
            }
        }
        
        public static string Hint_Rotate_Black_Skew {
            get {
                return ResourceManager.GetString("Hint_Rotate_Black_Skew", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Mode_FlipNoSwitch {
            get {
                return ResourceManager.GetString("Hint_AABB_Mode_FlipNoSwitch", resourceCulture);
            }
        }
        
        public static string Hint_SelectArcStart {
            get {
                return ResourceManager.GetString("Hint_SelectArcStart", resourceCulture);
            }
        }
        
        public static string Hint_SelectArcEnd {
            get {
                return ResourceManager.GetString("Hint_SelectArcEnd", resourceCulture);
            }
        }
        
        public static string Hint_Ctrl_AdjustDepth {
            get {
                return ResourceManager.GetString("Hint_Ctrl_AdjustDepth", resourceCulture);
            }
        }
        
        public static string Hint_Manip_Offset_Snap {
            get {
                return ResourceManager.GetString("Hint_Manip_Offset_Snap", resourceCulture);
            }
        }
        
        public static string Hint_Rotate_Black_Corners {
            get {
                return ResourceManager.GetString("Hint_Rotate_Black_Corners", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Scale_Uniform {
            get {
                return ResourceManager.GetString("Hint_AABB_Scale_Uniform", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Scale_Uniform {
            get {
                return ResourceManager.GetString("Hint_OBB_Scale_Uniform", resourceCulture);
            }
        }
        
        public static string Hint_Manip_Sphere {
            get {
                return ResourceManager.GetString("Hint_Manip_Sphere", resourceCulture);
            }
        }
        
        public static string Hint_SelectPlacement {
            get {
                return ResourceManager.GetString("Hint_SelectPlacement", resourceCulture);
            }
        }
        
        public static string Hint_SelectCurveStart {
            get {
                return ResourceManager.GetString("Hint_SelectCurveStart", resourceCulture);
            }
        }
        
        public static string Hint_SelectRadius {
            get {
                return ResourceManager.GetString("Hint_SelectRadius", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Mode_SupportsFlip {
            get {
                return ResourceManager.GetString("Hint_AABB_Mode_SupportsFlip", resourceCulture);
            }
        }
        
        public static string Hint_Manip_GapWidth {
            get {
                return ResourceManager.GetString("Hint_Manip_GapWidth", resourceCulture);
            }
        }
        
        public static string Hint_SelectArcCenter {
            get {
                return ResourceManager.GetString("Hint_SelectArcCenter", resourceCulture);
            }
        }
        
        public static string Hint_SelectBezierEnd {
            get {
                return ResourceManager.GetString("Hint_SelectBezierEnd", resourceCulture);
            }
        }
        
        public static string Hint_SelectCubicBezierEnd {
            get {
                return ResourceManager.GetString("Hint_SelectCubicBezierEnd", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipArcCenter {
            get {
                return ResourceManager.GetString("Hint_SelectEllipArcCenter", resourceCulture);
            }
        }
        
        public static string Hint_SelectDatumFace {
            get {
                return ResourceManager.GetString("Hint_SelectDatumFace", resourceCulture);
            }
        }
        
        public static string Hint_Rotate_Black_Snap {
            get {
                return ResourceManager.GetString("Hint_Rotate_Black_Snap", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Scale_AltUniform {
            get {
                return ResourceManager.GetString("Hint_AABB_Scale_AltUniform", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Scale_AltUniform {
            get {
                return ResourceManager.GetString("Hint_OBB_Scale_AltUniform", resourceCulture);
            }
        }
        
        public static string Hint_DragInsideBBox_MoveImage {
            get {
                return ResourceManager.GetString("Hint_DragInsideBBox_MoveImage", resourceCulture);
            }
        }
        
        public static string Hint_RotateImage {
            get {
                return ResourceManager.GetString("Hint_RotateImage", resourceCulture);
            }
        }
        
        public static string Hint_SkewImage {
            get {
                return ResourceManager.GetString("Hint_SkewImage", resourceCulture);
            }
        }
        
        public static string Hint_SelectSideFace {
            get {
                return ResourceManager.GetString("Hint_SelectSideFace", resourceCulture);
            }
        }
        
        public static string Hint_SelectFaceExtrude {
            get {
                return ResourceManager.GetString("Hint_SelectFaceExtrude", resourceCulture);
            }
        }
        
        public static string Hint_SelectSectionSketch {
            get {
                return ResourceManager.GetString("Hint_SelectSectionSketch", resourceCulture);
            }
        }
        
        public static string Hint_SelectRotAxis {
            get {
                return ResourceManager.GetString("Hint_SelectRotAxis", resourceCulture);
            }
        }
        
        public static string Hint_SelectRotAxisShort {
            get {
                return ResourceManager.GetString("Hint_SelectRotAxisShort", resourceCulture);
            }
        }
        
        public static string Hint_Manip_Model {
            get {
                return ResourceManager.GetString("Hint_Manip_Model", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_ChamferDist {
            get {
                return ResourceManager.GetString("Hint_Gizmo_ChamferDist", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_ChamferAngle {
            get {
                return ResourceManager.GetString("Hint_Gizmo_ChamferAngle", resourceCulture);
            }
        }
        
        public static string Hint_SelectFaceImprint {
            get {
                return ResourceManager.GetString("Hint_SelectFaceImprint", resourceCulture);
            }
        }
        
        public static string Hint_FaceNotPlanarType {
            get {
                return ResourceManager.GetString("Hint_FaceNotPlanarType", resourceCulture);
            }
        }
        
        public static string Hint_SelectFaceTaper {
            get {
                return ResourceManager.GetString("Hint_SelectFaceTaper", resourceCulture);
            }
        }
        
        public static string Hint_FaceNotPlaneCylCone {
            get {
                return ResourceManager.GetString("Hint_FaceNotPlaneCylCone", resourceCulture);
            }
        }
        
        public static string Hint_SelectBaseTaper {
            get {
                return ResourceManager.GetString("Hint_SelectBaseTaper", resourceCulture);
            }
        }
        
        public static string Hint_Ctrl_FilletRadius {
            get {
                return ResourceManager.GetString("Hint_Ctrl_FilletRadius", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_ImprintDepth {
            get {
                return ResourceManager.GetString("Hint_Gizmo_ImprintDepth", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_Distance {
            get {
                return ResourceManager.GetString("Hint_Gizmo_Distance", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_ScaleRatio {
            get {
                return ResourceManager.GetString("Hint_Gizmo_ScaleRatio", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_Angle {
            get {
                return ResourceManager.GetString("Hint_Gizmo_Angle", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_Offset {
            get {
                return ResourceManager.GetString("Hint_Gizmo_Offset", resourceCulture);
            }
        }
        
        public static string Hint_Manip_MoveCutPlane {
            get {
                return ResourceManager.GetString("Hint_Manip_MoveCutPlane", resourceCulture);
            }
        }
        
        public static string Hint_Manip_RotateCutPlane {
            get {
                return ResourceManager.GetString("Hint_Manip_RotateCutPlane", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_RadiusGrid {
            get {
                return ResourceManager.GetString("Hint_Gizmo_RadiusGrid", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_RotateAngleOrigin {
            get {
                return ResourceManager.GetString("Hint_Gizmo_RotateAngleOrigin", resourceCulture);
            }
        }
        
        public static string Hint_SelectPlaneDistribute {
            get {
                return ResourceManager.GetString("Hint_SelectPlaneDistribute", resourceCulture);
            }
        }
        
        public static string Hint_SelectPlaneOnDistribute {
            get {
                return ResourceManager.GetString("Hint_SelectPlaneOnDistribute", resourceCulture);
            }
        }
        
        public static string Hint_SelectMirrorEdge {
            get {
                return ResourceManager.GetString("Hint_SelectMirrorEdge", resourceCulture);
            }
        }
        
        public static string Hint_SelectMirrorPlane {
            get {
                return ResourceManager.GetString("Hint_SelectMirrorPlane", resourceCulture);
            }
        }
        
        public static string Hint_Gizmo_DistTwoDir {
            get {
                return ResourceManager.GetString("Hint_Gizmo_DistTwoDir", resourceCulture);
            }
        }
        
        public static string Hint_Manip_MirrorOffset {
            get {
                return ResourceManager.GetString("Hint_Manip_MirrorOffset", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Mode_UniformSwitch {
            get {
                return ResourceManager.GetString("Hint_AABB_Mode_UniformSwitch", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Mode_FlipShift {
            get {
                return ResourceManager.GetString("Hint_AABB_Mode_FlipShift", resourceCulture);
            }
        }
        
        public static string Hint_Manip_Box {
            get {
                return ResourceManager.GetString("Hint_Manip_Box", resourceCulture);
            }
        }
        
        public static string Hint_ArcCenter {
            get {
                return ResourceManager.GetString("Hint_ArcCenter", resourceCulture);
            }
        }
        
        public static string Hint_DragRadiusDir {
            get {
                return ResourceManager.GetString("Hint_DragRadiusDir", resourceCulture);
            }
        }
        
        public static string Hint_DragDefineArc {
            get {
                return ResourceManager.GetString("Hint_DragDefineArc", resourceCulture);
            }
        }
        
        public static string Hint_ArcCreated {
            get {
                return ResourceManager.GetString("Hint_ArcCreated", resourceCulture);
            }
        }
        
        public static string Hint_ClickPlaceArcText {
            get {
                return ResourceManager.GetString("Hint_ClickPlaceArcText", resourceCulture);
            }
        }
        
        public static string Hint_SelectCtrlPoint {
            get {
                return ResourceManager.GetString("Hint_SelectCtrlPoint", resourceCulture);
            }
        }
        
        public static string Hint_SelectEndSegment {
            get {
                return ResourceManager.GetString("Hint_SelectEndSegment", resourceCulture);
            }
        }
        
        public static string Hint_SelectFirstCtrl {
            get {
                return ResourceManager.GetString("Hint_SelectFirstCtrl", resourceCulture);
            }
        }
        
        public static string Hint_SelectSecondCtrl {
            get {
                return ResourceManager.GetString("Hint_SelectSecondCtrl", resourceCulture);
            }
        }
        
        public static string Hint_SelectEndCurve {
            get {
                return ResourceManager.GetString("Hint_SelectEndCurve", resourceCulture);
            }
        }
        
        public static string Hint_SelectBowlBottom {
            get {
                return ResourceManager.GetString("Hint_SelectBowlBottom", resourceCulture);
            }
        }
        
        public static string Hint_SelectOuterRadius {
            get {
                return ResourceManager.GetString("Hint_SelectOuterRadius", resourceCulture);
            }
        }
        
        public static string Hint_DefineBowlThickness {
            get {
                return ResourceManager.GetString("Hint_DefineBowlThickness", resourceCulture);
            }
        }
        
        public static string Hint_SelectVertex {
            get {
                return ResourceManager.GetString("Hint_SelectVertex", resourceCulture);
            }
        }
        
        public static string Hint_SelectOppositeCorner {
            get {
                return ResourceManager.GetString("Hint_SelectOppositeCorner", resourceCulture);
            }
        }
        
        public static string Hint_ClickStart {
            get {
                return ResourceManager.GetString("Hint_ClickStart", resourceCulture);
            }
        }
        
        public static string Hint_ClickSecondChord {
            get {
                return ResourceManager.GetString("Hint_ClickSecondChord", resourceCulture);
            }
        }
        
        public static string Hint_ClickThirdArc {
            get {
                return ResourceManager.GetString("Hint_ClickThirdArc", resourceCulture);
            }
        }
        
        public static string Hint_ClickMoreTangentArcs {
            get {
                return ResourceManager.GetString("Hint_ClickMoreTangentArcs", resourceCulture);
            }
        }
        
        public static string Hint_SelectConeBaseCenter {
            get {
                return ResourceManager.GetString("Hint_SelectConeBaseCenter", resourceCulture);
            }
        }
        
        public static string Hint_SetBaseRadius {
            get {
                return ResourceManager.GetString("Hint_SetBaseRadius", resourceCulture);
            }
        }
        
        public static string Hint_SetConeHeight {
            get {
                return ResourceManager.GetString("Hint_SetConeHeight", resourceCulture);
            }
        }
        
        public static string Hint_SelectCornerPoint {
            get {
                return ResourceManager.GetString("Hint_SelectCornerPoint", resourceCulture);
            }
        }
        
        public static string Hint_SelectHeight {
            get {
                return ResourceManager.GetString("Hint_SelectHeight", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipseCenter {
            get {
                return ResourceManager.GetString("Hint_SelectEllipseCenter", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipseFirst {
            get {
                return ResourceManager.GetString("Hint_SelectEllipseFirst", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipseSecond {
            get {
                return ResourceManager.GetString("Hint_SelectEllipseSecond", resourceCulture);
            }
        }
        
        public static string Hint_SelectCircleRadius {
            get {
                return ResourceManager.GetString("Hint_SelectCircleRadius", resourceCulture);
            }
        }
        
        public static string Hint_SelectArcP1 {
            get {
                return ResourceManager.GetString("Hint_SelectArcP1", resourceCulture);
            }
        }
        
        public static string Hint_SelectArcP2 {
            get {
                return ResourceManager.GetString("Hint_SelectArcP2", resourceCulture);
            }
        }
        
        public static string Hint_SetArcAngle {
            get {
                return ResourceManager.GetString("Hint_SetArcAngle", resourceCulture);
            }
        }
        
        public static string Hint_SelectNextTangent {
            get {
                return ResourceManager.GetString("Hint_SelectNextTangent", resourceCulture);
            }
        }
        
        public static string Hint_HoldDragCurve {
            get {
                return ResourceManager.GetString("Hint_HoldDragCurve", resourceCulture);
            }
        }
        
        public static string Hint_SelectBottomSize {
            get {
                return ResourceManager.GetString("Hint_SelectBottomSize", resourceCulture);
            }
        }
        
        public static string Hint_SelectTopSize {
            get {
                return ResourceManager.GetString("Hint_SelectTopSize", resourceCulture);
            }
        }
        
        public static string Hint_SelectHeightShort {
            get {
                return ResourceManager.GetString("Hint_SelectHeightShort", resourceCulture);
            }
        }
        
        public static string Hint_SelectHalfPipeCenter {
            get {
                return ResourceManager.GetString("Hint_SelectHalfPipeCenter", resourceCulture);
            }
        }
        
        public static string Hint_SetHalfPipeRadius {
            get {
                return ResourceManager.GetString("Hint_SetHalfPipeRadius", resourceCulture);
            }
        }
        
        public static string Hint_SetHalfPipeLength {
            get {
                return ResourceManager.GetString("Hint_SetHalfPipeLength", resourceCulture);
            }
        }
        
        public static string Hint_SelectShapeForText {
            get {
                return ResourceManager.GetString("Hint_SelectShapeForText", resourceCulture);
            }
        }
        
        public static string Hint_SelectPointLoc {
            get {
                return ResourceManager.GetString("Hint_SelectPointLoc", resourceCulture);
            }
        }
        
        public static string Hint_SelectCenterPoint {
            get {
                return ResourceManager.GetString("Hint_SelectCenterPoint", resourceCulture);
            }
        }
        
        public static string Hint_SelectPolygonFirst {
            get {
                return ResourceManager.GetString("Hint_SelectPolygonFirst", resourceCulture);
            }
        }
        
        public static string Hint_DragSizePolygon {
            get {
                return ResourceManager.GetString("Hint_DragSizePolygon", resourceCulture);
            }
        }
        
        public static string Hint_ClickAddVertices {
            get {
                return ResourceManager.GetString("Hint_ClickAddVertices", resourceCulture);
            }
        }
        
        public static string Hint_SelectRectFirstCorner {
            get {
                return ResourceManager.GetString("Hint_SelectRectFirstCorner", resourceCulture);
            }
        }
        
        public static string Hint_SelectRectSecondCorner {
            get {
                return ResourceManager.GetString("Hint_SelectRectSecondCorner", resourceCulture);
            }
        }
        
        public static string Hint_SelectSphereCenter {
            get {
                return ResourceManager.GetString("Hint_SelectSphereCenter", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipseOrSpiral {
            get {
                return ResourceManager.GetString("Hint_SelectEllipseOrSpiral", resourceCulture);
            }
        }
        
        public static string Hint_ClickPlaceText {
            get {
                return ResourceManager.GetString("Hint_ClickPlaceText", resourceCulture);
            }
        }
        
        public static string Hint_NodeEditMode {
            get {
                return ResourceManager.GetString("Hint_NodeEditMode", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Mode_Basic {
            get {
                return ResourceManager.GetString("Hint_AABB_Mode_Basic", resourceCulture);
            }
        }
        
        public static string Hint_SkewRadius {
            get {
                return ResourceManager.GetString("Hint_SkewRadius", resourceCulture);
            }
        }
        
        public static string Hint_Rotate_BasicCorners {
            get {
                return ResourceManager.GetString("Hint_Rotate_BasicCorners", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Scale_Basic {
            get {
                return ResourceManager.GetString("Hint_AABB_Scale_Basic", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Scale_LocalSkew {
            get {
                return ResourceManager.GetString("Hint_OBB_Scale_LocalSkew", resourceCulture);
            }
        }
        
        public static string Hint_DragMoveSimple {
            get {
                return ResourceManager.GetString("Hint_DragMoveSimple", resourceCulture);
            }
        }
        
        public static string Hint_Manip_ConeFrustum {
            get {
                return ResourceManager.GetString("Hint_Manip_ConeFrustum", resourceCulture);
            }
        }
        
        public static string Hint_Manip_ScaleCenter {
            get {
                return ResourceManager.GetString("Hint_Manip_ScaleCenter", resourceCulture);
            }
        }
        
        public static string Hint_PolygonNodeEdit {
            get {
                return ResourceManager.GetString("Hint_PolygonNodeEdit", resourceCulture);
            }
        }
        
        public static string Hint_RectangleNodeEdit {
            get {
                return ResourceManager.GetString("Hint_RectangleNodeEdit", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Scale_FlipSwitch {
            get {
                return ResourceManager.GetString("Hint_AABB_Scale_FlipSwitch", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Scale_Flip {
            get {
                return ResourceManager.GetString("Hint_OBB_Scale_Flip", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Mode_OverFlip {
            get {
                return ResourceManager.GetString("Hint_OBB_Mode_OverFlip", resourceCulture);
            }
        }
        
        public static string Hint_Rotate_BasicSkew {
            get {
                return ResourceManager.GetString("Hint_Rotate_BasicSkew", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Scale_FlipShift2 {
            get {
                return ResourceManager.GetString("Hint_AABB_Scale_FlipShift2", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Scale_Shift {
            get {
                return ResourceManager.GetString("Hint_OBB_Scale_Shift", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Mode_FlipBasic {
            get {
                return ResourceManager.GetString("Hint_AABB_Mode_FlipBasic", resourceCulture);
            }
        }
        
        public static string Hint_DragInsideBBox_MoveSpiral {
            get {
                return ResourceManager.GetString("Hint_DragInsideBBox_MoveSpiral", resourceCulture);
            }
        }
        
        public static string Hint_SkewSpiral {
            get {
                return ResourceManager.GetString("Hint_SkewSpiral", resourceCulture);
            }
        }
        
        public static string Hint_OBB_Mode_Basic {
            get {
                return ResourceManager.GetString("Hint_OBB_Mode_Basic", resourceCulture);
            }
        }
        
        public static string Hint_SelectBendFace {
            get {
                return ResourceManager.GetString("Hint_SelectBendFace", resourceCulture);
            }
        }
        
        public static string Hint_SelectUnfoldFace {
            get {
                return ResourceManager.GetString("Hint_SelectUnfoldFace", resourceCulture);
            }
        }
        
        public static string Hint_Manip_Length {
            get {
                return ResourceManager.GetString("Hint_Manip_Length", resourceCulture);
            }
        }
        
        public static string Hint_Manip_Radius {
            get {
                return ResourceManager.GetString("Hint_Manip_Radius", resourceCulture);
            }
        }
        
        public static string Hint_SelectFaceForSketch {
            get {
                return ResourceManager.GetString("Hint_SelectFaceForSketch", resourceCulture);
            }
        }
        
        public static string Hint_SelectWorkspaceCenter {
            get {
                return ResourceManager.GetString("Hint_SelectWorkspaceCenter", resourceCulture);
            }
        }
        
        public static string Hint_SelectArcPoint {
            get {
                return ResourceManager.GetString("Hint_SelectArcPoint", resourceCulture);
            }
        }
        
        public static string Hint_SelectBezierStart {
            get {
                return ResourceManager.GetString("Hint_SelectBezierStart", resourceCulture);
            }
        }
        
        public static string Hint_SelectBezierCtrl {
            get {
                return ResourceManager.GetString("Hint_SelectBezierCtrl", resourceCulture);
            }
        }
        
        public static string Hint_SelectCubicBezierStart {
            get {
                return ResourceManager.GetString("Hint_SelectCubicBezierStart", resourceCulture);
            }
        }
        
        public static string Hint_SelectCubicBezier2Ctrl {
            get {
                return ResourceManager.GetString("Hint_SelectCubicBezier2Ctrl", resourceCulture);
            }
        }
        
        public static string Hint_SelectCubicBezier1Ctrl {
            get {
                return ResourceManager.GetString("Hint_SelectCubicBezier1Ctrl", resourceCulture);
            }
        }
        
        public static string Hint_SelectCircleCenter {
            get {
                return ResourceManager.GetString("Hint_SelectCircleCenter", resourceCulture);
            }
        }
        
        public static string Hint_SelectAnyCirclePoint {
            get {
                return ResourceManager.GetString("Hint_SelectAnyCirclePoint", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipseCtr {
            get {
                return ResourceManager.GetString("Hint_SelectEllipseCtr", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipseFirstPt {
            get {
                return ResourceManager.GetString("Hint_SelectEllipseFirstPt", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipseSecondPt {
            get {
                return ResourceManager.GetString("Hint_SelectEllipseSecondPt", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipArcStart {
            get {
                return ResourceManager.GetString("Hint_SelectEllipArcStart", resourceCulture);
            }
        }
        
        public static string Hint_SelectEllipArcEnd {
            get {
                return ResourceManager.GetString("Hint_SelectEllipArcEnd", resourceCulture);
            }
        }
        
        public static string Hint_SelectLineStart {
            get {
                return ResourceManager.GetString("Hint_SelectLineStart", resourceCulture);
            }
        }
        
        public static string Hint_SelectLineEnd {
            get {
                return ResourceManager.GetString("Hint_SelectLineEnd", resourceCulture);
            }
        }
        
        public static string Hint_SelectRectFirstU {
            get {
                return ResourceManager.GetString("Hint_SelectRectFirstU", resourceCulture);
            }
        }
        
        public static string Hint_SelectRectSecondU {
            get {
                return ResourceManager.GetString("Hint_SelectRectSecondU", resourceCulture);
            }
        }
        
        public static string Hint_AdjustSlicePlane {
            get {
                return ResourceManager.GetString("Hint_AdjustSlicePlane", resourceCulture);
            }
        }
        
        public static string Hint_SelectAlignComp {
            get {
                return ResourceManager.GetString("Hint_SelectAlignComp", resourceCulture);
            }
        }
        
        public static string Hint_LockModelMode {
            get {
                return ResourceManager.GetString("Hint_LockModelMode", resourceCulture);
            }
        }
        
        public static string Hint_Manip_MoveBodyT {
            get {
                return ResourceManager.GetString("Hint_Manip_MoveBodyT", resourceCulture);
            }
        }
        
        public static string Hint_Manip_RotateBodyT {
            get {
                return ResourceManager.GetString("Hint_Manip_RotateBodyT", resourceCulture);
            }
        }
        
        public static string Hint_SelectFrustumCenter {
            get {
                return ResourceManager.GetString("Hint_SelectFrustumCenter", resourceCulture);
            }
        }
        
        public static string Hint_DragLineSegments {
            get {
                return ResourceManager.GetString("Hint_DragLineSegments", resourceCulture);
            }
        }
        
        public static string Hint_SelectFrustumCenter2 {
            get {
                return ResourceManager.GetString("Hint_SelectFrustumCenter2", resourceCulture);
            }
        }
        
        public static string Hint_ClickPlaceTextOrHeight {
            get {
                return ResourceManager.GetString("Hint_ClickPlaceTextOrHeight", resourceCulture);
            }
        }
        
        public static string Hint_ClickPlaceTextOrCurve {
            get {
                return ResourceManager.GetString("Hint_ClickPlaceTextOrCurve", resourceCulture);
            }
        }
        
        public static string Hint_ClickCurveForPathText {
            get {
                return ResourceManager.GetString("Hint_ClickCurveForPathText", resourceCulture);
            }
        }
        
        public static string Hint_AABB_Old {
            get {
                return ResourceManager.GetString("Hint_AABB_Old", resourceCulture);
            }
        }
        
        public static string Hint_Manip_Scale {
            get {
                return ResourceManager.GetString("Hint_Manip_Scale", resourceCulture);
            }
        }
        
        public static string Hint_ClickSketchPlace {
            get {
                return ResourceManager.GetString("Hint_ClickSketchPlace", resourceCulture);
            }
        }
        
        public static string CfgParam_Title {
            get {
                return ResourceManager.GetString("CfgParam_Title", resourceCulture);
            }
        }
    }
}
