namespace TELVIBEX.Resources.Localization {
    public partial class Strings {
        
        public static string SMDlg_Size {
            get {
                return ResourceManager.GetString("SMDlg_Size", resourceCulture);
            }
        }

        public static string SMDlg_TtTopFace {
            get {
                return ResourceManager.GetString("SMDlg_TtTopFace", resourceCulture);
            }
        }
        
        public static string SMDlg_TtFrontFace {
            get {
                return ResourceManager.GetString("SMDlg_TtFrontFace", resourceCulture);
            }
        }
        
        public static string SMDlg_TtLeftFace {
            get {
                return ResourceManager.GetString("SMDlg_TtLeftFace", resourceCulture);
            }
        }
        
        public static string SMDlg_TtBottomFace {
            get {
                return ResourceManager.GetString("SMDlg_TtBottomFace", resourceCulture);
            }
        }
        
        public static string SMDlg_TtBackFace {
            get {
                return ResourceManager.GetString("SMDlg_TtBackFace", resourceCulture);
            }
        }
        
        public static string SMDlg_TtRightFace {
            get {
                return ResourceManager.GetString("SMDlg_TtRightFace", resourceCulture);
            }
        }
        
        public static string Dlg_Confirm {
            get {
                return ResourceManager.GetString("Dlg_Confirm", resourceCulture);
            }
        }

        public static string Dlg_Export {
            get {
                return ResourceManager.GetString("Dlg_Export", resourceCulture);
            }
        }
        
        public static string HlrDlg_Title {
            get {
                return ResourceManager.GetString("HlrDlg_Title", resourceCulture);
            }
        }
        
        public static string HlrDlg_EdgeTypes {
            get {
                return ResourceManager.GetString("HlrDlg_EdgeTypes", resourceCulture);
            }
        }
        
        public static string HlrDlg_Outline {
            get {
                return ResourceManager.GetString("HlrDlg_Outline", resourceCulture);
            }
        }
        
        public static string HlrDlg_Smooth {
            get {
                return ResourceManager.GetString("HlrDlg_Smooth", resourceCulture);
            }
        }
        
        public static string HlrDlg_Sewn {
            get {
                return ResourceManager.GetString("HlrDlg_Sewn", resourceCulture);
            }
        }
        
        public static string HlrDlg_VisibleEdge {
            get {
                return ResourceManager.GetString("HlrDlg_VisibleEdge", resourceCulture);
            }
        }
        
        public static string HlrDlg_HiddenEdge {
            get {
                return ResourceManager.GetString("HlrDlg_HiddenEdge", resourceCulture);
            }
        }
        
        public static string HlrDlg_Triangulate {
            get {
                return ResourceManager.GetString("HlrDlg_Triangulate", resourceCulture);
            }
        }
        
        public static string HlrDlg_OnlySelected {
            get {
                return ResourceManager.GetString("HlrDlg_OnlySelected", resourceCulture);
            }
        }
        
        public static string BgcDlg_Title {
            get {
                return ResourceManager.GetString("BgcDlg_Title", resourceCulture);
            }
        }
        
        public static string BgcDlg_Enable {
            get {
                return ResourceManager.GetString("BgcDlg_Enable", resourceCulture);
            }
        }

        public static string BgcDlg_ImagePath {
            get {
                return ResourceManager.GetString("BgcDlg_ImagePath", resourceCulture);
            }
        }

        public static string BgcDlg_Width {
            get {
                return ResourceManager.GetString("BgcDlg_Width", resourceCulture);
            }
        }
        
        public static string BgcDlg_Height {
            get {
                return ResourceManager.GetString("BgcDlg_Height", resourceCulture);
            }
        }
        
        public static string BgcDlg_OffsetX {
            get {
                return ResourceManager.GetString("BgcDlg_OffsetX", resourceCulture);
            }
        }
        
        public static string BgcDlg_OffsetY {
            get {
                return ResourceManager.GetString("BgcDlg_OffsetY", resourceCulture);
            }
        }
        
        public static string BgcDlg_Angle {
            get {
                return ResourceManager.GetString("BgcDlg_Angle", resourceCulture);
            }
        }
        
        public static string PrefDlg_Title {
            get {
                return ResourceManager.GetString("PrefDlg_Title", resourceCulture);
            }
        }
        
