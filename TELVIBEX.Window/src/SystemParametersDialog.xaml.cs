/*
 * Hosts the system parameters window, where a category tree swaps cached settings pages into one
 * content area and every edit stays pending until it is committed. At construction it snapshots
 * the live values of four parameter sets, so that closing without accepting can write them back. A
 * commit checks the configuration permission, asks each cached page and its parameter sections to
 * capture pending edits, validates the workspace session, saves branding and then commits the
 * application session with whatever pages were opened. Apply commits, starts fresh sessions and
 * rebuilds the pages. Closing is refused while a firmware update runs; an unaccepted close
 * discards both sessions and the pages' edits.
 */
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Window.SystemParameters;

namespace TELVIBEX.Window;

public partial class SystemParametersDialog : System.Windows.Window
{
    /// <summary>Captured parameter value used to revert uncommitted dialog edits.</summary>
    private sealed class ParameterValueSnapshot
    {
        /// <summary>
        /// The parameter plus the reflected Value property lets the revert write the value back
        /// without knowing the parameter's concrete type.
        /// </summary>
        public Parameter Parameter { get; }
        public PropertyInfo ValueProperty { get; }
        public object? Value { get; }

        public ParameterValueSnapshot(Parameter parameter, PropertyInfo valueProperty, object? value)
        {
            Parameter = parameter;
            ValueProperty = valueProperty;
            Value = value;
        }
    }

    /// <summary>
    /// Filled at construction and again after each Apply, then replayed by OnClosing when nothing
    /// was accepted, so Cancel reverts to the state at the last Apply or at opening.
    /// </summary>
    private readonly List<ParameterValueSnapshot> _ParameterSnapshots = [];
    /// <summary>
    /// Not readonly because Apply replaces it, along with the application session, with a new one
    /// on the same controller.
    /// </summary>
    private WorkspaceOptionsSession _WorkspaceSession;
    private TELVIBEX.Window.SystemParameters.ApplicationOptionsSession _ApplicationSession;
    private readonly System.Action _RestartApplication;

    /// <summary>
    /// One page per tree item, created on first selection; only pages held here take part in
    /// capture, commit and discard, so an unopened category passes null to Commit.
    /// </summary>
    private readonly Dictionary<TreeViewItem, System.Windows.Controls.UserControl> _Pages = new();
    /// <summary>
    /// True after a successful commit, or after a failed commit whose application session is
    /// already closed; Apply resets it, and while true OnClosing skips every discard and revert.
    /// </summary>
    private bool _Accepted;
    private readonly Func<FirmwareUpdateParametersView> _CreateFirmwarePage;
    /// <summary>
    /// Kept outside _Pages, so the firmware page is reused across selections but never captured,
    /// committed or discarded.
    /// </summary>
    private FirmwareUpdateParametersView? _FirmwareView;

    public SystemParametersDialog() : this(null) { }

    internal SystemParametersDialog(ApplicationOptionsSession? application, System.Action? restartApplication = null) : this(application, restartApplication, null) { }

    internal SystemParametersDialog(ApplicationOptionsSession? application, System.Action? restartApplication, Func<FirmwareUpdateParametersView>? createFirmwarePage)
    {
        // Both factories are injectable; the defaults build a plain firmware page and run the
        // shared restart command.
        _CreateFirmwarePage = createFirmwarePage ?? (() => new FirmwareUpdateParametersView());
        _RestartApplication = restartApplication ?? (() => ((RelayCommand)AppCommands.RestartApplication).Execute());
        InitializeComponent();
        // The workspace session and the snapshot are taken before any page exists, so the snapshot
        // holds the values from before any edit.
        _WorkspaceSession = new(InteractiveContext.Current?.WorkspaceController);
        CaptureLiveState();
        _ApplicationSession = application ?? new();
        // The General page is created eagerly because OnClosing and Apply index _Pages[CatGeneral]
        // directly, which would throw if the entry were missing.
        ContentArea.Content = _Pages[CatGeneral] = new GeneralParametersView(_WorkspaceSession, _ApplicationSession);
        var parameters = CoreContext.Current.Parameters;
        parameters.ParameterChanged += Parameters_ParameterChanged;
        // The lambda unsubscribes from the same parameter collection captured above, even if the
        // current context changes while the dialog is open.
        Closed += (_, _) => parameters.ParameterChanged -= Parameters_ParameterChanged;
        Closing += OnClosing;
    }

