namespace TELVIBEX.Resources.Localization {
    /// <summary>
    ///   強類型資源類別，用於查詢當地語系化字串等等。
    /// </summary>
    public partial class Strings {

        public static string Opt_Btn_CancelC {
            get {
                return ResourceManager.GetString("Opt_Btn_CancelC", resourceCulture);
            }
        }

        public static string Opt_Btn_Add {
            get {
                return ResourceManager.GetString("Opt_Btn_Add", resourceCulture);
            }
        }

        public static string Opt_Btn_Delete {
            get {
                return ResourceManager.GetString("Opt_Btn_Delete", resourceCulture);
            }
        }

        public static string Opt_Btn_Import {
            get {
                return ResourceManager.GetString("Opt_Btn_Import", resourceCulture);
            }
        }

        public static string Opt_Btn_Export {
            get {
                return ResourceManager.GetString("Opt_Btn_Export", resourceCulture);
            }
        }

        public static string Opt_Btn_CalibEllip {
            get {
                return ResourceManager.GetString("Opt_Btn_CalibEllip", resourceCulture);
            }
        }

        public static string Opt_Btn_AddLens {
            get {
                return ResourceManager.GetString("Opt_Btn_AddLens", resourceCulture);
            }
        }

        public static string Opt_Btn_DelLens {
            get {
                return ResourceManager.GetString("Opt_Btn_DelLens", resourceCulture);
            }
        }

        public static string Opt_Btn_CopyLens {
            get {
                return ResourceManager.GetString("Opt_Btn_CopyLens", resourceCulture);
            }
        }

        public static string Opt_Btn_AssignLens {
            get {
                return ResourceManager.GetString("Opt_Btn_AssignLens", resourceCulture);
            }
        }

        public static string Opt_Btn_ImportModule {
            get {
                return ResourceManager.GetString("Opt_Btn_ImportModule", resourceCulture);
            }
        }

        public static string Opt_Btn_SelectProgram {
            get {
                return ResourceManager.GetString("Opt_Btn_SelectProgram", resourceCulture);
            }
        }

        public static string Opt_Btn_ImportShort {
            get {
                return ResourceManager.GetString("Opt_Btn_ImportShort", resourceCulture);
            }
        }

        public static string Opt_Btn_ExportShort {
            get {
                return ResourceManager.GetString("Opt_Btn_ExportShort", resourceCulture);
            }
        }

        public static string Opt_Btn_Settings {
            get {
                return ResourceManager.GetString("Opt_Btn_Settings", resourceCulture);
            }
        }

        public static string Opt_Btn_AddDevice {
            get {
                return ResourceManager.GetString("Opt_Btn_AddDevice", resourceCulture);
            }
        }

        public static string Opt_Btn_RemoveDevice {
            get {
                return ResourceManager.GetString("Opt_Btn_RemoveDevice", resourceCulture);
            }
        }

        public static string Opt_Btn_AutoScan {
            get {
                return ResourceManager.GetString("Opt_Btn_AutoScan", resourceCulture);
            }
        }

        public static string Opt_Btn_AdjustRatio {
            get {
                return ResourceManager.GetString("Opt_Btn_AdjustRatio", resourceCulture);
            }
        }

        public static string Opt_Btn_Timing {
            get {
                return ResourceManager.GetString("Opt_Btn_Timing", resourceCulture);
            }
        }

        public static string Opt_Btn_Format {
            get {
                return ResourceManager.GetString("Opt_Btn_Format", resourceCulture);
            }
        }

        public static string Opt_Btn_FileSize {
            get {
                return ResourceManager.GetString("Opt_Btn_FileSize", resourceCulture);
            }
        }

        public static string Opt_Btn_CommConfig {
            get {
                return ResourceManager.GetString("Opt_Btn_CommConfig", resourceCulture);
            }
        }

        public static string Opt_Unit_Mm {
            get {
                return ResourceManager.GetString("Opt_Unit_Mm", resourceCulture);
            }
        }

        public static string Opt_Unit_Inch {
            get {
                return ResourceManager.GetString("Opt_Unit_Inch", resourceCulture);
            }
        }