        public static string PrefDlg_Restart {
            get {
                return ResourceManager.GetString("PrefDlg_Restart", resourceCulture);
            }
        }
        
        public static string PrefDlg_NeedsRestart {
            get {
                return ResourceManager.GetString("PrefDlg_NeedsRestart", resourceCulture);
            }
        }
        
        public static string PrefDlg_RestoreDefault {
            get {
                return ResourceManager.GetString("PrefDlg_RestoreDefault", resourceCulture);
            }
        }
        
        public static string PrefDlg_ReadOnly {
            get {
                return ResourceManager.GetString("PrefDlg_ReadOnly", resourceCulture);
            }
        }
        
        public static string ScsDlg_Title {
            get {
                return ResourceManager.GetString("ScsDlg_Title", resourceCulture);
            }
        }
        
        public static string AtDlg_Title {
            get {
                return ResourceManager.GetString("AtDlg_Title", resourceCulture);
            }
        }
        
        public static string AtDlg_GroupObjMgr {
            get {
                return ResourceManager.GetString("AtDlg_GroupObjMgr", resourceCulture);
            }
        }
        
        public static string AtDlg_Rename {
            get {
                return ResourceManager.GetString("AtDlg_Rename", resourceCulture);
            }
        }
        
        public static string AtDlg_DoRename {
            get {
                return ResourceManager.GetString("AtDlg_DoRename", resourceCulture);
            }
        }
        
        public static string AtDlg_Object {
            get {
                return ResourceManager.GetString("AtDlg_Object", resourceCulture);
            }
        }
        
        public static string AtDlg_Add {
            get {
                return ResourceManager.GetString("AtDlg_Add", resourceCulture);
            }
        }
        
        public static string AtDlg_TtAdd {
            get {
                return ResourceManager.GetString("AtDlg_TtAdd", resourceCulture);
            }
        }
        
        public static string AtDlg_Delete {
            get {
                return ResourceManager.GetString("AtDlg_Delete", resourceCulture);
            }
        }
        
        public static string AtDlg_TtDelete {
            get {
                return ResourceManager.GetString("AtDlg_TtDelete", resourceCulture);
            }
        }
        
        public static string AtDlg_GroupMultiSelect {
            get {
                return ResourceManager.GetString("AtDlg_GroupMultiSelect", resourceCulture);
            }
        }
        
        public static string AtDlg_Append {
            get {
                return ResourceManager.GetString("AtDlg_Append", resourceCulture);
            }
        }
        
        public static string AtDlg_AddToList {
            get {
                return ResourceManager.GetString("AtDlg_AddToList", resourceCulture);
            }
        }

        public static string AtDlg_Selected {
            get {
                return ResourceManager.GetString("AtDlg_Selected", resourceCulture);
            }
        }
        
        public static string AtDlg_MoveUp {
            get {
                return ResourceManager.GetString("AtDlg_MoveUp", resourceCulture);
            }
        }
        
        public static string AtDlg_MoveDown {
            get {
                return ResourceManager.GetString("AtDlg_MoveDown", resourceCulture);
            }
        }
        
        public static string AtDlg_Remove {
            get {
                return ResourceManager.GetString("AtDlg_Remove", resourceCulture);
            }
        }
        
        public static string AtDlg_GroupBaseConfig {
            get {
                return ResourceManager.GetString("AtDlg_GroupBaseConfig", resourceCulture);
            }
        }
        
        public static string AtDlg_Type {
            get {
                return ResourceManager.GetString("AtDlg_Type", resourceCulture);
            }
        }
        
        public static string AtDlg_Prefix {
            get {
                return ResourceManager.GetString("AtDlg_Prefix", resourceCulture);
            }
        }
        
        public static string AtDlg_Suffix {
            get {
                return ResourceManager.GetString("AtDlg_Suffix", resourceCulture);
            }
        }
        
        public static string AtDlg_GroupParameters {
            get {
                return ResourceManager.GetString("AtDlg_GroupParameters", resourceCulture);
            }
        }
        
        public static string AtDlg_Style {
            get {
                return ResourceManager.GetString("AtDlg_Style", resourceCulture);
            }
        }
        
        public static string AtDlg_Custom {
            get {
                return ResourceManager.GetString("AtDlg_Custom", resourceCulture);
            }
        }
        
