/*
 * Reads laser-marking project files with an .ezd extension and turns their entities into Body
 * objects. The public entry points convert the file on a background task with PureEzdEngine and
 * adapt the resulting Ezd2DxfGui document into this namespace's McfDocument. _Import then walks
 * the top-level entities, sending groups to _CreateGroupBody and leaves to _CreateNativeBody.
 * _CreateNativeBody picks a per-type builder and then copies pen and hatch settings onto the
 * engraving config. Pen tables and guide lines gathered from the same entities are applied to a
 * document only after at least one body was built, and a registry-backed font map is cached in a
 * static field after first use.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange.Ezd;
using Ezd2DxfGui;
using TELVIBEX.Occt;
using TELVIBEX.Common;
using TELVIBEX.Resources.Localization;
using Microsoft.Win32;
using Primitives = TELVIBEX.Core.Shapes.Primitives;

namespace TELVIBEX.Exchange.Ezd;

public static class McfImporter
{
    /// <summary>
    /// Upper bound, in seconds, that _ReadFile waits for the background conversion before it
    /// reports a timeout; 300 means five minutes.
    /// </summary>
    private const int CONVERT_TIMEOUT_SECONDS = 300;
    /// <summary>
    /// Largest embedded bitmap that _CreateBitmap accepts: 128 * 1024 * 1024 = 134,217,728 bytes. A
    /// larger payload yields no body.
    /// </summary>
    private const int MAX_EMBEDDED_BITMAP_BYTES = 128 * 1024 * 1024;
    /// <summary>
    /// Tolerance handed to _SimplifyDouglasPeucker. At zero, a vertex survives whenever its
    /// distance to the current chord is positive, so only points lying exactly on a chord can be
    /// dropped.
    /// </summary>
    private const double _SimplifyToleranceMm = 0d;
    /// <summary>
    /// Serves as the duplicate distance when merging guide coordinates and as the threshold above
    /// which a hatch rotate angle counts as non-zero. _BuildCompactPath compares squared distances
    /// against its square, 1e-18.
    /// </summary>
    private const double _DuplicatePointToleranceMm = 1e-09;

    /// <summary>
    /// These type ids are checked in _CreateNativeBodyCore before ShapeType, so an id here wins
    /// even if the shape type string names something else. The hatch group id also marks an entity
    /// as a hatch container in _IsHatchContainer.
    /// </summary>
    private const int EZD_TYPE_BITMAP = 9;
    private const int EZD_TYPE_HATCH_GROUP = 32;
    private const int EZD_TYPE_BITMAP_DATA = 64;
    private const int EZD_TYPE_DELAY_TIMER = 8192;
    private const int EZD_TYPE_INPUT_PORT = 12288;
    private const int EZD_TYPE_OUTPUT_PORT = 16384;

    /// <summary>
    /// Treats a path as remote when it starts with two slashes of either kind, or when its root
    /// drive reports DriveType.Network. Any exception while probing, such as an invalid root,
    /// yields false, and the caller then reads the file in place.
    /// </summary>
    static bool _IsNetworkPath(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return false;
            // 检查是否为UNC路径
            if (path.StartsWith("\\\\") || path.StartsWith("//")) return true;
            // 检查驱动器是否为网络驱动器
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root)) return false;
            var di = new DriveInfo(root);
            return di.DriveType == DriveType.Network;
        }
        catch { return false; }
    }

    /// <summary>
    /// 在后台线程转换 EZD，在 UI 线程构建 shapes，避免阻塞 UI。
    /// </summary>
    public static async Task<Model?> ImportDetachedAsync(
        string ezdPath,
        CancellationToken cancellationToken = default)
    {
        // Checked up front so that a missing file fails with FileNotFoundException instead of
        // failing later inside the conversion engine.
        if (!File.Exists(ezdPath))
            throw new FileNotFoundException("EZD 文件不存在。", ezdPath);

        // Conversion runs on the thread pool. The token is only handed to Task.Run and checked
        // again after the await, so a conversion that has already started runs to its end before
        // cancellation is observed.
        var doc = await Task.Run(() => _ConvertDirect(ezdPath), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // Bodies are built into a fresh Model rather than the current document, so the open
        // workspace is not touched.
        var target = new Model();
        // Passing targetDocument makes _Import write pen settings into this model and skip the
        // workspace guides. No bodyDefaults are given, so every body is created detached via
        // Body.CreateForImport.
        var imported = _Import(
            doc,
            out var bodies,
            ezdPath: ezdPath,
            targetDocument: target);
        // Zero bodies is treated as an unreadable file and raised as InvalidDataException rather
        // than returned as an empty model.
        if (imported <= 0 || bodies == null)
            throw new InvalidDataException("EZD 文件没有可读取的加工对象。");

        // The bodies become owned by the new model only after all of them were built.
        foreach (var body in bodies)
            target.AddOwnedTopology(body);

        // Clears the change tracking raised by adding bodies and applying pens, so the imported
        // model starts without pending unsaved edits.
        target.ResetUnsavedChanges();
        return target;
    }

    /// <summary>
    /// 读取 .ezd 文件，将 MCF 实体转换为项目内对象。
    /// </summary>
    /// <returns>导入的 body 数量</returns>
    public static int Import(string ezdPath, out IEnumerable<Body>? bodies, bool applyPenSettingsToCurrentDocument = false)
    {
        // Document and workspace are captured before the import runs, and these same references
        // receive pen names and metadata afterwards.
        var document = CoreContext.Current?.Document;
        var workspace = CoreContext.Current?.Workspace;
        // Delegates to ImportDetached, so this wrapper only adds the optional push of pen data
        // into the current document.
        var result = ImportDetached(new ModelImportRequest(ezdPath));
        bodies = result.Bodies;
        // Pen data is applied only on success, only when requested, and only when a current
        // document exists. The workspace may be null and is passed on as it is.
        if (result.Success && applyPenSettingsToCurrentDocument && document != null)
        {
            result.BodyDefaults?.ApplySuccessfulNames(document);
            result.Metadata.ApplyTo(document, workspace);
        }
        // Returns the body count on success and -1 on any failure, the same convention _ReadFile
        // uses.
        return result.Success ? result.Bodies.Count : -1;
    }

    public static ModelImportResult ImportDetached(ModelImportRequest request)
    {
        // Cancellation is checked before and after reading. _ReadFile rethrows
        // OperationCanceledException from its own checks, so a cancelled import surfaces as an
        // exception rather than as a failure result.
        ArgumentNullException.ThrowIfNull(request);
        request.CancellationToken.ThrowIfCancellationRequested();
        var count = _ReadFile(request, out var bodies, out var metadata);
        request.CancellationToken.ThrowIfCancellationRequested();
        // A non-positive count covers both errors (-1) and files with no buildable entities (0).
        if (count <= 0)
            return ModelImportResult.Failure("EZD_IMPORT_FAILED", "EZD import returned no readable objects.");
        // bodies is non-null whenever count is positive, because _Import assigns its list before
        // it returns a count. The request's BodyDefaults are passed through unchanged in the
        // result.
        return new ModelImportResult(
            bodies!,
            metadata: metadata,
            bodyDefaults: request.BodyDefaults);
    }

    /// <summary>
    /// Loads and converts the file, then builds bodies from it. Conversion runs on a pool thread
    /// while the calling thread pumps a nested dispatcher frame, so the WPF message loop keeps
    /// running until the worker signals completion. On a conversion error it shows a localized
    /// message and returns -1; otherwise it returns the body count from _Import. Metadata is filled
    /// only once a converted document exists.
    /// </summary>
    private static int _ReadFile(ModelImportRequest request,
        out IEnumerable<Body>? bodies,
        out ModelImportMetadata metadata)
    {
        var path = request.FileName;
        // The outputs are set first so that every early return leaves empty metadata and a null
        // body list.
        metadata = ModelImportMetadata.Empty;
        bodies = null;
        try
        {
            // These three locals are written by the worker task and read only after PushFrame
            // returns, which cannot happen before the worker's finally block has posted the exit
            // request.
            var convertError = default(Exception);
            var timedOut = false;
            McfDocument? document = null;

            if (!File.Exists(path)) return -1;

            // 网络路径上 WPF ImageSource 无法解码 → 复制到本地临时路径转换
            string convertPath = path;
            string? localTempPath = null;
            // A remote file is copied to a uniquely named temp file first. If the copy fails, any
            // partial temp file is removed and conversion falls back to the original path.
            if (_IsNetworkPath(path))
            {
                try
                {
                    localTempPath = Path.Combine(Path.GetTempPath(), $"ezdimport_{Guid.NewGuid():N}.ezd");
                    File.Copy(path, localTempPath, true);
                    convertPath = localTempPath;
                }
                catch (Exception)
                {
                    if (localTempPath != null)
                    {
                        try { File.Delete(localTempPath); }
                        catch { }
                        localTempPath = null;
                    }
                    convertPath = path; // 失败则回退直接读取
                }
            }

            var overallSw = Stopwatch.StartNew();

            try
            {
                // This is the dispatcher of the calling thread. The worker posts its completion
                // back to it, so the frame's Continue flag is cleared on the thread that is
                // pumping the frame.
                var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                var frame = new System.Windows.Threading.DispatcherFrame();

                // 后台线程执行转换
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The conversion is wrapped in its own task so that it can be raced
                        // against the timeout delay.
                        var convertTask = Task.Run(() => _ConvertDirect(convertPath));
                        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(CONVERT_TIMEOUT_SECONDS));

                        // When the delay wins, only the flag is set. The conversion task is not
                        // cancelled; it keeps running in the background and its result is never
                        // read.
                        if (await Task.WhenAny(convertTask, timeoutTask) == timeoutTask)
                        {
                            timedOut = true;
                            return;
                        }

                        var doc = await convertTask;
                        document = doc;
                    }
                    catch (Exception ex)
                    {
                        convertError = ex;
                    }
                    finally
                    {
                        // Runs on every path (success, timeout or exception), so the nested frame
                        // always exits and the calling thread resumes.
                        dispatcher.BeginInvoke(() => frame.Continue = false);
                    }
                });

                // 阻塞 UI 线程直到转换完成（但 WPF 消息泵仍然工作，不会冻结）
                System.Windows.Threading.Dispatcher.PushFrame(frame);

                // Timeout is checked before the conversion error. Both are thrown into the catch
                // below, which reports them through Messages.Error and returns -1, so callers only
                // ever see the count.
                if (timedOut)
                    throw new TimeoutException($"EZD 转换响应超时（>{CONVERT_TIMEOUT_SECONDS}秒），请检查文件是否异常。");
                if (convertError != null)
                    throw convertError;
            }
            catch (Exception ex)
            {
                Messages.Error(string.Format(Tr.T("Core_EzdImportFailed"), ex.Message));
                return -1;
            }
            finally
            {
                // 清理临时副本
                if (localTempPath != null)
                {
                    // The temporary copy is deleted whether conversion succeeded, failed or timed
                    // out, and a failed delete is ignored.
                    try { File.Delete(localTempPath); }
                    catch { }
                }
            }

            // A document without an entity list counts as a failed conversion and gets its own
            // localized message.
            if (document?.Entities == null)
            {
                Messages.Error(string.Format(Tr.T("Core_EzdImportFailed"), Tr.T("Core_EzdConvertNoData")));
                return -1;
            }

            overallSw.Stop();
            // A cancellation requested during conversion is honoured here, before any metadata or
            // body is built.
            request.CancellationToken.ThrowIfCancellationRequested();
            // Metadata reads only pen parameters and guide lists, which the payload release inside
            // _Import leaves untouched.
            metadata = CreateMetadata(document);
            // With no target document and no apply flag, _Import writes neither document pens nor
            // guides; the caller decides what to do through the returned metadata.
            return _Import(document, out bodies, overallSw.ElapsedMilliseconds, path, cancellationToken: request.CancellationToken, bodyDefaults: request.BodyDefaults);
        }
        catch (OperationCanceledException)
        {
            // Cancellation escapes to the caller, while every other exception becomes -1.
            throw;
        }
        catch (Exception) { return -1; }
    }

    /// <summary>
    /// Runs the engine on one path and throws InvalidOperationException carrying the engine's
    /// message on failure; _ReadFile turns that into a user-facing error. On success the engine
    /// output is assembled by McfWriter.BuildDocument and then adapted to this namespace's types.
    /// </summary>
    private static McfDocument _ConvertDirect(string ezdPath)
    {
        var engine = new PureEzdEngine();
        var result = engine.Convert(ezdPath);
        if (!result.Success)
            throw new InvalidOperationException(result.Message);
        return _AdaptDirectDocument(McfWriter.BuildDocument(
            result.Entities,
            result.TypedCurves,
            result.HorizontalGuides,
            result.VerticalGuides));
    }

    /// <summary>
    /// Maps the engine's document type into this namespace's McfDocument. A null source, or null
    /// parts of it, become empty strings and empty lists, so Entities is never null here.
    /// </summary>
    private static McfDocument _AdaptDirectDocument(Ezd2DxfGui.McfDocument? source)
    {
        return new McfDocument
        {
            Version = source?.Version ?? "",
            Generator = source?.Generator ?? "",
            HorizontalGuides = source?.HorizontalGuides ?? new List<double>(),
            VerticalGuides = source?.VerticalGuides ?? new List<double>(),
            Entities = source?.Entities?.Select(_AdaptDirectEntity).ToList() ?? new()
        };
    }

    /// <summary>
    /// Field-by-field mapping of one entity. Nested ChildEntities and Children are mapped
    /// recursively through this same method, and null entries in those lists stay null. Bezier
    /// segments and curves are rebuilt as this namespace's types, with their point data assigned
    /// directly.
    /// </summary>
    private static McfEntity? _AdaptDirectEntity(Ezd2DxfGui.McfEntity? source)
    {
        if (source == null) return null;
        return new McfEntity
        {
            Index = source.Index,
            Name = source.Name,
            Layer = source.Layer,
            ShapeType = source.ShapeType,
            EzdTypeId = source.EzdTypeId,
            GroupName = source.GroupName,
            PenIndex = source.PenIndex,
            MarkingParameters = _AdaptDirectMarking(source.MarkingParameters),
            HatchParameters = _AdaptDirectHatch(source.HatchParameters),
            MinX = source.MinX,
            MinY = source.MinY,
            MaxX = source.MaxX,
            MaxY = source.MaxY,
            CenterX = source.CenterX,
            CenterY = source.CenterY,
            Width = source.Width,
            Height = source.Height,
            Content = source.Content,
            FontName = source.FontName,
            FontHeight = source.FontHeight,
            FontWidth = source.FontWidth,
            BarcodeFormat = source.BarcodeFormat,
            BarcodeFormatRaw = source.BarcodeFormatRaw,
            CodeWidth = source.CodeWidth,
            CodeHeight = source.CodeHeight,
            VariableType = source.VariableType,
            SerialStart = source.SerialStart,
            SerialCurrent = source.SerialCurrent,
            SerialMax = source.SerialMax,
            SerialIncrement = source.SerialIncrement,
            MarksPerNumber = source.MarksPerNumber,
            CurrentMarks = source.CurrentMarks,
            SerialBase = source.SerialBase,
            RadiusX = source.RadiusX,
            RadiusY = source.RadiusY,
            EqualRadius = source.EqualRadius,
            StartAngleDeg = source.StartAngleDeg,
            EndAngleDeg = source.EndAngleDeg,
            CornerRadius0 = source.CornerRadius0,
            CornerRadius1 = source.CornerRadius1,
            CornerRadius2 = source.CornerRadius2,
            CornerRadius3 = source.CornerRadius3,
            UnifiedCornerRadius = source.UnifiedCornerRadius,
            IsClosed = source.IsClosed,
            Sides = source.Sides,
            PolygonFramePoints = source.PolygonFramePoints,
            PolygonRotationAngle = source.PolygonRotationAngle,
            PolygonOuterRadiusRatio = source.PolygonOuterRadiusRatio,
            PolygonInnerRotationOffset = source.PolygonInnerRotationOffset,
            PolygonInnerRadiusRatio = source.PolygonInnerRadiusRatio,
            BitmapFileName = source.BitmapFileName,
            BitmapData = source.BitmapData,
            BitmapOriginX = source.BitmapOriginX,
            BitmapOriginY = source.BitmapOriginY,
            BitmapRotationAngle = source.BitmapRotationAngle,
            BitmapPhysicalWidth = source.BitmapPhysicalWidth,
            BitmapPhysicalHeight = source.BitmapPhysicalHeight,
            BitmapDynamicReadFile = source.BitmapDynamicReadFile,
            BitmapFixedDpi = source.BitmapFixedDpi,
            BitmapScaleXPercent = source.BitmapScaleXPercent,
            BitmapScaleYPercent = source.BitmapScaleYPercent,
            BitmapDpi = source.BitmapDpi,
            BitmapProcessingFlags = source.BitmapProcessingFlags,
            BitmapDotDuration = source.BitmapDotDuration,
            BitmapBiDirectionalScan = source.BitmapBiDirectionalScan,
            BitmapDotMode = source.BitmapDotMode,
            BitmapAdjustPower = source.BitmapAdjustPower,
            BitmapGrayscalePowerMap = source.BitmapGrayscalePowerMap,
            BezierSegments = source.BezierSegments?.Select(segment => new McfBezierSegment
            {
                StartPoint = segment.StartPoint,
                EndPoint = segment.EndPoint,
                PointCount = segment.PointCount,
                Points = segment.Points
            }).ToList(),
            Curves = source.Curves?.Select(curve => new McfCurve
            {
                IsClosed = curve.IsClosed,
                Points = curve.Points
            }).ToList(),
            ChildEntities = source.ChildEntities?.Select(_AdaptDirectEntity).ToList(),
            Children = source.Children?.Select(_AdaptDirectEntity).ToList(),
            CurveCount = source.CurveCount,
            TotalPoints = source.TotalPoints,
            StartPoint = source.StartPoint,
            NodeCount = source.NodeCount,
            Nodes = source.Nodes
        };
    }

    /// <summary>
    /// Carries pen settings over with no unit change; the division of frequency and delays happens
    /// later in CreatePenSettings and _ApplyMarkingParameters.
    /// </summary>
    private static McfMarkingParameters? _AdaptDirectMarking(Ezd2DxfGui.McfMarkingParameters? source)
    {
        if (source == null) return null;
        return new McfMarkingParameters
        {
            PenIndex = source.PenIndex,
            PenName = source.PenName,
            ColorArgb = source.ColorArgb,
            IsEnabled = source.IsEnabled,
            Passes = source.Passes,
            SpeedMmPerSecond = source.SpeedMmPerSecond,
            PowerPercent = source.PowerPercent,
            FrequencyHz = source.FrequencyHz,
            QPulseWidth = source.QPulseWidth,
            StartDelayMicroseconds = source.StartDelayMicroseconds,
            LaserOffDelayMicroseconds = source.LaserOffDelayMicroseconds,
            EndDelayMicroseconds = source.EndDelayMicroseconds,
            PolygonDelayMicroseconds = source.PolygonDelayMicroseconds,
            JumpSpeedMmPerSecond = source.JumpSpeedMmPerSecond,
            JumpPositionDelayMicroseconds = source.JumpPositionDelayMicroseconds,
            JumpDistanceDelayMicroseconds = source.JumpDistanceDelayMicroseconds
        };
    }

    /// <summary>
    /// Maps the hatch settings and every slot, adapting each slot's own pen parameters as well. A
    /// null slot list becomes an empty list.
    /// </summary>
    private static McfHatchParameters? _AdaptDirectHatch(Ezd2DxfGui.McfHatchParameters? source)
    {
        if (source == null) return null;
        return new McfHatchParameters
        {
            ContourEnabled = source.ContourEnabled,
            ContourFirst = source.ContourFirst,
            Slots = source.Slots?.Select(slot => new McfHatchSlotParameters
            {
                Enabled = slot.Enabled,
                PenIndex = slot.PenIndex,
                MarkingParameters = _AdaptDirectMarking(slot.MarkingParameters),
                Attribute = slot.Attribute,
                EdgeDistance = slot.EdgeDistance,
                LineDistance = slot.LineDistance,
                StartOffset = slot.StartOffset,
                EndOffset = slot.EndOffset,
                AngleDegrees = slot.AngleDegrees,
                RotateAngleDegrees = slot.RotateAngleDegrees,
                LineReduction = slot.LineReduction,
                LoopDistance = slot.LoopDistance,
                CalculationAccuracy = slot.CalculationAccuracy,
                LoopCount = slot.LoopCount
            }).ToList() ?? new()
        };
    }

    /// <summary>
    /// Builds bodies for the top-level entities only; nested entities are reached through the group
    /// builders. Each entity's geometry and bitmap payload is dropped right after its body is
    /// built. When a target document is given or the apply flag is set, and at least one body
    /// exists, pens are written to that document. Guides are merged into the workspace only when no
    /// target document was given.
    /// </summary>
    private static int _Import(McfDocument doc,
        out IEnumerable<Body>? bodies,
        long convertMs = -1,
        string? ezdPath = null,
        bool applyPenSettingsToCurrentDocument = false,
        Model? targetDocument = null,
        CancellationToken cancellationToken = default,
        ModelImportBodyDefaults? bodyDefaults = null)
    {
        var importedBodies = new List<Body>();
        var totalSw = Stopwatch.StartNew();

        // A null document or entity list yields zero bodies and an empty list, which callers treat
        // as failure.
        if (doc?.Entities == null) { bodies = importedBodies; return 0; }

        int totalEntities = 0;
        var typeCounts = new Dictionary<string, int>();
        void Count(McfEntity e)
        {
            totalEntities++;
            if (!string.IsNullOrEmpty(e.ShapeType))
                typeCounts[e.ShapeType] = typeCounts.GetValueOrDefault(e.ShapeType) + 1;
            foreach (var ch in _GetChildren(e)) Count(ch);
        }
        foreach (var e in doc.Entities) Count(e);

        var buildSw = Stopwatch.StartNew();
        foreach (var ent in doc.Entities)
        {
            // Cancellation is checked once per top-level entity, so a large group is finished
            // before the next check.
            cancellationToken.ThrowIfCancellationRequested();
            if (_HasChildren(ent))
            {
                // Bodies are attached to the current document only when defaults were supplied.
                // Otherwise they are created detached, for a model the caller owns.
                var groupBody = _CreateGroupBody(ent, attachToDocument: bodyDefaults != null, bodyDefaults);
                if (groupBody != null) importedBodies.Add(groupBody);
            }
            else
            {
                var body = _CreateNativeBody(ent, attachToDocument: bodyDefaults != null, bodyDefaults);
                if (body != null) importedBodies.Add(body);
            }
            // Frees the heavy arrays on this entity and its descendants once its body exists.
            // Marking and hatch parameters are kept, so the pen pass below still sees them.
            _ReleaseCurvePayload(ent);
        }
        buildSw.Stop();

        if (applyPenSettingsToCurrentDocument || targetDocument != null)
        {
            // No pen settings or guides are applied when the file produced no bodies.
            if (importedBodies.Count > 0)
            {
                _ApplyDocumentPenSettings(doc.Entities, targetDocument);
                if (targetDocument == null)
                    _ApplyDocumentGuides(doc.HorizontalGuides, doc.VerticalGuides);
            }
        }

        bodies = importedBodies;

        return importedBodies.Count;
    }

    /// <summary>
    /// Walks the children first, then nulls the curve, node, Bezier, frame-point and bitmap fields.
    /// Names, bounds, child lists, pen parameters and hatch parameters are left as they were.
    /// </summary>
    private static void _ReleaseCurvePayload(McfEntity entity)
    {
        if (entity == null) return;
        foreach (var child in _GetChildren(entity))
            _ReleaseCurvePayload(child);

        entity.Curves = null;
        entity.Nodes = null;
        entity.BezierSegments = null;
        entity.PolygonFramePoints = null;
        entity.BitmapData = null;
        entity.BitmapGrayscalePowerMap = null;
    }

    /// <summary>
    /// Merges the file's guide lines into the current workspace while keeping the user's existing
    /// guides; with no workspace, nothing happens. Each axis is assigned only if the merged array
    /// differs, so a file that adds nothing new causes no property write.
    /// </summary>
    internal static void _ApplyDocumentGuides(
        IEnumerable<double>? horizontalGuides,
        IEnumerable<double>? verticalGuides)
    {
        var workspace = CoreContext.Current?.Workspace;
        if (workspace == null) return;

        // EZD 导入属于追加式设备工程导入，不能用文件内网格覆盖用户已有辅助线。
        var mergedHorizontal = _MergeGuides(workspace.HorizontalGuides, horizontalGuides);
        var mergedVertical = _MergeGuides(workspace.VerticalGuides, verticalGuides);
        if (!workspace.HorizontalGuides.SequenceEqual(mergedHorizontal))
            workspace.HorizontalGuides = mergedHorizontal;
        if (!workspace.VerticalGuides.SequenceEqual(mergedVertical))
            workspace.VerticalGuides = mergedVertical;
    }

    /// <summary>
    /// Keeps the existing finite guides in their order, then appends each finite incoming value
    /// that is not within 1e-9 of any value kept so far, including values added earlier in this
    /// loop. Example: existing [10] and incoming [10, 20, NaN, 20] give [10, 20]. Each check scans
    /// the whole result, so the cost grows with the product of the two list sizes.
    /// </summary>
    private static double[] _MergeGuides(IEnumerable<double>? existing, IEnumerable<double>? incoming)
    {
        var result = (existing ?? Enumerable.Empty<double>())
            .Where(double.IsFinite)
            .ToList();
        foreach (var coordinate in incoming ?? Enumerable.Empty<double>())
        {
            if (!double.IsFinite(coordinate)) continue;
            if (result.Any(value => Math.Abs(value - coordinate) <= _DuplicatePointToleranceMm)) continue;
            result.Add(coordinate);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Bundles the pen table, the lowest pen index as the current pen, and the raw guide lists, for
    /// a caller to apply later.
    /// </summary>
    internal static ModelImportMetadata CreateMetadata(McfDocument document)
    {
        return new ModelImportMetadata(
            CreatePenSettings(document.Entities),
            CurrentPen(document.Entities),
            document.HorizontalGuides,
            document.VerticalGuides);
    }

    /// <summary>
    /// Picks the smallest pen index present, or null when no entity carries usable pen parameters.
    /// Example: pens 3, 0 and 7 give 0.
    /// </summary>
    private static int? CurrentPen(IEnumerable<McfEntity> entities)
    {
        var pens = CreatePenSettings(entities).ToArray();
        return pens.Length == 0 ? null : pens.Min(pen => pen.Index);
    }

    /// <summary>
    /// Collects one parameter set per pen index from entities, their hatch slots and all
    /// descendants, depth first. TryAdd keeps the first set seen for an index, so a later entity
    /// using the same pen cannot replace it. Indexes outside 0 to 255 are ignored.
    /// </summary>
    private static IEnumerable<ModelImportPenSettings> CreatePenSettings(
        IEnumerable<McfEntity> entities)
    {
        var parametersByPen = new Dictionary<int, McfMarkingParameters>();

        void Collect(McfEntity entity)
        {
            var parameters = entity.MarkingParameters;
            // The entity's own PenIndex takes precedence over the one inside its parameters. -1
            // stands for no pen and fails the range test.
            var penIndex = entity.PenIndex ?? parameters?.PenIndex ?? -1;
            if (parameters != null && penIndex is >= 0 and < 256)
                parametersByPen.TryAdd(penIndex, parameters);

            foreach (var hatchSlot in entity.HatchParameters?.Slots ?? Enumerable.Empty<McfHatchSlotParameters>())
            {
                if (hatchSlot.MarkingParameters == null) continue;
                if (hatchSlot.PenIndex is >= 0 and < 256)
                    parametersByPen.TryAdd(hatchSlot.PenIndex, hatchSlot.MarkingParameters);
            }

            foreach (var child in _GetChildren(entity)) Collect(child);
        }

        foreach (var entity in entities) Collect(entity);

        // Passes are clamped to at least 1, and FrequencyHz is divided by 1000, so 20000 becomes
        // 20. The delay values are copied as stored.
        return parametersByPen.Select(pair => new ModelImportPenSettings
        {
            Index = pair.Key,
            Name = pair.Value.PenName,
            ColorArgb = pair.Value.ColorArgb,
            IsEnabled = pair.Value.IsEnabled,
            UseDefault = false,
            Passes = Math.Max(1, pair.Value.Passes),
            Speed = pair.Value.SpeedMmPerSecond,
            Power = pair.Value.PowerPercent,
            Frequency = pair.Value.FrequencyHz / 1000.0,
            PulseWidth = pair.Value.QPulseWidth,
            StartDelay = pair.Value.StartDelayMicroseconds,
            EndDelay = pair.Value.LaserOffDelayMicroseconds,
            HatchDelay = pair.Value.EndDelayMicroseconds,
            PolyDelay = pair.Value.PolygonDelayMicroseconds,
            JumpSpeed = pair.Value.JumpSpeedMmPerSecond,
            JumpDelay = pair.Value.JumpPositionDelayMicroseconds,
            JumpDistanceDelay = pair.Value.JumpDistanceDelayMicroseconds
        }).ToArray();
    }

    /// <summary>
    /// Writes the pen table into the target model, or into the current document when no target is
    /// given. Guides and workspace are passed as null, so only pen data changes.
    /// </summary>
    internal static void _ApplyDocumentPenSettings(
        IEnumerable<McfEntity> entities,
        Model? targetDocument = null)
    {
        var document = targetDocument ?? CoreContext.Current?.Document;
        if (document == null) return;

        var pens = CreatePenSettings(entities).ToArray();
        var metadata = new ModelImportMetadata(
            pens,
            pens.Length == 0 ? null : pens.Min(pen => pen.Index),
            null,
            null);
        metadata.ApplyTo(document, null);
    }

    [Conditional("DEBUG")]
    static void _LogProfile(string ezdPath, int jsonChars,
        long convertMs, long parseMs, long bodyBuildMs,
        int totalEntities, int bodies, Dictionary<string, int> typeCounts)
    {
    }

    // 根据实体类型创建对应的XD2D对象，但不加入文档（document=null）
    // attachToDocument: true=加载时挂到当前文档（右侧面板可见）
    internal static Body? _CreateGroupBody(McfEntity groupEnt, bool attachToDocument = true, ModelImportBodyDefaults? bodyDefaults = null)
    {
        // A hatch container that wraps exactly one engravable child is imported as that child,
        // with the container's pen and hatch settings and no extra group level.
        if (_TryCreateSingleSourceHatch(groupEnt, attachToDocument, out var singleSourceHatch, bodyDefaults))
            return singleSourceHatch;

        // A hatch container without children is built as a plain native body.
        if (_IsHatchContainer(groupEnt) && !_HasChildren(groupEnt))
            return _CreateNativeBody(groupEnt, attachToDocument, bodyDefaults);

        // Children are built detached and without defaults, because they end up inside the group
        // rather than in the document. Only bodies whose shape is a Shape2D are kept, so a failed
        // child or a non-2D one is silently dropped.
        var childBodies = new List<Body>();
        foreach (var child in _GetChildren(groupEnt))
        {
            var childBody = _HasChildren(child)
                ? _CreateGroupBody(child, attachToDocument: false)
                : _CreateNativeBody(child, attachToDocument: false);
            if (childBody is { Shape: Shape2D })
                childBodies.Add(childBody);
        }

        // Hatch 容器会由 _CreateNativeBody 创建对应的图形体。这里不能再把
        // hatchEnt.Curves 当作几何源，否则会形成一个带填充配置的“轮廓副本”。
        if (!_IsHatchContainer(groupEnt) &&
            groupEnt.Curves is { Count: > 0 })
        {
            // Curves stored directly on a group that is not a hatch container become one more
            // child, added after its real children.
            var ownBody = _CreateNativeBody(groupEnt, attachToDocument: false);
            if (ownBody is { Shape: Shape2D })
                childBodies.Add(ownBody);
        }

        // A group whose children all failed produces no body at all, and the caller skips it.
        if (childBodies.Count == 0)
            return null;

        // Group2D.Create receives the children and a detached root body. The root's position after
        // that call becomes the position of the returned body.
        var groupRoot = Body.CreateForImport(new Group2D());
        var group = Group2D.Create(childBodies, groupRoot);
        var body = _CreateBody(group, attachToDocument, bodyDefaults);
        body.Position = groupRoot.Position;
        body.Name = _GetName(groupEnt, "Group");
        // Group-level pen and hatch settings are applied to the group shape itself.
        // UpdateChildBodies is called last, with the finished body.
        _ApplyMarkingParameters(body, groupEnt);
        _ApplyHatchParameters(body, groupEnt);
        group.UpdateChildBodies(body);
        return body;
    }

    private static void _CollectLeaves(McfEntity ent, List<Group2D.ChildEntry> outChildren, bool preserveHatchContainer = true)
    {
        if (preserveHatchContainer && (ent.HatchParameters != null || ent.EzdTypeId == EZD_TYPE_HATCH_GROUP || ent.ShapeType == "HatchGroup"))
        {
            var hatchBody = _CreateGroupBody(ent, false);
            if (hatchBody?.Shape is Shape2D hatchShape)
            {
                outChildren.Add(new Group2D.ChildEntry
                {
                    Shape = hatchShape,
                    Name = hatchBody.Name,
                    PenNumber = hatchBody.PenNumber,
                    OffsetX = hatchBody.Position.X,
                    OffsetY = hatchBody.Position.Y,
                    Rotation = Group2D.ExtractZRotation(hatchBody.Rotation)
                });
            }
            return;
        }

        var childEntities = _GetChildren(ent);
        bool hasChildren = childEntities.Count > 0;
        bool hasOwnCurves = ent.Curves is { Count: > 0 };

        if (hasChildren)
        {
            foreach (var ch in childEntities) _CollectLeaves(ch, outChildren);
        }

        if (hasChildren && !hasOwnCurves) return;

        var body = _CreateNativeBody(ent, false);
        if (body?.Shape is not Shape2D s) return;

        outChildren.Add(new Group2D.ChildEntry
        {
            Shape = s,
            Name = body.Name,
            PenNumber = body.PenNumber,
            OffsetX = body.Position.X,
            OffsetY = body.Position.Y,
            Rotation = Group2D.ExtractZRotation(body.Rotation)
        });
    }

    /// <summary>
    /// Builds the shape, then applies pen and hatch settings. Both helpers accept a null body, so a
    /// failed build simply returns null.
    /// </summary>
    private static Body? _CreateNativeBody(McfEntity ent, bool attachToDocument = true, ModelImportBodyDefaults? bodyDefaults = null)
    {
        var body = _CreateNativeBodyCore(ent, attachToDocument, bodyDefaults);
        _ApplyMarkingParameters(body, ent);
        _ApplyHatchParameters(body, ent);
        return body;
    }

    /// <summary>
    /// Numeric type ids for timers, ports and bitmaps are checked first, and everything else is
    /// chosen by ShapeType. An unknown type becomes a generic curve body only if it carries curves.
    /// Any exception thrown by a builder makes this entity yield null instead of aborting the whole
    /// import.
    /// </summary>
    private static Body? _CreateNativeBodyCore(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        try
        {
            switch (ent.EzdTypeId)
            {
                case EZD_TYPE_DELAY_TIMER:
                    return _CreateDelayTimer(ent, attachToDocument, bodyDefaults);
                case EZD_TYPE_INPUT_PORT:
                    return _CreateInputPort(ent, attachToDocument, bodyDefaults);
                case EZD_TYPE_OUTPUT_PORT:
                    return _CreateOutputPort(ent, attachToDocument, bodyDefaults);
                case EZD_TYPE_BITMAP:
                case EZD_TYPE_BITMAP_DATA:
                    return _CreateBitmap(ent, attachToDocument, bodyDefaults);
            }

            // TextCurves entities are imported as curve paths that only borrow the Text name
            // prefix; they do not become editable text.
            return ent.ShapeType switch
            {
                "BezierCurve" => _CreateBezierCurve(ent, attachToDocument, bodyDefaults),
                "Ellipse" => _CreateEllipse(ent, attachToDocument, bodyDefaults),
                "EllipticArc" => _CreateEllipticArc(ent, attachToDocument, bodyDefaults),
                "Rectangle" => _CreateRectangle(ent, attachToDocument, bodyDefaults),
                "Text" => _CreateText(ent, attachToDocument, bodyDefaults),
                "TextCurves" => _CreateCurvesBody(ent, "Text", attachToDocument, bodyDefaults),
                "BarCode" => _CreateBarCode(ent, attachToDocument, bodyDefaults),
                "QrCode" => _CreateQrCode(ent, attachToDocument, bodyDefaults),
                "PolyLine" => _CreatePolyLine(ent, attachToDocument, bodyDefaults),
                "Polygon" => _CreatePolygon(ent, attachToDocument, bodyDefaults),
                "Bitmap" => _CreateBitmap(ent, attachToDocument, bodyDefaults),
                "Sketch" => _CreateCurvesBody(ent, "Sketch", attachToDocument, bodyDefaults),
                "Combine" => _CreateCurvesBody(ent, "Combine", attachToDocument, bodyDefaults),
                "Group" => _CreateCurvesBody(ent, "Group", attachToDocument, bodyDefaults),
                _ => ent.Curves?.Count > 0 ? _CreateCurvesBody(ent, "Curve", attachToDocument, bodyDefaults) : null
            };
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Sets the pen number from the entity, falling back to its parameters, and leaves the pen
    /// number untouched when neither is present. Engraving values are copied only for shapes that
    /// expose a non-null engraving config. Most delays are divided by 1000, so 300 becomes 0.3,
    /// while JumpDistanceDelay is copied as stored.
    /// </summary>
    private static void _ApplyMarkingParameters(Body? body, McfEntity ent)
    {
        if (body == null) return;

        var parameters = ent.MarkingParameters;
        var penIndex = ent.PenIndex ?? parameters?.PenIndex ?? -1;
        if (penIndex >= 0)
            body.PenNumber = penIndex;

        if (parameters == null || body.Shape is not IEngravable engravable || engravable.Engraving == null)
            return;

        var config = engravable.Engraving;
        config.Passes = Math.Max(1, parameters.Passes);
        config.Speed = parameters.SpeedMmPerSecond;
        config.Power = parameters.PowerPercent;
        config.Frequency = parameters.FrequencyHz / 1000.0;
        config.PulseWidth = parameters.QPulseWidth;
        config.StartDelay = parameters.StartDelayMicroseconds / 1000.0;
        config.EndDelay = parameters.LaserOffDelayMicroseconds / 1000.0;
        config.HatchDelay = parameters.EndDelayMicroseconds / 1000.0;
        config.PolyDelay = parameters.PolygonDelayMicroseconds / 1000.0;
        config.JumpSpeed = parameters.JumpSpeedMmPerSecond;
        config.JumpDelay = parameters.JumpPositionDelayMicroseconds / 1000.0;
        config.JumpDistanceDelay = parameters.JumpDistanceDelayMicroseconds;
        // Alpha is dropped; red, green and blue come from bits 16-23, 8-15 and 0-7. Example:
        // 0xFF3366CC gives 0.2, 0.4 and 0.8.
        config.OutlineColor = new TELVIBEX.Common.Color(
            (parameters.ColorArgb >> 16 & 0xff) / 255f,
            (parameters.ColorArgb >> 8 & 0xff) / 255f,
            (parameters.ColorArgb & 0xff) / 255f);
    }

    /// <summary>
    /// Maps up to three hatch slots onto the engraving config. Slots beyond the third are ignored,
    /// and a missing slot switches its layer off. Contour settings come from the container, with
    /// FillBeforeOutline set to the inverse of ContourFirst.
    /// </summary>
    private static void _ApplyHatchParameters(Body? body, McfEntity? ent)
    {
        var hatch = ent?.HatchParameters;
        if (body?.Shape is not IEngravable engravable || engravable.Engraving == null || hatch == null)
            return;

        var config = engravable.Engraving;
        var slots = hatch.Slots ?? new List<McfHatchSlotParameters>();
        var slot1 = slots.Count > 0 ? slots[0] : null;
        var slot2 = slots.Count > 1 ? slots[1] : null;
        var slot3 = slots.Count > 2 ? slots[2] : null;

        config.IsOutlineEnabled = hatch.ContourEnabled;
        config.FillBeforeOutline = !hatch.ContourFirst;
        _ApplyHatchSlot(config, slot1, 0);
        _ApplyHatchSlot(config, slot2, 1);
        _ApplyHatchSlot(config, slot3, 2);
        // Source curves are used as hatch lines only when there is no contour and only the first
        // layer fills. Every displayed polyline must also be open, so any closed outline makes
        // this false.
        config.UseSourceCurvesAsHatch =
            !hatch.ContourEnabled &&
            config.IsFillEnabled &&
            !config.Slot2Enabled &&
            !config.Slot3Enabled &&
            body.Shape is IDisplay2DProvider displaySource &&
            _HasOnlyOpenDisplayCurves(displaySource.GetDisplayPolylines());

        // Hatch 容器没有自身图元颜色时，以第一个启用层的笔号作为渲染和填充回退依据。
        var enabledSlot = slots.FirstOrDefault(slot => slot.Enabled && slot.PenIndex >= 0);
        // ent cannot be null here, because a null entity leaves hatch null and the method returns
        // above.
        if (ent!.PenIndex is null or < 0 && enabledSlot != null)
            body.PenNumber = enabledSlot.PenIndex;
    }

    /// <summary>
    /// Returns true when at least one polyline has two or more points and no polyline with three or
    /// more points ends within 0.001 of its start. Empty input, or input with only degenerate
    /// polylines, gives false. A two-point polyline is never treated as closed, even if its ends
    /// coincide.
    /// </summary>
    private static bool _HasOnlyOpenDisplayCurves(IReadOnlyList<Pnt2d[]> polylines)
    {
        if (polylines == null || polylines.Count == 0) return false;
        var hasCurve = false;
        foreach (var polyline in polylines)
        {
            if (polyline is not { Length: >= 2 }) continue;
            hasCurve = true;
            if (polyline.Length >= 3 &&
                polyline[0].Distance(polyline[^1]) <= 0.001)
            {
                return false;
            }
        }
        return hasCurve;
    }

    /// <summary>
    /// Writes one slot into the first, second or third layer of the config. A missing first slot
    /// disables fill and sets the style to None. A missing second or third slot only clears that
    /// layer's enabled flag and keeps its other values.
    /// </summary>
    private static void _ApplyHatchSlot(EngravingConfig config, McfHatchSlotParameters? slot, int slotIndex)
    {
        if (slot == null)
        {
            if (slotIndex == 0)
            {
                config.IsFillEnabled = false;
                config.Style = HatchStyle.None;
            }
            else if (slotIndex == 1)
            {
                config.Slot2Enabled = false;
            }
            else
            {
                config.Slot3Enabled = false;
            }
            return;
        }

        // The attribute bits drive the style, the edge-once flag (0x02) and even distribution
        // (0x80). Cross fill is always written as false.
        var style = _MapHatchStyle(slot.Attribute);
        // Auto-rotation is on whenever the per-pass rotate angle differs from zero by more than
        // 1e-9.
        var autoRotate = Math.Abs(slot.RotateAngleDegrees) > _DuplicatePointToleranceMm;
        var fillEdgeOnce = (slot.Attribute & 0x02) != 0;
        var crossFill = false;
        var distributeEvenly = (slot.Attribute & 0x80) != 0;
        if (slotIndex == 0)
        {
            config.IsFillEnabled = slot.Enabled;
            // Layer one's style is forced to None when its slot is disabled. Layers two and three
            // keep the mapped style either way.
            config.Style = slot.Enabled ? style : HatchStyle.None;
            // A spacing at or below 0.001, or a non-finite one, keeps the config's current value.
            config.HatchSpacing = _PositiveOrDefault(slot.LineDistance, config.HatchSpacing);
            config.HatchOffset = slot.StartOffset;
            config.HatchEndOffset = slot.EndOffset;
            config.StartAngle = _NormalizeAngle(slot.AngleDegrees);
            config.IncrementAngle = _NormalizeAngle(slot.RotateAngleDegrees);
            config.AutoRotateHatchAngle = autoRotate;
            config.LineShorten = slot.LineReduction;
            config.OutlineMargin = slot.EdgeDistance;
            config.LoopSpacing = _PositiveOrDefault(slot.LoopDistance, config.LoopSpacing);
            // Negative loop counts are clamped to zero.
            config.LoopCount = Math.Max(0, slot.LoopCount);
            config.FillEdgeOnce = fillEdgeOnce;
            config.CrossFill = crossFill;
            config.DistributeEvenly = distributeEvenly;
            config.HatchCalculationAccuracy = slot.CalculationAccuracy;
            config.HatchSourceAttribute = slot.Attribute;
            config.HatchPenNumber = slot.PenIndex;
            config.HatchColor = _HatchColor(slot.MarkingParameters, config.HatchColor);
        }
        else if (slotIndex == 1)
        {
            config.Slot2Enabled = slot.Enabled;
            config.Slot2Style = style;
            config.Slot2StartAngle = _NormalizeAngle(slot.AngleDegrees);
            config.Slot2HatchSpacing = _PositiveOrDefault(slot.LineDistance, config.Slot2HatchSpacing);
            config.Slot2OutlineMargin = slot.EdgeDistance;
            config.Slot2HatchOffset = slot.StartOffset;
            config.Slot2HatchEndOffset = slot.EndOffset;
            config.Slot2IncrementAngle = _NormalizeAngle(slot.RotateAngleDegrees);
            config.Slot2AutoRotateHatchAngle = autoRotate;
            config.Slot2LineShorten = slot.LineReduction;
            config.Slot2LoopSpacing = _PositiveOrDefault(slot.LoopDistance, config.Slot2LoopSpacing);
            config.Slot2LoopCount = Math.Max(0, slot.LoopCount);
            config.Slot2FillEdgeOnce = fillEdgeOnce;
            config.Slot2CrossFill = crossFill;
            config.Slot2DistributeEvenly = distributeEvenly;
            config.Slot2CalculationAccuracy = slot.CalculationAccuracy;
            config.Slot2SourceAttribute = slot.Attribute;
            config.Slot2PenNumber = slot.PenIndex;
            config.Slot2HatchColor = _HatchColor(slot.MarkingParameters, config.Slot2HatchColor);
        }
        else
        {
            config.Slot3Enabled = slot.Enabled;
            config.Slot3Style = style;
            config.Slot3StartAngle = _NormalizeAngle(slot.AngleDegrees);
            config.Slot3HatchSpacing = _PositiveOrDefault(slot.LineDistance, config.Slot3HatchSpacing);
            config.Slot3OutlineMargin = slot.EdgeDistance;
            config.Slot3HatchOffset = slot.StartOffset;
            config.Slot3HatchEndOffset = slot.EndOffset;
            config.Slot3IncrementAngle = _NormalizeAngle(slot.RotateAngleDegrees);
            config.Slot3AutoRotateHatchAngle = autoRotate;
            config.Slot3LineShorten = slot.LineReduction;
            config.Slot3LoopSpacing = _PositiveOrDefault(slot.LoopDistance, config.Slot3LoopSpacing);
            config.Slot3LoopCount = Math.Max(0, slot.LoopCount);
            config.Slot3FillEdgeOnce = fillEdgeOnce;
            config.Slot3CrossFill = crossFill;
            config.Slot3DistributeEvenly = distributeEvenly;
            config.Slot3CalculationAccuracy = slot.CalculationAccuracy;
            config.Slot3SourceAttribute = slot.Attribute;
            config.Slot3PenNumber = slot.PenIndex;
            config.Slot3HatchColor = _HatchColor(slot.MarkingParameters, config.Slot3HatchColor);
        }
    }

    /// <summary>
    /// Uses the same RGB extraction as the outline colour. Without parameters, the layer keeps its
    /// current colour.
    /// </summary>
    private static TELVIBEX.Common.Color _HatchColor(
        McfMarkingParameters? parameters,
        TELVIBEX.Common.Color fallback)
    {
        if (parameters == null)
            return fallback;
        return new TELVIBEX.Common.Color(
            (parameters.ColorArgb >> 16 & 0xff) / 255f,
            (parameters.ColorArgb >> 8 & 0xff) / 255f,
            (parameters.ColorArgb & 0xff) / 255f);
    }

    /// <summary>
    /// Bit 0x08 selects a crossed pattern, refined by 0x04: 0x08 alone gives Diamond and 0x0C gives
    /// CrossHatch. Without 0x08 the result is ParallelNoConnect, whatever the other bits are.
    /// </summary>
    private static HatchStyle _MapHatchStyle(int attribute)
    {
        if ((attribute & 0x08) != 0)
            return (attribute & 0x04) == 0 ? HatchStyle.Diamond : HatchStyle.CrossHatch;
        return HatchStyle.ParallelNoConnect;
    }

    /// <summary>
    /// Returns value only when it is finite and above 0.001; 0.0005, 0, negative numbers, NaN and
    /// infinities all give fallback.
    /// </summary>
    private static double _PositiveOrDefault(double value, double fallback)
    {
        return double.IsNaN(value) || double.IsInfinity(value) || !(value > 0.001) ? fallback : value;
    }

    /// <summary>
    /// Wraps into [0, 360): -30 becomes 330, 370 becomes 10 and 360 becomes 0. NaN or infinity
    /// becomes 0.
    /// </summary>
    private static double _NormalizeAngle(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
        var result = value % 360.0;
        if (result < 0) result += 360.0;
        return result;
    }

    /// <summary>
    /// 创建Body。attachToDocument=false时不挂文档，等所有数据填充后再调用AttachToDocument。
    /// </summary>
    private static Body _CreateBody(Shape shape, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        // Detached bodies come from Body.CreateForImport. Attached ones use the supplied defaults,
        // or defaults captured from the current document at the time of each call.
        if (!attachToDocument)
            return Body.CreateForImport(shape);

        var captured = bodyDefaults ?? ModelImportBodyDefaults.Capture(CoreContext.Current?.Document);
        return captured.CreateBody(shape);
    }

    /// <summary>
    /// Accepts only payloads shaped like a BMP file: at least 14 bytes, no larger than the size
    /// limit, starting with 'B' 'M', and with a little-endian size field at offset 2 equal to the
    /// array length. Any mismatch returns null, and the entity is dropped.
    /// </summary>
    internal static Body? _CreateBitmap(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        var bytes = ent.BitmapData;
        if (bytes == null || bytes.Length < 14 || bytes.Length > MAX_EMBEDDED_BITMAP_BYTES ||
            bytes[0] != (byte)'B' || bytes[1] != (byte)'M')
            return null;
        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(2, 4)) != bytes.Length)
            return null;

        // Physical size and origin fall back to the entity's bounding box. A zero or negative
        // size, or any non-finite value, rejects the bitmap.
        var physicalWidth = ent.BitmapPhysicalWidth ?? ent.Width;
        var physicalHeight = ent.BitmapPhysicalHeight ?? ent.Height;
        var originX = ent.BitmapOriginX ?? ent.MinX;
        var originY = ent.BitmapOriginY ?? ent.MinY;
        var rotation = ent.BitmapRotationAngle ?? 0;
        if (!double.IsFinite(physicalWidth) || !double.IsFinite(physicalHeight) ||
            !double.IsFinite(originX) || !double.IsFinite(originY) || !double.IsFinite(rotation) ||
            physicalWidth <= 0 || physicalHeight <= 0)
            return null;

        // The image is written to disk before the shape is built, because the shape refers to it
        // by path.
        var imagePath = _PersistEmbeddedBitmap(bytes);
        var shape = new ImageGeneratedShape
        {
            FillMode = ImageFillMode.HorizontalLines,
            ImagePath = imagePath,
            DynamicReadFile = ent.BitmapDynamicReadFile ?? false,
            BiDirectionalScan = ent.BitmapBiDirectionalScan ?? false,
            DotMode = ent.BitmapDotMode ?? true,
            DotDuration = Math.Max(0, ent.BitmapDotDuration ?? 0.1),
            AdjustPower = ent.BitmapAdjustPower ?? false
        };
        // A missing DPI defaults to 300. A zero or negative stored DPI leaves the shape's own DPI
        // values in place.
        var bitmapDpi = ent.BitmapDpi ?? 300;
        if (bitmapDpi > 0)
        {
            shape.FixedDpiX = bitmapDpi;
            shape.FixedDpiY = bitmapDpi;
            shape.Dpi = bitmapDpi;
        }
        shape.FixedDpi = ent.BitmapFixedDpi ?? false;
        shape.PhysicalWidth = physicalWidth;
        shape.PhysicalHeight = physicalHeight;
        // Only a full 256-entry grey map is used, rescaled from 0-255 to 0-100: 255 gives 100 and
        // 128 gives 50.
        if (ent.BitmapGrayscalePowerMap is { Length: 256 } power)
            shape.GrayscalePowerTable = power.Select(value => (byte)Math.Round(value * 100.0 / 255.0)).ToArray();

        var body = _CreateBody(shape, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, "位图文件");
        body.Position = new Pnt(originX, originY, 0);
        body.Rotation = new Quaternion(Dir.DZ.ToVec(), rotation);
        return body;
    }

    /// <summary>
    /// Stores the bytes in a per-user folder under a name derived from their SHA-256 hash, so
    /// identical bitmaps share one file across imports. An existing file of the same length is
    /// reused without rewriting it. Otherwise the bytes go to a unique temp name, which is then
    /// moved over the destination, and any leftover temp file is removed.
    /// </summary>
    internal static string _PersistEmbeddedBitmap(byte[] bitmapData)
    {
        var hash = SHA256.HashData(bitmapData);
        var fileName = "ezd-" + Convert.ToHexString(hash).ToLowerInvariant() + ".bmp";
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TELVIBEX", "Bitmaps", "Ezd");
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, fileName);
        if (File.Exists(destination) && new FileInfo(destination).Length == bitmapData.Length)
            return destination;

        // 使用进程内唯一的临时名并原子替换，避免多个导入操作之间相互删除半成品。
        var temp = Path.Combine(directory, $".{fileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, bitmapData);
            File.Move(temp, destination, true);
        }
        finally
        {
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch
            {
                // 临时文件只位于应用私有目录；清理失败不影响已经生成的可用图片路径。
            }
        }
        return destination;
    }

    /// <summary>
    /// Fits one B-spline through the points of each Bezier segment and chains the results into a
    /// single open path. Segments with fewer than two distinct points, and segments whose fit
    /// fails, are skipped. If no segment survives, no body is made.
    /// </summary>
    private static Body? _CreateBezierCurve(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        if (ent.BezierSegments == null || ent.BezierSegments.Count == 0)
            return null;

        var splinePath = new CurvePath { IsClosed = false };
        int validSegments = 0;
        foreach (var seg in ent.BezierSegments)
        {
            if (seg.Points == null || seg.Points.Count < 2) continue;

            // 过滤连续重复控制点
            var uniquePoints = new List<Pnt2d>();
            foreach (var p in seg.Points)
            {
                var newPt = new Pnt2d(p[0], p[1]);
                // Only consecutive points closer than 0.001 are merged; a repeat separated by
                // other points is kept.
                if (uniquePoints.Count > 0 &&
                    uniquePoints[^1].Distance(newPt) < 0.001) continue;
                uniquePoints.Add(newPt);
            }
            if (uniquePoints.Count < 2) continue;

            // The OCCT point array is created 1-based, so point i goes into slot i + 1.
            var arr = new TColgp_Array1OfPnt2d(1, uniquePoints.Count);
            for (int i = 0; i < uniquePoints.Count; i++)
                arr.SetValue(i + 1, uniquePoints[i]);

            // Arguments: minimum degree 3, maximum degree 8, C2 continuity and a tolerance of
            // 0.01.
            var fit = new Geom2dAPI_PointsToBSpline(arr, 3, 8, GeomAbs_Shape.C2, 0.01);
            if (!fit.IsDone()) continue;

            splinePath.Segments.Add(new BSplineSegment(fit.Curve()));
            validSegments++;
        }

        if (splinePath.Segments.Count == 0) return null;
        // The spline path is stored on a PathCurve in serialized baked form.
        var body = _CreateBody(new PathCurve
        {
            BakedCurvePaths = Boolean2DTool.SerializePaths(new List<CurvePath> { splinePath })
        }, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, "BezierCurve");
        return body;
    }

    /// <summary>
    /// Timers and ports carry no geometry from the file; only the name and the entity's centre are
    /// taken over.
    /// </summary>
    private static Body? _CreateDelayTimer(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        var body = _CreateBody(DelayTimer.Create(10), attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, Tr.T("BodyType_DelayTimer"));
        body.Position = new Pnt(ent.CenterX, ent.CenterY, 0);
        return body;
    }

    private static Body? _CreateOutputPort(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        var body = _CreateBody(OutputPort.Create(), attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, Tr.T("BodyType_OutputPort"));
        body.Position = new Pnt(ent.CenterX, ent.CenterY, 0);
        return body;
    }

    private static Body? _CreateInputPort(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        var body = _CreateBody(InputPort.Create(), attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, Tr.T("BodyType_InputPort"));
        body.Position = new Pnt(ent.CenterX, ent.CenterY, 0);
        return body;
    }

    /// <summary>
    /// Radii fall back to half the bounding size. A partial ellipse is built if either angle is
    /// present, with 0 and 360 filling the missing end: a lone EndAngleDeg of 90 yields an arc from
    /// 0 to 90. The name prefix is Circle when the file says so or, failing that, when the radii
    /// are equal within 1e-6.
    /// </summary>
    private static Body? _CreateEllipse(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        // 半径缺失时以包围框尺寸回退。
        var radiusX = ent.RadiusX ?? ent.Width / 2;
        var radiusY = ent.RadiusY ?? ent.Height / 2;
        var equalRadius = ent.EqualRadius ?? Math.Abs(radiusX - radiusY) < 1e-6;
        var shape = ent.StartAngleDeg != null || ent.EndAngleDeg != null
            ? Ellipse.Create(radiusX, radiusY, ent.StartAngleDeg ?? 0, ent.EndAngleDeg ?? 360)
            : Ellipse.Create(radiusX, radiusY);
        shape.EqualRadius = equalRadius;
        var body = _CreateBody(shape, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, equalRadius ? "Circle" : "Ellipse");
        body.Position = new Pnt(ent.CenterX, ent.CenterY, 0);
        return body;
    }

    /// <summary>
    /// Always builds the angle-bounded form; with no stored angles it spans 0 to 360.
    /// </summary>
    private static Body? _CreateEllipticArc(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        var radiusX = ent.RadiusX ?? ent.Width / 2;
        var radiusY = ent.RadiusY ?? ent.Height / 2;
        var equalRadius = ent.EqualRadius ?? Math.Abs(radiusX - radiusY) < 1e-6;
        var startAngle = ent.StartAngleDeg ?? 0;
        var endAngle = ent.EndAngleDeg ?? 360;
        var ellipse = Ellipse.Create(radiusX, radiusY, startAngle, endAngle);
        ellipse.EqualRadius = equalRadius;
        var body = _CreateBody(ellipse, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, "EllipticArc");
        body.Position = new Pnt(ent.CenterX, ent.CenterY, 0);
        return body;
    }

    /// <summary>
    /// Prefers the extent of the entity's own curve points over its stored bounds, provided the
    /// curves span more than 0.001 on both axes. Width and height are floored at 0.001, and the
    /// body sits at the minimum corner.
    /// </summary>
    private static Body? _CreateRectangle(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        double x = ent.MinX, y = ent.MinY, maxX = ent.MaxX, maxY = ent.MaxY;
        if (_TryGetCurveBounds(ent.Curves, out var curveMinX, out var curveMinY, out var curveMaxX, out var curveMaxY))
        {
            x = curveMinX;
            y = curveMinY;
            maxX = curveMaxX;
            maxY = curveMaxY;
        }

        double rw = Math.Max(maxX - x, 0.001), rh = Math.Max(maxY - y, 0.001);
        var shape = Rectangle.Create(rw, rh);
        shape.UnifiedCornerRadius = ent.UnifiedCornerRadius ?? true;
        // Corner radii are assigned in reverse order: file corner 3 goes to shape corner 0, and so
        // on through file corner 0 to shape corner 3.
        shape.CornerRadius0 = ent.CornerRadius3 ?? 0;
        shape.CornerRadius1 = ent.CornerRadius2 ?? 0;
        shape.CornerRadius2 = ent.CornerRadius1 ?? 0;
        shape.CornerRadius3 = ent.CornerRadius0 ?? 0;
        var body = _CreateBody(shape, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, "Rectangle");
        body.Position = new Pnt(x, y, 0);
        return body;
    }

    /// <summary>
    /// When width and height are both above 0.001, the text is sized to fill the entity's box.
    /// Per-line height is the box height divided by the line count, where CRLF, CR and LF each end
    /// a line: "A\r\nB" in a box 10 high gives 5. The scales are then set so that the rendered
    /// bounds match the box.
    /// </summary>
    private static Body? _CreateText(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        var textShape = new Text();
        textShape.TextContent = ent.Content ?? "";
        bool hasBounds = _IsPositiveFinite(ent.Width) && _IsPositiveFinite(ent.Height);
        if (hasBounds)
        {
            int lineCount = Math.Max(1,
                textShape.TextContent.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Length);
            textShape.Height = Math.Max(0.001, ent.Height / lineCount);
        }
        else
        {
            // Without usable bounds, the stored font height is used if it is above 0.001;
            // otherwise the height is 10.
            textShape.Height = _IsPositiveFinite(ent.FontHeight ?? 0) ? ent.FontHeight!.Value : 10;
        }
        textShape.FontPath = _ResolveFontPath(ent.FontName);
        var rawBounds = textShape.GetDisplayBounds();
        if (hasBounds && rawBounds.IsValid &&
            _IsPositiveFinite(rawBounds.Width) && _IsPositiveFinite(rawBounds.Height))
        {
            textShape.ScaleX = ent.Width / rawBounds.Width;
            textShape.ScaleY = ent.Height / rawBounds.Height;
            rawBounds = textShape.GetDisplayBounds();
        }

        var body = _CreateBody(textShape, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, "Text");
        // With valid bounds, the position is shifted so that the rendered minimum lands on the
        // entity minimum. Otherwise the box is centred on the entity centre using the stored width
        // and height.
        if (hasBounds && rawBounds.IsValid)
            body.Position = new Pnt(ent.MinX - rawBounds.XMin, ent.MinY - rawBounds.YMin, 0);
        else
            body.Position = new Pnt(ent.CenterX - ent.Width / 2, ent.CenterY - ent.Height / 2, 0);
        return body;
    }

    /// <summary>
    /// Handles a hatch container with exactly one child. The child is built with the caller's
    /// attach flag and defaults, since it replaces the container, and the container's pen and hatch
    /// settings are then applied over the child's own. Returns false, discarding the child, when
    /// the result cannot carry an engraving config.
    /// </summary>
    private static bool _TryCreateSingleSourceHatch(McfEntity hatchEnt, bool attachToDocument,
        out Body? body, ModelImportBodyDefaults? bodyDefaults = null)
    {
        body = null;
        if (!_IsHatchContainer(hatchEnt) || hatchEnt.HatchParameters == null)
            return false;

        var children = _GetChildren(hatchEnt);
        if (children.Count != 1)
            return false;

        var child = children[0];
        var child2d = _HasChildren(child)
            ? _CreateGroupBody(child, attachToDocument, bodyDefaults)
            : _CreateNativeBody(child, attachToDocument, bodyDefaults);
        if (child2d?.Shape is not IEngravable)
            return false;

        _ApplyMarkingParameters(child2d, hatchEnt);
        _ApplyHatchParameters(child2d, hatchEnt);
        body = child2d;
        return true;
    }

    /// <summary>
    /// An entity counts as a hatch container if it has hatch parameters, the hatch-group type id,
    /// or a ShapeType of exactly HatchGroup; null is never a container.
    /// </summary>
    private static bool _IsHatchContainer(McfEntity? entity) =>
        entity?.HatchParameters != null ||
        entity?.EzdTypeId == EZD_TYPE_HATCH_GROUP ||
        string.Equals(entity?.ShapeType, "HatchGroup", StringComparison.Ordinal);

    /// <summary>
    /// 0.001 is the floor this class uses for its size checks, so 0.0005 counts as not positive.
    /// </summary>
    private static bool _IsPositiveFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.001;

    /// <summary>
    /// Format names are parsed case-insensitively and default to CODE_128. The code size prefers
    /// CodeWidth and CodeHeight over the bounding box, ShowText is turned off, and the body is
    /// placed at the entity centre.
    /// </summary>
    private static Body? _CreateBarCode(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        var format = _ParseBarcodeFormat(ent.BarcodeFormat, Primitives.BarcodeFormat.CODE_128);
        var code = Primitives.BarCode.Create(ent.Content ?? "",
            ent.CodeWidth ?? ent.Width,
            ent.CodeHeight ?? ent.Height);
        code.Format = format;
        code.ShowText = false;
        if (!string.IsNullOrEmpty(ent.FontName))
            code.FontPath = _ResolveFontPath(ent.FontName);
        if (ent.FontHeight != null) code.FontSize = ent.FontHeight.Value;
        var body = _CreateBody(code, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, "BarCode");
        body.Position = new Pnt(ent.CenterX, ent.CenterY, 0);
        return body;
    }

    /// <summary>
    /// Follows the barcode path with QR_CODE as the default format; no font settings are applied.
    /// </summary>
    private static Body? _CreateQrCode(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        var format = _ParseBarcodeFormat(ent.BarcodeFormat, Primitives.BarcodeFormat.QR_CODE);
        var qr = Primitives.QrCode.Create(ent.Content ?? "",
            ent.CodeWidth ?? ent.Width,
            ent.CodeHeight ?? ent.Height);
        qr.Format = format;
        var body = _CreateBody(qr, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, "QrCode");
        body.Position = new Pnt(ent.CenterX, ent.CenterY, 0);
        return body;
    }

    /// <summary>
    /// Builds a parametric polygon when there are at least three sides and four finite frame
    /// points. Otherwise, or when a ratio is non-positive or any value is non-finite, the entity
    /// falls back to a polyline built from its curves. The default inner ratio is cos(pi/sides) and
    /// the default inner offset is pi/sides: for 6 sides, about 0.866 and 0.524.
    /// </summary>
    internal static Body? _CreatePolygon(McfEntity ent, bool attachToDocument,
        ModelImportBodyDefaults? bodyDefaults = null)
    {
        var sides = ent.Sides ?? 0;
        if (sides < 3 ||
            ent.PolygonFramePoints is not { Count: 4 } framePoints ||
            framePoints.Any(point => point is not { Length: >= 2 } ||
                !double.IsFinite(point[0]) || !double.IsFinite(point[1])))
        {
            return _CreatePolyLine(ent, attachToDocument, bodyDefaults);
        }

        var outerRatio = ent.PolygonOuterRadiusRatio ?? 1.0;
        var innerRatio = ent.PolygonInnerRadiusRatio ?? Math.Cos(Math.PI / sides);
        var rotation = ent.PolygonRotationAngle ?? 0;
        var innerOffset = ent.PolygonInnerRotationOffset ?? Math.PI / sides;
        if (!double.IsFinite(outerRatio) || outerRatio <= 0 ||
            !double.IsFinite(innerRatio) || innerRatio <= 0 ||
            !double.IsFinite(rotation) || !double.IsFinite(innerOffset))
        {
            return _CreatePolyLine(ent, attachToDocument, bodyDefaults);
        }

        var polygon = Polygon.Create(sides, 1, 1);
        polygon.Point0 = new Pnt2d(framePoints[0][0], framePoints[0][1]);
        polygon.Point1 = new Pnt2d(framePoints[1][0], framePoints[1][1]);
        polygon.Point2 = new Pnt2d(framePoints[2][0], framePoints[2][1]);
        polygon.Point3 = new Pnt2d(framePoints[3][0], framePoints[3][1]);
        polygon.RotationAngle = rotation;
        polygon.OuterRadiusRatio = outerRatio;
        polygon.InnerRotationOffset = innerOffset;
        polygon.InnerRadiusRatio = innerRatio;

        var body = _CreateBody(polygon, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, "Polygon");
        return body;
    }

    /// <summary>
    /// Turns each curve into a compact path and drops those left with fewer than two points. A body
    /// is made only if at least one path remains.
    /// </summary>
    private static Body? _CreatePolyLine(McfEntity ent, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        if (ent.Curves == null || ent.Curves.Count == 0) return null;

        var paths = new List<CompactPolylinePath>();
        foreach (var curve in ent.Curves)
        {
            var path = _BuildCompactPath(curve);
            if (path != null)
                paths.Add(path);
        }

        if (paths.Count == 0) return null;

        var pathCurve = new PathCurve();
        pathCurve.SetCompactPolylinePaths(paths);
        var body = _CreateBody(pathCurve, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, "PolyLine");
        return body;
    }

    /// <summary>
    /// Performs the same conversion as _CreatePolyLine but with a caller-chosen name prefix. It
    /// serves sketches, combined shapes, curve groups, outlined text and unknown types.
    /// </summary>
    private static Body? _CreateCurvesBody(McfEntity ent, string typeName, bool attachToDocument, ModelImportBodyDefaults? bodyDefaults = null)
    {
        if (ent.Curves == null || ent.Curves.Count == 0) return null;

        var paths = new List<CompactPolylinePath>();
        foreach (var curve in ent.Curves)
        {
            var path = _BuildCompactPath(curve);
            if (path != null)
                paths.Add(path);
        }

        if (paths.Count == 0) return null;

        var pathCurve = new PathCurve();
        pathCurve.SetCompactPolylinePaths(paths);
        var body = _CreateBody(pathCurve, attachToDocument, bodyDefaults);
        body.Name = _GetName(ent, typeName);
        return body;
    }

    /// <summary>
    /// Flattens one curve into an interleaved x, y array. Points are first thinned by
    /// _SimplifyDouglasPeucker. Null, short and non-finite points are then skipped, and a point
    /// within 1e-9 of the previous kept one is dropped. If fewer than two points remain, the result
    /// is null.
    /// </summary>
    private static CompactPolylinePath? _BuildCompactPath(McfCurve curve)
    {
        var points = curve.Points;
        if (points == null || points.Count < 2) return null;

        // 所有显式 PolyLine 顶点都必须进入几何对象，只清理连续重复点。
        var simplified = _SimplifyDouglasPeucker(points, _SimplifyToleranceMm);
        // Sized for every kept index, with room for at least two points; the array is trimmed at
        // the end.
        var coordinates = new double[Math.Max(4, simplified.Length * 2)];
        var coordinateCount = 0;

        double lastX = 0;
        double lastY = 0;
        var hasLastPoint = false;
        foreach (var idx in simplified)
        {
            var p = points[idx];
            if (p == null || p.Length < 2) continue;
            double px = p[0], py = p[1];
            if (!double.IsFinite(px) || !double.IsFinite(py)) continue;
            if (hasLastPoint)
            {
                var dxp = px - lastX;
                var dyp = py - lastY;
                // _DuplicatePointToleranceMm 的平方阈值，用于过滤连续重复点
                if (dxp * dxp + dyp * dyp <= 0.000000000000000001) continue;
            }

            coordinates[coordinateCount++] = px;
            coordinates[coordinateCount++] = py;
            lastX = px;
            lastY = py;
            hasLastPoint = true;
        }
        // Four coordinates make two points, the minimum for a path.
        if (coordinateCount < 4) return null;

        // Closed 属性由曲线自身携带
        if (curve.IsClosed && coordinateCount >= 6)
        {
            // For a closed curve of three or more points, a last point equal to the first is
            // dropped, because IsClosed already joins the ends. Example: A B C D A becomes A B C
            // D.
            var dxx = coordinates[coordinateCount - 2] - coordinates[0];
            var dyy = coordinates[coordinateCount - 1] - coordinates[1];
            if (dxx * dxx + dyy * dyy <= 0.000000000000000001)
                coordinateCount -= 2;
        }

        if (coordinateCount != coordinates.Length)
            Array.Resize(ref coordinates, coordinateCount);
        return new CompactPolylinePath
        {
            IsClosed = curve.IsClosed,
            Coordinates = coordinates
        };
    }

    /// <summary>
    /// Douglas-Peucker 线段简化，返回需要保留的点的索引列表。
    /// tol: 容差，保留距线段超过此距离的顶点。
    /// </summary>
    private static int[] _SimplifyDouglasPeucker(List<double[]> pts, double tol)
    {
        // Iterative Douglas-Peucker over an explicit stack of index ranges, so long curves do not
        // deepen the call stack. Both endpoints are always kept. In each range, the interior point
        // farthest from the chord segment is kept if its squared distance exceeds tol squared, and
        // both halves are then processed. Fewer than three points are returned whole.
        int n = pts.Count;
        if (n < 3) return Enumerable.Range(0, n).ToArray();

        var keep = new bool[n];
        keep[0] = true; keep[n - 1] = true;

        double tol2 = tol * tol;
        var stack = new Stack<(int s, int e)>();
        stack.Push((0, n - 1));

        while (stack.Count > 0)
        {
            var (s, e) = stack.Pop();
            if (e <= s + 1) continue;

            double sx = pts[s][0], sy = pts[s][1];
            double ex = pts[e][0], ey = pts[e][1];
            double dx = ex - sx, dy = ey - sy;
            double lenSq = dx * dx + dy * dy;

            double maxDist2 = -1;
            int maxI = -1;

            for (int i = s + 1; i < e; i++)
            {
                double px = pts[i][0], py = pts[i][1];
                double dist2;
                // A chord whose squared length is below 1e-12 is treated as a point, and distance
                // is measured to the start point.
                if (lenSq < 1e-12)
                    dist2 = (px - sx) * (px - sx) + (py - sy) * (py - sy);
                else
                {
                    // t is the projection parameter along the chord, clamped to [0, 1] so that
                    // points beyond an end measure to that end. Example: for chord (0,0)-(10,0)
                    // and point (5,2), t is 0.5 and the squared distance is 4.
                    double t = ((px - sx) * dx + (py - sy) * dy) / lenSq;
                    if (t < 0) t = 0; else if (t > 1) t = 1;
                    double fx = sx + t * dx, fy = sy + t * dy;
                    dist2 = (px - fx) * (px - fx) + (py - fy) * (py - fy);
                }
                if (dist2 > maxDist2) { maxDist2 = dist2; maxI = i; }
            }

            // Because the comparison above is strict, ties go to the first farthest point.
            if (maxDist2 > tol2 && maxI > s)
            {
                keep[maxI] = true;
                stack.Push((s, maxI));
                stack.Push((maxI, e));
            }
        }

        // Indices come out in ascending order, so _BuildCompactPath keeps the original point
        // order.
        var result = new List<int>(n);
        for (int i = 0; i < n; i++) if (keep[i]) result.Add(i);
        return result.ToArray();
    }

    /// <summary>
    /// Children takes precedence over ChildEntities when both are non-empty. The result is never
    /// null, so callers can iterate without checks.
    /// </summary>
    private static IReadOnlyList<McfEntity> _GetChildren(McfEntity ent)
    {
        if (ent.Children is { Count: > 0 })
            return ent.Children;
        if (ent.ChildEntities is { Count: > 0 })
            return ent.ChildEntities;
        return Array.Empty<McfEntity>();
    }

    private static bool _HasChildren(McfEntity ent) => _GetChildren(ent).Count > 0;

    /// <summary>
    /// Scans all finite points of all curves. Bounds are reported only when both spans exceed
    /// 0.001; points lying on a single horizontal line, for example, return false and leave the
    /// outputs at zero.
    /// </summary>
    private static bool _TryGetCurveBounds(
        List<McfCurve>? curves,
        out double minX,
        out double minY,
        out double maxX,
        out double maxY)
    {
        minX = minY = maxX = maxY = 0;
        double curveMinX = double.MaxValue, curveMinY = double.MaxValue;
        double curveMaxX = double.MinValue, curveMaxY = double.MinValue;
        bool hasCurveBounds = false;

        if (curves != null)
        {
            foreach (var c in curves)
            {
                if (c?.Points == null) continue;
                foreach (var p in c.Points)
                {
                    if (p == null || p.Length < 2) continue;
                    double px = p[0], py = p[1];
                    if (double.IsNaN(px) || double.IsInfinity(px) ||
                        double.IsNaN(py) || double.IsInfinity(py)) continue;
                    if (px < curveMinX) curveMinX = px;
                    if (px > curveMaxX) curveMaxX = px;
                    if (py < curveMinY) curveMinY = py;
                    if (py > curveMaxY) curveMaxY = py;
                    hasCurveBounds = true;
                }
            }
        }

        if (!hasCurveBounds || curveMaxX - curveMinX <= 0.001 || curveMaxY - curveMinY <= 0.001)
            return false;

        minX = curveMinX;
        minY = curveMinY;
        maxX = curveMaxX;
        maxY = curveMaxY;
        return true;
    }

    /// <summary>
    /// Uses the entity's name when present, otherwise the prefix and the index: entity 7 with no
    /// name becomes Rectangle_7.
    /// </summary>
    private static string _GetName(McfEntity ent, string fallbackPrefix)
    {
        if (!string.IsNullOrEmpty(ent.Name))
            return ent.Name;
        return $"{fallbackPrefix}_{ent.Index}";
    }

    /// <summary>
    /// Parses case-insensitively; an empty or unknown name falls back. Enum.TryParse also accepts
    /// numeric strings, so "3" parses to the value 3 whether or not a member has it.
    /// </summary>
    private static Primitives.BarcodeFormat _ParseBarcodeFormat(string? value, Primitives.BarcodeFormat fallback)
    {
        if (string.IsNullOrEmpty(value)) return fallback;
        return Enum.TryParse<Primitives.BarcodeFormat>(value, true, out var f) ? f : fallback;
    }

    // ==================================================================
    // 注册表字体名 → 矢量字体文件路径映射
    // ==================================================================

    private static Dictionary<string, string>? _RegistryFontMap;

    /// <summary>
    /// 从 HKLM 注册表读取字体映射表（一次性，缓存静态字典）。
    /// 格式: "字体名 (样式名)" REG_SZ = "文件路径"
    /// </summary>
    private static Dictionary<string, string> _GetRegistryFontMap()
    {
        // Built once and cached in a static field for the life of the process, so fonts installed
        // later are not picked up.
        if (_RegistryFontMap != null) return _RegistryFontMap;
        // Assigned before filling, so a failed registry read still leaves an empty map cached.
        // Lookups ignore case.
        _RegistryFontMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
            if (key != null)
            {
                foreach (var valueName in key.GetValueNames())
                {
                    if (key.GetValue(valueName) is not string filePath || string.IsNullOrEmpty(filePath))
                        continue;

                    // 去掉样式后缀 "(TrueType)" "(All res)" etc.
                    var baseName = valueName;
                    // A style suffix in parentheses is cut off: "Name (TrueType)" is stored under
                    // "Name".
                    int parenIdx = baseName.IndexOf('(');
                    if (parenIdx > 0) baseName = baseName.Substring(0, parenIdx).Trim();

                    // A value name that joins several faces with " & " maps each face to the same
                    // file; "A & B (TrueType)" gives entries A and B.
                    foreach (var part in baseName.Split(new[] { " & " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var name = part.Trim();
                        // The first mapping wins for a name, and later values with the same name
                        // are ignored.
                        if (!string.IsNullOrEmpty(name) && !_RegistryFontMap.ContainsKey(name))
                            _RegistryFontMap[name] = filePath;
                    }

                    // 文件名（不含扩展名）也做一次映射
                    var fileBase = Path.GetFileNameWithoutExtension(filePath);
                    // The file name without its extension is also added as a key, so a font can be
                    // found by its file stem.
                    if (!string.IsNullOrEmpty(fileBase) && !_RegistryFontMap.ContainsKey(fileBase))
                        _RegistryFontMap[fileBase] = filePath;
                }
            }
        }
        catch (Exception)
        {
            // 静默降级
        }

        return _RegistryFontMap;
    }

    /// <summary>
    /// EZD 字体名 → 矢量字体文件完整路径（.ttf/.ttc）。
    /// 优先注册表精确匹配，再文件系统模糊扫描，最后降级到默认字体。
    /// </summary>
    private static string _ResolveFontPath(string? fontName)
    {
        // Returns an empty string when the fonts folder cannot be resolved. Otherwise it tries, in
        // order: an exact registry name, an exact file name with .ttf, .ttc or .otf, the best
        // partial registry match, a partial file-name scan of the fonts folder, and finally the
        // fallback list.
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (string.IsNullOrEmpty(fonts))
            return "";

        if (string.IsNullOrWhiteSpace(fontName))
            return _FallbackFont(fonts);

        var registryMap = _GetRegistryFontMap();

        // 1. 注册表精确匹配
        if (registryMap.TryGetValue(fontName, out var regFile))
        {
            var full = _ToFullFontPath(regFile, fonts);
            if (full != null) return full;
        }

        // 2. 文件名精确匹配
        foreach (var ext in new[] { ".ttf", ".ttc", ".otf" })
        {
            var candidate = Path.Combine(fonts, fontName + ext);
            if (File.Exists(candidate)) return candidate;
        }

        // 3. 注册表最长匹配（可能是不完整的字体名）
        var normalizedName = fontName.Replace(" ", "").ToLowerInvariant();
        string? bestMatch = null;
        int bestLen = 0;
        foreach (var kvp in registryMap)
        {
            var key = kvp.Key.Replace(" ", "").ToLowerInvariant();
            if (key.Contains(normalizedName) || normalizedName.Contains(key))
            {
                int commonLen = key.Length == normalizedName.Length ? int.MaxValue : Math.Min(key.Length, normalizedName.Length);
                if (commonLen > bestLen)
                {
                    bestLen = commonLen;
                    bestMatch = kvp.Value;
                }
            }
        }

        if (bestMatch != null)
        {
            var full = _ToFullFontPath(bestMatch, fonts);
            if (full != null) return full;
        }

        // 4. 文件系统模糊扫描
        try
        {
            // Returns the first file, in enumeration order, whose stem contains the name or is
            // contained in it. Enumeration errors are ignored and fall through to the fallback.
            var lower = fontName.ToLowerInvariant();
            var files = Directory.EnumerateFiles(fonts);
            foreach (var f in files)
            {
                var nameNoExt = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                if (nameNoExt.Contains(lower) || lower.Contains(nameNoExt))
                    return f;
            }
        }
        catch { }

        // 5. 降级
        return _FallbackFont(fonts);
    }

    /// <summary>把注册表值（可能含相对路径）转换为完整路径，文件不存在返回 null</summary>
    private static string? _ToFullFontPath(string regFile, string fontDir)
    {
        // A relative registry value is resolved against the fonts folder. A path whose file does
        // not exist gives null, so the next strategy is tried.
        var path = Path.IsPathRooted(regFile) ? regFile : Path.Combine(fontDir, regFile);
        if (!File.Exists(path)) return null;
        return path;
    }

    /// <summary>
    /// Tries three file names in the fonts folder in order and returns the first that exists, or an
    /// empty string if none does.
    /// </summary>
    private static string _FallbackFont(string fontDir)
    {
        // 微软雅黑优先（支持中文），回退 Arial、Calibri
        foreach (var f in new[] { "msyh.ttc", "arial.ttf", "calibri.ttf" })
        {
            var path = Path.Combine(fontDir, f);
            if (File.Exists(path)) return path;
        }
        return "";
    }
}
