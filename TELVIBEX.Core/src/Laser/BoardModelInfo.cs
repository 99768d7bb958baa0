using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// Controller model catalog.
    /// </summary>
    public static class BoardModelInfo
    {
        /// <summary>
        /// Unknown is for unlisted or negative codes; None is a listed board with no fixed laser
        /// (XD-CC, XD-CCT). No listed card carries YAG; the laser page still names the kind.
        /// </summary>
        public enum LaserKind { None, Fiber, UV, CO2, Unknown, YAG }

        /// <summary>
        /// Card identity: model code ↔ display name ↔ family ↔ laser ↔ supply.
        /// </summary>
        private static readonly ModelEntry[] _models =
        {
            new(0x000, "XD-CC", "CC", LaserKind.None, "-"),
            new(0x001, "XD-CCT", "CC", LaserKind.None, "-"),
            new(0x002, "XD-CS12-Fiber", "CS", LaserKind.Fiber, "12V"),
            new(0x003, "XD-CS12-UV", "CS", LaserKind.UV, "12V"),
            new(0x004, "XD-CS12-CO2", "CS", LaserKind.CO2, "12V"),
            new(0x005, "XD-CS12T-Fiber", "CS", LaserKind.Fiber, "12V"),
            new(0x006, "XD-CS12T-UV", "CS", LaserKind.UV, "12V"),
            new(0x7, "XD-CS12T-CO2", "CS", LaserKind.CO2, "12V"),
            new(0x008, "XD-CS24-Fiber", "CS", LaserKind.Fiber, "24V"),
            new(0x009, "XD-CS24-UV", "CS", LaserKind.UV, "24V"),
            new(0x0A, "XD-CS24-CO2", "CS", LaserKind.CO2, "24V"),
            new(0x0B, "XD-CS24T-Fiber", "CS", LaserKind.Fiber, "24V"),
            new(0x0C, "XD-CS24T-UV", "CS", LaserKind.UV, "24V"),
            new(0x0D, "XD-CS24T-CO2", "CS", LaserKind.CO2, "24V"),
        };

        /// <summary>
        /// ToDictionary throws on a duplicate code, which fails type initialization, so each Code
        /// in _models must be unique.
        /// </summary>
        private static readonly Dictionary<int, ModelEntry> _byCode = _models.ToDictionary(m => m.Code);

        // Laser-type suffixes used in card names.
        private static readonly string[] _laserSuffixes = { "-Fiber", "-UV", "-CO2" };

        /// <summary>
        /// Negative codes skip the lookup and count as unlisted.
        /// </summary>
        private static ModelEntry? Entry(int code) =>
            code >= 0 ? _byCode.GetValueOrDefault(code) : null;

        public static bool IsKnown(int code) => code >= 0 && Entry(code) != null;
        public static bool IsCs(int code) => Entry(code)?.Series == "CS";
        public static bool IsCc(int code) => Entry(code)?.Series == "CC";

        /// <summary>
        /// True for every non-negative code, listed or not.
        /// </summary>
        public static bool HasRotary(int code) => code >= 0;

        public static string Series(int code) => Entry(code)?.Series ?? "-";

        /// <summary>
        /// Only None and Fiber go through localization; UV and CO2 are shown literally.
        /// </summary>
        public static string Laser(int code) => LaserKindOf(code) switch
        {
            LaserKind.None => Tr.T("Board_LaserNone"),
            LaserKind.Fiber => Tr.T("Board_LaserFiber"),
            LaserKind.UV => "UV",
            LaserKind.CO2 => "CO2",
            _ => "-",
        };

        /// <summary>Laser-type tag without localization, for comparing with model names.</summary>
        public static string LaserSuffix(int code) => LaserKindOf(code) switch
        {
            LaserKind.Fiber => "Fiber",
            LaserKind.UV => "UV",
            LaserKind.CO2 => "CO2",
            _ => "",
        };

        public static LaserKind LaserKindOf(int code) => Entry(code)?.Laser ?? LaserKind.Unknown;

        /// <summary>
        /// Laser type is fixed by XD-CS Fiber/UV/CO2 variants; XD-CC remains editable.
        /// </summary>
        public static bool LocksLaserType(int code) => IsCs(code)
            && LaserKindOf(code) is LaserKind.Fiber or LaserKind.UV or LaserKind.CO2;

        public static string Voltage(int code) => Entry(code)?.Voltage ?? "-";

        /// <summary>
        /// Display name for a model code. Unlisted codes yield a hex tag.
        /// </summary>
        public static string ModelName(int code)
        {
            // Negative codes give an empty name, and so an empty BaseModelName.
            if (code < 0) return "";
            // Pads small codes to three hex digits: 0x5 gives "005". Larger codes print unpadded:
            // 0x1234 gives "1234".
            return Entry(code)?.Name ?? Tr.F("Board_UnknownModel", code <= 0xFFF ? code.ToString("X3") : code.ToString("X"));
        }

        /// <summary>
        /// Controller family without the optical source: "XD-CS24T-UV" → "XD-CS24T",
        /// "XD-CCT" → "XD-CCT".
        /// </summary>
        public static string BaseModelName(int code) => StripLaserSuffix(ModelName(code));

        private static string StripLaserSuffix(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Only the first matching suffix is removed, case-insensitively: "XD-CS12T-Fiber"
            // becomes "XD-CS12T".
            foreach (string sfx in _laserSuffixes)
            {
                if (!name.EndsWith(sfx, StringComparison.OrdinalIgnoreCase))
                    continue;
                return name[..^sfx.Length];
            }
            return name;
        }

        private sealed record ModelEntry(int Code, string Name, string Series, LaserKind Laser, string Voltage);
    }
}
