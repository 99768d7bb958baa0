/*
 * Snapshots the configurable state of a Text, or of an ArcText, into a serializable record and
 * writes it back later. FromText reads every base property, and reads the arc-only properties when
 * the runtime type is ArcText. ApplyTo writes them back in nearly the same order, but routes
 * spacing and bold/italic through the target's restore methods. It also picks between two sets of
 * dot-matrix fields by whether DotMatrixDotSize has a value. The AutoText configuration is copied
 * into a new object in both directions, so the record and the Text never share one instance.
 */
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 文本参数可序列化记录 — 包含 Text/ArcText 的所有可配置属性。
    /// </summary>
    [SerializeType]
    public class TextParameters
    {
        // ── Text 基类属性 ──

        [SerializeMember]
        public string? TextContent { get; set; }

        [SerializeMember]
        public string? FontPath { get; set; }

        [SerializeMember]
        public string? OtherTtfFontPath { get; set; }

        [SerializeMember]
        public bool HollowText { get; set; }

        [SerializeMember]
        public bool JumpEnabled { get; set; }

        /// <summary>
        /// A newly constructed record starts at 0.05 instead of 0; FromText overwrites it with the
        /// source's value.
        /// </summary>
        [SerializeMember]
        public double JumpSize { get; set; } = 0.05;

        [SerializeMember]
        public TextFontType FontType { get; set; }

        [SerializeMember]
        public string? CnFontPath { get; set; }

        [SerializeMember]
        public string? EnFontPath { get; set; }

        /// <summary>点阵字体档案，旧数据为 null。</summary>
        [SerializeMember]
        public string? DotMatrixFontPath { get; set; }

        /// <summary>点阵单个点尺寸。</summary>
        [SerializeMember]
        public double? DotMatrixDotSize { get; set; }

        [SerializeMember]
        public double Height { get; set; }

        [SerializeMember]
        public double SingleHeight { get; set; }

        [SerializeMember]
        public double Width { get; set; }

        [SerializeMember]
        public double WidthScale { get; set; }

        [SerializeMember]
        public double CharSpacing { get; set; }

        [SerializeMember]
        public double TextSpacing { get; set; }

        /// <summary>
        /// 字间距字段语义版本。由 <see cref="ApplyTo"/> 即加载时
        /// 通过 <see cref="Text.RestoreGlyphSpacingState"/> 按版本还原字段语义。
        /// </summary>
        [SerializeMember]
        public int GlyphSpacingVersion { get; set; }

        /// <summary>
        /// 文本字间距模式。
        /// 由 <see cref="ApplyTo"/> 通过 <see cref="Text.RestoreGlyphSpacingState"/> 还原。
        /// </summary>
        [SerializeMember]
        public TextSpacingMode SpacingMode { get; set; } = TextSpacingMode.Edge;

        [SerializeMember]
        public double LineSpacing { get; set; }

        /// <summary>
        /// Nullable, and copied through unchanged in both directions, so a null gap on the source
        /// reaches the target as null.
        /// </summary>
        [SerializeMember]
        public double? LineGapMm { get; set; }

        [SerializeMember]
        public double ItalicAngle { get; set; }

        [SerializeMember]
        public bool IsUnderline { get; set; }

        [SerializeMember]
        public bool IsBold { get; set; }

        [SerializeMember]
        public bool IsItalic { get; set; }

        /// <summary>
        /// Nullable bold and italic flags for the other TTF font; ApplyTo never assigns these
        /// directly but hands them to RestoreFontStyleState with the other font inputs.
        /// </summary>
        [SerializeMember]
        public bool? OtherIsBold { get; set; }

        [SerializeMember]
        public bool? OtherIsItalic { get; set; }

        [SerializeMember]
        public string? OriginalRegularFontPath { get; set; }

        [SerializeMember]
        public bool AutoTextEnabled { get; set; }

        [SerializeMember]
        public AutoTextConfig? AutoText { get; set; }

        [SerializeMember]
        public bool IsMirrored { get; set; }

        [SerializeMember]
        public bool IsFlippedY { get; set; }

        [SerializeMember]
        public bool ReverseDirection { get; set; }

        [SerializeMember]
        public double SkewAngle { get; set; }

        [SerializeMember]
        public double SkewAngleY { get; set; }

        /// <summary>源对象的原始类型名。</summary>
        [SerializeMember]
        public string? SourceTypeName { get; set; }

        // ── ArcText 特有属性（仅派生类填充）──

        [SerializeMember]
        public double RadiusX { get; set; }

        [SerializeMember]
        public double RadiusY { get; set; }

        [SerializeMember]
        public bool EqualRadius { get; set; }

        [SerializeMember]
        public bool ShowPath { get; set; }

        [SerializeMember]
        public bool ReverseOrder { get; set; }

        [SerializeMember]
        public double StartAngle { get; set; }

        [SerializeMember]
        public double DistanceFromPath { get; set; }

        [SerializeMember]
        public bool ArcUseReferenceLayout { get; set; }

        [SerializeMember]
        public ArcTextSpacingMode ArcCurveSpacingMode { get; set; }

        /// <summary>
        /// Defaults to 180 rather than 0, which is also what ApplyTo writes to an ArcText when the
        /// record was captured from a plain Text and FromText never set it.
        /// </summary>
        [SerializeMember]
        public double ArcDistributionAngle { get; set; } = 180.0;

        [SerializeMember]
        public PathTextBaseline ArcBaseline { get; set; }

        [SerializeMember]
        public bool ArcUseCharacterAngle { get; set; }

        [SerializeMember]
        public double ArcCharacterAngle { get; set; }

        [SerializeMember]
        public TextJustification ArcJustification { get; set; }

        // 沿路径文字的点阵档案（旧数据无全局点阵尺寸时使用）
        [SerializeMember]
        public string? ArcDotMatrixFontPath { get; set; }

        /// <summary>
        /// Read only when DotMatrixDotSize is null: ApplyTo then takes the arc's dot-matrix path
        /// and size from this pair instead of the global pair.
        /// </summary>
        [SerializeMember]
        public double ArcDotMatrixDotSize { get; set; }

        // ── 快照 ──

        /// <summary>从当前 Text（或派生类）实例捕获所有可配置属性。</summary>
        public static TextParameters? FromText(Text? t)
        {
            // A null source yields a null record rather than one filled with defaults.
            if (t == null) return null;

            // Base properties are read first; for an ArcText the arc block below fills the
            // remaining members, otherwise they keep their initializer values.
            var p = new TextParameters
            {
                TextContent = t.TextContent,
                FontPath = t.FontPath,
                OtherTtfFontPath = t.OtherTtfFontPath,
                HollowText = t.HollowText,
                JumpEnabled = t.JumpEnabled,
                JumpSize = t.JumpSize,
                FontType = t.FontType,
                CnFontPath = t.CnFontPath,
                EnFontPath = t.EnFontPath,
                DotMatrixFontPath = t.DotMatrixFontPath,
                DotMatrixDotSize = t.DotMatrixDotSize,
                Height = t.Height,
                SingleHeight = t.SingleHeight,
                Width = t.Width,
                WidthScale = t.WidthScale,
                CharSpacing = t.CharSpacing,
                TextSpacing = t.TextSpacing,
                GlyphSpacingVersion = t.GlyphSpacingVersion,
                SpacingMode = t.SpacingMode,
                LineSpacing = t.LineSpacing,
                LineGapMm = t.LineGapMm,
                ItalicAngle = t.ItalicAngle,
                IsUnderline = t.IsUnderline,
                IsBold = t.IsBold,
                IsItalic = t.IsItalic,
                OtherIsBold = t.OtherIsBold,
                OtherIsItalic = t.OtherIsItalic,
                OriginalRegularFontPath = t.OriginalRegularFontPath,
                AutoTextEnabled = t.AutoTextEnabled,
                AutoText = t.AutoText != null ? new AutoTextConfig
                {
                    Kind = t.AutoText.Kind,
                    Format = t.AutoText.Format,
                    Prefix = t.AutoText.Prefix,
                    Suffix = t.AutoText.Suffix
                } : null,
                IsMirrored = t.IsMirrored,
                IsFlippedY = t.IsFlippedY,
                ReverseDirection = t.ReverseDirection,
                SkewAngle = t.SkewAngle,
                SkewAngleY = t.SkewAngleY,
                SourceTypeName = t.GetType().Name,
            };

            // Pattern match on the runtime type, so any subclass of ArcText also takes this
            // branch; for a plain Text the arc fields stay at 0, false or their declared defaults.
            if (t is ArcText arc)
            {
                p.RadiusX = arc.RadiusX;
                p.RadiusY = arc.RadiusY;
                p.EqualRadius = arc.EqualRadius;
                p.ShowPath = arc.ShowPath;
                p.ReverseOrder = arc.ReverseOrder;
                p.StartAngle = arc.StartAngle;
                p.DistanceFromPath = arc.DistanceFromPath;
                p.ArcUseReferenceLayout = arc.UseReferenceLayout;
                p.ArcCurveSpacingMode = arc.CurveSpacingMode;
                p.ArcDistributionAngle = arc.DistributionAngle;
                p.ArcBaseline = arc.Baseline;
                p.ArcUseCharacterAngle = arc.UseCharacterAngle;
                p.ArcCharacterAngle = arc.CharacterAngle;
                p.ArcJustification = arc.Justification;
                p.ArcDotMatrixFontPath = arc.DotMatrixFontPath;
                p.ArcDotMatrixDotSize = arc.DotMatrixDotSize;
            }

            return p;
        }

        /// <summary>将捕获的参数重新应用到目标 Text 实例。</summary>
        public void ApplyTo(Text? t)
        {
            // A null target is ignored, so the record can be applied without checking the target
            // first.
            if (t == null) return;

            t.TextContent = TextContent;
            t.FontPath = FontPath;
            t.OtherTtfFontPath = OtherTtfFontPath;
            t.HollowText = HollowText;
            t.JumpEnabled = JumpEnabled;
            t.JumpSize = JumpSize;
            t.FontType = FontType;
            t.CnFontPath = CnFontPath;
            t.EnFontPath = EnFontPath;
            // A value in DotMatrixDotSize selects the global dot-matrix pair; when it is null,
            // both target properties keep whatever they held unless the ArcText branch below
            // supplies them from the Arc pair.
            if (DotMatrixDotSize.HasValue)
            {
                t.DotMatrixFontPath = DotMatrixFontPath;
                t.DotMatrixDotSize = DotMatrixDotSize.Value;
            }
            t.Height = Height;
            t.SingleHeight = SingleHeight;
            t.Width = Width;
            t.WidthScale = WidthScale;
            // Version, mode, character spacing and text spacing are passed together instead of
            // being assigned, so the target can interpret the two spacing values according to the
            // stored version and mode.
            t.RestoreGlyphSpacingState(GlyphSpacingVersion, SpacingMode, CharSpacing, TextSpacing);
            t.LineSpacing = LineSpacing;
            t.LineGapMm = LineGapMm;
            t.ItalicAngle = ItalicAngle;
            t.IsUnderline = IsUnderline;
            // Bold and italic state goes through RestoreFontStyleState with both font paths and
            // the other font's nullable flags, rather than through the IsBold and IsItalic
            // setters; FontPath was assigned above and is passed again here.
            t.RestoreFontStyleState(FontPath, OriginalRegularFontPath,
                IsBold, IsItalic, OtherTtfFontPath, OtherIsBold, OtherIsItalic);
            t.AutoTextEnabled = AutoTextEnabled;
            // Rebuilds a fresh AutoTextConfig from Kind, Format, Prefix and Suffix, so later edits
            // to the target's config leave this record unchanged; a null config clears the
            // target's.
            t.AutoText = AutoText != null ? new AutoTextConfig
            {
                Kind = AutoText.Kind,
                Format = AutoText.Format,
                Prefix = AutoText.Prefix,
                Suffix = AutoText.Suffix
            } : null;
            t.IsMirrored = IsMirrored;
            t.IsFlippedY = IsFlippedY;
            t.ReverseDirection = ReverseDirection;
            t.SkewAngle = SkewAngle;
            t.SkewAngleY = SkewAngleY;

            // Example: a record captured from a plain Text and applied to an ArcText writes
            // RadiusX and RadiusY as 0, EqualRadius as false and DistributionAngle as 180, because
            // FromText never filled those members.
            if (t is ArcText arc)
            {
                arc.RadiusX = RadiusX;
                arc.RadiusY = RadiusY;
                arc.EqualRadius = EqualRadius;
                arc.ShowPath = ShowPath;
                arc.ReverseOrder = ReverseOrder;
                arc.StartAngle = StartAngle;
                arc.DistanceFromPath = DistanceFromPath;
                arc.UseReferenceLayout = ArcUseReferenceLayout;
                arc.CurveSpacingMode = ArcCurveSpacingMode;
                arc.DistributionAngle = ArcDistributionAngle;
                arc.Baseline = ArcBaseline;
                arc.UseCharacterAngle = ArcUseCharacterAngle;
                arc.CharacterAngle = ArcCharacterAngle;
                arc.Justification = ArcJustification;
                // Fallback for records without a global dot size: the arc pair is applied only
                // here, so a plain Text target with a null DotMatrixDotSize keeps its existing
                // dot-matrix settings.
                if (!DotMatrixDotSize.HasValue)
                {
                    arc.DotMatrixFontPath = ArcDotMatrixFontPath;
                    arc.DotMatrixDotSize = ArcDotMatrixDotSize;
                }
            }
        }
    }
}
