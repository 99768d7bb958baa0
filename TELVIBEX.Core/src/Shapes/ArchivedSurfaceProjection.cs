/*
 * Keeps a 3D projection result as BRep binary, together with SHA-256 fingerprints of the artwork
 * and target model and the artwork-to-model transform. Reuse is allowed only while those inputs
 * are unchanged. Create moves the geometry into the artwork's local frame and records the
 * fingerprints. Matches recomputes them and compares, and GetGeometry reads the binary back
 * lazily. Model hashes are cached per byte-array instance.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public sealed class ArchivedSurfaceProjection
    {
        /// <summary>
        /// Keyed by the array object rather than its content, so a cached hash lives as long as
        /// that array and is reused only for the same instance.
        /// </summary>
        private static readonly ConditionalWeakTable<byte[], string> ModelHashes = new ConditionalWeakTable<byte[], string>();
        private TopoDS_Shape _Geometry;

        [SerializeMember]
        public byte[] Data { get; private set; }

        [SerializeMember]
        public string ArtworkHash { get; private set; }

        [SerializeMember]
        public string ModelHash { get; private set; }

        /// <summary>
        /// Holds 12 values, rows 1 to 3 and columns 1 to 4 of the transform, in row-major order.
        /// </summary>
        [SerializeMember]
        public double[] SourceToModel { get; private set; }

        [SerializeMember]
        public bool ContainsFill { get; private set; }

        /// <summary>
        /// Requires a non-null artwork, non-empty geometry, and either no target or a target whose
        /// shape is a Solid with data; otherwise it throws. The geometry is stored in artwork-local
        /// coordinates, and SourceToModel = mapping⁻¹ · source.
        /// </summary>
        public static ArchivedSurfaceProjection Create(
            PathCurve artwork,
            Body target,
            TopoDS_Shape geometry,
            bool containsFill)
        {
            if (artwork == null) throw new ArgumentNullException(nameof(artwork));
            if (geometry == null || geometry.IsNull() ||
                target != null && !(target.Shape is Solid targetSolid &&
                targetSolid.Data != null && targetSolid.Data.Length > 0))
                throw new InvalidDataException("原档的三维轨迹或模型无效。");
            var model = target?.Shape as Solid;
            var source = artwork.GetTransformation();
            var mapping = target?.GetTransformation() ?? Trsf.Identity;
            // The location and the moved copy are disposed once the binary has been written.
            using (var local = new TopLoc_Location(source.Inverted()))
            using (var movedGeometry = geometry.Moved(local))
            return new ArchivedSurfaceProjection
            {
                Data = BRepExchange.WriteBinary(movedGeometry),
                ArtworkHash = HashArtwork(artwork),
                ModelHash = model == null ? null : HashModel(model.Data),
                SourceToModel = TransformValues(mapping.Inverted().Multiplied(source)),
                ContainsFill = containsFill
            };
        }

        /// <summary>
        /// Rejects artwork states the archive cannot represent: enabled fill, a face layout,
        /// transient paths, or two or more operands.
        /// </summary>
        internal bool Matches(PathCurve artwork, CustomBackingModel binding, Body target)
        {
            if (Data == null || Data.Length == 0 ||
                SourceToModel == null || SourceToModel.Length != 12 ||
                binding.FaceLayout != null || artwork.Engraving.HasEnabledFill ||
                artwork.TransientCurvePaths != null || artwork.Operands.Count >= 2)
                return false;
            var mapping = Trsf.Identity;
            // A null ModelHash means the archive was made without a target, so the binding must
            // have no target body either.
            if (ModelHash == null)
            {
                if (binding.TargetBodyGuid != Guid.Empty)
                    return false;
            }
            else
            {
                if (!(target?.Shape is Solid model) ||
                    model.Data == null || model.Data.Length == 0 ||
                    !string.Equals(ModelHash, HashModel(model.Data), StringComparison.Ordinal))
                    return false;
                // For the 12 stored values to match, this mapping must reproduce the target
                // transform used in Create.
                mapping = binding.GetMappingTransform(target);
            }
            var remaining = mapping.Inverted().Multiplied(artwork.GetTransformation());
            int cursor = 0;
            for (int row = 1; row <= 3; row++)
            for (int column = 1; column <= 4; column++)
            if (!(Math.Abs(remaining.Value(row, column) - SourceToModel[cursor++]) <= 1e-9))
                return false;
            return MatchesArtwork(artwork);
        }

        internal bool MatchesArtwork(PathCurve artwork)
        {
            return string.Equals(ArtworkHash, HashArtwork(artwork), StringComparison.Ordinal);
        }

        internal TopoDS_Shape GetGeometry()
        {
            // Reads the binary once and caches the result for later calls.
            if (_Geometry == null) _Geometry = BRepExchange.ReadBinary(Data);
            if (_Geometry == null || _Geometry.IsNull()) throw new InvalidDataException("原档的三维轨迹无法读取。");
            // Returns a new shape from Moved, so callers never hold the cached instance itself.
            using (var identity = new TopLoc_Location()) return _Geometry.Moved(identity);
        }

        private static string HashArtwork(PathCurve artwork)
        {
            // Only these fields, as serialized by System.Text.Json, form the fingerprint; a change
            // in any of them invalidates the archive.
            return Convert.ToHexString(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(new
                {
                    artwork.BakedCurvePaths,
                    artwork.CompactPolylinePaths,
                    artwork.ScaleX,
                    artwork.ScaleY,
                    artwork.SkewAngle,
                    artwork.SkewAngleY,
                    artwork.DashedMode,
                    artwork.Engraving.IsOutlineEnabled
                })));
        }

        private static string HashModel(byte[] data)
        {
            return ModelHashes.GetValue(data, value => Convert.ToHexString(SHA256.HashData(value)));
        }

        private static double[] TransformValues(Trsf transform)
        {
            var values = new double[12];
            int cursor = 0;
            for (int row = 1; row <= 3; row++)
                for (int column = 1; column <= 4; column++)
                    values[cursor++] = transform.Value(row, column);
            return values;
        }
    }
}