        public static string Opt_Unit_InchPerSec {
            get {
                return ResourceManager.GetString("Opt_Unit_InchPerSec", resourceCulture);
            }
        }

        public static string Opt_Unit_Ms {
            get {
                return ResourceManager.GetString("Opt_Unit_Ms", resourceCulture);
            }
        }

        public static string Opt_Unit_Us {
            get {
                return ResourceManager.GetString("Opt_Unit_Us", resourceCulture);
            }
        }

        public static string Opt_Unit_Sec {
            get {
                return ResourceManager.GetString("Opt_Unit_Sec", resourceCulture);
            }
        }

        public static string Opt_Unit_Deg {
            get {
                return ResourceManager.GetString("Opt_Unit_Deg", resourceCulture);
            }
        }

        public static string Opt_Lbl_Enable {
            get {
                return ResourceManager.GetString("Opt_Lbl_Enable", resourceCulture);
            }
        }

        public static string Opt_Lbl_SpeedColon {
            get {
                return ResourceManager.GetString("Opt_Lbl_SpeedColon", resourceCulture);
            }
        }

        public static string Opt_Lbl_DelayColon {
            get {
                return ResourceManager.GetString("Opt_Lbl_DelayColon", resourceCulture);
            }
        }

        public static string Opt_Lbl_Type1 {
            get {
                return ResourceManager.GetString("Opt_Lbl_Type1", resourceCulture);
            }
        }

        public static string Opt_Cmb_NotUsed {
            get {
                return ResourceManager.GetString("Opt_Cmb_NotUsed", resourceCulture);
            }
        }

        public static string Opt_S1_AutoTextPreview {
            get {
                return ResourceManager.GetString("Opt_S1_AutoTextPreview", resourceCulture);
            }
        }

        public static string Opt_S1_LayerRotaryStep {
            get {
                return ResourceManager.GetString("Opt_S1_LayerRotaryStep", resourceCulture);
            }
        }

        public static string Opt_S1_DefaultEngraveMode {
            get {
                return ResourceManager.GetString("Opt_S1_DefaultEngraveMode", resourceCulture);
            }
        }

        public static string Opt_S1_LockToolbars {
            get {
                return ResourceManager.GetString("Opt_S1_LockToolbars", resourceCulture);
            }
        }

        public static string Opt_S1_UnicodeOutput {
            get {
                return ResourceManager.GetString("Opt_S1_UnicodeOutput", resourceCulture);
            }
        }

        public static string Opt_S1_BeepWhenDone {
            get {
                return ResourceManager.GetString("Opt_S1_BeepWhenDone", resourceCulture);
            }
        }

        public static string Opt_S1_NoEngraveOutOfRange {
            get {
                return ResourceManager.GetString("Opt_S1_NoEngraveOutOfRange", resourceCulture);
            }
        }

        public static string Opt_S1_PrintAfterEngrave {
            get {
                return ResourceManager.GetString("Opt_S1_PrintAfterEngrave", resourceCulture);
            }
        }

        public static string Opt_S1_ExtStartPause {
            get {
                return ResourceManager.GetString("Opt_S1_ExtStartPause", resourceCulture);
            }
        }

        public static string Opt_S1_SplitMargin {
            get {
                return ResourceManager.GetString("Opt_S1_SplitMargin", resourceCulture);
            }
        }

        public static string Opt_S1_DesktopWork {
            get {
                return ResourceManager.GetString("Opt_S1_DesktopWork", resourceCulture);
            }
        }

        public static string Opt_S1_NamingRule {
            get {
                return ResourceManager.GetString("Opt_S1_NamingRule", resourceCulture);
            }
        }

        public static string Opt_S1_Rule1 {
            get {
                return ResourceManager.GetString("Opt_S1_Rule1", resourceCulture);
            }
        }

        public static string Opt_S1_MaxSegLen {
            get {
                return ResourceManager.GetString("Opt_S1_MaxSegLen", resourceCulture);
            }
        }

        public static string Opt_S1_3DMaxSegLen {
            get {
                return ResourceManager.GetString("Opt_S1_3DMaxSegLen", resourceCulture);
            }
        }

