/*
 * Builds and maintains the plane-focus stage of the 3D calibration wizard for the directional
 * method, along with the XY correction that focus work rests on. Directional sessions supply
 * sample rows, and the rows' Focus S values are written into a copy of FocusXyCor, remembered, or
 * exported as a JSON metadata line. Trial paths are split where their mapped positions cross the
 * edges of the trial square, so each recorded point gets its focus value from its mapped position.
 * Row sets are parked as drafts under a digest key built from the XY correction, domain, reference
 * focus and method setup, so switching methods and back restores earlier edits. XY snapshots move
 * between the accepted, basis and focus slots, and a retained focus snapshot overrides the state's
 * geometry for domains and export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window.SystemParameters;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// Turns each directional sample into a wizard row. Index 0 is the centre and has no angle; the
    /// others are labelled by ring and angle, so ring 2 at 45 degrees gives "R2 / 45°". Each row
    /// starts as InitialFocus with the sample's Focus S and carries the current plane-focus
    /// measurement revision, which BuildDirectionalPlaneCor later requires to match.
    /// </summary>
    private IReadOnlyList<Mm3dWizardMeasurementRow> CreateDirectionalRows(Mm3dCalibrationWizardState state)
    {
        var session = CreateDirectionalPlane(state, true);
        var revision = MeasurementRevision(Mm3dWizardStage.PlaneFocus, state);
        return session.Samples.Select(sample => new Mm3dWizardMeasurementRow
        {
            Id = sample.Index,
            Label = sample.Index == 0 ? "Center" : FormattableString.Invariant($"R{sample.RingIndex} / {sample.AngleDegrees:0.###}°"),
            TargetX = sample.Xmm,
            TargetY = sample.Ymm,
            DirectionRingIndex = sample.RingIndex,
            DirectionAngleDegrees = sample.Index == 0 ? null : sample.AngleDegrees,
            FocusS = sample.FocusS,
            Source = "InitialFocus",
            ReferenceRevision = revision
        }).ToArray();
    }

    private byte[] BuildDirectionalPlaneCor(Mm3dCalibrationWizardState state, bool preserveUntouched)
    {
        // Rows must carry the current revision and valid targets before anything is written.
        RequireRowsRevision(state.PlaneRows, MeasurementRevision(Mm3dWizardStage.PlaneFocus, state));
        ValidateTargets(Mm3dWizardStage.PlaneFocus, state);
        var session = CreateDirectionalPlane(state, preserveUntouched);
        // If every row is still an unconfirmed InitialFocus row whose Focus S equals its session
        // sample, the XY correction is returned as an unchanged copy. All is also true for an
        // empty row list.
        if (preserveUntouched && state.PlaneRows.All(row => row.Source == "InitialFocus" &&
                                                           !row.PositionConfirmed && row.FocusS is { } value &&
                                                           row.Id >= 0 && row.Id < session.Samples.Count &&
                                                           value == session.Samples[row.Id].FocusS))
        {
            return (byte[])FocusXyCor.Clone();
        }

        // Otherwise each row's Focus S is set on the session by Id, and the session builds a new
        // COR from FocusXyCor.
        foreach (var row in state.PlaneRows) session.SetFocusS(row.Id, Required(row.FocusS, "plane Focus S"));
        return session.BuildCor(FocusXyCor);
    }

    private static object DirectionalPlaneStamp(Mm3dCalibrationWizardState state) => DirectionalPlaneStamp(state.PlaneFocusMethod, DirectionalSettings(state));
    /// <summary>
    /// This stamp is the directional setup part of PlaneDraftKey. A change to method, ring count,
    /// angle step, start angle or the algorithm tag therefore gives a different draft key.
    /// </summary>
    private static object DirectionalPlaneStamp(Mm3dPlaneFocusMethod method, Mm3dDirectionalFocusSettings settings) =>
        new { method, settings.RingCount, settings.AngleStepDegrees, settings.StartAngleDegrees, algorithm = "DIRECTIONAL_NATURAL_CUBIC_ANGULAR_LINEAR/1" };

    /// <summary>
    /// Rebuilds a trial path so that each returned point's Z is focus(x, y) at its mapped position.
    /// Points whose mapped position lies outside the square from -span to 0 in both axes, with
    /// tolerance, are trimmed at segment ends.
    /// </summary>
    internal static IReadOnlyList<Mm3dWizardTrialPoint> RefineDirectionalTrial(
        IReadOnlyList<Mm3dWizardTrialPoint> source,
        double span, Func<Mm3dWizardTrialPoint, (double X, double Y)> mapped,
        Func<double, double, short> focus,
        Func<double, double, double, double, IReadOnlyList<double>>? criticalFractions = null)
    {
        // The limit is checked before each segment endpoint is appended. Going past it throws
        // InvalidDataException instead of returning a shortened path.
        const int maxPoints = 20000;
        const double tolerance = 1e-7;
        var result = new List<Mm3dWizardTrialPoint>();
        Mm3dWizardTrialPoint? prior = null;
        foreach (var point in source)
        {
            // The first point and every stroke start are copied as they are, with only Z replaced
            // by the focus value.
            if (prior is not null && !point.StartStroke)
            {
                var a = mapped(prior);
                var b = mapped(point);
                // Fractions run along the source segment from prior (0) to point (1). The sorted
                // set keeps them ordered and drops exact duplicates.
                var divisions = new SortedSet<double> { 0.0, 1.0 };
                AddLinearCrossings(a.X, b.X);
                AddLinearCrossings(a.Y, b.Y);
                if (criticalFractions is not null)
                {
                    // A snapshot of the set is iterated because new fractions are added during the
                    // loop. The callback's fractions are local to each piece and are rescaled into
                    // the whole segment: a piece from 0.25 to 0.75 with raw 0.5 adds 0.5.
                    var base_ = divisions.ToArray();
                    for (var step = 1; step < base_.Length; step++)
                    {
                        var left = base_[step - 1]; var right = base_[step];
                        var p = MappedAt(left); var q = MappedAt(right);
                        foreach (var raw in criticalFractions(p.X, p.Y, q.X, q.Y))
                            if (double.IsFinite(raw) && raw > 0d && raw < 1d) divisions.Add(left + ((right - left) * raw));
                    }
                }
                var ordered = divisions.ToArray();
                for (var step = 1; step < ordered.Length; step++)
                    AppendSegment(ordered[step - 1], ordered[step]);

                (double X, double Y) MappedAt(double fraction) => fraction <= 0 ? a : fraction >= 1 ? b : (a.X + ((b.X - a.X) * fraction), a.Y + ((b.Y - a.Y) * fraction));
                void AddLinearCrossings(double start, double finish)
                {
                    // Crossings are added only when the segment reaches past -span or zero in this
                    // axis. Otherwise the axis adds no split.
                    if (Math.Min(start, finish) >= -tolerance || Math.Max(start, finish) <= -span - tolerance) return;
                    // With span 10 and a mapped axis running from -12 to 4, -10 lies at
                    // (-10+12)/16 = 0.125 and 0 lies at 12/16 = 0.75. Values within tolerance of
                    // either end, and axes that barely move, add nothing, which keeps the division
                    // away from zero.
                    foreach (var value in new[] { -span, 0.0 })
                    {
                        var low = Math.Min(start, finish); var high = Math.Max(start, finish);
                        if (value <= low + tolerance || value >= high - tolerance || high - low <= tolerance * 16) continue;
                        divisions.Add((value - start) / (finish - start));
                    }
                }
                // Only the right fraction places the new endpoint; left only tells whether this is
                // the segment's first piece. X, Y and Z are interpolated in source coordinates,
                // and the endpoint keeps the target point's Id and label.
                void AppendSegment(double left, double right)
                {
                    var from = prior!;
                    var to = point;
                    double Interpolate(double start, double finish) => start + ((finish - start) * right);
                    var endpoint = new Mm3dWizardTrialPoint
                    {
                        Id = to.Id, Label = to.Label, X = Interpolate(from.X, to.X), Y = Interpolate(from.Y, to.Y),
                        Z = Math.Round(Interpolate(from.Z, to.Z)), StartStroke = false
                    };
                    var mappedFrom = mapped(from);
                    var mappedEnd = mapped(endpoint);
                    // A segment that starts outside the trial square drops its first piece.
                    if (left <= tolerance && OutsideTrial(mappedFrom)) return;
                    // When the path moves to an outside endpoint, trailing outside points already
                    // in the result are removed. A step that does not move in mapped space keeps
                    // them.
                    if (OutsideTrial(mappedEnd) &&
                        (double.Abs(mappedEnd.X - mappedFrom.X) > tolerance || double.Abs(mappedEnd.Y - mappedFrom.Y) > tolerance))
                        while (result.Count > 0 && OutsideTrial(mapped(result[^1]))) result.RemoveAt(result.Count - 1);
                    // On the first piece, the segment's start is added only if the result does not
                    // already end at the same source X and Y, which avoids repeating the previous
                    // endpoint.
                    if (left <= tolerance && (result.Count == 0 || Math.Abs(result[^1].X - from.X) > tolerance ||
                                              Math.Abs(result[^1].Y - from.Y) > tolerance)) AppendFocus(from);
                    if (result.Count >= maxPoints) throw new InvalidDataException("Focus trial exceeds the directional sample limit.");
                    AppendFocus(endpoint);
                }
            }
            else
            {
                AppendFocus(point);
            }
            // prior advances on every source point, stroke starts included, so the next segment
            // starts from it.
            prior = point;
        }
        return result.AsReadOnly();

        // Copies the point with Z replaced by the focus value at its mapped position. X and Y stay
        // in source coordinates.
        void AppendFocus(Mm3dWizardTrialPoint value)
        {
            var position = mapped(value);
            result.Add(new Mm3dWizardTrialPoint
            {
                Id = value.Id, Label = value.Label, X = value.X, Y = value.Y,
                Z = focus(position.X, position.Y), StartStroke = value.StartStroke
            });
        }
        bool OutsideTrial((double X, double Y) value) =>
            value.X < -span - tolerance || value.X > tolerance || value.Y < -span - tolerance || value.Y > tolerance;
    }

    /// <summary>
    /// Records the algorithm tag, SHA-256 of the given COR, the focus domain, a deep copy of the
    /// settings and the rows' Focus S values in Id order. Ids come from sample indices, so the
    /// values line up with the session's samples.
    /// </summary>
    private void RememberDirectionalFocusValues(Mm3dCalibrationWizardState state, byte[] cor)
    {
        if (!IsDirectionalPlane(state)) return;
        var domain = GetFocusDomain(state);
        state.StoredDirectionalFocus = new()
        {
            Algorithm = "DIRECTIONAL_NATURAL_CUBIC_ANGULAR_LINEAR/1",
            CorSha256 = Hash(cor),
            AddressSpanMm = domain.AddressSpanMm,
            K = domain.K,
            Settings = CopyFocusValue(DirectionalSettings(state)!),
            FocusValues = state.PlaneRows.OrderBy(row => row.Id)
                .Select(row => Required(row.FocusS, "plane Focus S")).ToArray()
        };
    }

    /// <summary>
    /// Returns an empty string for non-directional methods. Otherwise it validates targets and
    /// returns one CRLF-terminated line holding the same fields as RememberDirectionalFocusValues,
    /// hashed over the final COR.
    /// </summary>
    private string ExportDirectionalFocusMetadata(Mm3dCalibrationWizardState state, byte[] finalCor)
    {
        if (!IsDirectionalPlane(state)) return "";
        ValidateTargets(Mm3dWizardStage.PlaneFocus, state);
        var domain = GetFocusDomain(state);
        var values = new Mm3dDirectionalFocusStoredValues
        {
            Algorithm = "DIRECTIONAL_NATURAL_CUBIC_ANGULAR_LINEAR/1",
            CorSha256 = Hash(finalCor),
            AddressSpanMm = domain.AddressSpanMm,
            K = domain.K,
            Settings = CopyFocusValue(DirectionalSettings(state)!),
            FocusValues = state.PlaneRows.OrderBy(row => row.Id)
                .Select(row => Required(row.FocusS, "plane Focus S")).ToArray()
        };
        return "SOLROVIADirectionalFocusSamples=" + JsonSerializer.Serialize(values) + "\r\n";
    }

    private string PlaneDraftKey(Mm3dCalibrationWizardState state) => PlaneDraftKey(state, state.PlaneFocusMethod, DirectionalSettings(state)!);

    private string PlaneDraftKey(
        Mm3dCalibrationWizardState state, Mm3dPlaneFocusMethod method, Mm3dDirectionalFocusSettings settings)
    {
        // Bytes 8 to 11 of each 12-byte record from offset 8 onward are zeroed before hashing, so
        // XY corrections that differ only there give the same key.
        var xy = (byte[])FocusXyCor.Clone();
        for (var offset = 8; offset < xy.Length; offset += 12) Array.Clear(xy, offset, 4);
        return Digest(new
        {
            xy = Hash(xy), domain = GetFocusDomain(state), reference = ReferenceFocusS(),
            PlaneFocusMethod = method,
            setup = method == Mm3dPlaneFocusMethod.Directional ? DirectionalPlaneStamp(method, settings) : (object)state.PlaneRingCount
        });
    }

    /// <summary>
    /// Makes a deep copy through a JSON round trip with TrialSnapshotJson, so drafts and state
    /// share no objects. A null input gives default.
    /// </summary>
    private static T CopyFocusValue<T>(T value) => value is null ? default! : JsonSerializer.Deserialize<T>(
        JsonSerializer.Serialize(value, TrialSnapshotJson), TrialSnapshotJson)!;

    /// <summary>
    /// Parks the current rows under the key for the current method and settings, replacing any
    /// draft with the same key. Sources are kept as a separate list and written back by index on
    /// restore.
    /// </summary>
    private void KeepPlaneFocusDraft(Mm3dCalibrationWizardState state)
    {
        if (state.PlaneRows.Count == 0 || FocusXyCor is null) return;
        var key = PlaneDraftKey(state);
        state.PlaneFocusDraftKey = key;
        state.PlaneFocusDrafts ??= [];
        state.PlaneFocusDrafts.RemoveAll(draft => draft.Key == key);
        state.PlaneFocusDrafts.Add(new()
        {
            Key = key, Method = state.PlaneFocusMethod, RadialRingCount = state.PlaneRingCount,
            Directional = CopyFocusValue(state.DirectionalFocus),
            Rows = CopyFocusValue(state.PlaneRows.ToList()),
            Sources = state.PlaneRows.Select(row => row.Source).ToList()
        });
    }

    public void ConfigurePlaneFocus(
        Mm3dCalibrationWizardState state, Mm3dPlaneFocusMethod method,
        Mm3dDirectionalFocusSettings? directional)
    {
        Check(state, false);
        RequirePrevious(Mm3dWizardStage.PlaneFocus, state);
        if (!Enum.IsDefined(method)) throw new InvalidDataException("Unknown focus calibration method.");
        // The argument falls back to the stored settings, then to defaults. A copy is taken so
        // later edits to the argument do not reach the state.
        var value = CopyFocusValue(directional ?? state.DirectionalFocus ?? new());
        var currentKey = PlaneDraftKey(state);
        var targetKey = PlaneDraftKey(state, method, value);
        // Counts the rows held after a switch: the latest draft of each other key, plus the
        // current rows if they will be parked. For example, drafts of 9 and 17 rows plus 25
        // current rows give 51.
        var draftRows = state.PlaneFocusDrafts?.Where(draft => draft.Key != targetKey)
            .GroupBy(draft => draft.Key)
            .Sum(group => (long)group.Last().Rows.Count) ?? 0;
        var requiredRows = draftRows + (currentKey != targetKey ? state.PlaneRows.Count : 0);
        if (method == Mm3dPlaneFocusMethod.Directional)
        {
            Mm3dDirectionalFocusSession.ValidateConfigurationBudget(value.AngleStepDegrees, value.RingCount, requiredRows);
            var focusDomain = GetFocusDomain(state);
            // The session is discarded; any exception from Create stops the change before the
            // state is modified.
            Mm3dDirectionalFocusSession.Create(
                focusDomain.AddressSpanMm, value.RingCount, focusDomain.K, value.AngleStepDegrees,
                value.StartAngleDegrees);
            if (!double.IsFinite(value.MarkerSizeMm) || value.MarkerSizeMm <= 0 ||
                !double.IsFinite(value.FillSpacingMm) || value.FillSpacingMm <= 0)
                throw new InvalidDataException("Focus marker size and spacing must be positive finite values.");
        }
        // The same key with existing rows means only settings outside the key changed, such as
        // marker size or fill spacing. The settings are stored and the issued plan is dropped.
        if (currentKey == targetKey && state.PlaneRows.Count > 0)
        {
            state.DirectionalFocus = value;
            _issuedPlan = null;
            return;
        }
        // The current rows must be parked before PlaneFocusMethod changes, because the draft key
        // is computed from the method still held in state.
        KeepPlaneFocusDraft(state);
        state.PlaneFocusMethod = method;
        state.DirectionalFocus = value;
        state.SparsePlaneFit = false;
        var prior = state.PlaneFocusDrafts?.LastOrDefault(draft => draft.Key == targetKey);
        InvalidateFrom(Mm3dWizardStage.PlaneFocus, state);
        // A matching draft restores its rows and sources, is restamped with the new revision and
        // is removed from the drafts. Without one, fresh rows are generated.
        if (prior is not null)
        {
            state.PlaneRows = new(CopyFocusValue(prior.Rows));
            for (var row = 0; row < state.PlaneRows.Count && row < (prior.Sources?.Count ?? 0); row++)
                state.PlaneRows[row].Source = prior.Sources![row];
            var revision = MeasurementRevision(Mm3dWizardStage.PlaneFocus, state);
            foreach (var row in state.PlaneRows) row.ReferenceRevision = revision;
            ValidateTargets(Mm3dWizardStage.PlaneFocus, state);
            state.PlaneFocusDrafts!.RemoveAll(draft => draft.Key == prior.Key);
        }
        else GenerateRows(Mm3dWizardStage.PlaneFocus, state);
        state.PlaneFocusDraftKey = PlaneDraftKey(state);
    }
    /// <summary>
    /// Brings back the latest draft whose key matches the current settings, in the same way as
    /// ConfigurePlaneFocus. The key is recorded whether or not a draft was found.
    /// </summary>
    private void RestoreMatchingPlaneDraft(Mm3dCalibrationWizardState state)
    {
        var key = PlaneDraftKey(state);
        var prior = state.PlaneFocusDrafts?.LastOrDefault(draft => draft.Key == key);
        if (prior is not null)
        {
            state.PlaneRows = new(CopyFocusValue(prior.Rows));
            for (var row = 0; row < state.PlaneRows.Count && row < (prior.Sources?.Count ?? 0); row++)
                state.PlaneRows[row].Source = prior.Sources![row];
            var revision = MeasurementRevision(Mm3dWizardStage.PlaneFocus, state);
            foreach (var row in state.PlaneRows) row.ReferenceRevision = revision;
            ValidateTargets(Mm3dWizardStage.PlaneFocus, state);
            state.PlaneFocusDrafts!.RemoveAll(draft => draft.Key == prior.Key);
        }
        state.PlaneFocusDraftKey = key;
    }

    /// <summary>
    /// Summarises a plane-focus trial. Frames with opcode 0x3C or 0x3E give a big-endian 16-bit
    /// value from bytes 6 and 7, and its range is set beside the plan's target Z range and the
    /// correction deltas. The id is the digest of these properties. Other stages, traces without
    /// such frames and any exception give null.
    /// </summary>
    private static (string Id, Dictionary<string, object?> Props)? DescribeFocusTrial(
        CC3DProtocolTraceDocument trace, Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state, bool preview)
    {
        if (plan.Stage != Mm3dWizardStage.PlaneFocus) return null;
        try
        {
            var statements = trace.Statements.Where(static s => s.Opcode is 0x3C or 0x3E).ToArray();
            var wire = statements.Select(s => CC3DBigEndian.ReadInt16(CC3DProtocolTraceExporter.ParseHex(s.FrameHex).AsSpan(6, 2))).ToArray();
            if (wire.Length == 0) return null;
            var props = new Dictionary<string, object?>
            {
                ["preview"] = preview,
                ["localProbe"] = state.Trial.PlaneLocalProbe,
                ["targetSMin"] = plan.Points.Min(p => p.Z), ["targetSMax"] = plan.Points.Max(p => p.Z),
                ["wireSMin"] = wire.Min(), ["wireSMax"] = wire.Max(),
                ["corDeltaSMin"] = statements.Min(s => s.FieldFocusDeltaDac.GetValueOrDefault()), ["corDeltaSMax"] = statements.Max(s => s.FieldFocusDeltaDac.GetValueOrDefault()),
                ["corSha256"] = trace.DeviceCorrectionProfileHash, ["physicalFocusVerified"] = false,
                ["positionIds"] = string.Join(",", plan.Points.Select(p => p.Id).Distinct())
            };
            return (Digest(props), props);
        }
        catch { return null; }
    }

    public bool HasFocusXy => _focusXy is not null;
    /// <summary>
    /// A retained focus snapshot is validated and used first. Without one, the address span is the
    /// calibration span divided by K, so 120 mm with K 2 gives 60 mm.
    /// </summary>
    public Mm3dWizardFocusDomain GetFocusDomain(Mm3dCalibrationWizardState state)
    {
        if (_focusXy is { } value)
        {
            ValidateFocusXy(value, state);
            return new(value.FieldMm, value.K, value.CalibrationSpanMm, value.AddressSpanMm);
        }
        return new(state.FieldMm, state.K, state.CalibrationSpanMm, state.CalibrationSpanMm / state.K);
    }

    private FocusXySnapshot CaptureXy(byte[] cor, Mm3dCalibrationWizardState state) => new()
    {
        Cor = (byte[])cor.Clone(), FieldMm = state.FieldMm, K = state.K,
        CalibrationSpanMm = state.CalibrationSpanMm, AddressSpanMm = Domain(state).AddressSpanMm,
        RingCount = state.RingCount, GridSize = state.GridSize, Method = state.Method,
        Interpolation = state.Interpolation, BaselineRevision = state.BaselineRevision
    };

    private static FocusXySnapshot? CloneXy(FocusXySnapshot? value) => value is null ? null :
        JsonSerializer.Deserialize<FocusXySnapshot>(JsonSerializer.Serialize(value));
    /// <summary>
    /// Accepting an XY correction clears the focus snapshot and its recovery error and retires the
    /// plane rows.
    /// </summary>
    private void RememberAcceptedXy(Mm3dCalibrationWizardState state)
    {
        _acceptedXy = CaptureXy(_xyCor!, state);
        _focusXy = null; _xyDomainRecoveryError = null;
        RetirePlaneRows(state);
    }

    /// <summary>
    /// The basis becomes a copy of the accepted snapshot, or a fresh capture when there is none.
    /// The accepted slot is cleared in both cases.
    /// </summary>
    private void PromoteXyBasis(Mm3dCalibrationWizardState state)
    {
        _basisXy = _acceptedXy is not null ? CloneXy(_acceptedXy) : CaptureXy(_xyCor!, state);
        _acceptedXy = null;
    }

    /// <summary>
    /// With a loaded original, default geometry is used with the span scaled so that span / K
    /// equals the lens coordinate span: 60 mm with K 2 gives 120 mm. The live baseline revision is
    /// copied so ValidateFocusXy accepts the snapshot.
    /// </summary>
    private FocusXySnapshot LoadedXy(Mm3dCalibrationWizardState state)
    {
        if (state.ResetBase && _resetXyBasis is not null) return CloneXy(_resetXyBasis)!;
        if (_original is null) return CaptureXy(_baseCor, state);
        var loadState = CreateDefaultState();
        var originalSpan = _original?.Lens.CoordinateSpanMm ?? loadState.CalibrationSpanMm / loadState.K;
        loadState.CalibrationSpanMm = originalSpan * loadState.K;
        var snapshot = CaptureXy(_baseCor, loadState);
        snapshot.AddressSpanMm = originalSpan;
        snapshot.BaselineRevision = state.BaselineRevision;
        return snapshot;
    }

    /// <summary>
    /// Rejects a snapshot from another baseline, a non-positive or non-finite field, or an address
    /// span more than 1e-12 (relative, or absolute below 1) from the domain's own. The result of
    /// parsing the COR is discarded.
    /// </summary>
    private void ValidateFocusXy(FocusXySnapshot value, Mm3dCalibrationWizardState state)
    {
        if (value is null || value.Cor is null || value.BaselineRevision != state.BaselineRevision)
            throw new InvalidDataException("The retained XY correction belongs to another calibration baseline.");
        var domain = new Mm3dCalibrationDomain(Math.Min(value.FieldMm, value.CalibrationSpanMm), value.K, value.CalibrationSpanMm);
        if (!double.IsFinite(value.FieldMm) || value.FieldMm <= 0 ||
            !double.IsFinite(value.AddressSpanMm) ||
            Math.Abs(value.AddressSpanMm - domain.AddressSpanMm) > Math.Max(1, domain.AddressSpanMm) * 1e-12)
            throw new InvalidDataException("The retained XY correction has an inconsistent coordinate domain.");
        Mm3dCorGrid.Parse(value.Cor);
    }

    /// <summary>
    /// The working field is clamped to the calibration span, matching the domain that
    /// ValidateFocusXy checks against.
    /// </summary>
    private Mm3dCalibrationDomain FocusDomain(Mm3dCalibrationWizardState state)
    {
        var domain = GetFocusDomain(state);
        return new(Math.Min(domain.WorkingFieldMm, domain.CalibrationSpanMm), domain.K, domain.CalibrationSpanMm);
    }
    private string? FocusBasisStamp() => _focusXy is { } value ? Digest(value) : null;
    /// <summary>
    /// With a focus snapshot, this returns a deep copy of the state carrying the snapshot's
    /// geometry, with ExistingXyForFocus turned off. The caller's state is left unchanged. Without
    /// a snapshot, the same object is returned.
    /// </summary>
    private Mm3dCalibrationWizardState FocusExportState(Mm3dCalibrationWizardState state)
    {
        if (_focusXy is null) return state;
        ValidateFocusXy(_focusXy, state);
        var value = JsonSerializer.Deserialize<Mm3dCalibrationWizardState>(
            JsonSerializer.Serialize(state, TrialSnapshotJson), TrialSnapshotJson)!;
        value.FieldMm = _focusXy.FieldMm;
        value.K = _focusXy.K; value.CalibrationSpanMm = _focusXy.CalibrationSpanMm;
        value.RingCount = _focusXy.RingCount; value.GridSize = _focusXy.GridSize;
        value.Method = _focusXy.Method;
        if (_focusXy.Interpolation is { } interpolation) value.Interpolation = interpolation;
        value.ExistingXyForFocus = false;
        return value;
    }
    /// <summary>
    /// True only when an XY correction exists, its stamp matches the current XY stage stamp, and
    /// that stamp is the one recorded as accepted.
    /// </summary>
    private bool HasAcceptedCurrentXy(Mm3dCalibrationWizardState state) =>
        _xyCor is not null && _xyStamp == Stamp(Mm3dWizardStage.Xy, state) && _accepted.TryGetValue(Mm3dWizardStage.Xy, out var accepted) && accepted == _xyStamp;
    private Mm3dCalibrationDomain ExportDomain(Mm3dCalibrationWizardState state)
    {
        if (_focusXy is not null) return FocusDomain(state);
        if (state.BarrelGridXyOnly) return Domain(state);
        // For native factory geometry, the calibration span is raised to at least the field, so a
        // field of 150 with a span of 120 gives 150.
        return state.NativeFactoryGeometry
            ? new(state.FieldMm, state.K, Math.Max(state.FieldMm, state.CalibrationSpanMm))
            : Domain(state);
    }
}
