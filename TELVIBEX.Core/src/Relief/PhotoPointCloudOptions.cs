using OpenCvSharp;
using System;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief
{
    /// <summary>
    /// Unlike the component properties, these fields are not clamped here.
    /// </summary>
    public sealed class PhotoPointCloudOptions
    {
        public double WidthMm = 60.0;
        public double DotPitchMm = 0.100;
        public double DotDurationMs = 0.5;
        public double MarkSpeed = 2000.0;
        public bool CenterXY = true;
        public bool InvertGray = false;
        public double BlackPoint;
        public double WhitePoint = 1.00;
        public double Gamma = 1.0;
        public double MinInkThreshold;
        public double DepthMm = 0.0;
        public bool DepthInvert = false;
        public int DepthLayers = 12;
        public bool AdjustPowerByGray;
        public double DensityGain = 1.0;
        /// <summary>0=deep→shallow, 1=shallow→deep, 2=random (deterministic seed).</summary>
        public int DotOrderMode = 1;
        /// <summary>Seed when <see cref="DotOrderMode"/>==<c>2</c>.</summary>
        public int DotSeed = 12345;
        /// <summary>
        /// The default equals one step of an 8-bit channel.
        /// </summary>
        public double AlphaCutoff = 1.0 / 255.0;
        /// <summary>Refuse <c>(widthMm/dotPitchMm) * (heightMm/dotPitchMm)</c> above this cell count before allocating grid.</summary>
        public int MaxGridCells = 4_000_000;
        /// <summary>Hard break when output dot list reaches this count during grid scan (OOM / runaway guard).</summary>
        public int MaxOutputDots = 2_000_000;
        public Action<int, int>? Progress;
    }
}
