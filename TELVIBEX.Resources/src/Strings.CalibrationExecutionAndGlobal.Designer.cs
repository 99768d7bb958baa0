#pragma warning disable 1591

namespace TELVIBEX.Resources.Localization {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Strings {
        
        public static string ImgEng_BiDirectional {
            get {
                return ResourceManager.GetString("ImgEng_BiDirectional", resourceCulture);
            }
        }
        
        public static string ImgEng_DotMode {
            get {
                return ResourceManager.GetString("ImgEng_DotMode", resourceCulture);
            }
        }
        
        public static string ImgEng_DotMs {
            get {
                return ResourceManager.GetString("ImgEng_DotMs", resourceCulture);
            }
        }
        
        public static string ImgEng_AdjustPower {
            get {
                return ResourceManager.GetString("ImgEng_AdjustPower", resourceCulture);
            }
        }
        
        public static string ImgEng_PowerMap {
            get {
                return ResourceManager.GetString("ImgEng_PowerMap", resourceCulture);
            }
        }
        
        public static string Body_Header {
            get {
                return ResourceManager.GetString("Body_Header", resourceCulture);
            }
        }
        
        public static string PropPanel_ShapeStack {
            get {
                return ResourceManager.GetString("PropPanel_ShapeStack", resourceCulture);
            }
        }
        
        public static string Wiz_Cancel {
            get {
                return ResourceManager.GetString("Wiz_Cancel", resourceCulture);
            }
        }
        
        public static string Wiz_Back {
            get {
                return ResourceManager.GetString("Wiz_Back", resourceCulture);
            }
        }
        
        public static string LaserCalib_Title {
            get {
                return ResourceManager.GetString("LaserCalib_Title", resourceCulture);
            }
        }
        
        public static string LaserCalib_TestMark {
            get {
                return ResourceManager.GetString("LaserCalib_TestMark", resourceCulture);
            }
        }
        
        public static string HalfPipe_Header {
            get {
                return ResourceManager.GetString("HalfPipe_Header", resourceCulture);
            }
        }
        
        public static string HalfPipe_Radius {
            get {
                return ResourceManager.GetString("HalfPipe_Radius", resourceCulture);
            }
        }
        
        public static string HalfPipe_Height {
            get {
                return ResourceManager.GetString("HalfPipe_Height", resourceCulture);
            }
        }
        
        public static string HalfPipe_CenterX {
            get {
                return ResourceManager.GetString("HalfPipe_CenterX", resourceCulture);
            }
        }
        
        public static string HalfPipe_CenterY {
            get {
                return ResourceManager.GetString("HalfPipe_CenterY", resourceCulture);
            }
        }
        
        public static string ZAxisMv_Title {
            get {
                return ResourceManager.GetString("ZAxisMv_Title", resourceCulture);
            }
        }
        
        public static string ZAxisMv_Leave {
            get {
                return ResourceManager.GetString("ZAxisMv_Leave", resourceCulture);
            }
        }
        
        public static string ZAxisMv_Move {
            get {
                return ResourceManager.GetString("ZAxisMv_Move", resourceCulture);
            }
        }
        
        public static string ZAxisMv_Absolute {
            get {
                return ResourceManager.GetString("ZAxisMv_Absolute", resourceCulture);
            }
        }
        
        public static string ZAxisMv_Relative {
            get {
                return ResourceManager.GetString("ZAxisMv_Relative", resourceCulture);
            }
        }
        
        public static string ZAxisMv_Speed {
            get {
                return ResourceManager.GetString("ZAxisMv_Speed", resourceCulture);
            }
        }
        
        public static string Mirror_ReselectRefEdge {
            get {
                return ResourceManager.GetString("Mirror_ReselectRefEdge", resourceCulture);
            }
        }
        
        public static string Mirror_ReselectPlane {
            get {
                return ResourceManager.GetString("Mirror_ReselectPlane", resourceCulture);
            }
        }
        
        public static string ZAxisSet_Title {
            get {
                return ResourceManager.GetString("ZAxisSet_Title", resourceCulture);
            }
        }
        
        public static string ZAxisSet_Close {
            get {
                return ResourceManager.GetString("ZAxisSet_Close", resourceCulture);
            }
        }
        
