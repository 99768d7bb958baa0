/*
 * Opens a menu of rotary tools. Each button opens its own tool dialog modally with this window as
 * owner. Exit closes the menu without setting DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Resources.Localization;

using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    /// <summary>
    /// RotaryFunctionLibraryDialog.xaml 的交互逻辑
    /// </summary>
    public partial class RotaryFunctionLibraryDialog : Dialog
    {
        public RotaryFunctionLibraryDialog() : base(null)
        {
            InitializeComponent();
        }

        private void Scale_Click(object sender, RoutedEventArgs e)
        {
            // A new tool dialog is created on every click. ShowDialog blocks until it closes, and
            // its result is not read.
            var dlg = new RotaryScaleDialog { Owner = this };
            dlg.ShowDialog();
        }

        private void Text_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RotaryRingTextDialog { Owner = this };
            dlg.ShowDialog();
        }

        private void Split_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RotarySplitDialog { Owner = this };
            dlg.ShowDialog();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
