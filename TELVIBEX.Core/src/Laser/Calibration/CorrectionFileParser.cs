/*
 * Reads a correction file and returns either a decoded MM3D grid or the XA/XR/YA/YR arrays, adding
 * problems to an error list instead of throwing. A file of exactly 50700 bytes goes to
 * Mm3dCorGrid.Parse. Other binary-looking content is rejected. Anything else is decoded as UTF-8
 * text made of KEY = values lines. The text path pairs XA with XR and YA with YR, drops pairs that
 * are mismatched or look absolute, and sorts each pair by axis value. It succeeds only if at least
 * one pair has two or more nodes.
 */
using System.Globalization;
using System.Text;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.Laser.Calibration
{
    /// <summary>
    /// 校正文件解析器。
    /// 格式：
    ///   # 注释行（# 或 ; 开头）
    ///   XA = -50000, -25000, 0, 25000, 50000   (X 轴坐标值)
    ///   XR = -0.005, -0.002,  0.000, 0.002, 0.005  (对应的补偿量)
    ///   YA = ...
    ///   YR = ...
    /// </summary>
    public static class CorrectionFileParser
    {
        /// <summary>解析校正文件，返回 XA/XR/YA/YR 四个数组。</summary>
        public static bool TryParse(string path,
            out double[]? xa, out double[]? xr,
            out double[]? ya, out double[]? yr,
            out System.Collections.Generic.List<string> errors)
        {
            // Discards the MM3D grid, so for a 50700-byte file that decodes, this overload returns
            // true with all four arrays null.
            return TryParse(path, out xa, out xr, out ya, out yr, out _, out errors);
        }

        /// <summary>Parses MM3D .COR V1 binary grids or the native XD text format.</summary>
        public static bool TryParse(string path,
            out double[]? xa, out double[]? xr,
            out double[]? ya, out double[]? yr,
            out Mm3dCorGrid? mm3dGrid,
            out System.Collections.Generic.List<string> errors)
        {
            // Assigning every out value up front means each early return leaves the arrays and
            // grid null and errors non-null.
            xa = xr = ya = yr = null;
            mm3dGrid = null;
            errors = new System.Collections.Generic.List<string>();
            if (string.IsNullOrWhiteSpace(path))
            {
                errors.Add("Correction file path is empty");
                return false;
            }
            if (!System.IO.File.Exists(path))
            {
                errors.Add("Correction file not found: " + path);
                return false;
            }

            byte[] raw;
            try { raw = System.IO.File.ReadAllBytes(path); }
            catch (System.Exception ex) { errors.Add("Read failed: " + ex.Message); return false; }

            // Only the size selects this path, so any 50700-byte file is sent to
            // Mm3dCorGrid.Parse, and a decode failure ends the call without trying text parsing.
            if (raw.Length == 50700)
            {
                // On success the four arrays stay null; the result is only in mm3dGrid.
                try { mm3dGrid = Mm3dCorGrid.Parse(raw); return true; }
                catch (System.Exception ex) { errors.Add("MM3D COR V1 decode failed: " + ex.Message); return false; }
            }
            if (LooksBinary(raw))
            {
                // Reject similarly sized binary formats without reinterpreting bytes as text.
                errors.Add($"Unsupported binary correction file ({raw.Length:N0} bytes). " +
                           $"MM3D COR V1 must be exactly {50700:N0} bytes.");
                return false;
            }

            string text;
            // GetString keeps a leading byte-order mark as U+FEFF, which would otherwise become
            // part of the first key so that "XA" no longer matched.
            try { text = Encoding.UTF8.GetString(raw).TrimStart('\uFEFF'); }
            catch (System.Exception ex) { errors.Add("Decode failed: " + ex.Message); return false; }

            // Keys match case-insensitively, so "xa" fills XA; a later line with the same key
            // replaces the earlier values.
            var sections = new System.Collections.Generic.Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            int lineNo = 0;
            foreach (string rawLine in text.Split('\n'))
            {
                // Counts skipped blank and comment lines too, so reported numbers match the line
                // numbers in the file.
                lineNo++;
                string l = rawLine.Trim().TrimEnd('\r');
                if (l.Length == 0 || l[0] == '#' || l[0] == ';') continue;
                int eq = l.IndexOfAny(new[] { '=', ':' });
                // The first '=' or ':' splits the line; eq is -1 when neither exists and 0 when
                // the key is empty, and both cases are rejected.
                if (eq < 1) { errors.Add($"Line {lineNo}: missing '=' separator"); continue; }
                string key = l[..eq].Trim();
                string valStr = l[(eq + 1)..].Trim();
                if (valStr.Length == 0) { errors.Add($"Line {lineNo}: section '{key}' has no values"); continue; }
                // Values may be separated by commas, spaces, tabs or semicolons, so "1, 2;3 4"
                // yields four tokens.
                var tokens = valStr.Split(new[] { ',', ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
                var vals2 = new System.Collections.Generic.List<double>();
                foreach (var t in tokens)
                    if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        vals2.Add(v);
                    else errors.Add($"Line {lineNo}: invalid number '{t}' in section '{key}'");
                // Bad tokens are reported but the good ones are kept: "XA = 1, abc, 3" stores [1,
                // 3], which can then mismatch XR in length.
                if (vals2.Count > 0) sections[key] = vals2.ToArray();
            }

            // 按全称提取
            sections.TryGetValue("XA", out xa);
            sections.TryGetValue("XR", out xr);
            sections.TryGetValue("YA", out ya);
            sections.TryGetValue("YR", out yr);

            // A mismatch discards both arrays of that axis; the other axis pair is unaffected.
            if (xa is not null && xr is not null && xa.Length != xr.Length)
            { errors.Add($"XA/XR length mismatch: {xa.Length} vs {xr.Length}"); xa = xr = null; }
            if (ya is not null && yr is not null && ya.Length != yr.Length)
            { errors.Add($"YA/YR length mismatch: {ya.Length} vs {yr.Length}"); ya = yr = null; }

            // An all-non-negative axis whose maximum exceeds 32767 is dropped with its values: 0,
            // 30000, 40000 is rejected, while -50000 … 50000 passes.
            if (LooksAbsoluteRange(xa))
            {
                errors.Add(TELVIBEX.Resources.Localization.Tr.T("Calibration_XaAbsoluteCoordinates"));
                xa = xr = null;
            }
            if (LooksAbsoluteRange(ya))
            {
                errors.Add(TELVIBEX.Resources.Localization.Tr.T("Calibration_YaAbsoluteCoordinates"));
                ya = yr = null;
            }

            // 按 XA/YA 升序排列（保证插值正确性）
            if (xa is not null && xr is not null) SortByKey(xa, xr);
            if (ya is not null && yr is not null) SortByKey(ya, yr);

            // A lone XA without XR stays non-null but does not count; a true result can still come
            // with entries in errors.
            bool any = (xa is not null && xr is not null && xa.Length >= 2)
                    || (ya is not null && yr is not null && ya.Length >= 2);

            if (!any)
                errors.Add("No usable XA/XR or YA/YR pair found (need at least 2 nodes each).");

            return any;
        }

        // ── 工具方法 ──────────────────────────────────────────────

        /// <summary>
        /// Detects binary content by testing the first 256 bytes:
        /// printable ASCII, common whitespace and the bytes of valid UTF-8 text
        /// indicate text; more than 5 % of other bytes indicates a binary file.
        /// </summary>
        private static bool LooksBinary(byte[] raw)
        {
            int sample = System.Math.Min(raw.Length, 256);
            // An empty file returns false so that text parsing reports that no usable pair was
            // found.
            if (sample == 0) return false; // empty ⇒ let text parsing handle it
            bool utf8 = true;
            // The strict decoder checks the whole file, not just the sample, and the utf8 flag
            // lets high bytes pass below.
            try { new UTF8Encoding(false, true).GetString(raw); }
            catch (DecoderFallbackException) { utf8 = false; }
            // For a 100-byte file, 6 odd bytes give 120 > 100 (binary) and 5 give exactly 100
            // (text).
            int odd = 0;
            for (int i = 0; i < sample; i++)
            {
                byte b = raw[i];
                if (b == 9 || b == 10 || b == 13) continue; // HT LF CR
                if (utf8 && b >= 128) continue; // part of a valid UTF-8 sequence
                if (b < 32 || b > 126) odd++;
            }
            // Means more than 5 % odd bytes. With a 256-byte sample, 13 odd bytes (260 > 256)
            // count as binary and 12 do not. Non-ASCII bytes count as odd unless the file is valid UTF-8.
            return odd * 20 > sample; // > 5 %
        }

        private static bool LooksAbsoluteRange(double[]? axis)
        {
            if (axis is null || axis.Length == 0)
                return false;

            double min = axis[0], max = axis[0];
            foreach (var value in axis)
            {
                if (value < min) min = value;
                if (value > max) max = value;
            }

            // A negative minimum or a maximum of 32767 or less returns false.
            return min >= 0 && max > 32767d;
        }

        private static void SortByKey(double[] keys, double[] vals)
        {
            // Sorts both arrays in place by key, so the arrays handed in are reordered; the
            // relative order of equal keys is not guaranteed.
            System.Array.Sort(keys, vals);
        }
    }
}
