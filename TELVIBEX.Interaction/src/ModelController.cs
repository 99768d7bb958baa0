using System.IO;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// Controls which document is current: a new one, one loaded from its file, or one already
/// loaded (opened in another viewport document); the recent-file list; and, before the program
/// closes, the user's approval to drop unsaved changes. The program hooks up the viewport
/// hand-over (disconnect, reconnect), the preparation of new workspaces and the list of open
/// documents.
/// </summary>
public sealed partial class ModelController
{
    private const int MaxMruCount = 10;
    private const string MruSettingsKey = "RecentFiles";
    private readonly InteractiveContext _Context;
    private List<string>? _MruList;
    private bool _CloseApproved;

    public ModelController(InteractiveContext context)
    {
        _Context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Called with the workspace controller that stops being shown.
    /// </summary>
    public Action<WorkspaceController>? ViewportDisconnectCallback { get; set; }

    /// <summary>
    /// Called with the workspace controller that is shown from now on.
    /// </summary>
    public Action<WorkspaceController>? ViewportReconnectCallback { get; set; }

    /// <summary>
    /// Prepares the workspace of a new document (size of the working area, grid).
    /// </summary>
    public Action<Workspace>? InitializeNewWorkspaceCallback { get; set; }

    /// <summary>
    /// The documents open in the program; without it, the current document alone.
    /// </summary>
    public Func<IEnumerable<Model>>? OpenModelsProvider { get; set; }

    /// <summary>
    /// The recent files, newest first, kept in the local settings.
    /// </summary>
    public IReadOnlyList<string> MruList => _Mru;

    [TELVIBEX.Common.Serialization.SerializeType]
    internal sealed class RecentFileSettings
    {
        [TELVIBEX.Common.Serialization.SerializeMember]
        public List<string> Files { get; set; } = new();
    }

    /// <summary>
    /// Read from the local settings on first use (not in the constructor: the program's context
    /// reads its settings only once it is built).
    /// </summary>
    private List<string> _Mru => _MruList ??= _Context.LoadLocalSettings<RecentFileSettings>(MruSettingsKey)?.Files?
        .Where(p => !string.IsNullOrWhiteSpace(p)).Take(MaxMruCount).ToList() ?? new List<string>();

    private void _SaveMruList() => _Context.SaveLocalSettings(MruSettingsKey, new RecentFileSettings { Files = _Mru.ToList() });

    public IEnumerable<Model> GetOpenModels()
    {
        var models = OpenModelsProvider?.Invoke()?.Where(m => m != null).ToList() ?? new List<Model>();
        if (_Context.Document != null && !models.Contains(_Context.Document))
            models.Add(_Context.Document);
        return models;
    }

    /// <summary>
    /// Makes a new, empty document current and returns it.
    /// </summary>
    public Model NewModel()
    {
        var model = new Model();
        var workspace = model.Workspaces.FirstOrDefault();
        if (workspace == null)
        {
            workspace = new Workspace(model);
            model.Workspaces.Add(workspace);
        }
        InitializeNewWorkspaceCallback?.Invoke(workspace);
        _Activate(model);
        return model;
    }

    /// <summary>
    /// Loads the document file and makes it current; false when it cannot be read (the reason
    /// is reported through the message handler).
    /// </summary>
    public bool OpenModel(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        var context = new TELVIBEX.Common.Serialization.SerializationContext(TELVIBEX.Common.Serialization.SerializationScope.Document);
        var model = Model.CreateFromFile(path, context);
        if (model == null)
        {
            Messages.Error($"The document could not be opened: {path}", string.Join(Environment.NewLine, context.Errors));
            return false;
        }
        _Activate(model);
        AddToMruList(path);
        return true;
    }

    /// <summary>
    /// Makes a document that is already loaded the current one.
    /// </summary>
    public void ActivatePreloadedModel(Model model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (ReferenceEquals(_Context.Document, model) && _Context.WorkspaceController?.Workspace?.Model == model)
            return;
        _Activate(model);
    }

    /// <summary>
    /// Saves the document to its file; false when it has none or the write failed.
    /// </summary>
    public bool SaveModel(Model model)
    {
        if (model == null || string.IsNullOrEmpty(model.FilePath))
            return false;
        model.UndoHandler.Commit();
        if (!model.SaveToFile(model.FilePath))
            return false;
        AddToMruList(model.FilePath);
        return true;
    }

    private void _Activate(Model model)
    {
        var previous = _Context.WorkspaceController;
        var workspace = model.Workspaces.FirstOrDefault() ?? throw new InvalidOperationException("The document has no workspace.");
        var controller = new WorkspaceController(workspace)
        {
            ActiveViewport = workspace.Viewports.FirstOrDefault()
        };
        if (previous != null)
            ViewportDisconnectCallback?.Invoke(previous);
        _Context.Document = model;
        _Context.SetWorkspaceController(controller);
        ViewportReconnectCallback?.Invoke(controller);
        _CloseApproved = false;
        if (previous != null)
            ControllerClosed?.Invoke(previous);
    }

    /// <summary>
    /// Makes the document and workspace of a controller that the program already shows current
    /// (its tab was added or brought forward); null leaves no document current.
    /// </summary>
    public void ActivateController(WorkspaceController? controller)
    {
        if (ReferenceEquals(_Context.WorkspaceController, controller))
            return;
        _Context.SetWorkspaceController(controller);
        if (controller == null)
            _Context.Document = null;
    }

    /// <summary>
    /// Raised by ForgetController once the closed controller's successor is current, and when a
    /// new, opened or preloaded document replaces the current one, once the replaced controller
    /// is disconnected.
    /// </summary>
    public event Action<WorkspaceController?>? ControllerClosed;

    /// <summary>
    /// A shown controller closed: when it was current, the next open one becomes current, or none.
    /// </summary>
    public void ForgetController(WorkspaceController? closed, WorkspaceController? next)
    {
        if (closed != null && ReferenceEquals(_Context.WorkspaceController, closed))
            ActivateController(next);
        ControllerClosed?.Invoke(closed);
    }

    public void AddToMruList(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        _Mru.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _Mru.Insert(0, path);
        if (_Mru.Count > MaxMruCount)
            _Mru.RemoveRange(MaxMruCount, _Mru.Count - MaxMruCount);
        _SaveMruList();
    }

    public void RemoveFromMruList(string path)
    {
        if (_Mru.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) > 0)
            _SaveMruList();
    }

