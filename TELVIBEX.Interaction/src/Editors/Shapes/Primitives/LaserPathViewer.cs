using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    /// <summary>
    /// Draws a laser path seen from above (X right, Y up), scaled to fit: marking moves as solid
    /// lines, jumps as thin dashed ones, up to <see cref="DrawLimit"/> points, with the head at the
    /// last drawn point. In rotary mode the cylinder's outline and the shape's wireframe (3D segments
    /// x1,y1,z1,x2,y2,z2) are drawn under the path.
    /// </summary>
    public class LaserPathViewer : FrameworkElement
    {
        private static readonly Pen _MarkPen = Freeze(new Pen(Brushes.LimeGreen, 1.0));
        private static readonly Pen _JumpPen = Freeze(new Pen(Brushes.Gray, 0.5) { DashStyle = DashStyles.Dash });
        private static readonly Pen _OutlinePen = Freeze(new Pen(Brushes.SteelBlue, 1.0));
        private static readonly Pen _WirePen = Freeze(new Pen(Brushes.DimGray, 0.5));
        private List<LaserPreviewWindow.LaserPointDto> _Points = new();
        private int _DrawLimit;

        public bool IsRotaryMode { get; set; }
        public double CylinderRadius { get; set; }
        public double CylinderLength { get; set; }
        public bool CylinderAxisIsX { get; set; } = true;
        public List<double[]> ShapeWireframe { get; set; }
        /// <summary>The cylinder's centre along its axis.</summary>
        public double AxisCenter { get; set; }
        public double CurrentTimeMs { get; set; }

        /// <summary>Points [0, DrawLimit) are drawn; setting it redraws.</summary>
        public int DrawLimit
        {
            get => _DrawLimit;
            set
            {
                _DrawLimit = Math.Clamp(value, 0, _Points.Count);
                InvalidateVisual();
            }
        }

        /// <summary>Shows a new path, all of it drawn.</summary>
        public void SetData(List<LaserPreviewWindow.LaserPointDto> points)
        {
            _Points = points ?? new List<LaserPreviewWindow.LaserPointDto>();
            _DrawLimit = _Points.Count;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var size = new Size(ActualWidth, ActualHeight);
            if (size.Width <= 0 || size.Height <= 0) return;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(size));

            var bounds = Rect.Empty;
            foreach (var p in _Points) bounds.Union(new Point(p.X, p.Y));
            Rect cylinder = Rect.Empty;
            if (IsRotaryMode && CylinderRadius > 0 && CylinderLength > 0)
            {
                cylinder = CylinderAxisIsX
                    ? new Rect(AxisCenter - CylinderLength / 2, -CylinderRadius, CylinderLength, 2 * CylinderRadius)
                    : new Rect(-CylinderRadius, AxisCenter - CylinderLength / 2, 2 * CylinderRadius, CylinderLength);
                bounds.Union(cylinder);
            }
            if (IsRotaryMode && ShapeWireframe != null)
                foreach (var s in ShapeWireframe)
                    if (s is { Length: >= 6 })
                    {
                        bounds.Union(new Point(s[0], s[1]));
                        bounds.Union(new Point(s[3], s[4]));
                    }
            if (bounds.IsEmpty) return;

            // Uniform scale with a 20 px margin; a single point or a straight line still gets a scale.
            const double margin = 20;
            double w = Math.Max(bounds.Width, 1e-6), h = Math.Max(bounds.Height, 1e-6);
            double scale = Math.Min((size.Width - 2 * margin) / w, (size.Height - 2 * margin) / h);
            if (!(scale > 0)) return;
            double ox = (size.Width - w * scale) / 2 - bounds.X * scale;
            double oy = (size.Height + h * scale) / 2 + bounds.Y * scale;
            Point Map(double x, double y) => new(ox + x * scale, oy - y * scale);

            if (!cylinder.IsEmpty)
                dc.DrawRectangle(null, _OutlinePen, new Rect(Map(cylinder.Left, cylinder.Top), Map(cylinder.Right, cylinder.Bottom)));
            if (IsRotaryMode && ShapeWireframe != null)
                foreach (var s in ShapeWireframe)
                    if (s is { Length: >= 6 })
                        dc.DrawLine(_WirePen, Map(s[0], s[1]), Map(s[3], s[4]));

            for (int i = 1; i < _DrawLimit; i++)
            {
                var from = _Points[i - 1];
                var to = _Points[i];
                bool mark = string.Equals(to.Type, "MARK", StringComparison.OrdinalIgnoreCase);
                dc.DrawLine(mark ? _MarkPen : _JumpPen, Map(from.X, from.Y), Map(to.X, to.Y));
            }
            if (_DrawLimit > 0)
            {
                var head = _Points[_DrawLimit - 1];
                dc.DrawEllipse(Brushes.OrangeRed, null, Map(head.X, head.Y), 3, 3);
            }
        }

        private static Pen Freeze(Pen pen)
        {
            pen.Freeze();
            return pen;
        }
    }
}
