/*
 * Edits the 3D engraving settings (the Enable3D flag and the backing model) of one selected
 * engravable object, plus optional extra targets, through a WPF panel bound to this class.
 * Initialize copies the source EngravingConfig into DraftConfig, and every binding reads and
 * writes only that draft. Lengths are converted between stored millimetres and the workspace ruler
 * unit, and work height is shown as a distance from a workpiece reference. Dirtiness is measured
 * against a baseline snapshot, together with typed but uncommitted box text. Applying builds a
 * PreparedPropertyPageEdit whose Snapshot and Acknowledge callbacks check that nothing changed
 * before commit and then fold the committed values back into the draft. The _Lifetime counter
 * makes deferred callbacks from an earlier Initialize, SetAdditionalTargets or Cleanup do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using RulerUnits = TELVIBEX.Core.Workspace.RulerUnits;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class ObjectThreeDParametersPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
    {
        /// <summary>
        /// Pairs a surface mapping mode with its localized display name; Initialize looks up the
        /// current mode here to label archived surface tracks.
        /// </summary>
        public sealed record MappingChoice(
            SurfaceMappingMode Mode,
            string Name);

        /// <summary>
        /// Six fixed entries whose cylinder names join two localized parts with a middle dot;
        /// TextureCoordinates has no entry, so a lookup for that mode yields null text.
        /// </summary>
        public IReadOnlyList<MappingChoice> MappingChoices { get; } =
            [
                new(SurfaceMappingMode.Projection, SurfaceMappingText.T("Projection")),
                new(SurfaceMappingMode.Wrap, SurfaceMappingText.T("Wrap")),
                new(SurfaceMappingMode.CylinderVerticalOuter,
                    SurfaceMappingText.T("Cylinder") + " · " + SurfaceMappingText.T("VerticalOuter")),
                new(SurfaceMappingMode.CylinderVerticalInner,
                    SurfaceMappingText.T("Cylinder") + " · " + SurfaceMappingText.T("VerticalInner")),
                new(SurfaceMappingMode.CylinderHorizontalOuter,
                    SurfaceMappingText.T("Cylinder") + " · " + SurfaceMappingText.T("HorizontalOuter")),
                new(SurfaceMappingMode.CylinderHorizontalInner,
                    SurfaceMappingText.T("Cylinder") + " · " + SurfaceMappingText.T("HorizontalInner"))
            ];

        /// <summary>
        /// Primary target, set by Initialize and cleared by Cleanup; the 3D page edits its
        /// Engraving through DraftConfig.
        /// </summary>
        public IEngravable? Entity { get; private set; }
        /// <summary>
        /// Working copy made by CreateThreeDDraft, never the live source config; bindings and the
        /// Apply path read and write this object.
        /// </summary>
        public EngravingConfig? DraftConfig { get; private set; }
        /// <summary>
        /// True while Initialize or RestoreTopologyDraft fill the panel; setters and change
        /// handlers skip their side effects while it is set.
        /// </summary>
        bool _IsLoading = false;
        /// <summary>
        /// True between entering and leaving a prepared edit (see SetApplying); external refreshes
        /// and header clicks are ignored while it is set.
        /// </summary>
        bool _Applying;
        /// <summary>
        /// Names the display property whose value Acknowledge is writing back, so
        /// Model_PropertyChanged can skip the echo for that one field.
        /// </summary>
        string? _AcknowledgingField;
        /// <summary>
        /// Stored-unit value being written back for _AcknowledgingField; Model_PropertyChanged
        /// compares the model's value against it exactly.
        /// </summary>
        double _AcknowledgingValue;
        RulerUnits _DisplayUnit = RulerUnits.Mm;
        bool _IsDirty = false;
        EngravingConfig? _SubscribedDraftConfig;
        /// <summary>
        /// The Entity's live Engraving captured at Initialize; HasCurrentTarget fails once
        /// Entity.Engraving is a different object.
        /// </summary>
        EngravingConfig? _SourceConfig;
        /// <summary>
        /// Set while a reinitialize is queued on the dispatcher, so a burst of source changes
        /// queues only one Initialize.
        /// </summary>
        bool _SourceRefreshPending;
        BackingModel? _SubscribedModel;
        /// <summary>
        /// Snapshot of the draft as last loaded or acknowledged; IsDirty compares the draft against
        /// it, and it is null after DetachDraftConfig.
        /// </summary>
        EngravingConfig? _BaselineConfig;
        Workspace? _TargetWorkspace;
        Model? _Owner;
        InteractiveContext? _Context;
        /// <summary>
        /// Bumped by Initialize, SetAdditionalTargets and Cleanup; deferred callbacks and
        /// prepared-edit closures capture it and do nothing once it differs.
        /// </summary>
        int _Lifetime;
        /// <summary>
        /// Mapping saved when switching to Projection, so picking a mapped mode again restores it;
        /// cleared whenever the draft's Model3D is replaced.
        /// </summary>
        SurfaceMappingOptions? _LastMappingOptions;
        /// <summary>
        /// Per-target models built by PrepareFaceModeModels for face layouts; TryPrepareObjectEdit
        /// merges them into each target's committed model.
        /// </summary>
        Dictionary<IEngravable, CustomBackingModel>? _PreparedFaceModes;
        /// <summary>
        /// Counts every change of the draft's Enable3D; Snapshot and Acknowledge compare it to
        /// detect header clicks made after preparation.
        /// </summary>
        int _EnableDraftRevision;
        /// <summary>
        /// The header state chosen by the user and not yet committed to every target; null when no
        /// choice is pending.
        /// </summary>
        bool? _EnableDraftIntent;
        /// <summary>
        /// True while SyncDraftEnable writes the draft flag, so DraftConfig_PropertyChanged does
        /// not record that write as a user intent.
        /// </summary>
        bool _SyncingHeader;
        /// <summary>
        /// Reference distance used to turn stored relative Z into a displayed work distance;
        /// Initialize replaces this starting value with WorkpieceHeightHost's current one.
        /// </summary>
        double _DisplayReferenceDistanceMm = 244;
        List<IEngravable> _ExtraTargets = [];
        /// <summary>
        /// Distinct engraving configs of all targets; each is subscribed for Enable3D changes that
        /// drive the tri-state header.
        /// </summary>
        readonly List<EngravingConfig> _HeaderSources = [];
        /// <summary>
        /// Last wrap-family and cylinder-family modes, so the category buttons can return to the
        /// sub-mode used before.
        /// </summary>
        SurfaceMappingMode _LastWrapMappingMode = SurfaceMappingMode.Wrap;
        SurfaceMappingMode _LastCylinderMappingMode = SurfaceMappingMode.CylinderVerticalOuter;

        public SurfaceMappingMode MappingMode
        {
            // A missing mapping means Projection, so the Projection setter branch stores null
            // rather than a mode.
            get => (DraftConfig?.Model3D as CustomBackingModel)?.Mapping?.Mode ?? SurfaceMappingMode.Projection;
            set
            {
                // Ignores writes while loading, for non-custom models and for the mode already in
                // effect.
                if (_IsLoading ||
                    DraftConfig?.Model3D is not CustomBackingModel model ||
                    MappingMode == value)
                {
                    return;
                }
                if (value == SurfaceMappingMode.Wrap && model.FaceLayout is not null)
                {
                    // Face layouts wrap through texture coordinates.
                    value = SurfaceMappingMode.TextureCoordinates;
                }
                if (!Enum.IsDefined(value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                // With a face layout, Projection and TextureCoordinates are rebuilt per target by
                // PrepareFaceModeModels; the Entity's result is copied into the draft and all
                // results are kept for Apply.
                var faceLayoutMode = model.FaceLayout is not null &&
                                     value is SurfaceMappingMode.Projection or
                                              SurfaceMappingMode.TextureCoordinates;
                if (faceLayoutMode &&
                    _Owner?.FindInstance(model.TargetBodyGuid) is Body &&
                    Entity is Shape faceShape &&
                    faceShape.Body is not null)
                {
                    var modes = PrepareFaceModeModels(model, value);
                    var prepared = modes[Entity];
                    model.FaceLayout = prepared.FaceLayout!.Clone();
                    model.Mapping = prepared.Mapping?.Clone();
                    _PreparedFaceModes = modes;
                    return;
                }

                // Projection is stored as a null mapping; the previous options are kept so a later
                // mapped mode can restore them.
                if (value == SurfaceMappingMode.Projection)
                {
                    _LastMappingOptions = model.Mapping?.Clone();
                    model.Mapping = null;
                    return;
                }

                // Options come from the current mapping, else the ones saved at the last switch to
                // Projection, else defaults; each is cloned so the draft never shares an instance.
                var mapping = model.Mapping?.Clone() ??
                              _LastMappingOptions?.Clone() ??
                              new SurfaceMappingOptions();

                // When leaving Wrap or starting without a mapping, center the layout origin
                // on the bounds of the target body.
                if (value != SurfaceMappingMode.Wrap &&
                    (mapping.Mode == SurfaceMappingMode.Wrap ||
                     (model.Mapping is null && _LastMappingOptions is null)) &&
                    _Owner?.FindInstance(model.TargetBodyGuid) is Body engravingBody)
                {
                    using var originBounds = new Bnd_Box();
                    BRepBndLib.Add(engravingBody.Shape!.GetTransformedBRep(), originBounds);
                    if (!originBounds.IsVoid())
                    {
                        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                        originBounds.Get(ref xMin, ref yMin, ref zMin,
                                         ref xMax, ref yMax, ref zMax);
                        mapping.LayoutOriginX = (xMin + xMax) / 2.0;
                        mapping.LayoutOriginY = (yMin + yMax) / 2.0;
                    }
                }

                // Entering Wrap builds a coat layout for the target body and the artwork's body
                // only when the model has none yet.
                if (value == SurfaceMappingMode.Wrap &&
                    model.CoatLayout is null &&
                    _Owner?.FindInstance(model.TargetBodyGuid) is Body coatTarget &&
                    Entity is Shape coatShape &&
                    coatShape.Body is { } coatedObject)
                {
                    model.CoatLayout = SurfaceCoatPreparation
                        .CreateForArtwork(coatTarget, [coatedObject]);
                }

                mapping.Mode = value;
                // A zero radius means automatic, as AutomaticMappingRadius reads it, so Wrap
                // always starts with an automatic radius.
                if (value == SurfaceMappingMode.Wrap)
                {
                    mapping.RadiusMm = 0;
                }
                // Assigning a fresh options object, rather than editing the old one in place, is
                // what Model_PropertyChanged reacts to when it refreshes the mapping controls and
                // dirty state.
                model.Mapping = mapping;
            }
        }

        /// <summary>
        /// Builds one model per target for a face-layout mode. Targets whose stored 3D model equals
        /// the current target's stored model share one SurfaceFaceProjection over all their bodies,
        /// and each member gets its own clone carrying the projected layout and options. The Entity
        /// starts from the draft rather than its stored model, and targets whose model has no
        /// FaceLayout get no entry. Example: the Entity plus two extras with identical stored
        /// models build one projection and get three entries. Throws InvalidOperationException when
        /// the target body is gone.
        /// </summary>
        Dictionary<IEngravable, CustomBackingModel> PrepareFaceModeModels(
            CustomBackingModel draft,
            SurfaceMappingMode mode)
        {
            var result = new Dictionary<IEngravable, CustomBackingModel>();
            // Prepending the Entity processes it first; Distinct drops duplicates and OfType drops
            // targets that are not shapes.
            var targets = _ExtraTargets.Prepend(Entity!).OfType<Shape>().Cast<IEngravable>().Distinct().ToArray();
            foreach (var target in targets)
            {
                // Skips targets already filled in by an earlier group.
                if (result.ContainsKey(target)) continue;
                var original = target.Engraving.Model3D as CustomBackingModel;
                var model = ReferenceEquals(target, Entity)
                    ? draft
                    : (CustomBackingModel)((BackingModel)(original ?? draft)).Clone();
                if (model.FaceLayout is null) continue;
                var group = targets.Where(t => !result.ContainsKey(t) &&
                    t.Engraving.Model3D is CustomBackingModel exact &&
                    EngravingConfig.ThreeDModelsEqual(exact, original!)).ToArray();
                // When no target matched, the current target is still projected on its own.
                if (group.Length == 0) group = [target];
                var part = _Owner!.FindInstance(model.TargetBodyGuid) as Body ??
                    throw new InvalidOperationException("The surface model is no longer available.");
                var options = model.Mapping?.Clone() ?? new SurfaceMappingOptions();
                options.Mode = mode;
                // The projection is disposed at the end of each loop pass, after its layout and
                // options have been handed to the prepared models.
                using var projection = new SurfaceFaceProjection(_Owner!, part,
                    group.Cast<Shape>().Select(item => item.Body).Distinct().ToArray(), model.FaceLayout.Face,
                    options, model.FaceLayout.SizePercent);
                projection.Build();
                foreach (var item in group)
                {
                    var prepared = (CustomBackingModel)((BackingModel)model).Clone();
                    prepared.FaceLayout = projection.Layout.Clone();
                    prepared.Mapping = projection.Options;
                    result.Add(item, prepared);
                }
            }
            return result;
        }

        public bool AutomaticMappingRadius
        {
            // True when RadiusMm is zero, negative or absent; a missing custom model or mapping
            // also reads as automatic.
            get => !((DraftConfig?.Model3D as CustomBackingModel)?.Mapping?.RadiusMm > 0);
            set
            {
                // Nothing happens without a mapping, which covers Projection.
                if (_IsLoading ||
                    DraftConfig?.Model3D is not CustomBackingModel model ||
                    model.Mapping is not { } mapping ||
                    value == AutomaticMappingRadius)
                {
                    return;
                }

                var updated = mapping.Clone();
                if (value)
                {
                    updated.RadiusMm = 0;
                }
                else
                {
                    // Switching to a manual radius seeds it with the projector's reference radius
                    // for the current binding instead of leaving zero.
                    using var projector = SurfaceMappingProjector.FromBinding(model);
                    updated.RadiusMm = projector.ReferenceRadiusMm;
                }
                model.Mapping = updated;
            }
        }

        public double SlopeAngle
        {
            // Only slope models have an angle; it is never unit-converted, since IsLengthField
            // excludes it.
            get => (DraftConfig?.Model3D as SlopeModel)?.SlopeAngle ?? 0;
            set
            {
                if (DraftConfig?.Model3D is SlopeModel s) s.SlopeAngle = value;
            }
        }

        /// <summary>
        /// Each alignment flag is true only while UseZAlignment is on; RaiseAlignmentSelection
        /// refreshes all three together.
        /// </summary>
        public bool IsZAboveSelected =>
            DraftConfig?.Model3D is { UseZAlignment: true, ZAlignment: EngravingZAlign.Above };

        public bool IsZCenterSelected =>
            DraftConfig?.Model3D is { UseZAlignment: true, ZAlignment: EngravingZAlign.Center };

        public bool IsZBelowSelected =>
            DraftConfig?.Model3D is { UseZAlignment: true, ZAlignment: EngravingZAlign.Below };

        void RaiseAlignmentSelection()
        {
            RaisePropertyChanged(nameof(IsZAboveSelected));
            RaisePropertyChanged(nameof(IsZCenterSelected));
            RaisePropertyChanged(nameof(IsZBelowSelected));
        }

        /// <summary>
        /// The button's Tag names an EngravingZAlign member; Enum.Parse throws if it names none.
        /// </summary>
        void Alignment_Click(object sender, RoutedEventArgs e)
        {
            if (DraftConfig?.Model3D is not { } model || sender is not Button button) return;
            model.ZAlignment = (EngravingZAlign)Enum.Parse(typeof(EngravingZAlign), (string)button.Tag);
            model.UseZAlignment = true;
        }

        /// <summary>
        /// Opens a modal calculator for a slope angle or a radius and stores its result in the
        /// draft.
        /// </summary>
        void Calculate_Click(object sender, RoutedEventArgs e)
        {
            if (DraftConfig?.Model3D is not { } model) return;
            var calculator = new SurfaceModelCalculator(model is SlopeModel);
            var window = new Window
            {
                Title = Tr.T(model is SlopeModel ? "Obj3D_CalculateSlope" : "Obj3D_CalculateRadius"),
                Content = calculator, Width = 310, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false, Owner = Window.GetWindow(this)
            };
            // Setting DialogResult closes the modal window and makes ShowDialog return the
            // accepted flag.
            calculator.Completed += accepted => window.DialogResult = accepted;
            // The result is dropped when the draft model was replaced or the target changed while
            // the dialog was open.
            if (window.ShowDialog() != true || !ReferenceEquals(model, DraftConfig?.Model3D) ||
                !HasCurrentTarget()) return;
            // A custom model with a mapping takes the result as its mapping radius; every other
            // non-slope model, including a custom one without a mapping, takes it as Radius.
            if (model is SlopeModel slope) slope.SlopeAngle = calculator.Result!.Value;
            else if (model is CustomBackingModel custom && custom.Mapping is { } options)
            {
                var updated = options.Clone();
                updated.RadiusMm = calculator.Result!.Value;
                custom.Mapping = updated;
            }
            else model.Radius = calculator.Result!.Value;
        }

        /// <summary>
        /// Verifies the panel still belongs to the active context, document and workspace
        /// controller, that the Entity's engraving is still the captured source, and that every
        /// target is a Shape of this document found again by its Guid. A non-shape Entity always
        /// fails.
        /// </summary>
        bool HasCurrentTarget() =>
            _Owner is not null && _Context is not null &&
            ReferenceEquals(_Context, InteractiveContext.Current) &&
            ReferenceEquals(_Context.Document, _Owner) &&
            ReferenceEquals(_Context.WorkspaceController, WorkspaceController) &&
            ReferenceEquals(Entity?.Engraving, _SourceConfig) &&
            new[] { Entity }.Concat(_ExtraTargets).All(target => target is Shape shape &&
                shape.Body?.Model == _Owner &&
                _Owner.Contains(shape.Body) &&
                _Owner.FindInstance(shape.Guid) == shape);

        public bool IsDirty
        {
            get => _IsDirty;
            private set
            {
                // Raises the change only on an actual transition, so repeated UpdateDirtyState
                // calls stay quiet.
                if (_IsDirty == value) return;
                _IsDirty = value;
                RaisePropertyChanged(nameof(IsDirty));
            }
        }

        /// <summary>
        /// Apply stays available on a clean panel when 3D is on and the custom model holds an
        /// archived projection, so Apply can refresh that archive.
        /// </summary>
        public bool CanApplyThreeD =>
            IsDirty || (DraftConfig?.Enable3D == true &&
                        DraftConfig.Model3D is CustomBackingModel { ArchivedProjection: not null });

        /// <summary>
        /// True when any path-curve target's stored custom model has an archived projection that is
        /// no longer current for its target body.
        /// </summary>
        bool NeedsArchivedProjectionRefresh() =>
            DraftConfig?.Enable3D == true && _Owner is not null &&
            new[] { Entity }.Concat(_ExtraTargets).OfType<PathCurve>().Any(curve =>
            {
                if (curve.Engraving.Model3D is not CustomBackingModel model ||
                    model.ArchivedProjection is null ||
                    _Owner.FindInstance(model.TargetBodyGuid) is not Body target) return false;
                return !curve.ArchivedProjectionIsCurrent(model, target);
            });

        public string LengthUnitLabel =>
            _DisplayUnit == RulerUnits.Inch ? Tr.T("EngP_UnitInch") : Tr.T("EngP_UnitMm");

        /// <summary>
        /// The smallest length is 0.001 mm, shown as about 0.0000394 when the ruler is in inches.
        /// </summary>
        public double MinimumLengthDisplay => ToDisplayUnits(0.001);

        public string ObjectThreeDSelectionSummary
        {
            get
            {
                // Counts the Entity plus each extra target; no Entity counts as zero and uses the
                // single-selection text.
                var count = Entity is null ? 0 : 1 + _ExtraTargets.Count;
                if (count <= 1) return Tr.T("EngP_Object3DSingleSelection");
                return ObjectThreeDHasMixedValues
                    ? Tr.F("EngP_Object3DMixedSelection", count)
                    : Tr.F("EngP_Object3DMultiSelection", count);
            }
        }

        public bool ObjectThreeDHasMixedValues
        {
            get
            {
                // Compares each extra target's live config, not the draft, with the Entity's live
                // config for Enable3D and model equality.
                var primary = Entity?.Engraving;
                return primary is not null &&
                       _ExtraTargets.Any(target => target?.Engraving is { } engraving &&
                                          !AreThreeDConfigsEqual(primary, engraving));
            }
        }

        public double CenterXDisplay
        {
            get => ToDisplayUnits(DraftConfig?.Model3D?.CenterX ?? 0);
            // Centers are stored in millimetres; SetModelLength converts from the display unit and
            // skips tiny differences.
            set => SetModelLength(model => model.CenterX, (model, mm) => model.CenterX = mm, value);
        }

        public double CenterYDisplay
        {
            get => ToDisplayUnits(DraftConfig?.Model3D?.CenterY ?? 0);
            set => SetModelLength(model => model.CenterY, (model, mm) => model.CenterY = mm, value);
        }

        public double RadiusDisplay
        {
            // Custom models show their mapping radius (0 without a mapping); other models show
            // Radius.
            get => ToDisplayUnits(
                DraftConfig?.Model3D is CustomBackingModel mapped
                    ? mapped.Mapping?.RadiusMm ?? 0
                    : DraftConfig?.Model3D?.Radius ?? 0);
            set
            {
                // For custom models only a finite positive value replaces the mapping radius;
                // anything else is ignored and Radius is never touched.
                if (DraftConfig?.Model3D is CustomBackingModel custom)
                {
                    if (custom.Mapping != null)
                    {
                        var mm = FromDisplayUnits(value);
                        if (double.IsFinite(mm) && mm > 0)
                        {
                            var mapping = custom.Mapping.Clone();
                            mapping.RadiusMm = mm;
                            custom.Mapping = mapping;
                        }
                    }
                    return;
                }

                // The comparison uses the unclamped value and the setter then clamps it, so
                // entering 0 stores 0.001 mm.
                SetModelLength(model => model.Radius, (model, mm) => model.Radius = Math.Max(mm, 0.001), value);
            }
        }

        public double BottomRadiusDisplay
        {
            get => ToDisplayUnits((DraftConfig?.Model3D as FrustumModel)?.BottomRadius ?? 0);
            set
            {
                if (DraftConfig?.Model3D is not FrustumModel)
                {
                    return;
                }

                // Frustum radii apply no minimum here; only the bottom radius is clamped later by
                // SubmittedThreeDValue.
                SetModelLength(model => ((FrustumModel)model).BottomRadius,
                               (model, mm) => ((FrustumModel)model).BottomRadius = mm, value);
            }
        }

        public double TopRadiusDisplay
        {
            get => ToDisplayUnits((DraftConfig?.Model3D as FrustumModel)?.TopRadius ?? 0);
            set
            {
                if (DraftConfig?.Model3D is not FrustumModel)
                {
                    return;
                }

                SetModelLength(model => ((FrustumModel)model).TopRadius,
                               (model, mm) => ((FrustumModel)model).TopRadius = mm, value);
            }
        }

        public double ThicknessDisplay
        {
            get => ToDisplayUnits((DraftConfig?.Model3D as BoxModel)?.Thickness ?? 0);
            set
            {
                if (DraftConfig?.Model3D is not BoxModel model)
                {
                    return;
                }

                // Thickness is clamped before the comparison, so entering 0 compares against and
                // stores 0.001 mm.
                var mm = Math.Max(FromDisplayUnits(value), 0.001);
                if (ThreeDNumberChanged(model.Thickness, mm))
                {
                    model.Thickness = mm;
                }
            }
        }

        public double WorkHeightDisplay
        {
            get
            {
                // The model stores a relative Z; the box shows the work distance for the current
                // reference, while non-finite values pass through unchanged.
                var distance = DraftConfig?.Model3D?.WorkHeight ?? 0;
                var displayed = double.IsFinite(distance)
                    ? Mm3dWorkpieceHeight.ToWorkDistance(_DisplayReferenceDistanceMm, distance)
                    : distance;
                return ToDisplayUnits(displayed);
            }
            set
            {
                if (DraftConfig?.Model3D is not { } model)
                {
                    return;
                }
                // The typed distance is converted to millimetres first, then to relative Z against
                // the same reference the getter used.
                var mm = Mm3dWorkpieceHeight.ToRelativeZ(_DisplayReferenceDistanceMm, FromDisplayUnits(value));
                if (ThreeDNumberChanged(model.WorkHeight, mm))
                {
                    model.WorkHeight = mm;
                }
            }
        }

        /// <summary>
        /// Same conversion as the WorkHeightDisplay getter but with an explicit reference, so
        /// Acknowledge can use the reference captured at preparation.
        /// </summary>
        static double WorkDistanceForDisplay(double referenceMm, double relativeZMm) =>
            double.IsFinite(relativeZMm)
                ? Mm3dWorkpieceHeight.ToWorkDistance(referenceMm, relativeZMm)
                : relativeZMm;

        public string WorkHeightLabel => Tr.T("EngP_WorkHeight");

        public string WorkHeightHint => Tr.T("Obj3D_WorkDistanceHint");

        public bool UseMm3dMapping
        {
            get => (DraftConfig?.Model3D as SlopeModel)?.UseMm3dMapping ?? false;
            set
            {
                if (DraftConfig?.Model3D is SlopeModel sm)
                {
                    sm.UseMm3dMapping = value;
                }
            }
        }

        /// <summary>
        /// Defers the refresh to the dispatcher; the captured lifetime makes a callback queued
        /// before reinitialize or Cleanup do nothing.
        /// </summary>
        void WorkpieceReferenceChanged()
        {
            var lifetime = _Lifetime;
            Dispatcher.InvokeAsync(() =>
            {
                if (lifetime == _Lifetime && _Owner is not null)
                    RefreshWorkpieceReferenceIfClean();
            });
        }

        /// <summary>
        /// Adopts a new workpiece reference only on a clean panel whose work-height boxes hold no
        /// uncommitted text. The stored relative Z stays the same, so only the displayed distance
        /// changes when WorkHeightDisplay is raised.
        /// </summary>
        void RefreshWorkpieceReferenceIfClean()
        {
            if (_IsLoading || _Applying || IsDirty || DraftConfig?.Model3D is null) return;
            // Captures each work-height box's text and value so that only boxes still showing
            // those values are refreshed.
            var rows = Inputs(this).Where(input => InputField(input) == nameof(WorkHeightDisplay))
                .Select(input => new ThreeDInput(input, InputField(input)!, input.Text, input.Value))
                .ToArray();
            if (rows.Any(input => HasPendingThreeDInput(input.Box))) return;
            var reference = WorkpieceHeightHost.ReferenceDistanceMm;
            if (_DisplayReferenceDistanceMm.Equals(reference)) return;
            _DisplayReferenceDistanceMm = reference;
            if (rows.All(input => input.Unchanged))
                RaisePropertyChanged(nameof(WorkHeightDisplay));
        }

        public double Rotation
        {
            get => DraftConfig?.Model3D?.Rotation ?? 0;
            set
            {
                if (DraftConfig?.Model3D is { } model && ThreeDNumberChanged(model.Rotation, value))
                {
                    model.Rotation = value;
                }
            }
        }

        /// <summary>
        /// Any text change inside the panel re-evaluates dirtiness, so typing in a box counts as an
        /// edit before its value is committed.
        /// </summary>
        public ObjectThreeDParametersPropertyPanel()
        {
            AddHandler(TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler((_, _) =>
                {
                    if (!_IsLoading) UpdateDirtyState();
                }));
        }

        /// <summary>
        /// Replaces the extra targets and cancels pending choices and deferred work without
        /// rebuilding the draft; null entries and duplicates are dropped.
        /// </summary>
        public void SetAdditionalTargets(List<IEngravable>? extras)
        {
            _EnableDraftIntent = null;
            _PreparedFaceModes = null;
            _Lifetime++;
            _LastMappingOptions = null;
            _Applying = false;
            _SourceRefreshPending = false;
            _ExtraTargets = extras?.Where(target => target is not null).Distinct().ToList() ?? [];
            RefreshHeaderSources();
            RaiseSelectionStateChanged();
        }

        /// <summary>
        /// Loads the panel for a new instance. It first drops the old source subscription, then
        /// builds a fresh draft under _IsLoading, subscribes to the draft and workspace, and sets
        /// the visible sections. The baseline is taken last, so the loaded draft, including any
        /// placeholder model, starts clean.
        /// </summary>
        public override void Initialize(BaseObject instance)
        {
            InitializeComponent();

            _EnableDraftIntent = null;
            _PreparedFaceModes = null;
            // Removing before adding keeps one handler even when Initialize runs again without
            // Cleanup.
            WorkpieceHeightHost.ReferenceChanged -= WorkpieceReferenceChanged;
            WorkpieceHeightHost.ReferenceChanged += WorkpieceReferenceChanged;
            _Lifetime++;
            _LastMappingOptions = null;
            _Applying = false;
            _SourceRefreshPending = false;
            if (_SourceConfig is not null)
            {
                _SourceConfig.PropertyChanged -= SourceConfig_PropertyChanged;
            }
            _IsLoading = true;
            Entity = instance as IEngravable;
            _Owner = (instance as Shape)?.Body?.Model;
            _Context = InteractiveContext.Current;
            _SourceConfig = Entity?.Engraving;
            if (_SourceConfig is not null)
            {
                _SourceConfig.PropertyChanged += SourceConfig_PropertyChanged;
            }
            DraftConfig = CreateThreeDDraft(Entity?.Engraving);
            var archivedTracksSelected = Entity is ArchivedSurfaceTracks;
            // Targets without a stored model get a placeholder cylinder to edit; archived surface
            // tracks are read-only and get none.
            if (DraftConfig.Model3D is null && !archivedTracksSelected)
            {
                DraftConfig.Model3D = new CylinderModel().CreateObjectEditDraft();
            }
            UpdateWorkspaceSubscription();
            _DisplayUnit = _TargetWorkspace?.RulerUnit ?? RulerUnits.Mm;
            _DisplayReferenceDistanceMm = WorkpieceHeightHost.ReferenceDistanceMm;
            // Clearing the DataContext first forces every binding to re-read even when the panel
            // is already its own DataContext.
            DataContext = null;
            DataContext = this;
            AttachDraftConfig(DraftConfig);
            RefreshHeaderSources();
            EnableThreeDCheckBox.IsEnabled = !archivedTracksSelected;
            EditableThreeD.Visibility = ThreeDApplyFooter.Visibility =
                archivedTracksSelected ? Visibility.Collapsed : Visibility.Visible;
            ArchivedTracksSummary.Visibility = archivedTracksSelected
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Archived tracks show only the stored target's name and mapping; the mapping line is
            // hidden when the target body cannot be found.
            if (archivedTracksSelected)
            {
                var target = DraftConfig.Model3D is CustomBackingModel model
                    ? _Owner?.FindInstance(model.TargetBodyGuid) as Body
                    : null;
                ArchivedTracksTarget.Text = target?.Name ?? Tr.T("Obj3D_StoredTargetUnavailable");
                ArchivedTracksMapping.Text = MappingChoices
                    .FirstOrDefault(choice => choice.Mode == MappingMode)?.Name;
                ArchivedTracksMapping.Visibility = target is null
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            else
            {
                InitializeModelSelector();
                UpdateModelSpecificUI();
            }
            RaiseAllModelPropertiesChanged();
            RaiseSelectionStateChanged();
            _IsLoading = false;
            // Runs after _IsLoading is cleared so the baseline is a copy of the finished draft.
            ResetBaseline();
            // The panel is disabled when there is no engraving config to edit.
            IsEnabled = Entity?.Engraving is not null;
        }

        /// <summary>
        /// Loads a draft captured by CaptureTopologyDraft into a replacement panel for the same
        /// source config; any other target throws. Unit and reference are restored first so the
        /// restored box texts keep their meaning, then the Model field replaces the draft model and
        /// each current box gets its raw text back. Dirtiness is recomputed after loading ends.
        /// </summary>
        void IPropertyTopologyDraftPage.RestoreTopologyDraft(PropertyTopologyDraft draft)
        {
            if (!ReferenceEquals(_SourceConfig, draft.Config) || !HasCurrentTarget())
                throw new InvalidOperationException("The replacement 3D page has a different target.");
            _IsLoading = true;
            try
            {
                if (draft.Presentation is ThreeDTopologyPresentation presentation)
                {
                    _DisplayUnit = presentation.Unit;
                    _DisplayReferenceDistanceMm = presentation.Reference;
                }
                if (draft.Fields.TryGetValue("Model", out var value))
                {
                    var options = ((ThreeDTopologyValue)value.Token).Value;
                    DraftConfig!.Enable3D = options.Enable3D;
                    DraftConfig.Model3D = options.Model3D?.CreateObjectEditDraft();
                    AttachModel(DraftConfig.Model3D);
                    InitializeModelSelector();
                    UpdateModelSpecificUI();
                }
                RaiseAllModelPropertiesChanged();
                foreach (var input in Inputs(this).Where(IsCurrentModelInput))
                {
                    if (draft.Fields.TryGetValue("Input:" + InputField(input), out var field))
                        ((TopologyNumber)field.Token).RestoreText(input);
                }
            }
            finally { _IsLoading = false; }
            UpdateDirtyState();
        }

        /// <summary>
        /// Holds a copy of a 3D config and compares by Enable3D and model equality; GetHashCode
        /// returns 0 for every instance, which stays consistent with that content-based Equals.
        /// </summary>
        sealed class ThreeDTopologyValue
        {
            internal readonly EngravingConfig Value;

            internal ThreeDTopologyValue(EngravingConfig value) =>
                Value = CreateThreeDDraft(value);

            public override bool Equals(object? other) =>
                other is ThreeDTopologyValue options &&
                AreThreeDConfigsEqual(Value, options.Value);

            public override int GetHashCode() => 0;
        }

        sealed record ThreeDTopologyPresentation(RulerUnits Unit, double Reference);

        /// <summary>
        /// Records the draft model, flagged as changed when it differs from the baseline, and each
        /// current model box's text for a later RestoreTopologyDraft. Only a single target is
        /// supported; extra targets throw.
        /// </summary>
        PropertyTopologyDraft IPropertyTopologyDraftPage.CaptureTopologyDraft()
        {
            if (_ExtraTargets.Count != 0)
                throw new InvalidOperationException("Topology handoff requires one 3D target.");
            var draft = new PropertyTopologyDraft(typeof(ObjectThreeDParametersPropertyPanel),
                                                  Entity as Shape, _SourceConfig!)
            {
                Presentation = new ThreeDTopologyPresentation(_DisplayUnit, _DisplayReferenceDistanceMm)
            };
            draft.Add("Model", new ThreeDTopologyValue(DraftConfig!),
                      !AreThreeDConfigsEqual(DraftConfig, _BaselineConfig));
            foreach (var input in Inputs(this).Where(IsCurrentModelInput))
            {
                var token = TopologyNumber.Read(input);
                draft.Add("Input:" + InputField(input), token,
                          HasPendingThreeDInput(input) || token.HasRawText(input));
            }
            return draft;
        }

        /// <summary>
        /// Unsubscribes every handler and clears targets and context; the lifetime bump makes any
        /// queued callback or prepared edit from this session do nothing.
        /// </summary>
        public override void Cleanup()
        {
            WorkpieceHeightHost.ReferenceChanged -= WorkpieceReferenceChanged;
            _Lifetime++;
            _LastMappingOptions = null;
            if (_SourceConfig is not null)
                _SourceConfig.PropertyChanged -= SourceConfig_PropertyChanged;
            _SourceConfig = null;
            DetachDraftConfig();
            if (_TargetWorkspace is not null)
            {
                _TargetWorkspace.PropertyChanged -= Workspace_PropertyChanged;
            }
            _TargetWorkspace = null;
            Entity = null;
            _Owner = null;
            _Context = null;
            _EnableDraftIntent = null;
            _ExtraTargets.Clear();
            RefreshHeaderSources();
        }

        /// <summary>
        /// Reloads the panel after an outside change to the source's Model3D, provided the panel is
        /// clean. Enable3D changes return early here because HeaderSourceChanged handles them. The
        /// reload is queued at DataBind priority, and the pending flag keeps a burst of changes to
        /// one Initialize.
        /// </summary>
        void SourceConfig_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(EngravingConfig.Enable3D))
            {
                return;
            }
            if (_IsLoading || _Applying || PropertyTopologyHandoff.IsDeferring((Entity as Shape)?.Body) || IsDirty || _SourceRefreshPending ||
                e.PropertyName is not (nameof(EngravingConfig.Enable3D) or nameof(EngravingConfig.Model3D)))
            {
                return;
            }
            var source = _SourceConfig;
            var lifetime = _Lifetime;
            _SourceRefreshPending = true;
            Dispatcher.BeginInvoke(() =>
            {
                // Conditions are checked again because an apply, an edit or a new target may have
                // arrived while the callback waited.
                if (lifetime != _Lifetime) return;
                _SourceRefreshPending = false;
                if (!_Applying &&
                    !PropertyTopologyHandoff.IsDeferring((Entity as Shape)?.Body) &&
                    ReferenceEquals(source, _SourceConfig) && !IsDirty &&
                    Entity is BaseObject instance)
                    Initialize(instance);
            }, DispatcherPriority.DataBind);
        }

        void Apply_Click(object sender, RoutedEventArgs e) => ApplyThreeDConfiguration();

        /// <summary>
        /// Prepares an edit that also refreshes stale archived projections, then commits it; a
        /// cancelled operation leaves no message, and other known failures show a localized
        /// message.
        /// </summary>
        void ApplyThreeDConfiguration()
        {
            if (!TryPrepareObjectEdit(out var edit, refreshArchive: true))
            {
                return;
            }
            try
            {
                PreparedPropertyPageEdit.Apply([edit!]);
            }
            catch (OperationCanceledException) { }
            catch (SurfaceMappingException ex)
            {
                OperatorErrorText.RecordDiagnostic(ex.ToString());
                ErrorText.Text = OperatorErrorText.ForDisplay(ex.Message);
            }
            catch (CylinderProjectionValidationException ex)
            {
                Trace.TraceWarning("Cylinder property Apply rejected: {0}", ex);
                OperatorErrorText.RecordDiagnostic(ex.ToString());
                ErrorText.Text = ex.UserMessage;
            }
            catch (ArgumentException)
            {
                ErrorText.Text = Tr.T("Obj3D_Invalid");
            }
            catch (InvalidOperationException)
            {
                ErrorText.Text = Tr.T("ObjEng_TargetGone");
            }
        }

        /// <summary>
        /// Walks the logical tree depth first and yields each ValueEditBox without descending into
        /// it; the sequence is lazy and re-walks the tree on each enumeration.
        /// </summary>
        static IEnumerable<ValueEditBox> Inputs(DependencyObject parent)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                if (child is ValueEditBox input)
                {
                    yield return input;
                }
                else
                {
                    foreach (var nested in Inputs(child))
                    {
                        yield return nested;
                    }
                }
            }
        }

        /// <summary>
        /// Boxes count toward dirtiness and capture only while 3D is on in the draft.
        /// </summary>
        bool IsActiveInput(ValueEditBox input) =>
            DraftConfig?.Enable3D == true && IsCurrentModelInput(input);

        /// <summary>
        /// Decides by binding path whether a box belongs to the current model. For custom models
        /// the radius box counts only with a non-wrap mapping and a manual radius, the same rule
        /// that shows RadiusRow. Unknown paths return false.
        /// </summary>
        bool IsCurrentModelInput(ValueEditBox input)
        {
            if (DraftConfig?.Model3D is not { } model)
            {
                return false;
            }
            return InputField(input) switch
            {
                nameof(RadiusDisplay) => model is CustomBackingModel custom
                    ? custom.Mapping is not null &&
                      custom.Mapping.Mode != SurfaceMappingMode.Wrap &&
                      !AutomaticMappingRadius
                    : model is not (BoxModel or SlopeModel or FrustumModel),
                nameof(BottomRadiusDisplay) or nameof(TopRadiusDisplay) => model is FrustumModel,
                nameof(ThicknessDisplay) => model is BoxModel,
                nameof(SlopeAngle) => model is SlopeModel,
                nameof(CenterXDisplay) or nameof(CenterYDisplay) or
                nameof(WorkHeightDisplay) or nameof(Rotation) => true,
                _ => false
            };
        }

        /// <summary>
        /// Copies the Enable3D flag and a clone of the model from source to target; does nothing if
        /// either is null.
        /// </summary>
        static void CopyThreeDConfig(EngravingConfig? target, EngravingConfig? source)
        {
            if (target is null || source is null)
            {
                return;
            }
            target.Enable3D = source.Enable3D;
            target.Model3D = source.Model3D?.Clone();
        }

        /// <summary>
        /// Returns a new empty draft that copies only Enable3D and an edit draft of the model; a
        /// null source yields the empty draft.
        /// </summary>
        static EngravingConfig CreateThreeDDraft(EngravingConfig? source)
        {
            var draft = EngravingConfig.CreateEmptyObjectEditDraft();
            if (source is null)
            {
                return draft;
            }
            draft.Enable3D = source.Enable3D;
            draft.Model3D = source.Model3D?.CreateObjectEditDraft();
            return draft;
        }

        static void InvalidateTarget(IEngravable target)
        {
            if (target is Shape shape)
            {
                shape.Invalidate();
            }
        }

        /// <summary>
        /// Replaces the draft model with the chosen option's model. Mapping settings survive a
        /// switch between target bodies, and placement fields carry over from the previous model.
        /// Standard shapes are fitted to a 2D Entity.
        /// </summary>
        void OnModelSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_IsLoading || ModelSelector.SelectedItem is not ModelOption option || DraftConfig is null)
            {
                return;
            }

            var model = option.CreateModel();
            if (model is null)
            {
                return;
            }

            model = model.CreateObjectEditDraft();
            var currentModel = DraftConfig.Model3D;
            // Switching target body under Wrap rebuilds the coat layout for the new body, since
            // the copied mapping alone does not carry one.
            if (!option.IsStoredModel && model is CustomBackingModel targetModel &&
                currentModel is CustomBackingModel oldCustom)
            {
                // Keep the mapping settings when switching between target bodies.
                targetModel.Mapping = oldCustom.Mapping?.Clone();
                if (targetModel.Mapping is
                { Mode: SurfaceMappingMode.Wrap } &&
                    _Owner?.FindInstance(targetModel.TargetBodyGuid) is Body mappingTarget &&
                    Entity is Shape mappingShape &&
                    mappingShape.Body is { } mappedObject)
                    targetModel.CoatLayout = SurfaceCoatPreparation.CreateForArtwork(
                        mappingTarget, [mappedObject]);
            }
            if (currentModel is not null)
            {
                model.WorkHeight = currentModel.WorkHeight;
                model.Rotation = currentModel.Rotation;
                model.ZAlignment = currentModel.ZAlignment;
                model.UseZAlignment = currentModel.UseZAlignment;
                model.CenterX = currentModel.CenterX;
                model.CenterY = currentModel.CenterY;
            }
            // When fitting fails, the selector is rebuilt from the unchanged draft, which
            // reselects the previous entry; _IsLoading keeps this handler from running again.
            if (!option.IsStoredModel && model is not CustomBackingModel &&
                Entity is Shape2D fitShape)
            {
                try
                {
                    BackingModelDefaults.Fit(model, fitShape);
                }
                catch (InvalidOperationException ex)
                {
                    OperatorErrorText.RecordDiagnostic(ex.ToString());
                    _IsLoading = true;
                    try { InitializeModelSelector(); }
                    finally { _IsLoading = false; }
                    ErrorText.Text = Tr.T("Obj3D_Invalid");
                    return;
                }
            }
            // Replacing Model3D raises DraftConfig_PropertyChanged, which moves the model
            // subscription to the new instance and refreshes the bindings.
            DraftConfig.Model3D = model;
            ErrorText.Text = "";
            UpdateModelSpecificUI();
            RaiseAllModelPropertiesChanged();
        }

        /// <summary>
        /// Lists the seven standard shapes, then each visible model body other than the Entity's
        /// own body. The current model is selected by target Guid for custom models or by exact
        /// type otherwise. If nothing matches, for example a frustum, which has no standard entry,
        /// or a custom model whose body is hidden or gone, a stored entry holding a copy of the
        /// current model is added and selected.
        /// </summary>
        void InitializeModelSelector()
        {
            var options = new List<ModelOption>
            {
                ModelOption.Standard(Tr.T("EngModel_StandardCylinder"), typeof(CylinderModel)),
                ModelOption.Standard(Tr.T("EngModel_StandardHalfPipe"), typeof(HalfPipeModel)),
                ModelOption.Standard(Tr.T("EngModel_StandardSphere"), typeof(SphereModel)),
                ModelOption.Standard(Tr.T("EngModel_StandardBowl"), typeof(BowlModel)),
                ModelOption.Standard(Tr.T("Obj3D_Slope"), typeof(SlopeModel)),
                ModelOption.Standard(Tr.T("EngModel_StandardCone"), typeof(ConeModel)),
                ModelOption.Standard(Tr.T("EngModel_StandardBox"), typeof(BoxModel))
            };

            var currentEntity = (Entity as Shape)?.Body;
            var model = _Owner;
            if (model is not null)
            {
                foreach (var body in model.OfType<Body>())
                {
                    if (!ReferenceEquals(body, currentEntity) &&
                        ThreeDWorkflowState.IsModelBody(body) &&
                        body.Layer?.IsVisible != false)
                    {
                        options.Add(ModelOption.Entity(Tr.T("EngP_EntityPrefix") + " " + body.Name, body.Guid));
                    }
                }
            }

            var currentModel = DraftConfig?.Model3D;
            var selected = currentModel is CustomBackingModel custom
                ? options.FirstOrDefault(option => option.EntityGuid != Guid.Empty &&
                                                   option.EntityGuid == custom.TargetBodyGuid)
                : currentModel is not null
                    ? options.FirstOrDefault(option => option.ModelType == currentModel.GetType())
                    : null;
            if (selected is null && currentModel is not null)
            {
                string name;
                if (currentModel is CustomBackingModel unavailable)
                {
                    var target = model?.FindInstance(unavailable.TargetBodyGuid) as Body;
                    name = target is null
                        ? Tr.T("Obj3D_StoredTargetUnavailable")
                        : Tr.T("EngP_EntityPrefix") + " " + target.Name;
                }
                else
                {
                    name = currentModel is FrustumModel
                        ? Tr.T("Prim_Frustum")
                        : Tr.T("Obj3D_StoredModel");
                }
                selected = ModelOption.Stored(name, currentModel);
                options.Add(selected);
            }
            ModelSelector.ItemsSource = options;
            ModelSelector.SelectedItem = selected;
        }

        /// <summary>
        /// Shows the rows that apply to the current model; it returns early while the XAML elements
        /// do not exist yet.
        /// </summary>
        void UpdateModelSpecificUI()
        {
            if (RadiusRow is null || ThicknessRow is null)
            {
                return;
            }

            RaiseMappingControlState();
            MappingSection.Visibility = DraftConfig?.Model3D is CustomBackingModel
                ? Visibility.Visible : Visibility.Collapsed;
            MappingAutomaticRadius.Visibility =
                DraftConfig?.Model3D is CustomBackingModel { Mapping.Mode: not SurfaceMappingMode.Wrap }
                    ? Visibility.Visible : Visibility.Collapsed;
            // The radius row is hidden for box, slope and frustum models, for Wrap, and while the
            // mapping radius is automatic.
            RadiusRow.Visibility =
                DraftConfig?.Model3D is BoxModel or SlopeModel or FrustumModel ||
                (DraftConfig?.Model3D is CustomBackingModel { Mapping.Mode: SurfaceMappingMode.Wrap } ||
                 DraftConfig?.Model3D is CustomBackingModel && AutomaticMappingRadius)
                    ? Visibility.Collapsed : Visibility.Visible;
            FrustumRadiusRows.Visibility = DraftConfig?.Model3D is FrustumModel
                ? Visibility.Visible : Visibility.Collapsed;
            ThicknessRow.Visibility = DraftConfig?.Model3D is BoxModel
                ? Visibility.Visible : Visibility.Collapsed;
            SlopeRow.Visibility = DraftConfig?.Model3D is SlopeModel
                ? Visibility.Visible : Visibility.Collapsed;
            SlopePreview.Visibility = SlopeRow.Visibility;
            Mm3dSlopeMappingCheckBox.Visibility = SlopeRow.Visibility;
            StandardPreview.Visibility = StandardBackingModelPreview.Supports(DraftConfig?.Model3D)
                ? Visibility.Visible : Visibility.Collapsed;
            AlignmentRow.Visibility = Visibility.Visible;
            SlopePreview.Model = DraftConfig?.Model3D;
            SlopePreview.InvalidateVisual();
        }

        /// <summary>
        /// Converts a display value to millimetres and writes it only when it differs from the
        /// stored value by more than the tolerance in ThreeDNumberChanged.
        /// </summary>
        void SetModelLength(Func<BackingModel, double> getter, Action<BackingModel, double> setter, double displayValue)
        {
            if (DraftConfig?.Model3D is not { } model)
            {
                return;
            }

            var mm = FromDisplayUnits(displayValue);
            if (ThreeDNumberChanged(getter(model), mm))
            {
                setter(model, mm);
            }
        }

        /// <summary>
        /// Differences of 1e-10 or less count as no change: 1.0 against 1.00000000005 is unchanged.
        /// NaN against NaN is equal, and any other non-finite pair that is not equal counts as a
        /// change.
        /// </summary>
        static bool ThreeDNumberChanged(double before, double after) =>
            !before.Equals(after) &&
            (!double.IsFinite(before) || !double.IsFinite(after) ||
             Math.Abs(before - after) > 0.0000000001);

        double ToDisplayUnits(double millimeters)
        {
            // 25.4 mm per inch: a stored 50.8 mm shows as 2.
            return _DisplayUnit == RulerUnits.Inch ? millimeters / 25.4 : millimeters;
        }

        double FromDisplayUnits(double displayValue)
        {
            return _DisplayUnit == RulerUnits.Inch ? displayValue * 25.4 : displayValue;
        }

        void UpdateWorkspaceSubscription()
        {
            if (_TargetWorkspace is not null)
            {
                _TargetWorkspace.PropertyChanged -= Workspace_PropertyChanged;
            }

            // Prefers the panel's own workspace controller and falls back to the current context's
            // workspace.
            _TargetWorkspace = WorkspaceController?.Workspace ?? InteractiveContext.Current?.Workspace;

            if (_TargetWorkspace is not null)
            {
                _TargetWorkspace.PropertyChanged += Workspace_PropertyChanged;
            }
        }

        void Workspace_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit))
            {
                RefreshDisplayUnitIfClean();
            }
        }

        /// <summary>
        /// DetachDraftConfig also clears the baseline and dirty flag, so callers must take a new
        /// baseline afterwards, as Initialize does.
        /// </summary>
        void AttachDraftConfig(EngravingConfig? config)
        {
            DetachDraftConfig();
            _SubscribedDraftConfig = config;
            if (_SubscribedDraftConfig is not null)
            {
                _SubscribedDraftConfig.PropertyChanged += DraftConfig_PropertyChanged;
            }
            AttachModel(config?.Model3D);
        }

        void DetachDraftConfig()
        {
            if (_SubscribedDraftConfig is not null)
            {
                _SubscribedDraftConfig.PropertyChanged -= DraftConfig_PropertyChanged;
            }
            if (_SubscribedModel is not null)
            {
                _SubscribedModel.PropertyChanged -= Model_PropertyChanged;
            }
            _SubscribedDraftConfig = null;
            _SubscribedModel = null;
            _BaselineConfig = null;
            IsDirty = false;
        }

        /// <summary>
        /// Keeps exactly one model subscription: the previous model is released before the new one
        /// is attached.
        /// </summary>
        void AttachModel(BackingModel? model)
        {
            if (_SubscribedModel is not null)
            {
                _SubscribedModel.PropertyChanged -= Model_PropertyChanged;
            }
            _SubscribedModel = model;
            if (_SubscribedModel is not null)
            {
                _SubscribedModel.PropertyChanged += Model_PropertyChanged;
            }
        }

        void DraftConfig_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Every Enable3D change bumps the revision, even while loading; only changes made
            // outside loading and header syncing become a user intent.
            if (e.PropertyName == nameof(EngravingConfig.Enable3D))
            {
                _EnableDraftRevision++;
                if (!_IsLoading && !_SyncingHeader)
                    _EnableDraftIntent = DraftConfig!.Enable3D;
                RaisePropertyChanged(nameof(ThreeDEnabledState));
            }
            if (_IsLoading)
            {
                return;
            }

            // A new model instance invalidates the saved mapping and needs its own subscription
            // and UI refresh.
            if (e.PropertyName == nameof(EngravingConfig.Model3D))
            {
                _LastMappingOptions = null;
                AttachModel(DraftConfig?.Model3D);
                UpdateModelSpecificUI();
                RaiseAllModelPropertiesChanged();
            }

            UpdateDirtyState();
        }

        /// <summary>
        /// Relays model changes to the matching panel properties, refreshes the mapping controls
        /// and preview, and re-evaluates dirtiness.
        /// </summary>
        void Model_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_IsLoading)
            {
                return;
            }

            var field = e.PropertyName switch
            {
                nameof(BackingModel.CenterX) => nameof(CenterXDisplay),
                nameof(BackingModel.CenterY) => nameof(CenterYDisplay),
                nameof(BackingModel.Radius) => nameof(RadiusDisplay),
                nameof(FrustumModel.BottomRadius) => nameof(BottomRadiusDisplay),
                nameof(FrustumModel.TopRadius) => nameof(TopRadiusDisplay),
                nameof(BackingModel.WorkHeight) => nameof(WorkHeightDisplay),
                nameof(BoxModel.Thickness) => nameof(ThicknessDisplay),
                nameof(BackingModel.Rotation) => nameof(Rotation),
                nameof(SlopeModel.SlopeAngle) => nameof(SlopeAngle),
                nameof(SlopeModel.UseMm3dMapping) => nameof(UseMm3dMapping),
                _ => null
            };
            // While Acknowledge writes back a field, an unchanged echo of that value returns here,
            // so the box keeps its text and dirtiness is not re-evaluated; UseMm3dMapping is never
            // skipped.
            if (field is not null && field != nameof(UseMm3dMapping) && field == _AcknowledgingField &&
                ReadThreeDField((BackingModel)sender!, field).Equals(_AcknowledgingValue))
            {
                return;
            }
            if (field is not null)
            {
                RaisePropertyChanged(field);
            }

            if (e.PropertyName is nameof(BackingModel.ZAlignment) or nameof(BackingModel.UseZAlignment))
            {
                RaiseAlignmentSelection();
            }

            if (e.PropertyName == nameof(CustomBackingModel.Mapping))
            {
                RaisePropertyChanged(nameof(MappingMode));
                RaisePropertyChanged(nameof(AutomaticMappingRadius));
                RaisePropertyChanged(nameof(RadiusDisplay));
                UpdateModelSpecificUI();
            }

            SlopePreview?.InvalidateVisual();
            UpdateDirtyState();
        }

        void RaiseAllModelPropertiesChanged()
        {
            RaiseAlignmentSelection();
            RaisePropertyChanged(nameof(MappingMode));
            RaisePropertyChanged(nameof(AutomaticMappingRadius));
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(MinimumLengthDisplay));
            RaisePropertyChanged(nameof(CenterXDisplay));
            RaisePropertyChanged(nameof(CenterYDisplay));
            RaisePropertyChanged(nameof(Rotation));
            RaisePropertyChanged(nameof(RadiusDisplay));
            RaisePropertyChanged(nameof(BottomRadiusDisplay));
            RaisePropertyChanged(nameof(TopRadiusDisplay));
            RaisePropertyChanged(nameof(ThicknessDisplay));
            RaisePropertyChanged(nameof(WorkHeightDisplay));
            RaisePropertyChanged(nameof(WorkHeightLabel));
            RaisePropertyChanged(nameof(WorkHeightHint));
            RaisePropertyChanged(nameof(UseMm3dMapping));
            RaisePropertyChanged(nameof(SlopeAngle));
            SlopePreview?.InvalidateVisual();
        }

        void RaiseSelectionStateChanged()
        {
            RaisePropertyChanged(nameof(ThreeDEnabledState));
            RaisePropertyChanged(nameof(ObjectThreeDSelectionSummary));
            RaisePropertyChanged(nameof(ObjectThreeDHasMixedValues));
        }

        /// <summary>
        /// A pending header intent is dropped once the draft matches the baseline and every target
        /// already has that Enable3D value. The panel is dirty when an intent is still pending, the
        /// draft differs from the baseline, or an active box holds uncommitted text. Without a
        /// baseline it is never dirty.
        /// </summary>
        void UpdateDirtyState()
        {
            if (!_Applying && !_IsLoading && _EnableDraftIntent.HasValue &&
                _BaselineConfig is not null &&
                DraftConfig?.Enable3D == _BaselineConfig.Enable3D &&
                !HasPendingEnableIntent)
            {
                _EnableDraftIntent = null;
            }
            IsDirty = DraftConfig is not null && _BaselineConfig is not null &&
                (HasPendingEnableIntent ||
                 !AreThreeDConfigsEqual(DraftConfig, _BaselineConfig) ||
                 Inputs(this).Where(IsActiveInput).Any(HasPendingThreeDInput));
            RaisePropertyChanged(nameof(CanApplyThreeD));
        }

        void ResetBaseline()
        {
            // The baseline is a separate copy, so later draft edits do not change it.
            _BaselineConfig = DraftConfig is null ? null : CreateThreeDDraft(DraftConfig);
            IsDirty = false;
            RaisePropertyChanged(nameof(CanApplyThreeD));
        }

        static bool AreThreeDConfigsEqual(EngravingConfig? left, EngravingConfig? right)
        {
            // Reference equality also covers both being null; a single null is never equal.
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            return left is not null && right is not null &&
                   left.Enable3D == right.Enable3D &&
                   AreModelsEqual(left.Model3D, right.Model3D);
        }

        static bool AreModelsEqual(BackingModel? left, BackingModel? right) =>
            EngravingConfig.ThreeDModelsEqual(left, right);

        /// <summary>
        /// Drives the tri-state header check box: a pending user choice wins, then a draft value
        /// that differs from the baseline, then the value all targets share. Example: Entity
        /// enabled and one extra disabled gives null, the indeterminate state.
        /// </summary>
        public bool? ThreeDEnabledState
        {
            get
            {
                if (_EnableDraftIntent is { } draftEnable) return draftEnable;
                if (DraftConfig is not null && _BaselineConfig is not null &&
                    DraftConfig.Enable3D != _BaselineConfig.Enable3D)
                    return DraftConfig.Enable3D;
                var values = new[] { Entity }.Concat(_ExtraTargets).Where(target => target?.Engraving is not null)
                    .Select(target => target!.Engraving.Enable3D).Distinct().ToArray();
                return values.Length == 1 ? values[0] : null;
            }
        }

        /// <summary>
        /// True while the chosen header value still differs from at least one target's live config.
        /// </summary>
        bool HasPendingEnableIntent => _EnableDraftIntent.HasValue &&
            _HeaderSources.Any(source => source.Enable3D != _EnableDraftIntent.Value);

        /// <summary>
        /// Moves the Enable3D subscriptions to the current set of target configs; duplicates shared
        /// by several targets are subscribed once.
        /// </summary>
        void RefreshHeaderSources()
        {
            foreach (var source in _HeaderSources)
                source.PropertyChanged -= HeaderSourceChanged;
            _HeaderSources.Clear();
            _HeaderSources.AddRange(new[] { Entity }.Concat(_ExtraTargets)
                .Where(target => target?.Engraving is not null).Select(target => target!.Engraving).Distinct());
            foreach (var source in _HeaderSources)
                source.PropertyChanged += HeaderSourceChanged;
            RaisePropertyChanged(nameof(ThreeDEnabledState));
        }

        void SyncDraftEnable(bool enable)
        {
            // Restores the previous flag rather than false, so nested syncs keep it set.
            var previous = _SyncingHeader;
            _SyncingHeader = true;
            try { DraftConfig!.Enable3D = enable; }
            finally { _SyncingHeader = previous; }
        }

        /// <summary>
        /// Follows an outside Enable3D change of the Entity's source into the baseline and the
        /// draft only when no user choice is pending and the draft has not diverged. In every case
        /// the header and dirty state are refreshed.
        /// </summary>
        void HeaderSourceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(EngravingConfig.Enable3D)) return;
            if (!_Applying &&
                !_IsLoading && HasCurrentTarget() &&
                !PropertyTopologyHandoff.IsDeferring((Entity as Shape)?.Body) &&
                ReferenceEquals(sender, _SourceConfig) &&
                !_EnableDraftIntent.HasValue &&
                (DraftConfig is null || _BaselineConfig is null ||
                 DraftConfig.Enable3D == _BaselineConfig.Enable3D))
            {
                if (_BaselineConfig is not null)
                    _BaselineConfig.Enable3D = _SourceConfig!.Enable3D;
                if (DraftConfig is not null)
                    SyncDraftEnable(_SourceConfig!.Enable3D);
            }
            RaisePropertyChanged(nameof(ThreeDEnabledState));
            UpdateDirtyState();
        }

        /// <summary>
        /// Handles the header check box by hand. The click is ignored while applying or loading,
        /// refused without edit permission or when any target sits on a locked layer, and otherwise
        /// recorded as an intent.
        /// </summary>
        void EnableThreeD_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not CheckBox header) return;
            // From the mixed state a click always enables; for example null with IsChecked false
            // still gives true.
            var enable = ThreeDEnabledState is null || header.IsChecked == true;
            try
            {
                if (_Applying || _IsLoading || !HasCurrentTarget()) return;
                var shapes = new[] { Entity }.Concat(_ExtraTargets).Distinct().OfType<Shape>();
                if (!UserAccessRuntime.HasPermission(UserPermission.EditEntity) ||
                    shapes.Any(shape => shape.Body?.Layer?.IsLocked == true))
                {
                    ErrorText.Text = Tr.T("UserAccess_PermissionDeniedTitle");
                    return;
                }
                _EnableDraftIntent = enable;
                _EnableDraftRevision++;
                DraftConfig!.Enable3D = enable;
                ErrorText.Text = "";
                RaiseSelectionStateChanged();
                UpdateDirtyState();
            }
            finally
            {
                // Pushes the bound ThreeDEnabledState back into the check box, so an ignored or
                // refused click does not leave it toggled.
                header.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
            }
        }

        public bool IsProjectionMapping => MappingMode == SurfaceMappingMode.Projection;
        /// <summary>
        /// Texture-coordinate mapping belongs to the wrap family for the category buttons.
        /// </summary>
        public bool IsWrapMapping => MappingMode is SurfaceMappingMode.Wrap or SurfaceMappingMode.TextureCoordinates;
        public bool IsCylinderMapping => MappingMode is SurfaceMappingMode.CylinderVerticalOuter or
            SurfaceMappingMode.CylinderVerticalInner or SurfaceMappingMode.CylinderHorizontalOuter or
            SurfaceMappingMode.CylinderHorizontalInner;
        public bool IsCylinderVerticalOuter => MappingMode == SurfaceMappingMode.CylinderVerticalOuter;
        public bool IsCylinderVerticalInner => MappingMode == SurfaceMappingMode.CylinderVerticalInner;
        public bool IsCylinderHorizontalOuter => MappingMode == SurfaceMappingMode.CylinderHorizontalOuter;
        public bool IsCylinderHorizontalInner => MappingMode == SurfaceMappingMode.CylinderHorizontalInner;
        /// <summary>
        /// Outside cylinder mapping, the label shows the last cylinder sub-mode used, or
        /// VerticalOuter by default.
        /// </summary>
        public string CylinderMappingLabel => SurfaceMappingText.T(
            (IsCylinderMapping ? MappingMode : _LastCylinderMappingMode) switch
            {
                SurfaceMappingMode.CylinderVerticalInner => "VerticalInner",
                SurfaceMappingMode.CylinderHorizontalOuter => "HorizontalOuter",
                SurfaceMappingMode.CylinderHorizontalInner => "HorizontalInner",
                _ => "VerticalOuter"
            });

        void RaiseMappingControlState()
        {
            // Remembers the current sub-mode of each family before the flags are raised.
            if (IsWrapMapping) _LastWrapMappingMode = MappingMode;
            if (IsCylinderMapping) _LastCylinderMappingMode = MappingMode;
            RaisePropertyChanged(nameof(IsProjectionMapping));
            RaisePropertyChanged(nameof(IsWrapMapping));
            RaisePropertyChanged(nameof(IsCylinderMapping));
            RaisePropertyChanged(nameof(IsCylinderVerticalOuter));
            RaisePropertyChanged(nameof(IsCylinderVerticalInner));
            RaisePropertyChanged(nameof(IsCylinderHorizontalOuter));
            RaisePropertyChanged(nameof(IsCylinderHorizontalInner));
            RaisePropertyChanged(nameof(CylinderMappingLabel));
        }

        /// <summary>
        /// Sets the mode for the clicked category radio button, reusing the family's last sub-mode.
        /// Errors are shown rather than thrown, and the flags are raised afterwards, so the buttons
        /// show the mode actually in effect.
        /// </summary>
        void MappingCategory_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton radio)
            {
                return;
            }

            e.Handled = true;
            try
            {
                MappingMode = radio.Tag switch
                {
                    "Projection" => SurfaceMappingMode.Projection,
                    "Wrap" => (DraftConfig?.Model3D as CustomBackingModel)?.FaceLayout is not null
                        ? SurfaceMappingMode.TextureCoordinates
                        : _LastWrapMappingMode == SurfaceMappingMode.TextureCoordinates
                            ? SurfaceMappingMode.Wrap
                            : _LastWrapMappingMode,
                    "Cylinder" => IsCylinderMapping ? MappingMode : _LastCylinderMappingMode,
                    _ => throw new ArgumentOutOfRangeException(nameof(sender))
                };
                ErrorText.Text = "";
            }
            catch (OperationCanceledException)
            {
                ErrorText.Text = "";
            }
            catch (Exception ex)
            {
                OperatorErrorText.RecordDiagnostic(ex.ToString());
                ErrorText.Text = OperatorErrorText.ForDisplay(ex.Message);
            }
            finally
            {
                RaiseMappingControlState();
            }
        }

        /// <summary>
        /// Opens the cylinder sub-mode menu only in cylinder mapping; the menu's DataContext is set
        /// by hand because a WPF context menu is not in the button's tree.
        /// </summary>
        void CylinderMappingMode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || !IsCylinderMapping) return;
            e.Handled = true;
            button.ContextMenu!.DataContext = this;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Accepts only the four cylinder modes named by the item's Tag; other tags leave the event
        /// unhandled.
        /// </summary>
        void CylinderMappingChoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item || !Enum.TryParse<SurfaceMappingMode>(item.Tag as string,
                    out var mode) || mode is not (SurfaceMappingMode.CylinderVerticalOuter or
                    SurfaceMappingMode.CylinderVerticalInner or SurfaceMappingMode.CylinderHorizontalOuter or
                    SurfaceMappingMode.CylinderHorizontalInner)) return;
            e.Handled = true;
            try { MappingMode = mode; }
            finally
            {
                RaiseMappingControlState();
                CylinderMappingModeButton.ContextMenu!.IsOpen = false;
            }
        }

        /// <summary>
        /// The binding path of a box's Value names its field; an unbound box yields null.
        /// </summary>
        static string? InputField(ValueEditBox input)
        {
            return BindingOperations.GetBinding(input, ValueEditBox.ValueProperty)?.Path?.Path;
        }

        /// <summary>
        /// Formats the box value with its precision in invariant culture, for example 12.5 at
        /// precision 2 gives "12.50"; matching text means the user has typed nothing new.
        /// </summary>
        static string FormattedInput(ValueEditBox input)
        {
            return input.Value.ToString(
                "F" + (input.Precision >= 0 ? input.Precision.ToString(CultureInfo.InvariantCulture) : ""),
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a typed display value into the stored value: inches become millimetres for length
        /// fields, a work distance becomes relative Z, and radius, thickness and bottom radius get
        /// a 0.001 mm minimum. Example: a 2 inch radius gives 50.8 mm.
        /// </summary>
        double SubmittedThreeDValue(string field, double value)
        {
            if (IsLengthField(field) && _DisplayUnit == RulerUnits.Inch)
                value *= 25.4;
            if (field == nameof(WorkHeightDisplay))
                value = Mm3dWorkpieceHeight.ToRelativeZ(_DisplayReferenceDistanceMm, value);
            if (field is nameof(RadiusDisplay) or nameof(ThicknessDisplay) or nameof(BottomRadiusDisplay))
                value = Math.Max(value, 0.001);
            return value;
        }

        /// <summary>
        /// Text equal to the formatted value is not pending; unparseable text is. Otherwise the
        /// converted value is compared exactly with the stored field, and an unknown field counts
        /// as pending.
        /// </summary>
        bool HasPendingThreeDInput(ValueEditBox input)
        {
            if (input.Text == FormattedInput(input)) return false;
            if (!input.TryGetPendingValue(out var value)) return true;
            var field = InputField(input)!;
            try
            {
                var submitted = SubmittedThreeDValue(field, value);
                return !submitted.Equals(ReadThreeDField(DraftConfig!.Model3D!, field));
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        /// <summary>
        /// Snapshots each active box's text and value for a prepared edit.
        /// </summary>
        ThreeDInput[] CaptureThreeDInputs() => Inputs(this)
            .Where(IsActiveInput)
            .Select(input => new ThreeDInput(input, InputField(input)!, input.Text, input.Value)).ToArray();

        /// <summary>
        /// Reads the stored value behind a box field; the casts assume the field belongs to the
        /// model, which IsCurrentModelInput ensures. A custom model's radius is its mapping radius,
        /// 0 without a mapping.
        /// </summary>
        static double ReadThreeDField(BackingModel model, string field) => field switch
        {
            nameof(CenterXDisplay) => model.CenterX,
            nameof(CenterYDisplay) => model.CenterY,
            nameof(RadiusDisplay) => model is CustomBackingModel custom
                ? custom.Mapping?.RadiusMm ?? 0
                : model.Radius,
            nameof(BottomRadiusDisplay) => ((FrustumModel)model).BottomRadius,
            nameof(TopRadiusDisplay) => ((FrustumModel)model).TopRadius,
            nameof(WorkHeightDisplay) => model.WorkHeight,
            nameof(ThicknessDisplay) => ((BoxModel)model).Thickness,
            nameof(Rotation) => model.Rotation,
            nameof(SlopeAngle) => ((SlopeModel)model).SlopeAngle,
            _ => throw new ArgumentException("Unknown 3D property field.", nameof(field))
        };

        /// <summary>
        /// Inverse of ReadThreeDField; a custom radius goes into a fresh mapping clone, or into
        /// Radius when the model has no mapping.
        /// </summary>
        static void WriteThreeDField(BackingModel model, string field, double value)
        {
            switch (field)
            {
                case nameof(CenterXDisplay): model.CenterX = value; return;
                case nameof(CenterYDisplay): model.CenterY = value; return;
                case nameof(RadiusDisplay):
                    if (model is CustomBackingModel custom && custom.Mapping is { } mapping)
                    {
                        var updated = mapping.Clone();
                        updated.RadiusMm = value;
                        custom.Mapping = updated;
                    }
                    else model.Radius = value;
                    return;
                case nameof(BottomRadiusDisplay): ((FrustumModel)model).BottomRadius = value; return;
                case nameof(TopRadiusDisplay): ((FrustumModel)model).TopRadius = value; return;
                case nameof(WorkHeightDisplay): model.WorkHeight = value; return;
                case nameof(ThicknessDisplay): ((BoxModel)model).Thickness = value; return;
                case nameof(Rotation): model.Rotation = value; return;
                case nameof(SlopeAngle): ((SlopeModel)model).SlopeAngle = value; return;
                default: throw new ArgumentException("Unknown 3D property field.", nameof(field));
            }
        }

        /// <summary>
        /// Every field except rotation and slope angle is a length, work height included.
        /// </summary>
        static bool IsLengthField(string field) =>
            field is not (nameof(Rotation) or nameof(SlopeAngle));

        /// <summary>
        /// Switches to a new ruler unit only when the panel is clean and no length box holds
        /// uncommitted text, then re-raises only the boxes still showing their captured values.
        /// </summary>
        void RefreshDisplayUnitIfClean()
        {
            if (_IsLoading || _Applying || IsDirty || _TargetWorkspace is null || _DisplayUnit == _TargetWorkspace.RulerUnit)
            {
                return;
            }

            var rows = Inputs(this)
                .Where(IsCurrentModelInput)
                .Select(input => new ThreeDInput(
                    input,
                    InputField(input)!,
                    input.Text,
                    input.Value))
                .ToArray();
            if (rows.Any(input => IsLengthField(input.Field) && HasPendingThreeDInput(input.Box)))
                return;
            var lifetime = _Lifetime;
            var unit = _TargetWorkspace.RulerUnit;
            _DisplayUnit = unit;
            RaisePropertyChanged(nameof(LengthUnitLabel));
            // Raising a property can run handlers that reinitialize or switch unit again, so
            // lifetime and unit are checked after each raise.
            if (lifetime != _Lifetime || _DisplayUnit != unit)
                return;
            RaisePropertyChanged(nameof(MinimumLengthDisplay));
            foreach (var input in rows)
            {
                if (lifetime != _Lifetime || _DisplayUnit != unit)
                    return;
                if (input.Unchanged && IsLengthField(input.Field))
                    RaisePropertyChanged(input.Field);
            }
        }

        /// <summary>
        /// Prepares an edit for a caller outside this page, without the archived-projection refresh
        /// that Apply requests.
        /// </summary>
        internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit? edit) =>
            TryPrepareObjectEdit(out edit, refreshArchive: false);

        /// <summary>
        /// Builds the edit that commits the draft to every target. Typed box text is written into a
        /// separate submitted copy. Changes to Z-linked placement add move parts, and each shape
        /// target gets one 3D edit part. Failures set ErrorText and return false.
        /// </summary>
        bool TryPrepareObjectEdit(out PreparedPropertyPageEdit? edit, bool refreshArchive)
        {
            edit = null;
            if (_Applying || Entity?.Engraving is null || DraftConfig is null || !HasCurrentTarget())
            {
                return false;
            }

            var document = _Owner!;
            var lifetime = _Lifetime;
            var targets = new[] { Entity }.Concat(_ExtraTargets).Distinct().ToArray();
            var sources = targets.Select(target => target.Engraving).ToArray();
            var model = DraftConfig.Model3D;
            // Two independent copies: before lets Snapshot and Acknowledge detect later draft
            // edits, and submitted receives typed values and becomes the new baseline.
            var before = CreateThreeDDraft(DraftConfig);
            var submitted = CreateThreeDDraft(DraftConfig);
            var inputs = CaptureThreeDInputs();
            var enableRevision = _EnableDraftRevision;
            var enableIntent = _EnableDraftIntent;
            var acknowledged = false;
            var acknowledgedEnableRevision = -1;
            Body? linkedZModel = null;
            var displayUnit = _DisplayUnit;
            var workspaceUnit = _TargetWorkspace?.RulerUnit;
            var displayReference = _DisplayReferenceDistanceMm;
            var currentReference = WorkpieceHeightHost.ReferenceDistanceMm;
            // True only while the same session, current target, target list and target source
            // configs are still in place.
            bool Captured() => lifetime == _Lifetime && HasCurrentTarget() &&
                targets.SequenceEqual(new[] { Entity }.Concat(_ExtraTargets).Distinct()) &&
                targets.Select(target => target.Engraving).SequenceEqual(sources);
            // Requires edit permission and no locked layer on any target's body or, once one is
            // chosen, on the linked Z body.
            bool UserCanEdit()
            {
                if (!UserAccessRuntime.HasPermission(UserPermission.EditEntity) ||
                    !targets.OfType<Shape>().All(shape => shape.Body?.Layer?.IsLocked != true))
                {
                    return false;
                }

                return linkedZModel?.Layer?.IsLocked != true;
            }
            // Passed to the edit as its validity check and also run before returning. It rejects
            // the edit if the unit, reference, model instance, header revision or intent, draft
            // content, any box's text, or the set of active boxes changed since capture.
            bool Snapshot()
            {
                if (!Captured() || !UserCanEdit() || _DisplayUnit != displayUnit ||
                    _TargetWorkspace?.RulerUnit != workspaceUnit ||
                    !_DisplayReferenceDistanceMm.Equals(displayReference) ||
                    !WorkpieceHeightHost.ReferenceDistanceMm.Equals(currentReference) ||
                    !ReferenceEquals(model, DraftConfig.Model3D) ||
                    _EnableDraftRevision != enableRevision ||
                    _EnableDraftIntent != enableIntent ||
                    !AreThreeDConfigsEqual(before, DraftConfig) ||
                    !inputs.All(input => input.Unchanged) ||
                    !inputs.Select(input => input.Box).SequenceEqual(Inputs(this).Where(IsActiveInput)))
                {
                    return false;
                }

                return true;
            }
            // Entered through PreparedPropertyPageEdit.Enter. Leaving the applying state aligns
            // the baseline's Enable3D with the source, and the draft's too if no header change
            // followed the acknowledge. It then runs the refreshes that were suppressed while
            // applying.
            void SetApplying(bool value)
            {
                if (lifetime != _Lifetime) return;
                _Applying = value;
                if (value) return;
                if (acknowledged && Captured())
                {
                    _BaselineConfig!.Enable3D = _SourceConfig!.Enable3D;
                    if (_EnableDraftRevision == acknowledgedEnableRevision)
                        SyncDraftEnable(_SourceConfig!.Enable3D);
                }
                RaiseSelectionStateChanged();
                UpdateDirtyState();
                RefreshDisplayUnitIfClean();
                RefreshWorkpieceReferenceIfClean();
            }
            // Runs after commit: the submitted copy becomes the baseline and the committed values
            // are written back into draft fields the user has not touched since capture, with the
            // echo suppressed and each box updated in display units. Afterwards, layouts prepared
            // during the edit are adopted where the draft still holds the pre-edit ones.
            void Acknowledge()
            {
                if (!Captured()) return;
                _BaselineConfig = submitted;
                _BaselineConfig.Enable3D = _SourceConfig!.Enable3D;
                acknowledged = true;
                if (_EnableDraftRevision == enableRevision)
                {
                    _EnableDraftIntent = null;
                    // Expects one extra revision only when syncing actually changes the draft's
                    // Enable3D, so SetApplying can tell that change apart from a new header click.
                    acknowledgedEnableRevision =
                        _EnableDraftRevision + (DraftConfig.Enable3D == _SourceConfig.Enable3D ? 0 : 1);
                    SyncDraftEnable(_SourceConfig.Enable3D);
                }
                foreach (var input in inputs)
                {
                    if (!Captured()) return;
                    // A field is written back only if the draft model instance, its box and its
                    // stored value are all as captured.
                    if (ReferenceEquals(model, DraftConfig.Model3D) && input.Unchanged &&
                        ReadThreeDField(model!, input.Field).Equals(ReadThreeDField(before.Model3D!, input.Field)))
                    {
                        _AcknowledgingField = input.Field;
                        _AcknowledgingValue = ReadThreeDField(submitted.Model3D!, input.Field);
                        try { WriteThreeDField(model!, input.Field, _AcknowledgingValue); }
                        finally { _AcknowledgingField = null; }
                        if (!Captured()) return;
                        if (ReferenceEquals(model, DraftConfig.Model3D) && input.Unchanged)
                        {
                            var value = ReadThreeDField(model!, input.Field);
                            // Uses the captured reference and unit so the box value matches what
                            // the user saw at preparation.
                            if (input.Field == nameof(WorkHeightDisplay))
                                value = WorkDistanceForDisplay(displayReference, value);
                            if (IsLengthField(input.Field) && displayUnit == RulerUnits.Inch)
                                value /= 25.4;
                            if (!input.Box.Value.Equals(value))
                                input.Box.SetCurrentValue(ValueEditBox.ValueProperty, value);
                        }
                    }
                }
                if (!Captured()) return;
                if (ReferenceEquals(model, DraftConfig.Model3D) &&
                    model is CustomBackingModel submittedModel &&
                    before.Model3D is CustomBackingModel beforeModel &&
                    submitted.Model3D is CustomBackingModel preparedModel)
                {
                    // Adopt prepared layouts only where the draft has not changed since preparation.
                    if (Equals(submittedModel.CoatLayout, beforeModel.CoatLayout))
                        submittedModel.CoatLayout = preparedModel.CoatLayout?.Clone();
                    if (Equals(submittedModel.LayoutFrame, beforeModel.LayoutFrame))
                        submittedModel.LayoutFrame = preparedModel.LayoutFrame?.Clone();
                    if (Equals(submittedModel.ZPlacement, beforeModel.ZPlacement))
                        submittedModel.ZPlacement = preparedModel.ZPlacement?.Clone();
                    // The archived projection is compared by reference, unlike the other layouts,
                    // which use Equals.
                    if (ReferenceEquals(submittedModel.ArchivedProjection,
                            beforeModel.ArchivedProjection))
                        submittedModel.ArchivedProjection = preparedModel.ArchivedProjection;
                }
                ErrorText.Text = "";
                SlopePreview?.InvalidateVisual();
                WorkspaceController?.Invalidate(false, false);
                UpdateDirtyState();
                if (Captured()) RaiseSelectionStateChanged();
            }
            if (!UserCanEdit())
            {
                ErrorText.Text = Tr.T("UserAccess_PermissionDeniedTitle");
                return false;
            }
            System.Collections.Generic.List<PreparedObjectEditPart> parts = [];
            try
            {
                foreach (var input in inputs)
                {
                    // Boxes showing their formatted value add nothing; unparseable text raises
                    // ArgumentException, reported as invalid input.
                    if (input.Text == FormattedInput(input.Box)) continue;
                    if (!input.Box.TryGetPendingValue(out var value)) throw new ArgumentException("Invalid 3D input.");
                    // A parsed value equal to the bound value is already in the draft and is not
                    // converted again.
                    if (!value.Equals(input.Value))
                    {
                        value = SubmittedThreeDValue(input.Field, value);
                        WriteThreeDField(submitted.Model3D!, input.Field, value);
                    }
                }
                var modelChanged = !AreModelsEqual(submitted.Model3D, _BaselineConfig!.Model3D);
                // Parts are built only when something is to be committed: a header intent, a
                // config change, or a stale archive under refreshArchive. Otherwise the edit
                // carries no parts.
                if (HasPendingEnableIntent || !AreThreeDConfigsEqual(submitted, _BaselineConfig) ||
                    refreshArchive && NeedsArchivedProjectionRefresh())
                {
                    // With Z alignment on a custom target, a change in target, alignment or work
                    // height moves the target body so the alignment holds, and captures the
                    // resulting placement.
                    if (submitted.Enable3D &&
                        submitted.Model3D is CustomBackingModel linkedModel &&
                        linkedModel.UseZAlignment &&
                        !SameLinkedZPlacement(_BaselineConfig?.Model3D, linkedModel))
                    {
                        var linkedZTarget = document.FindInstance(linkedModel.TargetBodyGuid) as Body;
                        if (linkedZTarget?.Shape is null)
                            throw new InvalidOperationException("The surface model is no longer available.");
                        var deltaZ = SurfaceMappingZPlacement.WorldZDelta(
                            linkedZTarget, linkedModel.ZAlignment, linkedModel.WorkHeight);
                        var linkedZTransformation = Trsf.Identity;
                        linkedZTransformation.SetTranslation(new Vec(0, 0, deltaZ));
                        linkedZTransformation = linkedZTransformation.Multiplied(
                            linkedZTarget.GetTransformation());
                        linkedModel.ZPlacement =
                            SurfaceMappingZPlacement.Capture(linkedModel, linkedZTarget,
                                                              linkedZTransformation);
                        // Moves below 1e-9 are treated as zero and add no placement part.
                        if (Math.Abs(deltaZ) > 0.000000001)
                        {
                            linkedZModel = linkedZTarget;
                            // Permission is checked again because the linked body's layer now
                            // counts.
                            if (!UserCanEdit())
                            {
                                ErrorText.Text = Tr.T("UserAccess_PermissionDeniedTitle");
                                return false;
                            }
                            parts.Add(linkedZTarget.PreparePlacementEdit(document,
                                linkedZTarget.Shape!, linkedZTarget.Position.Translated(new Vec(0, 0, deltaZ)),
                                linkedZTarget.Rotation));
                            // When the placement asks for it, the targets' own bodies move by the
                            // same delta, except the linked body itself.
                            if (SurfaceMappingZPlacement.MoveArtwork(linkedModel, linkedZTarget))
                            {
                                foreach (var artwork in targets.OfType<Shape>().Select(shape => shape.Body).Where(
                                             body => body is not null && !ReferenceEquals(body, linkedZTarget)).Distinct())
                                    parts.Add(artwork!.PreparePlacementEdit(document,
                                        artwork.Shape!, artwork.Position.Translated(new Vec(0, 0, deltaZ)),
                                        artwork.Rotation));
                            }
                        }
                    }
                    foreach (var item in targets.OfType<Shape>())
                    {
                        var configuration = ((IEngravable)item).Engraving;
                        // Without a model change each target keeps its own stored model and only
                        // Enable3D is committed.
                        var desired = modelChanged
                            ? submitted.Model3D
                            : configuration.Model3D;
                        // Enabling a target whose model is a placeholder gives it a real model, a
                        // cylinder if there is none, fitted to a 2D shape.
                        if (!modelChanged && submitted.Enable3D && !configuration.Enable3D &&
                            BackingModelDefaults.IsPlaceholder(desired))
                        {
                            desired = (desired ?? (ReferenceEquals(item, Entity) ? submitted.Model3D : null))
                                ?.CreateObjectEditDraft() ?? new CylinderModel().CreateObjectEditDraft();
                            if (item is Shape2D shape2D)
                                BackingModelDefaults.Fit(desired, shape2D);
                        }
                        // The Entity's submitted copy follows its committed model so the next
                        // baseline matches what is stored.
                        if (!modelChanged && ReferenceEquals(item, Entity) && desired is not null)
                            submitted.Model3D = desired.CreateObjectEditDraft();
                        if (_PreparedFaceModes?.TryGetValue((IEngravable)item, out var prepared) == true &&
                            submitted.Model3D is CustomBackingModel current &&
                            current.Mapping?.Mode == prepared.Mapping?.Mode &&
                            _PreparedFaceModes.TryGetValue(Entity!, out var selectedPrepared) &&
                            current.TargetBodyGuid == selectedPrepared.TargetBodyGuid &&
                            Equals(current.FaceLayout, selectedPrepared.FaceLayout))
                        {
                            // Apply edits made after the face layout was prepared on top of
                            // this target's prepared model.
                            var merged = (CustomBackingModel)((BackingModel)prepared).Clone();
                            if (current.CenterX != selectedPrepared.CenterX) merged.CenterX = current.CenterX;
                            if (current.CenterY != selectedPrepared.CenterY) merged.CenterY = current.CenterY;
                            if (current.Rotation != selectedPrepared.Rotation) merged.Rotation = current.Rotation;
                            if (current.WorkHeight != selectedPrepared.WorkHeight) merged.WorkHeight = current.WorkHeight;
                            if (current.ZAlignment != selectedPrepared.ZAlignment) merged.ZAlignment = current.ZAlignment;
                            if (current.UseZAlignment != selectedPrepared.UseZAlignment) merged.UseZAlignment = current.UseZAlignment;
                            if (!Equals(current.ZPlacement, selectedPrepared.ZPlacement))
                                merged.ZPlacement = current.ZPlacement?.Clone();
                            if (!Equals(current.Mapping, selectedPrepared.Mapping))
                                merged.Mapping = current.Mapping?.Clone();
                            desired = merged;
                        }
                        // Path curves with an archived projection resolve it against the committed
                        // model and target before commit.
                        if (submitted.Enable3D && item is PathCurve curve &&
                            configuration.Model3D is CustomBackingModel archivedLocalModel &&
                            archivedLocalModel.ArchivedProjection is not null &&
                            desired is CustomBackingModel transformedResolved)
                        {
                            var projectedTarget = document.FindInstance(transformedResolved.TargetBodyGuid) as Body;
                            if (projectedTarget?.Shape is null)
                                throw new InvalidOperationException("The surface model is no longer available.");
                            var committedModel = (CustomBackingModel)((BackingModel)transformedResolved).Clone();
                            curve.ResolveArchivedProjectionForReapplication(
                                archivedLocalModel,
                                committedModel,
                                projectedTarget,
                                positionUnchanged: true);
                            desired = committedModel;
                            if (ReferenceEquals(item, Entity))
                                submitted.Model3D = committedModel.CreateObjectEditDraft();
                        }
                        parts.Add(configuration.PrepareObjectThreeDEdit(
                            document, item, submitted.Enable3D, desired));
                    }
                }
            }
            catch (SurfaceMappingException ex)
            {
                OperatorErrorText.RecordDiagnostic(ex.ToString());
                ErrorText.Text = OperatorErrorText.ForDisplay(ex.Message);
                return false;
            }
            catch (ArgumentException)
            {
                ErrorText.Text = Tr.T("Obj3D_Invalid");
                return false;
            }
            catch (InvalidOperationException)
            {
                ErrorText.Text = Tr.T("ObjEng_TargetGone");
                return false;
            }
            // One more Snapshot check, since preparing the parts may have changed state.
            if (!Snapshot()) return false;
            edit = new PreparedPropertyPageEdit(this, document, parts, Snapshot,
                () => PreparedPropertyPageEdit.Enter(() => _Applying, SetApplying),
                Acknowledge);
            return true;
        }

        /// <summary>
        /// Unchanged only when the previous model was custom with Z alignment on and has the same
        /// target, alignment and exactly the same work height.
        /// </summary>
        static bool SameLinkedZPlacement(BackingModel? before, CustomBackingModel after) =>
            before is CustomBackingModel previous && before.UseZAlignment &&
            previous.TargetBodyGuid == after.TargetBodyGuid &&
            previous.ZAlignment == after.ZAlignment &&
            previous.WorkHeight.Equals(after.WorkHeight);

        /// <summary>
        /// A selector entry of one of three kinds: a standard type, a model body by Guid, or a
        /// stored copy of a model that has no other entry.
        /// </summary>
        public sealed class ModelOption
        {
            BackingModel? _StoredModel;

            public string Name { get; private init; } = "";

            public Type? ModelType { get; private init; }

            public Guid EntityGuid { get; private init; }

            public bool IsStoredModel => _StoredModel is not null;

            public static ModelOption Standard(string name, Type modelType) =>
                new() { Name = name, ModelType = modelType };

            public static ModelOption Entity(string name, Guid entityGuid) =>
                new() { Name = name, EntityGuid = entityGuid };

            internal static ModelOption Stored(string name, BackingModel model) =>
                new()
                {
                    Name = name,
                    ModelType = model.GetType(),
                    EntityGuid = (model as CustomBackingModel)?.TargetBodyGuid ?? Guid.Empty,
                    _StoredModel = model.CreateObjectEditDraft()
                };

            /// <summary>
            /// Each call returns a new instance: a copy of the stored model, a custom model
            /// pointing at the body, or a fresh standard model in which slopes start with mm3d
            /// mapping on.
            /// </summary>
            public BackingModel? CreateModel()
            {
                if (_StoredModel is not null)
                {
                    return _StoredModel.CreateObjectEditDraft();
                }
                if (EntityGuid != Guid.Empty)
                {
                    return new CustomBackingModel { TargetBodyGuid = EntityGuid };
                }
                var model = (ModelType is null ? null : Activator.CreateInstance(ModelType) as BackingModel)
                    ?.CreateObjectEditDraft();
                if (model is SlopeModel slope)
                {
                    slope.UseMm3dMapping = true;
                }
                return model;
            }
        }

        /// <summary>
        /// Snapshot of a box's text and value; Unchanged requires both to be exactly as captured.
        /// </summary>
        sealed record ThreeDInput(ValueEditBox Box, string Field, string Text, double Value)
        {
            internal bool Unchanged => Box.Text == Text && Box.Value.Equals(Value);
        }
    }
}
