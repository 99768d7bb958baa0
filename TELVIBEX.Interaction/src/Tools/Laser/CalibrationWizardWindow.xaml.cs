/*
 * Runs a four-stage 3D laser calibration wizard for one field size: stages 1 and 2 collect a
 * reference height and Z-to-E focus samples in ZFocusViewModel, and stages 3 and 4 show
 * CalibrationViewModel for XY frame and edge checks. The wizard view model loads the stored
 * profile for the field size into both child view models on construction. It re-raises its own
 * progress flags whenever either child changes. On the last stage it builds a new profile from the
 * children's current objects and saves it as final or as a draft, depending on whether focus and
 * XY are both ready. ZFocusViewModel keeps one point list in FocusParams, fills it by hand entry
 * or from an imported .stf/.cfg pair, and fits a quadratic, falling back to a straight line, to
 * the distinct valid points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction.Laser.Calibration;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Resources.Localization.Tr;
using Res = TELVIBEX.Resources;

namespace TELVIBEX.Interaction.Tools.Laser
{
    /// <summary>
    /// Coordinates the wizard pages and turns child readiness into stage headings, button text and
    /// the final save-or-draft decision.
    /// </summary>
    public class CalibrationWizardViewModel : BaseObject
    {
        public ZFocusViewModel Step1VM { get; }
        public CalibrationViewModel Step2VM { get; }
        
        /// <summary>
        /// Holds whichever child view model the current stage shows; it is set only by SetStage.
        /// </summary>
        private object _currentPage;
        public object CurrentPage { get => _currentPage; private set { _currentPage = value; RaisePropertyChanged(nameof(CurrentPage)); } }
        
        /// <summary>
        /// Stages run from 1 to 4; SetStage clamps every requested value into that range.
        /// </summary>
        private int _currentStage = 1;
        public int CurrentStage { get => _currentStage; private set { if (_currentStage == value) return; _currentStage = value; RaisePropertyChanged(nameof(CurrentStage)); } }
        public int FieldSizeMm { get; }
        /// <summary>
        /// Fields of 600 mm and up use the large-field mode, which ZFocusViewModel also applies
        /// when deciding its sample counts.
        /// </summary>
        public bool IsLargeField => FieldSizeMm >= 600;
        public string Title => F("ThreeDCal_WizardWindowTitle", FieldSizeMm);
        public string FieldModeText => IsLargeField ? F("ThreeDCal_ModeLarge", FieldSizeMm) : F("ThreeDCal_ModeNormal", FieldSizeMm);
        public bool CanGoBack => CurrentStage > 1;
        public bool IsBaselineComplete => Step1VM.HasReferencePoint;
        public bool IsFocusComplete => Step1VM.IsCompletionReady;
        public bool IsXYFrameComplete => Step2VM.IsXYFrameConfirmed;
        public bool IsEdgeComplete => Step2VM.IsEdgeVerified;
        /// <summary>
        /// Completion needs the focus fit plus XY readiness; the baseline, XY-frame and edge flags
        /// only feed the progress display.
        /// </summary>
        public bool CanComplete => IsFocusComplete && Step2VM.IsXYReady;

        /// <summary>
        /// Any stage other than 1 to 3 shows the stage 4 heading, although SetStage never leaves
        /// the value outside 1 to 4.
        /// </summary>
        public string PageHeading => CurrentStage switch
        {
            1 => T("ThreeDCal_Stage1Title"),
            2 => T("ThreeDCal_Stage2Title"),
            3 => T("ThreeDCal_Stage3Title"),
            _ => T("ThreeDCal_Stage4Title")
        };

        /// <summary>
        /// A save error, when present, replaces the normal summary in both the ready and the draft
        /// case, so the user sees why the last save failed.
        /// </summary>
        public string CompletionSummary => !CanComplete
            ? (string.IsNullOrEmpty(_saveError) ? T("ThreeDCal_DraftSummary") : _saveError)
            : (string.IsNullOrEmpty(_saveError) ? F("ThreeDCal_ReadyToSave", FieldSizeMm) : _saveError);
        /// <summary>
        /// Before stage 4 the button only advances; on stage 4 the same button saves, and the text
        /// shows whether that save will be final or a draft.
        /// </summary>
        public string NextButtonText => CurrentStage >= 4
            ? (!CanComplete ? T("ThreeDCal_SaveDraft") : T("ThreeDCal_SaveAndComplete"))
            : T("CalibrationWizard_Next");

        public ICommand NextCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand CancelCommand { get; }
        /// <summary>
        /// Invoked after a successful save or on cancel; if no handler is attached, the wizard does
        /// nothing visible.
        /// </summary>
        public Action RequestClose;
        public ICommand NavigateCommand { get; }
        public bool WasCompleted { get; private set; }
        public bool WasDraftSaved { get; private set; }
        /// <summary>
        /// Set only by a failed save in GoNext and cleared at the start of each save attempt.
        /// </summary>
        private string _saveError;

        public CalibrationWizardViewModel() : this(ProfileManager.LoadCurrentFieldSize())
        {
        }

        /// <summary>
        /// The children are built with the normalized size so that all three view models agree on
        /// large-field rules. Loading runs before SetStage so the first page and progress flags
        /// reflect the stored profile.
        /// </summary>
        public CalibrationWizardViewModel(int fieldSizeMm)
        {
            FieldSizeMm = ProfileManager.NormalizeFieldSize(fieldSizeMm);
            Step1VM = new ZFocusViewModel(FieldSizeMm);
            Step2VM = new CalibrationViewModel(FieldSizeMm);
            NextCommand = new RelayCommand(this.GoNext);
            BackCommand = new RelayCommand(this.GoBack);
            CancelCommand = new RelayCommand(this.DoCancel);
            NavigateCommand = new RelayCommand<string>(this.NavigateTo);

            Step1VM.PropertyChanged += ChildViewModel_PropertyChanged;
            Step2VM.PropertyChanged += ChildViewModel_PropertyChanged;

            LoadAllData();
            SetStage(1);
            UpdateProgress();
        }

        /// <summary>
        /// Any child property change may alter readiness, so every derived wizard property is
        /// re-raised instead of mapping individual names.
        /// </summary>
        private void ChildViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateProgress();
        }

        /// <summary>
        /// Text that does not parse as an integer is ignored; numbers outside 1 to 4 are clamped by
        /// SetStage.
        /// </summary>
        private void NavigateTo(string stageText)
        {
            if (int.TryParse(stageText, out int stage))
            {
                SetStage(stage);
            }
        }

        /// <summary>
        /// The outcome flags are set before saving so they are valid while RequestClose runs. If
        /// SaveAllData throws, both flags are reset, the window stays open and the message appears
        /// through CompletionSummary.
        /// </summary>
        private void GoNext()
        {
            if (CurrentStage < 4)
            {
                SetStage(CurrentStage + 1);
                return;
            }
            WasCompleted = CanComplete;
            WasDraftSaved = !WasCompleted;
            _saveError = null;
            try
            {
                SaveAllData();
                RequestClose?.Invoke();
            }
            catch (Exception ex)
            {
                WasCompleted = false;
                WasDraftSaved = false;
                _saveError = F("ZCal_Status_SaveFailed", ex.Message);
                UpdateProgress();
            }
        }

        private void GoBack()
        {
            if (CanGoBack) SetStage(CurrentStage - 1);
        }

        private void DoCancel()
        {
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Stage 1 maps to child stage 1 and every later stage to 2 for the focus view model. The
        /// XY view model receives 3 for stages 1 to 3 and 4 for stage 4. For example, stage 3 gives
        /// Step1VM stage 2 and Step2VM stage 3, and CurrentPage becomes Step2VM.
        /// </summary>
        private void SetStage(int stage)
        {
            CurrentStage = Math.Clamp(stage, 1, 4);
            Step1VM.SetActiveStage(Math.Min(CurrentStage, 2));
            Step2VM.SetActiveStage(Math.Max(CurrentStage, 3));

            CurrentPage = CurrentStage <= 2 ? Step1VM : Step2VM;

            UpdateProgress();
        }

        private void UpdateProgress()
        {
            RaisePropertyChanged(nameof(CanGoBack));
            RaisePropertyChanged(nameof(IsBaselineComplete));
            RaisePropertyChanged(nameof(IsFocusComplete));
            RaisePropertyChanged(nameof(IsXYFrameComplete));
            RaisePropertyChanged(nameof(IsEdgeComplete));
            RaisePropertyChanged(nameof(CanComplete));
            RaisePropertyChanged(nameof(PageHeading));
            RaisePropertyChanged(nameof(CompletionSummary));
            RaisePropertyChanged(nameof(NextButtonText));
        }

        // --- Internal Logic ---

        private void LoadAllData()
        {
            // A null profile skips the focus copy but still reaches Step2VM.LoadFromProfile, which
            // then supplies its own defaults.
            var profile = ProfileManager.LoadWizardProfileForField(FieldSizeMm);

            // Load Step 1
            if (profile?.FocusParams != null)
            {
                // Values are copied into the existing FocusParams because that property has no
                // setter and the page binds to that instance.
                Step1VM.FocusParams.CoeffA = profile.FocusParams.CoeffA;
                Step1VM.FocusParams.CoeffB = profile.FocusParams.CoeffB;
                Step1VM.FocusParams.CoeffC = profile.FocusParams.CoeffC;
                Step1VM.FocusParams.IsCalibrated = profile.FocusParams.IsCalibrated;
                // Null strings from the stored profile become empty so that the SHA-256 checks and
                // text formatting never see null.
                Step1VM.FocusParams.StfSourceSha256 = profile.FocusParams.StfSourceSha256 ?? string.Empty;
                Step1VM.FocusParams.FocusConfigSourceSha256 = profile.FocusParams.FocusConfigSourceSha256 ?? string.Empty;
                Step1VM.FocusParams.StfSourcePath = profile.FocusParams.StfSourcePath ?? string.Empty;
                Step1VM.FocusParams.FocusConfigSourcePath = profile.FocusParams.FocusConfigSourcePath ?? string.Empty;
                Step1VM.FocusParams.XZFactor = profile.FocusParams.XZFactor;
                Step1VM.FocusParams.YZFactor = profile.FocusParams.YZFactor;

                // Points are replaced, not merged, so reloading never duplicates samples.
                Step1VM.FocusParams.Points.Clear();
                foreach (var p in profile.FocusParams.Points)
                {
                    Step1VM.FocusParams.Points.Add(new FocusPoint
                    {
                        Z = p.Z,
                        E = p.E,
                        IsReference = p.IsReference,
                        ScaleXPositive = p.ScaleXPositive,
                        ScaleXNegative = p.ScaleXNegative,
                        ScaleYPositive = p.ScaleYPositive,
                        ScaleYNegative = p.ScaleYNegative,
                        OffsetX = p.OffsetX,
                        OffsetY = p.OffsetY
                    });
                }

                // Profiles with schema version below 3 may lack a reference flag, so
                // NotifyProfileLoaded is asked to infer one from the lowest point.
                Step1VM.NotifyProfileLoaded(profile.SchemaVersion < 3);
            }

            // Load Step 2 (XY + Params), also when the profile is null to get defaults
            Step2VM.LoadFromProfile(profile);
        }

        /// <summary>
        /// The profile holds the children's live parameter objects rather than copies. The same
        /// readiness test as CanComplete decides between the final save and the draft slot.
        /// </summary>
        public void SaveAllData()
        {
            var profile = new CalibrationProfile
            {
                ProfileName = $"3D Galvo {FieldSizeMm} mm",
                FieldSizeMm = FieldSizeMm,

                LensParams = Step2VM.Params,
                MarkParams = Step2VM.MarkParams,
                FocusParams = Step1VM.FocusParams, 

                IsXYFrameCalibrated = Step2VM.IsXYFrameConfirmed,
                IsEdgeVerified = Step2VM.IsEdgeVerified,
                IsXYCalibrated = Step2VM.IsXYReady
            };

            if (CanComplete)
            {
                ProfileManager.SaveForField(FieldSizeMm, profile);
            }
            else
            {
                ProfileManager.SaveDraftForField(FieldSizeMm, profile);
            }
        }
    }

    /// <summary>
    /// Z Focus ViewModel - Handles Z to E curve fitting
    /// </summary>
    public class ZFocusViewModel : BaseObject
    {
        /// <summary>
        /// Heights whose difference is at most this value, in the same units as Z, count as the
        /// same sample height, both when adding points and when picking distinct points for the
        /// fit.
        /// </summary>
        private const double DuplicateZEpsilon = 0.001;
        private double _inputZ = 0;
        private double _inputE = 0;
        public string StatusMessage { get => _statusMessage; set { _statusMessage = value; RaisePropertyChanged(); } }

        public ICommand SetReferenceCommand { get; }
        public ICommand AddPointCommand { get; }
        public ICommand FitCurveCommand { get; }
        public ICommand RemovePointCommand { get; }
        public ICommand ImportMm3dFocusCommand { get; }

        public int FieldSizeMm { get; }
        public bool IsLargeField => FieldSizeMm >= 600;
        public int MinimumSampleCount => 3;
        public int RecommendedSampleCount => IsLargeField ? 5 : 3;
        /// <summary>
        /// Travel grows with field size: below 600 mm it is 30, 600 to 1199 mm it is 100, and 1200
        /// mm and up it is 150.
        /// </summary>
        public double SuggestedTravelMm => FieldSizeMm >= 1200 ? 150 : (IsLargeField ? 100 : 30);
        /// <summary>
        /// The step spreads the recommended samples evenly over the travel. A 300 mm field gives 30
        /// / 2 = 15, a 600 mm field gives 100 / 4 = 25, and a 1200 mm field gives 150 / 4 = 37.5.
        /// Math.Max keeps the divisor at 1 or more.
        /// </summary>
        public double SuggestedSampleStepMm => SuggestedTravelMm / Math.Max(1, RecommendedSampleCount - 1);
        public string FieldModeText => IsLargeField ? F("ThreeDCal_ModeLarge", FieldSizeMm) : F("ThreeDCal_ModeNormal", FieldSizeMm);
        public string ModeHint => IsLargeField
            ? F("ThreeDCal_LargeFocusHint", RecommendedSampleCount, SuggestedTravelMm)
            : F("ThreeDCal_NormalFocusHint", RecommendedSampleCount, SuggestedTravelMm);
        public string TwoPointWarning => F("ThreeDCal_TwoPointWarning", SuggestedSampleStepMm);
        /// <summary>
        /// An import counts as present only while both the STF and the CFG hashes are well-formed;
        /// InvalidateFit clears the STF hash, so any manual edit after an import turns this off.
        /// </summary>
        public bool HasImportedMm3dFocus => HasSha256(FocusParams.StfSourceSha256)
            && HasSha256(FocusParams.FocusConfigSourceSha256);
        public string ImportedMm3dFocusText => HasImportedMm3dFocus
            ? F("ThreeDCal_Mm3dFocusSource",
                ShortHash(FocusParams.StfSourceSha256),
                ShortHash(FocusParams.FocusConfigSourceSha256),
                FocusParams.XZFactor,
                FocusParams.YZFactor)
            : T("ThreeDCal_Mm3dFocusNotImported");

        /// <summary>
        /// Stage 1 is the reference step and stage 2 the sampling step; SetActiveStage clamps into
        /// that range.
        /// </summary>
        private int _activeStage = 1;
        public int ActiveStage
        {
            get => _activeStage;
            private set
            {
                if (_activeStage == value) return;
                _activeStage = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsReferenceStageActive));
                RaisePropertyChanged(nameof(IsSampleStageActive));
            }
        }
        public bool IsReferenceStageActive => ActiveStage == 1;
        public bool IsSampleStageActive => ActiveStage == 2;
        public string SampleProgressText => F(
            "ThreeDCal_SampleProgress",
            GetDistinctValidPoints().Count,
            RecommendedSampleCount);

        /// <summary>
        /// Only a flagged point with finite Z and E counts, so a reference holding NaN does not
        /// unlock fitting.
        /// </summary>
        public bool HasReferencePoint => FocusParams.Points.Any(point =>
            point != null && point.IsReference && double.IsFinite(point.Z) && double.IsFinite(point.E));
        public bool IsFocusReady => HasValidFocusCalibration();
        /// <summary>
        /// Normal fields need only a valid fit, which already requires three distinct points; large
        /// fields also need the recommended five distinct heights.
        /// </summary>
        public bool IsCompletionReady => IsFocusReady &&
            (!IsLargeField || GetDistinctValidPoints().Count >= RecommendedSampleCount);

        public bool HasInitialRatio => TryGetInitialDacPerMm(out _);
        public string InitialRatioText => TryGetInitialDacPerMm(out var ratio)
            ? F("ThreeDCal_InitialRatioValue", ratio)
            : T("ThreeDCal_InitialRatioWaiting");
        public string InitialRatioHelp => F("ThreeDCal_InitialRatioHelp", GetInitialRatioSpanMm());

        public double InputZ { get => _inputZ; set { _inputZ = value; RaisePropertyChanged(); } }
        public double InputE { get => _inputE; set { _inputE = value; RaisePropertyChanged(); } }

        public FocusCalibrationParams FocusParams { get; } = new FocusCalibrationParams();


        public ZFocusViewModel() : this(ProfileManager.LoadCurrentFieldSize())
        {
        }

        /// <summary>
        /// The initial prompt is shown until a profile load, an edit or a fit replaces it.
        /// </summary>
        private string _statusMessage = T("ZFocus_AddThreePoints");

        public ZFocusViewModel(int fieldSizeMm)
        {
            FieldSizeMm = ProfileManager.NormalizeFieldSize(fieldSizeMm);
            SetReferenceCommand = new RelayCommand(this.SetReference);
            AddPointCommand = new RelayCommand(this.AddPoint);
            FitCurveCommand = new RelayCommand(this.FitCurve);
            RemovePointCommand = new RelayCommand<FocusPoint>(this.RemovePoint);
            ImportMm3dFocusCommand = new RelayCommand(this.ImportMm3dFocus);
        }

        public void SetActiveStage(int stage)
        {
            ActiveStage = Math.Clamp(stage, 1, 2);
        }

        /// <summary>
        /// When legacy inference is requested and points exist without a reference, the finite
        /// point with the lowest Z becomes the reference. Example: points at Z 20, 5 and 10 with no
        /// flag mark the point at Z 5. Progress is re-raised before the status so the message
        /// matches the updated readiness.
        /// </summary>
        public void NotifyProfileLoaded(bool inferLegacyReference = false)
        {
            if (inferLegacyReference && FocusParams.Points.Count > 0 && !HasReferencePoint)
            {
                var firstByHeight = FocusParams.Points
                    .Where(point => point != null && double.IsFinite(point.Z) && double.IsFinite(point.E))
                    .OrderBy(point => point.Z)
                    .FirstOrDefault();
                if (firstByHeight != null) firstByHeight.IsReference = true;
            }
            NotifyProgressChanged();
            StatusMessage = IsFocusReady
                ? F("ThreeDCal_ProfileFocusLoaded", FocusParams.Points.Count)
                : T("ZFocus_AddThreePoints");
        }

        /// <summary>
        /// An existing reference is moved to the entered values; otherwise a point already at that
        /// height is promoted; otherwise a new point is added. All other points lose the flag, so
        /// at most one reference remains. Z then advances by one suggested step to prefill the next
        /// sample.
        /// </summary>
        private void SetReference()
        {
            if (!HasFiniteInput())
            {
                StatusMessage = T("ThreeDCal_InvalidFocusPoint");
                return;
            }

            var reference = FocusParams.Points.FirstOrDefault(point => point.IsReference);
            if (reference == null)
            {
                reference = FocusParams.Points.FirstOrDefault(point => NearlyEqual(point.Z, InputZ));
                if (reference == null)
                {
                    reference = new FocusPoint();
                    FocusParams.Points.Add(reference);
                }
            }

            foreach (var point in FocusParams.Points)
            {
                point.IsReference = ReferenceEquals(point, reference);
            }

            reference.Z = InputZ;
            reference.E = InputE;
            InvalidateFit();
            StatusMessage = F("ThreeDCal_ReferenceSaved", InputZ, InputE);
            InputZ = InputZ + SuggestedSampleStepMm;
        }

        /// <summary>
        /// Any existing point within DuplicateZEpsilon of the input height blocks the add,
        /// including the reference point.
        /// </summary>
        private void AddPoint()
        {
            if (!HasFiniteInput())
            {
                StatusMessage = T("ThreeDCal_InvalidFocusPoint");
                return;
            }

            if (FocusParams.Points.Any(point => NearlyEqual(point.Z, InputZ)))
            {
                StatusMessage = F("ThreeDCal_DuplicateFocusHeight", InputZ);
                return;
            }

            // New points carry only Z and E; scale and offset values come only from imports or
            // loaded profiles.
            FocusParams.Points.Add(new FocusPoint { Z = InputZ, E = InputE });
            InvalidateFit();
            // The count shown is all stored points, not the distinct valid ones used by
            // SampleProgressText.
            StatusMessage = F(
                "ThreeDCal_SampleAdded",
                FocusParams.Points.Count,
                RecommendedSampleCount);
            InputZ = InputZ + SuggestedSampleStepMm;
        }

        /// <summary>
        /// Removing a point always drops the fit, even if the removed point was a duplicate that
        /// the fit ignored.
        /// </summary>
        private void RemovePoint(FocusPoint point)
        {
            if (point == null) return;
            FocusParams.Points.Remove(point);
            InvalidateFit();
            StatusMessage = T("ZFocus_AddThreePoints");
        }

        /// <summary>
        /// Fitting needs a valid reference and at least three distinct finite heights; failure
        /// clears IsCalibrated so readiness drops.
        /// </summary>
        private void FitCurve()
        {
            var points = GetDistinctValidPoints();
            if (!HasReferencePoint || points.Count < MinimumSampleCount)
            {
                FocusParams.IsCalibrated = false;
                StatusMessage = T("ThreeDCal_NeedReferenceAndSamples");
                NotifyProgressChanged();
                return;
            }
            // The points are sorted by Z, so the first and last give the full span; a span this
            // small would make the slope below meaningless.
            if (Math.Abs(points[^1].Z - points[0].Z) <= DuplicateZEpsilon)
            {
                FocusParams.IsCalibrated = false;
                StatusMessage = T("ThreeDCal_FocusSpanTooSmall");
                NotifyProgressChanged();
                return;
            }

            // A straight line through the end points is stored first as a fallback. Example: Z 0,
            // E 100 and Z 10, E 300 give slope 20 and intercept 100, so A = 0, B = 20, C = 100.
            double initialZSpan = points[^1].Z - points[0].Z;
            double initialSlope = (points[^1].E - points[0].E) / initialZSpan;
            double initialIntercept = points[0].E - initialSlope * points[0].Z;
            FocusParams.CoeffA = 0;
            FocusParams.CoeffB = initialSlope;
            FocusParams.CoeffC = initialIntercept;
            try
            {
                // The quadratic replaces the line only when all three coefficients are finite; an
                // exception from the fit also leaves the line in place.
                var (a, b, c) = MathUtils.FitQuadratic(points);
                if (double.IsFinite(a) && double.IsFinite(b) && double.IsFinite(c))
                {
                    FocusParams.CoeffA = a;
                    FocusParams.CoeffB = b;
                    FocusParams.CoeffC = c;
                }
            }
            catch { }

            // The fit counts as done even below the recommended count; the message then reports it
            // as preliminary.
            FocusParams.IsCalibrated = true;
            StatusMessage = points.Count >= RecommendedSampleCount
                ? F("ThreeDCal_StfMappingReady", points.Count, points[0].Z, points[^1].Z)
                : F("ThreeDCal_FitPreliminary", points.Count, RecommendedSampleCount);
            NotifyProgressChanged();
        }

        /// <summary>
        /// The focus configuration must sit next to the chosen .stf with the same name and a .cfg
        /// extension. Only the listed exception types become a status message; any other error
        /// propagates.
        /// </summary>
        private void ImportMm3dFocus()
        {
            var dialog = new OpenFileDialog
            {
                Title = T("ThreeDCal_ImportMm3dFocusTitle"),
                Filter = "MM3D STF V3 (*.stf)|*.stf|All files (*.*)|*.*",
                DefaultExt = ".stf",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog() != true) return;

            string stfPath = dialog.FileName;
            string cfgPath = Path.ChangeExtension(stfPath, ".cfg");
            try
            {
                Mm3dStfV3Table table = Mm3dStfV3Parser.Load(stfPath);
                if (!File.Exists(cfgPath))
                    throw new InvalidDataException(F("ThreeDCal_Mm3dFocusCfgMissing", Path.GetFileName(cfgPath)));

                Mm3dFocusConfig config = Mm3dFocusConfigParser.Load(cfgPath);
                // The configuration validates the table before any point is changed, so a rejected
                // pair leaves the current points untouched.
                config.ValidateStfTable(table);
                if (table.Rows.Count < MinimumSampleCount)
                    throw new InvalidDataException(F("ThreeDCal_Mm3dFocusTooFewRows", table.Rows.Count, MinimumSampleCount));

                // The row whose Z is closest to zero becomes the reference, and ties go to the
                // lower index. Rows at -10, 0 and 10 pick index 1; rows at -5 and 5 pick index 0.
                int referenceIndex = Enumerable.Range(0, table.Rows.Count)
                    .OrderBy(index => Math.Abs(table.Rows[index].Z))
                    .ThenBy(index => index)
                    .First();
                FocusParams.Points.Clear();
                for (int index = 0; index < table.Rows.Count; index++)
                {
                    Mm3dStfV3Row row = table.Rows[index];
                    // The table's FocusS column becomes E, and the per-height scale and offset
                    // values are carried over unchanged.
                    FocusParams.Points.Add(new FocusPoint
                    {
                        Z = row.Z,
                        E = row.FocusS,
                        IsReference = index == referenceIndex,
                        ScaleXPositive = row.ScaleXPositive,
                        ScaleXNegative = row.ScaleXNegative,
                        ScaleYPositive = row.ScaleYPositive,
                        ScaleYNegative = row.ScaleYNegative,
                        OffsetX = row.OffsetX,
                        OffsetY = row.OffsetY
                    });
                }
                FocusParams.XZFactor = config.XZFactor;
                FocusParams.YZFactor = config.YZFactor;
                FocusParams.IsCalibrated = false;
                // The fit runs before the source hashes and paths are stored; FitCurve does not
                // clear them, but its progress notice is raised before they exist, so progress is
                // raised again at the end.
                FitCurve();
                FocusParams.StfSourceSha256 = table.SourceSha256;
                FocusParams.StfSourcePath = Path.GetFullPath(stfPath);
                FocusParams.FocusConfigSourceSha256 = config.SourceSha256;
                FocusParams.FocusConfigSourcePath = Path.GetFullPath(cfgPath);
                StatusMessage = F(
                    "ThreeDCal_Mm3dFocusImported",
                    table.Rows.Count,
                    table.Rows.Min(row => row.Z),
                    table.Rows.Max(row => row.Z),
                    config.XZFactor,
                    config.YZFactor,
                    ShortHash(table.SourceSha256),
                    ShortHash(config.SourceSha256));
                NotifyProgressChanged();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException
                or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
            {
                StatusMessage = F("ThreeDCal_Mm3dFocusImportFailed", ex.Message);
            }
        }

        private bool HasFiniteInput() => double.IsFinite(InputZ) && double.IsFinite(InputE);
        /// <summary>
        /// All conditions are rechecked from the current points and coefficients, so stale
        /// IsCalibrated cannot mark a fit ready once points drop below three.
        /// </summary>
        private bool HasValidFocusCalibration() => HasReferencePoint && FocusParams.IsCalibrated &&
            GetDistinctValidPoints().Count >= MinimumSampleCount &&
            double.IsFinite(FocusParams.CoeffA) && double.IsFinite(FocusParams.CoeffB) && double.IsFinite(FocusParams.CoeffC);
        private static bool NearlyEqual(double first, double second) => Math.Abs(first - second) <= DuplicateZEpsilon;
        /// <summary>
        /// Finite, non-null points are sorted by Z, and a point is kept only if it is farther than
        /// the epsilon from the last kept one. Because the sort is stable, the earliest entry of a
        /// cluster wins. Example: Z 0, 0.0005 and 0.0012 keep 0 and 0.0012.
        /// </summary>
        private List<FocusPoint> GetDistinctValidPoints()
        {
            var distinct = new List<FocusPoint>();
            foreach (var point in FocusParams.Points
                .Where(point => point != null && double.IsFinite(point.Z) && double.IsFinite(point.E))
                .OrderBy(point => point.Z))
            {
                if (distinct.Count == 0 || !NearlyEqual(distinct[^1].Z, point.Z)) distinct.Add(point);
            }
            return distinct;
        }
        /// <summary>
        /// The ratio is the E-per-Z slope from the reference to the nearest point at a different
        /// height. Example: reference Z 0, E 1000 and neighbor Z 15, E 1300 give 20. It fails
        /// without a reference or neighbor, or when the result is not finite.
        /// </summary>
        private bool TryGetInitialDacPerMm(out double ratio)
        {
            ratio = 0;
            var reference = FocusParams.Points.FirstOrDefault(point => point.IsReference);
            if (reference == null) return false;
            var neighbor = FocusParams.Points
                .Where(point => !ReferenceEquals(point, reference) && !NearlyEqual(point.Z, reference.Z))
                .OrderBy(point => Math.Abs(point.Z - reference.Z))
                .FirstOrDefault();
            if (neighbor == null) return false;
            ratio = (neighbor.E - reference.E) / (neighbor.Z - reference.Z);
            return double.IsFinite(ratio);
        }
        /// <summary>
        /// The neighbor is found with the same rule as TryGetInitialDacPerMm, so the help text
        /// states the span behind the shown ratio; without one it falls back to the suggested step.
        /// </summary>
        private double GetInitialRatioSpanMm()
        {
            var reference = FocusParams.Points.FirstOrDefault(point => point.IsReference);
            var neighbor = reference == null ? null : FocusParams.Points
                .Where(point => !ReferenceEquals(point, reference) && !NearlyEqual(point.Z, reference.Z))
                .OrderBy(point => Math.Abs(point.Z - reference.Z))
                .FirstOrDefault();
            return neighbor == null ? SuggestedSampleStepMm : Math.Abs(neighbor.Z - reference.Z);
        }
        /// <summary>
        /// Any edit to the points drops the fit and the STF source link, while the configuration
        /// hash and the Z factors stay.
        /// </summary>
        private void InvalidateFit()
        {
            FocusParams.IsCalibrated = false;
            FocusParams.StfSourceSha256 = string.Empty;
            FocusParams.StfSourcePath = string.Empty;
            NotifyProgressChanged();
        }
        private void NotifyProgressChanged()
        {
            RaisePropertyChanged(nameof(HasReferencePoint));
            RaisePropertyChanged(nameof(IsFocusReady));
            RaisePropertyChanged(nameof(IsCompletionReady));
            RaisePropertyChanged(nameof(SampleProgressText));
            RaisePropertyChanged(nameof(HasInitialRatio));
            RaisePropertyChanged(nameof(InitialRatioText));
            RaisePropertyChanged(nameof(InitialRatioHelp));
            RaisePropertyChanged(nameof(HasImportedMm3dFocus));
            RaisePropertyChanged(nameof(ImportedMm3dFocusText));
        }

        /// <summary>
        /// Accepts exactly 64 hexadecimal characters in either case; null fails because the length
        /// comparison yields false.
        /// </summary>
        private static bool HasSha256(string value) =>
            value?.Length == 64 && value.All(character => character is (>= '0' and <= '9')
                or (>= 'a' and <= 'f') or (>= 'A' and <= 'F'));

        /// <summary>
        /// Shows the first 12 hex characters in lower case, or a dash when the value is not a
        /// well-formed hash.
        /// </summary>
        private static string ShortHash(string value)
        {
            return HasSha256(value) ? value[..12].ToLowerInvariant() : "-";
        }
    }
}
