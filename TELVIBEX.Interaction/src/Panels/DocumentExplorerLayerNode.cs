using TELVIBEX.Common;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Panels;

/// <summary>A layer of the document browser with the entities on it, in document order.</summary>
public sealed class DocumentExplorerLayerNode : BaseObject
{
    public DocumentExplorerLayerNode(Layer layer)
    {
        Layer = layer ?? throw new ArgumentNullException(nameof(layer));
    }

    public Layer Layer { get; }

    public SilentObservableCollection<InteractiveEntity> Items { get; } = new();

    /// <summary>The same list as <see cref="Items"/>, under the name the tree and drag-and-drop use.</summary>
    public SilentObservableCollection<InteractiveEntity> Children => Items;

    public string Name => Layer.Name;
}
