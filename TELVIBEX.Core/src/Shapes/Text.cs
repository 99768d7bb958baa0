/*
 * Holds the state and the serialized, undoable properties of an engravable text shape, together
 * with the auto-text plumbing that decides which string is engraved. Almost every property setter
 * follows one order: compare with the stored value, call SaveUndo while the old value is still in
 * place, write the field (often clamped or normalized), call Invalidate, then raise change
 * notifications. Auto text works through four pieces: the single AutoText and the AutoTextList
 * configs, a static ConfigChanged subscription, a controller update interval, and
 * GetEffectiveTextContent, which either evaluates those configs or returns a frozen value. Content
 * edits also feed a per-character incremental cache by diffing the old and new strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using ExcelDataReader;
using IxMilia.Shx;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Occt;
using System.Threading;
namespace TELVIBEX.Core.Shapes
{
	/// <summary>
	/// 激光雕刻文本。
	/// </summary>
	[SerializeType]
	public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
	{
		private TextJustification _Justification;
		private double _LayoutWidth;

		#region 字体缓存
		private List<Boolean2DTool.SerializedPath> _BakedTextPaths;
		/// <summary>
		/// Returns this unchanged if it is already a proxy. Otherwise it returns a shallow
		/// MemberwiseClone with the proxy flag set, so reference fields such as _BakedTextPaths and
		/// the display caches are shared with the source object. The flag stops the BakedTextPaths
		/// getter from generating paths on the clone.
		/// </summary>
		internal Text CreateReadonlySerializationProxy()
		{
			if (_ReadonlySerializationProxy)
			{
				return this;
			}
			var clone = (Text)MemberwiseClone();
			clone._ReadonlySerializationProxy = true;
			return clone;
		}
		private bool _ReadonlySerializationProxy;

		/// <summary>
		/// 文本局部坐标下的基础包围盒。
		/// </summary>
		protected global::TELVIBEX.Occt.Bnd_Box2d _BaseBox2d;
		private bool _HasBaseBox2d;
		private const byte FT_CURVE_TAG_ON = 1;
		private const byte FT_CURVE_TAG_CONIC = 0;
		private const byte FT_CURVE_TAG_CUBIC = 2;
		/// <summary>
		/// Lower bound of 0.001 applied to ScaleX, ScaleY, Height, SingleHeight and Width.
		/// </summary>
		private const double MinScale = 1e-3;
		private bool _AutoTextEnabled = false;
		private AutoTextConfig _AutoText = null;
		private bool _AutoTextSubscribed;
		/// <summary>
		/// Substituted by GetEffectiveTextContent whenever the resolved content is null or empty,
		/// so that path never returns an empty string.
		/// </summary>
		public const string EmptyContentPlaceholder = "1";
		private bool _IsMirrored = false;
		private bool _ReverseDirection = false;
		private bool _IsFlippedY = false;
		private double _ItalicAngle = 0;
		public double _SkewAngle = 0.0;
		public double _SkewAngleY = 0.0;

		private TextFontType _FontType = TextFontType.TTFFont;
		private double _DotMatrixDotSize = 0.2;
		private bool _ArcEnabled = false;
		private bool _ArcAngleLimitEnabled = false;
		private bool _ArcReverse = false;
		private bool _ArcTextInside = true;
		private bool _ArcTextUpsideDown = false;
		private bool _IsPointCloudMode = false;
		private double _CharSpacing = 0.0;
		private string _OriginalRegularFontPath;
		private bool _IsBold = false;
		private bool _IsUnderline = false;

		#endregion
		#region 公共属性
		/// <summary>
		/// 文本对齐方式
		/// </summary>
		private TextAlignment _Alignment = TextAlignment.Left;

		#endregion
		#region 序列化属性
		private string _LastRenderedAutoText = null;
		#endregion
		#region 字段定义

		private string _CnFontPath;              // 中文字体
		private string _EnFontPath;            // 英文字体

		#endregion

		#region 字体缓存
		/// <summary>
		/// Static, so one dictionary is shared by every Text instance. Lazy values mean a
		/// concurrent GetOrAdd may create a wrapper that is discarded without ever running its
		/// factory.
		/// </summary>
		private static readonly ConcurrentDictionary<string, Lazy<ShxFont>> _FontCache =
			new();




		#endregion




		public DynamicTextController _Controller;
		/// <summary>
		/// 是否处于增量构建阶段。
		/// </summary>
		private bool _IncrementalBuildMode = false;
		/// <summary>
		/// Static per-process cache keyed by file name and character.
		/// </summary>
		private static readonly ConcurrentDictionary<(string file, char ch), double> _ShxFontHeightCache = new();

		private Adaptor3d_Curve? _CachedFlipCurve;
		private bool _CachedFlipForClosed;

		#region BRep 构建
		/// <summary>
		/// 共享引擎状态保护锁：文本绘制时必须串行化，
		/// 防止不同线程共享引擎状态导致渲染数据错乱。
		/// </summary>
		internal static readonly object _GlyphBuildLock = new object();
		private const double _GlyphReferenceHeightMm = 10000.0;
		private const int _GlyphHighResDpi = 300;
		private static readonly string _FallbackFontPath = GetFallbackFontPath();
		/// <summary>
		/// Initial and maximum count of 1, so at most one caller holds this gate at a time.
		/// </summary>
		private static readonly SemaphoreSlim _DetachedDisplayBoundsBuildGate = new(1, 1);

		/// <summary>构建/获取点缓存。
		/// 点缓存键固定为 1 万 mm 的高分辨率字形；显示尺寸只负责变换这些点。</summary>
		private static readonly ConcurrentDictionary<(string, string?, string, bool?, bool?, uint digest), CachedGlyphPolylines>
			_GlyphPolylineCache = new();
		/// <summary>
		/// Uses the same key type as _GlyphPolylineCache, with _GlyphPolylineCacheCapacity of 8192
		/// alongside it.
		/// </summary>
		private static readonly Queue<(string, string?, string, bool?, bool?, uint digest)>
			_GlyphPolylineInsertOrder = new();
		private const int _GlyphPolylineCacheCapacity = 8192;
		private static readonly object _GlyphPolylineBuildLock = new();
		private const int _GlyphConicSegments = 8;

		#endregion

		#region 预览显示时模拟 BRep 构建（与工具条操作串行）
		private IReadOnlyList<Pnt2d[]> _DisplayPolyCache;
		private bool _DisplayBoundsValid;
		private DisplayBounds2D _DisplayBoundsCache;
		private IReadOnlyList<Pnt2d> _DotDisplayPoints;
		private DisplayBounds2D _DotDisplayBounds;
		private bool _IsItalic;
		private int _SuppressGlyphSpacingUpgrade;
		private bool _HollowText;
		private bool _JumpEnabled;

		/// <summary>
		/// This and the other jump fields below are excluded from serialization, so a deserialized
		/// object starts with them null or zero.
		/// </summary>
		[NonSerialized]
		private IReadOnlyList<Pnt2d[]>? _JumpOutlineInput;
		[NonSerialized]
		private IReadOnlyList<Pnt2d[]>? _JumpOutlineOutput;
		[NonSerialized]
		private IReadOnlyList<Pnt2d[]>? _JumpHatchInput;
		[NonSerialized]
		private IReadOnlyList<Pnt2d[]>? _JumpHatchOutput;
		[NonSerialized]
		private double _JumpOutlineSize;
		[NonSerialized]
		private double _JumpHatchSize;

		#endregion

		#region 字体类型
		private string _OtherTtfFontPath;

		#endregion

		#region 模拟构建状态（跨线程）

		/// <summary>
		/// 本轮投射中仍有 PreparedState 指针指向当前构造时捕获的运行时资源。
		/// 该计数必须是线程局部的：公开 Invalidate 可能被多个后台线程同时触发，
		/// 如果使用进程级计数，一个线程结束后可能提前恢复当前线程正在使用的 PreparedState。
		/// </summary>
		[ThreadStatic]
		private static int _PreparedConstructionDepth;

		#endregion

		/// <summary>
		/// 单行文字轮廓的共享弧拟合偏差，单位 mm。
		/// 0.005 mm 远小于 10 mm 测试基准之 0.5 %，足以去除所有已知采样假折线，
		/// 同时不触发 OCCT 形状算法对微小轮廓差值进行二次细化。
		/// </summary>
		private const double SingleLineArcToleranceMm = 0.005;

		/// <summary>
		/// Setters in this class compare before acting, so assigning the current value records no
		/// undo entry and raises no event.
		/// </summary>
		[SerializeMember]
		public TextJustification Justification
		{
			get => _Justification;
			set
			{
				if (_Justification != value)
				{
					SaveUndo(nameof(Justification));
					_Justification = value;
					Invalidate();
					RaisePropertyChanged(nameof(Justification));
				}
			}
		}

		[SerializeMember]
		public double LayoutWidth
		{
			get => _LayoutWidth;
			set
			{
				// The change test uses the raw value, but the stored value is clamped to zero or
				// more, so -5 is stored as 0.
				if (Math.Abs(_LayoutWidth - value) > 1e-6)
				{
					SaveUndo(nameof(LayoutWidth));
					_LayoutWidth = Math.Max(0.0, value);
					Invalidate();
					RaisePropertyChanged(nameof(LayoutWidth));
				}
			}
		}

		/// <summary>文本变换后的局部轮廓；为空时按需由 BRep 生成。</summary>
		[SerializeMember]
		public List<Boolean2DTool.SerializedPath> BakedTextPaths
		{
			set => _BakedTextPaths = value;
			// Fills the cache lazily on first read, but only when all of these hold: this is not a
			// read-only proxy, nothing is cached yet, BRep exists, and conversion succeeds with
			// SingleLineArcToleranceMm. In any other case it returns whatever was stored, which
			// may be null. Once filled, the value stays until the setter replaces it.
			get
			{
				if (!_ReadonlySerializationProxy && _BakedTextPaths == null &&
				    BRep != null &&
				    Boolean2DTool.ConvertShapeToPaths(
				        BRep, SingleLineArcToleranceMm, 1.0, out var paths))
				{
					_BakedTextPaths = Boolean2DTool.SerializePaths(paths);
				}
				return _BakedTextPaths;
			}
		}

		[SerializeMember]
		public TextParameters ParameterSnapshot { get; set; }

		[SerializeMember]
		public string TextContent
		{
			get => _TextContent;
			set
			{
				// The old text is kept before assignment because OnTextContentChanged diffs old
				// against new. Invalidate and the notification come only after the incremental
				// cache has been updated.
				if (_TextContent != value)
				{
					SaveUndo(nameof(TextContent));
					var oldText = _TextContent;
					_TextContent = value;
					OnTextContentChanged(oldText, value);
					Invalidate();
					RaisePropertyChanged(nameof(TextContent));
				}
			}
		}
		#region 增量算法（路径缓存）

		/// <summary>
		/// Updates the per-character cache from the longest common prefix. For example, with old
		/// "ABCD" and new "ABXYZ" the prefix length is 2. RemoveCharacterIncremental is then called
		/// for indices 2 and 3, in ascending order, followed by AddCharacterIncremental for 2:'X',
		/// 3:'Y' and 4:'Z'. If both strings are empty nothing happens; if exactly one is empty, the
		/// whole cache is cleared instead.
		/// </summary>
		private void OnTextContentChanged(string? oldText, string? newText)
		{
			if (string.IsNullOrEmpty(oldText) && string.IsNullOrEmpty(newText))
				return;

			if (string.IsNullOrEmpty(oldText) || string.IsNullOrEmpty(newText))
			{
				// 其中一个为空，无法判定单个字符的位置关系，只能回退全量重构
				ClearCharacterCache();
				return;
			}

			int commonLen = 0;
			int maxLen = Math.Min(oldText.Length, newText.Length);

			// 找到最长的共同前缀
			while (commonLen < maxLen && oldText[commonLen] == newText[commonLen])
			{
				commonLen++;
			}

			bool sameLen = (oldText.Length == newText.Length);

			// 从第一个不同的字符开始向后全部重构
			if (sameLen && commonLen == oldText.Length)
			{
				// 内容一样，不需要动
				return;
			}

			// 删除旧文本多出的末尾部分
			for (int i = commonLen; i < oldText.Length; i++)
			{
				RemoveCharacterIncremental(i);
			}

			// 增加新文本比前缀多出的部分
			for (int i = commonLen; i < newText.Length; i++)
			{
				AddCharacterIncremental(i, newText[i]);
			}
		}

		#endregion
		/// <summary>
		/// The field is written before SyncAutoTextSubscription and UpdateAutoTextTimer run,
		/// because both read AutoTextEnabled and must see the new value.
		/// </summary>
		[SerializeMember]
		public bool AutoTextEnabled
		{
			get => _AutoTextEnabled;
			set
			{
				if (_AutoTextEnabled != value)
				{
					SaveUndo(nameof(AutoTextEnabled));
					_AutoTextEnabled = value;
					SyncAutoTextSubscription();
					UpdateAutoTextTimer();
					Invalidate();
					RaisePropertyChanged(nameof(AutoTextEnabled));
				}
			}
		}

		[SerializeMember]
		public bool SplitStringEnabled { get; set; }

		[SerializeMember]
		public bool MarkSelf { get; set; }

		[SerializeMember]
		public bool FixedTextWidthEnabled { get; set; }

		[SerializeMember]
		public AutoTextConfig? AutoText
		{
			get => _AutoText;
			set
			{
				// Compared by reference. Assigning an equal but different object counts as a
				// change, while edits to the same object arrive through OnAutoTextConfigChanged or
				// the AutoTextFormat setter.
				if (!ReferenceEquals(_AutoText, value))
				{
					SaveUndo(nameof(AutoText));
					_AutoText = value;
					SyncAutoTextSubscription();
					UpdateAutoTextTimer();
					Invalidate();
					RaisePropertyChanged(nameof(AutoText));
					RaisePropertyChanged(nameof(AutoTextFormat));
				}
			}
		}

		/// <summary>
		/// 多段 AutoText 列表；为空时回退单段 <see cref="AutoText"/>。
		/// </summary>
		[SerializeMember]
		public List<AutoTextConfig> AutoTextList
		{
			get => _AutoTextList;
			set
			{
				// Null is replaced by a fresh empty list, so the field is non-null after any
				// assignment. Assigning null therefore always counts as a change and records an
				// undo entry.
				var v = value ?? new List<AutoTextConfig>();
				if (ReferenceEquals(_AutoTextList, v))
					return;
				SaveUndo(nameof(AutoTextList));
				_AutoTextList = v;
				SyncAutoTextSubscription();
				UpdateAutoTextTimer();
				Invalidate();
				RaisePropertyChanged(nameof(AutoTextList));
				RaisePropertyChanged(nameof(AutoTextFormat));
			}
		}

		/// <summary>
		/// 公共表达式编辑器等场景可能会安全地修改变量文本对象的格式字符串。
		/// 它必须刷新显示值和自动文本定时器，而不能借用不存在的文本内容属性。
		/// </summary>
		public void NotifyAutoTextListChanged()
		{
			SyncAutoTextSubscription();
			UpdateAutoTextTimer();
			Invalidate();
			RaisePropertyChanged(nameof(AutoTextList));
			RaisePropertyChanged(nameof(AutoTextFormat));
		}

		/// <summary>
		/// Same refresh steps routed through InvalidateRuntime and the runtime notifications, with
		/// no undo entry.
		/// </summary>
		internal void NotifyAutoTextRuntimeChanged()
		{
			SyncAutoTextSubscription();
			UpdateAutoTextTimer();
			InvalidateRuntime();
			RaiseRuntimePropertyChanged(nameof(AutoTextList));
			RaiseRuntimePropertyChanged(nameof(AutoTextFormat));
		}

		/// <summary>
		/// 写入多段自动文本，并以首段作为 <see cref="AutoText"/>。
		/// </summary>
		public void ApplyAutoTextSelection(IReadOnlyList<AutoTextConfig?> configs)
		{
			SaveUndo("ApplyAutoTextSelection");
			if (configs == null || configs.Count == 0)
			{
				_AutoText = null;
				_AutoTextList = new List<AutoTextConfig>();
			}
			else if (configs.Count == 1)
			{
				_AutoText = configs[0];
				_AutoTextList = new List<AutoTextConfig>();
			}
			else
			{
				_AutoTextList = new List<AutoTextConfig>(configs);
				_AutoText = configs[0];
			}

			SyncAutoTextSubscription();
			UpdateAutoTextTimer();
			Invalidate();
			RaisePropertyChanged(nameof(AutoText));
			RaisePropertyChanged(nameof(AutoTextList));
			RaisePropertyChanged(nameof(AutoTextFormat));
		}

		/// <summary>
		/// A non-empty list takes precedence over AutoText; with neither, an empty array is
		/// returned. AutoTextEnabled is not consulted here.
		/// </summary>
		public IReadOnlyList<AutoTextConfig> GetEffectiveAutoTextConfigs()
		{
			if (_AutoTextList is { Count: > 0 })
				return _AutoTextList;
			if (_AutoText != null)
				return new[] { _AutoText };
			return Array.Empty<AutoTextConfig>();
		}

		private bool HasActiveAutoTextRefs()
		{
			if (_AutoText != null)
				return true;
			return _AutoTextList is { Count: > 0 };
		}

		/// <summary>
		/// The _AutoTextSubscribed flag guarantees the handler is attached at most once and is only
		/// detached if it was attached. While attached, the static event holds a delegate to this
		/// instance and so keeps the instance reachable. The subscription is wanted only when the
		/// text is not detached, auto text is enabled and at least one config is referenced.
		/// </summary>
		private void SyncAutoTextSubscription()
		{
			var wantSubscribed =
				!_PreparedTextDetached &&
				AutoTextEnabled &&
				HasActiveAutoTextRefs();
			if (_AutoTextSubscribed && !wantSubscribed)
			{
				AutoTextConfig.ConfigChanged -= OnAutoTextConfigChanged;
				_AutoTextSubscribed = false;
			}
			else if (!_AutoTextSubscribed && wantSubscribed)
			{
				AutoTextConfig.ConfigChanged += OnAutoTextConfigChanged;
				_AutoTextSubscribed = true;
			}
		}

		/// <summary>
		/// Reacts only to configs this text references, matched by reference against _AutoText and
		/// each list entry. It invalidates without recording undo.
		/// </summary>
		private void OnAutoTextConfigChanged(object? sender, AutoTextConfig changedConfig)
		{
			if (_PreparedTextDetached)
				return;
			if (!AutoTextEnabled)
				return;
			var hit = ReferenceEquals(_AutoText, changedConfig);
			if (!hit && _AutoTextList != null)
			{
				foreach (var c in _AutoTextList)
				{
					if (ReferenceEquals(c, changedConfig))
					{
						hit = true;
						break;
					}
				}
			}

			if (hit)
			{
				Invalidate();
				RaisePropertyChanged(nameof(AutoTextFormat));
			}
		}

		/// <summary>自动文本的格式字符串（不属于序列化字段）。</summary>
		public string AutoTextFormat
		{
			get => AutoText?.Format ?? "";
			set
			{
				// With no AutoText the assignment is ignored. A null value is treated as an empty
				// string, and Format is changed on the config object itself.
				var cfg = AutoText;
				if (cfg == null)
					return;
				var v = value ?? "";
				if (cfg.Format != v)
				{
					SaveUndo(nameof(AutoTextFormat));
					cfg.Format = v;
					UpdateAutoTextTimer();
					Invalidate();
					RaisePropertyChanged(nameof(AutoTextFormat));
				}
			}
		}

		/// <summary>
		/// Goes through the virtual method, so any subclass override decides the prepared text.
		/// </summary>
		internal string GetPreparedMarkingText()
		{
			return GetEffectiveTextContent();
		}

		/// <summary>
		/// 获取实际用于雕刻的文本内容
		/// </summary>
		protected virtual string GetEffectiveTextContent()
		{
			if (AutoTextGeometryHistory.TryFrozen(this, out var frozenText) ||
			    ObjectEngravingStageConversion.TryFrozenText(this, out frozenText))
			{
				if (this is not CodeBase)
					ProductionLogTextCapture.Remember(this, frozenText.Content);
				AutoTextGeometryHistory.Remember(this, frozenText);
				ObjectEngravingStageConversion.RememberText(this, frozenText);
				return frozenText.Content;
			}

			List<AutoTextHistoryEntry>? history = null;
			// Stage strings are collected only while an ObjectEngravingStageConversion is current;
			// otherwise stages stays null and ResolveSegment skips recording.
			var stages = ObjectEngravingStageConversion.Current != null ? new List<string>() : null;

			// A null config is evaluated as a new default AutoTextConfig. Each evaluated segment
			// is appended to stages in evaluation order.
			string ResolveSegment(AutoTextConfig? cfg)
			{
				var seg = AutoTextEngine.Evaluate(cfg ?? new AutoTextConfig());
				stages?.Add(seg);
				return seg;
			}

			string content;
			// Disabled auto text uses the raw _TextContent. A non-empty list concatenates its
			// segments in order, so segments evaluating to "A12" and "-07" give "A12-07".
			// Otherwise the single AutoText is evaluated.
			if (!AutoTextEnabled)
			{
				content = _TextContent;
			}
			else if (_AutoTextList is { Count: > 0 })
			{
				content = string.Concat(_AutoTextList.Select(ResolveSegment));
			}
			else
			{
				content = ResolveSegment(AutoText);
			}

			if (string.IsNullOrEmpty(content))
				content = EmptyContentPlaceholder;

			var value = new PreparedAutoTextValue(
				content,
				history?.ToArray() ?? Array.Empty<AutoTextHistoryEntry>(),
				stages?.ToArray());
			if (this is not CodeBase)
				ProductionLogTextCapture.Remember(this, value.Content);
			AutoTextGeometryHistory.Remember(this, value);
			ObjectEngravingStageConversion.RememberText(this, value);
			return content;
		}

		/// <summary>
		/// 根據當前的自動文本配置更新定時器
		/// </summary>
		private void UpdateAutoTextTimer()
		{
			if (_Controller != null)
			{
				TimeSpan? interval = null;
				if (!_PreparedTextDetached && AutoTextEnabled)
				{
					interval = _AutoTextList is { Count: > 0 }
						? AutoTextEngine.GetUpdateIntervalMany(_AutoTextList)
						: AutoTextEngine.GetUpdateInterval(AutoText);
				}
				_Controller.SetUpdateInterval(interval, !_PreparedTextDetached);
			}
		}

		#region 文本变换属性
		/// <summary>
		/// 是否左右反转
		/// </summary>
		[SerializeMember]
		public bool IsMirrored
		{
			get => _IsMirrored;
			set { if (_IsMirrored != value) { SaveUndo(nameof(IsMirrored)); _IsMirrored = value; Invalidate(); RaisePropertyChanged(nameof(IsMirrored)); } }
		}

		/// <summary>
		/// 是否反转文本方向
		/// </summary>
		[SerializeMember]
		public bool ReverseDirection
		{
			get => _ReverseDirection;
			set { if (_ReverseDirection != value) { SaveUndo(nameof(ReverseDirection)); _ReverseDirection = value; Invalidate(); RaisePropertyChanged(nameof(ReverseDirection)); } }
		}

		/// <summary>
		/// 是否上下反转
		/// </summary>
		[SerializeMember]
		public bool IsFlippedY
		{
			get => _IsFlippedY;
			set { if (_IsFlippedY != value) { SaveUndo(nameof(IsFlippedY)); _IsFlippedY = value; Invalidate(); RaisePropertyChanged(nameof(IsFlippedY)); } }
		}

		[SerializeMember]
		public double ItalicAngle
		{
			get => _ItalicAngle;
			set
			{
				if (Math.Abs(_ItalicAngle - value) > 1e-6)
				{
					SaveUndo(nameof(ItalicAngle));
					_ItalicAngle = Math.Clamp(value, -90.0, 90.0);
					Invalidate();
					RaisePropertyChanged(nameof(ItalicAngle));
				}
			}
		}

		[SerializeMember]
		public double SkewAngle
		{
			get => _SkewAngle;
			set
			{
				if (_SkewAngle != value)
				{
					SaveUndo(nameof(SkewAngle));
					_SkewAngle = value;
					Invalidate();
					RaisePropertyChanged(nameof(SkewAngle));
				}
			}
		}

		[SerializeMember]
		public double ScaleX
		{
			get => _ScaleX;
			set
			{
				// The absolute value is taken, so -0.5 is stored as 0.5 and 0.0002 is raised to
				// 0.001. The change test compares the normalized value, not the input.
				var normalized = Math.Abs(value) < MinScale ? MinScale : Math.Abs(value);
				if (Math.Abs(_ScaleX - normalized) > 1e-12)
				{
					SaveUndo(nameof(ScaleX));
					_ScaleX = normalized;
					Invalidate();
					RaisePropertyChanged(nameof(ScaleX));
				}
			}
		}

		[SerializeMember]
		public double ScaleY
		{
			get => _ScaleY;
			set
			{
				var normalized = Math.Abs(value) < MinScale ? MinScale : Math.Abs(value);
				if (Math.Abs(_ScaleY - normalized) > 1e-12)
				{
					SaveUndo(nameof(ScaleY));
					_ScaleY = normalized;
					Invalidate();
					RaisePropertyChanged(nameof(ScaleY));
				}
			}
		}

		[SerializeMember]
		public double SkewAngleY
		{
			get => _SkewAngleY;
			set
			{
				if (_SkewAngleY != value)
				{
					SaveUndo(nameof(SkewAngleY));
					_SkewAngleY = value;
					Invalidate();
					RaisePropertyChanged(nameof(SkewAngleY));
				}
			}
		}

		/// <summary>
		/// Same normalization and notification as the ScaleX setter, but no undo entry is recorded.
		/// </summary>
		public void SetScaleXInteractive(double value)
		{
			var normalized = Math.Abs(value) < MinScale ? MinScale : Math.Abs(value);
			if (Math.Abs(_ScaleX - normalized) > 1e-12)
			{
				_ScaleX = normalized;
				Invalidate();
				RaisePropertyChanged(nameof(ScaleX));
			}
		}

		public void SetScaleYInteractive(double value)
		{
			var normalized = Math.Abs(value) < MinScale ? MinScale : Math.Abs(value);
			if (Math.Abs(_ScaleY - normalized) > 1e-12)
			{
				_ScaleY = normalized;
				Invalidate();
				RaisePropertyChanged(nameof(ScaleY));
			}
		}

		/// <summary>
		/// Both axes are normalized and written independently. If either changed, both ScaleX and
		/// ScaleY notifications are raised.
		/// </summary>
		public void SetScaleInteractive(double scaleX, double scaleY)
		{
			var normalizedX = Math.Abs(scaleX) < MinScale ? MinScale : Math.Abs(scaleX);
			var normalizedY = Math.Abs(scaleY) < MinScale ? MinScale : Math.Abs(scaleY);
			var changed = false;
			if (Math.Abs(_ScaleX - normalizedX) > 1e-12)
			{
				_ScaleX = normalizedX;
				changed = true;
			}
			if (Math.Abs(_ScaleY - normalizedY) > 1e-12)
			{
				_ScaleY = normalizedY;
				changed = true;
			}
			if (!changed)
				return;

			Invalidate();
			RaisePropertyChanged(nameof(ScaleX));
			RaisePropertyChanged(nameof(ScaleY));
		}

		/// <summary>
		/// Change flags are computed before any write, so undo entries are taken only for the axes
		/// that change and while both old values are still in place. Notifications are raised only
		/// for the changed axes.
		/// </summary>
		public void SetScaleCommitted(double scaleX, double scaleY)
		{
			var normalizedX = Math.Abs(scaleX) < MinScale ? MinScale : Math.Abs(scaleX);
			var normalizedY = Math.Abs(scaleY) < MinScale ? MinScale : Math.Abs(scaleY);
			var changedX = Math.Abs(_ScaleX - normalizedX) > 1e-12;
			var changedY = Math.Abs(_ScaleY - normalizedY) > 1e-12;
			if (!changedX && !changedY)
				return;

			if (changedX) SaveUndo(nameof(ScaleX));
			if (changedY) SaveUndo(nameof(ScaleY));
			_ScaleX = normalizedX;
			_ScaleY = normalizedY;
			Invalidate();
			if (changedX) RaisePropertyChanged(nameof(ScaleX));
			if (changedY) RaisePropertyChanged(nameof(ScaleY));
		}

		/// <summary>
		/// Unlike the SkewAngle setter, which uses exact inequality, this uses a 1e-12 tolerance
		/// and records no undo.
		/// </summary>
		public void SetSkewAngleInteractive(double value)
		{
			if (Math.Abs(_SkewAngle - value) > 1e-12)
			{
				_SkewAngle = value;
				Invalidate();
				RaisePropertyChanged(nameof(SkewAngle));
			}
		}

		public void SetSkewAngleYInteractive(double value)
		{
			if (Math.Abs(_SkewAngleY - value) > 1e-12)
			{
				_SkewAngleY = value;
				Invalidate();
				RaisePropertyChanged(nameof(SkewAngleY));
			}
		}
		#endregion

		#region 自定义排列参数
		/// <summary>
		/// 文字间距
		/// </summary>
		[SerializeMember]
		public double TextSpacing
		{
			get => _TextSpacing;
			set
			{
				// NaN and infinities throw before any state changes. UpgradeEditedGlyphSpacing
				// runs after SaveUndo and before the new value is written, so it still sees the
				// old spacing.
				if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
				if (Math.Abs(_TextSpacing - value) > 1e-6)
				{
					SaveUndo(nameof(TextSpacing));
					UpgradeEditedGlyphSpacing();
					_TextSpacing = value;
					Invalidate();
					RaisePropertyChanged(nameof(TextSpacing));
				}
			}
		}
		#endregion

		#region 地区文字字体属性
		/// <summary>
		/// 中文字体
		/// </summary>
		[SerializeMember]
		public string CnFontPath
		{
			get => _CnFontPath;
			set
			{
				if (_CnFontPath != value)
				{
					SaveUndo(nameof(CnFontPath));
					_CnFontPath = value;
					Invalidate();
					RaisePropertyChanged(nameof(CnFontPath));
				}
			}
		}

		/// <summary>
		/// 英文字体
		/// </summary>
		[SerializeMember]
		public string EnFontPath
		{
			get => _EnFontPath;
			set
			{
				if (_EnFontPath != value)
				{
					SaveUndo(nameof(EnFontPath));
					_EnFontPath = value;
					Invalidate();
					RaisePropertyChanged(nameof(EnFontPath));
				}
			}
		}

		/// <summary>
		/// 文字字体路径
		/// </summary>
		[SerializeMember]
		public string FontPath
		{
			get => _FontPath;
			set
			{
				if (_FontPath != value)
				{
					SaveUndo(nameof(FontPath));
					// Outside style restoration, IsBold and IsItalic undo entries are taken before
					// SelectPrimaryFontFaceStyle runs, so the style changes it makes are covered
					// by undo. During restoration only FontPath is recorded, and the styles are
					// left alone.
					if (!RestoringFontStyles)
					{
						SaveUndo(nameof(IsBold));
						SaveUndo(nameof(IsItalic));
					}
					_FontPath = value;
					if (!RestoringFontStyles)
					{
						SelectPrimaryFontFaceStyle(value);
					}
					Invalidate();
					RaisePropertyChanged(nameof(FontPath));
				}
			}
		}
		#endregion

		#region 创建点体属性
		/// <summary>
		/// 行间距
		/// </summary>
		[SerializeMember]
		public double LineSpacing
		{
			get => _LineSpacing;
			set
			{
				// Even an unchanged value is processed when an explicit LineGapMm exists outside
				// deserialization; that gap is cleared with its own undo entry. Values of 0.0001
				// or less are stored as 1.0, so setting 0 yields 1.0.
				if (Math.Abs(_LineSpacing - value) > 1e-6 || (!IsDeserializing && _LineGapMm.HasValue))
				{
					SaveUndo(nameof(LineSpacing));
					if (!IsDeserializing && _LineGapMm.HasValue) { SaveUndo(nameof(LineGapMm)); _LineGapMm = null; RaisePropertyChanged(nameof(LineGapMm)); }
					_LineSpacing = value > 0.0001 ? value : 1.0;
					Invalidate();
					RaisePropertyChanged(nameof(LineSpacing));
					RaisePropertyChanged(nameof(EffectiveLineGapMm));
				}
			}
		}

		/// <summary>
		/// 文字高度
		/// </summary>
		[SerializeMember]
		public double Height
		{
			get => _Height;
			set
			{
				// Height and SingleHeight are kept equal: each setter writes both fields and
				// raises both notifications.
				if (Math.Abs(_Height - value) > 1e-6)
				{
					SaveUndo(nameof(Height));
					_Height = Math.Max(value, MinScale);
					_SingleHeight = _Height;
					Invalidate();
					RaisePropertyChanged(nameof(Height));
					RaisePropertyChanged(nameof(SingleHeight));
					RaisePropertyChanged(nameof(EffectiveLineGapMm));
				}
			}
		}

		[SerializeMember]
		public double SingleHeight
		{
			get => _SingleHeight;
			set
			{
				if (Math.Abs(_SingleHeight - value) > 1e-6)
				{
					SaveUndo(nameof(SingleHeight));
					_SingleHeight = Math.Max(value, MinScale);
					_Height = _SingleHeight;
					Invalidate();
					RaisePropertyChanged(nameof(SingleHeight));
					RaisePropertyChanged(nameof(Height));
					RaisePropertyChanged(nameof(EffectiveLineGapMm));
				}
			}
		}

		/// <summary>
		/// 文字宽度（用于压缩或拉伸文本）
		/// </summary>
		[SerializeMember]
		public double Width
		{
			get => _Width;
			set
			{
				if (Math.Abs(_Width - value) > 1e-6)
				{
					SaveUndo(nameof(Width));
					_Width = value > MinScale ? value : MinScale;
					Invalidate();
					RaisePropertyChanged(nameof(Width));
				}
			}
		}

		/// <summary>
		/// 宽度缩放比例
		/// </summary>
		[SerializeMember]
		public double WidthScale
		{
			get => _WidthScale;
			set
			{
				if (_WidthScale != value)
				{
					SaveUndo(nameof(WidthScale));
					// Exact inequality decides the change, and values of 0.01 or less are stored
					// as 0.01.
					_WidthScale = value > 0.01 ? value : 0.01;
					Invalidate();
					RaisePropertyChanged(nameof(WidthScale));
				}
			}
		}
		#endregion

		#region 特殊文字属性
		/// <summary>
		/// 文字类型
		/// </summary>
		[SerializeMember]
		public TextFontType FontType
		{
			get => _FontType;
			set
			{
				if (_FontType != value)
				{
					SaveUndo(nameof(FontType));
					_FontType = value;
					// For a non-dot-matrix type on anything other than CodeBase, both cloud modes
					// are switched off through their own setters, after this field has already
					// been written.
					RaisePropertyChanged(nameof(EffectiveLineGapMm));
					// 如果指定为非点阵文字，确保禁用点云模式（防止残留的 IsWireCloudMode 导致冲突）
					if (value != TextFontType.DotMatrix && this is not CodeBase)
					{
						IsPointCloudMode = false;
						IsWireCloudMode = false;
					}
					Invalidate();
					RaisePropertyChanged(nameof(FontType));
				}
			}
		}

		/// <summary>
		/// 点阵字体路径
		/// </summary>
		[SerializeMember]
		public string DotMatrixFontPath
		{
			get => _DotMatrixFontPath;
			set
			{
				if (_DotMatrixFontPath != value)
				{
					SaveUndo(nameof(DotMatrixFontPath));
					_DotMatrixFontPath = value;
					Invalidate();
					RaisePropertyChanged(nameof(DotMatrixFontPath));
				}
			}
		}

		/// <summary>
		/// 点阵点大小
		/// </summary>
		[SerializeMember]
		public double DotMatrixDotSize
		{
			get => _DotMatrixDotSize;
			set
			{
				if (Math.Abs(_DotMatrixDotSize - value) > 1e-9)
				{
					SaveUndo(nameof(DotMatrixDotSize));
					_DotMatrixDotSize = value;
					Invalidate();
					RaisePropertyChanged(nameof(DotMatrixDotSize));
				}
			}
		}
		#endregion

		#region 弧形文字属性
		[SerializeMember]
		public bool ArcEnabled
		{
			get => _ArcEnabled;
			set { if (_ArcEnabled != value) { SaveUndo(nameof(ArcEnabled)); _ArcEnabled = value; Invalidate(); RaisePropertyChanged(nameof(ArcEnabled)); } }
		}

		[SerializeMember]
		public double ArcDiameter
		{
			get => _ArcDiameter;
			set
			{
				// Values of 0.1 or less are ignored silently, and the old diameter stays in place.
				// ArcAngleLimit applies the same rule.
				if (Math.Abs(_ArcDiameter - value) > 1e-9 && value > 0.1)
				{
					SaveUndo(nameof(ArcDiameter));
					_ArcDiameter = value;
					Invalidate();
					RaisePropertyChanged(nameof(ArcDiameter));
				}
			}
		}

		[SerializeMember]
		public double ArcBaseAngle
		{
			get => _ArcBaseAngle;
			set
			{
				if (Math.Abs(_ArcBaseAngle - value) > 1e-9)
				{
					SaveUndo(nameof(ArcBaseAngle));
					_ArcBaseAngle = value;
					Invalidate();
					RaisePropertyChanged(nameof(ArcBaseAngle));
				}
			}
		}

		[SerializeMember]
		public bool ArcAngleLimitEnabled
		{
			get => _ArcAngleLimitEnabled;
			set { if (_ArcAngleLimitEnabled != value) { SaveUndo(nameof(ArcAngleLimitEnabled)); _ArcAngleLimitEnabled = value; Invalidate(); RaisePropertyChanged(nameof(ArcAngleLimitEnabled)); } }
		}

		[SerializeMember]
		public double ArcAngleLimit
		{
			get => _ArcAngleLimit;
			set
			{
				if (Math.Abs(_ArcAngleLimit - value) > 1e-9 && value > 0.1)
				{
					SaveUndo(nameof(ArcAngleLimit));
					_ArcAngleLimit = value;
					Invalidate();
					RaisePropertyChanged(nameof(ArcAngleLimit));
				}
			}
		}

		[SerializeMember]
		public bool ArcReverse
		{
			get => _ArcReverse;
			set { if (_ArcReverse != value) { SaveUndo(nameof(ArcReverse)); _ArcReverse = value; Invalidate(); RaisePropertyChanged(nameof(ArcReverse)); } }
		}

		[SerializeMember]
		public bool ArcTextInside
		{
			get => _ArcTextInside;
			set { if (_ArcTextInside != value) { SaveUndo(nameof(ArcTextInside)); _ArcTextInside = value; Invalidate(); RaisePropertyChanged(nameof(ArcTextInside)); } }
		}

		[SerializeMember]
		public bool ArcTextUpsideDown
		{
			get => _ArcTextUpsideDown;
			set { if (_ArcTextUpsideDown != value) { SaveUndo(nameof(ArcTextUpsideDown)); _ArcTextUpsideDown = value; Invalidate(); RaisePropertyChanged(nameof(ArcTextUpsideDown)); } }
		}
		#endregion

		#region 文字间距模型

		[SerializeMember]
		public TextSpacingMode SpacingMode
		{
			get => _SpacingMode;
			set
			{
				if (_SpacingMode != value)
				{
					SaveUndo(nameof(SpacingMode));
					UpgradeEditedGlyphSpacing();
					_SpacingMode = value;
					Invalidate();
					RaisePropertyChanged(nameof(SpacingMode));
				}
			}
		}

		/// <summary>根据当前间距模式计算字符的排字推进量。
		/// 输入：charWidth — 当前字符宽度 (mm)；extraSpacing — 附加间距 (mm)。
		/// 返回: 当前字形的排字推进量。
		/// </summary>
		protected double _ApplySpacingMode(double charWidth, double extraSpacing)
		{
			switch (_SpacingMode)
			{
				case TextSpacingMode.Center:
					// 居中：仅使用字距与附加间距
					return _CharSpacing + extraSpacing;
				case TextSpacingMode.Link:
					// 字链间距：字宽加附加间距
					return charWidth + extraSpacing;
				case TextSpacingMode.Auto:
					// 自动间距：字宽加附加间距
					return charWidth + extraSpacing;
				default:
					// 普通间距：字宽加字距与附加间距
					return charWidth + _CharSpacing + extraSpacing;
			}
		}

		/// <summary>弧形排列时按半径换算线性宽度，使角度跨度等于 ArcAngleLimit。</summary>
		private double _ArcCursorScale(double totalLinearWidth)
		{
			if (!_ArcAngleLimitEnabled || totalLinearWidth <= 1e-6)
				return 1.0;
			var r = _ArcDiameter * 0.5;
			if (r < 1e-6) r = 1.0;
			return (_ArcAngleLimit * Math.PI / 180.0) * r / totalLinearWidth;
		}

		#endregion
	}
}
