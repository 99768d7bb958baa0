/*
 * Hosts a user control that edits a list of mark files (the manifest), gives each item a trigger
 * input bit and level, and starts one selected item as either a red-light preview or a mark
 * through the run coordinator. The manifest object is shared with MultiFileMarkManager.Document,
 * so loading, adding and saving publish it there as well. Escape, F1 and F2 arrive through
 * TryHandleKey. It routes them to StartItem, to a stop request, or to a queued preview-to-mark
 * transition, which StartMarkAfterPreviewAsync finishes after the preview run ends. A persistence
 * failure after a successful mark stores a retry action. Starting, closing and manifest edits are
 * then blocked until the Save button reruns it, and SyncArmedUiState recomputes control enablement
 * from that state and the active-operation state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class MultiFileMarkPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Choices shown by the trigger level column, each pairing the ActiveHigh flag with a localized
    /// label, low first and high second.
    /// </summary>
    private static readonly TriggerLevelChoice[] TriggerLevelChoices = new[]
    {
        new TriggerLevelChoice { ActiveHigh = false, Label = Tr.T("MultiFile_TriggerLow") },
        new TriggerLevelChoice { ActiveHigh = true, Label = Tr.T("MultiFile_TriggerHigh") }
    };

    /// <summary>
    /// Set while SyncArmedUiState writes the checkbox, so ArmExternalStartCheck_OnChanged returns
    /// early on that write instead of treating it as a user toggle.
    /// </summary>
    private bool _updatingArmCheck;
    /// <summary>
    /// Manifest being edited; every assignment of this field either copies
    /// MultiFileMarkManager.Document or is also written there, so both refer to the same object.
    /// </summary>
    private MultiFileMarkDocument _document = new();
    /// <summary>
    /// Coordinator for the current run; its IsActive, ActiveMode and CurrentRun drive the state
    /// checks and awaits below.
    /// </summary>
    private readonly MultiFileCc3dRunCoordinator _run = new(factory: null, CoreContext.Current);
    /// <summary>
    /// Tracks an F2 request to mark after a preview stops; a ticket from TryQueue must be redeemed
    /// with TryTake before the mark starts.
    /// </summary>
    private readonly MultiFileMarkTransition _transition = new();
    /// <summary>
    /// Mirror of the grid selection kept by the SelectionChanged handler; StartItem only starts the
    /// exact object held here, and the run predicate reads it with Volatile.Read.
    /// </summary>
    private MultiFileMarkItem? _selectedItem;
    /// <summary>
    /// Volatile because it is read inside the run predicate and after awaits; set in Closed and
    /// cleared on each load.
    /// </summary>
    private volatile bool _closed;
    /// <summary>
    /// Retry action taken from a MultiFileCc3dPersistenceException; while non-null it blocks
    /// starting, closing and manifest changes, and Save runs it instead of writing the manifest.
    /// </summary>
    private Action? _pendingPersistence;
    /// <summary>
    /// Manifest path at the time of that failure, used only for the retry button caption and
    /// tooltip.
    /// </summary>
    private string? _pendingPersistenceManifestPath;
    /// <summary>
    /// Board manager whose events are currently handled, kept so the handlers are detached from
    /// that same instance.
    /// </summary>
    private LaserBoardManager? _subscribedBoardManager;

    /// <summary>
    /// True while a preview-to-mark transition is queued or a run is active; StartItem,
    /// CanChangeManifest and TryClose all check it.
    /// </summary>
    internal bool HasActiveOperation => _transition.IsPending || _run.IsActive;
    internal bool IsMarkTransitionPending => _transition.IsPending;
    internal bool HasPendingPersistence => _pendingPersistence is not null;
    internal bool IsPreviewActive => _run.ActiveMode == CC3DExecutionMode.RedLightPreview;
    internal MultiFileMarkDocument Manifest => _document;

    /// <summary>
    /// Binds the trigger level choices, hooks load and unload, and keeps _selectedItem in step with
    /// the grid selection.
    /// </summary>
    public MultiFileMarkPanel()
    {
        InitializeComponent();
        TriggerLevelColumn.ItemsSource = TriggerLevelChoices;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ItemsGrid.SelectionChanged += (_, _) => _selectedItem = ItemsGrid.SelectedItem as MultiFileMarkItem;
    }

    private sealed class TriggerLevelChoice
    {
        public bool ActiveHigh { get; init; }
        public string Label { get; init; } = string.Empty;
    }

    /// <summary>
    /// Adopts the manager's shared manifest when one exists, otherwise publishes this panel's own,
    /// then resubscribes events and rebuilds grid, port choices and selection.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _closed = false;
        if (MultiFileMarkManager.Document is not null)
        {
            _document = MultiFileMarkManager.Document;
        }
        else
        {
            MultiFileMarkManager.Document = _document;
        }

        SyncArmedUiState();
        // Removing first keeps repeated Loaded events from attaching the status handler twice.
        MultiFileMarkManager.StatusChanged -= OnManagerStatusChanged;
        MultiFileMarkManager.StatusChanged += OnManagerStatusChanged;
        SubscribeBoardMappingChanges();
        RefreshItems();
        RefreshPortChoicesAndOutputSummary();
        // Runs after RefreshItems so the last processed item replaces the default first-row
        // selection and its status text.
        SelectLastFileItem();
    }

    /// <summary>
    /// Only detaches handlers; _document and the run stay as they are, so a later load picks up the
    /// shared manifest again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        MultiFileMarkManager.StatusChanged -= OnManagerStatusChanged;
        UnsubscribeBoardMappingChanges();
    }

    /// <summary>
    /// Replaces the manifest with one loaded from disk. The field is only assigned after Load
    /// returns, so a load error leaves the current manifest in place and is published as feedback.
    /// </summary>
    private void OpenListButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!CanChangeManifest())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = Tr.T("MultiFile_Filter_Manifest"),
            CheckFileExists = true
        };

        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true)
        {
            return;
        }

        try
        {
            _document = MultiFileMarkDocument.Load(dialog.FileName);
            MultiFileMarkManager.Document = _document;
            RefreshItems();
            RefreshPortChoicesAndOutputSummary();
            SelectLastFileItem();
            SetStatus(Tr.F("MultiFile_Status_Opened", Path.GetFileName(dialog.FileName)));
        }
        catch (Exception ex)
        {
            MarkingOperationFeedback.Publish(ex.Message, isError: true);
        }
    }

    /// <summary>
    /// With a pending retry, Save only retries it. Otherwise it commits grid edits, falls back to
    /// Save As when the manifest has no file name, and saves in place through SaveDocument, which
    /// applies CanChangeManifest.
    /// </summary>
    private void SaveListButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_pendingPersistence is not null)
        {
            RetryPendingPersistence();
            return;
        }

        if (!CommitGridEdits())
        {
            MarkingOperationFeedback.Publish("清单当前输入无效，请先修正。", isError: true);
            return;
        }

        if (string.IsNullOrWhiteSpace(_document.FileName))
        {
            SaveListAsButton_OnClick(sender, e);
            return;
        }

        SaveDocument(_document.FileName);
    }

    /// <summary>
    /// Asks for a new manifest path after the change and edit checks; the dialog appends .mfd when
    /// the chosen name lacks an extension.
    /// </summary>
    private void SaveListAsButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!CanChangeManifest())
        {
            return;
        }

        if (!CommitGridEdits())
        {
            MarkingOperationFeedback.Publish("清单当前输入无效，请先修正。", isError: true);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = Tr.T("MultiFile_Filter_Manifest"),
            DefaultExt = ".mfd",
            AddExtension = true
        };

        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
        {
            SaveDocument(dialog.FileName);
        }
    }

    /// <summary>
    /// Each picked file becomes an enabled item with count zero and a low trigger level. Its path
    /// is stored relative to the manifest folder when the manifest has a file name.
    /// </summary>
    private void AddFilesButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!CanChangeManifest())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = Tr.T("MultiFile_Filter_MarkFiles"),
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true)
        {
            return;
        }

        foreach (var fileName in dialog.FileNames)
        {
            var item = new MultiFileMarkItem
            {
                FileName = MakeStoredPath(fileName),
                Count = 0,
                Enabled = true,
                TriggerActiveHigh = false
            };

            // Called after each earlier Add, so files picked together receive distinct free inputs
            // until the board runs out, after which the port is null.
            item.TriggerPortIndex = FindNextAvailableTriggerPort();
            _document.Items.Add(item);
        }

        MultiFileMarkManager.Document = _document;
        RefreshItems();
        RefreshPortChoicesAndOutputSummary();
        SetStatus(Tr.F("MultiFile_Status_AddedFiles", dialog.FileNames.Length));
    }

    /// <summary>
    /// Removes the grid's selected item; does nothing when no row is selected.
    /// </summary>
    private void RemoveButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!CanChangeManifest())
        {
            return;
        }

        if (ItemsGrid.SelectedItem is not MultiFileMarkItem item)
        {
            return;
        }

        _document.Items.Remove(item);
        RefreshItems();
        RefreshPortChoicesAndOutputSummary();
        SetStatus(Tr.T("MultiFile_Status_Removed"));
    }

    /// <summary>
    /// External IO start is not connected: any user toggle forces the armed flag off, resyncs the
    /// checkbox, and publishes an error pointing to the F1 and F2 keys.
    /// </summary>
    private void ArmExternalStartCheck_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_updatingArmCheck)
        {
            return;
        }

        MultiFileMarkManager.IsArmed = false;
        SyncArmedUiState();
        MarkingOperationFeedback.Publish(
            "当前多文档 IO 触发尚未接通。映射可以保存，手动加工请使用底部 F1/F2。",
            isError: true);
    }

    /// <summary>
    /// Returns false only for keys other than Escape, F1 and F2, letting the caller handle them.
    /// During an active run, F2 in preview queues a mark of the selected item. Any other F2, or F1
    /// during preview, stops the run. F1 during a mark is refused. With nothing running, F1
    /// previews and F2 marks.
    /// </summary>
    internal bool TryHandleKey(Key key)
    {
        if (key is not (Key.Escape or Key.F1 or Key.F2))
        {
            return false;
        }

        // If the transition accepts this key as a cancel, the run is asked to stop too and the key
        // is consumed without starting anything.
        if (_transition.TryCancelPending(key))
        {
            _run.TryStop();
            MarkingOperationFeedback.Publish("已取消等待中的标刻，正在停止红光。");
            RefreshActionState();
            return true;
        }

        if (key == Key.Escape)
        {
            // Escape clears any queued transition before stopping, so a waiting mark cannot start
            // once the preview ends.
            _transition.Cancel();
            if (_run.TryStop())
            {
                MarkingOperationFeedback.Publish("正在停止多文档作业…");
            }

            RefreshActionState();
            return true;
        }

        if (_run.IsActive)
        {
            if (key == Key.F2 && IsPreviewActive && _transition.TryQueue(out var ticket))
            {
                // Preview selects first, stops the red beam, and starts the selected document in one F2 gesture.
                var previewItem = _selectedItem;
                _run.TryStop();
                MarkingOperationFeedback.Publish("正在停止红光，收尾后开始选中文档加工；再次按 F2 或 ESC 可取消。");
                RefreshActionState();
                // Fire-and-forget continuation. It waits for the stopping preview and must redeem
                // the ticket first, so a cancel in between leaves the mark unstarted.
                _ = StartMarkAfterPreviewAsync(previewItem!, ticket);
            }
            else if (key == Key.F2 || IsPreviewActive)
            {
                _run.TryStop();
                MarkingOperationFeedback.Publish(_transition.IsCancelled ? "等待中的标刻已取消，正在完成停止。" : "正在停止多文档作业…");
                RefreshActionState();
            }
            else
            {
                MarkingOperationFeedback.Publish("请先用底部停止或 ESC 停止当前多文档加工，再开始红光预览。", isError: true);
            }

            return true;
        }

        // Nothing is running here; StartItem publishes its own reasons when it refuses.
        StartItem(_selectedItem, preview: key == Key.F1);
        return true;
    }

    /// <summary>
    /// Awaits the preview run, then redeems the ticket. The mark starts only if the panel is open,
    /// multi-file mode is active and the captured item is still selected. If the ticket does not
    /// redeem, it only refreshes state.
    /// </summary>
    private async Task StartMarkAfterPreviewAsync(MultiFileMarkItem item, long ticket)
    {
        await _run.CurrentRun;
        if (!_transition.TryTake(ticket))
        {
            RefreshActionState();
            return;
        }

        if (!_closed && AppCommands.IsMultiFileMarkActive && ReferenceEquals(_selectedItem, item))
        {
            StartItem(item, preview: false);
        }

        RefreshActionState();
    }
    /// <summary>
    /// Starts a mark of the item and resolves when that run ends. If StartItem refuses, the result
    /// completes at once with delta zero, success false, and the latest feedback message or a
    /// default.
    /// </summary>
    internal Task<MultiFileMarkRunResult> StartItemOnceAsync(MultiFileMarkItem item)
    {
        if (!StartItem(item, preview: false))
        {
            return Task.FromResult(new MultiFileMarkRunResult(
                0,
                item,
                0,
                false,
                MarkingOperationFeedback.Current?.Message ?? "多文档作业未启动。"));
        }

        // Count is sampled right after the start and compared once the run finishes.
        return WaitForItemAsync(item, item.Count);
    }

    /// <summary>
    /// Success depends only on Count growing. A start at 3 that ends at 5 gives delta 2 and success
    /// true, while a run that adds nothing reports false.
    /// </summary>
    private async Task<MultiFileMarkRunResult> WaitForItemAsync(MultiFileMarkItem item, int previousCount)
    {
        await _run.CurrentRun;
        var delta = item.Count - previousCount;
        return new MultiFileMarkRunResult(
            0,
            item,
            delta,
            delta > 0,
            MarkingOperationFeedback.Current?.Message ?? "多文档作业已结束。");
    }

    /// <summary>
    /// Guards, in order: no active operation, panel open and mode active, no pending retry, the
    /// item is the selected row, and grid edits commit. Every refusal except the first publishes an
    /// error; all of them return false.
    /// </summary>
    private bool StartItem(MultiFileMarkItem? item, bool preview)
    {
        if (HasActiveOperation)
        {
            return false;
        }

        if (_closed || !AppCommands.IsMultiFileMarkActive)
        {
            MarkingOperationFeedback.Publish("多文档面板未处于活动状态，请重新打开清单。", isError: true);
            return false;
        }

        if (_pendingPersistence is not null)
        {
            MarkingOperationFeedback.Publish("上一轮已加工成功但状态尚未保存，请点击清单“保存”恢复后再加工。", isError: true);
            return false;
        }

        if (item is null || !ReferenceEquals(item, _selectedItem))
        {
            MarkingOperationFeedback.Publish("请先在多文档清单中选择一个文档。", isError: true);
            return false;
        }

        if (!CommitGridEdits())
        {
            MarkingOperationFeedback.Publish("清单当前输入无效，请修正后再加工。", isError: true);
            return false;
        }

        // Captured so the callbacks and predicate keep referring to the manifest this run started
        // with, even if _document is later replaced.
        var manifest = _document;
        MultiFileMarkManager.Document = manifest;
        var started = _run.TryStart(
            preview ? CC3DExecutionMode.RedLightPreview : CC3DExecutionMode.Mark,
            preview ? "多文档红光预览" : "多文档加工",
            token =>
            {
                // The main window does the preparation. The predicate lets it confirm the panel is
                // open, the manifest and selection unchanged, and this panel still the registered
                // owner.
                var host = MainWindow.Current ?? throw new InvalidOperationException("主窗口未就绪。");
                return host.PrepareMultiFileCc3dRunAsync(
                    manifest,
                    item,
                    preview ? CC3DExecutionMode.RedLightPreview : CC3DExecutionMode.Mark,
                    () => !_closed && ReferenceEquals(_document, manifest) && ReferenceEquals(Volatile.Read(ref _selectedItem), item) && AppCommands.IsRegisteredMultiFileMarkOwner(this),
                    token);
            },
            error =>
            {
                // A persistence failure keeps its retry action and the manifest path, which puts
                // the panel into the blocked retry state until Save succeeds.
                if (error is MultiFileCc3dPersistenceException persistenceError)
                {
                    _pendingPersistence = persistenceError.RetryPersistence;
                    _pendingPersistenceManifestPath = manifest.FileName;
                }

                MarkingOperationFeedback.Publish(error.Message, isError: true);
            },
            null,
            outcome =>
            {
                // Completion text is shown only when no error is current and no transition is
                // waiting, so it never overwrites an error or the transition prompt; unlisted
                // outcomes publish nothing.
                if (MarkingOperationFeedback.Current?.IsError != true && !_transition.IsPending)
                {
                    var message = outcome switch
                    {
                        MultiFileCc3dOutcome.Completed => preview ? "选中文档红光预览已完成。" : "选中文档加工已完成。",
                        MultiFileCc3dOutcome.SkippedLayerConditions => "图层输入条件均不匹配，本次文档已跳过。",
                        MultiFileCc3dOutcome.Empty => "选中文档在加工范围内没有可加工内容。",
                        MultiFileCc3dOutcome.Interrupted => "多文档作业已停止。",
                        _ => null
                    };
                    if (message is not null)
                    {
                        MarkingOperationFeedback.Publish(message);
                    }
                }

                RefreshActionState();
            });

        // A refused TryStart asks the user to wait for the current job to finish; on success the
        // transition is reset for this explicit start.
        if (!started)
        {
            MarkingOperationFeedback.Publish("请等待当前作业停止并完成收尾后，再启动多文档加工。", isError: true);
        }
        else
        {
            _transition.ResetForExplicitStart();
            MarkingOperationFeedback.Publish("正在准备选中文档…");
        }

        RefreshActionState();
        return started;
    }

    /// <summary>
    /// With an active operation, it cancels the transition, requests a stop and returns false, so
    /// closing must be retried after the stop finishes. A pending retry also blocks closing.
    /// </summary>
    internal bool TryClose()
    {
        if (HasActiveOperation)
        {
            _transition.Cancel();
            _run.TryStop();
            MarkingOperationFeedback.Publish("正在停止多文档作业，请等待收尾完成后退出。");
            return false;
        }

        if (_pendingPersistence is not null)
        {
            MarkingOperationFeedback.Publish("该文档已加工成功，但状态尚未保存；请点击清单“保存”恢复后退出。", isError: true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets _closed first so predicates and continuations that check it stop acting, then disarms
    /// and begins shutdown without awaiting the returned task.
    /// </summary>
    internal void Closed()
    {
        _closed = true;
        _transition.Cancel();
        MultiFileMarkManager.IsArmed = false;
        _run.StopForShutdownAsync();
    }

    /// <summary>
    /// Awaitable shutdown that also clears any queued transition first.
    /// </summary>
    internal Task StopForShutdownAsync()
    {
        _transition.Cancel();
        return _run.StopForShutdownAsync();
    }

    /// <summary>
    /// Reports whether anything was active before the request, letting the caller tell a real stop
    /// from a no-op.
    /// </summary>
    internal bool RequestStop()
    {
        var wasActive = HasActiveOperation;
        _transition.Cancel();
        _run.TryStop();
        if (wasActive)
        {
            MarkingOperationFeedback.Publish("正在停止多文档作业…");
        }

        RefreshActionState();
        return wasActive;
    }

    /// <summary>
    /// Recomputes control state and asks the main window's processing bar to refresh, when the
    /// window and its docking host exist.
    /// </summary>
    private void RefreshActionState()
    {
        SyncArmedUiState();
        MainWindow.Current?.Docking?.RefreshProcessingBarMode();
    }

    /// <summary>
    /// Shared gate for manifest changes; the order makes the active-operation message win when both
    /// conditions hold.
    /// </summary>
    private bool CanChangeManifest()
    {
        if (HasActiveOperation)
        {
            MarkingOperationFeedback.Publish("请先停止当前作业，再修改清单。", isError: true);
            return false;
        }

        if (_pendingPersistence is not null)
        {
            MarkingOperationFeedback.Publish("上一轮加工状态尚未保存，请先重试原清单；恢复前不能更换、编辑或另存清单。", isError: true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only a successful retry clears the stored action and path, so a failure leaves the panel
    /// blocked and the button in retry mode.
    /// </summary>
    private void RetryPendingPersistence()
    {
        if (HasActiveOperation || _pendingPersistence is null)
        {
            return;
        }

        try
        {
            _pendingPersistence();
            _pendingPersistence = null;
            _pendingPersistenceManifestPath = null;
            MarkingOperationFeedback.Publish("原加工状态已保存，可以继续加工。");
        }
        catch (Exception ex)
        {
            MarkingOperationFeedback.Publish("原加工状态仍未保存，请确认原文件可写后再重试：" + ex.Message, isError: true);
        }
        finally
        {
            RefreshActionState();
        }
    }

    /// <summary>
    /// A pending retry takes precedence over writing a new file; on success the saved manifest is
    /// republished to the manager.
    /// </summary>
    private void SaveDocument(string fileName)
    {
        if (_pendingPersistence is not null)
        {
            RetryPendingPersistence();
            return;
        }

        if (!CanChangeManifest())
        {
            return;
        }

        try
        {
            _document.Save(fileName);
            MultiFileMarkManager.Document = _document;
            SetStatus(Tr.F("MultiFile_Status_Saved", Path.GetFileName(fileName)));
            RefreshActionState();
        }
        catch (Exception ex)
        {
            MarkingOperationFeedback.Publish(ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Example: a manifest in a jobs folder and a file in its parts subfolder store parts\b.dat.
    /// Path.GetRelativePath returns the full path when the two paths share no root, and any path
    /// error also falls back to the absolute name.
    /// </summary>
    private string MakeStoredPath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(_document.FileName))
        {
            return fileName;
        }

        try
        {
            var manifestDirectory = Path.GetDirectoryName(Path.GetFullPath(_document.FileName));
            if (string.IsNullOrWhiteSpace(manifestDirectory))
            {
                return fileName;
            }

            return Path.GetRelativePath(manifestDirectory, fileName);
        }
        catch
        {
            return fileName;
        }
    }

    /// <summary>
    /// Clearing ItemsSource before reassigning makes the grid rebind even though _document.Items is
    /// the same list instance. The first row is then selected if nothing is.
    /// </summary>
    private void RefreshItems()
    {
        ItemsGrid.ItemsSource = null;
        ItemsGrid.ItemsSource = _document.Items;

        if (ItemsGrid.SelectedItem is null && _document.Items.Count > 0)
        {
            ItemsGrid.SelectedItem = _document.Items[0];
        }

        SetStatus(_document.Items.Count == 0
            ? Tr.T("MultiFile_Status_EmptyList")
            : Tr.F("MultiFile_Status_ListCount", _document.Items.Count));
    }

    /// <summary>
    /// Selects the item whose name matches LastFileName ordinally, ignoring case, and reports its
    /// count; with no match the selection and status are left alone.
    /// </summary>
    private void SelectLastFileItem()
    {
        if (string.IsNullOrWhiteSpace(_document.LastFileName))
        {
            return;
        }

        var item = _document.Items.FirstOrDefault(item => string.Equals(
            item.FileName,
            _document.LastFileName,
            StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return;
        }

        ItemsGrid.SelectedItem = item;
        ItemsGrid.ScrollIntoView(item);
        SetStatus(Tr.F("MultiFile_Status_LastProcessed", Path.GetFileName(item.FileName), item.Count));
    }

    /// <summary>
    /// The UI work is queued on the dispatcher, so the handler can be raised from any thread.
    /// </summary>
    private void OnManagerStatusChanged(string message)
    {
        Dispatcher.BeginInvoke(() =>
        {
            SyncArmedUiState();
            RefreshPortChoicesAndOutputSummary();
            SetStatus(message);
        });
    }

    private void SetStatus(string message)
    {
        StatusText.Text = message ?? string.Empty;
    }

    /// <summary>
    /// Returns the first input, in map order, whose bit no item uses, or null when all are taken.
    /// For inputs 0, 1 and 2 with items on 0 and 2, it returns 1.
    /// </summary>
    private int? FindNextAvailableTriggerPort()
    {
        var used = _document.Items
            .Where(item => item?.TriggerPortIndex is not null)
            .Select(item => item.TriggerPortIndex!.Value)
            .ToHashSet();
        var inputs = CurrentIoMap().Inputs;

        foreach (var input in inputs)
        {
            if (!used.Contains(input.Bit))
            {
                return input.Bit;
            }
        }

        return null;
    }

    /// <summary>
    /// Bits set on items but absent from the current board get a placeholder entry, so those rows
    /// still show their port after a board change. The output summary lists the marking and
    /// mark-end roles and the pulse width, and warns when that width is below 10 ms.
    /// </summary>
    private void RefreshPortChoicesAndOutputSummary()
    {
        var ioMap = CurrentIoMap();
        var inputs = new List<BoardIoMap.Port>(ioMap.Inputs);
        foreach (var configuredBit in _document.Items
                     .Where(item => item?.TriggerPortIndex is not null)
                     .Select(item => item.TriggerPortIndex!.Value)
                     .Distinct())
        {
            if (!inputs.Any(port => port.Bit == configuredBit))
            {
                inputs.Add(new BoardIoMap.Port(Tr.F("MultiFile_PortUnavailable", configuredBit), configuredBit));
            }
        }

        TriggerPortColumn.ItemsSource = inputs;

        var context = AppContext.Current;
        var settings = ConfigParametersSettingsExtensions.ResolveRuntimeSettings(
            context is null ? null : context.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings"));
        var markingSummary = FormatOutputRole(ioMap, settings.MarkingOutput);
        var endSummary = FormatOutputRole(ioMap, settings.MarkEndOutput1);
        var pulseWarning = settings.MarkEndOutput1 is { PortIndex: not null, PulseWidthMs: < 10 }
            ? Tr.T("MultiFile_OutputPulseWarning")
            : string.Empty;
        var pulseSummary = settings.MarkEndOutput1 is { PortIndex: not null }
            ? Tr.F("MultiFile_OutputPulseWidth", settings.MarkEndOutput1.PulseWidthMs)
            : string.Empty;
        OutputSummaryText.Text = Tr.F(
            "MultiFile_OutputSummary",
            markingSummary,
            endSummary,
            pulseSummary,
            pulseWarning);
    }

    /// <summary>
    /// Prefers the board code from the live hardware service and falls back to the stored device
    /// state.
    /// </summary>
    private static BoardIoMap CurrentIoMap()
    {
        var boardCode = LaserHardwareServiceFactory.InstanceOrNull?.BoardModelCode
            ?? LaserDeviceState.BoardModelCode;
        return BoardIoMap.ForBoardCode(boardCode);
    }

    /// <summary>
    /// Does nothing for the same manager instance; switching managers first detaches from the old
    /// one.
    /// </summary>
    private void SubscribeBoardMappingChanges()
    {
        var manager = LaserHardwareServiceFactory.BoardManager;
        if (ReferenceEquals(_subscribedBoardManager, manager))
        {
            return;
        }

        UnsubscribeBoardMappingChanges();
        _subscribedBoardManager = manager;
        if (_subscribedBoardManager is null)
        {
            return;
        }

        _subscribedBoardManager.ActiveBoardChanged += OnBoardMappingChanged;
        _subscribedBoardManager.BoardsChanged += OnBoardMappingChanged;
    }

    private void UnsubscribeBoardMappingChanges()
    {
        if (_subscribedBoardManager is null)
        {
            return;
        }

        _subscribedBoardManager.ActiveBoardChanged -= OnBoardMappingChanged;
        _subscribedBoardManager.BoardsChanged -= OnBoardMappingChanged;
        _subscribedBoardManager = null;
    }

    /// <summary>
    /// Any exception from queueing the refresh is swallowed, so board events never receive an error
    /// from this panel.
    /// </summary>
    private void OnBoardMappingChanged()
    {
        try
        {
            Dispatcher.BeginInvoke(() =>
            {
                RefreshPortChoicesAndOutputSummary();
                SyncArmedUiState();
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// A null role or unset port reads as not configured. A bit without an output name shows as idx
    /// plus the bit, for example idx7, and the text notes when the current board does not allow it.
    /// </summary>
    private static string FormatOutputRole(BoardIoMap ioMap, PortRole role)
    {
        if (role?.PortIndex is not { } bit)
        {
            return Tr.T("MultiFile_NotConfigured");
        }

        var name = ioMap.OutputNameForBit(bit) ?? $"idx{bit}";
        var availability = ioMap.AllowsOutput(bit) ? string.Empty : Tr.T("MultiFile_CurrentBoardUnavailable");
        var level = Tr.T(role.ActiveHigh ? "MultiFile_LevelHigh" : "MultiFile_LevelLow");
        return Tr.F("MultiFile_OutputRole", name, availability, level);
    }

    /// <summary>
    /// Commits the cell, then the row. It returns false if either commit fails, a validation error
    /// remains, or a commit throws.
    /// </summary>
    private bool CommitGridEdits()
    {
        try
        {
            return ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true)
                && ItemsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true)
                && !Validation.GetHasError(ItemsGrid);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The guard flag brackets only the checkbox write. The arm checkbox is always disabled. During
    /// a pending retry only Save stays enabled, relabeled to retry the original manifest or the
    /// saved run state.
    /// </summary>
    private void SyncArmedUiState()
    {
        var isArmed = MultiFileMarkManager.IsArmed;
        _updatingArmCheck = true;
        ArmExternalStartCheck.IsChecked = isArmed;
        _updatingArmCheck = false;

        var hasActiveOperation = HasActiveOperation;
        var hasPendingPersistence = _pendingPersistence is not null;
        ItemsGrid.IsReadOnly = hasActiveOperation || hasPendingPersistence;
        ItemsGrid.IsEnabled = !hasActiveOperation && !hasPendingPersistence;
        ArmExternalStartCheck.IsEnabled = false;
        OpenListButton.IsEnabled = !hasActiveOperation && _pendingPersistence is null;
        SaveListButton.IsEnabled = !hasActiveOperation;
        SaveListButton.Content = hasPendingPersistence
            ? string.IsNullOrWhiteSpace(_pendingPersistenceManifestPath) ? "重试保存加工状态" : "重试原清单"
            : Tr.T("MultiFile_Save");
        SaveListButton.ToolTip = hasPendingPersistence
            ? string.IsNullOrWhiteSpace(_pendingPersistenceManifestPath) ? "仅重试上一轮原加工状态，不选择新清单。" : "仅重试原清单：" + _pendingPersistenceManifestPath
            : null;
        SaveListAsButton.IsEnabled = !hasActiveOperation && !hasPendingPersistence;
        AddFilesButton.IsEnabled = !hasActiveOperation && _pendingPersistence is null;
        RemoveButton.IsEnabled = !hasActiveOperation && _pendingPersistence is null;
    }
}
