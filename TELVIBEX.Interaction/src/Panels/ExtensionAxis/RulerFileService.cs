/*
 * Converts the ruler panel's view-model state to and from a version-tagged JSON file on disk. To
 * save, CreateFromViewModel copies the view model into RulerFileData, and Save writes that as
 * indented camelCase JSON. To load, Open reads the file back into RulerFileData, and
 * ApplyToViewModel copies it onto an existing view model. Saving and opening report failure as
 * false or null rather than by throwing. On load, bad or missing tick values are replaced with
 * defaults, and a legacy vertical-alignment rule applies to files marked as version 1.0 or with a
 * blank version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 与视图无关的标尺数据（JSON 序列化模型）。版本 1.1 起为当前格式。
    /// </summary>
    public class RulerFileData
    {
        /// <summary>
        /// When a JSON file has no version key, this initializer value is kept, so the file is read
        /// as the current format rather than the legacy one.
        /// </summary>
        public string Version { get; set; } = RulerFileService.CurrentVersion;
        /// <summary>
        /// Stored as the integer value of the view model's RulerType enum, and cast back to that
        /// enum when applied.
        /// </summary>
        public int RulerType { get; set; }
        public int AxisIndex { get; set; }
        public double WorkDiameter { get; set; }
        public double MoveDistance { get; set; }
        /// <summary>焦距（mm）</summary>
        public double FocusLength { get; set; } = 100.0;
        public bool ReverseDirection { get; set; }
        public bool ContinuousMark { get; set; }
        /// <summary>
        /// The panel-level fields above and below are copied one for one between this model and
        /// SupRulerPanelViewModel.
        /// </summary>
        public int TotalCount { get; set; }
        public bool EnableYAxis { get; set; }
        public int TotalMarkCount { get; set; }
        /// <summary>
        /// Starts as an empty list, so a file with no tick items still gives a non-null list to
        /// iterate over.
        /// </summary>
        public List<RulerTickItemData> TickItems { get; set; } = new List<RulerTickItemData>();
    }

    /// <summary>
    /// Holds one tick entry as it appears in the file. Each group of fields below is labelled with
    /// the tick kind it belongs to, and every entry carries the fields of all kinds.
    /// </summary>
    public class RulerTickItemData
    {
        /// <summary>
        /// A plain integer copied straight through between the file and the view model, with no
        /// check against a fixed set of values.
        /// </summary>
        public int TickType { get; set; }

        // --- 通用文本属性 ---
        public string FontName { get; set; } = "Batang";
        /// <summary>文本高度（默认 4.0）</summary>
        public double TextHeight { get; set; } = 4.0;
        /// <summary>文本宽度（默认 2.0）</summary>
        public double TextWidth { get; set; } = 2.0;
        /// <summary>外形间距</summary>
        public double TextSpacing { get; set; }
        /// <summary>旋转角度（默认 0）</summary>
        public double RotationAngle { get; set; }
        /// <summary>水平对齐 0居左 1居中 2居右（默认 0）</summary>
        public int TextHAlign { get; set; }
        /// <summary>垂直对齐 0顶 1中 2底（默认底部）</summary>
        public int TextVAlign { get; set; } = 2;

        /// <summary>填充开关（默认关）</summary>
        public bool FillEnable { get; set; }
        /// <summary>轮廓开关（默认开）</summary>
        public bool OutlineEnable { get; set; } = true;
        /// <summary>对象整体计算（默认开）</summary>
        public bool ObjectOverallCalculation { get; set; } = true;
        /// <summary>填充层笔号</summary>
        public int FillPenNo { get; set; }
        /// <summary>填充线间距（默认 0.1）</summary>
        public double FillLineSpacing { get; set; } = 0.1;
        /// <summary>填充边距</summary>
        public double FillMargin { get; set; }
        /// <summary>填充角度</summary>
        public double FillAngle { get; set; }
        /// <summary>
        /// The serializer options use no string enum converter, so this enum is written to JSON as
        /// its numeric value.
        /// </summary>
        public HatchStyle FillHatchStyle { get; set; } = HatchStyle.Unidirectional;

        /// <summary>输出层（笔号）</summary>
        public int PenNo { get; set; }

        // --- 等分刻度 ---
        /// <summary>刻度总数（默认 20）</summary>
        public int TickCount { get; set; } = 20;
        /// <summary>起始刻度位置</summary>
        public double StartTickPosition { get; set; }
        /// <summary>刻度间位置差（默认 5）</summary>
        public double PositionIncrement { get; set; } = 5.0;
        /// <summary>刻度线宽</summary>
        public double TickLineWidth { get; set; }
        /// <summary>起始刻度值</summary>
        public double StartTickValue { get; set; }
        /// <summary>刻度间刻度值差（默认 10）</summary>
        public double TickValueIncrement { get; set; } = 10;

        /// <summary>小数位数</summary>
        public int DecimalPlaces { get; set; }
        /// <summary>整数位数（默认 3）</summary>
        public int DigitsBeforeDecimal { get; set; } = 3;
        /// <summary>0时隐藏后续0（默认 true）</summary>
        public bool HideTrailingZeroForZero { get; set; } = true;
        /// <summary>整数位数不足时以0补足</summary>
        public bool PadZerosBeforeDecimal { get; set; }

        // --- 文本刻度 ---
        public string TextContent { get; set; } = "text";

        // --- 矢量字库 ---
        public string VectorFilePath { get; set; } = "";
        public double ScaleX { get; set; } = 1.0;
        public double ScaleY { get; set; } = 1.0;
        public double VectorAngle { get; set; }

        // --- 线刻度 ---
        public double StartX { get; set; }
        public double StartY { get; set; }
        /// <summary>EndY 默认 5</summary>
        public double EndY { get; set; } = 5.0;

        // --- 激光射线 ---
        public double EndX { get; set; }
        public double Distance { get; set; }
        public double Angle { get; set; }
        public int Count { get; set; }
        public string Text { get; set; }

        // --- 圆射线 ---
        public double InnerDiameter { get; set; }
        public double OuterDiameter { get; set; }
    }

    /// <summary>
    /// Stateless helpers, all sharing the same serializer options, so that files written by Save
    /// use the property names that Open expects.
    /// </summary>
    public static class RulerFileService
    {
        public const string CurrentVersion = "1.1";

        /// <summary>
        /// camelCase applies to both writing and reading, and lookup is case-sensitive by default,
        /// so property keys in a file must be in camelCase to be picked up.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// Overwrites any existing file at filePath. Any exception, such as an invalid path or
        /// denied access, is swallowed and reported only as false.
        /// </summary>
        public static bool Save(string filePath, RulerFileData data)
        {
            try
            {
                string json = JsonSerializer.Serialize(data, _jsonOptions);
                File.WriteAllText(filePath, json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null in three cases: the file does not exist, it cannot be read, or its content
        /// is not valid JSON for this model. Callers must check for null before calling
        /// ApplyToViewModel.
        /// </summary>
        public static RulerFileData Open(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return null;
                string json = File.ReadAllText(filePath);
                // Keys missing from the JSON keep the property initializer defaults, for example
                // textHeight 4.0 and tickCount 20. A file whose whole content is the JSON literal
                // null yields null here.
                return JsonSerializer.Deserialize<RulerFileData>(json, _jsonOptions);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a new snapshot and does not modify the view model. The tick items are copied into
        /// new objects, so later edits in the panel do not change the returned data.
        /// </summary>
        public static RulerFileData CreateFromViewModel(SupRulerPanelViewModel vm)
        {
            var data = new RulerFileData
            {
                Version = CurrentVersion,
                RulerType = (int)vm.RulerType,
                AxisIndex = vm.AxisIndex,
                WorkDiameter = vm.WorkDiameter,
                MoveDistance = vm.MoveDistance,
                ReverseDirection = vm.ReverseDirection,
                ContinuousMark = vm.ContinuousMark,
                TotalCount = vm.TotalCount,
                EnableYAxis = vm.EnableYAxis,
                FocusLength = vm.FocusLength,
                TotalMarkCount = vm.TotalMarkCount,
            };

            // Each item's fields are copied in list order, which preserves the order of ticks in
            // the saved file.
            foreach (var item in vm.TickItems)
            {
                data.TickItems.Add(new RulerTickItemData
                {
                    TickType = item.TickType,
                    FontName = item.FontName,
                    TextHeight = item.TextHeight,
                    TextWidth = item.TextWidth,
                    TextSpacing = item.TextSpacing,
                    RotationAngle = item.RotationAngle,
                    TextHAlign = item.TextHAlign,
                    TextVAlign = item.TextVAlign,
                    FillEnable = item.FillEnable,
                    OutlineEnable = item.OutlineEnable,
                    ObjectOverallCalculation = item.ObjectOverallCalculation,
                    FillPenNo = item.FillPenNo,
                    FillLineSpacing = item.FillLineSpacing,
                    FillMargin = item.FillMargin,
                    FillAngle = item.FillAngle,
                    FillHatchStyle = item.FillHatchStyle,
                    PenNo = item.PenNo,
                    TickCount = item.TickCount,
                    StartTickPosition = item.StartTickPosition,
                    PositionIncrement = item.PositionIncrement,
                    TickLineWidth = item.TickLineWidth,
                    StartTickValue = item.StartTickValue,
                    TickValueIncrement = item.TickValueIncrement,
                    DecimalPlaces = item.DecimalPlaces,
                    DigitsBeforeDecimal = item.DigitsBeforeDecimal,
                    HideTrailingZeroForZero = item.HideTrailingZeroForZero,
                    PadZerosBeforeDecimal = item.PadZerosBeforeDecimal,
                    TextContent = item.TextContent,
                    VectorFilePath = item.VectorFilePath,
                    ScaleX = item.ScaleX,
                    ScaleY = item.ScaleY,
                    VectorAngle = item.VectorAngle,
                    StartX = item.StartX,
                    StartY = item.StartY,
                    EndX = item.EndX,
                    EndY = item.EndY,
                    Distance = item.Distance,
                    Angle = item.Angle,
                    Count = item.Count,
                    Text = item.Text,
                    InnerDiameter = item.InnerDiameter,
                    OuterDiameter = item.OuterDiameter,
                });
            }
            // The Version was set explicitly to CurrentVersion above, so saved files are never
            // treated as the legacy format.
            return data;
        }

        /// <summary>将文件数据写回视图模型（面板刷新由调用方完成）。</summary>
        /// <param name="applySharedHardwareParameters">为 true 时写入工件直径。</param>
        public static void ApplyToViewModel(RulerFileData data, SupRulerPanelViewModel vm,
            bool applySharedHardwareParameters = true)
        {
            // A null result from Open leaves the view model unchanged instead of clearing it.
            if (data == null) return;

            // The stored integer is cast back to RulerType without any range check.
            vm.RulerType = (RulerType)data.RulerType;
            vm.AxisIndex = data.AxisIndex;
            // A zero or near-zero diameter, such as from a file with the key missing, keeps the
            // current value. Passing false keeps the current diameter even when the file has a
            // valid one.
            if (applySharedHardwareParameters && data.WorkDiameter > 1e-6)
                vm.WorkDiameter = data.WorkDiameter;
            vm.MoveDistance = data.MoveDistance;
            vm.ReverseDirection = data.ReverseDirection;
            vm.ContinuousMark = data.ContinuousMark;
            vm.TotalCount = data.TotalCount;
            vm.EnableYAxis = data.EnableYAxis;
            // Same guard as for the diameter: a focus length of 1e-6 or less leaves the view
            // model's existing focus length in place.
            if (data.FocusLength > 1e-6)
                vm.FocusLength = data.FocusLength;
            // Clearing first makes the loaded list replace the existing ticks instead of being
            // appended to them.
            vm.TickItems.Clear();
            // Computed once per file because the same anchor rule applies to every tick in it.
            bool legacyTextAnchor = UsesLegacyTextAnchor(data.Version);
            foreach (var d in data.TickItems)
            {
                // Defaults are repaired per item. For example, a tickCount of 0 becomes 20, a
                // digitsBeforeDecimal of 0 becomes 3, a scaleX of -1 becomes 1.0, and a null
                // fontName becomes "Batang". The vertical alignment goes through
                // NormalizeTextVAlign.
                vm.TickItems.Add(new RulerTickItem
                {
                    TickType = d.TickType,
                    FontName = d.FontName ?? "Batang",
                    TextHeight = d.TextHeight,
                    TextWidth = d.TextWidth,
                    TextSpacing = d.TextSpacing,
                    RotationAngle = d.RotationAngle,
                    TextHAlign = d.TextHAlign,
                    TextVAlign = NormalizeTextVAlign(d.TextVAlign, legacyTextAnchor),
                    FillEnable = d.FillEnable,
                    OutlineEnable = d.OutlineEnable,
                    ObjectOverallCalculation = d.ObjectOverallCalculation,
                    FillPenNo = d.FillPenNo,
                    FillLineSpacing = d.FillLineSpacing,
                    FillMargin = d.FillMargin,
                    FillAngle = d.FillAngle,
                    FillHatchStyle = d.FillHatchStyle,
                    PenNo = d.PenNo,
                    TickCount = d.TickCount > 0 ? d.TickCount : 20,
                    StartTickPosition = d.StartTickPosition,
                    PositionIncrement = d.PositionIncrement,
                    TickLineWidth = d.TickLineWidth,
                    StartTickValue = d.StartTickValue,
                    TickValueIncrement = d.TickValueIncrement,
                    DecimalPlaces = d.DecimalPlaces,
                    DigitsBeforeDecimal = d.DigitsBeforeDecimal > 0 ? d.DigitsBeforeDecimal : 3,
                    HideTrailingZeroForZero = d.HideTrailingZeroForZero,
                    PadZerosBeforeDecimal = d.PadZerosBeforeDecimal,
                    TextContent = d.TextContent ?? "text",
                    VectorFilePath = d.VectorFilePath ?? "",
                    ScaleX = d.ScaleX > 0 ? d.ScaleX : 1.0,
                    ScaleY = d.ScaleY > 0 ? d.ScaleY : 1.0,
                    VectorAngle = d.VectorAngle,
                    StartX = d.StartX,
                    StartY = d.StartY,
                    EndX = d.EndX,
                    EndY = d.EndY,
                    InnerDiameter = d.InnerDiameter,
                    OuterDiameter = d.OuterDiameter,
                });
            }
        }

        /// <summary>
        /// Only an explicit null, empty or whitespace version, or the exact string "1.0", counts as
        /// legacy. Any other string, such as "1.1" or "2.0", is handled as the current format.
        /// </summary>
        private static bool UsesLegacyTextAnchor(string version)
        {
            return string.IsNullOrWhiteSpace(version) || version == "1.0";
        }

        /// <summary>
        /// Returns 0 (top), 1 (middle) or 2 (bottom), matching the range documented on TextVAlign.
        /// </summary>
        private static int NormalizeTextVAlign(int value, bool legacyTextAnchor)
        {
            // In legacy files 0 is mapped to bottom. For example, version "1.0" with value 0 gives
            // 2, while version "1.1" with value 0 stays 0 (top).
            if (legacyTextAnchor && value == 0) return 2;
            // Any out-of-range value falls back to bottom regardless of version. For example, -1
            // or 5 gives 2.
            if (value < 0 || value > 2) return 2;
            return value;
        }
    }
}
