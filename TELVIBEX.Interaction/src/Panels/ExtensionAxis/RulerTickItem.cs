/*
 * Holds the settings of one group of ruler ticks as properties that raise a change through
 * RaisePropertyChanged only when a set value differs from the stored one. Strings compare
 * ordinally, ints, bools and enums by equality, and doubles with a 1e-9 tolerance. RulerPreview
 * reads TickCount, StartTickPosition, PositionIncrement, StartTickValue, TickValueIncrement,
 * DecimalPlaces, StartY and EndY to draw its scales. TickTypeName, DisplayContent and ToString
 * build display text from the stored values through localized keys. ToTickGroup and FromTickGroup
 * convert to and from the Core RulerTickGroup and carry only a few fields, while Clone copies
 * every field declared here into a new item.
 */
using System;
using System.IO;
using TELVIBEX.Common;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Shapes;
using LangManager = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 标尺刻度项
    /// </summary>
    public class RulerTickItem : BaseObject
    {
        // ================================================================
        // 基础属性
        // ================================================================

        private int _tickType;


        /// <summary>
        /// TickTypeName also changes here, because it is derived from this value. 0 is line, 1 is
        /// value, 2 is text and 3 is vector file; anything else reads as unknown.
        /// </summary>
        public int TickType
        {
            get => _tickType;
            // Any int is accepted, so a value such as 7 is stored as it is and then reads back as
            // the unknown name.
            set { if (_tickType != value) { _tickType = value; RaisePropertyChanged(nameof(TickType)); RaisePropertyChanged(nameof(TickTypeName)); } }
        }

        public string TickTypeName
        {
            // The name is looked up on every read, so it follows the language in effect at that
            // moment. Nothing is cached.
            get
            {
                // Type 2 takes its name from the shared Common_Text key rather than from an
                // ExtAxis_ key.
                return _tickType switch
                {
                    0 => LangManager.T("ExtAxis_TickTypeLine"),
                    1 => LangManager.T("ExtAxis_TickTypeValue"),
                    2 => LangManager.T("Common_Text"),
                    3 => LangManager.T("ExtAxis_TickTypeVectorFile"),
                    _ => LangManager.T("ExtAxis_TickTypeUnknown")
                };
            }
        }

        /// <summary>节点参数显示摘要</summary>
        public string DisplayContent => _tickType switch
        {
            0 => LangManager.F("Ruler_DisplayLine", TickCount, StartTickPosition, PositionIncrement),
            1 => LangManager.F("Ruler_DisplayValue", TickCount, StartTickPosition, TickValueIncrement),
            2 => LangManager.F("Ruler_DisplayText", TextContent, TextHeight),
            3 => Path.GetFileName(VectorFilePath),
            _ => ""
        };

        // ================================================================
        // 文字属性
        // ================================================================

        private string _fontName = "Batang";

        /// <summary>
        /// The string comparison is ordinal. An assignment that differs only in case still counts
        /// as a change.
        /// </summary>
        public string FontName
        {
            get => _fontName;
            // A null assignment is stored like any other value and raises a change when the old
            // name was not null.
            set { if (_fontName != value) { _fontName = value; RaisePropertyChanged(nameof(FontName)); } }
        }

        /// <summary>
        /// Setting 4.0000000005 while this holds 4.0 differs by 5e-10, so the field stays 4.0 and
        /// no change is raised.
        /// </summary>
        private double _textHeight = 4.0;
        /// <summary>
        /// Assigning NaN is ignored too, because the difference is then NaN and any comparison with
        /// NaN is false.
        /// </summary>
        public double TextHeight
        {
            get => _textHeight;
            // Double setters ignore any change of 1e-9 or less. That value is not stored, and no
            // change is raised.
            set { if (Math.Abs(_textHeight - value) > 1e-9) { _textHeight = value; RaisePropertyChanged(nameof(TextHeight)); } }
        }

        /// <summary>
        /// Defaults to 2.0, half the default TextHeight. Neither value is checked here against zero
        /// or a negative.
        /// </summary>
        private double _textWidth = 2.0;
        public double TextWidth
        {
            get => _textWidth;
            set { if (Math.Abs(_textWidth - value) > 1e-9) { _textWidth = value; RaisePropertyChanged(nameof(TextWidth)); } }
        }

        private double _textSpacing;
        public double TextSpacing
        {
            get => _textSpacing;
            set { if (Math.Abs(_textSpacing - value) > 1e-9) { _textSpacing = value; RaisePropertyChanged(nameof(TextSpacing)); } }
        }

        private double _rotationAngle;
        public double RotationAngle
        {
            get => _rotationAngle;
            set { if (Math.Abs(_rotationAngle - value) > 1e-9) { _rotationAngle = value; RaisePropertyChanged(nameof(RotationAngle)); } }
        }

        /// <summary>
        /// The alignment codes are plain ints with no range check. TextHAlign defaults to 0 and
        /// TextVAlign to 2.
        /// </summary>
        private int _textHAlign;
        public int TextHAlign
        {
            get => _textHAlign;
            set { if (_textHAlign != value) { _textHAlign = value; RaisePropertyChanged(nameof(TextHAlign)); } }
        }

        private int _textVAlign = 2;
        public int TextVAlign
        {
            get => _textVAlign;
            set { if (_textVAlign != value) { _textVAlign = value; RaisePropertyChanged(nameof(TextVAlign)); } }
        }

        private bool _fillEnable;
        public bool FillEnable
        {
            get => _fillEnable;
            set { if (_fillEnable != value) { _fillEnable = value; RaisePropertyChanged(nameof(FillEnable)); } }
        }

        private bool _outlineEnable;
        public bool OutlineEnable
        {
            get => _outlineEnable;
            set { if (_outlineEnable != value) { _outlineEnable = value; RaisePropertyChanged(nameof(OutlineEnable)); } }
        }

        /// <summary>
        /// Starts true. Of the other bool settings here, only HideTrailingZeroForZero also starts
        /// true.
        /// </summary>
        private bool _objectOverallCalc = true;
        public bool ObjectOverallCalculation
        {
            get => _objectOverallCalc;
            set { if (_objectOverallCalc != value) { _objectOverallCalc = value; RaisePropertyChanged(nameof(ObjectOverallCalculation)); } }
        }

        private int _fillPenNo;
        public int FillPenNo
        {
            get => _fillPenNo;
            set { if (_fillPenNo != value) { _fillPenNo = value; RaisePropertyChanged(nameof(FillPenNo)); } }
        }

        /// <summary>
        /// Defaults to 0.1. With the 1e-9 tolerance, a change from 0.1 to 0.1000000001 is ignored.
        /// </summary>
        private double _fillLineSpacing = 0.1;
        public double FillLineSpacing
        {
            get => _fillLineSpacing;
            set { if (Math.Abs(_fillLineSpacing - value) > 1e-9) { _fillLineSpacing = value; RaisePropertyChanged(nameof(FillLineSpacing)); } }
        }

        private double _fillMargin;
        public double FillMargin
        {
            get => _fillMargin;
            set { if (Math.Abs(_fillMargin - value) > 1e-9) { _fillMargin = value; RaisePropertyChanged(nameof(FillMargin)); } }
        }

        private double _fillAngle;
        public double FillAngle
        {
            get => _fillAngle;
            set { if (Math.Abs(_fillAngle - value) > 1e-9) { _fillAngle = value; RaisePropertyChanged(nameof(FillAngle)); } }
        }

        /// <summary>
        /// Enum comparison is exact, so assigning ParallelNoConnect again raises nothing.
        /// </summary>
        private HatchStyle _fillHatchStyle = HatchStyle.ParallelNoConnect;
        public HatchStyle FillHatchStyle
        {
            get => _fillHatchStyle;
            set { if (_fillHatchStyle != value) { _fillHatchStyle = value; RaisePropertyChanged(nameof(FillHatchStyle)); } }
        }

        private int _penNo;
        public int PenNo
        {
            get => _penNo;
            set { if (_penNo != value) { _penNo = value; RaisePropertyChanged(nameof(PenNo)); } }
        }

        // ================================================================
        // 刻度线属性
        // ================================================================

        private int _tickCount = 20;
        /// <summary>
        /// The previews skip items whose count is zero or negative.
        /// </summary>
        public int TickCount
        {
            // DisplayContent shows this count for types 0 and 1, and ToString shows it for every
            // type.
            get => _tickCount;
            set { if (_tickCount != value) { _tickCount = value; RaisePropertyChanged(nameof(TickCount)); } }
        }

        /// <summary>
        /// The linear preview adds this in millimetres before scaling, so at 5.12 px per mm a start
        /// of 10 moves the first tick from 80 px to 131.2 px. The disk and ring previews read it as
        /// degrees, and 90 puts the first tick on the right.
        /// </summary>
        private double _startTickPosition;
        public double StartTickPosition
        {
            get => _startTickPosition;
            set { if (Math.Abs(_startTickPosition - value) > 1e-9) { _startTickPosition = value; RaisePropertyChanged(nameof(StartTickPosition)); } }
        }

        /// <summary>
        /// The linear preview skips an item whose spacing is zero or negative. The disk and ring
        /// previews instead spread its ticks evenly over 360 degrees.
        /// </summary>
        private double _positionIncrement = 5.0;
        /// <summary>
        /// With the default 20 ticks, the linear preview reads 5 as 5 mm and places ticks 25.6 px
        /// apart, from 80 to 566.4 px. All of them stay inside the 760 px cutoff of an 800 px area.
        /// The disk and ring previews read 5 as degrees, so the same ticks cover only 0 to 95
        /// degrees.
        /// </summary>
        public double PositionIncrement
        {
            get => _positionIncrement;
            set { if (Math.Abs(_positionIncrement - value) > 1e-9) { _positionIncrement = value; RaisePropertyChanged(nameof(PositionIncrement)); } }
        }

        private double _tickLineWidth;
        public double TickLineWidth
        {
            get => _tickLineWidth;
            set { if (Math.Abs(_tickLineWidth - value) > 1e-9) { _tickLineWidth = value; RaisePropertyChanged(nameof(TickLineWidth)); } }
        }

        // ================================================================
        // 数值属性
        // ================================================================

        private double _startTickValue;
        /// <summary>
        /// Tick i gets the label value this plus i times TickValueIncrement. Only major ticks, at i
        /// = 0, 5, 10 and so on, show a label.
        /// </summary>
        public double StartTickValue
        {
            get => _startTickValue;
            set { if (Math.Abs(_startTickValue - value) > 1e-9) { _startTickValue = value; RaisePropertyChanged(nameof(StartTickValue)); } }
        }

        /// <summary>
        /// With StartTickValue 0 and this default of 10, the major ticks at i = 0, 5 and 10 read 0,
        /// 50 and 100.
        /// </summary>
        private double _tickValueIncrement = 10.0;
        public double TickValueIncrement
        {
            get => _tickValueIncrement;
            set { if (Math.Abs(_tickValueIncrement - value) > 1e-9) { _tickValueIncrement = value; RaisePropertyChanged(nameof(TickValueIncrement)); } }
        }

        /// <summary>
        /// The previews use this as the precision of the "F" number format.
        /// </summary>
        private int _decimalPlaces;
        /// <summary>
        /// With the default of 0, labels are formatted as "F0" and keep no digits after the
        /// separator.
        /// </summary>
        public int DecimalPlaces
        {
            get => _decimalPlaces;
            set { if (_decimalPlaces != value) { _decimalPlaces = value; RaisePropertyChanged(nameof(DecimalPlaces)); } }
        }

        /// <summary>
        /// Defaults to 3. The previews build their labels from DecimalPlaces alone, so this and the
        /// two flags below do not change the preview text.
        /// </summary>
        private int _digitsBeforeDecimal = 3;
        public int DigitsBeforeDecimal
        {
            get => _digitsBeforeDecimal;
            set { if (_digitsBeforeDecimal != value) { _digitsBeforeDecimal = value; RaisePropertyChanged(nameof(DigitsBeforeDecimal)); } }
        }

        private bool _hideTrailingZeroForZero = true;
        public bool HideTrailingZeroForZero
        {
            get => _hideTrailingZeroForZero;
            set { if (_hideTrailingZeroForZero != value) { _hideTrailingZeroForZero = value; RaisePropertyChanged(nameof(HideTrailingZeroForZero)); } }
        }

        private bool _padZerosBeforeDecimal;
        public bool PadZerosBeforeDecimal
        {
            get => _padZerosBeforeDecimal;
            set { if (_padZerosBeforeDecimal != value) { _padZerosBeforeDecimal = value; RaisePropertyChanged(nameof(PadZerosBeforeDecimal)); } }
        }

        // ================================================================
        // 文本属性
        // ================================================================

        private string _textContent = "text";
        /// <summary>
        /// DisplayContent for type 2 shows this text together with TextHeight. The Text alias reads
        /// and writes the same field.
        /// </summary>
        public string TextContent
        {
            get => _textContent;
            set { if (_textContent != value) { _textContent = value; RaisePropertyChanged(nameof(TextContent)); } }
        }

        // ================================================================
        // 向量属性
        // ================================================================

        private string _vectorFilePath = "";
        /// <summary>
        /// DisplayContent for type 3 shows only the file name part, taken through Path.GetFileName,
        /// so the empty default gives an empty summary.
        /// </summary>
        public string VectorFilePath
        {
            get => _vectorFilePath;
            set { if (_vectorFilePath != value) { _vectorFilePath = value; RaisePropertyChanged(nameof(VectorFilePath)); } }
        }

        /// <summary>
        /// Both scale factors start at 1.0 and accept any value, including zero or a negative.
        /// </summary>
        private double _scaleX = 1.0;
        public double ScaleX
        {
            get => _scaleX;
            set { if (Math.Abs(_scaleX - value) > 1e-9) { _scaleX = value; RaisePropertyChanged(nameof(ScaleX)); } }
        }

        private double _scaleY = 1.0;
        public double ScaleY
        {
            get => _scaleY;
            set { if (Math.Abs(_scaleY - value) > 1e-9) { _scaleY = value; RaisePropertyChanged(nameof(ScaleY)); } }
        }

        private double _vectorAngle;
        public double VectorAngle
        {
            get => _vectorAngle;
            set { if (Math.Abs(_vectorAngle - value) > 1e-9) { _vectorAngle = value; RaisePropertyChanged(nameof(VectorAngle)); } }
        }

        // ================================================================
        // 直线刻度属性
        // ================================================================

        private double _startX;
        /// <summary>
        /// The linear preview places ticks from StartTickPosition, not from StartX. It uses only
        /// the Y pair, for tick height.
        /// </summary>
        public double StartX
        {
            get => _startX;
            set { if (Math.Abs(_startX - value) > 1e-9) { _startX = value; RaisePropertyChanged(nameof(StartX)); } }
        }

        private double _startY;
        public double StartY
        {
            get => _startY;
            set { if (Math.Abs(_startY - value) > 1e-9) { _startY = value; RaisePropertyChanged(nameof(StartY)); } }
        }

        private double _endX;

        /// <summary>
        /// With StartY at 0, this default gives a 5-unit span, which the linear preview uses as the
        /// tick height.
        /// </summary>
        private double _endY = 5.0; // 默认终点Y坐标
        public double EndX
        {
            get => _endX;
            set { if (Math.Abs(_endX - value) > 1e-9) { _endX = value; RaisePropertyChanged(nameof(EndX)); } }
        }

        /// <summary>
        /// With StartY 0 and EndY 0.3 at 5.12 px per mm, the span is 1.536 px. That is under 2 px,
        /// so the linear preview falls back to its fixed 20 px and 10 px ticks.
        /// </summary>
        public double EndY
        {
            get => _endY;
            set { if (Math.Abs(_endY - value) > 1e-9) { _endY = value; RaisePropertyChanged(nameof(EndY)); } }
        }

        // ================================================================
        // 兼容别名属性
        // ================================================================

        public double Distance { get => _positionIncrement; set => PositionIncrement = value; }
        /// <summary>
        /// These aliases read the backing fields and write through the real setters. Change events
        /// therefore carry the real property names, never Distance, Angle, Count or Text.
        /// </summary>
        public double Angle { get => _tickValueIncrement; set => TickValueIncrement = value; }
        /// <summary>
        /// Setting Count to the current TickCount raises nothing, because the real setter's
        /// equality check still runs.
        /// </summary>
        public int Count { get => _tickCount; set => TickCount = value; }
        public string Text { get => _textContent; set => TextContent = value; }
        /// <summary>
        /// InnerDiameter and OuterDiameter are plain auto-properties and raise no change events.
        /// </summary>
        public double InnerDiameter { get; set; }
        /// <summary>
        /// ToTickGroup passes OuterDiameter only for type 2 and never passes InnerDiameter.
        /// </summary>
        public double OuterDiameter { get; set; }

        // ================================================================
        // 转换到 Core RulerTickGroup
        // ================================================================

        public RulerTickGroup ToTickGroup()
        {
            // Only types 0 to 2 convert; type 3 and anything else return RulerTickGroup's default
            // value. The start is always 0. Values are narrowed to float, which keeps about 7
            // significant digits.
            return TickType switch
            {
                0 => RulerTickGroup.CreateLinear(0f, (float)PositionIncrement, TickCount),
                1 => RulerTickGroup.CreateArc(0f, (float)TickValueIncrement, TickCount),
                2 => RulerTickGroup.CreateRing(0f, (float)TickValueIncrement, (float)OuterDiameter, TickCount),
                _ => default
            };
        }

        /// <summary>
        /// Only the type, both increments and the count come back. Every other setting keeps the
        /// defaults of a new item.
        /// </summary>
        public static RulerTickItem FromTickGroup(RulerTickGroup group)
        {
            // The values go through the normal setters, so the tolerance and equality checks
            // compare them against the new item's defaults.
            return new RulerTickItem
            {
                TickType = group.Type,
                PositionIncrement = group.StepValue,
                TickValueIncrement = group.AngleOrDistance,
                TickCount = group.Count,
            };
        }

        /// <summary>
        /// Backing fields are set directly, so the copy raises no change events while it is being
        /// built. String fields share their instances, which is harmless because strings are
        /// immutable.
        /// </summary>
        public RulerTickItem Clone()
        {
            // Setting another instance's private fields is allowed because both objects are
            // RulerTickItem. The initializer runs after the field defaults, so the source's values
            // replace each default.
            return new RulerTickItem
            {
                _tickType = _tickType,
                _fontName = _fontName,
                _textHeight = _textHeight,
                _textWidth = _textWidth,
                _textSpacing = _textSpacing,
                _rotationAngle = _rotationAngle,
                _textHAlign = _textHAlign,
                _textVAlign = _textVAlign,
                _fillEnable = _fillEnable,
                _outlineEnable = _outlineEnable,
                _objectOverallCalc = _objectOverallCalc,
                _fillPenNo = _fillPenNo,
                _fillLineSpacing = _fillLineSpacing,
                _fillMargin = _fillMargin,
                _fillAngle = _fillAngle,
                _fillHatchStyle = _fillHatchStyle,
                _penNo = _penNo,
                _tickCount = _tickCount,
                _startTickPosition = _startTickPosition,
                _positionIncrement = _positionIncrement,
                _tickLineWidth = _tickLineWidth,
                _startTickValue = _startTickValue,
                _tickValueIncrement = _tickValueIncrement,
                _decimalPlaces = _decimalPlaces,
                _digitsBeforeDecimal = _digitsBeforeDecimal,
                _hideTrailingZeroForZero = _hideTrailingZeroForZero,
                _padZerosBeforeDecimal = _padZerosBeforeDecimal,
                _textContent = _textContent,
                _vectorFilePath = _vectorFilePath,
                _scaleX = _scaleX,
                _scaleY = _scaleY,
                _vectorAngle = _vectorAngle,
                _startX = _startX,
                _startY = _startY,
                _endX = _endX,
                _endY = _endY,
                InnerDiameter = InnerDiameter,
                OuterDiameter = OuterDiameter
            };
        }

        /// <summary>
        /// Uses the localized type name, then PositionIncrement, then TickCount.
        /// </summary>
        public override string ToString()
        {
            // The localized format receives the type name, the spacing and the count in that
            // order. The type name follows the language in effect at call time.
            return LangManager.F("Ruler_ToString", TickTypeName, PositionIncrement, TickCount);
        }
    }
}
