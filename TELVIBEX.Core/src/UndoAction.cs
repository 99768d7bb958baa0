/*
 * Keeps the values that workspace page fields had before an edit, so the edit can be undone later.
 * A caller captures fields before editing and then prunes fields whose values came back equal. The
 * record can also be copied for a separate commit. Restore runs only while the target model, its
 * guid and the workspace still match the owner. It then hands the field keys to the undo handler
 * before writing the saved values back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core;

public abstract class UndoAction
{
    public Guid InstanceGuid { get; protected set; }

    public abstract void Restore(Entity instance, UndoHandler undoHandler);
}

internal sealed class WorkspacePageUndoAction : UndoAction
{
    /// <summary>
    /// Each field maps to its value at first capture, so capturing a field again keeps the earlier
    /// value.
    /// </summary>
    private readonly Dictionary<WorkspacePageField, object?> _Before = new();
    private readonly Model _Owner;

    internal WorkspacePageUndoAction(Workspace workspace, WorkingContext gridContext)
    {
        Workspace = workspace;
        GridContext = gridContext;
        _Owner = workspace.Model;
        InstanceGuid = _Owner.Guid;
    }

    private WorkspacePageUndoAction(Workspace workspace, WorkingContext gridContext, Model owner, Guid instanceGuid)
    {
        Workspace = workspace;
        GridContext = gridContext;
        _Owner = owner;
        InstanceGuid = instanceGuid;
    }

    internal Workspace Workspace { get; }
    internal WorkingContext GridContext { get; }
    internal bool HasChanges => _Before.Count > 0;

    internal void Capture(IEnumerable<WorkspacePageField> fields)
    {
        // Reads go into a temporary map first, so a field listed twice is read only once and
        // _Before is left unchanged if a read throws.
        Dictionary<WorkspacePageField, object?> capturedValues = new();
        foreach (WorkspacePageField field in fields)
        {
            if (!_Before.ContainsKey(field) && !capturedValues.ContainsKey(field))
            {
                capturedValues.Add(field, Workspace.ReadPageField(field, GridContext));
            }
        }

        foreach (KeyValuePair<WorkspacePageField, object?> item in capturedValues)
        {
            _Before.Add(item.Key, item.Value);
        }
    }

    internal bool PruneUnchangedFields()
    {
        // If the workspace now belongs to another model or has left the owner, fields are not
        // compared and every captured value is kept.
        if (!ReferenceEquals(Workspace.Model, _Owner) || !_Owner.Workspaces.Contains(Workspace))
        {
            return HasChanges;
        }

        // The keys are copied to an array because removing entries from a dictionary while
        // iterating it throws.
        WorkspacePageField[] fields = _Before.Keys.ToArray();
        foreach (WorkspacePageField field in fields)
        {
            object? currentValue = Workspace.ReadPageField(field, GridContext);
            if (Workspace.PageFieldValueEquals(_Before[field], currentValue))
            {
                _Before.Remove(field);
            }
        }

        return HasChanges;
    }

    internal WorkspacePageUndoAction CopyForIndependentCommit()
    {
        WorkspacePageUndoAction copy = new(Workspace, GridContext, _Owner, InstanceGuid);
        foreach (KeyValuePair<WorkspacePageField, object?> item in _Before)
        {
            copy._Before.Add(item.Key, item.Value);
        }

        // Only the copy is pruned, so this action's own map stays as it is.
        copy.PruneUnchangedFields();
        return copy;
    }

    public override void Restore(Entity instance, UndoHandler undoHandler)
    {
        // Any mismatch makes Restore do nothing; for example, a different Model instance with the
        // same Guid fails the reference check.
        if (instance is not Model targetModel ||
            !ReferenceEquals(targetModel, _Owner) ||
            targetModel.Guid != InstanceGuid ||
            !ReferenceEquals(Workspace.Model, targetModel) ||
            !targetModel.Workspaces.Contains(Workspace))
        {
            return;
        }

        // The handler is called before RestorePageFields, while the fields still hold their
        // current values.
        undoHandler.AddWorkspacePageChange(Workspace, _Before.Keys, GridContext);
        Workspace.RestorePageFields(_Before, GridContext);
    }
}
