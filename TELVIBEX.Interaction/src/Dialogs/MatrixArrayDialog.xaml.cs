/*
 * Collects the settings for a rectangular array of copies (column and row counts, spacings, copy
 * order and single or back-and-forth direction) and hands them to the caller. The constructors
 * preload the text boxes and mode flags, either from explicit values or from an existing
 * MatrixArrayShape. The spin buttons step the box values, and two toggle buttons flip the copy
 * order and the direction mode, each redrawing its own icon. TryApplyChanges validates the boxes,
 * stores the results in the public properties, then runs the optional ApplyChanges callback. OK
 * closes the dialog only if that whole chain succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    /// <summary>Dialog for matrix array parameters.</summary>
    public partial class MatrixArrayDialog : Window
    {
        /// <summary>
        /// Property initializers such as XCount = 2 run before this body even though they are
        /// declared further down. The icon buttons are drawn on Loaded instead of here, because the
        /// chained constructors set CopyOrder and IsSingleDirection only after this body returns.
        /// </summary>
        public MatrixArrayDialog()
        {
            InitializeComponent();
            RefreshSpacingHint();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Starts at the enum's default value unless a constructor passes one in;
        /// BtnDirection_Click flips it between the two orders.
        /// </summary>
        public MatrixCopyOrder CopyOrder { get; private set; }
        public bool IsSingleDirection { get; private set; }
        public bool BidirectionalOrder => !IsSingleDirection;
        /// <summary>
        /// Set only from an existing shape; it picks which spacing pair that constructor loads and
        /// which hint text is shown.
        /// </summary>
        public bool UseShapeSpacing { get; private set; }
        public bool ProtectSerialText { get; private set; }

        /// <summary>
        /// Counts are raised to at least 1 before display, so 0 or −3 shows as 1. Only the text
        /// boxes are filled here; XCount, YCount and the spacing properties keep their defaults
        /// until TryApplyChanges succeeds.
        /// </summary>
        public MatrixArrayDialog(int xCount, int yCount, double xSpacing, double ySpacing,
            MatrixCopyOrder order, bool bidirectionalOrder = true) : this()
        {
            ArrayDialogInput.LoadExisting(TbXCount, Math.Max(1, xCount));
            ArrayDialogInput.LoadExisting(TbYCount, Math.Max(1, yCount));
            ArrayDialogInput.LoadExisting(TbXSpacing, xSpacing);
            ArrayDialogInput.LoadExisting(TbYSpacing, ySpacing);
            CopyOrder = order;
            IsSingleDirection = !bidirectionalOrder;
        }

        /// <summary>
        /// When the shape uses shape spacing, the spacings the user typed (the Input values) are
        /// reloaded instead of the computed spacings.
        /// </summary>
        public MatrixArrayDialog(MatrixArrayShape existing) : this(
            existing.Columns,
            existing.Rows,
            existing.UseShapeSpacing ? existing.ColumnSpacingInput : existing.ColumnSpacing,
            existing.UseShapeSpacing ? existing.RowSpacingInput : existing.RowSpacing,
            existing.CopyOrder,
            existing.BidirectionalOrder)
        {
            UseShapeSpacing = existing.UseShapeSpacing;
            ProtectSerialText = existing.ProtectSerialText;
            // Runs again because the chained parameterless constructor drew the hint while
            // UseShapeSpacing was still false.
            RefreshSpacingHint();
        }

        public int XCount { get; private set; } = 2;
        public double XSpacing { get; private set; } = 10.0;
        public int YCount { get; private set; } = 1;
        public double YSpacing { get; private set; } = 10.0;
        public Func<MatrixArrayDialog, bool>? ApplyChanges { get; set; }

        private void RefreshSpacingHint()
        {
            SpacingModeHint.Text = Tr.T(UseShapeSpacing ? "ArrayObj_ByShapeSpacing" : "ArrayObj_ByOffsetDistance");
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SetSpinButtonArrow(BtnXCountUp, true);
            SetSpinButtonArrow(BtnXCountDown, false);
            SetSpinButtonArrow(BtnYCountUp, true);
            SetSpinButtonArrow(BtnYCountDown, false);
            SetSpinButtonArrow(BtnXSpacingUp, true);
            SetSpinButtonArrow(BtnXSpacingDown, false);
            SetSpinButtonArrow(BtnYSpacingUp, true);
            SetSpinButtonArrow(BtnYSpacingDown, false);
            UpdateDirectionButton();
            UpdateSingleDoubleButton();
        }

        /// <summary>
        /// Draws a filled triangle in an 8×5 box: up arrows have their base at y = 5 and apex at
        /// (4, 0), down arrows the reverse. Freezing makes the geometry read-only.
        /// </summary>
        private void SetSpinButtonArrow(RepeatButton button, bool isUp)
        {
            var path = new Path
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Fill = Brushes.Black,
                Width = 8,
                Height = 5,
                Stretch = Stretch.Fill
            };

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                if (isUp)
                {
                    ctx.BeginFigure(new Point(0, 5), isFilled: true, isClosed: true);
                    ctx.LineTo(new Point(4, 0), true, false);
                    ctx.LineTo(new Point(8, 5), true, false);
                }
                else
                {
                    ctx.BeginFigure(new Point(0, 0), isFilled: true, isClosed: true);
                    ctx.LineTo(new Point(4, 5), true, false);
                    ctx.LineTo(new Point(8, 0), true, false);
                }
            }
            geo.Freeze();
            path.Data = geo;
            button.Content = path;
        }

        /// <summary>
        /// Count boxes step by whole units, spacing boxes by 0.5.
        /// </summary>
        private void BtnXCountUp_Click(object sender, RoutedEventArgs e) => StepValue(TbXCount, 1);
        private void BtnXCountDown_Click(object sender, RoutedEventArgs e) => StepValue(TbXCount, -1);
        private void BtnYCountUp_Click(object sender, RoutedEventArgs e) => StepValue(TbYCount, 1);
        private void BtnYCountDown_Click(object sender, RoutedEventArgs e) => StepValue(TbYCount, -1);
        private void BtnXSpacingUp_Click(object sender, RoutedEventArgs e) => StepValue(TbXSpacing, 0.5);
        private void BtnXSpacingDown_Click(object sender, RoutedEventArgs e) => StepValue(TbXSpacing, -0.5);
        private void BtnYSpacingUp_Click(object sender, RoutedEventArgs e) => StepValue(TbYSpacing, 0.5);
        private void BtnYSpacingDown_Click(object sender, RoutedEventArgs e) => StepValue(TbYSpacing, -0.5);

        /// <summary>
        /// The dialog stays open whenever validation or the callback rejects the input, so the user
        /// can correct it.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryApplyChanges())
                return;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Public so the same validation and callback path can run without closing the dialog.
        /// Returns false and sets InputError on the first failure; on success every value property
        /// holds the new numbers.
        /// </summary>
        public bool TryApplyChanges()
        {
            InputError.Text = "";
            // The last argument is true for the two count boxes and false for the spacings.
            // Because of short-circuiting, the boxes after the first failed read are not read at
            // all.
            if (!ArrayDialogInput.TryRead(TbXCount, out double nx, true) ||
                !ArrayDialogInput.TryRead(TbYCount, out double ny, true) ||
                !ArrayDialogInput.TryRead(TbXSpacing, out double xs, false) ||
                !ArrayDialogInput.TryRead(TbYSpacing, out double ys, false))
            {
                InputError.Text = Tr.T("MatrixArr_InputError");
                return false;
            }

            // Caps the total copy count: 100 × 100 = 10000 passes, but 101 × 100 = 10100 is
            // rejected and both count boxes are marked as failed.
            if (nx * ny > 10000)
            {
                ArrayDialogInput.Fail(TbXCount);
                ArrayDialogInput.Fail(TbYCount);
                InputError.Text = "X × Y ≤ " + 10000.ToString();
                return false;
            }

            // The properties are assigned before the callback so it can read the new values from
            // the dialog. If the callback then rejects them, they keep the new values anyway.
            XCount = (int)nx;
            YCount = (int)ny;
            XSpacing = xs;
            YSpacing = ys;
            // A missing callback gives null, which is not equal to false, so the input counts as
            // accepted.
            if (ApplyChanges?.Invoke(this) == false)
            {
                InputError.Text = Tr.T("ModelCmd_ArrayCannotCreate");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Chooses whole-number stepping by the box's Name. A null box or one with any other name
        /// is stepped as a decimal value.
        /// </summary>
        private static void StepValue(ValueEditBox box, double delta) =>
            ArrayDialogInput.Step(box, delta, box?.Name is "TbXCount" or "TbYCount");
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns without change if the button does not exist yet. The checked state is cleared
        /// after each click, so the icon alone shows the current order.
        /// </summary>
        private void UpdateDirectionButton()
        {
            if (BtnDirection == null)
                return;
            BtnDirection.Content = CopyOrder == MatrixCopyOrder.RowsAsFirst ? CreateRowMajorIcon() : CreateColumnMajorIcon();
            System.Windows.Automation.AutomationProperties.SetName(BtnDirection, CopyOrder.ToString());
            BtnDirection.IsChecked = false;
        }

        /// <summary>
        /// Six 1-wide vertical bars at x = 4, 7, …, 19 stand over a right-pointing blue arrow. The
        /// 27×28 canvas is scaled uniformly into the 29×24 box.
        /// </summary>
        private static System.Windows.Controls.Viewbox CreateRowMajorIcon()
        {
            var canvas = new System.Windows.Controls.Canvas { Width = 27, Height = 28 };

            for (int i = 0; i < 6; i++)
            {
                var rect = new System.Windows.Shapes.Rectangle { Width = 1, Height = 15, Fill = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)) };
                System.Windows.Controls.Canvas.SetLeft(rect, 4 + i * 3);
                System.Windows.Controls.Canvas.SetTop(rect, 2);
                canvas.Children.Add(rect);
            }

            canvas.Children.Add(new Path
            {
                Fill = Brushes.Blue,
                Data = Geometry.Parse("M2 22H18V20L24 23L18 26V24H2Z")
            });

            return new System.Windows.Controls.Viewbox { Width = 29, Height = 24, Stretch = System.Windows.Media.Stretch.Uniform, Child = canvas };
        }

        /// <summary>
        /// A blue upward arrow at the left sits beside six horizontal bars at y = 4, 7, …, 19,
        /// mirroring the row-major icon.
        /// </summary>
        private static System.Windows.Controls.Viewbox CreateColumnMajorIcon()
        {
            var canvas = new System.Windows.Controls.Canvas { Width = 24, Height = 24 };

            canvas.Children.Add(new Path
            {
                Fill = Brushes.Blue,
                Data = Geometry.Parse("M5 20L5 7L3 7L6 3L9 7L7 7L7 20Z")
            });

            for (int i = 0; i < 6; i++)
            {
                var rect = new System.Windows.Shapes.Rectangle { Width = 10, Height = 1, Fill = Brushes.Black };
                System.Windows.Controls.Canvas.SetLeft(rect, 10);
                System.Windows.Controls.Canvas.SetTop(rect, 4 + i * 3);
                canvas.Children.Add(rect);
            }

            return new System.Windows.Controls.Viewbox { Width = 28, Height = 24, Stretch = System.Windows.Media.Stretch.Uniform, Child = canvas };
        }
        /// <summary>
        /// Any order other than RowsAsFirst becomes RowsAsFirst, so repeated clicks alternate
        /// between the two orders.
        /// </summary>
        private void BtnDirection_Click(object sender, RoutedEventArgs e)
        {
            CopyOrder = CopyOrder == MatrixCopyOrder.RowsAsFirst
                ? MatrixCopyOrder.ColumnsAsFirst
                : MatrixCopyOrder.RowsAsFirst;
            UpdateDirectionButton();
        }

        /// <summary>
        /// Same pattern as UpdateDirectionButton. The accessible name uses fixed strings here
        /// rather than an enum name.
        /// </summary>
        private void UpdateSingleDoubleButton()
        {
            if (BtnSingleDouble == null)
            {
                return;
            }

            BtnSingleDouble.Content = IsSingleDirection
                ? CreateSingleDirectionArrayIcon()
                : CreateDoubleDirectionArrayIcon();
            System.Windows.Automation.AutomationProperties.SetName(BtnSingleDouble, IsSingleDirection ? "SingleDirection" : "Bidirectional");
            BtnSingleDouble.IsChecked = false;
        }

        /// <summary>
        /// Four rows of lines, each with a blue arrow starting at x = 6 and pointing right, so
        /// every row runs the same way.
        /// </summary>
        private static System.Windows.Controls.Viewbox CreateSingleDirectionArrayIcon()
        {
            var canvas = new System.Windows.Controls.Canvas { Width = 30, Height = 31, Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0)), SnapsToDevicePixels = true };

            foreach (double y in new[] { 4.0, 10.0, 16.0, 22.0 })
            {
                canvas.Children.Add(new System.Windows.Shapes.Rectangle { Width = 20, Height = 1.2, Fill = Brushes.Black, SnapsToDevicePixels = true });
                System.Windows.Controls.Canvas.SetLeft(canvas.Children[^1], 6);
                System.Windows.Controls.Canvas.SetTop(canvas.Children[^1], y);
            }

            var fill = new SolidColorBrush(Color.FromRgb(0x25, 0x33, 0xA8));
            AddFilledPath(canvas, "M6 7.1 H10.8 V5.8 H12.2 V7.1 H13.1 L15 8.1 L13.1 9.1 H12.2 V10.4 H10.8 V9.1 H6 Z", fill);
            AddFilledPath(canvas, "M6 13.1 H10.8 V11.8 H12.2 V13.1 H13.1 L15 14.1 L13.1 15.1 H12.2 V16.4 H10.8 V15.1 H6 Z", fill);
            AddFilledPath(canvas, "M6 19.1 H10.8 V17.8 H12.2 V19.1 H13.1 L15 20.1 L13.1 21.1 H12.2 V22.4 H10.8 V21.1 H6 Z", fill);
            AddFilledPath(canvas, "M6 25.1 H10.8 V23.8 H12.2 V25.1 H13.1 L15 26.1 L13.1 27.1 H12.2 V28.4 H10.8 V27.1 H6 Z", fill);

            return WrapArrayModeIcon(canvas);
        }

        /// <summary>
        /// The arrows alternate: the first and third rows point left (tip at x = 15 from x = 24),
        /// the second and fourth point right, so each row runs the opposite way from the row
        /// before.
        /// </summary>
        private static System.Windows.Controls.Viewbox CreateDoubleDirectionArrayIcon()
        {
            var canvas = new System.Windows.Controls.Canvas { Width = 31, Height = 29, Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0)), SnapsToDevicePixels = true };

            foreach (double y in new[] { 3.0, 9.0, 15.0, 21.0 })
            {
                canvas.Children.Add(new System.Windows.Shapes.Rectangle { Width = 20, Height = 1.1, Fill = Brushes.Black, SnapsToDevicePixels = true });
                System.Windows.Controls.Canvas.SetLeft(canvas.Children[^1], 5);
                System.Windows.Controls.Canvas.SetTop(canvas.Children[^1], y);
            }

            var fill = new SolidColorBrush(Color.FromRgb(0x25, 0x33, 0xA8));
            AddFilledPath(canvas, "M24 5.4 H19.2 V4.1 H17.8 V5.4 H16.9 L15 6.5 L16.9 7.6 H17.8 V8.9 H19.2 V7.6 H24 Z", fill);
            AddFilledPath(canvas, "M5 11.4 H9.8 V10.1 H11.2 V11.4 H12.1 L14 12.5 L12.1 13.6 H11.2 V14.9 H9.8 V13.6 H5 Z", fill);
            AddFilledPath(canvas, "M24 17.4 H19.2 V16.1 H17.8 V17.4 H16.9 L15 18.5 L16.9 19.6 H17.8 V20.9 H19.2 V19.6 H24 Z", fill);
            AddFilledPath(canvas, "M5 23.4 H9.8 V22.1 H11.2 V23.4 H12.1 L14 24.5 L12.1 25.6 H11.2 V26.9 H9.8 V25.6 H5 Z", fill);

            return WrapArrayModeIcon(canvas);
        }

        /// <summary>
        /// Both direction-mode icons share this 26×24 uniform-scaling box, so they fit the button
        /// the same way despite their slightly different canvas sizes.
        /// </summary>
        private static System.Windows.Controls.Viewbox WrapArrayModeIcon(System.Windows.Controls.Canvas canvas) =>
            new()
            {
                Width = 26,
                Height = 24,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Child = canvas
            };

        private static void AddFilledPath(System.Windows.Controls.Canvas canvas, string data, Brush brush) =>
            canvas.Children.Add(new Path { Data = Geometry.Parse(data), Fill = brush, SnapsToDevicePixels = true });

        /// <summary>
        /// BidirectionalOrder is derived from this flag, so it flips with it.
        /// </summary>
        private void BtnSingleDouble_Click(object sender, RoutedEventArgs e)
        {
            IsSingleDirection = !IsSingleDirection;
            UpdateSingleDoubleButton();
        }
    }
}
