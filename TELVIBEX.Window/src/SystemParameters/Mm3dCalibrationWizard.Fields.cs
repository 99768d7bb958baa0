using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The wizard's fields that its other parts read and write: the code-built native lens surface and
/// its editors, the trial and focus-tuning state, and the drafts kept between renders.
/// </summary>
public partial class Mm3dCalibrationWizard
{
    // The native lens surface (ConfigureNativeLensPresentation builds it in code).
    private FrameworkElement? _retainedGuideContent;
    private Grid _nativeLensRoot = null!;
    private Grid _nativeLensHeader = null!;
    private TextBlock _nativeLensName = null!;
    private TextBox _nativeWorkingField = null!;
    private Canvas _nativeLensLeft = null!, _nativeLensRight = null!;
    private Canvas _nativeLensBottomLeft = null!, _nativeLensBottomRight = null!;
    private Canvas? _nativeHeightForm;
    private Panel? _nativeHeightSurface;
    private Button? _nativeHeightFocusApply;
    private TextBox? _nativeHeightFocusEditor;
    private TextBox? _uvPulseEditor;
    private FrameworkElement? _planeFocusMethodEditor;
    private ComboBox? _directionalRingCountEditor;
    private bool _nativeRendering, _nativeLayoutUpdating, _outerLensTools, _openingNewLens;
    private int _nativeLensToken;
    private double _nativeObservedField;
    private Mm3dCalibrationWizardState? _nativeHeaderState;
    private string? _libraryLensDisplayName;
    private NativeXyTableBinding? _nativeXyTableBinding;

    // The trial in progress and the plan it runs.
    private Mm3dWizardTrialPlan? _plan;
    private CancellationTokenSource? _trialCancellation;
    private bool _xyTrialRoundPending;
    private DispatcherTimer? _gridPreparationTimer;
    private bool _gridPreparationClosed;
    private Func<Mm3dWizardTrialSettings>? _captureTrialPen;
    private bool _trialPowerEdited;
    private bool _measurementClipboardInitialized;

    // A barrel-grid child wizard knows its parent and the session it edits.
    private Mm3dCalibrationWizard? _barrelGridParent;
    private Mm3dBarrelGridSession? _barrelGridSession;
    private bool _barrelGridDirty;

    // Plane focus tuning.
    private bool _focusSliderSync, _focusSetupChanging, _independentPlaneChoiceLoaded;
    private int _focusRequestedS, _focusHalfSpanS;
    private int? _focusSliderRowId;
    private Slider? _directionalRequestSlider;
    private TextBox? _directionalRequestBox;
    private bool _directionalRequestSync;
    private double _directionalRequestedS;
    private string? _directionalRequestText;
    private Mm3dWizardMeasurementRow? _directionalRequestTarget;
    private int? _directionalRequestRow;

    // Cell drafts kept while a native table is rebuilt.
    private NativePlaneDraft? _nativePlaneDraft;
    private NativeCellDraft? _nativeCellDraft;
    private FocusXyEditorDraft? _focusXyEditorDraft;

    // Height stage drafts and restored parameters.
    private bool _opticalOnlyHeight, _nativeHeightParametersRestored;
    private string? _restoredHeightParameterSource;
    private string? _restoredHeightReferenceText;
    private bool _nativeReferenceEdited;
    private string? _nativeReferenceDraftText;
    private Mm3dWizardHeightReferenceProbe _nativeReferenceEditedProbe;
    private Mm3dCalibrationWizardState? _nativeReferenceDraftState, _heightRangeDraftState, _heightEntryDraftState;
    private NativeStartInputDraft? _nativeStartPositionDraft, _nativeDescentDraft;
    private bool _heightEntryEnabled;
    private Mm3dWizardPattern _heightEntryPattern;
    private string? _heightEntryDraftKey;
    private double? _heightEntryReferenceDistance;
    private Exception? _heightSampleSelectionError;
    private string? _exportedNativeHeightRevision, _exportedNativeOutputKRevision;

    // The lens working distance editor.
    private Action<double>? _saveLensWorkingDistance;
    private bool _savingLensWorkingDistance;
    private double _lensWorkingDistanceSourceFieldMm;
    private double? _lensWorkingDistanceMm, _savedLensWorkingDistanceMm, _calibratedLensWorkingDistanceMm;

    // Measurement files: CSV and TXT are read and written as text, JSON as the session's rows
    // (the export dialog's filter indexes 1, 2 and 3).
    private const string MeasurementExportFilter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt|JSON (*.json)|*.json";
    private const string MeasurementImportFilter = "Measurements (*.csv;*.txt;*.json)|*.csv;*.txt;*.json|CSV (*.csv)|*.csv|Text (*.txt)|*.txt|JSON (*.json)|*.json";
}
