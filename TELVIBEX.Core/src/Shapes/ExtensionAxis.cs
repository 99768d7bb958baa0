/*
 * Defines a fixed-size sketch marker for an extension-axis move, with every setting (axis number,
 * homing flags, relative mode, pulse count, unit, speed range and acceleration time) held in
 * serialized properties. Every setter follows the same order: normalize the input where needed,
 * return if nothing changed, call SaveUndo while the field still holds the old value, store it,
 * call Invalidate, then RaisePropertyChanged. MakeInternal reads none of these properties and
 * always builds the same 2 mm square outline centred on the origin.
 */
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 扩展轴图形（轻量级标记器）
    /// 用于在图纸上标记扩展轴运动的位置和范围
    /// 自身尺寸固定极小，功能完全由属性面板定义
    /// </summary>
    [SerializeType]
    public sealed class ExtensionAxis : Shape2D, IEngravable
    {
        /// <summary>
        /// Starts as a fresh EngravingConfig and is serialized with the shape like the axis
        /// properties.
        /// </summary>
        [SerializeMember]
        public EngravingConfig Engraving { get; set; } = new EngravingConfig();

        #region 扩展XYZ轴轴属性（可在属性面板序列化/编辑）

        /// <summary>
        /// 轴号：1 = 第一扩展XYZ轴  2 = 第二扩展XYZ轴
        /// </summary>
        private int _AxisIndex = 1;

        [SerializeMember]
        [System.ComponentModel.Browsable(true)]
        public int AxisIndex
        {
            get => _AxisIndex;
            set
            {
                // Clamps to the two allowed axes, so 0 or -3 stores 1 and 3 or 99 stores 2.
                int v = value < 1 ? 1 : (value > 2 ? 2 : value);
                // The comparison uses the clamped value, so setting 7 while the axis is already 2
                // records no undo step and raises no notification.
                if (_AxisIndex != v)
                {
                    // The literal passed to SaveUndo and RaisePropertyChanged must match the
                    // property name, and every setter below keeps the same pairing.
                    SaveUndo("AxisIndex");
                    _AxisIndex = v;
                    Invalidate();
                    RaisePropertyChanged("AxisIndex");
                }
            }
        }

        /// <summary>
        /// 执行本动作时上位机自动校准原点（自动回原点）
        /// </summary>
        private bool _CalibrateZero;

        [SerializeMember]
        [System.ComponentModel.Browsable(true)]
        public bool CalibrateZero
        {
            get => _CalibrateZero;
            set
            {
                if (_CalibrateZero != value)
                {
                    // SaveUndo runs before the assignment, so it sees the previous flag value.
                    SaveUndo("CalibrateZero");
                    _CalibrateZero = value;
                    Invalidate();
                    RaisePropertyChanged("CalibrateZero");
                }
            }
        }

        /// <summary>
        /// 是否扩展XYZ轴第一次执行时才自动回原
        /// </summary>
        private bool _OnlyOnceZero;

        [SerializeMember]
        [System.ComponentModel.Browsable(true)]
        public bool OnlyOnceZero
        {
            get => _OnlyOnceZero;
            set
            {
                if (_OnlyOnceZero != value)
                {
                    SaveUndo("OnlyOnceZero");
                    _OnlyOnceZero = value;
                    Invalidate();
                    RaisePropertyChanged("OnlyOnceZero");
                }
            }
        }

        /// <summary>
        /// 是否作为从上次轴结束位置移动的增量指令
        /// </summary>
        private bool _RelativePosition;

        [SerializeMember]
        [System.ComponentModel.Browsable(true)]
        public bool RelativePosition
        {
            get => _RelativePosition;
            set
            {
                if (_RelativePosition != value)
                {
                    SaveUndo("RelativePosition");
                    _RelativePosition = value;
                    Invalidate();
                    RaisePropertyChanged("RelativePosition");
                }
            }
        }

        /// <summary>
        /// 移动脉冲数（Pulses）
        /// </summary>
        private double _MovePulses = 5000;

        [SerializeMember]
        [System.ComponentModel.Browsable(true)]
        public double MovePulses
        {
            get => _MovePulses;
            set
            {
                // MovePulses is not clamped, so zero, negative and fractional pulse counts are
                // stored as given.
                if (_MovePulses != value)
                {
                    SaveUndo("MovePulses");
                    _MovePulses = value;
                    Invalidate();
                    RaisePropertyChanged("MovePulses");
                }
            }
        }

        /// <summary>
        /// 单位类型（脉冲 / 毫米）
        /// </summary>
        private ExtensionAxisUnit _UnitType;

        [SerializeMember]
        [System.ComponentModel.Browsable(true)]
        public ExtensionAxisUnit UnitType
        {
            get => _UnitType;
            set
            {
                // Enum comparison, so assigning the current unit again is a no-op.
                if (_UnitType != value)
                {
                    SaveUndo("UnitType");
                    _UnitType = value;
                    Invalidate();
                    RaisePropertyChanged("UnitType");
                }
            }
        }

        /// <summary>
        /// 最小速度（mm/s 或 step/s）
        /// </summary>
        private double _MinSpeed = 10_000;

        [SerializeMember]
        [System.ComponentModel.Browsable(true)]
        public double MinSpeed
        {
            get => _MinSpeed;
            set
            {
                // Negative speeds become 0, so -5 stores 0; zero itself is allowed.
                double v = value < 0 ? 0 : value;
                if (_MinSpeed != v)
                {
                    SaveUndo("MinSpeed");
                    _MinSpeed = v;
                    Invalidate();
                    RaisePropertyChanged("MinSpeed");
                }
            }
        }

        /// <summary>
        /// 最大速度（mm/s 或 step/s）
        /// </summary>
        private double _MaxSpeed = 10_000;

        [SerializeMember]
        [System.ComponentModel.Browsable(true)]
        public double MaxSpeed
        {
            get => _MaxSpeed;
            set
            {
                // Clamped on its own, with no comparison against MinSpeed; both speeds default to
                // 10 000.
                double v = value < 0 ? 0 : value;
                if (_MaxSpeed != v)
                {
                    SaveUndo("MaxSpeed");
                    _MaxSpeed = v;
                    Invalidate();
                    RaisePropertyChanged("MaxSpeed");
                }
            }
        }

        /// <summary>
        /// 加速时间（ms）
        /// </summary>
        private int _AccelTimeMs = 100;

        [SerializeMember]
        [System.ComponentModel.Browsable(true)]
        public int AccelTimeMs
        {
            get => _AccelTimeMs;
            set
            {
                // A negative time becomes 0 ms, and 0 is stored as a valid value.
                int v = value < 0 ? 0 : value;
                if (_AccelTimeMs != v)
                {
                    SaveUndo("AccelTimeMs");
                    _AccelTimeMs = v;
                    Invalidate();
                    RaisePropertyChanged("AccelTimeMs");
                }
            }
        }

        #endregion

        /// <summary>
        /// The marker reports itself as a Sketch shape.
        /// </summary>
        public override ShapeType ShapeType => ShapeType.Sketch;

        /// <summary>
        /// Equivalent to calling the public constructor, which sets the localized name.
        /// </summary>
        public static ExtensionAxis Create()
        {
            return new ExtensionAxis();
        }

        /// <summary>
        /// 自身极小的尺寸
        /// </summary>
        public const double MarkerSize = 2d; // 约2mm正方形轮廓

        /// <summary>
        /// 构造函数
        /// </summary>
        public ExtensionAxis()
        {
            // The display name comes from the localization key for this body type.
            Name = Resources.Localization.Tr.T("BodyType_ExtensionAxis");

            // Keeps Engraving non-null after construction.
            if (this.Engraving == null) this.Engraving = new EngravingConfig();
        }

        /// <summary>
        /// 生成形状（内部调用）
        /// 生成一个极小的矩形轮廓标记器
        /// </summary>
        protected override bool MakeInternal(MakeFlags flags)
        {
            // With MarkerSize 2, halfSize is 1, so the corners are (-1,-1), (1,-1), (1,1) and
            // (-1,1) on Z = 0.
            double halfSize = MarkerSize / 2;
            var bb = new BRep_Builder();
            var compound = new TopoDS_Compound();
            bb.MakeCompound(compound);
            var pts = new Pnt[]
            {
            new(-halfSize, -halfSize, 0),
            new(halfSize, -halfSize, 0),
            new(halfSize, halfSize, 0),
            new(-halfSize, halfSize, 0),
            };
            // Each pass builds one side; the modulo closes the loop, so i = 3 joins pts[3] back to
            // pts[0].
            for (int i = 0; i < 4; ++i)
            {
                var p1 = new BRepBuilderAPI_MakeVertex(pts[i]).Vertex();
                var p2 = new BRepBuilderAPI_MakeVertex(pts[(i + 1) % 4]).Vertex();
                var edge = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                // Each edge goes into the compound as a separate member; they are not joined into
                // a wire or a face.
                bb.Add(compound, edge);
            }
            // BRep is assigned before base.MakeInternal runs, and the result of that call is
            // returned as the success flag.
            BRep = compound;
            return base.MakeInternal(flags);
        }
    }
}
