using System.IO;

namespace TELVIBEX.Common.Serialization;

/// <summary>Callbacks the serializer makes around writing and reading an instance.</summary>
public interface ISerializable
{
    void OnBeginSerializing(SerializationContext context);
    void OnSerialized(SerializationContext context);
    void OnBeginDeserializing(SerializationContext context);
    void OnDeserialized(SerializationContext context);
}

/// <summary>
/// Storage for large binary data outside the text. The text holds <c>blob_N</c> with the id that
/// WriteBlob returned.
/// </summary>
public interface IBlobArchive
{
    int WriteBlob(byte[] data);
    byte[]? ReadBlob(int id);
}

/// <summary>A blob archive that can also hand out a blob as a stream.</summary>
public interface IStreamBlobArchive : IBlobArchive
{
    Stream? OpenReadBlob(int id, out long length);
}
