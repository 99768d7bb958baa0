/*
 * Groups polylines under one part id and one parameter id, and exposes the caller's list through a
 * read-only wrapper.
 */
namespace TELVIBEX.Exchange.Tpm;

public sealed class TpmPathGroup
{
    public ushort PartId { get; }
    public ushort ParameterId { get; }
    public IReadOnlyList<TpmPolyline> Paths { get; }

    internal TpmPathGroup(ushort part, ushort parameter, List<TpmPolyline> paths)
    {
        PartId = part;
        ParameterId = parameter;
        Paths = paths.AsReadOnly();
    }
}
