using System;
using System.Windows;
using System.Windows.Media;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Draws a small control's text or solid marks in a native window above the 3D viewport, whose
    /// native surface WPF content can't cover. Plain stand-in for that native renderer, which is not
    /// part of this build: it is never enabled, so every caller keeps drawing with WPF (TryGetBounds,
    /// TryMeasureText, DrawText and DrawSolid answer false, Hide has nothing to hide).
    /// </summary>
    internal sealed class NativeUiOverlay
    {
        private readonly FrameworkElement _owner;
        private readonly Action _redraw;

        internal NativeUiOverlay(FrameworkElement owner, Action redraw)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _redraw = redraw ?? throw new ArgumentNullException(nameof(redraw));
        }

        internal static bool IsEnabled => false;

        /// <summary>
        /// The colour behind the text, set on the element or an ancestor (inherited).
        /// </summary>
        internal static readonly DependencyProperty TextBackgroundProperty =
            DependencyProperty.RegisterAttached("TextBackground", typeof(Color), typeof(NativeUiOverlay),
                new FrameworkPropertyMetadata(Colors.Transparent, FrameworkPropertyMetadataOptions.Inherits));

        internal static Color GetTextBackground(DependencyObject element) => (Color)element.GetValue(TextBackgroundProperty);

        internal static void SetTextBackground(DependencyObject element, Color value) => element.SetValue(TextBackgroundProperty, value);

        /// <summary>
        /// The text background when it is fully opaque; otherwise transparent.
        /// </summary>
        internal static Color GetOpaqueTextBackground(DependencyObject element)
        {
            var color = GetTextBackground(element);
            return color.A == byte.MaxValue ? color : Colors.Transparent;
        }

        internal bool TryGetBounds(out Rect bounds)
        {
            bounds = Rect.Empty;
            return false;
        }

        internal bool TryMeasureText(string text, string fontFamily, double fontSizePixels, out Size size,
            int weight, bool italic, bool opaqueBackground)
        {
            size = Size.Empty;
            return false;
        }

        internal bool DrawText(Rect bounds, string text, string fontFamily, double fontSizePixels, Color foreground,
            Color background, double offsetX, double offsetY, double rotation, bool rightToLeft, int weight, bool italic) => false;

        internal bool DrawSolid(Rect area, Color color) => false;

        internal void Hide()
        {
        }
    }
}
