/*
 * Turns barcode content into rows of module bytes, and turns a module matrix into hatch-line
 * geometry. EncodeDataMatrixToRows and EncodeToRows choose a path per BarcodeFormat. The paths are
 * a user-defined bit parser, ZintNet encoder classes built and run by reflection in
 * EncodeInternal, ZintNetLib runs in EncodeByLib and EncodeAztecByLib, or EAN/UPC helpers. The
 * reflection paths all end in ExtractRows, and these helpers catch exceptions and return an empty
 * list. DataMatrixErrorCorrectionLevel is clamped to 0..8 and mapped separately for DataMatrix
 * size, QR, PDF417 and Aztec. BuildBarcodeShapeWithLineFill reads the Engraving settings and
 * hatches each dark module, or each connected region found by FindConnectedCells, into one
 * compound. It then switches the shape's render mode flags.
 */
using System;
using TELVIBEX.Common.Serialization;
using System.Collections.Generic;
using Clipper2Lib;
using CoelWu.Zint.Net;
using System.Linq;
using System.Drawing;

namespace TELVIBEX.Core.Shapes.Primitives
{
    public abstract partial class CodeBase : Text, IResizableShape, IDisplayPoint2DProvider
    {
        /// <summary>
        /// Returns an empty list only when both the passed content and UserDefineMatrixContent are
        /// empty. User-defined content alone is enough to reach the bitmap path.
        /// </summary>
        private IReadOnlyList<byte[]> EncodeDataMatrixToRows(BarcodeFormat format, string content, DataMatrixSize symbolSize)
        {
            if (string.IsNullOrEmpty(content) && string.IsNullOrEmpty(this.UserDefineMatrixContent))
                return Array.Empty<byte[]>();

            // When _DataMatrixEncoding equals 8, the rows come from user-supplied bits rather than
            // an encoder. UserDefineMatrixContent wins over content whenever it is non-empty.
            if (_DataMatrixEncoding == 8)
            {
                return ParseUserDefineContent(
                    string.IsNullOrEmpty(this.UserDefineMatrixContent) ? content : this.UserDefineMatrixContent,
                    this.UserDefineColumns,
                    this.UserDefineRows,
                    this.UserDefineDataMode);
            }

            // The two DataMatrix variants use the caller's symbolSize directly and pass 0 in the
            // slot where EncodeToRows passes colorOff. Every other format goes through
            // EncodeToRows, which returns empty for empty content.
            return (format == BarcodeFormat.DATA_MATRIX_ECC_000_140 || format == BarcodeFormat.DATA_MATRIX_ECC_200)
                ? EncodeInternal(typeof(ZintNetLib).Assembly, "CoelWu.Zint.Net.Encoders.DataMatrixEncoder", new object[]
                {
                    Symbology.DATAMATRIX,
                    ConvertContentForEncoding(content),
                    symbolSize,
                    false,
                    false,
                    0,
                    EncodingMode.BINARY,
                })
                : EncodeToRows(format, content);
        }

        /// <summary>
        /// Builds exactly rows arrays of columns bytes, each 0 or 1; missing input leaves zeros.
        /// dataMode 0 reads comma-separated byte tokens; any other value reads a string of '0'/'1'
        /// characters.
        /// </summary>
        private static IReadOnlyList<byte[]> ParseUserDefineContent(string content, int columns, int rows, int dataMode)
        {
            var rows_data = new List<byte[]>();
            if (dataMode == 0)
            {
                // HEX 模式
                var allBytes = content.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var byteList = new List<byte>();
                foreach (var b in allBytes)
                {
                    var trimmed = b.Trim();
                    // Tokens with a 0x or 0X prefix are parsed as hex, others as decimal. A token
                    // that fails to parse, such as "256" or "zz", is dropped, so every later byte
                    // shifts one position earlier.
                    if (trimmed.StartsWith("0x") || trimmed.StartsWith("0X"))
                    {
                        if (byte.TryParse(trimmed.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out var val))
                            byteList.Add(val);
                    }
                    else
                    {
                        if (byte.TryParse(trimmed, out var val))
                            byteList.Add(val);
                    }
                }

                // Each row takes ceil(columns/8) bytes. For example, 10 columns need (10+7)/8 = 2
                // bytes, and the unused low 6 bits of the second byte are ignored.
                int bytesPerRow = (columns + 7) / 8;
                int idx = 0;
                for (int r = 0; r < rows; r++)
                {
                    var rowBits = new byte[columns];
                    // idx is not reset per row, so bytes are consumed continuously across rows. If
                    // the list runs out, the remaining rows stay all zero.
                    for (int byteIdx = 0; byteIdx < bytesPerRow && idx < byteList.Count; byteIdx++, idx++)
                    {
                        int startBit = byteIdx * 8;
                        byte b = byteList[idx];
                        for (int bitIdx = 0; bitIdx < 8; bitIdx++)
                        {
                            int col = startBit + bitIdx;
                            if (col < columns)
                                rowBits[col] = (byte)((b >> (7 - bitIdx)) & 0x1);
                        }
                    }
                    rows_data.Add(rowBits);
                }
            }
            else
            {
                // BIN 模式
                var bits = content.Where(c => c == '0' || c == '1').ToArray();
                for (int r = 0; r < rows; r++)
                {
                    var rowBits = new byte[columns];
                    for (int col = 0; col < columns; col++)
                    {
                        int index = r * columns + col;
                        if (index < bits.Length)
                            rowBits[col] = (byte)(bits[index] - '0');
                        else
                            rowBits[col] = 0;
                    }
                    rows_data.Add(rowBits);
                }
            }
            return rows_data;
        }
        /// <summary>
        /// USERDEFINE counts as DataMatrix here, so the size search below runs for it too.
        /// </summary>
        protected static bool IsDataMatrixFormat(BarcodeFormat format) =>
            format == BarcodeFormat.DATA_MATRIX_ECC_200 || format == BarcodeFormat.DATA_MATRIX_ECC_000_140 || format == BarcodeFormat.USERDEFINE;

