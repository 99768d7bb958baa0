/*
 * A small user-control panel whose close button stops running operations and closes through
 * ExtensionAxisDialogCloseHelper.
 */
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 项目标记小窗口。
    /// </summary>
    public partial class ProjectMarkPanel : UserControl
    {
        public ProjectMarkPanel()
        {
            InitializeComponent();
        }

        private void OnClose_Click(object sender, RoutedEventArgs e)
        {
            ExtensionAxisDialogCloseHelper.StopOperationsAndClose(this);
        }
    }
}
