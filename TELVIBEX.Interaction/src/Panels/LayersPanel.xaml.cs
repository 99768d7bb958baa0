using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// The layer editor pane: the current document's layers in order, with their visibility, lock
    /// and output switches. Selecting a layer makes it the active one; new, delete, rename and
    /// reorder each make one undo step. It follows the current document through the context's
    /// change notification.
    /// </summary>
    public partial class LayersPanel : UserControl
    {
        private InteractiveContext _Context;
        private bool _Refreshing;

        public LayersPanel()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                if (_Context != null || InteractiveContext.Current == null)
                    return;
                _Context = InteractiveContext.Current;
                _Context.PropertyChanged += _Context_PropertyChanged;
                _Refresh();
            };
            Unloaded += (_, _) =>
            {
                if (_Context != null)
                    _Context.PropertyChanged -= _Context_PropertyChanged;
                _Context = null;
            };
        }

        private Model Document => _Context?.Document;

        private LayerCollection Layers => Document?.Layers;

        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The context raises Layers only together with Document.
            if (e.PropertyName == nameof(InteractiveContext.Document))
                _Refresh();
        }

        private void _Refresh()
        {
            _Refreshing = true;
            try
            {
                LayerList.ItemsSource = Layers;
                LayerList.SelectedItem = Layers?.ActiveLayer;
                LayerName.Text = Layers?.ActiveLayer?.Name ?? string.Empty;
            }
            finally
            {
                _Refreshing = false;
            }
        }

        private Layer SelectedLayer => LayerList.SelectedItem as Layer;

        private void _Commit()
        {
            var document = Document;
            if (document == null)
                return;
            document.UndoHandler.Commit();
            document.MarkAsUnsaved();
            _Context.WorkspaceController?.Invalidate();
        }

        private void LayerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_Refreshing || SelectedLayer is not { } layer || Layers?.Contains(layer) != true)
                return;
            Layers.ActiveLayer = layer;
            LayerName.Text = layer.Name;
        }

        private void LayerSwitch_Click(object sender, RoutedEventArgs e) => _Commit();

        private void New_Click(object sender, RoutedEventArgs e)
        {
            var layers = Layers;
            if (layers == null)
                return;
            // New layers take the next free number, as the document's first layer is "0".
            int number = layers.Count;
            while (layers.Any(l => l.Name == number.ToString()))
                number++;
            var layer = new Layer { Name = number.ToString() };
            layers.Add(layer);
            layers.ActiveLayer = layer;
            _Commit();
            _Refresh();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var layers = Layers;
            var layer = SelectedLayer;
            // The last layer stays; a layer that still holds objects goes with them once the user
            // agrees (the objects as assets, the group members they hold as entities).
            if (layers == null || layer == null || layers.Count < 2)
                return;
            var held = Document.OfType<Body>().Where(body => ReferenceEquals(body.Layer, layer)).ToArray();
            if (held.Length > 0 && TaskDialog.ShowMessage(Application.Current?.MainWindow, Strings.Dlg_DeleteLayerQ,
                    string.Format(Strings.Dlg_DeleteLayerBody, held.Length, held.Sum(body => body.Children.Count())),
                    Strings.Dlg_DeleteLayerTitle, TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    TaskDialogIcon.Warning) != TaskDialogResults.Yes)
                return;
            _Context.WorkspaceController?.Selection.DeselectEntities(held);
            layers.RemoveWithEntities(layer);
            _Commit();
            _Refresh();
        }

        private void Up_Click(object sender, RoutedEventArgs e) => _Move(-1);

        private void Down_Click(object sender, RoutedEventArgs e) => _Move(2);

        /// <summary>Moves the selected layer to an insertion gap counted from its own index.</summary>
        private void _Move(int gapOffset)
        {
            var layers = Layers;
            var layer = SelectedLayer;
            if (layers == null || layer == null)
                return;
            // Move clamps the gap to the list and refuses a move that leaves the layer in place.
            if (!layers.Move(layer, layers.IndexOf(layer) + gapOffset))
                return;
            _Commit();
            _Refresh();
        }

        private void LayerName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || Layers?.ActiveLayer is not { } layer)
                return;
            e.Handled = true;
            var name = LayerName.Text?.Trim();
            if (string.IsNullOrEmpty(name) || name == layer.Name)
                return;
            layer.Name = name;
            _Commit();
        }
    }
}
