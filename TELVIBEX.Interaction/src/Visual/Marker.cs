using TELVIBEX.Occt;
using Color = TELVIBEX.Common.Color;
using ColorExtensions = TELVIBEX.Core.ColorExtensions;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// A point handle drawn with a marker image at a fixed pixel size: node handles, box handles,
/// rotation centres. Selectable markers are picked by the pointer.
/// </summary>
public partial class Marker : VisualObject
{
    [Flags]
    public enum Styles
    {
        /// <summary>
        /// The image is drawn as a one-colour bitmap in the marker's colour.
        /// </summary>
        Bitmap = 1 << 0,

        /// <summary>
        /// The image is drawn with its own colours.
        /// </summary>
        Image = 1 << 1,

        /// <summary>
        /// The marker is drawn above all other objects.
        /// </summary>
        Topmost = 1 << 2,

        /// <summary>
        /// Clipping planes of the view do not cut the marker.
        /// </summary>
        NoClipPlane = 1 << 3,
    }

    /// <summary>
    /// A marker image: its name and its size in pixels, and the standard marker type that draws it
    /// where no image of that name is loaded.
    /// </summary>
    public sealed class Image
    {
        public Image(string name, int size, Aspect_TypeOfMarker fallback = Aspect_TypeOfMarker.Aspect_TOM_O)
        {
            Name = name;
            Size = size;
            Fallback = fallback;
        }

        public string Name { get; }
        public int Size { get; }
        public Aspect_TypeOfMarker Fallback { get; }
    }

    public static readonly Image RectImage = new("Rect", 9, Aspect_TypeOfMarker.Aspect_TOM_POINT);
    public static readonly Image PlusImage = new("Plus", 11, Aspect_TypeOfMarker.Aspect_TOM_PLUS);
    public static readonly Image BallImage = new("Ball", 11, Aspect_TypeOfMarker.Aspect_TOM_BALL);
    // The rotation handles at the box corners, named after the direction they point.
    public static readonly Image highupImage = new("HighUp", 16, Aspect_TypeOfMarker.Aspect_TOM_O_POINT);
    public static readonly Image highrightImage = new("HighRight", 16, Aspect_TypeOfMarker.Aspect_TOM_O_POINT);
    public static readonly Image highleftImage = new("HighLeft", 16, Aspect_TypeOfMarker.Aspect_TOM_O_POINT);
    public static readonly Image highdownImage = new("HighDown", 16, Aspect_TypeOfMarker.Aspect_TOM_O_POINT);
    // The skew handles at the middle of the box edges.
    public static readonly Image highImage = new("High", 16, Aspect_TypeOfMarker.Aspect_TOM_O_PLUS);
    public static readonly Image high1Image = new("High1", 16, Aspect_TypeOfMarker.Aspect_TOM_O_PLUS);

    /// <summary>
    /// The standard size of a marker in pixels; the point aspect's scale is the image size
    /// relative to it.
    /// </summary>
    const double StandardSize = 9.0;

    readonly Styles _Styles;
    readonly Image _Image;
    AIS_Point _AisPoint;
    Pnt _Position;
    bool _HasPosition;
    Trsf? _LocalTransformation;
    Color _Color = new Color(1f, 1f, 0f);
    bool _IsSelected;

    public Marker(WorkspaceController workspaceController, Styles styles, Image image)
        : base(workspaceController, null)
    {
        _Styles = styles;
        _Image = image ?? RectImage;
    }

    /// <summary>
    /// A marker drawing the named image at the given size.
    /// </summary>
    public Marker(WorkspaceController workspaceController, Styles styles, string imageName, int size)
        : this(workspaceController, styles, new Image(imageName, size, FallbackOf(imageName)))
    {
    }

    public override AIS_InteractiveObject AisObject => _AisPoint;

    public Color Color
    {
        get => _Color;
        set
        {
            _Color = value;
            if (_AisPoint != null)
                Update();
        }
    }

    /// <summary>
    /// A selected marker is drawn in the selection colour.
    /// </summary>
    public bool IsSelected
    {
        get => _IsSelected;
        set
        {
            if (_IsSelected == value)
                return;
            _IsSelected = value;
            if (_AisPoint != null)
                Update();
        }
    }

    /// <summary>
    /// Moves the marker to the point and shows it.
    /// </summary>
    public void Set(Pnt position)
    {
        PreparePosition(position);
        Update();
    }

    /// <summary>
    /// Sets the position without showing the marker; it shows on the next Update.
    /// </summary>
    public void PreparePosition(Pnt position)
    {
        _Position = position;
        _HasPosition = true;
    }

    public override void SetLocalTransformation(Trsf? transformation)
    {
        _LocalTransformation = transformation;
        base.SetLocalTransformation(transformation);
    }

    public override void Update()
    {
        if (!_HasPosition)
            return;
        // The point geometry cannot be moved in place, so each position gets a new point; the
        // old one leaves the viewer first.
        if (_AisPoint != null)
            Remove();
        _AisPoint = new AIS_Point(new Geom_CartesianPoint(_Position));
        var color = _IsSelected ? new Color(1f, 0.5f, 0f) : _Color;
        _AisPoint.Attributes().SetPointAspect(new Prs3d_PointAspect(
            _Image.Fallback, ColorExtensions.ToQuantityColor(color), _Image.Size / StandardSize));
        if (_Styles.HasFlag(Styles.Topmost))
            _AisPoint.SetZLayer((int)Graphic3d_ZLayerId.Graphic3d_ZLayerId_Topmost);
        if (_LocalTransformation.HasValue)
            _AisPoint.SetLocalTransformation(_LocalTransformation.Value);
        RaiseAisObjectChanged(this);
        Display(_AisPoint);
        WorkspaceController?.RegisterMarker(this);
    }

    public override void Remove()
    {
        base.Remove();
        WorkspaceController?.UnregisterMarker(this);
    }

    /// <summary>
    /// The image's size in pixels.
    /// </summary>
    public int ImageSize => _Image.Size;

    /// <summary>
    /// Where the marker stands in the world, its local transformation applied.
    /// </summary>
    public bool TryGetWorldPosition(out Pnt position)
    {
        position = _LocalTransformation.HasValue ? _Position.Transformed(_LocalTransformation.Value) : _Position;
        return _HasPosition;
    }

    static Aspect_TypeOfMarker FallbackOf(string imageName) => imageName switch
    {
        "Ball" => Aspect_TypeOfMarker.Aspect_TOM_BALL,
        "Plus" => Aspect_TypeOfMarker.Aspect_TOM_PLUS,
        "Cross" => Aspect_TypeOfMarker.Aspect_TOM_X,
        "Ring" => Aspect_TypeOfMarker.Aspect_TOM_RING1,
        "Rect" => Aspect_TypeOfMarker.Aspect_TOM_POINT,
        _ => Aspect_TypeOfMarker.Aspect_TOM_O,
    };
}