        public static string AtDlg_FormatHint {
            get {
                return ResourceManager.GetString("AtDlg_FormatHint", resourceCulture);
            }
        }
        
        public static string AtDlg_StartValue {
            get {
                return ResourceManager.GetString("AtDlg_StartValue", resourceCulture);
            }
        }
        
        public static string AtDlg_StepValue {
            get {
                return ResourceManager.GetString("AtDlg_StepValue", resourceCulture);
            }
        }
        
        public static string AtDlg_EndValue {
            get {
                return ResourceManager.GetString("AtDlg_EndValue", resourceCulture);
            }
        }
        
        public static string AtDlg_Repeat {
            get {
                return ResourceManager.GetString("AtDlg_Repeat", resourceCulture);
            }
        }
        
        public static string AtDlg_Digits {
            get {
                return ResourceManager.GetString("AtDlg_Digits", resourceCulture);
            }
        }
        
        public static string AtDlg_PadChar {
            get {
                return ResourceManager.GetString("AtDlg_PadChar", resourceCulture);
            }
        }
        
        public static string AtDlg_Base {
            get {
                return ResourceManager.GetString("AtDlg_Base", resourceCulture);
            }
        }
        
        public static string AtDlg_CarryValue {
            get {
                return ResourceManager.GetString("AtDlg_CarryValue", resourceCulture);
            }
        }
        
        public static string AtDlg_CurrentValue {
            get {
                return ResourceManager.GetString("AtDlg_CurrentValue", resourceCulture);
            }
        }
        
        public static string AtDlg_TestIncrement {
            get {
                return ResourceManager.GetString("AtDlg_TestIncrement", resourceCulture);
            }
        }
        
        public static string AtDlg_Filter {
            get {
                return ResourceManager.GetString("AtDlg_Filter", resourceCulture);
            }
        }
        
        public static string AtDlg_ConfigFilters {
            get {
                return ResourceManager.GetString("AtDlg_ConfigFilters", resourceCulture);
            }
        }
        
        public static string AtDlg_Reset {
            get {
                return ResourceManager.GetString("AtDlg_Reset", resourceCulture);
            }
        }
        
        public static string AtDlg_AtTime {
            get {
                return ResourceManager.GetString("AtDlg_AtTime", resourceCulture);
            }
        }
        
        public static string AtDlg_ConfigShifts {
            get {
                return ResourceManager.GetString("AtDlg_ConfigShifts", resourceCulture);
            }
        }
        
        public static string AtDlg_AutoLoop {
            get {
                return ResourceManager.GetString("AtDlg_AutoLoop", resourceCulture);
            }
        }
        
        public static string AtDlg_File {
            get {
                return ResourceManager.GetString("AtDlg_File", resourceCulture);
            }
        }
        
        public static string AtDlg_StartLine {
            get {
                return ResourceManager.GetString("AtDlg_StartLine", resourceCulture);
            }
        }
        
        public static string AtDlg_SkipEmpty {
            get {
                return ResourceManager.GetString("AtDlg_SkipEmpty", resourceCulture);
            }
        }
        
        public static string AtDlg_Hint {
            get {
                return ResourceManager.GetString("AtDlg_Hint", resourceCulture);
            }
        }
        
        public static string AtDlg_Mode {
            get {
                return ResourceManager.GetString("AtDlg_Mode", resourceCulture);
            }
        }
        
        public static string AtDlg_FixedCount {
            get {
                return ResourceManager.GetString("AtDlg_FixedCount", resourceCulture);
            }
        }
        
        public static string AtDlg_Start {
            get {
                return ResourceManager.GetString("AtDlg_Start", resourceCulture);
            }
        }
        
        public static string AtDlg_Length {
            get {
                return ResourceManager.GetString("AtDlg_Length", resourceCulture);
            }
        }
        
        public static string AtDlg_CheckCount {
            get {
                return ResourceManager.GetString("AtDlg_CheckCount", resourceCulture);
            }
        }
        
        public static string AtDlg_TestInput {
            get {
                return ResourceManager.GetString("AtDlg_TestInput", resourceCulture);
            }
        }
        
        public static string AtDlg_Worksheet {
            get {
                return ResourceManager.GetString("AtDlg_Worksheet", resourceCulture);
            }
        }
        
