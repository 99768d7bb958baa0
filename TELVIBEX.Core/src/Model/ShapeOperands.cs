using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// An input of a modifier: a shape of the same stack, or another body's shape
    /// (BodyShapeOperand). Modifiers register as dependents, so they hear when the input changes.
    /// </summary>
    public interface IShapeOperand
    {
        void AddDependent(Topology.IShapeDependent dependent);

        void RemoveDependent(Topology.IShapeDependent dependent);

        /// <summary>
        /// The input's geometry expressed in the reader's coordinate system.
        /// </summary>
        TopoDS_Shape GetBRep(Ax3 targetCoordinateSystem);

        /// <summary>
        /// Adds the bodies that move together with the input.
        /// </summary>
        void GetLinkedBodies(List<Topology.Body> bodies);

        /// <summary>
        /// Adds the bodies the input reads.
        /// </summary>
        void GetReferencedBodies(List<Topology.Body> bodies);
    }

    /// <summary>
    /// Something with an engraving configuration (pen, fill, 3D projection).
    /// </summary>
    public interface IEngravable
    {
        EngravingConfig Engraving { get; }
    }

    /// <summary>
    /// A face or edge of a shape's geometry, by its index among the subshapes of that type, so it
    /// can be found again after the geometry was rebuilt.
    /// </summary>
    [SerializeType]
    public sealed class SubshapeReference
    {
        public SubshapeReference()
        {
        }

        public SubshapeReference(SubshapeType type, Guid shapeId, int index)
        {
            Type = type;
            ShapeId = shapeId;
            Index = index;
        }

        public SubshapeReference(SubshapeType type, Guid shapeId, string name, int index)
            : this(type, shapeId, index)
        {
            Name = name;
        }

        [SerializeMember]
        public SubshapeType Type { get; set; }

        [SerializeMember]
        public Guid ShapeId { get; set; }

        [SerializeMember]
        public string Name { get; set; }

        [SerializeMember]
        public int Index { get; set; }
    }
}

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// Something that reads shapes or bodies and must rebuild when they change or move.
    /// </summary>
    public interface IShapeDependent
    {
        void OnShapeInvalidated(IShapeOperand operand);

        void OnTransformInvalidated(Body body);
    }

    /// <summary>
    /// A modifier input that reads another body: that body's current shape, or one shape of its
    /// stack by Guid. The body is stored by Guid and found in the document on first use.
    /// </summary>
    [SerializeType]
    public sealed class BodyShapeOperand : IShapeOperand, ISerializable
    {
        private Body _Body;
        private Guid _BodyId;
        private IDocument _Document;
        private Func<Guid, Shape> _CloneResolver;
        private readonly List<IShapeDependent> _PendingDependents = new();

        public BodyShapeOperand()
        {
        }

        public BodyShapeOperand(Body body)
            : this(body, Guid.Empty)
        {
        }

        public BodyShapeOperand(Body body, Shape shape)
            : this(body, shape?.Guid ?? Guid.Empty)
        {
        }

        public BodyShapeOperand(Body body, Guid shapeId)
        {
            _Body = body;
            _BodyId = body?.Guid ?? Guid.Empty;
            ShapeId = shapeId;
        }

        public Body Body
        {
            get
            {
                if (_Body == null && _BodyId != Guid.Empty)
                {
                    _Body = _Document?.FindInstance(_BodyId) as Body;
                    // Dependents registered before the body could be found are handed on now.
                    if (_Body != null)
                    {
                        foreach (var dependent in _PendingDependents)
                            _Body.AddDependent(dependent);
                        _PendingDependents.Clear();
                    }
                }
                return _Body;
            }
        }

        [SerializeMember]
        public Guid BodyId
        {
            get => _Body?.Guid ?? _BodyId;
            set
            {
                _BodyId = value;
                _Body = null;
            }
        }

        /// <summary>
        /// The shape of the body to read; empty for the body's current shape.
        /// </summary>
        [SerializeMember]
        public Guid ShapeId { get; set; }

        /// <summary>
        /// The copy of the unit an array body keeps of the source, when it keeps one.
        /// </summary>
        [SerializeMember]
        public Shape ArrayLocalUnit { get; set; }

        /// <summary>
        /// The shape the operand points to in the source body.
        /// </summary>
        public Shape ReferencedShape
        {
            get
            {
                if (ShapeId != Guid.Empty && _CloneResolver?.Invoke(ShapeId) is { } clone)
                    return clone;
                var body = Body;
                if (body == null)
                    return null;
                if (ShapeId == Guid.Empty)
                    return body.Shape;
                return (body.OwnerDocument?.FindInstance(ShapeId) as Shape) ?? FindInStack(body, ShapeId);
            }
        }

        /// <summary>
        /// The shape read: the array's local unit when there is one, else the referenced shape.
        /// </summary>
        public Shape Shape => ArrayLocalUnit ?? ReferencedShape;

        /// <summary>
        /// Lets a detached clone resolve its shape by Guid among the cloned entities.
        /// </summary>
        public void SetObjectEditCloneResolver(Func<Guid, Shape> resolver)
        {
            _CloneResolver = resolver;
        }

        /// <summary>
        /// Gives the local unit copy to the array body that holds this operand.
        /// </summary>
        public void AttachArrayLocalUnit(Body arrayBody)
        {
            if (ArrayLocalUnit != null)
                ArrayLocalUnit.Body = arrayBody;
        }

        public void AddDependent(IShapeDependent dependent)
        {
            if (Body is { } body)
                body.AddDependent(dependent);
            else
                _PendingDependents.Add(dependent);
        }

        public void RemoveDependent(IShapeDependent dependent)
        {
            _PendingDependents.Remove(dependent);
            Body?.RemoveDependent(dependent);
        }

        public TopoDS_Shape GetBRep(Ax3 targetCoordinateSystem)
        {
            var body = Body;
            var brep = Shape?.GetBRep();
            if (brep == null || body == null || ArrayLocalUnit != null)
                return brep;
            var map = new Trsf(body.GetCoordinateSystem(), targetCoordinateSystem);
            return brep.Located(new TopLoc_Location(map).Multiplied(brep.Location()));
        }

        public void GetLinkedBodies(List<Body> bodies)
        {
        }

        public void GetReferencedBodies(List<Body> bodies)
        {
            if (Body is { } body && !bodies.Contains(body))
                bodies.Add(body);
        }

        private static Shape FindInStack(Body body, Guid shapeId)
        {
            for (var shape = body.RootShape; shape != null; shape = shape.Predecessor as Shape)
            {
                if (shape.Guid == shapeId)
                    return shape;
            }
            return null;
        }

        void ISerializable.OnBeginSerializing(SerializationContext context)
        {
        }

        void ISerializable.OnSerialized(SerializationContext context)
        {
        }

        void ISerializable.OnBeginDeserializing(SerializationContext context)
        {
        }

        void ISerializable.OnDeserialized(SerializationContext context)
        {
            if (context.TryGetInstance<IDocument>(out var document))
                _Document = document;
        }
    }
}

namespace TELVIBEX.Core
{
    public enum SubshapeType
    {
        Face,
        Edge
    }

    public static class SubshapeTypeExtensions
    {
        public static TopAbs_ShapeEnum ToTopAbs(this SubshapeType type) => type switch
        {
            SubshapeType.Edge => TopAbs_ShapeEnum.EDGE,
            _ => TopAbs_ShapeEnum.FACE
        };
    }
}

namespace TELVIBEX.Core.History
{
    /// <summary>
    /// Marks entities the history decorates with their own undo data.
    /// </summary>
    public interface IDecorable
    {
    }
}
