/*
 * A WPF dialog collects the settings for a rectangular (matrix) or circular (ring) array of
 * copies, starting from defaults or from an existing MatrixArrayShape or RingArrayShape. The
 * constructors fill the input controls, and OnLoaded then sets panel visibility and the three
 * toggle-button icons to match. OK runs TryApplyChanges, which validates only the visible mode's
 * fields and copies them into the public properties. It then lets the optional ApplyChanges
 * callback veto the result, and the dialog closes with DialogResult true only if both steps
 * succeed. CopyOrder, IsSingleDirection and RingCounterClockwise are held in properties, flipped
 * by button clicks, and each flip redraws its icon from code-built vector shapes.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;

public partial class ArrayObjectDialog : Window
{
    /// <summary>
    /// Only BtnDirection_Click and the matrix constructor change this; TryApplyChanges never
    /// touches it, so callers read the toggled value directly.
    /// </summary>
    public MatrixCopyOrder CopyOrder { get; private set; } = MatrixCopyOrder.ColumnsAsFirst;
    /// <summary>
    /// Stored as the inverse of the shape's BidirectionalOrder flag; BidirectionalOrder below flips
    /// it back.
    /// </summary>
    public bool IsSingleDirection { get; private set; }
    public bool BidirectionalOrder => !IsSingleDirection;
    public bool ProtectSerialText { get; private set; }
    public bool RingEvenDistribution { get; private set; }
    public bool RingRotateObjects { get; private set; }
    /// <summary>
    /// Called at the end of TryApplyChanges, after every property has been written. Returning false
    /// keeps the dialog open with an error message, while null counts as accepted.
    /// </summary>
    public Func<ArrayObjectDialog, bool>? ApplyChanges { get; set; }

    /// <summary>
    /// These properties are written only by a successful read in TryApplyChanges, so until then
    /// they keep these defaults even when a constructor has loaded other values into the text
    /// boxes.
    /// </summary>
    public bool IsRectangularArray { get; private set; } = true;
    public int Columns { get; private set; } = 6;
    public int Rows { get; private set; } = 1;
    public double ColumnSpacing { get; private set; } = 1;
    public double RowSpacing { get; private set; } = 1;
    public bool UseShapeSpacing { get; private set; } = true;
    public int RingCount { get; private set; } = 2;
    public double RingRadius { get; private set; } = 10;
    public double RingStartAngle { get; private set; } = 90;
    public double RingAngleSpacing { get; private set; } = 30;
    public bool RingCounterClockwise { get; private set; } = true;

    public ArrayObjectDialog()
    {
        InitializeComponent();
        // Icons and panel visibility wait for Loaded; the constructors' IsChecked changes fire
        // ArrayType_Checked before the window is loaded, and that handler ignores them.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// A null shape leaves every control at its XAML defaults. Column and row counts are clamped to
    /// at least 1 before display.
    /// </summary>
    public ArrayObjectDialog(MatrixArrayShape matrixArray) : this()
    {
        if (matrixArray is not null)
        {
            RbRectangular.IsChecked = true;
            CopyOrder = matrixArray.CopyOrder;
            // The shape stores bidirectional order, so it is inverted here to fit
            // IsSingleDirection.
            IsSingleDirection = !matrixArray.BidirectionalOrder;
            CbProtectSerialText.IsChecked = matrixArray.ProtectSerialText;
            RbShapeSpacing.IsChecked = matrixArray.UseShapeSpacing;
            RbOffsetDistance.IsChecked = !matrixArray.UseShapeSpacing;
            ArrayDialogInput.LoadExisting(TbColumns, Math.Max(1, matrixArray.Columns));
            ArrayDialogInput.LoadExisting(TbRows, Math.Max(1, matrixArray.Rows));
            // In shape-spacing mode the box shows the raw input value; otherwise it shows the
            // stored absolute spacing.
            ArrayDialogInput.LoadExisting(TbColumnSpacing, matrixArray.UseShapeSpacing ? matrixArray.ColumnSpacingInput : matrixArray.ColumnSpacing);
            ArrayDialogInput.LoadExisting(TbRowSpacing, matrixArray.UseShapeSpacing ? matrixArray.RowSpacingInput : matrixArray.RowSpacing);
        }
    }

    /// <summary>
    /// Only ring controls are filled here, so CopyOrder and IsSingleDirection keep their defaults.
    /// RingCounterClockwise is set on the property because a toggle, not an input box, shows it.
    /// </summary>
    public ArrayObjectDialog(RingArrayShape ringArray) : this()
    {
        if (ringArray is not null)
        {
            RbCircular.IsChecked = true;
            ArrayDialogInput.LoadExisting(TbRingCount, Math.Max(1, ringArray.TotalCount));
            ArrayDialogInput.LoadExisting(TbRingRadius, ringArray.Radius);
            ArrayDialogInput.LoadExisting(TbRingStartAngle, ringArray.StartAngle);
            ArrayDialogInput.LoadExisting(TbRingAngleSpacing, ringArray.ObjectAngle);
            CbRingEvenDistribution.IsChecked = ringArray.EvenDistribution;
            CbRingRotateObjects.IsChecked = ringArray.RotateObjects;
            RingCounterClockwise = ringArray.CounterClockwise;
            CbProtectSerialText.IsChecked = ringArray.ProtectSerialText;
        }
    }

    /// <summary>
    /// Runs once, bringing the UI in line with whatever state the constructor set.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateArrayTypePanels();
        UpdateDirectionButton();
        UpdateSingleDoubleButton();
        UpdateRingDirectionButton();
    }

    private void ArrayType_Checked(object sender, RoutedEventArgs e)
    {
        // Skipped before load because OnLoaded applies the same visibility once all the controls
        // exist.
        if (!IsLoaded) return;
        UpdateArrayTypePanels();
    }

    private void UpdateArrayTypePanels()
    {
        // Any state other than true, including null, shows the circular panel.
        var rectangular = RbRectangular.IsChecked == true;
        RectangularPanel.Visibility = rectangular ? Visibility.Visible : Visibility.Collapsed;
        CircularPanel.Visibility = rectangular ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryApplyChanges())
            return;

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Clears the previous error and reads only the active mode's fields, so the other mode's
    /// properties keep their earlier values. The reads short-circuit, so the first bad field stops
    /// everything and no property is written. IsRectangularArray and ProtectSerialText are set
    /// before the callback runs, so it sees the new values, and they stay set even if it rejects
    /// them.
    /// </summary>
    public bool TryApplyChanges()
    {
        InputError.Text = "";
        bool rectangular = RbRectangular.IsChecked == true;

        if (rectangular)
        {
            // The third argument is true only for count fields.
            if (!TryReadInput(TbColumns, out var columns, true) || !TryReadInput(TbRows, out var rows, true) ||
                !TryReadInput(TbColumnSpacing, out var columnSpacing) || !TryReadInput(TbRowSpacing, out var rowSpacing))
                return false;
            // The product is formed from doubles, so large inputs cannot overflow int: 100 × 100 =
            // 10000 passes, while 101 × 100 = 10100 fails and both boxes are flagged.
            if (columns * rows > 10000)
            {
                ArrayDialogInput.Fail(TbColumns);
                ArrayDialogInput.Fail(TbRows);
                InputError.Text = "X × Y ≤ " + 10000;
                return false;
            }
            // The cast truncates toward zero any fraction still present in the value read.
            Columns = (int)columns;
            Rows = (int)rows;
            ColumnSpacing = columnSpacing;
            RowSpacing = rowSpacing;
            UseShapeSpacing = RbShapeSpacing.IsChecked == true;
        }
        else
        {
            if (!TryReadInput(TbRingCount, out var ringCount, true) || !TryReadInput(TbRingRadius, out var ringRadius) ||
                !TryReadInput(TbRingStartAngle, out var ringStartAngle))
                return false;

            // With even distribution on, the box is disabled and its Value is taken as-is without
            // validation; otherwise it must pass TryReadInput.
            double ringAngle = TbRingAngleSpacing.Value;
            if (CbRingEvenDistribution.IsChecked != true && !TryReadInput(TbRingAngleSpacing, out ringAngle))
                return false;

            RingCount = (int)ringCount;
            RingRadius = ringRadius;
            RingStartAngle = ringStartAngle;
            RingAngleSpacing = ringAngle;
            RingEvenDistribution = CbRingEvenDistribution.IsChecked == true;
            RingRotateObjects = CbRingRotateObjects.IsChecked == true;
        }

        IsRectangularArray = rectangular;
        ProtectSerialText = CbProtectSerialText.IsChecked == true;
        // A null callback yields null, which is not equal to false, so the changes are accepted.
        if (ApplyChanges?.Invoke(this) == false)
        {
            InputError.Text = Tr.T("ModelCmd_ArrayCannotCreate");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The null guard covers calls that arrive while InitializeComponent is still building the
    /// tree, before this field is assigned. The parent StackPanel is disabled too, so everything
    /// grouped with the box goes grey.
    /// </summary>
    private void RingEvenDistributionChanged(object sender, RoutedEventArgs e)
    {
        if (TbRingAngleSpacing is null) return;
        bool enabled = CbRingEvenDistribution.IsChecked != true;
        TbRingAngleSpacing.IsEnabled = enabled;
        if (TbRingAngleSpacing.Parent is StackPanel panel) panel.IsEnabled = enabled;
    }

    private static void StepValue(ValueEditBox? box, double delta)
    {
        // Count handling is chosen by element Name, so renaming one of these boxes in XAML
        // silently changes how it steps.
        ArrayDialogInput.Step(box, delta, box is { Name: "TbColumns" or "TbRows" or "TbRingCount" });
    }

    /// <summary>
    /// Counts and distances step by 1; the two angle fields step by 10.
    /// </summary>
    private void BtnColumnsDown_Click(object sender, RoutedEventArgs e) => StepValue(TbColumns, -1);
    private void BtnColumnsUp_Click(object sender, RoutedEventArgs e) => StepValue(TbColumns, 1);
    private void BtnRowsDown_Click(object sender, RoutedEventArgs e) => StepValue(TbRows, -1);
    private void BtnRowsUp_Click(object sender, RoutedEventArgs e) => StepValue(TbRows, 1);
    private void BtnColumnSpacingDown_Click(object sender, RoutedEventArgs e) => StepValue(TbColumnSpacing, -1);
    private void BtnColumnSpacingUp_Click(object sender, RoutedEventArgs e) => StepValue(TbColumnSpacing, 1);
    private void BtnRowSpacingDown_Click(object sender, RoutedEventArgs e) => StepValue(TbRowSpacing, -1);
    private void BtnRowSpacingUp_Click(object sender, RoutedEventArgs e) => StepValue(TbRowSpacing, 1);
    private void BtnRingCountDown_Click(object sender, RoutedEventArgs e) => StepValue(TbRingCount, -1);
    private void BtnRingCountUp_Click(object sender, RoutedEventArgs e) => StepValue(TbRingCount, 1);
    private void BtnRingRadiusDown_Click(object sender, RoutedEventArgs e) => StepValue(TbRingRadius, -1);
    private void BtnRingRadiusUp_Click(object sender, RoutedEventArgs e) => StepValue(TbRingRadius, 1);
    private void BtnRingStartAngleDown_Click(object sender, RoutedEventArgs e) => StepValue(TbRingStartAngle, -10);
    private void BtnRingStartAngleUp_Click(object sender, RoutedEventArgs e) => StepValue(TbRingStartAngle, 10);
    private void BtnRingAngleSpacingDown_Click(object sender, RoutedEventArgs e) => StepValue(TbRingAngleSpacing, -10);
    private void BtnRingAngleSpacingUp_Click(object sender, RoutedEventArgs e) => StepValue(TbRingAngleSpacing, 10);
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnDirection_Click(object sender, RoutedEventArgs e)
    {
        // Flips between the two orders; any other enum value becomes ColumnsAsFirst.
        CopyOrder = CopyOrder == MatrixCopyOrder.ColumnsAsFirst ? MatrixCopyOrder.RowsAsFirst : MatrixCopyOrder.ColumnsAsFirst;
        UpdateDirectionButton();
    }

    private void BtnSingleDouble_Click(object sender, RoutedEventArgs e)
    {
        IsSingleDirection = !IsSingleDirection;
        UpdateSingleDoubleButton();
    }

    private void BtnRingDirection_Click(object sender, RoutedEventArgs e)
    {
        RingCounterClockwise = !RingCounterClockwise;
        UpdateRingDirectionButton();
    }

    /// <summary>
    /// The null guard covers calls made before the named button exists.
    /// </summary>
    private void UpdateDirectionButton()
    {
        if (BtnDirection is null) return;

        // ColumnsAsFirst shows the icon with vertical bars and a rightward arrow, and RowsAsFirst
        // the one with horizontal bars and an upward arrow.
        BtnDirection.Content = CopyOrder == MatrixCopyOrder.ColumnsAsFirst
            ? CreateRowMajorIcon()
            : CreateColumnMajorIcon();
        // Screen readers get the enum name, since the button content is only a drawing.
        AutomationProperties.SetName(BtnDirection, CopyOrder.ToString());
        // IsChecked is cleared after each click so the button never looks latched; the actual
        // state lives in CopyOrder.
        BtnDirection.IsChecked = false;
    }

    private void UpdateSingleDoubleButton()
    {
        if (BtnSingleDouble is null) return;
        BtnSingleDouble.Content = IsSingleDirection
            ? CreateSingleDirectionArrayIcon()
            : CreateDoubleDirectionArrayIcon();
        // Fixed English names, not localized text, are used as the automation name.
        AutomationProperties.SetName(BtnSingleDouble, IsSingleDirection ? "SingleDirection" : "Bidirectional");
        BtnSingleDouble.IsChecked = false;
    }

    private void UpdateRingDirectionButton()
    {
        if (BtnRingDirection is null) return;
        BtnRingDirection.Content = CreateCircularArrayIcon(RingCounterClockwise);
        AutomationProperties.SetName(BtnRingDirection, RingCounterClockwise ? "CounterClockwise" : "Clockwise");
        BtnRingDirection.IsChecked = false;
    }

    /// <summary>
    /// Six 1-unit-wide vertical bars at x = 4, 7, … 19, with a right-pointing arrow under them.
    /// </summary>
    private static Viewbox CreateRowMajorIcon()
    {
        var canvas = new Canvas { Width = 27, Height = 28 };
        for (int i = 0; i < 6; i++)
        {
            var rect = new System.Windows.Shapes.Rectangle { Width = 1, Height = 15, Fill = new SolidColorBrush(Color.FromRgb(17, 17, 17)) };
            Canvas.SetLeft(rect, 4 + i * 3);
            Canvas.SetTop(rect, 2);
            canvas.Children.Add(rect);
        }

        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Fill = Brushes.Blue,
            Data = Geometry.Parse("M2 22H18V20L24 23L18 26V24H2Z")
        });
        return WrapIcon(canvas, 28, 25);
    }

    /// <summary>
    /// An upward arrow on the left beside six horizontal bars at y = 4, 7, … 19.
    /// </summary>
    private static Viewbox CreateColumnMajorIcon()
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Fill = Brushes.Blue,
            Data = Geometry.Parse("M5 20L5 7L3 7L6 3L9 7L7 7L7 20Z")
        });
        for (int i = 0; i < 6; i++)
        {
            var rect = new System.Windows.Shapes.Rectangle { Width = 10, Height = 1, Fill = Brushes.Black };
            Canvas.SetLeft(rect, 10);
            Canvas.SetTop(rect, 4 + i * 3);
            canvas.Children.Add(rect);
        }

        return WrapIcon(canvas, 26, 25);
    }

    private static Viewbox CreateSingleDirectionArrayIcon()
    {
        var canvas = new Canvas
        {
            Width = 30,
            Height = 31,
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            SnapsToDevicePixels = true
        };
        var blue = new SolidColorBrush(Color.FromRgb(37, 51, 168));

        foreach (double top in new[] { 4d, 10d, 16d, 22d })
        {
            canvas.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 20,
                Height = 1.2,
                Fill = Brushes.Black,
                SnapsToDevicePixels = true
            });
            Canvas.SetLeft(canvas.Children[^1], 6);
            Canvas.SetTop(canvas.Children[^1], top);
        }

        AddFilledPath(canvas, "M6 7.1 H10.8 V5.8 H12.2 V7.1 H13.1 L15 8.1 L13.1 9.1 H12.2 V10.4 H10.8 V9.1 H6 Z", blue);
        AddFilledPath(canvas, "M6 13.1 H10.8 V11.8 H12.2 V13.1 H13.1 L15 14.1 L13.1 15.1 H12.2 V16.4 H10.8 V15.1 H6 Z", blue);
        AddFilledPath(canvas, "M6 19.1 H10.8 V17.8 H12.2 V19.1 H13.1 L15 20.1 L13.1 21.1 H12.2 V22.4 H10.8 V21.1 H6 Z", blue);
        AddFilledPath(canvas, "M6 25.1 H10.8 V23.8 H12.2 V25.1 H13.1 L15 26.1 L13.1 27.1 H12.2 V28.4 H10.8 V27.1 H6 Z", blue);

        return WrapIcon(canvas, 26, 24);
    }

    /// <summary>
    /// Same layout, but the arrows alternate: the first and third point left from x = 24, and the
    /// second and fourth point right from x = 5.
    /// </summary>
    private static Viewbox CreateDoubleDirectionArrayIcon()
    {
        var canvas = new Canvas
        {
            Width = 31,
            Height = 29,
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            SnapsToDevicePixels = true
        };
        var blue = new SolidColorBrush(Color.FromRgb(37, 51, 168));

        foreach (double top in new[] { 3d, 9d, 15d, 21d })
        {
            canvas.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 20,
                Height = 1.1,
                Fill = Brushes.Black,
                SnapsToDevicePixels = true
            });
            Canvas.SetLeft(canvas.Children[^1], 5);
            Canvas.SetTop(canvas.Children[^1], top);
        }

        AddFilledPath(canvas, "M24 5.4 H19.2 V4.1 H17.8 V5.4 H16.9 L15 6.5 L16.9 7.6 H17.8 V8.9 H19.2 V7.6 H24 Z", blue);
        AddFilledPath(canvas, "M5 11.4 H9.8 V10.1 H11.2 V11.4 H12.1 L14 12.5 L12.1 13.6 H11.2 V14.9 H9.8 V13.6 H5 Z", blue);
        AddFilledPath(canvas, "M24 17.4 H19.2 V16.1 H17.8 V17.4 H16.9 L15 18.5 L16.9 19.6 H17.8 V20.9 H19.2 V19.6 H24 Z", blue);
        AddFilledPath(canvas, "M5 23.4 H9.8 V22.1 H11.2 V23.4 H12.1 L14 24.5 L12.1 25.6 H11.2 V26.9 H9.8 V25.6 H5 Z", blue);

        return WrapIcon(canvas, 26, 24);
    }

    /// <summary>
    /// An arc with a filled arrowhead. The clockwise variant mirrors the counterclockwise one about
    /// x = 12 (17.2 becomes 6.8, 21.2 becomes 2.8).
    /// </summary>
    private static Viewbox CreateCircularArrayIcon(bool counterClockwise)
    {
        var canvas = new Canvas
        {
            Width = 24,
            Height = 24,
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            SnapsToDevicePixels = true
        };

        if (counterClockwise)
        {
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Stroke = new SolidColorBrush(Color.FromRgb(18, 18, 18)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M17.2 5.3C20.8 8.4 20.5 14.6 16.7 17.2C13.9 19.1 10 18.4 7.9 15.8")
            });
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Fill = new SolidColorBrush(Color.FromRgb(18, 18, 18)),
                Data = Geometry.Parse("M16.9 3.1L21.2 4.9L17.1 7.4Z")
            });
        }
        else
        {
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Stroke = new SolidColorBrush(Color.FromRgb(18, 18, 18)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M6.8 5.3C3.2 8.4 3.5 14.6 7.3 17.2C10.1 19.1 14 18.4 16.1 15.8")
            });
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Fill = new SolidColorBrush(Color.FromRgb(18, 18, 18)),
                Data = Geometry.Parse("M7.1 3.1L2.8 4.9L6.9 7.4Z")
            });
        }

        return WrapIcon(canvas, 23, 23);
    }

    /// <summary>
    /// Uniform stretch fits the canvas inside the box with its aspect ratio kept; for example, the
    /// 27×28 row-major canvas scales to fit height 25 inside a 28×25 box.
    /// </summary>
    private static Viewbox WrapIcon(Canvas canvas, double width, double height) => new()
    {
        Width = width,
        Height = height,
        Stretch = Stretch.Uniform,
        Child = canvas
    };

    /// <summary>
    /// SnapsToDevicePixels keeps the thin arrow outlines from blurring across pixel edges.
    /// </summary>
    private static void AddFilledPath(Canvas canvas, string data, Brush brush)
    {
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Fill = brush,
            SnapsToDevicePixels = true
        });
    }

    /// <summary>
    /// ArrayDialogInput.TryRead does the parsing. This wrapper only adds the shared localized error
    /// message, so every failing field shows the same text.
    /// </summary>
    private bool TryReadInput(ValueEditBox box, out double value, bool count = false)
    {
        if (ArrayDialogInput.TryRead(box, out value, count))
            return true;
        InputError.Text = Tr.T("MatrixArr_InputError");
        return false;
    }
}
