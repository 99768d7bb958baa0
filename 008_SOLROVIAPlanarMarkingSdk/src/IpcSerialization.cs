using System.Text.Json;
using System.Text.Json.Serialization;

namespace SOLROVIA.PlanarMarking.Sdk;

internal static class IpcSerialization
{
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes, the cap for one message.
    /// </summary>
    internal const int MaximumMessageBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Writes use camelCase names, while reads accept any casing. Nesting deeper than 32 levels
    /// fails to serialize or deserialize.
    /// </summary>
    internal static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        MaxDepth = 32,
    };

    internal static JsonElement ToElement<T>(T value) =>
        JsonSerializer.SerializeToElement(value, JsonOptions);

    /// <summary>
    /// A JSON null payload deserializes to null and is reported as IPC_PAYLOAD_INVALID instead of
    /// being returned.
    /// </summary>
    internal static T FromElement<T>(JsonElement element) =>
        JsonSerializer.Deserialize<T>(element.GetRawText(), JsonOptions)
        ?? throw new PlanarSdkException(
            "IPC_PAYLOAD_INVALID",
            "The host returned an empty or invalid payload.");
}