    /// <summary>
    /// Opens the dialog when the operator holds the configuration permission. Modal, it returns
    /// whether the changes were accepted; modeless, it returns false at once. With
    /// closeWhenAuthorizationFails, a commit that finds the permission gone closes the dialog
    /// (discarding) instead of leaving it open with the message. advancedSelected opens on the
    /// editing page's grid and nudge settings.
    /// </summary>
    public static bool ShowIfAllowed(System.Windows.Window? owner, bool showEditing = false, bool showStorage = false,
        bool modal = true, bool closeWhenAuthorizationFails = false, bool advancedSelected = false)
    {
        // Without the permission the dialog is never constructed and the call reports false.
        if (!UserSession.EnsurePermission(UserPermission.SystemConfiguration, owner)) return false;
        // The private flag is set here so that TryCommitChanges can read it when the permission
        // disappears later.
        var dialog = new SystemParametersDialog { Owner = owner, _CloseWhenAuthorizationFails = closeWhenAuthorizationFails };
        // Storage takes precedence when both flags are set; advancedSelected only opens the same
        // editing page as showEditing.
        if (showStorage) dialog.ShowStorageOptions();
        else if (showEditing || advancedSelected) dialog.ShowEditingGrid();
        if (!modal)
        {
            dialog.Show();
            return false;
        }
        return dialog.ShowDialog() == true;
    }

    private bool _CloseWhenAuthorizationFails;

