/*
 * Connects the DXF readers and writer to the exchange registry by turning the serializable
 * settings into flag sets, a merge tolerance and a millimetre scale factor for each call. A model
 * import validates the request, opens the file, runs the body reader with the request's
 * cancellation and progress, then applies the part limit, while import messages are gathered into
 * diagnostics. The body and sketch interface methods run the same readers inside
 * ProcessingScope.ExecuteWithGuards and hand results out through locals that the lambda assigns.
 * Export copies the stream produced by the drawing writer into a new file. Settings are read at
 * call time, so a replaced settings object affects only later calls.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Drawing;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange.Dxf;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELVIBEX.Exchange
{
    /// <summary>
    /// DXF: the 2D entities are read as bodies or as a sketch, drawings are written as ASCII DXF.
    /// A file with 3D entities can also be read as a spatial model.
    /// </summary>
    public sealed class DxfExchanger : IModelImporter, IBodyImporter, ISketchImporter, IDrawingExporter
    {
        /// <summary>
        /// Serializable options whose initializers are the values a new exchanger starts with,
        /// because Settings begins as a new instance.
        /// </summary>
        [SerializeType]
        public class DxfSettings : IExchangerSettings
        {
            /// <summary>
            /// DoExport writes AC1015 in place of DxfVersion.Unknown.
            /// </summary>
            [SerializeMember]
            public DxfVersion ExportVersion { get; set; } = DxfVersion.AC1015;

            /// <summary>
            /// Kept for the DWG conversion; DXF itself is always written as text.
            /// </summary>
            [SerializeMember]
            public bool ExportBinary { get; set; }

            /// <summary>
            /// Passed to the writer as DxfFlags.ExportSplineAsPolygon by _GetExportFlags.
            /// </summary>
            [SerializeMember]
            public bool ExportSplineAsPolygon { get; set; }

            [SerializeMember]
            public bool ExportEllipseAsPolygon { get; set; }

            /// <summary>
            /// The largest distance between a curve and the polygon written for it.
            /// </summary>
            [SerializeMember]
            public double ExportPolygonPrecision { get; set; } = 0.01;

            /// <summary>
            /// False adds DxfFlags.ImportDoNotMergePoints; true adds no flag.
            /// </summary>
            [SerializeMember]
            public bool ImportMergePoints { get; set; } = true;

            /// <summary>
            /// Points closer than this are joined; also the spline tolerance.
            /// </summary>
            [SerializeMember]
            public double ImportMergePointPrecision { get; set; } = 0.001;

            /// <summary>
            /// Converted by DxfUtils.GetImportScaleValue to millimetres per unit, for example
            /// Inches gives 25.4, while FromFile and Millimeters both give 1.0.
            /// </summary>
            [SerializeMember]
            public DxfImportScaling ImportScaling { get; set; } = DxfImportScaling.FromFile;

            /// <summary>
            /// Adds DxfFlags.ImportAsSingleBody for the body import; the sketch import ignores it.
            /// </summary>
            [SerializeMember]
            public bool ImportAsSingleBody { get; set; }
        }

        IExchangerSettings IExchanger.Settings
        {
            get => Settings;
            // Settings of any other type are ignored and the current settings stay in place.
            set
            {
                if (value is DxfSettings dxfSettings)
                {
                    Settings = dxfSettings;
                }
            }
        }

        public string Description { get; } = "AutoCAD Drawing Exchange Format";

        public string[] Extensions { get; } = ["dxf"];

        /// <summary>
        /// Replaced only through the IExchanger.Settings setter, and only by a DxfSettings value.
        /// </summary>
        public DxfSettings Settings { get; private set; } = new();

        public ModelImportCapabilities Capabilities { get; } = new ModelImportCapabilities
        {
            Kind = ModelImportKind.Vector,
            SupportsUnits = true,
            SupportsBackgroundRead = true
        };

        public bool CanExportToClipboard() => false;

        public bool CanImportFromClipboard(Clipboard clipboard) => false;

        /// <summary>
        /// Run by the assembly's [AutoRegister] scan; the one registered instance, and its
        /// Settings, serve every call made on it.
        /// </summary>
        [AutoRegister]
        internal static void Register()
        {
            ExchangeRegistry.Register(new DxfExchanger());
        }

        /// <summary>
        /// Reads the file as bodies, with the request's cancellation token and progress passed to
        /// the reader.
        /// </summary>
        public ModelImportResult Import(ModelImportRequest request)
        {
            if (!ModelImporterBase.TryValidateRequest(request, out FileInfo file, out ModelImportResult failure))
                return failure;

            // Filled by the capture scope; it feeds both the empty-result failure and the
            // diagnostics of a successful result.
            DxfImportDiagnostics diagnostics = new DxfImportDiagnostics();
            // Import messages go into the diagnostics until the scope ends.
            using var _ = CoreContext.Current?.MessageHandler.BeginImportDiagnosticCapture(diagnostics.Capture);
            try
            {
                using var stream = file.OpenRead();
                request.Progress?.Report(Description);
                // A false return and a null sequence are treated the same: a failure that carries
                // the captured diagnostics.
                if (!DxfBodyImporter.Import(stream, out IEnumerable<Body> bodiesImported, _GetFlags(), Settings.ImportMergePointPrecision,
                    DxfUtils.GetImportScaleValue(Settings.ImportScaling), request.CancellationToken, request.Progress) || bodiesImported == null)
                {
                    return diagnostics.Failure("DXF_IMPORT_EMPTY", Tr.T("Exchange_ImportReturnedEmpty"));
                }

                // Enumerates the result once, so the limit check and the returned result use the
                // same list.
                List<Body> bodies = bodiesImported.ToList();
                // Cancellation here throws OperationCanceledException, which the catch below does
                // not handle, so it reaches the caller.
                request.CancellationToken.ThrowIfCancellationRequested();
                // A count equal to the limit passes; for example, 501 bodies against a limit of
                // 500 fail.
                if (bodies.Count > request.Limits.MaximumPartCount)
                    return ModelImportResult.Failure("DXF_PART_LIMIT",
                        $"The DXF file requires more than {request.Limits.MaximumPartCount:N0} model parts.");

                return new ModelImportResult(bodies, diagnostics.ToDiagnostics(true), null, null, request.BodyDefaults);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors become DXF_READ_FAILED, and this failure carries no
                // captured diagnostics; other exceptions propagate.
                return ModelImportResult.Failure("DXF_READ_FAILED", exception.Message);
            }
        }

        /// <summary>
        /// Reads the file's 3D entities (faces, meshes, ACIS bodies) as a model. Null when the file
        /// holds none, so the caller can read it another way.
        /// </summary>
        public ModelImportResult TryImportSpatialModel(ModelImportRequest request)
        {
            // The scale is read through a delegate, so the importer uses whatever ImportScaling
            // holds when it asks for it.
            var importer = new DxfSpatialImporter(() => DxfUtils.GetImportScaleValue(Settings.ImportScaling));
            return importer.TryImport(request, out _);
        }

        bool IBodyImporter.DoImport(string fileName, out IEnumerable<Body> bodies)
        {
            IEnumerable<Body> bodiesImported = null;

            // bodiesImported is assigned only inside the lambda, so it stays null if the lambda
            // never reaches the reader.
            bool imported = ProcessingScope.ExecuteWithGuards(null, "Importing geometry from DXF", () =>
            {
                using var stream = File.OpenRead(fileName);
                // Unlike Import, this path passes no cancellation token or progress.
                return DxfBodyImporter.Import(
                    stream,
                    out bodiesImported,
                    _GetFlags(),
                    Settings.ImportMergePointPrecision,
                    DxfUtils.GetImportScaleValue(Settings.ImportScaling));
            });

            bodies = bodiesImported;
            return imported;
        }

        bool ISketchImporter.DoImport(string fileName, out IDictionary<int, Pnt2d> points, out IDictionary<int, SketchSegment> segments,
            out IEnumerable<SketchConstraint> constraints)
        {
            IDictionary<int, Pnt2d> pointsImported = null;
            IDictionary<int, SketchSegment> segmentsImported = null;

            bool imported = ProcessingScope.ExecuteWithGuards(null, "Importing sketch from DXF", () =>
            {
                using var stream = File.OpenRead(fileName);
                // The sketch reader gets only the scale: no merge tolerance and no flags.
                return DxfSketchImporter.Import(stream, out pointsImported, out segmentsImported,
                    DxfUtils.GetImportScaleValue(Settings.ImportScaling));
            });

            points = pointsImported;
            segments = segmentsImported;
            // DXF carries no sketch constraints.
            constraints = null;
            return imported;
        }

        /// <summary>
        /// Matches CanImportFromClipboard returning false: nothing is read and every output is
        /// null.
        /// </summary>
        bool ISketchImporter.DoImport(Clipboard clipboard, out IDictionary<int, Pnt2d> points, out IDictionary<int, SketchSegment> segments,
            out IEnumerable<SketchConstraint> constraints)
        {
            points = null;
            segments = null;
            constraints = null;
            return false;
        }

        bool IDrawingExporter.DoExport(string fileName, Core.Drawing.Drawing drawing)
        {
            return ProcessingScope.ExecuteWithGuards(null, "Exporting vector to DXF", () =>
            {
                // The content stream is disposed once it has been copied into the file.
                using var dxfContent = DxfDrawingExporter.Export(
                    drawing,
                    Settings.ExportVersion != DxfVersion.Unknown ? Settings.ExportVersion : DxfVersion.AC1015,
                    _GetExportFlags(),
                    Settings.ExportPolygonPrecision);

                // File.Create replaces any existing file of that name.
                using var file = File.Create(fileName);
                dxfContent.CopyTo(file);
                return true;
            });
        }

        /// <summary>
        /// Import merges points by default, so the flag records only opting out of merging.
        /// </summary>
        private DxfFlags _GetFlags()
        {
            // Starts from None so that each enabled option adds exactly one flag.
            DxfFlags flags = DxfFlags.None;

            if (!Settings.ImportMergePoints) flags = flags.Added(DxfFlags.ImportDoNotMergePoints);
            if (Settings.ImportAsSingleBody) flags = flags.Added(DxfFlags.ImportAsSingleBody);

            return flags;
        }

        /// <summary>
        /// Only the two polygon options become flags; version and precision are passed to the
        /// writer separately.
        /// </summary>
        private DxfFlags _GetExportFlags()
        {
            DxfFlags flags = DxfFlags.None;

            if (Settings.ExportSplineAsPolygon) flags = flags.Added(DxfFlags.ExportSplineAsPolygon);
            if (Settings.ExportEllipseAsPolygon) flags = flags.Added(DxfFlags.ExportEllipseAsPolygon);

            return flags;
        }
    }
}
