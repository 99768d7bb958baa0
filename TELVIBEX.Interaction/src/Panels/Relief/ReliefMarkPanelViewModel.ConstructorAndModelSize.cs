using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        #region 属性 - 加工

        private int _totalCount = 200;
#if false // repeat: the copy built is in ReliefMarkPanelViewModel.cs
        public int TotalCount
        {
            get => _totalCount;
            set
            {
                // The range is inclusive. Out-of-range values throw before anything changes, and
                // an equal value raises nothing.
                if (value < 0 || value > 999999) throw new BusinessException("点数必须在 0 ~ 999999 之间");
                if (_totalCount != value) { _totalCount = value; RaisePropertyChanged(nameof(TotalCount)); }
            }
        }
#endif

        #endregion

        #region 属性 - 动态阵列

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.cs
        private int _totalMarkCount;
#endif
#if false // repeat: the copy built is in ReliefMarkPanelViewModel.cs
        /// <summary>累计已打点总数。点「生成阵列」时按最终 CSV 点数**累加**；点「清零」重置为 0。</summary>
        public int TotalMarkCount
        {
            get => _totalMarkCount;
            private set
            {
                // The progress ratio depends on this count, so it is raised with it.
                if (_totalMarkCount != value) { _totalMarkCount = value; RaisePropertyChanged(nameof(TotalMarkCount)); RaisePropertyChanged(nameof(TotalMarkProgressRatio)); }
            }
        }
#endif

        private double _markTimeMinutes;
        /// <summary>累计加工时间（分钟）。生成阵列时按 <see cref="TotalTimeMs"/> **累加**；点「清零」重置为 0。</summary>
        public double MarkTimeMinutes
        {
            get => _markTimeMinutes;
            private set
            {
                if (_markTimeMinutes != value) { _markTimeMinutes = value; RaisePropertyChanged(nameof(MarkTimeMinutes)); RaisePropertyChanged(nameof(TotalMarkProgressRatio)); }
            }
        }

        /// <summary>Share of the set piece count (TotalCount) already marked, 0 without a count, at most 1.</summary>
        public double TotalMarkProgressRatio => _totalCount > 0 ? Math.Min(1.0, (double)_totalMarkCount / _totalCount) : 0.0;

        private string _totalTimeText = "00:00:00.000";

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.cs
        public string TotalTimeText
        {
            get => _totalTimeText;
            private set
            {
                if (value != _totalTimeText)
                {
                    _totalTimeText = value;
                    RaisePropertyChanged(nameof(TotalTimeText));
                }
            }
        }
#endif

        private double _dotPitchMm = 0.05;

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public double DotPitchMm
        {
            get => _dotPitchMm;
            set
            {
                if (value is < 0 or > 1d) throw new BusinessException("间隔必须在 0 ~ 1 mm 之间");
                // The 1e-9 tolerance keeps float round trips through bindings from raising
                // changes.
                if (Math.Abs(_dotPitchMm - value) > 1e-9) { _dotPitchMm = value; RaisePropertyChanged(nameof(DotPitchMm)); _NotifyResolvedParametersChanged(); }
            }
        }
#endif

        // 微秒 (us)（驱动层注释：maxDuration: config request.param36  范围:0.4-1000）
        private double _dotDurationMs = 0.4;

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public double DotDurationMs
        {
            get => _dotDurationMs;
            set
            {
                // The default of 0.4 is the lower bound of the accepted range.
                if (value is < 0.4 or > 1000) throw new BusinessException("间隔必须在 0.4 us ~ 1000 us 之间");
                if (Math.Abs(_dotDurationMs - value) > 1e-9) { _dotDurationMs = value; RaisePropertyChanged(nameof(DotDurationMs)); _NotifyResolvedParametersChanged(); }
            }
        }
#endif

        // 打点顺序索引：0=逆时针(CCW)，1=顺时针(CW)，2=单向(XY)，3=蛇形(Snake)，4=星形(Snake5)。默认 3=蛇形（非星形），用于打点预览与实际加工
        private int _dotOrderIndex = 3;

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        /// <summary>打点顺序索引：0=逆时针(CCW)，1=顺时针(CW)，2=单向(XY)，3=蛇形(Snake)，4=星形(Snake5)。默认 3=蛇形，用于打点预览与实际加工。设置时更新界面高度显示。</summary>
        public int DotOrderIndex
        {
            get => _dotOrderIndex;
            set
            {
                if (value < 0 || value > 4) throw new BusinessException("打点顺序必须在 0 ~ 4 之间");
                if (_dotOrderIndex != value)
                {
                    _dotOrderIndex = value;
                    RaisePropertyChanged(nameof(DotOrderIndex));
                    _NotifyResolvedParametersChanged();
                    // Photo panels only mark the document dirty. Other panels recompute the
                    // contour path that uses the snake angle.
                    if (IsPhotoPanel)
                        MarkDocumentDirty();
                    else
                        _NotifyContourParamsChangedForSnakeAngle();
                }
            }
        }
#endif

        /// <summary>折射率，加工路径自定义层厚计算使用。默认 1.52，范围 1 ~ 3。</summary>
        private double _refractionIndex = 1.52;

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public double RefractionIndex
        {
            get => _refractionIndex;
            set
            {
                if (value is < 1.0 or > 3.0) throw new BusinessException("折射率必须在 1 ~ 3 之间");
                if (Math.Abs(_refractionIndex - value) > 1e-9) 
                {
                    _refractionIndex = value; 
                    RaisePropertyChanged(nameof(RefractionIndex));
                    _NotifyResolvedParametersChanged();
                    if (IsPhotoPanel) MarkDocumentDirty(); else _NotifyContourParamsChangedForCleaningPath();
                }
            }
        }
#endif

        private double _layerHeightMm = 0.05;

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public double LayerHeightMm
        {
            get => _layerHeightMm;
            set
            {
                if (value is < 0.01 or > 10d) throw new BusinessException("层高必须在 0.01 ~ 10 mm 之间");
                // Unlike the cleaning settings, this change marks the document dirty on every
                // panel kind.
                if (Math.Abs(_layerHeightMm - value) > 1e-9) { _layerHeightMm = value; RaisePropertyChanged(nameof(LayerHeightMm)); _NotifyResolvedParametersChanged(); OnLayerVisualParamsChanged(); MarkDocumentDirty(); }
            }
        }
#endif

        /// <summary>光斑大小 (mm)，作为单个圆点的颜色生成圈半径。范围 0.01 ~ 10。</summary>
        private double _spotSizeMm = 0.05;

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public double SpotSizeMm
        {
            get => _spotSizeMm;
            set
            {
                if (value is < 0.01 or > 10d) throw new BusinessException("光斑直径必须在 0.01 ~ 10 mm 之间");
                if (Math.Abs(_spotSizeMm - value) > 1e-9) { _spotSizeMm = value; RaisePropertyChanged(nameof(SpotSizeMm)); _NotifyResolvedParametersChanged(); OnLayerVisualParamsChanged(); MarkDocumentDirty(); }
            }
        }
#endif

        /// <summary>填充层打点间隔 (mm)，用于同层填充打点的圆点间隔。范围 0.01 ~ 10。</summary>
        private double _hatchMm = 0.05;

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public double HatchMm
        {
            get => _hatchMm;
            set
            {
                if (value is < 0.01 or > 10d) throw new BusinessException("填充打点间隔必须在 0.01 ~ 10 mm 之间");
                if (Math.Abs(_hatchMm - value) > 1e-9) { _hatchMm = value; RaisePropertyChanged(nameof(HatchMm)); _NotifyResolvedParametersChanged(); OnLayerVisualParamsChanged(); MarkDocumentDirty(); }
            }
        }
#endif

        /// <summary>
        /// 打点后旋转角度 (deg)。每层在该层打点信息基础上旋转，与移动几次打点一层或移动几层打点一层配合使用。可为负，表示顺时针旋转。范围 -360 ~ 360。
        /// </summary>
        private double _angleIncDeg = 90; // 与原先生成阵列输出、以及油墨模式中无旋转用尽量使用直打保持一致

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public double AngleIncDeg
        {
            get => _angleIncDeg;
            set
            {
                // 单个数值：正为逆时针，负为顺时针
                if (value is < -360 or > 360) throw new BusinessException("打点后旋转角度必须在 -360 ~ 360 度之间（正为逆时针，负为顺时针）");
                if (Math.Abs(_angleIncDeg - value) > 1e-9) { _angleIncDeg = value; RaisePropertyChanged(nameof(AngleIncDeg)); _NotifyResolvedParametersChanged(); MarkDocumentDirty(); }
            }
        }
#endif

        #endregion
        #region 属性 - 清洗

        private bool _cleaningAutoSize = true;
        private bool _cleaningEveryNLayersManual = false;
        private bool _cleaningAngleAutoOverride = false;
        private bool _suppressCleaningAutoOverride = false;
