using TELVIBEX.Common;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Drawing
{
  /// <summary>
  /// Represents stroke style.
  /// </summary>
  public class StrokeStyle
  {
    /// <summary>
    /// Gets color to stroke.
    /// </summary>
    public Color? Color
    {
      // A style never changes after construction; to change it, assign a new instance to the
      // element.
      get;
    }

    /// <summary>
    /// Gets width of the stroke.
    /// </summary>
    public float Width
    {
      get;
    }

    /// <summary>
    /// Gets line style of the stroke.
    /// </summary>
    public LineStyle LineStyle
    {
      get;
    }

    /// <summary>
    /// Initializes instance with specified color, width and line style.
    /// </summary>
    /// <param name="color">color to stroke. could be null for no-stroke.</param>
    /// <param name="width">
    /// width of the stroke. 
    /// when this value is less than zero for rendering, the hair-line stroke will be rendered;
    /// in this mode the underlying driver tries to optimize hair-line drawing, which usually executes faster in hardware accelerated mode.
    /// </param>
    /// <param name="lineStyle">line style.</param>
    public StrokeStyle(Color? color, float width, LineStyle lineStyle)
    {
      Color = color;
      // A negative width is stored as given; whether to draw a hair-line is decided at render
      // time.
      Width = width;
      this.LineStyle = lineStyle;
    }
  }

  /// <summary>
  /// Represents fill style.
  /// </summary>
  public class FillStyle
  {
    /// <summary>
    /// Gets color to fill.
    /// </summary>
    public Color? Color
    {
      get;
    }

    /// <summary>
    /// Initializes with color.
    /// </summary>
    /// <param name="color">color to fill. could be null for no-fill mode.</param>
    public FillStyle(Color? color)
    {
      Color = color;
    }
  }

  /// <summary>
  /// No value equality is defined here, so == compares references; use IsEqual to compare by value.
  /// </summary>
  public class FontStyle
  {
    /// <summary>
    /// Gets font family.
    /// </summary>
    public string Family
    {
      get;
    }

    /// <summary>
    /// Gets font size.
    /// </summary>
    public float Size
    {
      get;
    }

    /// <summary>
    /// Initializes instance with specified family and size.
    /// </summary>
    public FontStyle(string family, float size)
    {
      Family = family;
      Size = size;
    }

    public bool IsEqual(FontStyle other)
    {
      // The other style must not be null. Size is compared exactly, so 10f and 10.0001f count as
      // different.
      return this.Family == other.Family && this.Size == other.Size;
    }
  }
}
