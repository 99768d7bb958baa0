using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// The document explorer pane: the tree of the current document's layers and bodies that
    /// <see cref="DocumentExplorerPanelModel"/> keeps. The model follows the current document
    /// itself; a click on a node hands the selection to it (a layer node makes the layer active,
    /// selects its objects and shows its I/O page).
    /// </summary>
    public partial class DocumentExplorerPanel : UserControl
    {
        public DocumentExplorerPanel()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                // Made on the first load: the model reads the current context when it is built.
                if (DataContext is not DocumentExplorerPanelModel && InteractiveContext.Current != null)
                    DataContext = new DocumentExplorerPanelModel();
            };
        }

        private DocumentExplorerPanelModel Model => DataContext as DocumentExplorerPanelModel;

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (Model == null || e.NewValue == null)
                return;
            Model.ChangeBrowserSelection(new[] { e.NewValue },
                e.OldValue != null ? new[] { e.OldValue } : Array.Empty<object>());
        }

        private void Tree_KeyDown(object sender, KeyEventArgs e)
        {
            if (Model == null)
                return;
            if (e.Key == Key.F2)
            {
                Model.StartEditingName();
                e.Handled = true;
                return;
            }
            e.Handled = Model.KeyDown(e);
        }

        private void NameEditor_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (NameEditor.IsVisible && Model?.EditingEntity != null)
            {
                NameEditor.Text = Model.EditingEntity.Name;
                NameEditor.SelectAll();
                NameEditor.Focus();
            }
        }

        private void NameEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Model?.FinishEditingName(NameEditor.Text);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Model?.CancelEditingName();
                e.Handled = true;
            }
        }

        private void NameEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (Model?.IsNameEditing == true)
                Model.FinishEditingName(NameEditor.Text);
        }
    }
}
