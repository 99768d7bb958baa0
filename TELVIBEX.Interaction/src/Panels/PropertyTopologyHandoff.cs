/*
 * Keeps property-page drafts and panel ownership intact while one topology-changing edit replaces
 * the selected body's shape. A handoff is created by Begin for property-page edits, or by
 * OnPublishing for other publications, and is stored in a per-thread current slot while it watches
 * the context and controller for identity changes. While it lives, static queries let other code
 * defer transform refreshes, send acknowledgements to the result shape, and release or adopt
 * source panels. After Committed(true), Dispose captures the remaining drafts, rebuilds the
 * topology pages, transfers held panels and restores each draft onto the unique matching new page.
 * Cleanup in finally re-adopts or disposes leftover panels and clears the slot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Editors.Topology;
using TopologyModel = TELVIBEX.Core.Topology.Model;

namespace TELVIBEX.Interaction.Panels
{
    internal sealed class PropertyTopologyHandoff : IDisposable
    {
        /// <summary>
        /// Each thread has at most one active handoff, and every static query reads it; Begin
        /// throws if one is already set, and Dispose clears it only when it still points at this
        /// instance.
        /// </summary>
        [ThreadStatic] private static PropertyTopologyHandoff _Current;
        private readonly PreparedTopologyEditPart _Part;
        private readonly InteractiveContext _Context;
        private readonly WorkspaceController _Controller;
        private readonly PropertiesPanelModel _Manager;
        private readonly Editor _Editor;
        private readonly Editor _SourceEditor;
        private readonly Shape _Source;
        /// <summary>
        /// Panels released by the source editors during Dispose wait here until a new owner adopts
        /// them; anything left at the end is re-adopted or removed and disposed.
        /// </summary>
        private readonly List<WorkspaceControl.TopologyPanelRegistration> _HeldPanels = new List<WorkspaceControl.TopologyPanelRegistration>();
        /// <summary>
        /// Pages adopted as the same instance keep their own state, so Dispose skips restoring
        /// their drafts.
        /// </summary>
        private readonly HashSet<PropertyPanel> _RetainedPages = new HashSet<PropertyPanel>();
        /// <summary>
        /// A set, so a group that asks to defer twice is refreshed only once, at the end of
        /// Dispose.
        /// </summary>
        private readonly HashSet<TransformablePropertyGroup> _DeferredTransforms = new HashSet<TransformablePropertyGroup>();
        /// <summary>
        /// Snapshot of the selection revision, or -1 without a controller or selection; IsCurrent
        /// fails once the revision moves.
        /// </summary>
        private readonly int _SelectionRevision;
        private readonly TopologyModel _Owner;
        /// <summary>
        /// ParticipantAfter records whether the page was one of the edit's topology participant
        /// pages, and it is passed to Remaining in Dispose.
        /// </summary>
        private readonly List<(PropertyPanel Page, IPropertyTopologyDraftPage Owner, PropertyTopologyDraft Draft, bool ParticipantAfter)> _Drafts = new List<(PropertyPanel Page, IPropertyTopologyDraftPage Owner, PropertyTopologyDraft Draft, bool ParticipantAfter)>();
        private bool _Acknowledging;
        /// <summary>
        /// True from construction until the pages have been rebuilt in Dispose.
        /// </summary>
        private bool _Deferring;
        /// <summary>
        /// Set only inside Dispose; the panel release and adoption queries answer false unless it
        /// is set.
        /// </summary>
        private bool _Retiring;
        private bool _Changed;
        private bool _Disposed;
        /// <summary>
        /// Sticky: once an identity event sets it, IsCurrent stays false for the rest of this
        /// handoff.
        /// </summary>
        private bool _Invalidated;
        private bool _RecoveringOwnership;
        private readonly bool _ThreeDMode;
        /// <summary>
        /// Drafts that found no page after a conversion are stored under the before shape and
        /// restored by a later handoff whose result is that shape; the weak keys do not keep shapes
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Shape, List<PropertyTopologyDraft>> _ParkedDrafts =
            new ConditionalWeakTable<Shape, List<PropertyTopologyDraft>>();
        /// <summary>
        /// Process-wide rather than per-thread, so the Publishing event is subscribed only once and
        /// never unsubscribed.
        /// </summary>
        private static bool _Subscribed;

        internal static bool IsDeferring(Body body) =>
            body != null && _Current is { _Deferring: true } a && body == a._Part.Body;

        internal static bool DeferTransformRefresh(TransformablePropertyGroup group, Body body)
        {
            // Returning true tells the caller to skip its own refresh, because Dispose will run it
            // after the pages are rebuilt.
            if (!IsDeferring(body)) return false;
            _Current._DeferredTransforms.Add(group);
            return true;
        }

        internal static Shape AcknowledgementTarget(Shape source)
        {
            // The target is redirected only while acknowledging a source-replacing edit whose
            // before and result shapes are both engravable with equal Engraving; every other case
            // returns source unchanged.
            if (_Current is { _Acknowledging: true, _Part.ReplacesSource: true } a &&
                source == a._Part.BeforeShape &&
                a.IsCurrent() && a._Part.IsResultCurrent &&
                source is IEngravable before &&
                a._Part.ResultShape is IEngravable result &&
                before.Engraving == result.Engraving)
                return a._Part.ResultShape;
            return source;
        }

        internal void Acknowledge(Action action)
        {
            // The previous flag is saved so nested calls keep the outer state, and it is restored
            // even when the action throws.
            bool a = _Acknowledging;
            _Acknowledging = true;
            try { action(); }
            finally { _Acknowledging = a; }
        }

        internal static bool IsRetiring(PropertyPanel page) =>
            _Current is { _Retiring: true } a && a._Drafts.Any(draft => draft.Page == page);

        /// <summary>
        /// With rescuedOnly the owner must be the body editor, otherwise the source editor, which
        /// matches the two ReleaseTopologyPanels calls in Dispose.
        /// </summary>
        internal static bool CanReleasePanels(
            WorkspaceControl owner,
            PropertiesPanelModel manager,
            Shape source,
            bool rescuedOnly) =>
            _Current is { _Retiring: true } a &&
            a.IsCurrent() &&
            (rescuedOnly ? owner == a._Editor : owner == a._SourceEditor) &&
            manager == a._Manager &&
            source == a._Source &&
            owner.WorkspaceController == a._Controller;

        /// <summary>
        /// True only during the recovery step in Dispose's finally, and only for the body editor.
        /// </summary>
        internal static bool IsRescueOwner(WorkspaceControl owner) =>
            _Current is { _RecoveringOwnership: true } && owner == _Current._Editor;

        /// <summary>
        /// The owner must be the body editor's selected shape editor, or the body editor itself
        /// during recovery, and the item must still be held.
        /// </summary>
        internal static bool CanAdoptPanel(
            WorkspaceControl owner,
            WorkspaceControl.TopologyPanelRegistration item) =>
            _Current is { _Retiring: true } handoff &&
            handoff.IsCurrent() &&
            owner.WorkspaceController == handoff._Controller &&
            (((handoff._Editor as BodyEditor)?.SelectedShapeEditor == owner) ||
             (handoff._RecoveringOwnership && owner == handoff._Editor)) &&
            item.Manager == handoff._Manager &&
            item.Panel.Instance == handoff._Source &&
            handoff._HeldPanels.Contains(item);

        /// <summary>
        /// Lets an editor that is rebuilding its pages reuse a held panel instead of creating one.
        /// A panel matches on exact type, instance and sorting key. No match returns false, and
        /// more than one match throws.
        /// </summary>
        internal static bool TryTakePanel<T>(
            WorkspaceControl owner,
            IPropertyPanelManager manager,
            BaseObject instance,
            int sortingKey,
            out T panel)
            where T : PropertyPanel
        {
            panel = null;
            if (_Current is not { _Retiring: true } a ||
                !a.IsCurrent() ||
                instance != a._Source ||
                manager != a._Manager)
                return false;
            var matches = a._HeldPanels
                .Where(item =>
                    item.Panel.GetType() == typeof(T) &&
                    item.Panel.Instance == instance &&
                    item.SortingKey == sortingKey)
                .ToArray();
            if (matches.Length == 0) return false;
            if (matches.Length != 1)
                throw new InvalidOperationException(
                    "Source property page ownership is ambiguous.");
            var registration = matches[0];
            // On success the registration moves from held to retained, so the page's draft is not
            // restored over its live state.
            owner.AdoptTopologyPanel(registration);
            a._HeldPanels.Remove(registration);
            a._RetainedPages.Add(registration.Panel);
            panel = (T)registration.Panel;
            return true;
        }

        /// <summary>
        /// Hands every panel that no editor claimed during the rebuild to the body editor's
        /// currently selected shape editor, and throws if that editor is missing or the handoff is
        /// stale.
        /// </summary>
        private void AdoptRemainingPanels()
        {
            if (_HeldPanels.Count == 0) return;
            if (!IsCurrent() ||
                (_Editor as BodyEditor)?.SelectedShapeEditor is not Editor owner)
                throw new InvalidOperationException(
                    "The source editor changed while transferring its pages.");
            // The loop iterates over a copy because it removes items from the list.
            foreach (var item in _HeldPanels.ToArray())
            {
                owner.AdoptTopologyPanel(item);
                _HeldPanels.Remove(item);
                _RetainedPages.Add(item.Panel);
            }
        }

        internal static void EnsureSubscribed()
        {
            if (_Subscribed) return;
            _Subscribed = true;
            ObjectEditTransaction.Publishing += OnPublishing;
        }

        /// <summary>
        /// Covers publications that did not go through Begin. It does nothing while a handoff is
        /// active, or unless there is exactly one selected topology part, the same document, a
        /// manager selecting that body, and a first panel whose dispatcher belongs to this thread.
        /// </summary>
        private static void OnPublishing(ObjectEditPublication publication)
        {
            if (_Current != null) return;
            var parts = publication.Parts.OfType<PreparedTopologyEditPart>()
                .Where(part => !((PreparedObjectEditPart)part).IsNoOp && part.HasTopologyChange).ToArray();
            if (parts.Length != 1 || !parts[0].IsPresentationSelected) return;
            var context = InteractiveContext.Current;
            if (context?.Document != publication.Owner ||
                context.PropertyPanelManager is not PropertiesPanelModel manager ||
                manager.SelectedEntity != parts[0].Body ||
                manager.PropertyPanels.FirstOrDefault().Panel?.Dispatcher.CheckAccess() != true)
                return;
            // Passing publication = true requires the result shape, not the before shape, to be
            // current, and it also accepts drafts sourced from the before shape.
            var handoff = new PropertyTopologyHandoff(
                parts[0], Array.Empty<PreparedPropertyPageEdit>(), context, manager, true);
            _Current = handoff;
            handoff.WatchIdentity();
            // Marked committed at once; the handoff is disposed when the publication finishes.
            handoff.Committed(true);
            publication.Finished += handoff.Dispose;
        }

        /// <summary>
        /// Returns null when nothing changes topology or no property manager is present, and throws
        /// for several parts or an already active handoff. The caller must call Committed and then
        /// Dispose.
        /// </summary>
        internal static PropertyTopologyHandoff Begin(IReadOnlyList<PreparedPropertyPageEdit> edits)
        {
            EnsureSubscribed();
            var parts = edits.SelectMany(edit => edit.Parts)
                .OfType<PreparedTopologyEditPart>()
                .Where(part => !((PreparedObjectEditPart)part).IsNoOp && part.HasTopologyChange)
                .ToArray();
            // Edits marked as no-op and parts without a topology change are filtered out above, so
            // an edit made only of them starts no handoff.
            if (parts.Length == 0) return null;
            if (parts.Length != 1 || _Current != null)
                throw new InvalidOperationException(
                    "Only one selected object's topology can be presented at a time.");
            if (InteractiveContext.Current is not { } context ||
                context.PropertyPanelManager is not PropertiesPanelModel manager)
                return null;
            var handoff = new PropertyTopologyHandoff(parts[0], edits, context, manager);
            _Current = handoff;
            handoff.WatchIdentity();
            return handoff;
        }

        private PropertyTopologyHandoff(
            PreparedTopologyEditPart part,
            IReadOnlyList<PreparedPropertyPageEdit> edits,
            InteractiveContext context,
            PropertiesPanelModel manager,
            bool publication = false)
        {
            _Deferring = true;
            _Part = part;
            _Context = context;
            _Manager = manager;
            _Owner = ((PreparedObjectEditPart)part).Owner;
            _Controller = context.WorkspaceController;
            _Editor = _Controller?.CurrentEditor;
            var bodyEditor = (_Editor as BodyEditor)?.SelectedShapeEditor;
            // When the source is replaced inside a group editor, the group's selected child edits
            // the source.
            _SourceEditor = part.ReplacesSource && bodyEditor is Group2DEditor group
                ? group.SelectedChildEditor
                : bodyEditor;
            // For matrix and ring arrays, the tracked source is the shape being repeated, not the
            // array itself.
            _Source = part.BeforeShape is MatrixArrayShape array
                ? array.SourceShape
                : part.BeforeShape is RingArrayShape ring
                    ? ring.SourceShape
                    : part.BeforeShape;
            _SelectionRevision = _Controller?.Selection?.SelectionRevision ?? -1;
            _ThreeDMode = _Controller?.IsNormalThreeDModeActive == true;
            // Throwing here leaves _Current untouched, because Begin and OnPublishing assign it
            // only after construction.
            if (!IsCurrent(requireOriginalEditor: true) ||
                _Editor is not BodyEditor ||
                !(publication ? part.IsResultCurrent : part.IsBeforeCurrent))
                throw new InvalidOperationException(
                    "The topology inspector belongs to a different selection.");
            // An edit without participant pages counts its own page as the participant.
            var owners = edits
                .SelectMany(edit => edit.TopologyParticipantPages ?? new[] { edit.Page })
                .ToHashSet();
            // Each page must either hand over a draft for this body or be owned by an editor that
            // will release it.
            foreach (var page in DraftPages())
            {
                if (page is IPropertyTopologyDraftPage owner)
                {
                    var draft = owner.CaptureTopologyDraft();
                    // A draft must come from the edited body; during a publication, a draft whose
                    // source is the before shape is also accepted.
                    if (draft == null ||
                        (draft.Source?.Body != part.Body &&
                         (!publication || draft.Source != part.BeforeShape)))
                        throw new InvalidOperationException(
                            "A property draft belongs to a different object.");
                    _Drafts.Add((page, owner, draft, owners.Contains(page)));
                    continue;
                }
                // Body-shape and array pages are excluded, as are participating pages; every other
                // page must be owned by the source editor or rescued by the body editor, or
                // construction throws.
                var preserved =
                    !owners.Contains(page) &&
                    page is not BodyShapePropertyPanel and not ObjectArrayPropertyPanel;
                if (preserved &&
                    _SourceEditor?.OwnsTopologyPanel(page, manager, _Source) != true &&
                    !_Editor.OwnsRescuedTopologyPanel(page, manager, _Source))
                    throw new InvalidOperationException(
                        "This property page has no topology draft handoff.");
            }
        }

        /// <summary>
        /// Dispose passes false once the pages have been rebuilt, relaxing only the check that the
        /// controller's current editor is still the original one.
        /// </summary>
        private bool IsCurrent(bool requireOriginalEditor = true) =>
            !_Invalidated &&
            InteractiveContext.Current == _Context &&
            _Context.Document == _Owner &&
            _Context.WorkspaceController == _Controller &&
            (_Controller?.IsNormalThreeDModeActive ?? false) == _ThreeDMode &&
            _Context.PropertyPanelManager == _Manager &&
            _Manager.WorkspaceController == _Controller &&
            _Manager.SelectedEntity == _Part.Body &&
            _Part.Body.Model == _Owner &&
            _Owner.Contains<InteractiveEntity>(_Part.Body) &&
            _Owner.FindInstance(((Entity)_Part.Body).Guid) == _Part.Body &&
            _Controller?.Selection is { } current &&
            current.SelectionRevision == _SelectionRevision &&
            current.SelectedEntities.Count == 1 &&
            current.SelectedEntities[0] == _Part.Body &&
            (!requireOriginalEditor || _Controller.CurrentEditor == _Editor);

        /// <summary>
        /// Both subscriptions are removed in Dispose's inner finally.
        /// </summary>
        private void WatchIdentity()
        {
            ((INotifyPropertyChanged)_Context).PropertyChanged += ContextChanged;
            _Controller.PropertyChanged += ControllerChanged;
        }

        private void ContextChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is "Document" or "WorkspaceController" or "PropertyPanelManager")
                _Invalidated = true;
        }

        private void ControllerChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WorkspaceController.IsNormalThreeDModeActive))
                _Invalidated = true;
        }

        /// <summary>
        /// Without Committed(true), Dispose only performs cleanup.
        /// </summary>
        internal void Committed(bool changed) => _Changed = changed;

        public void Dispose()
        {
            if (_Disposed) return;
            _Disposed = true;
            try
            {
                // Returning here still runs the finally blocks; nothing is held yet, so they only
                // unsubscribe and clear state.
                if (!_Changed || !IsCurrent() || !_Part.IsResultCurrent) return;
                // Drafts are captured before any panel is released, each reduced through Remaining
                // against the draft taken at construction.
                var before = _Drafts.Select(draft =>
                    (draft.Page, Draft: draft.Owner.CaptureTopologyDraft()
                        .Remaining(draft.Draft, draft.ParticipantAfter))).ToArray();
                _Retiring = true;
                // Only edits that keep the source shape release its panels: non-rescued panels
                // from the source editor, and all of them, rescued included, from the body editor.
                if (!_Part.ReplacesSource)
                {
                    if (_SourceEditor != null)
                        _HeldPanels.AddRange(_SourceEditor.ReleaseTopologyPanels(
                            _Manager, _Source, includeRescued: false));
                    _HeldPanels.AddRange(_Editor.ReleaseTopologyPanels(
                        _Manager, _Source, includeRescued: true));
                }
                _Manager.RemoveTopologyFillPage(_Part.Body);
                if (_Editor is not BodyEditor body)
                    throw new InvalidOperationException("The selected body editor changed.");
                body.RebuildTopologyPages(_Part.Body);
                AdoptRemainingPanels();
                // Deferring ends once the pages have been rebuilt, so transform refreshes from
                // here on run immediately.
                _Deferring = false;
                // Each step can change selection or editors, so currency is checked again; an
                // early return skips restoration but not cleanup.
                if (!IsCurrent(false) || !_Part.IsResultCurrent) return;
                _Manager.RefreshTopologyFillPage(_Part.Body);
                if (!IsCurrent(false) || !_Part.IsResultCurrent) return;
                var afterPages = DraftPages().OfType<IPropertyTopologyDraftPage>().ToArray();
                // Drafts parked by an earlier conversion whose before shape is this result are
                // restored first, then dropped from the table.
                if (_Part.ReplacesSource && _ParkedDrafts.TryGetValue(_Part.ResultShape, out var saved))
                {
                    foreach (var draft in saved)
                    {
                        var matches = afterPages.Where(page =>
                            Matches(draft, page.CaptureTopologyDraft())).ToArray();
                        if (matches.Length != 1) throw new InvalidOperationException(
                            "A saved conversion draft has no unique page.");
                        matches[0].RestoreTopologyDraft(draft);
                    }
                    _ParkedDrafts.Remove(_Part.ResultShape);
                }
                var conversionOnly = new List<PropertyTopologyDraft>();
                foreach (var item in before)
                {
                    // A retained page is the same instance, so its live state is kept and its
                    // draft is not restored.
                    if (_RetainedPages.Contains(item.Page)) continue;
                    var draft = item.Draft;
                    if (!IsCurrent(false) || !_Part.IsResultCurrent) return;
                    var matches = afterPages
                        .Where(page => Matches(draft, page.CaptureTopologyDraft()))
                        .ToArray();
                    // A source-replacing conversion can leave drafts with no page; these are
                    // parked rather than treated as errors.
                    if (matches.Length == 0 && _Part.ReplacesSource)
                    {
                        conversionOnly.Add(draft);
                        continue;
                    }
                    if (matches.Length != 1) throw new InvalidOperationException(
                        "A topology property draft has no unique replacement page.");
                    matches[0].RestoreTopologyDraft(draft);
                }
                if (conversionOnly.Count > 0)
                {
                    // Remove comes first because ConditionalWeakTable.Add throws for an existing
                    // key.
                    _ParkedDrafts.Remove(_Part.BeforeShape);
                    _ParkedDrafts.Add(_Part.BeforeShape, conversionOnly);
                }
                foreach (var group in _DeferredTransforms)
                    if (IsCurrent(false) && _Part.IsResultCurrent)
                        group.RefreshAfterTopologyHandoff(_Part.Body);
            }
            finally
            {
                try
                {
                    // Recovery: when still current, held panels go to the selected shape editor if
                    // it is active, otherwise to the body editor, and _RecoveringOwnership lets
                    // the adoption queries accept the body editor.
                    if (_HeldPanels.Count > 0 && IsCurrent())
                    {
                        _RecoveringOwnership = true;
                        var selected = (_Editor as BodyEditor)?.SelectedShapeEditor;
                        var owner = selected is { Active: true } ? selected : _Editor;
                        foreach (var held in _HeldPanels.ToArray())
                            ObjectEditTransaction.Notify(() =>
                            {
                                owner.AdoptTopologyPanel(held);
                                _HeldPanels.Remove(held);
                            });
                    }
                    // Any panel still held is removed from its manager and disposed, and disposal
                    // runs even if removal throws.
                    foreach (var held in _HeldPanels.ToArray())
                        ObjectEditTransaction.Notify(() =>
                        {
                            try { held.Manager.RemovePanel(held.Panel); }
                            finally { held.Panel.Dispose(); }
                        });
                }
                finally
                {
                    // Runs even if recovery throws, so events are always unsubscribed and the
                    // thread slot is released.
                    _HeldPanels.Clear();
                    ((INotifyPropertyChanged)_Context).PropertyChanged -= ContextChanged;
                    _Controller.PropertyChanged -= ControllerChanged;
                    _RecoveringOwnership = false;
                    _Retiring = false;
                    _Deferring = false;
                    if (_Current == this) _Current = null;
                }
            }
        }

        /// <summary>
        /// Collects the manager's pages and, for source replacements, the embedded sub-pages of QR,
        /// barcode and text pages; it drops null and deferred-initialization pages and any
        /// duplicates.
        /// </summary>
        private PropertyPanel[] DraftPages()
        {
            var pages = _Manager.PropertyPanels.Select(item => item.Panel).ToList();
            if (_Part.ReplacesSource)
                foreach (var page in pages.ToArray())
                    if (page is QrCodePropertyPanel qr)
                    {
                        pages.Add(qr.EmbeddedBody);
                        pages.Add(qr.EmbeddedTextContent);
                    }
                    else if (page is BarCodePropertyPanel barcode)
                    {
                        pages.Add(barcode.EmbeddedBody);
                        pages.Add(barcode.EmbeddedTextContent);
                    }
                    else if (page is TextContentPropertyPanel text)
                        pages.Add(text.EmbeddedBody);
            return pages.Where(page => page != null && !page.IsInitializationDeferred)
                .Distinct().ToArray();
        }

        /// <summary>
        /// Two drafts match on page type and configuration when they share a source, or when the
        /// earlier one came from the before shape and the later one from the result shape.
        /// </summary>
        private bool Matches(
            PropertyTopologyDraft before,
            PropertyTopologyDraft after) =>
            before.PageType == after.PageType &&
            before.Config == after.Config &&
            (before.Source == after.Source ||
             (before.Source == _Part.BeforeShape && after.Source == _Part.ResultShape));
    }
}