#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        /// <summary>
        /// 是否根据当前板卡/图层/后处理参数自动推算清洗参数。
        /// 开启时清洗栏显示 auto，开启清洗时按普通生成预览、文档保存、快照、自动删除逻辑即时重算。
        /// </summary>
        public bool CleaningAutoSize
        {
            get => _cleaningAutoSize;
            set
            {
                // Turning auto on clears both manual override flags and re-raises both values so
                // bindings reread them, then recomputes. Turning it off keeps the current values.
                if (_cleaningAutoSize != value)
                {
                    _cleaningAutoSize = value;
                    RaisePropertyChanged(nameof(CleaningAutoSize));
                    RaisePropertyChanged(nameof(CleaningAutomationControlsEnabled));
                    _NotifyResolvedParametersChanged();
                    if (value)
                    {
                        _cleaningEveryNLayersManual = false;
                        _cleaningAngleAutoOverride = false;
                        RaisePropertyChanged(nameof(CleaningEveryNLayers));
                        RaisePropertyChanged(nameof(CleaningAngleDeg));
                        _AutoSizeCleaningFor(_autoSizeNumPoints);
                    }
                }
            }
        }
#endif

        private int _cleaningEveryNLayers = 1;
#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public int CleaningEveryNLayers
        {
            get => _cleaningEveryNLayers;
            set
            {
                if (value < 1 || value > 1000) throw new BusinessException("清洗每 N 层必须在 1 ~ 1000 之间");
                if (_cleaningEveryNLayers != value)
                {
                    _cleaningEveryNLayers = value;
                    // When this panel is the photo source, the value is copied into the peer
                    // panels' fields directly. Their setters, with validation, override tracking
                    // and auto sizing, do not run; each peer only raises its own change.
                    if (IsPhotoPanel && ReferenceEquals(_photoSourceData, this))
                    {
                        foreach (var p in _photoPanels)
                            if (p != null && !ReferenceEquals(p, this))
                            {
                                p._cleaningEveryNLayers = value;
                                p.RaisePropertyChanged(nameof(CleaningEveryNLayers));
                            }
                    }
                    RaisePropertyChanged(nameof(CleaningEveryNLayers));
                    _NotifyResolvedParametersChanged();
                    // While suppression is on, the value is stored and announced but not recorded
                    // as a manual override.
                    if (_suppressCleaningAutoOverride)
                    {
                        return;
                    }

                    if (CleaningAutoSize)
                    {
                        // Mark the value as a manual override, then let auto sizing rerun. If it
                        // changed anything, re-raise both values.
                        _cleaningEveryNLayersManual = true;
                        if (_AutoSizeCleaningIfNeeded())
                        {
                            RaisePropertyChanged(nameof(CleaningEveryNLayers));
                            RaisePropertyChanged(nameof(CleaningAngleDeg));
                        }
                    }
                }
            }
        }
#endif

        private int _cleaningPasses = 1;
#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public int CleaningPasses
        {
            get => _cleaningPasses;
            set
            {
                if (value < 1 || value > 1000) throw new BusinessException("清洗次数必须在 1 ~ 1000 之间");
                if (_cleaningPasses != value)
                {
                    _cleaningPasses = value;
                    RaisePropertyChanged(nameof(CleaningPasses));
                    _NotifyResolvedParametersChanged();
                    if (IsPhotoPanel) MarkDocumentDirty(); else _NotifyContourParamsChangedForCleaningPath();
                }
            }
        }
#endif

        private double _cleaningAngleDeg = 137.0;
#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        /// <summary>清洗角度 (deg)，-360 ~ 360。读取组件时以参数值为准；显示层已有该 UI，仍读写同一组件文档。</summary>
        public double CleaningAngleDeg
        {
            get => _cleaningAngleDeg;
            set
            {
                if (value is < -360 or > 360) throw new BusinessException("清洗角度必须在 -360 ~ 360 度之间（正为逆时针，负为顺时针）");
                if (Math.Abs(_cleaningAngleDeg - value) > 1e-9)
                {
                    _cleaningAngleDeg = value;
                    RaisePropertyChanged(nameof(CleaningAngleDeg));
                    // SnakeAngleDeg reads this same field, so it is announced with it.
                    RaisePropertyChanged(nameof(SnakeAngleDeg));
                    _NotifyResolvedParametersChanged();
                    if (_suppressCleaningAutoOverride)
                    {
                        return;
                    }

                    if (CleaningAutoSize)
                    {
                        // Only the angle override flag is set here; auto sizing is not rerun.
                        _cleaningAngleAutoOverride = true;
                    }

                    if (IsPhotoPanel)
                    {
                        MarkDocumentDirty();
                    }
                    else
                    {
                        _NotifyContourParamsChangedForCleaningPath();
                    }
                }
            }
        }
#endif

        /// <summary>蛇形角度：正数荷包蛋以外按无荷包形状解释；与清洗角度共用参数 CleaningAngleDeg。</summary>
        public double SnakeAngleDeg
        {
            get => CleaningAngleDeg;
            set { CleaningAngleDeg = value; }
        }

        /// <summary>整数荷包蛋（横向椭圆；光轴纵轴相对激光仪器）。-72 度：偏上三角形，下 2/3 不赋光；ells 读取 snake_angle；仅 enter_type=0 接线入口写入非零正整数。</summary>
        public ReliefCleaningFourHolePath.RealtimeFourHoleShape FourHoleShape
        {
            get => ReliefCleaningFourHolePath.ResolveFourHoleShape(_cleaningAngleDeg);
            // The enum's integer value becomes the cleaning angle; the getter resolves the shape
            // back from that angle.
            set => CleaningAngleDeg = (double)(int)value;
        }

        public string FourHoleShapeDisplay => ReliefCleaningFourHolePath.GetFourHoleShapeChineseSummary(FourHoleShape);

        /// <summary>
        /// 清洗框半径 (mm)：清洗时激光在该半径内进行微振动。默认 10，范围 0.1 ~ 100。
        /// </summary>
        private double _cleaningRadiusMm = 10.0;

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public double CleaningRadiusMm
        {
            get => _cleaningRadiusMm;
            set
            {
                if (value is < 0.1 or > 100) throw new BusinessException("清洗筐半径必须在 0.1 ~ 100 mm 之间");
                if (Math.Abs(_cleaningRadiusMm - value) > 1e-9){ _cleaningRadiusMm = value; RaisePropertyChanged(nameof(CleaningRadiusMm)); _NotifyResolvedParametersChanged(); MarkDocumentDirty(); }
            }
        }
#endif

        // 清洗笔编号: -1=不启用, >= 0 启用; 默认不启用
        private int _cleaningPenIndex = -1;
#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public int CleaningPenIndex
        {
            get => _cleaningPenIndex;
            set
            {
                if (value is < -1 or > 255) throw new BusinessException("清洗笔编号必须在 -1 ~ 255 之间");
                if (_cleaningPenIndex != value)
                {
                    _cleaningPenIndex = value;
                    RaisePropertyChanged(nameof(CleaningPenIndex));
                    _NotifyResolvedParametersChanged();
                    if (IsPhotoPanel) MarkDocumentDirty(); else _NotifyContourParamsChangedForCleaningPath();
                }
            }
        }
#endif

        private IReadOnlyList<CleaningPenOption> _cleaningPenOptions = new[]
        {
            new CleaningPenOption { Index = -1, Label = Tr.T("ReliefVm_Option_UseEngravingParams") }
        };

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public IReadOnlyList<CleaningPenOption> CleaningPenOptions
        {
            get => _cleaningPenOptions;
            private set
            {
                if (ReferenceEquals(_cleaningPenOptions, value))
                    return;

                // Null falls back to the single -1 entry, so the list is never empty.
                _cleaningPenOptions = value ?? new[]
                {
                    new CleaningPenOption { Index = -1, Label = Tr.T("ReliefVm_Option_UseEngravingParams") }
                };
                RaisePropertyChanged(nameof(CleaningPenOptions));
                RaisePropertyChanged(nameof(HasAvailableCleaningPens));
                RaisePropertyChanged(nameof(CleaningPenOptionsAvailable));
                RaisePropertyChanged(nameof(UsingXlhCleaningPen));
            }
        }
#endif

        /// <summary>
        /// Requires an entry other than the default plus at least one real pen, so the default list
        /// alone gives false.
        /// </summary>
        public bool HasAvailableCleaningPens => _cleaningPenOptions?.Count > 1 && _cleaningPenOptions.Any(x => x.Index >= 0);

        // 跟笔切换: true=切换打点参数，false=跳转; 默认切换
        private bool _followPen = true;