        public static string ZAxisSet_RestoreDefault {
            get {
                return ResourceManager.GetString("ZAxisSet_RestoreDefault", resourceCulture);
            }
        }
        
        public static string ZAxisSet_Import {
            get {
                return ResourceManager.GetString("ZAxisSet_Import", resourceCulture);
            }
        }
        
        public static string ZAxisSet_Export {
            get {
                return ResourceManager.GetString("ZAxisSet_Export", resourceCulture);
            }
        }
        
        public static string ZAxisSet_Verify {
            get {
                return ResourceManager.GetString("ZAxisSet_Verify", resourceCulture);
            }
        }
        
        public static string Datum_Header {
            get {
                return ResourceManager.GetString("Datum_Header", resourceCulture);
            }
        }
        
        public static string Datum_Size {
            get {
                return ResourceManager.GetString("Datum_Size", resourceCulture);
            }
        }
        
        public static string Datum_KeepAspect {
            get {
                return ResourceManager.GetString("Datum_KeepAspect", resourceCulture);
            }
        }
        
        public static string Datum_Image {
            get {
                return ResourceManager.GetString("Datum_Image", resourceCulture);
            }
        }
        
        public static string Datum_LoadFromFile {
            get {
                return ResourceManager.GetString("Datum_LoadFromFile", resourceCulture);
            }
        }
        
        public static string FontSel_Title {
            get {
                return ResourceManager.GetString("FontSel_Title", resourceCulture);
            }
        }
        
        public static string FontSel_Family {
            get {
                return ResourceManager.GetString("FontSel_Family", resourceCulture);
            }
        }
        
        public static string FontSel_Style {
            get {
                return ResourceManager.GetString("FontSel_Style", resourceCulture);
            }
        }
        
        public static string FontSel_Size {
            get {
                return ResourceManager.GetString("FontSel_Size", resourceCulture);
            }
        }
        
        public static string FontSel_Preview {
            get {
                return ResourceManager.GetString("FontSel_Preview", resourceCulture);
            }
        }
        
        public static string FontSel_PreviewSample {
            get {
                return ResourceManager.GetString("FontSel_PreviewSample", resourceCulture);
            }
        }
        
        public static string Etch_Header {
            get {
                return ResourceManager.GetString("Etch_Header", resourceCulture);
            }
        }
        
        public static string Etch_TtRemove {
            get {
                return ResourceManager.GetString("Etch_TtRemove", resourceCulture);
            }
        }
        
        public static string Etch_Layers {
            get {
                return ResourceManager.GetString("Etch_Layers", resourceCulture);
            }
        }
        
        public static string Etch_ReselectBase {
            get {
                return ResourceManager.GetString("Etch_ReselectBase", resourceCulture);
            }
        }
        
        public static string Etch_ExportVector {
            get {
                return ResourceManager.GetString("Etch_ExportVector", resourceCulture);
            }
        }
        
        public static string ScaleCalc_Title {
            get {
                return ResourceManager.GetString("ScaleCalc_Title", resourceCulture);
            }
        }
        
        public static string ScaleCalc_Hint {
            get {
                return ResourceManager.GetString("ScaleCalc_Hint", resourceCulture);
            }
        }
        
        public static string ScaleCalc_WorkRange {
            get {
                return ResourceManager.GetString("ScaleCalc_WorkRange", resourceCulture);
            }
        }
        
        public static string ScaleCalc_ActualLength {
            get {
                return ResourceManager.GetString("ScaleCalc_ActualLength", resourceCulture);
            }
        }
        
        public static string ZFocus_Step1 {
            get {
                return ResourceManager.GetString("ZFocus_Step1", resourceCulture);
            }
        }
        
        public static string ZFocus_StepEnter {
            get {
                return ResourceManager.GetString("ZFocus_StepEnter", resourceCulture);
            }
        }
        
        public static string ZFocus_PhysicalHeight {
            get {
                return ResourceManager.GetString("ZFocus_PhysicalHeight", resourceCulture);
            }
        }
        
        public static string ZFocus_MotorPosition {
            get {
                return ResourceManager.GetString("ZFocus_MotorPosition", resourceCulture);
            }
        }
        
        public static string ZFocus_AddPoint {
            get {
                return ResourceManager.GetString("ZFocus_AddPoint", resourceCulture);
            }
        }
        
