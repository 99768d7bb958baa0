/*
 * Captures a set of bodies for a relief run, then re-checks before each later step that the
 * document, workspace controller, selection and per-body settings still match what was captured.
 * The constructor records settings drafts and participation flags, and splits the bodies into
 * enabled relief bodies and polishing sources. CaptureGeometry snapshots geometry once and then
 * freezes participation checks. TakeGeometry or TakeSourceGeometry hands the snapshots to the
 * caller and clears them, and Dispose frees any snapshots not yet taken. Every mismatch found by
 * Validate throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// 启动到完成期间冻结的浮雕来源。
/// 图纸所有权、选择快照和 Body 级参与状态必须仍然匹配；几何快照之后立即冻结。
/// </summary>
internal sealed class ReliefExecutionSources : IDisposable
{
    private readonly Model? _Owner;
    private readonly InteractiveContext? _Context;
    private readonly WorkspaceController? _Controller;
    /// <summary>
    /// Selected entities at capture time; this stays empty when selection tracking is off, and
    /// Validate then skips the selection comparison.
    /// </summary>
    private readonly object[] _Selection;
    /// <summary>
    /// Deduplicated input bodies; each index here also indexes _Components, _Settings,
    /// _Participation and _LayerParticipation.
    /// </summary>
    private readonly Body[] _Original;
    private readonly Body[] _Enabled;
    /// <summary>
    /// Live component references, compared by reference in Validate; null where a body has no
    /// settings component.
    /// </summary>
    private readonly ReliefSettingsComponent?[] _Components;
    /// <summary>
    /// Drafts created from each body's component at capture, returned by SettingsFor; null where
    /// the body has no component.
    /// </summary>
    private readonly ReliefSettingsComponent?[] _Settings;
    private readonly bool[] _Participation;
    private readonly bool[] _LayerParticipation;
    private readonly bool _RespectLayerOutput;
    private readonly bool _TrackSelection;
    /// <summary>
    /// Null until CaptureGeometry runs, and null again after a Take call or Dispose.
    /// </summary>
    private List<(string Path, ReliefGeometrySnapshot Snapshot)>? _Geometry;
    /// <summary>
    /// Kept parallel to _Geometry: the _Enabled index for a body snapshot, or the standalone
    /// polishing owner's OwnerSlot (-1).
    /// </summary>
    private readonly List<int> _GeometrySlots = [];

    internal IReadOnlyList<Body> Bodies
    {
        get => Array.AsReadOnly(_Enabled);
    }
    internal IReadOnlyList<ReliefPolishingExecutionSource> PolishingSources { get; private set; }
    internal Body? Primary
    {
        // Falls back to the first polishing owner when no relief body is enabled, as in a
        // polishing-only capture.
        get => _Enabled.FirstOrDefault() ?? PolishingSources.FirstOrDefault()?.Owner;
    }
    internal ReliefSettingsComponent? Settings
    {
        get => SettingsFor(Primary);
    }
    internal ReliefSettingsComponent? SettingsFor(Body? body)
    {
        // Searches _Original rather than _Enabled, so bodies excluded from the run still resolve;
        // an unknown or null body gives null.
        int index = Array.IndexOf(_Original, body);
        return index < 0 ? null : _Settings[index];
    }
    internal bool IsEmpty
    {
        get => _Enabled.Length == 0 && PolishingSources.Count == 0;
    }
    internal bool IsFrozen { get; private set; }

    internal static ReliefExecutionSources Capture(Model? owner, IEnumerable<Body> bodies, bool respectLayerOutput = false, bool trackSelection = true)
    {
        return new(owner, bodies, respectLayerOutput, null, trackSelection);
    }

    internal static ReliefExecutionSources CapturePolishing(Model? owner, Body body, Guid childId, bool respectLayerOutput)
    {
        return new(owner, [body], respectLayerOutput, childId, true);
    }

    private ReliefExecutionSources(Model? owner, IEnumerable<Body> bodies, bool respectLayerOutput, Guid? childId, bool trackSelection)
    {
        _Owner = owner;
        _Original = [.. bodies.Distinct()];
        _RespectLayerOutput = respectLayerOutput;
        _TrackSelection = trackSelection;
        _Context = InteractiveContext.Current;
        _Controller = _Context?.WorkspaceController;
        _Selection = trackSelection
            ? _Controller?.Selection?.SelectedEntities.Cast<object>().ToArray() ?? []
            : [];
        _Components = _Original.Select(body => body.FindComponent<ReliefSettingsComponent>(false)).ToArray();
        // A body without a settings component counts as participating.
        _Participation = _Components.Select(component => component?.Enabled ?? true).ToArray();
        _LayerParticipation = _Original.Select(LayerOutputPolicy.IsEnabled).ToArray();
        _Settings = _Original.Select(body => body.FindComponent<ReliefSettingsComponent>(false)?.CreateEditDraft()).ToArray();
        // A polishing capture (childId set) enables no relief bodies; otherwise a body needs
        // participation and, when layer output is respected, an enabled layer.
        _Enabled = [.. _Original.Where((body, index) => !childId.HasValue && _Participation[index] && (!_RespectLayerOutput || _LayerParticipation[index]))];
        var polishing = new List<ReliefPolishingExecutionSource>();
        for (int bodyIndex = 0; bodyIndex < _Original.Length; bodyIndex++)
        {
            Body body = _Original[bodyIndex];
            var configured = _Settings[bodyIndex]?.Polishing.Items ?? Array.Empty<ReliefPolishingCurve>();
            // For a polishing capture, the requested curve id must still be configured on the
            // body, or construction throws.
            if (childId is Guid selectedChildId
                && !configured.Any(item => item.Id == selectedChildId))
            {
                throw new InvalidOperationException("所选抛光对象已不在当前图纸。");
            }
            // In a general capture, polishing is taken from participating bodies whose settings
            // are not relief, or are relief with ProcessModeIndex 1; a body with no settings is
            // not skipped here.
            if (!childId.HasValue
                && (!_Participation[bodyIndex]
                || _Settings[bodyIndex] is { Relief: true, ProcessModeIndex: not 1 }))
            {
                continue;
            }
            if (_RespectLayerOutput && !_LayerParticipation[bodyIndex])
            {
                continue;
            }
            foreach (var curve in configured)
            {
                if (curve.Enabled
                    && (!childId.HasValue || curve.Id == childId.Value))
                {
                    // SourceSlot numbers polishing sources after the enabled bodies: with 2
                    // enabled bodies, the first curve gets 2 and the next 3. OwnerSlot is -1 when
                    // the body is not in _Enabled.
                    polishing.Add(new ReliefPolishingExecutionSource(
                        body,
                        curve,
                        body.GetTransformation(),
                        _Enabled.Length + polishing.Count,
                        Array.IndexOf(_Enabled, body)));
                }
            }
        }
        PolishingSources = polishing.AsReadOnly();

        // Construction fails immediately if there is no owner, no selection, or the bodies no
        // longer belong to the owner.
        Validate();
    }

    internal void Validate()
    {
        // The owner, ambient context, document and controller must be unchanged, and a selection
        // must exist. When tracked, the selection must match in order. Each body must still be in
        // the owner and be found by its Guid.
        if (_Owner is null || InteractiveContext.Current != _Context
            || _Context?.Document != _Owner || _Context.WorkspaceController != _Controller
            || _Controller?.Selection is null
            || (_TrackSelection
                && !_Selection.SequenceEqual(
                    _Controller.Selection.SelectedEntities.Cast<object>()))
            || _Original.Any(body => body.Model != _Owner
                || !_Owner.Contains(body)
                || _Owner.FindInstance(body.Guid) != body))
        {
            throw new InvalidOperationException("The relief selection no longer belongs to its document.");
        }
        for (int index = 0; index < _Original.Length; index++)
        {
            // The same component object must still be attached; a replaced or removed component
            // fails even after freezing.
            if (_Original[index].FindComponent<ReliefSettingsComponent>(false) == _Components[index])
            {
                // Once frozen, changes to enabled or layer flags no longer fail validation.
                if (IsFrozen)
                {
                    continue;
                }
                bool current = _Components[index]?.Enabled ?? true;
                if (current == _Participation[index]
                    && (!_RespectLayerOutput || LayerOutputPolicy.IsEnabled(_Original[index]) == _LayerParticipation[index]))
                {
                    continue;
                }
            }
            throw new InvalidOperationException("Relief participation changed while preparing the operation.");
        }
    }
    internal void CaptureGeometry(bool skipStoredStacks = false)
    {
        // Checks first so that a stale capture throws before any geometry work.
        Validate();
        // A repeated call keeps the existing snapshots; after a Take, _Geometry is null, so a new
        // call captures again.
        if (_Geometry is not null)
        {
            return;
        }
        _Geometry = [];
        try
        {
            // Replaces each pose taken at construction with the owner's transformation at geometry
            // time.
            PolishingSources = [.. PolishingSources.Select(source => source with { Pose = source.Owner.GetTransformation() })];
            for (int i = 0; i < _Enabled.Length; i++)
            {
                Body body = _Enabled[i];
                // With skipStoredStacks, slice-shaped bodies are skipped and every other enabled
                // body must yield a snapshot.
                if (skipStoredStacks && body.Shape is ReliefSliceShape)
                {
                    continue;
                }
                var snapshot = ReliefGeometrySnapshot.Capture(body);
                if (skipStoredStacks && snapshot is null)
                {
                    throw new InvalidOperationException("所选浮雕对象没有可加工的几何。");
                }
                if (snapshot is not null)
                {
                    _Geometry.Add((body.Name, snapshot));
                    _GeometrySlots.Add(i);
                }
            }
            // Adds geometry for at most one polishing owner that is not an enabled body, projects
            // to the model and is not a slice shape; its slot is -1.
            ReliefPolishingExecutionSource? standalone = PolishingSources.FirstOrDefault(
                p => p.OwnerSlot < 0
                    && p.Curve.ProjectToModel
                    && p.Owner.Shape is not ReliefSliceShape);
            if (standalone is not null)
            {
                var snapshot = ReliefGeometrySnapshot.Capture(standalone.Owner)
                    ?? throw new InvalidOperationException("贴面抛光需要原始三维模型。");
                _Geometry.Add((standalone.Owner.Name, snapshot));
                _GeometrySlots.Add(standalone.OwnerSlot);
            }
            // Validates again after the slow snapshot work, then freezes participation.
            Validate();
            IsFrozen = true;
        }
        catch
        {
            // Releases the snapshots captured so far before rethrowing.
            Dispose();
            throw;
        }
    }

    internal List<(string Path, ReliefGeometrySnapshot Snapshot)> TakeGeometry()
    {
        Validate();
        if (_Geometry is null)
        {
            throw new InvalidOperationException("Relief geometry was not captured.");
        }
        // The list and its snapshots now belong to the caller; Dispose will no longer free them.
        var parts = _Geometry;
        _Geometry = null;
        _GeometrySlots.Clear();
        return parts;
    }

    internal List<(int Slot, string Path, ReliefGeometrySnapshot Snapshot)> TakeSourceGeometry()
    {
        Validate();
        if (_Geometry is null)
        {
            throw new InvalidOperationException("Relief geometry was not captured.");
        }
        // Index positions line up because CaptureGeometry appends to _Geometry and _GeometrySlots
        // together.
        var parts = _Geometry
            .Select((part, index) => (_GeometrySlots[index], part.Path, part.Snapshot))
            .ToList();
        _Geometry = null;
        _GeometrySlots.Clear();
        return parts;
    }

    public void Dispose()
    {
        // Detaches the list before disposing the snapshots, so a second Dispose finds nothing to
        // free.
        var geometry = _Geometry;
        _Geometry = null;
        _GeometrySlots.Clear();
        if (geometry is not null)
        {
            foreach (var part in geometry)
            {
                part.Snapshot.Dispose();
            }
        }
    }
}
