using System;
using System.Linq;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// The layers of one document, in drawing order, and the layer new bodies go to.
    /// </summary>
    [SerializeType]
    public class LayerCollection : EntityContainer<Layer>
    {
        private Layer _ActiveLayer;
        private Guid _ActiveLayerId;

        public int Count => EntityCount;

        /// <summary>
        /// The layer new bodies are put on. Falls back to the first layer when none is set.
        /// </summary>
        public Layer ActiveLayer
        {
            get
            {
                if (_ActiveLayer == null && _ActiveLayerId != Guid.Empty)
                    _ActiveLayer = Find(_ActiveLayerId);
                return _ActiveLayer ?? this.FirstOrDefault();
            }
            set
            {
                if (!ReferenceEquals(_ActiveLayer, value))
                {
                    _ActiveLayer = value;
                    _ActiveLayerId = value?.Guid ?? Guid.Empty;
                    RaisePropertyChanged();
                }
            }
        }

        [SerializeMember]
        public Guid ActiveLayerId
        {
            get => _ActiveLayer?.Guid ?? _ActiveLayerId;
            set
            {
                _ActiveLayerId = value;
                _ActiveLayer = null;
            }
        }

        public Layer Find(Guid layerId)
        {
            return this.FirstOrDefault(layer => layer.Guid == layerId);
        }

        public bool Contains(Layer layer)
        {
            return layer != null && ContainsEntity(layer);
        }

        public override void Add(Layer layer, bool update = true)
        {
            (Document as Model)?.UndoHandler.AddTopologyChange(this, layer, added: true);
            base.Add(layer, update);
            layer.Document = Document;
        }

        public override void Remove(Layer layer, bool update = true)
        {
            if (!Contains(layer))
                return;
            if (ReferenceEquals(_ActiveLayer, layer))
                ActiveLayer = null;
            if (Document is Model model && !model.UndoHandler.IsRestoring)
            {
                // With a document the layer stays restorable: undo puts it back.
                model.UndoHandler.AddTopologyChange(this, layer, added: false);
                DetachForUndo(layer, update);
                return;
            }
            base.Remove(layer, update);
        }

        /// <summary>
        /// Removes a layer together with the document's entities on it, recorded together for
        /// undo; the caller commits. False, with nothing changed, for the last layer.
        /// </summary>
        public bool RemoveWithEntities(Layer layer)
        {
            if (Count < 2 || !Contains(layer))
                return false;
            if (Document is Model model)
                model.SafeDelete(model.Where(entity => ReferenceEquals(entity.Layer, layer)));
            Remove(layer);
            return true;
        }

        /// <summary>
        /// Moves a layer to an insertion gap counted before the layer is taken out: with layers
        /// A, B, C, moving A to gap 2 gives B, A, C. The previous order is recorded for undo.
        /// </summary>
        public bool Move(Layer layer, int gap)
        {
            int from = IndexOf(layer);
            if (from < 0)
                return false;
            int to = gap > from ? gap - 1 : gap;
            to = Math.Max(0, Math.Min(to, Count - 1));
            if (to == from)
                return false;
            (Document as Model)?.UndoHandler.AddAction(new LayerOrderUndoAction(this));
            return MoveToIndex(layer, to);
        }

        /// <summary>
        /// Puts the layers back into a recorded order. The order must name exactly the current
        /// layers.
        /// </summary>
        public void RestoreOrder(Guid[] order)
        {
            var layers = this.ToDictionary(layer => layer.Guid);
            if (order.Length != layers.Count || order.Any(id => !layers.ContainsKey(id)))
                throw new InvalidOperationException("Layer order no longer matches its owning document.");
            (Document as Model)?.UndoHandler.AddAction(new LayerOrderUndoAction(this));
            Reorder(order.Select(id => layers[id]).ToArray());
        }

        internal void AssignToDocument(IDocument document)
        {
            Document = document;
            foreach (var layer in this)
                layer.Document = document;
        }

        internal void Restore(Layer layer, int index)
        {
            base.Add(layer, true);
            MoveToIndex(layer, index);
            layer.Document = Document;
        }

        internal void Detach(Layer layer)
        {
            DetachForUndo(layer);
        }
    }
}