    private void CategoryTreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The selection event can fire before the content area or the session exists, for example
        // during InitializeComponent, so it is ignored then.
        if (ContentArea == null || _WorkspaceSession == null) return;
        if (CategoryTreeView.SelectedItem is not TreeViewItem item) return;
        // General and System share the single page cached under CatGeneral.
        if (item == CatGeneral || item == CatSystem)
            ContentArea.Content = GetPage(CatGeneral, () => new GeneralParametersView(_WorkspaceSession, _ApplicationSession));
        else if (item == CatShortcuts)
            ShowShortcutPage();
        else if (item == CatEditing)
            ContentArea.Content = GetPage(item, () => new EditorParametersView(_WorkspaceSession, _ApplicationSession));
        else if (item == CatProductionLog)
            ContentArea.Content = GetPage(item, () => new ProductionLogParametersView(_ApplicationSession));
        else if (item == CatColor)
            ContentArea.Content = GetPage(item, () => new ColorParametersView(_WorkspaceSession));
        else if (item == CatWorkspace)
            ContentArea.Content = GetPage(item, () => new WorkspaceParametersView(_WorkspaceSession));
        else if (item == CatMoveRotate)
            ContentArea.Content = GetPage(item, () => new MoveRotateParametersView(_WorkspaceSession));
        else if (item == CatUserManager)
            ContentArea.Content = GetPage(item, () => new UserManagerParametersView());
        else if (item == CatLanguage)
            ContentArea.Content = GetPage(item, () => new LanguageParametersView(_ApplicationSession.Language));
        else if (item == CatLensManager)
        {
            // The lens target is pinned on every selection, but the page and the config it loads
            // for editing are created only once.
            _ApplicationSession.PinLensTarget();
            ContentArea.Content = GetPage(item, () => new LensManagerParametersView(_ApplicationSession.LoadConfigForEdit()));
        }
        else if (item == CatFirmwareUpdate)
        {
            // The firmware page is created once and its board list refreshed each time it is
            // shown.
            _FirmwareView ??= _CreateFirmwarePage();
            _FirmwareView.RefreshBoards();
            ContentArea.Content = _FirmwareView;
        }
        else if (item == CatBoardInfo)
            ContentArea.Content = new BoardInfoParametersView();
        else if (item == CatBranding)
            ContentArea.Content = GetPage(item, () => new BrandingParametersView());
        else
            ContentArea.Content = null;
    }

    private void ShowShortcutPage()
    {
        try
        {
            // When loading fails with one of the listed errors, a text block is shown instead and
            // nothing is cached, so the next selection tries the load again.
            ContentArea.Content = GetPage(CatShortcuts, () => new ShortcutEditorPage(ShortcutDefinition.CreateEditor(_ApplicationSession.LoadLocal<ShortcutProfile>("SOLROVIA.Shortcuts"))));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Could not load shortcuts: " + ex);
            ContentArea.Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = WorkbookToolsText.T("ReadShortcutsFailed") + " " + ex.Message };
        }
    }

    internal void ShowEditingGrid()
    {
        // Selecting the item runs the selection handler, which creates and caches the editing
        // page; if the page is still absent, the call is skipped.
        CatEditing.IsSelected = true;
        Page<EditorParametersView>(CatEditing)?.ShowGridNudge();
    }

    internal void ShowStorageOptions()
    {
        CatEditing.IsSelected = true;
        Page<EditorParametersView>(CatEditing)?.ShowStorage();
    }

    private void ApplyButton_OnClick(System.Object sender, RoutedEventArgs e)
    {
        if (!TryCommitChanges()) return;

        // The editor's tab index is remembered because clearing _Pages below recreates the editing
        // page.
        var editorIndex = Page<EditorParametersView>(CatEditing)?.EditingTabs.SelectedIndex ?? 0;
        var shortcutPage = Page<ShortcutEditorPage>(CatShortcuts);
        var controller = _WorkspaceSession.Controller;
        // New sessions and a cleared page cache make every page bind to sessions that start from
        // the just-committed state.
        _WorkspaceSession = new WorkspaceOptionsSession(controller);
        _ApplicationSession = _ApplicationSession.BeginNextEdit();
        _Pages.Clear();
        // The shortcut page survives the rebuild; accepting its pending changes makes them its new
        // baseline.
        if (shortcutPage != null)
        {
            if (shortcutPage.HasPending) shortcutPage.AcceptChanges();
            _Pages[CatShortcuts] = shortcutPage;
        }
        _ParameterSnapshots.Clear();
        // Snapshots are retaken so that a later Cancel reverts only edits made after this Apply.
        CaptureLiveState();
        ContentArea.Content = _Pages[CatGeneral] = new GeneralParametersView(_WorkspaceSession, _ApplicationSession);
        // Reset so that closing after further unapplied edits still discards them.
        _Accepted = false;
        // Rebuilds the page for the current selection; the handler never reads the event args, so
        // null is passed.
        CategoryTreeView_OnSelectedItemChanged(CategoryTreeView, null!);
        var editing = Page<EditorParametersView>(CatEditing);
        if (editing != null) editing.EditingTabs.SelectedIndex = editorIndex;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!TryCommitChanges()) return;

        DialogResult = true;
        Close();
    }

    internal bool TryCommitChanges()
    {
        // Refuses without a message while the session is closed or a firmware update runs.
        if (_WorkspaceSession.Closed || FirmwareUpdateParametersView.IsAnyUpdateRunning) return false;
        // The permission is checked again at commit time because it may have been revoked while
        // the dialog was open.
        if (!UserAccessRuntime.HasPermission(UserPermission.SystemConfiguration))
        {
            InputError.Text = Tr.T("Options_PermissionChanged");
            InputError.Visibility = Visibility.Visible;
            if (_CloseWhenAuthorizationFails) Close();
            return false;
        }

        // Only cached pages are checked; the first invalid one is selected and stops the commit.
        foreach (var page in _Pages)
        {
            // Page types not listed here count as valid, though their parameter sections are still
            // captured below.
            var captured = page.Value switch
            {
                EditorParametersView editor => editor.CapturePendingEdits(),
                GeneralParametersView general => general.CapturePendingEdits(),
                WorkspaceParametersView workspace => workspace.CapturePendingEdits(),
                MoveRotateParametersView move => move.CapturePendingEdits(),
                AutoBackupParametersView backup => backup.CapturePendingEdits(),
                ProductionLogParametersView log => log.CapturePendingEdits(),
                _ => true
            };
            // The non-short-circuit & calls CapturePendingEdits on every section even after one
            // fails, so each section processes its input; one false result makes the page invalid.
            captured = (ParameterSetSection.SectionsIn(page.Value)).Aggregate(captured,
                (valid, section) => valid & section.CapturePendingEdits());
            if (!captured)
            {
                page.Key.IsSelected = true;
                InputError.Text = Tr.T("MB_Title_InvalidInput");
                InputError.Visibility = Visibility.Visible;
                return false;
            }
        }

        try
        {
            // An ArgumentException means invalid input; an InvalidOperationException means the
            // workspace owner is not available.
            _WorkspaceSession.Validate();
        }
        catch (ArgumentException)
        {
            InputError.Text = Tr.T("MB_Title_InvalidInput");
            InputError.Visibility = Visibility.Visible;
            return false;
        }
        catch (InvalidOperationException)
        {
            InputError.Text = Tr.T("Options_OwnerUnavailable");
            InputError.Visibility = Visibility.Visible;
            return false;
        }

        // The branding page saves to its own store; a failed save shows on the page.
        if (Page<BrandingParametersView>(CatBranding)?.CommitPending() == false)
        {
            CatBranding.IsSelected = true;
            return false;
        }

        try
        {
            // Everything is committed in one call, with null for each page that was never opened.
            _ApplicationSession.Commit(
            Page<GeneralParametersView>(CatGeneral),
            Page<LanguageParametersView>(CatLanguage),
            Page<UserManagerParametersView>(CatUserManager),
            Page<LensManagerParametersView>(CatLensManager),
            _WorkspaceSession,
            Page<EditorParametersView>(CatEditing),
            Page<ProductionLogParametersView>(CatProductionLog),
            Page<ShortcutEditorPage>(CatShortcuts));
        }
        catch (Exception ex)
        {
            // A closed application session means the save went through even though something after
            // it failed, so the dialog turns into a close-only state rather than offering another
            // attempt.
            _Accepted = _ApplicationSession.Closed;
            if (_Accepted) { ApplyButton.IsEnabled = OkButton.IsEnabled = false; CategoryTreeView.IsEnabled = false; CancelButton.Content = Tr.T("Common_Close"); }
            // The message key is chosen in order: saved but refresh failed, then an
            // AggregateException needing recovery, otherwise a plain save failure, each followed
            // by the exception text.
            InputError.Text = Tr.T(_Accepted ? "Options_SavedRefreshFailed" : ex is AggregateException ? "Options_RecoveryRequired" : "Options_SaveFailed") + " " + ex.Message;
            InputError.Visibility = Visibility.Visible; return false;
        }

        _Accepted = true;
        InputError.Visibility = Visibility.Collapsed;
        return true;
    }

    private void Parameters_ParameterChanged(ParameterSet parameterSet, string parameterKey)
    {
        // A null set, an unknown key or a parameter without PersistWhenChanged leaves the restart
        // hint hidden.
        Parameter? changed = parameterSet?[parameterKey];
        if (changed is null || !changed.Flags.HasFlag(Parameter.ParameterFlags.PersistWhenChanged)) return;
        RestartHint.Visibility = Visibility.Visible;
        RestartButton.Visibility = Visibility.Visible;
    }

    private void RestartButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (FirmwareUpdateParametersView.IsAnyUpdateRunning) return;
        // Restarting commits pending edits first unless they are already accepted; a failed commit
        // aborts the restart.
        if (!_Accepted && !TryCommitChanges()) return;
        // Editing is locked before the restart action runs, leaving only Close.
        ApplyButton.IsEnabled = OkButton.IsEnabled = false;
        CategoryTreeView.IsEnabled = false;
        CancelButton.Content = Tr.T("Common_Close");
        _RestartApplication();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CaptureLiveState()
    {
        // Nothing is captured without a current core context, so an unaccepted close has nothing
        // to revert.
        var parameters = CoreContext.Current?.Parameters;
        if (parameters is null) return;
        CaptureParameterSet(parameters.Get<ApplicationParameterSet>());
        CaptureParameterSet(parameters.Get<ViewportParameterSet>());
        CaptureParameterSet(parameters.Get<VisualParameterSet>());
        CaptureParameterSet(parameters.Get<SpaceNavigatorParameterSet>());
    }

    private void CaptureParameterSet(ParameterSet? parameterSet)
    {
        if (parameterSet is null) return;
        foreach (var parameter in parameterSet.Parameters)
        {
            // Only parameters whose public instance Value property can be both read and written
            // are recorded, since the revert must write the value back.
            var valueProperty = parameter.GetType().GetProperty("Value",
                BindingFlags.Instance | BindingFlags.Public);
            if (valueProperty?.CanRead == true && valueProperty.CanWrite)
                _ParameterSnapshots.Add(new(parameter, valueProperty, valueProperty.GetValue(parameter)));
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing is cancelled for as long as any firmware update runs; the warning shown depends
        // first on IsAnyCommitCritical and then on IsAnyUpdateFinishing.
        if (FirmwareUpdateParametersView.IsAnyUpdateRunning)
        {
            e.Cancel = true;
            System.Windows.MessageBox.Show(this, FirmwareUpdateParametersView.IsAnyCommitCritical ? "UFU1 更新会话正在运行，可能正在写入、重启或持久确认；请保持供电并等待完成。" : FirmwareUpdateParametersView.IsAnyUpdateFinishing ? "固件更新正在恢复连接，请等待收尾完成。" : "控制卡固件更新仍在运行。请先在固件更新页安全取消。", "SOLROVIA 固件更新", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Accepted changes are kept, and edits made after a successful commit are not reverted.
        if (_Accepted) return;
        // Both sessions and each cached page drop their pending edits; pages never opened are
        // skipped through the null checks.
        _WorkspaceSession.Discard();
        _ApplicationSession.Discard();
        Page<LanguageParametersView>(CatLanguage)?.DiscardPending();
        Page<UserManagerParametersView>(CatUserManager)?.DiscardPending();
        Page<LensManagerParametersView>(CatLensManager)?.DiscardPending();
        Page<BrandingParametersView>(CatBranding)?.DiscardPending();
        (_Pages[CatGeneral] as GeneralParametersView)?.DiscardPendingEdits();
        // Snapshot values are written back in capture order, undoing live edits the pages made to
        // the parameters.
        foreach (var snapshot in _ParameterSnapshots)
            snapshot.ValueProperty.SetValue(snapshot.Parameter, snapshot.Value);
    }

    internal void SetFirmwareUpdateRunning(bool running)
    {
        // While an update runs, every control that could switch pages, commit or close is
        // disabled.
        CategoryTreeView.IsEnabled = !running;
        ApplyButton.IsEnabled = OkButton.IsEnabled = !running;
        CancelButton.IsEnabled = !running;
    }

    /// <summary>
    /// Returns null when the category has no cached page or its page is of another type.
    /// </summary>
    private T? Page<T>(TreeViewItem category) where T : System.Windows.Controls.UserControl =>
        _Pages.TryGetValue(category, out var page) ? page as T : null;

    private System.Windows.Controls.UserControl GetPage(TreeViewItem category, Func<System.Windows.Controls.UserControl> create)
    {
        // The factory runs only on the first request for a category; later calls return the cached
        // page.
        if (!_Pages.TryGetValue(category, out var page)) _Pages.Add(category, page = create());
        return page;
    }
}