        public static string Opt_S1_OpenFile {
            get {
                return ResourceManager.GetString("Opt_S1_OpenFile", resourceCulture);
            }
        }

        public static string Opt_S2_DrawStartPoint {
            get {
                return ResourceManager.GetString("Opt_S2_DrawStartPoint", resourceCulture);
            }
        }

        public static string Opt_S2_ExtStartMark {
            get {
                return ResourceManager.GetString("Opt_S2_ExtStartMark", resourceCulture);
            }
        }

        public static string Opt_S2_KeepWindowState {
            get {
                return ResourceManager.GetString("Opt_S2_KeepWindowState", resourceCulture);
            }
        }

        public static string Opt_S2_ExtStopPreview {
            get {
                return ResourceManager.GetString("Opt_S2_ExtStopPreview", resourceCulture);
            }
        }

        public static string Opt_S2_ProjMode {
            get {
                return ResourceManager.GetString("Opt_S2_ProjMode", resourceCulture);
            }
        }

        public static string Opt_S2_Perspective {
            get {
                return ResourceManager.GetString("Opt_S2_Perspective", resourceCulture);
            }
        }

        public static string Opt_S2_Show3DBBox {
            get {
                return ResourceManager.GetString("Opt_S2_Show3DBBox", resourceCulture);
            }
        }

        public static string Opt_S2_3DAxisType {
            get {
                return ResourceManager.GetString("Opt_S2_3DAxisType", resourceCulture);
            }
        }

        public static string Opt_S2_3DWorkAreaType {
            get {
                return ResourceManager.GetString("Opt_S2_3DWorkAreaType", resourceCulture);
            }
        }

        public static string Opt_S2_EngraveTimeMode {
            get {
                return ResourceManager.GetString("Opt_S2_EngraveTimeMode", resourceCulture);
            }
        }

        public static string Opt_S2_PathTime {
            get {
                return ResourceManager.GetString("Opt_S2_PathTime", resourceCulture);
            }
        }

        public static string Opt_S2_WorldAxisColor {
            get {
                return ResourceManager.GetString("Opt_S2_WorldAxisColor", resourceCulture);
            }
        }

        public static string Opt_S2_ModelAxisColor {
            get {
                return ResourceManager.GetString("Opt_S2_ModelAxisColor", resourceCulture);
            }
        }

        public static string Opt_MC_EngraveCountLimit {
            get {
                return ResourceManager.GetString("Opt_MC_EngraveCountLimit", resourceCulture);
            }
        }

        public static string Opt_MC_AutoTextLimit {
            get {
                return ResourceManager.GetString("Opt_MC_AutoTextLimit", resourceCulture);
            }
        }

        public static string Opt_MC_VisionLoc {
            get {
                return ResourceManager.GetString("Opt_MC_VisionLoc", resourceCulture);
            }
        }

        public static string Opt_MC_FailSignal {
            get {
                return ResourceManager.GetString("Opt_MC_FailSignal", resourceCulture);
            }
        }

        public static string Opt_MC_FailSignalLevel {
            get {
                return ResourceManager.GetString("Opt_MC_FailSignalLevel", resourceCulture);
            }
        }

        public static string Opt_MC_FailSignalDuration {
            get {
                return ResourceManager.GetString("Opt_MC_FailSignalDuration", resourceCulture);
            }
        }

        public static string Opt_MC_ShowFailMsg {
            get {
                return ResourceManager.GetString("Opt_MC_ShowFailMsg", resourceCulture);
            }
        }

        public static string Opt_FA_Params {
            get {
                return ResourceManager.GetString("Opt_FA_Params", resourceCulture);
            }
        }

        public static string Opt_FA_Enable {
            get {
                return ResourceManager.GetString("Opt_FA_Enable", resourceCulture);
            }
        }

        public static string Opt_FA_Type {
            get {
                return ResourceManager.GetString("Opt_FA_Type", resourceCulture);
            }
        }

        public static string Opt_FA_TypeA {
            get {
                return ResourceManager.GetString("Opt_FA_TypeA", resourceCulture);
            }
        }

        public static string Opt_FA_TypeB {
            get {
                return ResourceManager.GetString("Opt_FA_TypeB", resourceCulture);
            }
        }

