/*
 * Supplies the text panel's validation and defaulting helpers. It picks a font path for a font
 * type, first from the inherited path and then from the `_AllFontsByType` catalogue. It copies
 * auto-text settings between two `Text` objects and parses numbers in the invariant culture,
 * accepting only finite results. `IsValidBarcodeContent` checks content for a barcode format,
 * handing add-on and check-digit rules to smaller helpers, and `GetDefaultBarcodeContent` gives
 * sample content per format. `ConversionGuards` releases two disposables in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Panels;
using Path = System.IO.Path;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class TextContentPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage, INotifyPropertyChanged
{
    /// <summary>
    /// Keeps the inherited path only when its extension suits the font type and the file exists.
    /// Otherwise it takes the first catalogue entry with a non-empty `FullPath`, and otherwise
    /// returns "". Example: `TrueType` with an existing "x.otf" returns that path, while "x.shx"
    /// falls through to the catalogue.
    /// </summary>
    private string GetInitialFontPath(TextFontType fontType, string inheritedPath)
    {
        // A null path becomes "", so `ext` is "" and matches no font type.
        var ext = Path.GetExtension(inheritedPath ?? "");
        var compatibleExtensions = fontType switch
        {
            TextFontType.TrueType => ext.Equals(".ttf", StringComparison.OrdinalIgnoreCase) ||
                                     ext.Equals(".ttc", StringComparison.OrdinalIgnoreCase) ||
                                     ext.Equals(".otf", StringComparison.OrdinalIgnoreCase),
            TextFontType.VectorFont => ext.Equals(".shx", StringComparison.OrdinalIgnoreCase) ||
                                       ext.Equals(".jsf", StringComparison.OrdinalIgnoreCase),
            TextFontType.DotMatrix => ext.Equals(".dmf", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
        if (compatibleExtensions && File.Exists(inheritedPath))
            return inheritedPath;

        // A null catalogue, or no entry for this type, gives "" rather than an exception.
        if (_AllFontsByType != null && _AllFontsByType.TryGetValue(fontType, out var entries))
            return entries.FirstOrDefault(f => !string.IsNullOrEmpty(f.FullPath))?.FullPath ?? "";

        return "";
    }

    /// <summary>
    /// Does nothing if either side is null. Both lists are rebuilt with `ToList`, so the
    /// destination does not hold the source's list objects, and a null source list becomes empty.
    /// </summary>
    private static void CopyAutoTextState(Text source, Text destination)
    {
        if (source == null || destination == null)
            return;

        destination.AutoText = source.AutoText;
        destination.AutoTextList = source.AutoTextList?.ToList() ?? [];
        destination.SplitStringEnabled = source.SplitStringEnabled;
        destination.MarkSelf = source.MarkSelf;
        destination.FixedTextWidthEnabled = source.FixedTextWidthEnabled;
        destination.FixedTextWidth = source.FixedTextWidth;
        destination.SplitStringEntries = source.SplitStringEntries?.ToList() ?? [];
        destination.AutoTextEnabled = source.AutoTextEnabled;
    }

    /// <summary>
    /// Each flag is nullable, so a draft can carry a value for some style flags and none for
    /// others.
    /// </summary>
    private readonly record struct TextStyleDraft(
        bool? Bold,
        bool? Italic,
        bool? OtherBold,
        bool? OtherItalic);

    /// <summary>
    /// Formats grouped as linear symbologies; the list is static and shared by all panel instances.
    /// </summary>
    private static readonly List<BarcodeFormat> OneDFormats =
    [
        BarcodeFormat.Code93,
        BarcodeFormat.Industrial2of5,
        BarcodeFormat.Interleaved2of5,
        BarcodeFormat.Matrix2of5,
        BarcodeFormat.NEC2of5,
        BarcodeFormat.GS1DataBarOmni,
        BarcodeFormat.GS1Databar14,
        BarcodeFormat.GS1Databar14Stacked,
        BarcodeFormat.EAN13,
        BarcodeFormat.EAN8,
        BarcodeFormat.UPCA,
        BarcodeFormat.UPCE,
        BarcodeFormat.MSI,
        BarcodeFormat.GS1DataBarExpanded,
        BarcodeFormat.PostbarCBC,
        BarcodeFormat.Codabar,
        BarcodeFormat.Code39,
        BarcodeFormat.Code39ASCII,
        BarcodeFormat.EAN13Plus2,
        BarcodeFormat.EAN13Plus5,
        BarcodeFormat.EAN8Plus2,
        BarcodeFormat.EAN8Plus5,
        BarcodeFormat.UPCAPlus2,
        BarcodeFormat.UPCAPlus5,
        BarcodeFormat.UPCEPlus2,
        BarcodeFormat.UPCEPlus5
    ];

    /// <summary>
    /// Formats grouped as two-dimensional symbologies; static and shared like `OneDFormats`.
    /// </summary>
    private static readonly List<BarcodeFormat> TwoDFormats =
    [
        BarcodeFormat.Aztec,
        BarcodeFormat.AztecRunes,
        BarcodeFormat.DataMatrix,
        BarcodeFormat.MaxiCode,
        BarcodeFormat.QRCode,
        BarcodeFormat.MicroQRCode,
        BarcodeFormat.HanXinCode,
        BarcodeFormat.GridMatrix,
        BarcodeFormat.DotCode,
        BarcodeFormat.CodeOne
    ];

    /// <summary>
    /// Parses in the invariant culture, so "1.5" means 1.5 whatever the UI culture.
    /// `NumberStyles.Float` has no thousands flag, so "1,5" fails. `IsFinite` rejects "NaN" and
    /// "Infinity", which `TryParse` itself accepts.
    /// </summary>
    internal static bool TryParseFiniteDouble(string raw, out double value)
    {
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
               double.IsFinite(value);
    }

    /// <summary>
    /// Applies the same invariant-culture, finite-only rule as `TryParseFiniteDouble`.
    /// </summary>
    internal static bool TryParseFiniteNumber(string raw, out double value)
    {
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
               double.IsFinite(value);
    }

    /// <summary>
    /// Applies the same invariant-culture, finite-only rule as `TryParseFiniteDouble`.
    /// </summary>
    internal static bool TryParseFiniteValue(string raw, out double value)
    {
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
               double.IsFinite(value);
    }

    /// <summary>
    /// Null is treated as empty, and empty content fails for every format. Any format the switch
    /// does not name accepts any non-empty content.
    /// </summary>
    private static bool IsValidBarcodeContent(string content, BarcodeFormat format)
    {
        if (content == null) content = string.Empty;
        if (content.Length == 0) return false;

        // `char.IsDigit` is true for any Unicode decimal digit, not only ASCII 0–9.
        bool IsAllDigits(string s) => s.All(char.IsDigit);

        // EAN/UPC content may leave out the check digit (12 digits for EAN13), and if it includes
        // it (13 digits) the check digit must verify. `UPCE` needs 7 digits starting with 0 or 1.
        // Code39 allows only upper-case letters, digits and " $%+-./". Codabar needs an A–D guard
        // at both ends, and `PostbarCBC` takes one letter from A to E.
        return format switch
        {
            BarcodeFormat.EAN13 => IsAllDigits(content) &&
                                   (content.Length == 12 ||
                                    (content.Length == 13 && HasValidMod10CheckDigit(content))),
            BarcodeFormat.EAN8 => IsAllDigits(content) &&
                                  (content.Length == 7 || (content.Length == 8 && HasValidMod10CheckDigit(content))),
            BarcodeFormat.UPCA => IsAllDigits(content) &&
                                  (content.Length == 11 || (content.Length == 12 && HasValidMod10CheckDigit(content))),
            BarcodeFormat.UPCE => IsAllDigits(content) && content.Length == 7 && (content[0] == '0' || content[0] == '1'),
            BarcodeFormat.EAN13Plus2 => IsValidEanUpcPlus(content, 12, 13, 2),
            BarcodeFormat.EAN13Plus5 => IsValidEanUpcPlus(content, 12, 13, 5),
            BarcodeFormat.EAN8Plus2 => IsValidEanUpcPlus(content, 7, 8, 2),
            BarcodeFormat.EAN8Plus5 => IsValidEanUpcPlus(content, 7, 8, 5),
            BarcodeFormat.UPCAPlus2 => IsValidEanUpcPlus(content, 11, 12, 2),
            BarcodeFormat.UPCAPlus5 => IsValidEanUpcPlus(content, 11, 12, 5),
            BarcodeFormat.UPCEPlus2 => IsValidUpcEPlus(content, 2),
            BarcodeFormat.UPCEPlus5 => IsValidUpcEPlus(content, 5),
            BarcodeFormat.MSI => IsAllDigits(content),
            BarcodeFormat.GS1DataBarOmni or
                BarcodeFormat.GS1DataBarStacked or
                BarcodeFormat.GS1DataBarExpanded => IsAllDigits(content),
            BarcodeFormat.Code39 => content.All(
                c => "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%+-./".IndexOf(c) >= 0),
            BarcodeFormat.Codabar => content.Length >= 2 && IsCodabarGuard(content[0]) && IsCodabarGuard(content[^1]),
            BarcodeFormat.PostbarCBC => content.Length == 1 && "ABCDE".IndexOf(content[0]) >= 0,
            _ => true
        };
    }

    /// <summary>
    /// Treats the last `suppLen` digits as the add-on and the rest as the main number. The main
    /// number is valid at `mainNoSum` length, or at `mainWithSum` length if its check digit
    /// verifies. Example: `EAN13Plus2` "690123456789212" has length 15, so the main number is
    /// "6901234567892", and its check digit is verified.
    /// </summary>
    private static bool IsValidEanUpcPlus(string content, int mainNoSum, int mainWithSum, int suppLen)
    {
        // Requires at least one main digit before the add-on, and digits only.
        if (content.Length < suppLen + 1 || !content.All(char.IsDigit))
            return false;

        var mainLength = content.Length - suppLen;
        if (mainLength == mainNoSum)
            return true;

        return mainLength == mainWithSum &&
               HasValidMod10CheckDigit(content[..mainLength]);
    }

    /// <summary>
    /// Takes the main part as whatever precedes the add-on. It must be exactly 7 digits starting
    /// with 0 or 1, and its check digit is not verified. Example: "000001912" with `suppLen` 2
    /// leaves "0000019".
    /// </summary>
    private static bool IsValidUpcEPlus(string content, int suppLen)
    {
        if (content.Length < suppLen + 1 || !content.All(char.IsDigit))
            return false;

        var mainLength = content.Length - suppLen;
        return mainLength == 7 && (content[0] == '0' || content[0] == '1');
    }

    /// <summary>
    /// Codabar start and stop characters; only upper-case A–D pass.
    /// </summary>
    private static bool IsCodabarGuard(char c) => c is 'A' or 'B' or 'C' or 'D';

    /// <summary>
    /// The last digit is the check digit. Moving left from the digit next to it, weights alternate
    /// 3, 1, 3… Example: for "6901234567892" the weighted sum is 128, which gives check digit 2, so
    /// the string passes. Fewer than 2 digits fails.
    /// </summary>
    private static bool HasValidMod10CheckDigit(string digits)
    {
        if (string.IsNullOrEmpty(digits) || !digits.All(char.IsDigit) || digits.Length < 2)
            return false;

        var sum = 0;
        var multiplyByThree = true;
        for (var i = digits.Length - 2; i >= 0; i--)
        {
            var value = digits[i] - '0';
            sum += multiplyByThree ? value * 3 : value;
            multiplyByThree = !multiplyByThree;
        }

        // The outer `% 10` turns a remainder of 0 into check digit 0 instead of 10; a sum of 128
        // gives (10 − 8) % 10 = 2.
        var checkDigit = (10 - sum % 10) % 10;
        return checkDigit == digits[^1] - '0';
    }

    /// <summary>
    /// Returns sample content for a newly chosen format, and "123456" for any format not listed.
    /// For example, the EAN13 sample's check digit 2 verifies, and the Codabar sample has A guards
    /// at both ends.
    /// </summary>
    private static string GetDefaultBarcodeContent(BarcodeFormat format)
    {
        return format switch
        {
            BarcodeFormat.EAN13 => "6901234567892",
            BarcodeFormat.EAN8 => "12345670",
            BarcodeFormat.UPCA => "012345678905",
            BarcodeFormat.UPCE => "0000019",
            BarcodeFormat.EAN13Plus2 => "690123456789212",
            BarcodeFormat.EAN13Plus5 => "690123456789212345",
            BarcodeFormat.EAN8Plus2 => "1234567012",
            BarcodeFormat.EAN8Plus5 => "1234567012345",
            BarcodeFormat.UPCAPlus2 => "01234567890512",
            BarcodeFormat.UPCAPlus5 => "01234567890512345",
            BarcodeFormat.UPCEPlus2 => "000001912",
            BarcodeFormat.UPCEPlus5 => "000001912345",
            BarcodeFormat.MSI => "123456",
            BarcodeFormat.GS1DataBarExpanded => "123456",
            BarcodeFormat.GS1DataBarOmni => "123456",
            BarcodeFormat.GS1DataBarStacked => "123456",
            BarcodeFormat.Codabar => "A123456A",
            BarcodeFormat.Code39 => "ABC123",
            BarcodeFormat.PostbarCBC => "A",
            BarcodeFormat.GS1Databar14 => "[01]69012345678925",
            BarcodeFormat.GS1Databar14Stacked => "[01]69012345678925",
            BarcodeFormat.DataMatrix => "123456",
            BarcodeFormat.MaxiCode => "123456",
            _ => "123456"
        };
    }

    /// <summary>
    /// Holds two disposables and releases both in a single `Dispose` call.
    /// </summary>
    private sealed class ConversionGuards : IDisposable
    {
        private IDisposable _Content;
        private IDisposable _Transform;

        internal ConversionGuards(IDisposable content, IDisposable transform)
        {
            _Content = content;
            _Transform = transform;
        }

        public void Dispose()
        {
            var content = _Content;
            var transform = _Transform;
            // The fields are cleared before anything is disposed, so a second `Dispose` finds
            // nulls and does nothing. The lambdas capture the locals, not the fields.
            _Content = _Transform = null;
            // `transform` is released before `content`, the reverse of the constructor's argument
            // order, and each release goes through `ObjectEditTransaction.Notify`.
            if (transform != null)
                ObjectEditTransaction.Notify(() => transform.Dispose());
            if (content != null)
                ObjectEditTransaction.Notify(() => content.Dispose());
        }
    }

    internal sealed partial class PreparedCodeContent
    {
        /// <summary>
        /// Every field is readonly, so an instance keeps the panel, code, version counters, text,
        /// spacing, height, format, mode and font it was built with.
        /// </summary>
        private readonly TextContentPropertyPanel _Page;
        private readonly CodeBase _Code;
        private readonly long _Version;
        private readonly long _FormatVersion;
        private readonly long _SpacingVersion;
        private readonly bool _AutoText;
        private readonly string _Text;
        private readonly string _Spacing;
        private readonly string _Height;
        private readonly BarcodeFormat? _Format;
        private readonly TextSpacingMode? _Mode;
        private readonly FontTypeOption _FontType;
        private readonly FontEntry _Font;
        /// <summary>
        /// A read-only view of per-field values keyed by `CodeDataField`, visible only inside the
        /// assembly.
        /// </summary>
        internal IReadOnlyDictionary<CodeDataField, object> Values { get; }
    }
}