        public static string AtDlg_SelectField {
            get {
                return ResourceManager.GetString("AtDlg_SelectField", resourceCulture);
            }
        }
        
        public static string AtDlg_FirstRowHeader {
            get {
                return ResourceManager.GetString("AtDlg_FirstRowHeader", resourceCulture);
            }
        }
        
        public static string AtDlg_Preview {
            get {
                return ResourceManager.GetString("AtDlg_Preview", resourceCulture);
            }
        }
        
        public static string AtFilDlg_Title {
            get {
                return ResourceManager.GetString("AtFilDlg_Title", resourceCulture);
            }
        }
        
        public static string AtFilDlg_RuleList {
            get {
                return ResourceManager.GetString("AtFilDlg_RuleList", resourceCulture);
            }
        }
        
        public static string AtFilDlg_Add {
            get {
                return ResourceManager.GetString("AtFilDlg_Add", resourceCulture);
            }
        }
        
        public static string AtFilDlg_Delete {
            get {
                return ResourceManager.GetString("AtFilDlg_Delete", resourceCulture);
            }
        }
        
        public static string AtShiftDlg_Title {
            get {
                return ResourceManager.GetString("AtShiftDlg_Title", resourceCulture);
            }
        }
        
        public static string AtShiftDlg_Enable {
            get {
                return ResourceManager.GetString("AtShiftDlg_Enable", resourceCulture);
            }
        }
        
        public static string AtShiftDlg_HideSerial {
            get {
                return ResourceManager.GetString("AtShiftDlg_HideSerial", resourceCulture);
            }
        }
        
        public static string AtShiftDlg_Count {
            get {
                return ResourceManager.GetString("AtShiftDlg_Count", resourceCulture);
            }
        }
        
        public static string AtShiftDlg_Shift {
            get {
                return ResourceManager.GetString("AtShiftDlg_Shift", resourceCulture);
            }
        }
        
        public static string AtShiftDlg_Code {
            get {
                return ResourceManager.GetString("AtShiftDlg_Code", resourceCulture);
            }
        }
        
        public static string AtShiftDlg_Hour {
            get {
                return ResourceManager.GetString("AtShiftDlg_Hour", resourceCulture);
            }
        }
        
        public static string AtShiftDlg_Minute {
            get {
                return ResourceManager.GetString("AtShiftDlg_Minute", resourceCulture);
            }
        }
        
        public static string Prop_Length {
            get {
                return ResourceManager.GetString("Prop_Length", resourceCulture);
            }
        }
        
        public static string Prop_Width {
            get {
                return ResourceManager.GetString("Prop_Width", resourceCulture);
            }
        }
        
        public static string Prop_Height {
            get {
                return ResourceManager.GetString("Prop_Height", resourceCulture);
            }
        }
        
        public static string Prop_Radius {
            get {
                return ResourceManager.GetString("Prop_Radius", resourceCulture);
            }
        }
        
        public static string Prop_Segments {
            get {
                return ResourceManager.GetString("Prop_Segments", resourceCulture);
            }
        }
        
        public static string Prop_RangeLatitude {
            get {
                return ResourceManager.GetString("Prop_RangeLatitude", resourceCulture);
            }
        }
        
        public static string Prop_CenterX {
            get {
                return ResourceManager.GetString("Prop_CenterX", resourceCulture);
            }
        }
        
        public static string Prop_CenterY {
            get {
                return ResourceManager.GetString("Prop_CenterY", resourceCulture);
            }
        }
        
        public static string Prop_WallThickness {
            get {
                return ResourceManager.GetString("Prop_WallThickness", resourceCulture);
            }
        }
        
        public static string Prop_Angle {
            get {
                return ResourceManager.GetString("Prop_Angle", resourceCulture);
            }
        }
        
        public static string Prop_TopAngle {
            get {
                return ResourceManager.GetString("Prop_TopAngle", resourceCulture);
            }
        }
        
        public static string Prim_Box {
            get {
                return ResourceManager.GetString("Prim_Box", resourceCulture);
            }
        }
        
        public static string Prim_Sphere {
            get {
                return ResourceManager.GetString("Prim_Sphere", resourceCulture);
            }
        }
        
        public static string Prim_Cylinder {
            get {
                return ResourceManager.GetString("Prim_Cylinder", resourceCulture);
            }
        }
        
