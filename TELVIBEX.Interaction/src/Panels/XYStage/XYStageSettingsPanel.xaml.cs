/*
 * Code-behind for the XY stage settings view, whose data context is expected to be an
 * XYStageConfig. On load, the compensation-mode combo and the file panels are set from the config.
 * After that, each combo change writes the mode back as the enum value with the same index and
 * updates which file panel is shown. The browse buttons store the chosen file paths on the config.
 * Every handler does nothing to the config when the data context is not an XYStageConfig.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TELVIBEX.Core.XYStage;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.XYStage
{
    /// <summary>
    /// XY工作台设置面板
    /// </summary>
    public partial class XYStageSettingsPanel : UserControl
    {
        public XYStageSettingsPanel()
        {
            InitializeComponent();
            // Syncing waits for Loaded because the data context may be assigned after
            // construction.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 确保补偿模式与配置同步
            if (DataContext is XYStageConfig config)
            {
                // Combo item order must match the CompensationMode enum values, because index and
                // enum are cast directly. Setting the index here also raises SelectionChanged,
                // which writes the same mode back.
                CompModeCombo.SelectedIndex = (int)config.CompensationMode;
                _UpdateFilePanelVisibility((int)config.CompensationMode);
            }
        }

        private void CompMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1, when nothing is selected, is skipped so that no invalid mode is
            // written.
            if (DataContext is XYStageConfig config && CompModeCombo.SelectedIndex >= 0)
            {
                config.CompensationMode = (CompensationMode)CompModeCombo.SelectedIndex;
                _UpdateFilePanelVisibility(CompModeCombo.SelectedIndex);
            }
        }

        private void _UpdateFilePanelVisibility(int modeIndex)
        {
            // Index 1 shows the text-file panel and index 2 shows the RTL panel. Any other index,
            // such as 0, hides both.
            TxtFilePanel.Visibility = modeIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            RtlFilePanel.Visibility = modeIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BrowseCompensation_Click(object sender, RoutedEventArgs e)
        {
            // The filter pairs a description with a pattern, separated by '|', and offers text
            // files plus all files.
            var dlg = new OpenFileDialog
            {
                Title = Strings.WTitle_SelectCompFile,
                Filter = Tr.T("XYStage_TxtFileFilter") + "|*.txt|" + Tr.T("XYStage_AllFiles") + "|*.*",
                DefaultExt = "txt"
            };

            // ShowDialog returns a nullable bool. Only true counts, so cancelling leaves the
            // stored path unchanged.
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                if (DataContext is XYStageConfig config)
                {
                    config.CompensationFilePath = dlg.FileName;
                }
            }
        }

        private void BrowseRtlX_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Strings.WTitle_SelectXAxisCompRtl,
                Filter = Tr.T("XYStage_RtlFileFilter") + "|*.rtl|" + Tr.T("XYStage_AllFiles") + "|*.*",
                DefaultExt = "rtl"
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                if (DataContext is XYStageConfig config)
                {
                    // The X and Y axes each have their own RTL path. This handler fills the X one
                    // and BrowseRtlY fills the Y one.
                    config.CompensationRtlFilePathX = dlg.FileName;
                }
            }
        }

        private void BrowseRtlY_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Strings.WTitle_SelectYAxisCompRtl,
                Filter = Tr.T("XYStage_RtlFileFilter") + "|*.rtl|" + Tr.T("XYStage_AllFiles") + "|*.*",
                DefaultExt = "rtl"
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                if (DataContext is XYStageConfig config)
                {
                    config.CompensationRtlFilePathY = dlg.FileName;
                }
            }
        }

        private void ReloadCompensation_Click(object sender, RoutedEventArgs e)
        {
            // 手动重新加载补偿文件
            if (DataContext is XYStageConfig config)
            {
                // 触发属性变更以重新加载
                config.CompensationFilePath = config.CompensationFilePath;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // If the panel is not hosted in a window, nothing happens.
            Window.GetWindow(this)?.Close();
        }
    }
}
