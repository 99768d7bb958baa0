using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Editors.Toolkits;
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
                var importers = ExchangeRegistry.EnumerateExchanger<IBodyImporter>().ToArray();
                var patterns = importers.Select(importer => string.Join(";", importer.Extensions.Select(extension => "*." + extension))).ToArray();
                var dialog = new OpenFileDialog
                {
                    Title = Strings.Dlg_ImportTitle,
                    CheckFileExists = true,
                    // The first entry takes every format; then one entry for each importer.
                    Filter = string.Join("|", new[] { $"{Strings.Cmd_Ex_Import_Header} ({string.Join(";", patterns)})|{string.Join(";", patterns)}" }
                        .Concat(importers.Select((importer, index) => $"{importer.Description} ({patterns[index]})|{patterns[index]}"))
                        .Append(ImageImportSupport.FileDialogFilter))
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
            var importer = ExchangeRegistry.FindExchanger<IBodyImporter>(PathUtils.GetExtensionWithoutPoint(fileName));
            if (importer == null)
            {
                ErrorDialogs.CannotImportUnsupportedFormat(fileName);
                return false;
            }
            var target = ModelImportTarget.Capture();
            if (target == null)
                return false;
            using (new ProcessingScope(InteractiveContext.Current?.WorkspaceController, Tr.T("Cmd_App_ImportFileProgress"), MessageHandler.ProcessingKind.ProgressOnly, fileName))
            {
                var result = ModelImportService.Read(importer, fileName, default, target.BodyDefaults);
                if (!_Commit(target, result, fileName))
                    return false;
            }
            InteractiveContext.Current?.DocumentController?.AddToMruList(fileName);
            return true;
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

        private static bool _Commit(ModelImportTarget target, ModelImportResult result, string fileName)
        {
            ModelImportService.PublishDiagnostics(result);
            if (result?.Cancelled == true)
                return false;
            Exception commitException = null;
            if (result?.Success == true && target.TryCommit(result, out commitException))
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
