namespace TELVIBEX.Resources.Localization {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Strings {

        public static string DocExp_TtToggleVisibility {
            get { return ResourceManager.GetString("DocExp_TtToggleVisibility", resourceCulture); }
        }

        public static string DocExp_EmptyHint {
            get { return ResourceManager.GetString("DocExp_EmptyHint", resourceCulture); }
        }

        public static string DocExp_AllHidden {
            get { return ResourceManager.GetString("DocExp_AllHidden", resourceCulture); }
        }

        public static string DocExp_HeaderName {
            get { return ResourceManager.GetString("DocExp_HeaderName", resourceCulture); }
        }

        public static string DocExp_HeaderType {
            get { return ResourceManager.GetString("DocExp_HeaderType", resourceCulture); }
        }

        public static string LayP_LayerObjects {
            get { return ResourceManager.GetString("LayP_LayerObjects", resourceCulture); }
        }

        public static string LayP_NoLayerObjects {
            get { return ResourceManager.GetString("LayP_NoLayerObjects", resourceCulture); }
        }

        public static string LayP_LayerMenu {
            get { return ResourceManager.GetString("LayP_LayerMenu", resourceCulture); }
        }

        public static string LayP_MoveEntities {
            get { return ResourceManager.GetString("LayP_MoveEntities", resourceCulture); }
        }

        public static string LayP_SelectAllEntities {
            get { return ResourceManager.GetString("LayP_SelectAllEntities", resourceCulture); }
        }

        public static string LayV_Color {
            get { return ResourceManager.GetString("LayV_Color", resourceCulture); }
        }

        public static string LayV_Opacity {
            get { return ResourceManager.GetString("LayV_Opacity", resourceCulture); }
        }

        public static string LayV_Mode {
            get { return ResourceManager.GetString("LayV_Mode", resourceCulture); }
        }

        public static string LayV_LineStyle {
            get { return ResourceManager.GetString("LayV_LineStyle", resourceCulture); }
        }

        public static string LayV_LineWeight {
            get { return ResourceManager.GetString("LayV_LineWeight", resourceCulture); }
        }

        public static string BSR_AlwaysTop {
            get { return ResourceManager.GetString("BSR_AlwaysTop", resourceCulture); }
        }

        public static string BSR_AlwaysCurrent {
            get { return ResourceManager.GetString("BSR_AlwaysCurrent", resourceCulture); }
        }

        public static string BSR_SetSelectedAsCurrent {
            get { return ResourceManager.GetString("BSR_SetSelectedAsCurrent", resourceCulture); }
        }

        public static string Interp_Name {
            get { return ResourceManager.GetString("Interp_Name", resourceCulture); }
        }

        public static string Interp_Layer {
            get { return ResourceManager.GetString("Interp_Layer", resourceCulture); }
        }

        public static string TfmP_Position {
            get { return ResourceManager.GetString("TfmP_Position", resourceCulture); }
        }

        public static string TfmP_Size {
            get { return ResourceManager.GetString("TfmP_Size", resourceCulture); }
        }

        public static string TfmP_DirectionYaw {
            get { return ResourceManager.GetString("TfmP_DirectionYaw", resourceCulture); }
        }

        public static string TfmP_TtPosAnchor {
            get { return ResourceManager.GetString("TfmP_TtPosAnchor", resourceCulture); }
        }

        public static string TfmP_TtLockAspect {
            get { return ResourceManager.GetString("TfmP_TtLockAspect", resourceCulture); }
        }

        public static string AdvEng_Title {
            get { return ResourceManager.GetString("AdvEng_Title", resourceCulture); }
        }

        public static string AdvEng_JumpSpeed {
            get { return ResourceManager.GetString("AdvEng_JumpSpeed", resourceCulture); }
        }

        public static string AdvEng_MmPerSec {
            get { return ResourceManager.GetString("AdvEng_MmPerSec", resourceCulture); }
        }

        public static string AdvEng_JumpPosDelay {
            get { return ResourceManager.GetString("AdvEng_JumpPosDelay", resourceCulture); }
        }

        public static string AdvEng_MicroSec {
            get { return ResourceManager.GetString("AdvEng_MicroSec", resourceCulture); }
        }

        public static string AdvEng_JumpDistDelay {
            get { return ResourceManager.GetString("AdvEng_JumpDistDelay", resourceCulture); }
        }

