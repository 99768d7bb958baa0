/*
 * Models an output signal port placed as a sketch shape. It holds a bit mask or whole-port value,
 * the level and pulse settings, and draws a fixed square marker. Every setter records undo and
 * raises a change notification. Only Mask also invalidates geometry. The summary name is computed
 * from these fields when the object is constructed and when UpdateBodyName is called; the setters
 * do not refresh it.
 */
using System;
using System.ComponentModel;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 输出端口 - 主机控制信号的输出端
    /// </summary>
    [SerializeType]
    public sealed class OutputPort : Shape2D, IEngravable
    {
        #region 端口属性

        /// <summary>
        /// Default mask 0x0002 selects bit 1.
        /// </summary>
        private ushort _Mask = 0x0002;
        private bool _OutputHigh = true;
        private bool _PulseMode = false;
        private int _PulseWidthMs = 1;
        private bool _WholePortMode = false;
        private ushort _WholeValue = 0;

        [SerializeMember]
        [Browsable(true), LocalizedDisplayName("Attr_OutputMask")]
        public ushort Mask
        {
            get => _Mask;
            set
            {
                // The only port setter that calls Invalidate; level, pulse and whole-port changes
                // leave the built geometry as is.
                if (_Mask != value)
                {
                    SaveUndo(nameof(Mask));
                    _Mask = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(Mask));
                }
            }
        }

        [SerializeMember]
        [Browsable(true), LocalizedDisplayName("Attr_OutputLevel")]
        public bool OutputHigh
        {
            get => _OutputHigh;
            set
            {
                if (_OutputHigh != value)
                {
                    SaveUndo(nameof(OutputHigh));
                    _OutputHigh = value;
                    RaisePropertyChanged(nameof(OutputHigh));
                }
            }
        }

        [SerializeMember]
        [Browsable(true), LocalizedDisplayName("Attr_PulseMode")]
        public bool PulseMode
        {
            get => _PulseMode;
            set
            {
                if (_PulseMode != value)
                {
                    SaveUndo(nameof(PulseMode));
                    _PulseMode = value;
                    RaisePropertyChanged(nameof(PulseMode));
                }
            }
        }

        [SerializeMember]
        [Browsable(true), LocalizedDisplayName("Attr_PulseWidthMs")]
        public int PulseWidthMs
        {
            get => _PulseWidthMs;
            set
            {
                // Negative widths are clamped to 0 before comparing. Setting -5 when the value is
                // already 0 therefore does nothing.
                var v = value < 0 ? 0 : value;
                if (_PulseWidthMs != v)
                {
                    SaveUndo(nameof(PulseWidthMs));
                    _PulseWidthMs = v;
                    RaisePropertyChanged(nameof(PulseWidthMs));
                }
            }
        }

        [SerializeMember]
        [Browsable(true), LocalizedDisplayName("Attr_GlobalOutputMode")]
        public bool WholePortMode
        {
            get => _WholePortMode;
            set
            {
                if (_WholePortMode != value)
                {
                    SaveUndo(nameof(WholePortMode));
                    _WholePortMode = value;
                    RaisePropertyChanged(nameof(WholePortMode));
                }
            }
        }

        [SerializeMember]
        [Browsable(true), LocalizedDisplayName("Attr_GlobalOutputValue")]
        public ushort WholeValue
        {
            get => _WholeValue;
            set
            {
                if (_WholeValue != value)
                {
                    SaveUndo(nameof(WholeValue));
                    _WholeValue = value;
                    RaisePropertyChanged(nameof(WholeValue));
                }
            }
        }
        #endregion

        public const double MarkerSize = 2.0;

        public override ShapeType ShapeType => ShapeType.Sketch;

        public static OutputPort Create()
        {
            return new OutputPort();
        }

        public OutputPort()
        {
            // Computes the name from the field defaults; later property changes need
            // UpdateBodyName to refresh it.
            Name = _FormatName();
            if (Engraving == null) Engraving = new EngravingConfig();
        }

        /// <summary>
        /// 雕刻配置
        /// </summary>
        [SerializeMember]
        public EngravingConfig Engraving { get; set; } = new EngravingConfig();

        #region 属性

        /// <summary>
        /// 根据当前状态格式化显示名称
        /// </summary>
        private string _FormatName()
        {
            // Whole-port mode shows only WholeValue. Otherwise the name shows the lowest set mask
            // bit and H/L, with an empty bit when the mask is 0.
            if (_WholePortMode)
                return Tr.F("OutputPort_NameWhole", _WholeValue);

            int bit = _GetFirstSetBit(_Mask);
            string level = _OutputHigh ? "H" : "L";
            return bit >= 0 ? Tr.F("OutputPort_NameBit", bit, level) : Tr.F("OutputPort_NameBit", "", level);
        }

        /// <summary>
        /// 获取掩码中第一个置位的位索引（0-15），无则返回 -1
        /// </summary>
        private static int _GetFirstSetBit(ushort value)
        {
            // Scans from bit 0 upward, so the lowest set bit wins. Example: 0x0006 gives 1.
            if (value == 0) return -1;
            for (int i = 0; i < 16; i++)
            {
                if ((value & (1 << i)) != 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// 将当前摘要级 Name 回写到底层 BODY。
        /// 保持 BODY 的数字 _XX 后缀，只去掉旧摘要，写入新摘要。
        /// </summary>
        public void UpdateBodyName()
        {
            // Updates Name even when there is no Body. It then rewrites Body.Name only if the
            // result differs. Example: "Old_12" becomes summary + "_12". "Port_A" or "Port_" keep
            // no suffix, because the tail must be non-empty and parse as an int. An underscore at
            // index 0 is ignored.
            var summary = _FormatName();
            Name = summary; // 摘要同步（供属性面板等使用）

            if (Body == null) return;

            // 去掉旧摘要前缀，保留 _XX
            string bodyName = Body.Name ?? "";
            int lastUnderscore = bodyName.LastIndexOf('_');
            string suffix = "";
            if (lastUnderscore > 0 && lastUnderscore < bodyName.Length - 1)
            {
                if (int.TryParse(bodyName.Substring(lastUnderscore + 1), out _))
                    suffix = bodyName.Substring(lastUnderscore);
            }

            string newBodyName = summary + suffix;
            if (bodyName != newBodyName) Body.Name = newBodyName;
        }

        #endregion

        #region OCC 几何构建

        /// <summary>
        /// Builds a closed square of side 2 centred on the origin from four straight edges,
        /// independent of any port property, then lets the base class build the body.
        /// </summary>
        protected override bool MakeInternal(MakeFlags flags)
        {
            // 构建一个正方形作为端口标记
            double half = 1.0; // 固定逻辑尺寸
            var builder = new BRep_Builder();
            TopoDS_Compound compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            Pnt[] corners = new Pnt[]
            {
                new Pnt(-half, -half, 0),
                new Pnt(half, -half, 0),
                new Pnt(half, half, 0),
                new Pnt(-half, half, 0)
            };

            for (int i = 0; i < 4; i++)
            {
                var v1 = new BRepBuilderAPI_MakeVertex(corners[i]).Vertex();
                // The modulo wraps corner 3 back to corner 0, closing the square.
                var v2 = new BRepBuilderAPI_MakeVertex(corners[(i + 1) % 4]).Vertex();
                TopoDS_Edge edge = new BRepBuilderAPI_MakeEdge(v1, v2).Edge();
                builder.Add(compound, edge);
            }

            BRep = compound;
            return base.MakeInternal(flags);
        }

        #endregion
    }
}
