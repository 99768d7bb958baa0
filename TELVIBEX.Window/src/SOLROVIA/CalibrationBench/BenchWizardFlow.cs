/*
 * Runs a step-by-step lens calibration wizard over a BenchSession. It holds the current stage, the
 * lens choices and the skip/unverified flags, and it derives the route of stages from those
 * choices. Configure swaps in a fresh session only when something relevant changed. Next, JumpTo
 * and Back move along the derived route, with BlockReason checking the session data for each
 * stage. SaveState and RestoreState snapshot and reload the flow, and Export works only at Save
 * with a candidate.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using TELVIBEX.Window.SystemParameters;

namespace SOLROVIA.CalibrationBench;

internal sealed class BenchWizardFlow
{
    internal BenchSession Session { get; private set; } = new();
    internal BenchWizardStage Stage { get; private set; } = BenchWizardStage.Lens;
    internal bool NewLens { get; private set; } = true;
    internal bool PreservePlane { get; private set; }
    internal string LensName { get; private set; } = "MyLens";
    internal bool Configured { get; private set; }
    internal bool NeedsFocus => !PreservePlane;
    internal bool SaveUnverifiedExplicitly { get; private set; }
    internal bool NeedsScale => NewLens;
    internal bool NeedsBow => Session.Method != BenchMethod.PhoneGrid;
    internal bool BowSkipped { get; private set; }
    /// <summary>
    /// Stages keep enum order. Connection is always dropped. Without focus, CenterFocus, ScaleCheck
    /// and PlaneFocus are dropped; without scale, ScaleCheck is dropped; without bow, EdgeBow is
    /// dropped. When both scale and bow are needed, Measurement is dropped instead. For example, a
    /// new lens with a non-PhoneGrid method keeps both focus steps, ScaleCheck and EdgeBow, but
    /// loses Measurement.
    /// </summary>
    internal IReadOnlyList<BenchWizardStage> Stages => Enum.GetValues<BenchWizardStage>().Where(s => !(s == BenchWizardStage.Connection)
        && !((NeedsFocus is false) && s is BenchWizardStage.CenterFocus or BenchWizardStage.ScaleCheck or BenchWizardStage.PlaneFocus)
        && !((NeedsScale is false) && s == BenchWizardStage.ScaleCheck)
        && !((NeedsBow is false) && s == BenchWizardStage.EdgeBow)
        && !(NeedsScale && NeedsBow && s == BenchWizardStage.Measurement)
    ).ToArray();
    internal string? ConfigurationKey { get; private set; }
    internal BenchWizardStage? ResumeTarget { get; private set; }
    internal BenchFlowState SaveState() =>
        new(Stage, NewLens, PreservePlane, Configured, BowSkipped, SaveUnverifiedExplicitly, LensName, ConfigurationKey, ResumeTarget);
    internal void RestoreState(BenchSession session, BenchFlowState state)
    {
        // Only configured snapshots can be restored.
        if (!state.Configured || session is null) throw new InvalidDataException("会话尚未设置镜头。");
        ValidateName(state.LensName);
        // This snapshot lets the assignments below be rolled back if the restored stage is not on
        // the route they produce.
        var old = (Session, NewLens, PreservePlane, Configured, BowSkipped, SaveUnverifiedExplicitly, LensName, ConfigurationKey);
        Session = session;
        NewLens = state.NewLens;
        PreservePlane = state.PreservePlane;
        Configured = true;
        BowSkipped = state.BowSkipped;
        SaveUnverifiedExplicitly = state.SaveUnverifiedExplicitly;
        LensName = state.LensName;
        ConfigurationKey = state.ConfigurationKey;
        // A pending resume target wins over the saved stage.
        var target = state.ResumeTarget ?? state.Stage;
        // Connection is never on the route, so a saved Connection resumes at the second stage of
        // the route instead.
        if (target == BenchWizardStage.Connection) target = Stages.Skip(1).First();
        if (!Stages.Contains(target))
        {
            (Session, NewLens, PreservePlane, Configured, BowSkipped, SaveUnverifiedExplicitly, LensName, ConfigurationKey) = old;
            throw new InvalidDataException("会话步骤与路线不匹配。");
        }
        ResumeTarget = null;
        Stage = target;
    }
    internal void ReturnToResumeStage()
    {
        // The target is applied only if it is still on the current route; it is cleared either
        // way.
        if (ResumeTarget is { } target && Stages.Contains(target)) Stage = target;
        ResumeTarget = null;
    }
    internal static void ValidateName(string? name)
    {
        // The regex is anchored, so "CON" and "com3" are rejected but "CONSOLE" and "COM0" pass.
        // Path.HasExtension rejects names such as "lens.v2".
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Path.HasExtension(name) ||
            name.EndsWith(' ') || name.EndsWith('.') ||
            Regex.IsMatch(name, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase))
            throw new ArgumentException("镜头名不能包含路径、扩展名或 Windows 保留名称。");
    }

    internal void Configure(bool createNew, string? path, string name, BenchGeometry geometry, BenchMethod method, bool preservePlane)
    {
        ValidateName(name);
        // A new lens never keeps a baseline path, so the comparisons below see null.
        if (createNew) path = null;
        if (Configured && createNew == NewLens && path == Session.BaselinePath && geometry == Session.Geometry && method == Session.Method && preservePlane == PreservePlane)
        {
            // The display name is audit data, not calibration state: keep an already
            // collected line when only the filename changes.
            LensName = name;
            ConfigurationKey = JsonSerializer.Serialize(new { createNew, path, geometry, method, preservePlane });
            return;
        }
        string key = JsonSerializer.Serialize(new { createNew, path, geometry, method, preservePlane });
        if (Configured && key == ConfigurationKey && createNew == NewLens && path == Session.BaselinePath && preservePlane == PreservePlane && geometry == Session.Geometry && method == Session.Method)
        {
            LensName = name; return;
        }
        // The new session is built and checked completely before any field is assigned, so a
        // failed baseline load or plane check leaves the current flow untouched.
        var next = new BenchSession();
        if (!createNew)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("选择已有 .lens，或者改选“新镜头”。");
            next.LoadBaseline(path);
        }
        next.Configure(geometry, method);
        // Keeping the original plane needs an existing lens whose baseline has a plane, which is
        // why NewLens and PreservePlane are never both true.
        if (preservePlane)
        {
            if (createNew || !next.HasBaselinePlane)
                throw new InvalidOperationException("此镜头没有可沿用的原焦面，需要从中心开始测量。");
        }
        Session = next; NewLens = createNew; PreservePlane = preservePlane; LensName = name; Configured = true; ConfigurationKey = key;
        // A real change restarts the route at Lens and clears both skip/unverified flags.
        Stage = BenchWizardStage.Lens; SaveUnverifiedExplicitly = false; BowSkipped = false;
    }
    /// <summary>
    /// A null result means the current stage may be left; any text is the reason it may not. The
    /// default arm covers Save, which needs a live candidate.
    /// </summary>
    internal string? BlockReason(bool connected) => Stage switch
    {
        BenchWizardStage.Lens => Configured ? null : "先选新镜头或已有镜头，填名称和打标范围。",
        BenchWizardStage.Connection => connected ? null : "先连接设备。",
        BenchWizardStage.CenterFocus => Session.Focus?.Samples[0].Confirmed == true ? null : "打 7 条线，点最清楚的那条。",
        BenchWizardStage.ScaleCheck => Session.RangeConfirmed ? null : "先打小十字估 K，再打整幅十字量一次确认。",
        BenchWizardStage.PlaneFocus => Session.HasFullFocus ? null : "打 16 组线，每组点最清楚的一条。",
        BenchWizardStage.Measurement => Session.Candidate is not null ? null : "打测量图，填数或识别照片，再点计算。",
        BenchWizardStage.EdgeBow => Session.HasBow || BowSkipped ? null : "打长线，四边各点最直的一条；也可以跳过。",
        BenchWizardStage.Verification => Session.Verified ? null : "用新校正再打一次并检查；也可以先保存、以后再检查。",
        _ => Session.Candidate is null ? "校正结果已失效，请返回重新计算。" : null
    };
    internal void Next(bool connected)
    {
        string? reason = BlockReason(connected); if (reason is not null) throw new InvalidOperationException(reason);
        // If Stage is not on the route, IndexOf gives -1 and the flow moves to the first stage. At
        // the last stage it stays put, but EnterStage still runs.
        int index = Stages.ToList().IndexOf(Stage);
        if (index + 1 < Stages.Count) Stage = Stages[index + 1];
        EnterStage();
    }

    internal void JumpTo(BenchWizardStage target, bool connected, bool force)
    {
        IReadOnlyList<BenchWizardStage> stages = Stages;
        int current = stages.ToList().IndexOf(Stage), requested = stages.ToList().IndexOf(target);
        if (requested < 0) throw new InvalidOperationException("这条路线没有这一步。");
        // Each stage from the current one up to, but not including, the target must pass its gate.
        // Stage is set temporarily so that BlockReason inspects it, and it is restored before
        // throwing.
        if (!force && requested > current) // forward use BlockReason; back is always free
        {
            // Reuse the gate but do not advance the temporary step.
            BenchWizardStage original = Stage;
            for (int i = current; i < requested; i++)
            {
                Stage = stages[i];
                if (BlockReason(connected) is { } why)
                {
                    Stage = original;
                    throw new InvalidOperationException($"「{StageName(stages[i])}」还没完成：{why} 打开“试功能”可以直接跳。");
                }
            }
        }
        // Every jump, including backward ones, clears the bow-skip and unverified-save flags.
        Stage = target;
        SaveUnverifiedExplicitly = false;
        BowSkipped = false;
        EnterStage();
    }
    internal static string StageName(BenchWizardStage stage) => stage switch
    {
        BenchWizardStage.CenterFocus => "中心焦点",
        BenchWizardStage.ScaleCheck => "定幅面",
        BenchWizardStage.PlaneFocus => "四周焦点",
        BenchWizardStage.Measurement => "量尺寸",
        BenchWizardStage.EdgeBow => "修边角",
        BenchWizardStage.Connection => "连接设备",
        BenchWizardStage.Lens => "镜头",
        BenchWizardStage.Verification => "检查",
        _ => "保存"
    };
    /// <summary>
    /// Back from the first stage stays there, but it still clears both flags and re-enters the
    /// stage.
    /// </summary>
    internal void Back() { var stages = Stages; int i = stages.ToList().IndexOf(Stage); if (i > 0) Stage = stages[i - 1]; SaveUnverifiedExplicitly = false; BowSkipped = false; EnterStage(); }

    /// <summary>
    /// Entering a focus stage resets the session's focus position: 0 for CenterFocus and 1 for
    /// PlaneFocus.
    /// </summary>
    private void EnterStage()
    {
        if (Stage == BenchWizardStage.CenterFocus) Session.FocusPosition = 0;
        if (Stage == BenchWizardStage.PlaneFocus) Session.FocusPosition = 1;
    }
    internal void SkipBow()
    {
        // The EdgeBow gate then passes because BowSkipped is set; Next is called with connected
        // true.
        if (Stage != BenchWizardStage.EdgeBow || Session.Candidate is null) throw new InvalidOperationException("先完成尺寸校正。");
        BowSkipped = true;
        Session.SavedWithoutValidation = true;
        Next(true);
    }
    internal void SaveCandidateWithoutValidation()
    {
        if (Stage != BenchWizardStage.Verification || Session.Candidate is null) throw new InvalidOperationException("先完成当前校正计算。");
        // Moves straight to Save, bypassing the Verification gate in Next.
        Stage = BenchWizardStage.Save; SaveUnverifiedExplicitly = true; Session.SavedWithoutValidation = true;
    }
    internal string Export(string directory)
    {
        if (Stage != BenchWizardStage.Save || Session.Candidate is null) throw new InvalidOperationException("请先完成当前流程。");
        // NeedsFocus is true whenever the original plane is not kept, so such exports also need
        // the plane applied.
        if (NeedsFocus && !Session.PlaneApplied) throw new InvalidOperationException("新镜头的焦面未完成，不能冒充完整镜头档。");
        return Session.Export(directory, LensName);
    }
}
