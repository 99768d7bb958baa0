/*
 * Freezes the laser process settings of one or more relief mark requests, so that later slicing
 * and marking use the values captured at one moment. The constructor reads the current laser type
 * once and builds a Source for each request. A Source holds one Parameters per process slot (slot
 * 0 for the base settings, then one per advanced process of the program), plus a parallel cleaning
 * array when cleaning is enabled. Each track carries a source slot, a process slot and a cleaning
 * flag. ValidateTracks and Build walk the tracks in runs of equal slots and resolve each run to
 * its frozen Parameters, which builds the pen group; GetPasses, MaxPasses and ForPass then pick
 * groups for each pass from the source's pass counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Panels.Relief
{
    /// <summary>
    /// Captured values are not changed after construction; each track reaches its settings only
    /// through the slot indices stored on it.
    /// </summary>
    internal sealed class ReliefFrozenProcessParameters
    {
        /// <summary>
        /// One entry per captured request, indexed by a track's ReliefSourceSlot.
        /// </summary>
        private readonly Source[] _Sources;

        /// <summary>
        /// Single-request capture: the request becomes source slot 0.
        /// </summary>
        internal static ReliefFrozenProcessParameters Capture(
            ReliefMarkRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            return new ReliefFrozenProcessParameters([request]);
        }

        /// <summary>
        /// Captures the entries of sourceRequests in list order, so track source slots index into
        /// that list; request must still be non-null.
        /// </summary>
        internal static ReliefFrozenProcessParameters Capture(
            ReliefMarkRequest request,
            IReadOnlyList<ReliefMarkRequest> sourceRequests)
        {
            ArgumentNullException.ThrowIfNull(request);
            return new ReliefFrozenProcessParameters(sourceRequests);
        }

        /// <summary>
        /// Decides which raw values (power, speed, frequency, pulse width) go straight into the pen
        /// group and which stay null, so that the pen, model process, advanced process or polishing
        /// curve settings govern instead. A raw value is passed only when its field is allowed and
        /// no snapshot layer already overrides it.
        /// </summary>
        private static Parameters CaptureParameters(
            ReliefMarkRequest request,
            LaserPhysicalType laserType,
            ReliefAdvancedParameters? advanced,
            bool cleaning)
        {
            // Mopa and pulsed lasers never receive the request's raw power here; see power below.
            var mopa = laserType is LaserPhysicalType.Mopa or LaserPhysicalType.Pulsed;
            // Raw power, speed and frequency apply only without a polishing curve, and only when
            // there is no engrave pen or the request overrides the pen's laser settings.
            var usePowerSpeed = request.PolishingCurve is null && (request.EngravePen is null || request.OverrideLaserParams);
            var cleaningPen = cleaning && request.CleaningPen is not null;
            // 使用清洗笔时直接使用笔配置，忽略逐行进阶参数。
            var effectiveAdvanced = cleaningPen ? null : advanced;
            // 使用清洗笔或浮雕曲线时不读取模型预设加工参数。
            var modelProcess = cleaningPen || request.PolishingCurve is not null ? null : request.ModelEngravingProcess;
            var pen = cleaning ? request.CleaningPen ?? request.EngravePen : request.EngravePen; 
            // Dot-fill and deep-engraving sources are limited to the model engraving fields for
            // this laser and pen; every other source allows all fields.
            var allowedFields = !request.DotFill && request.SourceBody?.FindComponent<ReliefSettingsComponent>()?.IsDeepEngravingSource != true
                ? ObjectProcessField.All
                : ReliefMarkPanelViewModel.ModelEngravingFields(laserType, pen);
            var overrides = (modelProcess?.Fields ?? ObjectProcessField.None) | (effectiveAdvanced?.Parameters.Overrides ?? ObjectProcessField.None);
            // When a polishing curve exists, its overrides replace the model and advanced
            // overrides in this test. For example, an advanced process that overrides Speed makes
            // speed null here, so that process's own speed wins.
            bool CanOverride(ObjectProcessField field) => (allowedFields & field) != 0 && (request.PolishingCurve?.Parameters.Overrides ?? overrides).HasFlag(field) == false;
            double? power = usePowerSpeed && !mopa && CanOverride(ObjectProcessField.Power) ? request.Power : null;
            double? speed = usePowerSpeed && CanOverride(ObjectProcessField.Speed) ? request.SpeedMmPerS : null;
            double? frequency = usePowerSpeed && CanOverride(ObjectProcessField.Frequency) ? request.FreqKHz : null;
            // Pulse width needs the explicit override flag and a finite, non-negative value; NaN
            // or -1 yields null.
            double? pulse = request.OverrideLaserParams && CanOverride(ObjectProcessField.PulseWidth) && request.PulseWidthUs is { } value && double.IsFinite(value) && value >= 0
                ? value
                : null;
            // Cleaning prefers the request's cleaning values and falls back to the engraving ones;
            // with a cleaning pen, power, speed and frequency become null so the pen decides.
            if (cleaning)
            {
                power = cleaningPen || mopa ? null : request.CleaningPowerPercent ?? power;
                speed = cleaningPen ? null : request.CleaningSpeedMmPerS ?? speed;
                // Frequency is dropped when the allowed fields exclude it, even if a cleaning
                // frequency is set.
                frequency = cleaningPen || (allowedFields & ObjectProcessField.Frequency) == 0 ? null : request.CleaningFreqKHz ?? frequency;
                // 使用清洗笔或未覆盖加工参数时使用笔配置的脉冲宽度。
                if (cleaningPen || !usePowerSpeed)
                    pulse = null;
            }

            // The body's stored PRR pulse width is carried only for fiber lasers, and only without
            // a cleaning pen or a polishing curve.
            int? mopaWidth = laserType == LaserPhysicalType.Fiber && !cleaningPen &&
                             request.PolishingCurve is null
                ? request.SourceBody?.FindComponent<ReliefSettingsComponent>()?.ModelEngravingParameters.MopaPrrPulseWidthUs
                : null;
            return new Parameters(
                request.SourceBody,
                pen,
                laserType,
                power,
                speed,
                frequency,
                pulse,
                effectiveAdvanced,
                request.PolishingCurve,
                modelProcess,
                allowedFields,
                mopaWidth);
        }

        /// <summary>
        /// Requests map to source slots in list order; a null entry throws ArgumentException.
        /// </summary>
        private ReliefFrozenProcessParameters(
            IReadOnlyList<ReliefMarkRequest> requests)
        {
            ArgumentNullException.ThrowIfNull(requests);
            // Read once, so every source and slot is built for the same laser type.
            var laserType = LaserDeviceState.CurrentType;
            _Sources = new Source[requests.Count];
            for (var source = 0; source < requests.Count; source++)
            {
                var request = requests[source] ??
                              throw new ArgumentException("A relief source request is missing.", nameof(requests));
                _Sources[source] = new Source(request, laserType);
                // With an enabled polishing curve that outlines or fills, the base parameters are
                // validated now, so an invalid curve fails at capture rather than later in Build.
                if (request.PolishingCurve is { Enabled: true } polishing &&
                    (polishing.Parameters.Outline || polishing.Parameters.Fill))
                    _Sources[source].Normal[0].Validate();
            }
        }

        private Source ResolveSource(int sourceSlot)
        {
            // The unsigned comparison rejects negative and too-large slots in one test.
            if ((uint)sourceSlot >= (uint)_Sources.Length)
                throw new InvalidOperationException("切片的浮雕工艺来源无效。");
            return _Sources[sourceSlot];
        }

        /// <summary>
        /// Returns null for a cleaning lookup when the source has no cleaning array, and callers
        /// treat that as nothing to validate or build. The bound is checked against Normal, which
        /// has the same length as Cleaning.
        /// </summary>
        private Parameters? ResolveParameters(int sourceSlot, int processSlot, bool cleaning)
        {
            var source = ResolveSource(sourceSlot);
            if ((uint)processSlot >= (uint)source.Normal.Length)
                throw new InvalidOperationException("切片的浮雕进阶参数来源无效。");
            return cleaning ? source.Cleaning?[processSlot] : source.Normal[processSlot];
        }

        /// <summary>
        /// Resolves and validates once per run rather than once per track. A new lookup happens
        /// only when the source slot, process slot or cleaning flag differs from the previous
        /// non-null track; null tracks are skipped without ending a run.
        /// </summary>
        internal void ValidateTracks(IReadOnlyList<LaserTrack>? tracks)
        {
            if (tracks is null)
                return;
            int? sourceSlot = null, processSlot = null;
            var cleaning = false;
            var hasPrevious = false;
            foreach (var track in tracks)
            {
                if (track is null)
                    continue;
                if (!hasPrevious || (
                        sourceSlot != track.ReliefSourceSlot ||
                        processSlot != track.ReliefProcessSlot ||
                        cleaning != track.IsCleaning))
                {
                    sourceSlot = track.ReliefSourceSlot;
                    processSlot = track.ReliefProcessSlot;
                    cleaning = track.IsCleaning;
                    hasPrevious = true;
                    // Validate at the original segment boundary without copying the whole plan.
                    ResolveParameters(sourceSlot.Value, processSlot.Value, cleaning)?.Validate();
                }
            }
        }

        /// <summary>
        /// Groups consecutive tracks that share a source slot and process slot into one pen group
        /// each, in input order, and uses the call's cleaning flag for all of them. For example,
        /// slots (0,0),(0,0),(0,1),(0,0) yield three groups. A run whose parameters are suppressed
        /// or missing is dropped.
        /// </summary>
        internal List<TELVIBEXPenGroup> Build(
            List<LaserTrack>? tracks,
            bool cleaning,
            string label)
        {
            var result = new List<TELVIBEXPenGroup>();
            if (tracks is null || tracks.Count == 0)
                return result;
            int? sourceSlot = null, processSlot = null;
            var run = new List<LaserTrack>();

            void Flush()
            {
                if (run.Count == 0)
                    return;
                // sourceSlot and processSlot are set whenever a run receives its first track, so
                // they are non-null here.
                var built = ResolveParameters(sourceSlot!.Value, processSlot!.Value, cleaning)?.Build(run, label);
                if (built is not null)
                    result.Add(built);
                // A fresh list starts the next run instead of clearing the list just handed to
                // Build.
                run = [];
            }

            foreach (var track in tracks)
            {
                if (track is null)
                    continue;
                // Split at the original segment boundary without copying the whole plan.
                if (run.Count > 0 && (
                        track.ReliefSourceSlot != sourceSlot ||
                        track.ReliefProcessSlot != processSlot))
                    Flush();
                if (run.Count == 0)
                {
                    sourceSlot = track.ReliefSourceSlot;
                    processSlot = track.ReliefProcessSlot;
                }
                run.Add(track);
            }
            // Emits the last run, which the loop itself never flushes.
            Flush();
            return result;
        }

        /// <summary>
        /// Passes come from the source of the group's first non-null track; a null or empty group
        /// gives 0 and so takes part in no pass.
        /// </summary>
        internal int GetPasses(TELVIBEXPenGroup? group, bool cleaning)
        {
            var track = group?.Tracks?.FirstOrDefault(track => track is not null);
            if (track is null)
                return 0;
            var source = ResolveSource(track.ReliefSourceSlot);
            // Both counts are at least 1; see Source.
            return cleaning ? source.CleaningPasses : source.LayerPasses;
        }

        internal int MaxPasses(IReadOnlyList<TELVIBEXPenGroup>? groups, bool cleaning)
        {
            var result = 0;
            if (groups is not null)
                foreach (var group in groups)
                    result = Math.Max(result, GetPasses(group, cleaning));
            return result;
        }

        /// <summary>
        /// Keeps the groups that still have a pass at this zero-based index: a group with 3 passes
        /// appears for pass 0, 1 and 2.
        /// </summary>
        internal List<TELVIBEXPenGroup> ForPass(
            IReadOnlyList<TELVIBEXPenGroup>? groups,
            bool cleaning,
            int pass)
        {
            if (pass < 0)
                throw new ArgumentOutOfRangeException(nameof(pass));
            var result = new List<TELVIBEXPenGroup>();
            if (groups is not null)
                foreach (var group in groups)
                    if (GetPasses(group, cleaning) > pass)
                        result.Add(group);
            return result;
        }

        /// <summary>
        /// One frozen process setting: a template track and pen group built once and reused for
        /// every run that maps to this slot.
        /// </summary>
        private sealed class Parameters
        {
            /// <summary>
            /// Template whose timing and pass count Build copies onto the real tracks.
            /// </summary>
            private readonly LaserTrack _Track;
            private readonly TELVIBEXPenGroup _Group;
            private readonly bool _Suppressed;
            /// <summary>
            /// Holds a pass-count failure from construction, so Validate can rethrow it with its
            /// original stack each time it is called.
            /// </summary>
            private readonly ExceptionDispatchInfo? _ValidationError;

            internal Parameters(
                TELVIBEX.Core.Topology.Body? source,
                PenConfig pen,
                LaserPhysicalType laserType,
                double? power,
                double? speed,
                double? frequency,
                double? pulseWidth,
                ReliefAdvancedParameters? advanced,
                ReliefPolishingCurve? polishing,
                ObjectProcessSnapshot? modelProcess,
                ObjectProcessField allowedFields,
                int? mopaPrrPulseWidthUs)
            {
                _Track = new();
                // A process snapshot is built only when some layer can change the pen's settings
                // or the allowed fields are narrowed.
                if (advanced is not null || polishing is not null || modelProcess is not null ||
                    allowedFields != ObjectProcessField.All)
                {
                    // A polishing curve's parameters replace all other layers. Otherwise the
                    // advanced parameters are overlaid on the shape's captured process, itself
                    // overlaid with the model process. The result is then limited to the allowed
                    // fields.
                    var snapshot = (polishing is null
                            ? ObjectProcessSnapshot.Overlay(
                                advanced is null ? null : ObjectProcessSnapshot.Capture(advanced.Id, advanced.Parameters),
                                ObjectProcessSnapshot.Overlay(
                                    ObjectProcessSnapshot.Capture(source?.Shape),
                                    modelProcess))
                            : ObjectProcessSnapshot.Capture(polishing.Id, polishing.Parameters))
                        ?.RestrictTo(allowedFields);
                    // The snapshot is attached under the polishing curve id, else the shape Guid,
                    // else Guid.Empty.
                    ObjectProcessSnapshot.Attach(snapshot, [
                        _Track
                    ], polishing?.Id ?? source?.Shape?.Guid ?? Guid.Empty);
                    var resolved = ObjectProcessParameterResolver.Resolve(source?.Shape, pen, laserType,false);
                    if (snapshot is not null)
                        resolved = snapshot.Apply(resolved);
                    // Computing the pass count surfaces invalid settings now. The error is stored
                    // and construction stops without building the group, so Build calls Validate
                    // before using it.
                    try
                    {
                        if (snapshot is null) resolved.GetTrackPasses(); else snapshot.GetTrackPasses(resolved);
                    }
                    catch (InvalidOperationException error)
                    {
                        _ValidationError = ExceptionDispatchInfo.Capture(error);
                        return;
                    }
                }
                _Group = MarkJobBuilder.BuildGroupFromTracks(
                    [ _Track ],
                    source,
                    pen,
                    laserType,
                    string.Empty,
                    power,
                    speed,
                    frequency,
                    pulseWidth);
                _Group.MopaPrrPulseWidthUs = mopaPrrPulseWidthUs;
                // Suppression is read from the template track after the snapshot is attached; when
                // set, Build returns null.
                _Suppressed = ObjectMarkingParticipation.IsSuppressed(_Track);
            }

            internal void Validate() => _ValidationError?.Throw();

            /// <summary>
            /// Returns null for an empty run; otherwise any stored error is rethrown before
            /// anything else happens.
            /// </summary>
            internal TELVIBEXPenGroup? Build(List<LaserTrack> tracks, string label)
            {
                if (tracks.Count == 0)
                    return null;
                Validate();
                if (_Suppressed)
                    return null;
                // Every track in the run takes the template's timing and passes, overwriting its
                // own.
                foreach (var track in tracks)
                {
                    track.CopyTimingFrom(_Track);
                    track.Passes = _Track.Passes;
                }
                var group = _Group.WithTracks(tracks);
                group.Label = label;
                return group;
            }
        }

        /// <summary>
        /// Captured settings for one request; Normal and Cleaning are indexed by process slot.
        /// </summary>
        private sealed class Source
        {
            internal readonly Parameters[] Normal;
            internal readonly Parameters[]? Cleaning;
            internal readonly int LayerPasses;
            internal readonly int CleaningPasses;

            internal Source(ReliefMarkRequest request, LaserPhysicalType laserType)
            {
                // Dot-fill requests and requests without a program use the legacy program.
                var program = request.DotFill ? ReliefProcessingProgram.Legacy : request.Program ?? ReliefProcessingProgram.Legacy;
                var processes = program.Advanced;
                // For example, a program with two advanced processes gives three slots, with slot
                // 0 holding the base settings and no advanced parameters.
                Normal = new Parameters[processes.Count + 1];
                // Cleaning entries exist only when cleaning runs every N layers with N above 0.
                Cleaning = request.CleaningEveryNLayers > 0 ? new Parameters[Normal.Length] : null;
                // Pass counts below 1 become 1.
                LayerPasses = Math.Max(1, request.PassesPerLayer);
                CleaningPasses = Math.Max(1, request.CleaningPasses);
                for (var index = 0; index < Normal.Length; index++)
                {
                    var advanced = index == 0 ? null : processes[index - 1];
                    Normal[index] = CaptureParameters(request, laserType, advanced, false);
                    if (Cleaning is not null)
                        Cleaning[index] = CaptureParameters(request, laserType, advanced, true);
                }
            }
        }
    }
}
