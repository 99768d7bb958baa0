using System.Collections.ObjectModel;
using System.Windows.Input;
using TELVIBEX.Common;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// The model of a viewport panel: the workspace controller it shows and the controller of its
    /// view, and the HUD of that workspace (elements, the cursor and the operation hint that the
    /// running tool or editor asks for). Connect hands the HUD to a workspace controller.
    /// </summary>
    public class ViewportPanelModel : BaseObject, IHudManager
    {
        private WorkspaceController _WorkspaceController;
        private ViewportController _ViewportController;
        private readonly List<(object Owner, Cursor Cursor)> _Cursors = new();
        private readonly List<(object Owner, string Message)> _HintMessages = new();
        private bool _ShowOperationHints = true;
        private double _OperationHintFontSize = 14.0;

        public WorkspaceController WorkspaceController => _WorkspaceController;

        public ViewportController ViewportController => _ViewportController;

        /// <summary>
        /// The HUD elements shown over the view.
        /// </summary>
        public ObservableCollection<HudElement> HudElements { get; } = new();

        /// <summary>
        /// The cursor the newest owner asked for, or null for the default.
        /// </summary>
        public Cursor Cursor => _Cursors.Count > 0 ? _Cursors[^1].Cursor : null;

        /// <summary>
        /// The hint the newest owner asked for, or null.
        /// </summary>
        public string HintMessage => _HintMessages.Count > 0 ? _HintMessages[^1].Message : null;

        /// <summary>
        /// Whether the operation hints of tools and editors are shown.
        /// </summary>
        public bool ShowOperationHints
        {
            get => _ShowOperationHints;
            set
            {
                if (_ShowOperationHints == value)
                    return;
                _ShowOperationHints = value;
                RaisePropertyChanged();
            }
        }

        public double OperationHintFontSize
        {
            get => _OperationHintFontSize;
            set
            {
                if (_OperationHintFontSize == value)
                    return;
                _OperationHintFontSize = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Shows the workspace controller (its active viewport) in this panel, or none; the HUD of
        /// the controller becomes this model.
        /// </summary>
        public void Connect(WorkspaceController workspaceController)
        {
            if (_WorkspaceController != null && ReferenceEquals(_WorkspaceController.HudManager, this))
                _WorkspaceController.HudManager = null;
            _WorkspaceController = workspaceController;
            _ViewportController = null;
            if (workspaceController != null)
            {
                workspaceController.HudManager = this;
                _ViewportController = workspaceController.ActiveViewControlller
                    ?? (workspaceController.ActiveViewport != null ? workspaceController.GetViewportController(workspaceController.ActiveViewport) : null);
            }
            HudElements.Clear();
            _Cursors.Clear();
            _HintMessages.Clear();
            RaisePropertyChanged(nameof(WorkspaceController));
            RaisePropertyChanged(nameof(ViewportController));
            RaisePropertyChanged(nameof(Cursor));
            RaisePropertyChanged(nameof(HintMessage));
        }

        public void AddElement(HudElement element)
        {
            if (element != null && !HudElements.Contains(element))
                HudElements.Add(element);
        }

        public void RemoveElement(HudElement element)
        {
            if (element != null)
                HudElements.Remove(element);
        }

        public void RemoveElements(Func<HudElement, bool> predicate)
        {
            foreach (var element in HudElements.Where(predicate).ToArray())
                HudElements.Remove(element);
        }

        /// <summary>
        /// The owner's cursor; null withdraws it.
        /// </summary>
        public void SetCursor(object owner, Cursor cursor)
        {
            _Cursors.RemoveAll(entry => ReferenceEquals(entry.Owner, owner));
            if (cursor != null)
                _Cursors.Add((owner, cursor));
            RaisePropertyChanged(nameof(Cursor));
        }

        /// <summary>
        /// The owner's hint; null or empty withdraws it.
        /// </summary>
        public void SetHintMessage(object owner, string message)
        {
            _HintMessages.RemoveAll(entry => ReferenceEquals(entry.Owner, owner));
            if (!string.IsNullOrEmpty(message))
                _HintMessages.Add((owner, message));
            RaisePropertyChanged(nameof(HintMessage));
        }
    }
}