        public static string AdvEng_Mm {
            get { return ResourceManager.GetString("AdvEng_Mm", resourceCulture); }
        }

        public static string AdvEng_DotTime {
            get { return ResourceManager.GetString("AdvEng_DotTime", resourceCulture); }
        }

        public static string AdvEng_VectorPointMode {
            get { return ResourceManager.GetString("AdvEng_VectorPointMode", resourceCulture); }
        }

        public static string AdvEng_PulsesPerPoint {
            get { return ResourceManager.GetString("AdvEng_PulsesPerPoint", resourceCulture); }
        }

        public static string AdvEng_MarkStep {
            get { return ResourceManager.GetString("AdvEng_MarkStep", resourceCulture); }
        }

        public static string AdvEng_Jitter {
            get { return ResourceManager.GetString("AdvEng_Jitter", resourceCulture); }
        }

        public static string AdvEng_Diameter {
            get { return ResourceManager.GetString("AdvEng_Diameter", resourceCulture); }
        }

        public static string AdvEng_Spacing {
            get { return ResourceManager.GetString("AdvEng_Spacing", resourceCulture); }
        }

        public static string AdvEng_OkO {
            get { return ResourceManager.GetString("AdvEng_OkO", resourceCulture); }
        }

        public static string AdvEng_CancelC {
            get { return ResourceManager.GetString("AdvEng_CancelC", resourceCulture); }
        }

        public static string PenName_Title {
            get { return ResourceManager.GetString("PenName_Title", resourceCulture); }
        }

        public static string RotAdv_Title {
            get { return ResourceManager.GetString("RotAdv_Title", resourceCulture); }
        }

        public static string RotAdv_StartAngle {
            get { return ResourceManager.GetString("RotAdv_StartAngle", resourceCulture); }
        }

        public static string RotAdv_TtStartAngle {
            get { return ResourceManager.GetString("RotAdv_TtStartAngle", resourceCulture); }
        }

        public static string RotAdv_CenterOffset {
            get { return ResourceManager.GetString("RotAdv_CenterOffset", resourceCulture); }
        }

        public static string RotAdv_TtCenterOffset {
            get { return ResourceManager.GetString("RotAdv_TtCenterOffset", resourceCulture); }
        }

        public static string RotAdv_ScaleLayers {
            get { return ResourceManager.GetString("RotAdv_ScaleLayers", resourceCulture); }
        }

        public static string RotAdv_TtScaleLayers {
            get { return ResourceManager.GetString("RotAdv_TtScaleLayers", resourceCulture); }
        }

        public static string RotFnLib_Title {
            get { return ResourceManager.GetString("RotFnLib_Title", resourceCulture); }
        }

        public static string RotFnLib_SettingsBtn {
            get { return ResourceManager.GetString("RotFnLib_SettingsBtn", resourceCulture); }
        }

        public static string RotMv_Title {
            get { return ResourceManager.GetString("RotMv_Title", resourceCulture); }
        }

        public static string RotMv_Move {
            get { return ResourceManager.GetString("RotMv_Move", resourceCulture); }
        }

        public static string RotMv_Absolute {
            get { return ResourceManager.GetString("RotMv_Absolute", resourceCulture); }
        }

        public static string RotMv_Relative {
            get { return ResourceManager.GetString("RotMv_Relative", resourceCulture); }
        }

        public static string RotP_RotaryAxis {
            get { return ResourceManager.GetString("RotP_RotaryAxis", resourceCulture); }
        }

        public static string RotP_PosLimit {
            get { return ResourceManager.GetString("RotP_PosLimit", resourceCulture); }
        }

        public static string RotP_Origin {
            get { return ResourceManager.GetString("RotP_Origin", resourceCulture); }
        }

        public static string RotP_NegLimit {
            get { return ResourceManager.GetString("RotP_NegLimit", resourceCulture); }
        }

        public static string RotP_Anchor {
            get { return ResourceManager.GetString("RotP_Anchor", resourceCulture); }
        }

        public static string RotP_MoveTo {
            get { return ResourceManager.GetString("RotP_MoveTo", resourceCulture); }
        }

        public static string RotP_GoToZero {
            get { return ResourceManager.GetString("RotP_GoToZero", resourceCulture); }
        }

        public static string RotP_Home {
            get { return ResourceManager.GetString("RotP_Home", resourceCulture); }
        }

        public static string RotP_GoToP {
            get { return ResourceManager.GetString("RotP_GoToP", resourceCulture); }
        }

