/*
 * A WPF dialog that edits an image-generated shape's scan settings and its 256-entry gray-to-power
 * table by means of a curve of draggable control points. The constructor snapshots every original
 * value, builds the node list from the shape's saved nodes (or from the two table ends) and fills
 * one grid row per gray level before copying values into the controls. Canvas mouse handlers add,
 * drag and remove nodes, and each change calls _RedrawAll. _RedrawAll rebuilds the polyline from
 * _SamplePower, recreates the node ellipses and pushes the sampled values into Rows. OK writes the
 * controls, the resampled table and the node arrays back to the shape, while Cancel writes the
 * snapshot back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TELVIBEX.Core.Shapes;
using Ellipse = System.Windows.Shapes.Ellipse;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    public partial class ImageScanDialog : Window
    {
        /// <summary>
        /// The shape is edited in place: OK and Cancel both assign its properties directly.
        /// </summary>
        private readonly ImageGeneratedShape _Shape;
        /// <summary>
        /// The _Orig fields hold the values read in the constructor, which OnCancel_Click writes
        /// back unchanged.
        /// </summary>
        private readonly bool _OrigDither;
        private readonly bool _OrigYDir;
        private readonly int _OrigRowInc;
        private readonly bool _OrigSkipLow;
        private readonly int _OrigLowGray;
        private readonly bool _OrigDotInter;
        private readonly bool _OrigOpt;
        private readonly double _OrigAccel;
        private readonly double _OrigDecel;
        private readonly double _OrigOverall;
        private readonly double _OrigBidir;
        /// <summary>
        /// A private 256-byte copy of the starting table, so the snapshot does not share the array
        /// held by the shape.
        /// </summary>
        private readonly byte[] _OrigTable;
        /// <summary>
        /// The node snapshots are empty arrays when the shape had no saved nodes, and
        /// OnCancel_Click maps empty back to null.
        /// </summary>
        private readonly byte[] _OrigNodeGrays;
        private readonly byte[] _OrigNodePowers;

        /// <summary>
        /// Kept ordered by Gray with endpoints at 0 and 255, since _SamplePower's segment search
        /// and the drag clamping both rely on neighbours by index.
        /// </summary>
        private readonly List<ControlPoint> _Nodes = new();
        private ControlPoint? _DragNode;
        private bool _IsDragging;
        /// <summary>
        /// Radii are in canvas pixels: NodeRadius is drawn, HitRadius grabs a node, and LineRadius
        /// is the vertical tolerance for clicking the curve to insert one.
        /// </summary>
        private const double NodeRadius = 5.0;
        private const double HitRadius = 8.0;
        private const double LineRadius = 6.0;

        /// <summary>
        /// Rows[i] corresponds to gray i, which _RedrawAll relies on when it writes samples by
        /// index.
        /// </summary>
        public ObservableCollection<GrayPowerRow> Rows { get; } = new();

        public ImageScanDialog(ImageGeneratedShape shape)
        {
            _Shape = shape ?? throw new ArgumentNullException(nameof(shape));

            _OrigDither = shape.UseDithering;
            _OrigYDir = shape.YDirectionScan;
            _OrigRowInc = shape.RowIncrement;
            _OrigSkipLow = shape.SkipLowGray;
            _OrigLowGray = shape.LowGrayThreshold;
            _OrigDotInter = shape.DotInterleaved;
            _OrigOpt = shape.OptimizeMode;
            _OrigAccel = shape.AccelDistance;
            _OrigDecel = shape.DecelDistance;
            _OrigOverall = shape.OverallOffset;
            _OrigBidir = shape.BidirectionalOffset;

            byte[] table = shape.GrayscalePowerTable;
            // A missing table or one of any length other than 256 is replaced by the default,
            // because later code indexes 0..255 directly.
            if (table == null || table.Length != 256)
                table = ImageGeneratedShape.CreateDefaultGrayscalePowerTable();
            _OrigTable = (byte[])table.Clone();

            _OrigNodeGrays = (byte[])(shape.GrayscalePowerNodeGrays ?? Array.Empty<byte>()).Clone();
            _OrigNodePowers = (byte[])(shape.GrayscalePowerNodePowers ?? Array.Empty<byte>()).Clone();

            byte[]? savedGrays = shape.GrayscalePowerNodeGrays;
            byte[]? savedPows = shape.GrayscalePowerNodePowers;
            // Saved nodes are used only when both arrays exist, have equal length and hold at
            // least two entries.
            if (savedGrays != null && savedPows != null && savedGrays.Length == savedPows.Length && savedGrays.Length >= 2)
            {
                for (int i = 0; i < savedGrays.Length; i++)
                    _Nodes.Add(new ControlPoint(savedGrays[i], savedPows[i]));

                _Nodes.Sort((a, b) => a.Gray.CompareTo(b.Gray));
                // Missing endpoints are added with the table's power at that gray, e.g. saved
                // grays {40, 200} become {0, 40, 200, 255}.
                if (_Nodes[0].Gray != 0)
                    _Nodes.Insert(0, new ControlPoint(0, table[0]));
                if (_Nodes[^1].Gray != 255)
                    _Nodes.Add(new ControlPoint(255, table[255]));
            }
            else
            {
                // Without usable saved nodes the curve is a straight line between table[0] and
                // table[255], and the first redraw overwrites the rows with samples of that line.
                _Nodes.Add(new ControlPoint(0, table[0]));
                _Nodes.Add(new ControlPoint(255, table[255]));
            }

            for (int i = 0; i < 256; i++)
                Rows.Add(new GrayPowerRow(i, table[i]));

            // The named controls exist only after InitializeComponent, so it must run before they
            // are filled.
            InitializeComponent();

            ChkDither.IsChecked = _OrigDither;
            ChkYDir.IsChecked = _OrigYDir;
            // The row-increment box starts checked only for increments above 1, matching OK, which
            // writes 1 when it is unchecked.
            ChkRowInc.IsChecked = _OrigRowInc > 1;
            TxtRowInc.Text = _OrigRowInc.ToString(CultureInfo.InvariantCulture);
            ChkSkipLow.IsChecked = _OrigSkipLow;
            TxtLowGray.Text = _OrigLowGray.ToString(CultureInfo.InvariantCulture);
            ChkDotInterleaved.IsChecked = _OrigDotInter;
            ChkOptimize.IsChecked = _OrigOpt;
            // Values are written with up to three decimals in invariant culture so _ParseDouble
            // reads them back the same way.
            TxtAccel.Text = _OrigAccel.ToString("0.###", CultureInfo.InvariantCulture);
            TxtDecel.Text = _OrigDecel.ToString("0.###", CultureInfo.InvariantCulture);
            TxtOverall.Text = _OrigOverall.ToString("0.###", CultureInfo.InvariantCulture);
            TxtBidir.Text = _OrigBidir.ToString("0.###", CultureInfo.InvariantCulture);

            GridGrayPower.ItemsSource = Rows;

            // Drawing waits for Loaded because ActualWidth and ActualHeight are zero before
            // layout, and _RedrawAll returns early on a zero size.
            Loaded += (_, _) => _RedrawAll();
        }

        /// <summary>
        /// A press near a node grabs it; otherwise a press within LineRadius of the curve inserts a
        /// node there, and any other press is swallowed.
        /// </summary>
        private void CurveCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(CurveCanvas);

            ControlPoint? hit = _HitNode(pos);
            if (hit != null)
            {
                _DragNode = hit;
                _IsDragging = true;
                CurveCanvas.CaptureMouse();
                _ShowHoverLabel(pos, _DragNode.Gray, _DragNode.Power);
                e.Handled = true;
                return;
            }

            double cw = CurveCanvas.ActualWidth;
            double ch = CurveCanvas.ActualHeight;
            // Guards the division below on a canvas that has not been laid out.
            if (cw <= 1 || ch <= 1)
            {
                e.Handled = true;
                return;
            }

            // X maps linearly to gray, e.g. on a 510-pixel canvas X=100 gives round(100/510*255) =
            // 50.
            int g = (int)Math.Round(pos.X / cw * 255.0);
            if (g < 0) g = 0;
            if (g > 255) g = 255;

            byte powAtG = _SampleAt(g);
            // Power 0 sits at the bottom and 100 at the top, so y is measured from the top as (1 -
            // power/100) * height.
            double yAtCurve = (1.0 - powAtG / 100.0) * ch;

            if (Math.Abs(pos.Y - yAtCurve) > LineRadius)
            {
                e.Handled = true;
                return;
            }

            // Clamping to 1..254 keeps 0 and 255 reserved for the two endpoint nodes.
            byte newG = (byte)g;
            if (newG <= 0) newG = 1;
            if (newG >= 255) newG = 254;
            byte newP = powAtG;

            // A click at a gray that already has a node drags that node instead of adding a
            // duplicate.
            ControlPoint? existing = _Nodes.Find(n => n.Gray == newG);
            if (existing != null)
            {
                _DragNode = existing;
            }
            else
            {
                ControlPoint newNode = new(newG, newP);
                _Nodes.Add(newNode);
                // Re-sorting after the append restores the Gray order that sampling and dragging
                // depend on.
                _Nodes.Sort((a, b) => a.Gray.CompareTo(b.Gray));
                _DragNode = newNode;
            }

            _IsDragging = true;
            CurveCanvas.CaptureMouse();
            _RedrawAll();
            _ShowHoverLabel(pos, _DragNode.Gray, _DragNode.Power);
            e.Handled = true;
        }

        private void CurveCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_IsDragging || _DragNode == null) return;

            Point pos = e.GetPosition(CurveCanvas);
            var (newG, newP) = _CanvasToGrayPower(pos);

            // Endpoints move only vertically; inner nodes may not pass their neighbours, e.g.
            // between nodes at 40 and 90 the gray stays within 41..89.
            if (_DragNode.Gray == 0 || _DragNode.Gray == 255)
            {
                _DragNode.Power = newP;
            }
            else
            {
                int idx = _Nodes.IndexOf(_DragNode);
                int minG = idx > 0 ? _Nodes[idx - 1].Gray : 0;
                int maxG = idx < _Nodes.Count - 1 ? _Nodes[idx + 1].Gray : 255;

                if (newG <= minG) newG = (byte)(minG + 1);
                if (newG >= maxG) newG = (byte)(maxG - 1);

                _DragNode.Gray = newG;
                _DragNode.Power = newP;
            }

            _RedrawAll();
            _ShowHoverLabel(pos, _DragNode.Gray, _DragNode.Power);
        }

        /// <summary>
        /// Ends any drag and releases the capture taken on mouse down, even when no drag was
        /// active.
        /// </summary>
        private void CurveCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _IsDragging = false;
            _DragNode = null;
            CurveCanvas.ReleaseMouseCapture();
            _HideHoverLabel();
        }

        /// <summary>
        /// The label sits 12 px right of and 22 px above the cursor, flips to the left when it
        /// would pass the canvas's right edge, and flips below when it would go above the top.
        /// </summary>
        private void _ShowHoverLabel(Point mouse, int gray, int power)
        {
            if (HoverLabel == null) return;

            HoverText.Text = string.Format(Tr.T("ImgScanDlg_HoverGrayPower"), gray, power);
            HoverLabel.Visibility = Visibility.Visible;

            double lx = mouse.X + 12;
            double ly = mouse.Y - 22;

            // Measuring with unbounded size yields DesiredSize before the label has been through a
            // layout pass.
            HoverLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double lw = HoverLabel.DesiredSize.Width;
            double lh = HoverLabel.DesiredSize.Height;

            double cw = CurveCanvas.ActualWidth;
            if (lx + lw > cw)
                lx = mouse.X - lw - 8;
            if (ly < 0)
                ly = mouse.Y + 16;

            Canvas.SetLeft(HoverLabel, lx);
            Canvas.SetTop(HoverLabel, ly);
        }

        private void _HideHoverLabel()
        {
            if (HoverLabel != null)
                HoverLabel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only inner nodes are removable, so the curve always keeps its two ends; the handler is
        /// attached to each ellipse's preview event.
        /// </summary>
        private void Node_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is Ellipse ell && ell.Tag is ControlPoint node)
            {
                if (node.Gray == 0 || node.Gray == 255) return;
                _Nodes.Remove(node);
                _RedrawAll();
                e.Handled = true;
            }
        }

        private void CurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _RedrawAll();
        }

        /// <summary>
        /// Only Ellipse children are removed, so the polyline and hover label stay on the canvas
        /// while every node marker is recreated with its handler.
        /// </summary>
        private void _RedrawAll()
        {
            if (CurveCanvas == null) return;

            double cw = CurveCanvas.ActualWidth;
            double ch = CurveCanvas.ActualHeight;
            if (cw <= 0 || ch <= 0) return;

            // Iterating backwards keeps RemoveAt from shifting children that have not yet been
            // checked.
            for (int i = CurveCanvas.Children.Count - 1; i >= 0; i--)
            {
                if (CurveCanvas.Children[i] is Ellipse)
                    CurveCanvas.Children.RemoveAt(i);
            }

            PointCollection pts = new(256);
            for (int g = 0; g < 256; g++)
            {
                double power = _SamplePower(g);
                double px = g / 255.0 * cw;
                double py = (1.0 - power / 100.0) * ch;
                pts.Add(new Point(px, py));
            }
            PowerCurve.Points = pts;

            foreach (ControlPoint node in _Nodes)
            {
                Point cp = _GrayPowerToCanvas(node.Gray, node.Power, cw, ch);

                Ellipse ell = new()
                {
                    Width = NodeRadius * 2,
                    Height = NodeRadius * 2,
                    Stroke = Brushes.White,
                    StrokeThickness = 1.5,
                    Fill = (node.Gray == 0 || node.Gray == 255) ? Brushes.Yellow : Brushes.Red,
                    Tag = node,
                    Cursor = Cursors.Hand,
                };
                ell.PreviewMouseRightButtonDown += Node_RightClick;
                Canvas.SetLeft(ell, cp.X - NodeRadius);
                Canvas.SetTop(ell, cp.Y - NodeRadius);
                CurveCanvas.Children.Add(ell);
            }

            // Writing every sample into Rows keeps the grid equal to what OK would save.
            for (int i = 0; i < 256; i++)
                Rows[i].SetPowerSilent(_SampleAt(i));

            GridGrayPower?.Items.Refresh();
        }

        /// <summary>
        /// Returns the node whose centre is closest to pos within HitRadius; with &lt;=, a later
        /// node wins an exact tie.
        /// </summary>
        private ControlPoint? _HitNode(Point pos)
        {
            double cw = CurveCanvas.ActualWidth;
            double ch = CurveCanvas.ActualHeight;

            ControlPoint? result = null;
            double bestDistSq = HitRadius * HitRadius;
            foreach (ControlPoint node in _Nodes)
            {
                Point cp = _GrayPowerToCanvas(node.Gray, node.Power, cw, ch);
                double dx = cp.X - pos.X;
                double dy = cp.Y - pos.Y;
                double d2 = dx * dx + dy * dy;
                if (d2 <= bestDistSq)
                {
                    bestDistSq = d2;
                    result = node;
                }
            }
            return result;
        }

        /// <summary>
        /// Grays outside the node range take the nearest end's power. The first and last segments
        /// are interpolated linearly, while inner segments use a Catmull-Rom spline through the two
        /// neighbouring nodes. Results are clamped to 0..100 because the spline can overshoot.
        /// Example: with only (0,10) and (255,90), g=128 gives t≈0.502 and power ≈ 50.2.
        /// </summary>
        private double _SamplePower(int g)
        {
            int n = _Nodes.Count;
            if (n == 0) return 0;
            if (n == 1) return _Nodes[0].Power;

            if (g <= _Nodes[0].Gray) return _Nodes[0].Power;
            if (g >= _Nodes[^1].Gray) return _Nodes[^1].Power;

            int segIdx = 0;
            for (int i = 0; i < n - 1; i++)
            {
                if (g >= _Nodes[i].Gray && g <= _Nodes[i + 1].Gray)
                {
                    segIdx = i;
                    break;
                }
            }

            ControlPoint p1 = _Nodes[segIdx];
            ControlPoint p2 = _Nodes[segIdx + 1];

            // Guards against two nodes with the same gray, which would otherwise divide by zero.
            if (p2.Gray == p1.Gray) return p1.Power;
            double t = (double)(g - p1.Gray) / (p2.Gray - p1.Gray);

            // The outer segments lack a neighbour on one side, so they cannot use the four-point
            // spline.
            bool isBoundary = segIdx == 0 || segIdx == n - 2;
            if (isBoundary)
            {
                double result = p1.Power + t * (p2.Power - p1.Power);
                if (result < 0) result = 0;
                if (result > 100) result = 100;
                return result;
            }

            int p0Power = _Nodes[segIdx - 1].Power;
            int p3Power = _Nodes[segIdx + 2].Power;
            double t2 = t * t;
            double t3 = t2 * t;
            // The uniform Catmull-Rom form with local t passes through p1 at t=0 and p2 at t=1, so
            // the curve meets every node.
            double val = 0.5 * (
                2.0 * p1.Power
                + (-p0Power + p2.Power) * t
                + (2.0 * p0Power - 5.0 * p1.Power + 4.0 * p2.Power - p3Power) * t2
                + (-p0Power + 3.0 * p1.Power - 3.0 * p2.Power + p3Power) * t3
            );
            if (val < 0) val = 0;
            if (val > 100) val = 100;
            return val;
        }

        /// <summary>
        /// Rounded to the nearest whole percent, as stored in the table and shown in the grid.
        /// </summary>
        private byte _SampleAt(int g)
        {
            return (byte)Math.Round(_SamplePower(g));
        }

        /// <summary>
        /// The inverse of _GrayPowerToCanvas, clamped to 0..255 and 0..100; sizes are floored at 1
        /// to keep the division defined.
        /// </summary>
        private (byte gray, byte power) _CanvasToGrayPower(Point pos)
        {
            double cw = CurveCanvas.ActualWidth;
            double ch = CurveCanvas.ActualHeight;
            if (cw <= 1) cw = 1;
            if (ch <= 1) ch = 1;

            double gray = pos.X / cw * 255.0;
            double power = (1.0 - pos.Y / ch) * 100.0;

            if (gray < 0) gray = 0;
            if (gray > 255) gray = 255;
            if (power < 0) power = 0;
            if (power > 100) power = 100;

            return ((byte)Math.Round(gray), (byte)Math.Round(power));
        }

        private Point _GrayPowerToCanvas(int gray, int power, double w, double h)
        {
            double px = gray / 255.0 * w;
            double py = (1.0 - power / 100.0) * h;
            return new Point(px, py);
        }

        /// <summary>
        /// Unparseable text falls back to the given defaults. The table is resampled from the
        /// curve, and the node arrays are saved so the same curve can be rebuilt when the dialog
        /// reopens. An exception shows a message and leaves the dialog open.
        /// </summary>
        private void OnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _Shape.UseDithering = ChkDither.IsChecked ?? false;
                _Shape.YDirectionScan = ChkYDir.IsChecked ?? false;
                _Shape.RowIncrement = (ChkRowInc.IsChecked ?? false) ? _ParseInt(TxtRowInc.Text, 1) : 1;
                _Shape.SkipLowGray = ChkSkipLow.IsChecked ?? false;
                _Shape.LowGrayThreshold = _ParseInt(TxtLowGray.Text, 1);
                _Shape.DotInterleaved = ChkDotInterleaved.IsChecked ?? false;
                _Shape.OptimizeMode = ChkOptimize.IsChecked ?? false;
                _Shape.AccelDistance = _ParseDouble(TxtAccel.Text, 0);
                _Shape.DecelDistance = _ParseDouble(TxtDecel.Text, 0);
                _Shape.OverallOffset = _ParseDouble(TxtOverall.Text, 0);
                _Shape.BidirectionalOffset = _ParseDouble(TxtBidir.Text, 0);

                byte[] powerTable = new byte[256];
                for (int g = 0; g < 256; g++)
                    powerTable[g] = _SampleAt(g);
                _Shape.GrayscalePowerTable = powerTable;

                int nodeCount = _Nodes.Count;
                byte[] nodeGrays = new byte[nodeCount];
                byte[] nodePows = new byte[nodeCount];
                for (int i = 0; i < nodeCount; i++)
                {
                    nodeGrays[i] = _Nodes[i].Gray;
                    nodePows[i] = _Nodes[i].Power;
                }
                _Shape.GrayscalePowerNodeGrays = nodeGrays;
                _Shape.GrayscalePowerNodePowers = nodePows;

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(OperatorErrorText.Format(ex, null), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Empty node snapshots are written back as null rather than as empty arrays.
        /// </summary>
        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            _Shape.UseDithering = _OrigDither;
            _Shape.YDirectionScan = _OrigYDir;
            _Shape.RowIncrement = _OrigRowInc;
            _Shape.SkipLowGray = _OrigSkipLow;
            _Shape.LowGrayThreshold = _OrigLowGray;
            _Shape.DotInterleaved = _OrigDotInter;
            _Shape.OptimizeMode = _OrigOpt;
            _Shape.AccelDistance = _OrigAccel;
            _Shape.DecelDistance = _OrigDecel;
            _Shape.OverallOffset = _OrigOverall;
            _Shape.BidirectionalOffset = _OrigBidir;
            _Shape.GrayscalePowerTable = _OrigTable;
            _Shape.GrayscalePowerNodeGrays = _OrigNodeGrays.Length > 0 ? _OrigNodeGrays : null;
            _Shape.GrayscalePowerNodePowers = _OrigNodePowers.Length > 0 ? _OrigNodePowers : null;

            DialogResult = false;
            Close();
        }

        private void GridGrayPower_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
        }

        /// <summary>
        /// Invariant culture is used, so "2,5" is rejected by NumberStyles.Float and yields the
        /// default.
        /// </summary>
        private static int _ParseInt(string s, int defVal)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defVal;
        }
        private static double _ParseDouble(string s, double defVal)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : defVal;
        }
    }

    /// <summary>
    /// A mutable node, so dragging changes the same instance that _Nodes holds and that the
    /// ellipse's Tag points to.
    /// </summary>
    internal sealed class ControlPoint
    {
        public byte Gray;
        public byte Power;
        public ControlPoint(byte gray, byte power)
        {
            Gray = gray;
            Power = power;
        }
    }

    /// <summary>
    /// A read-only grid row: Power changes only through SetPowerSilent, which does nothing when the
    /// value is unchanged. Otherwise it raises change notifications for both Power and PowerText.
    /// </summary>
    public sealed class GrayPowerRow : INotifyPropertyChanged
    {
        public int Gray { get; }
        private byte _Power;
        public byte Power => _Power;

        public void SetPowerSilent(byte v)
        {
            if (_Power == v) return;
            _Power = v;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Power)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PowerText)));
        }

        /// <summary>
        /// One decimal in invariant culture, e.g. 42 gives "42.0%".
        /// </summary>
        public string PowerText => Power.ToString("0.0", CultureInfo.InvariantCulture) + "%";

        public GrayPowerRow(int gray, byte power)
        {
            Gray = gray;
            _Power = power;
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
