using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// Opening and saving the document. A document file is read and written by the core model
    /// through the serializer; a file of another format is imported into the current document.
    /// </summary>
    public static class DocumentCommands
    {
        /// <summary>
        /// Opens the file given, or the one the user picks when none is given, as the current
        /// document.
        /// </summary>
        public static ActionCommand<string> OpenFile { get; } = new(
            fileName =>
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    var dialog = new OpenFileDialog
                    {
                        Title = Strings.WTitle_OpenModel,
                        CheckFileExists = true,
                        Filter = $"*.{Model.FileExtension}|*.{Model.FileExtension}",
                        DefaultExt = Model.FileExtension
                    };
                    if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
                        return;
                    fileName = dialog.FileName;
                }
                if (!string.Equals(PathUtils.GetExtensionWithoutPoint(fileName), Model.FileExtension, StringComparison.OrdinalIgnoreCase))
                {
                    ExchangeCommands.ImportFile(fileName);
                    return;
                }
                if (!_ConfirmReplaceCurrent())
                    return;
                var model = LoadModel(fileName);
                if (model == null)
                    return;
                var controller = InteractiveContext.Current.DocumentController;
                controller.ActivatePreloadedModel(model);
                controller.AddToMruList(fileName);
            },
            fileName => InteractiveContext.Current?.DocumentController != null
                && InteractiveContext.Current.WorkspaceController?.CurrentTool == null)
        {
            Header = _ => Strings.Cmd_D_Open_Header,
            Description = _ => Strings.Cmd_D_Open_Description,
            Icon = _ => "App-OpenModel"
        };

        /// <summary>
        /// Saves the current document to its file; a document that has none yet asks for one.
        /// </summary>
        public static ActionCommand SaveModel { get; } = new(
            () => _Save(InteractiveContext.Current.Document),
            () => InteractiveContext.Current?.Document != null)
        {
            Header = () => Strings.Cmd_D_Save_Header,
            Description = () => Strings.Cmd_D_Save_Description,
            Icon = () => "App-SaveModel"
        };

        /// <summary>
        /// Saves the document to its file, or to the one the user picks when it has none; false
        /// when the user cancelled or the write failed.
        /// </summary>
        private static bool _Save(Model model)
        {
            var fileName = model.FilePath;
            if (string.IsNullOrEmpty(fileName))
            {
                var dialog = new SaveFileDialog
                {
                    Title = Strings.WTitle_SaveModel,
                    Filter = $"*.{Model.FileExtension}|*.{Model.FileExtension}",
                    DefaultExt = Model.FileExtension,
                    OverwritePrompt = true
                };
                if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
                    return false;
                fileName = dialog.FileName;
            }
            if (!SaveModelTo(model, fileName))
                return false;
            InteractiveContext.Current?.DocumentController?.AddToMruList(fileName);
            return true;
        }

        /// <summary>
        /// The current document may be replaced: it has no unsaved changes, or the user saved or
        /// dropped them.
        /// </summary>
        private static bool _ConfirmReplaceCurrent()
        {
            var current = InteractiveContext.Current?.Document;
            if (current == null || !current.HasUnsavedChanges)
                return true;
            var answer = TaskDialog.ShowMessage(Application.Current?.MainWindow, Strings.Dlg_SaveModelQ, Strings.Dlg_SaveModelBody,
                Strings.Cmd_D_Open_Header, TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel,
                TaskDialogIcon.Warning);
            return answer == TaskDialogResults.No || answer == TaskDialogResults.Yes && _Save(current);
        }

        /// <summary>
        /// Writes the document to the file, which then is its file. On failure the user is told
        /// why and false returned; the document keeps its unsaved state.
        /// </summary>
        internal static bool SaveModelTo(Model model, string fileName)
        {
            // Pending changes go into the last undo step first, so the file holds what is seen.
            if (model.UndoHandler.CreatePendingCheckpoint() != 0)
                model.UndoHandler.Commit();
            if (model.SaveToFile(fileName))
                return true;
            var error = model.LastSaveException;
            Messages.Error(Strings.Err_SaveFile_Main,
                fileName + Environment.NewLine + (error != null ? OperatorErrorText.FormatDocumentSaveFailure(error) : Strings.Err_SaveFile_Body));
            return false;
        }

        /// <summary>
        /// Reads a document file. Null when it can't be read, after the message that fits the
        /// reason; a document that loaded with errors opens and the user is warned.
        /// </summary>
        internal static Model LoadModel(string fileName)
        {
            var context = new SerializationContext(SerializationScope.Document);
            var model = Model.CreateFromFile(fileName, context);
            if (model == null)
            {
                switch (context.Result)
                {
                    case SerializationResult.NewerFormat:
                        ErrorDialogs.FileVersionIsNewer(fileName);
                        break;
                    case SerializationResult.LegacyPlaintext:
                        ErrorDialogs.LegacyPlaintextRequiresImport(fileName);
                        break;
                    default:
                        ErrorDialogs.CannotLoadFile(fileName);
                        break;
                }
                return null;
            }
            if (context.HasErrors)
                ErrorDialogs.FileLoadedWithErrors(fileName);
            return model;
        }
    }
}