        public static string RotP_Speed {
            get { return ResourceManager.GetString("RotP_Speed", resourceCulture); }
        }

        public static string RotP_JogStep {
            get { return ResourceManager.GetString("RotP_JogStep", resourceCulture); }
        }

        public static string RotP_XYStageBtn {
            get { return ResourceManager.GetString("RotP_XYStageBtn", resourceCulture); }
        }

        public static string RotP_ZAxisBtn {
            get { return ResourceManager.GetString("RotP_ZAxisBtn", resourceCulture); }
        }

        public static string RotP_SettingsBtn {
            get { return ResourceManager.GetString("RotP_SettingsBtn", resourceCulture); }
        }

        public static string RotRing_Title {
            get { return ResourceManager.GetString("RotRing_Title", resourceCulture); }
        }

        public static string RotRing_TextSettings {
            get { return ResourceManager.GetString("RotRing_TextSettings", resourceCulture); }
        }

        public static string RotRing_Content {
            get { return ResourceManager.GetString("RotRing_Content", resourceCulture); }
        }

        public static string RotRing_RotateAngle {
            get { return ResourceManager.GetString("RotRing_RotateAngle", resourceCulture); }
        }

        public static string RotRing_CharSpacing {
            get { return ResourceManager.GetString("RotRing_CharSpacing", resourceCulture); }
        }

        public static string RotRing_TextHeight {
            get { return ResourceManager.GetString("RotRing_TextHeight", resourceCulture); }
        }

        public static string RotRing_WorkDiameter {
            get { return ResourceManager.GetString("RotRing_WorkDiameter", resourceCulture); }
        }

        public static string RotRing_Outer {
            get { return ResourceManager.GetString("RotRing_Outer", resourceCulture); }
        }

        public static string RotRing_Inner {
            get { return ResourceManager.GetString("RotRing_Inner", resourceCulture); }
        }

        public static string RotRing_FontSettings {
            get { return ResourceManager.GetString("RotRing_FontSettings", resourceCulture); }
        }

        public static string RotRing_FontLabel {
            get { return ResourceManager.GetString("RotRing_FontLabel", resourceCulture); }
        }

        public static string RotRing_Bold {
            get { return ResourceManager.GetString("RotRing_Bold", resourceCulture); }
        }

        public static string RotRing_TextParams {
            get { return ResourceManager.GetString("RotRing_TextParams", resourceCulture); }
        }

        public static string RotRing_Advanced {
            get { return ResourceManager.GetString("RotRing_Advanced", resourceCulture); }
        }

        public static string RotRing_ExportParams {
            get { return ResourceManager.GetString("RotRing_ExportParams", resourceCulture); }
        }

        public static string RotRing_ImportParams {
            get { return ResourceManager.GetString("RotRing_ImportParams", resourceCulture); }
        }

        public static string RotRing_Preview3D {
            get { return ResourceManager.GetString("RotRing_Preview3D", resourceCulture); }
        }

        public static string RotRing_PreviewPath {
            get { return ResourceManager.GetString("RotRing_PreviewPath", resourceCulture); }
        }

        public static string RotRing_End {
            get { return ResourceManager.GetString("RotRing_End", resourceCulture); }
        }

        public static string RotRing_AutoText {
            get { return ResourceManager.GetString("RotRing_AutoText", resourceCulture); }
        }

        public static string RotRing_Enable {
            get { return ResourceManager.GetString("RotRing_Enable", resourceCulture); }
        }

        public static string RotRing_Manager {
            get { return ResourceManager.GetString("RotRing_Manager", resourceCulture); }
        }

        public static string RotSet_Title {
            get { return ResourceManager.GetString("RotSet_Title", resourceCulture); }
        }

        public static string RotSetP_Unit {
            get { return ResourceManager.GetString("RotSetP_Unit", resourceCulture); }
        }

        public static string RotSetP_AxisUnit {
            get { return ResourceManager.GetString("RotSetP_AxisUnit", resourceCulture); }
        }

        public static string RotSetP_Backlash {
            get { return ResourceManager.GetString("RotSetP_Backlash", resourceCulture); }
        }

        public static string RotSetP_MotorReverse {
            get { return ResourceManager.GetString("RotSetP_MotorReverse", resourceCulture); }
        }

        public static string RotSetP_JogReverse {
            get { return ResourceManager.GetString("RotSetP_JogReverse", resourceCulture); }
        }

