/*
 * Caches the FormattedText for the one-based tile numbers, keyed by index and a compact flag. The
 * cache is emptied whenever the current culture or the pixels-per-DIP value differs from the last
 * call, because both are part of the built text.
 */
namespace TELVIBEX.Window;

internal sealed class TiledMarkingTileLabelCache
{
    private static readonly System.Windows.Media.Typeface Typeface =
        new("Segoe UI");

    private readonly System.Collections.Generic.Dictionary<
        (int Index, bool Compact),
        System.Windows.Media.FormattedText> _labels = new();

    private System.Globalization.CultureInfo _culture;
    private double _pixelsPerDip;

    internal System.Windows.Media.FormattedText Get(
        int zeroBasedIndex,
        double pixelsPerDip,
        bool compact = false)
    {
        System.Globalization.CultureInfo culture =
            System.Globalization.CultureInfo.CurrentCulture;
        // Culture is compared by reference, so a different CultureInfo instance also empties the
        // cache.
        if (!ReferenceEquals(_culture, culture)
            || _pixelsPerDip != pixelsPerDip)
        {
            _labels.Clear();
            _culture = culture;
            _pixelsPerDip = pixelsPerDip;
        }
        // For example, index 0 gives the label "1" at size 12, or at size 10 when compact is set.
        var key = (zeroBasedIndex, compact);
        if (!_labels.TryGetValue(key, out var label))
        {
            label = new System.Windows.Media.FormattedText(
                (zeroBasedIndex + 1).ToString(culture),
                culture,
                System.Windows.FlowDirection.LeftToRight,
                Typeface,
                compact ? 10 : 12,
                System.Windows.Media.Brushes.White,
                pixelsPerDip);
            _labels.Add(key, label);
        }
        return label;
    }

    internal void Clear()
    {
        _labels.Clear();
    }
}
