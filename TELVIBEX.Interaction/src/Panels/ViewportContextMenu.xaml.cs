/*
 * Builds the viewport context menu's dynamic items again each time it opens. PrepareForOpen clears
 * the list and then adds, in order: move, rotate and delete for a clicked body; repeat entries for
 * recent commands when no tool is active; items from the workspace controller; then items from the
 * current tool, or else the current editor. Delete-by-picking comes last, only when no body was
 * clicked.
 */
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// 工作空间上下文ctxmenu
    /// </summary>
    public partial class ViewportContextMenu : ToolbarContextMenu
    {
        /// <summary>
        /// 动态上下文ctxmenu指令s
        /// </summary>
        public ContextMenuItems DynamicContextMenuItems { get; } = new();

        /// <summary>
        /// 构造函数
        /// </summary>
        public ViewportContextMenu()
        {
            // The menu is its own DataContext, so its XAML binds against this instance and can
            // reach DynamicContextMenuItems.
            DataContext = this;

            InitializeComponent();
        }

        /// <summary>
        /// 预备为打开
        /// </summary>
        /// <param name="workspaceController"></param>
        /// <param name="model"></param>
        internal void PrepareForOpen( WorkspaceController workspaceController, Body? model )
        {
            // Adds a separator only if the provider actually added items, e.g. a count going from
            // 3 to 5; a null provider is skipped.
            void __AddCommands( IContextMenuItemProvider? provider )
            {
                if ( provider == null )
                    return;

                int __count = DynamicContextMenuItems.Count;

                provider.EnrichContextMenu( DynamicContextMenuItems );

                if ( DynamicContextMenuItems.Count > __count )
                    DynamicContextMenuItems.AddSeparator();
            }

            // Clearing first stops items from piling up across openings.
            DynamicContextMenuItems.Clear();

            if ( model is not null )
            {
                // Move and rotate are offered only when the clicked body is, by reference, the
                // single selected entity.
                if ( workspaceController.Selection.SelectedEntities.Count == 1
                        && ReferenceEquals( workspaceController.Selection.SelectedEntities[ 0 ], model ) )
                {
                    DynamicContextMenuItems.AddCommand( ModelCommands.MoveModel );
                    DynamicContextMenuItems.AddCommand( ModelCommands.RotateModel );
                }

                DynamicContextMenuItems.AddCommand( ModelCommands.DeleteModel, model );
                DynamicContextMenuItems.AddSeparator();
            }

            if ( workspaceController?.CurrentTool == null )
                _AddRepeatCommands();

            // 优先级：工作空间 -> 当前工具 -> 设计器

            __AddCommands( workspaceController );

            // Only one of tool or editor contributes, and an active tool takes precedence.
            if ( workspaceController!.CurrentTool != null )
                __AddCommands( workspaceController.CurrentTool );
            else if ( workspaceController.CurrentEditor != null )
                __AddCommands( workspaceController.CurrentEditor );

            // 增加“按选择删除”全局指令

            if ( model is null )
            {
                DynamicContextMenuItems.AddCommand( WorkspaceCommands.DeleteByPicking );
                DynamicContextMenuItems.AddSeparator();
            }
        }

        private void _AddRepeatCommands()
        {
            // At most the two most recent history entries are offered, followed by one separator;
            // an empty history adds nothing.
            var recentCommands = CommandHistory.GetRecent( 2 );

            if ( recentCommands.Count == 0 )
                return;

            for ( int index = 0; index < recentCommands.Count; index++ )
            {
                var command = recentCommands[ index ];

                // Labels are numbered from 1, so the entry at index 0 is shown as repeat number 1.
                DynamicContextMenuItems.AddCommand( command.Command, command.Parameter, string.Format( Tr.T( "VpCtx_RepeatCommand" ), index + 1, command.Label ) );
            }

            DynamicContextMenuItems.AddSeparator();
        }
    }
}
