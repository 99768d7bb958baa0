/*
 * Reads 3MF and AMF mesh models, either as plain XML or from a zip archive, and turns each
 * resulting mesh into an import body. Import validates the request and calls a MeshReader
 * (ReadThreeMf and ReadAmf both match its signature). It then checks the combined counts again and
 * wraps each NamedMesh in a MeshShape and Body. Both readers load XML through _LoadXml, which caps
 * sizes, checks archive entry paths and parses with DTDs prohibited. Coordinates are scaled so
 * that the unit "millimeter" maps to a factor of 1. For 3MF, object definitions are collected
 * first and then flattened per build item through the component graph into a MeshBuilder. Running
 * totals keep all vertex, triangle and part counts within ModelImportLimits.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using CoreShape = TELVIBEX.Core.Shapes.Shape;

namespace TELVIBEX.Exchange;

internal static class XmlMeshImportHelper
{
    /// <summary>
    /// Bounds recursion in _AppendThreeMfObject. Depth starts at 0 and only depth &gt; 256 throws,
    /// so nesting levels 0 through 256 are accepted.
    /// </summary>
    private const int MaximumComponentDepth = 256;
    /// <summary>
    /// Used by _NormalizeObjectName: longer names are rejected with an exception, not truncated.
    /// </summary>
    private const int MaximumObjectNameCharacters = 1024;
    /// <summary>
    /// Returns failure results for an invalid request, for no meshes, and for the read-related
    /// exception types listed in the filter below. Cancellation and any other exception type
    /// propagate to the caller.
    /// </summary>
    public static ModelImportResult Import(
        ModelImportRequest request,
        string sourceFormat,
        MeshReader reader)
    {
        // The failure result from validation is returned unchanged. The later uses of source! rely
        // on it being set whenever validation succeeds.
        if (!ModelImporterBase.TryValidateRequest(request, out FileInfo? source, out ModelImportResult failure))
        {
            return failure;
        }

        try
        {
            // The reader enforces the limits itself, but the loop below re-checks the combined
            // totals over everything it returned.
            IReadOnlyList<NamedMesh> meshes = reader(source!, request.Limits, request.CancellationToken);
            if (meshes.Count == 0)
            {
                return ModelImportResult.Failure("XML_MESH_EMPTY", Tr.T("Exchange_MeshNoGeometry"));
            }

            // Thrown inside the try, so the InvalidDataException is turned into a *_READ_FAILED
            // result by the catch below rather than escaping.
            if (meshes.Count > request.Limits.MaximumPartCount)
            {
                throw new InvalidDataException("Model part count exceeds the import limit.");
            }

            List<Body> bodies = new(meshes.Count);
            int totalVertices = 0;
            int totalTriangles = 0;
                foreach (NamedMesh named in meshes)
                {
                    request.CancellationToken.ThrowIfCancellationRequested();
                    // Compares against the remaining budget instead of adding first, so the check
                    // itself cannot overflow. For example, with a vertex limit of 1000, 900 used
                    // and a mesh of 150, 150 > 100 and the import fails.
                    if (named.Mesh.Vertices.Length > request.Limits.MaximumVertexCount - totalVertices ||
                        named.Mesh.TriangleCount > request.Limits.MaximumTriangleCount - totalTriangles)
                    {
                        throw new InvalidDataException("Combined model geometry exceeds the import limit.");
                    }

                    MeshShape shape = MeshShape.Create(
                        named.Mesh,
                        source!.FullName,
                        sourceFormat);
                    bodies.Add(Body.CreateForImport((CoreShape)shape, named.Name));
                    // checked turns an int overflow into OverflowException, which the catch filter
                    // below reports as a read failure.
                    totalVertices = checked(totalVertices + named.Mesh.Vertices.Length);
                    totalTriangles = checked(totalTriangles + named.Mesh.TriangleCount);
                }

            return new ModelImportResult(
                bodies,
                statistics: new ModelImportStatistics
                {
                    BodyCount = bodies.Count,
                    VertexCount = totalVertices,
                    TriangleCount = totalTriangles
                });
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled import reaches the caller as cancellation, not as a failure
            // result.
            throw;
        }
        catch (Exception exception) when (exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is InvalidDataException ||
            exception is XmlException ||
            exception is FormatException ||
            exception is OverflowException)
        {
            // The code is built from the format name. For example, sourceFormat "3mf" gives
            // "3MF_READ_FAILED", and the message is filled with the upper-cased format and the
            // exception's message.
            return ModelImportResult.Failure(sourceFormat.ToUpperInvariant() + "_READ_FAILED",
                string.Format(Tr.T("Exchange_XmlMeshReadFailed"), sourceFormat.ToUpperInvariant(), exception.Message));
        }
    }

    /// <summary>
    /// Works in two passes. First every resources/object is read into a definition keyed by id.
    /// Then each build item is flattened through its components into one mesh. Because resolution
    /// waits until all definitions are read, a component may refer to an object defined later in
    /// the file.
    /// </summary>
    public static IReadOnlyList<NamedMesh> ReadThreeMf(
        FileInfo source,
        ModelImportLimits limits,
        CancellationToken cancellationToken)
    {
        // The selector accepts any entry ending in ".model". _LoadXml orders "3D/3dmodel.model"
        // first, so another .model entry is used only when that path is absent.
        XDocument document = _LoadXml(source, limits, cancellationToken, entry =>
            entry.FullName.Equals("3D/3dmodel.model", StringComparison.OrdinalIgnoreCase) ||
            entry.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase));
        XElement root = document.Root ?? throw new InvalidDataException("3MF model root is missing.");
        // The root is matched by local name only and case-insensitively, so any namespace is
        // accepted.
        if (!root.Name.LocalName.Equals("model", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("3MF model root is invalid.");
        }

        // A missing unit attribute means millimetres (scale 1). An unknown unit throws
        // InvalidDataException.
        double unitScale = _UnitScale3Mf((string?)root.Attribute("unit"));
        // These totals cover every mesh definition in the file. Each new mesh is read against the
        // budget that remains after the earlier ones.
        Dictionary<int, MeshObject> definitions = [];
        int totalVertices = 0;
        int totalTriangles = 0;
        int totalComponents = 0;

        XElement? resources = _Child(root, "resources");
        if (resources is not null)
        {
            foreach (XElement element in _Children(resources, "object"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The id must parse as an int. A repeated id is rejected instead of replacing the
                // earlier definition.
                int id = _RequiredIntAttribute(element, "id");
                if (definitions.ContainsKey(id))
                {
                    throw new InvalidDataException($"3MF object id {id} is duplicated.");
                }

                // Checked before adding, so at most MaximumPartCount definitions are kept.
                if (definitions.Count >= limits.MaximumPartCount)
                {
                    throw new InvalidDataException("3MF object count exceeds the import limit.");
                }

                // The name falls back from "name" to "partnumber" to "Object {id}" only when an
                // attribute is absent. A present but blank name becomes "Imported Mesh" in
                // _NormalizeObjectName.
                MeshObject definition = new()
                {
                    Id = id,
                    Name = _NormalizeObjectName((string?)element.Attribute("name") ??
                        (string?)element.Attribute("partnumber") ??
                        $"Object {id}")
                };
                XElement? mesh = _Child(element, "mesh");
                if (mesh is not null)
                {
                    // Passing the remaining budget makes _ReadThreeMfMesh reject a mesh that would
                    // push the file-wide totals past the limits.
                    definition.Mesh = _ReadThreeMfMesh(
                        mesh,
                        unitScale,
                        limits.MaximumVertexCount - totalVertices,
                        limits.MaximumTriangleCount - totalTriangles);
                    totalVertices = checked(totalVertices + definition.Mesh.Vertices.Length);
                    totalTriangles = checked(totalTriangles + definition.Mesh.TriangleCount);
                }

                XElement? components = _Child(element, "components");
                if (components is not null)
                {
                    foreach (XElement component in _Children(components, "component"))
                    {
                        // totalComponents counts across all objects, not per object, so the whole
                        // file may hold at most MaximumPartCount components.
                        if (totalComponents >= limits.MaximumPartCount)
                        {
                            throw new InvalidDataException("3MF component count exceeds the import limit.");
                        }

                        totalComponents++;
                        definition.Components.Add(new MeshComponent
                        {
                            ObjectId = _RequiredIntAttribute(component, "objectid"),
                            Transform = Transform3D.Parse3Mf((string?)component.Attribute("transform"), unitScale)
                        });
                    }
                }

                definitions.Add(id, definition);
            }
        }

        // Each entry yields at most one output mesh, named after its definition.
        List<(int ObjectId, string Name, Transform3D Transform)> build = [];
        XElement? buildElement = _Child(root, "build");
        if (buildElement is not null)
        {
            foreach (XElement item in _Children(buildElement, "item"))
            {
                if (build.Count >= limits.MaximumPartCount)
                {
                    throw new InvalidDataException("3MF build item count exceeds the import limit.");
                }

                int objectId = _RequiredIntAttribute(item, "objectid");
                // An unknown object id still gets a placeholder name here. The missing definition
                // is reported when the item is flattened below.
                build.Add((
                    objectId,
                    definitions.TryGetValue(objectId, out MeshObject? value) ? value.Name : $"Object {objectId}",
                    Transform3D.Parse3Mf((string?)item.Attribute("transform"), unitScale)));
            }
        }

        // Without build items, every object that has its own mesh is emitted once with the
        // identity transform. Objects made only of components are not emitted as top-level items
        // in this case.
        if (build.Count == 0)
        {
            build.AddRange(definitions.Values
                .Where(definition => definition.Mesh is not null)
                .Select(definition => (definition.Id, definition.Name, Transform3D.Identity)));
        }

        List<NamedMesh> meshes = new(build.Count);
        int usedVertexCount = 0;
        int usedTriangleCount = 0;
        // Each item gets a fresh MeshBuilder whose budget is the limits minus what earlier items
        // produced. An object instanced many times therefore cannot multiply past the limits. The
        // EmptyObjects cache also starts fresh per item.
        foreach ((int objectId, string name, Transform3D transform) in build)
        {
            cancellationToken.ThrowIfCancellationRequested();
            MeshBuilder builder = new(limits, usedVertexCount, usedTriangleCount, cancellationToken);
            // Starts with an empty recursion stack at depth 0, using the item's transform as the
            // root transform.
            _AppendThreeMfObject(objectId, transform, definitions, builder, [], 0);
            // Items whose whole tree has no triangles are dropped. If every item is dropped,
            // Import reports the empty list as XML_MESH_EMPTY.
            if (builder.TriangleCount > 0)
            {
                IndexedMesh combined = builder.Build();
                usedVertexCount = checked(usedVertexCount + combined.Vertices.Length);
                usedTriangleCount = checked(usedTriangleCount + combined.TriangleCount);
                meshes.Add(new NamedMesh(name, combined));
            }
        }

        return meshes;
    }

    /// <summary>
    /// Depth-first flattening: the object's own mesh is appended with the accumulated transform,
    /// then each component recurses with transform * component.Transform. The component's local
    /// transform therefore applies before its parent's.
    /// </summary>
    private static void _AppendThreeMfObject(
        int objectId,
        Transform3D transform,
        IReadOnlyDictionary<int, MeshObject> definitions,
        MeshBuilder builder,
        HashSet<int> recursionStack,
        int depth)
    {
        if (depth > MaximumComponentDepth)
        {
            throw new InvalidDataException("3MF component nesting exceeds the import limit.");
        }

        builder.ThrowIfCancellationRequested();
        // An object whose tree already yielded no triangles yields none again, so it is skipped.
        if (builder.EmptyObjects.Contains(objectId))
        {
            return;
        }

        if (!definitions.TryGetValue(objectId, out MeshObject? definition))
        {
            throw new InvalidDataException($"3MF object {objectId} does not exist.");
        }

        // recursionStack holds only the ids on the current path. An id reached twice on one path
        // is a cycle, but the same object reached through two sibling branches is allowed.
        if (!recursionStack.Add(objectId))
        {
            throw new InvalidDataException("3MF component graph contains a cycle.");
        }

        int trianglesBefore = builder.TriangleCount;
        if (definition.Mesh is not null)
        {
            builder.Append(definition.Mesh, transform);
        }

        foreach (MeshComponent component in definition.Components)
        {
            _AppendThreeMfObject(component.ObjectId, transform * component.Transform, definitions, builder,
                recursionStack, depth + 1);
        }

        // Removal on exit is what lets a shared sub-object be instanced again from another branch.
        recursionStack.Remove(objectId);
        // Comparing triangle counts before and after covers the object's own mesh and its whole
        // subtree. For example, an object whose only component itself added nothing is also marked
        // empty.
        if (builder.TriangleCount == trianglesBefore)
        {
            builder.EmptyObjects.Add(objectId);
        }
    }

    /// <summary>
    /// Reads 3MF vertex attributes x, y, z and triangle attributes v1, v2, v3 into an IndexedMesh.
    /// Indices are stored as read; this method checks no index range before calling Validate with
    /// the same remaining budgets.
    /// </summary>
    private static IndexedMesh _ReadThreeMfMesh(
        XElement meshElement,
        double unitScale,
        int maximumVertexCount,
        int maximumTriangleCount)
    {
        XElement? vertices = _Child(meshElement, "vertices") ?? throw new InvalidDataException("3MF mesh vertices are missing.");
        XElement[] vertexElements = _Children(vertices, "vertex").ToArray();
        // An empty vertex list is rejected, as is one longer than the remaining vertex budget.
        if (vertexElements.Length == 0 || vertexElements.Length > maximumVertexCount)
        {
            throw new InvalidDataException("3MF vertex count exceeds the import limit.");
        }

        Pnt[] points = new Pnt[vertexElements.Length];
        for (int index = 0; index < points.Length; index++)
        {
            XElement vertex = vertexElements[index];
            // Each coordinate is scaled into millimetres. For example, with unit "inch" an x of 2
            // becomes 50.8.
            points[index] = new Pnt(
                _RequiredDoubleAttribute(vertex, "x") * unitScale,
                _RequiredDoubleAttribute(vertex, "y") * unitScale,
                _RequiredDoubleAttribute(vertex, "z") * unitScale);
        }

        XElement? triangles = _Child(meshElement, "triangles") ?? throw new InvalidDataException("3MF mesh triangles are missing.");
        XElement[] triangleElements = _Children(triangles, "triangle").ToArray();
        if (triangleElements.Length == 0 || triangleElements.Length > maximumTriangleCount)
        {
            throw new InvalidDataException("3MF triangle count exceeds the import limit.");
        }

        // Triangle i occupies indices[3i] to indices[3i+2]. checked guards the length
        // multiplication against overflow.
        int[] indices = new int[checked(triangleElements.Length * 3)];
        for (int index = 0; index < triangleElements.Length; index++)
        {
            XElement triangle = triangleElements[index];
            indices[index * 3] = _RequiredIntAttribute(triangle, "v1");
            indices[index * 3 + 1] = _RequiredIntAttribute(triangle, "v2");
            indices[index * 3 + 2] = _RequiredIntAttribute(triangle, "v3");
        }

        IndexedMesh mesh = new(points, indices, null);
        mesh.Validate(maximumVertexCount, maximumTriangleCount);
        return mesh;
    }

    /// <summary>
    /// Each AMF object that has a mesh becomes one NamedMesh, with all of its volumes merged into a
    /// single index list over the shared vertices. Objects without a mesh still count toward the
    /// part limit but produce nothing.
    /// </summary>
    public static IReadOnlyList<NamedMesh> ReadAmf(
        FileInfo source,
        ModelImportLimits limits,
        CancellationToken cancellationToken)
    {
        XDocument document = _LoadXml(source, limits, cancellationToken, entry =>
            entry.FullName.EndsWith(".amf", StringComparison.OrdinalIgnoreCase));
        XElement root = document.Root ?? throw new InvalidDataException("AMF root is missing.");
        if (!root.Name.LocalName.Equals("amf", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("AMF root is invalid.");
        }

        // Uses the same factors as 3MF but also accepts "feet".
        double unitScale = _UnitScaleAmf((string?)root.Attribute("unit"));
        List<NamedMesh> meshes = [];
        int totalVertices = 0;
        int totalTriangles = 0;
        int parts = 0;
        foreach (XElement object3D in _Children(root, "object"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (parts >= limits.MaximumPartCount)
            {
                throw new InvalidDataException("AMF object count exceeds the import limit.");
            }

            // Counted before the mesh check, so mesh-less objects consume part budget too.
            parts++;
            XElement? mesh = _Child(object3D, "mesh");
            if (mesh is null)
            {
                continue;
            }

            // The part limit is reused as the cap on volumes per mesh.
            IndexedMesh combined = _ReadAmfMesh(mesh, unitScale,
                limits.MaximumVertexCount - totalVertices, limits.MaximumTriangleCount - totalTriangles,
                limits.MaximumPartCount);
            totalVertices = checked(totalVertices + combined.Vertices.Length);
            totalTriangles = checked(totalTriangles + combined.TriangleCount);
            string? rawId = (string?)object3D.Attribute("id");
            // The first metadata element with type "name" (compared case-insensitively) supplies
            // the name. Otherwise "Object {id}" is used, or "AMF Object" when the id is blank.
            // Empty metadata text becomes "Imported Mesh" on normalization.
            string? metadataName = _Children(object3D, "metadata")
                .FirstOrDefault(element => string.Equals((string?)element.Attribute("type"), "name",
                    StringComparison.OrdinalIgnoreCase))?.Value;
            metadataName ??= string.IsNullOrWhiteSpace(rawId) ? "AMF Object" : "Object " + rawId;
            string name = _NormalizeObjectName(metadataName);
            meshes.Add(new NamedMesh(name, combined));
        }

        return meshes;
    }

    /// <summary>
    /// AMF stores values as child element text rather than attributes: vertex/coordinates/x,y,z and
    /// triangle/v1,v2,v3.
    /// </summary>
    private static IndexedMesh _ReadAmfMesh(
        XElement meshElement,
        double unitScale,
        int maximumVertexCount,
        int maximumTriangleCount,
        int maximumPartCount)
    {
        XElement? vertices = _Child(meshElement, "vertices") ?? throw new InvalidDataException("AMF mesh vertices are missing.");
        XElement[] vertexElements = _Children(vertices, "vertex").ToArray();
        if (vertexElements.Length == 0 || vertexElements.Length > maximumVertexCount)
        {
            throw new InvalidDataException("AMF vertex count exceeds the import limit.");
        }

        Pnt[] points = new Pnt[vertexElements.Length];
        for (int index = 0; index < points.Length; index++)
        {
            XElement vertex = vertexElements[index];
            XElement coordinates = _Child(vertex, "coordinates") ?? throw new InvalidDataException("AMF vertex coordinates are missing.");
            points[index] = new Pnt(
                _RequiredChildDouble(coordinates, "x") * unitScale,
                _RequiredChildDouble(coordinates, "y") * unitScale,
                _RequiredChildDouble(coordinates, "z") * unitScale);
        }

        XElement[] volumeElements = _Children(meshElement, "volume").ToArray();
        if (volumeElements.Length > maximumPartCount)
        {
            throw new InvalidDataException("AMF volume count exceeds the import limit.");
        }

        // Triangles from all volumes are concatenated in document order. A mesh with no volumes
        // has zero triangles and is rejected.
        XElement[] triangleElements = volumeElements.SelectMany(volume => _Children(volume, "triangle")).ToArray();
        if (triangleElements.Length == 0 || triangleElements.Length > maximumTriangleCount)
        {
            throw new InvalidDataException("AMF triangle count exceeds the import limit.");
        }

        int[] indices = new int[checked(triangleElements.Length * 3)];
        for (int index = 0; index < triangleElements.Length; index++)
        {
            XElement triangle = triangleElements[index];
            indices[index * 3] = _RequiredChildInt(triangle, "v1");
            indices[index * 3 + 1] = _RequiredChildInt(triangle, "v2");
            indices[index * 3 + 2] = _RequiredChildInt(triangle, "v3");
        }

        IndexedMesh mesh = new(points, indices, null);
        mesh.Validate(maximumVertexCount, maximumTriangleCount);
        return mesh;
    }

    /// <summary>
    /// Returns the parsed model XML, either read directly from the file or from one selected entry
    /// of a zip archive.
    /// </summary>
    private static XDocument _LoadXml(
        FileInfo source,
        ModelImportLimits limits,
        CancellationToken cancellationToken,
        Func<ZipArchiveEntry, bool> selectEntry)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using FileStream input = source.OpenRead();
        // The smaller of the two byte limits serves both as the cap on file or entry length and as
        // the reader's character cap.
        long maximumCharacters = Math.Min(limits.MaximumSourceBytes, limits.MaximumMetadataBytes);
        // A zip archive is recognised by its leading "PK" bytes (0x50, 0x4B). A file shorter than
        // two bytes reads -1 and is treated as plain XML.
        int first = input.ReadByte();
        int second = input.ReadByte();
        // Rewinds so the XML reader or ZipArchive sees the stream from its first byte.
        input.Position = 0;
        if (first != 0x50 || second != 0x4B)
        {
            if (input.Length > maximumCharacters)
            {
                throw new InvalidDataException(string.Format(Tr.T("Exchange_ImportMetadataTooLarge"),
                    maximumCharacters));
            }

            return _ReadXml(input, maximumCharacters);
        }

        using ZipArchive archive = new(input, ZipArchiveMode.Read, leaveOpen: true);
        // An archive must hold between 1 and MaximumPartCount entries.
        if (archive.Entries.Count == 0 || archive.Entries.Count > limits.MaximumPartCount)
        {
            throw new InvalidDataException("Model archive entry count exceeds the import limit.");
        }

        // Sums the uncompressed lengths of all entries, including ones not read, against
        // MaximumSourceBytes. The subtraction form avoids overflow. For example, with a limit of
        // 100, 90 already counted and a next entry of 20, the import fails.
        long archiveBytes = 0;
        foreach (ZipArchiveEntry archiveEntry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every entry name is checked, not just the one that will be parsed.
            _ValidateArchiveEntryName(archiveEntry.FullName);
            if (archiveEntry.Length > limits.MaximumSourceBytes - archiveBytes)
            {
                throw new InvalidDataException("Model archive expands beyond the import limit.");
            }

            archiveBytes += archiveEntry.Length;
        }

        // Directory entries (empty Name) are excluded. OrderByDescending on a bool puts the
        // standard 3MF path first, and the stable sort keeps the rest in archive order before the
        // selector picks the first match.
        ZipArchiveEntry? entry = archive.Entries
            .Where(item => !string.IsNullOrEmpty(item.Name))
            .OrderByDescending(item => item.FullName.Equals("3D/3dmodel.model", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(selectEntry);
        if (entry is null)
        {
            throw new InvalidDataException("Model XML entry is missing from the archive.");
        }

        // This checks the declared entry length. MaxCharactersInDocument in _ReadXml also bounds
        // what is actually read from the decompressed stream.
        if (entry.Length > maximumCharacters)
        {
            throw new InvalidDataException(string.Format(Tr.T("Exchange_ImportMetadataTooLarge"), maximumCharacters));
        }

        using Stream xmlStream = entry.Open();
        return _ReadXml(xmlStream, maximumCharacters);
    }

    /// <summary>
    /// Rejects names that begin with a slash after backslashes become slashes, contain a ".."
    /// segment, or are rooted according to Path.IsPathRooted on the running platform. For example,
    /// "a\..\b" normalises to "a/../b" and throws.
    /// </summary>
    private static void _ValidateArchiveEntryName(string entryName)
    {
        string normalized = entryName.Replace('\\', '/');
        if (normalized.StartsWith("/", StringComparison.Ordinal) ||
            normalized.Split('/').Any(part => part == "..") ||
            Path.IsPathRooted(entryName))
        {
            throw new InvalidDataException("Model archive contains an unsafe entry path.");
        }
    }

    /// <summary>
    /// DTDs are prohibited, so a DOCTYPE raises XmlException, and with no resolver no external
    /// resources are fetched. Comments and processing instructions are dropped. Max(1, …) keeps a
    /// zero limit from becoming 0, which XmlReaderSettings treats as no limit.
    /// </summary>
    private static XDocument _ReadXml(Stream stream, long maximumCharacters)
    {
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            MaxCharactersInDocument = Math.Max(1L, maximumCharacters)
        };
        using XmlReader reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader, LoadOptions.None);
    }

    /// <summary>
    /// Returns the factor that converts the file's unit to millimetres. The match ignores case, and
    /// an unknown unit throws with the original text.
    /// </summary>
    private static double _UnitScale3Mf(string? unit)
        => (unit ?? "millimeter").ToLowerInvariant() switch
        {
            "micron" => 0.001,
            "millimeter" => 1,
            "centimeter" => 10,
            "inch" => 25.4,
            "foot" => 304.8,
            "meter" => 1000,
            _ => throw new InvalidDataException("Unsupported 3MF unit '" + unit + "'.")
        };

    private static double _UnitScaleAmf(string? unit)
        => (unit ?? "millimeter").ToLowerInvariant() switch
        {
            "micron" => 0.001,
            "millimeter" => 1,
            "centimeter" => 10,
            "inch" => 25.4,
            "feet" or "foot" => 304.8,
            "meter" => 1000,
            _ => throw new InvalidDataException("Unsupported AMF unit '" + unit + "'.")
        };

    /// <summary>
    /// Matches only direct children, by local name and ignoring case, so namespaced elements match
    /// too. Returns null when none is found.
    /// </summary>
    private static XElement? _Child(XContainer parent, string localName)
        => parent.Elements().FirstOrDefault(element => element.Name.LocalName.Equals(
            localName,
            StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<XElement> _Children(XContainer parent, string localName)
        => parent.Elements().Where(element => element.Name.LocalName.Equals(
            localName,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A missing attribute casts to null, TryParse fails and the same exception is thrown. A sign
    /// and surrounding whitespace are accepted, so negative values pass here.
    /// </summary>
    private static int _RequiredIntAttribute(XElement element, string name)
    {
        if (!int.TryParse((string?)element.Attribute(name), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int value))
        {
            throw new InvalidDataException("Required integer attribute '" + name + "' is invalid.");
        }

        return value;
    }

    /// <summary>
    /// NaN and infinities are rejected even when they parse, so every coordinate stays finite.
    /// </summary>
    private static double _RequiredDoubleAttribute(XElement element, string name)
    {
        if (!double.TryParse((string?)element.Attribute(name), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
        {
            throw new InvalidDataException("Required numeric attribute '" + name + "' is invalid.");
        }

        return value;
    }

    /// <summary>
    /// Reads the child element's text content. A missing child and unparsable text throw different
    /// messages.
    /// </summary>
    private static int _RequiredChildInt(XElement element, string name)
    {
        XElement child = _Child(element, name) ?? throw new InvalidDataException("Required AMF element '" + name + "' is missing.");
        if (!int.TryParse(child.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            throw new InvalidDataException("Required AMF integer '" + name + "' is invalid.");
        }

        return value;
    }

    private static double _RequiredChildDouble(XElement element, string name)
    {
        XElement child = _Child(element, name) ?? throw new InvalidDataException("Required AMF element '" + name + "' is missing.");
        if (!double.TryParse(child.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
            !double.IsFinite(value))
        {
            throw new InvalidDataException("Required AMF number '" + name + "' is invalid.");
        }

        return value;
    }

    /// <summary>
    /// Whitespace-only names become "Imported Mesh". Other names are returned untrimmed when within
    /// MaximumObjectNameCharacters.
    /// </summary>
    private static string _NormalizeObjectName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Imported Mesh";
        }

        if (name.Length > MaximumObjectNameCharacters)
        {
            throw new InvalidDataException("Model object name exceeds the import limit.");
        }

        return name;
    }

    /// <summary>
    /// The shape of ReadThreeMf and ReadAmf, which lets Import drive either format.
    /// </summary>
    internal delegate IReadOnlyList<NamedMesh> MeshReader(
        FileInfo source,
        ModelImportLimits limits,
        CancellationToken cancellationToken);

    /// <summary>
    /// The constructor normalizes the name, so every NamedMesh name is non-blank and within the
    /// length limit.
    /// </summary>
    internal sealed class NamedMesh
    {
        public NamedMesh(string name, IndexedMesh mesh)
        {
            Name = _NormalizeObjectName(name);
            Mesh = mesh;
        }

        public string Name { get; }

        public IndexedMesh Mesh { get; }
    }

    /// <summary>
    /// Mesh stays null for an object made only of components. Components keeps the document order,
    /// which is the order they are flattened in.
    /// </summary>
    private sealed class MeshObject
    {
        public int Id { get; init; }

        public string Name { get; init; } = null!;

        public IndexedMesh? Mesh { get; set; }

        public List<MeshComponent> Components { get; } = [];
    }

    private sealed class MeshComponent
    {
        public int ObjectId { get; init; }

        public Transform3D Transform { get; init; }
    }

    /// <summary>
    /// Collects transformed copies of meshes into one vertex list and one index list. Its budgets
    /// are the limits minus what earlier build items already used.
    /// </summary>
    private sealed class MeshBuilder
    {
        private readonly List<Pnt> _Vertices = [];
        private readonly List<int> _Indices = [];
        private readonly int _MaximumVertexCount;
        private readonly int _MaximumTriangleCount;
        private readonly CancellationToken _CancellationToken;

        public MeshBuilder(
            ModelImportLimits limits,
            int usedVertexCount,
            int usedTriangleCount,
            CancellationToken cancellationToken)
        {
            _MaximumVertexCount = limits.MaximumVertexCount - usedVertexCount;
            _MaximumTriangleCount = limits.MaximumTriangleCount - usedTriangleCount;
            _CancellationToken = cancellationToken;
        }

        public int TriangleCount => _Indices.Count / 3;

        /// <summary>
        /// Ids of objects whose subtree added no triangles. It lives per builder, so the cache
        /// covers one build item.
        /// </summary>
        public HashSet<int> EmptyObjects { get; } = [];

        public void ThrowIfCancellationRequested() => _CancellationToken.ThrowIfCancellationRequested();

        public void Append(IndexedMesh mesh, Transform3D transform)
        {
            // Both budget checks run before anything is appended, so a rejected mesh leaves the
            // builder unchanged.
            if (mesh.Vertices.Length > _MaximumVertexCount - _Vertices.Count)
            {
                throw new InvalidDataException("Combined mesh vertex count exceeds the import limit.");
            }

            if (mesh.TriangleCount > _MaximumTriangleCount - TriangleCount)
            {
                throw new InvalidDataException("Combined mesh triangle count exceeds the import limit.");
            }

            // Rebases the appended indices. For example, after a first mesh of 8 vertices, index 0
            // of the second mesh becomes 8.
            int offset = _Vertices.Count;
            for (int index = 0; index < mesh.Vertices.Length; index++)
            {
                // The mask is zero when index is a multiple of 16384, so cancellation is polled at
                // that interval rather than on every vertex.
                if ((index & 0x3FFF) == 0)
                {
                    _CancellationToken.ThrowIfCancellationRequested();
                }

                _Vertices.Add(transform.Apply(mesh.Vertices[index]));
            }

            for (int index = 0; index < mesh.Indices.Length; index++)
            {
                if ((index & 0x3FFF) == 0)
                {
                    _CancellationToken.ThrowIfCancellationRequested();
                }

                _Indices.Add(checked(offset + mesh.Indices[index]));
            }
        }

        /// <summary>
        /// Copies the collected lists into a new IndexedMesh and validates it against this
        /// builder's budgets.
        /// </summary>
        public IndexedMesh Build()
        {
            IndexedMesh mesh = new(_Vertices.ToArray(), _Indices.ToArray(), null);
            mesh.Validate(_MaximumVertexCount, _MaximumTriangleCount);
            return mesh;
        }
    }

    /// <summary>
    /// A row-major 4x4 matrix. Only the top three rows are used when applying it, with the
    /// translation held in column 3.
    /// </summary>
    private readonly struct Transform3D
    {
        public static Transform3D Identity { get; } = new(new double[]
        {
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        });

        private readonly double[] _Values;

        private Transform3D(double[] values)
        {
            _Values = values;
        }

        /// <summary>
        /// Applies the affine part to a point. For example, the identity returns the point
        /// unchanged, and a matrix with _Values[3] = 5 shifts X by 5.
        /// </summary>
        public Pnt Apply(Pnt point)
        {
            return new Pnt(
                _Values[0] * point.X + _Values[1] * point.Y + _Values[2] * point.Z + _Values[3],
                _Values[4] * point.X + _Values[5] * point.Y + _Values[6] * point.Z + _Values[7],
                _Values[8] * point.X + _Values[9] * point.Y + _Values[10] * point.Z + _Values[11]);
        }

        /// <summary>
        /// A blank or missing attribute means identity. Otherwise exactly 12 finite numbers are
        /// required, split on any whitespace.
        /// </summary>
        public static Transform3D Parse3Mf(string? text, double unitScale)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Identity;
            }

            string[] parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 12)
            {
                throw new InvalidDataException("3MF transform must contain 12 numbers.");
            }

            double[] value = parts.Select(token =>
            {
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ||
                    !double.IsFinite(number))
                {
                    throw new InvalidDataException("3MF transform contains an invalid number.");
                }

                return number;
            }).ToArray();
            // Tokens 0–8 are laid in column by column, so tokens 0, 3 and 6 form row 0. Tokens
            // 9–11 become the translation and are scaled like vertex coordinates. For example, "1
            // 0 0 0 1 0 0 0 1 10 0 0" with unit centimeter translates X by 100.
            return new Transform3D(new double[]
            {
                value[0], value[3], value[6], value[9] * unitScale,
                value[1], value[4], value[7], value[10] * unitScale,
                value[2], value[5], value[8], value[11] * unitScale,
                0, 0, 0, 1
            });
        }

        /// <summary>
        /// Standard 4x4 product, so in parent * local the local transform applies first. For
        /// example, a parent translation of 5 in X combined with a local translation of 1 gives a
        /// translation of 6.
        /// </summary>
        public static Transform3D operator *(
            Transform3D parent,
            Transform3D local)
        {
            double[] multiplied = new double[16];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    for (int index = 0; index < 4; index++)
                    {
                        multiplied[row * 4 + column] +=
                            parent._Values[row * 4 + index] *
                            local._Values[index * 4 + column];
                    }
                }
            }

            return new Transform3D(multiplied);
        }
    }
}