        /// <summary>判断格式是否为二维码（DataMatrix/QR等二维码均应支持用户定义）。</summary>
        protected static bool Is2DFormat(BarcodeFormat format) =>
            format == BarcodeFormat.DATA_MATRIX_ECC_200 || format == BarcodeFormat.DATA_MATRIX_ECC_000_140 ||
            format == BarcodeFormat.QR_CODE || format == BarcodeFormat.MICRO_QR_CODE ||
            format == BarcodeFormat.PDF_417 || format == BarcodeFormat.PDF_417_TRUNCATED ||
            format == BarcodeFormat.MICRO_PDF_417 || format == BarcodeFormat.MAXI_CODE ||
            format == BarcodeFormat.AZTEC || format == BarcodeFormat.USERDEFINE;

        /// <summary>
        /// DataMatrix 专用：根据纠错级别计算符号尺寸。
        /// 使用 ZintNetLib 获取编码数据，然后手动创建矩阵进行兼容性检测。
        /// </summary>
        protected DataMatrixSize GetDataMatrixSizeForErrorLevel(string content, BarcodeFormat format,
            int? errorCorrectionLevel = null)
        {
            // A preferred DataMatrixSymbolSize is kept as long as encoding at that size does not
            // throw. If it throws, the code falls through to the level-based search.
            if (DataMatrixSymbolSize is { } preferredSize)
            {
                try
                {
                    EncodeDataMatrixToMatrix(content, format, preferredSize, 0);
                    return preferredSize;
                }
                catch
                {
                    // ignore and fall back to heuristic sizing
                }
            }

            // An explicit errorCorrectionLevel overrides the property, and either one is clamped,
            // so 12 acts as 8 and -1 as 0.
            int ecl = Math.Max(0, Math.Min(8, errorCorrectionLevel ?? DataMatrixErrorCorrectionLevel));
            // Level 0, or any non-DataMatrix format, returns DataMatrixSize.ZERO without encoding
            // anything.
            if (ecl == 0 || !IsDataMatrixFormat(format))
                return DataMatrixSize.ZERO;

            CodeMatrix baseDim;
            try
            {
                // Encoding at DataMatrixSize.ZERO gives the base symbol the level is measured
                // from. If this fails, no larger size is tried.
                baseDim = EncodeDataMatrixToMatrix(content, format, DataMatrixSize.ZERO, 0);
            }
            catch
            {
                return DataMatrixSize.ZERO;
            }

            int baseMaxDimension = Math.Max(baseDim.Width, baseDim.Height);
            int baseSizeIndex = 0;
            // Finds the first entry in the square-size table whose module count (Item2) is at
            // least the base symbol's larger side. If none qualifies, it stops at the last entry.
            while (baseSizeIndex < DataMatrixSquareSizes.Length - 1 && DataMatrixSquareSizes[baseSizeIndex].Item2 < baseMaxDimension)
                baseSizeIndex++;

            // Each level step moves one table entry larger, capped at the last entry. For example,
            // if the base symbol is 14 modules and the first entry with at least 14 modules is
            // index 3, level 2 starts the search at index 5.
            int sizeIndex = Math.Min(DataMatrixSquareSizes.Length - 1, baseSizeIndex + ecl);
            for (int i = sizeIndex; i < DataMatrixSquareSizes.Length; i++)
            {
                try
                {
                    // Sizes are tried in ascending order, and the first one that encodes without
                    // throwing is returned.
                    EncodeDataMatrixToMatrix(content, format, DataMatrixSquareSizes[i].Item1, 0);
                    return DataMatrixSquareSizes[i].Item1;
                }
                catch
                {
                    continue;
                }
            }

            // Reached only when every candidate from sizeIndex onward failed to encode.
            return DataMatrixSize.ZERO;
        }

