using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol.CC3D;

#nullable enable

namespace TELVIBEX.Window
{
    public partial class MainWindow
    {
        /// <summary>
        /// What one normal 3D compilation runs with, captured once from the settings, the lens and
        /// its correction grid (_CreateNormalThreeDCalibrationContext, CreateExactOpticalContext).
        /// It is not changed after it is built: a context for another field is a new copy
        /// (_CreateNormalThreeDCompilationContext, ClonePreparationContext), and
        /// NormalThreeDPreparationKey hashes it to tell when prepared output can be reused.
        /// </summary>
        internal sealed class NormalThreeDCompilationContext
        {
            public double FirstPulseSuppressionUs { get; init; }

            public bool FiberPrrContinuous { get; init; }

            public double? FiberPrrPulseWidthUs { get; init; }

            public CC3DFiberSignalSettings? FiberSignal { get; init; }

            /// <summary>The processing field the output is sized for, in mm.</summary>
            public double FieldSizeMm { get; init; }

            /// <summary>The field the calibration was made for; equal to FieldSizeMm unless a lens preset maps one onto the other.</summary>
            public double CalibrationFieldSizeMm { get; init; }

            public CalibrationProfile? Profile { get; init; }

            public bool CalibrationReady { get; init; }

            public bool HeightFocusReady { get; init; }

            public bool PlaneFocusReady { get; init; }

            public bool IsXyOnly { get; init; }

            public short? FixedFocusS { get; init; }

            public string? ProfileHash { get; init; }

            public Mm3dCorGrid? CorGrid { get; init; }

            public Mm3dLensAffineTransform? LensAffine { get; init; }

            public Cc3dAreaCorrection? AreaCorrection { get; init; }

            public double CoordinateSpanMm { get; init; }

            /// <summary>Why no correction grid was selected, when output runs uncorrected.</summary>
            public string? CorSelectionWarning { get; init; }
        }
    }
}
