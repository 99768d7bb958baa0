/*
 * Settings page code-behind that edits five keyboard and placement values of the current
 * workspace. Each box is wrapped in an OptionsNumberInput seeded from the workspace, and Enter or
 * leaving any box runs CapturePendingEdits, which captures all five into the session's edit
 * buffer. OptionsNumberInput shows the internal value divided by Factor, parses invariant-culture
 * text back, validates it, flags bad input with a Firebrick border and tooltip, and after
 * ChangeUnit keeps the exact value behind its displayed text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Core;
using TELVIBEX.Interaction;
using static TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// 设置 → 移动/旋转参数页。键盘粗调倍率、旋转角度与放置原点五个数值在 Enter 或失焦时
/// 校验并写入当前工作区的编辑缓冲；无工作区时输入框禁用。下方显示空间鼠标参数集。
/// </summary>
public partial class MoveRotateParametersView
{
    readonly WorkspaceOptionsSession _session;
    readonly OptionsNumberInput _CoarseRatio;
    readonly OptionsNumberInput _RotateAngle;
    readonly OptionsNumberInput _OriginIndex;
    readonly OptionsNumberInput _OriginX;
    readonly OptionsNumberInput _OriginY;

    public MoveRotateParametersView()
        : this(new WorkspaceOptionsSession(InteractiveContext.Current?.WorkspaceController))
    {
    }

    internal MoveRotateParametersView(WorkspaceOptionsSession session)
    {
        _session = session;
        InitializeComponent();
        // Binds the space-mouse preferences to the current core parameters, or to null without a
        // core context.
        SpaceNavigatorPreferences.ParameterSet = CoreContext.Current?.Parameters.Get<SpaceNavigatorParameterSet>();
        Workspace? workspace = session.Workspace;
        CoarseRatioTextBox.IsEnabled = workspace is not null;
        // Values are checked after rounding to three decimals, so 0.0004 is rejected and 0.002
        // accepted.
        _CoarseRatio = new(CoarseRatioTextBox, workspace?.KeyboardCoarseRatio ?? 0,
            "F3", v => Math.Round(v, 3) > 0);
        RotateAngleTextBox.IsEnabled = workspace is not null;
        _RotateAngle = new(RotateAngleTextBox, workspace?.KeyboardRotateAngle ?? 0,
            "F3", v => Math.Round(v, 3) > 0);
        OriginIndexTextBox.IsEnabled = workspace is not null;
        // Accepts only whole numbers from 0 to 8: 3 passes, 2.5 and 9 fail.
        _OriginIndex = new(OriginIndexTextBox, workspace?.PlaceOriginIndex ?? 0,
            "F0", v => v == Math.Truncate(v) && v >= 0 && v <= 8);
        OriginXTextBox.IsEnabled = workspace is not null;
        _OriginX = new(OriginXTextBox, workspace?.PlaceOriginX ?? 0, "F3");
        OriginYTextBox.IsEnabled = workspace is not null;
        _OriginY = new(OriginYTextBox, workspace?.PlaceOriginY ?? 0, "F3");
    }

    /// <summary>捕获五个输入框的文本写入编辑缓冲；全部合法才返回 true，会话已关闭时返回 false。</summary>
    internal bool CapturePendingEdits()
    {
        bool ok = true;
        if (_session.Closed)
            return false;
        if (_session.Workspace is null)
            return true;
        // Using &= rather than && captures every box, so each shows its own error state; an
        // unchanged or invalid box yields null, and that null is still assigned.
        ok &= _CoarseRatio.Capture(out var coarse);
        _session.Edit.KeyboardCoarseRatio = coarse;
        ok &= _RotateAngle.Capture(out var screw);
        _session.Edit.KeyboardRotateAngle = screw;
        ok &= _OriginIndex.Capture(out var originIndex);
        // The validator allows only whole numbers 0 to 8, so the cast loses nothing.
        _session.Edit.PlaceOriginIndex = originIndex is null ? null : (int)originIndex.Value;
        ok &= _OriginX.Capture(out var x);
        _session.Edit.PlaceOriginX = x;
        ok &= _OriginY.Capture(out var y);
        _session.Edit.PlaceOriginY = y;
        return ok;
    }

    void EditableTextBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The result is ignored because invalid boxes show their own error styling; Handled
            // stops further handling of Enter.
            CapturePendingEdits();
            e.Handled = true;
        }
    }

    void CoarseRatioTextBox_OnLostFocus(object sender, RoutedEventArgs e) => CapturePendingEdits();
    void RotateAngleTextBox_OnLostFocus(object sender, RoutedEventArgs e) => CapturePendingEdits();
    void OriginIndexTextBox_OnLostFocus(object sender, RoutedEventArgs e) => CapturePendingEdits();
    void OriginXTextBox_OnLostFocus(object sender, RoutedEventArgs e) => CapturePendingEdits();
    void OriginYTextBox_OnLostFocus(object sender, RoutedEventArgs e) => CapturePendingEdits();
}

/// <summary>
/// 可校验的数字输入框：显示值为内部值除以倍率；捕获时解析并校验，非法则显示错误样式与提示。
/// 文本一改动即清除错误样式。
/// </summary>
internal sealed class OptionsNumberInput
{
    readonly TextBox _box;
    readonly double _initial;
    readonly Func<double, bool> _valid;
    readonly string _format;
    readonly string? _unchangedText;

    /// <summary>显示值 = 内部值 ÷ 倍率。</summary>
    internal double Factor { get; private set; }

    /// <summary>未改动时的文本。</summary>
    string _clean;

    /// <summary>改单位后显示的文本及其精确值，免受换算往返误差。</summary>
    string? _exactText;
    double? _exact;

    internal OptionsNumberInput(TextBox box, double initial, string format,
        Func<double, bool>? valid = null, double factor = 1, string? unchangedText = null)
    {
        _box = box;
        _initial = initial;
        _format = format;
        _valid = valid ?? (_ => true);
        Factor = factor;
        _unchangedText = unchangedText;
        _box.Text = _clean = _unchangedText ?? Format(initial);
        // Any text change clears the error styling, including the text ChangeUnit itself writes.
        _box.TextChanged += (_, _) => ShowError(error: false);
    }

    /// <summary>
    /// Example: 2500 with Factor 1000 and format F3 shows as "2.500".
    /// </summary>
    string Format(double value) => (value / Factor).ToString(_format,
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>文本未改动时返回 true 且值为 null；否则解析并校验，合法时给出换算回内部单位的值。</summary>
    internal bool Capture(out double? value)
    {
        value = null;
        // Comparison is by exact string, so retyping "1.000" as "1" counts as an edit and is
        // parsed.
        if (_box.Text == _clean)
        {
            ShowError(error: false);
            return true;
        }
        bool ok = double.TryParse(_box.Text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out double v);
        // Text still as ChangeUnit displayed it uses the stored exact value instead of
        // re-multiplying the G17 text; a failed parse leaves v at 0 with ok already false.
        v = _box.Text == _exactText && _exact.HasValue ? _exact.Value : v * Factor;
        ok &= double.IsFinite(v) && _valid(v);
        ShowError(error: !ok);
        if (ok)
            value = v;
        return ok;
    }

    /// <summary>
    /// 切换倍率：先捕获当前值，非法则保持不变；已改动的合法值按新倍率以 G17 显示，
    /// 并记下精确值供之后的捕获使用。
    /// </summary>
    internal void ChangeUnit(double factor)
    {
        if (factor == Factor || !Capture(out double? v))
            return;
        Factor = factor;
        _clean = _unchangedText ?? Format(_initial);
        _exact = v;
        // Example: changing Factor from 1 to 1000 with a captured 2500 shows "2.5"; an unchanged
        // box shows its clean text in the new unit.
        _box.Text = v is double c
            ? (c / factor).ToString("G17", System.Globalization.CultureInfo.InvariantCulture)
            : _clean;
        // Null when the box was unchanged, so later captures compare against the clean text alone.
        _exactText = v is null ? null : _box.Text;
    }

    void ShowError(bool error)
    {
        if (error)
        {
            _box.BorderBrush = Brushes.Firebrick;
            _box.ToolTip = T("MB_Title_InvalidInput");
        }
        else
        {
            _box.ClearValue(Control.BorderBrushProperty);
            _box.ClearValue(FrameworkElement.ToolTipProperty);
        }
    }
}