        private IReadOnlyList<byte[]> EncodeToRows(BarcodeFormat format, string content)
        {
            // Empty content short-circuits here, so none of the encoders below see an empty
            // string.
            if (string.IsNullOrEmpty(content)) return Array.Empty<byte[]>();
            var asm = typeof(ZintNetLib).Assembly;
            // colorOff is 26 only when _DataMatrixEncoding is 0. It is passed to the QR and
            // DataMatrix encoder constructors only.
            int colorOff = _DataMatrixEncoding == 0 ? 26 : 0;

            // Two-dimensional formats convert content with ConvertContentForEncoding; most linear
            // ones use ConvertToLatin1FromUtf8. DataMatrix here derives its size from the error
            // level instead of taking one. USERDEFINE and any unlisted format fall to the default
            // arm and return no rows.
            return format switch
            {
                BarcodeFormat.QR_CODE
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.QRCodeEncoder", new object[] { Symbology.QRCODE, ConvertContentForEncoding(content), _GetQrVersion(), _GetQrEccLevel(), colorOff, EncodingMode.BINARY}),
                BarcodeFormat.AZTEC
                    => EncodeAztecByLib(content),
                BarcodeFormat.DATA_MATRIX_ECC_000_140
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.DataMatrixEncoder", new object[] { Symbology.DATAMATRIX, ConvertContentForEncoding(content), GetDataMatrixSizeForErrorLevel(content, format), false, false, colorOff, EncodingMode.BINARY }),
                BarcodeFormat.DATA_MATRIX_ECC_200
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.DataMatrixEncoder", new object[] { Symbology.DATAMATRIX, ConvertContentForEncoding(content), GetDataMatrixSizeForErrorLevel(content, format), false, false, colorOff, EncodingMode.BINARY }),
                BarcodeFormat.PDF_417
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.PDF417Encoder", new object[] { Symbology.PDF417, ConvertContentForEncoding(content), 0, _GetPdf417EccLevel(), 0, EncodingMode.BINARY }),
                BarcodeFormat.PDF_417_TRUNCATED
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.PDF417Encoder", new object[] { Symbology.PDF417_TRUNCATED, ConvertContentForEncoding(content), 0, _GetPdf417EccLevel(), 0, EncodingMode.BINARY }),
                BarcodeFormat.MICRO_PDF_417
                    => EncodeByLib(Symbology.MICROPDF417, content, EncodingMode.BINARY),
                BarcodeFormat.MICRO_QR_CODE
                    => EncodeByLib(Symbology.MICROQR, content, EncodingMode.BINARY),
                BarcodeFormat.MAXI_CODE
                    => EncodeByLib(Symbology.MAXICODE, content, EncodingMode.BINARY, MaxicodeMode.Mode4),
                BarcodeFormat.CODE_128_A or BarcodeFormat.CODE_128_B or BarcodeFormat.CODE_128_C
                    => EncodeCode128Subset(content, format),
                BarcodeFormat.US_POSTNET
                    => EncodePostNet(content),
                    
                BarcodeFormat.CODE_128
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.Code128Encoder", new object[] { Symbology.CODE128, ConvertToLatin1FromUtf8(content), "", CompositeMode.UNKNOWN, EncodingMode.BINARY }),
                BarcodeFormat.CODE_39
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.Code39Encoder", new object[] { Symbology.CODE39, ConvertToLatin1FromUtf8(content), false, EncodingMode.BINARY }),
                BarcodeFormat.CODE_93
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.Code93Encoder", new object[] { Symbology.CODE93, ConvertToLatin1FromUtf8(content) }),
                BarcodeFormat.CODABAR
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.CodabarEncoder", new object[] { ConvertToLatin1FromUtf8(content) }),
                BarcodeFormat.MSI
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.PlesseyEncoder", new object[] { Symbology.MSIPLESSEY, ConvertToLatin1FromUtf8(content), MSICheckDigitType.MOD_10 }),
                BarcodeFormat.PLESSEY
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.PlesseyEncoder", new object[] { Symbology.PLESSEY, ConvertToLatin1FromUtf8(content), MSICheckDigitType.MOD_10 }),
                BarcodeFormat.ITF
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.Code2of5Encoder", new object[] { Symbology.INTERLEAVED2OF5, ConvertToLatin1FromUtf8(content), false, I2of5CheckDigitType.MOD_10 }),
                BarcodeFormat.EAN_13
                    => EncodeEanUpc(asm, Symbology.EANX, content, ""),
                BarcodeFormat.EAN_8
                    => EncodeEanUpc(asm, Symbology.EAN8, content, ""),
                BarcodeFormat.UPC_A
                    => EncodeEanUpc(asm, Symbology.UPCA, content, ""),
                BarcodeFormat.UPC_E
                    => EncodeEanUpc(asm, Symbology.UPCE, content, ""),
                BarcodeFormat.CODE_25
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.Code2of5Encoder", new object[] { Symbology.C25STANDARD, ConvertToLatin1FromUtf8(content), false, I2of5CheckDigitType.MOD_10 }),
                BarcodeFormat.FIM
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.PostalEncoder", new object[] { Symbology.FIM, ConvertToLatin1FromUtf8(content) }),
                BarcodeFormat.EAN_128
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.Code128Encoder", new object[] { Symbology.CODE128, NormalizeGs1Content(ConvertToLatin1FromUtf8(content)), "", CompositeMode.UNKNOWN, EncodingMode.GS1 }),
                BarcodeFormat.UCC_128
                    => EncodeInternal(asm, "CoelWu.Zint.Net.Encoders.Code128Encoder", new object[] { Symbology.CODE128, NormalizeGs1Content(ConvertToLatin1FromUtf8(content)), "", CompositeMode.UNKNOWN, EncodingMode.GS1 }),
                BarcodeFormat.EAN_13_PLUS_2 => _EncodeEanUpcWithSupplement(asm, Symbology.EANX, content, 2),
                BarcodeFormat.EAN_13_PLUS_5 => _EncodeEanUpcWithSupplement(asm, Symbology.EANX, content, 5),
                BarcodeFormat.EAN_8_PLUS_2  => _EncodeEanUpcWithSupplement(asm, Symbology.EAN8, content, 2),
                BarcodeFormat.EAN_8_PLUS_5  => _EncodeEanUpcWithSupplement(asm, Symbology.EAN8, content, 5),
                BarcodeFormat.UPC_A_PLUS_2  => _EncodeEanUpcWithSupplement(asm, Symbology.UPCA, content, 2),
                BarcodeFormat.UPC_A_PLUS_5  => _EncodeEanUpcWithSupplement(asm, Symbology.UPCA, content, 5),
                BarcodeFormat.UPC_E_PLUS_2  => _EncodeEanUpcWithSupplement(asm, Symbology.UPCE, content, 2),
                BarcodeFormat.UPC_E_PLUS_5  => _EncodeEanUpcWithSupplement(asm, Symbology.UPCE, content, 5),
                    _ => Array.Empty<byte[]>()
            };
        }

