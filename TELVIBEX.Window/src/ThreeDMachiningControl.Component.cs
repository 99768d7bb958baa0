/*
 * Builds the machining panel's child elements in code instead of markup. Every named element is a
 * field created when the control is constructed. InitializeComponent attaches the click and key
 * handlers, adds extra handler-only buttons to several panels, and calls LayOutElements last. The
 * relief parameters button opens a non-modal window holding a ReliefMarkPanel and keeps it in
 * _reliefWindow, which CloseToolWindows closes on exit. CanStartMarking combines three global
 * conditions that must all hold before marking can begin. ReliefFocalMemo is a serializable pair
 * of a focal value and an axis signature.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class ThreeDMachiningControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The brushes are static readonly, so all instances of the control share one brush object per
    /// status level and per lamp state rather than allocating their own.
    /// </summary>
    private static readonly System.Windows.Media.Brush StatusNeutral = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(91, 104, 117));
    private static readonly System.Windows.Media.Brush StatusInfo = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 114, 184));
    private static readonly System.Windows.Media.Brush StatusSuccess = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 88));
    private static readonly System.Windows.Media.Brush StatusWarning = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(154, 104, 20));
    private static readonly System.Windows.Media.Brush StatusError = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(183, 53, 46));
    private static readonly System.Windows.Media.Brush LampOn = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 204, 64));
    private static readonly System.Windows.Media.Brush LampOff = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 176, 176));

    /// <summary>
    /// Each element is created by its field initializer, which runs before the constructor body, so
    /// InitializeComponent can attach handlers without null checks. An element appears on screen
    /// only once it is added to a parent in the visual tree.
    /// </summary>
    internal System.Windows.Controls.Border LegacyCrystalNotice = new();
    internal System.Windows.Controls.Border RootBorder = new();
    internal System.Windows.Controls.Border WizardStepBadge1 = new();
    internal System.Windows.Controls.TextBlock WizardStepLabel1 = new();
    internal System.Windows.Controls.Border WizardStepBadge2 = new();
    internal System.Windows.Controls.TextBlock WizardStepLabel2 = new();
    internal System.Windows.Controls.Border WizardStepBadge3 = new();
    internal System.Windows.Controls.TextBlock WizardStepLabel3 = new();
    internal System.Windows.Controls.Border WizardStepBadge4 = new();
    internal System.Windows.Controls.TextBlock WizardStepLabel4 = new();
    internal System.Windows.Controls.Button WizardReliefModeButton = new();
    internal System.Windows.Controls.Button WizardCrystalModeButton = new();
    internal System.Windows.Controls.Primitives.UniformGrid ReliefPageNavigation = new();
    internal System.Windows.Controls.Button ReliefParametersPageButton = new();
    internal System.Windows.Controls.Button ReliefModelPageButton = new();
    internal System.Windows.Controls.Button ReliefMotionPageButton = new();
    internal System.Windows.Controls.Button WizardSurfaceFocusEntry = new();
    internal System.Windows.Controls.Border WizardHeader = new();
    internal System.Windows.Controls.TextBlock WizardStepTitleText = new();
    internal System.Windows.Controls.ProgressBar WizardLoadingBar = new();
    internal System.Windows.Controls.TextBlock StlStatusText = new();
    internal System.Windows.Controls.ProgressBar MergeProgressBar = new();
    internal System.Windows.Controls.Border WizardFooter = new();
    internal System.Windows.Controls.Button WizardBackButton = new();
    internal System.Windows.Controls.Button WizardStopButton = new();
    internal System.Windows.Controls.Button WizardNextButton = new();
    internal System.Windows.Controls.ScrollViewer SetupScroll = new();
    internal System.Windows.Controls.Border CrystalCard = new();
    internal System.Windows.Controls.TextBlock CrystalHintText = new();
    internal System.Windows.Controls.TextBox CrystalXBox = new();
    internal System.Windows.Controls.TextBox CrystalYBox = new();
    internal System.Windows.Controls.TextBox CrystalZBox = new();
    internal System.Windows.Controls.TextBox CrystalMarginBox = new();
    internal System.Windows.Controls.CheckBox AutoFitCheckBox = new();
    internal System.Windows.Controls.Border FocusCard = new();
    internal System.Windows.Controls.TextBlock FocusHintText = new();
    internal System.Windows.Controls.Primitives.UniformGrid FocusDriveSelector = new();
    internal System.Windows.Controls.StackPanel OpticalFocusControls = new();
    internal System.Windows.Controls.TextBox OpticalHeightBox = new();
    internal System.Windows.Controls.Border OpticalModelChoicePanel = new();
    internal System.Windows.Controls.RadioButton OpticalModelAutoFitRadio = new();
    internal System.Windows.Controls.RadioButton OpticalModelKeepSizeRadio = new();
    internal System.Windows.Controls.Button OpticalHeightCalibrationButton = new();
    internal System.Windows.Controls.TextBox OpticalStepBox = new();
    internal System.Windows.Controls.Button RecordOpticalSurfaceButton = new();
    internal System.Windows.Controls.StackPanel MechanicalFocusControls = new();
    internal System.Windows.Controls.Border SurfaceFocusPanel = new();
    internal System.Windows.Controls.Button RecordSurfaceFocusButton = new();
    internal System.Windows.Controls.TextBlock ZPosText = new();
    internal System.Windows.Controls.Button SetFocalButton = new();
    internal System.Windows.Controls.TextBox FocalPlaneBox = new();
    internal System.Windows.Controls.Button GoFocalButton = new();
    internal System.Windows.Controls.TextBox JogStepBox = new();
    internal System.Windows.Controls.Button JogUpButton = new();
    internal System.Windows.Controls.Button JogDownButton = new();
    internal System.Windows.Controls.Button FocusFinderButton = new();
    internal System.Windows.Controls.TextBlock WizardAxisStatusText = new();
    internal System.Windows.Controls.Border PositionCard = new();
    internal System.Windows.Controls.Button RedLightButton = new();
    internal System.Windows.Controls.Button MarkCrystalFrameButton = new();
    internal System.Windows.Controls.Border ZCalibrationCard = new();
    internal System.Windows.Controls.Button HomeButton = new();
    internal System.Windows.Controls.Button ZAxisSetupButton = new();
    internal System.Windows.Controls.TextBox WorkpieceHeightBox = new();
    internal System.Windows.Controls.CheckBox PrePosCheck = new();
    internal System.Windows.Controls.CheckBox MarkAtCurrentZCheck = new();
    internal System.Windows.Controls.Button SetZeroButton = new();
    internal System.Windows.Shapes.Ellipse LampNeg = new();
    internal System.Windows.Shapes.Ellipse LampHome = new();
    internal System.Windows.Shapes.Ellipse LampPos = new();
    internal System.Windows.Controls.Border ModelCard = new();
    internal System.Windows.Controls.TextBlock OpticalImportRangeHintText = new();
    internal System.Windows.Controls.TextBlock OpticalImportFitSummaryText = new();
    internal System.Windows.Controls.TextBlock ModelHintText = new();
    internal System.Windows.Controls.Button ImportStlButton = new();
    internal System.Windows.Controls.TextBlock ModelSizeText = new();
    internal System.Windows.Controls.Grid ScaleModelRow = new();
    internal System.Windows.Controls.TextBox ScaleHeightBox = new();
    internal System.Windows.Controls.Button ScaleModelButton = new();
    internal System.Windows.Controls.Button MoveModelButton = new();
    internal System.Windows.Controls.Button RotateModelButton = new();
    internal System.Windows.Controls.Button CenterModelInCrystalButton = new();
    internal System.Windows.Controls.Expander ReliefWorkpieceFit = new();
    internal System.Windows.Controls.CheckBox ReliefAutoFitImportCheckBox = new();
    internal System.Windows.Controls.TextBox ReliefFitXBox = new();
    internal System.Windows.Controls.TextBox ReliefFitYBox = new();
    internal System.Windows.Controls.TextBox ReliefFitZBox = new();
    internal System.Windows.Controls.TextBox ReliefFitMarginBox = new();
    internal System.Windows.Controls.Button ImportGrayscaleButton = new();
    internal System.Windows.Controls.Button ImportPhotoButton = new();
    internal System.Windows.Controls.Grid ExtrudeRow = new();
    internal System.Windows.Controls.TextBox ExtrudeDepthBox = new();
    internal System.Windows.Controls.Button ExtrudeButton = new();
    internal System.Windows.Controls.TextBlock ExtrudeHintText = new();
    internal System.Windows.Controls.Button MergeModelsButton = new();
    internal System.Windows.Controls.Border MarkingCard = new();
    internal System.Windows.Controls.TextBlock ParametersHintText = new();
    internal System.Windows.Controls.Border WizardReviewBorder = new();
    internal System.Windows.Controls.TextBlock WizardReviewText = new();
    internal System.Windows.Controls.StackPanel ParametersOpticalFitSummary = new();
    internal System.Windows.Controls.Border SurfaceFocusMovePanel = new();
    internal System.Windows.Controls.TextBlock SurfaceFocusMissingHint = new();
    internal System.Windows.Controls.TextBlock SurfaceFocusPositionStatus = new();
    internal System.Windows.Controls.WrapPanel OpticalRangeResolutionPanel = new();
    internal System.Windows.Controls.Button MoveToFirstLayerButton = new();
    internal System.Windows.Controls.StackPanel WizardParameterInputs = new();
    internal System.Windows.Controls.StackPanel WizardReliefParameters = new();
    internal System.Windows.Controls.TextBox WizardReliefLayerHeightBox = new();
    internal System.Windows.Controls.CheckBox ReliefDirectUseZRange = new();
    internal System.Windows.Controls.TextBox ReliefDirectZStart = new();
    internal System.Windows.Controls.TextBox ReliefDirectZEnd = new();
    internal System.Windows.Controls.RadioButton ReliefDirectIntaglio = new();
    internal System.Windows.Controls.RadioButton ReliefDirectPositive = new();
    internal System.Windows.Controls.StackPanel ReliefMechanicalStepSettings = new();
    internal System.Windows.Controls.TextBox ReliefDirectZLayers = new();
    internal System.Windows.Controls.TextBox ReliefDirectZStep = new();
    internal System.Windows.Controls.TextBox WizardAngleBox = new();
    internal System.Windows.Controls.TextBox WizardHatchBox = new();
    internal System.Windows.Controls.TextBox WizardPassesBox = new();
    internal System.Windows.Controls.StackPanel WizardCrystalParameters = new();
    internal System.Windows.Controls.StackPanel WizardImageParameters = new();
    internal System.Windows.Controls.Expander WizardImageAdvanced = new();
    internal System.Windows.Controls.StackPanel WizardModelPointParameters = new();
    internal System.Windows.Controls.TextBox WizardCrystalLayerHeightBox = new();
    internal System.Windows.Controls.TextBox WizardDotPitchBox = new();
    internal System.Windows.Controls.TextBox WizardDotDurationBox = new();
    internal System.Windows.Controls.TextBox WizardRefractionBox = new();
    internal System.Windows.Controls.TextBox WizardSpeedBox = new();
    internal System.Windows.Controls.TextBox WizardFrequencyBox = new();
    internal System.Windows.Controls.TextBox WizardPowerBox = new();
    internal System.Windows.Controls.Button WizardMoreParametersButton = new();
    internal System.Windows.Controls.Button GuidePreviewButton = new();
    internal System.Windows.Controls.Button GuideMarkButton = new();

    /// <summary>
    /// 连接界面元素的事件处理。
    /// </summary>
    public void InitializeComponent()
    {
        this.PreviewKeyDown += OnPanelKeyDown;
        this.WizardReliefModeButton.Click += OnWizardReliefMode;
        this.WizardCrystalModeButton.Click += OnWizardCrystalMode;
        this.ReliefParametersPageButton.Click += OnReliefParametersPage;
        this.ReliefModelPageButton.Click += OnReliefModelPage;
        this.ReliefMotionPageButton.Click += OnReliefMotionPage;
        this.WizardSurfaceFocusEntry.Click += OnOpenSurfaceFocus;
        this.WizardBackButton.Click += OnWizardBack;
        this.WizardStopButton.Click += OnStop;
        this.WizardNextButton.Click += OnWizardNext;
        AddActionButton(this.OpticalFocusControls, OnApplyOpticalHeight);
        this.OpticalModelAutoFitRadio.Click += OnOpticalModelChoice;
        this.OpticalModelKeepSizeRadio.Click += OnOpticalModelChoice;
        this.OpticalHeightCalibrationButton.Click += OnOpticalHeightCalibration;
        AddActionButton(this.OpticalFocusControls, OnOpticalLensSettings);
        AddActionButton(this.OpticalFocusControls, OnUseOpticalReference);
        AddActionButton(this.OpticalFocusControls, OnOpticalDown);
        AddActionButton(this.OpticalFocusControls, OnOpticalUp);
        AddActionButton(this.OpticalFocusControls, OnFocusFinder);
        this.RecordOpticalSurfaceButton.Click += OnRecordOpticalSurface;
        AddActionButton(this.OpticalRangeResolutionPanel, OnKeepOpticalSizeAndReview);
        AddActionButton(this.OpticalRangeResolutionPanel, OnOpticalHeightCalibration);
        this.ReliefDirectIntaglio.Click += OnDirectReliefMode;
        this.ReliefDirectPositive.Click += OnDirectReliefMode;
        AddActionButton(this.WizardCrystalParameters, OnK9Reference);
        this.WizardMoreParametersButton.Click += OnReliefSettings;
        this.GuidePreviewButton.Click += OnGuidePreview;
        this.GuideMarkButton.Click += OnGuideMark;
        LayOutElements();
    }

    // The elements are made in code above, so no markup connects them.
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) { }

    /// <summary>
    /// Creates a new button, attaches the handler to its Click event and appends it to the host.
    /// Each call adds one more button, so calling twice with the same handler gives two buttons
    /// that do the same thing.
    /// </summary>
    private static void AddActionButton(System.Windows.Controls.Panel host, System.Windows.RoutedEventHandler handler)
    {
        // The button has no content, name or field, so its handler is the only thing that tells it
        // apart. Other code can reach it only through host.Children.
        System.Windows.Controls.Button button = new();
        button.Click += handler;
        // Appending keeps the order of the calls in InitializeComponent, after any children the
        // host already had. For example, OpticalFocusControls gets the OnApplyOpticalHeight button
        // first and the OnFocusFinder button sixth.
        host.Children.Add(button);
    }

    /// <summary>
    /// Opens, or brings forward, a separate window for the relief process parameters. Both the
    /// window and its panel share this control's ReliefVm as their data source.
    /// </summary>
    private void OnReliefSettings(object sender, System.Windows.RoutedEventArgs e)
    {
        // When preparation fails, nothing is shown, and an already open window is not brought
        // forward either.
        if (!TryPrepareReliefSettings())
            return;

        // A window that is still loaded is activated instead of building a second one, so repeated
        // clicks keep using one panel bound to the same view model.
        if (this._reliefWindow is not null && this._reliefWindow.IsLoaded)
        {
            this._reliefWindow.Activate();
            return;
        }

        // IsEnabled is read once from IsMarking when the panel is created and is not bound. A
        // marking run that starts later does not disable this panel by itself.
        ReliefMarkPanel panelContent = new TELVIBEX.Interaction.Panels.Relief.ReliefMarkPanel
        {
            DataContext = this.ReliefVm,
            IsEnabled = !this.ReliefVm.IsMarking
        };
        // The work area comes from the DPI helper for the window that hosts this control. The same
        // window later becomes the dialog's owner.
        Size workspace = TELVIBEX.Presentation.DpiScaleHelper.GetMonitorWorkAreaAtDefaultScale(System.Windows.Window.GetWindow(this));
        // Height is 85 percent of the work area, capped at 880. With a 1000-unit work area, 0.85 ×
        // 1000 = 850 is used. With a 1200-unit work area, 1020 is capped to 880.
        double dialogHeight = Math.Min(880.0, workspace.Height * 0.85);
        // Only the width follows the panel's content. The height starts at dialogHeight and can be
        // resized between 320 and 92 percent of the work area; for a 1000-unit work area, that
        // maximum is 920.
        this._reliefWindow = new System.Windows.Window
        {
            Title = Tr.T("ThreeD_ProcessParametersWindowTitle"),
            Content = panelContent,
            SizeToContent = System.Windows.SizeToContent.Width,
            Height = dialogHeight,
            MaxHeight = workspace.Height * 0.92,
            MinHeight = 320,
            ResizeMode = System.Windows.ResizeMode.CanResize,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Owner = System.Windows.Window.GetWindow(this)
        };
        // Clearing the field on close means the next click builds a fresh window instead of
        // activating a closed one. It also leaves CloseToolWindows with nothing to close after the
        // user has closed the window.
        this._reliefWindow.Closed += (_, _) => this._reliefWindow = null;
        // Show returns immediately, unlike ShowDialog, so the owner window stays usable while the
        // parameters window is open.
        this._reliefWindow.Show();
    }

    /// <summary>
    /// 应用退出时关闭本控件创建的工具窗口，避免独立非模态窗口阻止关闭。
    /// </summary>
    public void CloseToolWindows()
    {
        // Any exception thrown while closing is discarded, so callers on the exit path never see
        // one from here.
        try
        {
            // The null-conditional call does nothing when no window is open. A successful Close
            // raises Closed, and the handler above then resets the field to null.
            this._reliefWindow?.Close();
        }
        catch
        {
        }
    }

    /// <summary>
    /// 判断实体是否为浮雕参数当前关联的模型。
    /// </summary>
    private bool IsLinkedReliefBody(Body body)
    {
        // The body is compared with the == operator against ReliefVm.LinkedBody, so the result
        // follows Body's equality. ReliefVm must already exist when this runs.
        return body == this.ReliefVm.LinkedBody;
    }

    /// <summary>
    /// 判定当前是否可以开始打标。
    /// </summary>
    internal static bool CanStartMarking()
    {
        // The checks run in order and the first failing one returns false. Marking is refused
        // while the ImportFileToModel command cannot execute, which requires that command to be a
        // RelayCommand for the cast to succeed.
        if (!((TELVIBEX.Presentation.RelayCommand)TELVIBEX.Interaction.ExchangeCommands.ImportFileToModel).CanExecute())
            return false;
        // The null-conditional chain treats a missing context or controller the same as no active
        // tool, so only an actual current tool blocks marking.
        if (TELVIBEX.Interaction.InteractiveContext.Current?.WorkspaceController?.CurrentTool is not null)
            return false;
        // Even when the command and tool checks pass, a held launch gate still blocks marking. The
        // method is static and reads only these global states, never this control's fields.
        return !TELVIBEX.Common.LaserOperationLaunchGate.IsHeld;
    }

    // IsTargetBodyInDocument repeats the local IsCurrentBody of MainWindow.Panels.ThreeD.xaml.cs, which is built.

    [TELVIBEX.Common.Serialization.SerializeType]
    internal sealed class ReliefFocalMemo // 聚焦面备忘
    {
        /// <summary>
        /// The class is marked for serialization, and both properties have public setters so the
        /// serializer can assign them. FocalMm is 0 until it is set.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public double FocalMm
        {
            get;
            set;
        }

        /// <summary>
        /// AxisSignature has no initializer, so it stays null until it is assigned or deserialized.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public string AxisSignature
        {
            get;
            set;
        }
    }
}
