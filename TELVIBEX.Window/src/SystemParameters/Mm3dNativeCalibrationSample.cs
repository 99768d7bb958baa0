/*
 * Lazily loads and checks embedded JSON contours, then returns named contours scaled so the source
 * span of 100 units (coordinates within ±50) becomes the requested side in millimetres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TELVIBEX.Window.SystemParameters {
    internal static class Mm3dNativeCalibrationSample {
        private const string ResourceName = "SOLROVIA.Calibration.MM3D411.HeightSample";
        /// <summary>
        /// With this constructor, an exception from Load is cached and rethrown on later accesses.
        /// </summary>
        private static readonly Lazy<Dictionary<string, double[][][]>> Samples = new(Load);

        /// <summary>
        /// As an iterator, even the argument checks run only when enumeration starts.
        /// </summary>
        internal static IEnumerable<(double X, double Y)[]> CreateContours(string objectName, double scaleFrameSideMm) {
            if (!double.IsFinite(scaleFrameSideMm) || scaleFrameSideMm <= 0) throw new InvalidDataException("The calibration sample size must be finite and positive.");
            if (!Samples.Value.TryGetValue(objectName, out var contours)) throw new ArgumentOutOfRangeException(nameof(objectName));
            // A 200 mm side gives scale 2, so point (50, -25) becomes (100, -50).
            var scale = scaleFrameSideMm / (2d * 50d);
            foreach (var contour in contours) yield return contour.Select(p => (p[0] * scale, p[1] * scale)).ToArray();
        }

        private static Dictionary<string, double[][][]> Load() {
            using var stream = typeof(Mm3dNativeCalibrationSample).Assembly.GetManifestResourceStream(ResourceName) ?? throw new InvalidDataException("The calibration sample resource is missing.");
            var samples = JsonSerializer.Deserialize<Dictionary<string, double[][][]>>(stream) ?? throw new InvalidDataException("The calibration sample resource is empty.");
            // Requires exactly the two named entries with one and eleven contours, a fixed total
            // point count, and contours of at least two finite, two-value points within ±50.
            if (samples.Count != 2 ||
                !samples.TryGetValue("__Mark1", out var mark1) || mark1.Length != 1 ||
                !samples.TryGetValue("__Mark2", out var mark2) || mark2.Length != 11 ||
                samples.Values.SelectMany(x => x).Sum(x => x.Length) != 9588 ||
                samples.Values.SelectMany(x => x).Any(c => c.Length < 2 || c.Any(p => p.Length != 2 || p.Any(v => !double.IsFinite(v) || Math.Abs(v) > 50d))))
                throw new InvalidDataException("The calibration sample geometry is invalid.");
            return samples;
        }
    }
}