        /// <summary>
        /// Splits the last suppLen characters off as the add-on. For example, "590123412345712"
        /// with suppLen 2 gives main "5901234123457" and supplement "12". Content no longer than
        /// suppLen goes entirely to main with an empty supplement.
        /// </summary>
        private static IReadOnlyList<byte[]> _EncodeEanUpcWithSupplement(System.Reflection.Assembly asm, Symbology symbology, string content, int suppLen)
        {
            if (content == null) content = string.Empty;
            string main = content;
            string supp = "";
            if (content.Length > suppLen)
            {
                main = content.Substring(0, content.Length - suppLen);
                supp = content.Substring(content.Length - suppLen);
            }
            return EncodeEanUpc(asm, symbology, main, supp);
        }

        private static IReadOnlyList<byte[]> EncodeEanUpc(System.Reflection.Assembly assembly, Symbology symbology, string content, string supplement)
        {
            // The fourth constructor argument is an empty string and CompositeMode.UNKNOWN is
            // passed, so no composite component is requested.
            var rows = EncodeInternal(assembly, "CoelWu.Zint.Net.Encoders.EANUPCEncoder", new object[]
            {
                symbology,
                ConvertToLatin1FromUtf8(content),
                ConvertToLatin1FromUtf8(supplement),
                "",
                CompositeMode.UNKNOWN
            });

            // ZintNet's EAN/UPC encoder appends 'G' (N/S guard space indicator) at the end.
            // This '0x47' (71) causes a crash in Utils.ExpandPattern because it indexes 
            // ASCII 'A'-'z' without checking bounds. Strip it out.
            var filteredRows = new List<byte[]>(rows.Count);
            // Row count and order are kept. Inside each row, every byte equal to 71, 78 or 83 is
            // removed wherever it appears, and the remaining bytes keep their order.
            foreach (var row in rows)
            {
                var cleanRow = new List<byte>(row.Length);
                foreach (var b in row)
                {
                    if (b == 71 || b == 78 || b == 83) // 'G', 'N', 'S'
                        continue;
                    cleanRow.Add(b);
                }
                filteredRows.Add(cleanRow.ToArray());
            }
            return filteredRows;
        }

