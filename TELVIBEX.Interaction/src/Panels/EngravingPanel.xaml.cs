/*
 * Shows only the mark-parameters page of an ObjectEngravingPropertyPanel and keeps it pointed at
 * the engravable shapes of the selected bodies. On Loaded it builds the inner panel and subscribes
 * to the current InteractiveContext, so a replaced WorkspaceController moves the selection
 * subscription with it. Unloaded undoes both subscriptions. Selection events are batched through
 * the dispatcher, and every path ends in _RefreshFromSelection, which rebuilds the target list and
 * passes it to the inner panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Shapes;

namespace TELVIBEX.Interaction.Panels
{
    public partial class EngravingPanel : UserControl
    {
        private ObjectEngravingPropertyPanel _InnerPanel;
        /// <summary>
        /// Reused buffer of engravable shapes. It is cleared at the start of each refresh, so it
        /// never mixes two selections.
        /// </summary>
        private readonly List<IEngravable> _CurrentTargets = new List<IEngravable>();
        private WorkspaceController _WorkspaceController;
        /// <summary>
        /// Selection refresh that is queued but has not yet run; null when nothing is pending.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation _PendingSelectionRefresh;

        public EngravingPanel()
        {
            InitializeComponent();
            Loaded += _OnLoaded;
            Unloaded += _OnUnloaded;
        }

        private void _OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again after Unloaded, so the inner panel is built only on the first
            // load and kept afterwards.
            if (_InnerPanel == null)
            {
                _InnerPanel = new ObjectEngravingPropertyPanel();
                // 仅保留标刻参数页
                _InnerPanel.UseMarkParametersOnlyMode();
                HostPresenter.Content = _InnerPanel;
            }

            var context = InteractiveContext.Current;
            if (context != null)
            {
                context.PropertyChanged += _Context_PropertyChanged;
                _AttachWorkspace(context.WorkspaceController);
            }
            // Refreshes right away so the panel shows the selection that already existed before
            // loading.
            _RefreshFromSelection();
        }

        private void _OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloaded 时摘除 Dispatcher 队列里的 _Selection_OnSelectionChanged 投递
            // 防止面板已从视图树移除却仍被一次选择事件重新 attach 续命
            _PendingSelectionRefresh?.Abort();
            _PendingSelectionRefresh = null;
            var context = InteractiveContext.Current;
            if (context != null)
            {
                context.PropertyChanged -= _Context_PropertyChanged;
            }
            _AttachWorkspace(null);
        }

        private void _Context_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InteractiveContext.WorkspaceController))
            {
                // If the sender is not an InteractiveContext, this attaches null and so stops
                // listening to any workspace.
                _AttachWorkspace((sender as InteractiveContext)?.WorkspaceController);
                _RefreshFromSelection();
            }
        }

        private void _AttachWorkspace(WorkspaceController wc)
        {
            // The same controller means the handler is already attached; returning here keeps it
            // from being subscribed twice.
            if (_WorkspaceController == wc) return;
            if (_WorkspaceController != null)
            {
                _WorkspaceController.Selection.SelectionChanged -= _Selection_OnSelectionChanged;
            }
            _WorkspaceController = wc;
            if (_WorkspaceController != null)
            {
                _WorkspaceController.Selection.SelectionChanged += _Selection_OnSelectionChanged;
            }
        }

        private void _Selection_OnSelectionChanged(SelectionManager selectionManager)
        {
            // Aborting the earlier operation before queuing a new one collapses a burst of
            // selection events into one refresh on the UI thread.
            _PendingSelectionRefresh?.Abort();
            _PendingSelectionRefresh = this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    _PendingSelectionRefresh = null;
                    _RefreshFromSelection();
                }));
        }

        private void _RefreshFromSelection()
        {
            if (_InnerPanel == null) return;

            _CurrentTargets.Clear();

            var list = _WorkspaceController?.Selection?.SelectedEntities;
            if (list != null)
            {
                foreach (var ent in list)
                {
                    var body = ent as Body;
                    if (body?.Shape is IEngravable e) _CurrentTargets.Add(e);
                }
            }

            if (_CurrentTargets.Count == 0)
            {
                _InnerPanel.SetStandaloneTargets(null, null);
                return;
            }

            var first = _CurrentTargets[0];
            // The first engravable shape is the primary target and the rest go in a list, which is
            // null rather than empty when there is a single target. For example, bodies A
            // (engravable), B (not engravable) and C (engravable) give first A and others [C].
            var others = _CurrentTargets.Count > 1 ? _CurrentTargets.Skip(1).ToList() : null;
            _InnerPanel.SetStandaloneTargets(first, others);
        }
    }
}