        public static string ZFocus_StepCurve {
            get {
                return ResourceManager.GetString("ZFocus_StepCurve", resourceCulture);
            }
        }
        
        public static string ZFocus_Fit {
            get {
                return ResourceManager.GetString("ZFocus_Fit", resourceCulture);
            }
        }
        
        public static string ZAxisP_ZAxis {
            get {
                return ResourceManager.GetString("ZAxisP_ZAxis", resourceCulture);
            }
        }
        
        public static string ZAxisP_SpeedSpaced {
            get {
                return ResourceManager.GetString("ZAxisP_SpeedSpaced", resourceCulture);
            }
        }
        
        public static string Slice_Header {
            get {
                return ResourceManager.GetString("Slice_Header", resourceCulture);
            }
        }
        
        public static string Slice_TtRemove {
            get {
                return ResourceManager.GetString("Slice_TtRemove", resourceCulture);
            }
        }
        
        public static string Slice_ReselectBase {
            get {
                return ResourceManager.GetString("Slice_ReselectBase", resourceCulture);
            }
        }
        
        public static string Slice_Layers {
            get {
                return ResourceManager.GetString("Slice_Layers", resourceCulture);
            }
        }
        
        public static string Slice_LayerSpacing {
            get {
                return ResourceManager.GetString("Slice_LayerSpacing", resourceCulture);
            }
        }
        
        public static string Slice_Auto {
            get {
                return ResourceManager.GetString("Slice_Auto", resourceCulture);
            }
        }
        
        public static string Slice_Custom {
            get {
                return ResourceManager.GetString("Slice_Custom", resourceCulture);
            }
        }
        
        public static string Slice_Layer {
            get {
                return ResourceManager.GetString("Slice_Layer", resourceCulture);
            }
        }
        
        public static string Slice_Spacing {
            get {
                return ResourceManager.GetString("Slice_Spacing", resourceCulture);
            }
        }
        
        public static string Slice_Offset {
            get {
                return ResourceManager.GetString("Slice_Offset", resourceCulture);
            }
        }
        
        public static string Slice_ShowResult {
            get {
                return ResourceManager.GetString("Slice_ShowResult", resourceCulture);
            }
        }
        
        public static string Slice_ExportVector {
            get {
                return ResourceManager.GetString("Slice_ExportVector", resourceCulture);
            }
        }
        
        public static string BodyShape_Header {
            get {
                return ResourceManager.GetString("BodyShape_Header", resourceCulture);
            }
        }
        
        public static string BodyShape_Shape {
            get {
                return ResourceManager.GetString("BodyShape_Shape", resourceCulture);
            }
        }
        
        public static string BodyShape_SetCurrent {
            get {
                return ResourceManager.GetString("BodyShape_SetCurrent", resourceCulture);
            }
        }
        
        public static string BodyShape_SkipModifier {
            get {
                return ResourceManager.GetString("BodyShape_SkipModifier", resourceCulture);
            }
        }
        
        public static string BodyShape_UnskipModifier {
            get {
                return ResourceManager.GetString("BodyShape_UnskipModifier", resourceCulture);
            }
        }
        
        public static string BodyShape_Recreate {
            get {
                return ResourceManager.GetString("BodyShape_Recreate", resourceCulture);
            }
        }
        
        public static string BodyShape_Delete {
            get {
                return ResourceManager.GetString("BodyShape_Delete", resourceCulture);
            }
        }
        
        public static string BodyShape_TtToggleSkip {
            get {
                return ResourceManager.GetString("BodyShape_TtToggleSkip", resourceCulture);
            }
        }
        
        public static string BodyShape_BodyShape {
            get {
                return ResourceManager.GetString("BodyShape_BodyShape", resourceCulture);
            }
        }
        
        public static string BodyShape_EditBody {
            get {
                return ResourceManager.GetString("BodyShape_EditBody", resourceCulture);
            }
        }
        
        public static string BodyShape_UseBest {
            get {
                return ResourceManager.GetString("BodyShape_UseBest", resourceCulture);
            }
        }
        
        public static string BodyShape_UseCurrent {
            get {
                return ResourceManager.GetString("BodyShape_UseCurrent", resourceCulture);
            }
        }
        
        public static string BodyShape_SetSelectedAsCurrent {
            get {
                return ResourceManager.GetString("BodyShape_SetSelectedAsCurrent", resourceCulture);
            }
        }
        
