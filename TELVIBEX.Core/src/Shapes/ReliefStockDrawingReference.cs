using System;
using TELVIBEX.Common.Serialization;
namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Serialized reference to the model body whose stock drawing is shown.
/// </summary>
[SerializeType]
public sealed class ReliefStockDrawingReference
{
    [SerializeMember(Redirect = true)]
    public Guid BodyId { get; private set; }

    private ReliefStockDrawingReference() { }
    /// <summary>
    /// Only code in this assembly can create a reference that carries a body id.
    /// </summary>
    internal ReliefStockDrawingReference(Guid bodyId) => BodyId = bodyId;
}
