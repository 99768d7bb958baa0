using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Drawing;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Editors.Toolkits;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// Reading other file formats into the current document: through the file dialog, by dropping
    /// a file on the window, or a spatial model for the surface workflow. The file is read by the
    /// exchanger that lists its extension and committed as one undo step.
    /// </summary>
    public static class ExchangeCommands
    {
        public static ActionCommand ImportFileToModel { get; } = new(
            () =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = Strings.Dlg_ImportTitle,
                    CheckFileExists = true,
                    // Then the raster images, which the image import takes.
                    Filter = _ImportFilter() + "|" + ImageImportSupport.FileDialogFilter
                };
                if (dialog.ShowDialog(Application.Current?.MainWindow) == true)
                    ImportFile(dialog.FileName);
            },
            () => CanImport())
        {
            Header = () => Strings.Cmd_Ex_Import_Header,
            Title = () => Strings.Cmd_Ex_Import_Title,
            Description = () => Strings.Cmd_Ex_Import_Description,
            Icon = () => "App-Import"
        };

        /// <summary>
        /// Replaces the one selected 2D object with the geometry of a file (ModelReplaceTarget):
        /// the importer that lists its extension reads it, and the geometry takes the object's
        /// place, size, layer and pen.
        /// </summary>
        public static ActionCommand ReplaceSelectedWithFile { get; } = new(
            () =>
            {
                var dialog = new OpenFileDialog { Title = Strings.Dlg_ImportTitle, CheckFileExists = true, Filter = _ImportFilter() };
                if (dialog.ShowDialog(Application.Current?.MainWindow) == true)
                    ReplaceSelected(dialog.FileName);
            },
            () => CanImport() && CommandHelper.CanExecuteOnSingle(entity => entity is Body body && ModelReplaceTarget.Supports(body)));

        /// <summary>
        /// Writes the visible 2D objects of the current document to a drawing file (DXF, DWG) in
        /// the format chosen in the export dialog.
        /// </summary>
        public static ActionCommand ExportDrawing { get; } = new(
            () =>
            {
                var document = InteractiveContext.Current?.Document;
                if (document != null && ExportDialog.Execute<IDrawingExporter>(out var fileName, out var exporter))
                    ExportDrawingTo(document, fileName, exporter);
            },
            () => InteractiveContext.Current?.Document != null)
        {
            Header = () => Strings.Dlg_Export
        };

        /// <summary>
        /// A file dropped on the window: a document is opened, any other format imported. It can
        /// run only for a file whose format some exchanger reads.
        /// </summary>
        public static ActionCommand<string> ImportDroppedFile { get; } = new(
            fileName =>
            {
                if (IsDocumentFile(fileName))
                    DocumentCommands.OpenFile.Execute(fileName);
                else
                    ImportFile(fileName);
            },
            fileName => CanImport() && CanImportFormat(fileName))
        {
            Header = _ => Strings.Cmd_Ex_Import_Header,
            Title = _ => Strings.Cmd_Ex_Import_Title,
            Description = _ => Strings.Cmd_Ex_Import_Description,
            TrackInHistory = false
        };

        /// <summary>
        /// Reads a spatial model with the importer given and commits it to the document captured
        /// when the import began; false when reading or committing failed, or the document is gone.
        /// </summary>
        public static bool ImportSurfaceModel(string fileName, IModelImporter importer, ModelImportTarget target)
        {
            ArgumentNullException.ThrowIfNull(importer);
            ArgumentNullException.ThrowIfNull(target);
            using (new ProcessingScope(InteractiveContext.Current?.WorkspaceController, Tr.T("Cmd_App_ImportFileProgress"), MessageHandler.ProcessingKind.ProgressOnly, fileName))
            {
                ModelImportResult result;
                try
                {
                    target.Validate();
                    result = importer.Import(new ModelImportRequest(fileName, null, default, target.BodyDefaults));
                }
                catch (Exception exception)
                {
                    Messages.Exception(Tr.T("Exchange_ImportCommitFailed"), exception);
                    return false;
                }
                return _Commit(target, result, fileName);
            }
        }

        /// <summary>
        /// Imports the file into the current document; the error dialogs say why not.
        /// </summary>
        internal static bool ImportFile(string fileName)
        {
            // A raster image goes to the image import, which places it as an image object.
            if (ImageImportSupport.IsSupportedImagePath(fileName))
                return ImageImportTool.ImportImageFile(fileName);
            if (!_ReadAndCommit(fileName, target => (ModelImportResult read, out Exception error) => target.TryCommit(read, out error)))
                return false;
            InteractiveContext.Current?.DocumentController?.AddToMruList(fileName);
            return true;
        }

        /// <summary>
        /// The first entry takes every format; then one entry for each importer.
        /// </summary>
        internal static string _ImportFilter()
        {
            var importers = ExchangeRegistry.EnumerateExchanger<IBodyImporter>().ToArray();
            var patterns = importers.Select(importer => string.Join(";", importer.Extensions.Select(extension => "*." + extension))).ToArray();
            return string.Join("|", new[] { $"{Strings.Cmd_Ex_Import_Header} ({string.Join(";", patterns)})|{string.Join(";", patterns)}" }
                .Concat(importers.Select((importer, index) => $"{importer.Description} ({patterns[index]})|{patterns[index]}")));
        }

        /// <summary>
        /// Replaces the selected object with the file's geometry; the error dialogs say why not.
        /// </summary>
        internal static bool ReplaceSelected(string fileName)
        {
            return _ReadAndCommit(fileName, importTarget =>
            {
                if (CommandHelper.Selection?.SelectedEntities is not [Body original])
                    return null;
                ModelReplaceTarget target;
                try
                {
                    target = new ModelReplaceTarget(importTarget, original);
                }
                catch (InvalidOperationException exception)
                {
                    Messages.Error(exception.Message);
                    return null;
                }
                // The imported geometry fills the object's own size.
                return (ModelImportResult read, out Exception error) => target.TryCommit(read, ModelReplaceSize.OriginalObject, out error);
            });
        }

        /// <summary>
        /// Reads the file with its importer into the current document's import target and commits
        /// it through the committer made for that target (none: nothing is read).
        /// </summary>
        private static bool _ReadAndCommit(string fileName, Func<ModelImportTarget, Committer> committerFor)
        {
            var importer = ExchangeRegistry.FindExchanger<IBodyImporter>(PathUtils.GetExtensionWithoutPoint(fileName));
            if (importer == null)
            {
                ErrorDialogs.CannotImportUnsupportedFormat(fileName);
                return false;
            }
            var target = ModelImportTarget.Capture();
            var commit = target == null ? null : committerFor(target);
            if (commit == null)
                return false;
            using (new ProcessingScope(InteractiveContext.Current?.WorkspaceController, Tr.T("Cmd_App_ImportFileProgress"), MessageHandler.ProcessingKind.ProgressOnly, fileName))
                return _Commit(ModelImportService.Read(importer, fileName, default, target.BodyDefaults), fileName, commit);
        }

        /// <summary>
        /// The visible 2D objects of the document, each as the outline of its shape.
        /// </summary>
        internal static Drawing CreateExportDrawing(Model document)
        {
            var drawing = new Drawing();
            foreach (var body in document.OfType<Body>().Where(body => body.IsVisible && body.Layer?.IsVisible != false && body.Shape is Shape2D))
                drawing.Elements.Add(new BRepDrawing { Name = body.Name, Source = new BodyBrepSource(body) });
            return drawing;
        }

        /// <summary>
        /// Writes the document's drawing through the exporter; a refusal is shown.
        /// </summary>
        internal static bool ExportDrawingTo(Model document, string fileName, IDrawingExporter exporter)
        {
            try
            {
                if (exporter.DoExport(fileName, CreateExportDrawing(document)))
                    return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Messages.Exception(exception.Message, exception);
            }
            ErrorDialogs.CannotExport(fileName);
            return false;
        }

        private sealed class BodyBrepSource(Body body) : IBrepSource
        {
            public IEnumerable<TopoDS_Shape> GetBreps() => body.GetTransformedBRep() is { } brep ? [brep] : [];
        }

        /// <summary>
        /// A document is open, shown in a workspace, and no tool runs.
        /// </summary>
        internal static bool CanImport()
        {
            var context = InteractiveContext.Current;
            return context?.Document != null && context.WorkspaceController is { IsDisposed: false, CurrentTool: null };
        }

        /// <summary>
        /// The file is a document, a raster image or some body importer lists its extension.
        /// </summary>
        internal static bool CanImportFormat(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;
            return IsDocumentFile(fileName) || ImageImportSupport.IsSupportedImagePath(fileName)
                || ExchangeRegistry.FindExchanger<IBodyImporter>(PathUtils.GetExtensionWithoutPoint(fileName)) != null;
        }

        private static bool IsDocumentFile(string fileName)
            => string.Equals(PathUtils.GetExtensionWithoutPoint(fileName), Model.FileExtension, StringComparison.OrdinalIgnoreCase);

        private delegate bool Committer(ModelImportResult result, out Exception error);

        private static bool _Commit(ModelImportTarget target, ModelImportResult result, string fileName)
            => _Commit(result, fileName, (ModelImportResult read, out Exception error) => target.TryCommit(read, out error));

        private static bool _Commit(ModelImportResult result, string fileName, Committer commit)
        {
            ModelImportService.PublishDiagnostics(result);
            if (result?.Cancelled == true)
                return false;
            Exception commitException = null;
            if (result?.Success == true && commit(result, out commitException))
            {
                InteractiveContext.Current?.WorkspaceController?.Invalidate();
                return true;
            }
            if (commitException != null)
                Messages.Exception(Tr.T("Exchange_ImportCommitFailed"), commitException);
            else if (result == null || result.Diagnostics.Count == 0)
                ErrorDialogs.CannotImport(fileName);
            return false;
        }
    }
}