        public static string BodyShape_Reset {
            get {
                return ResourceManager.GetString("BodyShape_Reset", resourceCulture);
            }
        }
        
        public static string ImgEd_Title {
            get {
                return ResourceManager.GetString("ImgEd_Title", resourceCulture);
            }
        }
        
        public static string ImgEd_Cancel {
            get {
                return ResourceManager.GetString("ImgEd_Cancel", resourceCulture);
            }
        }
        
        public static string ImgEd_Apply {
            get {
                return ResourceManager.GetString("ImgEd_Apply", resourceCulture);
            }
        }
        
        public static string ImgEd_AdjustHeader {
            get {
                return ResourceManager.GetString("ImgEd_AdjustHeader", resourceCulture);
            }
        }
        
        public static string ImgEd_Brightness {
            get {
                return ResourceManager.GetString("ImgEd_Brightness", resourceCulture);
            }
        }
        
        public static string ImgEd_Contrast {
            get {
                return ResourceManager.GetString("ImgEd_Contrast", resourceCulture);
            }
        }
        
        public static string ImgEd_Saturation {
            get {
                return ResourceManager.GetString("ImgEd_Saturation", resourceCulture);
            }
        }
        
        public static string ImgEd_Hue {
            get {
                return ResourceManager.GetString("ImgEd_Hue", resourceCulture);
            }
        }
        
        public static string ImgEd_Gamma {
            get {
                return ResourceManager.GetString("ImgEd_Gamma", resourceCulture);
            }
        }
        
        public static string ImgEd_Exposure {
            get {
                return ResourceManager.GetString("ImgEd_Exposure", resourceCulture);
            }
        }
        
        public static string ImgEd_Invert {
            get {
                return ResourceManager.GetString("ImgEd_Invert", resourceCulture);
            }
        }
        
        public static string ImgEd_ResetAll {
            get {
                return ResourceManager.GetString("ImgEd_ResetAll", resourceCulture);
            }
        }
        
        public static string ImgEd_SelectEffect {
            get {
                return ResourceManager.GetString("ImgEd_SelectEffect", resourceCulture);
            }
        }
        
        public static string ImgEd_HelpText {
            get {
                return ResourceManager.GetString("ImgEd_HelpText", resourceCulture);
            }
        }
        
        public static string ImgEd_LivePreview {
            get {
                return ResourceManager.GetString("ImgEd_LivePreview", resourceCulture);
            }
        }
        
        public static string CalibV_EngraveRange {
            get {
                return ResourceManager.GetString("CalibV_EngraveRange", resourceCulture);
            }
        }
        
        public static string CalibV_Mm {
            get {
                return ResourceManager.GetString("CalibV_Mm", resourceCulture);
            }
        }
        
        public static string CalibV_UseProfile {
            get {
                return ResourceManager.GetString("CalibV_UseProfile", resourceCulture);
            }
        }
        
        public static string CalibV_LoadProfile {
            get {
                return ResourceManager.GetString("CalibV_LoadProfile", resourceCulture);
            }
        }
        
        public static string CalibV_SaveProfile {
            get {
                return ResourceManager.GetString("CalibV_SaveProfile", resourceCulture);
            }
        }
        
        public static string CalibV_AdjustProfile {
            get {
                return ResourceManager.GetString("CalibV_AdjustProfile", resourceCulture);
            }
        }
        
        public static string CalibV_OriginOffset {
            get {
                return ResourceManager.GetString("CalibV_OriginOffset", resourceCulture);
            }
        }
        
        public static string CalibV_ScaleRatio {
            get {
                return ResourceManager.GetString("CalibV_ScaleRatio", resourceCulture);
            }
        }
        
        public static string CalibV_Rotation {
            get {
                return ResourceManager.GetString("CalibV_Rotation", resourceCulture);
            }
        }
        
        public static string CalibV_Angle {
            get {
                return ResourceManager.GetString("CalibV_Angle", resourceCulture);
            }
        }
        
        public static string CalibV_CenterX {
            get {
                return ResourceManager.GetString("CalibV_CenterX", resourceCulture);
            }
        }
        
        public static string CalibV_CenterY {
            get {
                return ResourceManager.GetString("CalibV_CenterY", resourceCulture);
            }
        }
        