        public static string Prim_Cone {
            get {
                return ResourceManager.GetString("Prim_Cone", resourceCulture);
            }
        }
        
        public static string Prim_Bowl {
            get {
                return ResourceManager.GetString("Prim_Bowl", resourceCulture);
            }
        }
        
        public static string Prim_Rectangle {
            get {
                return ResourceManager.GetString("Prim_Rectangle", resourceCulture);
            }
        }
        
        public static string Rect_AllSameRadius {
            get {
                return ResourceManager.GetString("Rect_AllSameRadius", resourceCulture);
            }
        }
        
        public static string Rect_RadiusRatio {
            get {
                return ResourceManager.GetString("Rect_RadiusRatio", resourceCulture);
            }
        }
        
        public static string Rect_TopLeft {
            get {
                return ResourceManager.GetString("Rect_TopLeft", resourceCulture);
            }
        }
        
        public static string Rect_TopRight {
            get {
                return ResourceManager.GetString("Rect_TopRight", resourceCulture);
            }
        }
        
        public static string Rect_BottomLeft {
            get {
                return ResourceManager.GetString("Rect_BottomLeft", resourceCulture);
            }
        }
        
        public static string Rect_BottomRight {
            get {
                return ResourceManager.GetString("Rect_BottomRight", resourceCulture);
            }
        }
        
        public static string Prop_Position {
            get {
                return ResourceManager.GetString("Prop_Position", resourceCulture);
            }
        }
        
        public static string Prop_StartPoint {
            get {
                return ResourceManager.GetString("Prop_StartPoint", resourceCulture);
            }
        }
        
        public static string Prop_EndPoint {
            get {
                return ResourceManager.GetString("Prop_EndPoint", resourceCulture);
            }
        }
        
        public static string Prop_ControlPoint {
            get {
                return ResourceManager.GetString("Prop_ControlPoint", resourceCulture);
            }
        }
        
        public static string Prop_ControlPoint1 {
            get {
                return ResourceManager.GetString("Prop_ControlPoint1", resourceCulture);
            }
        }
        
        public static string Prop_ControlPoint2 {
            get {
                return ResourceManager.GetString("Prop_ControlPoint2", resourceCulture);
            }
        }
        
        public static string Prop_TtX {
            get {
                return ResourceManager.GetString("Prop_TtX", resourceCulture);
            }
        }
        
        public static string Prop_TtY {
            get {
                return ResourceManager.GetString("Prop_TtY", resourceCulture);
            }
        }
        
        public static string Prop_DataSize {
            get {
                return ResourceManager.GetString("Prop_DataSize", resourceCulture);
            }
        }
        
        public static string Prop_NoParameters {
            get {
                return ResourceManager.GetString("Prop_NoParameters", resourceCulture);
            }
        }
        
        public static string Prop_Apply {
            get {
                return ResourceManager.GetString("Prop_Apply", resourceCulture);
            }
        }
        
        public static string Prop_Sides {
            get {
                return ResourceManager.GetString("Prop_Sides", resourceCulture);
            }
        }
        
        public static string Prop_TopEdge {
            get {
                return ResourceManager.GetString("Prop_TopEdge", resourceCulture);
            }
        }
        
        public static string Prop_BottomEdge {
            get {
                return ResourceManager.GetString("Prop_BottomEdge", resourceCulture);
            }
        }
        
        public static string Prop_TopRadius {
            get {
                return ResourceManager.GetString("Prop_TopRadius", resourceCulture);
            }
        }
        
        public static string Prop_BottomRadius {
            get {
                return ResourceManager.GetString("Prop_BottomRadius", resourceCulture);
            }
        }
        
        public static string Prop_StartAngle {
            get {
                return ResourceManager.GetString("Prop_StartAngle", resourceCulture);
            }
        }
        
        public static string Prop_EndAngle {
            get {
                return ResourceManager.GetString("Prop_EndAngle", resourceCulture);
            }
        }
        
        public static string Prim_Mesh {
            get {
                return ResourceManager.GetString("Prim_Mesh", resourceCulture);
            }
        }
        
        public static string Prim_Reference {
            get {
                return ResourceManager.GetString("Prim_Reference", resourceCulture);
            }
        }
        
        public static string Prim_Solid {
            get {
                return ResourceManager.GetString("Prim_Solid", resourceCulture);
            }
        }
        
