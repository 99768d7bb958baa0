/*
 * Solid stores its geometry as serialized BRep bytes in _Data, with a native shape in _CachedBRep
 * that is parsed from those bytes when needed. It can also hold a prepared display mesh, a copy of
 * that mesh placed under the instance transformation, and an edge-only boundary fallback. The Data
 * setter, UpdateShape, ApplyPreparedGeometry and an installed resize all clear these preview
 * caches, and MakeInternal reparses the bytes when no native shape is cached. A display preview
 * carries a provenance record (a hash of Data, a policy string and a triangle budget), which
 * SaveShapeCache persists with hashed blobs and LoadShapeCache checks before reinstalling.
 * Resizing builds an affine transform in a chosen frame, validates the result, and returns
 * PreparedResize parts that install, roll back or project onto a clone.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Security.Cryptography;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using TELVIBEX.Resources.Localization;
using Configuration = TELVIBEX.Occt.Helper.BRepExchange;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 三维实体模型
    /// </summary>
    [SerializeType]
    public sealed class Solid : Shape
    {
        public const double PreviewDeflection = 0.1;
        public const double PreviewAngle = 0.5;

        /// <summary>
        /// Serialized BRep bytes. The property setter compares array references, so assigning a
        /// different array with equal contents still counts as a change.
        /// </summary>
        private byte[] _Data = null!;
        /// <summary>
        /// Native shape parsed from _Data or supplied together with it. Null means MakeInternal
        /// must parse _Data again before building.
        /// </summary>
        private TopoDS_Shape? _CachedBRep;
        /// <summary>
        /// The prepared display mesh, kept separate from the modeling shape. It is only meaningful
        /// while HasPreparedDisplayPreview is true.
        /// </summary>
        private TopoDS_Shape? _PreparedDisplayBRep;
        /// <summary>
        /// _PreparedDisplayBRep placed under the current instance transformation.
        /// InvalidateTransformation rebuilds it, and GetTransformedDisplayBRep recreates it on
        /// demand when it is null.
        /// </summary>
        private TopoDS_Shape? _TransformedDisplayBRep;

        public const double ProjectionPreviewDeflection = 0.003;
        public const double ProjectionPreviewAngle = 0.05;
        /// <summary>
        /// The stored cache is only saved or restored when its budget equals this value, and the
        /// value is also part of the policy string.
        /// </summary>
        public const int OrdinaryPreviewTriangleBudget = 80_000;
        public const int OrdinarySelectionTriangleBudget = 200_000;
        public const double OrdinaryMeshingDeflection = 0.17;
        public const double OrdinaryMeshingAngle = 0.7;
        public const double OrdinaryGlobalError = 0.1;
        /// <summary>
        /// 32 * 1024 * 1024 = 33,554,432 bytes. This is a combined cap for both preview blobs: the
        /// display blob may use only what the selection blob leaves.
        /// </summary>
        private const int MaximumStoredPreviewBytes = 32 * 1024 * 1024;

        /// <summary>
        /// Computed once per process. Any change to the three module version ids, the native
        /// library hash or the meshing constants yields a different string, so older stored caches
        /// no longer match. If anything throws, for example because the file is missing, the value
        /// is null, and that blocks both saving and restoring.
        /// </summary>
        private static readonly Lazy<string?> DisplayPreviewPolicy = new(() =>
        {
            try
            {
                // The native library is located next to the assembly that defines StepReader, and
                // its SHA-256 hash is taken from the open stream.
                using var code = File.OpenRead(Path.Combine(
                    Path.GetDirectoryName(typeof(StepReader).Assembly.Location)!,
                    "SOLROVIA.StepNative.dll"));
                // Invariant culture and the R format keep the doubles in the string identical
                // across machine locales.
                return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"ordinary-preview-v1/{typeof(Solid).Module.ModuleVersionId:N}/" +
                    $"{typeof(TopoDS_Shape).Module.ModuleVersionId:N}/" +
                    $"{typeof(StepReader).Module.ModuleVersionId:N}/" +
                    $"{Convert.ToHexString(SHA256.HashData(code))}/{OrdinaryPreviewTriangleBudget}/" +
                    $"{OrdinarySelectionTriangleBudget}/{OrdinaryMeshingDeflection:R}/" +
                    $"{OrdinaryMeshingAngle:R}/{OrdinaryGlobalError:R}");
            }
            catch
            {
                return null;
            }
        });

        /// <summary>
        /// Source is the uppercase hex SHA-256 of Data at install time. Policy is
        /// DisplayPreviewPolicy.Value at that moment, and Budget is the triangle budget passed in.
        /// </summary>
        private sealed record DisplayPreviewProvenance(
            string Source,
            string? Policy,
            int Budget);

        /// <summary>
        /// The JSON marker written beside the two blob files. Selection and Display hold hex
        /// SHA-256 hashes of those blobs, so a blob that does not match the marker is rejected on
        /// restore.
        /// </summary>
        private sealed class StoredDisplayPreview
        {
            public int Version { get; set; }
            public string? Source { get; set; }
            public string? Policy { get; set; }
            public int Budget { get; set; }
            public int MissingFaces { get; set; }
            public bool ProjectionPrepared { get; set; }
            public string? Selection { get; set; }
            public string? Display { get; set; }
        }

        /// <summary>
        /// Set only by InstallPreparedDisplayPreview and restored by PreparedResize rollback. A
        /// null value blocks saving.
        /// </summary>
        private DisplayPreviewProvenance? _DisplayPreviewProvenance;
        /// <summary>
        /// Compound holding the edges of the modeling shape, used when the simplified display could
        /// not be completed.
        /// </summary>
        private TopoDS_Shape? _OrdinaryBoundaryBRep;
        private TopoDS_Shape? _TransformedOrdinaryBoundaryBRep;

        [SerializeMember]
        public byte[] Data
        {
            get => _Data;
            private set
            {
                // Reference comparison, so re-assigning the same array does nothing. No undo entry
                // or notification is raised in that case.
                if (_Data != value)
                {
                    // Undo is recorded before the field changes so that it captures the old bytes.
                    SaveGeometryUndo(nameof(Data));
                    _Data = value;
                    // Drops the native shape so that MakeInternal parses the new bytes. Any caller
                    // that already has a matching native shape must assign it after this setter
                    // runs.
                    _CachedBRep = null;
                    ResetPreparedDisplayPreview();
                    Invalidate();
                    RaiseGeometryPropertyChanged(nameof(Data));
                }
            }
        }

        /// <summary>
        /// The install paths set at most one of the import and projection flags to true.
        /// SavePreparedDisplayCache requires one of them to be true.
        /// </summary>
        public bool HasPreparedImportPreview { get; private set; }
        public bool HasPreparedProjectionPreview { get; private set; }
        public bool HasPreparedDisplayPreview { get; private set; }

        /// <summary>
        /// Unlike the display preview, a projection preview replaces the modeling shape itself: it
        /// becomes _CachedBRep and BRep. _PreparedDisplayBRep and HasPreparedDisplayPreview are
        /// left as they are.
        /// </summary>
        internal void ApplyPreparedProjectionPreview(ref TopoDS_Shape preview)
        {
            if (preview is null || !StepReader.HasCompleteDisplayMesh(preview))
            {
                throw new InvalidOperationException("三维预览网格不完整。");
            }

            var installed = preview;
            // Clearing the caller's reference hands ownership of the shape to this solid.
            preview = null!;
            _CachedBRep = installed;
            HasPreparedProjectionPreview = true;
            HasPreparedImportPreview = false;
            // The boundary fallback built from the previous shape's edges is dropped.
            ClearOrdinaryBoundaryFallback();
            BRep = installed;
        }

        public override ShapeType ShapeType => ShapeType.Solid;

        /// <summary>
        /// 实体模型刷新的数据是处理后的模型数据
        /// </summary>
        public static Solid Create(TopoDS_Shape brep)
        {
            // UpdateShape serializes brep into Data and then keeps brep as the cached native
            // shape.
            Solid solid = new();
            solid.UpdateShape(brep);
            return solid;
        }

        /// <summary>
        /// When prepared is given, it is used as the native shape and data is not parsed, so the
        /// caller must pass matching bytes. The object initializer writes fields directly, so no
        /// undo entry or property notification is raised.
        /// </summary>
        public static Solid CreateFromImportedData(byte[] data,
            TopoDS_Shape? prepared = null)
        {
            var brep = prepared ?? Configuration.ReadBinary(data);
            if (brep is null || brep.IsNull())
            {
                throw new InvalidDataException("Imported BRep contains no geometry.");
            }

            return new Solid
            {
                _Data = data,
                _CachedBRep = brep,
                HasPreparedImportPreview = prepared is not null
            };
        }

        /// <summary>
        /// Validation and ownership transfer happen in InstallPreparedDisplayPreview. The
        /// notification is raised only after that call succeeds.
        /// </summary>
        public void ApplyPreparedDisplayPreview(ref TopoDS_Shape preview,
            int triangleBudget = OrdinaryPreviewTriangleBudget)
        {
            InstallPreparedDisplayPreview(ref preview, triangleBudget);
            RaiseRuntimePropertyChanged(nameof(HasPreparedDisplayPreview));
        }

        /// <summary>
        /// The Apply step clears the transformed copies so that the getters rebuild them under the
        /// edited transformation. Rollback puts back the exact instances captured here. When
        /// neither copy exists, the base behavior is used unchanged.
        /// </summary>
        internal override (Action Apply, Action Rollback) PrepareObjectEditDerivedCaches()
        {
            var display = _TransformedDisplayBRep;
            var boundary = _TransformedOrdinaryBoundaryBRep;
            if (display is null && boundary is null)
            {
                return base.PrepareObjectEditDerivedCaches();
            }

            return (
                () =>
                {
                    _TransformedDisplayBRep = null;
                    _TransformedOrdinaryBoundaryBRep = null;
                },
                () =>
                {
                    _TransformedDisplayBRep = display;
                    _TransformedOrdinaryBoundaryBRep = boundary;
                });
        }

        /// <summary>Prepared carrier under the instance communication trsf, without moving modeling data.</summary>
        public TopoDS_Shape? GetTransformedDisplayBRep()
        {
            // A preview flag left set with a null or empty shape also returns null.
            if (!HasPreparedDisplayPreview || _PreparedDisplayBRep is null || _PreparedDisplayBRep.IsNull())
            {
                return null;
            }

            // The instance transformation is composed in front of the preview's own location. The
            // result is cached until the transformation is invalidated or the preview is reset.
            return _TransformedDisplayBRep ??= _PreparedDisplayBRep.Located(
                new TopLoc_Location(GetTransformation()).Multiplied(_PreparedDisplayBRep.Location()));
        }

        /// <summary>
        /// 刷新三维实体数据
        /// </summary>
        /// <param name="brep">已刷新的模型数据</param>
        public void UpdateShape(TopoDS_Shape brep)
        {
            // The Data setter resets previews too, but only when the array reference differs. This
            // call makes the reset unconditional.
            ResetPreparedDisplayPreview();
            Data = Configuration.WriteBinary(brep);
            // Must come after the Data assignment, because the setter nulls _CachedBRep.
            _CachedBRep = brep;
        }

        /// <summary>
        /// Same effect as the Data setter, but it is unconditional and takes an already parsed
        /// shape, so no reparse happens. The caller's reference is cleared to transfer ownership.
        /// </summary>
        internal void ApplyPreparedGeometry(byte[] data, ref TopoDS_Shape brep)
        {
            SaveGeometryUndo(nameof(Data));
            _Data = data;
            _CachedBRep = brep;
            ResetPreparedDisplayPreview();
            brep = null!;
            Invalidate();
            RaiseGeometryPropertyChanged(nameof(Data));
        }

        public override void SaveShapeCache(FileSystem fileSystem)
        {
            SavePreparedDisplayCache(fileSystem);
        }

        public override void LoadShapeCache(FileSystem fileSystem)
        {
            // Clears flags first, so a failed or skipped restore leaves no stale preview.
            ResetPreparedDisplayPreview();
            if (Data?.Length > 0)
            {
                _CachedBRep = Configuration.ReadBinary(Data);
                // The restore needs the freshly parsed _CachedBRep. BRep is assigned afterwards,
                // whether or not the restore succeeded.
                RestorePreparedDisplayCache(fileSystem);
                BRep = _CachedBRep;
            }
        }

        protected override bool MakeInternal(MakeFlags flags)
        {
            // The native shape is parsed only when nothing is cached, so a shape supplied by an
            // import, a projection or a resize is used as it is.
            if (_CachedBRep is null)
            {
                if (Data is null || Data.Length == 0)
                {
                    // Null or empty bytes: reports an error, marks HasErrors and stops without
                    // calling the base.
                    Messages.Error(Tr.T("Core_SolidDataEmptyOrInvalid")); HasErrors = true; return false;
                }

                _CachedBRep = Configuration.ReadBinary(Data);
                if (_CachedBRep is null)
                {
                    // Parsing returned null: reported the same way, with a different message.
                    Messages.Error(Tr.T("Core_CannotRebuildSolid")); HasErrors = true; return false;
                }
            }
            BRep = _CachedBRep;
            return base.MakeInternal(flags);
        }

        /// <summary>
        /// Rebuilds the located copies eagerly instead of nulling them. Shapes that are null, or
        /// empty in the display case, are skipped and keep their old copy.
        /// </summary>
        public override void InvalidateTransformation()
        {
            if (_PreparedDisplayBRep is not null && !_PreparedDisplayBRep.IsNull())
            {
                _TransformedDisplayBRep = _PreparedDisplayBRep.Located(
                    new TopLoc_Location(GetTransformation()).Multiplied(_PreparedDisplayBRep.Location()));
            }

            if (_OrdinaryBoundaryBRep is not null && !_OrdinaryBoundaryBRep.IsNull())
            {
                _TransformedOrdinaryBoundaryBRep = _OrdinaryBoundaryBRep.Located(
                    new TopLoc_Location(GetTransformation()).Multiplied(_OrdinaryBoundaryBRep.Location()));
            }

            base.InvalidateTransformation();
        }

        public bool HasOrdinaryBoundaryFallback { get; private set; }

        /// <summary>
        /// Base name for three files: .json, .selection.brep and .global.brep are appended to it.
        /// </summary>
        private string DisplayPreviewCacheName => $"ShapeCache\\{Guid}.display-preview";

        /// <summary>
        /// Leaves _Data and _CachedBRep untouched and clears only the derived preview state and
        /// flags.
        /// </summary>
        private void ResetPreparedDisplayPreview()
        {
            _PreparedDisplayBRep = null;
            _TransformedDisplayBRep = null;
            _DisplayPreviewProvenance = null;
            ClearOrdinaryBoundaryFallback();
            HasPreparedDisplayPreview = false;
            HasPreparedImportPreview = false;
            HasPreparedProjectionPreview = false;
        }

        private void ClearOrdinaryBoundaryFallback()
        {
            _OrdinaryBoundaryBRep = null;
            _TransformedOrdinaryBoundaryBRep = null;
            HasOrdinaryBoundaryFallback = false;
        }

        /// <summary>
        /// Runs once per fallback: later calls return until ClearOrdinaryBoundaryFallback or
        /// ResetPreparedDisplayPreview clears the flag.
        /// </summary>
        internal void UseOrdinaryBoundaryFallback()
        {
            if (HasOrdinaryBoundaryFallback)
            {
                return;
            }

            var boundary = new TopoDS_Compound();
            using BRep_Builder builder = new();
            builder.MakeCompound(boundary);
            _OrdinaryBoundaryBRep = boundary;
            // The flag is set before the edges are collected. If enumerating the edges throws, the
            // exception is logged and the partly filled compound stays installed as the fallback.
            HasOrdinaryBoundaryFallback = true;
            try
            {
                foreach (var edge in GetBRep().Edges())
                {
                    builder.Add(boundary, edge);
                }
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("Document.DisplayBoundaryFallback", ex.ToString());
            }
            _TransformedOrdinaryBoundaryBRep = boundary.Located(
                new TopLoc_Location(GetTransformation()).Multiplied(boundary.Location()));
            RaiseRuntimePropertyChanged(nameof(HasOrdinaryBoundaryFallback));
            // The warning is issued each time a fallback is newly built.
            Messages.Warning("三维简化显示未完成，暂以轮廓显示。", null, this);
        }

        public TopoDS_Shape? GetTransformedOrdinaryBoundaryBRep()
        {
            if (!HasOrdinaryBoundaryFallback || _OrdinaryBoundaryBRep is null)
            {
                return null;
            }

            // Built lazily the same way as the display copy, with the instance transformation in
            // front of the compound's own location.
            return _TransformedOrdinaryBoundaryBRep ??= _OrdinaryBoundaryBRep.Located(
                new TopLoc_Location(GetTransformation()).Multiplied(_OrdinaryBoundaryBRep.Location()));
        }

        private void InstallPreparedDisplayPreview(ref TopoDS_Shape preview, int budget)
        {
            // The mesh is checked before the budget, so an incomplete preview throws
            // InvalidOperationException even when the budget is also invalid.
            if (preview is null || preview.IsNull() || !StepReader.HasCompleteDisplayMesh(preview))
            {
                throw new InvalidOperationException("全局三维预览网格不完整。");
            }

            if (budget < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(budget));
            }

            _PreparedDisplayBRep = preview;
            ClearOrdinaryBoundaryFallback();
            _TransformedDisplayBRep = _PreparedDisplayBRep.Located(
                new TopLoc_Location(GetTransformation()).Multiplied(_PreparedDisplayBRep.Location()));
            // Provenance ties the preview to the current Data bytes. A null policy here makes
            // SavePreparedDisplayCache skip it later.
            _DisplayPreviewProvenance = new(
                Convert.ToHexString(SHA256.HashData(Data!)),
                DisplayPreviewPolicy.Value,
                budget);
            // Ownership passes to the solid. On restore, this is also what stops the caller's
            // finally block from disposing the installed model.
            preview = null!;
            HasPreparedDisplayPreview = true;
        }

        /// <summary>
        /// Requires the modeling shape to exist. BRep stays the modeling shape, and the preview is
        /// reached through GetTransformedDisplayBRep.
        /// </summary>
        internal void ApplyPreparedOrdinaryPreview(ref TopoDS_Shape display, int budget)
        {
            if (_CachedBRep is null || _CachedBRep.IsNull())
            {
                throw new InvalidOperationException("三维模型数据无效。");
            }

            InstallPreparedDisplayPreview(ref display, budget);
            HasPreparedImportPreview = true;
            HasPreparedProjectionPreview = false;
            BRep = _CachedBRep;
            RaiseRuntimePropertyChanged(nameof(HasPreparedDisplayPreview));
        }

        private void SavePreparedDisplayCache(FileSystem fileSystem)
        {
            var provenance = _DisplayPreviewProvenance;
            // Nothing is saved without an installed preview, a native shape, non-empty Data, a
            // non-null policy, and either an import or a projection origin.
            if (!HasPreparedDisplayPreview || _PreparedDisplayBRep is null || _CachedBRep is null ||
                Data is not { Length: > 0 } ||
                provenance is null || provenance.Policy is null ||
                (!HasPreparedImportPreview && !HasPreparedProjectionPreview))
            {
                return;
            }

            try
            {
                // A preview installed with a budget other than 80,000, under an older policy, or
                // for bytes that have since changed is not persisted.
                if (provenance.Budget != OrdinaryPreviewTriangleBudget ||
                    provenance.Policy != DisplayPreviewPolicy.Value ||
                    provenance.Source != Convert.ToHexString(SHA256.HashData(Data)))
                {
                    return;
                }

                using var selectionCarrier = StepReader.CreateDisplayCarrier(_CachedBRep);
                // Caps the selection carrier at the full 32 MiB. A null or empty result skips
                // saving entirely.
                var selection = BRepExchange.WritePreparedBinary(
                    selectionCarrier, MaximumStoredPreviewBytes);
                if (selection is not { Length: > 0 })
                {
                    return;
                }

                // The display blob gets only the space left over. For example, a 20 MiB selection
                // leaves it 12 MiB.
                var display = BRepExchange.WritePreparedBinary(
                    _PreparedDisplayBRep, MaximumStoredPreviewBytes - selection.Length);
                if (display is not { Length: > 0 })
                {
                    return;
                }

                var marker = new StoredDisplayPreview
                {
                    Version = 1,
                    Source = provenance.Source,
                    Policy = provenance.Policy,
                    Budget = provenance.Budget,
                    MissingFaces = StepReader.MissingDisplayFaceCount(_CachedBRep),
                    ProjectionPrepared = HasPreparedProjectionPreview,
                    Selection = Convert.ToHexString(SHA256.HashData(selection)),
                    Display = Convert.ToHexString(SHA256.HashData(display))
                };
                // The marker is written after both blobs, so a failure while writing a blob throws
                // before the new marker is written.
                fileSystem.Write(DisplayPreviewCacheName + ".selection.brep", selection);
                fileSystem.Write(DisplayPreviewCacheName + ".global.brep", display);
                fileSystem.Write(DisplayPreviewCacheName + ".json",
                    JsonSerializer.SerializeToUtf8Bytes(marker));
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write(
                    "Document.DisplayCacheSaveSkipped", ex.ToString());
            }
        }

        private void RestorePreparedDisplayCache(FileSystem fileSystem)
        {
            // Declared outside the try so that the outer finally can dispose a parsed model that
            // was never installed.
            TopoDS_Shape? loadedModel = null;
            try
            {
                using var stream = fileSystem.OpenRead(DisplayPreviewCacheName + ".json", out var length);
                // The marker is limited to 4096 bytes. A missing marker, empty Data, no native
                // shape, or a null current policy ends the restore silently.
                if (stream is null || length <= 0 || length > 4096 || Data is not { Length: > 0 } || _CachedBRep is null ||
                    DisplayPreviewPolicy.Value is not string currentPolicy)
                {
                    return;
                }

                var marker = JsonSerializer.Deserialize<StoredDisplayPreview>(stream);
                // Each check must pass: version 1, the same policy and budget, a non-negative face
                // count, no missing faces when the preview came from a projection, and a Source
                // hash matching the current Data.
                if (marker?.Version != 1 ||
                    marker.Policy != currentPolicy ||
                    marker.Budget != OrdinaryPreviewTriangleBudget ||
                    marker.MissingFaces < 0 ||
                    (marker.ProjectionPrepared && marker.MissingFaces != 0) ||
                    marker.Source != Convert.ToHexString(SHA256.HashData(Data)))
                {
                    return;
                }

                var selection = ReadBoundedPreview(fileSystem,
                    DisplayPreviewCacheName + ".selection.brep", MaximumStoredPreviewBytes);
                // Shares the 32 MiB cap with the selection blob. If the selection is missing, the
                // display blob may use the full cap, but the null check below still rejects the
                // pair.
                var display = ReadBoundedPreview(fileSystem,
                    DisplayPreviewCacheName + ".global.brep",
                    MaximumStoredPreviewBytes - (selection?.Length ?? 0));
                // Both blobs must exist and must hash to exactly the values recorded in the
                // marker.
                if (selection is null || display is null ||
                    marker.Selection != Convert.ToHexString(SHA256.HashData(selection)) ||
                    marker.Display != Convert.ToHexString(SHA256.HashData(display)))
                {
                    return;
                }

                var loadedSelection = BRepExchange.ReadBinary(selection);
                try
                {
                    loadedModel = BRepExchange.ReadBinary(display);
                    // Rejects an empty parse or an incomplete mesh. A display model without edges
                    // is rejected when faces are missing. The carrier must also be applied to the
                    // modeling shape successfully.
                    if (loadedSelection is null || loadedSelection.IsNull() ||
                        loadedModel is null || loadedModel.IsNull() ||
                        !StepReader.HasCompleteDisplayMesh(loadedModel) ||
                        (marker.MissingFaces > 0 &&
                         !loadedModel.Edges().Any()) ||
                        !StepReader.ApplyDisplayCarrier(_CachedBRep,
                            loadedSelection, marker.MissingFaces))
                    {
                        return;
                    }

                    // On success, loadedModel is nulled through ref, so the outer finally disposes
                    // it only when restore stopped before this point.
                    InstallPreparedDisplayPreview(ref loadedModel, marker.Budget);
                    HasPreparedProjectionPreview = marker.ProjectionPrepared;
                    // The origin flags come from the marker, so exactly one of them is true after
                    // a restore.
                    HasPreparedImportPreview = !marker.ProjectionPrepared;
                    HardwareRuntimeLog.Write("Document.DisplayCacheRestored",
                        $"shape={Guid}; budget={marker.Budget}; missingFaces={marker.MissingFaces}");
                }
                finally
                {
                    // The selection shape is always disposed here, whatever the result.
                    loadedSelection?.Dispose();
                }
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("Document.DisplayCacheRestoreSkipped", ex.ToString());
            }
            finally
            {
                loadedModel?.Dispose();
            }
        }

        /// <summary>
        /// Returns null when the file is absent, empty, larger than maximum, or too large for an
        /// array. ReadExactly throws if the stream ends early, and the caller's catch handles that.
        /// </summary>
        private static byte[]? ReadBoundedPreview(FileSystem fileSystem, string name, long maximum)
        {
            using var stream = fileSystem.OpenRead(name, out var length);
            if (stream is null || length <= 0 || length > maximum ||
                length > int.MaxValue)
            {
                return null;
            }

            var buffer = new byte[(int)length];
            stream.ReadExactly(buffer);
            return buffer;
        }

        /// <summary>
        /// Fields are set directly, so no undo entry, reparse or notification happens.
        /// </summary>
        internal static Solid CreateFromPreparedScale(byte[] data, TopoDS_Shape native) =>
            new() { _Data = data, _CachedBRep = native };

        /// <summary>
        /// Scales along the world axes around pivot, using a frame whose Z axis is DZ and X axis is
        /// DX. Zero, negative and non-finite factors are rejected before delegating.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<PreparedObjectEditPart> PrepareWorldResize(Model owner, Body body, TELVIBEX.Occt.Pnt pivot, double x, double y, double z) { if (new[] { x, y, z }.Any(v => !double.IsFinite(v) || v <= 0)) { throw new System.ArgumentException("模型尺寸必须是大于零的有效数值。"); } return PrepareFrameResize(owner, body, new TELVIBEX.Occt.Ax3(pivot, TELVIBEX.Occt.Dir.DZ, TELVIBEX.Occt.Dir.DX), x, y, z); }

        internal System.Collections.Generic.IReadOnlyList<PreparedObjectEditPart> PrepareFrameResize(Model owner, Body body, TELVIBEX.Occt.Ax3 frame, double x, double y, double z)
        {
            var pivot = frame.Location;
            // The body must still show this solid and belong to owner.
            if (owner is null || body?.Shape != this || body.Model != owner) { throw new System.InvalidOperationException("模型已改变，请重新选择模型。"); }
            // Only zero or non-finite factors are rejected here, so a negative factor passes
            // through to the transform.
            if (new[] { x, y, z }.Any(v => !double.IsFinite(v) || v == 0) || !double.IsFinite(pivot.X) || !double.IsFinite(pivot.Y) || !double.IsFinite(pivot.Z)) { throw new System.ArgumentException("模型尺寸必须是大于零的有效数值。"); }
            // An identity scale produces no parts, so nothing is installed.
            if (x == 1 && y == 1 && z == 1) { return System.Array.Empty<PreparedObjectEditPart>(); }
            ModelScaleMemoryBudget.EnsureSolidBuffers(Data.Length);
            using var before = BRepExchange.ReadBinary(Data);
            var communication = default(TELVIBEX.Occt.Trsf);
            communication.SetTransformation(frame);
            // composite maps the solid's local coordinates through the body transformation and
            // then into the frame's coordinates.
            var composite = communication.Multiplied(body.GetTransformation());
            var inverse = composite.Inverted();
            // With an identity body transformation and a world-aligned frame at P, the affine
            // becomes translate(P)·scale·translate(−P). For x = 2, the point P+(1,0,0) maps to
            // P+(2,0,0).
            var factors = new[] { x, y, z };
            using var affine = new TELVIBEX.Occt.gp_GTrsf();
            for (var row = 1; row <= 3; row++)
            {
                for (var column = 1; column <= 4; column++)
                {
                    // Element (row, column) of inverse·diag(x,y,z)·composite, treating both as 3×4
                    // matrices with an implicit bottom row. Only the fourth column picks up the
                    // translation of inverse.
                    var value = column == 4 ? inverse.Value(row, 4) : 0.0;
                    for (var term = 1; term <= 3; term++) { value += inverse.Value(row, term) * factors[term - 1] * composite.Value(term, column); }
                    if (!double.IsFinite(value)) { throw new System.ArgumentException("模型尺寸超出有效范围。"); }
                    affine.SetValue(row, column, value);
                }
            }
            // The last argument asks for a copy, so before stays intact for face matching and for
            // the repair step.
            using var builder = new TELVIBEX.Occt.BRepBuilderAPI_GTransform(before, affine, true);
            if (!builder.IsDone()) { throw new System.InvalidOperationException("模型缩放未完成，已保留原模型。"); }
            var result = builder.Shape();
            try
            {
                if (result is null || result.IsNull()) { throw new System.InvalidOperationException("模型缩放未生成实体，已保留原模型。"); }
                // Receives the largest absolute scale factor together with the source shape, the
                // builder and the affine matrix.
                Topology.SolidAffineBoundaryRepair.Preserve(before, builder, affine, System.Math.Max(System.Math.Abs(x), System.Math.Max(System.Math.Abs(y), System.Math.Abs(z))));
                using var checker = new TELVIBEX.Occt.BRepCheck_Analyzer(result);
                // A result that fails the OCCT validity check is rejected, so the solid keeps its
                // old geometry.
                if (!checker.IsValid()) { throw new System.InvalidOperationException("模型缩放未生成有效实体，已保留原模型。"); }
                var bytes = BRepExchange.WriteBinary(result); if (bytes is null || bytes.Length <= 0) { throw new System.InvalidOperationException("无法保存缩放后的模型。"); }
                var parts = PrepareResizedBindings(body, before, result, builder, affine, bytes);
                // Placed first in the list, ahead of the binding parts. Setting result to null
                // hands it to PreparedResize, so the finally block disposes it only on failure.
                parts.Insert(0, new PreparedResize(owner, this, bytes, result)); result = null!;
                return parts;
            }
            finally
            {
                result?.Dispose();
            }
        }

        /// <summary>
        /// For each original face, finds the index of its modified face among the candidate's
        /// faces. The 3×4 affine is flattened row-major into 12 values, with element (row, column)
        /// at (row−1)·4+column−1; for example, row 2, column 4 lands at index 7.
        /// </summary>
        internal System.Collections.Generic.List<PreparedObjectEditPart> PrepareResizedBindings(Body body, TELVIBEX.Occt.TopoDS_Shape original, TELVIBEX.Occt.TopoDS_Shape candidate, TELVIBEX.Occt.BRepBuilderAPI_GTransform builder, TELVIBEX.Occt.gp_GTrsf affine, byte[] bytes) { var source = original.Faces(); var target = candidate.Faces(); var origins = new int[source.Count]; for (var i = 0; i < origins.Length; i++) { using var modified = builder.ModifiedShape(source[i]); origins[i] = target.IndexOfSame(modified); } var values = new double[12]; for (var row = 1; row <= 3; row++) { for (var column = 1; column <= 4; column++) { values[(row - 1) * 4 + column - 1] = affine.Value(row, column); } } return Topology.SurfaceResizeBindings.Prepare(body, candidate, TELVIBEX.Core.Auxiliary.SurfaceCoatMesh.Signature(bytes), values, origins); }
        internal PreparedObjectEditPart PrepareGeometryResize(Model owner, byte[] bytes, TELVIBEX.Occt.TopoDS_Shape candidate) => new PreparedResize(owner, this, bytes, candidate);

        /// <summary>
        /// Holds the before and after bytes, plus a snapshot of every preview field taken during
        /// validation. Install swaps in the new bytes and native shape and clears previews.
        /// Rollback restores the snapshot exactly.
        /// </summary>
        private sealed class PreparedResize : PreparedObjectEditPart
        {
            private readonly Solid _solid;
            private readonly Body _body;
            private readonly byte[] _before;
            private readonly byte[] _after;
            private readonly TopoDS_Shape _afterNative;
            private TopoDS_Shape? _beforeNative;
            private bool _importPreview;
            private bool _projectionPreview;
            private bool _displayPreview;
            private TopoDS_Shape? _beforeDisplay;
            private TopoDS_Shape? _beforeTransformedDisplay;
            private DisplayPreviewProvenance? _beforeDisplayProvenance;
            private TopoDS_Shape? _beforeBoundary;
            private TopoDS_Shape? _beforeTransformedBoundary;
            private bool _beforeBoundaryFallback;
            internal override Model Owner { get; }
            internal override string TargetKey => _solid.Guid + "/solid-geometry";
            /// <summary>
            /// True only when the after bytes are the same array as the before bytes.
            /// </summary>
            internal override bool IsNoOp => ReferenceEquals(_before, _after);
            internal override IEnumerable<Shape> AffectedShapes { get; }
            internal override IEnumerable<Shape> ChangedGeometryShapes { get; }

            internal PreparedResize(Model owner, Solid solid, byte[] after, TopoDS_Shape native)
            {
                Owner = owner; _solid = solid; _body = solid.Body!;
                _before = solid.Data; _after = after; AffectedShapes = new Shape[] { solid }; ChangedGeometryShapes = AffectedShapes; _afterNative = native;
                // Both checks the solid's state and records the rollback snapshot. A later call
                // records the state as it is at that time.
                ValidateBeforeInstall();
            }
            internal override void ValidateBeforeInstall()
            {
                // Each call requires that the solid is still registered under its Guid in the
                // owner, the body still belongs to the owner and shows the solid, and Data is the
                // same array captured at construction.
                if (!ReferenceEquals(_solid.OwnerDocument, Owner) || !ReferenceEquals(_body?.Model, Owner) || !ReferenceEquals(Owner.FindInstance(_solid.Guid), _solid) ||
                    !ReferenceEquals(_body.Shape, _solid) || _solid.Data != _before)
                {
                    throw new InvalidOperationException("模型已改变，请重新应用尺寸。");
                }

                _beforeNative = _solid._CachedBRep;
                _importPreview = _solid.HasPreparedImportPreview;
                _projectionPreview = _solid.HasPreparedProjectionPreview;
                _displayPreview = _solid.HasPreparedDisplayPreview;
                _beforeDisplay = _solid._PreparedDisplayBRep;
                _beforeTransformedDisplay = _solid._TransformedDisplayBRep;
                _beforeDisplayProvenance = _solid._DisplayPreviewProvenance;
                _beforeBoundary = _solid._OrdinaryBoundaryBRep;
                _beforeTransformedBoundary = _solid._TransformedOrdinaryBoundaryBRep;
                _beforeBoundaryFallback = _solid.HasOrdinaryBoundaryFallback;
            }
            internal override void ProjectToClone(Func<Guid, Entity?> resolve)
            {
                // The clone gets the new bytes with no native shape, so its MakeInternal parses
                // them. No native object is shared with the clone.
                if (resolve(_solid.Guid) is Solid clone) { clone._Data = _after; clone._CachedBRep = null; clone.ResetPreparedDisplayPreview(); clone.Invalidate(); }
            }
            internal override void InstallRaw()
            {
                // Raises no undo entry and no notification. Publish announces the change
                // separately.
                _solid._Data = _after; _solid._CachedBRep = _afterNative; _solid.ResetPreparedDisplayPreview();
            }
            internal override void RollbackRaw()
            {
                _solid._Data = _before; _solid._CachedBRep = _beforeNative; _solid._PreparedDisplayBRep = _beforeDisplay; _solid._TransformedDisplayBRep = _beforeTransformedDisplay;
                _solid._DisplayPreviewProvenance = _beforeDisplayProvenance;
                _solid.HasPreparedDisplayPreview = _displayPreview;
                _solid.HasPreparedImportPreview = _importPreview;
                _solid.HasPreparedProjectionPreview = _projectionPreview;
                _solid._OrdinaryBoundaryBRep = _beforeBoundary;
                _solid._TransformedOrdinaryBoundaryBRep = _beforeTransformedBoundary;
                _solid.HasOrdinaryBoundaryFallback = _beforeBoundaryFallback;
            }
            internal override void Publish() => _solid.RaiseGeometryPropertyChanged(nameof(Data));
            /// <summary>
            /// Undo records only the old bytes. ResizeState later turns them into a new
            /// PreparedResize.
            /// </summary>
            internal override ObjectEditState CaptureUndoState() => new ResizeState(_solid.Guid, _before);
            /// <summary>
            /// Two parts give the same result when they target the same solid with the same
            /// after-bytes array.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other) => other is PreparedResize o && ReferenceEquals(o._solid, _solid) && ReferenceEquals(o._after, _after);
        }
        private sealed class ResizeState : ObjectEditState
        {
            private readonly Guid _id; private readonly byte[] _data;
            internal ResizeState(Guid id, byte[] data) { _id = id; _data = data; }
            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                if (owner.FindInstance(_id) is not Solid solid) { throw new InvalidOperationException("模型尺寸历史对象不存在。"); }
                // A native shape is not kept, so installing this part leaves _CachedBRep null and
                // MakeInternal parses the restored bytes.
                return new PreparedResize(owner, solid, _data, null!);
            }
        }
    }
}