        public static string Opt_FA_MaxStroke {
            get {
                return ResourceManager.GetString("Opt_FA_MaxStroke", resourceCulture);
            }
        }

        public static string Opt_FA_WorkSpeed {
            get {
                return ResourceManager.GetString("Opt_FA_WorkSpeed", resourceCulture);
            }
        }

        public static string Opt_FA_Advanced {
            get {
                return ResourceManager.GetString("Opt_FA_Advanced", resourceCulture);
            }
        }

        public static string Opt_FA_AutoFocus {
            get {
                return ResourceManager.GetString("Opt_FA_AutoFocus", resourceCulture);
            }
        }

        public static string Opt_FA_FocusSensor {
            get {
                return ResourceManager.GetString("Opt_FA_FocusSensor", resourceCulture);
            }
        }

        public static string Opt_SH_DeviceList {
            get {
                return ResourceManager.GetString("Opt_SH_DeviceList", resourceCulture);
            }
        }

        public static string Opt_SH_DeviceID {
            get {
                return ResourceManager.GetString("Opt_SH_DeviceID", resourceCulture);
            }
        }

        public static string Opt_SH_Name {
            get {
                return ResourceManager.GetString("Opt_SH_Name", resourceCulture);
            }
        }

        public static string Opt_SH_Status {
            get {
                return ResourceManager.GetString("Opt_SH_Status", resourceCulture);
            }
        }

        public static string Opt_SH_ConnType {
            get {
                return ResourceManager.GetString("Opt_SH_ConnType", resourceCulture);
            }
        }

        public static string Opt_SH_DetailProps {
            get {
                return ResourceManager.GetString("Opt_SH_DetailProps", resourceCulture);
            }
        }

        public static string Opt_SH_MaxScanSpeed {
            get {
                return ResourceManager.GetString("Opt_SH_MaxScanSpeed", resourceCulture);
            }
        }

        public static string Opt_SH_PosDelay {
            get {
                return ResourceManager.GetString("Opt_SH_PosDelay", resourceCulture);
            }
        }

        public static string Opt_SH_CalibFile {
            get {
                return ResourceManager.GetString("Opt_SH_CalibFile", resourceCulture);
            }
        }

        public static string Opt_AC_ConfirmHome {
            get {
                return ResourceManager.GetString("Opt_AC_ConfirmHome", resourceCulture);
            }
        }

        public static string Opt_AC_RememberPos {
            get {
                return ResourceManager.GetString("Opt_AC_RememberPos", resourceCulture);
            }
        }

        public static string Opt_AC_HandWheel {
            get {
                return ResourceManager.GetString("Opt_AC_HandWheel", resourceCulture);
            }
        }

        public static string Opt_AC_RAxisMm {
            get {
                return ResourceManager.GetString("Opt_AC_RAxisMm", resourceCulture);
            }
        }

        public static string Opt_AC_InitPos {
            get {
                return ResourceManager.GetString("Opt_AC_InitPos", resourceCulture);
            }
        }

        public static string Opt_AC_EncoderInit {
            get {
                return ResourceManager.GetString("Opt_AC_EncoderInit", resourceCulture);
            }
        }

        public static string Opt_FE_XAxis {
            get {
                return ResourceManager.GetString("Opt_FE_XAxis", resourceCulture);
            }
        }

        public static string Opt_FE_XEncoder {
            get {
                return ResourceManager.GetString("Opt_FE_XEncoder", resourceCulture);
            }
        }

        public static string Opt_FE_YAxis {
            get {
                return ResourceManager.GetString("Opt_FE_YAxis", resourceCulture);
            }
        }

        public static string Opt_FE_YEncoder {
            get {
                return ResourceManager.GetString("Opt_FE_YEncoder", resourceCulture);
            }
        }

        public static string Opt_FE_StartSignalDelay {
            get {
                return ResourceManager.GetString("Opt_FE_StartSignalDelay", resourceCulture);
            }
        }

        public static string Opt_FE_TextDir {
            get {
                return ResourceManager.GetString("Opt_FE_TextDir", resourceCulture);
            }
        }

