/*
 * Holds the active translation table, an ordinal key-to-text dictionary, together with the id of
 * the pack it came from. Get reads this shared state, and the prefixed *Text lookups call Get
 * first. Packs are lang_*.lang files in a Lang folder beside the application.
 * RefreshAvailablePacks lists them and LoadPack loads one, while LoadFromString takes text
 * directly. Both loaders parse the text first and only then replace the table and id.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TELVIBEX.Resources.Localization
{
    public static class LangManager
    {
        public const string LangFolderName = "Lang";

        /// <summary>
        /// Maps a pack id, compared ignoring case, to a UI culture name; GetUiCulture turns ids not
        /// listed here into en-US.
        /// </summary>
        private static readonly Dictionary<string, string> UiCultures = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Enu"] = "en-US",
            ["Chs"] = "zh-Hans",
            ["Cht"] = "zh-Hant",
            ["Jan"] = "ja-JP",
            ["Korean"] = "ko-KR",
            ["Deu"] = "de-DE",
            ["Fra"] = "fr-FR",
            ["Esp"] = "es-ES",
            ["Ita"] = "it-IT",
            ["Por"] = "pt-PT",
            ["Rus"] = "ru-RU",
            ["Tur"] = "tr-TR",
            ["Pol"] = "pl-PL",
            ["Tha"] = "th-TH",
            ["Vie"] = "vi-VN",
            ["Ara"] = "ar-SA",
        };

        public static CultureInfo GetUiCulture(string packId)
            => CultureInfo.GetCultureInfo(UiCultures.TryGetValue(packId ?? "", out var culture) ? culture : "en-US");

        /// <summary>
        /// Picks the culture for the embedded resource fallback. cht gives zh-TW, jan gives ja and
        /// korean gives ko. chs, an unlisted id or no pack gives the empty name, which is the
        /// invariant culture. Any other listed id, such as Deu, gives en.
        /// </summary>
        internal static string EmbeddedFallbackCultureName =>
            CurrentPackId?.ToLowerInvariant() switch
            {
                "cht" => "zh-TW",
                "chs" => "",
                "jan" => "ja",
                "korean" => "ko",
                _ => UiCultures.ContainsKey(CurrentPackId ?? "") ? "en" : "",
            };

        public static IReadOnlyList<LangPack> AvailablePacks { get; private set; } = System.Array.Empty<LangPack>();

        public static string CurrentPackId { get; private set; } = "";

        private static Dictionary<string, string> _Active = new(System.StringComparer.Ordinal);

        /// <summary>
        /// Returns the key itself when it is null, empty or absent from the table; callers detect a
        /// miss by comparing the result with the key they passed.
        /// </summary>
        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }

            if (!_Active.TryGetValue(key, out var value))
            {
                return key;
            }

            // The About header has both spellings of the product name rewritten to SOLROVIA.
            if (key == "Cmd_App_About_Header")
            {
                return value.Replace("XD|2D", "SOLROVIA", System.StringComparison.Ordinal)
                    .Replace("TELVIBEX", "SOLROVIA", System.StringComparison.Ordinal);
            }

            // A subtitle such as 2Dxyz becomes 3Dxyz; only the first two characters change.
            return key == "About_ProductSubtitle" && value.StartsWith("2D", System.StringComparison.Ordinal)
                ? "3D" + value[2..]
                : value;
        }

        /// <summary>
        /// Rebuilds the list from scratch; a missing folder gives an empty list, and a file whose
        /// header read throws is skipped.
        /// </summary>
        public static void RefreshAvailablePacks()
        {
            string dir = GetLangDirectory();
            var list = new List<LangPack>();

            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.EnumerateFiles(dir, "lang_*.lang"))
                {
                    try
                    {
                        LangPack? pack = LangPack.PeekHeader(file);
                        if (pack != null)
                        {
                            list.Add(pack);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            AvailablePacks = list;
        }

        public static bool LoadPack(string packId)
        {
            if (string.IsNullOrEmpty(packId))
            {
                return false;
            }

            // The folder is scanned here only when the list is empty, so packs added later need an
            // explicit RefreshAvailablePacks.
            if (AvailablePacks.Count == 0)
            {
                RefreshAvailablePacks();
            }

            // The first pack whose Id matches, ignoring case, is used, and its stored Id, not the
            // caller's spelling, becomes CurrentPackId.
            LangPack? pack = System.Linq.Enumerable.FirstOrDefault(
                AvailablePacks,
                p => string.Equals(p.Id, packId, System.StringComparison.OrdinalIgnoreCase));
            if (pack == null)
            {
                return false;
            }

            // A read or parse failure returns false and leaves the previous table and id in place.
            try
            {
                _Active = LoadFile(pack.FilePath);
                CurrentPackId = pack.Id;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void LoadFromString(string content, string packId = "embedded")
        {
            _Active = ParseContent(content);
            CurrentPackId = packId;
        }

        private static string GetLangDirectory()
            => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, LangFolderName);

        private static Dictionary<string, string> LoadFile(string path)
            => ParseContent(File.ReadAllText(path, Encoding.UTF8));

        /// <summary>
        /// Reads key=value lines. Blank lines, lines starting with # or ;, [section] lines, which
        /// do not scope keys, and lines with no '=' or with '=' first are all skipped. Keys are
        /// trimmed but values keep their spacing, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseContent(string content)
        {
            var dict = new Dictionary<string, string>(System.StringComparer.Ordinal);
            var current = new StringBuilder();
            string? currentKey = null;

            string[] lines = content.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd('\r');

                // A line starting with a space or tab continues the pending entry even if it
                // contains '='; A=one followed by an indented two gives one\ntwo.
                if (currentKey != null && line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    current.Append('\n').Append(line.TrimStart());
                    dict[currentKey] = current.ToString();
                    continue;
                }

                // Any other line, a blank one included, ends the pending entry.
                if (currentKey != null)
                {
                    dict[currentKey] = current.ToString();
                    currentKey = null;
                    current.Clear();
                }

                if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                {
                    continue;
                }

                if (line[0] == '[' && line.EndsWith("]"))
                {
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                currentKey = line.Substring(0, eq).Trim();
                current.Append(line.Substring(eq + 1));
            }

            // Stores the final entry when the content ends without a trailing line.
            if (currentKey != null)
            {
                dict[currentKey] = current.ToString();
            }

            return dict;
        }
    }
}
