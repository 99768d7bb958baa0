/*
 * Holds the process-mode, dot/scan, layer, cleaning and pen settings of the relief marking panel
 * view model. Two indices drive the page: _processModeIndex (1 = dot process) and _panelModeIndex
 * (0..3), and their setters keep them in step. The _restoring flag marks programmatic setup,
 * during which layer-height writes are not recorded as the user's explicit choice. Setters
 * normalise their input where needed and raise change notifications for the computed properties
 * that depend on them. Pen data comes from the current interactive document's pen collection, and
 * lookup failures yield null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using Microsoft.Win32;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using CoreQuaternion = TELVIBEX.Occt.Quaternion;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
  /// <summary>
  /// Writes the operation name and exception to the hardware runtime log, then shows a localized
  /// marking-failed status built from the operator-facing error text.
  /// </summary>
  private void _ReportCrystalArtworkFailure(string operation, Exception error)
  {
    HardwareRuntimeLog.Write(operation, null, null, error);
    Status = string.Format(Tr.T("ReliefVm_Status_MarkingFailed"), OperatorErrorText.Format(error, null));
  }

  /// <summary>
  /// Times construction and logs the elapsed milliseconds under the UI.25D.SharedViewModelCreated
  /// key before returning the new instance.
  /// </summary>
  private static ReliefMarkPanelViewModel CreateShared()
  {
    var stopwatch = Stopwatch.StartNew();
    var viewModel = new ReliefMarkPanelViewModel();
    HardwareRuntimeLog.Write("UI.25D.SharedViewModelCreated", "elapsedMs=" + stopwatch.ElapsedMilliseconds.ToString(), null, null);
    return viewModel;
  }

  /// <summary>加工页现有拨键：0=分文件加工，1=亮点工艺（水晶点区/扫描线）。</summary>
  public int ProcessModeIndex
  {
    get => _processModeIndex;
    // Entering process mode 1 also forces dot surface 0, Relief off and BottomUp on, and each of
    // those raises its own notification before the mode notifications at the end.
    set
    {
      if (_processModeIndex == value) return;
      // Read before the field changes, so that grayscale (2) and photo (3) pages are not
      // overwritten by a process-mode switch.
      bool hadExplicitPanelMode = _panelModeIndex >= 2;
      _processModeIndex = value;
      if (value == 1)
      {
        DotSurfaceIndex = 0;
        Relief = false;
        BottomUp = true;
      }
      // Writes the field directly instead of using PanelModeIndex, which would call back into this
      // setter. For example, going from process 0 to 1 on panel 0 gives panel 1, while going from
      // 1 to 0 on panel 2 leaves panel 2.
      if (!hadExplicitPanelMode)
      {
        if (value == 1)
        {
          _panelModeIndex = 1;   // 水晶
        }
        else if (_panelModeIndex == 1)
        {
          _panelModeIndex = 0;   // 离开亮点工艺时回到浮雕；灰度/照片保持原浮雕管线态
        }
      }
      RaisePropertyChanged(nameof(ProcessModeIndex));
      RaisePropertyChanged(nameof(IsDotMode));
      _RaisePanelMode();
    }
  }
  public bool IsDotMode => _processModeIndex == 1;
  public int PanelModeIndex
  {
    get => _panelModeIndex;
    set
    {
      // Clamps to the four pages, so -1 becomes 0 and 7 becomes 3.
      int normalized = value < 0 ? 0 : value > 3 ? 3 : value;
      if (_panelModeIndex == normalized) return;
      _panelModeIndex = normalized;
      // Only the relief and crystal pages drive the process mode: panel 1 gives process 1 and
      // panel 0 gives process 0. Pages 2 and 3 keep whatever process mode was set.
      if (normalized <= 1)
      {
        ProcessModeIndex = normalized == 1 ? 1 : 0;
      }
      _RaisePanelMode();
    }
  }

  /// <summary>
  /// 进入灰度/照片工作页，但不把用户在浮雕/实体水晶页面的长期偏好写成全局模式。
  /// </summary>
  public void SetTransientPanelMode(int panelModeIndex, int dotSurfaceIndex = -1)
  {
    // The previous flag is restored in finally, so nested calls keep the outer state even if a
    // setter throws.
    bool wasRestoring = _restoring;
    _restoring = true;
    try
    {
      // The DotSurfaceIndex setter ignores the value and always leaves 0, so this only resets the
      // surface and its craft notifications.
      if (panelModeIndex == 1 || dotSurfaceIndex >= 0)
      {
        DotSurfaceIndex = 0;
      }
      PanelModeIndex = panelModeIndex;
    }
    finally
    {
      _restoring = wasRestoring;
    }

    // 打开工作页不隐式预览。
    ReliefPhotoViewportPreview.Hide();
  }

  /// <summary>
  /// Has three outcomes. Grayscale selects panel 2. A requested mode of 0 selects relief panel 0
  /// with top-down order. Anything else selects dot panel 1. A null request counts as 1, and values
  /// are clamped to 0..1 before the choice.
  /// </summary>
  public void ConfigureImportedModelSource(bool grayscale, int? requestedProcessModeIndex = null)
  {
    ReliefPhotoViewportPreview.Hide();
    bool wasRestoring = _restoring;
    _restoring = true;
    try
    {
      // Stock shape 2 is applied for grayscale sources or an explicit mode-0 request, before any
      // mode changes.
      if (grayscale || requestedProcessModeIndex == 0)
      {
        StockShapeIndex = 2;
      }

      if (grayscale)
      {
        // The default layer height is applied only if the user never set one, and explicitChange
        // is false so the flag stays untouched.
        if (!_layerHeightWasExplicitlySet)
        {
          _SetLayerHeight(DefaultCrystalLayerHeightMm, explicitChange: false);
        }
        // Process mode is set before the panel, so a move from panel 1 back to 0 happens first and
        // the grayscale page assignment wins.
        ProcessModeIndex = 0;
        PanelModeIndex = 2;
        _SyncGrayscaleStockToModelSize();
      }
      else if (Math.Clamp(requestedProcessModeIndex ?? 1, 0, 1) == 0)
      {
        if (!_layerHeightWasExplicitlySet)
        {
          _SetLayerHeight(DefaultCrystalLayerHeightMm, explicitChange: false);
        }
        ProcessModeIndex = 0;
        PanelModeIndex = 0;
        BottomUp = false;
      }
      else
      {
        if (!_layerHeightWasExplicitlySet)
        {
          _SetLayerHeight(DefaultCrystalLayerHeightMm, explicitChange: false);
        }
        DotSurfaceIndex = 0;
        ProcessModeIndex = 1;
        PanelModeIndex = 1;
      }
    }
    finally
    {
      _restoring = wasRestoring;
    }
  }
  /// <summary>
  /// Assigning false to this and the sibling panel flags does nothing, so only the option being
  /// selected changes the page.
  /// </summary>
  public bool IsReliefPanel
  {
    get => _panelModeIndex == 0;
    set { if (value) PanelModeIndex = 0; }
  }
  /// <summary>顶层 Frame 是否显示选中对象/浮雕参数面板（浮雕与灰度模式共用）。</summary>
  public bool IsReliefFramePanel => _panelModeIndex == 0 || _panelModeIndex == 2;
  public bool IsDotPanel
  {
    get => _panelModeIndex == 1;
    set { if (value) PanelModeIndex = 1; }
  }
  public bool IsGrayscalePanel
  {
    get => _panelModeIndex == 2;
    set { if (value) PanelModeIndex = 2; }
  }
  public bool IsPhotoPanel
  {
    get => _panelModeIndex == 3;
    set { if (value) PanelModeIndex = 3; }
  }
  /// <summary>
  /// Reads the same as the dot page, and selecting it also resets the dot surface.
  /// </summary>
  public bool IsCraftShell
  {
    get => _panelModeIndex == 1;
    set { if (value) { DotSurfaceIndex = 0; PanelModeIndex = 1; } }
  }
  /// <summary>
  /// Always reads false, and assigning true routes to the shell selection, which means panel 1.
  /// </summary>
  public bool IsCraftSolid
  {
    get => false;
    set { if (value) IsCraftShell = true; }
  }
  /// <summary>
  /// Any new flag derived from _panelModeIndex has to be added here, or bound views will not
  /// refresh on page changes.
  /// </summary>
  private void _RaisePanelMode()
  {
    RaisePropertyChanged(nameof(PanelModeIndex));
    RaisePropertyChanged(nameof(IsReliefPanel));
    RaisePropertyChanged(nameof(IsReliefFramePanel));
    RaisePropertyChanged(nameof(IsDotPanel));
    RaisePropertyChanged(nameof(IsLegacyCrystalHidden));
    RaisePropertyChanged(nameof(IsGrayscalePanel));
    RaisePropertyChanged(nameof(IsPhotoPanel));
    RaisePropertyChanged(nameof(IsCraftShell));
    RaisePropertyChanged(nameof(IsCraftSolid));
  }

  public double DotPitchMm
  {
    get => _dotPitchMm;
    set
    {
      double v = Math.Max(0.0001, value);  // >0：密度推荐与 1/PitchMm² 都需要非零步距
      if (_dotPitchMm == v) return;
      _dotPitchMm = v;
      RaisePropertyChanged(nameof(DotPitchMm));
      RaisePropertyChanged(nameof(DotDensityPerMm2));
      // The average contour estimate depends on the pitch, so it is refreshed along with density.
      _RaiseAverageContourEstimate();
    }
  }
  /// 点区加工密度（点数/mm²）：1/Pitch²。
  public double DotDensityPerMm2
  {
    // For example, a pitch of 0.1 mm gives 100 points/mm², and setting 25 gives a pitch of 0.2 mm.
    // Values at or below 1e-6 are ignored.
    get => 1d / (_dotPitchMm * _dotPitchMm);
    set { if (value > 1e-6) DotPitchMm = 1d / Math.Sqrt(value); }
  }

  /// 点制每点停留时间 f[29]，单位 ms。
  public double DotDurationMs
  {
    get => _dotDurationMs;
    set
    {
      // Negative durations are stored as 0.
      double v = Math.Max(0d, value);
      if (_dotDurationMs != v)
      {
        _dotDurationMs = v;

        RaisePropertyChanged(nameof(DotDurationMs));
      }
    }
  }

  /// P13 开制目标：固定为 0 点制薄壳表面。
  public int DotSurfaceIndex
  {
    get => _dotSurfaceIndex;
    set
    {
      // Any assignment leaves 0, and notifications fire only when the field held some other value.
      if (_dotSurfaceIndex != 0)
      {
        _dotSurfaceIndex = 0;
        RaisePropertyChanged(nameof(DotSurfaceIndex));
        RaisePropertyChanged(nameof(IsCraftShell));
        RaisePropertyChanged(nameof(IsCraftSolid));
      }
    }
  }

  /// 图像扫描顺序 f[20]：0 逐行 / 1 反序 / 2 波浪 / 3 蛇形。
  public int DotOrderIndex
  {
    get => _dotOrderIndex;
    set
    {
      // Out-of-range values snap to the nearest of the four orders, for example 9 becomes 3.
      int v = Math.Clamp(value, 0, 3);
      if (_dotOrderIndex != v)
      {
        _dotOrderIndex = v;

        RaisePropertyChanged(nameof(DotOrderIndex));
      }
    }
  }

  /// P14 图像加工目标：false 点制方式 / true 扫描方式。
  public bool DotScanContinuous
  {
    get => _dotScanContinuous;
    set
    {
      if (_dotScanContinuous == value)
      {
        return;
      }

      _dotScanContinuous = value;

      RaisePropertyChanged(nameof(DotScanContinuous));
      RaisePropertyChanged(nameof(IsDotPointMode));
      RaisePropertyChanged(nameof(IsDotScanMode));
    }
  }
  /// <summary>
  /// IsDotPointMode and IsDotScanMode are two views of one flag, and assigning false to either does
  /// nothing.
  /// </summary>
  public bool IsDotPointMode
  {
    get => !_dotScanContinuous;
    set { if (value) DotScanContinuous = false; }
  }
  public bool IsDotScanMode
  {
    get => _dotScanContinuous;
    set { if (value) DotScanContinuous = true; }
  }

  /// <summary>折射率 f[31]（≥1）。</summary>
  public double RefractionIndex
  {
    get => _refractionIndex;
    set
    {
      // Values below 1 are stored as 1.
      double v = value < 1 ? 1 : value;
      if (_refractionIndex != v) { _refractionIndex = v; RaisePropertyChanged(nameof(RefractionIndex)); }
    }
  }

  /// <summary>加工矩形 X，mm。0 表示自动使用视图/模型尺寸。</summary>
  public double CrystalSizeXMm
  {
    get => _crystalSizeXMm;
    set
    {
      // NaN, infinities and negatives all become 0, which selects the automatic size.
      double v = double.IsFinite(value) ? Math.Max(0, value) : 0;
      if (_crystalSizeXMm != v)
      {
        _crystalSizeXMm = v;

        RaisePropertyChanged(nameof(CrystalSizeXMm));
      }
    }
  }

  /// <summary>加工矩形 Y，mm。0 表示自动使用视图/模型尺寸。</summary>
  public double CrystalSizeYMm
  {
    get => _crystalSizeYMm;
    set
    {
      double v = double.IsFinite(value) ? Math.Max(0, value) : 0;
      if (_crystalSizeYMm != v)
      {
        _crystalSizeYMm = v;

        RaisePropertyChanged(nameof(CrystalSizeYMm));
      }
    }
  }

  /// <summary>
  /// The explicit flag is set before the equality check, so re-entering the same height still
  /// counts as a user choice, except while _restoring. The 1e-12 tolerance avoids redundant
  /// notifications, and the layer-count texts are raised because they derive from this height.
  /// </summary>
  private void _SetLayerHeight(double value, bool explicitChange)
  {
    double v = Math.Max(0.0001, value);
    if (explicitChange && !_restoring)
    {
      _layerHeightWasExplicitlySet = true;
    }

    if (Math.Abs(_layerHeightMm - v) < 1e-12)
    {
      return;
    }

    _layerHeightMm = v;
    RaisePropertyChanged(nameof(LayerHeightMm));
    RaisePropertyChanged(nameof(EstimatedLayerCount));
    RaisePropertyChanged(nameof(EstimatedLayerCountText));
  }

  /// <summary>纵向层厚，mm。每经过一层的 Z 高度。</summary>
  public double LayerHeightMm
  {
    get => _layerHeightMm;
    set => _SetLayerHeight(value, explicitChange: true);
  }

  public double ModelTotalHeightMm
  {
    get
    {
      // A selected slice body reports its own thickness. Otherwise the Z-range span is used when
      // UseZRange is set, for example start 2 and end 10 give 8, or else the model height.
      if (SelectedSliceBody?.Shape is ReliefSliceShape slice)
      {
        return slice.TotalThicknessMm;
      }
      return UseZRange ? Math.Abs(ZStartMm - ZEndMm) : ModelHeightMm;
    }
  }

  /// <summary>
  /// Heights near zero show as blank instead of "0".
  /// </summary>
  public string ModelTotalHeightText
    => ModelTotalHeightMm > 1e-9
      ? ModelTotalHeightMm.ToString("0.###", CultureInfo.InvariantCulture)
      : "";

  /// <summary>按当前层高估算的层数。</summary>
  public int EstimatedLayerCount
  {
    get
    {
      // A selected slice's stored layer count takes precedence over any estimate.
      if (SelectedSliceBody?.Shape is ReliefSliceShape slice)
      {
        return slice.LayerCount;
      }
      double height = ModelTotalHeightMm;
      double layerMm = _layerHeightMm;
      if (height <= 1e-9 || layerMm <= 1e-9)
      {
        return 0;
      }
      // Uses Item1 of the layout with no layer limit. The final flag is true only for the dot
      // process outside the grayscale page.
      return ReliefSlicer.HorizontalPlaneLayout(
                height,
                layerMm,
                int.MaxValue,
                ProcessModeIndex == 1 && !IsGrayscalePanel).Item1;
    }
  }

  /// <summary>
  /// Zero or negative counts show as blank.
  /// </summary>
  public string EstimatedLayerCountText
    => EstimatedLayerCount <= 0
      ? ""
      : EstimatedLayerCount.ToString(CultureInfo.InvariantCulture);

  /// <summary>激光光斑大小（mm）。</summary>
  public double SpotSizeMm
  {
    get => _spotSizeMm;
    set
    {
      // Held at a small positive minimum so the value stays nonzero.
      double v = Math.Max(0.0001, value);
      if (_spotSizeMm != v) { _spotSizeMm = v; RaisePropertyChanged(nameof(SpotSizeMm)); }
    }
  }

  /// <summary>扫描线前后两条扫描线的中心距，mm。</summary>
  public double HatchMm
  {
    get => _hatchMm;
    set
    {
      double v = Math.Max(0.0001, value);
      if (_hatchMm != v) { _hatchMm = v; RaisePropertyChanged(nameof(HatchMm)); }
    }
  }

  /// <summary>填充角度（角度增量，度）：相邻填充遍之间旋转该角度。</summary>
  public double AngleIncDeg
  {
    get => _angleIncDeg;
    // No range check is applied, so negative or large increments are stored as given.
    set { if (_angleIncDeg != value) { _angleIncDeg = value; RaisePropertyChanged(nameof(AngleIncDeg)); } }
  }

  public bool ContourEnabled
  {
    get => _sliceContourEnabled;
    set { if (_sliceContourEnabled != value) { _sliceContourEnabled = value; RaisePropertyChanged(nameof(ContourEnabled)); } }
  }

  public bool CleaningContourEnabled
  {
    get => _sliceCleaningContourEnabled;
    set { if (_sliceCleaningContourEnabled != value) { _sliceCleaningContourEnabled = value; RaisePropertyChanged(nameof(CleaningContourEnabled)); } }
  }

  /// <summary>
  /// The index is stored without a range check.
  /// </summary>
  public int FillPatternIndex
  {
    get => _fillPatternIndex;
    set { if (_fillPatternIndex != value) { _fillPatternIndex = value; RaisePropertyChanged(nameof(FillPatternIndex)); } }
  }

  public bool UseAutoConnect
  {
    get => _useAutoConnect;
    set { if (_useAutoConnect != value) { _useAutoConnect = value; RaisePropertyChanged(nameof(UseAutoConnect)); } }
  }

  public bool CleaningEnabled
  {
    get => _cleaningEnabled;
    set
    {
      if (_cleaningEnabled == value) return;
      _cleaningEnabled = value;
      RaisePropertyChanged(nameof(CleaningEnabled));
    }
  }

  public bool CleaningAutoSize
  {
    get => _cleaningAutoSize;
    set
    {
      if (_cleaningAutoSize == value) return;
      _cleaningAutoSize = value;
      RaisePropertyChanged(nameof(CleaningAutoSize));
      // The manual-size flag is its inverse, so both are raised.
      RaisePropertyChanged(nameof(IsManualCleaningSize));
    }
  }

  public bool IsManualCleaningSize => !_cleaningAutoSize;

  public bool CleaningWholeArea
  {
    get => _cleaningWholeArea;
    set
    {
      if (_cleaningWholeArea == value) return;
      _cleaningWholeArea = value;
      RaisePropertyChanged(nameof(CleaningWholeArea));
    }
  }

  /// <summary>每几层清洗一次（≥1）。</summary>
  public int CleaningEveryNLayers
  {
    get => _cleaningEveryNLayers;
    set
    {
      int v = Math.Max(1, value);
      // If the input was clamped but the field already held the clamped value, a notification is
      // still raised so an editor showing 0 or -2 snaps back to 1.
      if (_cleaningEveryNLayers == v) { if (value != v) RaisePropertyChanged(nameof(CleaningEveryNLayers)); return; }
      _cleaningEveryNLayers = v;
      RaisePropertyChanged(nameof(CleaningEveryNLayers));
    }
  }

  /// <summary>每一清洗层重复执行几次（≥1）。</summary>
  public int CleaningPasses
  {
    get => _cleaningPasses;
    set
    {
      int v = Math.Max(1, value);
      if (_cleaningPasses == v) { if (value != v) RaisePropertyChanged(nameof(CleaningPasses)); return; }
      _cleaningPasses = v;
      RaisePropertyChanged(nameof(CleaningPasses));
    }
  }

  /// <summary>清洗角度（度）；非有限值时取 137。</summary>
  public double CleaningAngleDeg
  {
    get => _cleaningAngleDeg;
    set
    {
      // A non-finite input falls back to 137, and changes under 1e-12 are ignored.
      double v = double.IsFinite(value) ? value : 137;
      if (Math.Abs(_cleaningAngleDeg - v) < 1e-12) return;
      _cleaningAngleDeg = v;
      RaisePropertyChanged(nameof(CleaningAngleDeg));
    }
  }

  /// <summary>清洗沿加工方向移动和包裹路径共用的单一目标形状；索引 0 圆，1 方。</summary>
  public int CleaningShapeIndex
  {
    get => _cleaningShapeIndex;
    set
    {
      // Only circle (0) and square (1) exist, so other values snap to the nearest.
      int v = Math.Clamp(value, 0, 1);
      if (_cleaningShapeIndex == v) return;
      _cleaningShapeIndex = v;
      RaisePropertyChanged(nameof(CleaningShapeIndex));
    }
  }

  /// <summary>清洗半径 mm（引擎 Radius）；0 = 自动按包围盒取 max(X,Y)·角补偿（引擎行为），>0 固定。</summary>
  public double CleaningRadiusMm
  {
    get => _cleaningRadiusMm;
    set
    {
      double v = Math.Max(0, value);
      // Same re-notify rule: with the field at 0, entering -3 keeps 0 but still raises the change
      // so the editor refreshes.
      if (Math.Abs(_cleaningRadiusMm - v) < 1e-12) { if (Math.Abs(value - v) >= 1e-12) RaisePropertyChanged(nameof(CleaningRadiusMm)); return; }
      _cleaningRadiusMm = v;
      RaisePropertyChanged(nameof(CleaningRadiusMm));
    }
  }

  /// <summary>单一清洗模型里的沿加工方向移动距离，mm。</summary>
  public double CleaningHatchMm
  {
    get => _cleaningHatchMm;
    set
    {
      double v = Math.Max(0, value);
      if (Math.Abs(_cleaningHatchMm - v) < 1e-12) { if (Math.Abs(value - v) >= 1e-12) RaisePropertyChanged(nameof(CleaningHatchMm)); return; }
      _cleaningHatchMm = v;
      RaisePropertyChanged(nameof(CleaningHatchMm));
    }
  }

  /// <summary>包圈清洗笔刷：-1=使用灰度/浮雕参数；0..n=画笔。</summary>
  public int CleaningPenIndex
  {
    get => _cleaningPenIndex;
    set
    {
      // Anything below -1 becomes -1, which means using the grayscale/relief parameters instead of
      // a pen.
      int v = Math.Max(-1, value);
      if (_cleaningPenIndex == v) return;
      _cleaningPenIndex = v;
      RaisePropertyChanged(nameof(CleaningPenIndex));
    }
  }

  /// <summary>笔拾取源：「使用灰度参数」+ 当前全部画笔（Index/名称/P/S/Freq）。</summary>
  public IReadOnlyList<CleaningPenOption> CleaningPenOptions => _cleaningPenOptions;

  // 加工选区（[20]start=n1 起始 / [21]end=n2 终止，序号制，0 = 不限）。
  public int LayerStartN
  {
    get => _layerStartN;
    // Negative layer numbers become 0, meaning no limit. LayerEndN follows the same rule.
    set { int v = value < 0 ? 0 : value; if (_layerStartN != v) { _layerStartN = v; RaisePropertyChanged(nameof(LayerStartN)); } }
  }
  public int LayerEndN
  {
    get => _layerEndN;
    set { int v = value < 0 ? 0 : value; if (_layerEndN != v) { _layerEndN = v; RaisePropertyChanged(nameof(LayerEndN)); } }
  }
  /// <summary>f[49]：0=清除（凹陷），1=浮雕。</summary>
  public bool Relief
  {
    get => _relief;
    set { if (_relief != value) { _relief = value; RaisePropertyChanged(nameof(Relief)); RaisePropertyChanged(nameof(ReliefModeIndex)); } }
  }
  public int ReliefModeIndex
  {
    get => _relief ? 1 : 0;
    // Any value other than 1 selects the clearing (recessed) mode.
    set => Relief = value == 1;
  }
  /// <summary>Z 从底向上加工。</summary>
  public bool BottomUp
  {
    get => _bottomUp;
    set { if (_bottomUp != value) { _bottomUp = value; RaisePropertyChanged(nameof(BottomUp)); } }
  }

  /// <summary>使用笔参数；关闭=手动激光 Power、SpeedMmPerS 与 FreqKHz。</summary>
  public bool FollowPen
  {
    get => _followPen;
    // Also raises the manual-laser and power-field flags, which derive from this value.
    set { if (_followPen != value) { _followPen = value; RaisePropertyChanged(nameof(FollowPen)); RaisePropertyChanged(nameof(UseManualLaser)); RaisePropertyChanged(nameof(PowerFieldEnabled)); } }
  }
  /// <summary>关闭「使用笔」、改用手动激光模式；是它的取反。</summary>
  public bool UseManualLaser => !_followPen;
  public bool IsLampPumpedLaser
  {
    get
    {
      // The device type is read on every get, and both lamp-pumped types count as lamp-pumped.
      var type = LaserDeviceState.CurrentType;
      return type is LaserPhysicalType.LampPumpedOptical
          or LaserPhysicalType.LampPumpedPianpen;
    }
  }
  /// <summary>
  /// Power is editable only in manual mode and only on lasers that are not lamp-pumped.
  /// </summary>
  public bool PowerFieldEnabled => UseManualLaser && !IsLampPumpedLaser;
  public bool PowerRowVisible => !IsLampPumpedLaser;
  public bool ShowStatusText => false;

  /// <summary>
  /// Returns null when there is no interactive context or document.
  /// </summary>
  private static PenConfigCollection _ActivePenCollection()
    => InteractiveContext.Current?.Document?.Pens;

  /// <summary>
  /// Picks the pen whose Index equals the collection's CurrentIndex, or the first pen if none
  /// matches. Returns null when there are no pens or any lookup throws.
  /// </summary>
  private PenConfig _CurrentPen()
  {
    try
    {
      var collection = _ActivePenCollection();
      var pens = collection?.Pens;
      if (pens == null || pens.Count == 0) return null;
      return pens.FirstOrDefault(x => x.Index == collection.CurrentIndex) ?? pens[0];
    }
    catch { return null; }
  }

  /// <summary>
  /// Matches on the pen's Index property, not its list position, and returns null when there is no
  /// match or an exception occurs.
  /// </summary>
  private PenConfig _Pen(int index)
  {
    try { return _ActivePenCollection()?.Pens?.FirstOrDefault(x => x.Index == index); }
    catch { return null; }
  }

  /// <summary>
  /// The list always begins with the -1 "use engraving parameters" entry. A label reads like "3
  /// Name   80% · 500 mm/s · 20 kHz". If enumeration throws, the pens added so far are kept and the
  /// new list is still published.
  /// </summary>
  private void _RefreshCleaningPenOptions()
  {
    var list = new List<CleaningPenOption> { new() { Index = -1, Label = Tr.T("ReliefVm_Option_UseEngravingParams") } };
    try
    {
      var pens = _ActivePenCollection()?.Pens;
      if (pens != null)
      {
        foreach (var p in pens)
        {
          list.Add(new CleaningPenOption
          {
            Index = p.Index,
            Label = $"{p.Index}  {p.Name}   {p.Power:0.#}% · {p.Speed:0.#} mm/s · {p.Frequency:0.#} kHz",
          });
        }
      }
    }
    catch { }
    _cleaningPenOptions = list;
    RaisePropertyChanged(nameof(CleaningPenOptions));
  }

  /// <summary>把一支笔解码为面板显示的 (功率或电流, 速度, 频率)；
  /// 灯泵激光且笔的电流 >1 时取电流，否则取功率。
  /// 返回 null 表示该笔不可用。</summary>
  private static (double Power, double Speed, double Freq)? _PenDisplay(PenConfig pen)
  {
    if (pen == null) return null;
    var type = LaserDeviceState.CurrentType;
    // For example, a lamp-pumped pen with Current 15 shows 15, while Current 1 or lower falls back
    // to Power.
    double intensity = (type is LaserPhysicalType.LampPumpedOptical
        or LaserPhysicalType.LampPumpedPianpen) && pen.Current > 1 ? pen.Current : pen.Power;
    return (intensity, pen.Speed, pen.Frequency);
  }

  private (double Power, double Speed, double Freq)? _CurrentPenParams()
    => _PenDisplay(_CurrentPen());

  private (double Power, double Speed, double Freq)? _PenParams(int index)
    => _PenDisplay(_Pen(index));

  /// <summary>
  /// Returns false after setting a localized status naming the action and publishing it as failed
  /// feedback, so callers can abort before marking.
  /// </summary>
  private bool _RequireConnectedBoard(string actionName)
  {
    if (LaserHardwareServiceFactory.IsBoardReadyForMarking)
      return true;

    Status = string.Format(Tr.T("ReliefVm_Status_BoardDisconnectedActionLocked"), actionName);
    MarkingOperationFeedback.Publish(Status, failed: true);
    return false;
  }
}
