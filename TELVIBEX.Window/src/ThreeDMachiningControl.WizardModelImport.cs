/*
 * Runs the relief-model import flows for the machining wizard and the step that commits a typed
 * layer height before starting a prepared mark. TryImportReliefModelAsync checks preconditions and
 * picks a file. A normal-surface STL then goes to the surface importer. Every other pick goes
 * through RunReliefModelImportAsync, which holds the panel's import slot and a busy dialog around
 * the import delegate. ApplyLayerHeightAsync snapshots the document, selection, edit target and
 * version counters before entering the launch gate. ApplyLayerHeightIfCommittedAsync compares them
 * again after the commit so that a changed context drops the queued mark.
 */
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Common;

namespace TELVIBEX.Window
{
    public partial class ThreeDMachiningControl
    {
        private static async Task<bool> TryImportReliefModelAsync(
            bool grayscale,
            bool normalSurface,
            int? requestedProcessModeIndex,
            bool? autoFitOverride,
            System.Windows.Window? owner)
        {
            // The check runs here, before any dialog, and again after the file dialog closes,
            // because the document can change while the dialog is open.
            if (normalSurface && !CanImportNormalModel())
                return false;
            // The captured target carries the document. After the dialog, that document must still
            // be the current one or the import is abandoned.
            var importTarget = normalSurface ? ModelImportTarget.Capture() : null;
            if (normalSurface && importTarget is null)
                return false;
            var vm = ReliefMarkPanelViewModel.Shared;
            // Only relief imports use fit settings. Normal-surface imports keep fit null, so the
            // validation below is skipped for them.
            var fit = normalSurface
                ? null
                : vm.GetModelImportFit(autoFitOverride);
            // Dimensions are checked before the file dialog opens, so invalid workpiece sizes
            // never cost the user a file pick. Grayscale imports and non-auto-fit imports skip the
            // check.
            if (!grayscale && fit?.AutoFit == true)
            {
                try
                {
                    fit.Validate();
                }
                catch (ArgumentException exception)
                {
                    // Process mode 1 uses its own title and shows the exception's own text. Every
                    // other mode shows a generic invalid-dimensions message.
                    var title = Tr.T(vm.ProcessModeIndex == 1
                        ? "CrystalFit_Title"
                        : "Wizard_Relief_StepWorkpiece");
                    var message = vm.ProcessModeIndex == 1
                        ? OperatorErrorText.Format(exception)
                        : Tr.T("Wizard_Relief_InvalidDimensions");
                    _ = owner is not null
                        ? MessageBox.Show(owner, message, title)
                        : MessageBox.Show(message, title);
                    return false;
                }
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Tr.T(normalSurface
                    ? "ThreeDWorkflow_ImportModel"
                    : grayscale ? "ThreeD_Dialog_ImportGrayscale" : "ThreeD_Dialog_ImportStl"),
                Filter = Tr.T(grayscale ? "ThreeD_Filter_Grayscale" : "ThreeD_Filter_Stl"),
                CheckFileExists = true
            };
            // A cancelled or closed dialog returns null, and null is treated the same as false.
            if ((owner is not null ? dlg.ShowDialog(owner) : dlg.ShowDialog()) != true)
                return false;

            if (normalSurface)
            {
                if (!CanImportNormalModel() || InteractiveContext.Current?.Document != importTarget!.Document)
                    return false;
                // Only an .stl file takes the surface-model route. Any other extension in
                // normal-surface mode falls through to the relief import below, with fit null.
                if (string.Equals(
                    Path.GetExtension(dlg.FileName),
                    ".stl",
                    StringComparison.OrdinalIgnoreCase))
                {
                    var spatialImporter = ImportDialog.FindSpatialModelImporter(dlg.FileName);
                    if (spatialImporter is null)
                    {
                        ErrorDialogs.CannotImportUnsupportedFormat(dlg.FileName);
                        return false;
                    }

                    return ExchangeCommands.ImportSurfaceModel(
                        dlg.FileName,
                        spatialImporter,
                        importTarget);
                }
            }

            // The delegate is only invoked after the import slot is acquired. It returns grayscale
            // or STL import work that reports progress through the supplied IProgress.
            var result = await RunReliefModelImportAsync(
                    owner!,
                    dlg.FileName,
                    dlg.Title,
                    vm,
                    Tr.T(grayscale ? "ThreeD_Status_PrepareImportGrayscale" : "ThreeD_Status_PrepareImportStl"),
                    progress => grayscale
                        ? ReliefModelImportService.ImportGrayscaleAsync(
                            dlg.FileName,
                            vm.ImageWidthMm,
                            vm.TotalDepthMm,
                            vm.InvertGray,
                            vm,
                            progress)
                        : ReliefModelImportService.ImportStlAsync(
                            dlg.FileName,
                            true,
                            vm,
                            progress,
                            fit,
                            requestedProcessModeIndex));
            // A null result means the panel refused to begin, because an import was already
            // running. No failure box is shown in that case.
            if (result is null)
                return false;
            if (result.Success)
                return true;

            // The service's error text is preferred. The localized generic failure text is used
            // only when Error is null.
            var failureText = OperatorErrorText.ForDisplay(result.Error ?? Tr.T(grayscale
                ? "ThreeD_Status_GrayscaleImportFailed"
                : "ThreeD_Status_StlImportFailed"));
            var failureTitle = Tr.T(grayscale ? "ThreeD_Dialog_ImportGrayscaleShort" : "ThreeD_Dialog_ImportStlShort");
            _ = owner is not null
                ? MessageBox.Show(owner, failureText, failureTitle, MessageBoxButton.OK, MessageBoxImage.Warning)
                : MessageBox.Show(failureText, failureTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// A normal-surface model is imported under the same conditions as any file into the
        /// current document.
        /// </summary>
        private static bool CanImportNormalModel() => ExchangeCommands.ImportFileToModel.CanExecute();

        internal static async Task<ReliefModelImportResult?> RunReliefModelImportAsync(
            System.Windows.Window owner,
            string fileName,
            string title,
            ReliefMarkPanelViewModel reliefVm,
            string? initialText,
            Func<IProgress<ReliefModelImportProgress>, Task<ReliefModelImportResult>> import)
        {
            // The same text seeds both the panel status and the busy dialog.
            initialText ??= Tr.T("Model_ImportFile");
            // TryBeginModelImport and EndModelImport bracket the whole run. The finally block
            // below is the only place the slot is released once it has been taken.
            if (!reliefVm.TryBeginModelImport(initialText))
                return null;

            ImportBusyDialog? dialog = null;
            // Progress<T> posts callbacks asynchronously, so a report can arrive after the import
            // finished. The flag keeps such late reports from overwriting the completion text.
            var acceptingProgress = true;
            try
            {
                dialog = new ImportBusyDialog(owner, initialText, fileName)
                {
                    Title = title
                };
                dialog.ShowAndRender();
                var progress = new Progress<ReliefModelImportProgress>(value =>
                {
                    if (acceptingProgress)
                        dialog.ReportProgress(value.Text, value.Percent);
                });
                var result = await import(progress);
                acceptingProgress = false;
                var completionText = Tr.T(result.Success
                    ? "ThreeD_Status_ImportComplete"
                    : "ThreeD_Status_ImportFailed");
                reliefVm.ReportModelImportProgress(result.Success ? 100 : 0, completionText);
                // A failure passes a null percent, so the dialog is not pushed to 100 for a failed
                // import.
                dialog.ReportProgress(
                    completionText,
                    result.Success ? 100 : null);
                // Yielding at Render priority lets the dialog paint the completion text before the
                // finally block closes it.
                await Dispatcher.Yield(DispatcherPriority.Render);
                return result;
            }
            finally
            {
                acceptingProgress = false;
                // The nested finally releases the panel's import slot even if closing the dialog
                // throws.
                try
                {
                    dialog?.CloseAfterImport();
                }
                finally
                {
                    reliefVm.EndModelImport();
                }
            }
        }

        private async Task ApplyLayerHeightAsync(IDisposable? routedLaunchLease)
        {
            // Document, selection, edit target and both version counters are captured before any
            // await. ApplyLayerHeightIfCommittedAsync compares them against the live values after
            // the commit.
            var document = InteractiveContext.Current?.Document;
            var selection = InteractiveContext.Current?.WorkspaceController?.Selection
                ?.SelectedEntities.Cast<object>().ToArray();
            var body = ReliefVm.GetLayerHeightEditTarget();
            var stopVersion = _zStopVersion;
            var loadVersion = _wizardLoadVersion;
            // The flag stays set for the whole gated run, including when the gate refuses.
            _layerCommitStarting = true;
            try
            {
                if (!await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                    "浮雕切片层高与加工",
                    LaserOperationCapability.PlanningAndMachining,
                    async routedLaunchLease =>
                    {
                        await ApplyLayerHeightIfCommittedAsync(
                            body,
                            stopVersion,
                            loadVersion,
                            document,
                            selection);
                    },
                    routedLaunchLease))
                {
                    // A false result means the gate did not run the work, so the user is told the
                    // wizard is busy.
                    ShowWizardMessage(Tr.T("Wizard_Busy"));
                }
            }
            finally
            {
                _layerCommitStarting = false;
                // The lease passed in by the caller is disposed here whatever the outcome.
                routedLaunchLease?.Dispose();
            }
        }

        /// <summary>
        /// Commits the typed layer height (or waits for the commit already in flight) and marks it
        /// handled. Once it has been applied, the mark that was asked for starts, unless a stop, a
        /// reload of the panel or another document, selection or edit target came in between. The
        /// mark is queued behind this run, so it takes the gate once this run's lease is released.
        /// </summary>
        private async Task ApplyLayerHeightIfCommittedAsync(
            Body? body,
            int stopVersion,
            int loadVersion,
            Model? document,
            object[]? selection)
        {
            var edit = ReliefLayerHeightEditor.CommitAsync(WizardReliefLayerHeightBox);
            bool committed;
            try
            {
                committed = await edit;
            }
            finally
            {
                // The edit is recorded as handled in a finally block, so a commit that throws is
                // still marked handled before the exception propagates.
                _lastHandledLayerEdit = edit;
            }
            var context = InteractiveContext.Current;
            // Any mismatch drops the mark silently. The selection comparison is order-sensitive
            // and element-by-element, and a null snapshot or null live selection counts as empty.
            // For example, snapshot [A, B] against live [B, A] cancels the mark.
            if (!committed || stopVersion != _zStopVersion || loadVersion != _wizardLoadVersion ||
                document != context?.Document ||
                !ReferenceEquals(body, ReliefVm.GetLayerHeightEditTarget()) ||
                !(context?.WorkspaceController?.Selection?.SelectedEntities.Cast<object>() ?? Enumerable.Empty<object>())
                    .SequenceEqual(selection ?? Array.Empty<object>()))
                return;
            // Background priority defers the mark until this method has returned and the current
            // lease path has unwound.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => StartPreparedReliefMark(null)));
        }
    }
}
