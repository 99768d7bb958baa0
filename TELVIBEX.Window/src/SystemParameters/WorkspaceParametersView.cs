/*
 * The workspace page of the system parameters UI. It loads the workspace's limit rectangle and
 * display flags into inputs and writes pending values into the shared session's Edit object.
 * Writes happen when Enter is pressed, when a size or origin box loses focus, or when the host
 * calls CapturePendingEdits. The host window owns confirmation. A checkbox edit is stored only
 * when it differs from the value loaded at construction; otherwise it is set to null. With no
 * workspace, every input is disabled and capturing writes nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Window.SystemParameters
{
    using static TELVIBEX.Core.CoreContext;

    /// <summary>
    /// 工作区参数视图
    /// </summary>
    public partial class WorkspaceParametersView : UserControl
    {
        /// <summary>
        /// Shared with the host window, whose Edit object receives the pending values.
        /// </summary>
        private readonly WorkspaceOptionsSession _session;
        private readonly OptionsNumberInput      _OriginX, _OriginY, _Width, _Height;
        /// <summary>
        /// Snapshots taken once in the constructor. CapturePendingEdits compares the checkboxes
        /// against them, so toggling a box back clears its edit.
        /// </summary>
        private readonly bool                    _initialShowWorkspace;
        private readonly bool                    _initialShowCenterCross;
        private readonly bool                    _initialShowCenterMark;
        private readonly bool                    _initialCircularWorkspace;

        /// <summary>
        /// 参数系统界面的工作区页,确认按钮由系统参数控制窗口承载
        /// </summary>
        public WorkspaceParametersView() : this(new WorkspaceOptionsSession(InteractiveContext.Current?.WorkspaceController))
        {
        }

        /// <summary>
        /// InitializeComponent must run before any named control is touched. The parameterless
        /// constructor builds the session from the current interactive context's workspace
        /// controller, which may be null.
        /// </summary>
        internal WorkspaceParametersView(WorkspaceOptionsSession session)
        {
            _session = session;
            InitializeComponent();

            // With no current core context, both preference panels receive a null parameter set.
            ViewportPreferences.ParameterSet = Current?.Parameters.Get<ViewportParameterSet>();
            VisualPreferences.ParameterSet = Current?.Parameters.Get<VisualParameterSet>();

            Workspace workspace = session.Workspace;

            OriginXTextBox.IsEnabled = workspace != null;
            // A missing workspace disables the box and seeds the input with 0.
            _OriginX = new OptionsNumberInput(OriginXTextBox, workspace?.LimitRectOriginX ?? 0, "R");

            OriginYTextBox.IsEnabled = workspace != null;
            _OriginY = new OptionsNumberInput(OriginYTextBox, workspace?.LimitRectOriginY ?? 0, "R");

            WidthTextBox.IsEnabled = workspace != null;
            // Width and height accept only positive values. The origin inputs get no such check.
            _Width = new OptionsNumberInput(WidthTextBox, workspace?.LimitRectWidth ?? 0, "R", v => v > 0);

            HeightTextBox.IsEnabled = workspace != null;
            _Height = new OptionsNumberInput(HeightTextBox, workspace?.LimitRectHeight ?? 0, "R", v => v > 0);

            ShowWorkspaceCheckBox.IsEnabled = workspace != null;
            ShowWorkspaceCheckBox.IsChecked = _initialShowWorkspace = workspace?.ShowWorkspace ?? false;

            ShowCenterCrossCheckBox.IsEnabled = workspace != null;
            ShowCenterCrossCheckBox.IsChecked = _initialShowCenterCross = workspace?.ShowCenterCross ?? false;

            ShowCenterMarkCheckBox.IsEnabled = workspace != null;
            ShowCenterMarkCheckBox.IsChecked = _initialShowCenterMark = workspace?.ShowCenterMark ?? false;

            CircularWorkspaceCheckBox.IsEnabled = workspace != null;
            // This is true only when a grid context exists and its type is Circle. A null context
            // counts as rectangular.
            CircularWorkspaceCheckBox.IsChecked = _initialCircularWorkspace = session.GridContext?.GridType == Workspace.GridTypes.Circle;
        }

        /// <summary>
        /// Returns false once the session is closed, and true without writing when there is no
        /// workspace. Otherwise every numeric input is captured and written even if an earlier one
        /// fails. The result is true only if all four captures succeed.
        /// </summary>
        internal bool CapturePendingEdits()
        {
            bool valid = true;

            if (_session.Closed)
            {
                return false;
            }

            if (_session.Workspace == null)
            {
                return true;
            }

            valid &= _OriginX.Capture(out double? originX);
            // Each page field receives whatever the capture produced, which may be null.
            _session.Edit.Page.OriginX = originX;

            valid &= _OriginY.Capture(out double? originY);
            _session.Edit.Page.OriginY = originY;

            valid &= _Width.Capture(out double? width);
            _session.Edit.Page.Width = width;

            valid &= _Height.Capture(out double? height);
            _session.Edit.Page.Height = height;

            // Tri-state result: null means unchanged. For example, with an initial value of false,
            // checking the box stores true, and unchecking it again stores null.
            _session.Edit.ShowWorkspace = (ShowWorkspaceCheckBox.IsChecked == true) != _initialShowWorkspace
                ? ShowWorkspaceCheckBox.IsChecked == true
                : null;
            _session.Edit.ShowCenterCross = (ShowCenterCrossCheckBox.IsChecked == true) != _initialShowCenterCross
                ? ShowCenterCrossCheckBox.IsChecked == true
                : null;
            _session.Edit.ShowCenterMark = (ShowCenterMarkCheckBox.IsChecked == true) != _initialShowCenterMark
                ? ShowCenterMarkCheckBox.IsChecked == true
                : null;
            // When the circular flag has changed, checked maps to Circle and unchecked to Rect.
            _session.Edit.GridType = (CircularWorkspaceCheckBox.IsChecked == true) != _initialCircularWorkspace
                ? CircularWorkspaceCheckBox.IsChecked == true ? Workspace.GridTypes.Circle : Workspace.GridTypes.Rect
                : null;

            return valid;
        }


        /// <summary>
        /// Enter captures all fields in place; marking the key handled stops any further handling
        /// of it.
        /// </summary>
        private void EditableTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CapturePendingEdits();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Losing focus captures every field, not only this one.
        /// </summary>
        private void OriginXTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            CapturePendingEdits();
        }

        private void OriginYTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            CapturePendingEdits();
        }

        private void WidthTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            CapturePendingEdits();
        }

        private void HeightTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            CapturePendingEdits();
        }


        private void ShowWorkspaceCheckBox_OnToggled(object sender, RoutedEventArgs e)
        {
        }

        private void ShowCenterCrossCheckBox_OnToggled(object sender, RoutedEventArgs e)
        {
        }

        private void ShowCenterMarkCheckBox_OnToggled(object sender, RoutedEventArgs e)
        {
        }

        private void CircularWorkspaceCheckBox_OnToggled(object sender, RoutedEventArgs e)
        {
        }
    }
}
