/*
 * Lays text out inside a rectangle of BoxWidth by BoxHeight minus four margins, optionally with
 * the rectangle drawn as a frame, and applies the rectangle's own scale, mirror and skew after
 * layout. MakeInternal builds the model shape in one of three ways: a frame-only shape for empty
 * content, a cached glyph-spacing fit (TryGetGlyphRectangleFit, then MakeSpacedRectangle), or a
 * measure-then-rebuild pass through base.MakeInternal. FinishFittedText then moves the glyphs to
 * the margin corner, adds the frame, transforms, hatches and attaches any engraving backing.
 * BuildManagedRectangleText repeats the same fitting in 2D for display, boolean and hatch
 * polylines. While layout temporarily rewrites inherited height, width and spacing, the shared
 * _CalculatingLayout flag suppresses undo entries and the PropertyChanged handler. The handler
 * itself uses the _Last* fields to grow or shrink the box by spacing and line-count deltas.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Clipper2Lib;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using Ax2 = TELVIBEX.Occt.Ax2;
using Ax3 = TELVIBEX.Occt.Ax3;
using Dir = TELVIBEX.Occt.Dir;
using Dir2d = TELVIBEX.Occt.Dir2d;
using Edge = TELVIBEX.Occt.TopoDS_Edge;
using Elips = TELVIBEX.Occt.gp_Elips;
using Pnt = TELVIBEX.Occt.Pnt;
using Pnt2d = TELVIBEX.Occt.Pnt2d;
using Trsf = TELVIBEX.Occt.Trsf;
using Vec = TELVIBEX.Occt.Vec;
using Vec2d = TELVIBEX.Occt.Vec2d;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// A Text whose glyphs are fitted to a box rather than sized by a font height. It keeps its own
    /// ScaleX, ScaleY and skew fields, which hide the inherited ones. Those base values are held
    /// neutral during layout, and the rectangle's values are applied afterwards by
    /// _ApplyShapeTransform or ApplyPost2DTransformAroundAnchor.
    /// </summary>
    [SerializeType]
    public class RectangleText : Text, IEngravable, IResizableShape
    {
    //—— Rectangle —— 
    private double _BoxWidth = 50.0;
    /// <summary>
    /// Box size in layout units, before the rectangle's scale and skew. The public setters ignore
    /// values of 0.1 or less, but SetDimensions, AutoSizeToText and prepared-data installs write
    /// these fields directly.
    /// </summary>
    private double _BoxHeight = 20.0;

    //—— Margin (margin from inner edge of rectangle to text area) —— 
    private double _MarginLeft = 1.0;
    /// <summary>
    /// Margins are subtracted from the box to give the text area. Every fitting path clamps that
    /// area to at least 0.1, so margins wider than the box do not produce a negative area.
    /// </summary>
    private double _MarginRight = 1.0;
    private double _MarginTop = 1.0;
    private double _MarginBottom = 1.0;

    //—— Text layout control —— 
    private double _LastTextSpacing = 1.0;
    /// <summary>
    /// Line count of the previous TextContent. The handler divides the current text height by it to
    /// estimate one line's height, so it is only meaningful while it matches the content the box
    /// was sized for.
    /// </summary>
    private int _LastLineCount = 1;

    //—— Show rectangle border —— 
    private bool _ShowRect = true;

    //—— Used to handle CharSpacing changes —— 
    private double _LastCharSpacing;
        /// <summary>
        /// Always saved and restored around nested use (the wasCalculating pattern) rather than
        /// simply set and cleared, so an inner layout call cannot clear the flag while an outer one
        /// is still rewriting properties.
        /// </summary>
        private bool _CalculatingLayout = false; // 防止 MakeInternal 期間觸發屬性變更邏輯 (如 CharSpacing 改變寬度)

        /// <summary>
        /// Every setter that calls SaveUndo passes through here, including inherited setters such
        /// as CharSpacing and TextSpacing. That is why SetDimensions and the fitting passes can
        /// assign those properties without adding one undo node per assignment.
        /// </summary>
        protected override void SaveUndo([CallerMemberName] string propertyName = "", object value = null)
        {
            // 在 Layout 計算過程中 (尤其是 UpdateBoxWidthBySpacing)，不應視為使用者變更並產生 Undo 節點
            if (_CalculatingLayout)
            {
                return;
            }
            base.SaveUndo(propertyName, value);
        }

        /// <summary>
        /// After an undo the spacing and content may have jumped back. Resetting the _Last* values
        /// makes the next spacing change be measured from the restored value; otherwise the undo
        /// jump itself would be added to BoxWidth or BoxHeight.
        /// </summary>
        public override void OnAfterUndo()
        {
            base.OnAfterUndo();
            _LastCharSpacing = this.CharSpacing;
            _LastTextSpacing = this.TextSpacing;
            _LastLineCount = GetLineCount(TextContent);
        }

        /* ===== 方框 / 外框 ===== */

        [SerializeMember]
        public double BoxWidth
        {
            get => _BoxWidth;
            set
            {
                // A value equal to the current one, or 0.1 or less, is ignored silently with no
                // undo entry. For example, BoxWidth = 0.05 leaves the width at 50.
                if (_BoxWidth != value && value > 0.1)
                {
                    SaveUndo();
                    _BoxWidth = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(BoxWidth));
                    // ActualWidth is derived from _BoxWidth, so bindings to it would not refresh
                    // without this extra notification.
                    RaisePropertyChanged(nameof(ActualWidth)); // 確保 UI 更新
                }
            }
        }

        [SerializeMember]
        public double BoxHeight
        {
            get => _BoxHeight;
            set
            {
                if (_BoxHeight != value && value > 0.1)
                {
                    SaveUndo();
                    _BoxHeight = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(BoxHeight));
                    RaisePropertyChanged(nameof(ActualHeight)); // 確保 UI 更新
                }
            }
        }

        /* ===== MARGIN（內框距離）===== */

        [SerializeMember]
        public double MarginLeft
        {
            get => _MarginLeft;
            set
            {
                // Margins are not clamped here; negative values are stored as given, and only the
                // derived text area is floored at 0.1 when the text is fitted.
                if (_MarginLeft != value)
                {
                    SaveUndo();
                    _MarginLeft = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(MarginLeft));
                }
            }
        }

        [SerializeMember]
        public double MarginRight
        {
            get => _MarginRight;
            set
            {
                if (_MarginRight != value)
                {
                    SaveUndo();
                    _MarginRight = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(MarginRight));
                }
            }
        }

        [SerializeMember]
        public double MarginTop
        {
            get => _MarginTop;
            set
            {
                if (_MarginTop != value)
                {
                    SaveUndo();
                    _MarginTop = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(MarginTop));
                }
            }
        }

        [SerializeMember]
        public double MarginBottom
        {
            get => _MarginBottom;
            set
            {
                if (_MarginBottom != value)
                {
                    SaveUndo();
                    _MarginBottom = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(MarginBottom));
                }
            }
        }

        /* ===== 是否顯示邊框 ===== */

        [SerializeMember]
        public bool ShowRect
        {
            get => _ShowRect;
            set
            {
                // Changing the frame visibility alters both the model shape and the decoration
                // count, hence the rebuild.
                if (_ShowRect != value)
                {
                    SaveUndo();
                    _ShowRect = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ShowRect));
                }
            }
        }

        /// <summary>
        /// Shared floor for scale magnitudes, box dimensions in GetDimensions, and measured extents
        /// before they are used as divisors.
        /// </summary>
        private const double MinScale = 0.001;

        /* 水平縮放。負值保留 mirror 狀態。 */
        [SerializeMember]
        public double ScaleX
        {
            get => _ScaleX;
            set
            {
                // Magnitudes below 0.001 snap to ±0.001 and keep their sign, so 0 becomes +0.001
                // and -0.0002 becomes -0.001. A zero scale would flatten the shape and could not
                // carry a mirror sign.
                if (Math.Abs(value) < MinScale) value = (value < 0 ? -0.001 : 0.001);
                // Compared with a tolerance, so a rounding-level difference neither records undo
                // nor triggers a rebuild.
                if (Math.Abs(_ScaleX - value) > 1e-12)
                {
                    SaveUndo();
                    _ScaleX = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleX));
                    // The sign of _ScaleX is the mirror state, so every ScaleX change may also
                    // change IsMirrored.
                    RaisePropertyChanged(nameof(IsMirrored));
                    RaisePropertyChanged(nameof(ActualWidth));
                }
            }
        }

        /* 垂直縮放。負值保留 mirror 狀態。 */
        [SerializeMember]
        public double ScaleY
        {
            get => _ScaleY;
            set
            {
                // The same sign-preserving clamp as ScaleX; a negative ScaleY is the vertical
                // flip.
                if (Math.Abs(value) < MinScale) value = (value < 0 ? -0.001 : 0.001);
                if (Math.Abs(_ScaleY - value) > 1e-12)
                {
                    SaveUndo();
                    _ScaleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleY));
                    RaisePropertyChanged(nameof(IsFlippedY));
                    RaisePropertyChanged(nameof(ActualHeight));
                }
            }
        }

        double _SkewAngle = 0.0;  /* X skew, angle of Y to vertical. */
        double _SkewAngleY = 0.0; /* Y skew, angle of X to horizontal. */
        /* X Skew，Y 軸與垂直線的夾角（度，正值向右傾斜） */
        [SerializeMember]
        public double SkewAngle
        {
            get => _SkewAngle;
            set
            {
                // Angles are stored in degrees without clamping. They are converted with ToRad and
                // fed to Math.Tan later, so values near ±90 give very large shear factors.
                if (Math.Abs(_SkewAngle - value) > 1e-12)
                {
                    SaveUndo();
                    _SkewAngle = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewAngle));
                }
            }
        }

        /* Y Skew：X 軸與水平線的夾角（度，正值向上傾斜） */
        [SerializeMember]
        public double SkewAngleY
        {
            get => _SkewAngleY;
            set
            {
                // Changes below 1e-12 are ignored, so repeated assignments of the same angle
                // record no undo.
                if (Math.Abs(_SkewAngleY - value) > 1e-12)
                {
                    SaveUndo();
                    _SkewAngleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewAngleY));
                }
            }
        }

        public bool IsMirrored
        {
            // The sign of _ScaleX is the only mirror state; no separate field exists.
            get => _ScaleX < 0; // ScaleX < 0 means mirrored in X direction
            set
            {
                // Setting IsMirrored keeps the magnitude and only changes the sign: ScaleX 2
                // becomes -2 when mirrored, and -2 becomes 2 when the mirror is cleared.
                if (IsMirrored != value)
                {
                    SaveUndo();
                    _ScaleX = value ? -Math.Abs(_ScaleX) : Math.Abs(_ScaleX);
                    Invalidate();
                    RaisePropertyChanged(nameof(IsMirrored));
                }
            }
        }

        public bool IsFlippedY
        {
            get => _ScaleY < 0; // ScaleY < 0 means flipped vertically
            set
            {
                if (IsFlippedY != value)
                {
                    SaveUndo();
                    // The same sign swap as IsMirrored, applied to _ScaleY.
                    _ScaleY = value ? -Math.Abs(_ScaleY) : Math.Abs(_ScaleY);
                    Invalidate();
                    RaisePropertyChanged(nameof(IsFlippedY));
                }
            }
        }

        /// <summary>
        /// Applies the same clamp and notifications as the ScaleX setter but never calls SaveUndo,
        /// so changes made through it produce no undo entry of their own.
        /// </summary>
        public void SetScaleXInteractive(double value)
        {
            if (Math.Abs(value) < MinScale) value = (value < 0 ? -0.001 : 0.001);
            if (Math.Abs(_ScaleX - value) > 1e-12)
            {

                _ScaleX = value;
                Invalidate();
                RaisePropertyChanged(nameof(ScaleX));
                RaisePropertyChanged(nameof(IsMirrored));
                RaisePropertyChanged(nameof(ActualWidth));
            }
        }

        /// <summary>
        /// The ScaleY counterpart of SetScaleXInteractive: it clamps and notifies without recording
        /// undo.
        /// </summary>
        public void SetScaleYInteractive(double value)
        {
            if (Math.Abs(value) < MinScale) value = (value < 0 ? -0.001 : 0.001);
            if (System.Math.Abs(this._ScaleY - value) > 1E-12)
            {
                this._ScaleY = value;
                this.Invalidate();
                this.RaisePropertyChanged("ScaleY");
                this.RaisePropertyChanged("IsFlippedY");
                this.RaisePropertyChanged("ActualHeight");
            }
        }

        /// <summary>
        /// Skew change with no undo entry; the angle is in degrees and is not clamped.
        /// </summary>
        public void SetSkewAngleInteractive(double value)
        {
            if (System.Math.Abs(this._SkewAngle - value) > 1E-12)
            {
                this._SkewAngle = value;
                this.Invalidate();
                this.RaisePropertyChanged("SkewAngle");
            }
        }

        /// <summary>
        /// Vertical-skew change with no undo entry.
        /// </summary>
        public void SetSkewAngleYInteractive(double value)
        {
            if (System.Math.Abs(this._SkewAngleY - value) > 1E-12)
            {
                this._SkewAngleY = value;
                this.Invalidate();
                this.RaisePropertyChanged("SkewAngleY");
            }
        }

        /* Scale（Scale_X / Scale_Y）=================== */

        private double _ScaleX = 1.0;
        /// <summary>
        /// These rectangle-level values hide base.ScaleX and base.ScaleY. Layout code sets the base
        /// values to 1 explicitly, builds, and restores them, so only these fields reach
        /// _ApplyShapeTransform.
        /// </summary>
        private double _ScaleY = 1.0;

        /* ========= Actual Width / Height ========= */

        public double ActualWidth => _BoxWidth * Math.Abs(_ScaleX);
        public double ActualHeight => _BoxHeight * Math.Abs(_ScaleY);
        /// <summary>
        /// Returns the bounding box of the rectangle text before scale/mirror/skew.
        /// Useful for operations that should be independent of scaling (e.g., FillBlock).
        /// </summary>
        public TELVIBEX.Occt.Bnd_Box GetBaseBoundingBox()
        {
            // _BaseCompound holds glyphs and frame in layout coordinates and is only assigned once
            // a make has run; before that an empty (void) box is returned. AddOptimal gives a
            // tighter box than Add.
            if (_BaseCompound != null)
            {
                var box = new Bnd_Box();
                BRepBndLib.AddOptimal(_BaseCompound, box, true, false);
                return box;
            }
            return new Bnd_Box();
        }

        /// <summary>
        /// Selects the layout rules. With 0, content changes resize BoxHeight, whitespace-only
        /// content is still laid out, the glyph width factor may exceed 1, and display bounds are
        /// measured from polylines. Any positive value keeps the box fixed and caps the width
        /// factor at 1. Negative values throw.
        /// </summary>
        [SerializeMember]
        public int RectangleFitVersion
        {
            get => _RectangleFitVersion;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                if (_RectangleFitVersion == value) return;
                SaveUndo();
                _RectangleFitVersion = value;
                Invalidate();
                RaisePropertyChanged(nameof(RectangleFitVersion));
            }
        }

        public override void OnBeginDeserializing(SerializationContext context)
        {
            base.OnBeginDeserializing(context);
            // Reset before members are read, so an object loaded from data that does not set
            // RectangleFitVersion uses 0, while a newly constructed one uses 1.
            _RectangleFitVersion = 0;
        }
        /// <summary>
        /// Untransformed glyphs plus frame, rebuilt on every make. It is the anchor source for
        /// _ApplyShapeTransform and the result of GetBaseBoundingBox, and it is not persisted.
        /// </summary>
        [NonSerialized] TELVIBEX.Occt.TopoDS_Shape _BaseCompound = null;
        private int _RectangleFitVersion = 1;
        /// <summary>
        /// DisplaySignature at the time _GlyphFit was computed; -1 means no fit has been cached
        /// yet.
        /// </summary>
        private long _GlyphFitSignature = -1;

        /// <summary>
        /// Result of the glyph-spacing fit: the height and width factor that make the text fill the
        /// margin area.
        /// </summary>
        private readonly record struct GlyphRectangleFit(double FontHeight, double FontWidth);
        private GlyphRectangleFit? _GlyphFit;

        /// <summary>
        /// Spacing and line-count trackers are resynced from the loaded values so the first edit
        /// after loading is measured from them.
        /// </summary>
        public override void OnDeserialized(SerializationContext context)
        {
            base.OnDeserialized(context);
            _LastCharSpacing = this.CharSpacing;
            _LastTextSpacing = this.TextSpacing;
            _LastLineCount = GetLineCount(TextContent);
            // Removing before adding leaves exactly one subscription, whether or not the handler
            // was already attached.
            this.PropertyChanged -= RectangleText_PropertyChanged;
            this.PropertyChanged += RectangleText_PropertyChanged;
        }

        #region Constructors

        /// <summary>
        /// New instances default to the double-line TTF font type and an engraving config, and
        /// subscribe the handler that turns spacing and content edits into box resizing.
        /// </summary>
        public RectangleText() : base()
        {
            Name = "RectangleText";
            if (Engraving == null)
            {
                Engraving = new EngravingConfig();
            }
            FontType = TextFontType.DoubleLine_TTF;
            // 初始化 Last 值
            _LastCharSpacing = CharSpacing;
            _LastTextSpacing = TextSpacing;

            // 訂閱屬性變更事件，用於自動調整 Box 大小
            this.PropertyChanged += RectangleText_PropertyChanged;
        }

        /// <summary>
        /// The initializer assigns BoxWidth, then BoxHeight, then TextContent, so the handler sees
        /// the content change. With the default fit version 1 it only records the line count. Sizes
        /// of 0.1 or less are ignored and keep the 50 by 20 defaults.
        /// </summary>
        public static RectangleText Create(double w, double h, string content)
        {
            return new RectangleText { BoxWidth = w, BoxHeight = h, TextContent = content };
        }

        /// <summary>
        /// Always false, so SetDimensions scales the two axes independently.
        /// </summary>
        public bool KeepAspectRatio => false;

        /// <summary>
        /// Reports the unscaled box, floored at MinScale so SetDimensions never divides by zero.
        /// </summary>
        public void GetDimensions(out double width, out double height)
        {
            width = _BoxWidth;
            height = _BoxHeight;
            if (width < MinScale) width = MinScale;
            if (height < MinScale) height = MinScale;
        }

        /// <summary>
        /// Resizes by scaling the box, all four margins, CharSpacing and TextSpacing by the ratio
        /// of new to old size, under a single undo entry. For example, going from 50×20 to 100×10
        /// gives factorX 2 and factorY 0.5. Margins of 1 become 2 on the left and right and 0.5 on
        /// the top and bottom, and both spacings double.
        /// </summary>
        public void SetDimensions(double newWidth, double newHeight)
        {
            newWidth = Math.Abs(newWidth);
            newHeight = Math.Abs(newHeight);
            if (newWidth < MinScale) newWidth = MinScale;
            if (newHeight < MinScale) newHeight = MinScale;
            GetDimensions(out double oldWidth, out double oldHeight);

            double factorX, factorY;
            if (KeepAspectRatio)
            {
                factorX = factorY = newWidth / oldWidth;
                // A change below 0.01 percent on both axes returns before SaveUndo, so no empty
                // undo entry is recorded.
                if (Math.Abs(factorX - 1.0) < 0.0001) return;
            }
            else
            {
                factorX = newWidth / oldWidth;
                factorY = newHeight / oldHeight;
                if (Math.Abs(factorX - 1.0) < 0.0001 && Math.Abs(factorY - 1.0) < 0.0001) return;
            }

            // Fields are written directly after this single SaveUndo, avoiding one undo entry per
            // property.
            SaveUndo();
            bool changed = false;
            double width = _BoxWidth * factorX;
            double height = _BoxHeight * factorY;
            if (Math.Abs(_BoxWidth - width) > 1e-6)
            {
                _BoxWidth = width;
                changed = true;
            }
            if (Math.Abs(_BoxHeight - height) > 1e-6)
            {
                _BoxHeight = height;
                changed = true;
            }
            // Zero margins are skipped because scaling them cannot change anything.
            if (Math.Abs(_MarginLeft) > 1e-6)
            {
                _MarginLeft *= factorX;
                RaisePropertyChanged(nameof(MarginLeft));
                changed = true;
            }
            if (Math.Abs(_MarginRight) > 1e-6)
            {
                _MarginRight *= factorX;
                RaisePropertyChanged(nameof(MarginRight));
                changed = true;
            }
            if (Math.Abs(_MarginTop) > 1e-6)
            {
                _MarginTop *= factorY;
                RaisePropertyChanged(nameof(MarginTop));
                changed = true;
            }
            if (Math.Abs(_MarginBottom) > 1e-6)
            {
                _MarginBottom *= factorY;
                RaisePropertyChanged(nameof(MarginBottom));
                changed = true;
            }
            // With the flag set, the spacing setters record no undo and the handler does not add
            // the spacing delta to BoxWidth again. The box width has already been scaled by the
            // same factor.
            bool wasCalculating = _CalculatingLayout;
            _CalculatingLayout = true;
            if (Math.Abs(CharSpacing) > 1e-6)
            {
                CharSpacing *= factorX;
                RaisePropertyChanged(nameof(CharSpacing));
                changed = true;
            }
            if (Math.Abs(TextSpacing) > 1e-6)
            {
                // TextSpacing is horizontal, so it follows factorX like CharSpacing.
                TextSpacing *= factorX;
                RaisePropertyChanged(nameof(TextSpacing));
                changed = true;
            }
            _CalculatingLayout = wasCalculating;
            // Resynced so the handler's next delta starts from the scaled values.
            _LastCharSpacing = CharSpacing;
            _LastTextSpacing = TextSpacing;
            if (changed)
            {
                Invalidate();
                RaisePropertyChanged(nameof(BoxWidth));
                RaisePropertyChanged(nameof(BoxHeight));
            }
        }

        /// <summary>
        /// Reports the lower-left corner of the built, transformed BRep, building it first if
        /// needed. The outputs stay at (0, 0) when no shape can be made or the box is void.
        /// </summary>
        public void GetBoundingBoxMin(out double minX, out double minY)
        {
            minX = 0;
            minY = 0;
            if (GetBRep() is null) Make(Shape.MakeFlags.None);
            var shape = GetBRep();
            if (shape is null) return;
            var bbox = new Bnd_Box();
            try
            {
                BRepBndLib.Add(shape, bbox, true);
            }
            catch
            {
                // Fallback used when the OCCT bounding-box call throws.
                bbox = TopoDSShapeExtensions.BoundingBox(shape);
            }
            if (bbox.IsVoid()) return;
            double minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            bbox.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
        }

        /// <summary>
        /// True when auto text is on but supplies neither a list entry nor a value.
        /// </summary>
        private bool HasEmptyAutoTextContent =>
            AutoTextEnabled && (AutoTextList == null || AutoTextList.Count == 0) && AutoText == null;

        /// <summary>
        /// &amp;&amp; binds tighter than ||. Empty auto text always counts as empty. With a
        /// positive fit version, whitespace-only content without auto text or underline also counts
        /// as empty.
        /// </summary>
        private bool HasEmptyRectangleLayout =>
            HasEmptyAutoTextContent
            || _RectangleFitVersion > 0 && !AutoTextEnabled && !IsUnderline && string.IsNullOrWhiteSpace(TextContent);

        /// <summary>
        /// Returning an empty string makes the base measurement and build paths see no glyphs at
        /// all for an empty layout.
        /// </summary>
        protected override string GetEffectiveTextContent()
            => HasEmptyRectangleLayout ? string.Empty : base.GetEffectiveTextContent();

        protected override bool MakeInternal(Shape.MakeFlags flags)
        {
            // Empty layout skips all fitting. _BaseCompound still gets the frame, so anchors and
            // base bounds keep the box extent even when ShowRect is false and the visible shape is
            // an empty compound.
            if (HasEmptyRectangleLayout)
            {
                var frame = CreateLayoutFrame();
                _BaseCompound = frame;
                var builder = new BRep_Builder();
                var empty = new TopoDS_Compound();
                builder.MakeCompound(empty);
                BRep = ShowRect ? _ApplyShapeTransform(frame) : empty;
                return true;
            }

            bool wasCalculating = _CalculatingLayout;
            // Fitting rewrites inherited height, width, spacing and transform properties; the flag
            // keeps those writes out of undo and out of the resize handler.
            _CalculatingLayout = true;
            try { return _MakeFittedText(flags); }
            finally { _CalculatingLayout = wasCalculating; }
        }

        /// <summary>
        /// Closed wire around the unscaled box, from the origin through (BoxWidth, 0) and
        /// (BoxWidth, BoxHeight) back to the origin, in layout coordinates.
        /// </summary>
        private TopoDS_Wire CreateLayoutFrame()
        {
            var p0 = new Pnt(0, 0, 0);
            var p1 = new Pnt(BoxWidth, 0, 0);
            var p2 = new Pnt(BoxWidth, BoxHeight, 0);
            var p3 = new Pnt(0, BoxHeight, 0);
            var wire = new BRepBuilderAPI_MakeWire();
            wire.Add(new BRepBuilderAPI_MakeEdge(p0, p1).Edge());
            wire.Add(new BRepBuilderAPI_MakeEdge(p1, p2).Edge());
            wire.Add(new BRepBuilderAPI_MakeEdge(p2, p3).Edge());
            wire.Add(new BRepBuilderAPI_MakeEdge(p3, p0).Edge());
            return wire.Wire();
        }

        /// <summary>
        /// Two-pass fit used when no glyph fit applies. The text is first built at height 10 with
        /// width scale 1, zero spacing and no transform, and its ink box is measured. Height scale
        /// and width scale are then derived and the text is rebuilt. Example: box 50×20 with
        /// margins 1 gives a 48×18 area. For "AB\nCDE" with TextSpacing 1, maxChars is 3 and
        /// initialWidth is 45. A measured 30×12 without LineGapMm gives scaleHeight 1.5, height 15
        /// and width scale 45/(30×1.5) = 1.
        /// </summary>
        private bool _MakeFittedText(Shape.MakeFlags flags)
        {
            if (TryGetGlyphRectangleFit(out var glyphFit))
            {
                return MakeSpacedRectangle(flags, glyphFit);
            }

            using var spacingLayout = PreserveGlyphSpacingLayout();
            // Set for both base builds and cleared again on every return from this method.
            SkipInternalTransformation = true;
            double boxW = BoxWidth - MarginLeft - MarginRight;
            double boxH = BoxHeight - MarginTop - MarginBottom;
            if (boxW < 0.1) boxW = 0.1;
            if (boxH < 0.1) boxH = 0.1;
            var rectangleContent = GetEffectiveTextContent();
            var lines = rectangleContent.Split('\n');
            int maxChars = 0;
            // Only the longest line matters, because the spacing between its characters is what
            // eats into the box width. Carriage returns are stripped so CRLF input counts the same
            // as LF.
            foreach (var l in lines)
            {
                string line = l.Replace("\r", "");
                if (line.Length > maxChars) maxChars = line.Length;
            }
            // SingleLine_TTF spaces characters with CharSpacing; the other font types use
            // TextSpacing.
            double charSpacing = FontType == TextFontType.SingleLine_TTF ? CharSpacing : TextSpacing;
            double spacingTotal = maxChars * charSpacing;
            double initialWidth = boxW - spacingTotal;
            if (initialWidth < 0.1) initialWidth = 0.1;

            // Saved so a failed measurement can restore everything. On success, spacing and base
            // transform are restored, while Height and Width keep the fitted values.
            double oldH = Height, oldSH = SingleHeight;
            double oldCharSpacing = CharSpacing, oldTextSpacing = TextSpacing;
            double oldW = Width, oldWS = WidthScale;
            double oldScaleX = base.ScaleX, oldScaleY = base.ScaleY;
            double oldSkew = base.SkewAngle, oldSkewY = base.SkewAngleY;
            base.ScaleX = 1.0;
            base.ScaleY = 1.0;
            base.SkewAngle = 0.0;
            base.SkewAngleY = 0.0;
            // Measuring at a fixed height of 10 makes the measured height directly convertible to
            // a scale factor.
            const double measureHeight = 10.0;
            SetHeightInternal(measureHeight);
            SetWidthScaleInternal(1.0);
            CharSpacing = 0;
            // The measurement is taken with no added character spacing; where glyph spacing is not
            // in use, TextSpacing 1 is the neutral value used.
            TextSpacing = UsesGlyphSpacing ? 0 : 1;
            // The text is measured and built straight, not along a path edge.
            PathEdge = null;
            if (!base.MakeInternal(flags) || BRep == null)
            {
                CharSpacing = oldCharSpacing;
                TextSpacing = oldTextSpacing;
                Height = oldH;
                SingleHeight = oldSH;
                Width = oldW;
                WidthScale = oldWS;
                base.ScaleX = oldScaleX;
                base.ScaleY = oldScaleY;
                base.SkewAngle = oldSkew;
                base.SkewAngleY = oldSkewY;
                SkipInternalTransformation = false;
                return false;
            }

            // BRep now holds the unscaled measurement build, so this box is the natural ink size
            // at height 10.
            var bbox = new Bnd_Box();
            BRepBndLib.Add(BRep, bbox);
            double measuredW = 0.1, measuredH = 0.1;
            if (!bbox.IsVoid())
            {
                double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
                bbox.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                measuredW = maxX - minX;
                measuredH = maxY - minY;
            }
            // Degenerate measurements are replaced by 0.1 before being used as divisors.
            if (measuredW < MinScale) measuredW = 0.1;
            if (measuredH < MinScale) measuredH = 0.1;

            // The user's spacing is restored before the final build, so the rebuilt text carries
            // it. Its total width was already subtracted in initialWidth.
            CharSpacing = oldCharSpacing;
            TextSpacing = oldTextSpacing;
            var scaleHeight = FitRectangleHeightScale(boxH, measuredH, rectangleContent);
            SetHeightInternal(measureHeight * scaleHeight);
            // Dividing by the scaled measured width makes the glyph ink, excluding spacing, span
            // initialWidth.
            SetWidthScaleInternal(initialWidth / (measuredW * scaleHeight));
            base.MakeInternal(flags);
            base.ScaleX = oldScaleX;
            base.ScaleY = oldScaleY;
            base.SkewAngle = oldSkew;
            base.SkewAngleY = oldSkewY;
            SkipInternalTransformation = false;
            // The placement uses the ordinary bounding box here rather than the exact one.
            return FinishFittedText(exactGlyphBounds: false);
        }

        /// <summary>
        /// Factor that converts a fitted font height into a visible height. For SingleLine_TTF with
        /// an existing font file it comes from the FreeType cap-height factor and units per em;
        /// otherwise it is 1. The result is multiplied by the length of the image of a vertical
        /// unit vector under this rectangle's ScaleY and X skew, (tan skew, ScaleY). For example,
        /// ScaleY 1 with a 45-degree skew gives a factor of √2 ≈ 1.414.
        /// </summary>
        internal double FontHeightUnitScale
        {
            get
            {
                double scale = 1.0;
                if (FontType == TextFontType.SingleLine_TTF && System.IO.File.Exists(FontPath))
                {
                    const uint Px1000 = 118110u;
                    IntPtr face = FreeTypeFontCache.GetFace(FontPath);
                    if (face != IntPtr.Zero)
                    {
                        FreeTypeFontCache.SetPixelSizesIfNeeded(FontPath, 0, Px1000);
                        if (FreeTypeFontMetrics.TryGetUnitsPerEm(face, out double unitsPerEm))
                            scale = FreeTypeFontCache.GetCapHeightFactor(FontPath, face, Px1000)
                                    * 25.4 / 3000000.0 * unitsPerEm / 64.0;
                    }
                }
                double shear = Math.Tan(SkewAngle * Math.PI / 180.0);
                return scale * Math.Sqrt(ScaleY * ScaleY + shear * shear);
            }
        }

        /// <summary>
        /// Reports the height the glyphs actually get, choosing among three sources: the cached
        /// glyph fit, the configured height for an empty layout, or a fresh measurement of a
        /// detached Text copy built at height 10. Returns false when the copy yields no points or
        /// the result is not a positive finite number.
        /// </summary>
        internal bool TryGetFittedFontHeight(out double height)
        {
            height = 0;
            double baseHeight;
            if (TryGetGlyphRectangleFit(out var glyphFit))
            {
                baseHeight = glyphFit.FontHeight;
            }
            else if (HasEmptyRectangleLayout)
            {
                baseHeight = FontType == TextFontType.SingleLine_TTF ? Height : SingleHeight;
            }
            else
            {
                // A separate Text copy is measured so this object's geometry and properties are
                // not touched.
                var measurement = new Text();
                var measurementParameters = TextParameters.FromText(this);
                measurementParameters.AutoTextEnabled = false;
                measurementParameters.ApplyTo(measurement);
                measurement.TextContent = GetEffectiveTextContent();
                measurement.Height = measurement.SingleHeight = 10;
                measurement.Width = measurement.WidthScale = 1;
                measurement.ScaleX = measurement.ScaleY = 1;
                measurement.SkewAngle = measurement.SkewAngleY = 0;
                measurement.RestoreGlyphSpacingState(
                    GlyphSpacingVersion, SpacingMode, 0, UsesGlyphSpacing ? 0 : 1);
                measurement.HollowText = false;
                measurement.JumpEnabled = false;
                // Dot-matrix text is measured by its display points, other fonts by their polyline
                // vertices.
                var points = FontType == TextFontType.DotMatrix
                    ? ((IDisplayPoint2DProvider)measurement).GetDisplayPoints().ToArray()
                    : measurement.GetDisplayPolylines().SelectMany(line => line).ToArray();
                if (points.Length == 0) return false;
                double measured = points.Max(p => p.Y) - points.Min(p => p.Y);
                if (measured < MinScale) measured = 0.1;
                double available = Math.Max(0.1, BoxHeight - MarginTop - MarginBottom);
                // The measurement was taken at height 10, so 10 × scale is the height that fits
                // the available area.
                baseHeight = 10 * FitRectangleHeightScale(available, measured, measurement.TextContent);
            }
            height = baseHeight * FontHeightUnitScale;
            return double.IsFinite(height) && height > 0;
        }

        private bool TryGetGlyphRectangleFit(out GlyphRectangleFit fit)
        {
            fit = default;
            // Glyph fitting applies only to glyph-spaced text that is not set on an arc; every
            // other case falls back to the two-pass fit.
            if (!UsesGlyphSpacing || ArcEnabled) return false;
            // The fit is reused while DisplaySignature is unchanged, so repeated display and make
            // calls skip the searches.
            if (_GlyphFit.HasValue && _GlyphFitSignature == DisplaySignature)
            {
                fit = _GlyphFit.Value;
                return true;
            }

            var measurement = CreateLinearGlyphMeasurement();
            if (measurement == null) return false;

            double available = Math.Max(0.1, BoxHeight - MarginTop - MarginBottom);
            double width = Math.Max(0.1, BoxWidth - MarginLeft - MarginRight);
            double configured = FontType == TextFontType.SingleLine_TTF ? Height : SingleHeight;
            // Largest height whose measured extent fits the available height. If no height fits,
            // the configured height is returned instead.
            double height = FitGlyphDimension(measurement.Height, available, configured);
            // With a positive fit version, a width factor of 1 is kept whenever it already fits.
            // Otherwise the largest factor that fits is searched for, and with a positive version
            // it is then capped at 1. So only fit version 0 can stretch glyphs wider than their
            // natural width.
            double fontWidth = _RectangleFitVersion > 0
                && measurement.Bounds(height, 1).Width <= width
                ? 1
                : FitGlyphDimension(value => measurement.Bounds(height, value).Width, width);
            if (_RectangleFitVersion > 0) fontWidth = Math.Min(1, fontWidth);
            // An invalid bounds result returns false and leaves the previous cache untouched.
            if (!measurement.Bounds(height, fontWidth).Valid) return false;

            fit = new GlyphRectangleFit(height, fontWidth);
            _GlyphFit = fit;
            _GlyphFitSignature = DisplaySignature;
            return true;
        }

        /// <summary>
        /// Finds the largest value whose extent is at most target, assuming extent grows with
        /// value. It samples 1, 2 and 4 to check for finite results, then doubles an upper bound
        /// until it exceeds target and still grows. If extent is already above target near zero, a
        /// golden-section search finds its minimum; if even that minimum is too large,
        /// unfittableSize is returned. Otherwise 64 bisection steps close in on the answer.
        /// Example: extent(v) = 5v with target 18 starts upper at max(4, 3.6) = 4 (extent 20) and
        /// converges to 3.6.
        /// </summary>
        private static double FitGlyphDimension(Func<double, double> extent, double target,
            double unfittableSize = 1)
        {
            double low = extent(1), middle = extent(2), high = extent(4);
            // A non-finite probe means the extent cannot be searched, and 1 is returned as a
            // neutral factor.
            if (!double.IsFinite(low) || !double.IsFinite(middle) || !double.IsFinite(high)) return 1;
            double upper = Math.Max(4, target / Math.Max(1e-9, Math.Abs(low)));
            double value = extent(upper);
            // At most 128 doublings. The second condition keeps going while doubling no longer
            // increases the extent, so the bracket ends in a region where extent still grows.
            for (int step = 0; step < 128 && (value < target || value <= extent(upper * 0.5)); step++)
            {
                upper *= 2;
                value = extent(upper);
                if (!double.IsFinite(value)) break;
            }
            // No upper bound that both exceeds target and is still growing was found, so 1 is
            // returned.
            if (!double.IsFinite(value) || value < target || value <= extent(upper * 0.5)) return 1;
            double lower = 1e-9;
            // The extent exceeds target even at a near-zero value, meaning part of it does not
            // shrink with the value. The code looks for the value with the smallest extent before
            // bisecting.
            if (extent(lower) > target)
            {
                double left = lower, right = upper;
                double inner = right - (right - left) * 0.6180339887498949;
                double outer = left + (right - left) * 0.6180339887498949;
                double innerValue = extent(inner), outerValue = extent(outer);
                for (int i = 0; i < 64; i++)
                {
                    // The side with the larger value is discarded each step, keeping the interval
                    // around the minimum; 0.618… is the golden-section ratio.
                    if (innerValue < outerValue)
                    {
                        right = outer; outer = inner; outerValue = innerValue;
                        inner = right - (right - left) * 0.6180339887498949;
                        innerValue = extent(inner);
                    }
                    else
                    {
                        left = inner; inner = outer; innerValue = outerValue;
                        outer = left + (right - left) * 0.6180339887498949;
                        outerValue = extent(outer);
                    }
                }
                lower = (left + right) * 0.5;
                // Even the smallest reachable extent is too large, so the caller's fallback is
                // returned.
                if (extent(lower) > target) return unfittableSize;
            }
            // Invariant during these steps: extent(lower) ≤ target < extent(upper). After 64
            // halvings the interval is negligible.
            for (int i = 0; i < 64; i++)
            {
                double candidate = lower + (upper - lower) * 0.5;
                if (extent(candidate) <= target) lower = candidate; else upper = candidate;
            }
            return lower + (upper - lower) * 0.5;
        }

        /// <summary>
        /// Builds the glyph-spaced text at the fitted metrics with the base transform neutralized.
        /// The finally block restores the base transform, SkipInternalTransformation and the four
        /// saved metrics even if the build throws. The result is then placed with exact glyph
        /// bounds.
        /// </summary>
        private bool MakeSpacedRectangle(Shape.MakeFlags flags, GlyphRectangleFit fit)
        {
            using var measurementLayout = PreserveGlyphSpacingLayout();
            var oldMetrics = (Height, SingleHeight, Width, WidthScale);
            var oldTransform = (base.ScaleX, base.ScaleY, base.SkewAngle, base.SkewAngleY);
            bool oldSkip = SkipInternalTransformation;
            bool made;
            try
            {
                SkipInternalTransformation = true;
                base.ScaleX = base.ScaleY = 1;
                base.SkewAngle = base.SkewAngleY = 0;
                InstallFittedGlyphMetrics(fit.FontHeight, fit.FontWidth);
                PathEdge = null;
                // A make that reports success but leaves BRep null still counts as a failure.
                made = base.MakeInternal(flags) && BRep != null;
            }
            finally
            {
                base.ScaleX = oldTransform.Item1; base.ScaleY = oldTransform.Item2;
                base.SkewAngle = oldTransform.Item3; base.SkewAngleY = oldTransform.Item4;
                SkipInternalTransformation = oldSkip;
                InstallFittedGlyphMetrics(oldMetrics.Item1, oldMetrics.Item3, oldMetrics.Item2, oldMetrics.Item4);
            }
            return made && FinishFittedText(exactGlyphBounds: true);
        }

        /// <summary>
        /// Finds the lower-left corner of the built glyphs. For exact dot-matrix output it takes
        /// the smallest X and Y over vertices that do not lie on edges, which are the dots.
        /// Otherwise it uses an exact (AddOptimal) or ordinary bounding box. Returns false when
        /// there are no dots or the box is void.
        /// </summary>
        private bool TryGetRectangleGlyphOrigin(bool exact, out double x, out double y)
        {
            x = y = double.PositiveInfinity;
            if (exact && FontType == TextFontType.DotMatrix)
            {
                using var vertices = new TopExp_Explorer(BRep,
                    TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_EDGE);
                while (vertices.More())
                {
                    var point = BRep_Tool.Pnt(vertices.Current().ToVertex());
                    x = Math.Min(x, point.X);
                    y = Math.Min(y, point.Y);
                    vertices.Next();
                }
                return double.IsFinite(x) && double.IsFinite(y);
            }
            using var bbox = new Bnd_Box();
            if (exact) BRepBndLib.AddOptimal(BRep, bbox, false, false);
            else BRepBndLib.Add(BRep, bbox);
            if (bbox.IsVoid()) return false;
            var min = bbox.CornerMin();
            x = min.X;
            y = min.Y;
            return true;
        }

        /// <summary>
        /// Moves the glyphs so their ink corner sits at (MarginLeft, MarginBottom). Example: ink
        /// minimum (-0.3, 2.1) with margins 1 gives a move of (1.3, -1.1). The untransformed glyphs
        /// and frame are stored as _BaseCompound. The glyphs are then transformed and hatched, the
        /// transformed frame is added when shown, and the engraving backing is attached. Returns
        /// true whenever it is reached.
        /// </summary>
        private bool FinishFittedText(bool exactGlyphBounds)
        {
            if (BRep != null)
            {
                var glyphs = BRep;
                if (TryGetRectangleGlyphOrigin(exactGlyphBounds, out double glyphX, out double glyphY))
                {
                    double dx = MarginLeft - glyphX;
                    double dy = MarginBottom - glyphY;
                    var move = new Trsf();
                    move.SetTranslation(new Vec(dx, dy, 0));
                    var placedGlyphs = new BRepBuilderAPI_Transform(BRep, move, true);
                    // If the translation fails, the unmoved glyphs are used.
                    if (placedGlyphs.IsDone()) glyphs = placedGlyphs.Shape();
                }
                var frame = CreateLayoutFrame();
                var decoration = _ShowRect ? frame : null;
                var combType = new BRep_Builder();
                var comb = new TopoDS_Compound();
                combType.MakeCompound(comb);
                if (glyphs != null) combType.Add(comb, glyphs);
                // The frame is always part of _BaseCompound, even when ShowRect hides it, so
                // transform anchors and base bounds include the full box.
                if (frame != null) combType.Add(comb, frame);
                _BaseCompound = comb;
                // The transform is applied only after _BaseCompound is assigned, because
                // _ApplyShapeTransform reads its anchor from that compound.
                var transformedGlyphs = _ApplyShapeTransform(glyphs);
                var fillable = HatchOutlineIfFillEnabled(transformedGlyphs);
                if (decoration != null)
                {
                    var displayType = new BRep_Builder();
                    var display = new TopoDS_Compound();
                    displayType.MakeCompound(display);
                    if (fillable != null) displayType.Add(display, fillable);
                    displayType.Add(display, _ApplyShapeTransform(decoration));
                    BRep = display;
                }
                else BRep = fillable;

                // A 3D backing model is used only when Enable3D is set and a shape exists. Slope
                // and cylinder models go through AddBackingModel instead of the box-sized
                // projection below.
                var backing = BRep is not null && Engraving.Enable3D ? Engraving.Model3D : null;
                if (backing is not null && backing is not SlopeModel && backing is not CylinderModel)
                {
                    double cx = BoxWidth / 2, cy = BoxHeight / 2;
                    var center = new Pnt(cx, cy, 0);
                    var trsf = Body?.GetTransformation() ?? Trsf.Identity;
                    // The backing is sized to the unscaled box and centred on its middle, in the
                    // body's transformation.
                    var raw = Engraving.Model3D.MakeShape(BoxWidth, BoxHeight, center, trsf);
                    if (raw is not null)
                    {
                        var shape = BRep;
                        var proj = ProjectionHelper.ProjectForEngraving(raw, BRep, Engraving,
                            Body?.GetTransformation() ?? Trsf.Identity);
                        // The projection replaces the glyphs only when it yields at least one
                        // child; otherwise the unprojected shape is kept.
                        if (proj != null && proj.NbChildren() > 0) shape = proj;
                        var t = new BRep_Builder();
                        var comp = new TopoDS_Compound();
                        t.MakeCompound(comp);
                        t.Add(comp, shape);
                        if (Engraving.Model3D.ShouldRender) t.Add(comp, raw);
                        BRep = comp;
                    }
                }
                else
                {
                    BRep = Engraving.AddBackingModel(BRep) ?? BRep;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies this rectangle's mirror, scale and skew around an anchor. For text without glyph
        /// spacing, the anchor is the lower-left corner of _BaseCompound (or BRep); for
        /// glyph-spaced text it is the box origin (0, 0). A point p maps to anchor + M·(p −
        /// anchor), where M = [[sx, tan tx], [tan ty, sy]]. Example: anchor (0, 0) with ScaleX 2
        /// maps (10, 5) to (20, 5), and an X skew of 45 degrees alone maps it to (15, 5).
        /// </summary>
        private TopoDS_Shape _ApplyShapeTransform(TopoDS_Shape input)
        {
            if (input is null) return input;

            double sx = _ScaleX;
            double sy = _ScaleY;
            double tx = TELVIBEX.Common.DoubleExtensions.ToRad(SkewAngle);
            double ty = TELVIBEX.Common.DoubleExtensions.ToRad(SkewAngleY);
            // An identity transform returns the input unchanged, skipping any OCCT work.
            if (Math.Abs(sx - 1.0) <= 1e-12 && Math.Abs(sy - 1.0) <= 1e-12 && Math.Abs(tx) <= 1e-12 && Math.Abs(ty) <= 1e-12)
                return input;

            double cx = 0.0, cy = 0.0;
            if (!UsesGlyphSpacing)
            {
                using var transformedBounds = new Bnd_Box();
                BRepBndLib.AddOptimal(_BaseCompound ?? BRep, transformedBounds, true, false);
                // With no measurable anchor, the input is returned untransformed.
                if (transformedBounds.IsVoid()) return input;
                var min = transformedBounds.CornerMin();
                cx = min.X;
                cy = min.Y;
            }

            TopoDS_Shape transformed = input;

            // Apply mirror transforms on base geometry first.
            if (sx < -1e-9)
            {
                var mirrorX = new Trsf();
                mirrorX.SetMirror(new Ax2(new Pnt(cx, 0, 0), new Dir(1, 0, 0)));
                var xform = new BRepBuilderAPI_Transform(transformed, mirrorX, true);
                if (xform.IsDone())
                {
                    transformed = xform.Shape();
                    sx = -sx;
                    ty = -ty;
                }
            }

            if (sy < -1e-9)
            {
                // The vertical counterpart: flipping about y = cy and then negating sy and tx
                // keeps the combined matrix equal to the requested one.
                var mirrorY = new Trsf();
                mirrorY.SetMirror(new Ax2(new Pnt(0, cy, 0), new Dir(0, 1, 0)));
                var xform = new BRepBuilderAPI_Transform(transformed, mirrorY, true);
                if (xform.IsDone())
                {
                    transformed = xform.Shape();
                    sy = -sy;
                    tx = -tx;
                }
            }

            // Re-checked because mirroring may have turned the remaining transform into the
            // identity, such as a pure mirror with ScaleX -1.
            if (Math.Abs(sx - 1.0) > 1e-12 || Math.Abs(sy - 1.0) > 1e-12 || Math.Abs(tx) > 1e-12 || Math.Abs(ty) > 1e-12)
            {
                var mat = new gp_GTrsf();
                mat.SetValue(1, 1, sx);
                mat.SetValue(1, 2, Math.Tan(tx));
                mat.SetValue(2, 1, Math.Tan(ty));
                mat.SetValue(2, 2, sy);
                mat.SetValue(3, 3, 1.0);

                // Transform around bbox min corner so result stays anchored at that corner.
                var pre = new Trsf();
                pre.SetTranslation(new Vec(-cx, -cy, 0));
                var post = new Trsf();
                post.SetTranslation(new Vec(cx, cy, 0));
                // full = post · mat · pre: translate the anchor to the origin, apply scale and
                // shear, then translate back.
                var full = new gp_GTrsf(post);
                full.Multiply(mat);
                full.Multiply(new gp_GTrsf(pre));

                // A general transform is needed because shear and unequal scale are not rigid
                // motions. On failure, the mirrored shape is returned.
                var xformer = new BRepBuilderAPI_GTransform(transformed, full, true);
                if (xformer.IsDone())
                    transformed = xformer.Shape();
            }

            return transformed;
        }
        #endregion

        #region Public API

        /// <summary> Auto adjust the box size according to the specified char height. </summary>
        public void AutoSizeToText(double textHeight)
        {
            // Sizes the box so the text at textHeight fits exactly inside the margins. Fields are
            // written directly, bypassing the 0.1 threshold of the BoxWidth and BoxHeight setters,
            // with a 0.2 floor applied instead. Empty content or a failed measurement leaves the
            // box unchanged.
            if (string.IsNullOrEmpty(_TextContent)) return;

            if (textHeight < 0.001) textHeight = 0.001; // Use MinScale concept (mm)

            // Example: a natural size of 40×8 with margins 1 gives a 42×10 box.
            if (!MeasureNaturalSize(textHeight, out double naturalW, out double naturalH)) return;

            _BoxWidth = Math.Max(naturalW + MarginLeft + MarginRight, 0.2);
            _BoxHeight = Math.Max(naturalH + MarginTop + MarginBottom, 0.2);
            Invalidate();
            RaisePropertyChanged(nameof(BoxWidth));
            RaisePropertyChanged(nameof(BoxHeight));
            RaisePropertyChanged(nameof(ActualWidth));
            RaisePropertyChanged(nameof(ActualHeight));
        }

        /// <summary>
        /// Runs the measurement with _CalculatingLayout set so its temporary property writes record
        /// no undo and do not resize the box.
        /// </summary>
        private bool MeasureNaturalSize(double textHeight, out double width, out double height)
        {
            bool wasCalculating = _CalculatingLayout;
            _CalculatingLayout = true;
            try { return _MeasureNaturalSize(textHeight, out width, out height); }
            finally { _CalculatingLayout = wasCalculating; }
        }

        /// <summary>
        /// Builds once at textHeight with width scale 1, no path and no base transform, and reports
        /// the ink extent, floored at MinScale. The finally block restores every changed property
        /// and the previous BRep, so the current geometry survives the measurement.
        /// </summary>
        private bool _MeasureNaturalSize(double textHeight, out double width, out double height)
        {
            width = 0.1;
            height = 0.1;

            double oldH = Height, oldSH = SingleHeight;
            double oldW = Width, oldWS = WidthScale;
            var oldShape = BRep;
            var oldPath = PathEdge;
            double oldScaleX = base.ScaleX, oldScaleY = base.ScaleY;
            double oldSkew = base.SkewAngle, oldSkewY = base.SkewAngleY;
            bool oldSkipInternalTransformation = SkipInternalTransformation;
            try
            {
                SkipInternalTransformation = true;
                base.ScaleX = base.ScaleY = 1.0;
                base.SkewAngle = base.SkewAngleY = 0.0;
                SetHeightInternal(textHeight);
                SetWidthScaleInternal(1.0);
                PathEdge = null;
                if (!base.MakeInternal(Shape.MakeFlags.None) || BRep == null)
                    return false;
                using var bbox = new Bnd_Box();
                BRepBndLib.Add(BRep, bbox);
                if (bbox.IsVoid()) return false;
                double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
                bbox.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                width = Math.Max(maxX - minX, MinScale);
                height = Math.Max(maxY - minY, MinScale);
                return true;
            }
            finally
            {
                Height = oldH;
                SingleHeight = oldSH;
                Width = oldW;
                WidthScale = oldWS;
                base.ScaleX = oldScaleX;
                base.ScaleY = oldScaleY;
                base.SkewAngle = oldSkew;
                base.SkewAngleY = oldSkewY;
                SkipInternalTransformation = oldSkipInternalTransformation;
                PathEdge = oldPath;
                BRep = oldShape;
            }
        }

        /// <summary>
        /// Height and SingleHeight are kept equal because the font types read different ones.
        /// </summary>
        private void SetHeightInternal(double h) { Height = h; SingleHeight = h; }
        /// <summary>
        /// Width and WidthScale are paired in the same way.
        /// </summary>
        private void SetWidthScaleInternal(double w) { Width = w; WidthScale = w; }

        /* =====================================================
         *  Text spacing changed → reverse adjust BoxWidth
         *  CharSpacing changed  → reverse adjust BoxWidth
         *  TextContent changed  → detect line count, adjust BoxHeight
         * ===================================================== */

        private void RectangleText_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 如果正在計算佈局 (MakeInternal)、反序列化或還原 Undo，則暫不處理屬性變更邏輯
            // 這會 "卡住" 任何嘗試改變尺寸的屬性變更
            if (_CalculatingLayout || IsDeserializing || (CoreContext.Current?.UndoHandler?.IsRestoring ?? false))
            {
                return;
            }

            // A spacing change resizes the box by delta × longest line length. For example,
            // raising CharSpacing from 1 to 1.5 with a 4-character longest line widens BoxWidth by
            // 2. _Last* is updated first, so the resulting BoxWidth change cannot re-enter with
            // the same delta.
            if (e.PropertyName == nameof(CharSpacing))
            {
                double newVal = CharSpacing;
                double deltaPerChar = newVal - _LastCharSpacing;
                if (Math.Abs(deltaPerChar) > 1e-6)
                {
                    _LastCharSpacing = newVal;
                    UpdateBoxWidthBySpacing(deltaPerChar);
                }
            }
            else if (e.PropertyName == nameof(TextSpacing))
            {
                double newVal = TextSpacing;
                double deltaPerChar = newVal - _LastTextSpacing;
                if (Math.Abs(deltaPerChar) > 1e-6)
                {
                    _LastTextSpacing = newVal;
                    UpdateBoxWidthBySpacing(deltaPerChar);
                }
            }

            // With a positive fit version, content changes only update the line count and never
            // resize the box.
            if (e.PropertyName == nameof(TextContent))
            {
                int newCount = GetLineCount(TextContent);
                if (_RectangleFitVersion > 0)
                {
                    _LastLineCount = newCount;
                    return;
                }
                if (newCount != _LastLineCount)
                {
                    // Guards the division below against a count of zero.
                    if (_LastLineCount < 1) _LastLineCount = 1;

                    // Calculate current content height
                    double availH = BoxHeight - MarginTop - MarginBottom;
                    if (availH < 1e-1) availH = 1e-1;

                    // Estimate height per line based on PREVIOUS content
                    double heightPerLine = availH / _LastLineCount;

                    // Estimate height added/removed
                    double deltaHeight = (newCount - _LastLineCount) * heightPerLine;

                    // New BoxHeight
                    double newBoxHeight = this.BoxHeight + deltaHeight;

                    // Ensure it doesn't shrink smaller than minimal single line
                    double minH = heightPerLine + MarginTop + MarginBottom;
                    if (newBoxHeight < minH) newBoxHeight = minH;

                    // Assigned through the setter, so the change records undo and notifies, since
                    // _CalculatingLayout is false here.
                    this.BoxHeight = newBoxHeight;
                    _LastLineCount = newCount;
                }
            }
        }
        /* -----------------------------------------------------
         *  Calculate the maximum line character count
         *  → Character gap change = maximum character count × change amount → rectangle width adjustment
         * ----------------------------------------------------- */
        private void UpdateBoxWidthBySpacing(double deltaPerChar)
        {
            // Glyph-spaced text keeps its box width; spacing is absorbed by the glyph fit instead.
            if (UsesGlyphSpacing) return;
            // 找最大字數的一行（以 \n 拆段後取字串長度）
            var lines = (TextContent ?? "")
                         .Split('\n');
            int maxChars = 0;
            foreach (var l in lines)
            {
                string line = l.Replace("\r", "");
                if (line.Length > maxChars)
                    maxChars = line.Length;
            }

            if (maxChars > 0)
            {
                double deltaWidth = maxChars * deltaPerChar;
                double newW = this.BoxWidth + deltaWidth;
                // The width never drops below 1 from spacing changes, even when spacing is reduced
                // sharply.
                if (newW < 1.0) newW = 1.0; // 最小寬度
                BoxWidth = newW;
            }
        }

        /* Get the number of lines */
        private int GetLineCount(string text)
        {
            // Null or empty text counts as one line; a trailing newline adds a line, so "a\n"
            // gives 2.
            if (string.IsNullOrEmpty(text)) return 1;
            return text.Split('\n').Length;
        }

        #endregion

        /// <summary>
        /// The frame counts as one decoration only while it is visible.
        /// </summary>
        protected override int TextDecorationCount => ShowRect ? 1 : 0;

        // Graphics may draw the frame itself. Keep this hook stable so graphics callers do not
        // need Preview/Display-specific overloads or duplicated display geometry.
        protected internal override System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetUngappedDisplayPolylines()
        {
            // NaN tolerance means no chord tolerance is derived; the glyph builders then use their
            // own default.
            return BuildManagedRectangleText(double.NaN, ShowRect);
        }

        public override System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetBooleanPolylines(double localTolerance)
        {
            // Boolean ext/hole selection follows visible paths only.
            return JumpTextWithDecoration(BuildManagedRectangleText(localTolerance, ShowRect));
        }

        internal override System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetTextFillContours()
            => GetDirectHatchContours();

        /// <summary>
        /// Direct glyph contours for hatch fill. The rectangle frame is a border, not filled text.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetDirectHatchContours()
        {
            return BuildManagedRectangleText(double.NaN, false);
        }

        /// <summary>
        /// The 2D counterpart of MakeInternal, choosing between the same cases in the same order:
        /// empty layout (frame only), glyph fit, single-line SHX, and otherwise an outline or TTF
        /// fit. Each branch returns polylines already placed at the margins and transformed. An
        /// empty array is returned when the font cannot be prepared or yields nothing.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> BuildManagedRectangleText(
            double localTolerance, bool includeFrame)
        {
            if (HasEmptyRectangleLayout)
            {
                if (!includeFrame) return System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();
                // For an empty layout the frame is a closed five-point ring, the first point
                // repeated, transformed like the glyphs would be.
                return Text.ApplyPost2DTransformAroundAnchor(new[] {
                    new TELVIBEX.Occt.Pnt2d[] { new(0, 0), new(BoxWidth, 0), new(BoxWidth, BoxHeight), new(0, BoxHeight), new(0, 0) }
                }, ScaleX, ScaleY, TELVIBEX.Common.DoubleExtensions.ToRad(SkewAngle),
                TELVIBEX.Common.DoubleExtensions.ToRad(SkewAngleY));
            }
            if (TryGetGlyphRectangleFit(out var glyphFit))
            {
                return BuildManagedSpacedRectangle(glyphFit, localTolerance, includeFrame);
            }
            if (FontType == TextFontType.SingleLine_SHX)
            {
                return BuildManagedSingleLineRectangle(includeFrame);
            }
            if (!_TryPrepareDisplay(out var d)) return System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();
            double boxW = BoxWidth - MarginLeft - MarginRight;
            double boxH = BoxHeight - MarginTop - MarginBottom;
            if (boxW < 0.1) boxW = 0.1;
            if (boxH < 0.1) boxH = 0.1;
            var rectangleContent = GetEffectiveTextContent();
            // Match SingleText: TextSpacing is the distance between adjacent glyph cells, measured
            // from one cell left edge to the next (I/L/J narrow glyphs are padded to that pitch).
            var lines = rectangleContent.Split('\n');
            int maxChars = 0;
            foreach (var l in lines)
            {
                string line = l.Replace("\r", "");
                if (line.Length > maxChars) maxChars = line.Length;
            }
            double charSpacing = FontType == TextFontType.SingleLine_TTF ? CharSpacing : TextSpacing;
            double spacingTotal = maxChars * charSpacing;
            double initialWidth = boxW - spacingTotal;
            if (initialWidth < 0.1) initialWidth = 0.1;
            // The glyphs are first built at a small design height with a fixed font height
            // override of 10. mW and mH are then treated as the ink extents at height 10, as in
            // the 3D two-pass fit.
            const uint px1000 = 118110u;
            double capFactor = FreeTypeFontCache.GetCapHeightFactor(_FontPath, d.FacePtr, px1000);
            double capTargetH = MinScale * capFactor;
            double designH = capTargetH * 0.084666666666666668;
            var designPolys = BuildLinearOrArcPolylines(d.Text, d.FacePtr, designH, 1.0, d.ShearFactor,
                0, 0, TextJustification.Left, double.NaN, 10);
            if (designPolys is null || designPolys.Count == 0) return System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();
            BboxOf(designPolys, out _, out _, out double mW, out double mH);
            if (mW < MinScale) mW = 0.1;
            if (mH < MinScale) mH = 0.1;
            // Same derivation as _MakeFittedText: fontH is 10 × the height scale, and the width
            // factor makes the scaled ink span initialWidth.
            var scaleHeight = FitRectangleHeightScale(boxH, mH, rectangleContent);
            double fontH = 10.0 * scaleHeight;
            double measW = mW * scaleHeight;
            double scaleX = initialWidth / measW;

            double fitH = 0.084666666666666668 * (fontH / 10000.0 * capFactor);
            double fitW = scaleX;
            // A raw chord tolerance is derived only for a finite positive tolerance that accounts
            // for the final scale and skew; otherwise NaN is passed.
            double fitRawTol = double.IsFinite(localTolerance) && localTolerance > 0
                ? Text.GetRawGlyphTolerance(localTolerance, fitH, fitW, d.ShearFactor,
                    ScaleX, ScaleY, SkewAngle.ToRad(), SkewAngleY.ToRad())
                : double.NaN;
            var polys = BuildLinearOrArcPolylines(d.Text, d.FacePtr, fitH, fitW, d.ShearFactor,
                rawChordTolerance: fitRawTol, fontHeightOverride: fontH);
            if (polys is null || polys.Count == 0) return System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();

            return PlaceRectangleGlyphs(polys, includeFrame);
        }

        /// <summary>
        /// SHX variant of the two-pass fit, done on a detached Text copy. The copy is measured at
        /// height 10 with neutral text spacing, then given the fitted height, a width scale that
        /// makes the ink span the width left after spacing, and the user's spacing, and rebuilt.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> BuildManagedSingleLineRectangle(
            bool includeFrame)
        {
            var unplaced = new Text();
            var unplacedParameters = TextParameters.FromText(this);
            unplacedParameters.AutoTextEnabled = false;
            unplacedParameters.ApplyTo(unplaced);
            unplaced.TextContent = GetEffectiveTextContent();
            unplaced.Height = unplaced.SingleHeight = 10;
            unplaced.WidthScale = 1;
            unplaced.RestoreGlyphSpacingState(
                GlyphSpacingVersion, SpacingMode, CharSpacing, UsesGlyphSpacing ? 0 : 1);
            if (!unplaced.TryBuildSingleLineDisplayPolylines(out var designPolys))
                return System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();

            BboxOf(designPolys, out _, out _, out double width, out double height);
            width = Math.Max(0.1, width);
            height = Math.Max(0.1, height);
            double availableWidth = Math.Max(0.1, BoxWidth - MarginLeft - MarginRight);
            double availableHeight = Math.Max(0.1, BoxHeight - MarginTop - MarginBottom);
            // Split always returns at least one element, so Max does not throw even for empty
            // content.
            int maxChars = (GetEffectiveTextContent() ?? "").Replace("\r", "").Split('\n')
                .Max(line => line.Length);
            // Width left for ink after maxChars × TextSpacing is reserved, floored at 0.1.
            double cellPitch = Math.Max(0.1, availableWidth - maxChars * TextSpacing);
            var scale = FitRectangleHeightScale(availableHeight, height, unplaced.TextContent);
            unplaced.Height = unplaced.SingleHeight = 10.0 * scale;
            unplaced.WidthScale = cellPitch / (width * scale);
            unplaced.RestoreGlyphSpacingState(
                GlyphSpacingVersion, SpacingMode, CharSpacing, TextSpacing);
            if (!unplaced.TryBuildSingleLineDisplayPolylines(out var polys))
                return System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();

            return PlaceRectangleGlyphs(polys, includeFrame);
        }

        /// <summary>
        /// Builds glyphs at an already-computed glyph fit. For SingleLine_TTF the fitted height is
        /// converted into the builder's unit using the prepared font's unit scale and font height.
        /// SHX installs the fit on a detached copy. Any other font type produces no glyphs, so only
        /// the frame can appear.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> BuildManagedSpacedRectangle(
            GlyphRectangleFit fit, double localTolerance, bool includeFrame)
        {
            System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> glyphs;
            if (FontType == TextFontType.SingleLine_TTF)
            {
                if (!_TryPrepareDisplay(out var d)) return System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();
                double fontH = d.UnitScale / d.FontHeight * fit.FontHeight;
                double rawTol = double.IsFinite(localTolerance) && localTolerance > 0
                    ? Text.GetRawGlyphTolerance(localTolerance, fontH, fit.FontWidth, d.ShearFactor,
                        ScaleX, ScaleY, SkewAngle.ToRad(), SkewAngleY.ToRad())
                    : double.NaN;
                glyphs = BuildLinearOrArcPolylines(d.Text, d.FacePtr, fontH, fit.FontWidth, d.ShearFactor,
                    rawChordTolerance: rawTol, fontHeightOverride: fit.FontHeight);
            }
            else if (FontType == TextFontType.SingleLine_SHX)
            {
                var unplaced = new Text();
                var unplacedParameters = TextParameters.FromText(this);
                unplacedParameters.AutoTextEnabled = false;
                unplacedParameters.ApplyTo(unplaced);
                unplaced.TextContent = GetEffectiveTextContent();
                unplaced.InstallFittedGlyphMetrics(fit.FontHeight, fit.FontWidth);
                if (!unplaced.TryBuildSingleLineDisplayPolylines(out glyphs))
                    return System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();
            }
            else
            {
                glyphs = System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();
            }
            return PlaceRectangleGlyphs(glyphs, includeFrame);
        }

        /// <summary>
        /// Shifts all glyph points so their ink corner lands at (MarginLeft, MarginBottom), appends
        /// the closed frame if requested, then applies scale and skew around (0, 0), the box
        /// origin. With an empty glyph list the bounds are zero and the offsets are just the
        /// margins.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> PlaceRectangleGlyphs(
            System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> glyphs, bool includeFrame)
        {
            BboxOf(glyphs, out double minX, out double minY, out _, out _);
            double offX = MarginLeft - minX;
            double offY = MarginBottom - minY;
            var placed = new System.Collections.Generic.List<TELVIBEX.Occt.Pnt2d[]>(
                glyphs.Count + (includeFrame ? 1 : 0));
            foreach (var poly in glyphs)
            {
                var q = new TELVIBEX.Occt.Pnt2d[poly.Length];
                for (int i = 0; i < poly.Length; i++) q[i] = new(poly[i].X + offX, poly[i].Y + offY);
                placed.Add(q);
            }
            if (includeFrame)
                placed.Add(new TELVIBEX.Occt.Pnt2d[] {
                    new(0,0), new(BoxWidth,0), new(BoxWidth,BoxHeight), new(0,BoxHeight), new(0,0)});
            double skewX = SkewAngle.ToRad(), skewY = SkewAngleY.ToRad();
            return Text.ApplyPost2DTransformAroundAnchor(placed, ScaleX, ScaleY, skewX, skewY, 0, 0);
        }

        /// <summary>
        /// Axis-aligned bounds of all points. When there are no points, position and size all come
        /// back as 0.
        /// </summary>
        private static void BboxOf(System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> polys,
            out double x, out double y, out double w, out double h)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var poly in polys)
                foreach (var pt in poly)
                {
                    if (pt.X < minX) minX = pt.X;
                    if (pt.Y < minY) minY = pt.Y;
                    if (pt.X > maxX) maxX = pt.X;
                    if (pt.Y > maxY) maxY = pt.Y;
                }
            if (minX > maxX || minY > maxY) { x = y = 0; w = h = 0; return; }
            x = minX; y = minY; w = maxX - minX; h = maxY - minY;
        }

        /// <summary>
        /// With a positive fit version the bounds are the transformed box corners alone, since the
        /// glyphs are fitted inside the box. With version 0 the bounds come from base for
        /// glyph-spaced dot matrix, and otherwise from the actual display polylines, which are
        /// empty when there is no ink.
        /// </summary>
        public override DisplayBounds2D GetDisplayBounds()
        {
            if (_RectangleFitVersion > 0)
            {
                // Fitted glyph placement has already accounted for actual ink; RectangleFit=0 keeps
                // the legacy spacing-driven layout and therefore falls through to measurement below.
                BboxOf(Text.ApplyPost2DTransformAroundAnchor(new[] { new[] {
                    new Pnt2d(0,0), new(BoxWidth,0), new(BoxWidth,BoxHeight), new(0,BoxHeight) } },
                    ScaleX, ScaleY, TELVIBEX.Common.DoubleExtensions.ToRad(SkewAngle),
                    TELVIBEX.Common.DoubleExtensions.ToRad(SkewAngleY)), out var x, out var y, out var w, out var h);
                return new(x, y, x + w, y + h);
            }
            if (UsesGlyphSpacing && FontType == TextFontType.DotMatrix)
                return base.GetDisplayBounds(); // matches the dot-matrix draw wider-font geometry.
            var polys = GetDisplayPolylines();
            if (polys is null || polys.Count == 0) return DisplayBounds2D.Empty;
            BboxOf(polys, out var mx, out var my, out var mw, out var mh);
            return mw <= 0 || mh <= 0 ? DisplayBounds2D.Empty : new(mx, my, mx + mw, my + mh);
        }

        /// <summary>
        /// Returns the factor that scales a height-10 measurement into the available height.
        /// Without LineGapMm it is simply available / measured. With a gap, the gaps between the
        /// first and last occupied rows are reserved first, and the remainder is divided by the
        /// glyph extent measured with zero gap. Example: available 18, occupied rows 0 to 2 and a
        /// gap of 2 reserve 4; a glyph extent of 30 gives 14/30 ≈ 0.467.
        /// </summary>
        double FitRectangleHeightScale(double available, double measured, string content)
        {
            if (!LineGapMm.HasValue) return available / measured;
            // A row is occupied when it has visible characters, or when it is non-empty and
            // underlined, since the underline is drawn even under spaces.
            bool Occupied(string line) => !string.IsNullOrWhiteSpace(line)
                || (IsUnderline && line.Length > 0);
            var lines = (content ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            int first = Array.FindIndex(lines, Occupied), last = Array.FindLastIndex(lines, Occupied);
            // This also covers content with no occupied rows, where both indices are -1.
            if (last <= first) return available / measured; // One physical row has no gap to fit.
            // Blank rows between occupied rows are included in the count, so each one also
            // reserves a gap.
            double gapTotal = Math.Max(0, last - first) * LineGapMm.Value;
            var probe = new Text();
            var probeParameters = TextParameters.FromText(this);
            probeParameters.AutoTextEnabled = false;
            probeParameters.ApplyTo(probe);
            probe.TextContent = content;
            probe.Height = probe.SingleHeight = 10;
            probe.Width = probe.WidthScale = 1;
            probe.RestoreGlyphSpacingState(
                GlyphSpacingVersion, SpacingMode, 0, UsesGlyphSpacing ? 0 : 1);
            // The probe is measured with no line gap so its extent is pure glyph height, keeping
            // the reserved gaps from being counted twice.
            probe.LineGapMm = 0;
            probe.ScaleX = probe.ScaleY = 1;
            probe.SkewAngle = probe.SkewAngleY = 0;
            probe.HollowText = false;
            probe.JumpEnabled = false;
            var points = probe.GetDisplayPolylines().SelectMany(path => path).ToArray();
            double glyphExtent = points.Length == 0
                ? measured
                : points.Max(p => p.Y) - points.Min(p => p.Y);
            // A probe extent that is NaN or near zero falls back to the simple ratio. Otherwise
            // the scale never drops below 0.0001, even when the gaps exceed the available height.
            return !(glyphExtent > 1e-9) ? available / measured
                : Math.Max(0.0001, (available - gapTotal) / glyphExtent);
        }

        // RectangleText only adds its own layout values. Do not duplicate base/Text
        // fields here; the coordinator flattens the inheritance chain exactly once.
        private protected override IEnumerable<TextDataField> PreparedTextFields
            => base.PreparedTextFields.Concat(new[] {
                TextDataField.BoxWidth, TextDataField.BoxHeight,
                TextDataField.MarginLeft, TextDataField.MarginRight,
                TextDataField.MarginTop, TextDataField.MarginBottom,
                TextDataField.ShowRect });

        /// <summary>
        /// Reads prepared values straight from the backing fields. Scale, skew and mirror fields
        /// are answered from this rectangle's own copies instead of base's, and mirror and flip are
        /// derived from the signs.
        /// </summary>
        private protected override object ReadPreparedTextData(TextDataField field) => field switch
        {
            TextDataField.BoxWidth => _BoxWidth,
            TextDataField.BoxHeight => _BoxHeight,
            TextDataField.MarginLeft => _MarginLeft,
            TextDataField.MarginRight => _MarginRight,
            TextDataField.MarginTop => _MarginTop,
            TextDataField.MarginBottom => _MarginBottom,
            TextDataField.ShowRect => _ShowRect,
            TextDataField.ScaleX => _ScaleX,
            TextDataField.ScaleY => _ScaleY,
            TextDataField.SkewAngle => _SkewAngle,
            TextDataField.SkewAngleY => _SkewAngleY,
            TextDataField.IsMirrored => _ScaleX < 0,
            TextDataField.IsFlippedY => _ScaleY < 0,
            _ => base.ReadPreparedTextData(field)
        };

        /// <summary>
        /// Writes prepared values without undo, Invalidate or notifications. IsMirrored and
        /// IsFlippedY change only the sign of the current scale, so if ScaleX or ScaleY is
        /// installed after them, the sign of that installed value wins.
        /// </summary>
        private protected override void InstallPreparedTextData(TextDataField field, object value)
        {
            switch (field)
            {
                case TextDataField.BoxWidth: _BoxWidth = (double)value; break;
                case TextDataField.BoxHeight: _BoxHeight = (double)value; break;
                case TextDataField.MarginLeft: _MarginLeft = (double)value; break;
                case TextDataField.MarginRight: _MarginRight = (double)value; break;
                case TextDataField.MarginTop: _MarginTop = (double)value; break;
                case TextDataField.MarginBottom: _MarginBottom = (double)value; break;
                case TextDataField.ShowRect: _ShowRect = (bool)value; break;
                case TextDataField.ScaleX: _ScaleX = (double)value; break;
                case TextDataField.ScaleY: _ScaleY = (double)value; break;
                case TextDataField.SkewAngle: _SkewAngle = (double)value; break;
                case TextDataField.SkewAngleY: _SkewAngleY = (double)value; break;
                case TextDataField.IsMirrored:
                    _ScaleX = (bool)value ? -Math.Abs(_ScaleX) : Math.Abs(_ScaleX); break;
                case TextDataField.IsFlippedY:
                    _ScaleY = (bool)value ? -Math.Abs(_ScaleY) : Math.Abs(_ScaleY); break;
                default: base.InstallPreparedTextData(field, value); break;
            }
        }

        /// <summary>
        /// Extends a draft of pending changes. With fit version 0, when the content changes line
        /// count and the draft does not already set BoxHeight, the draft gets the same BoxHeight
        /// the handler would compute. Any margins pending in the draft are used in that
        /// calculation.
        /// </summary>
        private protected override Dictionary<TextDataField, object> PrepareGlyphSpacingDraft(
            IReadOnlyDictionary<TextDataField, object> values)
        {
            var changes = base.PrepareGlyphSpacingDraft(values);
            if (_RectangleFitVersion == 0 && changes.TryGetValue(TextDataField.TextContent, out var rawContent)
                && rawContent is string content && content != TextContent
                && !changes.ContainsKey(TextDataField.BoxHeight))
            {
                int lineCount = GetLineCount(TextContent), nextLineCount = GetLineCount(content);
                if (lineCount != nextLineCount)
                {
                    // A pending margin in the draft takes precedence over the current field.
                    double marginTop = (double?)(changes.GetValueOrDefault(TextDataField.MarginTop) ?? _MarginTop) ?? _MarginTop;
                    double marginBottom = (double?)(changes.GetValueOrDefault(TextDataField.MarginBottom) ?? _MarginBottom) ?? _MarginBottom;
                    double oldContentHeight = Math.Max(0.1, _BoxHeight - marginTop - marginBottom);
                    double heightPerLine = oldContentHeight / lineCount;
                    // Same rule as the handler: grow or shrink by whole line heights, but never
                    // below one line plus margins.
                    double fittedHeight = Math.Max(
                        _BoxHeight + (nextLineCount - lineCount) * heightPerLine,
                        heightPerLine + marginTop + marginBottom);
                    changes[TextDataField.BoxHeight] = fittedHeight;
                }
            }
            return changes;
        }

        // Preserve the original reset of cached text-spacing deltas after restore.
        private protected override void PreparedTextRawInstalled()
        {
            // After prepared data is installed, the spacing and line-count trackers are resynced
            // so the handler's next deltas start from the installed values.
            _LastCharSpacing = CharSpacing;
            _LastTextSpacing = TextSpacing;
            _LastLineCount = GetLineCount(TextContent);
        }
    }
}
