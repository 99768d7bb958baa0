using System.Buffers.Binary;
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

    /// <summary>
    /// One message on the pipe: its UTF-8 JSON length as four little-endian bytes, then the JSON. A
    /// message over the cap is refused before anything is written.
    /// </summary>
    internal static async Task WriteMessageAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        if (body.Length > MaximumMessageBytes)
            throw TooLarge();
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null when the other end closed the pipe between messages; a message cut short throws
    /// EndOfStreamException.
    /// </summary>
    internal static async Task<T?> ReadMessageAsync<T>(Stream stream, CancellationToken cancellationToken)
        where T : class
    {
        var header = new byte[4];
        if (await stream.ReadAtLeastAsync(header, 4, false, cancellationToken).ConfigureAwait(false) < 4)
            return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 0 or > MaximumMessageBytes)
            throw TooLarge();
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    private static PlanarSdkException TooLarge() =>
        new("IPC_MESSAGE_TOO_LARGE", "A message exceeds the 16 MB limit of the planar device pipe.");
}