#if false // repeat: the copy built is in ReliefMarkPanelViewModel.ProcessProperties.cs
        public bool FollowPen
        {
            get => _followPen;
            set
            {
                if (_followPen != value) { _followPen = value; RaisePropertyChanged(nameof(FollowPen)); _NotifyResolvedParametersChanged(); MarkDocumentDirty(); }
            }
        }
#endif

        #endregion

        #region 字段

        /// <summary>
        /// Initial and maximum count of 1 allow one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _focusJogGate = new SemaphoreSlim(1, 1);
        private double _frameRadiusMm = 10.0;
        private int _stockShapeIndex = 2;
        private double _power = 75.0;
        private double _speedMmPerS = 1000.0;
        private double _freqKHz = 30.0;
        private double _pulseWidthUs = 2.0;
        private int _moveEveryNLayers = 1;
        private int _passesPerLayer = 1;
        private int _zSettleMs = 100;
        private bool _returnToStart = true;
        private bool _markAtCurrentZ = true;
        private int _layers = 16;
        private double _totalDepthMm = 2.0;
        private double _imageWidthMm = 80.0;
        private double _photoHeightPerWidth = 1.0;
        private double _photoWidthMm = 60.0;
        private double _photoDotPitchMm = 0.12;
        private double _photoDotDurationMs = 0.5;
        private double _photoBlackPoint = 0.05;
        private double _photoWhitePoint = 0.95;
        private double _photoGamma = 1.0;
        private double _photoMinInkThreshold = 0.02;
        private double _photoDensityGain = 1.0;
        private int _photoDotOrderIndex = 1;
        private string _status = Tr.T("ReliefVm_Status_SelectMaterialAndProcess");
        private string _mergeProgressText = "";
        private string _modelSizeText = "";
        private readonly CrystalOpticalSurfaceFocusSession _opticalSurface = new CrystalOpticalSurfaceFocusSession();
        private ReliefFocusDrive _focusDrive = ReadFocusDrivePreference();
        private Core.CoreContext _focusSettingsContext = Core.CoreContext.Current;
        private double _opticalJogStepMm = 0.1;
        private long _opticalExpectedCommandRevision = -1;
        private double _opticalExpectedHeight = double.NaN;
        private Task _opticalStopTask = Task.CompletedTask;
        private bool _selectMark = true;
        private readonly CrystalSurfaceFocusSession _surfaceFocus = new CrystalSurfaceFocusSession();

        /// <summary>
        /// Each call builds a new adapter over the current Z axis host. The setter lets the
        /// provider be replaced.
        /// </summary>
        internal Func<IReliefSurfaceFocusZAxis> SurfaceFocusAxisProvider { get; set; } =
            () => new ReliefZAxisSurfaceFocusAdapter(ReliefZAxisHost.Current);

        #endregion

        #region 构造

        /// <summary>
        /// The property handlers are attached before _LoadLaserFromPen, so the changes raised while
        /// loading pen values reach them.
        /// </summary>
        public ReliefMarkPanelViewModel()
        {
            InitializeSliceCommands();
            MarkCommand = new RelayCommand(async () => await _MarkAsync());
            // Resetting the count is blocked while marking.
            ResetCountCommand = new RelayCommand(() => TotalMarkCount = 0, () => !IsMarking);
            MarkImageCommand = new RelayCommand(() =>
            {
                SetTransientPanelMode(2, -1);
                Status = Tr.T("ReliefVm_Status_GrayscaleEntryMoved");
            });
            SelectPhotoCommand = new RelayCommand(_SelectPhoto);
            PreviewCommand = new RelayCommand(async () => await _PreviewAsync());
            StopCommand = new RelayCommand(() => StopOperations(false));
            GenerateStockCommand = new RelayCommand(_GenerateStock);
            ApplyPresetCommand = new RelayCommand<string>(_ApplyPreset);
            ApplyShellOnlyCommand = new RelayCommand(_ApplyShellOnly);
            ApplyLaserToPenCommand = new RelayCommand(_ApplyLaserToPen);
            RevertLaserFromPenCommand = new RelayCommand(_LoadLaserFromPen);
            MarkCrystalFrameCommand = new RelayCommand(MarkCrystalFrame);
            PropertyChanged += _MirrorToComponent;
            PropertyChanged += _InvalidatePhotoPreviewOnInputChange;
            PropertyChanged += _InvalidateSurfaceFocusOnInputChange;
            LaserDeviceState.Changed += () =>
            {
                RaisePropertyChanged(nameof(IsLampPumpedLaser));
                RaisePropertyChanged(nameof(PowerFieldEnabled));
                RaisePropertyChanged(nameof(PowerRowVisible));
            };
            _LoadLaserFromPen();
            _RefreshCleaningPenOptions();
        }

        /// <summary>
        /// hadActiveOperation is read before _focusCts is cleared below. With auxiliary output, the
        /// focus job and the hardware StopProcessing call are both left alone. returnGalvoCenter
        /// only reaches StopRedLightPreview.
        /// </summary>
        internal void StopOperations(bool returnGalvoCenter = false)
        {
            CancelOpticalModelSizeAdjustment();
            if (!_preparingStoredGeometry)
            {
                _StopOpticalFocus();
            }

            bool hadActiveOperation = _marking || _frameMarking || _focusCts != null;
            bool auxiliaryOutput = UseCc3dAuxiliaryOutput;
            if (auxiliaryOutput && !_preparingStoredGeometry)
            {
                StopCc3dAuxiliary();
            }

            // The source may already be disposed, so ObjectDisposedException is swallowed.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }

            if (_focusCts != null && !auxiliaryOutput)
            {
                try { _focusCts.Cancel(); } catch (ObjectDisposedException) { }
                _focusCts = null;
                RaisePropertyChanged(nameof(IsFocusFinding));
            }

            try { StopRedLightPreview(returnGalvoCenter); } catch { }

            try { _surfaceFocusMoveCts?.Cancel(); } catch (ObjectDisposedException) { }

            // The hardware stop is sent only if marking, frame marking or focusing was active.
            if (hadActiveOperation && !auxiliaryOutput)
            {
                try { LaserHardwareServiceFactory.Instance?.StopProcessing(); } catch { }
            }
        }

        private void _SelectPhoto()
        {
            PromptSelectPhoto(null);
        }

        /// <summary>
        /// Returns false without a message when the dialog is cancelled. On a failed load it shows
        /// the Status text, or a generic message when Status is blank. A null owner gives an
        /// unowned dialog and message box.
        /// </summary>
        public bool PromptSelectPhoto(Window owner)
        {
            var dialog = new OpenFileDialog
            {
                Filter = Tr.T("ReliefVm_Filter_PhotoFiles"),
                Title = Tr.T("ReliefVm_Dialog_SelectPhotoTitle"),
                CheckFileExists = true,
                Multiselect = false
            };

            bool? result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
            if (result != true)
            {
                return false;
            }

            if (LoadPhotoSource(dialog.FileName))
            {
                return true;
            }

            string message = string.IsNullOrWhiteSpace(Status) ? Tr.T("ReliefVm_Status_PhotoLoadFailedGeneric") : Status;
            if (owner != null)
            {
                System.Windows.MessageBox.Show(owner, message, Tr.T("ReliefVm_Dialog_ImportPhotoTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                System.Windows.MessageBox.Show(message, Tr.T("ReliefVm_Dialog_ImportPhotoTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }

        #endregion

        #region 模型尺寸

        public string LoadedModelName
        {
            get => _loadedModelName;
            private set
            {
                if (_loadedModelName != value) { _loadedModelName = value; RaisePropertyChanged(nameof(LoadedModelName)); }
            }
        }

        public bool HasLoadedTriangles => _triangles != null && _triangles.Count > 0;

        public IReadOnlyList<(Pnt, Pnt, Pnt)> LoadedTriangles => _triangles;

        public string ModelSizeText
        {
            get => _modelSizeText;
            private set
            {
                if (_modelSizeText != value) { _modelSizeText = value; RaisePropertyChanged(nameof(ModelSizeText)); }
            }
        }

        public double ModelHeightMm { get; private set; }

        /// <summary>
        /// Detach the source before cancelling it. The running estimate's finally then sees it no
        /// longer owns the field, so it leaves the reset state alone and only disposes its own
        /// source.
        /// </summary>
        private void _ClearAverageContourEstimate()
        {
            var cts = _averageContourEstimateCts;
            _averageContourEstimateCts = null;
            cts?.Cancel();
            _averageContourEstimate = default;
            _averageContourEstimatePending = false;
            _averageContourTransformSig = 0;
            _averageContourSource = null;
            _averageContourEstimateCompleted = false;
            _RaiseAverageContourEstimate();
        }

        private static int _ContourTransformSig(Body body)
        {
            if (body is null)
            {
                return 0;
            }

            try
            {
                Trsf trsf = body.GetTransformation();
                // HashCode is seeded per process, so these signatures only compare within one run
                // and must never be persisted.
                var hash = new HashCode();
                for (int row = 1; row <= 3; row++)
                {
                    for (int col = 1; col <= 3; col++)
                    {
                        hash.Add(Math.Round(trsf.Value(row, col), 9));
                    }
                }
                return hash.ToHashCode();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns a row-major 3x4 matrix with index (row-1)*4+(col-1); for example row 2, col 3 is
        /// index 6. Only the linear part is copied and the translation column stays 0. The identity
        /// is kept unless the body's mesh holds this exact triangle list, so another body's
        /// transform is never applied to these triangles.
        /// </summary>
        private static double[] _CaptureBodyTransform3x4(Body body, IReadOnlyList<(Pnt, Pnt, Pnt)> triangles)
        {
            double[] matrix = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
            if (body?.Shape is not MeshShape mesh || !ReferenceEquals(mesh.Triangles, triangles))
            {
                return matrix;
            }

            try
            {
                Trsf trsf = body.GetTransformation();
                for (int row = 1; row <= 3; row++)
                {
                    for (int col = 1; col <= 3; col++)
                    {
                        matrix[(row - 1) * 4 + col - 1] = trsf.Value(row, col);
                    }
                }
            }
            catch
            {
            }
            return matrix;
        }

        /// <summary>
        /// Async void fire-and-forget job. Starting it again for the same triangle list and the
        /// same linear transform does nothing while a run is pending or finished. After a failed or
        /// cancelled run, both flags are false, so the next call retries the same input.
        /// </summary>
        private async void _QueueAverageContourEstimate()
        {
            var triangles = _triangles;
            if (triangles == null || triangles.Count == 0)
            {
                _ClearAverageContourEstimate();
                return;
            }

            double[] transform = _CaptureBodyTransform3x4(_linkedBody, triangles);
            var hash = new HashCode();
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    hash.Add(Math.Round(transform[row * 4 + col], 9));
                }
            }
            int transformSig = hash.ToHashCode();

            if (ReferenceEquals(triangles, _averageContourSource) && transformSig == _averageContourTransformSig
                && (_averageContourEstimatePending || _averageContourEstimateCompleted))
            {
                return;
            }

            // The new source replaces the old one before the old one is awaited. A superseded run
            // then fails the ReferenceEquals checks below and cannot overwrite newer state.
            _averageContourEstimateCts?.Cancel();
            var cts = new CancellationTokenSource();
            _averageContourEstimateCts = cts;
            _averageContourEstimatePending = true;
            _averageContourTransformSig = transformSig;
            _averageContourSource = triangles;
            _averageContourEstimateCompleted = false;
            _RaiseAverageContourEstimate();

            // When started on the UI thread, the code after the await resumes there, so the
            // estimate fields are only touched from that thread.
            try
            {
                ReliefContourEstimate estimate = await Task.Run(
                    () => ReliefSlicer.EstimateAverageContinuousContour(triangles, transform, cts.Token),
                    cts.Token);
                // A result is accepted only if three things still hold: this run was not
                // cancelled, the triangle list is still the loaded one, and this run still owns
                // the current source.
                if (!cts.IsCancellationRequested && ReferenceEquals(triangles, _triangles) && ReferenceEquals(cts, _averageContourEstimateCts))
                {
                    _averageContourEstimate = estimate;
                    _averageContourEstimateCompleted = true;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                if (ReferenceEquals(cts, _averageContourEstimateCts))
                {
                    _averageContourEstimate = default;
                }
            }
            finally
            {
                // Only the run that still owns the source clears the pending flag. Each run always
                // disposes its own source, including one that _ClearAverageContourEstimate has
                // already detached.
                if (ReferenceEquals(cts, _averageContourEstimateCts))
                {
                    _averageContourEstimateCts = null;
                    _averageContourEstimatePending = false;
                    _RaiseAverageContourEstimate();
                }
                cts.Dispose();
            }
        }

        /// <summary>
        /// The size signature becomes default for an empty list, so later refreshes compare against
        /// "no model".
        /// </summary>
        public void SetLoadedTriangles(IReadOnlyList<(Pnt, Pnt, Pnt)> tris, string name, double[] knownBounds = null)
        {
            _triangles = tris;
            _liveSizeSig = tris == null || tris.Count <= 0 ? default : _SizeSig(tris);
            LoadedModelName = name;
            bool wasRestoring = _restoring;
            // Sizing runs with _restoring on, so the stock and size writes it causes are applied
            // as restoration. The previous value is put back afterwards.
            _restoring = true;
            try
            {
                UpdateModelSize(knownBounds);
            }
            finally
            {
                _restoring = wasRestoring;
            }
            Status = tris == null || tris.Count == 0
                ? Tr.T("ReliefVm_Status_StlHasNoTriangles")
                : string.Format(Tr.T("ReliefVm_Status_StlLoaded"), name, tris.Count, ModelSizeText);
        }

        /// <summary>
        /// Sizing uses the bounding-box triangles; the points are only counted for the status text.
        /// </summary>
        public void SetLoadedPointCloud(IReadOnlyList<Pnt> points, string name, double[] knownBounds, IReadOnlyList<(Pnt, Pnt, Pnt)> boundingBoxTriangles)
        {
            _triangles = boundingBoxTriangles;
            _liveSizeSig = boundingBoxTriangles == null || boundingBoxTriangles.Count <= 0 ? default : _SizeSig(boundingBoxTriangles);
            LoadedModelName = name;
            bool wasRestoring = _restoring;
            _restoring = true;
            try
            {
                DotScanContinuous = false;
                UpdateModelSize(knownBounds);
            }
            finally
            {
                _restoring = wasRestoring;
            }
            Status = points == null || points.Count == 0
                ? Tr.T("ReliefVm_Status_StlHasNoTriangles")
                : $"已导入水晶点模型：{name}（{points.Count:N0} 点），尺寸 {ModelSizeText}";
        }

        /// <summary>
        /// Adds a 20% margin and rounds up to 0.1 mm. For example, 33.3 becomes 39.96 and then
        /// 40.0, and 50 becomes 60.0.
        /// </summary>
        private void UpdateModelSize(double[] knownBounds = null)
        {
            double Pre(double f) => Math.Ceiling(f * 1.2 * 10d) / 10d;

            if (_triangles == null || _triangles.Count == 0)
            {
                ModelSizeText = "";
                ModelHeightMm = 0;
                _modelCx = _modelCy = _modelCz = 0;
                _modelSizeX = _modelSizeY = _modelSizeZ = 0;
                _ClearAverageContourEstimate();
                return;
            }

            // Known bounds are ordered xmin, xmax, ymin, ymax, zmin, zmax. They are used only if
            // all six are finite and each min is at most its max; otherwise the vertices are
            // scanned starting from ±1e30.
            bool useKnownBounds = knownBounds != null && knownBounds.Length >= 6
                && knownBounds.All(double.IsFinite)
                && knownBounds[0] <= knownBounds[1] && knownBounds[2] <= knownBounds[3]
                && knownBounds[4] <= knownBounds[5];

            double xmin, xmax, ymin, ymax, zmin, zmax;
            if (useKnownBounds)
            {
                xmin = knownBounds[0];
                xmax = knownBounds[1];
                ymin = knownBounds[2];
                ymax = knownBounds[3];
                zmin = knownBounds[4];
                zmax = knownBounds[5];
            }
            else
            {
                xmin = ymin = zmin = 1e30;
                xmax = ymax = zmax = -1e30;
                foreach (var tri in _triangles)
                {
                    Grow(tri.Item1);
                    Grow(tri.Item2);
                    Grow(tri.Item3);
                }
            }

            _modelSizeX = Math.Max(0, xmax - xmin);
            _modelSizeY = Math.Max(0, ymax - ymin);
            _modelSizeZ = Math.Max(0, zmax - zmin);
            ModelHeightMm = _modelSizeZ;
            ModelSizeText = $"{_modelSizeX:0.#} × {_modelSizeY:0.#} × {_modelSizeZ:0.#} mm";
            RaisePropertyChanged(nameof(ModelHeightMm));
            _RaiseSliceDerived();
            _modelCx = (xmin + xmax) / 2;
            _modelCy = (ymin + ymax) / 2;
            _modelCz = (zmin + zmax) / 2;
            _QueueAverageContourEstimate();
            if (!UsesManualStock)
            {
                _AutoWorkpieceHeight();
            }

            // Grayscale stock matches the model exactly, without margin, and skips the growth
            // rules below.
            if (IsGrayscalePanel || HasLoadedGrayscaleSource)
            {
                _SyncGrayscaleStockToModelSize();
                return;
            }

            double maxSize = Math.Max(Math.Max(_modelSizeX, _modelSizeY), _modelSizeZ);
            // Stock only grows. A value at or below the match tolerance counts as unset, and a
            // value smaller than the model is enlarged. A larger stock is never shrunk.
            if (_stockSizeMm <= SurfaceFocusMatchToleranceMm || _stockSizeMm < maxSize)
            {
                StockSizeMm = Math.Ceiling(maxSize * 1.2 * 10d) / 10d;
            }
            if (_stockXMm <= SurfaceFocusMatchToleranceMm || _stockXMm < _modelSizeX)
            {
                StockXMm = Pre(_modelSizeX);
            }
            if (_stockYMm <= SurfaceFocusMatchToleranceMm || _stockYMm < _modelSizeY)
            {
                StockYMm = Pre(_modelSizeY);
            }
            if (_stockZMm <= SurfaceFocusMatchToleranceMm || _stockZMm < _modelSizeZ)
            {
                StockZMm = Pre(_modelSizeZ);
            }

            void Grow(Pnt p)
            {
                xmin = Math.Min(xmin, p.X);
                xmax = Math.Max(xmax, p.X);
                ymin = Math.Min(ymin, p.Y);
                ymax = Math.Max(ymax, p.Y);
                zmin = Math.Min(zmin, p.Z);
                zmax = Math.Max(zmax, p.Z);
            }
        }

        private void _SyncGrayscaleStockToModelSize()
        {
            // Returns early so a flat axis never yields zero stock.
            if (_modelSizeX <= 1e-9 || _modelSizeY <= 1e-9 || _modelSizeZ <= 1e-9)
            {
                return;
            }

            StockXMm = _modelSizeX;
            StockYMm = _modelSizeY;
            StockZMm = _modelSizeZ;
            StockSizeMm = Math.Max(Math.Max(_modelSizeX, _modelSizeY), _modelSizeZ);
        }

        /// <summary>
        /// Prefers the world bounds of the body's BRep moved by its transformation. Otherwise it
        /// falls back to the cached local centre transformed by the linked body, and if that
        /// throws, the untransformed centre.
        /// </summary>
        private Pnt _ModelCenterWorld(Body capturedBody = null)
        {
            Body body = capturedBody ?? (IsGrayscalePanel ? null : _SelectedStandaloneSolidBody());
            if (body is not null)
            {
                try
                {
                    TopoDS_Shape brep = body.Shape?.GetBRep();
                    if (brep is not null)
                    {
                        TopoDS_Shape moved = brep.Moved(new TopLoc_Location(body.GetTransformation()));
                        var bounds = new Bnd_Box();
                        BRepBndLib.Add(moved, bounds);
                        if (!bounds.IsVoid())
                        {
                            Pnt min = bounds.CornerMin();
                            Pnt max = bounds.CornerMax();
                            return new Pnt((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5, (min.Z + max.Z) * 0.5);
                        }
                    }
                }
                catch
                {
                }
            }

            var center = new Pnt(_modelCx, _modelCy, _modelCz);
            try
            {
                return _linkedBody is not null ? center.Transformed(_linkedBody.GetTransformation()) : center;
            }
            catch
            {
                return center;
            }
        }

        /// <summary>
        /// Unlike _ContourTransformSig, this hashes all 12 values including column 4, the
        /// translation, so a pure move also counts as a change.
        /// </summary>
        private static int _TransformSig(Body body)
        {
            if (body is null)
            {
                return 0;
            }

            try
            {
                Trsf trsf = body.GetTransformation();
                var hash = new HashCode();
                for (int row = 1; row <= 3; row++)
                {
                    for (int col = 1; col <= 4; col++)
                    {
                        hash.Add(Math.Round(trsf.Value(row, col), 9));
                    }
                }
                return hash.ToHashCode();
            }
            catch
            {
                return 0;
            }
        }

        public bool RefreshModelSizeFromLiveBody(bool forceSelectedSolidRefresh = false)
        {
            bool changed = _RefreshModelSizeFromLiveBodyCore(forceSelectedSolidRefresh);
            if (changed)
            {
                _OnSurfaceFocusModelGeometryChanged();
            }
            return changed;
        }

        /// <summary>
        /// A selected resizable solid takes priority over the linked mesh. Grayscale panels ignore
        /// the selected solid.
        /// </summary>
        private bool _RefreshModelSizeFromLiveBodyCore(bool forceSelectedSolidRefresh)
        {
            Body selectedBody = IsGrayscalePanel ? null : _SelectedStandaloneSolidBody();
            if (selectedBody?.Shape is IResizable3DShape resizable)
            {
                return _RefreshSelectedSolidModelSize(selectedBody, resizable, forceSelectedSolidRefresh);
            }

            // Forgetting the solid means the next selection is treated as new. dimensionsChanged
            // then starts as false, so stock is refit only when the same body's size changes, not
            // when a body is first picked up.
            bool solidWasLive = _liveSolidBody != null;
            _liveSolidBody = null;
            if (_linkedBody?.Shape is not MeshShape mesh)
            {
                return false;
            }

            var tris = mesh.Triangles;
            if (tris == null || tris.Count == 0)
            {
                return false;
            }

            int transformSig = _TransformSig(_linkedBody);
            // Both comparisons must read the previous signatures before _liveTransformSig is
            // overwritten below.
            bool transformChanged = transformSig != _liveTransformSig;
            bool contourTransformChanged = _ContourTransformSig(_linkedBody) != _averageContourTransformSig;
            _liveTransformSig = transformSig;
            var sizeSig = _SizeSig(tris);
            if (!solidWasLive && sizeSig.Equals(_liveSizeSig))
            {
                // Same size but a new placement hides the path preview. The contour estimate is
                // requeued only when rotation or scale changed, not for a pure move. Returning
                // true still lets the caller run _OnSurfaceFocusModelGeometryChanged.
                if (transformChanged)
                {
                    ReliefViewportPathPreview.Hide();
                    if (contourTransformChanged)
                    {
                        _QueueAverageContourEstimate();
                    }
                }
                return transformChanged;
            }

            _liveSizeSig = sizeSig;
            _triangles = tris;
            // Local bounds ignore the body transform, so the size is measured in mesh coordinates.
            // A null result makes UpdateModelSize scan the vertices instead.
            UpdateModelSize(_MeshLocalBounds(mesh));
            return true;
        }

        private static double[] _MeshLocalBounds(MeshShape mesh)
        {
            if (!mesh.TryGetLocalBounds(out double xmin, out double xmax, out double ymin, out double ymax, out double zmin, out double zmax))
            {
                return null;
            }
            return new[] { xmin, xmax, ymin, ymax, zmin, zmax };
        }

        /// <summary>
        /// Non-finite sizes and sizes at or below 1e-9 are rejected without touching state. force
        /// skips only the unchanged-signature shortcut.
        /// </summary>
        private bool _RefreshSelectedSolidModelSize(Body body, IResizable3DShape shape, bool force)
        {
            shape.GetDimensions3D(out double sizeX, out double sizeY, out double sizeZ);
            if (!double.IsFinite(sizeX) || !double.IsFinite(sizeY) || !double.IsFinite(sizeZ)
                || sizeX <= 1e-9 || sizeY <= 1e-9 || sizeZ <= 1e-9)
            {
                return false;
            }

            var hash = new HashCode();
            hash.Add(Math.Round(sizeX, 9));
            hash.Add(Math.Round(sizeY, 9));
            hash.Add(Math.Round(sizeZ, 9));
            hash.Add(_TransformSig(body));
            int geometrySig = hash.ToHashCode();
            if (!force && ReferenceEquals(_liveSolidBody, body) && geometrySig == _liveSolidGeometrySig)
            {
                return false;
            }

            bool dimensionsChanged = ReferenceEquals(_liveSolidBody, body)
                && (Math.Abs(sizeX - _liveSolidDimensions.Item1) > 1e-9
                    || Math.Abs(sizeY - _liveSolidDimensions.Item2) > 1e-9
                    || Math.Abs(sizeZ - _liveSolidDimensions.Item3) > 1e-9);
            _liveSolidBody = body;
            _liveSolidDimensions = (sizeX, sizeY, sizeZ);
            _liveSolidGeometrySig = geometrySig;
            _modelSizeX = sizeX;
            _modelSizeY = sizeY;
            _modelSizeZ = sizeZ;
            ModelHeightMm = sizeZ;
            ModelSizeText = $"{sizeX:0.#} × {sizeY:0.#} × {sizeZ:0.#} mm";
            RaisePropertyChanged(nameof(ModelHeightMm));
            _RaiseSliceDerived();
            // The contour estimate is dropped because it describes the previously loaded
            // triangles.
            _ClearAverageContourEstimate();
            try
            {
                // The centre comes from untransformed BRep bounds, unlike _ModelCenterWorld. If
                // this throws, the previous centre stays.
                TopoDS_Shape brep = body.Shape?.GetBRep();
                if (brep is not null && !brep.IsNull())
                {
                    var bounds = new Bnd_Box();
                    BRepBndLib.Add(brep, bounds);
                    if (!bounds.IsVoid())
                    {
                        Pnt min = bounds.CornerMin();
                        Pnt max = bounds.CornerMax();
                        _modelCx = (min.X + max.X) * 0.5;
                        _modelCy = (min.Y + max.Y) * 0.5;
                        _modelCz = (min.Z + max.Z) * 0.5;
                    }
                }
            }
            catch
            {
            }

            _EnsureSelectedSolidStockFit(body, sizeX, sizeY, sizeZ, dimensionsChanged);
            return true;
        }

        /// <summary>
        /// Same rule as Pre in UpdateModelSize, with negatives clamped to 0. For example, 12.34
        /// becomes 14.808 and then 14.9.
        /// </summary>
        private static double _StockPrefill(double dimension)
        {
            return Math.Ceiling(Math.Max(0, dimension) * 1.2 * 10d) / 10d;
        }

        /// <summary>
        /// Values on the body's ReliefSettingsComponent take precedence over the panel fields.
        /// Shape index 1 is a sphere. Index 2 only refreshes the automatic height and returns.
        /// Every other index is written back as 0, a box.
        /// </summary>
        private void _EnsureSelectedSolidStockFit(Body modelBody, double modelX, double modelY, double modelZ, bool fitStock)
        {
            ReliefSettingsComponent settings = modelBody?.FindComponent<ReliefSettingsComponent>(false);
            int shapeIndex = settings?.StockShapeIndex ?? _stockShapeIndex;
            if (shapeIndex == 2)
            {
                if (!UsesManualStock)
                {
                    _AutoWorkpieceHeight();
                }
                return;
            }

            bool isSphere = shapeIndex == 1;
            bool stockChanged = false;
            double stockSize = settings?.StockSizeMm ?? _stockSizeMm;
            double stockX = settings?.StockXMm ?? _stockXMm;
            double stockY = settings?.StockYMm ?? _stockYMm;
            double stockZ = settings?.StockZMm ?? _stockZMm;

            // When fitStock is false, the current values are still written to the settings and the
            // panel below, but the stock body geometry is left as it is.
            if (fitStock & isSphere)
            {
                double maxSize = Math.Max(modelX, Math.Max(modelY, modelZ));
                if (stockSize <= SurfaceFocusMatchToleranceMm || stockSize < maxSize)
                {
                    stockSize = _StockPrefill(maxSize);
                    stockChanged = true;
                }
            }
            else if (fitStock)
            {
                if (stockX <= SurfaceFocusMatchToleranceMm || stockX < modelX)
                {
                    stockX = _StockPrefill(modelX);
                    stockChanged = true;
                }
                if (stockY <= SurfaceFocusMatchToleranceMm || stockY < modelY)
                {
                    stockY = _StockPrefill(modelY);
                    stockChanged = true;
                }
                if (stockZ <= SurfaceFocusMatchToleranceMm || stockZ < modelZ)
                {
                    stockZ = _StockPrefill(modelZ);
                    stockChanged = true;
                }
            }

            if (settings != null)
            {
                if (isSphere)
                {
                    settings.StockSizeMm = stockSize;
                }
                else
                {
                    settings.StockXMm = stockX;
                    settings.StockYMm = stockY;
                    settings.StockZMm = stockZ;
                }
            }

            // The previous _restoring value is restored, not false, so a call made during an outer
            // restore leaves the flag on.
            bool wasRestoring = _restoring;
            _restoring = true;
            try
            {
                StockShapeIndex = isSphere ? 1 : 0;
                if (isSphere)
                {
                    StockSizeMm = stockSize;
                }
                else
                {
                    StockXMm = stockX;
                    StockYMm = stockY;
                    StockZMm = stockZ;
                }
            }
            finally
            {
                _restoring = wasRestoring;
            }

            // The stock body is edited only if a size grew, it is the stock of this same model
            // body, and it still belongs to a document.
            if (!stockChanged || !ReferenceEquals(_stockTargetBody, modelBody) || _stockBody?.OwnerDocument == null)
            {
                return;
            }

            try
            {
                // Position is the minimum corner, so it is shifted to keep the centre fixed. For
                // example, a 20 mm box at x 0 has its centre at 10; resized to 30 mm it moves to x
                // -5.
                if (!isSphere && _stockBody.Shape is Box box)
                {
                    Pnt position = _stockBody.Position;
                    double centerX = position.X + box.DimensionX * 0.5;
                    double centerY = position.Y + box.DimensionY * 0.5;
                    double centerZ = position.Z + box.DimensionZ * 0.5;
                    box.DimensionX = stockX;
                    box.DimensionY = stockY;
                    box.DimensionZ = stockZ;
                    _stockBody.Position = new Pnt(centerX - stockX * 0.5, centerY - stockY * 0.5, centerZ - stockZ * 0.5);
                }
                else if (isSphere && _stockBody.Shape is Sphere sphere)
                {
                    // Stock size is a diameter.
                    sphere.Radius = stockSize * 0.5;
                }

                InteractiveContext.Current?.Document?.MarkAsUnsaved();
                InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false);
            }
            catch
            {
            }
        }

        public Task<bool> ScaleModelToHeightAsync(double targetHeightMm)
        {
            return ResizeModelAsync(targetHeightMm, ReliefModelScaleReference.Height);
        }

        #endregion

        #region 方法 - 加工

        // 全局单槽互斥：系统同一时刻仅允许一项激光操作（用户需求：不能同时进行两个操作）。
        // 打点(_marking)、打框(_frameMarking)、对焦(_focusCts) 三类操作在开始前都必须确认
        // 未被占用，否则弹窗拦截。此前预览/打框/对焦之间存在交叉白名单，极易产生
        // 「对焦时停止 → 误停打点」等交叉污染，本方法以白名单全面替换那些交叉判定。
        private bool _EnsureGlobalIdle()
        {
            // While stored geometry is being prepared, the mutual exclusion is skipped. When
            // several operations are active, the reported name prefers marking, then frame
            // marking, then focus.
            if (_preparingStoredGeometry) return true;
            string busy = GetActiveOperationNameOrNull();
            if (busy == null) return true;
            ShowGlobalBusyWarning(busy);
            return false;
        }

        // 当前正在进行的系统操作名称（打点/打框/对焦），没有则为 null。供提示与全局互斥判定共用。
        private string GetActiveOperationNameOrNull()
        {
            if (_marking) return Tr.T("ReliefVm_Busy_Marking");
            if (_frameMarking) return Tr.T("ReliefVm_Busy_FrameMarking");
            if (_focusCts != null) return Tr.T("ReliefVm_Busy_Focus");
            return null;
        }

        private void ShowGlobalBusyWarning(string busy)
        {
            string message = string.Format(Tr.T("ReliefVm_Busy_WaitTemplate"), busy);
            try
            {
                MessageBox.Show(message, Tr.T("ReliefVm_Busy_CannotStartTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch
            {
                // 非主 UI 线程不允许创建 MessageBox（用户硬性约束），降级更新页面状态栏提示。
                try
                {
                    // Falls back to the status bar when the message box cannot be shown.
                    Status = message;
                }
                catch
                {
                }
            }
        }

        // The residual utility runs that _AbortResidualUtilityAccessors stops: standalone and
        // legacy red-light cleaning, the focus preview and its transient frames, and the
        // transition frame.
        private CancellationTokenSource? _cleaningStandaloneCts;
        private bool _cleaningRunningFlag;
        private CancellationTokenSource? _cleaningCts;
        private bool _redLightCleaning;
        private CancellationTokenSource? _previewCts;
        private int _transientFocusFrameActive;
        private bool _focusPreviewHighlightApplied;
        private CancellationTokenSource? _transitionFrameCts;

        public bool IsCleaning => _redLightCleaning || _cleaningRunningFlag;

        private void NotifyCleaningRunningIfPresent() => RaisePropertyChanged(nameof(IsCleaning));

        private bool _IsFocusPreviewHighlightingAppliedToTargetBodies() => _focusPreviewHighlightApplied;

        /// <summary>
        /// 实时开通（焦点直接关联）换挡时，停掉会让指针/板卡忙、却没有任何用户操作在
        /// 占用它们的残留加工：清洗串联（_cleaningStandaloneCts）、旧式清洗/红光
        /// （_cleaningCts）、晶娇预览光圈（_previewCts + IsPreviewPlaying）、过渡补走框
        /// （StartRealtimeTransitionFrame 的 cts）。三者原本各自占一个开关，过渡框/对焦
        /// 正在打时再按清洗或预览，常见因 IsCleaning/IsPreviewPlaying 已被清掉出现「停止
        /// 按钮再点才停」；即便补走框是最后一个加工，晶娇预览光圈仍持有 BeginScanFrameBatch
        /// 会话 + IsPreviewPlaying，下一轮对焦会看起来被其遮挡。按钮态与板卡状态按真相分离，
        /// 停掉残留任务并清按钮，不触碰正在合法使用同一板卡的 _marking、对焦预览与总清本身。
        /// </summary>
        private void _AbortResidualUtilityAccessors()
        {
            // 清洗：串联模式
            try { _cleaningStandaloneCts?.Cancel(); } catch (ObjectDisposedException) { }
            // Sources are cancelled and dropped without Dispose. _marking and _focusCts are not
            // touched.
            _cleaningStandaloneCts = null;
            if (_cleaningRunningFlag)
            {
                _cleaningRunningFlag = false;
                NotifyCleaningRunningIfPresent();
            }
            // 清洗：旧式红光独立清洗
            try { _cleaningCts?.Cancel(); } catch (ObjectDisposedException) { }
            _cleaningCts = null;
            if (_redLightCleaning)
            {
                _redLightCleaning = false;
                RaisePropertyChanged(nameof(IsCleaning));
            }
            // 焦点预览（Scan Enter）：预览是看起来最像占用的常驻装置
            if (_previewCts != null
                || _transientFocusFrameActive > 0
                || _IsFocusPreviewHighlightingAppliedToTargetBodies())
            {
                ReliefFocusBoxPreview.RequestCancelCurrentPass();
                StopRedLightPreview(true);
                }
            // 过渡补走框（实时预览换挡时的中段路径）
            try { _transitionFrameCts?.Cancel(); } catch (ObjectDisposedException) { }
            _transitionFrameCts = null;
        }

#if false // repeat: the copy built is _MarkAsync in ReliefMarkPanelViewModel.MarkRequests.cs, which runs ExecuteMarkAsync
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "VSTHRD100:Avoid async void methods", Justification = "<Pending>")]
        internal async Task<bool> _MarkAsync()
        {
            // The focus and frame-preview checks come first because GetActiveOperationNameOrNull
            // does not cover _previewCts.
            ReliefZAxisHost.Current.NotifyOperation("MARK");
            // 用户须明确选中带 ReliefSettingsComponent 的激光体；仅勾选 OperateMark 不再隐式指定目标。
            // 打开本面板时若仍无可选中的激光体则先确认一次（纯粘贴进面板无目标），已确认则禁用按钮。
            // 对焦 / 模拟打框执行中点击 → 仅用弹窗拦截，不能让其它任何加工路径「截胡」误停板卡。
            if (_focusCts != null || _previewCts != null)
            {
                ShowGlobalBusyWarning(_focusCts != null
                    ? Tr.T("ReliefVm_Busy_Focus")
                    : Tr.T("ReliefVm_Busy_FramePlayback"));
                return false;
            }
            // 不在此开头调用 `_EnsureTargetBody()`：若实例无默认 Body（每次单例下拉选中），
            // 会把主按钮自身纳入互斥条件，造成「永远『不能同时进行两个操作』」以致无法下发激光。
            // 仅保留对**其它**操作（预览/对焦/打框）的互斥；真正目标激光体由下文 `_PrepareForMark` 经 ReliefSettingsComponent 解析。
            if (GetActiveOperationNameOrNull() is { } busyForMark)
            {
                ShowGlobalBusyWarning(busyForMark);
                return false;
            }

            if (InteractiveContext.Current?.WorkspaceController == null)
            {
                Status = Tr.T("ReliefVm_Status_NeedWorkspaceBeforeMark");
                MarkCommand.RaiseCanExecuteChanged();
                ResetCountCommand?.RaiseCanExecuteChanged();
                MarkImageCommand?.RaiseCanExecuteChanged();
                return false;
            }

            if (!await _PrepareForMark()) return false;

            // A zero or negative count means this is the first run. It then asks for a scan Z
            // reset and forces the automatic spot limit.
            bool firstMarkingRun = TotalMarkCount <= 0;
            bool markAtCurrentZ = MarkAtCurrentZ;
            bool preserveCalibratedSurface = UseCc3dAuxiliaryOutput;
            bool useCurrentZ = CrystalOpticalCalibration.IsReady(markAtCurrentZ);
            // With auxiliary output the calibrated surface is kept, so Z is neither reset nor
            // restored. A restore resolves its height only when calibration is ready; otherwise z
            // stays null.
            bool resetScanZ = firstMarkingRun && !preserveCalibratedSurface;
            bool restoreScanZ = useCurrentZ && !preserveCalibratedSurface;
            double? z = null;
            if (restoreScanZ)
            {
                z = CrystalOpticalCalibration.ResolveScanZMillimeters(markAtCurrentZ);
            }
            else if (resetScanZ)
            {
                // A reset on first run also requires no cleaning galvo pause.
                resetScanZ = _cleaningGalvoPauseMs <= 0;
            }

            // The token opened here is always ended in finally, on success, failure and exception
            // alike.
            long markToken = ReliefZAxisHost.Current.BeginCommandSequence(
                "激光打点", resetScanZ, restoreScanZ, z);
            _isProcessing = true;

        Exchange.CStandardDataWarehouse wareHouse = null;
        // 打点通知可能在 PI 回调线程上（具体硬件事件上下文）。本地变量 _info 被 _RunWorkerAsync 的 lambda
        // 捕获后转为目标类字段 <>c__DisplayClass _info；若再用 Action.Invoke 从非 UI 线程触发 PropertyChanged，
        // WPF 会抛：「DispatcherObject created on a different thread ... used from a different thread」。
        // 再拉回 UI 线程（同一调度器；普通类无亲和性会引发同样错误）更新副标题.
        void OnInfo(string msg) => _DispatchMarkingNotifyToUi(() => Status = msg);
        void OnInfoRaw(string msg) => _DispatchMarkingNotifyToUi(() => Status = msg);
        void OnProgress(int percent) => _DispatchMarkingNotifyToUi(() => { /* 副标题由 Info 传入绝对进度文案，进度条仅保留供后续绑定 */ });
        // Completion can arrive on a hardware or worker thread, so every UI change is dispatched.
        void OnDone()
        {
            _DispatchMarkingNotifyToUi(() =>
            {
                IsMarking = false;
                MarkCommand.RaiseCanExecuteChanged();
                ResetCountCommand?.RaiseCanExecuteChanged();
                MarkImageCommand?.RaiseCanExecuteChanged();
                // 灰度加工完成后立即落盘结构树状态；否则「收缩后再取消选择」只把节点记成标记折叠，启动时仍会按默认全部展开。
                try { if (IsGrayscalePanel && InteractiveContext.Current != null) InteractiveContext.Current.Document?.MarkAsUnsaved(); } catch { }

                // 普通打点完成后自动清空红光扫描图；灰度照片的过程红光由 _SendViaExchangeAsync 结束时统一清理。
                if (!IsGrayscalePanel)
                    _ClearRedLight("打点完成，清空红光");
            });
        }

            try
            {
                // 点位生成可能按实际点量拆分阶段：_info 仅在首阶段赋出 wareHouse，
                // 后续阶段（CC3D 汇总 + 寄存器缓冲区 / _SendViaExchangeAsync）必须沿用同一含全部阶段点击数
                // 的 wareHouse+图层名（绝不换用当前阵列里的单次点数），否则 STL 光斑会被钳到 MAX。

                // 红光扫描图采用批量播放，播放完成即视为点位生成总结束（不再逐张预览/确认）。
                // `OnInfo` 全程参与拉栈与文案的 UI 回拉；正文见上「总集中编排」段。
                bool markingCompletedOk = await OrchestratePrimary(
                    onInfo: OnInfo,
                    onInfoRaw: OnInfoRaw,
                    onProgress: OnProgress,
                    onDone: OnDone,
                    wareHouseOut: x => wareHouse = x,
                    forceStlAutoAerialSpotLimit: firstMarkingRun);
                // A cancelled or failed run restores scan focus at Send priority, so it runs ahead
                // of UI work already queued.
                if (!markingCompletedOk)
                {
                    _DispatchMarkingNotifyToUi(
                        _RestoreScanFocusAfterCanceledMark,
                        System.Windows.Threading.DispatcherPriority.Send);
                }
                return markingCompletedOk;
            }
            catch (Exception ex)
            {
                // The exception is logged and the UI is returned to idle. It is not rethrown; the
                // caller only sees false.
                Core.CoreContext.Current.LogException(ex);
                _DispatchMarkingNotifyToUi(() =>
                {
                    _ClearRedLight("生成或执行加工异常，清空红光");
                    IsMarking = false;
                    MarkCommand.RaiseCanExecuteChanged();
                    ResetCountCommand?.RaiseCanExecuteChanged();
                    MarkImageCommand?.RaiseCanExecuteChanged();
                    Status = ex.Message;
                });
                _DispatchMarkingNotifyToUi(
                    _RestoreScanFocusAfterCanceledMark,
                    System.Windows.Threading.DispatcherPriority.Send);
                return false;
            }
            finally
            {
                ReliefZAxisHost.Current.EndCommandSequence(markToken);
                _isProcessing = false;
            }
        }
#endif

        /// <summary>
        /// 从 PI 线程或后台触发的打点通知：Invoke/InvokeAsync 需基于 DispatcherObject 的调度器；普通类
        /// 无亲和性［InvokeRequired=false］会丢失批次汇总。优先 Application.Dispatcher→Optional Dispatcher，
        /// 典型取值 InvalidOperation 时遍历全部计算线程的 Dispatcher（此前仅依赖 UI 线程上活跃的 Dispatcher：
        /// 点位生成线程无隐式调度器，log 会 Context 丢失且状态仍旧跳变）.
        /// </summary>
        private static void _DispatchMarkingNotifyToUi(
            Action work,
            System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Normal)
        {
            // Without an Application the work runs inline. On the UI thread it runs synchronously;
            // otherwise it is queued with InvokeAsync and not awaited.
            if (work is null || System.Windows.Application.Current?.Dispatcher is not { } appDispatcher)
            {
                work?.Invoke();
                return;
            }

            bool runInline = false;
            try
            {
                if (appDispatcher.CheckAccess())
                {
                    runInline = true;
                }
                else
                {
                    appDispatcher.InvokeAsync(work, priority);
                }
            }
            catch (System.Runtime.InteropServices.ExternalException exAp)
            {
                System.Diagnostics.Debug.WriteLine($"[REUI] Application.Dispatcher failed {exAp.Message}; probing all Dispatchers");
                _DispatchMarkingNotifyWhenApplicationDispatcherUnattached(work, priority);
            }
            catch (InvalidOperationException exOp)
            {
                System.Diagnostics.Debug.WriteLine(
                    $"[REUI] No matching J Dispatcher (Thread={System.Environment.CurrentManagedThreadId}, {exOp.Message})");
                // First try running inline on a thread that owns a window dispatcher, then fall
                // back to probing.
                if (!_TryRunWorkOnOwningUiThread(work, priority))
                {
                    _DispatchMarkingNotifyWhenApplicationDispatcherUnattached(work, priority);
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[REUI] Application.Dispatcher failed {ex.GetType().Name}: {ex.Message}");
                _DispatchMarkingNotifyToSpecificDispatcher(work, priority);
            }

            if (runInline)
            {
                try
                {
                    work();
                }
                catch (System.Exception exWork)
                {
                    System.Diagnostics.Debug.WriteLine($"[REUI] inline UI work failed {exWork.GetType().Name}: {exWork.Message}");
                }
            }
        }

        /// <summary>
        /// Never queues work; it runs inline only if the current thread owns the app dispatcher or
        /// a window's dispatcher. Distinct tries a shared dispatcher once, and Any stops at the
        /// first run, so the work runs at most once.
        /// </summary>
        private static bool _TryRunWorkOnOwningUiThread(
            Action work,
            System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Normal)
        {
            if (work is null)
            {
                return false;
            }
            if (System.Windows.Application.Current is not { } application)
            {
                return false;
            }
            if (application.Dispatcher is { } direct && direct.CheckAccess())
            {
                work();
                return true;
            }
            return application.Windows
                .OfType<System.Windows.Window>()
                .Select(item => item.Dispatcher)
                .Where(dispatcher => dispatcher != null)
                .Distinct()
                .Any(dispatcher =>
                {
                    if (!dispatcher.CheckAccess())
                    {
                        return false;
                    }
                    work();
                    return true;
                });
        }

        private static void _DispatchMarkingNotifyWhenApplicationDispatcherUnattached(
            Action work,
            System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Normal)
        {
            if (work is null)
            {
                return;
            }
            if (System.Windows.Application.Current is not { } application)
            {
                work();
                return;
            }
            if (_TryRunWorkOnOwningUiThread(work, priority))
            {
                return;
            }
            if (application.Dispatcher is { } appDispatcher)
            {
                _DispatchMarkingNotifyToSpecificDispatcher(work, priority, appDispatcher);
            }
            else
            {
                _DispatchMarkingNotifyToSpecificDispatcher(work, priority);
                System.Diagnostics.Debug.WriteLine("[REUI] Application=null Dispatcher, fallback direct runner");
            }
        }

        private static void _DispatchMarkingNotifyToSpecificDispatcher(
            Action work,
            System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Normal,
            System.Windows.Threading.Dispatcher preferredDispatcher = null)
        {
            if (work is null)
            {
                return;
            }

            if (preferredDispatcher != null)
            {
                try
                {
                    if (preferredDispatcher.CheckAccess())
                    {
                        work();
                    }
                    else
                    {
                        preferredDispatcher.InvokeAsync(work, priority);
                    }
                    return;
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"[REUI] prefer Dispatcher fails ({ex.GetType().Name}: {ex.Message}), picking overlapping window");
                }
            }

            // 打点批量汇总文案可能在强引用 Dispatcher 弃用后才到达；遍历当前 Dispatcher 注册表取一条继续 InvokeAsync，
            // 此前仅剩计算线程直接取 Status，非 UI 线程上运行会直接 AccessViolation.
            var raw = System.Windows.Threading.Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
            if (raw != null)
            {
                try
                {
                    raw.InvokeAsync(work, priority);
                    return;
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"[REUI] Last resort: Dispatcher.FromThread drops out {ex.GetType().Name}: {ex.Message}");
                }
            }

            try
            {
                if (System.Windows.Application.Current?.Dispatcher is { } currentDispatcher && currentDispatcher.CheckAccess())
                {
                    work();
                    return;
                }

                // The first window dispatcher that accepts the work ends the search, so the work
                // is queued only once.
                foreach (var win in System.Windows.Application.Current?.Windows?.OfType<System.Windows.Window>()
                    ?? Enumerable.Empty<System.Windows.Window>())
                {
                    var wd = win.Dispatcher;
                    if (wd == null)
                    {
                        continue;
                    }

                    try
                    {
                        wd.InvokeAsync(work, priority);
                        return;
                    }
                    catch (System.Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine(
                            $"[REUI] skip Dispatcher {win.GetType().Name}: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[REUI] enumerate Windows.Dispatcher fail: {ex.GetType().Name}: {ex.Message}");
            }

            // 最后兜底：触发点位生成线程通常没有任何可用的 WPF 调度器（非 UI 线程），直接在当前线程执行这条小状态
            // 文案更新比完全丢弃要好；若当前线程碰巧已持有所有权则效果等价于主动 Invoke.
            try
            {
                System.Diagnostics.Debug.WriteLine("[REUI] no UI Dispatcher; apply summary text on current thread");
                work();
            }
            catch (System.Exception ex2)
            {
                System.Diagnostics.Debug.WriteLine($"[REUI] direct-thread run still fails: {ex2.GetType().Name}: {ex2.Message}");
            }
        }


        #endregion
        #region Crystal track property 预览晶体属性
        private double _crystalMarginMm = 2.0;
#if false // repeat: the copy built is in ReliefMarkPanelViewModel.SharedProcessPanel.cs
        /// <summary>Drawing margin around workpiece model bounds drawn in preview mode </summary>
        public double CrystalMarginMm
        {
            get => _crystalMarginMm;
            set
            {
                // The range is inclusive, 0 to 50 mm.
                if (value is < 0 or > 50) throw new BusinessException("边距必须在 0 ~ 50 mm 之間");
                if (Math.Abs(_crystalMarginMm - value) > 1e-9)
                {
                    _crystalMarginMm = value;
                    RaisePropertyChanged(nameof(CrystalMarginMm));
                    MarkDocumentDirty();
                }
            }
        }
#endif

        private bool _autoFitCrystal = true;

#if false // repeat: the copy built is in ReliefMarkPanelViewModel.SharedProcessPanel.cs
        /// <summary>When True, each load automatically recomputes CrystalMarginMm from the current crystal history.</summary>
        public bool AutoFitCrystal
        {
            get => _autoFitCrystal;
            set
            {
                if (_autoFitCrystal != value)
                {
                    _autoFitCrystal = value;
                    RaisePropertyChanged(nameof(AutoFitCrystal));
                    MarkDocumentDirty();
                }
            }
        }
#endif


        #endregion
    }
}
