/*
 * Holds the application-level commands and the static state behind them: startup wiring, opening
 * and importing files into new independent documents, printing, and the docked or floating
 * rotary-axis and multi-file marking panels. InitApplication runs first to connect the document
 * controller callbacks, start the autosave timer and create a blank document unless a native .xd
 * file was given; RunStartupCommands then opens or queues the command-line file and starts any
 * requested scripts. The new-document, open and import paths each build a WorkspaceController and
 * hand it to the main window, disposing it only when that hand-off did not happen. The private
 * window and panel fields are shared by the show and close helpers. The close callbacks for the
 * rotary workflow and the multi-file panel clear a field only while it still holds the instance
 * being closed, so an older panel's close cannot wipe a newer one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Presentation;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange.Tpm;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Window.SystemParameters;

namespace TELVIBEX.Window
{
    /// <summary>
    /// 存放所有 App 级命令的类。
    /// </summary>
    public static class AppCommands
    {
        /// <summary>
        /// Window slots for the rotary-axis panels. CloseActiveRotaryAxisPanel and
        /// CloseOtherRotaryAxisPanels read all five together and close each distinct non-null
        /// entry.
        /// </summary>
        private static System.Windows.Window? _supRulerWindow;
        private static System.Windows.Window? _rotAngleMarkWindow;
        private static System.Windows.Window? _rotAngleMark2Window;
        private static System.Windows.Window? _rotTextMarkWindow;
        private static System.Windows.Window? _rotaryAxisMarkWindow;
        /// <summary>
        /// The multi-file marking panel currently registered with the docking area. It is set only
        /// after TryShowMachiningSettings accepts the panel, and it is cleared by that panel's own
        /// close callback.
        /// </summary>
        private static MultiFileMarkPanel? _multiFileMarkPanel;
        /// <summary>
        /// The rotary-axis panel window that drives MainWindow.SetRotaryAxisWindowActive;
        /// ShowExtensionAxisPanel sets it and its Closed handler clears it.
        /// </summary>
        private static System.Windows.Window? _activeRotaryAxisWindow;
        /// <summary>
        /// The one open rotary workflow and its floating host window. Both are set together in
        /// ShowRotaryWorkflow, and both are cleared by the window's Closed handler.
        /// </summary>
        private static RotaryWorkflowView? _rotaryWorkflow;
        private static System.Windows.Window? _rotaryWorkflowWindow;
        /// <summary>
        /// One draft store passed to every RotaryWorkflowView created in ShowRotaryWorkflow, so all
        /// workflow windows opened by this class share the same store.
        /// </summary>
        private static readonly RotaryWorkflowEditorDraftStore _rotaryEditorDrafts = new();
        /// <summary>
        /// Holds the autosave timer created in InitApplication.
        /// </summary>
        private static DispatcherTimer? _autoSaveTimer;

        /// <summary>
        /// True only for an existing file whose extension is "xd" in any letter case. The extension
        /// test runs first, so a path with no extension fails before the file system is touched.
        /// </summary>
        private static bool IsStartupNativeDocument(string? path)
        {
            return string.Equals(PathUtils.GetExtensionWithoutPoint(path), "xd", StringComparison.OrdinalIgnoreCase)
                && File.Exists(path);
        }

        /// <summary>
        /// Creates the empty model used at startup and binds the main window's viewport to the
        /// workspace controller. ResetUnsavedChanges runs right after NewModel, so the fresh model
        /// does not start out marked as modified. The profiler marks bracket the work so its cost
        /// shows up in startup timing.
        /// </summary>
        private static void CreateStartupBlankDocument()
        {
            StartupProfiler.Mark("Workspace.NewModel.Begin");
            AppContext.Current.DocumentController.NewModel().ResetUnsavedChanges();
            MainWindow.Current?.SetViewportController(AppContext.Current.WorkspaceController);
            StartupProfiler.Mark("Workspace.NewModel.End");
        }

        /// <summary>
        /// Clears the unsaved-change state of the current interactive document, if one exists.
        /// Startup calls this before replacing the blank document, so that document does not raise
        /// a save prompt.
        /// </summary>
        private static void _DiscardStartupDocumentChanges()
        {
            InteractiveContext.Current?.Document?.ResetUnsavedChanges();
        }

        /// <summary>
        /// Defers opening a command-line file until App.StartupImportReady completes. Files with
        /// the "orzx" extension are queued at ContextIdle, which runs after Loaded work; other
        /// files are queued at Loaded. If OpenFile cannot run yet and the file still exists, the
        /// call requeues itself with attempt + 1. Attempts 0 through 7 requeue, so there are at
        /// most nine tries, and the ninth gives up silently.
        /// </summary>
        internal static void QueueStartupImport(string filePath, int attempt = 0)
        {
            var priority = PathUtils.GetExtensionWithoutPoint(filePath)?.Equals("orzx", StringComparison.OrdinalIgnoreCase) == true
                ? DispatcherPriority.ContextIdle
                : DispatcherPriority.Loaded;
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(async () =>
            {
                await App.StartupImportReady;
                // TPM paths skip both the OpenFile readiness check and the discard of the blank
                // document, and go straight to the preview route.
                if (TpmReader.IsTpmPath(filePath))
                {
                    OpenPathInNewIndependentDocument(filePath);
                    return;
                }
                if (!DocumentCommands.OpenFile.CanExecute(filePath))
                {
                    if (attempt < 8 && File.Exists(filePath))
                        QueueStartupImport(filePath, attempt + 1);
                    return;
                }
                // The blank startup document is marked clean first, so opening the file next to it
                // does not leave an unsaved document behind.
                _DiscardStartupDocumentChanges();
                OpenPathInNewIndependentDocumentForStartup(filePath);
            }), priority);
        }

        /// <summary>
        /// Returns true when there is no interactive context or no document controller. The
        /// comparison with false means a null result also counts as ready. Otherwise it returns
        /// whatever PrepareAllModelsForClose decides for all models, including non-modal ones.
        /// </summary>
        public static bool PrepareWindowCloseForUpdateInstall()
        {
            var context = InteractiveContext.Current;
            if (context == null)
                return true;
            return context.DocumentController?.PrepareAllModelsForClose(includeNonModal: true) != false;
        }

        /// <summary>
        /// Builds a standalone model whose default workspace gets the editing defaults and the
        /// persisted workspace size. The model is then marked unchanged, so these setup edits do
        /// not count as user changes. It throws if the Model constructor produced no workspace. The
        /// returned controller is not yet attached anywhere, so the caller owns it and must dispose
        /// it if attaching fails.
        /// </summary>
        internal static WorkspaceController CreateIndependentWorkspaceController()
        {
            var model = new Model();
            var workspace = model.Workspaces.FirstOrDefault()
                ?? throw new InvalidOperationException("A new model did not create its default workspace.");
            WorkspaceEditingDefaults.InitializeNewWorkspace(workspace);
            ConfigParametersDialog.SynchronizeWorkspaceSizeFromPersistedSettings(workspace);
            model.ResetUnsavedChanges();
            return new WorkspaceController(workspace)
            {
                ActiveViewport = workspace.Viewports.FirstOrDefault()
            };
        }

        /// <summary>
        /// Renders the active viewport to a bitmap shaped like the printable area and prints it on
        /// one page. It does nothing when there is no viewport controller or the user cancels the
        /// print dialog.
        /// </summary>
        private static void PrintActiveViewport()
        {
            var controller = InteractiveContext.Current?.ViewportController;
            if (controller == null)
                return;
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true)
                return;

            // Math.Max keeps both sides at least 1, so the ratio below never divides by zero.
            double pageWidth = Math.Max(1, dialog.PrintableAreaWidth);
            double pageHeight = Math.Max(1, dialog.PrintableAreaHeight);
            // The bitmap is always 2400 pixels wide, and its height follows the page ratio,
            // clamped to 600–4000. Example: a 768 × 1056 printable area gives round(2400 × 1056 /
            // 768) = 3300. Landscape 1056 × 768 gives 1745. A very tall strip would be capped at
            // 4000.
            uint renderHeight = (uint)Math.Clamp(Math.Round(2400 * pageHeight / pageWidth), 600, 4000);
            using var bitmap = controller.RenderToBitmap(2400, renderHeight);
            if (bitmap == null)
            {
                MessageBox.Show(
                    MainWindow.Current,
                    TELVIBEX.Resources.Localization.Tr.T("Cmd_App_Print_RenderFailed"),
                    TELVIBEX.Resources.Localization.Tr.T("Cmd_App_Print_Header"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The bitmap is converted to PNG in memory so that WPF can decode it as an
            // ImageSource.
            var memoryStream = new MemoryStream();
            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
            memoryStream.Position = 0;

            var source = new BitmapImage();
            source.BeginInit();
            // OnLoad decodes the whole stream during EndInit. That is why the stream can be
            // disposed right after, and Freeze makes the image read-only.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.StreamSource = memoryStream;
            source.EndInit();
            source.Freeze();
            memoryStream.Dispose();

            // Stretch.Uniform scales the render to fit inside the 12-unit padding without changing
            // its aspect ratio.
            var image = new System.Windows.Controls.Image
            {
                Source = source,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            var page = new System.Windows.Controls.Border
            {
                Width = pageWidth,
                Height = pageHeight,
                Padding = new Thickness(12),
                Background = Brushes.White,
                Child = image
            };
            // The page is never placed in a window, so it has to be measured and arranged by hand.
            // Without this layout pass, PrintVisual would print an element of zero size.
            page.Measure(new Size(pageWidth, pageHeight));
            page.Arrange(new Rect(0, 0, pageWidth, pageHeight));
            page.UpdateLayout();

            var filePath = CoreContext.Current?.Document?.FilePath;
            // The print job is named after the document file, without its extension. An unsaved
            // document falls back to the localized default job name.
            var jobName = string.IsNullOrWhiteSpace(filePath)
                ? TELVIBEX.Resources.Localization.Tr.T("Cmd_App_Print_JobName")
                : Path.GetFileNameWithoutExtension(filePath);
            dialog.PrintVisual(page, jobName);
        }

        /// <summary>
        /// Shows the failure message for a new document or workspace. Any exception thrown while
        /// showing it is swallowed, so the caller's catch block always finishes its own cleanup.
        /// </summary>
        private static void _ReportWorkspaceCreationFailure(string kind, Exception exception)
        {
            try
            {
                ErrorDialogs.CommandExecutionFailed(exception.Message);
            }
            catch
            {
                // Failure reporting must not propagate into UI commands. A failed
                // allocation must not take down the application.
            }
        }

        /// <summary>
        /// Opens a file in a new document tab and first shows the importer's settings dialog.
        /// Cancelling that dialog returns false.
        /// </summary>
        internal static bool OpenPathInNewIndependentDocument(string filePath)
        {
            return OpenPathInNewIndependentDocumentCore(filePath, showImporterSettings: true);
        }

        /// <summary>
        /// Used by the startup queue: the same open path, but importer settings are loaded silently
        /// instead of shown.
        /// </summary>
        private static bool OpenPathInNewIndependentDocumentForStartup(string filePath)
        {
            return OpenPathInNewIndependentDocumentCore(filePath, showImporterSettings: false);
        }

        /// <summary>
        /// Routes a path by kind, in this order. TPM files open in a preview window. Files with the
        /// "xd" extension in any case load as native models. Any other extension is looked up in
        /// the importer registry. An unknown extension shows the cannot-load dialog and returns
        /// false. Any exception in the chain is logged with the path, followed by the same
        /// cannot-load dialog, and the method returns false.
        /// </summary>
        private static bool OpenPathInNewIndependentDocumentCore(string filePath, bool showImporterSettings)
        {
            try
            {
                string? pt = PathUtils.GetExtensionWithoutPoint(filePath);
                if (TpmReader.IsTpmPath(filePath))
                {
                    return global::TELVIBEX.Interaction.Dialogs.Tpm.TpmPreviewWindow.Open(filePath, MainWindow.Current);
                }

                if (pt != null && pt.Equals("xd", StringComparison.OrdinalIgnoreCase))
                {
                    return _OpenNativeModelInNewWorkspace(filePath);
                }

                var importer = ExchangeRegistry.FindExchanger<IBodyImporter>(pt);
                if (importer == null)
                {
                    ErrorDialogs.CannotLoadFile(filePath);
                    return false;
                }

                if (showImporterSettings)
                {
                    // Execute returning false means the user cancelled the settings dialog, so
                    // nothing is imported.
                    if (!ExchangerSettings.Execute<IBodyImporter>(importer))
                        return false;
                }
                else
                {
                    // Without the dialog, the stored importer settings still have to be loaded
                    // before Read runs.
                    ExchangeRegistry.LoadSettings();
                }

                // The attach callback throws when there is no main window.
                // ImportIntoNewIndependentDocument then disposes the controller, and this method's
                // catch reports the failure.
                return ImportIntoNewIndependentDocument(filePath, importer, controller =>
                {
                    var main = MainWindow.Current
                        ?? throw new InvalidOperationException("The main window is not available.");
                    main.AddDocument(controller);
                });
            }
            catch (Exception ex)
            {
                Messages.Exception(string.Format(TELVIBEX.Resources.Localization.Tr.T("Cmd_App_LoadFileException"), filePath), ex);
                ErrorDialogs.CannotLoadFile(filePath);
            }
            return false;
        }

        /// <summary>
        /// Imports a file into a freshly built independent document. The controller is attached
        /// through attachController before any reading happens. The attached flag records
        /// ownership: if attachController throws, the finally block disposes the controller; once
        /// it has returned, the window owns the controller, and the finally leaves it alone on
        /// every later path. The MRU entry is added only when the commit succeeds.
        /// </summary>
        internal static bool ImportIntoNewIndependentDocument(
            string filePath,
            IBodyImporter importer,
            Action<WorkspaceController> attachController)
        {
            ArgumentNullException.ThrowIfNull(importer);
            ArgumentNullException.ThrowIfNull(attachController);

            var controller = CreateIndependentWorkspaceController();
            bool attached = false;
            try
            {
                var workspace = controller.Workspace;
                var model = workspace.Model;
                attachController(controller);
                attached = true;
                var openModels = AppContext.Current?.DocumentController?.OpenModelsProvider;
                // The predicate tells the import target whether its model is still one of the open
                // documents. It becomes null when no open-models provider has been registered.
                var importTarget = new ModelImportTarget(model, workspace, openModels is null
                    ? null
                    : () => openModels().Any(item => item == model));
                // ProgressOnly scope shows the import progress with the file path. It is disposed,
                // and so closed, before the method returns, whether the import succeeds or fails.
                using (new ProcessingScope(null, TELVIBEX.Resources.Localization.Tr.T("Cmd_App_ImportFileProgress"), MessageHandler.ProcessingKind.ProgressOnly, filePath))
                {
                    var importResult = ModelImportService.Read(
                        importer,
                        filePath,
                        default,
                        importTarget.BodyDefaults);
                    // Diagnostics are published before the result is checked. This lets the
                    // branches below avoid adding a second message when the importer has already
                    // reported something.
                    ModelImportService.PublishDiagnostics(importResult);
                    Exception? commitException = null;
                    // A read that failed and a commit that failed share one exit. For a commit
                    // exception, the exception is reported. When the read was not cancelled and
                    // produced zero diagnostics, a generic rejection message is shown. A cancelled
                    // read, a read with diagnostics, or a null result adds no further message.
                    if (importResult?.Success != true ||
                        !importTarget.TryCommit(importResult, out commitException))
                    {
                        if (commitException != null)
                        {
                            Messages.Exception(
                                TELVIBEX.Resources.Localization.Tr.T("Exchange_ImportCommitFailed"),
                                commitException,
                                null);
                        }
                        else if (importResult?.Cancelled != true &&
                                 importResult?.Diagnostics.Count == 0)
                        {
                            Messages.Error(TELVIBEX.Resources.Localization.Tr.T("Exchange_ImportRejected"), null, null);
                        }
                        // Attached is already true at this point, so returning false leaves the
                        // controller with the window.
                        return false;
                    }
                    // The view is zoomed to fit only if the new workspace has become the
                    // interactive one.
                    if (InteractiveContext.Current?.Workspace == workspace)
                        controller.ActiveViewControlller?.ZoomFitAll();
                }

                AppContext.Current?.DocumentController?.AddToMruList(filePath);
                return true;
            }
            finally
            {
                if (!attached)
                    controller.Dispose();
            }
        }

        /// <summary>
        /// Loads a native .xd model and opens each of its usable workspaces as tabs. When loading
        /// returns null, the serialization result picks the dialog: newer format, legacy plaintext
        /// that needs the import command, or a generic load failure. Errors that still let a model
        /// load are reported, and the model then opens normally.
        /// </summary>
        private static bool _OpenNativeModelInNewWorkspace(string filePath)
        {
            var context = new SerializationContext(SerializationScope.Document);
            var model = Model.CreateFromFile(filePath, context);
            if (model == null)
            {
                switch (context.Result)
                {
                    case SerializationResult.NewerFormat:
                        ErrorDialogs.FileVersionIsNewer(filePath);
                        break;
                    case SerializationResult.LegacyPlaintext:
                        ErrorDialogs.LegacyPlaintextRequiresImport(filePath);
                        break;
                    default:
                        ErrorDialogs.CannotLoadFile(filePath);
                        break;
                }
                return false;
            }
            if (context.HasErrors)
                ErrorDialogs.FileLoadedWithErrors(filePath);
            // The model is marked unchanged after loading, so opening it does not count as an
            // edit.
            model.ResetUnsavedChanges();
            if (!_AttachModelToNewWorkspaces(model))
            {
                ErrorDialogs.CannotLoadFile(filePath);
                return false;
            }
            AppContext.Current?.DocumentController?.AddToMruList(filePath);
            return true;
        }

        /// <summary>
        /// Converts a legacy plaintext .xd file through LegacyXdImportService and attaches the
        /// result like a native model. Both a load failure and an attach failure show the
        /// legacy-import dialog. This path adds no MRU entry.
        /// </summary>
        private static bool _ImportLegacyPlaintextXdInNewWorkspace(string filePath)
        {
            var context = new SerializationContext(SerializationScope.Document);
            var model = LegacyXdImportService.Load(
                filePath,
                context);
            if (model == null)
            {
                ErrorDialogs.CannotImportLegacyPlaintext(filePath);
                return false;
            }
            if (context.HasErrors)
                ErrorDialogs.FileLoadedWithErrors(filePath);
            if (!_AttachModelToNewWorkspaces(model))
            {
                ErrorDialogs.CannotImportLegacyPlaintext(filePath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Puts every workspace that has at least one viewport into the main window; null and
        /// viewport-less workspaces are skipped. The first usable workspace opens a new document
        /// tab through AddDocument, and the others join it through AddWorkspace. Example:
        /// workspaces A (2 viewports), B (0) and C (1) give AddDocument(A) and then
        /// AddWorkspace(C). It returns false when there is no main window or no usable workspace.
        /// </summary>
        internal static bool _AttachModelToNewWorkspaces(Model model)
        {
            var main = MainWindow.Current;
            if (main == null)
                return false;
            var workspaces = model.Workspaces
                .Where(workspace => workspace != null && workspace.Viewports.Count > 0)
                .ToList();
            if (workspaces.Count == 0)
                return false;
            for (int i = 0; i < workspaces.Count; i++)
            {
                var workspace = workspaces[i];
                var controller = new WorkspaceController(workspace)
                {
                    ActiveViewport = workspace.Viewports.FirstOrDefault()
                };
                if (i == 0)
                    main.AddDocument(controller);
                else
                    main.AddWorkspace(controller);
            }
            return true;
        }

        internal static MultiFileMarkPanel? ActiveMultiFileMarkPanel => _multiFileMarkPanel;

        /// <summary>
        /// Active means all three hold: a panel is registered, the machining-settings dock is
        /// visible, and that dock is currently showing this very panel.
        /// </summary>
        internal static bool IsMultiFileMarkActive =>
            _multiFileMarkPanel != null
            && (MainWindow.Current?.Docking?.IsMachiningSettingsVisible == true)
            && ReferenceEquals(MainWindow.Current.Docking.MachiningSettingsContent, _multiFileMarkPanel);

        /// <summary>
        /// Volatile.Read reads the field with acquire semantics, so the panel sees the latest value
        /// written to the field.
        /// </summary>
        internal static bool IsRegisteredMultiFileMarkOwner(MultiFileMarkPanel panel)
            => ReferenceEquals(Volatile.Read(in _multiFileMarkPanel), panel);

        /// <summary>
        /// Only Escape, F1 and F2 are offered to the panel. The panel still receives these keys
        /// while it is hidden if it has an operation in progress. The method returns true only when
        /// the panel itself consumes the key.
        /// </summary>
        internal static bool TryHandleMultiFileMarkKey(Key key)
        {
            bool consumable = key == Key.Escape || key is Key.F1 or Key.F2;
            if (!consumable)
                return false;
            var panel = _multiFileMarkPanel;
            if (panel == null || (!IsMultiFileMarkActive && !panel.HasActiveOperation))
                return false;
            return panel.TryHandleKey(key);
        }

        /// <summary>
        /// Returns true when there is nothing to close. The panel can refuse, for example while it
        /// is busy, and then this returns false and nothing changes. If the panel is the docked
        /// content, hiding the dock runs the close callback registered in
        /// ShowMultiFileMarkWorkflow. That callback finishes the cleanup, and the hide result is
        /// returned.
        /// </summary>
        internal static bool TryCloseActiveMultiFileMarkPanel()
        {
            var panel = _multiFileMarkPanel;
            if (panel == null)
                return true;
            if (!panel.TryClose())
                return false;

            var main = MainWindow.Current;
            if (ReferenceEquals(main?.Docking?.MachiningSettingsContent, panel))
                return main.Docking.TryHideMachiningSettings();

            // This is the undocked case. Cleanup runs here directly, with the same steps as the
            // docking close callback.
            panel.Closed();
            if (ReferenceEquals(_multiFileMarkPanel, panel))
                _multiFileMarkPanel = null;
            main?.NotifyMultiFileMarkWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// Opens the multi-file marking panel in the machining-settings dock. Each check below can
        /// stop it, in order. An already active panel just gets focus. Unsaved changes in the
        /// current document block it with a message asking the user to save first. It then has to
        /// leave any marking function and switch to the standalone machining workspace; if either
        /// fails, a message asks the user to wait for the current job to finish. Finally, any older
        /// panel must agree to close.
        /// </summary>
        internal static void ShowMultiFileMarkWorkflow()
        {
            var main = MainWindow.Current;
            if (main?.Docking == null)
                return;
            if (IsMultiFileMarkActive)
            {
                _multiFileMarkPanel!.Focus();
                return;
            }
            if (InteractiveContext.Current?.Document?.HasUnsavedChanges == true)
            {
                MarkingOperationFeedback.Publish("当前文档有未保存的修改，请先保存再打开多文档加工。", isError: true);
                return;
            }
            if (!main.TryExitActiveMarkingFunction() || !main.TryActivateStandaloneMachiningWorkspace())
            {
                MarkingOperationFeedback.Publish("请等待当前作业停止并完成收尾后，再打开多文档加工。", isError: true);
                return;
            }
            if (!TryCloseActiveMultiFileMarkPanel())
                return;
            var panel = new MultiFileMarkPanel();
            // The dock receives the panel, its TryClose as the close guard, and a cleanup
            // callback. The callback clears the static field only while it still holds this panel.
            if (!main.Docking.TryShowMachiningSettings(
                panel,
                panel.TryClose,
                () =>
                {
                    panel.Closed();
                    if (ReferenceEquals(_multiFileMarkPanel, panel))
                        _multiFileMarkPanel = null;
                    main.NotifyMultiFileMarkWorkspaceChanged();
                },
                TELVIBEX.Resources.Localization.Tr.T("Cmd_Laser_MultiFile_Header")))
            {
                // The dock refused the panel, so it is shut down without ever being registered or
                // announced.
                panel.Closed();
                return;
            }
            _multiFileMarkPanel = panel;
            main.NotifyMultiFileMarkWorkspaceChanged();
        }

        internal static RotaryWorkflowView? ActiveRotaryWorkflow => _rotaryWorkflow;

        internal static bool IsRotaryWorkflowBusy => _rotaryWorkflow?.IsBusy == true;

        /// <summary>
        /// Keys reach the workflow only while its view is visible. The return value is the
        /// workflow's own decision.
        /// </summary>
        internal static bool TryHandleRotaryWorkflowKey(Key key)
        {
            return _rotaryWorkflow?.IsVisible == true && _rotaryWorkflow.TryHandleKey(key);
        }

        /// <summary>
        /// Closes the rotary workflow in whichever of three places it lives: a floating window, the
        /// machining-settings dock, or neither. Returns false when the workflow refuses to close.
        /// </summary>
        internal static bool TryCloseActiveRotaryWorkflow()
        {
            var workflow = _rotaryWorkflow;
            if (workflow == null)
                return true;
            if (!workflow.TryClose())
                return false;

            if (_rotaryWorkflowWindow != null)
            {
                // Close raises Closing, where the workflow may cancel. The field is cleared only
                // by the Closed handler, so it is still set afterwards exactly when closing was
                // cancelled, and the method then returns false.
                _rotaryWorkflowWindow.Close();
                return _rotaryWorkflowWindow == null;
            }

            var docking = MainWindow.Current?.Docking;
            if (ReferenceEquals(docking?.MachiningSettingsContent, workflow))
                return docking.TryHideMachiningSettings();

            // There is no host window or dock. The view is closed directly, and the main window's
            // rotary-axis indicator is turned off.
            workflow.Closed();
            _rotaryWorkflow = null;
            MainWindow.Current?.SetRotaryAxisWindowActive(false);
            return true;
        }

        /// <summary>
        /// Stops both marking tools for application shutdown. The null-conditional calls make this
        /// a no-op for any tool that is not open.
        /// </summary>
        internal static void StopRotaryWorkflowForShutdown()
        {
            _rotaryWorkflow?.Stop();
            _multiFileMarkPanel?.StopForShutdownAsync();
        }

        /// <summary>
        /// Opens a rotary workflow of the given kind in a floating window owned by the main window.
        /// If the same kind is already in a window, that window is activated and focused instead.
        /// Otherwise each step below must succeed, in order, or the method returns and leaves
        /// things as they are: no laser launch gate held, the multi-file panel closed, the
        /// machining dock hidden, the standalone workspace active, the 2.5D popup closed, and the
        /// previous workflow closed.
        /// </summary>
        internal static void ShowRotaryWorkflow(RotaryWorkflowKind kind)
        {
            var main = MainWindow.Current;
            if (main?.Docking == null)
                return;
            if (_rotaryWorkflow?.Kind == kind && _rotaryWorkflowWindow != null)
            {
                _rotaryWorkflowWindow.Activate();
                _rotaryWorkflow.Focus();
                return;
            }
            if (LaserOperationLaunchGate.IsHeld)
                return;
            if (!TryCloseActiveMultiFileMarkPanel())
                return;
            if (!main.Docking.TryHideMachiningSettings())
                return;
            if (!main.TryActivateStandaloneMachiningWorkspace())
                return;
            if (main.IsExtensionAxis25DActive)
            {
                ThreeDControlPopup.Close();
                // The state is checked again after Close, because the popup may stay open, and
                // then no workflow is opened.
                if (main.IsExtensionAxis25DActive)
                    return;
            }
            if (!TryCloseActiveRotaryWorkflow())
                return;

            TELVIBEX.Interaction.ViewportCommands.Ensure2DViewForExtensionAxis();
            var workflow = new RotaryWorkflowView(kind);
            workflow.ConfigureStandalone();
            workflow.EnableEditorDrafts(_rotaryEditorDrafts, () => InteractiveContext.Current?.Document);
            // ModeRequested calls back into this method with a different kind. That passes through
            // TryCloseActiveRotaryWorkflow, so switching modes replaces the current window rather
            // than stacking a second one.
            workflow.CloseRequested += () => TryCloseActiveRotaryWorkflow();
            workflow.ModeRequested += ShowRotaryWorkflow;

            // Every size is capped at the monitor work area. Example: a 1366 × 728 work area gives
            // a 1080 × 728 window with a minimum of 760 × 500.
            var workArea = DpiScaleHelper.GetMonitorWorkAreaAtDefaultScale(main);
            var window = new System.Windows.Window
            {
                Title = RotaryWorkflowView.TitleFor(kind),
                Content = workflow,
                Owner = main,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = Math.Min(1080, workArea.Width),
                Height = Math.Min(740, workArea.Height),
                MinWidth = Math.Min(760, workArea.Width),
                MinHeight = Math.Min(500, workArea.Height),
                ShowInTaskbar = false
            };
            AutomationProperties.SetAutomationId(window, "RotaryWorkflowWindow");
            // If the workflow refuses to close, its job is stopped and this close request is
            // cancelled, so the window stays open.
            window.Closing += (_, e) =>
            {
                if (!workflow.TryClose())
                {
                    workflow.Stop();
                    e.Cancel = true;
                }
            };
            // The fields are cleared only while they still hold this workflow and this window. A
            // replacement opened in the meantime keeps its own references.
            window.Closed += (_, _) =>
            {
                workflow.Closed();
                if (ReferenceEquals(_rotaryWorkflow, workflow))
                    _rotaryWorkflow = null;
                if (ReferenceEquals(_rotaryWorkflowWindow, window))
                    _rotaryWorkflowWindow = null;
                main.SetRotaryAxisWindowActive(false);
            };
            _rotaryWorkflow = workflow;
            _rotaryWorkflowWindow = window;
            main.SetRotaryAxisWindowActive(true);
            window.Show();
        }

        /// <summary>
        /// Closes active rotary-axis panel windows.
        /// </summary>
        public static void CloseActiveRotaryAxisPanel()
        {
            // A rotary workflow that refuses to close stops the whole method, and the panel
            // windows are left open.
            if (!TryCloseActiveRotaryWorkflow())
                return;
            // Distinct prevents the same window from being closed twice when it is stored in more
            // than one slot. Each Close runs in its own try, so one failure does not keep the rest
            // open.
            var windows = new[]
            {
                _supRulerWindow,
                _rotAngleMarkWindow,
                _rotAngleMark2Window,
                _rotTextMarkWindow,
                _rotaryAxisMarkWindow
            }.Where(w => w != null).Distinct().ToArray();
            foreach (var window in windows)
            {
                try
                {
                    window!.Close();
                }
                catch
                {
                }
            }
            _activeRotaryAxisWindow = null;
            MainWindow.Current?.SetRotaryAxisWindowActive(false);
        }

        /// <summary>
        /// Closes every rotary-axis panel window except keep, so only one such panel stays open at
        /// a time. Exceptions from Close are swallowed for each window.
        /// </summary>
        private static void CloseOtherRotaryAxisPanels(System.Windows.Window? keep)
        {
            foreach (var window in new[]
                     {
                         _supRulerWindow,
                         _rotAngleMarkWindow,
                         _rotAngleMark2Window,
                         _rotTextMarkWindow,
                         _rotaryAxisMarkWindow
                     }.Where(w => w != null && !ReferenceEquals(w, keep)).Distinct().ToArray())
            {
                try
                {
                    window!.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shows a single panel of type T in its own window, or reuses the existing one. The
        /// viewport is first switched to 3D or to 2D, depending on ensure3DView. For rotary-axis
        /// panels, the 2.5D popup is closed and every other rotary panel is closed, and the window
        /// shown becomes the active rotary-axis window.
        /// </summary>
        private static void ShowExtensionAxisPanel<T>(System.Windows.Window? existing, Action<System.Windows.Window?> setWindow, string title,
            double width = 460, double height = 560, bool sizeToContent = false, bool ensure3DView = true,
            bool rotaryAxisPanel = false) where T : System.Windows.Controls.UserControl, new()
        {
            if (ensure3DView)
                TELVIBEX.Interaction.ViewportCommands.Ensure3DViewForExtensionAxis();
            else
                TELVIBEX.Interaction.ViewportCommands.Ensure2DViewForExtensionAxis();
            if (rotaryAxisPanel)
            {
                if (MainWindow.Current?.IsExtensionAxis25DActive == true)
                    ThreeDControlPopup.Close();
                CloseOtherRotaryAxisPanels(existing);
            }
            // Reusing an existing window depends on Activate. If it throws, the slot is cleared
            // through setWindow(null) and a new window is built below.
            if (existing != null)
            {
                try
                {
                    existing.Activate();
                    if (rotaryAxisPanel)
                    {
                        _activeRotaryAxisWindow = existing;
                        MainWindow.Current?.SetRotaryAxisWindowActive(true);
                    }
                    return;
                }
                catch
                {
                    setWindow(null);
                }
            }
            var panel = new T();
            var window = new System.Windows.Window
            {
                Title = title,
                Content = panel,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = MainWindow.Current
            };
            AutomationProperties.SetAutomationId(window, typeof(T).Name + "Window");
            // Windows sized to their content cannot be resized and are capped at the monitor work
            // area. Other windows take the requested size, shrunk to the work area when needed;
            // with the defaults, 460 × 560.
            if (sizeToContent)
            {
                window.SizeToContent = SizeToContent.WidthAndHeight;
                window.ResizeMode = ResizeMode.NoResize;
                var workArea = DpiScaleHelper.GetMonitorWorkAreaAtDefaultScale(MainWindow.Current);
                window.MaxWidth = workArea.Width;
                window.MaxHeight = workArea.Height;
            }
            else
            {
                var workArea = DpiScaleHelper.GetMonitorWorkAreaAtDefaultScale(MainWindow.Current);
                window.Width = Math.Min(width, workArea.Width);
                window.Height = Math.Min(height, workArea.Height);
            }
            setWindow(window);
            if (rotaryAxisPanel)
            {
                _activeRotaryAxisWindow = window;
                MainWindow.Current?.SetRotaryAxisWindowActive(true);
            }
            // Closing always empties the slot. The rotary indicator is turned off only if this
            // window is still the active rotary-axis window.
            window.Closed += (_, _) =>
            {
                setWindow(null);
                if (ReferenceEquals(_activeRotaryAxisWindow, window))
                {
                    _activeRotaryAxisWindow = null;
                    MainWindow.Current?.SetRotaryAxisWindowActive(false);
                }
            };
            window.Show();
        }

        // ── 轻量级命令 ──────────────────

        /// <summary>
        /// 深度雕刻导入命令。
        /// </summary>
        public static ActionCommand ImportDeepEngraving { get; } =
            new(() => MainWindow.Current?.StartDeepEngravingImport(),
                () => MainWindow.Current?.CanImportDeepEngraving ?? false)
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Drawing_DeepEngraving"),
                Title = () => TELVIBEX.Resources.Localization.Tr.T("Drawing_DeepEngraving"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("Drawing_DeepEngravingHint"),
                Icon = () => "Make-SliceContour"
            };

        /// <summary>
        /// Available whenever an interactive document exists; opens the curve cleanup dialog owned
        /// by the main window.
        /// </summary>
        public static ActionCommand ShowCurveCleanup { get; } =
            new(() => CurveCleanupDialog.Open(MainWindow.Current),
                () => InteractiveContext.Current?.Document != null)
            {
                Header = () => TELVIBEX.Resources.Localization.WorkbookToolsText.T("GraphicsAssistant")
            };

        /// <summary>
        /// Enabled only while there is a main window and, if it is MainWindow, no close attempt is
        /// already in progress. This stops repeated invocations from overlapping close sequences.
        /// </summary>
        public static ActionCommand ExitApplication { get; } =
            new(() => Application.Current.MainWindow.Close(),
                () => Application.Current?.MainWindow is { } window
                    && (window is not MainWindow main || !main.IsCloseAttemptInProgress))
            {
                Header = () => Strings.Cmd_App_Exit_Header
            };

        /// <summary>
        /// The callback shows a warning when the check fails and an information box when no update
        /// is available. When an update is found, it shows no message box here.
        /// </summary>
        public static ActionCommand CheckForUpdatesNow { get; } =
            new(() => VersionCheck.BeginCheckForUpdateNow((info, succeeded) =>
                {
                    var owner = MainWindow.Current ?? Application.Current?.MainWindow;
                    if (!succeeded)
                    {
                        System.Windows.MessageBox.Show(owner, TELVIBEX.Resources.Localization.Tr.T("Ver_CheckNow_FailedBody"), TELVIBEX.Resources.Localization.Tr.T("Ver_CheckNow_FailedTitle"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else if (info?.UpdateAvailable != true)
                    {
                        System.Windows.MessageBox.Show(owner, TELVIBEX.Resources.Localization.Tr.T("Ver_CheckNow_NoUpdateBody"), TELVIBEX.Resources.Localization.Tr.T("Ver_CheckNow_NoUpdateTitle"),
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }))
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Ver_CheckForUpdate_DisplayName"),
            };

        /// <summary>
        /// One-time startup wiring for the document controller. It sets the callbacks that
        /// disconnect and reconnect viewports in the main window, the callback that sizes new
        /// workspaces from saved settings, and the provider of open documents taken from the
        /// docking area. After this, it starts the autosave timer and creates the blank document.
        /// </summary>
        internal static RelayCommand InitApplication { get; } = new(() =>
        {
            AppContext.Current.DocumentController.ViewportDisconnectCallback = (wc) =>
                MainWindow.Current?.DisconnectViewportController(wc);
            AppContext.Current.DocumentController.InitializeNewWorkspaceCallback = workspace =>
                ConfigParametersDialog.SynchronizeWorkspaceSizeFromPersistedSettings(workspace);
            AppContext.Current.DocumentController.ViewportReconnectCallback = (wc) =>
                MainWindow.Current?.SetViewportController(wc);
            AppContext.Current.DocumentController.OpenModelsProvider = () =>
                MainWindow.Current?.Docking?.GetOpenDocuments() ?? Enumerable.Empty<Model>();
            // The auto-backup looks at its timers every half minute, on this thread.
            var autoSave = new AutoSaveDocumentSession(() => AppContext.Current.StoragePreferences,
                () => AppContext.Current?.DocumentController?.GetOpenModels() ?? Enumerable.Empty<Model>());
            // A closed document's snapshot goes with its window, not at the next tick.
            AppContext.Current.DocumentController.ControllerClosed += _ => autoSave.DocumentClosed();
            // This DispatcherTimer constructor, the one that takes a handler, starts the timer at
            // once. Each tick passes the current UTC time to the autosave session.
            _autoSaveTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
                (_, _) => autoSave.Tick(DateTime.UtcNow), Dispatcher.CurrentDispatcher);
            var cmd = AppContext.CommandLine;
            // A blank document is created unless the command line names an existing native .xd
            // file and is not in calibration-sample-editor mode. In that case RunStartupCommands
            // finds no document and loads the file directly.
            if (cmd == null || !cmd.HasPathToOpen || cmd.CalibrationSampleEditor
                || !IsStartupNativeDocument(cmd.PathToOpen))
            {
                CreateStartupBlankDocument();
            }
            if (!AppContext.IsInSandbox)
            {
                // The automatic update check is queued at ApplicationIdle, so it runs after
                // startup work. It is skipped in the sandbox, in calibration-editor mode, in
                // benchmark mode, and when auto-check is turned off.
                if (AppContext.CommandLine?.CalibrationSampleEditor != true
                    && !StartupProfiler.IsBenchmarkMode && VersionCheck.IsAutoCheckEnabled)
                    Dispatcher.CurrentDispatcher.BeginInvoke(
                        new Action(VersionCheck.BeginCheckForUpdate), DispatcherPriority.ApplicationIdle);
            }
        });

        /// <summary>
        /// Second startup step, run after InitApplication. Loads the command-line file, starts any
        /// script, image-vector verification or relief demo, and installs the calibration sample
        /// editor on the main window.
        /// </summary>
        internal static RelayCommand RunStartupCommands { get; } =
            new(() =>
            {
                StartupProfiler.Mark("StartupCommands.Begin");
                var cmd = AppContext.CommandLine;
                bool shouldShowMainWindow = true;
                // A null document here means InitApplication skipped the blank document because a
                // native file was given. That file is opened synchronously. If it fails to open, a
                // blank document is created instead.
                bool documentCreatedSynchronously = InteractiveContext.Current.Document == null;
            if (documentCreatedSynchronously)
            {
                StartupProfiler.Mark("Startup.NativeFile.Begin");
                if (cmd.HasPathToOpen && IsStartupNativeDocument(cmd.PathToOpen)
                    && DocumentCommands.OpenFile.CanExecute(cmd.PathToOpen))
                {
                    InteractiveContext.Current.DocumentController.OpenModel(cmd.PathToOpen);
                }
                if (InteractiveContext.Current.Document == null)
                    CreateStartupBlankDocument();
                StartupProfiler.Mark("Startup.NativeFile.End");
            }
            // A blank document already exists. A native file replaces it through OpenFile after
            // the blank one is marked clean. Any other file type goes to the deferred import
            // queue, and that also skips the idle discard below.
            if (!documentCreatedSynchronously && cmd.HasPathToOpen && File.Exists(cmd.PathToOpen))
            {
                if (PathUtils.GetExtensionWithoutPoint(cmd.PathToOpen)
                        ?.Equals("xd", StringComparison.OrdinalIgnoreCase) == true)
                {
                    if (DocumentCommands.OpenFile.CanExecute(cmd.PathToOpen))
                    {
                        _DiscardStartupDocumentChanges();
                        DocumentCommands.OpenFile.Execute(cmd.PathToOpen);
                    }
                }
                else
                {
                    shouldShowMainWindow = false;
                    QueueStartupImport(cmd.PathToOpen!);
                }
            }
            bool runScriptRequested = cmd.HasScriptToRun;
            if (runScriptRequested)
            {
                ToolboxCommands.RunScriptCommand.Execute(cmd!.ScriptToRun);
            }
            bool verificationRequested = cmd.HasImageVectorVerificationSpec;
            if (verificationRequested)
            {
                ImageVectorVerificationRunner.Queue(cmd.ImageVectorVerificationSpec!);
            }
            bool reliefDemoRequested = cmd.HasReliefDemoSpec;
            if (reliefDemoRequested)
            {
                ReliefDemoRunner.Queue(cmd.ReliefDemoSpec!, false);
            }
            // The discard is scheduled only when no import was queued and no script, verification
            // or demo was requested.
            if (shouldShowMainWindow
                && !runScriptRequested
                && !reliefDemoRequested
                && !verificationRequested)
            {
                // Loading a document during startup changes model state before MainWindow
                // shows. Keep that load available to the first editing session, but do not
                // turn it into a pre-existing shutdown dependency. Startup scripts are run
                // asynchronously and may still need the document during the shutdown wait.
                Dispatcher.CurrentDispatcher.BeginInvoke(
                    new Action(_DiscardStartupDocumentChanges),
                    DispatcherPriority.ApplicationIdle);
            }
            TELVIBEX.Window.SystemParameters.Mm3dCalibrationSampleEditor.Install(MainWindow.Current);
                StartupProfiler.Mark("StartupCommands.End");
            }
        );

        /// <summary>
        /// Leaves an earlier cancellation in place. Otherwise it cancels the close only when
        /// PrepareAllModelsForClose returns false; a missing context or controller lets the window
        /// close.
        /// </summary>
        public static RelayCommand<CancelEventArgs> PrepareWindowClose { get; } =
            new(e =>
            {
                if (e.Cancel)
                    return;
                e.Cancel = InteractiveContext.Current?.DocumentController?.PrepareAllModelsForClose(false) == false;
            });

        /// <summary>
        /// 重启程序。
        /// </summary>
        public static ActionCommand RestartApplication { get; } =
            new(() =>
            {
                // StartNewInstanceOnClosed runs during Close, before the process exits, and starts the new instance.
                MainWindow.Current.Closed += StartNewInstanceOnClosed;
                // Closed is raised from inside Close only if the window actually closes. The
                // subscription is removed on the next line either way.
                MainWindow.Current.Close();
                // Unsubscribe right after Close. If closing was cancelled, a later ordinary close
                // must not start a new process. When closing succeeds, StartNewInstanceOnClosed has already run inside
                // Close.
                MainWindow.Current.Closed -= StartNewInstanceOnClosed;
            })
            {
                Header = () => Strings.Cmd_App_Restart_Header,
                Description = () => Strings.Cmd_App_Restart_Description
            };

        /// <summary>
        /// Starts a new copy of this executable with the current document's path, or an empty
        /// string when that file no longer exists, followed by "-nowelcome". Nothing is started in
        /// the sandbox or when the executable path cannot be found.
        /// </summary>
        internal static void StartNewInstanceOnClosed(object? source, EventArgs eventArgs)
        {
            if (AppContext.IsInSandbox)
                return;
            // 启动新的程序
            var path = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (path == null)
                return;
            var filePath = CoreContext.Current.Document!.FilePath;
            if (!File.Exists(filePath))
                filePath = "";
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true, ArgumentList = { filePath, "-nowelcome" } });
        }

        /// <summary>
        /// 创建新文档。
        /// </summary>
        public static ActionCommand CreateNewDocument { get; } =
            new(() =>
            {
                // Ownership moves to the window in AddDocument. Setting controller to null
                // afterwards stops the catch block from disposing a controller the window now
                // holds.
                WorkspaceController? controller = null;
                try
                {
                    controller = CreateIndependentWorkspaceController();
                    var main = MainWindow.Current
                        ?? throw new InvalidOperationException("The main window is not available.");
                    // Only mutate the main window after every allocation in the
                    // independent document has succeeded.
                    main.AddDocument(controller);
                    controller = null;
                }
                catch (Exception ex)
                {
                    // Errors from Dispose are swallowed so that the original exception is still
                    // reported.
                    try { controller?.Dispose(); } catch { }
                    _ReportWorkspaceCreationFailure("document", ex);
                }
            })
            {
                Header = () => Strings.Cmd_App_New_Header,
                Description = () => Strings.Cmd_App_New_Description,
                Icon = () => "App-NewModel"
            };

        public static ActionCommand OpenDocumentInNewWorkspace { get; } =
            new(() =>
            {
                // The filter is built by ImportDialog, so this dialog offers the native format and
                // the registered import formats. The chosen file goes through the interactive open
                // path, which shows importer settings.
                var dialog = new OpenFileDialog
                {
                    Title = Strings.WTitle_OpenModel,
                    CheckFileExists = true,
                    Filter = global::TELVIBEX.Interaction.Dialogs.ImportDialog.CreateOpenModelFilter(),
                    DefaultExt = "xd"
                };
                if (dialog.ShowDialog(MainWindow.Current) == true)
                    OpenPathInNewIndependentDocument(dialog.FileName);
            })
            {
                Header = () => Strings.Cmd_App_Open_Header,
                Description = () => Strings.Cmd_App_Open_Description,
                Icon = () => "App-OpenModel"
            };

        /// <summary>
        /// Enabled only while a viewport controller exists, the same condition PrintActiveViewport
        /// checks before printing.
        /// </summary>
        public static ActionCommand PrintCurrentView { get; } =
            new(PrintActiveViewport, () => InteractiveContext.Current?.ViewportController != null)
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_Print_Header"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_Print_Description")
            };

        /// <summary>
        /// Picks one .xd file, asks the user to confirm the legacy plaintext import, and only then
        /// converts it into a new document. Cancelling either dialog does nothing.
        /// </summary>
        public static ActionCommand ImportLegacyPlaintextXd { get; } =
            new(() =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = TELVIBEX.Resources.Localization.Tr.T("Dlg_LegacyXdImport_FileTitle"),
                    CheckFileExists = true,
                    Filter = TELVIBEX.Resources.Localization.Tr.T("Dlg_LegacyXdImport_Filter") + "|*.xd",
                    DefaultExt = "xd",
                    Multiselect = false
                };
                if (dialog.ShowDialog(MainWindow.Current) != true)
                    return;
                if (!global::TELVIBEX.Interaction.Dialogs.Dialogs.ConfirmLegacyPlaintextXdImport(dialog.FileName))
                    return;
                _ImportLegacyPlaintextXdInNewWorkspace(dialog.FileName);
            })
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_ImportLegacyXd_Header"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_ImportLegacyXd_Description"),
                Icon = () => "App-OpenModel"
            };

        /// <summary>
        /// 打开最近访问的文档。
        /// </summary>
        public static ActionCommand<string> OpenRecentDocumentInNewWorkspace { get; } =
            new(fileName =>
                {
                    // The document controller resolves the recent entry. It calls
                    // OpenPathInNewIndependentDocument to open it, or RecentFileNotFound when the
                    // file is missing.
                    AppContext.Current?.DocumentController?.OpenRecentFile(fileName, OpenPathInNewIndependentDocument, ErrorDialogs.RecentFileNotFound);
                },
                () => AppContext.Current?.DocumentController != null)
            {
                Header = fileName => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_OpenRecent_Header"),
                Description = fileName => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_OpenRecent_Description"),
                Icon = fileName => "App-OpenRecent"
            };

        /// <summary>
        /// 创建新视口。
        /// </summary>
        public static ActionCommand CreateNewWorkspace { get; } =
            new(() =>
                {
                    // Adds a second workspace to the current model and opens it next to the
                    // existing tabs. The new viewport starts from the current viewport's camera
                    // and plane lock.
                    var model = CoreContext.Current.Document;
                    if (model == null)
                        return;
                    Workspace? newWorkspace = null;
                    WorkspaceController? controller = null;
                    try
                    {
                        // Resolve the inherited autosave policy before allocating
                        // the renderer-bound controller. If timer acquisition
                        // fails, no viewport is left behind.
                        var autoBackup = CoreContext.Current.StoragePreferences
                            .EffectiveTimer(model.Workspaces.FirstOrDefault());
                        // The new workspace takes the effective auto-backup timer resolved from
                        // the model's first workspace, so it follows the same backup policy.
                        newWorkspace = new Workspace(model)
                        {
                            AutoBackupEnabled = autoBackup.Enabled,
                            AutoBackupIntervalMinutes = autoBackup.IntervalMinutes
                        };
                        model.Workspaces.Add(newWorkspace);

                        var viewportController = InteractiveContext.Current.ViewportController;
                        var viewport = newWorkspace.Viewports[0];
                        if (viewportController != null)
                        {
                            // Eye point, target, twist and scale are copied, so the new view opens
                            // at the same camera position as the active one.
                            viewport.EyePoint = viewportController.Viewport.EyePoint;
                            viewport.TargetPoint = viewportController.Viewport.TargetPoint;
                            viewport.Twist = viewportController.Viewport.Twist;
                            viewport.Scale = viewportController.Viewport.Scale;
                        }

                        controller = new WorkspaceController(newWorkspace);
                        controller.ActiveViewport = viewport;
                        if (viewportController != null && controller.ActiveViewControlller != null)
                            controller.ActiveViewControlller.LockedToPlane = viewportController.LockedToPlane;

                        var main = MainWindow.Current
                            ?? throw new InvalidOperationException("The main window is not available.");
                        main.AddWorkspace(controller);
                        // Both locals are cleared once the window owns the controller. This keeps
                        // the catch block from disposing or removing what has already been handed
                        // over.
                        controller = null;
                        newWorkspace = null;
                    }
                    catch (Exception ex)
                    {
                        try { controller?.Dispose(); } catch { }
                        try
                        {
                            // Rollback removes the workspace added above, so a failed creation
                            // leaves the model's workspace list as it was.
                            if (newWorkspace != null && model.Workspaces.Contains(newWorkspace))
                                model.Workspaces.Remove(newWorkspace);
                        }
                        catch
                        {
                            // Rollback must be safe during early startup and
                            // repeated failure paths.
                        }
                        _ReportWorkspaceCreationFailure("workspace", ex);
                    }
                },
                () => CoreContext.Current?.Document != null)
            {
                Header = () => Strings.Cmd_App_NewWorkspace_Header,
                Description = () => Strings.Cmd_App_NewWorkspace_Description,
                Icon = () => "App-CreateNewWorkspace"
            };

        /// <summary>
        /// 显示关于话窗口。
        /// </summary>
        public static ActionCommand ShowAboutDialog { get; } =
            new(() => new AboutDialog { Owner = MainWindow.Current }.ShowDialog())
            {
                // Shown modally and owned by the main window.
                Header = () => Strings.Cmd_App_About_Header,
                Description = () => Strings.Cmd_App_About_Description,
                Icon = () => "App-About"
            };

        /// <summary>
        /// 显示图层编辑器。
        /// </summary>
        public static ActionCommand ShowLayerEditor { get; } =
            new(() => MainWindow.Current?.Docking.ToggleToolAnchorable("Layers"))
            {
                Header = () => Strings.Cmd_App_LayerEditor_Header,
                Description = () => Strings.Cmd_App_LayerEditor_Description,
                Icon = () => "Layer-Editor"
            };

        /// <summary>
        /// 显示文档浏览器。
        /// </summary>
        public static ActionCommand ShowDocumentExplorer { get; } =
            new(() => MainWindow.Current?.Docking.ToggleToolAnchorable("DocumentExplorer"))
            {
                Header = () => Strings.Cmd_App_DocumentBrowser_Header,
                Description = () => Strings.Cmd_App_DocumentBrowser_Description,
                Icon = () => "App-DocumentExplorer"
            };

        /// <summary>
        /// 显示属性面板。
        /// </summary>
        public static ActionCommand ShowProperties { get; } =
            new(() => MainWindow.Current?.Docking.ToggleToolAnchorable("Properties"))
            {
                Header = () => Strings.Cmd_App_PropertyPanel_Header,
                Description = () => Strings.Cmd_App_PropertyPanel_Description,
                Icon = () => "App-ShowProperties"
            };

        /// <summary>
        /// Shows the pen table pane.
        /// </summary>
        public static ActionCommand ShowPenTable { get; } =
            new(() => MainWindow.Current?.Docking.ToggleToolAnchorable("PenNumbers"))
            {
                Header = () => Strings.EngP_TabPenNumber,
                Description = () => Strings.EngP_TabPenNumber,
            };

        /// <summary>
        /// Toggles the same "Properties" anchorable as ShowProperties, under a different header and
        /// description.
        /// </summary>
        public static ActionCommand ToggleProperties { get; } =
            new(() => MainWindow.Current?.Docking.ToggleToolAnchorable("Properties"))
            {
                Header = () => Strings.Cmd_App_TogglePropertyPanel_Header,
                Description = () => Strings.Cmd_App_TogglePropertyPanel_Description,
                Icon = () => "App-ShowProperties"
            };

        /// <summary>
        /// Toggles the "Engraving" tool pane, the pane that holds the object engraving parameters.
        /// </summary>
        public static ActionCommand ShowMarkParams { get; } =
            new(() => MainWindow.Current?.Docking.ToggleToolAnchorable("Engraving"))
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("ObjEng_Header"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("ObjEng_Header"),
                Icon = () => "App-ShowProperties"
            };

        public static ActionCommand ToggleStandardToolbar { get; } =
            new(() => MainWindow.Current?.ToggleStandardToolbar())
            {
                Header = () => Strings.Cmd_App_StandardToolbar_Header,
                Description = () => Strings.Cmd_App_StandardToolbar_Description,
                Icon = () => "App-StandardToolbar"
            };

        public static ActionCommand ToggleLayerToolbar { get; } =
            new(() => MainWindow.Current?.ToggleLayerToolbar())
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_LayerToolbar_Header"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_LayerToolbar_Description"),
                Icon = () => "Layer-Editor"
            };

        public static ActionCommand ToggleViewToolbar { get; } =
            new(() => MainWindow.Current?.ToggleViewToolbar())
            {
                Header = () => Strings.Cmd_App_InspectionToolbar_Header,
                Description = () => Strings.Cmd_App_InspectionToolbar_Description,
                Icon = () => "Zoom-All"
            };

        public static ActionCommand ToggleTransformToolbar { get; } =
            new(() => MainWindow.Current?.ToggleTransformToolbar())
            {
                Header = () => Strings.Cmd_App_TransformToolbar_Header,
                Description = () => Strings.Cmd_App_TransformToolbar_Description,
                Icon = () => "App-TransformToolbar"
            };

        public static ActionCommand ToggleVectorToolbox { get; } =
            new(() => MainWindow.Current?.ToggleVectorToolbox())
            {
                Header = () => Strings.Cmd_App_VectorToolbox_Header,
                Description = () => Strings.Cmd_App_VectorToolbox_Description,
                Icon = () => "App-VectorToolbox"
            };

        public static ActionCommand ToggleDrawingToolbar { get; } =
            new(() => MainWindow.Current?.ToggleDrawingToolbar())
            {
                Header = () => Strings.Cmd_App_DrawingToolbar_Header,
                Description = () => Strings.Cmd_App_DrawingToolbar_Description,
                Icon = () => "App-DrawingToolbar",
            };

        public static ActionCommand ToggleModelPositionToolbar { get; } =
            new(() => MainWindow.Current?.ToggleModelPositionToolbar())
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("MdTb_Title")
            };

        /// <summary>
        /// Enabled only while the main window reports 3D mode.
        /// </summary>
        public static ActionCommand ToggleModel3DToolbar { get; } =
            new(() => MainWindow.Current?.ToggleModel3DToolbar(),
                () => MainWindow.Current?.IsIn3DMode == true)
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_Model3DToolbar_Header"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_Model3DToolbar_Description"),
                Icon = () => "App-Toolbox"
            };

        /// <summary>
        /// Runs the main window's drawing-toolbox toggle.
        /// </summary>
        public static ActionCommand ShowModelToolbox { get; } =
            new(() => MainWindow.Current?.ToggleDrawingToolbox())
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_ModelToolbox_Header"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_App_ModelToolbox_Description"),
                Icon = () => "App-Toolbox"
            };

        public static ActionCommand ToggleCurveToolbar { get; } =
            new(() => MainWindow.Current?.ToggleCurveToolbar())
            {
                Header = () => Strings.Cmd_App_CurveToolbar_Header,
                Description = () => Strings.Cmd_App_CurveToolbar_Description,
                Icon = () => "App-CurveToolbar"
            };

        public static ActionCommand ToggleTextPropertyToolbar { get; } =
            new(() => MainWindow.Current?.ToggleTextPropertyToolbar())
            {
                Header = () => Strings.Cmd_App_TextPropertyToolbar_Header,
                Description = () => Strings.Cmd_App_TextPropertyToolbar_Description,
                Icon = () => "App-TextPropertyToolbar"
            };

        public static ActionCommand TogglePagePropertyToolbar { get; } =
            new(() => MainWindow.Current?.TogglePagePropertyToolbar())
            {
                Header = () => Strings.Cmd_App_PagePropertyToolbar_Header,
                Description = () => Strings.Cmd_App_PagePropertyToolbar_Description,
                Icon = () => "App-PagePropertyToolbar"
            };

        public static ActionCommand ToggleReferenceNavigation { get; } =
            new(() => MainWindow.Current?.ToggleReferenceNavigationWindow())
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("ReferenceUi_NavigationWindow"),
                Icon = () => "App-Toolbox"
            };

        /// <summary>
        /// 显示尺寸标注工具栏。
        /// </summary>
        public static ActionCommand ShowDimensionToolbar { get; } =
            new(() => MainWindow.Current?.ToggleDimensionToolbarWindow())
            {
                Header = () => Strings.Cmd_App_DimensionToolbar_Header,
                Description = () => Strings.Cmd_App_DimensionToolbar_Description,
                Icon = () => "App-DimensionToolbar"
            };

        /// <summary>
        /// 重置窗口布局。
        /// </summary>
        public static ActionCommand ResetWindowLayout { get; } =
            new(() => MainWindow.Current?.ResetLayout())
            {
                Header = () => Strings.Cmd_App_ResetWindowLayout_Header,
                Description = () => Strings.Cmd_App_ResetWindowLayout_Description,
                Icon = () => "App-RestoreLayout"
            };

        /// <summary>
        /// 平铺打开文档的 3D 视图。
        /// </summary>
        public static ActionCommand TileWorkspacesHorizontally { get; } =
            new(() => MainWindow.Current?.Docking?.TileWorkspacesHorizontally(),
                () => MainWindow.Current?.Docking?.CanTileWorkspacesHorizontally() == true)
            {
                Header = () => Strings.Cmd_App_TileWindows_Header,
                Description = () => Strings.Cmd_App_TileWindows_Description,
                Icon = () => "App-RestoreLayout"
            };

        /// <summary>
        /// The layout commands all share CanApplyWorkspaceLayout. They differ only in the
        /// WorkspaceLayoutMode passed to the docking manager.
        /// </summary>
        public static ActionCommand WorkspaceLayoutTabs { get; } =
            new(() => MainWindow.Current?.Docking?.ApplyWorkspaceLayout(WorkspaceLayoutMode.Tabs),
                () => MainWindow.Current?.Docking?.CanApplyWorkspaceLayout() == true)
            {
                Header = () => Strings.Cmd_App_WorkspaceLayoutTabs_Header,
                Description = () => Strings.Cmd_App_WorkspaceLayoutTabs_Description,
                Icon = () => "App-RestoreLayout"
            };

        public static ActionCommand WorkspaceLayoutStacked { get; } =
            new(() => MainWindow.Current?.Docking?.ApplyWorkspaceLayout(WorkspaceLayoutMode.Stacked),
                () => MainWindow.Current?.Docking?.CanApplyWorkspaceLayout() == true)
            {
                Header = () => Strings.Cmd_App_WorkspaceLayoutStacked_Header,
                Description = () => Strings.Cmd_App_WorkspaceLayoutStacked_Description,
                Icon = () => "App-RestoreLayout"
            };

        public static ActionCommand WorkspaceLayoutFocusAndStack { get; } =
            new(() => MainWindow.Current?.Docking?.ApplyWorkspaceLayout(WorkspaceLayoutMode.FocusAndStack),
                () => MainWindow.Current?.Docking?.CanApplyWorkspaceLayout() == true)
            {
                Header = () => Strings.Cmd_App_WorkspaceLayoutFocusAndStack_Header,
                Description = () => Strings.Cmd_App_WorkspaceLayoutFocusAndStack_Description,
                Icon = () => "App-RestoreLayout"
            };

        public static ActionCommand WorkspaceLayoutQuad { get; } =
            new(() => MainWindow.Current?.Docking?.ApplyWorkspaceLayout(WorkspaceLayoutMode.Quad),
                () => MainWindow.Current?.Docking?.CanApplyWorkspaceLayout() == true)
            {
                Header = () => Strings.Cmd_App_WorkspaceLayoutQuad_Header,
                Description = () => Strings.Cmd_App_WorkspaceLayoutQuad_Description,
                Icon = () => "App-RestoreLayout"
            };

        public static ActionCommand WorkspaceLayoutAuto { get; } =
            new(() => MainWindow.Current?.Docking?.ApplyWorkspaceLayout(WorkspaceLayoutMode.Auto),
                () => MainWindow.Current?.Docking?.CanApplyWorkspaceLayout() == true)
            {
                Header = () => Strings.Cmd_App_WorkspaceLayoutAuto_Header,
                Description = () => Strings.Cmd_App_WorkspaceLayoutAuto_Description,
                Icon = () => "App-RestoreLayout"
            };

        public static ActionCommand ShowProcessingEstimate { get; } =
            new(() => MainWindow.Current?.ShowProcessingEstimate(),
                () => InteractiveContext.Current?.Document != null)
            {
                Header = () => TELVIBEX.Resources.Localization.WorkbookToolsText.T("EstimateTitle"),
                Description = () => TELVIBEX.Resources.Localization.WorkbookToolsText.T("EstimateTitle")
            };

        public static ActionCommand ShowShortcutSettings { get; } =
            new(() => ShortcutEditorDialog.Open(MainWindow.Current))
            {
                Header = () => TELVIBEX.Resources.Localization.WorkbookToolsText.T("Shortcuts"),
                Description = () => TELVIBEX.Resources.Localization.WorkbookToolsText.T("Shortcuts"),
                Icon = () => "App-ShortcutHelp"
            };

        /// <summary>
        /// 显示快捷键速查表（Ctrl+/）。
        /// </summary>
        public static ActionCommand ShowShortcutCheatSheet { get; } =
            new(() => TELVIBEX.Interaction.Dialogs.ShortcutCheatSheet.Execute(MainWindow.Current))
            {
                Header = () => Strings.Cmd_App_ShortcutCheatSheet_Header,
                Description = () => Strings.Cmd_App_ShortcutCheatSheet_Description,
                Icon = () => "App-ShortcutHelp"
            };

        /// <summary>
        /// The six rotary commands and the multi-file command require the MarkingCalibration
        /// permission. Each rotary command opens ShowRotaryWorkflow with its own
        /// RotaryWorkflowKind.
        /// </summary>
        public static ActionCommand ShowSupRulerPanel { get; } =
            new(() => ShowRotaryWorkflow(RotaryWorkflowKind.Ruler),
                () => global::TELVIBEX.Common.UserAccessRuntime.HasPermission(UserPermission.MarkingCalibration))
            {
                Header = () => Strings.Cmd_Laser_SupRuler_Header,
                Description = () => Strings.Cmd_Laser_SupRuler_Description
            };

        public static ActionCommand ShowRotAngleMarkPanel { get; } =
            new(() => ShowRotaryWorkflow(RotaryWorkflowKind.Angle),
                () => global::TELVIBEX.Common.UserAccessRuntime.HasPermission(UserPermission.MarkingCalibration))
            {
                Header = () => Strings.Cmd_Laser_RotAngleMark_Header,
                Description = () => Strings.Cmd_Laser_RotAngleMark_Description
            };

        public static ActionCommand ShowRotAngleMark2Panel { get; } =
            new(() => ShowRotaryWorkflow(RotaryWorkflowKind.RepeatAngle),
                () => global::TELVIBEX.Common.UserAccessRuntime.HasPermission(UserPermission.MarkingCalibration))
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_Laser_RotAngleMark2_Header"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_Laser_RotAngleMark2_Description")
            };

        public static ActionCommand ShowRotTextMarkPanel { get; } =
            new(() => ShowRotaryWorkflow(RotaryWorkflowKind.Text),
                () => global::TELVIBEX.Common.UserAccessRuntime.HasPermission(UserPermission.MarkingCalibration))
            {
                Header = () => Strings.Cmd_Laser_RotTextMark_Header,
                Description = () => Strings.Cmd_Laser_RotTextMark_Description
            };

        public static ActionCommand ShowRotaryAxisMarkPanel { get; } =
            new(() => ShowRotaryWorkflow(RotaryWorkflowKind.Divide),
                () => global::TELVIBEX.Common.UserAccessRuntime.HasPermission(UserPermission.MarkingCalibration))
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_Laser_RotaryAxisMark_Header"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_Laser_RotaryAxisMark_Description")
            };

        public static ActionCommand ShowRotaryFollowMarkPanel { get; } =
            new(() => ShowRotaryWorkflow(RotaryWorkflowKind.Follow),
                () => global::TELVIBEX.Common.UserAccessRuntime.HasPermission(UserPermission.MarkingCalibration))
            {
                Header = () => TELVIBEX.Resources.Localization.RotaryFollowText.T("Title"),
                Description = () => TELVIBEX.Resources.Localization.RotaryFollowText.T("ModeHint")
            };

        public static ActionCommand ShowMultiFileMarkPanel { get; } =
            new(ShowMultiFileMarkWorkflow,
                () => global::TELVIBEX.Common.UserAccessRuntime.HasPermission(UserPermission.MarkingCalibration))
            {
                Header = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_Laser_MultiFile_Header"),
                Description = () => TELVIBEX.Resources.Localization.Tr.T("Cmd_Laser_MultiFile_Description")
            };

        /// <summary>
        /// Requires the LaserManualControl permission.
        /// </summary>
        public static ActionCommand ShowExtensionAxisParams { get; } =
            new(() =>
            {
                // While a rotary workflow is visible, the command is sent to it as F3 instead of
                // opening the setup dialog.
                if (_rotaryWorkflow?.IsVisible == true)
                {
                    _rotaryWorkflow.TryHandleKey(Key.F3);
                    return;
                }
                // Otherwise the extension-axis setup dialog opens modally on the default
                // configuration, with axis ids relevant, rotary settings shown, and no marking
                // context.
                var wnd = new global::TELVIBEX.Interaction.Dialogs.ExtensionAxisSetupDialog(
                    ExtensionAxisConfig.Default, axisIdRelevant: true,
                    showRotary: true,
                    marking: null)
                {
                    Owner = MainWindow.Current
                };
                wnd.ShowDialog();
            },
                () => global::TELVIBEX.Common.UserAccessRuntime.HasPermission(UserPermission.LaserManualControl))
            {
                Header = () => Strings.Cmd_Laser_ExtAxisParams_Header,
                Description = () => Strings.Cmd_Laser_ExtAxisParams_Description
            };
    }
}
