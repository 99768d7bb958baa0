namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// Converts extension-axis distances to motor pulses from the axis configuration. A rotary
    /// axis turns PulsesPerRevolution × ReductionRatio pulses per workpiece revolution, a linear
    /// axis travels LengthPerRevolution per PulsesPerRevolution pulses; ScaleCompensation
    /// multiplies both. Arc lengths are measured on the work diameter.
    /// </summary>
    public sealed class ExtensionAxisPulseCalculator
    {
        private readonly ExtensionAxisConfig _config;

        public ExtensionAxisPulseCalculator(ExtensionAxisConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        private double Scale => _config.ScaleCompensation > 1e-9 ? _config.ScaleCompensation : 1.0;

        /// <summary>Pulses for one workpiece revolution of a rotary axis.</summary>
        public double PulsesPerWorkRevolution =>
            _config.PulsesPerRevolution * (_config.ReductionRatio > 1e-9 ? _config.ReductionRatio : 1.0) * Scale;

        /// <summary>Rounded pulses for an angle; halves round away from zero, overflow throws.</summary>
        public int DegreesToPulses(double degrees) =>
            ToPulses(degrees / 360.0 * PulsesPerWorkRevolution);

        /// <summary>Rounded pulses for a linear distance; a zero lead gives zero pulses.</summary>
        public int MillimetersToPulses(double millimeters)
        {
            double lead = _config.LengthPerRevolution;
            if (!(lead > 1e-9)) return 0;
            return ToPulses(millimeters / lead * _config.PulsesPerRevolution * Scale);
        }

        /// <summary>Degrees of workpiece rotation for an arc length on the work diameter.</summary>
        public double ArcLengthToDegrees(double arcLengthMm)
        {
            double circumference = Math.PI * _config.WorkDiameter;
            return circumference > 1e-9 ? arcLengthMm / circumference * 360.0 : 0.0;
        }

        /// <summary>Arc length on the work diameter for a rotation in degrees.</summary>
        public double DegreesToArcLength(double degrees) =>
            degrees / 360.0 * Math.PI * _config.WorkDiameter;

        private static int ToPulses(double pulses)
        {
            if (!double.IsFinite(pulses)) throw new ArgumentOutOfRangeException(nameof(pulses));
            return checked((int)Math.Round(pulses, MidpointRounding.AwayFromZero));
        }
    }
}