        public static string CalibV_TestParams {
            get {
                return ResourceManager.GetString("CalibV_TestParams", resourceCulture);
            }
        }
        
        public static string CalibV_Mode {
            get {
                return ResourceManager.GetString("CalibV_Mode", resourceCulture);
            }
        }
        
        public static string CalibV_GeneralMode {
            get {
                return ResourceManager.GetString("CalibV_GeneralMode", resourceCulture);
            }
        }
        
        public static string CalibV_Energy {
            get {
                return ResourceManager.GetString("CalibV_Energy", resourceCulture);
            }
        }
        
        public static string CalibV_Speed {
            get {
                return ResourceManager.GetString("CalibV_Speed", resourceCulture);
            }
        }
        
        public static string CalibV_Frequency {
            get {
                return ResourceManager.GetString("CalibV_Frequency", resourceCulture);
            }
        }
        
        public static string CalibV_PulseWidth {
            get {
                return ResourceManager.GetString("CalibV_PulseWidth", resourceCulture);
            }
        }
        
        public static string CalibV_TestMark {
            get {
                return ResourceManager.GetString("CalibV_TestMark", resourceCulture);
            }
        }
        
        public static string CalibV_Preview {
            get {
                return ResourceManager.GetString("CalibV_Preview", resourceCulture);
            }
        }
        
        public static string CalibV_CorrectionHeader {
            get {
                return ResourceManager.GetString("CalibV_CorrectionHeader", resourceCulture);
            }
        }
        
        public static string CalibV_BarrelPin {
            get {
                return ResourceManager.GetString("CalibV_BarrelPin", resourceCulture);
            }
        }
        
        public static string CalibV_Trapezoid {
            get {
                return ResourceManager.GetString("CalibV_Trapezoid", resourceCulture);
            }
        }
        
        public static string CalibV_Parallelogram {
            get {
                return ResourceManager.GetString("CalibV_Parallelogram", resourceCulture);
            }
        }
        
        public static string CalibV_Leave {
            get {
                return ResourceManager.GetString("CalibV_Leave", resourceCulture);
            }
        }
        
        public static string Exec_Description {
            get {
                return ResourceManager.GetString("Exec_Description", resourceCulture);
            }
        }
        
        public static string Exec_Preview {
            get {
                return ResourceManager.GetString("Exec_Preview", resourceCulture);
            }
        }
        
        public static string Exec_SystemSettings {
            get {
                return ResourceManager.GetString("Exec_SystemSettings", resourceCulture);
            }
        }
        
        public static string Exec_AutoEngrave {
            get {
                return ResourceManager.GetString("Exec_AutoEngrave", resourceCulture);
            }
        }
        
        public static string Exec_AutoHome {
            get {
                return ResourceManager.GetString("Exec_AutoHome", resourceCulture);
            }
        }
        
        public static string Exec_EngraveCount {
            get {
                return ResourceManager.GetString("Exec_EngraveCount", resourceCulture);
            }
        }
        
        public static string Exec_Done {
            get {
                return ResourceManager.GetString("Exec_Done", resourceCulture);
            }
        }
        
        public static string Exec_TotalDone {
            get {
                return ResourceManager.GetString("Exec_TotalDone", resourceCulture);
            }
        }
        
        public static string Exec_EngraveTime {
            get {
                return ResourceManager.GetString("Exec_EngraveTime", resourceCulture);
            }
        }
        
        public static string Exec_ThisTime {
            get {
                return ResourceManager.GetString("Exec_ThisTime", resourceCulture);
            }
        }
        
        public static string Exec_SecondUnit {
            get {
                return ResourceManager.GetString("Exec_SecondUnit", resourceCulture);
            }
        }
        
        public static string Exec_All {
            get {
                return ResourceManager.GetString("Exec_All", resourceCulture);
            }
        }
        
        public static string Exec_EngraveMode {
            get {
                return ResourceManager.GetString("Exec_EngraveMode", resourceCulture);
            }
        }
        
        public static string Exec_AllRadio {
            get {
                return ResourceManager.GetString("Exec_AllRadio", resourceCulture);
            }
        }
        
        public static string Exec_SelectedOnly {
            get {
                return ResourceManager.GetString("Exec_SelectedOnly", resourceCulture);
            }
        }
        
        public static string Exec_TtStop {
            get {
                return ResourceManager.GetString("Exec_TtStop", resourceCulture);
            }
        }
        
