/*
 * Serializable list of per-board configuration profiles, each pairing a StableId string with its
 * ConfigParametersSettings. Both default to empty values rather than null.
 */
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Window;

[SerializeType]
public sealed class BoardConfigProfileEntry
{
    [SerializeMember]
    public string StableId { get; set; } = string.Empty;

    [SerializeMember]
    public ConfigParametersSettings Settings { get; set; } = new();
}

[SerializeType]
public sealed class BoardConfigProfileSettings
{
    [SerializeMember]
    public List<BoardConfigProfileEntry> Profiles { get; set; } = [];
}
