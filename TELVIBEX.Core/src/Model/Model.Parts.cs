using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// The document parts that build on the shape and laser side of Core: the pens and the
    /// bodies with their shape stacks and components.
    /// </summary>
    public partial class Model
    {
        private PenConfigCollection _Pens;

        [SerializeMember(SortKey = 200)]
        public PenConfigCollection Pens
        {
            get => _Pens;
            set
            {
                _Pens = value;
                if (!IsDeserializing)
                    _Pens?.AssignToDocument(this);
            }
        }

        partial void InitializeParts()
        {
            _Pens = new PenConfigCollection();
            _Pens.AssignToDocument(this);
        }

        partial void AttachEntity(InteractiveEntity entity)
        {
            // A body takes its components and its whole shape stack along.
            if (entity is Body body)
                body.AssignToDocument(this);
        }

        partial void OnPartsDeserialized()
        {
            _Pens ??= new PenConfigCollection();
            _Pens.AssignToDocument(this);
        }
    }
}
