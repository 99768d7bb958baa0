/*
 * Draws a small oblique sketch of a SlopeModel: a unit square tilted by the model's slope angle
 * and turned by its rotation, with X and Y axis lines and a blue line marking the direction in
 * which the surface rises. Two local helpers do the geometry: Project maps a model-space point to
 * pixels, and Surface lifts a square coordinate onto the tilted plane using one of two mappings
 * chosen by UseMm3dMapping. Null or any other BackingModel type draws nothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Shapes;
public sealed class SlopeModelPreview : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes assigning a new model redraw the control. The property change alone
    /// triggers this, so a model whose own values change in place is not redrawn by it.
    /// </summary>
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(BackingModel), typeof(SlopeModelPreview), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));public BackingModel? Model
    {
        get => (BackingModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (Model is not SlopeModel slope) return;
        double width = ActualWidth, height = ActualHeight;
        // The slope angle is clamped to plus or minus 85 degrees so that tan stays finite; at 85
        // degrees the gradient is about 11.4.
        double angle = slope.Rotation * Math.PI / 180, theta = Math.Clamp(slope.SlopeAngle, -85, 85) * Math.PI / 180, gradient = Math.Tan(theta);
        // Each x unit moves 27% of the width right and 10 px down, each y unit 13% left and 12 px
        // down, and each z unit 15 px up, around a centre just below the middle.
        Point Project(double x, double y, double z) => new(width * .5 + x * width * .27 - y * width * .13, height * .54 + x * 10 + y * 12 - z * 15);
        // The mm3d mapping tilts the square about Y by theta and then turns it about Z, so x keeps
        // unit length along the slope. The other mapping sets height to gradient times the
        // distance along the rotation direction. With theta at 45 degrees and angle 0,
        // Surface(1,0) rises about 0.71 in the first mapping and 1 in the second.
        Point Surface(double x, double y) => slope.UseMm3dMapping
            ? Project(Math.Cos(angle) * x * Math.Cos(theta) - Math.Sin(angle) * y,
                Math.Sin(angle) * x * Math.Cos(theta) + Math.Cos(angle) * y,
                x * Math.Sin(theta))
            : Project(x, y, gradient * (x * Math.Cos(angle) + y * Math.Sin(angle)));
        void Label(string text, Point p) => dc.DrawText(new FormattedText(text, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.IndianRed,
            VisualTreeHelper.GetDpi(this).PixelsPerDip), p);
        var corners = new[] { (-1d, -1d), (1d, -1d), (1d, 1d), (-1d, 1d) };
        var body = new StreamGeometry();
        using (var c = body.Open()) for (int i = 0; i < 4; i++)
            {
                var (cornerX, cornerY) = corners[i]; var p = Surface(cornerX, cornerY);
                if (i == 0) c.BeginFigure(p, true, true); else c.LineTo(p, true, false);
            }
        dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(0xC1, 0xCD, 0xD9)), new Pen(Brushes.SlateGray, 1), body);
        var origin = Project(0, 0, 0);
        var axis = new Pen(Brushes.IndianRed, 1);
        var x = Project(1.4, 0, 0); var y = Project(0, 1.5, 0);
        dc.DrawLine(axis, origin, x); dc.DrawLine(axis, origin, y);
        Label("X", x); Label("Y", y);
        var normal = new Pen(Brushes.SteelBlue, 2);
        // In the plain mapping, Surface(cos angle, sin angle) equals this Project call, so both
        // branches end at the surface point one unit along the rising direction.
        dc.DrawLine(normal, origin, slope.UseMm3dMapping ? Surface(1, 0) : Project(Math.Cos(angle), Math.Sin(angle), gradient));

    }
}
