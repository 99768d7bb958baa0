using System;

namespace TELVIBEX.Core.Relief
{
    /// <summary>Decides whether the relief mechanical Z axis moves on a layer.
    /// In accumulated mode it moves on the first processed layer and whenever
    /// the target differs from the confirmed position by at least one step;
    /// otherwise it moves every N layers.</summary>
    public static class ReliefMechanicalZSchedule
    {
        public static bool ShouldMove(
            ReliefMechanicalZStepMode mode,
            int layerIndex,
            int everyNLayers,
            bool firstProcessedLayer,
            double targetMm,
            double confirmedPositionMm,
            double stepMm)
        {
            if (mode != ReliefMechanicalZStepMode.AccumulatedMillimeters)
                return layerIndex % Math.Max(1, everyNLayers) == 0;
            if (firstProcessedLayer) return true;
            // A non-finite or non-positive step cannot be measured against, so the axis always
            // moves.
            if (!double.IsFinite(stepMm) || stepMm <= 0) return true;
            // The tolerance lets a difference that drifted just below one step still count. With
            // step 0.1, a difference of 0.1 - 1e-12 moves.
            double epsilon = Math.Max(1, stepMm) * 1e-10;
            return Math.Abs(targetMm - confirmedPositionMm) + epsilon >= stepMm;
        }
    }
}
