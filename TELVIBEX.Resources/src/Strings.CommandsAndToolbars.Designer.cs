namespace TELVIBEX.Resources.Localization {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Strings {

        public static string Cmd_M_LaserProj_Header {
            get {
                return ResourceManager.GetString("Cmd_M_LaserProj_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_LaserProj_Description {
            get {
                return ResourceManager.GetString("Cmd_M_LaserProj_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_ScaleModel_Header {
            get {
                return ResourceManager.GetString("Cmd_M_ScaleModel_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_ScaleModel_Description {
            get {
                return ResourceManager.GetString("Cmd_M_ScaleModel_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_MoveModel_Header {
            get {
                return ResourceManager.GetString("Cmd_M_MoveModel_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_MoveModel_Description {
            get {
                return ResourceManager.GetString("Cmd_M_MoveModel_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_RotateModel_Header {
            get {
                return ResourceManager.GetString("Cmd_M_RotateModel_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_RotateModel_Description {
            get {
                return ResourceManager.GetString("Cmd_M_RotateModel_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Chamfer_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Chamfer_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Chamfer_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Chamfer_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Fillet_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Fillet_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Fillet_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Fillet_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Extrude_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Extrude_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Extrude_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Extrude_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Revolve_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Revolve_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Revolve_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Revolve_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_SheetFlange_Header {
            get {
                return ResourceManager.GetString("Cmd_M_SheetFlange_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_SheetFlange_Title {
            get {
                return ResourceManager.GetString("Cmd_M_SheetFlange_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_SheetFlange_Description {
            get {
                return ResourceManager.GetString("Cmd_M_SheetFlange_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Unfold_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Unfold_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Unfold_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Unfold_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Unfold_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Unfold_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Mirror_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Mirror_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Mirror_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Mirror_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_LinearArray_Header {
            get {
                return ResourceManager.GetString("Cmd_M_LinearArray_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_LinearArray_Description {
            get {
                return ResourceManager.GetString("Cmd_M_LinearArray_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_PolarArray_Header {
            get {
                return ResourceManager.GetString("Cmd_M_PolarArray_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_PolarArray_Description {
            get {
                return ResourceManager.GetString("Cmd_M_PolarArray_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Tenon_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Tenon_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Tenon_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Tenon_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_HalfLap_Header {
            get {
                return ResourceManager.GetString("Cmd_M_HalfLap_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_HalfLap_Description {
            get {
                return ResourceManager.GetString("Cmd_M_HalfLap_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Loft_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Loft_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Loft_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Loft_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_CreateRef_Header {
            get {
                return ResourceManager.GetString("Cmd_M_CreateRef_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_CreateRef_Description {
            get {
                return ResourceManager.GetString("Cmd_M_CreateRef_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Taper_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Taper_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Taper_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Taper_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Pipe_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Pipe_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Pipe_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Pipe_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Offset_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Offset_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Offset_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Offset_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Offset2D_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Offset2D_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Offset2D_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Offset2D_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Section_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Section_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Section_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Section_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Scale_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Scale_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Scale_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Scale_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_FlipFace_Header {
            get {
                return ResourceManager.GetString("Cmd_M_FlipFace_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_FlipFace_Description {
            get {
                return ResourceManager.GetString("Cmd_M_FlipFace_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_EditCurveNodes_Header {
            get {
                return ResourceManager.GetString("Cmd_M_EditCurveNodes_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_EditCurveNodes_Description {
            get {
                return ResourceManager.GetString("Cmd_M_EditCurveNodes_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_CurveEdit_Header {
            get {
                return ResourceManager.GetString("Cmd_M_CurveEdit_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_AutoConnect_Header {
            get {
                return ResourceManager.GetString("Cmd_M_AutoConnect_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_AutoConnect_Description {
            get {
                return ResourceManager.GetString("Cmd_M_AutoConnect_Description", resourceCulture);
            }
        }
        
        public static string AcDlg_Title {
            get {
                return ResourceManager.GetString("AcDlg_Title", resourceCulture);
            }
        }
        
        public static string AcDlg_Tolerance {
            get {
                return ResourceManager.GetString("AcDlg_Tolerance", resourceCulture);
            }
        }
        
        public static string Cmd_M_RemoveCrossings_Header {
            get {
                return ResourceManager.GetString("Cmd_M_RemoveCrossings_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_RemoveCrossings_Description {
            get {
                return ResourceManager.GetString("Cmd_M_RemoveCrossings_Description", resourceCulture);
            }
        }
        
        public static string RxDlg_Title {
            get {
                return ResourceManager.GetString("RxDlg_Title", resourceCulture);
            }
        }
        
        public static string RxDlg_Length {
            get {
                return ResourceManager.GetString("RxDlg_Length", resourceCulture);
            }
        }
        
        public static string Cmd_M_RegularPolygon_Header {
            get {
                return ResourceManager.GetString("Cmd_M_RegularPolygon_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_RegularPolygon_Description {
            get {
                return ResourceManager.GetString("Cmd_M_RegularPolygon_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_LaserCalib_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_LaserCalib_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_LaserCalib_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_LaserCalib_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_LaserCalib_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_LaserCalib_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_RotaryLib_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_RotaryLib_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_RotaryLib_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_RotaryLib_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_RotaryLib_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_RotaryLib_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_RotaryCtrl_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_RotaryCtrl_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_RotaryCtrl_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_RotaryCtrl_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_RotaryCtrl_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_RotaryCtrl_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_XYStage_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_XYStage_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_XYStage_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_XYStage_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_XYStage_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_XYStage_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_ZAxis_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_ZAxis_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_ZAxis_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_ZAxis_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_ZAxis_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_ZAxis_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_RunScript_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_RunScript_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_RunScript_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_RunScript_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_RunScript_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_RunScript_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_FromView_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_FromView_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_FromView_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_FromView_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_FromView_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_FromView_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_SliceContour_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_SliceContour_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_SliceContour_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_SliceContour_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_SliceContour_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_SliceContour_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_ImportImage_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_ImportImage_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_ImportImage_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_ImportImage_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_ImportImage_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_ImportImage_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_EtchMask_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_EtchMask_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_EtchMask_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_EtchMask_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_EtchMask_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_EtchMask_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_PipeDraw_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_PipeDraw_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_PipeDraw_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_PipeDraw_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_PipeDraw_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_PipeDraw_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_ToSketch_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_ToSketch_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_ToSketch_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_ToSketch_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_ToSketch_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_ToSketch_Description", resourceCulture);
            }
        }

        public static string Cmd_Tb_ToSolid_Header {
            get {
                return ResourceManager.GetString("Cmd_Tb_ToSolid_Header", resourceCulture);
            }
        }

        public static string Cmd_Tb_ToSolid_Title {
            get {
                return ResourceManager.GetString("Cmd_Tb_ToSolid_Title", resourceCulture);
            }
        }

        public static string Cmd_Tb_ToSolid_Description {
            get {
                return ResourceManager.GetString("Cmd_Tb_ToSolid_Description", resourceCulture);
            }
        }

        public static string Cmd_Sk_Close_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_Close_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_Close_Title {
            get {
                return ResourceManager.GetString("Cmd_Sk_Close_Title", resourceCulture);
            }
        }

        public static string Cmd_Sk_Close_Description {
            get {
                return ResourceManager.GetString("Cmd_Sk_Close_Description", resourceCulture);
            }
        }

        public static string Cmd_Sk_ExportFile_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_ExportFile_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_ExportSvg_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_ExportSvg_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_Polyline_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_Polyline_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_ClipPlane_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_ClipPlane_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_ClipPlane_Description {
            get {
                return ResourceManager.GetString("Cmd_Sk_ClipPlane_Description", resourceCulture);
            }
        }

        public static string Cmd_Sk_RecenterGrid_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_RecenterGrid_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_RecenterGrid_Description {
            get {
                return ResourceManager.GetString("Cmd_Sk_RecenterGrid_Description", resourceCulture);
            }
        }

        public static string Cmd_Sk_Scale_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_Scale_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_Scale_Description {
            get {
                return ResourceManager.GetString("Cmd_Sk_Scale_Description", resourceCulture);
            }
        }

        public static string Cmd_Sk_Mirror_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_Mirror_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_Mirror_Description {
            get {
                return ResourceManager.GetString("Cmd_Sk_Mirror_Description", resourceCulture);
            }
        }

        public static string Cmd_Sk_Offset_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_Offset_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_Offset_Description {
            get {
                return ResourceManager.GetString("Cmd_Sk_Offset_Description", resourceCulture);
            }
        }

        public static string Cmd_Sk_Split_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_Split_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_Split_Description {
            get {
                return ResourceManager.GetString("Cmd_Sk_Split_Description", resourceCulture);
            }
        }

        public static string Cmd_Sk_Weld_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_Weld_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_Weld_Description {
            get {
                return ResourceManager.GetString("Cmd_Sk_Weld_Description", resourceCulture);
            }
        }

        public static string Cmd_Sk_ToggleAux_Header {
            get {
                return ResourceManager.GetString("Cmd_Sk_ToggleAux_Header", resourceCulture);
            }
        }

        public static string Cmd_Sk_ToggleAux_Description {
            get {
                return ResourceManager.GetString("Cmd_Sk_ToggleAux_Description", resourceCulture);
            }
        }

        public static string Cmd_Ex_Import_Header {
            get {
                return ResourceManager.GetString("Cmd_Ex_Import_Header", resourceCulture);
            }
        }

        public static string Cmd_Ex_Import_Title {
            get {
                return ResourceManager.GetString("Cmd_Ex_Import_Title", resourceCulture);
            }
        }

        public static string Cmd_Ex_Import_Description {
            get {
                return ResourceManager.GetString("Cmd_Ex_Import_Description", resourceCulture);
            }
        }

        public static string Cmd_Ex_ImportVector_Header {
            get {
                return ResourceManager.GetString("Cmd_Ex_ImportVector_Header", resourceCulture);
            }
        }

        public static string Cmd_Ex_ImportVector_Title {
            get {
                return ResourceManager.GetString("Cmd_Ex_ImportVector_Title", resourceCulture);
            }
        }

        public static string Cmd_Ex_ImportVector_Description {
            get {
                return ResourceManager.GetString("Cmd_Ex_ImportVector_Description", resourceCulture);
            }
        }

        public static string Cmd_L_AddLayer_Header {
            get {
                return ResourceManager.GetString("Cmd_L_AddLayer_Header", resourceCulture);
            }
        }

        public static string Cmd_L_AddLayer_Description {
            get {
                return ResourceManager.GetString("Cmd_L_AddLayer_Description", resourceCulture);
            }
        }

        public static string Cmd_L_VisualProps_Header {
            get {
                return ResourceManager.GetString("Cmd_L_VisualProps_Header", resourceCulture);
            }
        }

        public static string Cmd_L_VisualProps_Description {
            get {
                return ResourceManager.GetString("Cmd_L_VisualProps_Description", resourceCulture);
            }
        }

        public static string Cmd_D_New_Header {
            get {
                return ResourceManager.GetString("Cmd_D_New_Header", resourceCulture);
            }
        }

        public static string Cmd_D_New_Description {
            get {
                return ResourceManager.GetString("Cmd_D_New_Description", resourceCulture);
            }
        }

        public static string Cmd_D_Save_Header {
            get {
                return ResourceManager.GetString("Cmd_D_Save_Header", resourceCulture);
            }
        }

        public static string Cmd_D_Save_Description {
            get {
                return ResourceManager.GetString("Cmd_D_Save_Description", resourceCulture);
            }
        }

        public static string Cmd_D_SaveAs_Header {
            get {
                return ResourceManager.GetString("Cmd_D_SaveAs_Header", resourceCulture);
            }
        }

        public static string Cmd_D_SaveAs_Description {
            get {
                return ResourceManager.GetString("Cmd_D_SaveAs_Description", resourceCulture);
            }
        }

        public static string Cmd_D_SaveAll_Header {
            get {
                return ResourceManager.GetString("Cmd_D_SaveAll_Header", resourceCulture);
            }
        }

        public static string Cmd_D_SaveAll_Description {
            get {
                return ResourceManager.GetString("Cmd_D_SaveAll_Description", resourceCulture);
            }
        }

        public static string Cmd_D_Open_Header {
            get {
                return ResourceManager.GetString("Cmd_D_Open_Header", resourceCulture);
            }
        }

        public static string Cmd_D_Open_Description {
            get {
                return ResourceManager.GetString("Cmd_D_Open_Description", resourceCulture);
            }
        }

        public static string Cmd_V_2DMode_Header {
            get {
                return ResourceManager.GetString("Cmd_V_2DMode_Header", resourceCulture);
            }
        }

        public static string Cmd_V_2DMode_Title {
            get {
                return ResourceManager.GetString("Cmd_V_2DMode_Title", resourceCulture);
            }
        }

        public static string Cmd_V_2DMode_Description {
            get {
                return ResourceManager.GetString("Cmd_V_2DMode_Description", resourceCulture);
            }
        }

        public static string Cmd_Aux_DatumPlane_Header {
            get {
                return ResourceManager.GetString("Cmd_Aux_DatumPlane_Header", resourceCulture);
            }
        }

        public static string Cmd_Aux_DatumPlane_Description {
            get {
                return ResourceManager.GetString("Cmd_Aux_DatumPlane_Description", resourceCulture);
            }
        }

        public static string Cmd_Aux_SetWorkingPlane_Header {
            get {
                return ResourceManager.GetString("Cmd_Aux_SetWorkingPlane_Header", resourceCulture);
            }
        }

        public static string Cmd_Aux_SetWorkingPlane_Description {
            get {
                return ResourceManager.GetString("Cmd_Aux_SetWorkingPlane_Description", resourceCulture);
            }
        }

        public static string Cmd_LP_Rename_Header {
            get {
                return ResourceManager.GetString("Cmd_LP_Rename_Header", resourceCulture);
            }
        }

        public static string Cmd_LP_Rename_Description {
            get {
                return ResourceManager.GetString("Cmd_LP_Rename_Description", resourceCulture);
            }
        }

        public static string Status_WorldCoord {
            get {
                return ResourceManager.GetString("Status_WorldCoord", resourceCulture);
            }
        }

        public static string Status_Grid {
            get {
                return ResourceManager.GetString("Status_Grid", resourceCulture);
            }
        }

        public static string Status_Guide {
            get {
                return ResourceManager.GetString("Status_Guide", resourceCulture);
            }
        }

        public static string Status_Object {
            get {
                return ResourceManager.GetString("Status_Object", resourceCulture);
            }
        }

        public static string Status_Selection {
            get {
                return ResourceManager.GetString("Status_Selection", resourceCulture);
            }
        }

        public static string Status_Size {
            get {
                return ResourceManager.GetString("Status_Size", resourceCulture);
            }
        }

        public static string StdTb_Float {
            get {
                return ResourceManager.GetString("StdTb_Float", resourceCulture);
            }
        }

        public static string StdTb_New {
            get {
                return ResourceManager.GetString("StdTb_New", resourceCulture);
            }
        }

        public static string StdTb_Open {
            get {
                return ResourceManager.GetString("StdTb_Open", resourceCulture);
            }
        }

        public static string StdTb_Save {
            get {
                return ResourceManager.GetString("StdTb_Save", resourceCulture);
            }
        }

        public static string StdTb_SaveAs {
            get {
                return ResourceManager.GetString("StdTb_SaveAs", resourceCulture);
            }
        }

        public static string StdTb_SaveAll {
            get {
                return ResourceManager.GetString("StdTb_SaveAll", resourceCulture);
            }
        }

        public static string StdTb_Import {
            get {
                return ResourceManager.GetString("StdTb_Import", resourceCulture);
            }
        }

        public static string StdTb_Undo {
            get {
                return ResourceManager.GetString("StdTb_Undo", resourceCulture);
            }
        }

        public static string StdTb_Redo {
            get {
                return ResourceManager.GetString("StdTb_Redo", resourceCulture);
            }
        }

        public static string StdTb_Copy {
            get {
                return ResourceManager.GetString("StdTb_Copy", resourceCulture);
            }
        }

        public static string StdTb_Cut {
            get {
                return ResourceManager.GetString("StdTb_Cut", resourceCulture);
            }
        }

        public static string StdTb_Paste {
            get {
                return ResourceManager.GetString("StdTb_Paste", resourceCulture);
            }
        }

        public static string StdTb_Delete {
            get {
                return ResourceManager.GetString("StdTb_Delete", resourceCulture);
            }
        }

        public static string TrTb_RefX {
            get {
                return ResourceManager.GetString("TrTb_RefX", resourceCulture);
            }
        }

        public static string TrTb_RefY {
            get {
                return ResourceManager.GetString("TrTb_RefY", resourceCulture);
            }
        }

        public static string TrTb_LengthH {
            get {
                return ResourceManager.GetString("TrTb_LengthH", resourceCulture);
            }
        }

        public static string TrTb_WidthV {
            get {
                return ResourceManager.GetString("TrTb_WidthV", resourceCulture);
            }
        }

        public static string TrTb_ScaleX {
            get {
                return ResourceManager.GetString("TrTb_ScaleX", resourceCulture);
            }
        }

        public static string TrTb_ScaleY {
            get {
                return ResourceManager.GetString("TrTb_ScaleY", resourceCulture);
            }
        }

        public static string TrTb_LockProportion {
            get {
                return ResourceManager.GetString("TrTb_LockProportion", resourceCulture);
            }
        }

        public static string TrTb_RotationAngle {
            get {
                return ResourceManager.GetString("TrTb_RotationAngle", resourceCulture);
            }
        }

        public static string TrTb_RotationCenterX {
            get {
                return ResourceManager.GetString("TrTb_RotationCenterX", resourceCulture);
            }
        }

        public static string TrTb_RotationCenterXCoord {
            get {
                return ResourceManager.GetString("TrTb_RotationCenterXCoord", resourceCulture);
            }
        }

        public static string TrTb_RotationCenterY {
            get {
                return ResourceManager.GetString("TrTb_RotationCenterY", resourceCulture);
            }
        }

        public static string TrTb_RotationCenterYCoord {
            get {
                return ResourceManager.GetString("TrTb_RotationCenterYCoord", resourceCulture);
            }
        }

        public static string TrTb_CenterTooltip {
            get {
                return ResourceManager.GetString("TrTb_CenterTooltip", resourceCulture);
            }
        }

        public static string TrTb_CenterText {
            get {
                return ResourceManager.GetString("TrTb_CenterText", resourceCulture);
            }
        }

        public static string MdTb_Center {
            get {
                return ResourceManager.GetString("MdTb_Center", resourceCulture);
            }
        }

        public static string MdTb_CenterX {
            get {
                return ResourceManager.GetString("MdTb_CenterX", resourceCulture);
            }
        }

        public static string MdTb_CenterY {
            get {
                return ResourceManager.GetString("MdTb_CenterY", resourceCulture);
            }
        }

        public static string MdTb_CenterZ {
            get {
                return ResourceManager.GetString("MdTb_CenterZ", resourceCulture);
            }
        }

        public static string MdTb_Size {
            get {
                return ResourceManager.GetString("MdTb_Size", resourceCulture);
            }
        }

        public static string PgTb_PageOriginX {
            get {
                return ResourceManager.GetString("PgTb_PageOriginX", resourceCulture);
            }
        }

        public static string PgTb_PageOriginY {
            get {
                return ResourceManager.GetString("PgTb_PageOriginY", resourceCulture);
            }
        }

        public static string PgTb_PageWidth {
            get {
                return ResourceManager.GetString("PgTb_PageWidth", resourceCulture);
            }
        }

        public static string PgTb_PageWidthX {
            get {
                return ResourceManager.GetString("PgTb_PageWidthX", resourceCulture);
            }
        }

        public static string PgTb_PageHeight {
            get {
                return ResourceManager.GetString("PgTb_PageHeight", resourceCulture);
            }
        }

        public static string PgTb_PageHeightY {
            get {
                return ResourceManager.GetString("PgTb_PageHeightY", resourceCulture);
            }
        }

        public static string PgTb_PresetSize {
            get {
                return ResourceManager.GetString("PgTb_PresetSize", resourceCulture);
            }
        }

        public static string PgTb_PresetCustom {
            get {
                return ResourceManager.GetString("PgTb_PresetCustom", resourceCulture);
            }
        }
    }
}
