/*
 * Builds and measures a text shape from its effective text content. The constructor and
 * OnDeserialized set up a timer-driven auto-text controller, and each property setter records undo
 * and invalidates. MakeInternal keeps a per-index character cache in step with the text and
 * dispatches to a TTF, dot-matrix, JSF or SHX builder. It then records a 2D base box, applies
 * skew, scale and mirror about the box's lower-left corner, hatches or jumps the outline, and may
 * combine it with a 3D backing model. GetDimensions and SetDimensions measure that result and
 * rescale the size fields toward a target box, and Invalidate drops the cached boxes and paths so
 * the next query rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Core.Auxiliary;
using IxMilia.Shx;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes
{
  public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
  {
    /// <summary>
    /// New objects start at 1. OnBeginDeserializing resets it to 0, so a file that does not store
    /// this member loads as 0, and OnDeserialized then converts both skew angles with ToDeg.
    /// </summary>
    [SerializeMember]
    private int _SkewAngleUnitVersion { get; set; } = 1;
    private List<AutoTextConfig> _AutoTextList = new List<AutoTextConfig>();
    private double _TextSpacing = 1;
    private double _LineSpacing = 27;
    private string _DotMatrixFontPath = "";
    private double _ArcDiameter = 10; // 圆弧直径
    private double _ArcBaseAngle = 90;    // 起始角度（度）
    private double _ArcAngleLimit = 180;  // 最大角度限制（度）
    private TextSpacingMode _SpacingMode = TextSpacingMode.Edge; // 间隔模式
    protected string _TextContent = "";
    public string _FontPath = "";
    [SerializeMember]
    public EngravingConfig Engraving { get; set; } = new EngravingConfig();

    [SerializeMember]
    public double FixedTextWidth { get; set; } = 10.0; 

    [SerializeMember]
    public List<SplitStringEntry> SplitStringEntries { get; set; } = new List<SplitStringEntry>();

    private double _Height = 10;
    private double _SingleHeight = 10;
    private double _Width = 1;
    private double _WidthScale = 1;
    private double _ScaleX = 1;
    private double _ScaleY = 1;

    // 增量缓存管理

    private Dictionary<int, TextCharacterCache> _CharacterCache = new Dictionary<int, TextCharacterCache>();

    /// <summary>
    /// Multiplies the cursor X before it becomes an arc angle in _ArcTransform and _PlaceOnArc. At
    /// 1.0 a cursor distance equals the arc length along the circle of radius _ArcDiameter/2.
    /// </summary>
    private double _CurArcCursorScale = 1.0;

    private long _DisplayPolyCacheSig = -1L;
    private long _DisplayBoundsSig = -1L;
    private long _DotDisplaySignature = -1L;

    /// <summary>
    /// This is nullable so loaded files can be told apart. New objects start at false, while
    /// OnBeginDeserializing sets null, so a file lacking the member leaves it null.
    /// </summary>
    private bool? _OtherIsBold = false;

    /// <summary>
    /// Same rule as _OtherIsBold: false for new objects, null after loading a file that does not
    /// store it.
    /// </summary>
    private bool? _OtherIsItalic = false;

    /// <summary>
    /// New objects use version 1. OnBeginDeserializing sets 0, so older files load as 0, and the
    /// CharSpacing setter calls UpgradeEditedGlyphSpacing before it stores a new spacing.
    /// </summary>
    private int _GlyphSpacingVersion = 1;

    private double _JumpSize = 0.05;

    /// <summary>文本行间距（毫米）。</summary>
    private double? _LineGapMm = 0.30;

    /// <summary>
    /// Field initializers run before the constructor body, so this captures the static construction
    /// depth once at creation. When true, the auto-text tick callback does nothing.
    /// </summary>
    private bool _PreparedTextDetached = _PreparedConstructionDepth > 0;

    /// <summary>
    /// The controller is created with the tick callback before the default auto-text config is
    /// chosen and UpdateAutoTextTimer is called.
    /// </summary>
    public Text() : base()
    {
      _Controller = new DynamicTextController(_AutoTextTickCallback);
      if (Engraving == null) Engraving = new EngravingConfig();
      InitializeDefaultAutoText();
      UpdateAutoTextTimer();
    }

    /// <summary>
    /// Recomputes the effective text on each tick and invalidates only when it differs ordinally
    /// from the last rendered string. For example, a change from "10:01" to "10:02" triggers
    /// InvalidateRuntime, while an identical string returns early with no rebuild.
    /// </summary>
    private void _AutoTextTickCallback()
    {
      if (_PreparedTextDetached || !AutoTextEnabled) return;
      var auto = GetEffectiveTextContent();
      if (string.Equals(auto, _LastRenderedAutoText, StringComparison.Ordinal))
        return;
      _LastRenderedAutoText = auto;
      InvalidateRuntime();
    }

    /// <summary>
    /// Outside a prepared construction (depth 0), this reuses the first global config. If there is
    /// none, it creates one named from the localized "AutoText_DefaultName" with 1 and registers it
    /// globally. Inside a prepared construction it always makes a private config and leaves the
    /// global list untouched.
    /// </summary>
    private void InitializeDefaultAutoText()
    {
      var config = _PreparedConstructionDepth == 0
        ? AutoTextConfig.GlobalConfigs.FirstOrDefault()
        : null;
      if (config == null)
      {
        config = new AutoTextConfig { Name = Tr.F("AutoText_DefaultName", 1) };
        if (_PreparedConstructionDepth == 0)
          AutoTextConfig.GlobalConfigs.Add(config);
      }
      _AutoText = config;
      SyncAutoTextSubscription();
    }

    public override ShapeType ShapeType => ShapeType.Sketch;

    // 工厂方法
    public static Text Create(string text, string font, string fontcn, string fonten, double height, double singleheight, double width)
    {
      // The object initializer runs after the constructor, so auto-text setup has already happened
      // before the content, font paths and sizes are assigned.
      return new Text
      {
        TextContent = text,
        _FontPath = font,
        _CnFontPath = fontcn,
        _EnFontPath = fonten,
        Height = height,
        SingleHeight = singleheight,
        Width = width
      };
    }
    /// <summary>
    /// Marker fields are set to 0 and optional flags to null before members are read. Any value
    /// present in the stream overwrites them, so afterwards 0 or null means the file did not
    /// contain that member.
    /// </summary>
    public override void OnBeginDeserializing(SerializationContext context)
    {
      base.OnBeginDeserializing(context);
      _SkewAngleUnitVersion = 0;
      _LineGapMm = null;
      _GlyphSpacingVersion = 0;
      _OtherIsBold = null;
      _OtherIsItalic = null;
    }

    /// <summary>
    /// The skew angles are converted only when the version marker is still 0, then the marker is
    /// set to 1 so the conversion cannot repeat. Any existing controller is disposed and replaced,
    /// a null auto-text list is restored to empty, and the subscription and timer are refreshed.
    /// </summary>
    public override void OnDeserialized(SerializationContext context)
    {
      base.OnDeserialized(context);
      if (_SkewAngleUnitVersion == 0)
      {
        _SkewAngle = _SkewAngle.ToDeg();
        _SkewAngleY = _SkewAngleY.ToDeg();
        _SkewAngleUnitVersion = 1;
      }
      _Controller?.Dispose();
      _Controller = new DynamicTextController(_AutoTextTickCallback);
      if (_AutoTextList == null)
        _AutoTextList = new List<AutoTextConfig>();
      SyncAutoTextSubscription();
      UpdateAutoTextTimer();
    }

    /// <summary>
    /// Unsubscribes from the static ConfigChanged event only if subscribed, because a static event
    /// keeps a delegate to this instance alive. The controller is disposed and nulled before base
    /// removal.
    /// </summary>
    public override void Remove()
    {
      if (_AutoTextSubscribed)
      {
        AutoTextConfig.ConfigChanged -= OnAutoTextConfigChanged;
        _AutoTextSubscribed = false;
      }
      _Controller?.Dispose();
      _Controller = null;
      base.Remove();
    }

    /// <summary>
    /// Only CodeBase instances read the stored flag. Any other text derives the value from FontType
    /// being DotMatrix, so the setter has no visible effect on them.
    /// </summary>
    public bool IsPointCloudMode { get => this is CodeBase ? _IsPointCloudMode : _FontType == TextFontType.DotMatrix; protected set { _IsPointCloudMode = value; } }

    public bool IsWireCloudMode { get; protected set; } = false;
    /// <summary>
    /// NaN and infinities throw. A change of 1e-6 or less is ignored entirely, with no undo entry
    /// and no rebuild.
    /// </summary>
    [SerializeMember]
    public double CharSpacing
    {
      get => _CharSpacing;
      set
      {
        if (!double.IsFinite(value))
          throw new ArgumentOutOfRangeException(nameof(value));
        if (Math.Abs(_CharSpacing - value) > 0.000001)
        {
          SaveUndo(nameof(CharSpacing));
          UpgradeEditedGlyphSpacing();
          _CharSpacing = value;
          Invalidate();
          RaisePropertyChanged(nameof(CharSpacing));
        }
      }
    }

    //原始字体路径（用于保存）
    [SerializeMember]
    public string OriginalRegularFontPath
    {
      get => _OriginalRegularFontPath;
      set
      {
        if (_OriginalRegularFontPath != value)
        {
          SaveUndo(nameof(OriginalRegularFontPath));
          _OriginalRegularFontPath = value;
          Invalidate();
          RaisePropertyChanged(nameof(OriginalRegularFontPath));
        }
      }
    }

    /// <summary>
    /// ApplyBoldSwitch runs after the field is updated and before Invalidate.
    /// </summary>
    [SerializeMember]
    public bool IsBold
    {
      get { return _IsBold; }
      set
      {
        if (_IsBold != value)
        {
          SaveUndo(nameof(IsBold));
          _IsBold = value;
          ApplyBoldSwitch(value);
          Invalidate();
          RaisePropertyChanged(nameof(IsBold));
        }
      }
    }

    [SerializeMember]
    public bool IsUnderline
    {
      get { return _IsUnderline; }
      set
      {
        if (_IsUnderline != value)
        {
          SaveUndo(nameof(IsUnderline));
          _IsUnderline = value;
          Invalidate();
          RaisePropertyChanged(nameof(IsUnderline));
        }
      }
    }

    /// <summary>
    /// Unlike the other setters this does not call Invalidate. During deserialization it only
    /// stores the value and skips ApplyAlignmentRotation from the old to the new alignment.
    /// </summary>
    [SerializeMember]
    public TextAlignment Alignment
    {
      get { return _Alignment; }
      set
      {
        if (_Alignment != value)
        {
          SaveUndo(nameof(Alignment));
          var old = _Alignment;
          _Alignment = value;
          if (!IsDeserializing)
            ApplyAlignmentRotation(old, value);
          RaisePropertyChanged(nameof(Alignment));
        }
      }
    }

    /// <summary>
    /// 获取文本图形的宽和高（用于缩放）
    /// </summary>
    public void GetDimensions(out double width, out double height)
    {
      // Non-dot-matrix text uses the display bounds when they are valid. Otherwise the BRep is
      // built if missing and its bounding box is measured, with the estimate from
      // GetFallbackDimensions used when there is no BRep or the box is void.
      if (FontType != TextFontType.DotMatrix)
      {
        var exactDisplayBounds = GetDisplayBounds();
        if (exactDisplayBounds.IsValid)
        {
          width = Math.Max(MinScale, exactDisplayBounds.Width);
          height = Math.Max(MinScale, exactDisplayBounds.Height);
          return;
        }
      }
      if (GetBRep() == null)
        Make(MakeFlags.None);
      var bRep = GetBRep();
      if (bRep == null)
      {
        GetFallbackDimensions(out width, out height);
        return;
      }
      var box = new Bnd_Box();
      try
      {
        BRepBndLib.Add(bRep, box);
      }
      catch
      {
        // If BRepBndLib.Add throws, the shape's own BoundingBox is used instead.
        box = bRep.BoundingBox();
      }
      if (box == null || box.IsVoid())
      {
        GetFallbackDimensions(out width, out height);
        return;
      }
      double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
      box.Get( ref minX, ref minY, ref minZ,ref maxX, ref maxY, ref maxZ);
      width = Math.Abs(maxX - minX);
      height = Math.Abs(maxY - minY);

      // For dot-matrix text the box height is replaced by the single-line height times |ScaleY|.
      // For example, _SingleHeight 10 and ScaleY -2 give 20. A non-positive _SingleHeight falls
      // back to the measured height.
      if (FontType == TextFontType.DotMatrix)
      {
        var singleHeight = _SingleHeight > 0 ? _SingleHeight : height;
        var matrixHeight = singleHeight * Math.Abs(_ScaleY);
        height = matrixHeight;
      }

      if (width < MinScale) width = MinScale;
      if (height < MinScale) height = MinScale;
    }

    /// <summary>
    /// Estimates size from the text alone. TTF uses _Height and other fonts use _SingleHeight,
    /// falling back to _Height or 10 when below MinScale. For TTF with _Height 10, text "AB\nCDEF"
    /// and unit scales, the longest line has 4 chars, so height is 10 and width is 10*4*0.6 = 24.
    /// Null text uses EmptyContentPlaceholder, and WidthScale is floored at 0.01.
    /// </summary>
    private void GetFallbackDimensions(out double width, out double height)
    {
      var baseSize = FontType == TextFontType.TTF ? _Height : _SingleHeight;
      if (baseSize < MinScale) baseSize = _Height > MinScale ? _Height : 10.0;
      var lines = (GetEffectiveTextContent() ?? EmptyContentPlaceholder).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
      int maxChars = Math.Max(1, lines.Select(line => line.Length).DefaultIfEmpty(1).Max());
      height = Math.Max(MinScale, baseSize * Math.Abs(_ScaleY));
      width = Math.Max(MinScale, baseSize * maxChars * 0.6 * Math.Max(0.01, Math.Abs(_WidthScale)) * Math.Abs(_ScaleX));
    }

    /// <summary>
    /// 设置文本图形的大小（用于缩放）
    /// </summary>
    public void SetDimensions(double newWidth, double newHeight)
    {
      GetDimensions(out double currentWidth, out double currentHeight);
      // A current size of 1e-6 or less gives a ratio of 1, so that axis is left alone rather than
      // divided by zero. If both ratios are within 0.0001 of 1, nothing changes and no undo is
      // saved.
      double finalScaleX = currentWidth > 1e-6 ? newWidth / currentWidth : 1;
      double finalScaleY = currentHeight > 1e-6 ? newHeight / currentHeight : 1;
      if (Math.Abs(finalScaleX - 1) < 0.0001 && Math.Abs(finalScaleY - 1) < 0.0001)
        return;
      // Undo is recorded once for all seven size fields, before any pass modifies them.
      SaveUndo(nameof(Height));
      SaveUndo(nameof(SingleHeight));
      SaveUndo(nameof(Width));
      SaveUndo(nameof(WidthScale));
      SaveUndo(nameof(CharSpacing));
      SaveUndo(nameof(TextSpacing));
      SaveUndo(nameof(LineGapMm));
      // Up to five passes run. Each pass scales the fields, rebuilds, remeasures and feeds the
      // residual ratio into the next pass, stopping once both axes are within 0.2%. For a target
      // width of 50 from 40, the first factor is 1.25; if the rebuild measures 49, the residual
      // 1.0204 drives a second pass.
      for (int pass = 0; pass < 5; pass++)
      {
        _Height *= finalScaleY;
        _SingleHeight *= finalScaleY;
        if (_LineGapMm.HasValue)
          _LineGapMm = _LineGapMm.Value * finalScaleY;
        // Width and WidthScale are scaled by X/Y because height was already multiplied by the Y
        // factor. Treating glyph width as proportional to height, the net horizontal factor is
        // then X. For X 2 and Y 1.5 the ratio is 1.333. Spacing fields scale by X directly.
        var horizontalHeightRatio = Math.Abs(finalScaleY) > 1e-6 ? finalScaleX / finalScaleY : finalScaleX;
        _Width *= horizontalHeightRatio;
        _WidthScale *= horizontalHeightRatio;
        _CharSpacing *= finalScaleX;
        _TextSpacing *= finalScaleX;
        Invalidate();
        Make(MakeFlags.None);
        GetDimensions(out double updatedWidth, out double updatedHeight);
        var residualScaleX = updatedWidth > 1e-6 ? newWidth / updatedWidth : 1;
        var residualScaleY = updatedHeight > 1e-6 ? newHeight / updatedHeight : 1;
        if (Math.Abs(residualScaleX - 1) < 0.002 && Math.Abs(residualScaleY - 1) < 0.002)
          break;
        finalScaleX = residualScaleX;
        finalScaleY = residualScaleY;
      }
      // Notifications are raised only after the loop ends, including the derived
      // EffectiveLineGapMm.
      Invalidate();
      RaisePropertyChanged(nameof(Height));
      RaisePropertyChanged(nameof(SingleHeight));
      RaisePropertyChanged(nameof(Width));
      RaisePropertyChanged(nameof(WidthScale));
      RaisePropertyChanged(nameof(CharSpacing));
      RaisePropertyChanged(nameof(TextSpacing));
      RaisePropertyChanged(nameof(LineGapMm));
      RaisePropertyChanged(nameof(EffectiveLineGapMm));
    }

    public bool KeepAspectRatio => false;

    /// <summary>
    /// With 3D engraving and a model, MakeInternal may turn the BRep into a compound that includes
    /// the padded backing model. In that case the display bounds of the text are used instead.
    /// </summary>
    public void GetBoundingBoxMin(out double minX, out double minY)
    {
      if (FontType != TextFontType.DotMatrix && Engraving is EngravingConfig engraving &&
        engraving.Enable3D && engraving.Model3D != null)
      {
        var rawLayoutBounds = GetDisplayBounds();
        if (rawLayoutBounds.IsValid)
        {
          minX = rawLayoutBounds.XMin;
          minY = rawLayoutBounds.YMin;
          return;
        }
      }
      minX = 0;
      minY = 0;
      if (GetBRep() == null)
        Make(MakeFlags.None);
      var bRep = GetBRep();
      if (bRep == null) return;
      var box = new Bnd_Box();
      try { BRepBndLib.Add(bRep, box); } catch { box = bRep.BoundingBox(); }
      // An absent BRep or a void box leaves the minimum at (0,0).
      if (box.IsVoid()) return;
      double maxX = 0, maxY = 0, dummy1 = 0, dummy2 = 0;
      box.Get( ref minX, ref minY, ref dummy1, ref dummy2, ref maxX, ref maxY);
    }

    // 增量更新方法

    public void AddCharacterIncremental(int index, char ch)
    {
      // The index may equal the text length, which appends. Any existing entry at that index is
      // replaced with a dirty one, and later entries are not shifted.
      var currentText = GetEffectiveTextContent();
      if (index < 0 || index > currentText.Length)
        return;

      //创建缓存项
      var cachedItem = new TextCharacterCache
      {
        Character = ch,
        IsValid = false, //新添加的需要重新生成
        IsDirty = true,  //标记为脏，需要重新生成
        CachedShape = null,
        Width = 0.0
      };

      _CharacterCache[index] = cachedItem;
    }

    /// <summary>
    /// 增量删除：删除指定位置的字符
    /// </summary>
    /// <param name="index">字符索引</param>
    public void RemoveCharacterIncremental(int index)
    {
      // The index must name an existing character. Its entry is removed and each higher key moves
      // down by one, in ascending order so a moved entry never overwrites one not yet moved. For
      // example, removing 1 from keys 0..3 moves 2 to 1 and 3 to 2. ToList snapshots the keys
      // because the dictionary changes inside the loop.
      var currentText = GetEffectiveTextContent();
      if (index < 0 || index >= currentText.Length )
        return;
      _CharacterCache.Remove(index);
      foreach (var key in _CharacterCache.Keys.Where( k => k > index).OrderBy(k => k).ToList())
      {
        var item = _CharacterCache[key];
        _CharacterCache.Remove(key);
        _CharacterCache[key - 1] = item;
      }
    }

    /// <summary>
    /// 标记指定字符为脏（需要重新生成）
    /// </summary>
    /// <param name="index">字符索引</param>
    public void MarkCharacterDirty(int index)
    {
      // Does nothing for an index that is not cached. A dirty entry is counted as modified by the
      // next MakeInternal.
      if (_CharacterCache.TryGetValue(index, out var cachedItem))
      {
        cachedItem.IsDirty = true;
        cachedItem.IsValid = false;
      }
    }

    /// <summary>
    /// 清理字符缓存
    /// </summary>
    public void ClearCharacterCache()
    {
      // Releases each cached shape before dropping the entries.
      foreach(var key in _CharacterCache.Values)
      {
        key.CachedShape = null;
      }
      _CharacterCache.Clear();
    }

    //文本跳过自动变换
    protected bool SkipInternalTransformation { get; set; }
    /// <summary>
    /// Empty or null effective text returns false without building. Each index whose entry is
    /// missing or holds a different character gets a fresh dirty entry, dirty entries count as
    /// modified, and the rest are hits. For example, cache "abc" with text "abx" replaces only
    /// index 2. Entries at or beyond the text length are removed.
    /// </summary>
    protected override bool MakeInternal(MakeFlags flags)
    {
      // ========== 阶段1：增量对比和分析 ==========
      if (string.IsNullOrEmpty(GetEffectiveTextContent())) return false;
      var currentText = GetEffectiveTextContent();
      var addedIndices = new List<int>();
      var deletedIndices = new List<int>();
      var modifiedIndices = new List<int>();
      int validCacheCount = 0;
      // 遍历 currentText 分配缓存
      for (int i = 0; i < currentText.Length; i++)
      {
        if (!_CharacterCache.TryGetValue(i, out var cacheItem) || cacheItem.Character != currentText[i])
        {//缓存未命中 如果旧缓存的字符不同 清理该位置的旧缓存
          _CharacterCache[i] = new TextCharacterCache
          {
            Character = currentText[i],
            IsValid = false,      // 等待生成
            IsDirty = true,       // 等待更新
            CachedShape = null,   // 清除旧形状数据
            Width = 0.0
          };
          addedIndices.Add(i); // 视为新增/修改
        }
        else if (cacheItem.IsDirty)
        {//缓存命中但标记为脏 此索引作为修改项
          modifiedIndices.Add(i);
        }
        else
        {//缓存命中且未标记为脏
          validCacheCount++; // 缓存命中，无需处理
        }
      }
      // 清理冗余缓存 如果缓存项的字符宿主字符串长度
      var keysToRemove = _CharacterCache.Keys.Where(k => k >= currentText.Length).ToList();
      if (keysToRemove.Count > 0)
      {
        foreach (var k in keysToRemove)
        {
          _CharacterCache.Remove(k);
          deletedIndices.Add(k);
        }
      }

      // Non-dot-matrix fonts clear the point-cloud flag before dispatch. Dispatch order is TTF,
      // DotMatrix, JSF (per _IsCurrentFontJsf), then SHX as the default.
      bool successs = false;
      if (_FontType != TextFontType.DotMatrix)
        IsPointCloudMode = false;
      // ========== 阶段2：分发生成 ==========
      if (_FontType == TextFontType.TTF)
        successs = MakeTTF(flags);
      else if (_FontType == TextFontType.DotMatrix)
        successs = MakeDotMatrix(flags);
      else if (_IsCurrentFontJsf())
        successs = MakeJsf(flags);
      else
        successs = MakeSHX(flags);

      // On failure the cache entries stay dirty, so the next build still treats them as pending.
      if (!successs || BRep == null)
        return false;

      // Only after a successful build is every entry marked clean and valid.
      foreach (var kvp in _CharacterCache)
      {
        kvp.Value.IsDirty = false; 
        kvp.Value.IsValid = true;  
      }
      // ========== 阶段3：整体属性应用 ==========
      var finalBox = new Bnd_Box();
      // The base box is taken from the untransformed build, before skew, scale, mirror and
      // hatching, so GetBaseBox2d reports pre-transform extents.
      BRepBndLib.AddOptimal(BRep, finalBox, true, false);
      if (!finalBox.IsVoid())
      {
        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
        finalBox.Get(ref xMin, ref yMin, ref zMin,ref xMax, ref yMax, ref zMax);
        _BaseBox2d = new Bnd_Box2d();
        _BaseBox2d.Add(new Pnt2d(xMin, yMin));
        _BaseBox2d.Add(new Pnt2d(xMax, yMax));
        _HasBaseBox2d = true;
      }
      // ========== Transformation logic ==========
      if (!SkipInternalTransformation)
      {
        // Any one of these values differing from identity (non-zero skew, scale not 1, mirror or
        // flip) triggers the transformation.
        if (Math.Abs(_SkewAngle) > 1e-5 || Math.Abs(_SkewAngleY) > 1e-5 ||
          Math.Abs(_ScaleX - 1) > 1e-12 || Math.Abs(_ScaleY - 1) > 1e-12 ||
          _IsMirrored || _IsFlippedY)
        {
          // The pivot is the box's minimum corner, not its center. A void box pivots at the
          // origin.
          double rotCx = 0.0, rotCy = 0.0;
          if (!finalBox.IsVoid())
          {
            Pnt center = finalBox.CornerMin();
            rotCx = center.X;
            rotCy = center.Y;
          }

          // The linear part has rows [sx*mirror, tan(skewX)] and [tan(skewY), sy*flip]. For
          // SkewAngle 30, a point 10 above the pivot shifts 5.77 in X. It is composed as
          // translate-to-pivot, apply, translate-back.
          var gTrsf = new gp_GTrsf();
          double mirrorFactor = _IsMirrored ? -1.0 : 1.0;
          double flipFactor = _IsFlippedY ? -1.0 : 1.0;
          double finalScaleX = _ScaleX * mirrorFactor;
          double finalScaleY = _ScaleY * flipFactor;
          gTrsf.SetValue(1, 1, finalScaleX);
          double skewXVal = Math.Tan(_SkewAngle.ToRad());
          gTrsf.SetValue(1, 2, skewXVal);
          double skewYVal = Math.Tan(_SkewAngleY.ToRad());
          gTrsf.SetValue(2, 1, skewYVal);
          gTrsf.SetValue(2, 2, finalScaleY);
          gTrsf.SetValue(3, 3, 1.0);

          var trsfCenter = new Trsf();
          trsfCenter.SetTranslation(new Vec(-rotCx, -rotCy, 0));
          var trsfForward = new Trsf();
          trsfForward.SetTranslation(new Vec(rotCx, rotCy, 0));

          var totalTrsf = new gp_GTrsf(trsfForward);
          totalTrsf.Multiply(gTrsf);
          totalTrsf.Multiply(new gp_GTrsf(trsfCenter));

          // The BRep is replaced only when the transform reports done; otherwise the untransformed
          // shape is kept.
          var transformOp = new BRepBuilderAPI_GTransform(BRep, totalTrsf, true);
          if (transformOp.IsDone()) BRep = transformOp.Shape();
        }
      }

      // Hatching and jumping run after the transformation, so fills follow the skewed, scaled
      // outline.
      if (!SkipInternalTransformation)
        BRep = HatchOutlineIfFillEnabled(BRep);
      ParameterSnapshot = TextParameters.FromText(this);
      _BakedTextPaths = null;
      //写入3D帮定模型
      if (GetType() == typeof(Text) && Engraving.Enable3D && Engraving.Model3D is BackingModel model &&
        model is not SlopeModel && model is not CylinderModel)
      {
        // Runs only for exact Text instances, not subclasses, and not for slope or cylinder
        // models. The model is the text box padded by 2 on each side: text 30x10 gives 34x14,
        // centered on the box and placed with the Body transformation or identity.
        var box = new Bnd_Box();
        BRepBndLib.Add(BRep, box);
        if (!box.IsVoid())
        {
          double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
          box.Get(ref xmin, ref ymin, ref zmin,
                 ref xmax, ref ymax, ref zmax);

          double width = xmax - xmin;
          double height = ymax - ymin;

          const double padding = 2.0;
          double modelWidth = width + padding * 2;
          double modelHeight = height + padding * 2;

          double centerX = (xmin + xmax) / 2;
          double centerY = (ymin + ymax) / 2;
          var modelCenter = new Pnt(centerX, centerY, 0);

          var trsf = Body?.GetTransformation() ?? Trsf.Identity;
          var modelShape = Engraving.Model3D!.MakeShape(modelWidth, modelHeight, modelCenter, trsf);

          if (modelShape != null)
          {
            // 应用投影（如果开启）
            var textOnly = BRep!;
            // The projected shape replaces the text only when it has children; otherwise the
            // original text is used.
            var projectedModelShape = ProjectionHelper.ProjectForEngraving(modelShape, BRep, Engraving,
              Body?.GetTransformation() ?? Trsf.Identity);

            if (projectedModelShape != null && projectedModelShape.NbChildren() > 0)
              textOnly = projectedModelShape;

            // The text is always added, and the model only when ShouldRender is set. The BRep
            // becomes this compound.
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            if (Engraving!.Model3D!.ShouldRender)
              builder.Add(compound, modelShape);
            builder.Add(compound, textOnly);
            BRep = compound;
          }
        }
      }

        return true;
      }

    /// <summary>
    /// Returns the cached box if present, then tries the raw display polylines, then builds and
    /// measures the BRep. The BRep build may itself set the cached box through MakeInternal, hence
    /// the second check. A void box becomes the unit box (0,0)-(1,1), so callers always get a
    /// non-empty box.
    /// </summary>
    public Bnd_Box2d GetBaseBox2d()
    {
      if (_HasBaseBox2d)
        return _BaseBox2d;
      if (TryBuildRawDisplayPolylines(out var polylines) && polylines != null && polylines.Count > 0)
      {
        _BaseBox2d = new Bnd_Box2d();
        bool hasPoint = false;
        foreach (var polyline in polylines)
        {
          if (polyline == null) continue;
          foreach (var point in polyline)
          {
            _BaseBox2d.Add(point);
            hasPoint = true;
          }
        }
        if (hasPoint)
        {
          _HasBaseBox2d = true;
          return _BaseBox2d;
        }
      }
      if (GetBRep() == null)
        Make(MakeFlags.None);
      if (!_HasBaseBox2d)
      {
        var bRep = GetBRep();
        var box = new Bnd_Box();
        if (bRep != null)
          BRepBndLib.AddOptimal(bRep, box, true, false);
        _BaseBox2d = new Bnd_Box2d();
        if (!box.IsVoid())
        {
          double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
          box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
          _BaseBox2d.Add(new Pnt2d(xMin, yMin));
          _BaseBox2d.Add(new Pnt2d(xMax, yMax));
        }
        else
        {
          _BaseBox2d.Add(new Pnt2d(0, 0));
          _BaseBox2d.Add(new Pnt2d(1, 1));
        }
        _HasBaseBox2d = true;
      }
      return _BaseBox2d;
    }

    /// <summary>
    /// Clears the base box, baked paths and flip curve before the base invalidation, so the next
    /// queries recompute them from a fresh build.
    /// </summary>
    public override void Invalidate()
    {
      _HasBaseBox2d = false;
      _BakedTextPaths = null;
      _CachedFlipCurve = null;
      base.Invalidate();
    }

    /// <summary>
    /// The raw text compound is installed as the BRep before base.MakeInternal runs. A null
    /// compound returns false.
    /// </summary>
    protected bool MakeTTF(MakeFlags flags)
    {
      var compound = GenerateRawTextCompound();
      if (compound == null) return false;
      BRep = compound;
      return base.MakeInternal(flags);
    }

    /// <summary>
    /// A null outline passes through unchanged. Non-TTF text and TTF text with no active style on
    /// fill, slot 2 or slot 3 are only jumped. Otherwise the outline is hatched, with the text fill
    /// contours as the source when the text is hollow or uses jumps and has managed fill. A null
    /// hatch result falls back to the outline before jumping.
    /// </summary>
    protected TopoDS_Shape HatchOutlineIfFillEnabled(TopoDS_Shape outline)
    {
      if (outline == null)
        return outline;
      if (_FontType != TextFontType.TTF)
        return JumpNativeText(outline);
      var processingListContentful =
        (Engraving != null && ((Engraving.IsFillEnabled && Engraving.Style != HatchStyle.None) ||
         (Engraving.Slot2Enabled && Engraving.Slot2Style != HatchStyle.None) ||
         (Engraving.Slot3Enabled && Engraving.Slot3Style != HatchStyle.None)));
      if (!processingListContentful)
        return JumpNativeText(outline);
      var shapeTuple = HatchBuilder.CreateHatchedShapeStructured(
        outline, Engraving, preserveFilledBoundaryContours: false,
        contourSourceOverride: (_HollowText || UsesTextJump) && HasManagedTextFill ? GetTextFillContours() : null);
      return JumpNativeText(shapeTuple.Item1 ?? outline);
    }

    /// <summary>
    /// Maps a cursor X and height onto a circle. The radius is half the diameter, or 1 below 1e-6,
    /// and the angle cursorX*scale/radius is subtracted from the base angle, so text runs
    /// clockwise. For diameter 20, base 90 and y 2 outside, cursorX 0 maps to (0,12), and cursorX
    /// 15.71 (a quarter turn) maps to (12,0). Inside text uses radius minus y.
    /// </summary>
    private Pnt _ArcTransform(double cursorX, double y)
    {
      double radius = _ArcDiameter * 0.5;
      if (radius < 1e-6) radius = 1.0;

      double angleRad = cursorX * _CurArcCursorScale / radius;
      double u0 = (_ArcBaseAngle * Math.PI / 180.0) - angleRad;

      double sy = _ArcTextInside ? (radius - y) : (radius + y);

      double x = sy * Math.Cos(u0);
      double yFinal = sy * Math.Sin(u0);

      return new Pnt(x, yFinal, 0);
    }

    /// <summary>
    /// Places the glyph at the arc point with local X along the clockwise tangent (sin u0, -cos
    /// u0), reversed when upside down, and Z flipped for inside text. SetTransformation from the
    /// text plane to the global plane maps the shape's local origin onto that point.
    /// </summary>
    private TopoDS_Shape _PlaceOnArc(TopoDS_Shape shape, double cursorX,double cursorY)
    {
      if(shape == null) return null;
      
      double radius = _ArcDiameter * 0.5;
      if (radius < 1e-6)  radius = 1.0;

      double baseAngleRad = _ArcBaseAngle * Math.PI / 180.0;

      double angleRad = cursorX * _CurArcCursorScale;
      double u0 = baseAngleRad - (angleRad / radius);
      var center = _ArcTransform(cursorX, cursorY);

      double sinU0 = Math.Sin(u0);
      double cosU0 = Math.Cos(u0);

      Dir xDir = new Dir(sinU0, -cosU0, 0);
      if (_ArcTextUpsideDown)
        xDir = new Dir(-sinU0, cosU0, 0);

      Dir zDir = _ArcTextInside ? new Dir(0, 0, -1) : new Dir(0, 0, 1);

      Ax2 textPlane = new Ax2(center, zDir, xDir);
      var ax3 = new Ax3(textPlane);

      Ax2 globalPlane = new Ax2(new Pnt(0, 0, 0), new Dir(0, 0, 1), new Dir(1, 0, 0));
      var ax3Global = new Ax3(globalPlane);

      Trsf trsf = new Trsf();
      trsf.SetTransformation(ax3, ax3Global);

      return new BRepBuilderAPI_Transform(shape, trsf).Shape();
    }
  }

}