        public static string RotSetP_LimitLevel {
            get { return ResourceManager.GetString("RotSetP_LimitLevel", resourceCulture); }
        }

        public static string RotSetP_HomeLevel {
            get { return ResourceManager.GetString("RotSetP_HomeLevel", resourceCulture); }
        }

        public static string RotSetP_AnchorLevel {
            get { return ResourceManager.GetString("RotSetP_AnchorLevel", resourceCulture); }
        }

        public static string RotSetP_AccelTime {
            get { return ResourceManager.GetString("RotSetP_AccelTime", resourceCulture); }
        }

        public static string RotSetP_Timeout {
            get { return ResourceManager.GetString("RotSetP_Timeout", resourceCulture); }
        }

        public static string RotSetP_PosDelay {
            get { return ResourceManager.GetString("RotSetP_PosDelay", resourceCulture); }
        }

        public static string RotSetP_AxisDirHeader {
            get { return ResourceManager.GetString("RotSetP_AxisDirHeader", resourceCulture); }
        }

        public static string RotSetP_SetAxisDir {
            get { return ResourceManager.GetString("RotSetP_SetAxisDir", resourceCulture); }
        }

        public static string RotSetP_AfterEngrave {
            get { return ResourceManager.GetString("RotSetP_AfterEngrave", resourceCulture); }
        }

        public static string RotSetP_ExternalHome {
            get { return ResourceManager.GetString("RotSetP_ExternalHome", resourceCulture); }
        }

        public static string RotSetP_ExternalPosJog {
            get { return ResourceManager.GetString("RotSetP_ExternalPosJog", resourceCulture); }
        }

        public static string RotSetP_ExternalNegJog {
            get { return ResourceManager.GetString("RotSetP_ExternalNegJog", resourceCulture); }
        }

        public static string RotSetP_HomeReverse {
            get { return ResourceManager.GetString("RotSetP_HomeReverse", resourceCulture); }
        }

        public static string RotSetP_HomeMode {
            get { return ResourceManager.GetString("RotSetP_HomeMode", resourceCulture); }
        }

        public static string RotSetP_HomeEnd {
            get { return ResourceManager.GetString("RotSetP_HomeEnd", resourceCulture); }
        }

        public static string RotSetP_LimitMode {
            get { return ResourceManager.GetString("RotSetP_LimitMode", resourceCulture); }
        }

        public static string RotSetP_UseSoftLimit {
            get { return ResourceManager.GetString("RotSetP_UseSoftLimit", resourceCulture); }
        }

        public static string RotSetP_SpeedRange {
            get { return ResourceManager.GetString("RotSetP_SpeedRange", resourceCulture); }
        }

        public static string RotSetP_WorkpieceShape {
            get { return ResourceManager.GetString("RotSetP_WorkpieceShape", resourceCulture); }
        }

        public static string RotSetP_Import {
            get { return ResourceManager.GetString("RotSetP_Import", resourceCulture); }
        }

        public static string RotSetP_SelectFromDoc {
            get { return ResourceManager.GetString("RotSetP_SelectFromDoc", resourceCulture); }
        }

        public static string RotSetP_None {
            get { return ResourceManager.GetString("RotSetP_None", resourceCulture); }
        }

        public static string Spot_Title {
            get { return ResourceManager.GetString("Spot_Title", resourceCulture); }
        }

        public static string Spot_SpotSize {
            get { return ResourceManager.GetString("Spot_SpotSize", resourceCulture); }
        }

        public static string Spot_Mm {
            get { return ResourceManager.GetString("Spot_Mm", resourceCulture); }
        }

        public static string Spot_Speed {
            get { return ResourceManager.GetString("Spot_Speed", resourceCulture); }
        }

        public static string Spot_MmPerSec {
            get { return ResourceManager.GetString("Spot_MmPerSec", resourceCulture); }
        }

        public static string Spot_Frequency {
            get { return ResourceManager.GetString("Spot_Frequency", resourceCulture); }
        }

        public static string ShapeIns_BRepTreeOf {
            get { return ResourceManager.GetString("ShapeIns_BRepTreeOf", resourceCulture); }
        }

        public static string ShapeIns_ExportJsonToClipboard {
            get { return ResourceManager.GetString("ShapeIns_ExportJsonToClipboard", resourceCulture); }
        }

        public static string VTbx_TtEditNode {
            get { return ResourceManager.GetString("VTbx_TtEditNode", resourceCulture); }
        }