        public static string Exec_TtLocate {
            get {
                return ResourceManager.GetString("Exec_TtLocate", resourceCulture);
            }
        }
        
        public static string Exec_TtGrid {
            get {
                return ResourceManager.GetString("Exec_TtGrid", resourceCulture);
            }
        }
        
        public static string Exec_TtBaseline {
            get {
                return ResourceManager.GetString("Exec_TtBaseline", resourceCulture);
            }
        }
        
        public static string Exec_TtLight {
            get {
                return ResourceManager.GetString("Exec_TtLight", resourceCulture);
            }
        }
        
        public static string Exec_TtAlign {
            get {
                return ResourceManager.GetString("Exec_TtAlign", resourceCulture);
            }
        }
        
        public static string Exec_Run {
            get {
                return ResourceManager.GetString("Exec_Run", resourceCulture);
            }
        }
        
        public static string Exec_Leave {
            get {
                return ResourceManager.GetString("Exec_Leave", resourceCulture);
            }
        }
        
        public static string Exec_ColObjectName {
            get {
                return ResourceManager.GetString("Exec_ColObjectName", resourceCulture);
            }
        }
        
        public static string Exec_ColAlias {
            get {
                return ResourceManager.GetString("Exec_ColAlias", resourceCulture);
            }
        }
        
        public static string Exec_ColAutoText {
            get {
                return ResourceManager.GetString("Exec_ColAutoText", resourceCulture);
            }
        }
        
        public static string Exec_ColType {
            get {
                return ResourceManager.GetString("Exec_ColType", resourceCulture);
            }
        }
        
        public static string Exec_ColStartValue {
            get {
                return ResourceManager.GetString("Exec_ColStartValue", resourceCulture);
            }
        }
        
        public static string Exec_ColEndValue {
            get {
                return ResourceManager.GetString("Exec_ColEndValue", resourceCulture);
            }
        }
        
        public static string Exec_ColContent {
            get {
                return ResourceManager.GetString("Exec_ColContent", resourceCulture);
            }
        }
        
        public static string REng_TabEngrave {
            get {
                return ResourceManager.GetString("REng_TabEngrave", resourceCulture);
            }
        }
        
        public static string REng_TabOutlineFill {
            get {
                return ResourceManager.GetString("REng_TabOutlineFill", resourceCulture);
            }
        }
        
        public static string REng_TabDelay {
            get {
                return ResourceManager.GetString("REng_TabDelay", resourceCulture);
            }
        }
        
        public static string REng_Passes {
            get {
                return ResourceManager.GetString("REng_Passes", resourceCulture);
            }
        }
        
        public static string REng_Speed {
            get {
                return ResourceManager.GetString("REng_Speed", resourceCulture);
            }
        }
        
        public static string REng_MmPerSec {
            get {
                return ResourceManager.GetString("REng_MmPerSec", resourceCulture);
            }
        }
        
        public static string REng_Power {
            get {
                return ResourceManager.GetString("REng_Power", resourceCulture);
            }
        }
        
        public static string REng_Frequency {
            get {
                return ResourceManager.GetString("REng_Frequency", resourceCulture);
            }
        }
        
        public static string REng_PulseWidth {
            get {
                return ResourceManager.GetString("REng_PulseWidth", resourceCulture);
            }
        }
        
        public static string REng_EngraveCount {
            get {
                return ResourceManager.GetString("REng_EngraveCount", resourceCulture);
            }
        }
        
        public static string REng_DotTime {
            get {
                return ResourceManager.GetString("REng_DotTime", resourceCulture);
            }
        }
        
        public static string REng_Ms {
            get {
                return ResourceManager.GetString("REng_Ms", resourceCulture);
            }
        }
        
        public static string REng_EnableFill {
            get {
                return ResourceManager.GetString("REng_EnableFill", resourceCulture);
            }
        }
        
        public static string REng_Margin {
            get {
                return ResourceManager.GetString("REng_Margin", resourceCulture);
            }
        }
        
        public static string REng_Mm {
            get {
                return ResourceManager.GetString("REng_Mm", resourceCulture);
            }
        }
        
        public static string REng_Spacing {
            get {
                return ResourceManager.GetString("REng_Spacing", resourceCulture);
            }
        }
        
