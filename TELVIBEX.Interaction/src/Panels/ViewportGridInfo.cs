using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// The grid step of the shown workspace, in the overlay of the view; empty while the grid is
    /// off. The view binds Controller to the viewport controller its panel shows.
    /// </summary>
    public class ViewportGridInfo : TextBlock
    {
        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(
            nameof(Controller), typeof(ViewportController), typeof(ViewportGridInfo),
            new FrameworkPropertyMetadata(null, (d, e) => ((ViewportGridInfo)d)._ControllerChanged(
                e.OldValue as ViewportController, e.NewValue as ViewportController)));

        public ViewportController Controller
        {
            get => (ViewportController)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        private void _ControllerChanged(ViewportController oldController, ViewportController newController)
        {
            // The workspace holds the handler strongly, so the old one is let go of first.
            if (oldController?.WorkspaceController.Workspace is { } oldWorkspace)
                oldWorkspace.GridChanged -= _Refresh;
            var workspace = newController?.WorkspaceController.Workspace;
            if (workspace != null)
                workspace.GridChanged += _Refresh;
            _Refresh(workspace);
        }

        private void _Refresh(Workspace workspace)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => _Refresh(Controller?.WorkspaceController.Workspace));
                return;
            }
            // A 1 × 0.5 mm grid reads "1 × 0.5 mm".
            Text = workspace is { GridEnabled: true }
                ? string.Format(CultureInfo.CurrentCulture, "{0:0.###} × {1:0.###} mm", workspace.GridStepX, workspace.GridStepY)
                : string.Empty;
        }
    }
}
