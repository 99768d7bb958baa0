using System.Collections.ObjectModel;
using TELVIBEX.Common;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Panels;

/// <summary>
/// The root of the document browser: the document, named after its file (or its own name before
/// it is saved), with one child node per layer in layer order.
/// </summary>
public sealed class DocumentExplorerDocumentNode : BaseObject
{
    public DocumentExplorerDocumentNode(Model document)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public Model Document { get; }

    public ObservableCollection<DocumentExplorerLayerNode> Children { get; } = new();

    public string Name => string.IsNullOrEmpty(Document.FilePath)
        ? Document.Name
        : System.IO.Path.GetFileNameWithoutExtension(Document.FilePath);

    /// <summary>Tells the tree that the document's file path or name has changed.</summary>
    public void NameChanged() => RaisePropertyChanged(nameof(Name));
}