        public static string REng_Count {
            get {
                return ResourceManager.GetString("REng_Count", resourceCulture);
            }
        }
        
        public static string REng_StartAngle {
            get {
                return ResourceManager.GetString("REng_StartAngle", resourceCulture);
            }
        }
        
        public static string REng_Degree {
            get {
                return ResourceManager.GetString("REng_Degree", resourceCulture);
            }
        }
        
        public static string REng_StepAngle {
            get {
                return ResourceManager.GetString("REng_StepAngle", resourceCulture);
            }
        }
        
        public static string REng_Form {
            get {
                return ResourceManager.GetString("REng_Form", resourceCulture);
            }
        }
        
        public static string REng_HatchOff {
            get {
                return ResourceManager.GetString("REng_HatchOff", resourceCulture);
            }
        }
        
        public static string REng_HatchParaNoConn {
            get {
                return ResourceManager.GetString("REng_HatchParaNoConn", resourceCulture);
            }
        }
        
        public static string REng_HatchBow {
            get {
                return ResourceManager.GetString("REng_HatchBow", resourceCulture);
            }
        }
        
        public static string REng_HatchZNoConn {
            get {
                return ResourceManager.GetString("REng_HatchZNoConn", resourceCulture);
            }
        }
        
        public static string REng_HatchConcentric {
            get {
                return ResourceManager.GetString("REng_HatchConcentric", resourceCulture);
            }
        }
        
        public static string REng_HatchCircle {
            get {
                return ResourceManager.GetString("REng_HatchCircle", resourceCulture);
            }
        }
        
        public static string REng_RingSpacing {
            get {
                return ResourceManager.GetString("REng_RingSpacing", resourceCulture);
            }
        }
        
        public static string REng_LaserDelayHeader {
            get {
                return ResourceManager.GetString("REng_LaserDelayHeader", resourceCulture);
            }
        }
        
        public static string REng_OnDelay {
            get {
                return ResourceManager.GetString("REng_OnDelay", resourceCulture);
            }
        }
        
        public static string REng_CornerDelay {
            get {
                return ResourceManager.GetString("REng_CornerDelay", resourceCulture);
            }
        }
        
        public static string REng_OffDelay {
            get {
                return ResourceManager.GetString("REng_OffDelay", resourceCulture);
            }
        }
        
        public static string REng_EngraveDelay {
            get {
                return ResourceManager.GetString("REng_EngraveDelay", resourceCulture);
            }
        }
        
        public static string REng_GalvoMoveHeader {
            get {
                return ResourceManager.GetString("REng_GalvoMoveHeader", resourceCulture);
            }
        }
        
        public static string REng_IdleSpeed {
            get {
                return ResourceManager.GetString("REng_IdleSpeed", resourceCulture);
            }
        }
        
        public static string REng_IdleDelay {
            get {
                return ResourceManager.GetString("REng_IdleDelay", resourceCulture);
            }
        }
        
        public static string Global_TabSystem {
            get {
                return ResourceManager.GetString("Global_TabSystem", resourceCulture);
            }
        }
        
        public static string Global_LayerObjectCount {
            get {
                return ResourceManager.GetString("Global_LayerObjectCount", resourceCulture);
            }
        }
        
        public static string Global_TabWorkRange {
            get {
                return ResourceManager.GetString("Global_TabWorkRange", resourceCulture);
            }
        }
        
        public static string Global_UseLens {
            get {
                return ResourceManager.GetString("Global_UseLens", resourceCulture);
            }
        }
        
        public static string Global_ScaleX {
            get {
                return ResourceManager.GetString("Global_ScaleX", resourceCulture);
            }
        }
        
        public static string Global_Calibrate {
            get {
                return ResourceManager.GetString("Global_Calibrate", resourceCulture);
            }
        }
        
        public static string Global_ScaleY {
            get {
                return ResourceManager.GetString("Global_ScaleY", resourceCulture);
            }
        }
        
        public static string Global_LensManager {
            get {
                return ResourceManager.GetString("Global_LensManager", resourceCulture);
            }
        }
        
        public static string Global_OffsetX {
            get {
                return ResourceManager.GetString("Global_OffsetX", resourceCulture);
            }
        }
        
        public static string Global_Mm {
            get {
                return ResourceManager.GetString("Global_Mm", resourceCulture);
            }
        }
        
