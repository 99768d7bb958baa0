/*
 * Shows a list of text objects and edits the selected one in a hosted property panel. The
 * constructor copies the items and subscribes to each one's Text change notifications so list
 * labels stay current, then selects the first entry. Each selection change applies pending edits
 * in the current panel, cleans it up, and builds a fresh panel for the newly selected Text.
 * Closing does the same commit and cleanup and removes every subscription made in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Shapes;
using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public partial class RotTextAdvancedDialog : Window
    {
        private readonly List<TextObjectItem> _items;
        private TextContentPropertyPanel? _propertyPanel;

        public RotTextAdvancedDialog(IEnumerable<TextObjectItem> items)
        {
            // A null sequence becomes an empty list; copying fixes the set of items, so the
            // unsubscribe loop in OnClosed matches these subscriptions exactly.
            _items = items?.ToList() ?? Enumerable.Empty<TextObjectItem>().ToList();
            InitializeComponent();

            foreach (var item in _items)
            {
                // List labels come from the computed DisplayName, which gives no change
                // notification of its own, so edits to the Text must trigger a refresh here.
                item.Text.PropertyChanged += OnTextPropertyChanged;
            }

            TextObjectList.ItemsSource = _items;
            if (_items.Count > 0)
            {
                TextObjectList.SelectedIndex = 0;
            }
        }

        private void OnTextObjectSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Pending edits are applied before Cleanup so that changes made in the outgoing panel
            // reach its Text instead of being discarded with it.
            CommitCurrentPropertyPanel();
            _propertyPanel?.Cleanup();
            PropertyEditorHost.Content = null;

            if (TextObjectList.SelectedItem is not TextObjectItem item)
            {
                return;
            }

            // Barcode conversion is turned off in this dialog's editor.
            _propertyPanel = new TextContentPropertyPanel
            {
                AllowBarcodeConversion = false
            };
            _propertyPanel.Initialize(item.Text);
            PropertyEditorHost.Content = _propertyPanel;
        }

        private void CommitCurrentPropertyPanel()
        {
            _propertyPanel?.ApplyPendingChanges();
        }

        private void OnTextPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Refresh makes the list re-read DisplayName for all rows, picking up the edited text
            // preview.
            TextObjectList.Items.Refresh();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Same commit-then-cleanup order as on selection change, so the last edits made before
            // closing are kept.
            CommitCurrentPropertyPanel();
            _propertyPanel?.Cleanup();
            _propertyPanel = null;

            foreach (var item in _items)
            {
                // Removes the handlers added in the constructor so the Text objects no longer
                // reference this dialog.
                item.Text.PropertyChanged -= OnTextPropertyChanged;
            }

            base.OnClosed(e);
        }

        public sealed class TextObjectItem
        {
            public TextObjectItem(Text text, string sourceName)
            {
                Text = text ?? throw new System.ArgumentNullException(nameof(text));
                SourceName = sourceName ?? string.Empty;
            }

            public Text Text { get; }
            public string SourceName { get; }

            public string DisplayName
            {
                get
                {
                    // Each line break character becomes a space, so "A\r\nB" gives "A  B". Trim
                    // runs before the length check; 40 characters become the first 36 plus "...",
                    // 39 in all.
                    var preview = (Text.TextContent ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
                    if (preview.Length > 36)
                    {
                        preview = preview.Substring(0, 36) + "...";
                    }

                    // No source and a blank preview gives "Text". A source with a blank preview
                    // gives the source alone. Both present gives "Front: Hello".
                    return string.IsNullOrWhiteSpace(SourceName)
                        ? (string.IsNullOrWhiteSpace(preview) ? "Text" : preview)
                        : (string.IsNullOrWhiteSpace(preview) ? SourceName : $"{SourceName}: {preview}");
                }
            }
        }
    }
}
