/*
 * A panel that displays a LayerIoEditor and forwards its Apply and Cancel buttons to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// Code-behind for the layer input/output settings panel.
    /// </summary>
    public partial class LayerIoPanel : UserControl
    {
        public LayerIoEditor Editor => (LayerIoEditor)DataContext;

        public LayerIoPanel(LayerIoEditor editor)
        {
            // Set before InitializeComponent, so bindings resolve against the editor.
            DataContext = editor;
            InitializeComponent();
        }

        /// <summary>
        /// A failure shows through the editor's Error, not through the returned value.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e) => Editor.TryApply();
        private void Cancel_Click(object sender, RoutedEventArgs e) => Editor.Cancel();
    }
}
