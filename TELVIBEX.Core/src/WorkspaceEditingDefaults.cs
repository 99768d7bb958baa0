/*
 * Holds the workspace editing defaults, stored as serializable fields, and copies them onto a
 * newly created Workspace. InitializeNewWorkspace loads the stored instance under SettingsKey. It
 * replaces that instance with built-in values when loading yields nothing or Validate rejects it,
 * then calls ApplyToNewWorkspace, which validates again before assigning anything. Auto-backup
 * settings come from the storage preferences, not from these defaults.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core;

/// <summary>工作区编辑默认值；持久数据仅包含纯可序列化字段。</summary>
[SerializeType]
public sealed class WorkspaceEditingDefaults
{
    /// <summary>设置存储中的键。</summary>
    public const string SettingsKey = "WorkspaceEditingDefaults";

    [SerializeMember] public bool SaveObjectInfoAsDefault { get; set; } = true;
    [SerializeMember] public bool ObjectInfoEnabled { get; set; } = true;
    /// <summary>
    /// Validate accepts a delay of 0 to 1000000 ms and a duration of 1 to 1000000 ms, so a zero
    /// delay is allowed but a zero duration is not.
    /// </summary>
    [SerializeMember] public int ObjectInfoDelayMs { get; set; } = 1000;
    [SerializeMember] public int ObjectInfoDurationMs { get; set; } = 5000;
    /// <summary>
    /// Each color channel must be finite and within 0..1, or Validate throws.
    /// </summary>
    [SerializeMember] public Color ObjectInfoBackground { get; set; } = new(1f, 1f, 0.5019608f);
    [SerializeMember] public bool ObjectInfoShade { get; set; } = true;
    [SerializeMember] public bool SaveRulerAsDefault { get; set; } = true;
    [SerializeMember] public bool SaveGridNudgeAsDefault { get; set; } = true;
    [SerializeMember] public bool RulersVisible { get; set; } = true;
    /// <summary>
    /// Without an initializer this starts at the enum's zero value, and Validate requires a defined
    /// member.
    /// </summary>
    [SerializeMember] public Workspace.RulerUnits RulerUnit { get; set; }
    [SerializeMember] public double GridX { get; set; } = 100;
    [SerializeMember] public double GridY { get; set; } = 100;
    [SerializeMember] public bool GridEnabled { get; set; }
    [SerializeMember] public bool NudgeEnabled { get; set; } = true;
    [SerializeMember] public double NudgeX { get; set; } = 0.1;
    [SerializeMember] public double NudgeY { get; set; } = 0.1;
    [SerializeMember] public bool GridSnapEnabled { get; set; }

    /// <summary>复制当前默认值。</summary>
    public WorkspaceEditingDefaults Copy() => (WorkspaceEditingDefaults)MemberwiseClone();

    /// <summary>校验全部字段，超出范围时抛出异常。</summary>
    public void Validate()
    {
        // Both timing ranges share one throw, so a bad duration is also reported under the delay's
        // name.
        if (ObjectInfoDelayMs < 0 || ObjectInfoDelayMs > 1000000 || ObjectInfoDurationMs < 1 || ObjectInfoDurationMs > 1000000)
            throw new ArgumentOutOfRangeException(nameof(ObjectInfoDelayMs));
        var b = ObjectInfoBackground;
        if (!float.IsFinite(b.Red) || !float.IsFinite(b.Green) || !float.IsFinite(b.Blue) || b.Red is < 0 or > 1 || b.Green is < 0 or > 1 || b.Blue is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(ObjectInfoBackground));
        if (!Enum.IsDefined(typeof(Workspace.RulerUnits), RulerUnit)) throw new ArgumentOutOfRangeException(nameof(RulerUnit));
        // Each step is tested after rounding to 3 decimals: 0.0004 rounds to 0 and is rejected,
        // while 0.002 passes.
        foreach (double value in new[] { GridX, GridY, NudgeX, NudgeY }) if (!double.IsFinite(value) || Math.Round(value, 3) <= 0) throw new ArgumentOutOfRangeException(nameof(value));
    }

    /// <summary>将默认值应用到新工作区。</summary>
    public void ApplyToNewWorkspace(Workspace workspace)
    {
        // Validating before any assignment means an invalid instance throws with the workspace
        // still unchanged.
        Validate();
        workspace.ObjectInfoEnabled = ObjectInfoEnabled;
        workspace.ObjectInfoDelayMs = ObjectInfoDelayMs;
        workspace.ObjectInfoDurationMs = ObjectInfoDurationMs;
        workspace.ObjectInfoBackground = ObjectInfoBackground;
        workspace.ObjectInfoShade = ObjectInfoShade;
        workspace.RulersVisible = RulersVisible;
        workspace.RulerUnit = RulerUnit;
        workspace.GridEnabled = GridEnabled;
        // The stored snap flag feeds the workspace's snap override property.
        workspace.GridSnapOverride = GridSnapEnabled;
        workspace.GridStepX = GridX;
        workspace.GridStepY = GridY;
        workspace.KeyboardNudgeEnabled = NudgeEnabled;
        workspace.GridNudgeStepX = NudgeX;
        workspace.GridNudgeStepY = NudgeY;
        // Directional nudge is switched on for every new workspace whatever was stored.
        workspace.UseDirectionalNudge = true;
    }

    /// <summary>从设置存储读取并尽力初始化一个新工作区。</summary>
    public static void InitializeNewWorkspace(Workspace workspace)
    {
        // With no current context, or when nothing is stored, fresh built-in defaults are used.
        var defaults = CoreContext.Current?.LoadLocalSettings<WorkspaceEditingDefaults>(SettingsKey) ?? new();
        // ArgumentOutOfRangeException derives from ArgumentException, so any single bad field
        // resets every field to its built-in value, not just the bad one.
        try { defaults.Validate(); } catch (ArgumentException) { defaults = new(); }
        defaults.ApplyToNewWorkspace(workspace);
        // Without a context, a fresh DocumentStoragePreferences supplies the backup timer and
        // interval.
        var pref = CoreContext.Current?.StoragePreferences ?? new DocumentStoragePreferences();
        workspace.AutoBackupEnabled = pref.TimerEnabled;
        workspace.AutoBackupIntervalMinutes = pref.IntervalMinutes;
    }
}
