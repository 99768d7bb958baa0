namespace TELVIBEX.Common.Serialization;

/// <summary>
/// Marks a class, struct or record whose instances the serializer writes as named objects: the
/// named-object marker, the namespace-aliased full type name, then a map of its members.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
public sealed class SerializeTypeAttribute : Attribute
{
}

/// <summary>
/// Marks a property (public or not) that is written and read by name. ReaderFunc and WriterFunc
/// name private instance methods of the declaring type, <c>bool F(Reader, SerializationContext)</c>
/// and <c>bool F(Writer, SerializationContext)</c>, that handle the value themselves; a false
/// return falls back to the default handling.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class SerializeMemberAttribute : Attribute
{
    public string? ReaderFunc { get; set; }
    public string? WriterFunc { get; set; }

    /// <summary>Members are written in ascending order of this key; equal keys keep declaration order.</summary>
    public int SortKey { get; set; }

    /// <summary>Not written in the Copy and Clipboard scopes.</summary>
    public bool ExcludeFromCopyPaste { get; set; }

    /// <summary>
    /// A Guid member that names another object. When a read gives the objects new ids, the member
    /// is moved to the new id of the object it names.
    /// </summary>
    public bool Redirect { get; set; }
}

/// <summary>
/// Marks the Guid property that identifies an instance. An instance met again in the same pass is
/// written as a reference to this id, and the reader maps ids to the instances it recreates.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class SerializeReferenceIdAttribute : Attribute
{
}
