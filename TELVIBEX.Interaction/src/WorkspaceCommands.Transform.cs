using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// The workspace commands that move or turn the selected objects with the transform tool.
    /// </summary>
    public static partial class WorkspaceCommands
    {
        /// <summary>
        /// Starts the transform tool on the selection; while it runs, switches between moving and
        /// turning.
        /// </summary>
        public static ActionCommand Transform { get; } = new(
            () =>
            {
                if (_Controller.CurrentTool is TransformTool tool)
                    tool.CurrentMode = tool.CurrentMode == TransformTool.Mode.Move ? TransformTool.Mode.Rotate : TransformTool.Mode.Move;
                else
                    CommandHelper.StartTool(new TransformTool(TransformTool.Mode.Move));
            },
            () => _CanTransform())
        {
            Header = () => Strings.Cmd_Ws_Move_Header,
            Title = () => Strings.Cmd_Ws_Move_Title,
            Description = () => Strings.Cmd_Ws_Move_Description,
            Icon = () => "Arrange-Transform"
        };

        public static ActionCommand TransformMove { get; } = new(
            () => _StartTransform(TransformTool.Mode.Move),
            () => _CanTransform())
        {
            Header = () => Strings.Cmd_Ws_Move_Header,
            Title = () => Strings.Cmd_Ws_Move_Title,
            Description = () => Strings.Cmd_Ws_Move_Description,
            Icon = () => "Arrange-ThreeDMoveMode"
        };

        public static ActionCommand TransformRotate { get; } = new(
            () => _StartTransform(TransformTool.Mode.Rotate),
            () => _CanTransform())
        {
            Header = () => Strings.Cmd_Ws_RotateModel_Header,
            Description = () => Strings.Cmd_Ws_RotateModel_Description,
            Icon = () => "Arrange-ThreeDRotateMode"
        };

        /// <summary>
        /// A running transform tool changes its mode; otherwise a new one starts in the mode.
        /// </summary>
        private static void _StartTransform(TransformTool.Mode mode)
        {
            if (_Controller.CurrentTool is TransformTool tool)
                tool.CurrentMode = mode;
            else
                CommandHelper.StartTool(new TransformTool(mode));
        }

        private static bool _CanTransform()
            => _Controller?.CurrentTool is TransformTool || CommandHelper.CanMoveTransform();
    }
}
