/*
 * Holds the laser process parameters and up to three fill slots for an engraving, as a
 * serializable Shape that a block or a single shape can carry. Nearly every property setter
 * follows one pattern: compare with the stored field, call SaveUndo, assign, then raise a property
 * change, so equal assignments cost nothing and each real change is undoable. Some getters pass
 * the stored flag through ObjectEngravingStageConversion, so a read can differ from the raw field.
 * A few setters normalize their input first, and the ones tied to fill angle, style or enablement
 * reset _AutoRotateSuccessfulMarkCount. HatchParameterSignature folds the fill-related values into
 * one 64-bit hash so callers can tell when the fill must be recalculated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using Clipper2Lib;
using TELVIBEX.Core.Laser;
using ShapeType = TELVIBEX.Core.Shapes.ShapeType;

namespace TELVIBEX.Core.Shapes
{
	/// <summary>
	/// 雕刻工艺载体：可挂在图块或单独图形上，由加工面板编辑参数。
	/// 几何（参考轮廓、填充线）在运行时计算，不序列化为僵尸子图形。
	/// </summary>
	[SerializeType]
	public partial class EngravingConfig : Shape
	{
		/// <summary>
		/// 优化蛇形连接容差比例的默认值；
		/// 比例无效（NaN 或无穷大）时也回退到该值。
		/// </summary>
		public const double DefaultOptimizedSnakeConnectionToleranceRatio = 0.1;

		private double _MinJumpDelay;
		private double _MaxJumpDistance;
		private bool _VectorPointMode;
		private bool _JitterEnabled;
		private bool _IsFillEnabled;
		private int _ActiveFillSlot;
		private double _HatchCalculationAccuracy;
		private int _HatchSourceAttribute;
		private bool _UseSourceCurvesAsHatch;
		private bool _Slot2Enabled;
		private double _Slot2OutlineMargin;
		private double _Slot2HatchOffset;
		private double _Slot2HatchEndOffset;
		private double _Slot2IncrementAngle;
		private bool _Slot2AutoRotateHatchAngle;
		private double _Slot2LineShorten;
		private int _Slot2LoopCount;
		private bool _Slot2FillEdgeOnce;
		private bool _Slot2CrossFill;
		private bool _Slot2DistributeEvenly;
		private double _Slot2CalculationAccuracy;
		private int _Slot2SourceAttribute;
		private bool _Slot3Enabled;
		private double _Slot3OutlineMargin;
		private double _Slot3HatchOffset;
		private double _Slot3HatchEndOffset;
		private double _Slot3IncrementAngle;
		private bool _Slot3AutoRotateHatchAngle;
		private double _Slot3LineShorten;
		private int _Slot3LoopCount;
		private bool _Slot3FillEdgeOnce;
		private bool _Slot3CrossFill;
		private bool _Slot3DistributeEvenly;
		private double _Slot3CalculationAccuracy;
		private int _Slot3SourceAttribute;
		private bool _AutoRotateHatchAngle;
		/// <summary>
		/// Counter that fill enable flags, fill styles, start angles, the slot 2 increment angle
		/// and the auto-rotate flags set back to 0 when they change; spacing, margin and offset
		/// setters leave it alone.
		/// </summary>
		private long _AutoRotateSuccessfulMarkCount;
		private bool _FillEdgeOnce;
		private bool _CrossFill;
		private bool _ReverseFillDirection;
		private bool _Enable25D;
		private bool _Enabled;
		private MachiningMode _MachiningMode;
		private string _OutlineFilePath;
		private double _ZStep;
		private double _CumulativeAngle;
		private double _StartDelay;
		private double _PolyDelay;
		private double _EndDelay;
		private double _HatchDelay;
		private HatchStyle _Style;
		private OffsetStrategy _OffsetStrategy;
		private double _LineShorten;
		private double _FillOutlineGap;
		private double _HatchOffset;
		private double _HatchEndOffset;
		public double _OutlineMargin;
		public const int MinHatchCount = 1;
		public const int MaxHatchCount = 100;
		private double _StartAngle;
		private double _IncrementAngle;
		private bool _DistributeEvenly;
		private int _LoopCount;
		private double _MatrixColumnSpacing;
		private double _MatrixRowSpacing;
		private MatrixCopyOrder _MatrixCopyOrder;
		private bool _MatrixUseShapeSpacing;
		private bool _MatrixProtectSerialText;
		private double _ModuleBottomMargin;
		private QREngravingStyle _EngravingStyle;
		private LineFillStyle _FillStyle;
		private double _ProgressAngle;
		private double _LineMargin;
		private bool _EnableLineConnect;
		private bool _BarCodeHorizontalEngraving;
		private double _RingRadius;
		private double _RingStartAngle;
		private double _RingObjectAngle;
		private bool _RingEvenDistribution;
		private bool _RingRotateObjects;
		private bool _RingProtectSerialText;
		private bool _Enable3D;
		private bool _IsPositive;
		private FillStrategy _FillType;
		private bool _creatingSnapshot;
		private bool _isFillEditDraft;
		private bool _isObjectEditDraft;
		private bool _ObjectEditInProgress;
		private ObjectProcessField _ObjectProcessOverrides;
		private bool _UseQrModuleEngraving;
		private double _QrModuleMargin;
		private bool _QrModuleInterleaved;
		private bool _QrSpiralCounterClockwise;
		private bool _QrSpiralOuterRing;
		private double _QrLineExtension;
		private bool _QrLineSkipRows;

		/// <summary>
		/// 全部填充相关参数的 FNV-1a 签名；任一参数变化时签名随之变化，用于判断填充是否需要重算。
		/// </summary>
		internal long HatchParameterSignature
		{
			// Mixes values in a fixed order, so reordering lines changes every signature even for
			// identical parameters. A new fill parameter affects recalculation only if it is mixed
			// in here. Slot colors and pen numbers are not mixed, so changing them leaves the
			// signature unchanged.
			get
			{
				// Starts from the 64-bit FNV offset basis.
				ulong hash = 14695981039346656037UL;

				// 第一层
				hash = _MixHatchSignature(hash, IsFillEnabled);
				// Enums are cast to int and then widened to long, so two styles hash apart exactly
				// when their underlying numbers differ.
				hash = _MixHatchSignature(hash, (int)Style);
				hash = _MixHatchSignature(hash, HatchSpacing);
				hash = _MixHatchSignature(hash, StartAngle);
				hash = _MixHatchSignature(hash, IncrementAngle);
				hash = _MixHatchSignature(hash, HatchOffset);
				hash = _MixHatchSignature(hash, HatchEndOffset);
				hash = _MixHatchSignature(hash, LineShorten);
				// The count is mixed after NormalizeHatchCount, so raw counts that normalize to
				// the same value give the same signature.
				hash = _MixHatchSignature(hash, NormalizeHatchCount(HatchCount));
				hash = _MixHatchSignature(hash, AutoRotateHatchAngle);
				hash = _MixHatchSignature(hash, DistributeEvenly);
				hash = _MixHatchSignature(hash, OutlineMargin);
				hash = _MixHatchSignature(hash, OptimizedSnakeConnectionToleranceRatio);
				hash = _MixHatchSignature(hash, IsOutlineEnabled);
				hash = _MixHatchSignature(hash, FillEdgeOnce);
				hash = _MixHatchSignature(hash, CrossFill);
				hash = _MixHatchSignature(hash, CalculateAsWhole);
				hash = _MixHatchSignature(hash, (int)this.OffsetStrategy);
				hash = _MixHatchSignature(hash, ReverseFillDirection);
				hash = _MixHatchSignature(hash, LoopCount);
				hash = _MixHatchSignature(hash, LoopSpacing);
				hash = _MixHatchSignature(hash, HatchCalculationAccuracy);
				hash = _MixHatchSignature(hash, HatchSourceAttribute);
				hash = _MixHatchSignature(hash, UseSourceCurvesAsHatch);

				// 第二层
				hash = _MixHatchSignature(hash, Slot2Enabled);
				hash = _MixHatchSignature(hash, (int)Slot2Style);
				hash = _MixHatchSignature(hash, Slot2StartAngle);
				hash = _MixHatchSignature(hash, Slot2HatchSpacing);
				hash = _MixHatchSignature(hash, Slot2OutlineMargin);
				hash = _MixHatchSignature(hash, Slot2OptimizedSnakeConnectionToleranceRatio);
				hash = _MixHatchSignature(hash, Slot2HatchOffset);
				hash = _MixHatchSignature(hash, Slot2HatchEndOffset);
				hash = _MixHatchSignature(hash, Slot2IncrementAngle);
				hash = _MixHatchSignature(hash, Slot2AutoRotateHatchAngle);
				hash = _MixHatchSignature(hash, Slot2LineShorten);
				hash = _MixHatchSignature(hash, Slot2LoopSpacing);
				hash = _MixHatchSignature(hash, Slot2LoopCount);
				hash = _MixHatchSignature(hash, Slot2FillEdgeOnce);
				hash = _MixHatchSignature(hash, Slot2CrossFill);
				hash = _MixHatchSignature(hash, Slot2DistributeEvenly);
				hash = _MixHatchSignature(hash, Slot2CalculationAccuracy);
				hash = _MixHatchSignature(hash, Slot2SourceAttribute);

				// 第三层
				hash = _MixHatchSignature(hash, Slot3Enabled);
				hash = _MixHatchSignature(hash, (int)Slot3Style);
				hash = _MixHatchSignature(hash, Slot3StartAngle);
				hash = _MixHatchSignature(hash, Slot3HatchSpacing);
				hash = _MixHatchSignature(hash, Slot3OutlineMargin);
				hash = _MixHatchSignature(hash, Slot3OptimizedSnakeConnectionToleranceRatio);
				hash = _MixHatchSignature(hash, Slot3HatchOffset);
				hash = _MixHatchSignature(hash, Slot3HatchEndOffset);
				hash = _MixHatchSignature(hash, Slot3IncrementAngle);
				hash = _MixHatchSignature(hash, Slot3AutoRotateHatchAngle);
				hash = _MixHatchSignature(hash, Slot3LineShorten);
				hash = _MixHatchSignature(hash, Slot3LoopSpacing);
				hash = _MixHatchSignature(hash, Slot3LoopCount);
				hash = _MixHatchSignature(hash, Slot3FillEdgeOnce);
				hash = _MixHatchSignature(hash, Slot3CrossFill);
				hash = _MixHatchSignature(hash, Slot3DistributeEvenly);
				hash = _MixHatchSignature(hash, Slot3CalculationAccuracy);
				hash = _MixHatchSignature(hash, Slot3SourceAttribute);

				// 三维
				hash = _MixHatchSignature(hash, Enable3D);
				// Only the presence of a model counts here, not its content, so swapping one
				// non-null Model3D for another leaves the signature unchanged.
				hash = _MixHatchSignature(hash, Model3D is not null);

				// Reinterprets the 64 bits as a signed value without losing information; a hash
				// with the top bit set comes out negative.
				return unchecked((long)hash);
			}
		}

		private static ulong _MixHatchSignature(ulong hash, bool value)
		{
			// A bool becomes 1 or 0 and then goes through the long step like every other value.
			return _MixHatchSignature(hash, value ? 1L : 0L);
		}

		private static ulong _MixHatchSignature(ulong hash, int value)
		{
			return _MixHatchSignature(hash, (long)value);
		}

		private static ulong _MixHatchSignature(ulong hash, double value)
		{
			// A double is mixed by its raw bit pattern rather than its numeric value, so 0.0 and
			// -0.0 give different signatures, while two equal finite values always hash alike.
			return _MixHatchSignature(hash, BitConverter.DoubleToInt64Bits(value));
		}

		private static ulong _MixHatchSignature(ulong hash, long value)
		{
			// One FNV-style step over a whole 64-bit word: XOR the value in, then multiply by the
			// 64-bit FNV prime, wrapping modulo 2^64 under unchecked. For value 1, the basis has
			// its lowest bit flipped and is then multiplied by the prime.
			return unchecked((hash ^ (ulong)value) * 1099511628211UL);
		}

		/// <summary>
		/// Reports ShapeType.Sketch for this config.
		/// </summary>
		public override ShapeType ShapeType => ShapeType.Sketch;

		public override void OnAfterUndo()
		{
			base.OnAfterUndo();
			// Invalidates the owning body only when it has a shape and that shape is a different
			// object than this config; a null Body or a null Body.Shape skips the call.
			if (Body?.Shape is not null && !ReferenceEquals(Body.Shape, this))
			{
				Body.Invalidate();
			}
		}

		/// <summary>
		/// 将优化蛇形连接容差比例限制在 [0.001, 20]；NaN 或无穷大时返回默认值。
		/// </summary>
		public static double NormalizeOptimizedSnakeConnectionToleranceRatio(double value)
		{
			// NaN and infinities are checked first because every comparison with NaN is false, so
			// NaN would otherwise slip past both clamps and be returned unchanged.
			if (double.IsNaN(value) || double.IsInfinity(value))
			{
				return DefaultOptimizedSnakeConnectionToleranceRatio;
			}

			// Clamps to [0.001, 20]. Example: 0.0005 gives 0.001, 25 gives 20, and 0.5 is returned
			// unchanged.
			if (value < 0.001)
			{
				return 0.001;
			}

			if (value > 20.0)
			{
				return 20.0;
			}

			return value;
		}

		#region 核心工艺参数 (Core Process Parameters)

		/// <summary>
		/// 激光穿透次数 (loop in Ezcad)
		/// Number of times the laser passes through the same path.
		/// </summary>
		[SerializeMember]
		public int Passes
		{
			get => _Passes;
			set
			{
				// The equality check means assigning the current value records no undo step and
				// raises no event. For double-valued properties, NaN never equals itself, so every
				// NaN assignment counts as a change.
				if (_Passes != value)
				{
					// SaveUndo is called before the field is written, so it runs while the old
					// value is still in place.
					SaveUndo();
					_Passes = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 标刻速度，单位 mm/s (mark_speed)
		/// Marking speed in mm/s. Corresponds to Ezcad mark_speed.
		/// </summary>
		[SerializeMember]
		public double Speed
		{
			get => _Speed;
			set
			{
				if (_Speed != value)
				{
					SaveUndo();
					_Speed = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 激光功率，单位 % (power)
		/// Laser power as a percentage (0-100%). Corresponds to Ezcad power.
		/// </summary>
		[SerializeMember]
		public double Power
		{
			get => _Power;
			set
			{
				if (_Power != value)
				{
					SaveUndo();
					_Power = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 脉冲频率，单位 kHz (q_rate)
		/// Pulse frequency in kHz. Corresponds to Ezcad q_rate.
		/// </summary>
		[SerializeMember]
		public double Frequency
		{
			get => _Frequency;
			set
			{
				if (_Frequency != value)
				{
					SaveUndo();
					_Frequency = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 脉冲宽度，单位 μs (q_pulse_width)
		/// Laser pulse width in microseconds. Corresponds to Ezcad q_pulse_width.
		/// </summary>
		[SerializeMember]
		public int PulseWidth
		{
			get => _PulseWidth;
			set
			{
				if (_PulseWidth != value)
				{
					SaveUndo();
					_PulseWidth = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 光斑大小，单位 mm (spot_size)
		/// The size of the laser spot in mm. Corresponds to Ezcad spot_size.
		/// </summary>
		[SerializeMember]
		public double SpotSize
		{
			get => _SpotSize;
			set
			{
				if (_SpotSize != value)
				{
					SaveUndo();
					_SpotSize = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 飞行速度，单位 μs/mm (jump_distance_delay)
		/// The delay for every 1mm of jump, in microseconds. Corresponds to Ezcad jump_distance_delay.
		/// </summary>
		[SerializeMember]
		public double JumpDistanceDelay
		{
			get => _JumpDistanceDelay;
			set
			{
				if (_JumpDistanceDelay != value)
				{
					SaveUndo();
					_JumpDistanceDelay = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 最小跳转延时 (jump_delay_min2)
		/// </summary>
		[SerializeMember]
		public double MinJumpDelay
		{
			get => _MinJumpDelay;
			set
			{
				if (_MinJumpDelay != value)
				{
					SaveUndo();
					_MinJumpDelay = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 最大跳转延时 (jump_delay_max2)
		/// </summary>
		[SerializeMember]
		public double MaxJumpDelay
		{
			get => _MaxJumpDelay;
			set
			{
				if (_MaxJumpDelay != value)
				{
					SaveUndo();
					_MaxJumpDelay = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 最大跳转距离 (jump_distance_max2)
		/// </summary>
		[SerializeMember]
		public double MaxJumpDistance
		{
			get => _MaxJumpDistance;
			set
			{
				if (_MaxJumpDistance != value)
				{
					SaveUndo();
					_MaxJumpDistance = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 矢量对象中的点是否视为打点 (vector_point)。
		/// </summary>
		[SerializeMember]
		public bool VectorPointMode
		{
			get => _VectorPointMode;
			set
			{
				if (_VectorPointMode != value)
				{
					SaveUndo();
					_VectorPointMode = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 每个点的脉冲次数 (pulse_num)。
		/// </summary>
		[SerializeMember]
		public int PointPulseCount
		{
			get => _PointPulseCount;
			set
			{
				if (_PointPulseCount != value)
				{
					SaveUndo();
					_PointPulseCount = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 平均步长，单位 mm (mark_step)，保存值不取舍入。
		/// </summary>
		[SerializeMember]
		public double MarkStepMm
		{
			get => _MarkStepMm;
			set
			{
				if (_MarkStepMm != value)
				{
					SaveUndo();
					_MarkStepMm = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 是否设置抖动 (es_jitter_set)。
		/// </summary>
		[SerializeMember]
		public bool JitterEnabled
		{
			get => _JitterEnabled;
			set
			{
				if (_JitterEnabled != value)
				{
					SaveUndo();
					_JitterEnabled = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 抖动直径 (es_jitter_diameter)。
		/// </summary>
		[SerializeMember]
		public double JitterDiameter
		{
			get => _JitterDiameter;
			set
			{
				if (_JitterDiameter != value)
				{
					SaveUndo();
					_JitterDiameter = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 抖动间距 (es_jitter_point_space)。
		/// </summary>
		[SerializeMember]
		public double JitterSpacing
		{
			get => _JitterSpacing;
			set
			{
				if (_JitterSpacing != value)
				{
					SaveUndo();
					_JitterSpacing = value;
					RaisePropertyChanged();
				}
			}
		}

		#endregion

		#region 轮廓与填充控制 (Outline and Fill Control)

		/// <summary>
		/// 是否启用轮廓标刻 (userv_is_enable_outline)
		/// Whether to enable the outline marking pass.
		/// </summary>
		[SerializeMember]
		public bool IsOutlineEnabled
		{
			// The getter returns the value after ObjectEngravingStageConversion.Outline, but the
			// setter compares against the raw field. Assigning what the getter returned can
			// therefore still record an undo step when the two differ.
			get => ObjectEngravingStageConversion.Outline(this, _IsOutlineEnabled);
			set
			{
				if (_IsOutlineEnabled != value)
				{
					SaveUndo();
					_IsOutlineEnabled = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 是否启用填充标刻 (userv_is_enable_fill)
		/// Whether to enable the fill (hatching) marking pass.
		/// </summary>
		[SerializeMember]
		public bool IsFillEnabled
		{
			// Slot index 0 selects the first fill layer for the stage conversion; Slot2Enabled
			// passes 1 and Slot3Enabled passes 2.
			get => ObjectEngravingStageConversion.Fill(this, _IsFillEnabled, 0);
			set
			{
				if (_IsFillEnabled != value)
				{
					SaveUndo();
					_IsFillEnabled = value;
					// Toggling the first fill restarts the auto-rotate mark count.
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 第一、二、三层填充开关都为 false 时为 true：此时选中样式作为唯一填充使用。
		/// </summary>
		internal bool UsesImplicitPrimaryFillSlot =>
			!_IsFillEnabled && !_Slot2Enabled && !_Slot3Enabled;

		/// <summary>
		/// 将多层填充全部清除，仅留下无填充的状态。
		/// </summary>
		public void ClearFill()
		{
			// Each assignment goes through its property setter, so each real change records its
			// own undo step and raises its own event. Slots 3 and 2 are cleared first and the
			// first-slot enable flag last.
			Slot3Enabled = false;
			Slot3Style = HatchStyle.None;
			Slot2Enabled = false;
			Slot2Style = HatchStyle.None;
			UseSourceCurvesAsHatch = false;
			ActiveFillSlot = 0;
			// -1 puts the panel binding back on automatic slot selection.
			DisplayFillSlot = -1;
			// The first-slot style is also set to None, so GetDisplayFillSlotIndex falls back to 0
			// with no style left on any slot.
			Style = HatchStyle.None;   // 第一层样式也置 None
			IsFillEnabled = false;
		}

		/// <summary>
		/// 是否先加工填充再加工轮廓 (FillBeforeOutline)
		/// </summary>
		[SerializeMember]
		public bool FillBeforeOutline
		{
			// Reads the fill-before-outline flag through the stage conversion, while the setter
			// compares the raw field, as with IsOutlineEnabled.
			get => ObjectEngravingStageConversion.FillFirst(this, _FillBeforeOutline);
			set
			{
				if (_FillBeforeOutline != value)
				{
					SaveUndo();
					_FillBeforeOutline = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 当前运行填充槽位：0=第一层，1=第二层，2=第三层。
		/// </summary>
		[SerializeMember]
		public int ActiveFillSlot
		{
			get => _ActiveFillSlot;
			set
			{
				// No range check is applied here, unlike DisplayFillSlot, so any int is stored as
				// given.
				if (_ActiveFillSlot != value)
				{
					SaveUndo();
					_ActiveFillSlot = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 控制面板参数绑定槽位：-1=自动，0=第一层，1=第二层，2=第三层；超出范围的值按 -1 处理。
		/// </summary>
		[SerializeMember]
		public int DisplayFillSlot
		{
			get => _DisplayFillSlot;
			set
			{
				// Any value outside 0..2 collapses to -1. Example: 5 gives -1 and 2 stays 2. The
				// comparison uses the normalized value, so setting 7 while already at -1 records
				// nothing.
				int normalized = value >= 0 && value <= 2 ? value : -1;
				if (_DisplayFillSlot == normalized)
				{
					return;
				}

				SaveUndo();
				_DisplayFillSlot = normalized;
				RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Resolves the slot the panel should bind to. An explicit slot 0..2 wins; otherwise the
		/// highest slot that is enabled and has a style other than None is chosen, falling back to
		/// 0.
		/// </summary>
		public int GetDisplayFillSlotIndex()
		{
			// Reads the raw field; since the setter stores only -1 or 0..2, the range test
			// separates explicit slots from automatic mode.
			int normalized = _DisplayFillSlot;
			if (normalized >= 0 && normalized <= 2)
			{
				return _DisplayFillSlot;
			}

			// Enablement here goes through the stage-converted getters. Example: in automatic mode
			// with slot 3 enabled but styled None and slot 2 enabled with a real style, the result
			// is 1.
			if (Slot3Enabled && Slot3Style != HatchStyle.None)
			{
				return 2;
			}

			if (Slot2Enabled && Slot2Style != HatchStyle.None)
			{
				return 1;
			}

			// The first slot is the default even when its own style is None or its fill is
			// disabled.
			return 0;
		}

		/// <summary>
		/// 填充模式时的计算精度，值越小计算精度越高 (curv_length_pre)
		/// </summary>
		[SerializeMember]
		public double HatchCalculationAccuracy
		{
			get => _HatchCalculationAccuracy;
			set
			{
				if (_HatchCalculationAccuracy != value)
				{
					SaveUndo();
					_HatchCalculationAccuracy = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 改变轮廓的对象的属性值 (fill_attribute)
		/// </summary>
		[SerializeMember]
		public int HatchSourceAttribute
		{
			get => _HatchSourceAttribute;
			set
			{
				if (_HatchSourceAttribute != value)
				{
					SaveUndo();
					_HatchSourceAttribute = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充图形的笔号 (color_number)
		/// </summary>
		[SerializeMember]
		public int HatchPenNumber
		{
			get => _HatchPenNumber;
			set
			{
				if (_HatchPenNumber != value)
				{
					SaveUndo();
					_HatchPenNumber = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 以原轮廓曲线作为填充曲线 (useOutlineForHatch)
		/// </summary>
		[SerializeMember]
		public bool UseSourceCurvesAsHatch
		{
			get => _UseSourceCurvesAsHatch;
			set
			{
				if (_UseSourceCurvesAsHatch != value)
				{
					SaveUndo();
					_UseSourceCurvesAsHatch = value;
					// Switching to source curves as hatch restarts the auto-rotate mark count,
					// like the other fill-shape switches.
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 是否启用填充二 (userv_32_enable_fill)
		/// </summary>
		[SerializeMember]
		public bool Slot2Enabled
		{
			get => ObjectEngravingStageConversion.Fill(this, _Slot2Enabled, 1);
			set
			{
				if (_Slot2Enabled != value)
				{
					SaveUndo();
					_Slot2Enabled = value;
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充二样式（与 <see cref="Slot2Enabled"/> 联动；样式为 <c>HatchStyle.None</c> 时该槽不参与显示槽位选择）。
		/// </summary>
		[SerializeMember]
		public HatchStyle Slot2Style
		{
			get => _Slot2Style;
			set
			{
				if (_Slot2Style != value)
				{
					SaveUndo();
					_Slot2Style = value;
					// A slot 2 style change restarts the auto-rotate count; the slot 2 spacing,
					// margin and offset setters below do not.
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充线开始角度（度，槽位二）。
		/// </summary>
		[SerializeMember]
		public double Slot2StartAngle
		{
			get => _Slot2StartAngle;
			set
			{
				if (_Slot2StartAngle != value)
				{
					SaveUndo();
					_Slot2StartAngle = value;
					// The start angle counts as a fill-shape change and restarts the auto-rotate
					// count.
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 行距（mm，槽位二）。
		/// </summary>
		[SerializeMember]
		public double Slot2HatchSpacing
		{
			get => _Slot2HatchSpacing;
			set
			{
				if (_Slot2HatchSpacing != value)
				{
					SaveUndo();
					_Slot2HatchSpacing = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 离轮廓距离（mm，槽位二）。
		/// </summary>
		[SerializeMember]
		public double Slot2OutlineMargin
		{
			get => _Slot2OutlineMargin;
			set
			{
				if (_Slot2OutlineMargin != value)
				{
					SaveUndo();
					_Slot2OutlineMargin = value;
					RaisePropertyChanged();
				}
			}
		}

		[SerializeMember]
		public double Slot2OptimizedSnakeConnectionToleranceRatio
		{
			get => _Slot2OptimizedSnakeConnectionToleranceRatio;
			set
			{
				// Normalizes before comparing, so values out of range are clamped and non-finite
				// values become the default. Example: assigning 25 and then 30 both store 20, and
				// the second assignment records no undo step.
				double normalized = NormalizeOptimizedSnakeConnectionToleranceRatio(value);
				if (_Slot2OptimizedSnakeConnectionToleranceRatio != normalized)
				{
					SaveUndo();
					_Slot2OptimizedSnakeConnectionToleranceRatio = normalized;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充曲线颜色（槽位二）。
		/// </summary>
		[SerializeMember]
		public Color Slot2HatchColor
		{
			get => _Slot2HatchColor;
			set
			{
				// Colors are compared with Equals, so an equal color value records no undo step.
				if (!_Slot2HatchColor.Equals(value))
				{
					SaveUndo();
					_Slot2HatchColor = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 真实扫描线相对基线的偏移（mm，槽位二）。
		/// </summary>
		[SerializeMember]
		public double Slot2HatchOffset
		{
			get => _Slot2HatchOffset;
			set
			{
				if (_Slot2HatchOffset != value)
				{
					SaveUndo();
					_Slot2HatchOffset = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充线轨迹的结束偏移 (mm，槽位二)。
		/// </summary>
		[SerializeMember]
		public double Slot2HatchEndOffset
		{
			get => _Slot2HatchEndOffset;
			set
			{
				if (_Slot2HatchEndOffset != value)
				{
					SaveUndo();
					_Slot2HatchEndOffset = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 每个环的角度增量 (degree，槽位二)；非有限值按 0 保存。
		/// </summary>
		[SerializeMember]
		public double Slot2IncrementAngle
		{
			get => _Slot2IncrementAngle;
			set
			{
				// A non-finite input is stored as 0 and compared as 0. Assigning NaN while 0 is
				// stored therefore changes nothing and records no undo step.
				if (_Slot2IncrementAngle != (double.IsFinite(value) ? value : 0))
				{
					SaveUndo();
					_Slot2IncrementAngle = double.IsFinite(value) ? value : 0;
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 自动改变填充角度 (autoRotateHatchAngle，槽位二)。
		/// </summary>
		[SerializeMember]
		public bool Slot2AutoRotateHatchAngle
		{
			get => _Slot2AutoRotateHatchAngle;
			set
			{
				if (_Slot2AutoRotateHatchAngle != value)
				{
					SaveUndo();
					_Slot2AutoRotateHatchAngle = value;
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 缩短线段长度 (shorten_line，槽位二)。
		/// </summary>
		[SerializeMember]
		public double Slot2LineShorten
		{
			get => _Slot2LineShorten;
			set
			{
				if (_Slot2LineShorten != value)
				{
					SaveUndo();
					_Slot2LineShorten = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 每圈间距 (open_offsetNumberSpacing，槽位二)，最小 0.001。
		/// </summary>
		[SerializeMember]
		public double Slot2LoopSpacing
		{
			get => _Slot2LoopSpacing;
			set
			{
				// Anything not above 0.001 is stored as 0.001, including 0, negatives and NaN,
				// since NaN > 0.001 is false. Example: -2 stores 0.001 and 0.5 stores 0.5.
				double normalized = value > 0.001 ? value : 0.001;
				if (_Slot2LoopSpacing != normalized)
				{
					SaveUndo();
					_Slot2LoopSpacing = normalized;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 环圈数 (槽位二)，负值按 0 保存。
		/// </summary>
		[SerializeMember]
		public int Slot2LoopCount
		{
			get => _Slot2LoopCount;
			set
			{
				// Negative counts become 0. Example: -3 stores 0, so a later assignment of 0
				// records nothing.
				int normalized = value < 0 ? 0 : value;
				if (_Slot2LoopCount != normalized)
				{
					SaveUndo();
					_Slot2LoopCount = normalized;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 轮廓只标刻一次 (userv_fill_notclosed_onlyonce_chk，槽位二)。
		/// </summary>
		[SerializeMember]
		public bool Slot2FillEdgeOnce
		{
			get => _Slot2FillEdgeOnce;
			set
			{
				if (_Slot2FillEdgeOnce != value)
				{
					SaveUndo();
					_Slot2FillEdgeOnce = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 交叉填充 (is_open_cross，槽位二)。
		/// </summary>
		[SerializeMember]
		public bool Slot2CrossFill
		{
			get => _Slot2CrossFill;
			set
			{
				if (_Slot2CrossFill != value)
				{
					SaveUndo();
					_Slot2CrossFill = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 均匀填充 (is_open_equal_scan，槽位二)。
		/// </summary>
		[SerializeMember]
		public bool Slot2DistributeEvenly
		{
			get => _Slot2DistributeEvenly;
			set
			{
				if (_Slot2DistributeEvenly != value)
				{
					SaveUndo();
					_Slot2DistributeEvenly = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充精度 (curv_length_pre，槽位二)。
		/// </summary>
		[SerializeMember]
		public double Slot2CalculationAccuracy
		{
			get => _Slot2CalculationAccuracy;
			set
			{
				if (_Slot2CalculationAccuracy != value)
				{
					SaveUndo();
					_Slot2CalculationAccuracy = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充属性数值 (attribute_deal_value，槽位二)。
		/// </summary>
		[SerializeMember]
		public int Slot2SourceAttribute
		{
			get => _Slot2SourceAttribute;
			set
			{
				if (_Slot2SourceAttribute != value)
				{
					SaveUndo();
					_Slot2SourceAttribute = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充笔号/颜色索引 (pen_number，槽位二)。
		/// </summary>
		[SerializeMember]
		public int Slot2PenNumber
		{
			get => _Slot2PenNumber;
			set
			{
				if (_Slot2PenNumber != value)
				{
					SaveUndo();
					_Slot2PenNumber = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 是否启用填充三 (userv_33_enable_fill)
		/// </summary>
		[SerializeMember]
		public bool Slot3Enabled
		{
			// Slot index 2 routes the third fill layer through the stage conversion, and the
			// setter still compares the raw field.
			get => ObjectEngravingStageConversion.Fill(this, _Slot3Enabled, 2);
			set
			{
				if (_Slot3Enabled != value)
				{
					SaveUndo();
					_Slot3Enabled = value;
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充三样式。
		/// </summary>
		[SerializeMember]
		public HatchStyle Slot3Style
		{
			get => _Slot3Style;
			set
			{
				if (_Slot3Style != value)
				{
					SaveUndo();
					_Slot3Style = value;
					// As in slot 2, a slot 3 style change restarts the auto-rotate count.
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充线开始角度（度，槽位三）。
		/// </summary>
		[SerializeMember]
		public double Slot3StartAngle
		{
			get => _Slot3StartAngle;
			set
			{
				if (_Slot3StartAngle != value)
				{
					SaveUndo();
					_Slot3StartAngle = value;
					// The slot 3 start angle resets the count, while slot 3 spacing, margin and
					// offsets leave it unchanged.
					_AutoRotateSuccessfulMarkCount = 0;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 行距（mm，槽位三）。
		/// </summary>
		[SerializeMember]
		public double Slot3HatchSpacing
		{
			get => _Slot3HatchSpacing;
			set
			{
				if (_Slot3HatchSpacing != value)
				{
					SaveUndo();
					_Slot3HatchSpacing = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 离轮廓距离（mm，槽位三）。
		/// </summary>
		[SerializeMember]
		public double Slot3OutlineMargin
		{
			get => _Slot3OutlineMargin;
			set
			{
				if (_Slot3OutlineMargin != value)
				{
					SaveUndo();
					_Slot3OutlineMargin = value;
					RaisePropertyChanged();
				}
			}
		}

		[SerializeMember]
		public double Slot3OptimizedSnakeConnectionToleranceRatio
		{
			get => _Slot3OptimizedSnakeConnectionToleranceRatio;
			set
			{
				// Uses the same clamp as slot 2: NaN or infinities store the default, and values
				// outside [0.001, 20] store the nearest bound.
				double normalized = NormalizeOptimizedSnakeConnectionToleranceRatio(value);
				if (_Slot3OptimizedSnakeConnectionToleranceRatio != normalized)
				{
					SaveUndo();
					_Slot3OptimizedSnakeConnectionToleranceRatio = normalized;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充曲线颜色（槽位三）。
		/// </summary>
		[SerializeMember]
		public Color Slot3HatchColor
		{
			get => _Slot3HatchColor;
			set
			{
				// Compared with Equals so an identical color causes no undo entry or change event.
				if (!_Slot3HatchColor.Equals(value))
				{
					SaveUndo();
					_Slot3HatchColor = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 真实扫描线相对基线的偏移（mm，槽位三）。
		/// </summary>
		[SerializeMember]
		public double Slot3HatchOffset
		{
			get => _Slot3HatchOffset;
			set
			{
				if (_Slot3HatchOffset != value)
				{
					SaveUndo();
					_Slot3HatchOffset = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// 填充线轨迹的结束偏移 (mm，槽位三)。
		/// </summary>
		[SerializeMember]
		public double Slot3HatchEndOffset
		{
			get => _Slot3HatchEndOffset;
			set
			{
				if (_Slot3HatchEndOffset != value)
				{
					SaveUndo();
					_Slot3HatchEndOffset = value;
					RaisePropertyChanged();
				}
			}
		}
		#endregion
	}
}
