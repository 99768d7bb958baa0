/*
 * Manages the calibration sample drawing: which file is selected, creating the built-in default,
 * opening it, and reading the focus and scale marker objects as flat XY contours. The selection is
 * stored as a JSON string in CalibrationSamples/selected.json under the settings root. Contours
 * are read from the named bodies, validated, and kept unscaled in a single-entry cache keyed by
 * full path, SHA-256 of the file and object name. They are scaled by sideMm/100 each time they are
 * returned. Methods that open a Model only to read it remove it in a finally block.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Window.SystemParameters;

internal static class Mm3dCalibrationSampleDocument
{
    internal const string FocusObject = "__Mark1";
    internal const string ScaleObject = "__Mark2";
    internal const string DefaultFileName = "2.5D_Correction_Sample.xd";
    /// <summary>
    /// Single cached read, shared across threads through Volatile reads and writes; each newer read
    /// replaces it.
    /// </summary>
    private static Contours? _recentContours;

    internal static string? ResolveSelection(string? settingsRoot)
    {
        if (string.IsNullOrWhiteSpace(settingsRoot)) return null;
        string selection = Path.Combine(settingsRoot, "CalibrationSamples", "selected.json");
        // A record holding JSON null throws rather than falling back to the default.
        return File.Exists(selection)
            ? Path.GetFullPath(JsonSerializer.Deserialize<string>(File.ReadAllText(selection))
                ?? throw new InvalidDataException("校正样档选择记录为空。"))
            : Path.Combine(settingsRoot, "CalibrationSamples", DefaultFileName);
    }

    internal static void SaveSelection(string? settingsRoot, string path)
    {
        if (string.IsNullOrWhiteSpace(settingsRoot)) return;
        string folder = Path.Combine(settingsRoot, "CalibrationSamples");
        path = Path.GetFullPath(path);
        string record = Path.Combine(folder, "selected.json");
        // Skips the write when the record already holds exactly this serialized full path.
        if (File.Exists(record) && File.ReadAllText(record) == JsonSerializer.Serialize(path)) return;
        Directory.CreateDirectory(folder);
        string selection = Path.Combine(folder, "selected.json");
        // The record is written to a uniquely named pending file first and then moved over
        // selected.json; the finally deletes the pending file when the move did not happen.
        string pending = selection + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            File.WriteAllText(pending, JsonSerializer.Serialize(Path.GetFullPath(path)));
            File.Move(pending, selection, true);
        }
        finally
        {
            if (File.Exists(pending)) File.Delete(pending);
        }
    }

    internal static void EnsureDefault(string path, string settingsRoot)
    {
        if (string.IsNullOrWhiteSpace(settingsRoot) || string.IsNullOrWhiteSpace(path)) return;
        string defaultPath = Path.Combine(settingsRoot, "CalibrationSamples", DefaultFileName);
        // Only the default path is ever generated, compared case-insensitively, and only when that
        // file does not exist yet.
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(defaultPath), StringComparison.OrdinalIgnoreCase)
            || File.Exists(path)) return;
        // When a selection record exists, the missing file is reported rather than recreated.
        if (File.Exists(Path.Combine(settingsRoot, "CalibrationSamples", "selected.json")))
            throw new FileNotFoundException("找不到已选择的校正样档，请重新选择。", path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = Path.Combine(Path.GetDirectoryName(path)!, Guid.NewGuid().ToString("N") + ".xd");
        Model document = CreateDefault();
        try
        {
            if (!document.SaveToFile(temp))
                throw new IOException("无法保存自带校正样档。", document.LastSaveException);
            // The move does not overwrite; if it fails because the file appeared in the meantime,
            // that file is kept and the temp copy is deleted in the finally.
            try { File.Move(temp, path); }
            catch (IOException) when (File.Exists(path)) { }
        }
        finally
        {
            document.Remove();
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    internal static Model CreateDefault()
    {
        var document = new Model();
        // Both markers are built from the native sample at the 100-unit reference size that
        // ScaleContours later divides by.
        foreach (string name in new[] { FocusObject, ScaleObject })
        {
            var contours = Mm3dNativeCalibrationSample.CreateContours(name, 100).ToArray();
            Shape shape = contours.Length == 1
                ? CreateBody(contours[0])
                : new Group2D
                {
                    Children = contours.Select((points, index) => new Group2D.ChildEntry
                    {
                        Name = "Contour " + (index + 1),
                        Shape = CreateBody(points),
                    }).ToList(),
                };
            var body = Body.CreateForImport(shape, name);
            document.Add(body, true);
            // Child bodies are linked only after the parent body has been added to the document.
            if (shape is Group2D group) group.UpdateChildBodies(body);
        }
        return document;
    }

    internal static Model Open(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("找不到校正样档，请重新选择。", path);
        var context = new SerializationContext();
        var document = Model.CreateFromFile(path, context);
        // A partially loaded document is removed before throwing, so it is not left behind.
        if (document == null || context.HasErrors)
        {
            document?.Remove();
            throw new InvalidDataException("无法读取校正样档，请在编辑器中打开并另存为 XD 图档。");
        }
        return document;
    }

    internal static string Fingerprint(string? path)
    {
        // A blank path fingerprints as the literal "factory"; otherwise the result is the
        // uppercase hex SHA-256 of the file content.
        if (string.IsNullOrWhiteSpace(path)) return "factory";
        using FileStream file = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file));
    }

    internal static void InspectAndPrepareForTrial(string path)
    {
        path = Path.GetFullPath(path);
        using FileStream file = File.OpenRead(path);
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file));
        Model document = Open(path);
        try
        {
            // Reads the focus marker to check the file and fill the cache; read errors are only
            // logged, but a missing or unreadable file still throws from OpenRead or Open.
            var contours = ReadContours(document, FocusObject);
            Remember(path, hash, FocusObject, contours);
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write("Calibration.SamplePreparationDeferred", null, null, ex);
        }
        finally
        {
            document.Remove();
        }
    }

    internal static double ReadScaleLength(string path, double sideMm, bool alongX)
    {
        var values = ReadContours(path, ScaleObject, sideMm)
            .SelectMany(contour => contour)
            .Select(point => alongX ? point.X : point.Y);
        // Length is the extent along one axis over all scaled points, e.g. X values from 10 to 60
        // give 50; a zero or non-finite extent throws.
        double length = values.Max() - values.Min();
        if (!double.IsFinite(length) || length <= 0)
            throw new InvalidDataException("校正样图 " + ScaleObject + " 的 " + (alongX ? "X" : "Y") + " 方向没有有效长度。");
        return length;
    }

    internal static IReadOnlyList<(double X, double Y)[]> ReadContours(string path, string objectName, double sideMm)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // A blank path uses the built-in sample contours at sideMm, and this happens before
            // sideMm is validated.
            return Mm3dNativeCalibrationSample.CreateContours(objectName, sideMm).ToArray();
        }
        if (!double.IsFinite(sideMm) || sideMm <= 0)
            throw new InvalidDataException("校正样图尺寸须大于 0。");
        path = Path.GetFullPath(path);
        using FileStream file = File.OpenRead(path);
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file));
        Contours? recent = Volatile.Read(ref _recentContours);
        // A cache hit needs the same file hash, object name and full path, compared
        // case-insensitively; cached contours are unscaled, so any sideMm can reuse them.
        if (recent != null && recent.Hash == hash && recent.Name == objectName
            && string.Equals(path, recent.Path, StringComparison.OrdinalIgnoreCase))
            return ScaleContours(recent.Items, sideMm);
        Model document = Open(path);
        try
        {
            var contours = ReadContours(document, objectName);
            Remember(path, hash, objectName, contours);
            return ScaleContours(contours, sideMm);
        }
        finally
        {
            document.Remove();
        }
    }

    private static void Remember(string path, string hash, string objectName, Contour[] contours)
    {
        // Only reads of at most 32768 points in total are cached.
        if (contours.Sum(contour => contour.Points.Length) <= 32768)
            Volatile.Write(ref _recentContours, new Contours(path, hash, objectName, contours));
    }

    private static (double X, double Y)[][] ScaleContours(Contour[] contours, double sideMm)
    {
        return contours.Select(contour =>
        {
            // Scaling assumes a 100-unit reference, so with sideMm 50 the point (100, 20) becomes
            // (50, 10). Closed contours get their first point appended when it is not already the
            // last, which relies on each contour having at least two points.
            var points = contour.Points
                .Select(p => (p.X * sideMm / 100, p.Y * sideMm / 100))
                .ToArray();
            if (contour.Closed && (points[0].Item1 != points[^1].Item1 || points[0].Item2 != points[^1].Item2))
                return points.Append(points[0]).ToArray();
            return points;
        }).ToArray();
    }

    private static Contour[] ReadContours(Model document, string objectName)
    {
        // Every body with this exact name, compared ordinally, contributes contours.
        var bodies = document.OfType<Body>().Where(body => string.Equals(body.Name, objectName, StringComparison.Ordinal)).ToArray();
        if (bodies.Length == 0) throw new InvalidDataException("校正样档中找不到 " + objectName + "，请编辑该试打图形。");
        var contours = new List<Contour>();
        var converter = new SketchConverter();
        int count = 0;
        foreach (var body in bodies)
        {
            foreach (var track in converter.ConvertBodyToTracks(body))
            {
                if (track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite)
                    throw new InvalidDataException("校正样图只能包含图形，请移除输入、输出或延时对象。");
                var points = track.Points;
                // Null tracks, or tracks with fewer than two points, are skipped rather than
                // rejected.
                if (points == null || points.Count < 2) continue;
                // Points must be finite and within 1e-7 of Z = 0, because focus is set on the
                // calibration page rather than in the drawing.
                if (points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)
                    || Math.Abs(p.Z) > 0.0000001))
                    throw new InvalidDataException("校正样图须为有效的 XY 平面图形，焦点由校正页设置。");
                count += points.Count;
                // The 2,000,000 limit counts points across all bodies and tracks, not per contour.
                if (count > 2000000)
                    throw new InvalidDataException("校正样图超过本次试打可用的点数。");
                contours.Add(new Contour(points.Select(p => (p.X, p.Y)).ToArray(), track.IsClosed));
            }
        }
        if (contours.Count == 0) throw new InvalidDataException(objectName + " 没有可试打的线段。");
        return contours.ToArray();
    }

    internal static Shape2D CreateBody((double X, double Y)[] points)
        => new PolyLine { Points = new(points.Select(p => new Pnt2d(p.X, p.Y))) };

    /// <summary>
    /// A cache entry holds the full path, file hash, object name and the unscaled contours.
    /// </summary>
    private sealed record Contours(string Path, string Hash, string Name, Contour[] Items);

    private sealed record Contour(
        (double X, double Y)[] Points,
        bool Closed);
}