        public static string VpCtx_ProjectionMode {
            get { return ResourceManager.GetString("VpCtx_ProjectionMode", resourceCulture); }
        }

        public static string MvTo_Absolute {
            get { return ResourceManager.GetString("MvTo_Absolute", resourceCulture); }
        }

        public static string MvTo_Relative {
            get { return ResourceManager.GetString("MvTo_Relative", resourceCulture); }
        }

        public static string MvTo_Speed {
            get { return ResourceManager.GetString("MvTo_Speed", resourceCulture); }
        }

        public static string XYS_XAxis {
            get { return ResourceManager.GetString("XYS_XAxis", resourceCulture); }
        }

        public static string XYS_YAxis {
            get { return ResourceManager.GetString("XYS_YAxis", resourceCulture); }
        }

        public static string XYS_PosLimit {
            get { return ResourceManager.GetString("XYS_PosLimit", resourceCulture); }
        }

        public static string XYS_Origin {
            get { return ResourceManager.GetString("XYS_Origin", resourceCulture); }
        }

        public static string XYS_NegLimit {
            get { return ResourceManager.GetString("XYS_NegLimit", resourceCulture); }
        }

        public static string XYS_Anchor {
            get { return ResourceManager.GetString("XYS_Anchor", resourceCulture); }
        }

        public static string XYS_PosSoftLimit {
            get { return ResourceManager.GetString("XYS_PosSoftLimit", resourceCulture); }
        }

        public static string XYS_NegSoftLimit {
            get { return ResourceManager.GetString("XYS_NegSoftLimit", resourceCulture); }
        }

        public static string XYS_IndexPoint {
            get { return ResourceManager.GetString("XYS_IndexPoint", resourceCulture); }
        }

        public static string XYS_MoveTo {
            get { return ResourceManager.GetString("XYS_MoveTo", resourceCulture); }
        }

        public static string XYS_GoToP {
            get { return ResourceManager.GetString("XYS_GoToP", resourceCulture); }
        }

        public static string XYS_SpeedSpaced {
            get { return ResourceManager.GetString("XYS_SpeedSpaced", resourceCulture); }
        }

        public static string XYS_CompTable {
            get { return ResourceManager.GetString("XYS_CompTable", resourceCulture); }
        }

        public static string PathTxt_Type {
            get { return ResourceManager.GetString("PathTxt_Type", resourceCulture); }
        }

        public static string PathTxt_HOffset {
            get { return ResourceManager.GetString("PathTxt_HOffset", resourceCulture); }
        }

        public static string PathTxt_DistanceToPath {
            get { return ResourceManager.GetString("PathTxt_DistanceToPath", resourceCulture); }
        }

        public static string Code_Format {
            get { return ResourceManager.GetString("Code_Format", resourceCulture); }
        }

        public static string Code_Content {
            get { return ResourceManager.GetString("Code_Content", resourceCulture); }
        }

        public static string Code_Invert {
            get { return ResourceManager.GetString("Code_Invert", resourceCulture); }
        }

        public static string Code_ShowContent {
            get { return ResourceManager.GetString("Code_ShowContent", resourceCulture); }
        }

        public static string Code_AddChecksum {
            get { return ResourceManager.GetString("Code_AddChecksum", resourceCulture); }
        }

        public static string Code_FontSettings {
            get { return ResourceManager.GetString("Code_FontSettings", resourceCulture); }
        }

        public static string Image_SelectAction {
            get { return ResourceManager.GetString("Image_SelectAction", resourceCulture); }
        }

        public static string Image_ColorAdjust {
            get { return ResourceManager.GetString("Image_ColorAdjust", resourceCulture); }
        }

        public static string Image_FilterEdge {
            get { return ResourceManager.GetString("Image_FilterEdge", resourceCulture); }
        }

        public static string Image_ArtisticEffect {
            get { return ResourceManager.GetString("Image_ArtisticEffect", resourceCulture); }
        }

        public static string Image_FillSettings {
            get { return ResourceManager.GetString("Image_FillSettings", resourceCulture); }
        }

        public static string Image_FillMode {
            get { return ResourceManager.GetString("Image_FillMode", resourceCulture); }
        }

        public static string Image_FillPoints {
            get { return ResourceManager.GetString("Image_FillPoints", resourceCulture); }
        }

        public static string Image_FillGrayscale {
            get { return ResourceManager.GetString("Image_FillGrayscale", resourceCulture); }
        }

