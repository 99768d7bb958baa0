/*
 * Renders a shaded polygon preview of six backing model shapes: cylinder, half pipe, sphere, bowl,
 * cone and box. CreateSymbol builds each shape as a list of 3D faces in a fixed model frame.
 * OnRender turns those faces about Z by Rotation and sorts them by a depth key. It then shades
 * each face by how squarely its normal points along Z and projects it into a fixed oblique view
 * scaled to the control's size. Supports lists the same types that CreateSymbol handles, and
 * OnRender draws nothing for any other model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Shapes;
public sealed class StandardBackingModelPreview : FrameworkElement
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(BackingModel), typeof(StandardBackingModelPreview), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
public static readonly DependencyProperty RotationProperty = DependencyProperty.Register(
        nameof(Rotation), typeof(double), typeof(StandardBackingModelPreview), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public BackingModel? Model
    {
        get => (BackingModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }
public double Rotation
    {
        get => (double)GetValue(RotationProperty);
        set => SetValue(RotationProperty, value);
    }

    /// <summary>
    /// This list must match the switch in CreateSymbol; a type listed here without a case there
    /// would render only the axes.
    /// </summary>
    internal static bool Supports(BackingModel? model) =>
        model is CylinderModel or HalfPipeModel or SphereModel or BowlModel or ConeModel or BoxModel;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (!Supports(Model) || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        // Rotation is in degrees, and NaN or infinite values fall back to no turn. The modulo
        // keeps large inputs small before the trig calls, so 450 becomes 90.
        double angle = double.IsFinite(Rotation) ? Rotation % 360d * Math.PI / 180d : 0d;
        double cosine = Math.Cos(angle);
        double sine = Math.Sin(angle);
        // scale is in pixels per model unit, limited by whichever side is tighter; a 520 by 350
        // control gives 100 from both sides.
        double scale = Math.Min(ActualWidth / 5.2, ActualHeight / 3.5);
        Point3D Rotate(Point3D p) => new(p.X * cosine - p.Y * sine, p.X * sine + p.Y * cosine, p.Z);
        // X minus Y runs across the screen, X plus Y runs down it and Z runs up, with the origin
        // at mid width and 40% of the height.
        Point Project(Point3D p) => new(ActualWidth * .5 + scale * .80 * (p.X - p.Y), ActualHeight * .40 + scale * (.34 * (p.X + p.Y) - .85 * p.Z));

        // The clip keeps faces, arrowheads and labels inside the control; the matching Pop comes
        // after the axes.
        dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        // Painter's order: faces are sorted ascending by the mean of X+Y+0.8Z after rotation, so
        // faces with a higher key are drawn later and cover those drawn earlier.
        foreach (var face in CreateSymbol(Model).Select(face => face.Select(Rotate).ToArray())
                     .OrderBy(face => face.Average(p => p.X + p.Y + .8 * p.Z)))
        {
            var normal = new Vector3D();
            // Summing cross products of consecutive vertices gives a vector normal to the face
            // whose length grows with its area. This works for quads and polygons as well as
            // triangles.
            for (int i = 0; i < face.Length; i++) normal += Vector3D.CrossProduct((Vector3D)face[i], (Vector3D)face[(i + 1) % face.Length]);
            // Shading uses |cos| of the normal against Z, so winding direction doesn't matter.
            // Faces that collapse to a line fall back to 0.5.
            double shade = normal.Length > 1e-8 ? Math.Abs(normal.Z) / normal.Length : .5;
            // shade runs from 0 to 1 and maps tone to 166 through 214. A face lying flat in XY
            // gets (214, 219, 223) and a vertical face gets (166, 171, 175), so the +9 never
            // leaves the byte range.
            byte tone = (byte)(166 + 48 * shade);
            var brush = new SolidColorBrush(Color.FromRgb(tone, (byte)(tone + 5), (byte)(tone + 9)));
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(Project(face[0]), true, true);
                for (int i = 1; i < face.Length; i++) context.LineTo(Project(face[i]), true, false);
            }

            // With no pen the faces have no outlines, and edges show only as changes in tone.
            dc.DrawGeometry(brush, null, geometry);
        }

        // The axes are projected without Rotate, so they stay fixed while the shape turns. They
        // are drawn after the faces so they lie on top.
        var origin = Project(new Point3D(0, 0, 0));
        DrawAxis(dc, origin, Project(new Point3D(1.8, 0, 0)), "X");
        DrawAxis(dc, origin, Project(new Point3D(0, 1.8, 0)), "Y");
        dc.Pop();
    }
    private void DrawAxis(DrawingContext dc, Point start, Point end, string label)
    {
        var pen = new Pen(Brushes.IndianRed, 1);
        dc.DrawLine(pen, start, end);
        var direction = end - start;
        // The arrowhead is drawn only for segments longer than 1 px, so Normalize never works on a
        // zero-length vector. Each barb ends 4 px back along the line and 2 px to one side.
        if (direction.Length > 1)
        {
            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);
            dc.DrawLine(pen, end, end - direction * 4 + normal * 2);
            dc.DrawLine(pen, end, end - direction * 4 - normal * 2);
        }

        // The X label sits 2 px right of its tip and any other label 9 px left of it.
        dc.DrawText(new FormattedText(label, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.IndianRed,
                VisualTreeHelper.GetDpi(this).PixelsPerDip),
            new Point(end.X + (label == "X" ? 2 : -9), end.Y + 1));
    }

    /// <summary>
    /// Each face is a closed polygon given as a vertex array, with coordinates within about 1.1 of
    /// the origin. A model type without a case yields an empty list.
    /// </summary>
    private static List<Point3D[]> CreateSymbol(BackingModel model)
    {
        const int slices = 24;
        Point3D Inner(double bx, double a) => new(bx, .62 * Math.Cos(a), -.62 * Math.Sin(a));
        var faces = new List<Point3D[]>();

        void Quad(Point3D a, Point3D b, Point3D c, Point3D d) => faces.Add(new[] { a, b, c, d });

        // Band steps the angle from start through start+sweep in slices equal parts and adds one
        // quad per step between the first and last values of point's first parameter. A full turn
        // gives 24 quads of 15 degrees each.
        void Band(Func<double, double, Point3D> point, double first, double last, double start, double sweep)
        {
            for (int i = 0; i < slices; i++)
            {
                double a0 = start + sweep * i / slices, a1 = start + sweep * (i + 1) / slices;
                Quad(point(first, a0), point(first, a1), point(last, a1), point(last, a0));
            }
        }
        switch (model)
        {
            case CylinderModel:
                // The cylinder's axis runs along Y, with radius 0.7 and length 2.2; the next line
                // adds two 24-sided caps at y = -1.1 and 1.1.
                Band(static (y, a) => new(.7 * Math.Cos(a), y, .7 * Math.Sin(a)), -1.1, 1.1, 0, Math.PI * 2);
                foreach (double y in new[] { -1.1, 1.1 }) faces.Add(Enumerable.Range(0, slices).Select(i => (new Func<double, double, Point3D>(static (y, a) => new(.7 * Math.Cos(a), y, .7 * Math.Sin(a))))(y, i * 2 * Math.PI / slices)).ToArray());
                break;
            case HalfPipeModel:
                // The half pipe runs along X, with an outer radius of 0.75 and an inner radius of
                // 0.62 (Inner). Angles from 0 to pi with z = -r sin put the shell below z = 0. The
                // loop adds end rings at x = -1.1 and 1.1, and the later line adds the two flat
                // lips at angles 0 and pi.
                Band(static (x, a) => new(x, .75 * Math.Cos(a), -.75 * Math.Sin(a)), -1.1, 1.1, 0, Math.PI);
                Band(Inner, -1.1, 1.1, 0, Math.PI);
                for (int i = 0; i < slices; i++)
                {
                    double a0 = Math.PI * i / slices, a1 = Math.PI * (i + 1) / slices;
                    foreach (double edge in new[] { -1.1, 1.1 })
                        Quad(new(edge, .75 * Math.Cos(a0), -.75 * Math.Sin(a0)),
                            new(edge, .75 * Math.Cos(a1), -.75 * Math.Sin(a1)),
                            new(edge, .62 * Math.Cos(a1), -.62 * Math.Sin(a1)),
                            new(edge, .62 * Math.Cos(a0), -.62 * Math.Sin(a0)));
                }

                foreach (double edge in new[] { 0, Math.PI }) Quad(new(-1.1, .75 * Math.Cos(edge), -.75 * Math.Sin(edge)), new(1.1, .75 * Math.Cos(edge), -.75 * Math.Sin(edge)), new(1.1, .62 * Math.Cos(edge), -.62 * Math.Sin(edge)), new(-1.1, .62 * Math.Cos(edge), -.62 * Math.Sin(edge)));
                break;
            // Latitude bands are pi/10 tall and start at the south pole. The sphere uses 10 bands
            // up to the north pole, while the bowl uses 5 bands up to the equator on two shells of
            // radius 0.92 and 0.78. A ring at latitude 0 joins the bowl's two shells.
            case SphereModel or BowlModel:
                static Point3D Point(double latitude, double longitude, double radius) => new(radius * Math.Cos(latitude) * Math.Cos(longitude), radius * Math.Cos(latitude) * Math.Sin(longitude), radius * Math.Sin(latitude));
                bool bowl = model is BowlModel;
                int columns = bowl ? 5 : 10;
                foreach (var radius in bowl ? new[] { .92, .78 } : new[] { .92 })
                    for (int i = 0; i < columns; i++)
                    {
                        double latitude = -Math.PI / 2 + i * Math.PI / 10;
                        Band((latitude, longitude) => Point(latitude, longitude, radius), latitude, latitude + Math.PI / 10, 0, Math.PI * 2);
                    }
                if (bowl) for (int i = 0; i < slices; i++)
                    {
                        double a0 = i * 2 * Math.PI / slices, a1 = (i + 1) * 2 * Math.PI / slices;
                        Quad(Point(0, a0, .92), Point(0, a1, .92), Point(0, a1, .78), Point(0, a0, .78));
                    }
                break;
            case ConeModel:
                {
                    // The apex sits at x = -1.1 and the base circle of radius 0.85 at x = 1.1
                    // (Rim), giving 24 side triangles and one 24-sided base.
                    var apex = new Point3D(-1.1, 0, 0);
                    for (int i = 0; i < slices; i++) faces.Add(new[] { Rim(i * 2 * Math.PI / slices), Rim((i + 1) * 2 * Math.PI / slices), apex });
                    faces.Add(Enumerable.Range(0, slices).Select(i => Rim(i * 2 * Math.PI / slices)).ToArray());
                    break;
                }
            case BoxModel:
                {
                    // The box measures 2.2 by 1.5, with the back face at z = 0 and the front at z
                    // = 0.35; the four side quads join matching corners of the two faces.
                    var back = new[] { new Point3D(-1.1, -.75, 0), new Point3D(1.1, -.75, 0), new Point3D(1.1, .75, 0), new Point3D(-1.1, .75, 0) };
                    var front = back.Select(point => new Point3D(point.X, point.Y, .35)).ToArray();
                    faces.Add(back); faces.Add(front);
                    for (int i = 0; i < 4; i++) Quad(back[i], back[(i + 1) % 4], front[(i + 1) % 4], front[i]);
                    break;
                }
        }

        return faces;
    }

    private static Point3D Rim(double a) => new(1.1, .85 * Math.Cos(a), .85 * Math.Sin(a));
}
