namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// A collection of hint styles.
/// </summary>
[Flags]
public enum HintStyle
{
    /// <summary>
    /// No style bits.
    /// </summary>
    None = 0,

    /// <summary>
    /// Hints are rendered in thin and 1-pixel wide dashed lines.
    /// </summary>
    ThinDashed = 0b0000_0001,

    /// <summary>
    /// Hints about working plane/axis are rendered in default color.
    /// </summary>
    WorkingAxis = 0b0000_0010,

    /// <summary>
    /// Hints are rendered in 3-pixel wide dashed lines.
    /// </summary>
    Dashed = 0b0000_0011,

    /// <summary>
    /// Hints are rendered in 3-pixel wide solid lines.
    /// </summary>
    Solid = 0b0000_0100,

    /// <summary>
    /// Hints are rendered in thin and 1-pixel  wide solid lines.
    /// </summary>
    ThinSolid = 0b0000_0101,

    /// <summary>
    /// Geometry needs to be rendered directly into bitmap without anti-aliasing.
    /// </summary>
    Crisp = 0b0000_0110,

    /// <summary>
    /// Mask for extracting key styles (without extra layering attributes).
    /// </summary>
    Styles = 0b0000_1111,

    /// <summary>
    /// Hints are rendered to background image.
    /// </summary>
    Boundary = 0b0100_0000_0000_0000,

    /// <summary>
    /// Hints are rendered with alpha channel.
    /// </summary>
    Translucent = 0b1000_0000_0000_0000,

    /// <summary>
    /// Hints should appear above all other elements.
    /// </summary>
    Topmost = 0b0001_0000_0000_0000_0000,

    /// <summary>
    /// Hints are rendered translucent whatever transparency the line style sets.
    /// </summary>
    TranslucentFromVisualClass = 0b0010_0000_0000_0000_0000,

    /// <summary>
    /// Hints of this style cannot be resized by user drag.
    /// </summary>
    NoResize = 0b0100_0000_0000_0000_0000,

    /// <summary>
    /// Hints are drawn in a Z layer of their own, whatever layer the object had.
    /// </summary>
    ExtraUndercut = 0b1000_0000_0000_0000_0000
}