        public static string Prim_DelayTimer {
            get {
                return ResourceManager.GetString("Prim_DelayTimer", resourceCulture);
            }
        }
        
        public static string Prim_Point {
            get {
                return ResourceManager.GetString("Prim_Point", resourceCulture);
            }
        }
        
        public static string Point_Position {
            get {
                return ResourceManager.GetString("Point_Position", resourceCulture);
            }
        }
        
        public static string Prim_Ellipse {
            get {
                return ResourceManager.GetString("Prim_Ellipse", resourceCulture);
            }
        }
        
        public static string Prim_Circle {
            get {
                return ResourceManager.GetString("Prim_Circle", resourceCulture);
            }
        }
        
        public static string Prim_EllipticArc {
            get {
                return ResourceManager.GetString("Prim_EllipticArc", resourceCulture);
            }
        }
        
        public static string Prim_Bezier2 {
            get {
                return ResourceManager.GetString("Prim_Bezier2", resourceCulture);
            }
        }
        
        public static string Prim_Bezier3 {
            get {
                return ResourceManager.GetString("Prim_Bezier3", resourceCulture);
            }
        }
        
        public static string Prim_InputPort {
            get {
                return ResourceManager.GetString("Prim_InputPort", resourceCulture);
            }
        }
        
        public static string Prim_OutputPort {
            get {
                return ResourceManager.GetString("Prim_OutputPort", resourceCulture);
            }
        }
        
        public static string Prim_ExtensionAxis {
            get {
                return ResourceManager.GetString("Prim_ExtensionAxis", resourceCulture);
            }
        }
        
        public static string Prim_Frustum {
            get {
                return ResourceManager.GetString("Prim_Frustum", resourceCulture);
            }
        }
        
        public static string Prim_PolygonalFrustum {
            get {
                return ResourceManager.GetString("Prim_PolygonalFrustum", resourceCulture);
            }
        }
        
        public static string Prim_Polygon {
            get {
                return ResourceManager.GetString("Prim_Polygon", resourceCulture);
            }
        }
        
        public static string Prim_Spiral {
            get {
                return ResourceManager.GetString("Prim_Spiral", resourceCulture);
            }
        }
        
        public static string Delay_WaitTime {
            get {
                return ResourceManager.GetString("Delay_WaitTime", resourceCulture);
            }
        }
        
        public static string Delay_DelayLabel {
            get {
                return ResourceManager.GetString("Delay_DelayLabel", resourceCulture);
            }
        }
        
        public static string EllArc_Center {
            get {
                return ResourceManager.GetString("EllArc_Center", resourceCulture);
            }
        }
        
        public static string EllArc_Radius {
            get {
                return ResourceManager.GetString("EllArc_Radius", resourceCulture);
            }
        }
        
        public static string EllArc_StartPoint {
            get {
                return ResourceManager.GetString("EllArc_StartPoint", resourceCulture);
            }
        }
        
        public static string EllArc_EndPoint {
            get {
                return ResourceManager.GetString("EllArc_EndPoint", resourceCulture);
            }
        }
        
        public static string EllArc_EqualRadius {
            get {
                return ResourceManager.GetString("EllArc_EqualRadius", resourceCulture);
            }
        }
        
        public static string Port_IoCondition {
            get {
                return ResourceManager.GetString("Port_IoCondition", resourceCulture);
            }
        }
        
        public static string Port_IoCondLevelHint {
            get {
                return ResourceManager.GetString("Port_IoCondLevelHint", resourceCulture);
            }
        }
        
        public static string InPortCond_HintLegacy {
            get {
                return ResourceManager.GetString("InPortCond_HintLegacy", resourceCulture);
            }
        }
        
        public static string QueueIo_WaitingFmt {
            get {
                return ResourceManager.GetString("QueueIo_WaitingFmt", resourceCulture);
            }
        }
        
        public static string QueueIo_InputSatisfied {
            get {
                return ResourceManager.GetString("QueueIo_InputSatisfied", resourceCulture);
            }
        }
        
        public static string Port_TtApplyInput {
            get {
                return ResourceManager.GetString("Port_TtApplyInput", resourceCulture);
            }
        }
        
        public static string Port_TtApplyOutput {
            get {
                return ResourceManager.GetString("Port_TtApplyOutput", resourceCulture);
            }
        }
        