        public static string Opt_FP_HomeBeforeMove {
            get {
                return ResourceManager.GetString("Opt_FP_HomeBeforeMove", resourceCulture);
            }
        }

        public static string Opt_SO_DisplayStatus {
            get {
                return ResourceManager.GetString("Opt_SO_DisplayStatus", resourceCulture);
            }
        }

        public static string Opt_SO_StartupMode {
            get {
                return ResourceManager.GetString("Opt_SO_StartupMode", resourceCulture);
            }
        }

        public static string Opt_SO_WelcomeWnd {
            get {
                return ResourceManager.GetString("Opt_SO_WelcomeWnd", resourceCulture);
            }
        }

        public static string Opt_SO_OpenNew {
            get {
                return ResourceManager.GetString("Opt_SO_OpenNew", resourceCulture);
            }
        }

        public static string Opt_SO_OpenLast {
            get {
                return ResourceManager.GetString("Opt_SO_OpenLast", resourceCulture);
            }
        }

        public static string Opt_SO_AlwaysOnTop {
            get {
                return ResourceManager.GetString("Opt_SO_AlwaysOnTop", resourceCulture);
            }
        }

        public static string Opt_CP_DataStart {
            get {
                return ResourceManager.GetString("Opt_CP_DataStart", resourceCulture);
            }
        }

        public static string Opt_CP_DataEnd {
            get {
                return ResourceManager.GetString("Opt_CP_DataEnd", resourceCulture);
            }
        }

        public static string Opt_CP_AckCmd {
            get {
                return ResourceManager.GetString("Opt_CP_AckCmd", resourceCulture);
            }
        }

        public static string Opt_CP_NgCmd {
            get {
                return ResourceManager.GetString("Opt_CP_NgCmd", resourceCulture);
            }
        }

        public static string Opt_CP_UseChecksum {
            get {
                return ResourceManager.GetString("Opt_CP_UseChecksum", resourceCulture);
            }
        }

        public static string Dock_DocExp {
            get {
                return ResourceManager.GetString("Dock_DocExp", resourceCulture);
            }
        }

        public static string Dock_Layer {
            get {
                return ResourceManager.GetString("Dock_Layer", resourceCulture);
            }
        }

        public static string Dock_PropPanel {
            get {
                return ResourceManager.GetString("Dock_PropPanel", resourceCulture);
            }
        }

        public static string Dock_Workspace {
            get {
                return ResourceManager.GetString("Dock_Workspace", resourceCulture);
            }
        }

        public static string Dock_MarkParams {
            get {
                return ResourceManager.GetString("Dock_MarkParams", resourceCulture);
            }
        }

        public static string Dock_ModelInspector {
            get {
                return ResourceManager.GetString("Dock_ModelInspector", resourceCulture);
            }
        }

        public static string Dock_ProofingTb {
            get {
                return ResourceManager.GetString("Dock_ProofingTb", resourceCulture);
            }
        }

        public static string Dock_DimToolbar {
            get {
                return ResourceManager.GetString("Dock_DimToolbar", resourceCulture);
            }
        }

        public static string Dxf_FileVer {
            get {
                return ResourceManager.GetString("Dxf_FileVer", resourceCulture);
            }
        }

        public static string Dxf_FileFmt {
            get {
                return ResourceManager.GetString("Dxf_FileFmt", resourceCulture);
            }
        }

        public static string Dxf_ExpSpline {
            get {
                return ResourceManager.GetString("Dxf_ExpSpline", resourceCulture);
            }
        }

        public static string Dxf_ExpEllipse {
            get {
                return ResourceManager.GetString("Dxf_ExpEllipse", resourceCulture);
            }
        }

        public static string Dxf_Ellipse {
            get {
                return ResourceManager.GetString("Dxf_Ellipse", resourceCulture);
            }
        }

        public static string Dxf_LwPolyline {
            get {
                return ResourceManager.GetString("Dxf_LwPolyline", resourceCulture);
            }
        }

        public static string Dxf_PolyPrecision {
            get {
                return ResourceManager.GetString("Dxf_PolyPrecision", resourceCulture);
            }
        }

        public static string Dxf_FileScale {
            get {
                return ResourceManager.GetString("Dxf_FileScale", resourceCulture);
            }
        }

