/*
 * Resolves QR-engraving UI text. The shared Tr.T is tried first, and for keys it leaves
 * untranslated a built-in table supplies a Chinese and an English string. The pack id then picks
 * between the two, so this fallback offers only those two languages.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Resources.Localization;

public static class QrModuleLoc
{
    /// <summary>
    /// Each entry pairs the Chinese text (Zh) with the English text (En); keys absent here fall
    /// through to whatever Tr.T returned. Entries holding {0}, such as QrModule_StrokeCount, must
    /// be formatted by the caller.
    /// </summary>
    private static readonly Dictionary<string, (string Zh, string En)> Fallback = new()
    {
        ["QrSize_Invalid"]        = ("请填写有效的二维码尺寸。", "Enter valid code dimensions."),
        ["QrSize_FixedFrame"]     = ("固定外框", "Fixed frame"),
        ["QrSize_FixedCell"]      = ("固定单元", "Fixed cell"),
        ["QrModule_Title"]        = ("二维码雕刻", "QR engraving"),
        ["QrModule_Enable"]       = ("启用单元雕刻", "Enable module engraving"),
        ["QrModule_Apply"]        = ("套用", "Apply"),
        ["QrModule_Cancel"]       = ("取消", "Cancel"),
        ["QrModule_Form"]         = ("雕刻形式", "Form"),
        ["QrModule_Stage"]        = ("当前段", "Stage"),
        ["QrModule_StageConflict"] =
            ("同一段的时间参数在不同页面有不同输入，请统一后套用。",
             "Different pages have conflicting time values for the same stage. Make them consistent, then apply."),

        ["QrModule_Points"]       = ("点", "Points"),
        ["QrModule_Lines"]        = ("线", "Lines"),
        ["QrModule_Rectangle"]    = ("矩形", "Rectangular spiral"),
        ["QrModule_Spiral"]       = ("螺旋线", "Spiral"),
        ["QrModule_Custom"]       = ("自订", "Custom"),

        ["QrModule_Margin"]       = ("边距 A", "Inset A"),
        ["QrModule_Spacing"]      = ("间距 B", "Pitch B"),

        ["QrModule_Order"]        = ("雕刻顺序", "Order"),
        ["QrModule_Sequential"]   = ("循序", "Sequential"),
        ["QrModule_Interleaved"]  = ("间隔", "Interleaved"),

        ["QrModule_PointTime"]    = ("点雕刻时间", "Point time"),
        ["QrModule_LineMode"]     = ("线雕刻", "Line mode"),
        ["QrModule_Cell"]         = ("单元", "Each cell"),
        ["QrModule_Continuous"]   = ("连续", "Continuous"),
        ["QrModule_Extension"]    = ("线延伸", "Extension"),

        ["QrModule_StartAngle"]   = ("起始角度", "Start angle"),
        ["QrModule_AngleStep"]    = ("累加角度", "Angle step"),
        ["QrModule_Passes"]       = ("次数", "Passes"),
        ["QrModule_Connect"]      = ("一笔连线", "Connect strokes"),
        ["QrModule_SkipRows"]     = ("跳行雕刻", "Skip rows"),
        ["QrModule_Bidirectional"] = ("双向雕刻", "Bidirectional"),
        ["QrModule_CornerDelay"]  = ("转角延时", "Corner delay"),
        ["QrModule_CornerHint"]   = ("与“延迟参数”页共用转角延时。",
                                     "Shares the corner delay with the Delay page."),
        ["QrModule_Inward"]       = ("从外向内", "Outside to inside"),
        ["QrModule_CounterClockwise"] = ("逆时针", "Counterclockwise"),
        ["QrModule_OuterRing"]    = ("加上外围圈", "Add outer ring"),
        ["QrModule_EditPattern"]  = ("编辑自定义单元…", "Edit custom cell…"),
        ["QrModule_StrokeCount"]  = ("{0} 个笔画", "{0} strokes"),
        ["QrModule_Invalid"]      =
            ("请检查当前雕刻形式的输入值。",
             "Check the values for the selected engraving form."),

        ["QrPattern_Select"]      = ("选择", "Select"),
        ["QrPattern_Line"]        = ("线段", "Line"),
        ["QrPattern_Polyline"]    = ("折线", "Polyline"),
        ["QrPattern_Rectangle"]   = ("矩形", "Rectangle"),
        ["QrPattern_Circle"]      = ("圆", "Circle"),
        ["QrPattern_Ellipse"]     = ("椭圆", "Ellipse"),
        ["QrPattern_Point"]       = ("点", "Point"),
        ["QrPattern_Undo"]        = ("撤销", "Undo"),
        ["QrPattern_Redo"]        = ("重做", "Redo"),
        ["QrPattern_Delete"]      = ("删除", "Delete"),
        ["QrPattern_Hint"]        =
            ("在单元框内绘图；拖动绘制线段、矩形或椭圆。折线双击或按 Enter 完成，Esc 取消当前笔画。",
             "Draw within the cell. Drag for a line, rectangle or ellipse. Double-click or press Enter to finish a polyline; Esc cancels the current stroke."),
        ["QrPattern_Accept"]      = ("接受", "Accept")
    };

    /// <summary>
    /// The table is consulted only after Tr.T, so a translation from the global pack wins over it.
    /// </summary>
    public static string T(string key)
    {
        var global = Tr.T(key);
        // A result counts as a translation only if it is non-empty and differs from the key; an
        // empty string or an echo of the key drops through to the table.
        if (!string.IsNullOrEmpty(global) && global != key) return global;
        // An unknown key returns Tr.T's own result unchanged, which may be the key itself or
        // empty.
        if (!Fallback.TryGetValue(key, out var text)) return global;
        // Any pack id starting with "En" in any case, e.g. "ENU" or "enu", picks En; every other
        // id, such as "CHT", picks Zh.
        return LangManager.CurrentPackId.StartsWith("En", StringComparison.OrdinalIgnoreCase)
            ? text.En
            : text.Zh;
    }
}