        public static string Port_HintMessage {
            get {
                return ResourceManager.GetString("Port_HintMessage", resourceCulture);
            }
        }
        
        public static string Port_Enable {
            get {
                return ResourceManager.GetString("Port_Enable", resourceCulture);
            }
        }
        
        public static string Port_OutputSettings {
            get {
                return ResourceManager.GetString("Port_OutputSettings", resourceCulture);
            }
        }
        
        public static string Port_GlobalOutputMode {
            get {
                return ResourceManager.GetString("Port_GlobalOutputMode", resourceCulture);
            }
        }
        
        public static string Port_GlobalOutputValue {
            get {
                return ResourceManager.GetString("Port_GlobalOutputValue", resourceCulture);
            }
        }
        
        public static string Poly_TtToggleStar {
            get {
                return ResourceManager.GetString("Poly_TtToggleStar", resourceCulture);
            }
        }
        
        public static string Spiral_OuterRadius {
            get {
                return ResourceManager.GetString("Spiral_OuterRadius", resourceCulture);
            }
        }
        
        public static string Spiral_Params {
            get {
                return ResourceManager.GetString("Spiral_Params", resourceCulture);
            }
        }
        
        public static string Spiral_PitchMode {
            get {
                return ResourceManager.GetString("Spiral_PitchMode", resourceCulture);
            }
        }
        
        public static string Spiral_MinRadius {
            get {
                return ResourceManager.GetString("Spiral_MinRadius", resourceCulture);
            }
        }
        
        public static string Spiral_MinPitch {
            get {
                return ResourceManager.GetString("Spiral_MinPitch", resourceCulture);
            }
        }
        
        public static string Spiral_MaxPitch {
            get {
                return ResourceManager.GetString("Spiral_MaxPitch", resourceCulture);
            }
        }
        
        public static string Spiral_PitchIncrement {
            get {
                return ResourceManager.GetString("Spiral_PitchIncrement", resourceCulture);
            }
        }
        
        public static string Spiral_OuterTurns {
            get {
                return ResourceManager.GetString("Spiral_OuterTurns", resourceCulture);
            }
        }
        
        public static string Spiral_InnerTurns {
            get {
                return ResourceManager.GetString("Spiral_InnerTurns", resourceCulture);
            }
        }
        
        public static string Common_Apply {
            get {
                return ResourceManager.GetString("Common_Apply", resourceCulture);
            }
        }
        
        public static string Prim_TextProps {
            get {
                return ResourceManager.GetString("Prim_TextProps", resourceCulture);
            }
        }
        
        public static string Prim_ArcText {
            get {
                return ResourceManager.GetString("Prim_ArcText", resourceCulture);
            }
        }
        
        public static string Prim_RectangleText {
            get {
                return ResourceManager.GetString("Prim_RectangleText", resourceCulture);
            }
        }
        
        public static string Prim_PathProps {
            get {
                return ResourceManager.GetString("Prim_PathProps", resourceCulture);
            }
        }
        
        public static string Prim_BarCodeProps {
            get {
                return ResourceManager.GetString("Prim_BarCodeProps", resourceCulture);
            }
        }
        
        public static string Prim_QrCodeProps {
            get {
                return ResourceManager.GetString("Prim_QrCodeProps", resourceCulture);
            }
        }
        
        public static string Prim_Image {
            get {
                return ResourceManager.GetString("Prim_Image", resourceCulture);
            }
        }
        
        public static string Text_GenerateMode {
            get {
                return ResourceManager.GetString("Text_GenerateMode", resourceCulture);
            }
        }
        
        public static string Text_TtfDoubleLine {
            get {
                return ResourceManager.GetString("Text_TtfDoubleLine", resourceCulture);
            }
        }
        
        public static string Text_ShxSingleLine {
            get {
                return ResourceManager.GetString("Text_ShxSingleLine", resourceCulture);
            }
        }
        
        public static string Text_FontFile {
            get {
                return ResourceManager.GetString("Text_FontFile", resourceCulture);
            }
        }
        
        public static string Text_TtBold {
            get {
                return ResourceManager.GetString("Text_TtBold", resourceCulture);
            }
        }
        
        public static string Text_EnglishFont {
            get {
                return ResourceManager.GetString("Text_EnglishFont", resourceCulture);
            }
        }
        
