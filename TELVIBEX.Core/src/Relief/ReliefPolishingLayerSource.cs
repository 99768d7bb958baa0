using System;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Laser;
using OpenCvSharp;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief
{
    /// <summary>Lazy source for one relief polishing layer. The plane is
    /// generated on demand; the layer's world height is updated from it.</summary>
    public sealed class ReliefPolishingLayerSource
    {
        private readonly Func<CancellationToken, ReliefPolishingPlane> _Generate;
        private double _WorldHeightMm;
        public int LayerNumber { get; }
        /// <summary>
        /// Read and written through Volatile, so a height recorded by Generate on one thread is
        /// seen by readers on another.
        /// </summary>
        public double WorldHeightMm => Volatile.Read(ref _WorldHeightMm);
        public bool UsesStoredSections { get; }

        internal ReliefPolishingLayerSource(
            int layer,
            double height,
            Func<CancellationToken, ReliefPolishingPlane> generate,
            bool usesStoredSections = false)
        {
            LayerNumber = layer;
            _WorldHeightMm = height;
            _Generate = generate;
            UsesStoredSections = usesStoredSections;
        }

        /// <summary>Generates the layer's plane and records its source world height.</summary>
        public ReliefPolishingPlane Generate(
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var generated = _Generate(cancellationToken);
            // Checked again after generation, so a cancelled run leaves the previous height in
            // place.
            cancellationToken.ThrowIfCancellationRequested();
            // Until the first Generate call, the height is the value passed to the constructor.
            Volatile.Write(ref _WorldHeightMm, generated.SourceWorldHeightMm);
            return generated;
        }
    }
}
