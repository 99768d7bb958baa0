namespace TELVIBEX.Resources.Localization {
    public partial class Strings {

        public static string XYSet_LimitTouchMode {
            get {
                return ResourceManager.GetString("XYSet_LimitTouchMode", resourceCulture);
            }
        }
        
        public static string XYSet_StopAction {
            get {
                return ResourceManager.GetString("XYSet_StopAction", resourceCulture);
            }
        }
        
        public static string XYSet_ReverseHome {
            get {
                return ResourceManager.GetString("XYSet_ReverseHome", resourceCulture);
            }
        }
        
        public static string XYSet_HomeOffset {
            get {
                return ResourceManager.GetString("XYSet_HomeOffset", resourceCulture);
            }
        }

        public static string XYSet_IndexDir {
            get {
                return ResourceManager.GetString("XYSet_IndexDir", resourceCulture);
            }
        }
        
        public static string XYSet_DirNotUsed {
            get {
                return ResourceManager.GetString("XYSet_DirNotUsed", resourceCulture);
            }
        }
        
        public static string XYSet_DirForward {
            get {
                return ResourceManager.GetString("XYSet_DirForward", resourceCulture);
            }
        }
        
        public static string XYSet_DirReverse {
            get {
                return ResourceManager.GetString("XYSet_DirReverse", resourceCulture);
            }
        }

        public static string XYSet_LimitMode {
            get {
                return ResourceManager.GetString("XYSet_LimitMode", resourceCulture);
            }
        }

        public static string XYSet_FastStop {
            get {
                return ResourceManager.GetString("XYSet_FastStop", resourceCulture);
            }
        }
        
        public static string XYSet_SlowStop {
            get {
                return ResourceManager.GetString("XYSet_SlowStop", resourceCulture);
            }
        }

        public static string XYSet_TabLimit {
            get {
                return ResourceManager.GetString("XYSet_TabLimit", resourceCulture);
            }
        }
        
        public static string XYSet_Travel {
            get {
                return ResourceManager.GetString("XYSet_Travel", resourceCulture);
            }
        }
        
        public static string XYSet_UseSoftLimit {
            get {
                return ResourceManager.GetString("XYSet_UseSoftLimit", resourceCulture);
            }
        }

        public static string XYSet_PosSoftLimit {
            get {
                return ResourceManager.GetString("XYSet_PosSoftLimit", resourceCulture);
            }
        }
        
        public static string XYSet_NegSoftLimit {
            get {
                return ResourceManager.GetString("XYSet_NegSoftLimit", resourceCulture);
            }
        }

        public static string XYSet_PosLimit {
            get {
                return ResourceManager.GetString("XYSet_PosLimit", resourceCulture);
            }
        }
        
        public static string XYSet_NegLimit {
            get {
                return ResourceManager.GetString("XYSet_NegLimit", resourceCulture);
            }
        }

        public static string XYSet_PosErrorDetect {
            get {
                return ResourceManager.GetString("XYSet_PosErrorDetect", resourceCulture);
            }
        }
        
        public static string XYSet_PosTolerance {
            get {
                return ResourceManager.GetString("XYSet_PosTolerance", resourceCulture);
            }
        }

        public static string XYSet_TabExt {
            get {
                return ResourceManager.GetString("XYSet_TabExt", resourceCulture);
            }
        }
        
        public static string XYSet_ExtHome {
            get {
                return ResourceManager.GetString("XYSet_ExtHome", resourceCulture);
            }
        }
        
        public static string XYSet_None {
            get {
                return ResourceManager.GetString("XYSet_None", resourceCulture);
            }
        }
        
        public static string XYSet_ExtPosJog {
            get {
                return ResourceManager.GetString("XYSet_ExtPosJog", resourceCulture);
            }
        }
        
        public static string XYSet_ExtNegJog {
            get {
                return ResourceManager.GetString("XYSet_ExtNegJog", resourceCulture);
            }
        }
        
        public static string XYSet_TabPCoord {
            get {
                return ResourceManager.GetString("XYSet_TabPCoord", resourceCulture);
            }
        }

        public static string XYSet_PPoint {
            get {
                return ResourceManager.GetString("XYSet_PPoint", resourceCulture);
            }
        }

        public static string XYSet_Axis1Mm {
            get {
                return ResourceManager.GetString("XYSet_Axis1Mm", resourceCulture);
            }
        }
        
        public static string XYSet_Axis2Mm {
            get {
                return ResourceManager.GetString("XYSet_Axis2Mm", resourceCulture);
            }
        }

        public static string XYSet_SysPref {
            get {
                return ResourceManager.GetString("XYSet_SysPref", resourceCulture);
            }
        }
        
        public static string XYSet_ConfirmHome {
            get {
                return ResourceManager.GetString("XYSet_ConfirmHome", resourceCulture);
            }
        }
        
        public static string XYSet_RememberPos {
            get {
                return ResourceManager.GetString("XYSet_RememberPos", resourceCulture);
            }
        }
        
        public static string XYSet_InitPos {
            get {
                return ResourceManager.GetString("XYSet_InitPos", resourceCulture);
            }
        }
        
        public static string XYSet_InitEncoder {
            get {
                return ResourceManager.GetString("XYSet_InitEncoder", resourceCulture);
            }
        }

        public static string XYSet_Pulse {
            get {
                return ResourceManager.GetString("XYSet_Pulse", resourceCulture);
            }
        }

        public static string XYSet_CoordSystem {
            get {
                return ResourceManager.GetString("XYSet_CoordSystem", resourceCulture);
            }
        }
        
        public static string XYSet_ProgramCoord {
            get {
                return ResourceManager.GetString("XYSet_ProgramCoord", resourceCulture);
            }
        }
        
        public static string XYSet_MachineCoord {
            get {
                return ResourceManager.GetString("XYSet_MachineCoord", resourceCulture);
            }
        }

        public static string XYSet_CompTable {
            get {
                return ResourceManager.GetString("XYSet_CompTable", resourceCulture);
            }
        }
        
        public static string XYSet_CompNotUsed {
            get {
                return ResourceManager.GetString("XYSet_CompNotUsed", resourceCulture);
            }
        }
        
        public static string XYSet_LoadCompTxt {
            get {
                return ResourceManager.GetString("XYSet_LoadCompTxt", resourceCulture);
            }
        }
        
        public static string XYSet_LoadCompRtl {
            get {
                return ResourceManager.GetString("XYSet_LoadCompRtl", resourceCulture);
            }
        }
        
        public static string XYSet_Reload {
            get {
                return ResourceManager.GetString("XYSet_Reload", resourceCulture);
            }
        }
        
        public static string XYSet_XAxisLbl {
            get {
                return ResourceManager.GetString("XYSet_XAxisLbl", resourceCulture);
            }
        }
        
        public static string XYSet_YAxisLbl {
            get {
                return ResourceManager.GetString("XYSet_YAxisLbl", resourceCulture);
            }
        }

        public static string XYSet_WorkEndPoint {
            get {
                return ResourceManager.GetString("XYSet_WorkEndPoint", resourceCulture);
            }
        }
        
        public static string XYSet_HomeEndPoint {
            get {
                return ResourceManager.GetString("XYSet_HomeEndPoint", resourceCulture);
            }
        }
        
        public static string XYSet_Leave {
            get {
                return ResourceManager.GetString("XYSet_Leave", resourceCulture);
            }
        }

        public static string EngP_TabPenNumber {
            get {
                return ResourceManager.GetString("EngP_TabPenNumber", resourceCulture);
            }
        }
        
        public static string EngP_TabQR {
            get {
                return ResourceManager.GetString("EngP_TabQR", resourceCulture);
            }
        }
        
        public static string EngP_TabBarCode {
            get {
                return ResourceManager.GetString("EngP_TabBarCode", resourceCulture);
            }
        }
        
        public static string EngP_Tab3D {
            get {
                return ResourceManager.GetString("EngP_Tab3D", resourceCulture);
            }
        }

        public static string EngP_Each {
            get {
                return ResourceManager.GetString("EngP_Each", resourceCulture);
            }
        }
        
        public static string EngP_Times {
            get {
                return ResourceManager.GetString("EngP_Times", resourceCulture);
            }
        }
        
        public static string EngP_PassesDescend {
            get {
                return ResourceManager.GetString("EngP_PassesDescend", resourceCulture);
            }
        }
        
        public static string EngP_HatchCross {
            get {
                return ResourceManager.GetString("EngP_HatchCross", resourceCulture);
            }
        }

        public static string EngP_CopyNone {
            get {
                return ResourceManager.GetString("EngP_CopyNone", resourceCulture);
            }
        }
        
        public static string EngP_CopyMatrix {
            get {
                return ResourceManager.GetString("EngP_CopyMatrix", resourceCulture);
            }
        }
        
        public static string EngP_CopyRing {
            get {
                return ResourceManager.GetString("EngP_CopyRing", resourceCulture);
            }
        }
        
        public static string EngP_CopyCustom {
            get {
                return ResourceManager.GetString("EngP_CopyCustom", resourceCulture);
            }
        }
        
        public static string EngP_ColumnsCount {
            get {
                return ResourceManager.GetString("EngP_ColumnsCount", resourceCulture);
            }
        }

        public static string EngP_ColSpacingEach {
            get {
                return ResourceManager.GetString("EngP_ColSpacingEach", resourceCulture);
            }
        }
        
        public static string EngP_RowsCount {
            get {
                return ResourceManager.GetString("EngP_RowsCount", resourceCulture);
            }
        }
        
        public static string EngP_RowSpacingEach {
            get {
                return ResourceManager.GetString("EngP_RowSpacingEach", resourceCulture);
            }
        }
        
        public static string EngP_CopyOrder {
            get {
                return ResourceManager.GetString("EngP_CopyOrder", resourceCulture);
            }
        }
        
        public static string EngP_CenterRadius {
            get {
                return ResourceManager.GetString("EngP_CenterRadius", resourceCulture);
            }
        }
        
        public static string EngP_ItemsTotal {
            get {
                return ResourceManager.GetString("EngP_ItemsTotal", resourceCulture);
            }
        }
        
        public static string EngP_StartAngle2 {
            get {
                return ResourceManager.GetString("EngP_StartAngle2", resourceCulture);
            }
        }
        
        public static string EngP_ItemAngle {
            get {
                return ResourceManager.GetString("EngP_ItemAngle", resourceCulture);
            }
        }
        
        public static string EngP_EvenDist {
            get {
                return ResourceManager.GetString("EngP_EvenDist", resourceCulture);
            }
        }
        
        public static string EngP_RotateObjects {
            get {
                return ResourceManager.GetString("EngP_RotateObjects", resourceCulture);
            }
        }
        
        public static string EngP_CCW {
            get {
                return ResourceManager.GetString("EngP_CCW", resourceCulture);
            }
        }
        
        public static string EngP_EngraveStyle {
            get {
                return ResourceManager.GetString("EngP_EngraveStyle", resourceCulture);
            }
        }
        
        public static string EngP_PointCloud {
            get {
                return ResourceManager.GetString("EngP_PointCloud", resourceCulture);
            }
        }

        public static string EngP_LineFill {
            get {
                return ResourceManager.GetString("EngP_LineFill", resourceCulture);
            }
        }
        
        public static string EngP_CustomShape {
            get {
                return ResourceManager.GetString("EngP_CustomShape", resourceCulture);
            }
        }
        
        public static string EngP_ModuleBottomMargin {
            get {
                return ResourceManager.GetString("EngP_ModuleBottomMargin", resourceCulture);
            }
        }

        public static string EngP_FillDotSpacing {
            get {
                return ResourceManager.GetString("EngP_FillDotSpacing", resourceCulture);
            }
        }

        public static string EngP_FillStyle {
            get {
                return ResourceManager.GetString("EngP_FillStyle", resourceCulture);
            }
        }
        
        public static string EngP_CellIndependent {
            get {
                return ResourceManager.GetString("EngP_CellIndependent", resourceCulture);
            }
        }
        
        public static string EngP_CellMerged {
            get {
                return ResourceManager.GetString("EngP_CellMerged", resourceCulture);
            }
        }

        public static string EngP_FillPasses {
            get {
                return ResourceManager.GetString("EngP_FillPasses", resourceCulture);
            }
        }
        
        public static string EngP_StartAngle3 {
            get {
                return ResourceManager.GetString("EngP_StartAngle3", resourceCulture);
            }
        }
        
        public static string EngP_StepAngle3 {
            get {
                return ResourceManager.GetString("EngP_StepAngle3", resourceCulture);
            }
        }
        
        public static string EngP_InnerMargin {
            get {
                return ResourceManager.GetString("EngP_InnerMargin", resourceCulture);
            }
        }

        public static string EngP_Density {
            get {
                return ResourceManager.GetString("EngP_Density", resourceCulture);
            }
        }
        
        public static string EngP_LineConnect {
            get {
                return ResourceManager.GetString("EngP_LineConnect", resourceCulture);
            }
        }
        
        public static string EngP_Start {
            get {
                return ResourceManager.GetString("EngP_Start", resourceCulture);
            }
        }
        
        public static string EngP_End {
            get {
                return ResourceManager.GetString("EngP_End", resourceCulture);
            }
        }
        
        public static string EngP_StatusUndefined {
            get {
                return ResourceManager.GetString("EngP_StatusUndefined", resourceCulture);
            }
        }

        public static string EngP_HintCustom {
            get {
                return ResourceManager.GetString("EngP_HintCustom", resourceCulture);
            }
        }

        public static string EngP_HorzEngrave {
            get {
                return ResourceManager.GetString("EngP_HorzEngrave", resourceCulture);
            }
        }
        
        public static string EngP_FillMode {
            get {
                return ResourceManager.GetString("EngP_FillMode", resourceCulture);
            }
        }
        
        public static string EngP_BowConnect {
            get {
                return ResourceManager.GetString("EngP_BowConnect", resourceCulture);
            }
        }

        public static string EngP_ParaNoConn {
            get {
                return ResourceManager.GetString("EngP_ParaNoConn", resourceCulture);
            }
        }

        public static string EngP_ZSingle {
            get {
                return ResourceManager.GetString("EngP_ZSingle", resourceCulture);
            }
        }

        public static string EngP_LineSpacing {
            get {
                return ResourceManager.GetString("EngP_LineSpacing", resourceCulture);
            }
        }

        public static string EngP_Enable3D {
            get {
                return ResourceManager.GetString("EngP_Enable3D", resourceCulture);
            }
        }
        
        public static string EngP_ModelSource {
            get {
                return ResourceManager.GetString("EngP_ModelSource", resourceCulture);
            }
        }
        
        public static string EngP_CenterX {
            get {
                return ResourceManager.GetString("EngP_CenterX", resourceCulture);
            }
        }
        
        public static string EngP_CenterY {
            get {
                return ResourceManager.GetString("EngP_CenterY", resourceCulture);
            }
        }
        
        public static string EngP_Rotation {
            get {
                return ResourceManager.GetString("EngP_Rotation", resourceCulture);
            }
        }
        
        public static string EngP_ParamHeader {
            get {
                return ResourceManager.GetString("EngP_ParamHeader", resourceCulture);
            }
        }
        
        public static string EngP_RadiusR {
            get {
                return ResourceManager.GetString("EngP_RadiusR", resourceCulture);
            }
        }
        
        public static string EngP_Calculate {
            get {
                return ResourceManager.GetString("EngP_Calculate", resourceCulture);
            }
        }
        
        public static string EngP_ThicknessT {
            get {
                return ResourceManager.GetString("EngP_ThicknessT", resourceCulture);
            }
        }
        
        public static string EngP_WorkHeight {
            get {
                return ResourceManager.GetString("EngP_WorkHeight", resourceCulture);
            }
        }
        
        public static string EngP_AboveZ {
            get {
                return ResourceManager.GetString("EngP_AboveZ", resourceCulture);
            }
        }
        
        public static string EngP_AlignCenter {
            get {
                return ResourceManager.GetString("EngP_AlignCenter", resourceCulture);
            }
        }
        
        public static string EngP_BelowZ {
            get {
                return ResourceManager.GetString("EngP_BelowZ", resourceCulture);
            }
        }

        public static string FillDlg_Title {
            get {
                return ResourceManager.GetString("FillDlg_Title", resourceCulture);
            }
        }

        public static string FillDlg_EnableOutline {
            get {
                return ResourceManager.GetString("FillDlg_EnableOutline", resourceCulture);
            }
        }
        
        public static string FillDlg_TtOutlineFirst {
            get {
                return ResourceManager.GetString("FillDlg_TtOutlineFirst", resourceCulture);
            }
        }

        public static string FillDlg_Fill1 {
            get {
                return ResourceManager.GetString("FillDlg_Fill1", resourceCulture);
            }
        }
        
        public static string FillDlg_Fill2 {
            get {
                return ResourceManager.GetString("FillDlg_Fill2", resourceCulture);
            }
        }
        
        public static string FillDlg_Fill3 {
            get {
                return ResourceManager.GetString("FillDlg_Fill3", resourceCulture);
            }
        }
        
        public static string FillDlg_TtFill1 {
            get {
                return ResourceManager.GetString("FillDlg_TtFill1", resourceCulture);
            }
        }
        
        public static string FillDlg_TtFill2 {
            get {
                return ResourceManager.GetString("FillDlg_TtFill2", resourceCulture);
            }
        }

        public static string FillDlg_TtFill3 {
            get {
                return ResourceManager.GetString("FillDlg_TtFill3", resourceCulture);
            }
        }

        public static string FillDlg_Enable {
            get {
                return ResourceManager.GetString("FillDlg_Enable", resourceCulture);
            }
        }

        public static string FillDlg_Reverse {
            get {
                return ResourceManager.GetString("FillDlg_Reverse", resourceCulture);
            }
        }
        
        public static string FillDlg_EdgeOnce {
            get {
                return ResourceManager.GetString("FillDlg_EdgeOnce", resourceCulture);
            }
        }
        
        public static string FillDlg_CrossFill {
            get {
                return ResourceManager.GetString("FillDlg_CrossFill", resourceCulture);
            }
        }
        
        public static string FillDlg_Type {
            get {
                return ResourceManager.GetString("FillDlg_Type", resourceCulture);
            }
        }
        
        public static string FillDlg_TtSwitchHatch {
            get {
                return ResourceManager.GetString("FillDlg_TtSwitchHatch", resourceCulture);
            }
        }
        
        public static string FillDlg_HatchInitial {
            get {
                return ResourceManager.GetString("FillDlg_HatchInitial", resourceCulture);
            }
        }

        public static string FillDlg_Angle {
            get {
                return ResourceManager.GetString("FillDlg_Angle", resourceCulture);
            }
        }
        
        public static string FillDlg_Degree {
            get {
                return ResourceManager.GetString("FillDlg_Degree", resourceCulture);
            }
        }
        
        public static string FillDlg_OutlineColor {
            get {
                return ResourceManager.GetString("FillDlg_OutlineColor", resourceCulture);
            }
        }
        
        public static string FillDlg_TtOutlineColor {
            get {
                return ResourceManager.GetString("FillDlg_TtOutlineColor", resourceCulture);
            }
        }

        public static string FillDlg_FillColor {
            get {
                return ResourceManager.GetString("FillDlg_FillColor", resourceCulture);
            }
        }
        
        public static string FillDlg_TtFillColor {
            get {
                return ResourceManager.GetString("FillDlg_TtFillColor", resourceCulture);
            }
        }
        
        public static string FillDlg_LineSpacing {
            get {
                return ResourceManager.GetString("FillDlg_LineSpacing", resourceCulture);
            }
        }
        
        public static string FillDlg_TtLineSpacing {
            get {
                return ResourceManager.GetString("FillDlg_TtLineSpacing", resourceCulture);
            }
        }
        
        public static string FillDlg_ConnectTolerance {
            get {
                return ResourceManager.GetString("FillDlg_ConnectTolerance", resourceCulture);
            }
        }
        
        public static string FillDlg_TtConnectTolerance {
            get {
                return ResourceManager.GetString("FillDlg_TtConnectTolerance", resourceCulture);
            }
        }
        
        public static string FillDlg_RatioUnit {
            get {
                return ResourceManager.GetString("FillDlg_RatioUnit", resourceCulture);
            }
        }
        
        public static string FillDlg_Mm {
            get {
                return ResourceManager.GetString("FillDlg_Mm", resourceCulture);
            }
        }
        
        public static string FillDlg_DistEvenly {
            get {
                return ResourceManager.GetString("FillDlg_DistEvenly", resourceCulture);
            }
        }

        public static string FillDlg_Margin {
            get {
                return ResourceManager.GetString("FillDlg_Margin", resourceCulture);
            }
        }
        
        public static string FillDlg_TtMargin {
            get {
                return ResourceManager.GetString("FillDlg_TtMargin", resourceCulture);
            }
        }

        public static string FillDlg_StartOffset {
            get {
                return ResourceManager.GetString("FillDlg_StartOffset", resourceCulture);
            }
        }
        
        public static string FillDlg_TtStartOffset {
            get {
                return ResourceManager.GetString("FillDlg_TtStartOffset", resourceCulture);
            }
        }
        
        public static string FillDlg_EndOffset {
            get {
                return ResourceManager.GetString("FillDlg_EndOffset", resourceCulture);
            }
        }
        
        public static string FillDlg_TtEndOffset {
            get {
                return ResourceManager.GetString("FillDlg_TtEndOffset", resourceCulture);
            }
        }
        
        public static string FillDlg_LineIndent {
            get {
                return ResourceManager.GetString("FillDlg_LineIndent", resourceCulture);
            }
        }
        
        public static string FillDlg_TtLineIndent {
            get {
                return ResourceManager.GetString("FillDlg_TtLineIndent", resourceCulture);
            }
        }

        public static string FillDlg_BorderRings {
            get {
                return ResourceManager.GetString("FillDlg_BorderRings", resourceCulture);
            }
        }
        
        public static string FillDlg_TtBorderRings {
            get {
                return ResourceManager.GetString("FillDlg_TtBorderRings", resourceCulture);
            }
        }
        
        public static string FillDlg_RingSpacing {
            get {
                return ResourceManager.GetString("FillDlg_RingSpacing", resourceCulture);
            }
        }
        
        public static string FillDlg_TtRingSpacing {
            get {
                return ResourceManager.GetString("FillDlg_TtRingSpacing", resourceCulture);
            }
        }
        
        public static string FillDlg_AutoRotate {
            get {
                return ResourceManager.GetString("FillDlg_AutoRotate", resourceCulture);
            }
        }
        
        public static string FillDlg_TtAutoRotate {
            get {
                return ResourceManager.GetString("FillDlg_TtAutoRotate", resourceCulture);
            }
        }
        
        public static string FillDlg_TtRotateAngle {
            get {
                return ResourceManager.GetString("FillDlg_TtRotateAngle", resourceCulture);
            }
        }
        
        public static string FillDlg_OkO {
            get {
                return ResourceManager.GetString("FillDlg_OkO", resourceCulture);
            }
        }
        
        public static string FillDlg_CancelC {
            get {
                return ResourceManager.GetString("FillDlg_CancelC", resourceCulture);
            }
        }

        public static string FillDlg_DeleteFill {
            get {
                return ResourceManager.GetString("FillDlg_DeleteFill", resourceCulture);
            }
        }

        public static string FillDlg_KeepIndependent {
            get {
                return ResourceManager.GetString("FillDlg_KeepIndependent", resourceCulture);
            }
        }

        public static string RScale_Title {
            get {
                return ResourceManager.GetString("RScale_Title", resourceCulture);
            }
        }
        
        public static string RScale_RotarySettings {
            get {
                return ResourceManager.GetString("RScale_RotarySettings", resourceCulture);
            }
        }
        
        public static string RScale_Diameter {
            get {
                return ResourceManager.GetString("RScale_Diameter", resourceCulture);
            }
        }
        
        public static string RScale_TtDiameter {
            get {
                return ResourceManager.GetString("RScale_TtDiameter", resourceCulture);
            }
        }
        
        public static string RScale_Mm {
            get {
                return ResourceManager.GetString("RScale_Mm", resourceCulture);
            }
        }

        public static string RScale_StartAngle {
            get {
                return ResourceManager.GetString("RScale_StartAngle", resourceCulture);
            }
        }
        
        public static string RScale_TtStartAngle {
            get {
                return ResourceManager.GetString("RScale_TtStartAngle", resourceCulture);
            }
        }
        
        public static string RScale_Degree {
            get {
                return ResourceManager.GetString("RScale_Degree", resourceCulture);
            }
        }
        
        public static string RScale_IncludeAngle {
            get {
                return ResourceManager.GetString("RScale_IncludeAngle", resourceCulture);
            }
        }
        
        public static string RScale_TtIncludeAngle {
            get {
                return ResourceManager.GetString("RScale_TtIncludeAngle", resourceCulture);
            }
        }

        public static string RScale_TickCount {
            get {
                return ResourceManager.GetString("RScale_TickCount", resourceCulture);
            }
        }
        
        public static string RScale_TtTickCount {
            get {
                return ResourceManager.GetString("RScale_TtTickCount", resourceCulture);
            }
        }
        
        public static string RScale_CenterOffset {
            get {
                return ResourceManager.GetString("RScale_CenterOffset", resourceCulture);
            }
        }
        
        public static string RScale_TtCenterOffset {
            get {
                return ResourceManager.GetString("RScale_TtCenterOffset", resourceCulture);
            }
        }

        public static string RScale_LineDir {
            get {
                return ResourceManager.GetString("RScale_LineDir", resourceCulture);
            }
        }
        
        public static string RScale_TtDirection {
            get {
                return ResourceManager.GetString("RScale_TtDirection", resourceCulture);
            }
        }
        
        public static string RScale_TabLine1 {
            get {
                return ResourceManager.GetString("RScale_TabLine1", resourceCulture);
            }
        }
        
        public static string RScale_TabLine2 {
            get {
                return ResourceManager.GetString("RScale_TabLine2", resourceCulture);
            }
        }
        
        public static string RScale_LineLength {
            get {
                return ResourceManager.GetString("RScale_LineLength", resourceCulture);
            }
        }
        
        public static string RScale_TtLineLength {
            get {
                return ResourceManager.GetString("RScale_TtLineLength", resourceCulture);
            }
        }
        
        public static string RScale_LineWidth {
            get {
                return ResourceManager.GetString("RScale_LineWidth", resourceCulture);
            }
        }
        
        public static string RScale_TtLineWidth {
            get {
                return ResourceManager.GetString("RScale_TtLineWidth", resourceCulture);
            }
        }

        public static string RScale_LineParams {
            get {
                return ResourceManager.GetString("RScale_LineParams", resourceCulture);
            }
        }
        
        public static string RScale_ShowText {
            get {
                return ResourceManager.GetString("RScale_ShowText", resourceCulture);
            }
        }
        
        public static string RScale_TtShowText {
            get {
                return ResourceManager.GetString("RScale_TtShowText", resourceCulture);
            }
        }

        public static string RScale_TextParams {
            get {
                return ResourceManager.GetString("RScale_TextParams", resourceCulture);
            }
        }
        
        public static string RScale_StartValue {
            get {
                return ResourceManager.GetString("RScale_StartValue", resourceCulture);
            }
        }
        
        public static string RScale_TtStartValue {
            get {
                return ResourceManager.GetString("RScale_TtStartValue", resourceCulture);
            }
        }
        
        public static string RScale_Decimals {
            get {
                return ResourceManager.GetString("RScale_Decimals", resourceCulture);
            }
        }
        
        public static string RScale_TtDecimals {
            get {
                return ResourceManager.GetString("RScale_TtDecimals", resourceCulture);
            }
        }

        public static string RScale_Increment {
            get {
                return ResourceManager.GetString("RScale_Increment", resourceCulture);
            }
        }
        
        public static string RScale_TtIncrement {
            get {
                return ResourceManager.GetString("RScale_TtIncrement", resourceCulture);
            }
        }
        
        public static string RScale_RotateAngle {
            get {
                return ResourceManager.GetString("RScale_RotateAngle", resourceCulture);
            }
        }
        
        public static string RScale_TtRotateAngle {
            get {
                return ResourceManager.GetString("RScale_TtRotateAngle", resourceCulture);
            }
        }
        
        public static string RScale_TextLineDist {
            get {
                return ResourceManager.GetString("RScale_TextLineDist", resourceCulture);
            }
        }
        
        public static string RScale_TtTextLineDist {
            get {
                return ResourceManager.GetString("RScale_TtTextLineDist", resourceCulture);
            }
        }

        public static string RScale_FontLabel {
            get {
                return ResourceManager.GetString("RScale_FontLabel", resourceCulture);
            }
        }
        
        public static string RScale_TtFont {
            get {
                return ResourceManager.GetString("RScale_TtFont", resourceCulture);
            }
        }
        
        public static string RScale_TextHeight {
            get {
                return ResourceManager.GetString("RScale_TextHeight", resourceCulture);
            }
        }
        
        public static string RScale_TtTextHeight {
            get {
                return ResourceManager.GetString("RScale_TtTextHeight", resourceCulture);
            }
        }
        
        public static string RScale_CharSpacing {
            get {
                return ResourceManager.GetString("RScale_CharSpacing", resourceCulture);
            }
        }
        
        public static string RScale_TtCharSpacing {
            get {
                return ResourceManager.GetString("RScale_TtCharSpacing", resourceCulture);
            }
        }

        public static string RScale_Enable {
            get {
                return ResourceManager.GetString("RScale_Enable", resourceCulture);
            }
        }
        
        public static string RScale_Every {
            get {
                return ResourceManager.GetString("RScale_Every", resourceCulture);
            }
        }
        
        public static string RScale_LinesEngraveOnce {
            get {
                return ResourceManager.GetString("RScale_LinesEngraveOnce", resourceCulture);
            }
        }
        
        public static string RScale_PreviewPath {
            get {
                return ResourceManager.GetString("RScale_PreviewPath", resourceCulture);
            }
        }
        
        public static string RScale_Generate3D {
            get {
                return ResourceManager.GetString("RScale_Generate3D", resourceCulture);
            }
        }
        
        public static string RScale_End {
            get {
                return ResourceManager.GetString("RScale_End", resourceCulture);
            }
        }

        public static string RScale_ExportParams {
            get {
                return ResourceManager.GetString("RScale_ExportParams", resourceCulture);
            }
        }
        
        public static string RScale_ImportParams {
            get {
                return ResourceManager.GetString("RScale_ImportParams", resourceCulture);
            }
        }
        
        public static string RScale_Advanced {
            get {
                return ResourceManager.GetString("RScale_Advanced", resourceCulture);
            }
        }

        public static string Welcome_Greeting {
            get {
                return ResourceManager.GetString("Welcome_Greeting", resourceCulture);
            }
        }

        public static string Welcome_StartHint {
            get {
                return ResourceManager.GetString("Welcome_StartHint", resourceCulture);
            }
        }

        public static string Welcome_NewProject {
            get {
                return ResourceManager.GetString("Welcome_NewProject", resourceCulture);
            }
        }

        public static string Welcome_OpenProject {
            get {
                return ResourceManager.GetString("Welcome_OpenProject", resourceCulture);
            }
        }

        public static string Welcome_OpenSample {
            get {
                return ResourceManager.GetString("Welcome_OpenSample", resourceCulture);
            }
        }

        public static string Welcome_RecentModels {
            get {
                return ResourceManager.GetString("Welcome_RecentModels", resourceCulture);
            }
        }

        public static string Dlg_SaveChangesQ {
            get {
                return ResourceManager.GetString("Dlg_SaveChangesQ", resourceCulture);
            }
        }

        public static string Dlg_SaveChangesBody {
            get {
                return ResourceManager.GetString("Dlg_SaveChangesBody", resourceCulture);
            }
        }

        public static string Dlg_UnsavedChanges {
            get {
                return ResourceManager.GetString("Dlg_UnsavedChanges", resourceCulture);
            }
        }

        public static string Dlg_SaveModelQ {
            get {
                return ResourceManager.GetString("Dlg_SaveModelQ", resourceCulture);
            }
        }

        public static string Dlg_SaveModelBody {
            get {
                return ResourceManager.GetString("Dlg_SaveModelBody", resourceCulture);
            }
        }

        public static string Dlg_ImportTitle {
            get {
                return ResourceManager.GetString("Dlg_ImportTitle", resourceCulture);
            }
        }

        public static string Dlg_ImportWhereQ {
            get {
                return ResourceManager.GetString("Dlg_ImportWhereQ", resourceCulture);
            }
        }

        public static string Dlg_ImportNewModel {
            get {
                return ResourceManager.GetString("Dlg_ImportNewModel", resourceCulture);
            }
        }

        public static string Dlg_ImportMerge {
            get {
                return ResourceManager.GetString("Dlg_ImportMerge", resourceCulture);
            }
        }
    }
}
