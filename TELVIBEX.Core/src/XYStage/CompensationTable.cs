using System.Globalization;

namespace TELVIBEX.Core.XYStage
{
    /// <summary>
    /// Linearization compensation table of the XY stage: per axis, measured positions (mm) with the
    /// correction (mm) to add there; between points the correction is interpolated linearly and
    /// beyond the ends the end value holds. Axis modes: 1 = X, 2 = Y.
    /// </summary>
    /// <remarks>
    /// A TXT table holds both axes, one point per line: <c>axis position correction</c>. An RTL
    /// table holds one axis, one point per line: <c>position correction</c>. Numbers are separated
    /// by blanks, tabs, commas or semicolons; lines that do not start with numbers are skipped.
    /// </remarks>
    internal sealed class CompensationTable
    {
        private readonly SortedList<double, double>[] _axes = { new(), new() };

        public bool IsLoaded => _axes[0].Count > 0 || _axes[1].Count > 0;

        public void Clear()
        {
            _axes[0].Clear();
            _axes[1].Clear();
        }

        public bool LoadFromTxt(string path)
        {
            Clear();
            try
            {
                foreach (double[] row in ReadRows(path))
                {
                    if (row.Length < 3) continue;
                    int axisMode = (int)row[0];
                    if (axisMode is not (1 or 2)) continue;
                    _axes[axisMode - 1][row[1]] = row[2];
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Clear();
                return false;
            }
            return IsLoaded;
        }

        public bool LoadFromRtl(string pathX, string pathY)
        {
            Clear();
            try
            {
                if (!string.IsNullOrWhiteSpace(pathX)) LoadAxis(0, pathX);
                if (!string.IsNullOrWhiteSpace(pathY)) LoadAxis(1, pathY);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Clear();
                return false;
            }
            return IsLoaded;
        }

        private void LoadAxis(int index, string path)
        {
            foreach (double[] row in ReadRows(path))
                if (row.Length >= 2) _axes[index][row[0]] = row[1];
        }

        /// <summary>The correction at a mechanical position of the axis (1 = X, 2 = Y).</summary>
        public double GetCompensation(int axisMode, double positionMm)
        {
            if (axisMode is not (1 or 2)) return 0d;
            var table = _axes[axisMode - 1];
            int n = table.Count;
            if (n == 0) return 0d;
            IList<double> keys = table.Keys, values = table.Values;
            if (positionMm <= keys[0]) return values[0];
            if (positionMm >= keys[n - 1]) return values[n - 1];
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (keys[mid] <= positionMm) lo = mid; else hi = mid;
            }
            double t = (positionMm - keys[lo]) / (keys[hi] - keys[lo]);
            return values[lo] + (values[hi] - values[lo]) * t;
        }

        /// <summary>The compensated mechanical target for a requested position.</summary>
        public double ApplyCompensation(int axisMode, double positionMm)
            => positionMm + GetCompensation(axisMode, positionMm);

        private static IEnumerable<double[]> ReadRows(string path)
        {
            char[] separators = { ' ', '\t', ',', ';' };
            foreach (string line in File.ReadLines(path))
            {
                string[] parts = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                var numbers = new List<double>(parts.Length);
                foreach (string part in parts)
                {
                    if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) break;
                    numbers.Add(value);
                }
                if (numbers.Count > 0) yield return numbers.ToArray();
            }
        }
    }
}
