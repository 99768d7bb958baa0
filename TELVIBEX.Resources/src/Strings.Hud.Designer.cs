namespace TELVIBEX.Resources.Localization {
    
    
    public partial class Strings {
        
        public static string Hud_RectangleFirstCorner {
            get {
                return ResourceManager.GetString("Hud_RectangleFirstCorner", resourceCulture);
            }
        }
        
        public static string Hud_RectangleOppositeCorner {
            get {
                return ResourceManager.GetString("Hud_RectangleOppositeCorner", resourceCulture);
            }
        }
        
        public static string Btn_DragStandardToolbar {
            get {
                return ResourceManager.GetString("Btn_DragStandardToolbar", resourceCulture);
            }
        }
        
        public static string Btn_ImportModel {
            get {
                return ResourceManager.GetString("Btn_ImportModel", resourceCulture);
            }
        }
        
        public static string Btn_MenuNew {
            get {
                return ResourceManager.GetString("Btn_MenuNew", resourceCulture);
            }
        }
        
        public static string Btn_MenuSave {
            get {
                return ResourceManager.GetString("Btn_MenuSave", resourceCulture);
            }
        }
        
        public static string Btn_ReplaceModel {
            get {
                return ResourceManager.GetString("Btn_ReplaceModel", resourceCulture);
            }
        }
        
        public static string Btn_ToolTipDocKernelData {
            get {
                return ResourceManager.GetString("Btn_ToolTipDocKernelData", resourceCulture);
            }
        }
        
        public static string Btn_ToolTipImportModel {
            get {
                return ResourceManager.GetString("Btn_ToolTipImportModel", resourceCulture);
            }
        }
        
        public static string Btn_ToolTipNew {
            get {
                return ResourceManager.GetString("Btn_ToolTipNew", resourceCulture);
            }
        }
        
        public static string Btn_ToolTipReplaceModel {
            get {
                return ResourceManager.GetString("Btn_ToolTipReplaceModel", resourceCulture);
            }
        }
    }
}
