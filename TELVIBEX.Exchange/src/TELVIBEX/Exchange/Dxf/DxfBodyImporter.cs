/*
 * Turns the entities of a parsed DXF document into model bodies, either one body per shape or
 * everything gathered into one grouped body. The static entry points each create a fresh importer
 * and run _Import, which reads the stream into a DxfDomDocument when one is given, then sends
 * every non-line entity through _CreateShape. Lines are held back and joined end to end by
 * _BatchCreateLineChains before becoming polylines. The results build up in the shared _Bodies and
 * _CollectedShapes lists, which _Import returns, and each stage is timed and logged. A second set
 * of _Import* methods builds one named body per entity directly into _Bodies, and _ReportProgress
 * both checks for cancellation and throttles progress messages along the way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Exchange.Dxf
{
    /// <summary>
    /// Each instance holds the state of a single import run, so callers go through Import or
    /// ImportDocument, which always start from a new instance.
    /// </summary>
    internal sealed class DxfBodyImporter
    {
        /// <summary>
        /// Result list handed back to the caller as the imported bodies. In single-body mode it
        /// only gets filled once all collected shapes are assembled.
        /// </summary>
        private readonly List<Body> _Bodies = new List<Body>();
        /// <summary>
        /// Holds 2D shapes with their placement in single-body mode until they are assembled into
        /// one body or a set of Group2D bodies.
        /// </summary>
        private readonly List<CollectedShape> _CollectedShapes = new List<CollectedShape>();
        /// <summary>
        /// Either set up front by ImportDocument or created inside _Import before the stream is
        /// read. It is set back to null when a parse fails or the run is cancelled.
        /// </summary>
        private DxfDomDocument _Document;
        /// <summary>
        /// Optional factory for the final bodies in single-body mode; when it is null,
        /// Body.CreateForImport is used instead and all collected shapes go into one group.
        /// </summary>
        private ModelImportBodyDefaults _BodyDefaults;
        /// <summary>
        /// Joining tolerance for line endpoints and the tolerance passed to spline interpolation
        /// through fit points.
        /// </summary>
        private double _Precision;
        /// <summary>
        /// Copied from the caller in _Import and checked throughout, including inside the nested
        /// geometry helpers.
        /// </summary>
        private System.Threading.CancellationToken _CancellationToken;
        private IProgress<string> _Progress;


        /// <summary>
        /// Reads DXF data from a stream and returns true with the bodies on success. On a parse
        /// failure, an empty result or an error it reports a message and returns false with bodies
        /// null; cancellation is rethrown as OperationCanceledException.
        /// </summary>
        public static bool Import(Stream stream, out IEnumerable<Body> bodies, DxfFlags flags = DxfFlags.None, double precision = 0.001, double scale = 1, System.Threading.CancellationToken cancellationToken = default, IProgress<string> progress = null)
        {
            // A new importer per call keeps the body lists and the document from one import out of
            // the next.
            var importer = new DxfBodyImporter();
            bool importAsSingleBody = flags.HasFlag(DxfFlags.ImportAsSingleBody);
            return importer._Import(stream, out bodies, flags, precision, scale, importAsSingleBody, cancellationToken, progress);
        }

        /// <summary>
        /// Imports a document that has already been parsed, so no stream is read. It always uses
        /// single-body mode, precision 0.001 and scale 1, and takes the cancellation token,
        /// progress sink and body defaults from the request.
        /// </summary>
        internal static bool ImportDocument(DxfDomDocument document, ModelImportRequest request, out IEnumerable<Body> bodies)
        {
            var importer = new DxfBodyImporter();
            // Because _Document is set here, _Import skips both creating a document and reading a
            // stream.
            importer._Document = document;
            importer._BodyDefaults = request.BodyDefaults;
            return importer._Import(
                null,
                out bodies,
                DxfFlags.ImportAsSingleBody,
                0.001,
                1.0,
                true,
                request.CancellationToken,
                request.Progress);
        }

        /// <summary>
        /// Checks for cancellation on every call, then reports only the first item, every 16384th
        /// item and the last. Example: with total 50000, completed values 0, 16384, 32768, 49152
        /// and 50000 are reported and 100 is skipped.
        /// </summary>
        private void _ReportProgress(string stage, int completed, int total)
        {
            _CancellationToken.ThrowIfCancellationRequested();
            if (_Progress == null)
                return;
            // 0x3fff masks the low 14 bits, so only multiples of 16384 pass this test; completed
            // == total lets the final count through as well.
            if ((completed & 0x3fff) != 0 && completed != total)
                return;
            _Progress.Report($"{stage}: {completed}/{total}");
            // The second check lets a cancellation requested from inside the progress handler take
            // effect at once.
            _CancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Total time spent in _CreateShape calls and in building line chains, collected over the
        /// run and set just before _Import returns its result.
        /// </summary>
        public long ShapeCreateMs { get; private set; }
        /// <summary>
        /// Total time spent creating bodies and assembling groups over the same run.
        /// </summary>
        public long BodySetupMs { get; private set; }

        /// <summary>
        /// Runs the whole pipeline: parse, build shapes per entity, chain lines, assemble bodies,
        /// log timing. Exceptions other than cancellation become an error message and a false
        /// result; cancellation clears all state and is rethrown.
        /// </summary>
        internal bool _Import(Stream stream, out IEnumerable<Body> bodies, DxfFlags flags, double precision, double scale, bool importAsSingleBody, System.Threading.CancellationToken cancellationToken = default, IProgress<string> progress = null)
        {
            bodies = null;
            // The token and progress sink are stored in fields so the per-entity helpers and line
            // chaining can use them without passing them along.
            _CancellationToken = cancellationToken;
            _Progress = progress;
            _CancellationToken.ThrowIfCancellationRequested();
            string op = TELVIBEX.Core.Diagnostics.MarkPipelineTimingLog.NewOperationId("dxf-import");
            var sw = Stopwatch.StartNew();
            // -1 marks a stream that is null or cannot seek; it is only written to the timing log.
            long streamLength = stream != null && stream.CanSeek ? stream.Length : -1L;
            TELVIBEX.Core.Diagnostics.MarkPipelineTimingLog.Write(
                op,
                "Started",
                "Dxf.Import",
                data: new Dictionary<string, object>
                {
                    ["streamLength"] = streamLength,
                    ["flags"] = flags.ToString(),
                    ["precision"] = precision,
                    ["scale"] = scale,
                    ["importAsSingleBody"] = importAsSingleBody,
                });
            try
            {
                _Precision = precision;
                // A document given by ImportDocument is kept; otherwise a new one is created with
                // the latest DXF version and the caller's flags.
                if (_Document == null)
                    _Document = new DxfDomDocument(DxfVersion.Latest, flags);
                var parseSw = Stopwatch.StartNew();
                // With 0 of 0 the mask test passes, so this start message is always reported when
                // a progress sink exists.
                _ReportProgress("Reading DXF", 0, 0);
                // A null stream means the document is already filled, so reading is skipped and
                // counted as success.
                if (stream != null && !_Document.ReadFromStream(stream, scale, _CancellationToken))
                {
                    parseSw.Stop();
                    sw.Stop();
                    TELVIBEX.Core.Diagnostics.MarkPipelineTimingLog.Write(
                        op,
                        "Completed",
                        "Dxf.Import",
                        sw.ElapsedMilliseconds,
                        "Invalid",
                        new Dictionary<string, object>
                        {
                            ["parseMs"] = parseSw.ElapsedMilliseconds,
                            ["streamLength"] = streamLength,
                        });
                    Messages.Error(Tr.T("Exchange_DxfInvalid"));
                    _Document = null;
                    return false;
                }
                parseSw.Stop();
                // The enumeration is counted once here and used as the total for progress and in
                // the timing logs.
                int entityCount = _Document.Entities.Count();
                if (_Document.UnsupportedEntityCounts.Count > 0)
                {
                    // Unsupported entity types are listed in sorted order as "name × count", with
                    // any overflow total added at the end, all in one warning.
                    var entries = _Document.UnsupportedEntityCounts
                        .OrderBy(pair => pair.Key)
                        .Select(pair => $"{pair.Key} × {pair.Value}");
                    string unsupported = string.Join(", ", entries);
                    if (_Document.UnsupportedEntityOverflowCount > 0)
                        unsupported += $", {_Document.UnsupportedEntityOverflowCount} other unsupported entities";
                    Messages.Warning(string.Format(Tr.T("Exchange_DxfUnsupportedSummary"), unsupported));
                }

                TELVIBEX.Core.Diagnostics.MarkPipelineTimingLog.Write(
                    op,
                    "StageCompleted",
                    "Dxf.Parse",
                    parseSw.ElapsedMilliseconds,
                    "Success",
                    new Dictionary<string, object> { ["entityCount"] = entityCount });

                // Lines are held back so all of them can be joined into chains after the entity
                // pass, instead of becoming one body each.
                var deferredLines = new List<DxfDomLine>();
                var shapeSw = new Stopwatch();
                var bodySw = new Stopwatch();
                int entityIndex = 0;
                foreach (var entity in _Document.Entities)
                {
                    // The post-increment means the first report is for 0 completed entities.
                    _ReportProgress("Building DXF geometry", entityIndex++, entityCount);
                    try
                    {
                        if (entity is DxfDomLine line)
                        {
                            var vec = new Vec2d(line.StartPoint, line.EndPoint);
                            // Zero-length lines are dropped here and never reach the chaining
                            // step.
                            if (vec.Magnitude() > 0)
                                deferredLines.Add(line);
                        }
                        else
                        {
                            shapeSw.Start();
                            Shape shape = _CreateShape(entity);
                            shapeSw.Stop();
                            if (shape != null)
                            {
                                // In single-body mode only Shape2D results are kept; a shape of
                                // another kind is dropped without a message.
                                if (importAsSingleBody)
                                {
                                    if (shape is Shape2D s2d)
                                        _CollectedShapes.Add(_CreateCollectedShape(s2d, entity));
                                }
                                else
                                {
                                    bodySw.Start();
                                    var body = Body.CreateForImport(shape);
                                    // Only text entities get a position and rotation here; every
                                    // other shape keeps its geometry in drawing coordinates.
                                    _ApplyEntityTransform(body, entity);
                                    bodySw.Stop();
                                    _Bodies.Add(body);
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown here so the general catch below does not turn
                        // it into a skipped-entity warning.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Both stopwatches are stopped because the exception may have come while
                        // either one was running.
                        shapeSw.Stop();
                        bodySw.Stop();
                        Messages.Warning($"DxfImporter: Skipping entity {entity.GetType().Name} due to error: {ex.Message}");
                    }
                }

                if (deferredLines.Count > 0)
                {
                    shapeSw.Start();
                    List<List<Pnt2d>> lineChains;
                    // With ImportDoNotMergePoints every line becomes its own two-point chain and
                    // endpoints are never joined.
                    if (flags.HasFlag(DxfFlags.ImportDoNotMergePoints))
                    {
                        lineChains = new List<List<Pnt2d>>(deferredLines.Count);
                        for (int i = 0; i < deferredLines.Count; i++)
                        {
                            _ReportProgress("Preparing DXF lines", i, deferredLines.Count);
                            var line = deferredLines[i];
                            lineChains.Add(new List<Pnt2d> { line.StartPoint, line.EndPoint });
                        }
                    }
                    else
                    {
                        // Otherwise endpoints within _Precision of each other are joined into
                        // longer chains.
                        lineChains = _BatchCreateLineChains(deferredLines);
                    }
                    shapeSw.Stop();

                    if (importAsSingleBody)
                    {
                        int polylineIndex = 0;
                        foreach (var chain in lineChains)
                        {
                            _ReportProgress("Creating DXF line geometry", polylineIndex++, lineChains.Count);
                            var polyline = PolyLine.CreateFromPoints(chain.ToArray());
                            // The flag asks the polyline to keep each original line endpoint,
                            // matching the case where lines were not merged.
                            polyline.PreserveSourceLineEndpoints = flags.HasFlag(DxfFlags.ImportDoNotMergePoints);
                            _CollectedShapes.Add(new CollectedShape(polyline));
                        }
                    }
                    else
                    {
                        bodySw.Start();
                        int polylineIndex = 0;
                        foreach (var chain in lineChains)
                        {
                            _ReportProgress("Creating DXF line geometry", polylineIndex++, lineChains.Count);
                            var polyline = PolyLine.CreateFromPoints(chain.ToArray());
                            polyline.PreserveSourceLineEndpoints = flags.HasFlag(DxfFlags.ImportDoNotMergePoints);
                            // In multi-body mode each chain becomes a separate body named
                            // "PolyLine".
                            var body = Body.CreateForImport(polyline, "PolyLine");
                            _Bodies.Add(body);
                        }
                        bodySw.Stop();
                    }
                }

                // Collected shapes are turned into bodies only here, after both the entity pass
                // and line chaining have finished.
                if (importAsSingleBody && _CollectedShapes.Count > 0)
                {
                    bodySw.Start();
                    const int collectedShapeBatchSize = 10000;
                    // A single shape becomes a plain body that carries its placement directly,
                    // with no group around it.
                    if (_CollectedShapes.Count == 1)
                    {
                        var cs = _CollectedShapes[0];
                        var b = _BodyDefaults?.CreateBody(cs.Shape) ?? Body.CreateForImport(cs.Shape, "DxfImport");
                        // The stored offsets become the body position, so a single text entity
                        // keeps its insertion point.
                        b.Position = new TELVIBEX.Occt.Pnt(cs.OffsetX, cs.OffsetY, 0.0);
                        // Rotations within 1e-12 of zero are treated as none and leave the body's
                        // default rotation in place.
                        if (Math.Abs(cs.Rotation) > 1e-12)
                            b.Rotation = new Quaternion(Dir.DZ.ToVec(), cs.Rotation);
                        _Bodies.Add(b);
                    }
                    else
                    {
                        // Without body defaults every shape goes into one group; with them, groups
                        // hold at most 10000 children. Example: 25000 shapes with defaults give
                        // three groups of 10000, 10000 and 5000.
                        int batchSize = _BodyDefaults == null ? _CollectedShapes.Count : collectedShapeBatchSize;
                        for (int start = 0; start < _CollectedShapes.Count; start += batchSize)
                        {
                            var group = new Group2D();
                            // Math.Min caps the last batch at the list end.
                            int end = Math.Min(start + batchSize, _CollectedShapes.Count);
                            for (int i = start; i < end; i++)
                            {
                                _ReportProgress("Assembling DXF bodies", i, _CollectedShapes.Count);
                                var cs = _CollectedShapes[i];
                                // Each child keeps its offsets and rotation, so text placement
                                // survives in grouped mode as well.
                                group.Children.Add(new Group2D.ChildEntry
                                {
                                    Shape = cs.Shape,
                                    Name = cs.Shape.GetType().Name,
                                    OffsetX = cs.OffsetX,
                                    OffsetY = cs.OffsetY,
                                    Rotation = cs.Rotation
                                });
                            }
                            var groupBody = _BodyDefaults?.CreateBody(group) ?? Body.CreateForImport(group, "DxfImport");
                            _Bodies.Add(groupBody);
                        }
                    }
                    bodySw.Stop();
                }

                ShapeCreateMs = shapeSw.ElapsedMilliseconds;
                BodySetupMs = bodySw.ElapsedMilliseconds;
                // Both lists are checked because in single-body mode the shapes are gathered
                // first; the run is empty only when neither holds anything.
                if (_Bodies.Count == 0 && _CollectedShapes.Count == 0)
                {
                    sw.Stop();
                    TELVIBEX.Core.Diagnostics.MarkPipelineTimingLog.Write(
                        op,
                        "Completed",
                        "Dxf.Import",
                        sw.ElapsedMilliseconds,
                        "Empty",
                        new Dictionary<string, object>
                        {
                            ["entityCount"] = entityCount,
                            ["shapeCreateMs"] = ShapeCreateMs,
                            ["bodySetupMs"] = BodySetupMs,
                        });
                    Messages.Error("DxfImporter: Could not find any usable elements in DXF data.");
                    return false;
                }

                // One last check, so a cancellation that comes during assembly still throws before
                // a result is returned.
                _CancellationToken.ThrowIfCancellationRequested();
                // The caller gets the live _Bodies list, not a copy.
                bodies = _Bodies;
                sw.Stop();
                TELVIBEX.Core.Diagnostics.MarkPipelineTimingLog.Write(
                    op,
                    "Completed",
                    "Dxf.Import",
                    sw.ElapsedMilliseconds,
                    "Success",
                    new Dictionary<string, object>
                    {
                        ["entityCount"] = entityCount,
                        ["bodyCount"] = _Bodies.Count,
                        ["collectedShapeCount"] = _CollectedShapes.Count,
                        ["shapeCreateMs"] = ShapeCreateMs,
                        ["bodySetupMs"] = BodySetupMs,
                        ["lineEntityCount"] = deferredLines.Count,
                    });
                return true;
            }
            catch (OperationCanceledException)
            {
                sw.Stop();
                TELVIBEX.Core.Diagnostics.MarkPipelineTimingLog.Write(
                    op,
                    "Completed",
                    "Dxf.Import",
                    sw.ElapsedMilliseconds,
                    "Cancelled");
                // State is cleared so nothing from the partial run can be returned or reused.
                _Bodies.Clear();
                _CollectedShapes.Clear();
                _Document = null;
                throw;
            }
            catch (Exception ex)
            {
                sw.Stop();
                TELVIBEX.Core.Diagnostics.MarkPipelineTimingLog.Write(
                    op,
                    "Completed",
                    "Dxf.Import",
                    sw.ElapsedMilliseconds,
                    "Error",
                    exception: ex);
                // Any other failure is reported and turned into false, with bodies still null from
                // the start of the method.
                Messages.Exception("DxfImporter: An exception occured while importing the dxf file.", ex);
                return false;
            }


        }

        /// <summary>
        /// Joins lines that meet end to end into polylines and adds each as a body named
        /// "PolyLine". Endpoints go into a grid of 0.001-sized cells, and only the cell of the
        /// current chain end is looked up when growing a chain.
        /// </summary>
        private void _BatchImportLines(List<DxfDomLine> lines)
        {
            // Cell size for the grid; two endpoints are joined only if they fall in the same cell
            // and differ by less than matchTolerance on each axis.
            const double tolerance = 0.001;
            const double matchTolerance = 1e-6;

            // Maps a point to a 64-bit key with the x cell in the high 32 bits and the y cell in
            // the low 32 bits.
            long GridKey(double x, double y)
            {
                int gx = (int)Math.Floor(x / tolerance);
                int gy = (int)Math.Floor(y / tolerance);
                // Casting gy to uint keeps a negative y cell from sign-extending over the x half.
                // Example: x 0.0025 and y -0.0005 give cells 2 and -1, so the key is 2 shifted
                // left 32 with 0xFFFFFFFF in the low half.
                return ((long)gx << 32) | (uint)gy;
            }

            // Each cell lists line indexes with a flag telling whether the start (true) or end
            // (false) of that line lies there.
            var pointGrid = new Dictionary<long, List<(int index, bool isStart)>>();

            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                long startKey = GridKey(line.StartPoint.X, line.StartPoint.Y);
                long endKey = GridKey(line.EndPoint.X, line.EndPoint.Y);

                if (!pointGrid.ContainsKey(startKey))
                    pointGrid[startKey] = new List<(int index, bool isStart)>();
                pointGrid[startKey].Add((i, true));

                if (!pointGrid.ContainsKey(endKey))
                    pointGrid[endKey] = new List<(int index, bool isStart)>();
                pointGrid[endKey].Add((i, false));
            }

            var visited = new bool[lines.Count];
            var polylines = new List<List<Pnt2d>>();

            // Each unvisited line starts a new polyline, so every line ends up in exactly one
            // polyline.
            for (int i = 0; i < lines.Count; i++)
            {
                if (visited[i])
                    continue;

                var polyline = new List<Pnt2d>();
                polyline.Add(lines[i].StartPoint);
                polyline.Add(lines[i].EndPoint);
                visited[i] = true;

                // Extend forward
                bool extended = true;
                while (extended)
                {
                    extended = false;
                    // This loop grows the polyline at its front by looking at the endpoints near
                    // polyline[0].
                    var currentEnd = polyline[0];
                    long key = GridKey(currentEnd.X, currentEnd.Y);
                    if (pointGrid.TryGetValue(key, out var candidates))
                    {
                        foreach (var (index, isStart) in candidates)
                        {
                            if (visited[index])
                                continue;

                            var line = lines[index];
                            var connectPoint = isStart ? line.StartPoint : line.EndPoint;
                            // The cell lookup only narrows the search; this per-axis check decides
                            // the match.
                            if (Math.Abs(connectPoint.X - currentEnd.X) < matchTolerance &&
                                Math.Abs(connectPoint.Y - currentEnd.Y) < matchTolerance)
                            {
                                var nextPoint = isStart ? line.EndPoint : line.StartPoint;
                                // The far end of the matched line goes in front, so point order
                                // stays continuous along the chain.
                                polyline.Insert(0, nextPoint);
                                visited[index] = true;
                                extended = true;
                                break;
                            }
                        }
                    }
                }

                // Extend backward
                extended = true;
                while (extended)
                {
                    extended = false;
                    // The second loop grows the other end the same way, appending the matched
                    // line's far endpoint.
                    var currentEnd = polyline[polyline.Count - 1];
                    long key = GridKey(currentEnd.X, currentEnd.Y);
                    if (pointGrid.TryGetValue(key, out var candidates))
                    {
                        foreach (var (index, isStart) in candidates)
                        {
                            if (visited[index])
                                continue;

                            var line = lines[index];
                            var connectPoint = isStart ? line.StartPoint : line.EndPoint;
                            if (Math.Abs(connectPoint.X - currentEnd.X) < matchTolerance &&
                                Math.Abs(connectPoint.Y - currentEnd.Y) < matchTolerance)
                            {
                                var nextPoint = isStart ? line.EndPoint : line.StartPoint;
                                polyline.Add(nextPoint);
                                visited[index] = true;
                                extended = true;
                                break;
                            }
                        }
                    }
                }

                // A line with no neighbours stays as its own two-point polyline.
                polylines.Add(polyline);
            }

            // Create polylines
            foreach (var pts in polylines)
            {
                // Each joined point list becomes its own body.
                var polyline = Body.CreateForImport(PolyLine.CreateFromPoints(pts.ToArray()));
                polyline.Name = "PolyLine";
                _Bodies.Add(polyline);
            }
        }

        /// <summary>
        /// Builds the shape for a non-line entity and returns null for unsupported types and for
        /// geometry that cannot be built, such as a zero radius or too few points.
        /// </summary>
        private Shape _CreateShape(DxfDomEntity entity)
        {
            _CancellationToken.ThrowIfCancellationRequested();
            switch (entity)
            {
                case DxfDomCircle circle:
                    // Circle entities with IsArc set become open arc path curves; the rest become
                    // full circles.
                    return circle.IsArc ? _CreateArcShape(circle) : _CreateCircleShape(circle);
                case DxfDomEllipse ellipse:
                    return ellipse.IsArc ? _CreateEllipticalArcShape(ellipse) : _CreateEllipseShape(ellipse);
                case DxfDomLwPolyline lwPolyline:
                    return _CreateLwPolylineShape(lwPolyline);
                case DxfDomPolyline polyline:
                    return _CreatePolylineShape(polyline);
                case DxfDomSpline spline:
                    // A spline can yield a list of paths, but only the first one becomes the
                    // shape.
                    return _CreateSplineShape(spline);
                case DxfDomText text:
                    return _CreateTextShape(text);
                default:
                    Messages.Warning("Imported DXF entity is of unsupported type " + entity.GetType().Name + ".");
                    return null;
            }
        }

        /// <summary>
        /// Text gets its insertion point and rotation as offsets; other shapes carry their own
        /// coordinates, so their offsets stay zero.
        /// </summary>
        private static CollectedShape _CreateCollectedShape(Shape2D shape, DxfDomEntity entity)
        {
            if (entity is DxfDomText text)
                return new CollectedShape(shape, text.Position.X, text.Position.Y, text.TextRotation);
            return new CollectedShape(shape);
        }

        /// <summary>
        /// Does nothing for a null body or for any entity that is not text.
        /// </summary>
        private static void _ApplyEntityTransform(Body body, DxfDomEntity entity)
        {
            if (body == null || !(entity is DxfDomText text))
                return;
            body.Position = new TELVIBEX.Occt.Pnt(text.Position.X, text.Position.Y, 0.0);
            if (Math.Abs(text.TextRotation) > 1e-12)
                body.Rotation = new Quaternion(Dir.DZ.ToVec(), text.TextRotation);
        }

        private Shape _CreateCircleShape(DxfDomCircle dxfCircle)
        {
            // A zero or negative radius gives no shape, which the caller treats the same as an
            // unsupported entity.
            if (dxfCircle.Radius <= 0)
                return null;
            return new Circle
            {
                CenterPoint = dxfCircle.CenterPoint,
                Radius = dxfCircle.Radius
            };
        }

        /// <summary>
        /// Builds an open single-segment arc path from the circle's centre, radius and start and
        /// end angles, which are converted to radians.
        /// </summary>
        private Shape _CreateArcShape(DxfDomCircle dxfCircle)
        {
            if (dxfCircle.Radius <= 0)
                return null;
            var center = dxfCircle.CenterPoint;
            double radius = dxfCircle.Radius;
            double startRad = dxfCircle.StartAngle.ToRad();
            double endRad = dxfCircle.EndAngle.ToRad();
            var startPoint = new Pnt2d(center.X + Math.Cos(startRad) * radius, center.Y + Math.Sin(startRad) * radius);
            var endPoint = new Pnt2d(center.X + Math.Cos(endRad) * radius, center.Y + Math.Sin(endRad) * radius);
            // The sweep is wrapped into [0, 2π) so an arc that crosses angle 0 still counts
            // forward. Example: 350° to 10° gives -340°, which becomes 20°.
            double deltaAngle = endRad - startRad;
            if (deltaAngle < 0)
                deltaAngle += 2 * Math.PI;
            // For any sweep above 0 the two steps end with isLargeArc true; only a zero sweep
            // (equal start and end angles) leaves it false.
            bool isLargeArc = deltaAngle > 0 && deltaAngle <= Math.PI;
            if (deltaAngle > Math.PI)
                isLargeArc = !isLargeArc;

            // The start and end points are set explicitly from the angles computed above.
            var segment = new ArcSegment(center, radius, startRad, endRad, isLargeArc) { StartPoint = startPoint, EndPoint = endPoint };
            var curvePath = new CurvePath { IsClosed = false };
            curvePath.Segments.Add(segment);
            return _CreatePathCurveShape(curvePath);
        }

        /// <summary>
        /// Builds a closed ellipse from the DXF major-axis vector and minor/major ratio; a
        /// zero-length major axis gives null.
        /// </summary>
        private Shape _CreateEllipseShape(DxfDomEllipse dxfEllipse)
        {
            Vec2d vec = dxfEllipse.MajorAxisPointOffset.ToVec();
            double majorRadius = vec.Magnitude();
            if (majorRadius <= 0)
                return null;
            var center = dxfEllipse.CenterPoint;
            var rimPoint1 = center.Translated(dxfEllipse.MajorAxisPointOffset.ToVec());
            vec = dxfEllipse.MajorAxisPointOffset.ToVec();
            // The major-axis vector turned 90° and scaled by the ratio gives the minor-axis rim
            // point. Example: major (4,0) and ratio 0.5 give rim points centre+(4,0) and
            // centre+(0,2).
            vec = vec.Rotated(90.0.ToRad());
            var rimPoint2 = center.Translated(vec.Scaled(dxfEllipse.Ratio));
            // EqualRadius is set when the two radii differ by less than 1e-7, which in practice
            // means a ratio of 1.
            return new Ellipse
            {
                CenterPoint = center,
                RimPoint1 = rimPoint1,
                RimPoint2 = rimPoint2,
                EqualRadius = Math.Abs(majorRadius - majorRadius * dxfEllipse.Ratio) < 1e-7
            };
        }

        /// <summary>
        /// Builds an elliptic arc whose rotation is the angle from the +X axis to the major axis,
        /// in degrees, and whose start and end parameters are turned into degrees.
        /// </summary>
        private Shape _CreateEllipticalArcShape(DxfDomEllipse dxfEllipse)
        {
            double majorAxisRadius = dxfEllipse.MajorAxisPointOffset.ToVec().Magnitude();
            if (majorAxisRadius <= 0)
                return null;
            var xAxis = new Dir2d(1.0, 0.0);
            double rotation = xAxis.Angle(dxfEllipse.MajorAxisPointOffset.ToVec().ToDir()).ToDeg();
            // RadiusY comes from the ratio. Example: a major-axis length of 10 and ratio 0.3 give
            // radii 10 and 3.
            return new EllipticArc
            {
                Center = dxfEllipse.CenterPoint,
                RadiusX = majorAxisRadius,
                RadiusY = majorAxisRadius * dxfEllipse.Ratio,
                Rotation = rotation,
                StartAngle = dxfEllipse.StartParameter.ToDeg(),
                EndAngle = dxfEllipse.EndParameter.ToDeg()
            };
        }

        /// <summary>
        /// Gives a plain PolyLine when no bulge is set; otherwise it builds a path of line and arc
        /// segments, one for each pair of consecutive vertices.
        /// </summary>
        private Shape _CreateLwPolylineShape(DxfDomLwPolyline dxfPolyline)
        {
            if (dxfPolyline.Points.Length < 2)
                return null;
            // Bulges within 1e-9 of zero count as straight, so a polyline whose bulges are all
            // near zero takes the cheaper PolyLine path.
            bool hasBulge = dxfPolyline.Bulge != null && dxfPolyline.Bulge.Any(b => Math.Abs(b) > 1e-9);
            if (!hasBulge)
                return new PolyLine { Points = new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt2d>(dxfPolyline.Points) };
            var path = new CurvePath { IsClosed = dxfPolyline.IsClosed };
            // Segment i-1 runs from vertex i-1 to vertex i and uses bulge i-1, the value stored on
            // its starting vertex.
            for (int i = 1; i < dxfPolyline.Points.Length; i++)
            {
                _ReportProgress("Building DXF polyline segments", i - 1, dxfPolyline.Points.Length - 1);
                var current = dxfPolyline.Points[i - 1];
                var next = dxfPolyline.Points[i];
                double bulge = dxfPolyline.Bulge?[i - 1] ?? 0.0;
                if (Math.Abs(bulge) > 1e-9)
                {
                    var arcSegment = _CreateArcSegmentFromBulge(current, next, bulge);
                    // When the bulge arc cannot be built, because the chord is zero or the points
                    // are collinear, a straight segment is used in its place so the path stays
                    // connected.
                    if (arcSegment != null)
                        path.Segments.Add(arcSegment);
                    else
                        path.Segments.Add(new TELVIBEX.Core.Shapes.Boolean2DTool.LineSegment(current, next));
                }
                else
                {
                    path.Segments.Add(new TELVIBEX.Core.Shapes.Boolean2DTool.LineSegment(current, next));
                }
            }
            return _CreatePathCurveShape(path);
        }

        /// <summary>
        /// The polyline vertices are copied into a new PolyLine; fewer than two points give null.
        /// </summary>
        private Shape _CreatePolylineShape(DxfDomPolyline dxfPolyline)
        {
            if (dxfPolyline.Points.Length < 2)
                return null;
            return new PolyLine { Points = new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt2d>(dxfPolyline.Points) };
        }

        /// <summary>
        /// Returns null when no spline path could be built, including after the failure messages
        /// from _CreateSplinePaths.
        /// </summary>
        private Shape _CreateSplineShape(DxfDomSpline dxfSpline)
        {
            List<CurvePath> paths = _CreateSplinePaths(dxfSpline);
            if (paths == null || paths.Count == 0)
                return null;
            return _CreatePathCurveShape(paths[0]);
        }

        /// <summary>
        /// Empty text gives no shape. Text is built from the first system font found by
        /// _GetDefaultFontPath, and FontPath is left unset when none exists.
        /// </summary>
        private Shape _CreateTextShape(DxfDomText dxfText)
        {
            if (dxfText.Text.IsNullOrEmpty())
                return null;
            string defaultFontPath = _GetDefaultFontPath();
            // A missing or near-zero height (1e-9 or less) becomes 10.
            double height = dxfText.TextHeight > 1e-9 ? dxfText.TextHeight : 10.0;
            var text = new TELVIBEX.Core.Shapes.Text { TextContent = dxfText.Text, Height = height };
            if (!defaultFontPath.IsNullOrEmpty())
                text.FontPath = defaultFontPath;
            return text;
        }

        /// <summary>
        /// Wraps one curve path in a PathCurve by serializing it into BakedCurvePaths; a null or
        /// empty path gives null.
        /// </summary>
        private Shape _CreatePathCurveShape(CurvePath path)
        {
            if (path == null || path.Segments.Count == 0)
                return null;
            return new PathCurve
            {
                BakedCurvePaths = TELVIBEX.Core.Shapes.Boolean2DTool.SerializePaths(new List<CurvePath> { path }, _CancellationToken)
            };
        }

        /// <summary>
        /// Greedily joins lines whose endpoints lie within _Precision into ordered point chains. A
        /// spatial grid keeps each endpoint lookup near constant time instead of scanning every
        /// line.
        /// </summary>
        private List<List<Pnt2d>> _BatchCreateLineChains(List<DxfDomLine> lines)
        {
            // The 1e-9 floor keeps the grid cell size above zero when the precision is zero or
            // negative.
            double tolerance = Math.Max(_Precision, 1e-9);
            double toleranceSquared = tolerance * tolerance;
            // Maps each grid cell to the line endpoints in it, each tagged with its line index and
            // whether it is the start.
            var pointGrid = new Dictionary<(long X, long Y), List<(int index, bool isStart)>>();

            (long X, long Y) GridKey(Pnt2d point)
            {
                // Cells have side length tolerance. Example: with tolerance 0.001 the point
                // (0.0025, -0.0005) falls in cell (2, -1).
                return (
                    (long)Math.Floor(point.X / tolerance),
                    (long)Math.Floor(point.Y / tolerance)
                );
            }

            // Compares squared distance with squared tolerance, so no square root is taken.
            bool SamePoint(Pnt2d left, Pnt2d right)
            {
                double dx = left.X - right.X;
                double dy = left.Y - right.Y;
                return dx * dx + dy * dy <= toleranceSquared;
            }

            // Searches the 3×3 block of cells around the point. Two points within tolerance differ
            // by at most tolerance on each axis, so their cell indexes differ by at most one and
            // no match can be missed.
            IEnumerable<(int index, bool isStart)> Candidates(Pnt2d point)
            {
                var cell = GridKey(point);
                for (long dx = -1; dx <= 1; dx++)
                {
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        var key = (cell.X + dx, cell.Y + dy);
                        if (!pointGrid.TryGetValue(key, out var items))
                            continue;
                        foreach (var item in items)
                        {
                            _CancellationToken.ThrowIfCancellationRequested();
                            yield return item;
                        }
                    }
                }
            }

            // First pass: every start and end point is put in its cell before any joining, so a
            // chain can find lines that come later in the list.
            for (int i = 0; i < lines.Count; i++)
            {
                _ReportProgress("Indexing DXF line endpoints", i, lines.Count);
                var line = lines[i];
                var startKey = GridKey(line.StartPoint);
                if (!pointGrid.TryGetValue(startKey, out var startItems))
                {
                    startItems = new List<(int index, bool isStart)>();
                    pointGrid[startKey] = startItems;
                }
                startItems.Add((i, true));

                var endKey = GridKey(line.EndPoint);
                if (!pointGrid.TryGetValue(endKey, out var endItems))
                {
                    endItems = new List<(int index, bool isStart)>();
                    pointGrid[endKey] = endItems;
                }
                endItems.Add((i, false));
            }

            var visited = new bool[lines.Count];
            int polylineIndex = 0;
            var chains = new List<List<Pnt2d>>();
            // Each unvisited line seeds a new chain; a line that is joined gets marked visited, so
            // each line is used in exactly one chain.
            for (int i = 0; i < lines.Count; i++)
            {
                _CancellationToken.ThrowIfCancellationRequested();
                if (visited[i])
                    continue;
                // polylineIndex counts lines taken so far, seeds and joined lines both, so the
                // progress total is the line count.
                _ReportProgress("Joining DXF lines", polylineIndex, lines.Count);
                var chain = new List<Pnt2d> { lines[i].StartPoint, lines[i].EndPoint };
                visited[i] = true;
                polylineIndex++;

                bool extended = true;
                while (extended)
                {
                    _CancellationToken.ThrowIfCancellationRequested();
                    extended = false;
                    // Grows the chain at its front: the first unvisited line with an endpoint near
                    // chain[0] adds its far endpoint in front, and the search repeats until
                    // nothing fits.
                    var currentEnd = chain[0];
                    foreach (var (index, isStart) in Candidates(currentEnd))
                    {
                        if (visited[index])
                            continue;

                        var line = lines[index];
                        var connectPoint = isStart ? line.StartPoint : line.EndPoint;
                        // Where several lines meet at one point, the first candidate in grid order
                        // wins and the others start or join other chains.
                        if (SamePoint(connectPoint, currentEnd))
                        {
                            var nextPoint = isStart ? line.EndPoint : line.StartPoint;
                            // Inserting at index 0 moves the other items along the list, so long
                            // chains grown at the front cost more per step.
                            chain.Insert(0, nextPoint);
                            visited[index] = true;
                            _ReportProgress("Joining DXF lines", ++polylineIndex, lines.Count);
                            extended = true;
                            break;
                        }
                    }
                }

                extended = true;
                while (extended)
                {
                    _CancellationToken.ThrowIfCancellationRequested();
                    extended = false;
                    // Then grows the other end the same way, appending far endpoints.
                    var currentEnd = chain[chain.Count - 1];
                    foreach (var (index, isStart) in Candidates(currentEnd))
                    {
                        if (visited[index])
                            continue;

                        var line = lines[index];
                        var connectPoint = isStart ? line.StartPoint : line.EndPoint;
                        if (SamePoint(connectPoint, currentEnd))
                        {
                            var nextPoint = isStart ? line.EndPoint : line.StartPoint;
                            chain.Add(nextPoint);
                            visited[index] = true;
                            _ReportProgress("Joining DXF lines", ++polylineIndex, lines.Count);
                            extended = true;
                            break;
                        }
                    }
                }

                // An isolated line ends up as a two-point chain.
                chains.Add(chain);
            }

            // Chains are returned in the order of their seed lines.
            return chains;
        }

        /// <summary>
        /// Sends one entity to the matching _Import* method, each of which adds a named body
        /// straight to _Bodies; unknown types only produce a warning.
        /// </summary>
        private void _ImportEntity(DxfDomEntity entity)
        {
            switch (entity)
            {
                case DxfDomLine line:
                    _ImportLine(line);
                    break;
                case DxfDomCircle circle:
                    if (circle.IsArc)
                        _ImportArc(circle);
                    else
                        _ImportCircle(circle);
                    break;
                case DxfDomEllipse ellipse:
                    if (ellipse.IsArc)
                        _ImportEllipticalArc(ellipse);
                    else
                        _ImportEllipse(ellipse);
                    break;
                case DxfDomLwPolyline lwPolyline:
                    _ImportLwPolyline(lwPolyline);
                    break;
                case DxfDomPolyline polyline:
                    _ImportPolyline(polyline);
                    break;
                case DxfDomSpline spline:
                    _ImportSpline(spline);
                    break;
                case DxfDomText text:
                    _ImportText(text);
                    break;
                default:
                    Messages.Warning("Imported DXF entity is of unsupported type " + entity.GetType().Name + ".");
                    break;
            }
        }

        /// <summary>
        /// A zero-length line adds nothing; otherwise it becomes a two-point PolyLine body.
        /// </summary>
        private void _ImportLine(DxfDomLine dxfLine)
        {
            var vec = new Vec2d(dxfLine.StartPoint, dxfLine.EndPoint);
            if (vec.Magnitude() <= 0)
                return;
            var body = Body.CreateForImport(new PolyLine
            {
                Points = new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt2d>
                {
                    dxfLine.StartPoint,
                    dxfLine.EndPoint
                }
            });
            body.Name = "PolyLine";
            _Bodies.Add(body);
        }
        /// <summary>
        /// Builds the circle as an Ellipse body with EqualRadius set, using rim points one radius
        /// along +X and +Y.
        /// </summary>
        private void _ImportCircle(DxfDomCircle dxfCircle)
        {
            if (dxfCircle.Radius <= 0)
                return;
            TELVIBEX.Occt.Pnt2d centerPoint = dxfCircle.CenterPoint;
            // Example: centre (5,5), radius 2 gives rim points (7,5) and (5,7).
            var rimPoint1 = centerPoint.Translated(new Vec2d(dxfCircle.Radius, 0));
            var rimPoint2 = centerPoint.Translated(new Vec2d(0, dxfCircle.Radius));
            var body = Body.CreateForImport(new Ellipse
            {
                CenterPoint = centerPoint,
                RimPoint1 = rimPoint1,
                RimPoint2 = rimPoint2,
                EqualRadius = true
            });
            body.Name = "Circle";
            _Bodies.Add(body);
        }
        /// <summary>
        /// Builds the same open arc path as _CreateArcShape and adds it as a body named "Arc".
        /// </summary>
        private void _ImportArc(DxfDomCircle dxfCircle)
        {
            if (dxfCircle.Radius <= 0)
                return;
            var center = dxfCircle.CenterPoint;
            double radius = dxfCircle.Radius;
            double startRad = dxfCircle.StartAngle.ToRad();
            double endRad = dxfCircle.EndAngle.ToRad();
            var startPoint = new TELVIBEX.Occt.Pnt2d(center.X + Math.Cos(startRad) * radius, center.Y + Math.Sin(startRad) * radius);
            var endPoint = new TELVIBEX.Occt.Pnt2d(center.X + Math.Cos(endRad) * radius, center.Y + Math.Sin(endRad) * radius);
            double deltaAngle = endRad - startRad;
            if (deltaAngle < 0)
                deltaAngle += 2 * Math.PI;
            // As in _CreateArcShape, any positive sweep leaves isLargeArc true and only a zero
            // sweep leaves it false.
            bool isLargeArc = deltaAngle > 0 && deltaAngle <= Math.PI;
            if (deltaAngle > Math.PI)
                isLargeArc = !isLargeArc;
            var segment = new ArcSegment(center, radius, startRad, endRad, isLargeArc)
            {
                StartPoint = startPoint,
                EndPoint = endPoint
            };
            var path = new CurvePath { IsClosed = false };
            path.Segments.Add(segment);
            // _AddPathCurve returns without adding a body when the path has no segments.
            _AddPathCurve(path, "Arc");
        }
        /// <summary>
        /// Same geometry as _CreateEllipseShape, added as a body named "Ellipse".
        /// </summary>
        private void _ImportEllipse(DxfDomEllipse dxfEllipse)
        {
            var vec = dxfEllipse.MajorAxisPointOffset.ToVec();
            double majorRadius = vec.Magnitude();
            if (majorRadius <= 0)
                return;
            TELVIBEX.Occt.Pnt2d centerPoint = dxfEllipse.CenterPoint;
            var rimPoint1 = centerPoint.Translated(dxfEllipse.MajorAxisPointOffset.ToVec());
            vec = dxfEllipse.MajorAxisPointOffset.ToVec();
            vec = vec.Rotated(90.0.ToRad());
            var rimPoint2 = centerPoint.Translated(vec.Scaled(dxfEllipse.Ratio));
            var body = Body.CreateForImport(new Ellipse
            {
                CenterPoint = centerPoint,
                RimPoint1 = rimPoint1,
                RimPoint2 = rimPoint2,
                EqualRadius = Math.Abs(majorRadius - majorRadius * dxfEllipse.Ratio) < 1e-7
            });
            body.Name = "Ellipse";
            _Bodies.Add(body);
        }
        /// <summary>
        /// Same geometry as _CreateEllipticalArcShape, added as a body named "EllipticArc".
        /// </summary>
        private void _ImportEllipticalArc(DxfDomEllipse dxfEllipse)
        {
            double majorAxisRadius = dxfEllipse.MajorAxisPointOffset.ToVec().Magnitude();
            if (majorAxisRadius <= 0)
                return;
            var xAxis = new Dir2d(1.0, 0.0);
            double rotation = xAxis.Angle(dxfEllipse.MajorAxisPointOffset.ToVec().ToDir()).ToDeg();
            var body = Body.CreateForImport(new EllipticArc
            {
                Center = dxfEllipse.CenterPoint,
                RadiusX = majorAxisRadius,
                RadiusY = majorAxisRadius * dxfEllipse.Ratio,
                Rotation = rotation,
                StartAngle = dxfEllipse.StartParameter.ToDeg(),
                EndAngle = dxfEllipse.EndParameter.ToDeg()
            });
            body.Name = "EllipticArc";
            _Bodies.Add(body);
        }
        /// <summary>
        /// Same choice between PolyLine and bulge path as _CreateLwPolylineShape, with bodies named
        /// "PolyLine" or "PathCurve".
        /// </summary>
        private void _ImportLwPolyline(DxfDomLwPolyline dxfPolyline)
        {
            if (dxfPolyline.Points.Length < 2)
                return;
            bool hasBulge = dxfPolyline.Bulge != null && dxfPolyline.Bulge.Any(b => Math.Abs(b) > 1e-9);
            if (!hasBulge)
            {
                var polyline = Body.CreateForImport(new PolyLine
                {
                    Points = new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt2d>(dxfPolyline.Points)
                });
                polyline.Name = "PolyLine";
                _Bodies.Add(polyline);
                return;
            }
            // Vertex i-1 to vertex i uses bulge i-1; a bulge arc that fails falls back to a
            // straight segment.
            var path = new CurvePath { IsClosed = dxfPolyline.IsClosed };
            for (int i = 1; i < dxfPolyline.Points.Length; i++)
            {
                _ReportProgress("Building DXF polyline segments", i - 1, dxfPolyline.Points.Length - 1);
                var current = dxfPolyline.Points[i - 1];
                var next = dxfPolyline.Points[i];
                double bulge = dxfPolyline.Bulge?[i - 1] ?? 0.0;
                if (Math.Abs(bulge) > 1e-9)
                {
                    var arcSegment = _CreateArcSegmentFromBulge(current, next, bulge);
                    if (arcSegment != null)
                        path.Segments.Add(arcSegment);
                    else
                        path.Segments.Add(new TELVIBEX.Core.Shapes.Boolean2DTool.LineSegment(current, next));
                }
                else
                {
                    path.Segments.Add(new TELVIBEX.Core.Shapes.Boolean2DTool.LineSegment(current, next));
                }
            }
            _AddPathCurve(path, "PathCurve");
        }
        /// <summary>
        /// Copies the vertices into a PolyLine body; fewer than two points add nothing.
        /// </summary>
        private void _ImportPolyline(DxfDomPolyline dxfPolyline)
        {
            if (dxfPolyline.Points.Length < 2)
                return;
            var body = Body.CreateForImport(new PolyLine
            {
                Points = new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt2d>(dxfPolyline.Points)
            });
            body.Name = "PolyLine";
            _Bodies.Add(body);
        }
        /// <summary>
        /// Unlike _CreateSplineShape, this adds a body for each path returned.
        /// </summary>
        private void _ImportSpline(DxfDomSpline dxfSpline)
        {
            List<CurvePath> paths = _CreateSplinePaths(dxfSpline);
            if (paths == null || paths.Count == 0)
                return;
            foreach (var path in paths)
            {
                _AddPathCurve(path, "PathCurve");
            }
        }
        /// <summary>
        /// Adds a text body placed at the entity's insertion point, with a warning when no system
        /// font is found.
        /// </summary>
        private void _ImportText(DxfDomText dxfText)
        {
            if (dxfText.Text.IsNullOrEmpty())
                return;
            string defaultFontPath = _GetDefaultFontPath();
            // The body is still created without a font path; only the warning marks the missing
            // font.
            if (defaultFontPath.IsNullOrEmpty())
                Messages.Warning("DxfImporter: Cannot find a valid font file for text entity.");
            double height = dxfText.TextHeight > 1e-9 ? dxfText.TextHeight : 10.0;
            var text = new TELVIBEX.Core.Shapes.Text { TextContent = dxfText.Text, Height = height };
            if (!defaultFontPath.IsNullOrEmpty())
                text.FontPath = defaultFontPath;
            var body = Body.CreateForImport(text);
            body.Position = new TELVIBEX.Occt.Pnt(dxfText.Position.X, dxfText.Position.Y, 0.0);
            // This threshold is 1e-9, not the 1e-12 used in _Import and _ApplyEntityTransform.
            if (Math.Abs(dxfText.TextRotation) > 1e-9)
                body.Rotation = new Quaternion(Dir.DZ.ToVec(), dxfText.TextRotation);
            body.Name = "Text";
            _Bodies.Add(body);
        }

        /// <summary>
        /// Builds a single B-spline path, preferring control points with knots and falling back to
        /// interpolation through fit points. It returns null when neither set is present or the
        /// build fails, and rethrows only cancellation.
        /// </summary>
        private List<CurvePath> _CreateSplinePaths(DxfDomSpline dxfSpline)
        {
            try
            {
                TELVIBEX.Occt.Geom2d_BSplineCurve curve = null;
                // Control-point data needs both control points and knots; with either array empty
                // the fit-point branch is tried instead.
                if (dxfSpline.ControlPoints.Length != 0 && dxfSpline.Knots.Length != 0)
                {
                    curve = dxfSpline.MakeControlCurve(_CancellationToken);
                }
                else if (dxfSpline.FitPoints.Length != 0)
                {
                    int pointCount = dxfSpline.FitPoints.Length;
                    // OpenCascade arrays are 1-based here, so fit point i goes in slot i+1.
                    var fitPoints = new TELVIBEX.Occt.TColgp_HArray1OfPnt2d(1, pointCount);
                    for (int i = 0; i < pointCount; i++)
                    {
                        _CancellationToken.ThrowIfCancellationRequested();
                        fitPoints.SetValue(i + 1, dxfSpline.FitPoints[i]);
                    }
                    // The false argument asks for a non-periodic curve; _Precision is the
                    // interpolation tolerance.
                    var interpolation = new TELVIBEX.Occt.Geom2dAPI_Interpolate(fitPoints, false, _Precision);
                    // End tangents are loaded only when the entity has them, which fixes the curve
                    // direction at both ends.
                    if (dxfSpline.HasTangents)
                        interpolation.Load(dxfSpline.StartTangent, dxfSpline.EndTangent);
                    _CancellationToken.ThrowIfCancellationRequested();
                    interpolation.Perform();
                    _CancellationToken.ThrowIfCancellationRequested();
                    // Interpolation can fail, for example on fit points closer than the tolerance;
                    // then only a warning is given and no path is made.
                    if (!interpolation.IsDone())
                    {
                        Messages.Warning("DxfImporter: Cannot create spline through fit points.");
                        return null;
                    }
                    curve = interpolation.Curve();
                }
                if (curve == null)
                    return null;
                // The path is closed only when the spline's IsClosed flag is set.
                var path = new CurvePath { IsClosed = dxfSpline.Flags.Has(DxfDomSpline.SplineFlags.IsClosed) };
                path.Segments.Add(new TELVIBEX.Core.Shapes.Boolean2DTool.BSplineSegment(curve));
                return new List<CurvePath> { path };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Messages.Exception("DxfImporter: Failed to create spline paths.", ex);
                return null;
            }
        }

        /// <summary>
        /// Turns a DXF bulge into an arc through the two vertices. It finds the arc's middle point
        /// from the bulge, then the circle through start, middle and end. Example: (0,0) to (2,0)
        /// with bulge 1 gives centre (1,0), radius 1 and angles π to 0, a half circle.
        /// </summary>
        private ArcSegment _CreateArcSegmentFromBulge(TELVIBEX.Occt.Pnt2d startPoint, TELVIBEX.Occt.Pnt2d endPoint, double bulge)
        {
            var chord = new Vec2d(startPoint, endPoint);
            // Half the chord; its length is both the zero-chord test and the scale for the
            // sagitta.
            var midParam = chord.Multiplied(0.5);
            if (midParam.Magnitude() <= 1e-9)
                return null;
            var midPoint = startPoint.Translated(midParam);
            // The sagitta, the distance from chord midpoint to arc middle, is the bulge times half
            // the chord length. Example: half chord 1 and bulge 1 give sagitta 1.
            double sagitta = bulge * midParam.Magnitude();
            // (y, -x) turns the half chord 90° clockwise, so a positive bulge puts the arc middle
            // to the right of the start-to-end direction. Example: half chord (1,0) gives (0,-1).
            chord = new Vec2d(midParam.Y, -midParam.X);
            chord = chord.Normalized();
            // With the example numbers the arc middle is (1,0) + (0,-1)·1 = (1,-1).
            var arcMiddle = midPoint.Translated(chord.Multiplied(sagitta));
            double x1 = startPoint.X, y1 = startPoint.Y;
            double x2 = arcMiddle.X, y2 = arcMiddle.Y;
            double x3 = endPoint.X, y3 = endPoint.Y;
            // The circumcircle formula of three points; its denominator is twice the signed area
            // of the triangle. Example: (0,0), (1,-1), (2,0) give 2·(0 + 0 + 2) = 4.
            double denominator = 2.0 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
            // A near-zero area means the three points are collinear, so there is no circle and the
            // caller falls back to a straight segment.
            if (Math.Abs(denominator) < 1e-12)
                return null;
            double sqrSum1 = x1 * x1 + y1 * y1;
            double sqrSum2 = x2 * x2 + y2 * y2;
            double sqrSum3 = x3 * x3 + y3 * y3;
            // Example: squared norms 0, 2 and 4 give cx = (0 + 0 + 4)/4 = 1 and cy = (0 - 4 + 4)/4
            // = 0.
            double cx = (sqrSum1 * (y2 - y3) + sqrSum2 * (y3 - y1) + sqrSum3 * (y1 - y2)) / denominator;
            double cy = (sqrSum1 * (x3 - x2) + sqrSum2 * (x1 - x3) + sqrSum3 * (x2 - x1)) / denominator;
            double radius = Math.Sqrt((x1 - cx) * (x1 - cx) + (y1 - cy) * (y1 - cy));
            double startAngle = Math.Atan2(y1 - cy, x1 - cx);
            double endAngle = Math.Atan2(y3 - cy, x3 - cx);
            // The flag follows only the bulge sign: true for positive, false for negative.
            bool isLargeArc = bulge > 0;
            var segment = new ArcSegment(new TELVIBEX.Occt.Pnt2d(cx, cy), radius, startAngle, endAngle, isLargeArc)
            {
                StartPoint = startPoint,
                EndPoint = endPoint
            };
            return segment;
        }

        /// <summary>
        /// Serializes one path into a PathCurve body with the given name; a null or empty path adds
        /// nothing.
        /// </summary>
        private void _AddPathCurve(CurvePath path, string name)
        {
            if (path == null || path.Segments.Count == 0)
                return;
            var body = Body.CreateForImport(new PathCurve
            {
                BakedCurvePaths = TELVIBEX.Core.Shapes.Boolean2DTool.SerializePaths(new List<CurvePath> { path }, _CancellationToken)
            });
            body.Name = name;
            _Bodies.Add(body);
        }

        /// <summary>
        /// Returns the first font from a fixed list that exists in the system fonts folder, or
        /// string.Empty when the folder is not known or none of the files is there.
        /// </summary>
        private static string _GetDefaultFontPath()
        {
            string fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!fontsDir.IsNullOrEmpty())
            {
                // The order sets the preference; the first existing file wins.
                string[] fontNames = { "msyh.ttc", "msyh.ttf", "arial.ttf", "calibri.ttf", "tahoma.ttf" };
                foreach (string font in fontNames)
                {
                    string path = Path.Combine(fontsDir, font);
                    if (File.Exists(path))
                        return path;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// An immutable pairing of a 2D shape with the offset and rotation it gets in single-body
        /// mode, used either directly on the body or as a Group2D child entry.
        /// </summary>
        private readonly struct CollectedShape
        {
            public CollectedShape(Shape2D shape, double offsetX = 0.0, double offsetY = 0.0, double rotation = 0.0)
            {
                Shape = shape;
                OffsetX = offsetX;
                OffsetY = offsetY;
                Rotation = rotation;
            }

            public Shape2D Shape { get; }
            public double OffsetX { get; }
            public double OffsetY { get; }
            public double Rotation { get; }
        }
    }
}
