/*
 * Applies a new slice layer height, either to a relief slice body or to the body's settings and
 * the panel's own value. A slice shape without a source asks for dimensions in a modal dialog,
 * while one with a source is resized directly.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    public async Task<bool> SetLayerHeightAsync(Body? body, double layerHeight, Window? owner = null)
    {
        // NaN, infinities, zero and negative heights are rejected with a status message.
        if (!double.IsFinite(layerHeight) || layerHeight <= 0)
        {
            Status = "请输入大于零的切片层高。";
            return false;
        }

        if (body?.Shape is ReliefSliceShape shape)
        {
            // A difference within 1e-12 counts as unchanged, so it reports success without
            // resizing.
            if (Math.Abs(shape.SliceHeight - layerHeight) <= 1e-12)
                return true;
            // Any running mark, preview, model operation or focus search blocks the change.
            if (IsMarking || IsPreviewing || IsModelOperationBusy || IsFocusFinding)
                return false;
            if (shape.Source is null)
            {
                var dialog = new ReliefSliceDimensionsWindow(body, this, layerHeight);
                if (owner is { IsVisible: true })
                    dialog.Owner = owner;
                return dialog.ShowDialog() == true;
            }
            return await ResizeSliceByLayerHeightAsync(body, layerHeight, null, false);
        }

        // Bodies from a document other than the current one are refused.
        if (body is not null && body.OwnerDocument != InteractiveContext.Current?.Document)
            return false;
        var settings = body?.FindComponent<ReliefSettingsComponent>(false);
        if (settings is not null)
            settings.LayerHeightMm = layerHeight;
        LayerHeightMm = layerHeight;
        InteractiveContext.Current?.UndoHandler?.Commit();
        return true;
    }
}
