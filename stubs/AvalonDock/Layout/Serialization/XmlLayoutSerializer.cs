// Replacement for AvalonDock (not served by any registry): saves a docking manager's layout as XML and reads
// it back. The XML has a LayoutRoot element holding RootPanel, FloatingWindows and Hidden; each element is
// named after its model type, with the sizes, orientation, ContentId, Title and selection as attributes.
// Reading keeps the contents: an anchorable takes the content that had its ContentId in the layout being
// replaced (the callback may supply or refuse one), and the open documents go to the first document pane.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization
{
    public sealed class LayoutSerializationCallbackEventArgs : CancelEventArgs
    {
        public LayoutSerializationCallbackEventArgs(LayoutContent model, object previousContent)
        {
            Model = model;
            Content = previousContent;
        }

        public LayoutContent Model { get; }
        public object Content { get; set; }
    }

    public sealed class XmlLayoutSerializer
    {
        private static readonly GridLengthConverter Lengths = new GridLengthConverter();

        public XmlLayoutSerializer(DockingManager manager) { Manager = manager; }

        public DockingManager Manager { get; }

        public event EventHandler<LayoutSerializationCallbackEventArgs> LayoutSerializationCallback;

        public void Serialize(TextWriter writer) => ToXml(Manager.Layout).Save(writer);

        public void Serialize(string path)
        {
            using var writer = new StreamWriter(path);
            Serialize(writer);
        }

        public void Deserialize(TextReader reader) => Deserialize(XDocument.Load(reader));

        public void Deserialize(string path)
        {
            using var reader = new StreamReader(path);
            Deserialize(reader);
        }

        public static XDocument ToXml(LayoutRoot root)
        {
            var element = new XElement("LayoutRoot");
            // Only RootPanel, the floating windows and the hidden anchorables are written.
            // AvalonDock also saves the LeftSide, RightSide, TopSide and BottomSide auto-hide
            // groups, and this code does not write them.
            if (root.RootPanel != null) element.Add(Write(root.RootPanel, "RootPanel"));
            element.Add(new XElement("FloatingWindows", root.FloatingWindows.Select(w => Write(w, null))));
            element.Add(new XElement("Hidden", root.Hidden.Select(h => Write(h, null))));
            return new XDocument(element);
        }

        public void Deserialize(XDocument xml)
        {
            var old = Manager.Layout;
            var previous = new Dictionary<string, object>();
            foreach (var content in old.Descendents().OfType<LayoutAnchorable>())
                if (!string.IsNullOrEmpty(content.ContentId)) previous[content.ContentId] = content.Content;
            // Documents are not read from the XML. The LayoutDocument objects of the layout being
            // replaced are moved into the first document pane, so they come back together there,
            // wherever they stood before. AvalonDock writes documents into the XML and restores
            // each one in its saved pane.
            var documents = old.Descendents().OfType<LayoutDocument>().ToList();

            var rootElement = xml.Root ?? throw new InvalidDataException("Missing docking layout root.");
            var root = new LayoutRoot();
            var panelElement = rootElement.Element("RootPanel");
            root.RootPanel = panelElement != null ? (LayoutPanel)Read(panelElement, previous) : new LayoutPanel(new LayoutDocumentPane());
            foreach (var window in rootElement.Element("FloatingWindows")?.Elements() ?? Enumerable.Empty<XElement>())
                if (Read(window, previous) is LayoutFloatingWindow floating) root.FloatingWindows.Add(floating);
            foreach (var hidden in rootElement.Element("Hidden")?.Elements() ?? Enumerable.Empty<XElement>())
                if (Read(hidden, previous) is LayoutAnchorable anchorable) root.Hidden.Add(anchorable);

            // Contents the callback refused leave the layout.
            foreach (var content in root.Descendents().OfType<LayoutContent>().ToList())
            {
                // The callback runs for every anchorable in the new layout, even one that already
                // got its old content by ContentId. A refused one is removed from its parent.
                // AvalonDock raises the callback only for contents that are still without content
                // after loading.
                var args = new LayoutSerializationCallbackEventArgs(content, content.Content);
                LayoutSerializationCallback?.Invoke(this, args);
                if (args.Cancel) content.Parent?.RemoveChild(content);
                else content.Content = args.Content;
            }
            var documentPane = root.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
            if (documentPane == null)
                root.RootPanel.Children.Add(documentPane = new LayoutDocumentPane());
            foreach (var document in documents) documentPane.Children.Add(document);
            Manager.Layout = root;
        }

        private static XElement Write(ILayoutElement model, string name)
        {
            var element = new XElement(name ?? model.GetType().Name);
            switch (model)
            {
                case LayoutContent content:
                    element.SetAttributeValue("ContentId", content.ContentId);
                    element.SetAttributeValue("Title", content.Title);
                    if (content.IsSelected) element.SetAttributeValue("IsSelected", true);
                    break;
                case LayoutAnchorableFloatingWindow window:
                    if (window.RootPanel != null) element.Add(Write(window.RootPanel, "RootPanel"));
                    return element;
                // A document floating window is written with no children, and Read gives null for
                // its element, so it is dropped on loading. AvalonDock saves and restores such
                // windows along with their documents.
                case LayoutDocumentFloatingWindow:
                    return element;
            }
            if (model.GetType().GetProperty("Orientation")?.GetValue(model) is Orientation orientation)
                element.SetAttributeValue("Orientation", orientation);
            foreach (var size in new[] { "DockWidth", "DockHeight" })
                if (model.GetType().GetProperty(size)?.GetValue(model) is GridLength length)
                    element.SetAttributeValue(size, Lengths.ConvertToInvariantString(length));
            foreach (var size in new[] { "DockMinWidth", "DockMinHeight" })
                if (model.GetType().GetProperty(size)?.GetValue(model) is double value)
                    element.SetAttributeValue(size, value.ToString(CultureInfo.InvariantCulture));
            if (model is ILayoutContainer container and not LayoutContent)
                foreach (var child in container.Children)
                    if (child is not LayoutDocument) element.Add(Write(child, null));
            return element;
        }

        private static ILayoutElement Read(XElement element, Dictionary<string, object> previous)
        {
            ILayoutElement model = element.Name.LocalName switch
            {
                "RootPanel" or "LayoutPanel" => new LayoutPanel(),
                "LayoutAnchorablePaneGroup" => new LayoutAnchorablePaneGroup(),
                "LayoutDocumentPaneGroup" => new LayoutDocumentPaneGroup(),
                "LayoutAnchorablePane" => new LayoutAnchorablePane(),
                "LayoutDocumentPane" => new LayoutDocumentPane(),
                "LayoutAnchorable" => new LayoutAnchorable(),
                "LayoutAnchorableFloatingWindow" => new LayoutAnchorableFloatingWindow(),
                _ => null,
            };
            switch (model)
            {
                case null:
                    return null;
                case LayoutAnchorable anchorable:
                    anchorable.ContentId = (string)element.Attribute("ContentId");
                    anchorable.Title = (string)element.Attribute("Title");
                    if (anchorable.ContentId != null && previous.TryGetValue(anchorable.ContentId, out var content))
                        anchorable.Content = content;
                    return anchorable;
                case LayoutAnchorableFloatingWindow window:
                    if (element.Element("RootPanel") is { } panel)
                    {
                        var group = new LayoutAnchorablePaneGroup();
                        ReadChildren(group, panel, previous);
                        window.RootPanel = group;
                    }
                    return window;
            }
            if (element.Attribute("Orientation") is { } orientation)
                model.GetType().GetProperty("Orientation")?.SetValue(model, Enum.Parse<Orientation>(orientation.Value));
            foreach (var size in new[] { "DockWidth", "DockHeight" })
                if (element.Attribute(size) is { } length)
                    model.GetType().GetProperty(size)?.SetValue(model, (GridLength)Lengths.ConvertFromInvariantString(length.Value));
            foreach (var size in new[] { "DockMinWidth", "DockMinHeight" })
                if (element.Attribute(size) is { } value)
                    model.GetType().GetProperty(size)?.SetValue(model, double.Parse(value.Value, CultureInfo.InvariantCulture));
            ReadChildren((ILayoutGroup)model, element, previous);
            return model;
        }

        private static void ReadChildren(ILayoutGroup group, XElement element, Dictionary<string, object> previous)
        {
            string selected = element.Elements().FirstOrDefault(e => (string)e.Attribute("IsSelected") is "True" or "true")?.Attribute("ContentId")?.Value;
            foreach (var childElement in element.Elements())
            {
                var child = Read(childElement, previous);
                if (child == null) continue;
                try { group.InsertChildAt(group.ChildrenCount, child); }
                catch (InvalidCastException) { continue; }
                if (child is LayoutContent content && selected != null && content.ContentId == selected) content.IsSelected = true;
            }
        }
    }
}
