/*
 * Registers one SvgExchanger with ExchangeRegistry and turns SVG files into bodies through
 * SvgBodyImporter. Import is the request-based path: it validates the request, captures reader
 * messages as diagnostics, reports progress, checks cancellation and the part limit, and turns
 * file-access errors into failure results. DoImport is a plain file-name path run under
 * ProcessingScope guards, without the 96 dpi and body defaults that Import passes.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange.Dxf;
using TELVIBEX.Exchange.Svg;
using TELVIBEX.Resources.Localization;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELVIBEX.Exchange
{
    /// <summary>
    /// SVG: the drawing's elements are read as bodies, lengths at 96 dots per inch.
    /// </summary>
    public sealed class SvgExchanger : IModelImporter, IBodyImporter
    {
        /// <summary>
        /// This exchanger has no settings, and assigning to this property has no effect.
        /// </summary>
        IExchangerSettings IExchanger.Settings
        {
            get => null;
            set { }
        }

        public string Description { get; } = "Scalable Vector Graphics";

        public string[] Extensions { get; } = ["svg"];

        public ModelImportCapabilities Capabilities { get; } = new ModelImportCapabilities
        {
            Kind = ModelImportKind.Vector,
            SupportsUnits = true,
            SupportsBackgroundRead = true
        };

        public bool CanExportToClipboard() => false;

        public bool CanImportFromClipboard(Clipboard clipboard) => false;

        [AutoRegister]
        internal static void Register()
        {
            ExchangeRegistry.Register(new SvgExchanger());
        }

        public ModelImportResult Import(ModelImportRequest request)
        {
            if (!ModelImporterBase.TryValidateRequest(request, out FileInfo file, out ModelImportResult failure))
                return failure;

            // The SVG reader reports through the same messages as the DXF reader.
            DxfImportDiagnostics diagnostics = new DxfImportDiagnostics();
            // The capture lasts until Import returns, so messages raised while reading land in
            // diagnostics; with no current context the using holds null and nothing is captured.
            using var _ = CoreContext.Current?.MessageHandler.BeginImportDiagnosticCapture(diagnostics.Capture);
            try
            {
                using var stream = file.OpenRead();
                request.Progress?.Report(Description);
                // A false return and a null sequence both end in the same empty-import failure.
                if (!SvgBodyImporter.Import(stream, out IEnumerable<Body> bodiesImported, 96.0, request.BodyDefaults) || bodiesImported == null)
                    return diagnostics.Failure("SVG_IMPORT_EMPTY", Tr.T("Exchange_ImportReturnedEmpty"));

                // Materialised once, so the count check and the result use the same bodies.
                List<Body> bodies = bodiesImported.ToList();
                // Cancellation throws here after reading; the catch below does not handle it.
                request.CancellationToken.ThrowIfCancellationRequested();
                // With MaximumPartCount 500, 501 bodies fail and exactly 500 pass.
                if (bodies.Count > request.Limits.MaximumPartCount)
                    return ModelImportResult.Failure("SVG_PART_LIMIT",
                        $"The SVG file requires more than {request.Limits.MaximumPartCount:N0} model parts.");

                return new ModelImportResult(bodies, diagnostics.ToDiagnostics(true), null, null, request.BodyDefaults);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors become results; any other exception propagates.
                return ModelImportResult.Failure("SVG_READ_FAILED", exception.Message);
            }
        }

        public bool DoImport(string fileName, out IEnumerable<Body> bodies)
        {
            IEnumerable<Body> bodiesImported = null;

            bool imported = ProcessingScope.ExecuteWithGuards(null, "Importing geometry from SVG", () =>
            {
                using var stream = File.OpenRead(fileName);
                return SvgBodyImporter.Import(stream, out bodiesImported);
            });

            // Stays null if the lambda did not reach its assignment.
            bodies = bodiesImported;
            return imported;
        }
    }
}
