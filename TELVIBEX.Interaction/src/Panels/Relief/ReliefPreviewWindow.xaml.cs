/*
 * Drives one reusable window that animates relief layers already loaded into the static
 * ReliefViewportPathPreview. ShowFor loads the layers and creates or reactivates the window. Bind
 * then resets playback and starts a 50 ms timer, and each tick reveals a few points of the current
 * layer before stepping to the next. The slider, buttons, speed box and cumulative checkbox all
 * act on the shared cursor fields _cur, _fineTotal and _fineShown. The layer count is read from
 * the viewport preview, not kept in the window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TELVIBEX.Core.Relief;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Pnt = TELVIBEX.Occt.Pnt;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// 浮雕离线预览：在视口中逐层动画播放切片路径（ReliefViewportPathPreview），
/// 提供播放/重播、速度、累积显示与层滑块。
/// </summary>
public partial class ReliefPreviewWindow : Window
{
    /// <summary>
    /// The single open preview window, cleared by its Closed handler.
    /// </summary>
    private static ReliefPreviewWindow? _current;

    /// <summary>加载层到视口路径预览并打开窗口（复用同一窗口）。</summary>
    public static void ShowFor(IReadOnlyList<ReliefLayer> layers, int trueTotal,
        double layerHeightMm, string caption, double zTopWorld,
        double xCenterWorld = 0, double yCenterWorld = 0,
        bool sampled = false,
        IReadOnlyList<ReliefRedLightOutline>? outlines = null)
    {
        // The layers are loaded first, so Count already reflects them when Bind sizes the slider.
        ReliefViewportPathPreview.Load(layers, zTopWorld, xCenterWorld, yCenterWorld, outlines);
        var w = _current;
        // A window with no presentation source, such as one already closed, cannot be reused;
        // a shown window that has not raised Loaded yet is reused.
        if (w == null || PresentationSource.FromVisual(w) is null)
        {
            w = new ReliefPreviewWindow { Owner = Application.Current?.MainWindow };
            _current = w;
            w.Closed += (_, _) =>
            {
                // An older window closing must not clear a newer one stored in _current.
                // Exceptions from hiding the viewport preview are ignored.
                if (ReferenceEquals(_current, w)) _current = null;
                try { ReliefViewportPathPreview.Hide(); } catch { }
            };
            w.Show();
            w.PlaceNearViewportBottom();
        }
        else
        {
            w.Activate();
            w.PlaceNearViewportBottom();
        }
        // Runs for both new and reused windows, restarting playback from the overview.
        w.Bind(trueTotal, layerHeightMm, caption, sampled);
    }

    private void PlaceNearViewportBottom()
    {
        var o = Owner;
        if (o == null) return;
        var cw = o.ActualWidth > 0 ? o.ActualWidth : o.Width;
        var ch = o.ActualHeight > 0 ? o.ActualHeight : o.Height;
        var ww = ActualWidth > 0 ? ActualWidth : Width;
        var wh = ActualHeight > 0 ? ActualHeight : Height;
        var minL = o.Left + 12;
        var maxL = o.Left + cw - ww - 12;
        var desiredL = o.Left + cw * 0.18;
        // Aims 18% into the owner, clamped 12 px from each edge, and minL wins when the window is
        // too wide. For example, an owner at 0 with width 1600 and a 600-wide window gives the
        // range 12..988, so the desired 288 is used.
        Left = Math.Max(minL, Math.Min(maxL, desiredL));
        var minT = o.Top + 12;
        // 贴近主窗下缘，底部留出 168 的余量。
        var maxT = o.Top + ch - wh - 168;
        // For example, an owner at 0 with height 1000 and a 200-high window gives 632. A result
        // above the owner top + 12 is raised to that margin.
        Top = Math.Max(minT, maxT);
    }

    // ===== 播放态 =====
    private int _cur = -1;              // -1 = 总览；0..n-1 = 正在绘该层
    private bool _playing = true;
    /// <summary>
    /// Fractional points carried over between ticks.
    /// </summary>
    private double _speedAcc;
    private string _caption = "";
    private int _trueTotal;
    private bool _sampled;
    private double _layerH;
    private readonly DispatcherTimer _timer;

    // 亚层动画：_cur 层里已绘前 _fineShown 点，整层=_fineTotal。
    // _fineTotal < 0 表示需要进入下一层。
    private int _fineTotal = -1;
    private int _fineShown;

    public ReliefPreviewWindow()
    {
        InitializeComponent();
        // Background priority lets input and rendering run ahead of the animation ticks.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += OnTick;
        Closed += (_, _) => _timer.Stop();

        PlayBtn.Click += (_, _) => TogglePlay();
        ReplayBtn.Click += (_, _) =>
        {
            _cur = -1;
            _fineTotal = -1; _fineShown = 0;
            SetPlaying(true);
        };
        CumChk.Checked   += (_, _) => Reapply();
        CumChk.Unchecked += (_, _) => Reapply();
        LayerSlider.ValueChanged += (_, e) =>
        {
            // Programmatic slider updates set _sliderGuard so they neither pause nor seek; only
            // user changes do.
            if (_sliderGuard) return;
            SetPlaying(false);
            Seek((int)Math.Round(e.NewValue));
        };
    }

    private bool _sliderGuard;

    /// <summary>
    /// Index 1 and any other value, including -1 for no selection, mean 1×.
    /// </summary>
    private double Speed =>
        SpeedBox.SelectedIndex switch { 0 => 0.5, 2 => 2.0, 3 => 4.0, _ => 1.0 };

    private int Count => ReliefViewportPathPreview.LayerCount;

    private void Bind(int trueTotal, double layerHeightMm, string caption, bool sampled)
    {
        _trueTotal = trueTotal;
        _sampled = sampled;
        _layerH = layerHeightMm;
        _caption = caption ?? "";
        _sliderGuard = true;
        LayerSlider.Maximum = Math.Max(0, Count - 1);
        LayerSlider.Value = 0;
        _sliderGuard = false;
        _cur = -1;
        _fineTotal = -1; _fineShown = 0;
        SetPlaying(true);
        _timer.Start();
    }

    private void TogglePlay()
    {
        // 已播完再点播放 → 重播
        if (!_playing && _cur >= Count - 1)
        {
            _cur = -1;
            _fineTotal = -1; _fineShown = 0;
        }
        SetPlaying(!_playing);
    }

    private void SetPlaying(bool on)
    {
        _playing = on;
        PlayBtn.Content = Tr.T(on ? "ReliefPreview_Pause" : "ReliefPreview_Play");
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (!_playing || Count == 0) return;
        // 亚层动画：每 50ms 推进 Speed*6 点，不足一点的余数累积到下一帧。
        _speedAcc += Speed * 6;
        // At 1× this is 6 points per tick, or 120 per second; 0.5× gives 3 and 4× gives 24.
        int dots = (int)_speedAcc;
        if (dots <= 0) return;
        _speedAcc -= dots;

        bool cum = CumChk.IsChecked == true;
        while (dots > 0)
        {
            // 进入下一层
            if (_fineTotal < 0)
            {
                if (_cur >= Count - 1) { SetPlaying(false); return; }
                _cur++;
                // EnsureFineLayer returns the layer's point count. A count of 0 skips the reveal,
                // and the layer completes at once.
                _fineTotal = ReliefViewportPathPreview.EnsureFineLayer(_cur);
                _fineShown = 0;
                UpdateHud();
            }
            if (_fineShown < _fineTotal)
            {
                int step = Math.Min(dots, _fineTotal - _fineShown);
                _fineShown += step;
                dots -= step;
                ReliefViewportPathPreview.ShowFine(_cur, _fineShown, cum);
            }
            if (_fineShown >= _fineTotal)
            {
                // A finished layer is redrawn as a whole-layer cursor that honours the cumulative
                // setting.
                ReliefViewportPathPreview.SetCursor(_cur, cum);
                _fineTotal = -1;
                // Completing a layer costs one point, so a tick with points left moves on to the
                // next layer in the same pass.
                dots--;
                if (_cur >= Count - 1) { SetPlaying(false); return; }
            }
        }
    }

    private void Seek(int idx)
    {
        if (Count == 0) return;
        idx = Math.Max(0, Math.Min(Count - 1, idx));
        _cur = idx;
        // With _fineTotal at -1, playback resumes at idx + 1, since the chosen layer is already
        // drawn whole.
        _fineTotal = -1; _fineShown = 0;
        ReliefViewportPathPreview.SetCursor(_cur, CumChk.IsChecked == true);
        UpdateHud();
    }

    private void UpdateHud()
    {
        // The suffix with the estimated full count appears only when stride sampling happened.
        var sampNote = _sampled ? string.Format(Tr.T("ReliefPreview_SampledSuffix"), _trueTotal) : "";
        Hud.Text = string.Format(Tr.T("ReliefPreview_Hud"),
            _caption, _cur + 1, Count, ReliefViewportPathPreview.LayerZ(_cur), _layerH, sampNote);
        LayerLbl.Text = $"{_cur + 1}/{Count}";
        _sliderGuard = true;
        // Guarded so this programmatic update does not trigger the slider handler's pause and
        // seek.
        LayerSlider.Value = _cur;
        _sliderGuard = false;
    }

    private void Reapply()
    {
        // Only a selected layer is redrawn; the overview has no cursor to refresh.
        if (_cur >= 0)
            ReliefViewportPathPreview.SetCursor(_cur, CumChk.IsChecked == true);
    }
}
