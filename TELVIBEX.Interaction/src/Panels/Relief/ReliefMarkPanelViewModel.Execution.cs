/*
 * Regenerates a relief slice stack on a background task and builds or reuses a dot-cloud component
 * for a body. RegenerateStackAsync snapshots the slice and body placement, has the slice prepare a
 * new set of sections off the UI thread, and then compares the snapshot again. It applies the
 * result, commits undo and marks the document unsaved only if nothing changed in the meantime.
 * While it runs, the _previewing flag blocks further calls. BuildDotMatrixAsync keys the cloud on
 * the triangles plus the mapped slice options, then attaches the resulting cloud to the request's
 * source body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel
{
    private async Task<bool> RegenerateStackAsync(Body body, string? replacementPath, double thickness, bool invert, double? layerHeight, int count, bool showProgress)
    {
        // Returns false without changing any state when the body holds no slice or when marking,
        // previewing, a model operation or focus finding is already running.
        if (body?.Shape is not ReliefSliceShape slice || IsMarking || IsPreviewing || IsModelOperationBusy || IsFocusFinding) return false;
        var context = InteractiveContext.Current;
        var document = context?.Document;
        if (!ReferenceEquals(body.OwnerDocument, document)) return false;
        // Thickness must always be finite and positive; a given layerHeight must also be finite
        // and positive, otherwise count must be positive, so a null layerHeight with count 0 is
        // rejected.
        if (!double.IsFinite(thickness) || thickness <= 0
            || (layerHeight.HasValue ? (!double.IsFinite(layerHeight.Value) || layerHeight.Value <= 0) : count <= 0))
        {
            Status = "请输入有效的厚度和层数。"; return false;
        }
        // These references and values are captured before the background work and compared
        // afterwards to detect edits made while the reslice was computing.
        var oldSections = slice.Sections;
        var oldContours = slice.StockContours;
        var oldBodyPosition = body.Position;
        var oldBodyRotation = body.Rotation;
        // Setting _previewing makes the guard above reject reentrant calls until the finally block
        // clears it.
        _previewing = true; RaisePropertyChanged(nameof(IsPreviewing));
        _cts?.Dispose();
        // The local editCts keeps the progress window's cancel action tied to this run even if
        // _cts is replaced later.
        var editCts = _cts = new CancellationTokenSource();
        var token = editCts.Token;
        ReliefProgressWindow? progress = null;
        try
        {
            if (showProgress)
            {
                progress = new ReliefProgressWindow("重新生成整套切片", () => editCts.Cancel());
                progress.Show();
            }
            // The slice recuts itself from its kept source (or rescales its sections in Z).
            progress?.SetPhase("正在计算切片…");
            Action<int, int> report = (done, total) => progress?.Report(done, total);
            // When layerHeight has a value it drives the reslice and thickness and count are not
            // passed; otherwise thickness and count are used.
            var result = await Task.Run(() => layerHeight is { } height
                ? slice.PrepareResliceByLayerHeight(height, token, report)
                : slice.PrepareReslice(thickness, count, token, report), token);
            token.ThrowIfCancellationRequested();
            // Any change to the active document, the body's owner, its shape, its position or
            // rotation, or the slice's sections or contours discards the computed result instead
            // of overwriting the newer state.
            if (!ReferenceEquals(InteractiveContext.Current?.Document, document)
                || !ReferenceEquals(body.OwnerDocument, document)
                || !ReferenceEquals(body.Shape, slice)
                || !oldBodyPosition.Equals(body.Position)
                || !oldBodyRotation.Equals(body.Rotation)
                || slice.Sections != oldSections
                || slice.StockContours != oldContours)
            {
                Status = "图形已发生变化，未替换原切片。"; return false;
            }

            slice.ApplyReslice(result);
            var settings = body.FindComponent<ReliefSettingsComponent>();
            // The settings component's layer height follows the slice's new SliceHeight before
            // undo is committed.
            if (settings != null) settings.LayerHeightMm = slice.SliceHeight;
            context.UndoHandler?.Commit();
            document.MarkAsUnsaved();
            context.WorkspaceController?.Invalidate(false, false);
            SyncWithSelection();
            Status = $"已更新：厚度 {slice.TotalThicknessMm:0.####} mm，共 {slice.LayerCount} 层。";
            return true;
        }
        catch (OperationCanceledException)
        {
            Status = "已取消重新切片。"; return false;
        }
        catch (Exception ex)
        {
            Trace.TraceError("Relief reslice: " + ex);
            Status = "重新切片失败：" + ex.Message;
            return false;
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the progress window closes and
            // the busy flag is always cleared.
            progress?.CloseSafe();
            _previewing = false; RaisePropertyChanged(nameof(IsPreviewing));
        }
    }

    public async Task<TELVIBEX.Core.Relief.ReliefDotCloudComponent> BuildDotMatrixAsync(
        IReadOnlyList<(TELVIBEX.Occt.Pnt P1, TELVIBEX.Occt.Pnt P2, TELVIBEX.Occt.Pnt P3)> tris, ReliefMarkRequest req,
        Action<int,int>? progress, CancellationToken ct)
    {
        var body = req?.SourceBody; var existing = body?.FindComponent<TELVIBEX.Core.Relief.ReliefDotCloudComponent>();
        // A null request throws inside the task, so the await surfaces an ArgumentNullException.
        // A stored cloud whose key still matches the triangles and options is reused.
        var c = await Task.Run(() =>
        {
            var options = ReliefRequestMapper.ToSliceOptions(req ?? throw new ArgumentNullException(nameof(req)));
            var key = TELVIBEX.Core.Relief.ReliefDotCloudComponent.ComputeKey(tris, options);
            return existing != null && existing.Matches(key)
                ? existing
                : TELVIBEX.Core.Relief.ReliefDotCloudComponent.Build(tris, options, key, progress, ct);
        }, ct);
        // Checked again after the await so that a cancelled call attaches nothing, not even a
        // reused cloud.
        ct.ThrowIfCancellationRequested();
        _AttachDotCloud(body, c);
        return c;
    }
}
