using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// The auto-backup of the open documents. While a workspace's effective timer
    /// (DocumentStoragePreferences.EffectiveTimer) is on, its document, when it has unsaved
    /// changes, is saved every IntervalMinutes as a recovery snapshot (CrashRecoveryStore), which
    /// the start-up's crash recovery offers back. A clean save discards the snapshot at the next
    /// tick, a close as soon as the program calls DocumentClosed. The program calls Tick from its
    /// timer with the current time.
    /// </summary>
    public sealed class AutoSaveDocumentSession
    {
        private readonly Func<DocumentStoragePreferences> _Preferences;
        private readonly Func<IEnumerable<Model>> _OpenModels;
        private readonly Dictionary<Workspace, DateTime> _Due = new();
        private readonly HashSet<Model> _Snapshots = new();

        public AutoSaveDocumentSession(Func<DocumentStoragePreferences> preferences, Func<IEnumerable<Model>> openModels)
        {
            _Preferences = preferences;
            _OpenModels = openModels;
        }

        public void Tick(DateTime now)
        {
            var preferences = _Preferences();
            var models = _DiscardStale();
            var workspaces = models.SelectMany(model => model.Workspaces).ToList();
            foreach (var gone in _Due.Keys.Except(workspaces).ToList())
                _Due.Remove(gone);
            foreach (var workspace in workspaces)
            {
                var (enabled, intervalMinutes) = preferences.EffectiveTimer(workspace);
                if (!enabled)
                {
                    _Due.Remove(workspace);
                    continue;
                }
                // The first interval starts when the timer is first seen on.
                if (!_Due.TryGetValue(workspace, out var due))
                {
                    _Due[workspace] = now.AddMinutes(intervalMinutes);
                    continue;
                }
                if (now < due)
                    continue;
                _Due[workspace] = now.AddMinutes(intervalMinutes);
                // The store saves only a document with unsaved changes.
                if (CrashRecoveryStore.SaveSnapshot(workspace.Model))
                    _Snapshots.Add(workspace.Model);
            }
        }

        /// <summary>
        /// A document window closed or its document was replaced: the snapshot of a document no
        /// longer open goes now, so an exit before the next tick leaves none behind.
        /// </summary>
        public void DocumentClosed() => _DiscardStale();

        private List<Model> _DiscardStale()
        {
            var models = _OpenModels().Distinct().ToList();
            // The snapshot of a document saved (clean again) or closed since is discarded.
            var stale = _Snapshots.Where(model => !model.HasUnsavedChanges || !models.Contains(model)).ToList();
            CrashRecoveryStore.DiscardSnapshots(stale);
            _Snapshots.ExceptWith(stale);
            return models;
        }
    }
}
