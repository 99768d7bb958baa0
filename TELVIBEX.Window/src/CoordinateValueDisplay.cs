/*
 * Shows a nullable 2D point as "X, Y" with three decimals inside a fixed width taken from the
 * sample point (999.999, -99.999), so the layout does not jump while values change. Value changes
 * go through the WorkspaceUiUpdate's Request, which is handed UpdateValueDrawing; that method
 * redraws only when the formatted text changed. UpdateDrawing re-reserves the width when needed,
 * shortens the text step by step until it fits, publishes Text and ToolTip, and hands off to
 * PaintText. PaintText draws through the NativeUiOverlay when it can and otherwise into the single
 * DrawingVisual child. Font and DPI changes zero the reserved width so the next update remeasures
 * it.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Documents;
using System.Windows.Media;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

/// <summary>A one-line number display coded for drag-rate updates.</summary>
/// <remarks>
/// Worst-case width is measured once, truncated text is cached, and rendering uses one
/// <see cref="DrawingVisual" />. <see cref="ValueProperty" /> is the public bindable value.
/// </remarks>
public sealed class CoordinateValueDisplay : FrameworkElement
{
    /// <summary>Identifies the displayed point.</summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(Pnt2d?),
        typeof(CoordinateValueDisplay),
        new PropertyMetadata(null, OnValueChanged));

    /// <summary>
    /// Text is written only through this key, from UpdateDrawing, so outside code can read it but
    /// not set it.
    /// </summary>
    private static readonly DependencyPropertyKey TextPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(Text),
        typeof(string),
        typeof(CoordinateValueDisplay),
        new PropertyMetadata(string.Empty));

    /// <summary>Identifies the display text derived from <see cref="ValueProperty" />.</summary>
    public static readonly DependencyProperty TextProperty = TextPropertyKey.DependencyProperty;

    /// <summary>Identifies <see cref="TextElement.FontFamily" /> on this fixed-width display instance.</summary>
    public static readonly DependencyProperty FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(
        typeof(CoordinateValueDisplay),
        FontMetadata(SystemFonts.MessageFontFamily));

    /// <summary>Identifies <see cref="TextElement.FontSize" /> on this fixed-width display instance.</summary>
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(
        typeof(CoordinateValueDisplay),
        FontMetadata(SystemFonts.MessageFontSize));

    /// <summary>Identifies <see cref="TextElement.FontStyle" /> on this fixed-width display instance.</summary>
    public static readonly DependencyProperty FontStyleProperty = TextElement.FontStyleProperty.AddOwner(
        typeof(CoordinateValueDisplay),
        FontMetadata(FontStyles.Normal));

    /// <summary>Identifies <see cref="TextElement.FontWeight" /> on this fixed-width display instance.</summary>
    public static readonly DependencyProperty FontWeightProperty = TextElement.FontWeightProperty.AddOwner(
        typeof(CoordinateValueDisplay),
        FontMetadata(FontWeights.Normal));

    /// <summary>Identifies <see cref="TextElement.FontStretch" /> on this fixed-width display instance.</summary>
    public static readonly DependencyProperty FontStretchProperty = TextElement.FontStretchProperty.AddOwner(
        typeof(CoordinateValueDisplay),
        FontMetadata(FontStretches.Normal));

    /// <summary>Identifies <see cref="TextElement.Foreground" /> on this fixed-width display instance.</summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(CoordinateValueDisplay),
        new FrameworkPropertyMetadata(
            SystemColors.ControlTextBrush,
            FrameworkPropertyMetadataOptions.Inherits,
            OnAppearanceChanged));

    /// <summary>
    /// Zero means "measure again": UpdateDrawing fills it from the sample point, OnFontChanged and
    /// OnDpiChanged reset it, and MeasureOverride reports it as the desired width.
    /// </summary>
    private double _ReservedWidth;

    /// <summary>
    /// Height of the sample text, measured together with the reserved width and reported by
    /// MeasureOverride.
    /// </summary>
    private double _LineHeight;
    /// <summary>
    /// Stays null when native drawing was chosen or the text is empty; PaintText formats it on
    /// demand if it then has to fall back to WPF drawing.
    /// </summary>
    private FormattedText? _DrawingText;
    /// <summary>
    /// Full text of the last drawn value, so UpdateValueDrawing can skip a redraw when the value
    /// formats to the same string.
    /// </summary>
    private string _LastValueText = string.Empty;
    private readonly WorkspaceUiUpdate _UiUpdate;
    private readonly DrawingVisual _TextVisual = new();
    /// <summary>
    /// Built lazily in Format and cleared on any font change, so it always matches the current font
    /// properties.
    /// </summary>
    private Typeface? _Typeface;
    private readonly NativeUiOverlay _NativeDisplay;
    /// <summary>
    /// True when the last paint went through the native overlay; PaintText uses it to clear the
    /// DrawingVisual only once when switching from WPF to native drawing.
    /// </summary>
    private bool _UsingNative;

    /// <summary>Creates a coordinate display with WPF typography and rate throttling.</summary>
    public CoordinateValueDisplay()
    {
        // The overlay receives UpdateDrawing as its callback, so it can ask for a full remeasure
        // and repaint.
        _NativeDisplay = new NativeUiOverlay(this, UpdateDrawing);
        // Value changes are not drawn directly; OnValueChanged calls Request on this object, which
        // is given UpdateValueDrawing as the work to run.
        _UiUpdate = new WorkspaceUiUpdate(this, static () => InteractiveContext.Current?.WorkspaceController, UpdateValueDrawing, static () => NativeUiOverlay.IsEnabled);
        // Together with VisualChildrenCount and GetVisualChild this puts the DrawingVisual in the
        // visual tree so its content is rendered.
        AddVisualChild(_TextVisual);
        SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
        // The first call measures the reserved width and paints empty text, because Value defaults
        // to null.
        UpdateDrawing();
    }

    /// <summary>Gets or sets the point independently from the truncated text produced for display.</summary>
    public Pnt2d? Value
    {
        get => (Pnt2d?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Gets the display text after fixed spacing or dimensional truncation is applied.</summary>
    public string Text => (string)GetValue(TextProperty);

    /// <summary>Gets or sets the typeface family used for measurement and drawing.</summary>
    public FontFamily FontFamily
    {
        get => (FontFamily)GetValue(FontFamilyProperty);
        set => SetValue(FontFamilyProperty, value);
    }

    /// <summary>Gets or sets the text size in device-independent pixels.</summary>
    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    /// <summary>Gets or sets the text style used for measurement and drawing.</summary>
    public FontStyle FontStyle
    {
        get => (FontStyle)GetValue(FontStyleProperty);
        set => SetValue(FontStyleProperty, value);
    }

    /// <summary>Gets or sets the text weight used for measurement and drawing.</summary>
    public FontWeight FontWeight
    {
        get => (FontWeight)GetValue(FontWeightProperty);
        set => SetValue(FontWeightProperty, value);
    }

    /// <summary>Gets or sets the text stretch used for measurement and drawing.</summary>
    public FontStretch FontStretch
    {
        get => (FontStretch)GetValue(FontStretchProperty);
        set => SetValue(FontStretchProperty, value);
    }

    /// <summary>Gets or sets the text brush.</summary>
    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// All five font properties inherit from ancestors and share OnFontChanged, so a font set on a
    /// parent also resets the measurements here.
    /// </summary>
    private static FrameworkPropertyMetadata FontMetadata(object value)
    {
        return new FrameworkPropertyMetadata(
            value,
            FrameworkPropertyMetadataOptions.Inherits,
            OnFontChanged);
    }

    private static void OnFontChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var display = (CoordinateValueDisplay)sender;
        // Resetting the width forces UpdateDrawing to measure the sample point with the new font;
        // clearing the typeface makes Format rebuild it.
        display._ReservedWidth = 0;
        display._Typeface = null;
        display.UpdateDrawing();
    }

    /// <summary>
    /// A Foreground change does not affect the width, so only a redraw is needed.
    /// </summary>
    private static void OnAppearanceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((CoordinateValueDisplay)sender).UpdateDrawing();
    }

    private static void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((CoordinateValueDisplay)sender)._UiUpdate.Request();
    }

    /// <summary>
    /// Uses the current culture, this element's FlowDirection and its DPI; a null Foreground is
    /// drawn with a transparent brush.
    /// </summary>
    private FormattedText Format(string text)
    {
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection,
            _Typeface ??= new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
            FontSize,
            Foreground ?? Brushes.Transparent,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    /// <summary>
    /// A null point gives an empty string; (1.5, -2) gives "1.500, -2.000", with the culture's
    /// decimal separator in place of the dot.
    /// </summary>
    private static string FullText(Pnt2d? point)
    {
        if (!point.HasValue) return string.Empty;
        return point.Value.X.ToString("0.000", System.Globalization.CultureInfo.CurrentCulture) + ", " +
               point.Value.Y.ToString("0.000", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Cuts the text after the requested number of digits following the last separator; "12.345"
    /// with "." and 1 gives "12.3", and with 0 the separator goes too, giving "12". Text without
    /// the separator is returned unchanged, and decimals must not exceed the digits present.
    /// </summary>
    private static string TrimDecimals(string text, string separator, int decimals)
    {
        int index = text.LastIndexOf(separator, StringComparison.Ordinal);
        if (index < 0) return text;
        return text[..(index + (decimals == 0 ? 0 : separator.Length + decimals))];
    }

    private void UpdateValueDrawing()
    {
        // Comparing with the last drawn text keeps frequent updates with an unchanged value from
        // remeasuring and repainting.
        string fullText = FullText(Value);
        if (_LastValueText != fullText) UpdateDrawing(fullText);
    }

    private void UpdateDrawing()
    {
        UpdateDrawing(FullText(Value));
    }

    private void UpdateDrawing(string fullText)
    {
        // Stored first so the skip check in UpdateValueDrawing also covers redraws caused by font,
        // DPI or other property changes.
        _LastValueText = fullText;
        if (_ReservedWidth == 0)
        {
            FormattedText worst = Format(FullText(new Pnt2d(999.999, -99.999)));
            // The sample's width plus a 2-pixel margin becomes the fixed width; InvalidateMeasure
            // lets layout pick up the new size.
            _ReservedWidth = Math.Ceiling(worst.WidthIncludingTrailingWhitespace) + 2;
            _LineHeight = Math.Ceiling(worst.Height);
            InvalidateMeasure();
        }

        Pnt2d? point = Value;
        string text = fullText;

        // Starts true only for a solid brush with overlay bounds; WidthOf turns it off after the
        // first failed native measurement, so later widths and the final text use WPF formatting.
        bool native = Foreground is SolidColorBrush && _NativeDisplay.TryGetBounds(out _);

        double WidthOf(string value)
        {
            double pixelsPerDip = DpiScaleHelper.GetEffectiveDpi(this).PixelsPerDip;
            if (native
                &&
                _NativeDisplay.TryMeasureText(value, FontFamily.Source, FontSize * pixelsPerDip, out Size textSize,
                    FontWeight.ToOpenTypeWeight(), FontStyle == FontStyles.Italic,
                    NativeUiOverlay.GetOpaqueTextBackground(this).A == byte.MaxValue))
            {
                // The native measurement is in device pixels and is converted back to
                // device-independent units to compare with the reserved width.
                return textSize.Width / pixelsPerDip;
            }

            native = false;
            return Format(value).WidthIncludingTrailingWhitespace;
        }

        // Empty text has zero width and is never shortened; non-empty text only comes from a point
        // with a value, so point.Value below is set.
        double width = text.Length == 0 ? 0 : WidthOf(text);
        string decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        string? x = null;
        string? y = null;
        // The separate X and Y strings are only needed when the full text is too wide.
        if (width > _ReservedWidth)
        {
            x = point.Value.X.ToString("0.000", System.Globalization.CultureInfo.CurrentCulture);
            y = point.Value.Y.ToString("0.000", System.Globalization.CultureInfo.CurrentCulture);
        }

        // Drops decimals from 2 down to 0 while the text is too wide; -1234.567 becomes
        // "-1234.56", then "-1234.5", then "-1234".
        for (int places = 2; width > _ReservedWidth && places >= 0; places--)
        {
            text = TrimDecimals(x!, decimalSeparator, places) + ", " + TrimDecimals(y!, decimalSeparator, places);
            width = WidthOf(text);
        }

        // If even integers do not fit, the text switches to scientific notation: 12345.678 becomes
        // "1.2E+4", then "1E+4", and finally a single ellipsis.
        if (width > _ReservedWidth)
        {
            text = point.Value.X.ToString("0.#E+0", System.Globalization.CultureInfo.CurrentCulture) + ", " +
                   point.Value.Y.ToString("0.#E+0", System.Globalization.CultureInfo.CurrentCulture);
            width = WidthOf(text);
            if (width > _ReservedWidth)
            {
                text = point.Value.X.ToString("0E+0", System.Globalization.CultureInfo.CurrentCulture) + ", " +
                       point.Value.Y.ToString("0E+0", System.Globalization.CultureInfo.CurrentCulture);
                width = WidthOf(text);
            }

            if (width > _ReservedWidth) text = "…";
        }

        // The tooltip shows the full three-decimal text only when the shown text was shortened.
        ToolTip = text == fullText ? null : fullText;
        SetValue(TextPropertyKey, text);
        _DrawingText = native || text.Length == 0 ? null : Format(text);
        PaintText();
    }

    private void PaintText()
    {
        // Native drawing needs a solid brush, overlay bounds and a successful DrawText; if any of
        // these fails, the WPF path below is used.
        if (Foreground is SolidColorBrush brush && _NativeDisplay.TryGetBounds(out Rect bounds)
                                                && _NativeDisplay.DrawText(bounds, Text, FontFamily.Source,
                                                    FontSize * DpiScaleHelper.GetEffectiveDpi(this).PixelsPerDip,
                                                    brush.Color, NativeUiOverlay.GetOpaqueTextBackground(this),
                                                    0, 0, 0, false,
                                                    FontWeight.ToOpenTypeWeight(),
                                                    FontStyle == FontStyles.Italic))
        {
            if (!_UsingNative)
            {
                using DrawingContext clearing = _TextVisual.RenderOpen();
                // Overwrites the earlier WPF text with a transparent rectangle so it does not show
                // beside the native text.
                clearing.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            }

            _UsingNative = true;
            return;
        }

        _NativeDisplay.Hide();
        // UpdateDrawing may have left this null expecting native drawing that has now failed.
        if (_DrawingText is null && Text.Length != 0) _DrawingText = Format(Text);
        _UsingNative = false;
        using DrawingContext context = _TextVisual.RenderOpen();
        if (_DrawingText is not null)
        {
            context.DrawText(
                _DrawingText,
                new Point(0, Math.Max(0, (ActualHeight - _DrawingText.Height) / 2)));
        }
    }

    /// <summary>Reports the reserved worst-case size regardless of the available size.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // The available size is ignored so the element keeps its worst-case width.
        return new Size(_ReservedWidth, _LineHeight);
    }

    /// <summary>Returns the single visual child count.</summary>
    protected override int VisualChildrenCount => 1;

    /// <summary>Returns the internal drawing visual without inserting it into the logical tree.</summary>
    protected override Visual GetVisualChild(int index)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        return _TextVisual;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Clearing the flag makes the next native paint clear the resized DrawingVisual again, and
        // a WPF paint recentres the text for the new height.
        _UsingNative = false;
        PaintText();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // The width was measured at the old DPI; the typeface is kept because the font did not
        // change.
        _ReservedWidth = 0;
        UpdateDrawing();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs args)
    {
        base.OnPropertyChanged(args);
        // FlowDirection changes how Format lays out the text, and the text background changes
        // native measurement and drawing.
        if (args.Property == FlowDirectionProperty || args.Property == NativeUiOverlay.TextBackgroundProperty) UpdateDrawing();
    }

    /// <summary>Exposes only automation-core descriptive data for this non-interactive display.</summary>
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new CoordinatePeer(this);
    }

    /// <summary>
    /// Reports a Text control whose name is the full value text.
    /// </summary>
    private sealed class CoordinatePeer : FrameworkElementAutomationPeer
    {
        public CoordinatePeer(CoordinateValueDisplay owner) : base(owner)
        {
        }

        protected override string GetClassNameCore()
        {
            return nameof(CoordinateValueDisplay);
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Text;
        }

        protected override string GetNameCore()
        {
            // Uses the unshortened text, so assistive technology gets three decimals even when the
            // screen shows fewer.
            return FullText(((CoordinateValueDisplay)Owner).Value);
        }
    }
}