        public static string Text_ChineseFont {
            get {
                return ResourceManager.GetString("Text_ChineseFont", resourceCulture);
            }
        }
        
        public static string Text_AspectRatio {
            get {
                return ResourceManager.GetString("Text_AspectRatio", resourceCulture);
            }
        }
        
        public static string Text_Height {
            get {
                return ResourceManager.GetString("Text_Height", resourceCulture);
            }
        }
        
        public static string Text_CharSpacing {
            get {
                return ResourceManager.GetString("Text_CharSpacing", resourceCulture);
            }
        }
        
        public static string Text_LineSpacing {
            get {
                return ResourceManager.GetString("Text_LineSpacing", resourceCulture);
            }
        }
        
        public static string Text_SkewAngle {
            get {
                return ResourceManager.GetString("Text_SkewAngle", resourceCulture);
            }
        }
        
        public static string Text_TextLayout {
            get {
                return ResourceManager.GetString("Text_TextLayout", resourceCulture);
            }
        }
        
        public static string Text_LayoutHorizontal {
            get {
                return ResourceManager.GetString("Text_LayoutHorizontal", resourceCulture);
            }
        }
        
        public static string Text_LayoutVertical {
            get {
                return ResourceManager.GetString("Text_LayoutVertical", resourceCulture);
            }
        }
        
        public static string Text_AutoText {
            get {
                return ResourceManager.GetString("Text_AutoText", resourceCulture);
            }
        }
        
        public static string Text_AutoEnable {
            get {
                return ResourceManager.GetString("Text_AutoEnable", resourceCulture);
            }
        }
        
        public static string Text_AutoManager {
            get {
                return ResourceManager.GetString("Text_AutoManager", resourceCulture);
            }
        }
        
        public static string Text_Input {
            get {
                return ResourceManager.GetString("Text_Input", resourceCulture);
            }
        }
        
        public static string ArcTxt_EllipseRadius {
            get {
                return ResourceManager.GetString("ArcTxt_EllipseRadius", resourceCulture);
            }
        }
        
        public static string ArcTxt_ShowArc {
            get {
                return ResourceManager.GetString("ArcTxt_ShowArc", resourceCulture);
            }
        }
        
        public static string ArcTxt_DistanceToEllipse {
            get {
                return ResourceManager.GetString("ArcTxt_DistanceToEllipse", resourceCulture);
            }
        }
        
        public static string ArcTxt_TextStartPoint {
            get {
                return ResourceManager.GetString("ArcTxt_TextStartPoint", resourceCulture);
            }
        }
        
        public static string ArcTxt_TextReverse {
            get {
                return ResourceManager.GetString("ArcTxt_TextReverse", resourceCulture);
            }
        }
        
        public static string ArcTxt_FlipEnds {
            get {
                return ResourceManager.GetString("ArcTxt_FlipEnds", resourceCulture);
            }
        }
        
        public static string ArcTxt_TextMirror {
            get {
                return ResourceManager.GetString("ArcTxt_TextMirror", resourceCulture);
            }
        }
        
        public static string RectTxt_ActualWidth {
            get {
                return ResourceManager.GetString("RectTxt_ActualWidth", resourceCulture);
            }
        }
        
        public static string RectTxt_ActualHeight {
            get {
                return ResourceManager.GetString("RectTxt_ActualHeight", resourceCulture);
            }
        }
        
        public static string RectTxt_ShowRect {
            get {
                return ResourceManager.GetString("RectTxt_ShowRect", resourceCulture);
            }
        }
        
        public static string RectTxt_Top {
            get {
                return ResourceManager.GetString("RectTxt_Top", resourceCulture);
            }
        }
        
        public static string RectTxt_Bottom {
            get {
                return ResourceManager.GetString("RectTxt_Bottom", resourceCulture);
            }
        }
        
        public static string RectTxt_Left {
            get {
                return ResourceManager.GetString("RectTxt_Left", resourceCulture);
            }
        }
        
        public static string RectTxt_Right {
            get {
                return ResourceManager.GetString("RectTxt_Right", resourceCulture);
            }
        }
        
        public static string Prim_VectorShape {
            get {
                return ResourceManager.GetString("Prim_VectorShape", resourceCulture);
            }
        }
    }
}
