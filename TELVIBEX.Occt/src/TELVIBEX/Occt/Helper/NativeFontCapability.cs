namespace TELVIBEX.Occt.Helper;

/// <summary>Reports whether native font support is available.</summary>
public enum NativeFontCapability {
    /// <summary>
    /// Unknown is zero, so an unset value reads as Unknown.
    /// </summary>
    Unknown = 0,
    Available,
    CompiledOut,
    LibraryUnavailable
}
