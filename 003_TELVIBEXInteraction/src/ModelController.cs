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
    private readonly InteractiveContext _Context;
    private readonly List<string> _MruList = new();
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

    public IReadOnlyList<string> MruList => _MruList;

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
    }

    public void AddToMruList(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        _MruList.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _MruList.Insert(0, path);
        if (_MruList.Count > MaxMruCount)
            _MruList.RemoveRange(MaxMruCount, _MruList.Count - MaxMruCount);
    }

    public void RemoveFromMruList(string path)
    {
        _MruList.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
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
    /// The approval holds until ClearCloseApproval or another document becomes current.
    /// </summary>
    public bool PrepareAllModelsForClose(bool includeNonModal = false)
    {
        if (_CloseApproved)
            return true;
        var unsaved = GetOpenModels().Where(m => m.HasUnsavedChanges).ToList();
        if (unsaved.Count == 0 || ApproveClose(unsaved, includeNonModal))
        {
            _CloseApproved = true;
            return true;
        }
        return false;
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
