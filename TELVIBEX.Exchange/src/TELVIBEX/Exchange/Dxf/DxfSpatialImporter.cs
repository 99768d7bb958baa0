/*
 * Imports the 3D content of a DXF drawing as model bodies. A cheap group-code scan first checks
 * whether the file holds any spatial entity type. Only then is the full document read with
 * ACadSharp and the model space walked recursively through block inserts. Each entity is mapped
 * through a composed position function: faces and meshes go into one shared DxfMeshBuilder, and
 * ACIS solids and surfaces are read into OCCT shapes. The shapes are then turned into bodies in a
 * single result. A failure other than cancellation is logged and returned as a failure result,
 * with a shortened message, rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;
using Entity = ACadSharp.Entities.Entity;
using Face = ACadSharp.Entities.Face3D;
using Mesh = ACadSharp.Entities.Mesh;
using Ellipse = ACadSharp.Entities.Ellipse;
using PolyfaceMesh = ACadSharp.Entities.PolyfaceMesh;
using PolygonMesh = ACadSharp.Entities.PolygonMesh;
using Surface = ACadSharp.Entities.Surface;
using XYZ = CSMath.XYZ;
using Body = TELVIBEX.Core.Topology.Body;
using Solid = TELVIBEX.Core.Shapes.Solid;
using Diagnostics = TELVIBEX.Core.Diagnostics;
using Localization = TELVIBEX.Resources.Localization;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Dxf {
    /// <summary>
    /// Registered for the "dxf" extension; reports mesh and solid import, unit handling and
    /// background reading.
    /// </summary>
    internal sealed class DxfSpatialImporter : ModelImporterBase {
        /// <summary>
        /// Called on each import; a result of exactly 1.0 (within 1e-9) means the header units
        /// decide the scale instead.
        /// </summary>
        private Func<double> importScale;

        public DxfSpatialImporter(Func<double> importScale) {
            this.importScale = importScale;
            Extensions = new[] { "dxf" };
            Capabilities = new ModelImportCapabilities {
                Kind = ModelImportKind.Mesh | ModelImportKind.Solid,
                SupportsUnits = true,
                SupportsBackgroundRead = true
            };
        }

        public override string Description => Localization.Tr.T("Exchange_DxfSpatialDescription");
        public override string[] Extensions { get; }
        public override ModelImportCapabilities Capabilities { get; }

        /// <summary>
        /// Public entry point: requires spatial geometry, so an empty file becomes the DXF_3D_EMPTY
        /// failure rather than null.
        /// </summary>
        public override ModelImportResult Import(ModelImportRequest request) =>
            TryImport(request, out _, true);

        /// <summary>
        /// With requireSpatialGeometry false, a file without 3D content returns null instead of a
        /// failure, and hasPlanarGeometry reports whether 2D entities such as lines or text were
        /// seen.
        /// </summary>
        internal ModelImportResult TryImport(ModelImportRequest request, out bool hasPlanarGeometry,
            bool requireSpatialGeometry = false) {
            hasPlanarGeometry = false;
            var token = request.CancellationToken;
            try {
                // The pre-scan avoids a full ACadSharp read for files with no spatial entity type;
                // a missing file takes the same path.
                if (!File.Exists(request.FileName) || !ContainsSpatialEntities(request.FileName, token)) {
                    return requireSpatialGeometry ? NoGeometry() : null;
                }
                if (!TryValidateRequest(request, out var info, out var error)) {
                    return error;
                }
                request.Progress?.Report(Description);
                using var cadReader = new ACadSharp.IO.DxfReader(info.FullName);
                var document = cadReader.Read();
                token.ThrowIfCancellationRequested();
                var factor = importScale();
                // Example: importScale returns 1.0 and the header unit code is 1, so factor
                // becomes 25.4 and a coordinate of 2 becomes 50.8.
                if (Math.Abs(factor - 1.0) < 1e-9) {
                    factor = MillimetresPerUnit((int)document.Header.InsUnits);
                }
                // One mesh builder gathers the faces of every mesh-like entity across all blocks,
                // so they become at most one mesh body.
                var mesh = new DxfMeshBuilder(request);
                // Holds transformed OCCT shapes until they are wrapped in bodies; the outer
                // finally disposes any left here.
                var solids = new List<(string Name, TopoDS_Shape Shape)>();
                try {
                    // Tracks the blocks on the current insert chain so a block that re-enters
                    // itself is rejected instead of recursing forever.
                    var path = new HashSet<BlockRecord>();
                    var planar = false;

                    // position maps block-local coordinates to model coordinates, already scaled
                    // and with every enclosing insert applied.
                    void Walk(BlockRecord block, Func<XYZ, Pnt> position, CancellationToken token) {
                        // A null block or one already on the chain is fatal for the whole import,
                        // because the exception reaches the outer catch.
                        if (block == null || !path.Add(block)) {
                            throw new InvalidDataException("A DXF block reference is missing or circular.");
                        }
                        try {
                            // Computed once per block because every entity in it shares the same
                            // position mapping.
                            var reflected = IsReflected(position);
                            foreach (var entity in block.Entities) {
                                token.ThrowIfCancellationRequested();
                                switch (entity) {
                                    case Face face: {
                                        var corners = new[] {
                                            face.FirstCorner, face.SecondCorner, face.ThirdCorner, face.FourthCorner
                                        };
                                        // Equal third and fourth corners mark a triangle, so the
                                        // repeated corner is dropped instead of emitting a
                                        // degenerate quad.
                                        var indices = face.ThirdCorner.Equals(face.FourthCorner)
                                            ? new[] { 0, 1, 2 }
                                            : new[] { 0, 1, 2, 3 };
                                        mesh.AddFaces(corners.Select(position).ToArray(), new[] { indices }, reflected);
                                        break;
                                    }
                                    case Mesh subdivision:
                                        DxfSubdivisionMesh.AddTo(mesh, subdivision, position, reflected, request);
                                        break;
                                    case PolyfaceMesh polyface: {
                                        var vertices = polyface.Vertices.Select(vertex =>
                                            position(vertex.Location)).ToArray();
                                        // Face indices are 1-based, their sign is discarded and
                                        // zero means an unused slot. For example, indices (1, -3,
                                        // 4, 0) become (0, 2, 3).
                                        var faces = polyface.Faces.Select(face => new[] {
                                            face.Index1, face.Index2, face.Index3, face.Index4
                                        }.Where(index => index != 0).Select(index => Math.Abs((int)index) - 1)
                                         .ToArray());
                                        mesh.AddFaces(vertices, faces, reflected);
                                        break;
                                    }
                                    case PolygonMesh grid: {
                                        var vertices = grid.Vertices.Select(vertex =>
                                            position(vertex.Location)).ToArray();
                                        // GridFaces checks that the grid dimensions match the
                                        // vertex count before any faces are produced.
                                        mesh.AddFaces(vertices, GridFaces(grid, vertices.Length), reflected);
                                        break;
                                    }
                                    case ModelerGeometry acis when acis is Solid3D ||
                                                                     acis is Surface ||
                                                                     acis.ObjectName == "BODY": {
                                        // Checked before reading each shape, so a file with too
                                        // many ACIS entities stops early.
                                        if (solids.Count >= request.Limits.MaximumPartCount) {
                                            throw new InvalidDataException("DXF part count exceeds the model import limit.");
                                        }
                                        var bytes = acis.AcisData;
                                        if (bytes == null || bytes.Length == 0) {
                                            throw new InvalidDataException(
                                                $"{acis.ObjectName} #{acis.Handle:X} contains no readable ACIS geometry.");
                                        }
                                        if (bytes.Length > request.Limits.MaximumMetadataBytes) {
                                            throw new InvalidDataException("DXF ACIS data exceeds the model import limit.");
                                        }
                                        // The flag tells the reader whether the data comes from a
                                        // 3DSOLID entity or from a surface or BODY.
                                        var shape = DxfAcisShapeReader.Read(bytes, acis is Solid3D, request);
                                        // The untransformed shape is disposed when this case block
                                        // ends; only the transformed result is kept in solids.
                                        using var disposeShape = shape;
                                        solids.Add(($"{acis.ObjectName} #{acis.Handle:X}",
                                            TransformShape(shape, position)));
                                        break;
                                    }
                                    case Insert insertion:
                                        // Each array cell walks the block again. Its placement
                                        // transform is applied first, then the enclosing position,
                                        // so nested inserts compose from the inside out.
                                        foreach (var placement in InsertTransforms(insertion, request)) {
                                            Walk(insertion.Block, point =>
                                                position(placement.ApplyTransform(point, true)), token);
                                        }
                                        break;
                                    case Line:
                                    case Arc:
                                    case Circle:
                                    case Ellipse:
                                    case LwPolyline:
                                    case Polyline2D:
                                    case Spline:
                                    case TextEntity:
                                    case MText:
                                        // Planar entities add no geometry; they only set the flag
                                        // that TryImport reports through hasPlanarGeometry.
                                        planar = true;
                                        break;
                                }
                            }
                        } finally {
                            path.Remove(block);
                        }
                    }
                    // The root mapping is a uniform scale of model space by factor, with no
                    // rotation or offset.
                    Walk(document.ModelSpace, point => new Pnt(point.X * factor, point.Y * factor, point.Z * factor),
                        token);
                    hasPlanarGeometry = planar;
                    // Reached when only planar entities or empty blocks were found, so the result
                    // follows the requireSpatialGeometry choice.
                    if (solids.Count == 0 && !mesh.HasFaces) {
                        return requireSpatialGeometry ? NoGeometry() : null;
                    }
                    var bodies = new List<Body>();
                    var name = Path.GetFileNameWithoutExtension(info.Name);
                    var vertices = 0;
                    var triangles = 0;
                    if (mesh.HasFaces) {
                        var polygons = mesh.Build();
                        vertices = polygons.Vertices.Length;
                        triangles = polygons.TriangleCount;
                        bodies.Add(Body.CreateForImport(MeshShape.Create(polygons, info.FullName, "DXF"), name));
                    }
                    // Counts the mesh body too, so a file at the limit with solids plus a mesh is
                    // rejected here.
                    if (solids.Count + bodies.Count > request.Limits.MaximumPartCount) {
                        throw new InvalidDataException("DXF part count exceeds the model import limit.");
                    }
                    foreach (var item in solids) {
                        bodies.Add(Body.CreateForImport(Solid.Create(item.Shape), $"{name} {item.Name}"));
                    }
                    // Clearing keeps the finally block from disposing shapes already passed to
                    // Solid.Create.
                    solids.Clear();
                    token.ThrowIfCancellationRequested();
                    // Vertex and triangle counts cover only the mesh body; solids add to the body
                    // count alone.
                    return new ModelImportResult(bodies, null,
                        new ModelImportStatistics {
                            BodyCount = bodies.Count,
                            VertexCount = vertices,
                            TriangleCount = triangles
                        },
                        null, request.BodyDefaults);
                } finally {
                    // Runs on every exit; it disposes shapes only when an exception left them
                    // unconverted.
                    foreach (var item in solids) {
                        item.Shape.Dispose();
                    }
                }
            } catch (OperationCanceledException) {
                // Cancellation propagates to the caller instead of becoming a failure result.
                throw;
            } catch (Exception error) {
                Diagnostics.HardwareRuntimeLog.Write("Dxf.SpatialImportFailed", error.Message,
                    new Dictionary<string, object> {
                        ["file"] = request.FileName,
                        ["error"] = error.ToString()
                    });
                // Only the first line of the message is shown. For example, a 250-character line
                // is cut to 177 characters plus "...", giving 180.
                var detail = error.Message.Split(new[] { '\r', '\n' }, 2)[0];
                if (detail.Length > 180) {
                    detail = detail[..177] + "...";
                }
                return ModelImportResult.Failure("DXF_3D_READ_FAILED",
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Localization.Tr.T("Exchange_DxfSpatialReadFailed"), detail));
            }
        }

        private static ModelImportResult NoGeometry() => ModelImportResult.Failure("DXF_3D_EMPTY",
            Localization.Tr.T("Exchange_DxfSpatialNoGeometry"));

        /// <summary>
        /// Scans raw group-code pairs: group code 0 introduces an entity type name, and any other
        /// code is skipped. The scan stops at the first spatial type or when GroupCode turns
        /// negative at the end of input.
        /// </summary>
        private static bool ContainsSpatialEntities(string fileName, CancellationToken cancellationToken) {
            using var stream = File.OpenRead(fileName);
            var reader = new DxfReader(stream, 1.0, cancellationToken);
            try {
                while (reader.GroupCode >= 0) {
                    if (reader.GroupCode != 0) {
                        reader.Skip();
                        continue;
                    }
                    var type = reader.ReadString();
                    switch (type) {
                        case "MESH":
                        case "BODY":
                        case "3DFACE":
                        case "3DSOLID":
                        case "SURFACE":
                        case "PLANESURFACE":
                        case "SWEPTSURFACE":
                        case "NURBSSURFACE":
                        case "EXTRUDEDSURFACE":
                        case "REVOLVEDSURFACE":
                        case "LOFTEDSURFACE":
                        case "NURBSURFACE":
                            return true;
                        // A POLYLINE counts as spatial only when its group 70 flags include bit 16
                        // or bit 64. The inner loop reads its fields until the next group code 0,
                        // then the outer loop resumes.
                        case "POLYLINE":
                            while (reader.GroupCode > 0) {
                                if (reader.GroupCode == 70) {
                                    var flags = reader.ReadInteger();
                                    if ((flags & (16 | 64)) != 0) {
                                        return true;
                                    }
                                } else {
                                    reader.Skip();
                                }
                            }
                            break;
                    }
                }
                return false;
            } finally {
                reader.Close();
            }
        }

        /// <summary>
        /// Yields quads for an M by N vertex grid stored row by row. Flag bit 1 wraps rows and bit
        /// 32 wraps columns, by letting the loop reach the last index and joining it to index 0
        /// through the modulo.
        /// </summary>
        private static IEnumerable<int[]> GridFaces(PolygonMesh grid, int vertices) {
            int rows = grid.MVertexCount, columns = grid.NVertexCount;
            // The product is taken as long so huge counts cannot overflow past the check.
            if (rows < 2 || columns < 2 || (long)rows * columns != vertices) {
                throw new InvalidDataException("A DXF polygon mesh has an invalid vertex grid.");
            }
            var flags = (int)grid.Flags;
            // Example: a 3 by 4 open grid yields 2 by 3 = 6 quads; with bit 1 set it yields 3 by 3
            // = 9, and the last row joins row 0.
            for (var row = 0; row < ((flags & 1) != 0 ? rows : rows - 1); ++row) {
                for (var column = 0; column < ((flags & 32) != 0 ? columns : columns - 1); ++column) {
                    var r1 = (row + 1) % rows;
                    var c1 = (column + 1) % columns;
                    yield return new[] {
                        row * columns + column, r1 * columns + column, r1 * columns + c1,
                        row * columns + c1
                    };
                }
            }
        }

        /// <summary>
        /// Maps the unit axes and tests the sign of the triple product of their images. For
        /// example, an X scale of -1 sends the x axis to (-1,0,0), whose cross with (0,1,0) is
        /// (0,0,-1); its dot with z is -1, so the faces are marked reflected.
        /// </summary>
        private static bool IsReflected(Func<XYZ, Pnt> position) {
            var origin = position(XYZ.Zero);
            var x = new Vec(origin, position(XYZ.AxisX));
            var y = new Vec(origin, position(XYZ.AxisY));
            var z = new Vec(origin, position(XYZ.AxisZ));
            return x.Crossed(y).Dot(z) < 0d;
        }

        /// <summary>
        /// Builds a general affine OCCT transform whose columns are the images of the unit axes and
        /// whose translation is the image of the origin. This reproduces position exactly because
        /// every mapping built in this class is affine, including non-uniform or negative scales.
        /// </summary>
        private static TopoDS_Shape TransformShape(TopoDS_Shape shape, Func<XYZ, Pnt> position) {
            var origin = position(XYZ.Zero);
            var x = new Vec(origin, position(XYZ.AxisX));
            var y = new Vec(origin, position(XYZ.AxisY));
            var z = new Vec(origin, position(XYZ.AxisZ));
            var transform = new gp_GTrsf();
            transform.SetValue(1, 1, x.X);
            transform.SetValue(2, 1, x.Y);
            transform.SetValue(3, 1, x.Z);
            transform.SetValue(1, 2, y.X);
            transform.SetValue(2, 2, y.Y);
            transform.SetValue(3, 2, y.Z);
            transform.SetValue(1, 3, z.X);
            transform.SetValue(2, 3, z.Y);
            transform.SetValue(3, 3, z.Z);
            transform.SetTranslationPart(new TELVIBEX.Occt.XYZ(origin.X, origin.Y, origin.Z));
            return DxfAcisShapeReader.ApplyTransform(shape, transform);
        }

        /// <summary>
        /// Yields one block-to-parent transform per cell of the insert's rows-by-columns array;
        /// zero or negative counts are treated as 1.
        /// </summary>
        private static IEnumerable<CSMath.Transform> InsertTransforms(Insert insertion,
            ModelImportRequest request) {
            var rows = Math.Max(1, (int)insertion.RowCount);
            var columns = Math.Max(1, (int)insertion.ColumnCount);
            // Example: 40 rows by 50 columns gives 2000 placements, which fails if
            // MaximumPartCount is below 2000.
            if ((long)rows * columns > request.Limits.MaximumPartCount) {
                throw new InvalidDataException("DXF block array exceeds the model import limit.");
            }
            // A block without a base point is placed as if its base point were the origin.
            var basePoint = insertion.Block?.BlockEntity?.BasePoint ?? XYZ.Zero;
            var arbitrary = Matrix4.GetArbitraryAxis(insertion.Normal);
            var translation = CSMath.Transform.CreateTranslation(insertion.InsertPoint).Matrix;
            var rotation = CSMath.Transform.CreateRotation(XYZ.AxisZ, insertion.Rotation).Matrix;
            var scale =
                CSMath.Transform.CreateScaling(new XYZ(insertion.XScale, insertion.YScale, insertion.ZScale))
                    .Matrix;
            var basePointOffset = CSMath.Transform
                .CreateTranslation(new XYZ(-basePoint.X, -basePoint.Y, -basePoint.Z)).Matrix;
            for (var row = 0; row < rows; ++row) {
                for (var column = 0; column < columns; ++column) {
                    // The array offset sits between scale and rotation in the product, so cell
                    // spacing is rotated with the insert but not scaled. Cell (row 1, column 2)
                    // moves by (2 × ColumnSpacing, RowSpacing, 0) before rotation.
                    var array = CSMath.Transform
                        .CreateTranslation(new XYZ(column * insertion.ColumnSpacing,
                            row * insertion.RowSpacing, 0.0)).Matrix;
                    // The rightmost matrix acts first: shift by the negative base point, scale,
                    // offset the array cell, rotate about Z, move to the insert point, then apply
                    // the arbitrary-axis matrix from the insert's normal.
                    yield return new CSMath.Transform(arbitrary * translation * rotation * array *
                                                      scale * basePointOffset);
                }
            }
        }

        /// <summary>
        /// Maps the header's unit code to millimetres per drawing unit; codes not listed, including
        /// 0 and 4, give 1.0.
        /// </summary>
        private static double MillimetresPerUnit(int units) => units switch {
            1 => 25.4,
            2 => 304.8,
            3 => 1609344.0,
            5 => 10.0,
            6 => 1000.0,
            7 => 1000000.0,
            8 => 0.0000254,
            9 => 0.0254,
            10 => 914.4,
            11 => 0.0000001,
            12 => 0.000001,
            13 => 0.001,
            14 => 100.0,
            15 => 10000.0,
            16 => 100000.0,
            17 => 1000000000000.0,
            18 => 149597870700000.0,
            19 => 9460730472580800000.0,
            20 => 30856775814900000000.0,
            21 => 304.8006096012192,
            22 => 25.4000508001016,
            23 => 914.4018288036576,
            24 => 1609347.2186944373,
            _ => 1.0
        };
    }
}
