/*
 * Imports and exports DWG files by converting through DXF in memory, so the existing DXF importer
 * and exporter do the geometry work. On import, ACadSharp reads the DWG, the document is written
 * to a temporary DXF file, and its bytes are loaded into a MemoryStream for DxfBodyImporter. On
 * export, DxfDrawingExporter produces a DXF stream, which is read back with DxfReader and written
 * with DwgWriter. Both directions read the shared Settings object, run inside
 * ProcessingScope.ExecuteWithGuards, and send library notifications to Messages through one
 * handler.
 */
using ACadSharp.IO;
using ACadSharp;
using DxfReader = ACadSharp.IO.DxfReader;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Drawing;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange.Dxf;

using System;
using System.Collections.Generic;
using System.IO;

namespace TELVIBEX.Exchange
{
    public sealed class DwgExchanger : IBodyImporter, IDrawingExporter
    {
        [SerializeType]
        public sealed class DwgSettings : DxfExchanger.DxfSettings
        {
            /// <summary>
            /// Builds a new DwgSettings and copies each listed export and import option across, so
            /// a DXF settings object given through the interface becomes the DWG type.
            /// </summary>
            public static DwgSettings FromDxfSettings(DxfExchanger.DxfSettings settings)
            {
                return new DwgSettings
                {
                    ExportVersion = settings.ExportVersion,
                    ExportBinary = settings.ExportBinary,
                    ExportSplineAsPolygon = settings.ExportSplineAsPolygon,
                    ExportEllipseAsPolygon = settings.ExportEllipseAsPolygon,
                    ExportPolygonPrecision = settings.ExportPolygonPrecision,
                    ImportMergePoints = settings.ImportMergePoints,
                    ImportMergePointPrecision = settings.ImportMergePointPrecision,
                    ImportScaling = settings.ImportScaling,
                    ImportAsSingleBody = settings.ImportAsSingleBody
                };
            }
        }

        IExchangerSettings IExchanger.Settings
        {
            get => Settings;
            set
            {
                // DwgSettings is tested first because it derives from DxfSettings; reversing the
                // checks would copy a DwgSettings instead of keeping it. Null or any other
                // settings type matches neither branch and leaves Settings unchanged.
                if (value is DwgSettings dwgSettings)
                {
                    Settings = dwgSettings;
                }
                else if (value is DxfExchanger.DxfSettings dxfSettings)
                {
                    Settings = DwgSettings.FromDxfSettings(dxfSettings);
                }
            }
        }

        public string Description { get; } = "AutoCAD Drawing Database";

        public string[] Extensions { get; } = ["dwg"];

        public DwgSettings Settings { get; private set; } = new();

        public bool CanExportToClipboard() => false;

        public bool CanImportFromClipboard(Clipboard clipboard) => false;

        [AutoRegister]
        internal static void Register()
        {
            ExchangeRegistry.Register(new DwgExchanger());
        }

        bool IBodyImporter.DoImport(string fileName, out IEnumerable<Body>? bodies)
        {
            // The lambda fills this local through the out argument, and it is copied to bodies
            // afterwards. It stays null if the DWG cannot be read or converted.
            IEnumerable<Body>? bodiesImported = null;

            bool converted = ProcessingScope.ExecuteWithGuards(null, "Importing geometry from DWG", () =>
            {
                if (!_ReadDwgAsDxfStream(fileName, out var dxfContent))
                {
                    return false;
                }

                // Disposing here releases the in-memory DXF once the importer has consumed it. On
                // the failure path above, no stream exists.
                using (dxfContent)
                {
                    return DxfBodyImporter.Import(
                        dxfContent,
                        out bodiesImported,
                        _GetFlags(),
                        Settings.ImportMergePointPrecision,
                        DxfUtils.GetImportScaleValue(Settings.ImportScaling));
                }
            });

            bodies = bodiesImported;
            return converted;
        }

        bool IDrawingExporter.DoExport(string fileName, Drawing drawing)
        {
            return ProcessingScope.ExecuteWithGuards(null, "Exporting vector to DWG", () =>
            {
                // The DXF stream lives only until the DWG has been written from it.
                using var dxfContent = DxfDrawingExporter.Export(
                    drawing,
                    _GetDxfExportVersion(),
                    _GetExportFlags(),
                    Settings.ExportPolygonPrecision);

                return _WriteDxfStreamAsDwg(dxfContent, fileName);
            });
        }

        /// <summary>
        /// Import flags also carry the two polygon export options. ImportMergePoints is inverted:
        /// for example, ExportSplineAsPolygon true with ImportMergePoints false yields
        /// ExportSplineAsPolygon plus ImportDoNotMergePoints.
        /// </summary>
        private DxfFlags _GetFlags()
        {
            DxfFlags flags = DxfFlags.None;

            if (Settings.ExportSplineAsPolygon) flags = flags.Added(DxfFlags.ExportSplineAsPolygon);
            if (Settings.ExportEllipseAsPolygon) flags = flags.Added(DxfFlags.ExportEllipseAsPolygon);
            if (!Settings.ImportMergePoints) flags = flags.Added(DxfFlags.ImportDoNotMergePoints);
            if (Settings.ImportAsSingleBody) flags = flags.Added(DxfFlags.ImportAsSingleBody);

            return flags;
        }