        public static string Dxf_PointHandling {
            get {
                return ResourceManager.GetString("Dxf_PointHandling", resourceCulture);
            }
        }

        public static string Dxf_MergePoint {
            get {
                return ResourceManager.GetString("Dxf_MergePoint", resourceCulture);
            }
        }

        public static string Dxf_SeparatePoints {
            get {
                return ResourceManager.GetString("Dxf_SeparatePoints", resourceCulture);
            }
        }

        public static string Dxf_MergePrecision {
            get {
                return ResourceManager.GetString("Dxf_MergePrecision", resourceCulture);
            }
        }

        public static string Gltf_Text {
            get {
                return ResourceManager.GetString("Gltf_Text", resourceCulture);
            }
        }

        public static string Gltf_Binary {
            get {
                return ResourceManager.GetString("Gltf_Binary", resourceCulture);
            }
        }

        public static string Gltf_BufStore {
            get {
                return ResourceManager.GetString("Gltf_BufStore", resourceCulture);
            }
        }

        public static string Gltf_External {
            get {
                return ResourceManager.GetString("Gltf_External", resourceCulture);
            }
        }

        public static string Gltf_Embedded {
            get {
                return ResourceManager.GetString("Gltf_Embedded", resourceCulture);
            }
        }

        public static string Obj_CreateBody {
            get {
                return ResourceManager.GetString("Obj_CreateBody", resourceCulture);
            }
        }

        public static string Obj_Single {
            get {
                return ResourceManager.GetString("Obj_Single", resourceCulture);
            }
        }

        public static string Obj_Multiple {
            get {
                return ResourceManager.GetString("Obj_Multiple", resourceCulture);
            }
        }

        public static string Obj_EdgeMode {
            get {
                return ResourceManager.GetString("Obj_EdgeMode", resourceCulture);
            }
        }

        public static string Obj_Smooth {
            get {
                return ResourceManager.GetString("Obj_Smooth", resourceCulture);
            }
        }

        public static string Obj_Sharp {
            get {
                return ResourceManager.GetString("Obj_Sharp", resourceCulture);
            }
        }

        public static string Obj_Binary {
            get {
                return ResourceManager.GetString("Obj_Binary", resourceCulture);
            }
        }

        public static string Oc_IncTriMesh {
            get {
                return ResourceManager.GetString("Oc_IncTriMesh", resourceCulture);
            }
        }

        public static string Svg_Scale {
            get {
                return ResourceManager.GetString("Svg_Scale", resourceCulture);
            }
        }

        public static string Svg_GroupAsLayer {
            get {
                return ResourceManager.GetString("Svg_GroupAsLayer", resourceCulture);
            }
        }

        public static string ColorPicker_Comb {
            get {
                return ResourceManager.GetString("ColorPicker_Comb", resourceCulture);
            }
        }

        public static string ColorPicker_Recent {
            get {
                return ResourceManager.GetString("ColorPicker_Recent", resourceCulture);
            }
        }

        public static string Dist_Left {
            get {
                return ResourceManager.GetString("Dist_Left", resourceCulture);
            }
        }

        public static string Dist_Center {
            get {
                return ResourceManager.GetString("Dist_Center", resourceCulture);
            }
        }

        public static string Dist_Right {
            get {
                return ResourceManager.GetString("Dist_Right", resourceCulture);
            }
        }

        public static string Dist_Top {
            get {
                return ResourceManager.GetString("Dist_Top", resourceCulture);
            }
        }

        public static string Dist_Bottom {
            get {
                return ResourceManager.GetString("Dist_Bottom", resourceCulture);
            }
        }

        public static string IoMask_Title {
            get {
                return ResourceManager.GetString("IoMask_Title", resourceCulture);
            }
        }

        public static string Ribbon_ActiveLayer {
            get {
                return ResourceManager.GetString("Ribbon_ActiveLayer", resourceCulture);
            }
        }

        public static string Float_ToolbarTitle {
            get {
                return ResourceManager.GetString("Float_ToolbarTitle", resourceCulture);
            }
        }

        public static string Status_Off {
            get {
                return ResourceManager.GetString("Status_Off", resourceCulture);
            }
        }

