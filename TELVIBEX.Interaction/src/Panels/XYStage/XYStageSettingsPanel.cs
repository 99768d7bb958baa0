/*
 * Holds small state types for the XY stage panel. MoveToData is a bindable model for a move target
 * that raises change notifications. JogHoldState keeps plain jog-hold counters and timestamps with
 * no notifications. XYStagePanelState marks only the X and Y positions for serialization.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.XYStage;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.XYStage
{
    /// <summary>编辑 MoveTo 的目标坐标和速度。</summary>
    internal class MoveToData : BaseObject
    {
        private double _targetX;
        public double TargetX { get => _targetX; set { _targetX = value; RaisePropertyChanged(nameof(TargetX)); } }

        private double _targetY;
        public double TargetY { get => _targetY; set { _targetY = value; RaisePropertyChanged(nameof(TargetY)); } }

        private double _speedPercent = 100;
        /// <summary>
        /// The speed is clamped to 1–100. For example, 150 is stored as 100 and 0 as 1. The clamped
        /// value is the one reported.
        /// </summary>
        public double SpeedPercent { get => _speedPercent; set { _speedPercent = Math.Max(1, Math.Min(100, value)); RaisePropertyChanged(nameof(SpeedPercent)); } }

        private bool _isAbsoluteMode = true;
        public bool IsAbsoluteMode
        {
            get => _isAbsoluteMode;
            // IsRelativeMode is derived from this field, so its change is raised too and both
            // radio bindings refresh together.
            set { _isAbsoluteMode = value; RaisePropertyChanged(nameof(IsAbsoluteMode)); RaisePropertyChanged(nameof(IsRelativeMode)); }
        }

        public bool IsRelativeMode
        {
            get => !_isAbsoluteMode;
            // Setting relative to true sets absolute to false, and the reverse, through the
            // IsAbsoluteMode setter.
            set => IsAbsoluteMode = !value;
        }
    }

    /// <summary>jog 长按状态。</summary>
    internal sealed class JogHoldState
    {
        public int TriggerCount { get; set; }
        public int PendingTriggers { get; set; }
        public DateTime LastTriggerUtc { get; set; }
        public DateTime LastSaveMarkUtc { get; set; }
        public bool WorkerRunning { get; set; }
    }

    /// <summary>XY 工作台面板的可序列化状态。</summary>
    [SerializeType]
    internal sealed class XYStagePanelState
    {
        [SerializeMember] public double X_Position { get; set; }
        [SerializeMember] public double Y_Position { get; set; }
    }
}