        /// <summary>
        /// Export passes only the spline and ellipse polygon options; import-only settings are not
        /// applied.
        /// </summary>
        private DxfFlags _GetExportFlags()
        {
            DxfFlags flags = DxfFlags.None;

            if (Settings.ExportSplineAsPolygon) flags = flags.Added(DxfFlags.ExportSplineAsPolygon);
            if (Settings.ExportEllipseAsPolygon) flags = flags.Added(DxfFlags.ExportEllipseAsPolygon);

            return flags;
        }

        private DxfVersion _GetDxfExportVersion()
        {
            // An Unknown version falls back to AC1015; any other value is used as set.
            return Settings.ExportVersion != DxfVersion.Unknown
                ? Settings.ExportVersion
                : DxfVersion.AC1015;
        }

        /// <summary>
        /// On success, the caller owns the returned stream and must dispose it; on every failure
        /// path, dxfContent is null.
        /// </summary>
        private bool _ReadDwgAsDxfStream(string fileName, out MemoryStream? dxfContent)
        {
            dxfContent = null;

            try
            {
                using var reader = new DwgReader(fileName, _OnCadNotification);
                var document = reader.Read();

                if (document == null)
                {
                    Messages.Error($"Reading DWG from file {fileName} failed.");
                    return false;
                }

                if (!_WriteDocumentToDxfStream(document, out dxfContent, _OnCadNotification))
                {
                    Messages.Error($"Converting DWG to DXF {fileName} failed.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Messages.Exception($"Reading DWG from file {fileName} failed.", ex);
                // Releases a stream that may already exist if the exception came after it was
                // produced, so nothing leaks when false is returned.
                dxfContent?.Dispose();
                dxfContent = null;
                return false;
            }
        }

        private bool _WriteDxfStreamAsDwg(Stream dxfContent, string fileName)
        {
            try
            {
                // Rewinds the stream so DxfReader starts at the first byte, wherever the exporter
                // left the position.
                dxfContent.Position = 0;

                using var reader = new DxfReader(dxfContent, _OnCadNotification);
                var document = reader.Read();

                if (document == null)
                {
                    Messages.Error($"Converting DXF content to DWG {fileName} failed.");
                    return false;
                }

                // The document read back from DXF has its collections refreshed before DwgWriter
                // serializes it with the default writer configuration.
                document.UpdateCollections(true, true);
                DwgWriter.Write(fileName, document, default, _OnCadNotification);
                return true;
            }
            catch (Exception ex)
            {
                Messages.Exception($"Writing DWG to file {fileName} failed.", ex);
                return false;
            }
        }

        private static DxfWriterConfiguration _CreateDxfWriterConfiguration()
        {
            var configuration = new DxfWriterConfiguration();
            // CloseStream is turned off; every other writer option keeps its library default.
            configuration.CloseStream = false;
            return configuration;
        }

        /// <summary>
        /// Goes through a temporary file: writes the DXF there, reads all bytes back, and wraps
        /// them in a non-writable MemoryStream. An empty file or any exception returns false with
        /// no message, leaving reporting to the caller.
        /// </summary>
        private static bool _WriteDocumentToDxfStream(CadDocument document, out MemoryStream? dxfContent, NotificationEventHandler notification)
        {
            dxfContent = null;

            string? tempFileName = null;

            try
            {
                // The GUID in "N" format gives 32 hex digits without hyphens, so concurrent
                // conversions do not share a file name.
                tempFileName = Path.Combine(Path.GetTempPath(), "telvibex_dwg_" + Guid.NewGuid().ToString("N") + ".dxf");

                DxfWriter.Write(tempFileName, document, false, _CreateDxfWriterConfiguration(), notification);

                var bytes = File.ReadAllBytes(tempFileName);
                if (bytes.Length == 0)
                {
                    return false;
                }

                dxfContent = new MemoryStream(bytes, false);

                return true;
            }
            catch
            {
                dxfContent?.Dispose();
                dxfContent = null;
                return false;
            }
            finally
            {
                // The temp file is deleted on every path; a failed delete is swallowed so it
                // cannot mask the conversion result.
                if (!string.IsNullOrEmpty(tempFileName))
                {
                    try { File.Delete(tempFileName); } catch { }
                }
            }
        }

        private static void _OnCadNotification(object sender, NotificationEventArgs e)
        {
            // Null events and blank messages are dropped. An attached exception is reported as an
            // exception whatever the type, warnings become warnings, and any other notification is
            // ignored.
            if (e == null || string.IsNullOrWhiteSpace(e.Message)) return;

            if (e.Exception != null)
            {
                Messages.Exception(e.Message, e.Exception);
                return;
            }

            if (e.NotificationType == NotificationType.Warning)
            {
                Messages.Warning(e.Message);
            }
        }
    }
}