        public static string Status_On {
            get {
                return ResourceManager.GetString("Status_On", resourceCulture);
            }
        }

        public static string Coord_Title {
            get {
                return ResourceManager.GetString("Coord_Title", resourceCulture);
            }
        }

        public static string Coord_PrevPoint {
            get {
                return ResourceManager.GetString("Coord_PrevPoint", resourceCulture);
            }
        }

        public static string Coord_RelPrev {
            get {
                return ResourceManager.GetString("Coord_RelPrev", resourceCulture);
            }
        }

        public static string Coord_PosGroup {
            get {
                return ResourceManager.GetString("Coord_PosGroup", resourceCulture);
            }
        }

        public static string About_Title {
            get {
                return ResourceManager.GetString("About_Title", resourceCulture);
            }
        }

        public static string About_Close {
            get {
                return ResourceManager.GetString("About_Close", resourceCulture);
            }
        }

        public static string About_DemoNote {
            get {
                return ResourceManager.GetString("About_DemoNote", resourceCulture);
            }
        }

        public static string Atd_DateTime {
            get {
                return ResourceManager.GetString("Atd_DateTime", resourceCulture);
            }
        }

        public static string Atd_Serial {
            get {
                return ResourceManager.GetString("Atd_Serial", resourceCulture);
            }
        }

        public static string Atd_AdvSerial {
            get {
                return ResourceManager.GetString("Atd_AdvSerial", resourceCulture);
            }
        }

        public static string Atd_File {
            get {
                return ResourceManager.GetString("Atd_File", resourceCulture);
            }
        }

        public static string Atd_Keyboard {
            get {
                return ResourceManager.GetString("Atd_Keyboard", resourceCulture);
            }
        }

        public static string Opt_Ext_Module {
            get {
                return ResourceManager.GetString("Opt_Ext_Module", resourceCulture);
            }
        }

        public static string Opt_Ext_ModuleName {
            get {
                return ResourceManager.GetString("Opt_Ext_ModuleName", resourceCulture);
            }
        }

        public static string Opt_Ext_Program {
            get {
                return ResourceManager.GetString("Opt_Ext_Program", resourceCulture);
            }
        }

        public static string Opt_Ext_ProgramName {
            get {
                return ResourceManager.GetString("Opt_Ext_ProgramName", resourceCulture);
            }
        }

        public static string Opt_AP_PreDownload {
            get {
                return ResourceManager.GetString("Opt_AP_PreDownload", resourceCulture);
            }
        }

        public static string Opt_AP_UseTimeout {
            get {
                return ResourceManager.GetString("Opt_AP_UseTimeout", resourceCulture);
            }
        }

        public static string Opt_AP_TimeoutTime {
            get {
                return ResourceManager.GetString("Opt_AP_TimeoutTime", resourceCulture);
            }
        }

        public static string Opt_Log_FilePath {
            get {
                return ResourceManager.GetString("Opt_Log_FilePath", resourceCulture);
            }
        }

        public static string Attr_Application {
            get {
                return ResourceManager.GetString("Attr_Application", resourceCulture);
            }
        }

        public static string Attr_VersionCheck {
            get {
                return ResourceManager.GetString("Attr_VersionCheck", resourceCulture);
            }
        }

        public static string Attr_Drawing {
            get {
                return ResourceManager.GetString("Attr_Drawing", resourceCulture);
            }
        }

        public static string Attr_SketchEditor {
            get {
                return ResourceManager.GetString("Attr_SketchEditor", resourceCulture);
            }
        }

        public static string Attr_VisualDisplay {
            get {
                return ResourceManager.GetString("Attr_VisualDisplay", resourceCulture);
            }
        }

        public static string Attr_SpaceNavigator {
            get {
                return ResourceManager.GetString("Attr_SpaceNavigator", resourceCulture);
            }
        }

        public static string Attr_Viewport {
            get {
                return ResourceManager.GetString("Attr_Viewport", resourceCulture);
            }
        }

        public static string Attr_Grid {
            get {
                return ResourceManager.GetString("Attr_Grid", resourceCulture);
            }
        }

