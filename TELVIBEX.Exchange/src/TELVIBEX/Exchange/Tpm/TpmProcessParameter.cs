/*
 * Holds a process parameter's id, its name and a string map of laser attributes.
 */
namespace TELVIBEX.Exchange.Tpm;

public sealed class TpmProcessParameter
{
    public string? Id { get; internal set; }
    public string? Name { get; internal set; }
    public IReadOnlyDictionary<string, string>? LaserAttributes { get; internal set; }
}