        public static string Global_OffsetY {
            get {
                return ResourceManager.GetString("Global_OffsetY", resourceCulture);
            }
        }
        
        public static string Global_RotateAngle {
            get {
                return ResourceManager.GetString("Global_RotateAngle", resourceCulture);
            }
        }
        
        public static string Global_Degree {
            get {
                return ResourceManager.GetString("Global_Degree", resourceCulture);
            }
        }
        
        public static string Global_GalvoDir {
            get {
                return ResourceManager.GetString("Global_GalvoDir", resourceCulture);
            }
        }
        
        public static string Global_ReverseX {
            get {
                return ResourceManager.GetString("Global_ReverseX", resourceCulture);
            }
        }
        
        public static string Global_ReverseY {
            get {
                return ResourceManager.GetString("Global_ReverseY", resourceCulture);
            }
        }
        
        public static string Global_SwapXY {
            get {
                return ResourceManager.GetString("Global_SwapXY", resourceCulture);
            }
        }
        
        public static string Global_TabDriver {
            get {
                return ResourceManager.GetString("Global_TabDriver", resourceCulture);
            }
        }
        
        public static string Global_DriverConfig {
            get {
                return ResourceManager.GetString("Global_DriverConfig", resourceCulture);
            }
        }
        
        public static string Global_TabSysParam {
            get {
                return ResourceManager.GetString("Global_TabSysParam", resourceCulture);
            }
        }
        
        public static string Global_TargetCount {
            get {
                return ResourceManager.GetString("Global_TargetCount", resourceCulture);
            }
        }
        
        public static string Global_DoneCount {
            get {
                return ResourceManager.GetString("Global_DoneCount", resourceCulture);
            }
        }
        
        public static string Global_BatchSize {
            get {
                return ResourceManager.GetString("Global_BatchSize", resourceCulture);
            }
        }
        
        public static string Global_RunIncrement {
            get {
                return ResourceManager.GetString("Global_RunIncrement", resourceCulture);
            }
        }
        
        public static string Global_Description {
            get {
                return ResourceManager.GetString("Global_Description", resourceCulture);
            }
        }
        
        public static string Global_ShowBatchComplete {
            get {
                return ResourceManager.GetString("Global_ShowBatchComplete", resourceCulture);
            }
        }
        
        public static string Global_ShowEngraveCount {
            get {
                return ResourceManager.GetString("Global_ShowEngraveCount", resourceCulture);
            }
        }
        
        public static string Global_ParamRange {
            get {
                return ResourceManager.GetString("Global_ParamRange", resourceCulture);
            }
        }
        
        public static string Global_SplitImage {
            get {
                return ResourceManager.GetString("Global_SplitImage", resourceCulture);
            }
        }
        
        public static string Global_FlyEngrave {
            get {
                return ResourceManager.GetString("Global_FlyEngrave", resourceCulture);
            }
        }
        
        public static string Global_PowerSetting {
            get {
                return ResourceManager.GetString("Global_PowerSetting", resourceCulture);
            }
        }
        
        public static string Global_TabPowerTest {
            get {
                return ResourceManager.GetString("Global_TabPowerTest", resourceCulture);
            }
        }
        
        public static string Global_PowerLabel {
            get {
                return ResourceManager.GetString("Global_PowerLabel", resourceCulture);
            }
        }
        
        public static string Global_TimeLabel {
            get {
                return ResourceManager.GetString("Global_TimeLabel", resourceCulture);
            }
        }
        
        public static string Global_SecondUnit {
            get {
                return ResourceManager.GetString("Global_SecondUnit", resourceCulture);
            }
        }
        
        public static string Global_FreqLabel {
            get {
                return ResourceManager.GetString("Global_FreqLabel", resourceCulture);
            }
        }
        
        public static string Global_PulseWidthLabel {
            get {
                return ResourceManager.GetString("Global_PulseWidthLabel", resourceCulture);
            }
        }
        
        public static string Global_MicroSec {
            get {
                return ResourceManager.GetString("Global_MicroSec", resourceCulture);
            }
        }
        
        public static string Global_LaserOnHeader {
            get {
                return ResourceManager.GetString("Global_LaserOnHeader", resourceCulture);
            }
        }
        
        public static string Global_Manual {
            get {
                return ResourceManager.GetString("Global_Manual", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
