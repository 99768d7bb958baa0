/*
 * Lets the user edit a pen's engraving parameters on a separate draft PenConfig, so the live pen
 * is untouched until OK. The constructor captures the live pen's sixteen parameters in a Snapshot
 * and copies them into the draft. OK captures the draft again, compares it field by field with the
 * opening snapshot, and assigns only the differing values to the live pen. When the pen belongs to
 * its model's pen list, those assignments are bracketed by undo Commit calls. Cancel discards the
 * draft.
 */
using System.Windows;
using System.Windows.Controls;

using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Laser
{
    public partial class AdvancedEngravingDialog : Dialog
    {
        /// <summary>
        /// The caller's pen; it is written only in OnOk_Click.
        /// </summary>
        private readonly PenConfig _live;
        /// <summary>
        /// Values as they were when the dialog opened; this is the baseline that decides which
        /// fields count as changed.
        /// </summary>
        private readonly Snapshot _snapshot;

        /// <summary>
        /// Exposes the draft, not the live pen, so edits made through it reach the caller's pen
        /// only on OK.
        /// </summary>
        public PenConfig Pen => _draft;

        /// <summary>
        /// A fresh PenConfig: only the sixteen fields copied by Snapshot.Restore start from the
        /// live pen, and any other field keeps its PenConfig default.
        /// </summary>
        private readonly PenConfig _draft = new PenConfig();

        public AdvancedEngravingDialog(PenConfig pen) : base(null)
        {
            _live = pen;
            _snapshot = Snapshot.Capture(pen);
            // The draft is filled before InitializeComponent, so anything that reads Pen while the
            // controls are built sees the live values rather than defaults.
            _snapshot.Restore(_draft);
            InitializeComponent();
        }

        private void OnOk_Click(object sender, RoutedEventArgs e)
        {
            var model = _live.OwnerDocument as Model;
            // The undo handler is used only when the pen's OwnerDocument is a Model whose pen list
            // contains it; the null-conditional chain with == true turns any missing link into no
            // handler, and the pen is then changed without commits.
            var modelHandler = model?.Pens?.Pens?.Contains(_live) == true ? model.UndoHandler : null;
            // Commit runs both before and after the assignments so they sit between two commits;
            // both calls are skipped when there is no handler or it is restoring.
            if (modelHandler?.IsRestoring == false)
                modelHandler.Commit();

            // Changes are judged against the opening snapshot, not the live pen's current values:
            // if JumpSpeed was 2000 at open and is still 2000 in the draft, live JumpSpeed is not
            // assigned at all.
            Snapshot.Capture(_draft).ApplyChanges(_live, _snapshot);

            if (modelHandler?.IsRestoring == false)
                modelHandler.Commit();

            DialogResult = true;
            Close();
        }

        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The live pen is never touched on this path.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Immutable copy of the sixteen pen fields, used both as the opening baseline and as the
        /// draft's state at OK.
        /// </summary>
        private readonly struct Snapshot
        {
            public readonly double JumpSpeed, JumpDelay, JumpDistanceDelay;
            public readonly double MinJumpDelay, MaxJumpDelay, MaxJumpDistance;
            public readonly bool VectorPointMode;
            public readonly int PointPulseCount;
            public readonly double MarkStepMm, StartDelay, PointTime;
            public readonly bool JitterEnabled;
            public readonly double JitterDiameter;
            public readonly double JitterSpacing;
            public readonly bool EnableHighSpeedTurnCompensation;
            public readonly double HighSpeedTurnResponsePercent;

            /// <summary>
            /// Private, so instances come only from Capture.
            /// </summary>
            private Snapshot(PenConfig p)
            {
                JumpSpeed = p.JumpSpeed; JumpDelay = p.JumpDelay; JumpDistanceDelay = p.JumpDistanceDelay;
                MinJumpDelay = p.MinJumpDelay; MaxJumpDelay = p.MaxJumpDelay;
                MaxJumpDistance = p.MaxJumpDistance;
                VectorPointMode = p.VectorPointMode; PointPulseCount = p.PointPulseCount;
                MarkStepMm = p.MarkStepMm; StartDelay = p.StartDelay; PointTime = p.PointTime;
                JitterEnabled = p.JitterEnabled;
                JitterDiameter = p.JitterDiameter;
                JitterSpacing = p.JitterSpacing;
                EnableHighSpeedTurnCompensation = p.EnableHighSpeedTurnCompensation;
                HighSpeedTurnResponsePercent = p.HighSpeedTurnResponsePercent;
            }

            public static Snapshot Capture(PenConfig p) => new Snapshot(p);

            /// <summary>변경된 필드만 라이브 PenConfig 에 Undo 와 함께 적용.</summary>
            public void ApplyChanges(PenConfig p, Snapshot before)
            {
                if (JumpSpeed != before.JumpSpeed) p.JumpSpeed = JumpSpeed;
                if (JumpDelay != before.JumpDelay) p.JumpDelay = JumpDelay;
                if (JumpDistanceDelay != before.JumpDistanceDelay) p.JumpDistanceDelay = JumpDistanceDelay;
                if (MinJumpDelay != before.MinJumpDelay) p.MinJumpDelay = MinJumpDelay;
                if (MaxJumpDelay != before.MaxJumpDelay) p.MaxJumpDelay = MaxJumpDelay;
                if (MaxJumpDistance != before.MaxJumpDistance) p.MaxJumpDistance = MaxJumpDistance;
                if (VectorPointMode != before.VectorPointMode) p.VectorPointMode = VectorPointMode;
                if (PointPulseCount != before.PointPulseCount) p.PointPulseCount = PointPulseCount;
                if (MarkStepMm != before.MarkStepMm) p.MarkStepMm = MarkStepMm;
                if (StartDelay != before.StartDelay) p.StartDelay = StartDelay;
                if (PointTime != before.PointTime) p.PointTime = PointTime;
                if (JitterEnabled != before.JitterEnabled) p.JitterEnabled = JitterEnabled;
                if (JitterDiameter != before.JitterDiameter) p.JitterDiameter = JitterDiameter;
                if (JitterSpacing != before.JitterSpacing) p.JitterSpacing = JitterSpacing;
                if (EnableHighSpeedTurnCompensation != before.EnableHighSpeedTurnCompensation) p.EnableHighSpeedTurnCompensation = EnableHighSpeedTurnCompensation;
                if (HighSpeedTurnResponsePercent != before.HighSpeedTurnResponsePercent) p.HighSpeedTurnResponsePercent = HighSpeedTurnResponsePercent;
            }

            /// <summary>라이브 PenConfig 의 현재값을 로컬 복사본으로 복원.</summary>
            public void Restore(PenConfig p)
            {
                p.JumpSpeed = JumpSpeed; p.JumpDelay = JumpDelay; p.JumpDistanceDelay = JumpDistanceDelay;
                p.MinJumpDelay = MinJumpDelay; p.MaxJumpDelay = MaxJumpDelay;
                p.MaxJumpDistance = MaxJumpDistance;
                p.VectorPointMode = VectorPointMode; p.PointPulseCount = PointPulseCount;
                p.MarkStepMm = MarkStepMm; p.StartDelay = StartDelay; p.PointTime = PointTime;
                p.JitterEnabled = JitterEnabled;
                p.JitterDiameter = JitterDiameter;
                p.JitterSpacing = JitterSpacing;
                p.EnableHighSpeedTurnCompensation = EnableHighSpeedTurnCompensation;
                p.HighSpeedTurnResponsePercent = HighSpeedTurnResponsePercent;
            }
        }
    }
}
