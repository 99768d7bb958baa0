/*
 * Compilation failure that carries a code string and optional entity and profile ids alongside the
 * message and inner exception, all fixed at construction.
 */
namespace SOLROVIA.PlanarMarking.Hardware;

internal sealed class PlanarCompilationException : Exception
{
    internal PlanarCompilationException(string code, string message, string? entityId = null,
    string? profileId = null, Exception? innerException = null) : base(message, innerException)
    {
        Code = code;
        EntityId = entityId;
        ProfileId = profileId;
    }

    internal string Code { get; }

    internal string? EntityId { get; }

    internal string? ProfileId { get; }
}