        public static string Image_FillVertical {
            get { return ResourceManager.GetString("Image_FillVertical", resourceCulture); }
        }

        public static string Image_FillHorizontal {
            get { return ResourceManager.GetString("Image_FillHorizontal", resourceCulture); }
        }

        public static string Image_FillCross {
            get { return ResourceManager.GetString("Image_FillCross", resourceCulture); }
        }

        public static string Image_RenderDpi {
            get { return ResourceManager.GetString("Image_RenderDpi", resourceCulture); }
        }

        public static string Image_Size {
            get { return ResourceManager.GetString("Image_Size", resourceCulture); }
        }

        public static string Image_Resolution {
            get { return ResourceManager.GetString("Image_Resolution", resourceCulture); }
        }

        public static string Image_ColorMode {
            get { return ResourceManager.GetString("Image_ColorMode", resourceCulture); }
        }

        public static string Image_FilePath {
            get { return ResourceManager.GetString("Image_FilePath", resourceCulture); }
        }

        public static string Image_ChangeShape {
            get { return ResourceManager.GetString("Image_ChangeShape", resourceCulture); }
        }

        public static string ImgEng_Header {
            get { return ResourceManager.GetString("ImgEng_Header", resourceCulture); }
        }

        public static string ImgEng_FileName {
            get { return ResourceManager.GetString("ImgEng_FileName", resourceCulture); }
        }

        public static string ImgEng_Browse {
            get { return ResourceManager.GetString("ImgEng_Browse", resourceCulture); }
        }

        public static string ImgEng_DynamicReadFile {
            get { return ResourceManager.GetString("ImgEng_DynamicReadFile", resourceCulture); }
        }

        public static string ImgEng_FixedDpi {
            get { return ResourceManager.GetString("ImgEng_FixedDpi", resourceCulture); }
        }

        public static string ImgEng_Invert {
            get { return ResourceManager.GetString("ImgEng_Invert", resourceCulture); }
        }

        public static string ImgEng_TtInvert {
            get { return ResourceManager.GetString("ImgEng_TtInvert", resourceCulture); }
        }

        public static string ImgEng_UseGrayscale {
            get { return ResourceManager.GetString("ImgEng_UseGrayscale", resourceCulture); }
        }

        public static string ImgEng_Expand {
            get { return ResourceManager.GetString("ImgEng_Expand", resourceCulture); }
        }

        public static string ImgBmpDlg_Title {
            get { return ResourceManager.GetString("ImgBmpDlg_Title", resourceCulture); }
        }

        public static string ImgBmpDlg_MirrorX {
            get { return ResourceManager.GetString("ImgBmpDlg_MirrorX", resourceCulture); }
        }

        public static string ImgBmpDlg_MirrorY {
            get { return ResourceManager.GetString("ImgBmpDlg_MirrorY", resourceCulture); }
        }

        public static string ImgBmpDlg_Invert {
            get { return ResourceManager.GetString("ImgBmpDlg_Invert", resourceCulture); }
        }

        public static string ImgBmpDlg_Grayscale {
            get { return ResourceManager.GetString("ImgBmpDlg_Grayscale", resourceCulture); }
        }

        public static string ImgBmpDlg_Brighten {
            get { return ResourceManager.GetString("ImgBmpDlg_Brighten", resourceCulture); }
        }

        public static string ImgBmpDlg_Ok {
            get { return ResourceManager.GetString("ImgBmpDlg_Ok", resourceCulture); }
        }

        public static string ImgBmpDlg_Cancel {
            get { return ResourceManager.GetString("ImgBmpDlg_Cancel", resourceCulture); }
        }

        public static string ImgScanDlg_Title {
            get { return ResourceManager.GetString("ImgScanDlg_Title", resourceCulture); }
        }

        public static string ImgScanDlg_YDirScan {
            get { return ResourceManager.GetString("ImgScanDlg_YDirScan", resourceCulture); }
        }

        public static string ImgScanDlg_TtYDirScan {
            get { return ResourceManager.GetString("ImgScanDlg_TtYDirScan", resourceCulture); }
        }

        public static string ImgScanDlg_RowIncrement {
            get { return ResourceManager.GetString("ImgScanDlg_RowIncrement", resourceCulture); }
        }

        public static string ImgScanDlg_TtRowIncrement {
            get { return ResourceManager.GetString("ImgScanDlg_TtRowIncrement", resourceCulture); }
        }

