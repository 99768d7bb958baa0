namespace TELVIBEX.Common.Serialization;

/// <summary>What a serialization pass is for. Objects look at it in their callbacks.</summary>
public enum SerializationScope
{
    Default,
    Document,
    File,
    Full,
    DesignFile,
    /// <summary>Copy and Clipboard leave out members marked ExcludeFromCopyPaste and give read objects new ids.</summary>
    Clipboard,
    Copy,
    Clone,
    InternalClone,
    UndoEdit,
    Session,
    Body,
    Geometry,
    Import,
    Settings,
    SettingsFile,
    ApplicationSettings,
    SaveFileWithoutVersion,
    Options,
    Persistence,
    Local,
    Json,
    GlobalVersion,
    All,
}

/// <summary>
/// Reader options, given to the Reader or stored in the context with SetInstance.
/// SkipInvalidProperty skips unknown members without an error; AllowComments skips // and /* */
/// comments; AllowJsonTypeFallback reads an unknown type name as the expected type; KeepIds keeps
/// the ids in Copy and Clipboard reads. The other values are carried for the objects' own use.
/// </summary>
[Flags]
public enum ReadOptions
{
    None = 0,
    SkipInvalidProperty = 1,
    AllowComments = 2,
    AllowJsonTypeFallback = 4,
    AllowMissingShapeParameters = 8,
    DoNotInitialize = 16,
    ForLegacyCallerTrust = 32,
    KeepIds = 64,
    UndoEdit = 128,
}

/// <summary>Outcome of a load, set by the code that reads a file.</summary>
public enum SerializationResult
{
    Ok,
    NewerFormat,
    VersionInvalid,
    LegacyPlaintext,
}
