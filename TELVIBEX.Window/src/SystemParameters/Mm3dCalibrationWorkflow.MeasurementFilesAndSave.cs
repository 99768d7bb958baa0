/*
 * Moves wizard measurement tables between the in-memory state and files, and saves the whole
 * session. Export chooses a format from the extension. An Xy .txt goes first to the blank-template
 * writer. Other .csv and .txt files get '#' header lines that bind them to the stage and reference
 * revision. Any other extension becomes a schema-tagged JSON object. Import recognises the bound
 * CSV, the JSON object, native grid text and proportional ring text. It checks that ids and
 * targets still match the current table, installs a fresh row collection and invalidates the later
 * stages. Rows and ReplaceRows read and write the same stage-to-collection mapping.
 */
namespace TELVIBEX.Window.SystemParameters;

using Core.Laser.Calibration;
using System.Globalization;
using System.IO;
using System.Text.Json;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
    {
        public void ExportMeasurements(string path, Mm3dWizardStage stage, Mm3dCalibrationWizardState state)
        {
            Check(state, true);
            // For an Xy .txt path the blank-template writer may take over the export. It returns
            // false only when every value is filled in and native grid scaling does not apply, and
            // only then is the plain space-separated .txt below written.
            if (TryExportBlankTextMeasurements(path, stage, state)) return;
            var rows = Rows(stage, state);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Any other extension, including none, falls through to the JSON writer at the end.
            if (ext is ".csv" or ".txt")
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# SOLROVIA.Measurements/1");
                sb.AppendLine("# Stage=" + (int)stage);
                // ImportMeasurements matches against this revision line, so a file exported in one
                // calibration round is refused in another.
                sb.AppendLine("# ReferenceRevision=" + MeasurementRevision(stage, state));
                if (stage == Mm3dWizardStage.Xy && state.Method == Mm3dWizardMethod.Proportional)
                    sb.AppendLine("# ValueA/B/C/D = cumulative centre-to-frame distances (mm); the UI shows adjacent segments.");
                // Xy .txt files have no column-header line. On import, their first data row fails
                // the column check, so the file is handed to the grid or proportional text
                // parsers. A grid line looks like '7 1.25 -3.5'. A fourth Z field is added only
                // with native factory geometry and only for a row that has a Z.
                if (ext == ".txt" && stage == Mm3dWizardStage.Xy)
                {
                    foreach (var r in rows)
                        sb.AppendLine(state.Method == Mm3dWizardMethod.Grid
                            ? FormattableString.Invariant(
                                $"{r.Id} {Required(r.MeasuredX, "X"):R} {Required(r.MeasuredY, "Y"):R}") +
                                (state.NativeFactoryGeometry && r.MeasuredZ.HasValue
                                    ? FormattableString.Invariant($" {r.MeasuredZ.Value:R}")
                                    : "")
                            : FormattableString.Invariant(
                                $"{r.Id} {Required(r.ValueA, "A"):R} {Required(r.ValueB, "B"):R} {Required(r.ValueC, "C"):R} {Required(r.ValueD, "D"):R}"));
                }
                else
                {
                    // Columns are read by reflection, so every name returned must be a property of
                    // Mm3dWizardMeasurementRow. A null value becomes an empty field.
                    string[] columns = MeasurementColumnsFor(stage, state);
                    sb.AppendLine(string.Join(",", columns));
                    foreach (var r in rows)
                        sb.AppendLine(string.Join(",", columns.Select(name =>
                            Convert.ToString(typeof(Mm3dWizardMeasurementRow).GetProperty(name)!.GetValue(r),
                                CultureInfo.InvariantCulture))));
                }
                File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
                return;
            }
            // JSON carries whole row objects, including targets, and import compares those targets
            // against the current table.
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                Schema = "SOLROVIA.CalibrationMeasurements/1",
                Stage = stage,
                ReferenceRevision = MeasurementRevision(stage, state),
                Rows = rows
            }, JsonOptions), new System.Text.UTF8Encoding(false));
        }
        public void ImportMeasurements(string path, Mm3dWizardStage stage, Mm3dCalibrationWizardState s)
        {
            // Files over 16 MiB are refused before the text is read into memory.
            Check(s, true); if (new FileInfo(path).Length > 16 * 1024 * 1024)
                throw new InvalidDataException("Measurement file is too large.");
            // binding is the current revision for this stage. Every import path stamps it onto the
            // rows it accepts.
            string t = File.ReadAllText(path); string binding = MeasurementRevision(stage, s);
            if (t.StartsWith("# SOLROVIA.Measurements/1", StringComparison.Ordinal))
            {
                // Splitting on LF and trimming CR lets the exact header comparisons work for both
                // LF and CRLF files. Contains searches every line, so the header lines need not
                // come first.
                string[] header = [.. t.Split('\n').Select(x => x.TrimEnd('\r'))];
                if (!header.Contains("# Stage=" + (int)stage) ||
                    !header.Contains("# ReferenceRevision=" + binding))
                    throw new InvalidDataException("The measurement file belongs to a different stage or calibration round.");
                // Blank and '#' lines drop out. The first remaining line is taken as the column
                // header and the rest as data.
                string[] rows = header.Where(x => x.Length > 0 && !x.StartsWith('#')).ToArray();
                var expected = rows.Length == 0 ? [] : rows[0].Split(',');
                // Three layouts are accepted: the general MeasurementColumns list, the
                // stage-specific list, or, for a grid Xy table, the three-column form without Z.
                // If none matches, control falls through to the text parsers below, because text
                // starting with '#' is never taken as JSON.
                if (expected.SequenceEqual(MeasurementColumns) ||
                    expected.SequenceEqual(MeasurementColumnsFor(stage, s)) ||
                    (stage == Mm3dWizardStage.Xy && s.Method == Mm3dWizardMethod.Grid &&
                        expected.SequenceEqual(new[] { "Id", "MeasuredX", "MeasuredY" })))
                {
                    var imported = new List<Mm3dWizardMeasurementRow>();
                    // Each line's id must exist in the current table; the lookup also supplies the
                    // row to copy from.
                    var target = Rows(stage, s).ToDictionary(r => r.Id);
                    foreach (var line in rows.Skip(1))
                    {
                        var parts = line.Split(',');
                        if (parts.Length != expected.Length ||
                            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out int id) || !target.TryGetValue(id, out var old))
                            throw new InvalidDataException("Invalid measurement CSV columns or point number.");
                        // Targets, label and direction data start from the current row, not from
                        // the file. If a column names one of them (the Height and Validation
                        // layouts include targets), the file value overwrites it, and
                        // ValidateImportedTargets then rejects any change.
                        var row = new Mm3dWizardMeasurementRow
                        {
                            Id = id, TargetX = old.TargetX, TargetY = old.TargetY, TargetZ = old.TargetZ,
                            Label = old.Label, ReferenceRevision = binding, Source = "Bound CSV",
                            DirectionRingIndex = old.DirectionRingIndex,
                            DirectionAngleDegrees = old.DirectionAngleDegrees
                        };
                        for (int c = 0; c < parts.Length; c++)
                        {
                            // With BarrelGridXyOnly, a file's Z column is ignored and MeasuredZ
                            // stays null.
                            if (s.BarrelGridXyOnly &&
                                expected[c] == nameof(Mm3dWizardMeasurementRow.MeasuredZ))
                                continue;
                            var p = typeof(Mm3dWizardMeasurementRow).GetProperty(expected[c])!;
                            // The property type decides the parse. An empty field becomes null
                            // only for double? properties; for int, bool or plain double
                            // properties, an empty or malformed field throws.
                            object? value =
                                p.PropertyType == typeof(int) ? int.Parse(parts[c], CultureInfo.InvariantCulture)
                                : p.PropertyType == typeof(bool) ? bool.Parse(parts[c])
                                : parts[c].Length == 0 && p.PropertyType == typeof(double?) ? null
                                : double.Parse(parts[c], CultureInfo.InvariantCulture);
                            p.SetValue(row, value);
                        }
                        imported.Add(row);
                    }
                    // Every line is parsed before anything is replaced, so a bad line leaves the
                    // state unchanged.
                    ValidateImportedTargets(imported, stage, s);
                    // CSV import returns here after its own invalidation; the other branches share
                    // the call at the end.
                    ReplaceRows(stage, s, new(imported)); InvalidateFrom(stage, s); return;
                }
            }
            if (t.TrimStart().StartsWith('{'))
            {
                // For directional plane focus, the raw text is first passed to ValidateJsonBudget,
                // wrapped as one entry of a PlaneFocusDrafts array.
                if (stage == Mm3dWizardStage.PlaneFocus && IsDirectionalPlane(s))
                    Mm3dDirectionalFocusPersistence.ValidateJsonBudget(
                        "{\"DirectionalFocus\":{\"PlaneFocusDrafts\":[" + t + "]}}");
                using var doc = JsonDocument.Parse(t);
                var root = doc.RootElement;
                // Schema, stage and revision must all equal the current ones. A missing property
                // makes GetProperty throw before any row is read.
                if (root.GetProperty("Schema").GetString() != "SOLROVIA.CalibrationMeasurements/1" ||
                    root.GetProperty("Stage").GetInt32() != (int)stage ||
                    root.GetProperty("ReferenceRevision").GetString() != binding)
                    throw new InvalidDataException("Visual/manual measurements do not match the current calibration round. Export its measurement template first.");
                var rows = JsonSerializer.Deserialize<List<Mm3dWizardMeasurementRow>>(
                    root.GetProperty("Rows")) ?? throw new InvalidDataException("Empty measurement file.");
                ValidateImportedTargets(rows, stage, s);
                foreach (var r in rows)
                {
                    // The file's Source and revision are overwritten. Direction fields are
                    // restored from the current plane rows, whose ids ValidateImportedTargets has
                    // already matched.
                    r.Source = "Imported measurements"; r.ReferenceRevision = binding;
                    if (stage == Mm3dWizardStage.PlaneFocus && IsDirectionalPlane(s))
                    {
                        var old = s.PlaneRows.Single(row => row.Id == r.Id);
                        r.DirectionRingIndex = old.DirectionRingIndex;
                        r.DirectionAngleDegrees = old.DirectionAngleDegrees;
                    }
                }
                ReplaceRows(stage, s, new(rows));
            }
            else if (stage == Mm3dWizardStage.Xy && s.Method == Mm3dWizardMethod.Grid)
            {
                // Non-native grid text goes to ParseGridText unchanged. Native text is first
                // rewritten into 'id x y' lines, with any Z held aside by id.
                string expectedRows = t;
                var providedZ = new Dictionary<int, double?>();
                if (s.NativeFactoryGeometry)
                {
                    var rows = t.TrimStart('\uFEFF').Split('\n').Select(x => x.Trim())
                        .Where(x => x.Length > 0 && !x.StartsWith('#') && !x.StartsWith(';')).ToArray();
                    var sb = new System.Text.StringBuilder();
                    foreach (var row in rows)
                    {
                        // Tab takes precedence over comma, comma over semicolon, and otherwise
                        // runs of spaces separate fields. For example, '12;0.5;-1.25;0.02' splits
                        // on ';' into four parts, giving Z = 0.02 unless BarrelGridXyOnly is set.
                        char? separator = row.Contains('\t') ? '\t' : row.Contains(',') ? ',' :
                            row.Contains(';') ? ';' : null;
                        string[] parts = separator.HasValue ?
                            [.. row.Split(separator.Value).Select(x => x.Trim())] :
                            row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if ((parts.Length is not 3 and not 4) ||
                            !int.TryParse(parts[0], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out int id))
                            throw new InvalidDataException("Native grid TXT requires Id X Y, or Id X Y Z (mm).");
                        double? z = null;
                        if (parts.Length == 4 && !s.BarrelGridXyOnly)
                        {
                            if (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture,
                                out double parsedZ) || !double.IsFinite(parsedZ))
                                throw new InvalidDataException("Enter a finite grid Z value in millimetres.");
                            z = parsedZ;
                        }
                        // A repeated id is refused even when neither line carries a Z.
                        if (!providedZ.TryAdd(id, z))
                            throw new InvalidDataException("Repeated native grid point number.");
                        sb.AppendLine(string.Join(" ", parts.Take(3)));
                    }
                    expectedRows = sb.ToString();
                }
                // GridRows is deep-copied through a JSON round trip. If a grid id is missing from
                // the parsed points, the dictionary lookup throws and the state keeps its old
                // table.
                var parsed = Mm3dFullFieldCalibration.ParseGridText(expectedRows,
                    s.GridSize).ToDictionary(x => x.Index); var rows1 = JsonSerializer.Deserialize<List<Mm3dWizardMeasurementRow>>(
                    JsonSerializer.Serialize(s.GridRows))!;
                foreach (var row in rows1)
                {
                    row.MeasuredX = parsed[row.Id].MeasuredXmm; row.MeasuredY = parsed[row.Id].MeasuredYmm;
                    if (s.NativeFactoryGeometry) row.MeasuredZ = providedZ[row.Id];
                    row.ReferenceRevision = binding;
                    row.Source = "Native TXT (operator must verify baseline)";
                }
                s.GridRows = new(rows1);
            }
            else if (stage == Mm3dWizardStage.Xy && s.Method == Mm3dWizardMethod.Proportional)
            {
                var rows = t.Split('\n').Select(x => x.Trim())
                    .Where(x => x.Length > 0 && !x.StartsWith('#'))
                    .Select(x => x.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
                    .ToArray();
                // Exactly one data line per ring is required; blank and '#' lines are not counted.
                // Fields may be split by spaces, tabs, commas or semicolons, as in '2 10 20 30
                // 40'.
                if (rows.Length != s.RingCount)
                    throw new InvalidDataException("Proportional input requires one row per ring: id A B C D.");
                var ids = new HashSet<int>();
                var updated = JsonSerializer.Deserialize<List<Mm3dWizardMeasurementRow>>(
                    JsonSerializer.Serialize(s.ProportionalRows))!;
                foreach (var values in rows)
                {
                    // Each line needs an id plus four values, and each id may appear only once.
                    // Single then throws if the id is not a ring in the table.
                    if (values.Length != 5 || !int.TryParse(values[0], out int id) || !ids.Add(id))
                        throw new InvalidDataException("Expected one-based ring ID and four measured cumulative distances.");
                    var target = updated.Single(r => r.Id == id);
                    double V(int i) => Required(double.Parse(values[i], CultureInfo.InvariantCulture), "A/B/C/D");
                    target.ValueA = V(1); target.ValueB = V(2); target.ValueC = V(3); target.ValueD = V(4);
                    // Stored segment values are dropped along with the old A–D values.
                    target.SegmentA = target.SegmentB = target.SegmentC = target.SegmentD = null;
                    target.Source = "Imported A/B/C/D"; target.ReferenceRevision = binding;
                }
                s.ProportionalRows = new(updated);
            }
            else throw new InvalidDataException("Use the bound JSON measurement template for this stage.");
            InvalidateFrom(stage, s);
        }
        /// <summary>
        /// Column lists per stage, used as CSV headers on export and as an accepted layout on
        /// import. Native factory geometry adds MeasuredZ for the grid method. Any stage other than
        /// the four tables throws.
        /// </summary>
        private static string[] MeasurementColumnsFor(Mm3dWizardStage stage, Mm3dCalibrationWizardState state)
        {
            return stage == Mm3dWizardStage.Xy
                ? (state.Method == Mm3dWizardMethod.Proportional
                    ? ["Id", nameof(Mm3dWizardMeasurementRow.ValueA), nameof(Mm3dWizardMeasurementRow.ValueB),
                        nameof(Mm3dWizardMeasurementRow.ValueC), nameof(Mm3dWizardMeasurementRow.ValueD)]
                    : state.NativeFactoryGeometry
                        ? ["Id", nameof(Mm3dWizardMeasurementRow.MeasuredX),
                            nameof(Mm3dWizardMeasurementRow.MeasuredY),
                            nameof(Mm3dWizardMeasurementRow.MeasuredZ)]
                        : ["Id", nameof(Mm3dWizardMeasurementRow.MeasuredX),
                            nameof(Mm3dWizardMeasurementRow.MeasuredY)])
                : stage == Mm3dWizardStage.PlaneFocus
                    ? ["Id", nameof(Mm3dWizardMeasurementRow.FocusS),
                        nameof(Mm3dWizardMeasurementRow.PositionConfirmed)]
                    : stage == Mm3dWizardStage.Height
                        ? ["Id", nameof(Mm3dWizardMeasurementRow.TargetZ),
                            nameof(Mm3dWizardMeasurementRow.MechanicalPositionMm),
                            nameof(Mm3dWizardMeasurementRow.FocusCompensationS),
                            nameof(Mm3dWizardMeasurementRow.ValueA), nameof(Mm3dWizardMeasurementRow.ValueB),
                            nameof(Mm3dWizardMeasurementRow.ValueC), nameof(Mm3dWizardMeasurementRow.ValueD),
                            nameof(Mm3dWizardMeasurementRow.OffsetXmm), nameof(Mm3dWizardMeasurementRow.OffsetYmm),
                            nameof(Mm3dWizardMeasurementRow.PositionConfirmed)]
                        : stage == Mm3dWizardStage.Validation
                            ? ["Id", "TargetX", "TargetY", "TargetZ", "MeasuredX", "MeasuredY"]
                            : throw new InvalidOperationException("Select a measurement table first.");
        }
        private static void ValidateImportedTargets(
            IReadOnlyList<Mm3dWizardMeasurementRow> incoming,
            Mm3dWizardStage stage, Mm3dCalibrationWizardState s)
        {
            // Ids must cover the current table exactly: same count, no duplicates and every id
            // present. With a 25-row table, a file of 24 rows is rejected, and so is a file of 25
            // rows with one id twice.
            var expected = Rows(stage, s).ToDictionary(r => r.Id);
            if (incoming.Count != expected.Count ||
                incoming.Select(r => r.Id).Distinct().Count() != incoming.Count)
                throw new InvalidDataException("Missing or duplicate measurement IDs.");
            // Targets are compared with exact equality, so even a change from 10.0 to 10.000001
            // counts as a moved target.
            foreach (var row in incoming)
                if (!expected.TryGetValue(row.Id, out var target) ||
                    target.TargetX != row.TargetX || target.TargetY != row.TargetY ||
                    target.TargetZ != row.TargetZ)
                    throw new InvalidDataException("Measurement target positions were changed.");
        }
        /// <summary>
        /// Xy maps to the proportional or grid table according to the method. Stages without a
        /// table throw, which also screens the stage for ReplaceRows in callers that look up Rows
        /// first.
        /// </summary>
        private static System.Collections.ObjectModel.ObservableCollection<Mm3dWizardMeasurementRow> Rows(
            Mm3dWizardStage stage, Mm3dCalibrationWizardState s) => stage == Mm3dWizardStage.Xy
                ? (s.Method == Mm3dWizardMethod.Proportional ? s.ProportionalRows : s.GridRows)
                : stage == Mm3dWizardStage.PlaneFocus ? s.PlaneRows
                : stage == Mm3dWizardStage.Height ? s.HeightRows
                : stage == Mm3dWizardStage.Validation ? s.ValidationRows
                : throw new InvalidOperationException("Generate a measurement table first.");
        private static void ReplaceRows(Mm3dWizardStage stage, Mm3dCalibrationWizardState s,
            System.Collections.ObjectModel.ObservableCollection<Mm3dWizardMeasurementRow> rows)
        {
            if (stage == Mm3dWizardStage.Xy)
            {
                if (s.Method == Mm3dWizardMethod.Proportional)
                {
                    // Whenever a whole proportional table is replaced, its rows lose their segment
                    // values, as in the text import path.
                    foreach (var r in rows)
                        r.SegmentA = r.SegmentB = r.SegmentC = r.SegmentD = null;
                    s.ProportionalRows = rows;
                }
                else s.GridRows = rows;
            }
            else if (stage == Mm3dWizardStage.PlaneFocus) s.PlaneRows = rows;
            else if (stage == Mm3dWizardStage.Height) s.HeightRows = rows;
            else s.ValidationRows = rows;
        }
        public void SaveSession(string path, Mm3dCalibrationWizardState state)
        {
            Check(state, true);
            // Capture does not set Integrity, so Digest is computed over the captured session and
            // the result is then stored in it.
            var saved = Capture(state);
            saved.Integrity = Digest(saved);
            File.WriteAllText(path, JsonSerializer.Serialize(saved, JsonOptions),
                new System.Text.UTF8Encoding(false));
        }
        /// <summary>
        /// State is stored as the live object. The accepted-stamp map gets a new dictionary and the
        /// bow geometry a Clone, while the other fields are assigned as they are. Each algorithm
        /// revision is recorded only for manual input with the matching method, and is null
        /// otherwise.
        /// </summary>
        private SavedSession Capture(Mm3dCalibrationWizardState state) => new()
        {
            State = state,
            Accepted = new(_accepted), BaseCor = _baseCor, ResetXyBasis = _resetXyBasis, XyBase = _xyBase,
            XyCor = _xyCor, PlaneCor = _planeCor, Stf = _stf, Cfg = _cfg, XyStamp = _xyStamp,
            BowGeometry = _bowGeometry?.Clone(), AcceptedXy = _acceptedXy, BasisXy = _basisXy,
            FocusXy = _focusXy, XyDomainRecoveryError = _xyDomainRecoveryError,
            OutputKStf = _outputKStf, OutputKCfg = _outputKCfg, OutputKOnly = _outputKOnly,
            Height = _height?.ToJson(), HeightConfiguration = _heightConfiguration,
            HeightBaseline = _heightBaseBytes, PlaneReferenceFocusS = _planeReferenceFocusS,
            ManualGridAlgorithmRevision = state is
            { Method: Mm3dWizardMethod.Grid, XyInputKind: Mm3dWizardXyInputKind.Manual }
                ? GridAlgorithmRevision(state) : null,
            ManualProportionalAlgorithmRevision = state is
            { Method: Mm3dWizardMethod.Proportional, XyInputKind: Mm3dWizardXyInputKind.Manual }
                ? ProportionalAlgorithmRevision(state) : null
        };
    }
