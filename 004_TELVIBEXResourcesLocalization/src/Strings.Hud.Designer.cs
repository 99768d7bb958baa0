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
    }
}