    /// <summary>
    /// Opens a recent file through open; a missing one is refused (false) and leaves the list
    /// when the user agrees (removeMissing shows the message).
    /// </summary>
    public bool OpenRecentFile(string path, Func<string, bool> open, Func<string, bool> removeMissing)
    {
        if (File.Exists(path))
            return open(path);
        if (removeMissing(path))
            RemoveFromMruList(path);
        return false;
    }

    /// <summary>
    /// Forgets an earlier approval to close, so that the next close asks again.
    /// </summary>
    public void ClearCloseApproval()
    {
        _CloseApproved = false;
    }

    /// <summary>
    /// True when the open documents may close: none has unsaved changes, or the user approved.
    /// The approval holds until ClearCloseApproval, or until NewModel, OpenModel or
    /// ActivatePreloadedModel makes a document current; the document windows that close after it
    /// and hand on to the next document ask no more.
    /// </summary>
    public bool PrepareAllModelsForClose(bool includeNonModal = false)
    {
        if (!PrepareModelsForClose(GetOpenModels(), includeNonModal))
            return false;
        _CloseApproved = true;
        return true;
    }

    /// <summary>
    /// True when the documents given may close (some of the open ones, e.g. Close All or a
    /// document window): none has unsaved changes, the program's close was approved, or the user
    /// approves now through the same question.
    /// </summary>
    public bool PrepareModelsForClose(IEnumerable<Model> models, bool includeNonModal = false)
    {
        if (_CloseApproved)
            return true;
        var unsaved = models.Where(m => m.HasUnsavedChanges).ToList();
        return unsaved.Count == 0 || ApproveClose(unsaved, includeNonModal);
    }

    /// <summary>
    /// Asks the user whether to drop the unsaved changes of the documents; the dialog partial
    /// asks, without it the changes are kept (false).
    /// </summary>
    private bool ApproveClose(IReadOnlyList<Model> unsaved, bool includeNonModal)
    {
        bool approved = false;
        AskCloseApproval(unsaved, includeNonModal, ref approved);
        return approved;
    }

    partial void AskCloseApproval(IReadOnlyList<Model> unsaved, bool includeNonModal, ref bool approved);
}
