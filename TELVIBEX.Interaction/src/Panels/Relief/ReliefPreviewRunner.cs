/*
 * Turns relief triangles into a standalone HTML preview. The triangles are sliced into layers,
 * thinned by a stride when there are many, and each layer with tracks becomes one pen group in a
 * V3 packet dump. The compact JSON is injected into the embedded player_gl.html template, written
 * to a temp file and opened through the shell. The two Preview*Async methods do the build on the
 * thread pool, while BuildPreviewHtml and SlicePreviewLayers return results without opening
 * anything.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using TELVIBEX.Laser.Protocol.V3;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// 离线预览运行器：在 UI 线程快照几何，后台切层+打包 JSON，再写临时 player_gl.html 并用
/// 默认浏览器打开。
/// </summary>
public static class ReliefPreviewRunner
{
    /// <summary>预览阈值：层数超过即按步长抽层。</summary>
    public const int PreviewTargetLayers = 140;

    /// <summary>STL 直通：不经几何快照，直接从已拿到的三角片生成 HTML 并打开。</summary>
    public static Task PreviewTrianglesAsync(
        IReadOnlyList<(Pnt A, Pnt B, Pnt C)> tris, ReliefMarkRequest req,
        string? caseName = null,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        // Because ct is passed to Task.Run, a token cancelled before the work starts gives a
        // cancelled task and no build. Writing and opening the file also happen on the pool
        // thread.
        return Task.Run(() =>
        {
            var html = BuildPreviewHtml(tris, req, caseName ?? Tr.T("ReliefPreview_StlPreview"), progress, ct);
            if (html != null) WriteAndOpen(html);
        }, ct);
    }

    /// <summary>从 body 快照几何后台构建预览。快照失败时直接返回、不弹预览。</summary>
    public static Task PreviewBodyAsync(Body body, ReliefMarkRequest req,
        string? caseName = null,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        // Capture runs synchronously on the caller's thread before any task starts; only triangle
        // extraction and the HTML build move to the pool.
        var snapshot = ReliefGeometrySnapshot.Capture(body);
        if (snapshot == null) return Task.CompletedTask;
        var capturedCaseName = caseName ?? body.Name ?? "预览";

        return RunAsync();

        async Task RunAsync()
        {
            // The snapshot is disposed only after the background build ends, including when it
            // fails or is cancelled, so ExtractTriangles reads it while it is still alive.
            using (snapshot)
            {
                var html = await Task.Run(
                    () => BuildPreviewHtml(snapshot.ExtractTriangles(), req, capturedCaseName, progress, ct),
                    ct).ConfigureAwait(false);
                if (html != null) WriteAndOpen(html);
            }
        }
    }

    /// <summary>切层并生成 HTML：请求→切层（必要时步长抽层）→HTML。</summary>
    public static string? BuildPreviewHtml(
        IReadOnlyList<(Pnt A, Pnt B, Pnt C)> tris, ReliefMarkRequest req,
        string? caseName = null,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        // Null or empty input yields null, and both preview methods then open nothing.
        if (tris == null || tris.Count == 0) return null;
        req ??= new ReliefMarkRequest();
        // Slicing gets no progress callback; the supplied IProgress reports only the rendering
        // loop.
        var layers = SlicePreviewLayers(tris, req, out var trueTotal, out var sampled, PreviewTargetLayers, progress: null);
        // When layers were stride-sampled, the displayed total is the estimated full count rather
        // than the number actually produced.
        var totalLayers = sampled ? trueTotal : layers.Count;
        return RenderHtml(layers, req, caseName ?? Tr.T("ReliefPreview_StlPreview"), progress, ct, totalLayers);
    }

    /// <summary>预览切层：估总数→步长抽层→点云优先/回退切片。</summary>
    public static List<ReliefLayer> SlicePreviewLayers(
        IReadOnlyList<(Pnt A, Pnt B, Pnt C)> tris, ReliefMarkRequest req,
        out int trueTotal, int targetLayers = 140,
        Action<int, int>? progress = null)
        => SlicePreviewLayers(tris, req, out trueTotal, out _, targetLayers, progress);

    /// <summary>同上，额外输出 sampled（是否抽层）。</summary>
    public static List<ReliefLayer> SlicePreviewLayers(
        IReadOnlyList<(Pnt A, Pnt B, Pnt C)> tris, ReliefMarkRequest req,
        out int trueTotal, out bool sampled, int targetLayers = 140,
        Action<int, int>? progress = null)
    {
        req ??= new ReliefMarkRequest();
        var opts = ReliefRequestMapper.ToSliceOptions(req);

        trueTotal = ReliefSlicer.EstimateLayerCount(tris, opts);
        // The stride is ceil(estimate / target), at least 1. For example, 500 estimated layers
        // with a target of 140 gives ceil(3.57) = 4 and sampled = true, while 140 or fewer gives
        // 1. A non-positive target counts as 1.
        opts.LayerStrideN = Math.Max(1, (int)Math.Ceiling((double)trueTotal / Math.Max(1, targetLayers)));
        sampled = opts.LayerStrideN > 1;
        opts.Progress = progress;

        // 键匹配时优先读 ReliefDotCloudComponent，并返回新列表；否则回退切片器。
        var comp = req.DotCloud;
        // The key is computed from these triangles and the stride-adjusted options, so changed
        // geometry or stride falls back to the slicer.
        if (comp != null && comp.Matches(ReliefDotCloudComponent.ComputeKey(tris, opts)))
            return new List<ReliefLayer>(comp.ReadLayers(tris, opts));

        return ReliefSlicer.Slice(tris, opts);
    }

    private static string RenderHtml(List<ReliefLayer> layers, ReliefMarkRequest req, string caseName,
        IProgress<(int Done, int Total)>? progress, CancellationToken ct,
        int trueTotalLayers = 0)
    {
        var layerCount = layers?.Count ?? 0;
        // Returns null despite the non-nullable signature; callers check for it.
        if (layerCount == 0) return null!;
        var total = Math.Max(trueTotalLayers, layerCount); // 分母为整体层数（含步长跳过的）
        // A second stride keeps the rendered layers near PreviewTargetLayers. For example, 300
        // layers gives ceil(300/140) = 3, so every third index is used; 140 or fewer gives 1.
        var stride = Math.Max(1, (int)Math.Ceiling(layerCount / (double)PreviewTargetLayers));

        // The request holds kHz but the pen group takes Hz, so 20 kHz becomes 20000.
        double freqHz = req.FreqKHz * 1000.0;
        var v3layers = new List<V3PacketDump.Layer>(Math.Min(layerCount, PreviewTargetLayers) + 1);

        for (int i = 0; i < layerCount; i += stride)
        {
            ct.ThrowIfCancellationRequested();
            var layer = layers[i];
            // Layers without tracks are skipped, so fewer layers may be emitted than visited.
            if (layer.Tracks == null || layer.Tracks.Count == 0) continue;

            var group = new TELVIBEX.Core.Laser.TELVIBEXPenGroup
            {
                Label = Tr.F("ReliefPreview_LayerLabel", layer.Index),
                PowerPercent = req.Power,
                SpeedMmPerS = req.SpeedMmPerS,
                FrequencyHz = freqHz,
                Tracks = layer.Tracks
            };

            v3layers.Add(new V3PacketDump.Layer
            {
                Index = layer.Index, ZMm = layer.ZMm,
                Groups = new() { group }
            });

            // Reports the source index reached out of layerCount, not the number of emitted
            // layers.
            progress?.Report((i, layerCount));
        }

        if (v3layers.Count == 0) return null!;

        // The field size falls back to 120 mm when the request leaves it unset.
        var field = req.FieldMm ?? 120;
        var json = V3PacketDump.ToCompactJson(v3layers, field,
            caseName: caseName,
            note: null,
            variantLabel: Tr.F("ReliefPreview_Variant", v3layers.Count, total));

        return BuildHtml(json, v3layers.Count, total);
    }

    private static void WriteAndOpen(string html)
    {
        // The file name is fixed, so each preview overwrites the previous file in the temp folder.
        var path = Path.Combine(Path.GetTempPath(), "telvibex_relief_preview.html");
        File.WriteAllText(path, html, new UTF8Encoding(false));
        // UseShellExecute hands the .html file to the system's registered default handler.
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    private static string BuildHtml(string json, int shown, int total)
    {
        var tpl = LoadTemplate();
        var inject = "<script>window.__RELIEF_A__ = " + json + ";\n" +
                     $"window.__PREVIEW_LAYERS__ = {{shown:{shown},total:{total}}};</script>";
        // The script goes before the first closing head tag, matched case-insensitively; a
        // template without one gets the script prepended.
        var idx = tpl.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        return idx >= 0 ? tpl.Substring(0, idx) + inject + "\n" + tpl.Substring(idx) : inject + tpl;
    }

    private static string LoadTemplate()
    {
        var asm = Assembly.GetExecutingAssembly();
        // The template must be embedded under exactly this manifest name; otherwise a localized
        // InvalidOperationException surfaces through the preview task.
        using var stream = asm.GetManifestResourceStream("player_gl.html")
                          ?? throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("ReliefPreview_MissingPlayer"));
        using var rd = new StreamReader(stream, Encoding.UTF8);
        return rd.ReadToEnd();
    }
}
