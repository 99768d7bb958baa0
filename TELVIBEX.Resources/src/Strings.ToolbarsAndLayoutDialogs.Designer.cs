namespace TELVIBEX.Resources.Localization {
    public partial class Strings {

        public static string PgTb_PresetA4Land {
            get {
                return ResourceManager.GetString("PgTb_PresetA4Land", resourceCulture);
            }
        }
        
        public static string PgTb_PresetA4Port {
            get {
                return ResourceManager.GetString("PgTb_PresetA4Port", resourceCulture);
            }
        }
        
        public static string PgTb_CenterRect {
            get {
                return ResourceManager.GetString("PgTb_CenterRect", resourceCulture);
            }
        }
        
        public static string PgTb_CenterText {
            get {
                return ResourceManager.GetString("PgTb_CenterText", resourceCulture);
            }
        }
        
        public static string PgTb_PageFillColor {
            get {
                return ResourceManager.GetString("PgTb_PageFillColor", resourceCulture);
            }
        }
        
        public static string PgTb_Unit {
            get {
                return ResourceManager.GetString("PgTb_Unit", resourceCulture);
            }
        }
        
        public static string PgTb_UnitDisplay {
            get {
                return ResourceManager.GetString("PgTb_UnitDisplay", resourceCulture);
            }
        }
        
        public static string PgTb_UnitSelect {
            get {
                return ResourceManager.GetString("PgTb_UnitSelect", resourceCulture);
            }
        }
        
        public static string PgTb_NudgeH {
            get {
                return ResourceManager.GetString("PgTb_NudgeH", resourceCulture);
            }
        }
        
        public static string PgTb_NudgeHStep {
            get {
                return ResourceManager.GetString("PgTb_NudgeHStep", resourceCulture);
            }
        }
        
        public static string PgTb_NudgeV {
            get {
                return ResourceManager.GetString("PgTb_NudgeV", resourceCulture);
            }
        }
        
        public static string PgTb_NudgeVStep {
            get {
                return ResourceManager.GetString("PgTb_NudgeVStep", resourceCulture);
            }
        }
        
        public static string PgTb_GridX {
            get {
                return ResourceManager.GetString("PgTb_GridX", resourceCulture);
            }
        }
        
        public static string PgTb_GridXStep {
            get {
                return ResourceManager.GetString("PgTb_GridXStep", resourceCulture);
            }
        }
        
        public static string PgTb_GridY {
            get {
                return ResourceManager.GetString("PgTb_GridY", resourceCulture);
            }
        }
        
        public static string PgTb_GridYStep {
            get {
                return ResourceManager.GetString("PgTb_GridYStep", resourceCulture);
            }
        }
        
        public static string PgTb_TtNormalSelect {
            get {
                return ResourceManager.GetString("PgTb_TtNormalSelect", resourceCulture);
            }
        }
        
        public static string PgTb_TtPenetrateSelect {
            get {
                return ResourceManager.GetString("PgTb_TtPenetrateSelect", resourceCulture);
            }
        }
        
        public static string PgTb_TtCombine {
            get {
                return ResourceManager.GetString("PgTb_TtCombine", resourceCulture);
            }
        }
        
        public static string PgTb_TtBreakApart {
            get {
                return ResourceManager.GetString("PgTb_TtBreakApart", resourceCulture);
            }
        }
        
        public static string PgTb_TtGroup {
            get {
                return ResourceManager.GetString("PgTb_TtGroup", resourceCulture);
            }
        }
        
        public static string PgTb_TtUngroup {
            get {
                return ResourceManager.GetString("PgTb_TtUngroup", resourceCulture);
            }
        }
        
        public static string PgTb_TtVectorUnion {
            get {
                return ResourceManager.GetString("PgTb_TtVectorUnion", resourceCulture);
            }
        }
        
        public static string PgTb_TtAlign {
            get {
                return ResourceManager.GetString("PgTb_TtAlign", resourceCulture);
            }
        }
        
        public static string PgTb_TtDistribute {
            get {
                return ResourceManager.GetString("PgTb_TtDistribute", resourceCulture);
            }
        }
        
        public static string PgTb_TtMirrorV {
            get {
                return ResourceManager.GetString("PgTb_TtMirrorV", resourceCulture);
            }
        }
        
        public static string PgTb_TtMirrorH {
            get {
                return ResourceManager.GetString("PgTb_TtMirrorH", resourceCulture);
            }
        }
        
        public static string PgTb_TtCenter {
            get {
                return ResourceManager.GetString("PgTb_TtCenter", resourceCulture);
            }
        }
        
        public static string PgTb_TtFill {
            get {
                return ResourceManager.GetString("PgTb_TtFill", resourceCulture);
            }
        }
        
        public static string PgTb_SelectedCount {
            get {
                return ResourceManager.GetString("PgTb_SelectedCount", resourceCulture);
            }
        }
        
        public static string PgTb_TogglePropPanel {
            get {
                return ResourceManager.GetString("PgTb_TogglePropPanel", resourceCulture);
            }
        }
        
        public static string M3D_Box {
            get {
                return ResourceManager.GetString("M3D_Box", resourceCulture);
            }
        }
        
        public static string M3D_Sphere {
            get {
                return ResourceManager.GetString("M3D_Sphere", resourceCulture);
            }
        }
        
        public static string M3D_HalfSphere {
            get {
                return ResourceManager.GetString("M3D_HalfSphere", resourceCulture);
            }
        }
        
        public static string M3D_Cylinder {
            get {
                return ResourceManager.GetString("M3D_Cylinder", resourceCulture);
            }
        }
        
        public static string M3D_USlot {
            get {
                return ResourceManager.GetString("M3D_USlot", resourceCulture);
            }
        }
        
        public static string M3D_Cone {
            get {
                return ResourceManager.GetString("M3D_Cone", resourceCulture);
            }
        }
        
        public static string M3D_ConeFrustum {
            get {
                return ResourceManager.GetString("M3D_ConeFrustum", resourceCulture);
            }
        }
        
        public static string M3D_PolyFrustum {
            get {
                return ResourceManager.GetString("M3D_PolyFrustum", resourceCulture);
            }
        }
        
        public static string M3D_Revolve {
            get {
                return ResourceManager.GetString("M3D_Revolve", resourceCulture);
            }
        }
        
        public static string DwTb_EditNode {
            get {
                return ResourceManager.GetString("DwTb_EditNode", resourceCulture);
            }
        }
        
        public static string EnTb_RunEngrave {
            get {
                return ResourceManager.GetString("EnTb_RunEngrave", resourceCulture);
            }
        }
        
        public static string EnTb_RotaryCtrl {
            get {
                return ResourceManager.GetString("EnTb_RotaryCtrl", resourceCulture);
            }
        }
        
        public static string EnTb_RotaryLib {
            get {
                return ResourceManager.GetString("EnTb_RotaryLib", resourceCulture);
            }
        }
        
        public static string EnTb_XYStage {
            get {
                return ResourceManager.GetString("EnTb_XYStage", resourceCulture);
            }
        }
        
        public static string EnTb_ZAxis {
            get {
                return ResourceManager.GetString("EnTb_ZAxis", resourceCulture);
            }
        }
        
        public static string EnTb_ImportImg {
            get {
                return ResourceManager.GetString("EnTb_ImportImg", resourceCulture);
            }
        }
        
        public static string CvTb_EditNodeMode {
            get {
                return ResourceManager.GetString("CvTb_EditNodeMode", resourceCulture);
            }
        }
        
        public static string CvTb_AddNode {
            get {
                return ResourceManager.GetString("CvTb_AddNode", resourceCulture);
            }
        }
        
        public static string CvTb_DeleteNode {
            get {
                return ResourceManager.GetString("CvTb_DeleteNode", resourceCulture);
            }
        }
        
        public static string CvTb_MoveNode {
            get {
                return ResourceManager.GetString("CvTb_MoveNode", resourceCulture);
            }
        }
        
        public static string CvTb_SplitNode {
            get {
                return ResourceManager.GetString("CvTb_SplitNode", resourceCulture);
            }
        }
        
        public static string CvTb_ConnectNode {
            get {
                return ResourceManager.GetString("CvTb_ConnectNode", resourceCulture);
            }
        }
        
        public static string CvTb_ExtendNode {
            get {
                return ResourceManager.GetString("CvTb_ExtendNode", resourceCulture);
            }
        }
        
        public static string CvTb_BoxSelectNode {
            get {
                return ResourceManager.GetString("CvTb_BoxSelectNode", resourceCulture);
            }
        }
        
        public static string DimTb_TtMove {
            get {
                return ResourceManager.GetString("DimTb_TtMove", resourceCulture);
            }
        }
        
        public static string DimTb_Move {
            get {
                return ResourceManager.GetString("DimTb_Move", resourceCulture);
            }
        }
        
        public static string DimTb_TtRotate {
            get {
                return ResourceManager.GetString("DimTb_TtRotate", resourceCulture);
            }
        }
        
        public static string DimTb_Rotate {
            get {
                return ResourceManager.GetString("DimTb_Rotate", resourceCulture);
            }
        }
        
        public static string DimTb_TtSkew {
            get {
                return ResourceManager.GetString("DimTb_TtSkew", resourceCulture);
            }
        }
        
        public static string DimTb_Skew {
            get {
                return ResourceManager.GetString("DimTb_Skew", resourceCulture);
            }
        }
        
        public static string DimTb_TtMirror {
            get {
                return ResourceManager.GetString("DimTb_TtMirror", resourceCulture);
            }
        }

        public static string DimTb_Mirror {
            get {
                return ResourceManager.GetString("DimTb_Mirror", resourceCulture);
            }
        }

        public static string DimTb_TtScale {
            get {
                return ResourceManager.GetString("DimTb_TtScale", resourceCulture);
            }
        }

        public static string DimTb_Scale {
            get {
                return ResourceManager.GetString("DimTb_Scale", resourceCulture);
            }
        }

        public static string DimTb_Translate {
            get {
                return ResourceManager.GetString("DimTb_Translate", resourceCulture);
            }
        }

        public static string DimTb_Horizontal {
            get {
                return ResourceManager.GetString("DimTb_Horizontal", resourceCulture);
            }
        }

        public static string DimTb_Vertical {
            get {
                return ResourceManager.GetString("DimTb_Vertical", resourceCulture);
            }
        }

        public static string DimTb_Relative {
            get {
                return ResourceManager.GetString("DimTb_Relative", resourceCulture);
            }
        }

        public static string DimTb_ApplyToCopy {
            get {
                return ResourceManager.GetString("DimTb_ApplyToCopy", resourceCulture);
            }
        }

        public static string DimTb_Apply {
            get {
                return ResourceManager.GetString("DimTb_Apply", resourceCulture);
            }
        }

        public static string DimTb_RotateLabel {
            get {
                return ResourceManager.GetString("DimTb_RotateLabel", resourceCulture);
            }
        }

        public static string DimTb_Angle {
            get {
                return ResourceManager.GetString("DimTb_Angle", resourceCulture);
            }
        }

        public static string DimTb_RotationCenter {
            get {
                return ResourceManager.GetString("DimTb_RotationCenter", resourceCulture);
            }
        }

        public static string DimTb_RelativeCenter {
            get {
                return ResourceManager.GetString("DimTb_RelativeCenter", resourceCulture);
            }
        }

        public static string DimTb_SkewLabel {
            get {
                return ResourceManager.GetString("DimTb_SkewLabel", resourceCulture);
            }
        }

        public static string DimTb_UseAnchor {
            get {
                return ResourceManager.GetString("DimTb_UseAnchor", resourceCulture);
            }
        }

        public static string DimTb_ScaleLabel {
            get {
                return ResourceManager.GetString("DimTb_ScaleLabel", resourceCulture);
            }
        }

        public static string DimTb_Length {
            get {
                return ResourceManager.GetString("DimTb_Length", resourceCulture);
            }
        }

        public static string DimTb_Width {
            get {
                return ResourceManager.GetString("DimTb_Width", resourceCulture);
            }
        }

        public static string DimTb_EqualRatio {
            get {
                return ResourceManager.GetString("DimTb_EqualRatio", resourceCulture);
            }
        }

        public static string DimTb_MirrorLabel {
            get {
                return ResourceManager.GetString("DimTb_MirrorLabel", resourceCulture);
            }
        }

        public static string DimTb_Ratio {
            get {
                return ResourceManager.GetString("DimTb_Ratio", resourceCulture);
            }
        }

        public static string DimTb_FlipHorizontal {
            get {
                return ResourceManager.GetString("DimTb_FlipHorizontal", resourceCulture);
            }
        }

        public static string DimTb_FlipVertical {
            get {
                return ResourceManager.GetString("DimTb_FlipVertical", resourceCulture);
            }
        }

        public static string DimTb_TtFlipHorizontal {
            get {
                return ResourceManager.GetString("DimTb_TtFlipHorizontal", resourceCulture);
            }
        }

        public static string DimTb_TtFlipVertical {
            get {
                return ResourceManager.GetString("DimTb_TtFlipVertical", resourceCulture);
            }
        }

        public static string DimTb_LockRatio {
            get {
                return ResourceManager.GetString("DimTb_LockRatio", resourceCulture);
            }
        }

        public static string VecTb_Union {
            get {
                return ResourceManager.GetString("VecTb_Union", resourceCulture);
            }
        }

        public static string VecTb_Intersect {
            get {
                return ResourceManager.GetString("VecTb_Intersect", resourceCulture);
            }
        }

        public static string VecTb_Trim {
            get {
                return ResourceManager.GetString("VecTb_Trim", resourceCulture);
            }
        }

        public static string VecTb_KeepMain {
            get {
                return ResourceManager.GetString("VecTb_KeepMain", resourceCulture);
            }
        }

        public static string TxTb_Content {
            get {
                return ResourceManager.GetString("TxTb_Content", resourceCulture);
            }
        }

        public static string TxTb_Font {
            get {
                return ResourceManager.GetString("TxTb_Font", resourceCulture);
            }
        }

        public static string TxTb_FontSize {
            get {
                return ResourceManager.GetString("TxTb_FontSize", resourceCulture);
            }
        }

        public static string TxTb_Bold {
            get {
                return ResourceManager.GetString("TxTb_Bold", resourceCulture);
            }
        }

        public static string TxTb_Italic {
            get {
                return ResourceManager.GetString("TxTb_Italic", resourceCulture);
            }
        }

        public static string TxTb_Underline {
            get {
                return ResourceManager.GetString("TxTb_Underline", resourceCulture);
            }
        }

        public static string TxTb_Horizontal {
            get {
                return ResourceManager.GetString("TxTb_Horizontal", resourceCulture);
            }
        }

        public static string TxTb_Vertical {
            get {
                return ResourceManager.GetString("TxTb_Vertical", resourceCulture);
            }
        }

        public static string TxTb_AlignLeft {
            get {
                return ResourceManager.GetString("TxTb_AlignLeft", resourceCulture);
            }
        }

        public static string TxTb_AlignCenter {
            get {
                return ResourceManager.GetString("TxTb_AlignCenter", resourceCulture);
            }
        }

        public static string TxTb_AlignRight {
            get {
                return ResourceManager.GetString("TxTb_AlignRight", resourceCulture);
            }
        }

        public static string TxTb_Justify {
            get {
                return ResourceManager.GetString("TxTb_Justify", resourceCulture);
            }
        }

        public static string TxTb_LineSpacingLabel {
            get {
                return ResourceManager.GetString("TxTb_LineSpacingLabel", resourceCulture);
            }
        }

        public static string TxTb_LineSpacing {
            get {
                return ResourceManager.GetString("TxTb_LineSpacing", resourceCulture);
            }
        }

        public static string TxTb_CharSpacingLabel {
            get {
                return ResourceManager.GetString("TxTb_CharSpacingLabel", resourceCulture);
            }
        }

        public static string TxTb_CharSpacing {
            get {
                return ResourceManager.GetString("TxTb_CharSpacing", resourceCulture);
            }
        }

        public static string LyTb_Manager {
            get {
                return ResourceManager.GetString("LyTb_Manager", resourceCulture);
            }
        }
        
        public static string LyTb_Add {
            get {
                return ResourceManager.GetString("LyTb_Add", resourceCulture);
            }
        }
        
        public static string LyTb_Delete {
            get {
                return ResourceManager.GetString("LyTb_Delete", resourceCulture);
            }
        }
        
        public static string LyTb_Rename {
            get {
                return ResourceManager.GetString("LyTb_Rename", resourceCulture);
            }
        }
        
        public static string LyTb_SelectAll {
            get {
                return ResourceManager.GetString("LyTb_SelectAll", resourceCulture);
            }
        }
        
        public static string LyTb_Current {
            get {
                return ResourceManager.GetString("LyTb_Current", resourceCulture);
            }
        }
        
        public static string LyTb_BorderColor {
            get {
                return ResourceManager.GetString("LyTb_BorderColor", resourceCulture);
            }
        }
        
        public static string LyTb_Visible {
            get {
                return ResourceManager.GetString("LyTb_Visible", resourceCulture);
            }
        }
        
        public static string LyTb_Editable {
            get {
                return ResourceManager.GetString("LyTb_Editable", resourceCulture);
            }
        }
        
        public static string LyTb_Printable {
            get {
                return ResourceManager.GetString("LyTb_Printable", resourceCulture);
            }
        }
        
        public static string LyTb_SoloLayer {
            get {
                return ResourceManager.GetString("LyTb_SoloLayer", resourceCulture);
            }
        }

        public static string VwTb_ZoomIn {
            get {
                return ResourceManager.GetString("VwTb_ZoomIn", resourceCulture);
            }
        }

        public static string VwTb_ZoomOut {
            get {
                return ResourceManager.GetString("VwTb_ZoomOut", resourceCulture);
            }
        }

        public static string VwTb_FitAll {
            get {
                return ResourceManager.GetString("VwTb_FitAll", resourceCulture);
            }
        }

        public static string VwTb_FitSel {
            get {
                return ResourceManager.GetString("VwTb_FitSel", resourceCulture);
            }
        }

        public static string VwTb_FitWork {
            get {
                return ResourceManager.GetString("VwTb_FitWork", resourceCulture);
            }
        }

        public static string VwTb_PrevView {
            get {
                return ResourceManager.GetString("VwTb_PrevView", resourceCulture);
            }
        }

        public static string VwTb_BgCanvas {
            get {
                return ResourceManager.GetString("VwTb_BgCanvas", resourceCulture);
            }
        }
        
        public static string PpBar_RedLight {
            get {
                return ResourceManager.GetString("PpBar_RedLight", resourceCulture);
            }
        }
        
        public static string PpBar_Mark {
            get {
                return ResourceManager.GetString("PpBar_Mark", resourceCulture);
            }
        }
        
        public static string PpBar_Continuous {
            get {
                return ResourceManager.GetString("PpBar_Continuous", resourceCulture);
            }
        }
        
        public static string PpBar_Selected {
            get {
                return ResourceManager.GetString("PpBar_Selected", resourceCulture);
            }
        }
        
        public static string PpBar_Parts {
            get {
                return ResourceManager.GetString("PpBar_Parts", resourceCulture);
            }
        }
        
        public static string PpBar_Total {
            get {
                return ResourceManager.GetString("PpBar_Total", resourceCulture);
            }
        }
        
        public static string PpBar_Params {
            get {
                return ResourceManager.GetString("PpBar_Params", resourceCulture);
            }
        }
        
        public static string PpBar_RedShowOutline {
            get {
                return ResourceManager.GetString("PpBar_RedShowOutline", resourceCulture);
            }
        }
        
        public static string PpBar_RedContinuous {
            get {
                return ResourceManager.GetString("PpBar_RedContinuous", resourceCulture);
            }
        }

        public static string Ribbon_ActiveLayerHint {
            get {
                return ResourceManager.GetString("Ribbon_ActiveLayerHint", resourceCulture);
            }
        }

        public static string View_Front {
            get {
                return ResourceManager.GetString("View_Front", resourceCulture);
            }
        }

        public static string View_Top {
            get {
                return ResourceManager.GetString("View_Top", resourceCulture);
            }
        }

        public static string View_Right {
            get {
                return ResourceManager.GetString("View_Right", resourceCulture);
            }
        }

        public static string View_Left {
            get {
                return ResourceManager.GetString("View_Left", resourceCulture);
            }
        }

        public static string View_Bottom {
            get {
                return ResourceManager.GetString("View_Bottom", resourceCulture);
            }
        }

        public static string View_Back {
            get {
                return ResourceManager.GetString("View_Back", resourceCulture);
            }
        }

        public static string P3D_RotateMode {
            get {
                return ResourceManager.GetString("P3D_RotateMode", resourceCulture);
            }
        }

        public static string P3D_MoveMode {
            get {
                return ResourceManager.GetString("P3D_MoveMode", resourceCulture);
            }
        }

        public static string P3D_LockModel {
            get {
                return ResourceManager.GetString("P3D_LockModel", resourceCulture);
            }
        }

        public static string P3D_ViewAngle {
            get {
                return ResourceManager.GetString("P3D_ViewAngle", resourceCulture);
            }
        }

        public static string P3D_ShowOutline {
            get {
                return ResourceManager.GetString("P3D_ShowOutline", resourceCulture);
            }
        }

        public static string P3D_FlipFace {
            get {
                return ResourceManager.GetString("P3D_FlipFace", resourceCulture);
            }
        }

        public static string P3D_ScaleModel {
            get {
                return ResourceManager.GetString("P3D_ScaleModel", resourceCulture);
            }
        }

        public static string P3D_MoveModel {
            get {
                return ResourceManager.GetString("P3D_MoveModel", resourceCulture);
            }
        }

        public static string P3D_RotateModel {
            get {
                return ResourceManager.GetString("P3D_RotateModel", resourceCulture);
            }
        }

        public static string Dlg_Execute {
            get {
                return ResourceManager.GetString("Dlg_Execute", resourceCulture);
            }
        }

        public static string Dlg_Close {
            get {
                return ResourceManager.GetString("Dlg_Close", resourceCulture);
            }
        }

        public static string ImpDlg_Title {
            get {
                return ResourceManager.GetString("ImpDlg_Title", resourceCulture);
            }
        }

        public static string ImpDlg_ShowPreview {
            get {
                return ResourceManager.GetString("ImpDlg_ShowPreview", resourceCulture);
            }
        }

        public static string ImpDlg_PlaceCenter {
            get {
                return ResourceManager.GetString("ImpDlg_PlaceCenter", resourceCulture);
            }
        }

        public static string ImpDlg_FileInch {
            get {
                return ResourceManager.GetString("ImpDlg_FileInch", resourceCulture);
            }
        }

        public static string ImpDlg_Scale {
            get {
                return ResourceManager.GetString("ImpDlg_Scale", resourceCulture);
            }
        }

        public static string AlignDlg_Title {
            get {
                return ResourceManager.GetString("AlignDlg_Title", resourceCulture);
            }
        }

        public static string AlignDlg_Horizontal {
            get {
                return ResourceManager.GetString("AlignDlg_Horizontal", resourceCulture);
            }
        }

        public static string AlignDlg_TtAlignLeft {
            get {
                return ResourceManager.GetString("AlignDlg_TtAlignLeft", resourceCulture);
            }
        }

        public static string AlignDlg_TtAlignHCenter {
            get {
                return ResourceManager.GetString("AlignDlg_TtAlignHCenter", resourceCulture);
            }
        }

        public static string AlignDlg_TtAlignRight {
            get {
                return ResourceManager.GetString("AlignDlg_TtAlignRight", resourceCulture);
            }
        }

        public static string AlignDlg_Vertical {
            get {
                return ResourceManager.GetString("AlignDlg_Vertical", resourceCulture);
            }
        }

        public static string AlignDlg_TtAlignTop {
            get {
                return ResourceManager.GetString("AlignDlg_TtAlignTop", resourceCulture);
            }
        }

        public static string AlignDlg_TtAlignVCenter {
            get {
                return ResourceManager.GetString("AlignDlg_TtAlignVCenter", resourceCulture);
            }
        }

        public static string AlignDlg_TtAlignBottom {
            get {
                return ResourceManager.GetString("AlignDlg_TtAlignBottom", resourceCulture);
            }
        }

        public static string AlignDlg_AlignTo {
            get {
                return ResourceManager.GetString("AlignDlg_AlignTo", resourceCulture);
            }
        }

        public static string AlignDlg_LastSelected {
            get {
                return ResourceManager.GetString("AlignDlg_LastSelected", resourceCulture);
            }
        }

        public static string AlignDlg_TtLastSelected {
            get {
                return ResourceManager.GetString("AlignDlg_TtLastSelected", resourceCulture);
            }
        }

        public static string AlignDlg_PageEdge {
            get {
                return ResourceManager.GetString("AlignDlg_PageEdge", resourceCulture);
            }
        }

        public static string AlignDlg_TtPageEdge {
            get {
                return ResourceManager.GetString("AlignDlg_TtPageEdge", resourceCulture);
            }
        }

        public static string AlignDlg_PageCenter {
            get {
                return ResourceManager.GetString("AlignDlg_PageCenter", resourceCulture);
            }
        }

        public static string AlignDlg_TtPageCenter {
            get {
                return ResourceManager.GetString("AlignDlg_TtPageCenter", resourceCulture);
            }
        }

        public static string AlignDlg_Hint {
            get {
                return ResourceManager.GetString("AlignDlg_Hint", resourceCulture);
            }
        }

        public static string DistDlg_Title {
            get {
                return ResourceManager.GetString("DistDlg_Title", resourceCulture);
            }
        }

        public static string DistDlg_Spacing {
            get {
                return ResourceManager.GetString("DistDlg_Spacing", resourceCulture);
            }
        }

        public static string DistDlg_Range {
            get {
                return ResourceManager.GetString("DistDlg_Range", resourceCulture);
            }
        }

        public static string DistDlg_RangeSelection {
            get {
                return ResourceManager.GetString("DistDlg_RangeSelection", resourceCulture);
            }
        }

        public static string DistDlg_RangePaper {
            get {
                return ResourceManager.GetString("DistDlg_RangePaper", resourceCulture);
            }
        }

        public static string DistDlg_RangeMargin {
            get {
                return ResourceManager.GetString("DistDlg_RangeMargin", resourceCulture);
            }
        }

        public static string OffDlg_Title {
            get {
                return ResourceManager.GetString("OffDlg_Title", resourceCulture);
            }
        }

        public static string OffDlg_DeleteOld {
            get {
                return ResourceManager.GetString("OffDlg_DeleteOld", resourceCulture);
            }
        }

        public static string OffDlg_TtDeleteOld {
            get {
                return ResourceManager.GetString("OffDlg_TtDeleteOld", resourceCulture);
            }
        }

        public static string OffDlg_Inward {
            get {
                return ResourceManager.GetString("OffDlg_Inward", resourceCulture);
            }
        }

        public static string OffDlg_TtInward {
            get {
                return ResourceManager.GetString("OffDlg_TtInward", resourceCulture);
            }
        }

        public static string OffDlg_RoundCorner {
            get {
                return ResourceManager.GetString("OffDlg_RoundCorner", resourceCulture);
            }
        }

        public static string OffDlg_TtRoundCorner {
            get {
                return ResourceManager.GetString("OffDlg_TtRoundCorner", resourceCulture);
            }
        }

        public static string OffDlg_Distance {
            get {
                return ResourceManager.GetString("OffDlg_Distance", resourceCulture);
            }
        }

        public static string DashDlg_Title {
            get {
                return ResourceManager.GetString("DashDlg_Title", resourceCulture);
            }
        }

        public static string AnchorDlg_Title {
            get {
                return ResourceManager.GetString("AnchorDlg_Title", resourceCulture);
            }
        }

        public static string AnchorDlg_TopLeft {
            get {
                return ResourceManager.GetString("AnchorDlg_TopLeft", resourceCulture);
            }
        }

        public static string AnchorDlg_TopCenter {
            get {
                return ResourceManager.GetString("AnchorDlg_TopCenter", resourceCulture);
            }
        }

        public static string AnchorDlg_TopRight {
            get {
                return ResourceManager.GetString("AnchorDlg_TopRight", resourceCulture);
            }
        }

        public static string AnchorDlg_MidLeft {
            get {
                return ResourceManager.GetString("AnchorDlg_MidLeft", resourceCulture);
            }
        }

        public static string AnchorDlg_MidCenter {
            get {
                return ResourceManager.GetString("AnchorDlg_MidCenter", resourceCulture);
            }
        }

        public static string AnchorDlg_MidRight {
            get {
                return ResourceManager.GetString("AnchorDlg_MidRight", resourceCulture);
            }
        }

        public static string AnchorDlg_BotLeft {
            get {
                return ResourceManager.GetString("AnchorDlg_BotLeft", resourceCulture);
            }
        }

        public static string AnchorDlg_BotCenter {
            get {
                return ResourceManager.GetString("AnchorDlg_BotCenter", resourceCulture);
            }
        }

        public static string AnchorDlg_BotRight {
            get {
                return ResourceManager.GetString("AnchorDlg_BotRight", resourceCulture);
            }
        }

        public static string Dlg_Apply {
            get {
                return ResourceManager.GetString("Dlg_Apply", resourceCulture);
            }
        }

        public static string Dlg_Leave {
            get {
                return ResourceManager.GetString("Dlg_Leave", resourceCulture);
            }
        }

        public static string Dlg_Preview {
            get {
                return ResourceManager.GetString("Dlg_Preview", resourceCulture);
            }
        }

        public static string MMDlg_Title {
            get {
                return ResourceManager.GetString("MMDlg_Title", resourceCulture);
            }
        }

        public static string MMDlg_CurrentCenter {
            get {
                return ResourceManager.GetString("MMDlg_CurrentCenter", resourceCulture);
            }
        }

        public static string MMDlg_AboveZ {
            get {
                return ResourceManager.GetString("MMDlg_AboveZ", resourceCulture);
            }
        }

        public static string MMDlg_CenterZ {
            get {
                return ResourceManager.GetString("MMDlg_CenterZ", resourceCulture);
            }
        }

        public static string MMDlg_BelowZ {
            get {
                return ResourceManager.GetString("MMDlg_BelowZ", resourceCulture);
            }
        }

        public static string MMDlg_MoveTo {
            get {
                return ResourceManager.GetString("MMDlg_MoveTo", resourceCulture);
            }
        }

        public static string MMDlg_RelativeCoord {
            get {
                return ResourceManager.GetString("MMDlg_RelativeCoord", resourceCulture);
            }
        }

        public static string RMDlg_Title {
            get {
                return ResourceManager.GetString("RMDlg_Title", resourceCulture);
            }
        }

        public static string RMDlg_AroundCenter {
            get {
                return ResourceManager.GetString("RMDlg_AroundCenter", resourceCulture);
            }
        }

        public static string RMDlg_RelativeCoord {
            get {
                return ResourceManager.GetString("RMDlg_RelativeCoord", resourceCulture);
            }
        }

        public static string RMDlg_TtTop {
            get {
                return ResourceManager.GetString("RMDlg_TtTop", resourceCulture);
            }
        }

        public static string RMDlg_TtFront {
            get {
                return ResourceManager.GetString("RMDlg_TtFront", resourceCulture);
            }
        }

        public static string RMDlg_TtLeft {
            get {
                return ResourceManager.GetString("RMDlg_TtLeft", resourceCulture);
            }
        }

        public static string RMDlg_TtBottom {
            get {
                return ResourceManager.GetString("RMDlg_TtBottom", resourceCulture);
            }
        }

        public static string RMDlg_TtBack {
            get {
                return ResourceManager.GetString("RMDlg_TtBack", resourceCulture);
            }
        }

        public static string RMDlg_TtRight {
            get {
                return ResourceManager.GetString("RMDlg_TtRight", resourceCulture);
            }
        }

        public static string RMDlg_Degree {
            get {
                return ResourceManager.GetString("RMDlg_Degree", resourceCulture);
            }
        }

        public static string RMDlg_SetDatum {
            get {
                return ResourceManager.GetString("RMDlg_SetDatum", resourceCulture);
            }
        }

        public static string SMDlg_Title {
            get {
                return ResourceManager.GetString("SMDlg_Title", resourceCulture);
            }
        }

        public static string SMDlg_LockAspect {
            get {
                return ResourceManager.GetString("SMDlg_LockAspect", resourceCulture);
            }
        }

        public static string SMDlg_RefPoint {
            get {
                return ResourceManager.GetString("SMDlg_RefPoint", resourceCulture);
            }
        }

        public static string SMDlg_Ratio {
            get {
                return ResourceManager.GetString("SMDlg_Ratio", resourceCulture);
            }
        }
    }
}
