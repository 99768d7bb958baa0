namespace TELVIBEX.Resources.Localization {
    
    
    public partial class Strings {
        
        /// <summary>
        /// Each accessor here reads its text afresh through ResourceManager and keeps no copy, so a
        /// culture change made between two reads shows up on the next read. The key literal must
        /// stay equal to the property name and to the entry name in the resource file. The compiler
        /// never checks the string, so renaming only one of them goes unnoticed until the lookup
        /// returns null at run time.
        /// </summary>
        public static string Cmd_Ws_Distribute_Description {
            get {
                // GetString returns null, not an exception, when no resource set in the culture's
                // fallback chain contains this key, so a bound header simply shows empty. It
                // throws MissingManifestResourceException only when no usable resource set can be
                // found at all. When resourceCulture is null, the lookup uses the current UI
                // culture of the calling thread.
                return ResourceManager.GetString("Cmd_Ws_Distribute_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Header and Description are separate keys, so a translator may fill one and leave the
        /// other out. A missing one comes back as null while its partner still resolves.
        /// </summary>
        public static string Cmd_Ws_ShowGrid_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_ShowGrid_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_ShowGrid_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_ShowGrid_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// EnableSnap has only a Header and a Description. The SnapGrid, SnapVertex and SnapEdge
        /// entries below also carry a Title, so UI code that expects a Title for every snap command
        /// has no property to read for this one.
        /// </summary>
        public static string Cmd_Ws_EnableSnap_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_EnableSnap_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_EnableSnap_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_EnableSnap_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SnapGrid_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_SnapGrid_Header", resourceCulture);
            }
        }
        
        /// <summary>
        /// Title exists only for some commands, for example SnapGrid has Header, Title and
        /// Description, while ShowGrid has just Header and Description. Code that builds the key
        /// name from a command name plus "_Title" would get null for commands without that entry.
        /// </summary>
        public static string Cmd_Ws_SnapGrid_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_SnapGrid_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SnapGrid_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_SnapGrid_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SnapVertex_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_SnapVertex_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SnapVertex_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_SnapVertex_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SnapVertex_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_SnapVertex_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SnapEdge_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_SnapEdge_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SnapEdge_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_SnapEdge_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SnapEdge_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_SnapEdge_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// AlignWP is used as it stands. The key literal must repeat it letter for letter, because
        /// the lookup compares names exactly unless IgnoreCase is set on the manager.
        /// </summary>
        public static string Cmd_Ws_AlignWP_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_AlignWP_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_AlignWP_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_AlignWP_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_AlignWP_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_AlignWP_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Move_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Move_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Move_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_Move_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Move_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Move_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_MoveModel_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_MoveModel_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_MoveModel_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_MoveModel_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_RotateModel_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_RotateModel_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_RotateModel_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_RotateModel_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_LockModel_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_LockModel_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_LockModel_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_LockModel_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// ZoomIn and ZoomOut carry only a Header. No Title or Description entry is read for
        /// either, so tooltips built from a Description have nothing to show for them.
        /// </summary>
        public static string Cmd_Ws_ZoomIn_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_ZoomIn_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_ZoomOut_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_ZoomOut_Header", resourceCulture);
            }
        }
        
        /// <summary>
        /// The three Fit entries and PreviousView each come as Header, Title and Description. Keep
        /// all three keys in step when renaming one of these commands, or the one left behind reads
        /// null.
        /// </summary>
        public static string Cmd_Ws_FitAll_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_FitAll_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_FitAll_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_FitAll_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_FitAll_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_FitAll_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_FitSelection_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_FitSelection_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_FitSelection_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_FitSelection_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_FitSelection_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_FitSelection_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_FitWorkArea_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_FitWorkArea_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_FitWorkArea_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_FitWorkArea_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_FitWorkArea_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_FitWorkArea_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_PreviousView_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_PreviousView_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_PreviousView_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_PreviousView_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_PreviousView_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_PreviousView_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_BackgroundCanvas_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_BackgroundCanvas_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_BackgroundCanvas_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_BackgroundCanvas_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_IncludeTouched_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_IncludeTouched_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_IncludeTouched_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_IncludeTouched_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Delete_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Delete_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Delete_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Delete_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Trim_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Trim_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Trim_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Trim_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Trim_Hint breaks the Cmd_Ws_ prefix and the Header/Description suffix pattern used
        /// everywhere else in this class. Code that finds texts by prefix or suffix will not reach
        /// it, so it must be read through this property by name.
        /// </summary>
        public static string Trim_Hint {
            get {
                return ResourceManager.GetString("Trim_Hint", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Undo_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Undo_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Undo_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Undo_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Redo_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Redo_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Redo_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Redo_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Duplicate_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Duplicate_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Duplicate_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Duplicate_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Copy_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Copy_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Copy_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_Copy_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Copy_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Copy_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Combine_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Combine_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Combine_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_Combine_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Combine_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Combine_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_BreakApart_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_BreakApart_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_BreakApart_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_BreakApart_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_BreakApart_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_BreakApart_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_UnpackArray_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_UnpackArray_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_UnpackArray_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_UnpackArray_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_UnpackArray_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_UnpackArray_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Group_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Group_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Group_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_Group_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Group_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Group_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Ungroup_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Ungroup_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Ungroup_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_Ungroup_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Ungroup_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Ungroup_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Cut_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Cut_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Cut_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_Cut_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Cut_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Cut_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Paste_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Paste_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Paste_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_Paste_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Paste_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Paste_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_IsolateSelection_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_IsolateSelection_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_IsolateSelection_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_IsolateSelection_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Vector entries share one naming pattern, differing only in the middle word. A key
        /// mistyped as another's, for example Union for Intersect, still resolves and shows the
        /// wrong text rather than null.
        /// </summary>
        public static string Cmd_Ws_VectorUnion_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_VectorUnion_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_VectorUnion_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_VectorUnion_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_VectorIntersect_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_VectorIntersect_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_VectorIntersect_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_VectorIntersect_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_VectorTrim_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_VectorTrim_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_VectorTrim_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_VectorTrim_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_KeepMain_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_KeepMain_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_KeepMain_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_KeepMain_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_ConvertToCurve_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_ConvertToCurve_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_ConvertToCurve_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_ConvertToCurve_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_ExtractContour_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_ExtractContour_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_ExtractContour_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_ExtractContour_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SketchToImage_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_SketchToImage_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_SketchToImage_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_SketchToImage_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_JumpPoint_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_JumpPoint_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_JumpPoint_Title {
            get {
                return ResourceManager.GetString("Cmd_Ws_JumpPoint_Title", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_JumpPoint_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_JumpPoint_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_MirrorH_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_MirrorH_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_MirrorH_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_MirrorH_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_MirrorV_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_MirrorV_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_MirrorV_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_MirrorV_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Center_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_Center_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_Center_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_Center_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_BoundingOutline_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_BoundingOutline_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_BoundingOutline_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_BoundingOutline_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_ScaleModel_Header {
            get {
                return ResourceManager.GetString("Cmd_Ws_ScaleModel_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Ws_ScaleModel_Description {
            get {
                return ResourceManager.GetString("Cmd_Ws_ScaleModel_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// From here on the keys use the Cmd_M_ prefix instead of Cmd_Ws_. A key written with the
        /// wrong prefix finds no entry and returns null, even when the rest of the name matches.
        /// </summary>
        public static string Cmd_M_DashLine_Header {
            get {
                return ResourceManager.GetString("Cmd_M_DashLine_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_DashLine_Description {
            get {
                return ResourceManager.GetString("Cmd_M_DashLine_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Box, Sphere, HalfSphere, Cylinder, Cone and the frustum entries each come as Header,
        /// Title and Description, while DashLine, PathText and PathSeparate have no Title. Callers
        /// must not assume a Title exists for every Cmd_M_ command.
        /// </summary>
        public static string Cmd_M_Box_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Box_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Box_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Box_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Box_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Box_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_PathText_Header {
            get {
                return ResourceManager.GetString("Cmd_M_PathText_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_PathText_Description {
            get {
                return ResourceManager.GetString("Cmd_M_PathText_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_PathSeparate_Header {
            get {
                return ResourceManager.GetString("Cmd_M_PathSeparate_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_PathSeparate_Description {
            get {
                return ResourceManager.GetString("Cmd_M_PathSeparate_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Sphere_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Sphere_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Sphere_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Sphere_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Sphere_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Sphere_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_HalfSphere_Header {
            get {
                return ResourceManager.GetString("Cmd_M_HalfSphere_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_HalfSphere_Title {
            get {
                return ResourceManager.GetString("Cmd_M_HalfSphere_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_HalfSphere_Description {
            get {
                return ResourceManager.GetString("Cmd_M_HalfSphere_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Cylinder_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Cylinder_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Cylinder_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Cylinder_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Cylinder_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Cylinder_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_ProjectOn3D_Header {
            get {
                return ResourceManager.GetString("Cmd_M_ProjectOn3D_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_ProjectOn3D_Description {
            get {
                return ResourceManager.GetString("Cmd_M_ProjectOn3D_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_USlot_Header {
            get {
                return ResourceManager.GetString("Cmd_M_USlot_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_USlot_Title {
            get {
                return ResourceManager.GetString("Cmd_M_USlot_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_USlot_Description {
            get {
                return ResourceManager.GetString("Cmd_M_USlot_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Cone_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Cone_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Cone_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Cone_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Cone_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Cone_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_ConeFrustum_Header {
            get {
                return ResourceManager.GetString("Cmd_M_ConeFrustum_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_ConeFrustum_Title {
            get {
                return ResourceManager.GetString("Cmd_M_ConeFrustum_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_ConeFrustum_Description {
            get {
                return ResourceManager.GetString("Cmd_M_ConeFrustum_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_PolyFrustum_Header {
            get {
                return ResourceManager.GetString("Cmd_M_PolyFrustum_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_PolyFrustum_Title {
            get {
                return ResourceManager.GetString("Cmd_M_PolyFrustum_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_PolyFrustum_Description {
            get {
                return ResourceManager.GetString("Cmd_M_PolyFrustum_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Ellipse_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Ellipse_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Ellipse_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Ellipse_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Ellipse_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Ellipse_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Circle_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Circle_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Circle_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Circle_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Circle_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Circle_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Helix_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Helix_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Helix_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Helix_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Helix_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Helix_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Rectangle_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Rectangle_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Rectangle_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Rectangle_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Rectangle_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Rectangle_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Polyline_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Polyline_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Polyline_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Polyline_Title", resourceCulture);
            }
        }
        
        public static string Cmd_M_Polyline_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Polyline_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_BSpline_Header {
            get {
                return ResourceManager.GetString("Cmd_M_BSpline_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_BSpline_Description {
            get {
                return ResourceManager.GetString("Cmd_M_BSpline_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Arc3PtSME is used as it stands. The key literal repeats the name exactly, so any change
        /// in its casing or letters must be made in both places and in the resource entry.
        /// </summary>
        public static string Cmd_M_Arc3PtSME_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Arc3PtSME_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Arc3PtSME_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Arc3PtSME_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Arc and Arc3PtSME are separate keys with separate texts. Changing one does not change
        /// the other, even when both should describe arcs the same way.
        /// </summary>
        public static string Cmd_M_Arc_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Arc_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Arc_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Arc_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_Point_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Point_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Point_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Point_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Delay, InputPort, OutputPort and ExtensionAxis follow the same Header plus Description
        /// pair as the shape commands. A missing translation of either entry returns null for that
        /// culture.
        /// </summary>
        public static string Cmd_M_Delay_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Delay_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Delay_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Delay_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_InputPort_Header {
            get {
                return ResourceManager.GetString("Cmd_M_InputPort_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_InputPort_Description {
            get {
                return ResourceManager.GetString("Cmd_M_InputPort_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_OutputPort_Header {
            get {
                return ResourceManager.GetString("Cmd_M_OutputPort_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_OutputPort_Description {
            get {
                return ResourceManager.GetString("Cmd_M_OutputPort_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_ExtensionAxis_Header {
            get {
                return ResourceManager.GetString("Cmd_M_ExtensionAxis_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_ExtensionAxis_Description {
            get {
                return ResourceManager.GetString("Cmd_M_ExtensionAxis_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_FreeCurve_Header {
            get {
                return ResourceManager.GetString("Cmd_M_FreeCurve_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_FreeCurve_Description {
            get {
                return ResourceManager.GetString("Cmd_M_FreeCurve_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_PenCurve_Header {
            get {
                return ResourceManager.GetString("Cmd_M_PenCurve_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_PenCurve_Description {
            get {
                return ResourceManager.GetString("Cmd_M_PenCurve_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Text, ArcText and RectText are three independent keys. A translation added for one does
        /// not fill the others, and any that is absent reads null in that culture.
        /// </summary>
        public static string Cmd_M_Text_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Text_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Text_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Text_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_ArcText_Header {
            get {
                return ResourceManager.GetString("Cmd_M_ArcText_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_ArcText_Description {
            get {
                return ResourceManager.GetString("Cmd_M_ArcText_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_RectText_Header {
            get {
                return ResourceManager.GetString("Cmd_M_RectText_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_RectText_Description {
            get {
                return ResourceManager.GetString("Cmd_M_RectText_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Barcode and QRCode texts come only as Header and Description. Tooltip or title code that
        /// asks for a Title has no property here to use.
        /// </summary>
        public static string Cmd_M_Barcode_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Barcode_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Barcode_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Barcode_Description", resourceCulture);
            }
        }
        
        public static string Cmd_M_QRCode_Header {
            get {
                return ResourceManager.GetString("Cmd_M_QRCode_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_QRCode_Description {
            get {
                return ResourceManager.GetString("Cmd_M_QRCode_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Sketch is the one Cmd_M_ command near the end with a Title entry. Its three keys must
        /// move together when the command is renamed, so that the Header, Title and Description
        /// shown stay from the same command.
        /// </summary>
        public static string Cmd_M_Sketch_Header {
            get {
                return ResourceManager.GetString("Cmd_M_Sketch_Header", resourceCulture);
            }
        }
        
        public static string Cmd_M_Sketch_Title {
            get {
                return ResourceManager.GetString("Cmd_M_Sketch_Title", resourceCulture);
            }
        }
        
        /// <summary>
        /// This is the last accessor of this part of the class. A new entry added to the resource
        /// file has no typed property until one written in the same pattern is added beside the
        /// others; until then it can be read only through ResourceManager by its key string.
        /// </summary>
        public static string Cmd_M_Sketch_Description {
            get {
                return ResourceManager.GetString("Cmd_M_Sketch_Description", resourceCulture);
            }
        }
    }
}