        public static string Attr_Body {
            get {
                return ResourceManager.GetString("Attr_Body", resourceCulture);
            }
        }

        public static string Attr_XSkewAngle {
            get {
                return ResourceManager.GetString("Attr_XSkewAngle", resourceCulture);
            }
        }

        public static string Attr_YSkewAngle {
            get {
                return ResourceManager.GetString("Attr_YSkewAngle", resourceCulture);
            }
        }

        public static string Attr_Coordinates {
            get {
                return ResourceManager.GetString("Attr_Coordinates", resourceCulture);
            }
        }

        public static string Attr_RotationAngle {
            get {
                return ResourceManager.GetString("Attr_RotationAngle", resourceCulture);
            }
        }

        public static string Attr_XAxisRadius {
            get {
                return ResourceManager.GetString("Attr_XAxisRadius", resourceCulture);
            }
        }

        public static string Attr_YAxisRadius {
            get {
                return ResourceManager.GetString("Attr_YAxisRadius", resourceCulture);
            }
        }

        public static string Attr_StartAngle {
            get {
                return ResourceManager.GetString("Attr_StartAngle", resourceCulture);
            }
        }

        public static string Attr_EndAngle {
            get {
                return ResourceManager.GetString("Attr_EndAngle", resourceCulture);
            }
        }

        public static string Attr_WaitTime {
            get {
                return ResourceManager.GetString("Attr_WaitTime", resourceCulture);
            }
        }

        public static string Attr_MakeRadiiEqual {
            get {
                return ResourceManager.GetString("Attr_MakeRadiiEqual", resourceCulture);
            }
        }

        public static string Attr_XSemiAxis {
            get {
                return ResourceManager.GetString("Attr_XSemiAxis", resourceCulture);
            }
        }

        public static string Attr_YSemiAxis {
            get {
                return ResourceManager.GetString("Attr_YSemiAxis", resourceCulture);
            }
        }

        public static string Attr_IOCtrlMask {
            get {
                return ResourceManager.GetString("Attr_IOCtrlMask", resourceCulture);
            }
        }

        public static string Attr_IOExpected {
            get {
                return ResourceManager.GetString("Attr_IOExpected", resourceCulture);
            }
        }

        public static string Attr_EnableHintMsg {
            get {
                return ResourceManager.GetString("Attr_EnableHintMsg", resourceCulture);
            }
        }

        public static string Attr_HintMessage {
            get {
                return ResourceManager.GetString("Attr_HintMessage", resourceCulture);
            }
        }

        public static string Attr_Angle {
            get {
                return ResourceManager.GetString("Attr_Angle", resourceCulture);
            }
        }

        public static string Attr_OutputMask {
            get {
                return ResourceManager.GetString("Attr_OutputMask", resourceCulture);
            }
        }

        public static string Attr_OutputLevel {
            get {
                return ResourceManager.GetString("Attr_OutputLevel", resourceCulture);
            }
        }

        public static string Attr_PulseMode {
            get {
                return ResourceManager.GetString("Attr_PulseMode", resourceCulture);
            }
        }

        public static string Attr_PulseWidthMs {
            get {
                return ResourceManager.GetString("Attr_PulseWidthMs", resourceCulture);
            }
        }

        public static string Attr_GlobalOutputMode {
            get {
                return ResourceManager.GetString("Attr_GlobalOutputMode", resourceCulture);
            }
        }

        public static string Attr_GlobalOutputValue {
            get {
                return ResourceManager.GetString("Attr_GlobalOutputValue", resourceCulture);
            }
        }

        public static string Attr_Cat_Skew {
            get {
                return ResourceManager.GetString("Attr_Cat_Skew", resourceCulture);
            }
        }

        public static string Attr_Cat_ArcCenter {
            get {
                return ResourceManager.GetString("Attr_Cat_ArcCenter", resourceCulture);
            }
        }

        public static string Attr_Cat_Size {
            get {
                return ResourceManager.GetString("Attr_Cat_Size", resourceCulture);
            }
        }

        public static string Attr_Cat_StartPoint {
            get {
                return ResourceManager.GetString("Attr_Cat_StartPoint", resourceCulture);
            }
        }
    }
}