        /// <summary>
        /// GS1-128（EAN-128）应用标识符规范化：
        /// 将连续的 (AI) 括号形式转换为 [AI] 方括号形式，确保 ZintNet 正确识别 FNC1 边界。
        /// 输入示例：(01)08809832069087(10)242433881(17)270328(30)3
        /// 输出示例：[01]08809832069087[10]242433881[17]270328[30]3
        ///
        /// 规则：
        /// - 括号内为 2-4 位数字的 (AI) 替换为 [AI]，其余括号保持不变
        /// - 末尾字段的 AI 括号也转为方括号
        /// - 如果内容已经是方括号格式，直接返回不变
        /// </summary>
        private static string NormalizeGs1Content(string content)
        {
            // Null and empty strings are returned unchanged. Otherwise the result is trimmed, and
            // full-width parentheses are converted before any check.
            if (string.IsNullOrEmpty(content)) return content;

            // 找到所有 (N...) 匹配对（AI 2-4 位数字）
            // 策略：将 )(  和末尾 ) 都替换为 ]，将开头 (  替换为 [
            content = content.Trim();

            // 中文全角括号转半角
            content = content.Replace('（', '(').Replace('）', ')');

            // 快速判断：如果没有 '('，直接返回
            if (content.IndexOf('(') < 0) return content;

            // Scans left to right. At each '(' it looks at the text up to the next ')' and
            // replaces the pair with brackets only when that text is 2 to 4 digits. A lone '(',
            // "()" and non-digit groups are copied unchanged.
            var sb = new System.Text.StringBuilder(content.Length);
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                if (c == '(')
                {
                    // 找到对应的 ')'
                    int close = content.IndexOf(')', i + 1);
                    // close is -1 for an unmatched '(' and i+1 for "()", and both fail this test.
                    // For nested text such as "(1(23)", the outer '(' is copied and the inner
                    // group becomes "[23]", giving "(1[23]".
                    if (close > i + 1)
                    {
                        // 检查括号内是否全为数字（AI 是数字）
                        string inner = content.Substring(i + 1, close - i - 1);
                        bool isAi = inner.Length >= 2 && inner.Length <= 4 &&
                                    inner.All(ich => ich >= '0' && ich <= '9');
                        if (isAi)
                        {
                            sb.Append('[');
                            sb.Append(inner);
                            sb.Append(']');
                            // Setting i to the ')' index lets the loop increment step past it, so
                            // the closing parenthesis is not appended again.
                            i = close; // 跳过 ')'
                            continue;
                        }
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs a full ZintNetLib barcode build. It then reads the library's non-public encodedData
        /// field, because the rows are not read from a public member here. Any exception, or a
        /// missing field, gives an empty list.
        /// </summary>
        private static IReadOnlyList<byte[]> EncodeByLib(
            Symbology symbology,
            string content,
            EncodingMode encodingMode,
            MaxicodeMode? maxicodeMode = null)
        {
            try
            {
                using var lib = new ZintNetLib();
                lib.EncodingMode = encodingMode;
                if (maxicodeMode.HasValue)
                    lib.MaxicodeMode = maxicodeMode.Value;
                var normalizedContent = ConvertToLatin1FromUtf8(content);
                lib.CreateBarcode(symbology, normalizedContent);
                var encoded = typeof(ZintNetLib)
                    .GetField("encodedData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                    .GetValue(lib);
                // ExtractRows runs inside the using scope, so the rows are read before the library
                // instance is disposed.
                return ExtractRows(encoded as System.Collections.IEnumerable);
            }
            catch
            {
                return Array.Empty<byte[]>();
            }
        }

        /// <summary>
        /// 将用户输入的 Unicode 字符串（.NET 默认 UTF-16 表示）转换为 ZintNet
        /// 期望的 Latin-1 字节语义字符串（每字符 ≤ 255）。
        /// 字符串先按 UTF-8 编码，每个字节再映射为一个字符。
        /// </summary>
        private static string ConvertToLatin1FromUtf8(string content)
        {
            // Null or empty input is returned unchanged. ASCII passes through one character per
            // byte; a non-ASCII character expands, e.g. "é" (UTF-8 C3 A9) becomes the two
            // characters U+00C3 and U+00A9.
            if (string.IsNullOrEmpty(content)) return content;
            var utf8 = System.Text.Encoding.UTF8.GetBytes(content);
            var chars = new char[utf8.Length];
            for (int i = 0; i < utf8.Length; i++) chars[i] = (char)utf8[i];
            return new string(chars);
        }

        // ---------------------- 错误等级映射 ----------------------
        // DataMatrixErrorCorrectionLevel 属性复用为各码制通用的"纠错等级"字段：
        //   QR：0..8 → 0=M（默认），1-2=L，3-4=M，5-6=Q，7-8=H
        //   PDF417：ECC level 0..8（ZintNetLib.ErrorCorrectionLevel 期望 0..8）
        //   Aztec：0..8（ZintNetLib 期望 1..4；这里 0 视为自动）
        //   DataMatrix：由上游 GetDataMatrixSizeForErrorLevel 已用得

        private QRCodeEccLevel _GetQrEccLevel()
        {
            // Clamping before the switch means 12 behaves as 8 (H) and -3 as 0 (M).
            int level = Math.Max(0, Math.Min(8, DataMatrixErrorCorrectionLevel));
            return level switch
            {
                0 => QRCodeEccLevel.M,
                1 or 2 => QRCodeEccLevel.L,
                3 or 4 => QRCodeEccLevel.M,
                5 or 6 => QRCodeEccLevel.Q,
                _ => QRCodeEccLevel.H
            };
        }

        /// <summary>
        /// Derives a QR version from the module count of the selected DataMatrix square size. 0
        /// means no size is selected and the encoder chooses the version.
        /// </summary>
        private int _GetQrVersion()
        {
            var symbolSize = _DataMatrixSymbolSizeModules();
            if (symbolSize <= 0) return 0; // auto

            // Version n modules = 21 + (n-1)*4 => n = (modules - 17) / 4
            var version = (int)Math.Round((double)(symbolSize - 17) / 4);
            return Math.Max(1, Math.Min(40, version));
        }

        private int _GetPdf417EccLevel()
        {
            // DataMatrixErrorCorrectionLevel 复用为 PDF417 ECC level（0..8）
            return Math.Max(0, Math.Min(8, DataMatrixErrorCorrectionLevel));
        }

        /// <summary>
        /// Looks up the module count paired with DataMatrixSymbolSize in DataMatrixSquareSizes.
        /// Both "no size set" and "size not in the table" return 0.
        /// </summary>
        private int _DataMatrixSymbolSizeModules()
        {
            if (!DataMatrixSymbolSize.HasValue) return 0;
            foreach (var (size, modules) in DataMatrixSquareSizes)
            {
                if (size == DataMatrixSymbolSize.Value) return modules;
            }
            return 0;
        }

        private IReadOnlyList<byte[]> EncodeAztecByLib(string content)
        {
            // Aztec 的 ErrorCorrectionLevel 为 1..4 的枚举。
            // 把我们统一的 0..8 等级投影：0 → 0(auto), 1-2 → 1, 3-4 → 2, 5-6 → 3, 7-8 → 4
            int level = Math.Max(0, Math.Min(8, DataMatrixErrorCorrectionLevel));
            // (level+1)/2 uses integer division. For example, level 5 gives 3 and level 8 gives
            // 9/2 = 4, so levels 1..8 land on 1..4 in pairs.
            int aztecLevel = level == 0 ? 0 : Math.Max(1, Math.Min(4, (level + 1) / 2));

            try
            {
                using var lib = new ZintNetLib();
                lib.EncodingMode = EncodingMode.BINARY; // Aztec 无 GS1/二进制区分
                if (aztecLevel > 0)
                {
                    // The level is set by reflection only when nonzero. If the AztecErrorLevel
                    // property is not found, the null-conditional call skips it and encoding
                    // continues with the library default.
                    var prop = typeof(ZintNetLib)
                        .GetProperty("AztecErrorLevel",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    prop?.SetValue(lib, aztecLevel);
                }
                // The rows are read from the non-public encodedData field in the same way as
                // EncodeByLib.
                lib.CreateBarcode(Symbology.AZTEC, ConvertToLatin1FromUtf8(content));
                var encoded = typeof(ZintNetLib)
                    .GetField("encodedData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                    .GetValue(lib);
                return ExtractRows(encoded as System.Collections.IEnumerable);
            }
            catch
            {
                // 回退到默认编码（error level 设置失败时）
                return EncodeByLib(Symbology.AZTEC, content, EncodingMode.BINARY);
            }
        }

        /// <summary>
        /// Looks up the encoder type by exact name without throwing. It builds the encoder with
        /// args as positional constructor arguments, then calls its parameterless EncodeData. A
        /// missing type, missing method, null result, or any exception, including no matching
        /// constructor or an encoder that rejects the data, all give the same empty list.
        /// </summary>
        private static IReadOnlyList<byte[]> EncodeInternal(System.Reflection.Assembly asm, string encoderTypeName, params object[] args)
        {
            try
            {
                var encType = asm.GetType(encoderTypeName, false, false);
                if (encType == null)
                    return Array.Empty<byte[]>();

                var obj = Activator.CreateInstance(encType, args);
                if (obj == null)
                    return Array.Empty<byte[]>();

                var encodeMethod = encType.GetMethod("EncodeData",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (encodeMethod == null)
                    return Array.Empty<byte[]>();

                var rows = encodeMethod.Invoke(obj, null) as System.Collections.IEnumerable;
                return ExtractRows(rows);
            }
            catch
            {
                return Array.Empty<byte[]>();
            }
        }

        /// <summary>
        /// Calls GetRowData on each row object through reflection, looked up per item. Null items
        /// and items without that method are skipped, so the result can have fewer rows than the
        /// input. A null row result is stored as an empty array, which keeps its row position.
        /// </summary>
        private static IReadOnlyList<byte[]> ExtractRows(System.Collections.IEnumerable? encodedRows)
        {
            if (encodedRows == null)
                return Array.Empty<byte[]>();

            var rows = new List<byte[]>();
            foreach (var item in encodedRows)
            {
                if (item == null) continue;

                // EncodedRow is public; get row data
                var rowType = item.GetType();
                var getRowDataMethod = rowType.GetMethod("GetRowData", 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (getRowDataMethod == null) continue;

                var rowData = getRowDataMethod.Invoke(item, null) as byte[];
                rows.Add(rowData ?? Array.Empty<byte>());
            }

            return rows;
        }

        /// <summary>
        /// 构建 LineFill 样式的线条 Compound
        /// </summary>
        private TELVIBEX.Occt.TopoDS_Shape BuildBarcodeShapeWithLineFill(CodeMatrix matrix)
        {
            // Each module's size is the frame size divided by the matrix count. For example, a
            // 20-unit-wide frame over 25 columns gives 0.8 per module.
            var (codeWidth, codeHeight) = GetCodeFrameDimensions(matrix);
            int cols = matrix.Width;
            int rows = matrix.Height;

            var builder = new TELVIBEX.Occt.BRep_Builder();
            var compound = new TELVIBEX.Occt.TopoDS_Compound();
            builder.MakeCompound(compound);
            
            double moduleWidth = codeWidth / cols;
            double moduleHeight = codeHeight / rows;

            // When Engraving is null, the defaults are per-cell fill, one hatch pass, zero angles
            // and margin, 0.1 spacing and connected lines.
            var fillStyle = Engraving?.FillStyle ?? LineFillStyle.Cell;
            int hatchCount = Engraving?.FillCount ?? 1;
            double startAngle = Engraving?.EffectiveHatchStartAngle ?? 0;
            double incAngle = Engraving?.ProgressAngle ?? 0;
            double lineMargin = Engraving?.LineMargin ?? 0;

            double spacing = Engraving?.LineDensity ?? 0.1;
            bool enableLineConnect = Engraving?.EnableLineConnect ?? true;

            var config = new EngravingConfig
            {
                Style = enableLineConnect ? HatchStyle.Connected : HatchStyle.Spaced,
                HatchSpacing = spacing,
                HatchOffset = 0,
                HatchCount = hatchCount,
                StartAngle = startAngle,
                IncrementAngle = incAngle,
                OutlineMargin = lineMargin
            };

            // Cell style hatches each dark module, after applying Invert, as its own rectangle.
            // Neighbouring modules therefore get separate line sets.
            if (fillStyle == LineFillStyle.Cell)
            {
                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < cols; x++)
                    {
                        bool isBlack = Invert ? !matrix[x, y] : matrix[x, y];
                        if (isBlack)
                        {
                            // The x position grows with the column index and the y position with
                            // the row index, both starting at zero.
                            double xPos = x * moduleWidth;
                            double yPos = y * moduleHeight;
                            var face = CreateModuleRectangle(xPos, yPos, moduleWidth, moduleHeight);
                            
                            var lines = PreciseHatchAlgorithm.Generate(face, config);
                            foreach (var (p1, p2) in lines)
                            {
                                var edge = new TELVIBEX.Occt.BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                                builder.Add(compound, edge);
                            }
                        }
                    }
                }
            }
            else if (fillStyle == LineFillStyle.MergedCell)
            {
                // visited is shared with FindConnectedCells, so each module is handled once. Light
                // modules are marked immediately, and each dark module not yet reached starts a
                // new region.
                var visited = new bool[cols, rows];
                
                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < cols; x++)
                    {
                        if (visited[x, y]) continue;
                        
                        bool isBlack = Invert ? !matrix[x, y] : matrix[x, y];
                        if (!isBlack)
                        {
                            visited[x, y] = true;
                            continue;
                        }

                        // 基于实际的矩阵逻辑状态进行泛洪，防止同腔体内因抗锯齿或物理渲染间隙导致颜色断裂
                        var cells = FindConnectedCells(matrix, visited, x, y, cols, rows);
                        // Each connected region is merged into one shape and hatched once, so the
                        // hatch lines can run across adjacent modules without breaks. A FillStyle
                        // other than Cell or MergedCell adds no edges and returns an empty
                        // compound.
                        var mergedShape = CreateMergedShapeFromCells(cells, moduleWidth, moduleHeight);
                        
                        var lines = PreciseHatchAlgorithm.Generate(mergedShape, config);
                        foreach (var (p1, p2) in lines)
                        {
                            var edge = new TELVIBEX.Occt.BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                            builder.Add(compound, edge);
                        }
                    }
                }
            }

            // Both flags are set after the geometry is built, whatever the fill style, including
            // when the compound is empty.
            IsPointCloudMode = false;
            IsWireCloudMode = true; // 强制标记渲染器识别为线稿云渲染

            return compound;
        }

        /// <summary>
        /// 泛洪算法：查找连通的单元格。
        /// 核心防坑：判定颜色状态必须依据原始的 CodeMatrix 模型数组，而非画布渲染的 Bitmap 颜色，
        /// 这样才能规避 PDF417、DataMatrix 等码自带抗锯齿渐变或矩阵间隙带来的渲染断裂问题。
        /// </summary>
        private System.Collections.Generic.List<(int x, int y)> FindConnectedCells(CodeMatrix matrix, bool[,] visited, int startX, int startY, int cols, int rows)
        {
            // 极简助手：依据反色状态判定目标逻辑数据
            bool IsTarget(int cx, int cy)
            {
                // Applies the same Invert rule as the caller, so the region grows over whatever
                // the caller treated as dark.
                return Invert ? !matrix[cx, cy] : matrix[cx, cy];
            }

            // Breadth-first search over the four edge neighbours only. For example, dark modules
            // at (0,0), (1,0), (1,1) and (2,2) form a three-cell region, and (2,2) becomes a
            // separate region because it touches only diagonally.
            var cells = new System.Collections.Generic.List<(int x, int y)>();
            var queue = new System.Collections.Generic.Queue<(int x, int y)>();
            queue.Enqueue((startX, startY));
            // The start cell is not checked here, because the caller already confirmed it is dark.
            // Marking cells when they are queued, rather than when they are taken out, keeps any
            // cell from being queued twice.
            visited[startX, startY] = true;

            int[] dx = { 0, 0, 1, -1 };
            int[] dy = { 1, -1, 0, 0 };

            while (queue.Count > 0)
            {
                var (cx, cy) = queue.Dequeue();
                cells.Add((cx, cy));

                for (int i = 0; i < 4; i++)
                {
                    int nx = cx + dx[i];
                    int ny = cy + dy[i];

                    // The bounds check runs before indexing visited and the matrix, so regions at
                    // the symbol edge stop cleanly.
                    if (nx >= 0 && nx < cols && ny >= 0 && ny < rows && !visited[nx, ny])
                    {
                        if (IsTarget(nx, ny))
                        {
                            visited[nx, ny] = true;
                            queue.Enqueue((nx, ny));
                        }
                    }
                }
            }
            return cells;
        }
    }
}
