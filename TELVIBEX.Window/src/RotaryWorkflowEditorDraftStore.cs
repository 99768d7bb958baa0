/*
 * Stores editor drafts per document object and workflow kind for Save, then Load; a null document
 * stores nothing and loads null.
 */
namespace TELVIBEX.Window;

using System.Collections.Generic;
using System.Runtime.CompilerServices;

internal sealed class RotaryWorkflowEditorDraft
{
    internal readonly Dictionary<string, (string Get, string Set, object? Default)> Fields = new();
}

internal sealed class RotaryWorkflowEditorDraftStore
{
    /// <summary>
    /// Weak keys by reference identity, so drafts vanish once their document is garbage-collected.
    /// </summary>
    private readonly ConditionalWeakTable<object, Dictionary<RotaryWorkflowKind, RotaryWorkflowEditorDraft>> _documents = new();

    internal RotaryWorkflowEditorDraft? Load(object? document, RotaryWorkflowKind kind)
    {
        return document is not null
            && _documents.TryGetValue(document, out var drafts)
            && drafts.TryGetValue(kind, out var draft)
                ? draft
                : null;
    }

    internal void Save(object? document, RotaryWorkflowKind kind, RotaryWorkflowEditorDraft draft)
    {
        if (document is null) return;
        // A repeat save for the same kind replaces the earlier draft.
        _documents.GetOrCreateValue(document)[kind] = draft;
    }
}
