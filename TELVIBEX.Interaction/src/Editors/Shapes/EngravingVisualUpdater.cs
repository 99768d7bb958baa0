/*
 * Recolors the 3D presentation of an engraving shape from its EngravingConfig without rebuilding
 * the shape's BRep, then redisplays it. Update looks up the workspace controller and the body's
 * VisualShape, lets ApplyColors push colors into either batch point clouds or a colored BRep
 * presentation, then redisplays the main, hatch and surface-artwork objects and invalidates the
 * view. Preview and ClearPreview set or clear a temporary fill pen through DisplayFillPenPreview
 * and refresh the visual, and ApplyColors reads that pen back so it overrides the configured hatch
 * color. EngravingDisplayColorResolver maps pen numbers to colors from a pen table and falls back
 * to config colors, and EnumToBoolConverter binds an enum value to per-member booleans.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// 雕刻属性更新 - 统一的可视化更新器
/// <para>
/// 用于在属性面板修改雕刻参数后（如 HatchColor、OutlineColor 等），
/// 更新 3D 视图中 Shape 的颜色和显示，<b>无需调用 UpdateShape()</b>。
/// </para>
/// <para>✅ 正确的用法：属性改变 → EngravingVisualUpdater.Update(shape, config)</para>
/// <para>❌ 错误的用法：在编辑器 OnChanged 中调用 → shape.UpdateShape()（会重建 BRep，导致选择高亮丢失）</para>
/// </summary>
public static class EngravingVisualUpdater
{
    /// <summary>
    /// 更新雕刻形状的视觉显示
    /// <para>
    /// ⚠️ <b>BRep</b>：如果你的改动<b>改变了 BRep</b>，
    /// 请先调用 <c>shape.UpdateShape()</c> 再调用此方法。
    /// </para>
    /// </summary>
    /// <param name="shape">形状对象（包含 Body）</param>
    /// <param name="config">雕刻配置</param>
    public static void Update(Shape shape, EngravingConfig config)
    {
        var wc = InteractiveContext.Current?.WorkspaceController;
        // A missing context, body or config makes the call a silent no-op.
        if (wc == null || shape?.Body == null || config == null)
            return;

        // 获取可视化对象
        var visual = wc.VisualObjects.Get(shape.Body) as VisualShape;
        // If the body has no VisualShape presentation, there is nothing to recolor.
        if (visual == null)
            return;

        // 只更新颜色，不重建显示（避免破坏选择高亮）
        ApplyColors(visual, shape, config);

        // 刷新显示
        if (visual.AisObject != null)
            wc.AisContext.Redisplay(visual.AisObject, false, true);

        // The hatch object can also appear in SurfaceArtwork, so the loop below skips it to avoid
        // redisplaying it twice.
        if (visual.HatchAisObject != null)
            wc.AisContext.Redisplay(visual.HatchAisObject, false, true);

        foreach (var (artwork, _) in visual.SurfaceArtwork)
        {
            if (!ReferenceEquals(artwork, visual.HatchAisObject))
                wc.AisContext.Redisplay(artwork, false, true);
        }

        // Each Redisplay above defers the viewer update, so this one invalidation refreshes the
        // view after all objects are queued.
        wc.Invalidate(false, false);
    }

    internal static void Preview(Shape shape, EngravingConfig config, object owner, int penNumber)
    {
        // The pen is stored for this shape under the given owner, and ApplyColors later reads it
        // through GetPen.
        DisplayFillPenPreview.Set(shape, owner, penNumber);
        RefreshPreview(shape, config);
    }

    internal static void ClearPreview(Shape shape, EngravingConfig config, object owner, bool refresh = true)
    {
        // The display is refreshed only when Clear returns true and the caller asked for a
        // refresh.
        if (DisplayFillPenPreview.Clear(shape, owner) && refresh)
            RefreshPreview(shape, config);
    }

    private static void RefreshPreview(Shape shape, EngravingConfig config)
    {
        // Falls back to the body held by the config when the shape has none.
        var body = shape?.Body ?? config?.Body;
        var wc = InteractiveContext.Current?.WorkspaceController;
        if (wc == null || body == null)
            return;

        var visual = wc.VisualObjects.Get(body) as VisualShape;
        if (visual == null)
            return;

        // Shapes that provide pen-indexed 2D display go through visual.Update(), and all others
        // only through UpdateDisplay().
        if (body.Shape is IPenIndexedDisplay2DProvider)
            visual.Update();
        else
            visual.UpdateDisplay();
        wc.Invalidate(false, false);
    }

    /// <summary>
    /// 统一应用颜色到 3D 视图
    /// </summary>
    internal static void ApplyColors(VisualShape visual, Shape shape, EngravingConfig config)
    {
        // A presentation without an AIS object cannot be colored, so nothing happens.
        if (visual?.AisObject == null || shape == null || config == null)
            return;

        var body = shape.Body;
        // In the unmapped fill/outline presentation, the whole cloud takes the outline color and
        // no other rule applies.
        if (visual.IsUnmappedFillOutlinePresentation
            && visual.AisObject is AISX_BatchCloud unmappedCloud)
        {
            SetCloudColor(unmappedCloud, config.OutlineColor.ToQuantityColor());
            return;
        }

        var hasEnabledFill = EngravingDisplayColorResolver.HasEnabledFill(config);
        var previewPenNumber = DisplayFillPenPreview.GetPen(shape);
        // An active preview pen takes precedence over the pen of the configured display fill slot.
        var hatchColor = previewPenNumber.HasValue
            ? EngravingDisplayColorResolver.ResolvePenColor(previewPenNumber.Value, config.HatchColor, body).ToQuantityColor()
            : EngravingDisplayColorResolver.ResolveHatchColor(config, body).ToQuantityColor();
        var outlineColor = config.OutlineColor.ToQuantityColor();
        var isCode = shape is CodeBase;
        // When fill is disabled and no preview is active, code shapes draw their hatch role in the
        // outline color. For example, fill off with no preview gives effectiveHatchColor equal to
        // outlineColor.
        var effectiveHatchColor = hasEnabledFill || previewPenNumber.HasValue ? hatchColor : outlineColor;
        // Only BarCode and QrCode carry a text pen, and every other shape uses 0.
        var textPenIndex = shape is BarCode barCode ? barCode.TextPenIndex :
                           shape is QrCode qrCode ? qrCode.TextPenIndex : 0;
        // A text pen of 0 means unset, so the body's pen is used instead, or 0 when there is no
        // body. An unknown pen falls back to the outline color.
        var textColor = EngravingDisplayColorResolver.ResolvePenColor(
            textPenIndex > 0 ? textPenIndex : body?.PenNumber ?? 0,
            config.OutlineColor,
            body)
            .ToQuantityColor();

        // 场景 1: 点云模式
        if (visual.AisObject is AISX_BatchCloud cloud)
        {
            // With two clouds, the main cloud gets the outline color (the effective hatch color
            // for code shapes), and the hatch cloud gets the hatch color (the text color for code
            // shapes).
            if (visual.HatchAisObject is AISX_BatchCloud hatchCloudObj)
            {
                SetCloudColor(cloud, isCode ? effectiveHatchColor : outlineColor);
                SetCloudColor(hatchCloudObj, isCode ? textColor : hatchColor);
                return;
            }

            // With a single cloud, a non-code shape shows the hatch color only when a preview is
            // active, or when fill is on and outline is off. For example, fill on and outline on
            // with no preview gives the outline color.
            SetCloudColor(cloud,
                isCode
                    ? effectiveHatchColor
                    : (previewPenNumber.HasValue || (hasEnabledFill && !config.IsOutlineEnabled)
                        ? hatchColor
                        : outlineColor));
            return;
        }

        // 场景 2: 传统模式（BRep 染色）
        if (visual.AisObject is not AIS_ColoredShape colored)
            return;

        // Surface artwork replaces BRep coloring entirely. Entries flagged as fill take the text
        // color, and the rest follow the same hatch/outline choice as the cloud case.
        if (visual.SurfaceArtwork.Count > 0)
        {
            foreach (var (artwork, isFill) in visual.SurfaceArtwork)
                SetCloudColor(
                    artwork,
                    isFill
                        ? textColor
                        : isCode ? effectiveHatchColor : (hasEnabledFill || previewPenNumber.HasValue) ? hatchColor : outlineColor);
            return;
        }

        // Without a BRep there are no sub-shapes to color.
        var geo = shape.GetBRep();
        if (geo == null) return;

        if (isCode)
        {
            // 码类形状：
            // - ShowText=true 且为复合体: 第一个子形状按文字色显示，第二个按雕刻色显示。
            // - 其它情况: 整体按雕刻色显示。
            if ((shape is BarCode barCodeShape ? barCodeShape.ShowText : shape is QrCode qrCodeShape && qrCodeShape.ShowText)
                && geo.ShapeType() == TopAbs_ShapeEnum.TopAbs_COMPOUND)
            {
                // Only the first two children are colored: text color, then effective hatch color.
                // Any further children keep their existing color.
                var iter = new TopoDS_Iterator(geo);
                if (iter.More())
                {
                    // 第一个子形状 = 文字区域 → 按文字色着色
                    colored.SetCustomColor(iter.Value(), textColor);
                    iter.Next();
                    if (iter.More())
                        colored.SetCustomColor(iter.Value(), effectiveHatchColor);
                }
                return;
            }

            // Without visible text, or when the BRep is not a compound, the whole shape gets one
            // color.
            colored.SetCustomColor(geo, effectiveHatchColor);
            return;
        }

        // FillBeforeOutline decides which of the two compound children is treated as hatch.
        var (hatchGeo, outlineGeo) = _ExtractHatchAndOutline(geo, config.FillBeforeOutline);

        if (hatchGeo != null)
            colored.SetCustomColor(hatchGeo, hatchColor);

        if (outlineGeo != null)
            colored.SetCustomColor(outlineGeo, outlineColor);

        // 如果 HatchAisObject 是底纹点云，额外更新其颜色
        if (visual.HatchAisObject is AISX_BatchCloud hatchCloud)
            SetCloudColor(hatchCloud, hatchColor);
    }

    /// <summary>
    /// Line and point colors are both set, so every primitive in the cloud renders in the same
    /// color.
    /// </summary>
    private static void SetCloudColor(AISX_BatchCloud cloud, Quantity_Color color)
    {
        cloud.SetLineColor(color);
        cloud.SetPointColor(color);
    }

    /// <summary>
    /// 从复合几何中分离底纹和轮廓（不依赖AIS显示对象）
    /// </summary>
    private static (TopoDS_Shape? hatch, TopoDS_Shape? outline) _ExtractHatchAndOutline(
        TopoDS_Shape geo, bool fillFirst = true)
    {
        // Collects the top-level children that are not solids, shells or faces; only these are
        // candidates for hatch and outline.
        var shells = new System.Collections.Generic.List<TopoDS_Shape>();
        var outerIter = new TopoDS_Iterator(geo);
        while (outerIter.More())
        {
            var sub = outerIter.Value();
            var type = sub.ShapeType();
            if (type != TopAbs_ShapeEnum.TopAbs_SOLID
                && type != TopAbs_ShapeEnum.TopAbs_SHELL
                && type != TopAbs_ShapeEnum.TopAbs_FACE)
                shells.Add(sub);
            outerIter.Next();
        }

        // A shape with no such children gets no custom color.
        if (shells.Count == 0)
            return (null, null);

        // 情况 1: 标准的 顶层 [复合体1(底纹), 复合体2(轮廓)]
        if (shells.Count >= 2
            && shells[0].ShapeType() == TopAbs_ShapeEnum.TopAbs_COMPOUND
            && shells[1].ShapeType() == TopAbs_ShapeEnum.TopAbs_COMPOUND)
        {
            // Only the first two children are used. For example, with fillFirst false, child 1
            // becomes the hatch and child 0 becomes the outline.
            return fillFirst ? (shells[0], shells[1]) : (shells[1], shells[0]);
        }

        // 情况 2: 被包裹在一层顶层 Compound 中的 [底纹复合体, 轮廓复合体]
        if (shells.Count == 1 && shells[0].ShapeType() == TopAbs_ShapeEnum.TopAbs_COMPOUND)
        {
            // A single compound child is opened one level deeper to look for the hatch/outline
            // pair.
            var innerShells = new System.Collections.Generic.List<TopoDS_Shape>();
            var innerIter = new TopoDS_Iterator(shells[0]);
            while (innerIter.More())
            {
                innerShells.Add(innerIter.Value());
                innerIter.Next();
            }

            // If the inner pair is not two compounds, this falls through and the single child is
            // colored as outline.
            if (innerShells.Count >= 2
                && innerShells[0].ShapeType() == TopAbs_ShapeEnum.TopAbs_COMPOUND
                && innerShells[1].ShapeType() == TopAbs_ShapeEnum.TopAbs_COMPOUND)
            {
                return fillFirst ? (innerShells[0], innerShells[1]) : (innerShells[1], innerShells[0]);
            }
        }

        // 情况 3: 只取第一个子形状，可能是纯轮廓或纯底纹
        return (null, shells[0]);
    }
}

/// <summary>
/// Resolves display colors for engraving shapes from pen numbers, with config colors as fallbacks.
/// </summary>
internal static class EngravingDisplayColorResolver
{
    internal static bool HasEnabledFill(EngravingConfig? config)
    {
        return config?.HasEnabledFill == true;
    }

    /// <summary>
    /// A negative stored slot pen means none is assigned, so the body's pen is used. For example, a
    /// stored value of -1 with body pen 3 gives 3.
    /// </summary>
    internal static int ResolveHatchPenNumber(EngravingConfig? config, int bodyPenNumber)
    {
        if (config == null) return bodyPenNumber;
        int storedPen = config.GetFillSlotPenNumber(config.GetDisplayFillSlotIndex());
        return storedPen >= 0 ? storedPen : bodyPenNumber;
    }

    internal static Common.Color ResolveHatchColor(
        EngravingConfig? config,
        TELVIBEX.Core.Topology.Body? body,
        PenConfigCollection? pens = null)
    {
        // The fallback color follows the display fill slot index 0 to 2. A null config or any
        // other index falls back to black.
        var fallback = config?.GetDisplayFillSlotIndex() switch
        {
            0 => config.HatchColor,
            1 => config.Slot2HatchColor,
            2 => config.Slot3HatchColor,
            _ => new Common.Color(0f, 0f, 0f),
        };

        return ResolvePenColor(ResolveHatchPenNumber(config, body?.PenNumber ?? 0), fallback, body, pens);
    }

    internal static Common.Color ResolvePenColor(
        int penNumber,
        Common.Color fallback,
        TELVIBEX.Core.Topology.Body? body,
        PenConfigCollection? pens = null)
    {
        // The pen table is taken from the explicit argument, then the body's model, then the
        // current document. A missing table or pen returns the fallback.
        var pen = (pens ?? body?.Model?.Pens ?? CoreContext.Current?.Document?.Pens)?.GetPen(penNumber);
        if (pen == null) return fallback;
        // Only the RGB bytes are unpacked and alpha is dropped. For example, 0xFF336699 gives 0.2,
        // 0.4 and 0.6.
        uint argb = pen.ColorArgb;
        return new Common.Color(
            ((argb >> 16) & 0xFF) / 255f,
            ((argb >> 8) & 0xFF) / 255f,
            (argb & 0xFF) / 255f);
    }
}

/// <summary>
///  枚举类型的属性转换为bool
/// </summary>
public class EnumToBoolConverter : System.Windows.Data.IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null value or parameter reads as unchecked.
        if (value == null || parameter == null)
        {
            return false;
        }

        var valueStr = value.ToString();
        var parameterStr = parameter.ToString();

        // Compares the string forms case-insensitively, so the parameter must spell an enum member
        // name.
        return valueStr!.Equals(parameterStr, StringComparison.InvariantCultureIgnoreCase);
    }

    public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null || parameter == null)
        {
            return null;
        }

        var result = (bool)value!;
        var parameterStr = parameter.ToString();

        // Only a true value writes back, parsing the parameter into targetType.
        if (result)
        {
            return Enum.Parse(targetType, parameterStr!);
        }
        else
        {
            // Binding.DoNothing leaves the source unchanged when an option is unchecked, so
            // deselecting one radio button does not overwrite the value chosen by another.
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
