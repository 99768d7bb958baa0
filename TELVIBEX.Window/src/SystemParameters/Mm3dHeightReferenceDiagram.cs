/*
 * Builds a fixed sketch of height reference points in one of two variants. Every shape is placed
 * on a 166×236 canvas in fixed units, and a Viewbox scales that canvas uniformly into whatever
 * space the border gets. The large-field variant draws an outlined triangle with a solid red Z0
 * line and a Zmin label, and the other variant draws a shaded cone with dashed Zmax, Z0 and Zmin
 * lines. Local helpers position each element and give captions automation names.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TELVIBEX.Window.SystemParameters;

internal sealed class Mm3dHeightReferenceDiagram : Border
{
    /// <summary>
    /// largeField picks the variant: it changes the scan head's border and fill, the automation
    /// name, and which shapes and marks are drawn.
    /// </summary>
    internal Mm3dHeightReferenceDiagram(bool largeField)
    {
        Background = Brushes.Black;
        // Layout rounding, pixel snapping and display text formatting keep the 1-unit lines and
        // 12-point text sharp once the Viewbox scales them.
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        AutomationProperties.SetAutomationId(this, "NativeHeightReferenceDiagram");
        AutomationProperties.SetName(this, largeField ? "大台面：查找 Z0 和 Zmin。" : "查找 Z0、Zmin 和 Zmax 的实际焦点位置。");
        // All coordinates below are in these canvas units; children paint in the order they are
        // added, so later shapes draw over earlier ones.
        var canvas = new Canvas { Width = 166, Height = 236, Background = Brushes.Black };
        var viewbox = new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
        Child = viewbox;
        var scanHead = new Border { Width = 90, Height = 43, BorderBrush = largeField ? Brushes.LightYellow : Brushes.Gray, BorderThickness = new Thickness(1), Background = largeField ? Brushes.Black : new LinearGradientBrush(Color.FromRgb(12, 12, 12), Color.FromRgb(91, 91, 91), 90) };
        scanHead.Child = new TextBlock { Text = "SCANHEAD", FontFamily = new FontFamily("Segoe UI"), Foreground = Brushes.White, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Place(scanHead, 37, 10);
        if (largeField)
        {
            // Ending on the first point closes the polyline into a triangle outline from below the
            // scan head down to the baseline at y 226.
            var ray = new Polyline { Points = new PointCollection { new(23, 226), new(82, 53), new(140, 226), new(23, 226) }, Stroke = Brushes.White, StrokeThickness = 1 };
            canvas.Children.Add(ray);
            Mark("Z0", 39, 81, 119, 173, Brushes.Red);
            Caption("Zmin", 2, 219);
        }
        else
        {
            // The 90-degree gradient runs top to bottom, from nearly opaque red at the apex to
            // almost transparent grey at the base.
            var lens = new Polygon { Points = new PointCollection { new(82, 52), new(28, 227), new(137, 227) }, Fill = new LinearGradientBrush(new GradientStopCollection { new(Color.FromArgb(230, 235, 26, 32), 0), new(Color.FromArgb(165, 177, 160, 161), .7), new(Color.FromArgb(30, 180, 180, 180), 1) }, 90) };
            canvas.Children.Add(lens);
            // Added after the cone, so the glow paints over the cone's apex.
            var spot = new Ellipse { Width = 60, Height = 27, Fill = new RadialGradientBrush(Color.FromArgb(245, 58, 218, 206), Colors.Transparent) };
            Place(spot, 52, 49);
            Caption("F-θ Lens", 6, 57);
            canvas.Children.Add(new Line { X1 = 82, Y1 = 53, X2 = 82, Y2 = 219, Stroke = new SolidColorBrush(Color.FromRgb(237, 182, 182)), StrokeThickness = 1 });
            // Marks run top to bottom on the canvas: Zmax at y 130, Z0 at 173, and Zmin at 226
            // along the cone's base.
            Mark("Zmax", 60, 81, 103, 130, Brushes.LightGray, true);
            Mark("Z0", 47, 81, 117, 173, Brushes.LightGray, true);
            Mark("Zmin", 28, 81, 137, 226, Brushes.LightGray, true);
        }

        // These helpers capture canvas, which is assigned before any of them is called.
        void Place(FrameworkElement element, double x, double y)
        {
            Canvas.SetLeft(element, x); Canvas.SetTop(element, y); canvas.Children.Add(element);
        }
        void Caption(string text, double x, double y)
        {
            var block = new TextBlock { Text = text, FontFamily = new FontFamily("Segoe UI"), FontSize = 12, Foreground = Brushes.White };
            AutomationProperties.SetName(block, text);
            Place(block, x, y);
        }
        // Draws a horizontal line at y from fromX to toX, either 1 unit dashed or 2 units solid.
        // Its caption goes at the left edge, 11 units above y, so the 12-point text sits roughly
        // level with the line.
        void Mark(string caption, double fromX, double labelX, double toX, double y, Brush color, bool dashed = false)
        {
            var line = new Line { X1 = fromX, Y1 = y, X2 = toX, Y2 = y, Stroke = color, StrokeThickness = dashed ? 1 : 2 };
            if (dashed) line.StrokeDashArray = [1, 1];
            canvas.Children.Add(line);
            Caption(caption, 6, y - 11);
        }
    }
}
