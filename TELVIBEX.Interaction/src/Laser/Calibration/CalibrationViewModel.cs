/*
 * Holds the lens-correction and marking parameters for one field size and drives the XY
 * calibration through stage 3 (apply a measured test frame, then confirm a retest) and stage 4
 * (edge verification). Progress is a chain of three flags: applied measurement, confirmed retest,
 * and verified edge. Clearing an earlier flag also clears the later ones, and editing the target,
 * the measured sizes or any Params property except FieldSize clears all three. IsXYReady is true
 * only when all three hold. State is read from ProfileManager when the object is built, can be
 * replaced from a file or another profile, and SaveState writes it back as either a complete
 * profile or a draft.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Interaction.Editors.Toolkits;
using TELVIBEX.Interaction.Editors.Toolkits.Laser;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Laser.Calibration
{
    public class CalibrationViewModel : BaseObject
    {
        /// <summary>
        /// Normalized once in the constructor and never changed. Profile lookups, saving and the
        /// field-size check on loaded files all use it.
        /// </summary>
        private readonly int _fieldSizeMm;

        public LensCorrectionParams Params { get; } = new LensCorrectionParams();
        public MarkingParams MarkParams { get; } = new MarkingParams();

        public ICommand ApplyFrameMeasurementCommand { get; }
        public ICommand ConfirmFrameRetestCommand { get; }
        public ICommand CalculateScaleXCommand { get; }
        public ICommand CalculateScaleYCommand { get; }
        public ICommand SaveProfileCommand { get; }
        public ICommand LoadProfileCommand { get; }

        /// <summary>
        /// Starts on the frame stage. SetActiveStage clamps every request into stage 3 or stage 4.
        /// </summary>
        private int _activeStage = 3;
        private string _statusMessage = Tr.T("ThreeDCal_XYWaiting");
        /// <summary>
        /// Together with the next two fields, these record the numbers from the last successful
        /// apply in this instance. They stay null until that first apply, and
        /// IsSameAppliedMeasurement compares against them.
        /// </summary>
        private double? _lastAppliedTargetMm;
        private double? _lastAppliedWidthMm;
        private double? _lastAppliedHeightMm;
        private bool _hasAppliedMeasurement;
        /// <summary>
        /// Set only while LoadFromProfile copies values into Params, so that Params_PropertyChanged
        /// does not treat loaded values as user edits.
        /// </summary>
        private bool _suppressCorrectionInvalidation;
        private double _frameTargetMm;
        private double _measuredWidthMm;
        private double _measuredHeightMm;
        private double _retestWidthMm;
        private double _retestHeightMm;
        private bool _isXYFrameConfirmed;
        private bool _isEdgeVerified;

        /// <summary>
        /// Uses the field size currently selected in ProfileManager.
        /// </summary>
        public CalibrationViewModel() : this(ProfileManager.LoadCurrentFieldSize())
        {
        }

        public CalibrationViewModel(int fieldSizeMm)
        {
            _fieldSizeMm = ProfileManager.NormalizeFieldSize(fieldSizeMm);
            // The target frame is 80% of the field, rounded to 0.1 mm. A 300 mm field gives 240.0
            // and a 175 mm field gives 140.0. The measured and retest sizes start equal to it, so
            // the first ratio is 1.
            _frameTargetMm = Math.Round(_fieldSizeMm * 0.8, 1);
            _measuredWidthMm = _frameTargetMm;
            _measuredHeightMm = _frameTargetMm;
            _retestWidthMm = _frameTargetMm;
            _retestHeightMm = _frameTargetMm;
            ApplyFrameMeasurementCommand = new RelayCommand(ApplyFrameMeasurement);
            ConfirmFrameRetestCommand = new RelayCommand(ConfirmFrameRetest);
            CalculateScaleXCommand = new RelayCommand(() => OpenScaleCalculator(true));
            CalculateScaleYCommand = new RelayCommand(() => OpenScaleCalculator(false));
            SaveProfileCommand = new RelayCommand(ExecuteSaveProfile);
            LoadProfileCommand = new RelayCommand(ExecuteLoadProfile);

            // Runs before the PropertyChanged subscription below, so copying the loaded values
            // into Params does not invalidate the verification state that was just loaded.
            LoadFieldProfile();

            Params.PropertyChanged += Params_PropertyChanged;
        }

        public int FieldSizeMm => _fieldSizeMm;

        // XY 階段依視野尺寸切換方法，600 mm 以上使用大視野驗證順序。
        public bool IsLargeField => _fieldSizeMm >= 600;

        public string FieldModeText => IsLargeField
            ? Tr.F("ThreeDCal_ModeLarge", _fieldSizeMm)
            : Tr.F("ThreeDCal_ModeNormal", _fieldSizeMm);

        public string EdgeVerificationHint => IsLargeField
            ? Tr.T("ThreeDCal_LargeEdgeVerification")
            : Tr.T("ThreeDCal_NormalEdgeVerification");

        /// <summary>
        /// Raising the two derived stage flags here keeps bindings to IsFrameStageActive and
        /// IsEdgeStageActive in step with the stage.
        /// </summary>
        public int ActiveStage
        {
            get => _activeStage;
            private set
            {
                if (_activeStage == value)
                    return;

                _activeStage = value;
                RaisePropertyChanged(nameof(ActiveStage));
                RaisePropertyChanged(nameof(IsFrameStageActive));
                RaisePropertyChanged(nameof(IsEdgeStageActive));
            }
        }

        public bool IsFrameStageActive => ActiveStage == 3;
        public bool IsEdgeStageActive => ActiveStage == 4;
        public double FrameTargetMm
        {
            get => _frameTargetMm;
            set
            {
                // Changes within 1e-6 are ignored, so setting the same value again does not throw
                // away calibration progress.
                if (Math.Abs(_frameTargetMm - value) <= 0.000001)
                    return;

                _frameTargetMm = value;
                // A new target makes the applied scale, the retest and the edge check all stale.
                InvalidateAppliedMeasurement();
                RaisePropertyChanged(nameof(FrameTargetMm));
            }
        }

        public double MeasuredWidthMm
        {
            get => _measuredWidthMm;
            set
            {
                if (Math.Abs(_measuredWidthMm - value) <= 0.000001)
                    return;

                // 修改測得寬度後必須重新套用
                _measuredWidthMm = value;
                InvalidateAppliedMeasurement();
                RaisePropertyChanged(nameof(MeasuredWidthMm));
            }
        }

        public double MeasuredHeightMm
        {
            get => _measuredHeightMm;
            set
            {
                if (Math.Abs(_measuredHeightMm - value) <= 0.000001)
                    return;

                // 修改測得高度後必須重新套用
                _measuredHeightMm = value;
                InvalidateAppliedMeasurement();
                RaisePropertyChanged(nameof(MeasuredHeightMm));
            }
        }

        /// <summary>
        /// Set only from within this class. LoadVerificationState also writes the backing field
        /// directly.
        /// </summary>
        public bool HasAppliedMeasurement
        {
            get => _hasAppliedMeasurement;
            private set
            {
                if (_hasAppliedMeasurement == value)
                    return;

                _hasAppliedMeasurement = value;
                RaisePropertyChanged(nameof(HasAppliedMeasurement));
            }
        }

        public double RetestWidthMm
        {
            get => _retestWidthMm;
            set
            {
                if (Math.Abs(_retestWidthMm - value) <= 0.000001)
                    return;

                // 重新輸入復測值後舊的確認狀態立即失效
                _retestWidthMm = value;
                InvalidateRetestConfirmation();
                RaisePropertyChanged(nameof(RetestWidthMm));
            }
        }

        public double RetestHeightMm
        {
            get => _retestHeightMm;
            set
            {
                if (Math.Abs(_retestHeightMm - value) <= 0.000001)
                    return;

                // 高度復測值同樣不能沿用舊確認狀態
                _retestHeightMm = value;
                InvalidateRetestConfirmation();
                RaisePropertyChanged(nameof(RetestHeightMm));
            }
        }

        /// <summary>
        /// Setting this to false also clears the edge flag directly, so stage 4 cannot stay
        /// complete on top of an unconfirmed frame, and it posts the recheck status. Setting it to
        /// true posts no message; the caller sets one.
        /// </summary>
        public bool IsXYFrameConfirmed
        {
            get => _isXYFrameConfirmed;
            private set
            {
                if (_isXYFrameConfirmed == value)
                    return;

                _isXYFrameConfirmed = value;

                // XY 重新驗證時，Edge 的完成狀態也需一併失效
                if (!value && _isEdgeVerified)
                {
                    _isEdgeVerified = false;
                    RaisePropertyChanged(nameof(IsEdgeVerified));
                }

                RaisePropertyChanged(nameof(IsXYFrameConfirmed));
                NotifyCompletionChanged();

                if (!value)
                    StatusMessage = Tr.T("ThreeDCal_XYNeedsRecheck");
            }
        }

        /// <summary>
        /// Public so a checkbox can bind to it. A request for true before the frame is confirmed is
        /// refused, and PropertyChanged is still raised so the bound control falls back to false.
        /// After a real change, the status shows completion only if all three flags hold.
        /// </summary>
        public bool IsEdgeVerified
        {
            get => _isEdgeVerified;
            set
            {
                if (value && !IsXYFrameConfirmed)
                {
                    StatusMessage = Tr.T("ThreeDCal_EdgeNeedsXYFirst");
                    RaisePropertyChanged(nameof(IsEdgeVerified));
                    return;
                }

                if (_isEdgeVerified == value)
                    return;

                _isEdgeVerified = value;
                RaisePropertyChanged(nameof(IsEdgeVerified));
                NotifyCompletionChanged();
                StatusMessage = IsXYReady ? Tr.T("ThreeDCal_XYComplete") : Tr.T("ThreeDCal_EdgeWaiting");
            }
        }

        public bool IsXYReady
        {
            // A computed value, so every setter that affects its inputs calls
            // NotifyCompletionChanged.
            get => HasAppliedMeasurement && IsXYFrameConfirmed && IsEdgeVerified;
        }

        /// <summary>
        /// 視窗底部狀態列專屬訊息字串
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            // Raises the change even when the text is the same.
            set {_statusMessage = value; RaisePropertyChanged(nameof(StatusMessage)); }
        }

        public void SetActiveStage(int stage)
        {
            // Out-of-range requests snap to the nearest stage. For example, 5 becomes 4 and 1
            // becomes 3.
            ActiveStage = Math.Clamp(stage, 3, 4);
        }

        private void LoadFieldProfile()
        {
            // 每次啟動都重新讀檔，不直接吃視窗中一次性保留的資料。
            var profile = ProfileManager.LoadForField(_fieldSizeMm);
            if (profile?.LensParams != null)
                CopyValues(profile.LensParams, Params);
            if (profile?.MarkParams != null)
                CopyValues(profile.MarkParams, MarkParams);
            // The field size is forced to this instance's value even if the stored parameters
            // carry another one.
            Params.FieldSize = _fieldSizeMm;
            LoadVerificationState(profile);
            StatusMessage = IsXYReady ? Tr.T("ThreeDCal_XYProfileLoaded") : Tr.T("ThreeDCal_XYWaiting");
        }

        /// <summary>
        /// Writes the backing fields rather than the setters. This skips their status messages and
        /// the edge guard, and the constructor path relies on it. A stored edge flag counts only
        /// when the frame is also marked calibrated. A confirmed frame implies an applied
        /// measurement.
        /// </summary>
        public void LoadVerificationState(CalibrationProfile profile)
        {
            if (profile == null)
                return;

            // 階段四可能將 Edge 標記為 false，但 XY 完成狀態仍需保留。
            var xyFrameConfirmed = profile.IsXYFrameCalibrated;
            // The last-applied values are not restored here. The duplicate check in
            // ApplyFrameMeasurement therefore only knows about applies made in this instance.
            _hasAppliedMeasurement = xyFrameConfirmed;
            _isXYFrameConfirmed = xyFrameConfirmed;
            _isEdgeVerified = xyFrameConfirmed && profile.IsEdgeVerified;
            RaisePropertyChanged(nameof(HasAppliedMeasurement));
            RaisePropertyChanged(nameof(IsXYFrameConfirmed));
            RaisePropertyChanged(nameof(IsEdgeVerified));
            NotifyCompletionChanged();
        }

        /// <summary>
        /// 外部直接從 Profile 物件載入視窗狀態 (供嚮導工具保持模式同步)
        /// </summary>
        public void LoadFromProfile(CalibrationProfile profile)
        {
            if (profile == null) return;

            // The try/finally clears the flag even if a copy throws. Without that, later edits to
            // Params would stop invalidating the calibration.
            _suppressCorrectionInvalidation = true;
            try
            {
                CopyValues(profile.LensParams, Params);
                CopyValues(profile.MarkParams, MarkParams);
                Params.FieldSize = _fieldSizeMm;
                LoadVerificationState(profile);
            }
            finally
            {
                _suppressCorrectionInvalidation = false;
            }
        }

        private void Params_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // FieldSize is skipped because the loaders assign it after every copy.
            if (_suppressCorrectionInvalidation || e.PropertyName == nameof(LensCorrectionParams.FieldSize))
                return;

            // 校正參數改變，代表舊的驗證數字已經失效
            InvalidateAppliedMeasurement();
            StatusMessage = Tr.T("ThreeDCal_XYNeedsRecheck");
        }

        private void ApplyFrameMeasurement()
        {
            // NaN, infinity, zero and negative values all clear every stage instead of producing a
            // scale factor.
            if (!double.IsFinite(FrameTargetMm) || !double.IsFinite(MeasuredWidthMm) ||
                !double.IsFinite(MeasuredHeightMm) || FrameTargetMm <= 0.0 ||
                MeasuredWidthMm <= 0.0 || MeasuredHeightMm <= 0.0)
            {
                InvalidateAppliedMeasurement();
                StatusMessage = Tr.T("ThreeDCal_InvalidFrameMeasurement");
                return;
            }

            // 防止重複套用；確認不再需要套用第二次。
            if (IsSameAppliedMeasurement())
            {
                StatusMessage = Tr.T("ThreeDCal_FrameAlreadyApplied");
                return;
            }

            // 直接將目標框與量測實際框的 MM 尺寸比較，並疊加套用
            var scaleXDelta = FrameTargetMm / MeasuredWidthMm;
            var scaleYDelta = FrameTargetMm / MeasuredHeightMm;

            // If Params reports these changes, Params_PropertyChanged clears the stages at this
            // point. HasAppliedMeasurement is therefore set true only after both scale updates.
            Params.ScaleX *= scaleXDelta;
            Params.ScaleY *= scaleYDelta;
            _lastAppliedTargetMm = FrameTargetMm;
            _lastAppliedWidthMm = MeasuredWidthMm;
            _lastAppliedHeightMm = MeasuredHeightMm;
            HasAppliedMeasurement = true;

            // A new scale needs a new retest and a new edge check.
            IsXYFrameConfirmed = false;
            IsEdgeVerified = false;
            // The retest sizes reset to the target through their fields, and their changes are
            // raised by hand.
            _retestWidthMm = FrameTargetMm;
            _retestHeightMm = FrameTargetMm;
            RaisePropertyChanged(nameof(RetestWidthMm));
            RaisePropertyChanged(nameof(RetestHeightMm));
            StatusMessage = Tr.F("ThreeDCal_FrameApplied", Params.ScaleX, Params.ScaleY);
        }

        private bool IsSameAppliedMeasurement()
        {
            // All three values must match the last apply within 1e-6.
            return HasAppliedMeasurement && _lastAppliedTargetMm.HasValue
                && Math.Abs(_lastAppliedTargetMm.Value - FrameTargetMm) <= 0.000001
                && Math.Abs((_lastAppliedWidthMm ?? 0.0) - MeasuredWidthMm) <= 0.000001
                && Math.Abs((_lastAppliedHeightMm ?? 0.0) - MeasuredHeightMm) <= 0.000001;
        }

        private void ConfirmFrameRetest()
        {
            // A retest only makes sense after a scale has been applied.
            if (!HasAppliedMeasurement)
            {
                StatusMessage = Tr.T("ThreeDCal_RetestNeedsApply");
                return;
            }

            // 復測值不存在、為零或負數就無法證明 XY 結果已經完成。
            if (!double.IsFinite(RetestWidthMm) || !double.IsFinite(RetestHeightMm) ||
                RetestWidthMm <= 0.0 || RetestHeightMm <= 0.0)
            {
                InvalidateRetestConfirmation();
                StatusMessage = Tr.T("ThreeDCal_InvalidRetestMeasurement");
                return;
            }

            IsXYFrameConfirmed = true;
            // Confirming the frame again always reopens stage 4, even if the edge was verified
            // before.
            IsEdgeVerified = false;
            StatusMessage = Tr.F("ThreeDCal_RetestConfirmed", RetestWidthMm, RetestHeightMm);
        }

        /// <summary>
        /// Clearing the frame flag in the second step already clears the edge flag. The third step
        /// is a no-op unless the frame flag was already false.
        /// </summary>
        private void InvalidateAppliedMeasurement()
        {
            HasAppliedMeasurement = false;
            IsXYFrameConfirmed = false;
            IsEdgeVerified = false;
        }

        private void InvalidateRetestConfirmation()
        {
            IsXYFrameConfirmed = false;
            IsEdgeVerified = false;
        }

        /// <summary>
        /// Copies every public property of T that has both a getter and a setter, using reflection
        /// over the declared type T. Properties that exist only on a derived runtime type are not
        /// copied. Reference-typed values are assigned as they are, not cloned. A null source or
        /// target does nothing.
        /// </summary>
        private static void CopyValues<T>(T data, T target)
        {
            if (data == null || target == null) return;
            foreach (var p in typeof(T).GetProperties())
            {
                if (p.CanRead && p.CanWrite)
                    p.SetValue(target, p.GetValue(data));
            }
        }

        private void ExecuteSaveProfile()
        {
            // For a FieldSize of 300, the suggested file name is Correction_300mm. Cancelling the
            // dialog saves nothing.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Strings.WTitle_SaveCalibProfile,
                Filter = Tr.T("ThreeDCal_ProfileJsonFilter"),
                FileName = $"Correction_{Params.FieldSize}mm"
            };
            if (dlg.ShowDialog() == true)
            {
                var profile = CreateProfile("UserCustom");
                ProfileManager.SaveProfile(dlg.FileName, profile);
            }
        }

        private void ExecuteLoadProfile()
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Tr.T("WTitle_LoadCalibProfile"),
                Filter = Tr.T("ThreeDCal_ProfileJsonFilter")
            };

            if (fileDialog.ShowDialog() == true)
            {
                var profile = ProfileManager.LoadProfile(fileDialog.FileName);
                // The file is rejected if it cannot be read, its field size differs, or its lens
                // FieldSize is more than 0.001 away. A profile without LensParams compares as 0
                // and so mismatches any nonzero field.
                if (profile == null ||
                    profile.FieldSizeMm != _fieldSizeMm ||
                    Math.Abs((profile.LensParams?.FieldSize ?? 0.0) - _fieldSizeMm) > 0.001)
                {
                    StatusMessage = Tr.T("ThreeDCal_ProfileFieldMismatch");
                    return;
                }

                // 載入 MODE 設定JSON也需要還原對齊擋板完成情況（已經畫到幾號）
                LoadFromProfile(profile);
                StatusMessage = Tr.T("ThreeDCal_XYProfileLoaded");
            }
        }

        /// <summary>
        /// IsXYCalibrated is stored as the full three-flag readiness. The other two flags are
        /// stored on their own.
        /// </summary>
        private CalibrationProfile CreateProfile(string name) => new(name, Params, MarkParams)
        {
            FieldSizeMm = _fieldSizeMm,
            IsXYFrameCalibrated = IsXYFrameConfirmed,
            IsEdgeVerified = IsEdgeVerified,
            IsXYCalibrated = IsXYReady
        };

        private void OpenScaleCalculator(bool isX)
        {
            var win = new ScaleCalculatorWindow(Params.FieldSize)
            {
                Owner = Application.Current?.Windows.OfType<Window>().SingleOrDefault(w => w.IsActive)
            };

            if (win.ShowDialog() == true)
            {
                // The calculator's ratio multiplies the chosen axis scale. For example, a ratio of
                // 1.01 on a ScaleX of 0.99 gives 0.9999.
                if (isX) Params.ScaleX *= win.CalculatedRatio;
                else Params.ScaleY *= win.CalculatedRatio;

                // Called explicitly, so the stages are cleared whether or not Params raises
                // PropertyChanged for the scale.
                InvalidateAppliedMeasurement();
                StatusMessage = Tr.T("ThreeDCal_XYNeedsRecheck");
            }
        }

        public void SaveState()
        {
            // The stored profile is reloaded and only the parameters and the three flags are
            // overwritten. Any other stored data keeps its values from the file.
            var profile = ProfileManager.LoadForField(_fieldSizeMm);
            profile.LensParams = Params;
            profile.MarkParams = MarkParams;
            profile.IsXYFrameCalibrated = IsXYFrameConfirmed;
            profile.IsEdgeVerified = IsEdgeVerified;
            profile.IsXYCalibrated = IsXYReady;

            // ProfileManager decides whether the profile counts as complete. Complete profiles go
            // to the field's main store, and anything else goes to its draft store.
            if (ProfileManager.IsComplete(profile, _fieldSizeMm))
                ProfileManager.SaveForField(_fieldSizeMm, profile);
            else
                ProfileManager.SaveDraftForField(_fieldSizeMm, profile);
        }

        private void NotifyCompletionChanged()
        {
            RaisePropertyChanged(nameof(IsXYReady));
        }
    }
}
