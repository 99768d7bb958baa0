using System;

namespace TELVIBEX.Resources.Localization {
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Resources;

    public partial class Strings {
        
        public static string Cmd_Laser_SupRuler_Description {
            get {
                return ResourceManager.GetString("Cmd_Laser_SupRuler_Description", resourceCulture);
            }
        }

        public static string Cmd_Laser_RotAngleMark_Header {
            get {
                return ResourceManager.GetString("Cmd_Laser_RotAngleMark_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Laser_RotAngleMark_Description {
            get {
                return ResourceManager.GetString("Cmd_Laser_RotAngleMark_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Laser_RotRingMark_Header {
            get {
                return ResourceManager.GetString("Cmd_Laser_RotRingMark_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Laser_RotRingMark_Description {
            get {
                return ResourceManager.GetString("Cmd_Laser_RotRingMark_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Laser_RotTextMark_Header {
            get {
                return ResourceManager.GetString("Cmd_Laser_RotTextMark_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Laser_RotTextMark_Description {
            get {
                return ResourceManager.GetString("Cmd_Laser_RotTextMark_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Laser_ProjectMark_Header {
            get {
                return ResourceManager.GetString("Cmd_Laser_ProjectMark_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Laser_ProjectMark_Description {
            get {
                return ResourceManager.GetString("Cmd_Laser_ProjectMark_Description", resourceCulture);
            }
        }
        
        public static string Cmd_Laser_ExtAxisParams_Header {
            get {
                return ResourceManager.GetString("Cmd_Laser_ExtAxisParams_Header", resourceCulture);
            }
        }
        
        public static string Cmd_Laser_ExtAxisParams_Description {
            get {
                return ResourceManager.GetString("Cmd_Laser_ExtAxisParams_Description", resourceCulture);
            }
        }
        
        public static string MW_BoardLabel {
            get {
                return ResourceManager.GetString("MW_BoardLabel", resourceCulture);
            }
        }
        
        public static string MW_AllBoards {
            get {
                return ResourceManager.GetString("MW_AllBoards", resourceCulture);
            }
        }
        
        public static string MW_SelectSingleBoard {
            get {
                return ResourceManager.GetString("MW_SelectSingleBoard", resourceCulture);
            }
        }
        
        public static string MW_NoBoardConnected {
            get {
                return ResourceManager.GetString("MW_NoBoardConnected", resourceCulture);
            }
        }
        
        public static string MW_MultiBoardMarkFailed {
            get {
                return ResourceManager.GetString("MW_MultiBoardMarkFailed", resourceCulture);
            }
        }
        
        public static string MW_MultiBoardSpeedRangeConflict {
            get {
                return ResourceManager.GetString("MW_MultiBoardSpeedRangeConflict", resourceCulture);
            }
        }
        
        public static string MW_BoardSwitchBusy {
            get {
                return ResourceManager.GetString("MW_BoardSwitchBusy", resourceCulture);
            }
        }

        /// <summary>
        /// Resources fallback: LangManager key present first, then Strings.resx. Handles "\n" / "\r\n" / "\t" / "\\" escapes.
        /// </summary>
        private sealed class LangAwareResourceManager : ResourceManager {
            public LangAwareResourceManager(string baseName, System.Reflection.Assembly asm)
                : base(baseName, asm) {
            }

            public override string GetString(string name) {
                string v = LangManager.Get(name);
                if (!string.Equals(v, name, System.StringComparison.Ordinal))
                    return Unescape(v);
                return Unescape(base.GetString(name, ResolveFallbackCulture(null)));
            }

            public override string GetString(string name, System.Globalization.CultureInfo culture) {
                string v = LangManager.Get(name);
                if (!string.Equals(v, name, System.StringComparison.Ordinal))
                    return Unescape(v);
                return Unescape(base.GetString(name, ResolveFallbackCulture(culture)));
            }

            private static System.Globalization.CultureInfo ResolveFallbackCulture(System.Globalization.CultureInfo? requested) {
                if (requested != null)
                    return requested;
                string fallback = LangManager.EmbeddedFallbackCultureName;
                return fallback.Length == 0 ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.GetCultureInfo(fallback);
            }

            private static string Unescape(string? s) {
                if (s == null || s.IndexOf('\\') < 0)
                    return s!;
                var sb = new System.Text.StringBuilder(s.Length);
                for (int i = 0; i < s.Length; i++) {
                    char c = s[i];
                    if (c == '\\' && i + 1 < s.Length) {
                        switch (s[i + 1]) {
                            case 'n': sb.Append('\n'); i++; continue;
                            case 'r': sb.Append('\r'); i++; continue;
                            case 't': sb.Append('\t'); i++; continue;
                            case '\\': sb.Append('\\'); i++; continue;
                        }
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }
        }
    }
}
