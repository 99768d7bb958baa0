/*
 * Checks the external files that OBJ, glTF/GLB and VRML sources point to before a mesh reader
 * opens them, then turns the meshes that are read into import bodies. TryValidate picks a scanner
 * by file extension, and every reference a scanner finds goes through one shared
 * ValidationContext. That context resolves the reference against the source's folder, blocks
 * rooted, absolute-URI, escaping or reparse-point paths, and adds up dependency sizes against the
 * limits. A failure is thrown as DependencyGuardException and turned into a diagnostic.
 * OcctMeshExchangerBase.Import runs this guard first, then reads, triangulates, checks limits and
 * optionally scales the mesh, while the PLY importer uses its own reader without the guard.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using TELVIBEX.Resources.Localization;
using Localization = TELVIBEX.Resources.Localization;

namespace TELVIBEX.Exchange;

/// <summary>
/// Returning true lets the import go ahead, and false always comes with an error diagnostic;
/// validation works by throwing from deep inside the scanners and catching once in TryValidate.
/// </summary>
internal static class ModelDependencyGuard
{
    /// <summary>
    /// Convenience overload that throws away the name of a missing glTF buffer.
    /// </summary>
    public static bool TryValidate(FileInfo source, ModelImportLimits? limits, out ModelImportDiagnostic? diagnostic) => TryValidate(source, limits, out diagnostic, out _);

    public static bool TryValidate(
        FileInfo source,
        ModelImportLimits? limits,
        out ModelImportDiagnostic? diagnostic,
        out string? missingGltfBuffer)
    {
        diagnostic = null;
        missingGltfBuffer = null;
        // A null source, or one with no directory, skips every check and is allowed.
        if (source?.DirectoryName == null) return true;
        try
        {
            var context = new ValidationContext(source, limits);
            // Extensions not listed below fall through with no checks and return true; lowercasing
            // makes the match case-insensitive.
            switch (source.Extension.ToLowerInvariant())
            {
                case ".obj":
                    _ValidateObj(context);
                    break;
                case ".gltf":
                    // A .gltf file is itself JSON metadata, so its whole length is checked against
                    // the metadata limit before it is parsed into memory.
                    context.ValidateMetadataLength(source.Length);
                    using (var stream = source.OpenRead())
                    using (var document = JsonDocument.Parse(stream))
                        _ValidateGltfJson(context, document.RootElement);
                    break;
                case ".glb":
                    _ValidateGlb(context);
                    break;
                case ".wrl":
                case ".vrml":
                    _ValidateVrml(context);
                    break;
            }

            // Only the glTF scanner sets this: the first buffer that resolved inside the root but
            // does not exist on disk.
            missingGltfBuffer = context.MissingGltfBuffer;
            return true;
        }
        catch (DependencyGuardException exception)
        {
            diagnostic = new ModelImportDiagnostic(ModelImportDiagnosticSeverity.Error, exception.Code, exception.Message, exception.SourceObject);
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Any I/O or access error while scanning becomes one generic unavailable-dependency
            // error.
            diagnostic = new ModelImportDiagnostic(ModelImportDiagnosticSeverity.Error, "IMPORT_DEPENDENCY_UNAVAILABLE", exception.Message);
            return false;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            // The owning provider reports the malformed container itself.
            return true;
        }
    }

    /// <summary>
    /// Scans OBJ lines that start with "mtllib" followed by whitespace; a bare "mtllib" or
    /// "mtllibx" is skipped. Each library it names is validated and, if it exists, size-checked as
    /// metadata and searched for texture directives, whose paths resolve from the library's own
    /// folder.
    /// </summary>
    private static void _ValidateObj(ValidationContext context)
    {
        foreach (var rawLine in File.ReadLines(context.Source.FullName))
        {
            var line = rawLine.TrimStart();
            // The Length == 6 test comes before line[6] so that a bare "mtllib" cannot index past
            // the end.
            if (!line.StartsWith("mtllib", StringComparison.OrdinalIgnoreCase) || line.Length == 6 || !char.IsWhiteSpace(line[6]))
                continue;

            var libraries = line[7..].Trim();
            foreach (var reference in _SplitObjLibraryList(context, libraries))
            {
                var materialPath = context.ValidateReference(reference);
                // A missing library is still recorded by ValidateReference, but it is not scanned;
                // the reader reports it later.
                if (materialPath == null || !File.Exists(materialPath)) continue;
                context.ValidateMetadataLength(new FileInfo(materialPath).Length);
                foreach (var materialLine in File.ReadLines(materialPath))
                {
                    if (!_IsMtlTextureDirective(materialLine.TrimStart(), out var value)) continue;
                    // Catches a drive, UNC, URI or parent-relative path anywhere in the option
                    // text: for "-bm 1 C:\my tex.png" the last token is only "tex.png", but this
                    // match captures "C:\my tex.png" and so it gets blocked.
                    var embeddedPath = _EmbeddedPathRegex.Match(value);
                    if (embeddedPath.Success)
                        context.ValidateReference(embeddedPath.Groups["path"].Value.Trim('"', '\''), Path.GetDirectoryName(materialPath));
                    // Also validated on its own, because a plain relative texture name does not
                    // match the embedded-path pattern.
                    var resourcePath = _ExtractLastPathToken(value);
                    if (!string.IsNullOrWhiteSpace(resourcePath))
                        context.ValidateReference(resourcePath, Path.GetDirectoryName(materialPath));
                }
            }
        }
    }

    /// <summary>
    /// Decides how to split an mtllib argument: a fully quoted value is one name; otherwise the
    /// whole value is tried as one existing file, so "my lib.mtl" stays whole; otherwise it is
    /// split on whitespace, so "a.mtl b.mtl" gives two names.
    /// </summary>
    private static IEnumerable<string> _SplitObjLibraryList(ValidationContext context, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        // Length > 1 keeps a lone quote character from being taken as an empty quoted pair.
        if (value.Length > 1 && (value[0] == '"' && value[^1] == '"' || value[0] == '\'' && value[^1] == '\''))
        {
            yield return value[1..^1];
            yield break;
        }

        // Non-throwing probe: a blocked whole value only moves on to splitting, and each part is
        // then validated, and thrown on, by the caller.
        var resolved = context.ResolveWithinRoot(value, throwOnBlocked: false);
        if (resolved != null && File.Exists(resolved))
        {
            yield return value;
            yield break;
        }

        foreach (var item in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            yield return item;
    }

    /// <summary>
    /// Accepts any "map_" prefix plus bump, disp, decal and refl, and returns the trimmed text
    /// after the first space or tab; comments, blank lines and directives with no argument give
    /// false.
    /// </summary>
    private static bool _IsMtlTextureDirective(string line, out string value)
    {
        value = string.Empty;
        if (string.IsNullOrWhiteSpace(line) || line[0] == '#')
        {
            return false;
        }

        var separator = line.IndexOfAny([' ', '\t']);
        // -1 means the directive has no argument; 0 cannot occur after the caller's TrimStart.
        if (separator <= 0)
        {
            return false;
        }

        var directive = line[..separator];
        if (!directive.StartsWith("map_", StringComparison.OrdinalIgnoreCase)
            && !directive.Equals("bump", StringComparison.OrdinalIgnoreCase)
            && !directive.Equals("disp", StringComparison.OrdinalIgnoreCase)
            && !directive.Equals("decal", StringComparison.OrdinalIgnoreCase)
            && !directive.Equals("refl", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        value = line[(separator + 1)..].Trim();
        return value.Length > 0;
    }

    // mtllib and texture directives may contain options after the actual path,
    // including Windows paths with spaces.  Prefer the final quoted token and
    // otherwise treat the last whitespace-separated token as the texture path.
    private static string? _ExtractLastPathToken(string value)
    {
        var lastQuote = value.LastIndexOfAny(['"', '\'']);
        // Index 0 cannot close a pair, so a quote there is ignored. For -o 0 "my tex.png" the last
        // quote pairs with the one before it and gives my tex.png.
        if (lastQuote > 0)
        {
            var quote = value[lastQuote];
            // Looks only for the same quote character, so a single quote and a double quote never
            // pair up.
            var start = value.LastIndexOf(quote, lastQuote - 1);
            if (start >= 0)
            {
                return value[(start + 1)..lastQuote];
            }
        }

        var tokens = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length == 0 ? null : tokens[^1];
    }

    /// <summary>
    /// Only the uri fields of the buffers and images arrays are checked.
    /// </summary>
    private static void _ValidateGltfJson(ValidationContext context, JsonElement root)
    {
        _ValidateGltfUriArray(context, root, "buffers");
        _ValidateGltfUriArray(context, root, "images");
    }

    /// <summary>
    /// Entries that are not objects, have no string uri or have a blank uri are skipped; data: URIs
    /// come back as null from ValidateReference.
    /// </summary>
    private static void _ValidateGltfUriArray(ValidationContext context, JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("uri", out var uri)
                || uri.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var reference = uri.GetString();
            if (string.IsNullOrWhiteSpace(reference))
            {
                continue;
            }

            var resolved = context.ValidateReference(reference);
            // Only the first missing buffer is kept, as a path relative to the root, so that a
            // later read failure can be explained.
            if (propertyName == "buffers"
                && context.MissingGltfBuffer == null
                && resolved != null
                && !File.Exists(resolved))
            {
                context.MissingGltfBuffer = Path.GetRelativePath(context.RootDirectory, resolved);
            }
        }
    }

    /// <summary>
    /// Walks the binary container, a 12-byte header then chunks that each have an 8-byte header,
    /// until it reaches the JSON chunk. Any odd or malformed layout just returns and leaves error
    /// reporting to the reader.
    /// </summary>
    private static void _ValidateGlb(ValidationContext context)
    {
        using var stream = context.Source.OpenRead();
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        // At least 20 bytes are needed, the header plus one chunk header; the first word must
        // equal the expected constant and the version must be 2, read in that order because ||
        // short-circuits.
        if (stream.Length < 20 || reader.ReadUInt32() != 0x46546C67 || reader.ReadUInt32() != 2)
        {
            return;
        }

        var totalLength = reader.ReadUInt32();
        // A declared length larger than the real file stops the scan.
        if (totalLength > stream.Length)
        {
            return;
        }

        while (stream.Position + 8 <= totalLength)
        {
            var chunkLength = reader.ReadUInt32();
            var chunkType = reader.ReadUInt32();
            // A chunk longer than what is left of the declared length stops the scan: with
            // totalLength 100 and position 20, a chunkLength of 90 is over 80 and returns.
            if (chunkLength > totalLength - stream.Position)
            {
                return;
            }

            if (chunkType == 0x4E4F534A)
            {
                // The size is checked against the metadata limit before the chunk bytes are read
                // into memory.
                context.ValidateMetadataLength(chunkLength);
                var json = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(checked((int)chunkLength)))
                    .TrimEnd('\0', ' ', '\t', '\r', '\n');
                using var document = JsonDocument.Parse(json);
                _ValidateGltfJson(context, document.RootElement);
                // Only the first JSON chunk is looked at.
                return;
            }

            // Chunks of other types are skipped without being read.
            stream.Seek(chunkLength, SeekOrigin.Current);
        }
    }

    /// <summary>
    /// Runs three passes per line. Bracketed url lists are tracked across lines through inUrlList,
    /// quoted url values are matched directly, and an unquoted url is used only when the line has
    /// no quoted one. For example, url [ "a.png" followed by "b.png" ] on the next line checks
    /// a.png, keeps the list open, then checks b.png and closes it.
    /// </summary>
    private static void _ValidateVrml(ValidationContext context)
    {
        var inUrlList = false;
        foreach (var line in File.ReadLines(context.Source.FullName))
        {
            // Every quoted entry of a bracketed url list is checked, even when the list spans
            // several lines.
            var position = 0;
            while (position < line.Length)
            {
                if (!inUrlList)
                {
                    var listStart = _UrlListStartRegex.Match(line, position);
                    if (!listStart.Success) break;
                    position = listStart.Index + listStart.Length;
                    inUrlList = true;
                }

                var listEnd = line.IndexOf(']', position);
                var segment = listEnd < 0 ? line[position..] : line[position..listEnd];
                foreach (Match item in _QuotedStringRegex.Matches(segment))
                    context.ValidateReference(item.Groups["path"].Value);
                if (listEnd < 0) break;
                inUrlList = false;
                position = listEnd + 1;
            }

            // This overlaps with the list pass for the first entry, but the context's set makes
            // sure a file's bytes are counted only once.
            var quotedReferences = _QuotedUrlRegex.Matches(line);
            foreach (Match reference in quotedReferences)
            {
                context.ValidateReference(reference.Groups["path"].Value);
            }

            if (quotedReferences.Count == 0)
            {
                // Only the first unquoted url on the line is taken.
                var unquotedReference = _UnquotedUrlRegex.Match(line);
                if (unquotedReference.Success)
                {
                    context.ValidateReference(unquotedReference.Groups["path"].Value);
                }
            }
        }
    }

    /// <summary>
    /// url, optionally followed by '[', then one quoted path: a single url or the first entry of a
    /// list.
    /// </summary>
    private static readonly Regex _QuotedUrlRegex = new(
        @"\burl\s*(?:\[\s*)?[""'](?<path>[^""']+)[""']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex _UrlListStartRegex = new(
        @"\burl\s*\[",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Any quoted string; it is applied only to the segment inside an open url list.
    /// </summary>
    private static readonly Regex _QuotedStringRegex = new(
        @"[""'](?<path>[^""']+)[""']",
        RegexOptions.Compiled);

    /// <summary>
    /// The lookahead rules out the list form; the path stops at whitespace, a comma, ']' or '}'.
    /// </summary>
    private static readonly Regex _UnquotedUrlRegex = new(
        @"\burl\s+(?!\[)(?<path>[^\s,\]}]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Captures from the beginning, whitespace or a quote, starting at a drive letter, two slashes,
    /// one slash, an http, https or file scheme, or "../", and runs to the end of the text.
    /// </summary>
    private static readonly Regex _EmbeddedPathRegex = new(
        @"(?:^|[\s""'])(?<path>(?:[a-z]:[\\/]|[\\/]{2}|/|(?:https?|file):|\.\.[\\/]).*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// State for one validation call: the root folder, the dependency paths already seen and the
    /// running total of their bytes.
    /// </summary>
    private sealed class ValidationContext
    {
        private readonly string _RootPrefix;
        /// <summary>
        /// Case-insensitive, so a file named twice, even in different case, counts toward the byte
        /// budget only once.
        /// </summary>
        private readonly HashSet<string> _Dependencies = new(StringComparer.OrdinalIgnoreCase);
        private readonly long _MaximumDependencyBytes;
        private readonly long _MaximumMetadataBytes;
        private long _DependencyBytes;

        public ValidationContext(FileInfo source, ModelImportLimits? limits)
        {
            Source = source;
            RootDirectory = Path.GetFullPath(source.DirectoryName!);
            // The trailing separator keeps a sibling folder such as "/models2" from passing a
            // prefix test against "/models".
            _RootPrefix = RootDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // With no limits the defaults are 256 MiB for dependencies and 64 MiB for metadata,
            // and the metadata cap never exceeds the dependency cap.
            _MaximumDependencyBytes = limits?.MaximumSourceBytes ?? 256L * 1024 * 1024;
            _MaximumMetadataBytes = Math.Min(_MaximumDependencyBytes, limits?.MaximumMetadataBytes ?? 64L * 1024 * 1024);
        }

        public FileInfo Source { get; }

        public string RootDirectory { get; }

        public string? MissingGltfBuffer { get; set; }

        /// <summary>
        /// Throws instead of returning false, which unwinds straight to TryValidate.
        /// </summary>
        public void ValidateMetadataLength(long length)
        {
            if (length <= _MaximumMetadataBytes)
            {
                return;
            }

            throw new DependencyGuardException(
                "IMPORT_METADATA_TOO_LARGE",
                string.Format(Localization.Tr.T("Exchange_ImportMetadataTooLarge"), _MaximumMetadataBytes),
                Source.Name);
        }

        /// <summary>
        /// Returns the resolved path, or null for blank and data: references, and throws if the
        /// reference is blocked; a path that does not exist is returned but adds no bytes.
        /// </summary>
        public string? ValidateReference(string reference, string? baseDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(reference)
                || reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var fullPath = ResolveWithinRoot(reference, throwOnBlocked: true, baseDirectory);
            if (fullPath != null && _Dependencies.Add(fullPath) && File.Exists(fullPath))
            {
                var length = new FileInfo(fullPath).Length;
                // Compared as a subtraction so the sum cannot overflow: with a 256 MiB limit and
                // 200 MiB used, a 60 MiB file is over the remaining 56 and throws.
                if (length > _MaximumDependencyBytes - _DependencyBytes)
                {
                    throw new DependencyGuardException(
                        "IMPORT_DEPENDENCY_TOO_LARGE",
                        string.Format(Localization.Tr.T("Exchange_ExternalDependencyTooLarge"), _MaximumDependencyBytes),
                        reference);
                }

                _DependencyBytes += length;
            }

            return fullPath;
        }

        /// <summary>
        /// Percent-decodes first so that "%2e%2e/" becomes "../" before the containment check; NUL
        /// characters, rooted paths and absolute URIs are blocked outright.
        /// </summary>
        public string? ResolveWithinRoot(string reference, bool throwOnBlocked, string? baseDirectory = null)
        {
            try
            {
                var normalized = Uri.UnescapeDataString(reference.Trim().Trim('"', '\''));
                if (normalized.IndexOf('\0') >= 0
                    || Path.IsPathRooted(normalized)
                    || Uri.TryCreate(normalized, UriKind.Absolute, out _))
                {
                    return _Blocked(reference, throwOnBlocked);
                }

                // Resolves from baseDirectory, such as an MTL file's folder, or else from the
                // root, after turning alternate separators into the platform's own.
                var fullPath = Path.GetFullPath(
                    Path.Combine(baseDirectory ?? RootDirectory, normalized.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)));
                // The target must stay under the source's root even when baseDirectory is a
                // subfolder: with root /m, "../x.png" becomes /x.png and fails the "/m/" prefix.
                if (!fullPath.StartsWith(_RootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return _Blocked(reference, throwOnBlocked);
                }

                return _ContainsReparsePoint(fullPath)
                    ? _Blocked(reference, throwOnBlocked)
                    : fullPath;
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or UriFormatException)
            {
                // The source is invalid or non-local.  Treat outside/opaque
                // references as blocked so a malicious document cannot make the
                // containing application depend on arbitrary URI resolution.
                return _Blocked(reference, throwOnBlocked);
            }
        }

        /// <summary>
        /// Walks each path segment from the root toward the target and returns true at the first
        /// existing segment marked as a reparse point, such as a linked subfolder. It stops at the
        /// first segment that does not exist, since nothing below it can exist either; the root
        /// itself is not tested.
        /// </summary>
        private bool _ContainsReparsePoint(string fullPath)
        {
            var relativePath = Path.GetRelativePath(RootDirectory, fullPath);
            var current = RootDirectory;
            foreach (var part in relativePath.Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, part);
                if (!File.Exists(current) && !Directory.Exists(current))
                {
                    break;
                }

                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static string? _Blocked(string reference, bool throwOnBlocked)
        {
            // The non-throwing mode serves only the probe in _SplitObjLibraryList.
            if (!throwOnBlocked)
            {
                return null;
            }

            throw new DependencyGuardException(
                "IMPORT_DEPENDENCY_BLOCKED",
                string.Format(Localization.Tr.T("Exchange_ExternalDependencyBlocked"), reference),
                reference);
        }
    }

    /// <summary>
    /// Carries the diagnostic code and the offending reference or file name up to TryValidate.
    /// </summary>
    private sealed class DependencyGuardException : Exception
    {
        public DependencyGuardException(string code, string message, string sourceObject) : base(message)
        {
            Code = code;
            SourceObject = sourceObject;
        }

        public string Code { get; }

        public string SourceObject { get; }
    }
}

/// <summary>
/// Shared import path for formats read through the native exchange reader; subclasses give the
/// format and an optional coordinate scale.
/// </summary>
public abstract class OcctMeshExchangerBase : ModelImporterBase
{
    protected abstract DataExchangeFormat ExchangeFormat { get; }

    protected virtual double CoordinateScale => 1.0;

    /// <summary>
    /// Any exception while probing the native provider counts as unavailable, so registration is
    /// skipped.
    /// </summary>
    protected static bool IsProviderAvailable(DataExchangeFormat format)
    {
        try
        {
            return DataExchangeReader.IsFormatAvailable(format);
        }
        catch
        {
            return false;
        }
    }

    public override ModelImportResult Import(ModelImportRequest request)
    {
        if (!TryValidateRequest(request, out var source, out var failure)) return failure!;
        // The guard runs before the native reader touches the file; on failure the result has no
        // bodies, only that diagnostic.
        if (!ModelDependencyGuard.TryValidate(source, request.Limits, out var dependencyFailure, out var missingGltfBuffer))
            return new ModelImportResult([], [dependencyFailure!], null, null, null);
        try
        {
            // Cancellation is checked before and after the read, because the read itself is not
            // given the token.
            request.CancellationToken.ThrowIfCancellationRequested();
            using var reader = new DataExchangeReader(ExchangeFormat);
            if (!reader.ReadFromFile(source.FullName))
            {
                // When the guard saw a missing buffer, that specific message takes priority over
                // the reader's own error.
                if (missingGltfBuffer != null)
                {
                    return ModelImportResult.Failure(
                        "IMPORT_GLTF_BUFFER_MISSING",
                        string.Format(Localization.Tr.T("Exchange_GltfBufferMissing"), missingGltfBuffer));
                }

                return ModelImportResult.Failure("MESH_READ_FAILED", string.IsNullOrWhiteSpace(reader.LastError)
                    ? Localization.Tr.T("Exchange_MeshReadFailed") : reader.LastError);
            }
            request.CancellationToken.ThrowIfCancellationRequested();

            var shape = reader.GetRootShape();
            if (shape == null || shape.IsNull()) return ModelImportResult.Failure("MESH_EMPTY", Localization.Tr.T("Exchange_MeshNoGeometry"));
            var triangulation = TriangulationHelper.GetTriangulation(shape, getNormals: true);
            if (triangulation?.Vertices == null || triangulation.Indices == null || triangulation.TriangleCount == 0)
                return ModelImportResult.Failure("MESH_TRIANGULATION_EMPTY", Localization.Tr.T("Exchange_MeshNoGeometry"));
            // Limits are checked on the raw triangulation before any copying or scaling, and
            // mesh.Validate checks them again on the built mesh.
            if (triangulation.Vertices.Length > request.Limits.MaximumVertexCount || triangulation.TriangleCount > request.Limits.MaximumTriangleCount)
                return ModelImportResult.Failure("MESH_LIMIT_EXCEEDED", string.Format(Localization.Tr.T("Exchange_MeshLimitExceeded"), triangulation.Vertices.Length, triangulation.TriangleCount));
            var vertices = triangulation.Vertices;
            // Scaling copies into a new array; normals are passed through unchanged. With a scale
            // of 0.001, a vertex at (1000, 0, 250) becomes (1, 0, 0.25).
            if (Math.Abs(CoordinateScale - 1.0) > 1e-15)
            {
                vertices = new TELVIBEX.Occt.Pnt[triangulation.Vertices.Length];
                for (var index = 0; index < vertices.Length; index++)
                {
                    var point = triangulation.Vertices[index];
                    vertices[index] = new TELVIBEX.Occt.Pnt(
                        point.X * CoordinateScale,
                        point.Y * CoordinateScale,
                        point.Z * CoordinateScale);
                }
            }

            var mesh = new IndexedMesh(
                vertices,
                triangulation.Indices,
                triangulation.Normals);
            mesh.Validate(request.Limits.MaximumVertexCount, request.Limits.MaximumTriangleCount);
            // The lowercase extension without its dot is stored along with the source path.
            var extension = Path.GetExtension(source.Name)?.TrimStart('.').ToLowerInvariant();
            var body = Body.CreateForImport(MeshShape.Create(mesh, source.FullName, extension), Path.GetFileNameWithoutExtension(source.Name));
            return new ModelImportResult([body], null, new ModelImportStatistics { BodyCount = 1, VertexCount = mesh.Vertices.Length, TriangleCount = mesh.TriangleCount }, null, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { return ModelImportResult.Failure("MESH_EXCEPTION", exception.Message); }
    }

    public override ModelImportCapabilities Capabilities { get; } = new() { Kind = ModelImportKind.MeshOnly, SupportsUnits = true };
}

public sealed class ObjExchanger : OcctMeshExchangerBase
{
    public override string[] Extensions { get; } = ["obj"];
    public override string Description => Localization.Tr.T("Exchange_ObjDescription");
    protected override DataExchangeFormat ExchangeFormat => DataExchangeFormat.Obj;
    /// <summary>
    /// OBJ coordinates are multiplied by 0.001 in the base Import.
    /// </summary>
    protected override double CoordinateScale => 0.001;
    [AutoRegister]
    internal static void Register()
    {
        // Registered only when the native provider reports OBJ support.
        if (IsProviderAvailable(DataExchangeFormat.Obj)) ExchangeRegistry.Register(new ObjExchanger());
    }
}

public sealed class GltfExchanger : OcctMeshExchangerBase
{
    /// <summary>
    /// Both extensions use one reader format; the guard still tells .gltf from .glb by extension.
    /// </summary>
    public override string[] Extensions { get; } = ["gltf", "glb"];
    public override string Description => Localization.Tr.T("Exchange_GltfDescription");
    protected override DataExchangeFormat ExchangeFormat => DataExchangeFormat.Gltf;
    [AutoRegister]
    internal static void Register()
    {
        if (IsProviderAvailable(DataExchangeFormat.Gltf)) ExchangeRegistry.Register(new GltfExchanger());
    }
}

public sealed class VrmlExchanger : OcctMeshExchangerBase
{
    public override string[] Extensions { get; } = ["wrl", "vrml"];
    public override string Description => Localization.Tr.T("Exchange_VrmlDescription");
    protected override DataExchangeFormat ExchangeFormat => DataExchangeFormat.Vrml;
    [AutoRegister]
    internal static void Register()
    {
        if (IsProviderAvailable(DataExchangeFormat.Vrml)) ExchangeRegistry.Register(new VrmlExchanger());
    }
}

/// <summary>
/// Reads PLY through a managed reader and skips the dependency guard; it does not support units.
/// </summary>
public sealed class PlyExchanger : ModelImporterBase
{
    public override string[] Extensions { get; } = ["ply"];
    public override string Description => Localization.Tr.T("Exchange_PlyDescription");
    public override ModelImportCapabilities Capabilities { get; } = new() { Kind = ModelImportKind.MeshOnly, SupportsUnits = false };
    [AutoRegister]
    internal static void Register() => ExchangeRegistry.Register(new PlyExchanger());

    public override ModelImportResult Import(ModelImportRequest request)
    {
        if (!TryValidateRequest(request, out var source, out var failure)) return failure!;
        try
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            // The reader gets the limits and cancellation token and applies them itself.
            var mesh = PlyMeshReader.Read(source.FullName, request.Limits, request.CancellationToken);
            var body = Body.CreateForImport(MeshShape.Create(mesh, source.FullName, "ply"), Path.GetFileNameWithoutExtension(source.Name));
            return new ModelImportResult([body], null, new ModelImportStatistics { BodyCount = 1, VertexCount = mesh.Vertices.Length, TriangleCount = mesh.TriangleCount }, null, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or FormatException or OverflowException)
        {
            return ModelImportResult.Failure("PLY_READ_FAILED", string.Format(Localization.Tr.T("Exchange_PlyReadFailed"), exception.Message));
        }
    }
}