        public static string ImgScanDlg_SkipLowGray {
            get { return ResourceManager.GetString("ImgScanDlg_SkipLowGray", resourceCulture); }
        }

        public static string ImgScanDlg_TtSkipLowGray {
            get { return ResourceManager.GetString("ImgScanDlg_TtSkipLowGray", resourceCulture); }
        }

        public static string ImgScanDlg_DotInterleaved {
            get { return ResourceManager.GetString("ImgScanDlg_DotInterleaved", resourceCulture); }
        }

        public static string ImgScanDlg_TtDotInterleaved {
            get { return ResourceManager.GetString("ImgScanDlg_TtDotInterleaved", resourceCulture); }
        }

        public static string ImgScanDlg_OptimizeMode {
            get { return ResourceManager.GetString("ImgScanDlg_OptimizeMode", resourceCulture); }
        }

        public static string ImgScanDlg_TtOptimizeMode {
            get { return ResourceManager.GetString("ImgScanDlg_TtOptimizeMode", resourceCulture); }
        }

        public static string ImgScanDlg_AccelDistance {
            get { return ResourceManager.GetString("ImgScanDlg_AccelDistance", resourceCulture); }
        }

        public static string ImgScanDlg_DecelDistance {
            get { return ResourceManager.GetString("ImgScanDlg_DecelDistance", resourceCulture); }
        }

        public static string ImgScanDlg_OverallOffset {
            get { return ResourceManager.GetString("ImgScanDlg_OverallOffset", resourceCulture); }
        }

        public static string ImgScanDlg_BidirOffset {
            get { return ResourceManager.GetString("ImgScanDlg_BidirOffset", resourceCulture); }
        }

        public static string ImgScanDlg_TtBidirOffset {
            get { return ResourceManager.GetString("ImgScanDlg_TtBidirOffset", resourceCulture); }
        }

        public static string ImgScanDlg_GrayPowerTable {
            get { return ResourceManager.GetString("ImgScanDlg_GrayPowerTable", resourceCulture); }
        }

        public static string ImgScanDlg_TtGrayPowerTable {
            get { return ResourceManager.GetString("ImgScanDlg_TtGrayPowerTable", resourceCulture); }
        }

        public static string ImgScanDlg_ColGray {
            get { return ResourceManager.GetString("ImgScanDlg_ColGray", resourceCulture); }
        }

        public static string ImgScanDlg_ColPower {
            get { return ResourceManager.GetString("ImgScanDlg_ColPower", resourceCulture); }
        }

        public static string ImgScanDlg_Mm {
            get { return ResourceManager.GetString("ImgScanDlg_Mm", resourceCulture); }
        }

        public static string ImgScanDlg_Range1to100 {
            get { return ResourceManager.GetString("ImgScanDlg_Range1to100", resourceCulture); }
        }

        public static string ImgScanDlg_Range0to255 {
            get { return ResourceManager.GetString("ImgScanDlg_Range0to255", resourceCulture); }
        }

        public static string ImgScanDlg_Ok {
            get { return ResourceManager.GetString("ImgScanDlg_Ok", resourceCulture); }
        }

        public static string ImgScanDlg_Cancel {
            get { return ResourceManager.GetString("ImgScanDlg_Cancel", resourceCulture); }
        }

        public static string ImgEng_FillMode {
            get { return ResourceManager.GetString("ImgEng_FillMode", resourceCulture); }
        }

        public static string ImgEng_FillMode_Points {
            get { return ResourceManager.GetString("ImgEng_FillMode_Points", resourceCulture); }
        }

        public static string ImgEng_FillMode_Grayscale {
            get { return ResourceManager.GetString("ImgEng_FillMode_Grayscale", resourceCulture); }
        }

        public static string ImgEng_FillMode_VerticalLines {
            get { return ResourceManager.GetString("ImgEng_FillMode_VerticalLines", resourceCulture); }
        }

        public static string ImgEng_FillMode_HorizontalLines {
            get { return ResourceManager.GetString("ImgEng_FillMode_HorizontalLines", resourceCulture); }
        }

        public static string ImgEng_FillMode_CrossLines {
            get { return ResourceManager.GetString("ImgEng_FillMode_CrossLines", resourceCulture); }
        }

        public static string ImgEng_ScanMode {
            get { return ResourceManager.GetString("ImgEng_ScanMode", resourceCulture); }
        }
    }
}
