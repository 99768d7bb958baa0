/*
 * Data for previewing rotary marking offline. A plan holds a segment count, a final angle and
 * ordered steps. Each step has a kind and an angle range, and carries the polylines to draw plus
 * flags for how they are placed. It also holds a duration, a label and an optional rotary move
 * echo.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.V3;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    internal sealed class RotaryOfflinePreviewPlan
    {
        public int SegmentCount { get; init; }

        public double EndAngleDegrees { get; init; }

        /// <summary>
        /// Negative step durations count as zero; steps of 100, -5 and 50 ms give 150. Null Steps
        /// give 0.
        /// </summary>
        public double TotalDurationMilliseconds =>
            Steps?.Sum(step => Math.Max(0.0, step.DurationMilliseconds)) ?? 0.0;

        public IReadOnlyList<RotaryOfflinePreviewStep> Steps { get; init; } = Array.Empty<RotaryOfflinePreviewStep>();
    }

    internal sealed class RotaryOfflinePreviewStep
    {
        public RotaryOfflinePreviewStepKind Kind { get; init; }

        public double StartAngleDegrees { get; init; }

        public double EndAngleDegrees { get; init; }

        public IReadOnlyList<IReadOnlyList<Pnt>> MarkPolylines { get; init; } = Array.Empty<IReadOnlyList<Pnt>>();

        public bool MarkPolylinesUsePreviewCenter { get; init; }

        public bool MarkPolylinesUseTangentProjection { get; init; }

        public double DurationMilliseconds { get; init; }

        public string? Label { get; init; }

        public V3RotaryMoveEcho? RotaryMoveEcho { get; init; }
    }
}
