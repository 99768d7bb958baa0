/*
 * Builds the tiled plan and auto-text state for one marking attempt on the owner thread, and
 * returns them wrapped in Prepared. Prepare checks that the document and bodies are unchanged,
 * builds pen groups, rejects any point outside the layout's field bounds, clamps tile sizes to the
 * runtime field, creates the plan, and collects the texts that the execution tiles actually mark.
 * Prepared then compiles output history off the owner thread, and Commit advances the auto-text
 * state on the owner, so numbering moves only after a successful mark. Disposing Prepared releases
 * the state when it owns it.
 */
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Window;

/// <summary>Prepares one attempt's variable snapshot and transaction without advancing history.</summary>
internal sealed partial class TiledVariableBatchSource(
    Model document,
    IEnumerable<Body> bodies,
    PenConfigCollection pens,
    LaserPhysicalType laser,
    bool reverse,
    Action<Action> onOwner)
{
    /// <summary>
    /// The bodies are taken as an array up front, so every later check and build uses the same set.
    /// </summary>
    private readonly Body[] _bodies = bodies.ToArray();
    private readonly Action<Action> _onOwner = onOwner ?? throw new ArgumentNullException(nameof(onOwner));

    internal Prepared Prepare(
        TiledMarkingPlan layout,
        TiledMarkingSettings settings,
        CancellationToken ct)
    {
        // The result is assigned only inside the callback, so this relies on _onOwner having run
        // the callback by the time it returns.
        Prepared? result = null;
        _onOwner(() =>
        {
            ct.ThrowIfCancellationRequested();
            if (!ReferenceEquals(CoreContext.Current?.Document, document)
                || _bodies.Any(b => !ReferenceEquals(b.OwnerDocument, document)))
                throw new InvalidOperationException("分图变量来源文档已经变化，请重新开始本次加工。");
            AutoTextMarkingState state = new();
            try
            {
                List<TELVIBEXPenGroup> groups = MarkJobBuilder.BuildPenGroups(
                    _bodies, pens, laser, double.PositiveInfinity, 0,
                    preserveBodyOrder: true,
                    reversePath: reverse, autoTextState: state,
                    prepareAutoText: true);
                TiledMarkingBounds area = layout.FieldBounds;
                // Bounds are inclusive. With MaxX at 100, a point at X 100.01 aborts the attempt.
                foreach (Pnt p in groups.SelectMany(static g => g.Tracks).SelectMany(static t => t.Points))
                {
                    ct.ThrowIfCancellationRequested();
                    if (p.X < area.MinX || p.X > area.MaxX || p.Y < area.MinY || p.Y > area.MaxY)
                        throw new InvalidOperationException(
                            "本件变量图形超出本批次分块范围，请调整分块后重新开始；原起点与补偿表已保留。");
                }
                // A clone keeps settings.Split unchanged. A 120 mm tile on a 100 mm runtime field
                // is clamped to 100 mm.
                TiledMarkingConfig split = settings.Split.Clone();
                (split.TableDirectionX, split.TableDirectionY) = settings.TileDirections;
                split.TileWidthMm = Math.Min(split.TileWidthMm, settings.RuntimeFieldSizeExact);
                split.TileHeightMm = Math.Min(split.TileHeightMm, settings.RuntimeFieldSizeExact);
                TiledMarkingPlan plan = TiledMarkingExtentPolicy.CreatePlanWithLayoutBounds(
                    groups, settings, split, layout, ct);
                MainWindow.ValidateTilingRunTravel(plan, settings);
                // Reference equality counts two distinct Text objects with equal content
                // separately.
                HashSet<Text> executed = new(ReferenceEqualityComparer.Instance);
                foreach (TiledMarkingTile tile in plan.ExecutionTiles)
                    foreach (LaserTrack track in plan.GetTileGroups(tile, ct).SelectMany(static g => g.Tracks))
                        if (track.Points.Count > 0 && track.AutoTextSources != null)
                            executed.UnionWith(track.AutoTextSources);
                string? diagnostic = null;
                // When only some tiles run, only the texts they mark may advance. Texts that
                // cannot be tied to a track produce a diagnostic, which is published at commit.
                if (plan.ExecutionTiles.Count() != plan.Tiles.Count)
                {
                    if (state.HasUnattributedText(groups.SelectMany(static g => g.Tracks)))
                        diagnostic = "本次单块包含整体联合填充或整体投影的变量来源，无法确认其中每个文字是否加工；这些未归属文字的序号不会自动推进。普通图形加工不受影响，请核对后续序号。";
                    state.RestrictToMarkedTexts(executed);
                }
                result = new(plan, state, _onOwner, diagnostic);
            }
            catch
            {
                state.Dispose();
                throw;
            }
        });
        return result!;
    }

    internal sealed partial class Prepared(
        TiledMarkingPlan plan,
        AutoTextMarkingState state,
        Action<Action> onOwner,
        string? diagnostic,
        bool ownsState = true) : IDisposable
    {
        private AutoTextMarkingState _state = state;
        private readonly Action<Action> _onOwner = onOwner;
        private readonly string? _diagnostic = diagnostic;
        /// <summary>
        /// When false, Dispose leaves the state to another owner.
        /// </summary>
        private readonly bool _ownsState = ownsState;

        internal TiledMarkingPlan Plan { get; } = plan;

        internal async Task PrepareOutputHistoryAsync(
            Func<TiledMarkingPlan, CancellationToken, Task<MarkOutputAttribution>> compileOutput,
            CancellationToken cancellationToken)
        {
            // Without output history, compileOutput is never called and may be null.
            if (!_state.HasOutputHistory) return;
            ArgumentNullException.ThrowIfNull(compileOutput);
            MarkOutputAttribution output = await compileOutput(Plan, cancellationToken)
                .ConfigureAwait(false);
            await Task.Run(() => _state.PrepareOutputHistory(output, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }

        internal Task PrepareAdditionalOutputHistoryAsync(MarkOutputAttribution output, CancellationToken ct) =>
            _state.HasOutputHistory
                ? Task.Run(() => _state.PrepareAdditionalOutputHistory(output, ct), ct)
                : Task.CompletedTask;

        internal void Commit(MarkOutputAttribution output) => _onOwner(() =>
        {
            ArgumentNullException.ThrowIfNull(output);
            // The state advances before any diagnostic is logged and published with a beep.
            _state.AdvanceAfterSuccessfulMark(output);
            if (_diagnostic != null)
            {
                HardwareRuntimeLog.Write(
                    "UI.Tiling.VariableSourceUnconfirmed",
                    _diagnostic);
                MarkingOperationFeedback.Publish(_diagnostic, beep: true);
            }
        });

        public void Dispose()
        {
            if (_ownsState) _state.Dispose();
        }
    }
}
