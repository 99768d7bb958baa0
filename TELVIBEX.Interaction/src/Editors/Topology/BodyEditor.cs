using System.ComponentModel;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using Entity = TELVIBEX.Core.Topology.Entity;

namespace TELVIBEX.Interaction.Editors.Topology
{
    /// <summary>
    /// The editor of a body: the body's own page, and the editors of its shape and its components,
    /// which run inside it (their pages, their handles). When the body's shape is replaced, the
    /// shape's pages are built again. Gizmos of the body (the stretch box) run as its actions
    /// beside those of the shape editor.
    /// </summary>
    public sealed class BodyEditor : Editor<Body>
    {
        /// <summary>
        /// The page group of the body's shape: the editor of the shape that is shown.
        /// </summary>
        sealed class ShapePanel
        {
            public Editor SelectedEditor { get; set; }

            public List<Editor> ComponentEditors { get; } = new();

            public IEnumerable<Editor> All => SelectedEditor == null ? ComponentEditors : ComponentEditors.Prepend(SelectedEditor);
        }

        readonly ShapePanel _ShapePanel = new();

        /// <summary>
        /// The editor of the body's shape, or null when the shape has none.
        /// </summary>
        public Editor SelectedShapeEditor => _ShapePanel.SelectedEditor;

        protected override void OnStart()
        {
            CreatePanel<BodyPropertyPanel>(Entity, PropertyPanelSortingKey.Body);
            Entity.PropertyChanged += _Entity_PropertyChanged;
            _StartShapeEditors();
        }

        protected override void OnStop()
        {
            Entity.PropertyChanged -= _Entity_PropertyChanged;
            _StopShapeEditors();
        }

        protected override void OnToolsStart()
        {
            foreach (var editor in _ShapePanel.All)
                editor.StartTools();
        }

        protected override void OnToolsStop()
        {
            foreach (var editor in _ShapePanel.All)
                editor.StopTools();
        }

        /// <summary>
        /// The body's own actions first, then the running shape and component editors.
        /// </summary>
        protected override IEnumerable<WorkspaceControl> GetChildren()
        {
            return base.GetChildren().Concat(_ShapePanel.All.Where(editor => editor.Active));
        }

        /// <summary>
        /// Starts a gizmo of the body beside the actions already running.
        /// </summary>
        public bool StartGizmoAction(LiveAction action)
        {
            return StartAction(action, exclusive: false);
        }

        public void StopGizmoAction(LiveAction action)
        {
            StopAction(action);
        }

        /// <summary>
        /// Builds the shape and component pages of the body again after its topology changed.
        /// </summary>
        public void RebuildTopologyPages(Body body)
        {
            if (!Active || !ReferenceEquals(body, Entity))
                return;
            _StopShapeEditors();
            _StartShapeEditors();
        }

        void _StartShapeEditors()
        {
            _ShapePanel.SelectedEditor = _StartChildEditor(Entity.Shape);
            foreach (var component in (IEnumerable<Entity>)Entity.Components ?? Array.Empty<Entity>())
            {
                var editor = _StartChildEditor(component);
                if (editor != null)
                    _ShapePanel.ComponentEditors.Add(editor);
            }
        }

        Editor _StartChildEditor(Entity entity)
        {
            var editor = Editor.CreateEditor(entity);
            if (editor == null)
                return null;
            editor.WorkspaceController = WorkspaceController;
            editor.Start();
            // The child's handles follow the body editor's, whatever the current tool allows.
            if (ToolsActive)
                editor.StartTools();
            else
                editor.StopTools();
            return editor;
        }

        void _StopShapeEditors()
        {
            foreach (var editor in _ShapePanel.All.ToArray())
                editor.Stop();
            _ShapePanel.SelectedEditor = null;
            _ShapePanel.ComponentEditors.Clear();
        }

        void _Entity_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(Body.Shape) or nameof(Body.Components))
                RebuildTopologyPages(Entity);
        }

        [AutoRegister]
        internal static void Register() => RegisterEditor<BodyEditor>();
    }
}
