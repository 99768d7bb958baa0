/*
 * Holds the caption settings for encoded graphics, the result returned with them, and the request
 * that sets them. The options are init-only and have defaults. ValidatedCopy normalizes the two
 * strings, checks every numeric field against a fixed range, and builds a fresh instance, leaving
 * the caller's object as it was. The request checks only that an id and an options object are
 * present.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

public sealed class EncodedGraphicTextOptions
{
    public bool ShowText { get; init; }
    /// <summary>
    /// Empty means the caption has no family of its own, and the layout code then uses the job's
    /// font family.
    /// </summary>
    public string FontFamily { get; init; } = string.Empty;
    public double FontSizeMm { get; init; } = 2.0;
    public double WidthScale { get; init; } = 1.0;
    public double CharacterSpacingMm { get; init; }
    public double MarginMm { get; init; } = 1.0;
    public double OffsetXmm { get; init; }
    public double OffsetYmm { get; init; }
    public bool FixedSizeEnabled { get; init; }
    public double FixedWidthMm { get; init; } = 10.0;
    public double FixedHeightMm { get; init; } = 10.0;
    public bool ShowChecksum { get; init; } = true;
    public bool CustomDisplayEnabled { get; init; }
    public string CustomDisplayTemplate { get; init; } = string.Empty;
    /// <summary>
    /// The default of -1 is the lowest value ValidatedCopy accepts, and 255 is the highest.
    /// </summary>
    public int TextPenIndex { get; init; } = -1;
    public bool FillText { get; init; } = true;
    public double HatchSpacingMm { get; init; } = 0.1;
    public double HatchAngleDegrees { get; init; }
    public bool CrossHatch { get; init; }

    internal EncodedGraphicTextOptions ValidatedCopy()
    {
        // Both strings go through the shared Unicode normalizer with a length cap: 31 for the
        // family and 4096 for the template.
        var fontFamily = UnicodeRules.NormalizeOptional(
            FontFamily, 31, false, nameof(FontFamily));
        var customTemplate = UnicodeRules.NormalizeOptional(
            CustomDisplayTemplate, 4096, true, nameof(CustomDisplayTemplate));
        // After normalizing, a family that is still too long or is only whitespace is rejected,
        // while an empty one passes.
        if (fontFamily.Length > 31 ||
            (fontFamily.Length != 0 && string.IsNullOrWhiteSpace(fontFamily)))
            throw new ArgumentException(
                "The text font family is invalid.",
                nameof(FontFamily));
        // Sizes and spacings must be at least 0.001 mm. Margin and offsets may be negative, so the
        // caption can be shifted either way.
        NumericRules.RequireRange(FontSizeMm, 0.001, 1000, nameof(FontSizeMm));
        NumericRules.RequireRange(WidthScale, 0.1, 10, nameof(WidthScale));
        NumericRules.RequireRange(
            CharacterSpacingMm, -10, 100, nameof(CharacterSpacingMm));
        NumericRules.RequireRange(MarginMm, -1000, 1000, nameof(MarginMm));
        NumericRules.RequireRange(OffsetXmm, -1000, 1000, nameof(OffsetXmm));
        NumericRules.RequireRange(OffsetYmm, -1000, 1000, nameof(OffsetYmm));
        NumericRules.RequireRange(
            FixedWidthMm, 0.001, 1000, nameof(FixedWidthMm));
        NumericRules.RequireRange(
            FixedHeightMm, 0.001, 1000, nameof(FixedHeightMm));
        NumericRules.RequireRange(
            HatchSpacingMm, 0.001, 100, nameof(HatchSpacingMm));
        NumericRules.RequireRange(
            HatchAngleDegrees, -360, 360, nameof(HatchAngleDegrees));
        if (TextPenIndex is < -1 or > 255)
            throw new ArgumentOutOfRangeException(nameof(TextPenIndex));
        // The copy carries the normalized strings and the checked numbers, and the flags are
        // copied as given.
        return new()
        {
            ShowText = ShowText,
            FontFamily = fontFamily,
            FontSizeMm = FontSizeMm,
            WidthScale = WidthScale,
            CharacterSpacingMm = CharacterSpacingMm,
            MarginMm = MarginMm,
            OffsetXmm = OffsetXmm,
            OffsetYmm = OffsetYmm,
            FixedSizeEnabled = FixedSizeEnabled,
            FixedWidthMm = FixedWidthMm,
            FixedHeightMm = FixedHeightMm,
            ShowChecksum = ShowChecksum,
            CustomDisplayEnabled = CustomDisplayEnabled,
            CustomDisplayTemplate = customTemplate,
            TextPenIndex = TextPenIndex,
            FillText = FillText,
            HatchSpacingMm = HatchSpacingMm,
            HatchAngleDegrees = HatchAngleDegrees,
            CrossHatch = CrossHatch
        };
    }
}

/// <summary>
/// Pairs the options with DisplayText alongside the base outcome, error and revision.
/// </summary>
public sealed class EncodedGraphicTextOptionsResult : PlanarWorkspaceResult
{
    internal EncodedGraphicTextOptionsResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        EncodedGraphicTextOptions options,
        string displayText)
        : base(succeeded, error, revision)
    {
        Options = options;
        DisplayText = displayText;
    }

    public EncodedGraphicTextOptions Options { get; }
    public string DisplayText { get; }
}

public sealed class SetEncodedGraphicTextOptionsRequest
{
    public SetEncodedGraphicTextOptionsRequest(
        EntityId id, EncodedGraphicTextOptions options)
    {
        RequestRules.RequireId(id);
        Id = id;
        // Null options fail here, but their ranges are checked only by ValidatedCopy.
        Options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public EntityId Id { get; }
    public EncodedGraphicTextOptions Options { get; }
}
