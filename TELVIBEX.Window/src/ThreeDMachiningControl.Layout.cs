/*
 * Builds the control's whole visual tree in code from the named elements made in
 * InitializeComponent. The header (step chips, mode buttons, status bars), the scrollable stack of
 * setup cards and the footer are docked into one DockPanel, which goes inside RootBorder and
 * becomes the control's Content. Small static helpers build the panels: Stack, Wrap, Add, Field,
 * Row and Card each fill a panel and hand it back, so calls can nest. A WPF element can have only
 * one logical parent, so an element placed here must not also be added to another panel.
 */
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Window;

public partial class ThreeDMachiningControl
{
    /// <summary>
    /// Places the elements made in InitializeComponent: the wizard header with its steps and
    /// mode buttons, the cards of the setup in a scroll viewer, and the footer with the step
    /// buttons. Texts the workflow sets itself are left to it.
    /// </summary>
    private void LayOutElements()
    {
        // Buttons whose text the workflow does not set get a plain label saying what they do.
        foreach (var (button, text) in new (Button, string)[]
        {
            (WizardReliefModeButton, "浮雕"), (WizardCrystalModeButton, "水晶"), (ReliefParametersPageButton, "参数"),
            (ReliefModelPageButton, "模型"), (ReliefMotionPageButton, "运动"), (WizardSurfaceFocusEntry, "表面对焦"),
            (WizardBackButton, "上一步"), (WizardStopButton, "停止"), (OpticalHeightCalibrationButton, "高度校准"),
            (RecordOpticalSurfaceButton, "记录表面"), (RecordSurfaceFocusButton, "记录焦点"), (SetFocalButton, "设为焦平面"),
            (GoFocalButton, "到焦平面"), (JogUpButton, "上移"), (JogDownButton, "下移"), (MarkCrystalFrameButton, "标记水晶框"),
            (HomeButton, "回原点"), (ZAxisSetupButton, "Z 轴设置"), (SetZeroButton, "设为零点"), (ImportStlButton, "导入 STL"),
            (ScaleModelButton, "缩放"), (MoveModelButton, "移动"), (RotateModelButton, "旋转"), (CenterModelInCrystalButton, "居中"),
            (ImportGrayscaleButton, "导入灰度图"), (ImportPhotoButton, "导入照片"), (MergeModelsButton, "合并模型")
        })
            button.Content ??= text;
        // The four step chips sit in one row, each as a badge followed by its label, with 6 pixels
        // below the row.
        var steps = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        foreach (var (badge, label, number) in new[] { (WizardStepBadge1, WizardStepLabel1, 1), (WizardStepBadge2, WizardStepLabel2, 2), (WizardStepBadge3, WizardStepLabel3, 3), (WizardStepBadge4, WizardStepLabel4, 4) })
        {
            // A width and height of 20 with a corner radius of half that (10) make each badge a
            // circle.
            badge.Width = badge.Height = 20;
            badge.CornerRadius = new CornerRadius(10);
            badge.Margin = new Thickness(0, 0, 4, 0);
            // The step number 1 to 4 is added only if the badge has no child yet, so an existing
            // child is kept.
            badge.Child ??= new TextBlock { Text = number.ToString(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            label.Margin = new Thickness(0, 0, 10, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            steps.Children.Add(badge);
            steps.Children.Add(label);
        }
        // The header stacks from top to bottom: the step chips, the wrapped mode and page buttons,
        // then the title, the loading bar, the STL status, the merge progress bar and the notice.
        var header = Stack(
            steps,
            Wrap(WizardReliefModeButton, WizardCrystalModeButton, ReliefParametersPageButton, ReliefModelPageButton, ReliefMotionPageButton, WizardSurfaceFocusEntry),
            WizardStepTitleText, WizardLoadingBar, StlStatusText, MergeProgressBar, LegacyCrystalNotice);
        WizardStepTitleText.FontWeight = FontWeights.SemiBold;
        // Both progress bars are kept to a thin 4-pixel strip.
        WizardLoadingBar.Height = MergeProgressBar.Height = 4;
        WizardHeader.Padding = new Thickness(8);
        WizardHeader.Child = header;

        WizardFooter.Padding = new Thickness(8);
        WizardFooter.Child = Wrap(WizardBackButton, WizardStopButton, WizardNextButton, GuidePreviewButton, GuideMarkButton);

        // The crystal card holds the hint, the X, Y, Z and margin inputs, and the auto-fit box in
        // one column.
        Card(CrystalCard, CrystalHintText, Field("X", CrystalXBox), Field("Y", CrystalYBox), Field("Z", CrystalZBox), Field("边距", CrystalMarginBox), AutoFitCheckBox);

        OpticalModelChoicePanel.Child = Stack(OpticalModelAutoFitRadio, OpticalModelKeepSizeRadio);
        Add(OpticalFocusControls, Field("高度", OpticalHeightBox), OpticalModelChoicePanel, OpticalHeightCalibrationButton, Field("步距", OpticalStepBox), RecordOpticalSurfaceButton);
        SurfaceFocusPanel.Child = RecordSurfaceFocusButton;
        // The external Z-axis controls stack the surface focus panel, the position text, the focal
        // plane entry, its set and go buttons, the jog step with its buttons and the axis status.
        Add(MechanicalFocusControls, SurfaceFocusPanel, ZPosText, Field("焦平面", FocalPlaneBox), Wrap(SetFocalButton, GoFocalButton),
            Field("步距", JogStepBox), Wrap(JogUpButton, JogDownButton, FocusFinderButton), WizardAxisStatusText);
        FocusDriveSelector.Columns = 2;
        // Both choices share the group name FocusDrive, so checking one unchecks the other, and
        // the two columns put them side by side.
        Add(FocusDriveSelector, FocusDriveChoice("光学调焦", "IsOpticalFocus"), FocusDriveChoice("外部 Z 轴", "IsExternalZFocus"));
        Card(FocusCard, FocusHintText, FocusDriveSelector, OpticalFocusControls, MechanicalFocusControls);

        Card(PositionCard, Wrap(RedLightButton, MarkCrystalFrameButton));
        Card(ZCalibrationCard, Wrap(HomeButton, ZAxisSetupButton), Field("工件高度", WorkpieceHeightBox), PrePosCheck, MarkAtCurrentZCheck, SetZeroButton);

        Row(ScaleModelRow, ScaleHeightBox, ScaleModelButton);
        Row(ExtrudeRow, ExtrudeDepthBox, ExtrudeButton);
        ReliefWorkpieceFit.Content = Stack(ReliefAutoFitImportCheckBox, Field("X", ReliefFitXBox), Field("Y", ReliefFitYBox), Field("Z", ReliefFitZBox), Field("边距", ReliefFitMarginBox));
        Card(ModelCard, OpticalImportRangeHintText, OpticalImportFitSummaryText, ModelHintText, ImportStlButton, ModelSizeText, ScaleModelRow,
            Wrap(MoveModelButton, RotateModelButton, CenterModelInCrystalButton), ReliefWorkpieceFit, Wrap(ImportGrayscaleButton, ImportPhotoButton),
            ExtrudeRow, ExtrudeHintText, MergeModelsButton);

        WizardReviewBorder.Child = WizardReviewText;
        SurfaceFocusMovePanel.Child = Stack(SurfaceFocusMissingHint, SurfaceFocusPositionStatus, MoveToFirstLayerButton);
        Add(ReliefMechanicalStepSettings, Field("层数", ReliefDirectZLayers), Field("层距", ReliefDirectZStep));
        Add(WizardReliefParameters, Field("层高", WizardReliefLayerHeightBox), ReliefDirectUseZRange, Field("Z 起点", ReliefDirectZStart), Field("Z 终点", ReliefDirectZEnd),
            Wrap(ReliefDirectIntaglio, ReliefDirectPositive), ReliefMechanicalStepSettings, Field("角度", WizardAngleBox), Field("填充间距", WizardHatchBox), Field("遍数", WizardPassesBox));
        // The advanced section gets an empty stack only if it has no content yet.
        WizardImageAdvanced.Content ??= new StackPanel();
        Add(WizardModelPointParameters, Field("层高", WizardCrystalLayerHeightBox), Field("点距", WizardDotPitchBox), Field("点时长", WizardDotDurationBox), Field("折射率", WizardRefractionBox));
        // The crystal parameters show the image settings, their advanced section and then the
        // point settings.
        Add(WizardCrystalParameters, WizardImageParameters, WizardImageAdvanced, WizardModelPointParameters);
        Add(WizardParameterInputs, WizardReliefParameters, WizardCrystalParameters, Field("速度", WizardSpeedBox), Field("频率", WizardFrequencyBox), Field("功率", WizardPowerBox));
        Card(MarkingCard, ParametersHintText, WizardReviewBorder, ParametersOpticalFitSummary, SurfaceFocusMovePanel, OpticalRangeResolutionPanel,
            WizardParameterInputs, WizardMoreParametersButton);

        // The scroll bar shows only when the cards are taller than the space left between the
        // header and the footer.
        SetupScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        SetupScroll.Content = Stack(CrystalCard, FocusCard, PositionCard, ZCalibrationCard, ModelCard, MarkingCard);

        // The header and footer must be added before SetupScroll, because a DockPanel gives the
        // remaining space to its last child by default, so the scroll viewer fills whatever the
        // top and bottom bars leave.
        var root = new DockPanel();
        DockPanel.SetDock(WizardHeader, Dock.Top);
        DockPanel.SetDock(WizardFooter, Dock.Bottom);
        root.Children.Add(WizardHeader);
        root.Children.Add(WizardFooter);
        root.Children.Add(SetupScroll);
        RootBorder.Child = root;
        Content = RootBorder;
    }

    /// <summary>
    /// A new StackPanel stacks its children vertically by default.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children) => Add(new StackPanel(), children);

    private static WrapPanel Wrap(params UIElement[] children)
    {
        var panel = Add(new WrapPanel(), children);
        // Every child that is a FrameworkElement gets its margin replaced, which overwrites any
        // margin set before. This leaves a 4-pixel gap to the right and 2 pixels above and below
        // each child. Other UIElements keep their spacing.
        foreach (var child in children)
            if (child is FrameworkElement element) element.Margin = new Thickness(0, 2, 4, 2);
        return panel;
    }

    private static T Add<T>(T panel, params UIElement[] children) where T : Panel
    {
        // Children are appended in the order given, and the same panel is returned so the call can
        // be nested.
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>A label in a fixed column before the input.</summary>
    private static DockPanel Field(string label, UIElement input)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        // The fixed 80-pixel width lines up the inputs of every field in a column. The label is
        // docked left, and the input, added last, fills the rest of the row.
        var text = new TextBlock { Text = label, Width = 80, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(text, Dock.Left);
        row.Children.Add(text);
        row.Children.Add(input);
        return row;
    }

    /// <summary>One of the two focus drives, bound to its flag on the relief view model (the control's DataContext).</summary>
    private static RadioButton FocusDriveChoice(string label, string flag)
    {
        var choice = new RadioButton { Content = label, GroupName = "FocusDrive", Margin = new Thickness(0, 2, 4, 2) };
        // The path is resolved against the inherited DataContext. ToggleButton.IsChecked binds
        // two-way by default, so clicking a choice also sets the flag.
        choice.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(flag));
        return choice;
    }

    /// <summary>The input fills the row; the button sits at its end.</summary>
    private static void Row(Grid row, UIElement input, UIElement button)
    {
        // The first column takes the remaining width and the second sizes to the button. The input
        // stays in column 0 by default.
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(button, 1);
        row.Children.Add(input);
        row.Children.Add(button);
    }

    private static void Card(Border card, params UIElement[] children)
    {
        // Every card shares one static brush for its 1-pixel border.
        card.BorderBrush = StatusLine;
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(4);
        card.Padding = new Thickness(8);
        card.Margin = new Thickness(0, 0, 0, 8);
        // The card's child is replaced with a vertical stack of the given elements in order.
        card.Child = Stack(children);
    }

    private static readonly System.Windows.Media.Brush StatusLine =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 222, 235));
}
