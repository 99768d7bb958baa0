using TELVIBEX.Common;

namespace TELVIBEX.Core;

/// <summary>用于一次性应用工作区选项的可空编辑模型。</summary>
public sealed class WorkspaceOptionsEdit
{
    /// <summary>对象信息框是否启用。</summary>
    public bool? ObjectInfoEnabled { get; set; }
    /// <summary>对象信息框显示延时，毫秒。</summary>
    public int? ObjectInfoDelayMs { get; set; }
    /// <summary>对象信息框显示时长，毫秒。</summary>
    public int? ObjectInfoDurationMs { get; set; }
    /// <summary>对象信息框背景色。</summary>
    public Color? ObjectInfoBackground { get; set; }
    /// <summary>对象信息框是否阴影。</summary>
    public bool? ObjectInfoShade { get; set; }
    /// <summary>标尺是否可见。</summary>
    public bool? RulersVisible { get; set; }
    /// <summary>是否启用键盘微调。</summary>
    public bool? KeyboardNudgeEnabled { get; set; }
    /// <summary>是否启用网格吸附。</summary>
    public bool? GridSnapEnabled { get; set; }
    /// <summary>是否显示网格。</summary>
    public bool? GridEnabled { get; set; }
    /// <summary>网格类型。</summary>
    public Workspace.GridTypes? GridType { get; set; }
    /// <summary>是否显示工作区边界。</summary>
    public bool? ShowWorkspace { get; set; }
    /// <summary>是否显示中心十字线。</summary>
    public bool? ShowCenterCross { get; set; }
    /// <summary>是否显示中心标记。</summary>
    public bool? ShowCenterMark { get; set; }
    /// <summary>粘贴偏移 X。</summary>
    public double? PasteOffsetX { get; set; }
    /// <summary>粘贴偏移 Y。</summary>
    public double? PasteOffsetY { get; set; }
    /// <summary>粗调比例相对于当前步长的倍数。</summary>
    public double? KeyboardCoarseRatio { get; set; }
    /// <summary>旋转微调角度。</summary>
    public double? KeyboardRotateAngle { get; set; }
    /// <summary>原点模式索引。</summary>
    public int? PlaceOriginIndex { get; set; }
    /// <summary>自定义原点 X。</summary>
    public double? PlaceOriginX { get; set; }
    /// <summary>自定义原点 Y。</summary>
    public double? PlaceOriginY { get; set; }
    /// <summary>是否启用自动备份。</summary>
    public bool? AutoBackupEnabled { get; set; }
    /// <summary>自动备份间隔，分钟。</summary>
    public int? AutoBackupIntervalMinutes { get; set; }
    /// <summary>背景色。</summary>
    public Color? BackgroundColor { get; set; }
    /// <summary>工作区色。</summary>
    public Color? WorkspaceColor { get; set; }
    /// <summary>X 轴色。</summary>
    public Color? XAxisColor { get; set; }
    /// <summary>Y 轴色。</summary>
    public Color? YAxisColor { get; set; }
    /// <summary>辅助线色。</summary>
    public Color? AuxiliaryColor { get; set; }
    /// <summary>网格色。</summary>
    public Color? GridColor { get; set; }
    /// <summary>木板与纸张设置。</summary>
    public WorkspacePageEdit Page { get; set; } = new();
}

/// <summary>用于应用工作区纸张和木板设置的可空编辑模型。</summary>
public sealed class WorkspacePageEdit
{
    /// <summary>木板原点 X。</summary>
    public double? OriginX { get; set; }
    /// <summary>木板原点 Y。</summary>
    public double? OriginY { get; set; }
    /// <summary>木板宽度。</summary>
    public double? Width { get; set; }
    /// <summary>木板高度。</summary>
    public double? Height { get; set; }
    /// <summary>标尺单位。</summary>
    public Workspace.RulerUnits? RulerUnit { get; set; }
    /// <summary>微调步长 X。</summary>
    public double? NudgeX { get; set; }
    /// <summary>微调步长 Y。</summary>
    public double? NudgeY { get; set; }
    /// <summary>网格 X。</summary>
    public double? GridX { get; set; }
    /// <summary>网格 Y。</summary>
    public double? GridY { get; set; }
    /// <summary>统一微调步长。</summary>
    public double? UniformFineStep { get; set; }
}
