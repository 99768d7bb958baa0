/*
 * Edits a relief settings component attached to a body through a page-local Draft copy, so that
 * nothing reaches the component until an explicit Apply or a dedicated commit path runs. Number
 * text boxes bound to "Draft.<field>" paths are collected once at Initialize, and their load-time
 * text is kept as a baseline: only fields whose Draft value or text changed become writes. Apply
 * builds a PreparedPropertyPageEdit whose liveness check compares the lifetime counter, target
 * identity, selection, Draft values, input texts and plan rows. A mesh with a saved custom stock
 * outline is routed to an asynchronous stack build instead. Stock picking, DXF stock import,
 * advanced parameter pages, polishing curves and saved defaults each capture the current Draft and
 * lifetime, and drop their result when the target has moved on. Initialize must run before any
 * other member; Cleanup bumps the lifetime, cancels pending work and unhooks every event
 * Initialize attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;
using Relief = TELVIBEX.Core.Relief;

namespace TELVIBEX.Interaction.Editors.Topology
{
    // Inside the namespace, so that it is found before the sibling namespace Editors.Shapes.
    using Shapes = TELVIBEX.Core.Shapes;

    public partial class ReliefSettingsPropertyPanel : PropertyPanel
    {
        /// <summary>
        /// Tool started by SelectStockOutline_Click, kept so that a later pick, DXF browse, clear
        /// or Cleanup can cancel it; it is set only when the controller actually accepted the tool.
        /// </summary>
        private SelectReliefStockTool? _StockOutlinePicker;
        /// <summary>
        /// Drawing body chosen with the outline picker. At apply time its closed areas are captured
        /// again into the outline write and it is passed on as the stack's stock source. A new
        /// Draft, a DXF stage or a clear resets it.
        /// </summary>
        private Body? _PickedStockDrawing;
        /// <summary>
        /// Token source of the DXF read in flight. Only the read whose source is still stored here
        /// may stage its outline or clear the loading state, so replacing or nulling this field
        /// orphans an older read.
        /// </summary>
        private CancellationTokenSource? _DxfStockRead;
        /// <summary>
        /// True while ApplyCustomStockStackAsync builds the stack; clearing the stock,
        /// ApplyPendingChanges and _TryReadDraft all refuse to run meanwhile.
        /// </summary>
        private bool _ApplyingStock;
        /// <summary>
        /// Non-null while AddPolishingAtDisplayedLayerAsync generates a section; it doubles as a
        /// single-flight guard for both polishing entry points, and that method's finally resets
        /// it.
        /// </summary>
        private CancellationTokenSource? _polishingCreation;
        /// <summary>
        /// Context, controller, owning model and body are captured once in Initialize;
        /// _HasCurrentTarget compares them with the live objects by reference to detect a document
        /// or workspace switch.
        /// </summary>
        private InteractiveContext? _Context;
        private WorkspaceController? _Controller;
        private Model? _Owner;
        private Body? _Body;
        /// <summary>
        /// Incremented by Cleanup. Async callbacks and modal windows capture its value and compare
        /// it later, so work started before a panel reuse cannot write into the next target.
        /// </summary>
        private int _Lifetime;
        /// <summary>
        /// True while this panel's own transaction runs, so _ComponentChanged ignores the
        /// notifications that transaction raises and overlapping applies, clears and cancels are
        /// refused.
        /// </summary>
        private bool _Applying;

        /// <summary>
        /// Draft pages cached per item id, so repeated lookups return the same page object; both
        /// caches are emptied in Cleanup.
        /// </summary>
        private readonly Dictionary<Guid, ReliefAdvancedDraftPage> _AdvancedDraftPages = new();
        private readonly Dictionary<Guid, ReliefPolishingDraftPage> _PolishingDraftPages =
            new();

        /// <summary>
        /// Current-pen label+color options for the blow-off mark picker. First
        /// entry is a "none" sentinel (Index −1) meaning "use the cleaning
        /// parameters directly"; the rest come from the pen list.
        /// </summary>
        public List<PenOption> CleaningPenOptions { get; private set; } = new();

        /// <summary>
        /// Selection captured at Initialize; the target only counts as current while the live
        /// selection holds the same entities in the same order.
        /// </summary>
        private object[] _Selection = Array.Empty<object>();
        /// <summary>
        /// Maps each Draft-bound number box to its edit field. Two boxes may map to the same field,
        /// which is why _ComponentChanged collects every editor of a field.
        /// </summary>
        private readonly Dictionary<TextBox, Relief.ReliefSettingsComponent.EditField> _Inputs = new();
        // Text present when this target/tab was loaded (a field the operator
        // never touches is ignored; committed text can be non-canonical).
        private readonly Dictionary<TextBox, string> _TextBaseline = new();
        /// <summary>
        /// Committed value of every edit field as of the last reset or rebase. A Draft value that
        /// differs from it becomes a write in _TryReadDraft, and _ComponentChanged moves it when
        /// other writers change the component.
        /// </summary>
        private Dictionary<Relief.ReliefSettingsComponent.EditField, object?> _Baseline = new();

        /// <summary>An input whose visibility makes it irrelevant to the
        /// current target/model — revealing it later carries its binding's
        /// staged value (never committed or valid on its own), so an inactive
        /// field is skipped instead of blocking an unrelated setting.
        /// </summary>
        private bool _IsDraftFieldActive(Relief.ReliefSettingsComponent.EditField field)
        {
            // Example: with StockShapeIndex 1 only StockSizeMm is active and the X/Y/Z boxes are
            // ignored, while with index 0 it is the reverse. Any field not listed counts as
            // active, so a bad entry in it blocks Apply.
            return field switch
            {
                Relief.ReliefSettingsComponent.EditField.StockXMm
                    or Relief.ReliefSettingsComponent.EditField.StockYMm
                    or Relief.ReliefSettingsComponent.EditField.StockZMm =>
                    Draft!.Relief && !IsStoredStack && Draft.StockShapeIndex == 0,
                Relief.ReliefSettingsComponent.EditField.StockSizeMm =>
                    Draft!.Relief && !IsStoredStack && Draft.StockShapeIndex == 1,
                // TS mode hides whichever Z pair is wrong for the sub-mode.
                Relief.ReliefSettingsComponent.EditField.MoveEveryNLayers =>
                    ReliefMarkPanelViewModel.Shared.UsesMechanicalZControls
                        && Draft!.MechanicalZStepModeIndex == 0,
                Relief.ReliefSettingsComponent.EditField.MechanicalZStepMm =>
                    ReliefMarkPanelViewModel.Shared.UsesMechanicalZControls
                        && Draft!.MechanicalZStepModeIndex == 1,
                Relief.ReliefSettingsComponent.EditField.CleaningRadiusMm =>
                    Draft!.CleaningEnabled && !Draft.CleaningAutoSize,
                Relief.ReliefSettingsComponent.EditField.CleaningEveryNLayers
                    or Relief.ReliefSettingsComponent.EditField.CleaningPasses
                    or Relief.ReliefSettingsComponent.EditField.CleaningAngleDeg
                    or Relief.ReliefSettingsComponent.EditField.CleaningHatchMm =>
                    Draft!.CleaningEnabled,
                Relief.ReliefSettingsComponent.EditField.LayerStartN
                    or Relief.ReliefSettingsComponent.EditField.LayerEndN
                    => Draft!.Program.IsLegacy,
                _ => true,
            };
        }

        #region boilerplate

        /// <summary>
        /// Empty on purpose for the designer; all setup, including InitializeComponent, happens in
        /// Initialize.
        /// </summary>
        public ReliefSettingsPropertyPanel()
        {
        }

        /// <summary>
        /// Splits a packed 32-bit value with the high byte as alpha, followed by red, green and
        /// blue. For example 0xFF336699 gives A=255, R=0x33, G=0x66, B=0x99.
        /// </summary>
        private static Brush _ArgbBrush(uint argb)
        {
            var brush = new SolidColorBrush(Color.FromArgb(
                (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            // A frozen brush is immutable and can be shared by every row that shows this swatch.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Rebuilds <see cref="CleaningPenOptions"/> from the active model's
        /// pen list, as it stands now.
        /// Index=-1 first = the documented "use the panel parameters" sentinel.
        /// </summary>
        private void _BuildPenOptions()
        {
            // The sentinel is added before the try, so it survives any failure while reading the
            // pens.
            var options = new List<PenOption>
            {
                new()
                {
                    Index = -1,
                    Label = Tr.T("ReliefProperty_SameEngravingParameters"),
                    Swatch = Brushes.Transparent,
                },
            };
            try
            {
                // Any missing link in the chain yields null pens, which leaves only the sentinel;
                // the list comes from the current context, not from _Owner.
                var pens = InteractiveContext.Current?.WorkspaceController?.Workspace?.Model?.Pens?.Pens;
                if (pens != null)
                {
                    foreach (var pen in pens)
                    {
                        // Label example: pen 2 named Cut with power 80, speed 1200.25 and
                        // frequency 30 reads "2  Cut   80% · 1200.2 mm/s · 30 kHz"; "0.#" keeps at
                        // most one decimal, rounded in the current culture.
                        options.Add(new PenOption
                        {
                            Index = pen.Index,
                            Swatch = _ArgbBrush(pen.ColorArgb),
                            Label = $"{pen.Index}  {pen.Name}"
                                    + $"   {pen.Power:0.#}% · {pen.Speed:0.#} mm/s · {pen.Frequency:0.#} kHz",
                        });
                    }
                }
            }
            catch
            {
                // No active workspace/model — leave only the sentinel.
            }
            // The list is replaced as a whole and then announced, so bindings re-read it; there is
            // no per-item change notification.
            CleaningPenOptions = options;
            RaisePropertyChanged(nameof(CleaningPenOptions));
        }

        /// <summary>The body's shape while it is a built relief stack.</summary>
        public TELVIBEX.Core.Shapes.ReliefSliceShape? StoredStack
            => _Body?.Shape as TELVIBEX.Core.Shapes.ReliefSliceShape;
        /// <summary>True while the body's shape is a built relief stack.</summary>
        public bool IsStoredStack => StoredStack != null;

        /// <summary>Estimated layer count from the entered (or committed)
        /// layer height and the model's height, with the generator's own
        /// horizontal plane layout.</summary>
        public string EstimatedLayerCountText
        {
            get
            {
                // No estimate unless the committed component is in process mode 0 and the body is
                // not already a built stack.
                if (Draft == null || Component?.ProcessModeIndex != 0
                    || IsStoredStack)
                {
                    return string.Empty;
                }
                // Changed field text, else the committed draft value; an
                // unparseable entry shows no estimate.
                double height = Draft.LayerHeightMm;
                // The box text is parsed only when it differs from its load baseline; unchanged
                // text uses Draft.LayerHeightMm, so a committed value formatted differently from
                // the parser's expectations still gives an estimate.
                if (LayerHeightInput is { } heightInput
                    && _TextBaseline.TryGetValue(heightInput, out var heightBaseline)
                    && heightInput.Text != heightBaseline
                    && !_TryReadNumber(heightInput.Text, out height))
                {
                    return "—";
                }
                // World-bounds height of the body, cached until the shape
                // changes.
                double modelHeight = _LayerCountModelHeight ?? (
                    CrystalModelPlacement.TryGetWorldBounds(_Body!, out var min, out var max)
                        ? max.Z - min.Z : 0.0);
                // A bounds failure is cached as 0.0 too, which keeps returning a dash until a
                // shape or body change clears the cache.
                _LayerCountModelHeight = modelHeight;
                double height2 = modelHeight;
                // A zero, negative or non-finite model height, or a non-finite layer height, gives
                // a dash instead of a count.
                if (!double.IsFinite(height2) || height2 <= 1e-9
                    || !double.IsFinite(height))
                {
                    return "—";
                }
                // Item1 of the generator's layout is the layer count. The step is clamped to at
                // least 0.0001 so that a zero or negative entry still passes a positive step, and
                // int.MaxValue places no cap on the count.
                int count = Relief.ReliefSlicer.HorizontalPlaneLayout(
                    height2, Math.Max(0.0001, height), int.MaxValue).Item1;
                return count.ToString(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Fired on every keystroke in the layer height box, so the estimate follows unsaved text.
        /// </summary>
        private void LayerHeightInput_TextChanged(
            object sender, TextChangedEventArgs e)
            => RaisePropertyChanged(nameof(EstimatedLayerCountText));

        /// <summary>
        /// Null means the body's height must be recomputed on the next read.
        /// </summary>
        private double? _LayerCountModelHeight;

        // Drop the cached height BEFORE raising, so the rebind that the
        // notification triggers already computes it fresh.
        private void LayerCountShapeChanged(TELVIBEX.Core.Shapes.Shape shape)
        {
            // ShapeChanged is static and fires for every shape, so anything other than this body's
            // current shape is ignored, and a built stack has no estimate to refresh.
            if (!ReferenceEquals(shape, _Body?.Shape) || IsStoredStack)
            {
                return;
            }
            // The cache is cleared before raising, so the rebind triggered by the notification
            // reads fresh bounds.
            _LayerCountModelHeight = null;
            RaisePropertyChanged(nameof(EstimatedLayerCountText));
        }

        private void LayerCountBodyChanged(
            object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a replaced Shape object can turn the body into or out of a stack, so other
            // property changes are ignored.
            if (e.PropertyName != nameof(TELVIBEX.Core.Shapes.Shape))
            {
                return;
            }
            // Raised in dependency order: StoredStack first, then the flag derived from it, then
            // the estimate that reads the flag.
            _LayerCountModelHeight = null;
            RaisePropertyChanged(nameof(StoredStack));
            RaisePropertyChanged(nameof(IsStoredStack));
            RaisePropertyChanged(nameof(EstimatedLayerCountText));
        }

        /// <summary>
        /// Creates the layer-planning editor for the current draft. The
        /// row stack is owned by the modal window; Cancel simply discards it.
        /// </summary>
        internal ReliefProcessingPlanWindow? CreateProcessingPlanEditor()
        {
            // A plan editor is only offered for a live target whose committed mode is 0.
            if (!_HasCurrentTarget() || Component!.ProcessModeIndex != 0)
            {
                return null;
            }
            // The Draft instance, its program, the lifetime and the defaults are captured when the
            // window opens; the callback below compares against these captures, not against the
            // panel as it is later.
            var draft = Draft!;
            var baseline = draft.Program;
            int lifetime = _Lifetime;
            var defaults = AdvancedBasis();
            // The callback's result tells the window whether its rows were installed into the
            // Draft; it only stages them and does not commit to the component.
            return new ReliefProcessingPlanWindow(
                draft,
                defaults,
                value =>
                {
                    // A valid target can be replaced while the modal window
                    // remains open. Never publish rows to that old Draft.
                    if (lifetime != _Lifetime
                        || !_HasCurrentTarget()
                        || !ReferenceEquals(Draft, draft)
                        || !draft.Program.Equals(baseline))
                    {
                        return false;
                    }
                    // The old program is replaced as a whole value; the callback above has already
                    // refused the write if anything else changed it since the window opened.
                    draft.Program = value;
                    return true;
                });
        }

        /// <summary>The embedded processing-plan page, if any.</summary>
        internal ReliefProcessingPlanPropertyPanel? ProcessingPlanPage { get; set; }

        /// <summary>Moves the shared DataContext-bound fill editor into the
        /// dedicated Advanced page. The old Expander border is discarded.</summary>
        internal FrameworkElement TakeFillEditor()
        {
            // The content is detached before the Expander is removed from its parent Panel, so the
            // editor has no parent left and can be placed in the Advanced page.
            var editor = (FrameworkElement)FillDetails.Content;
            FillDetails.Content = null;
            ((Panel)FillDetails.Parent).Children.Remove(FillDetails);
            // Pointing the moved editor at this panel keeps its Draft.* bindings resolving after
            // it leaves this visual tree.
            editor.DataContext = this;
            return editor;
        }

        private void ToggleDeepExtensions_Click(object sender, RoutedEventArgs e)
        {
            // Local show/hide toggle only; it writes nothing to the Draft.
            DeepExtensions.Visibility = DeepExtensions.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void EditSliceDimensions_Click(object sender, RoutedEventArgs e)
        {
            // Slice dimensions exist only on a built stack, so the request is ignored for other
            // shapes or a stale target.
            if (_HasCurrentTarget() && IsStoredStack)
            {
                ReliefMarkPanelViewModel.Shared.ShowSliceDimensions(_Body!);
            }
        }

        public sealed class PenOption
        {
            public int Index { get; set; }
            public string? Label { get; set; }
            public Brush? Swatch { get; set; }
        }

        #endregion

        #region Advanced parameters

        /// <summary>True while the panel still targets a live body in relief
        /// processing mode.</summary>
        internal bool IsCurrentReliefDraft
            => _HasCurrentTarget() && Component!.ProcessModeIndex == 0;

        /// <summary>
        /// Resolves the pen (-1 is passed through to ResolveReliefPen), then the process parameters
        /// for the body's shape, or for no shape when includeShape is false. For a mesh, the model
        /// engraving snapshot is applied on top when one is available.
        /// </summary>
        internal TELVIBEX.Core.Shapes.ObjectEngravingValues AdvancedBasis(int penIndex = -1, bool includeShape = true)
        {
            var pen = ReliefMarkPanelViewModel.Shared.ResolveReliefPen(penIndex);
            // The trailing true is passed through to the resolver as given.
            var parameters = ObjectProcessParameterResolver.Resolve(
                includeShape ? _Body!.Shape : null, pen, LaserDeviceState.CurrentType, true);
            if (includeShape && _Body!.Shape is Shapes.MeshShape)
            {
                var snapshot = ReliefMarkPanelViewModel.CaptureModelEngravingParameters(Component!, pen);
                if (snapshot != null)
                {
                    parameters = snapshot.Apply(parameters);
                }
            }
            // Delays are read from the microsecond fields and divided by 1000, so StartDelayUs 250
            // becomes 0.25. ContourEnabled comes from the Draft, so unapplied contour edits
            // already shape the basis.
            return new TELVIBEX.Core.Shapes.ObjectEngravingValues(
                parameters.Speed, parameters.PowerPercent, parameters.FrequencyKhz,
                parameters.PulseWidthUs, parameters.Passes, parameters.CarvingsPasses,
                parameters.PointTimeMs, Draft!.ContourEnabled, true, true,
                Shapes.ObjectProcessField.None)
            {
                StartDelay = parameters.StartDelayUs / 1000d,
                EndDelay = parameters.EndDelayUs / 1000d,
                HatchDelay = parameters.HatchDelayUs / 1000d,
                JumpSpeed = parameters.JumpSpeed,
                JumpDelay = parameters.JumpDelayUs / 1000d,
                PolyDelay = parameters.PolyDelayUs / 1000d,
            };
        }

        internal TELVIBEX.Core.Shapes.ObjectEngravingValues ModelEngravingBasis()
        {
            var values = AdvancedBasis(-1, false);
            // Item2 of the Cc3dFiber PRR timing is rounded away from zero, so 12.5 becomes 13 and
            // 12.4 becomes 12.
            values = values with { MopaPrrPulseWidthUs = (int)Math.Round(
                LaserDeviceState.Cc3dFiberPrrTiming.Item2, MidpointRounding.AwayFromZero) };
            var basis = values;
            var panel = ReliefMarkPanelViewModel.Shared;
            // When the panel follows the pen and that pen resolves, the pen-based basis is
            // returned with only the PRR pulse width replaced.
            if (panel.FollowPen && panel.ResolveReliefPen(-1) != null)
            {
                return basis;
            }
            // Otherwise panel values override speed and frequency. Power stays from the basis for
            // MopaFiber and Cc3dFiber devices and comes from the panel for any other type. Pulse
            // width comes from the panel unless FollowPen is set.
            var type = LaserDeviceState.CurrentType;
            values.Speed = panel.SpeedMmPerS;
            values.Power = type is LaserPhysicalType.MopaFiber or LaserPhysicalType.Cc3dFiber
                ? basis.Power : panel.Power;
            values.Frequency = panel.FreqKHz;
            values.PulseWidth = panel.FollowPen ? basis.PulseWidth : (int)panel.PulseWidthUs;
            return values;
        }

        /// <summary>
        /// Reads the uncommitted Draft program; ReadCommittedAdvanced below reads the component.
        /// Both return null for a stale target, a mode other than 0, or an id that is not found.
        /// </summary>
        internal Relief.ReliefAdvancedParameters? ReadAdvancedDraft(Guid id)
        {
            if (!IsCurrentReliefDraft)
            {
                return null;
            }
            return Draft!.Program.Advanced.FirstOrDefault(item => item.Id == id);
        }

        /// <summary>
        /// Committed counterpart, used so that callers can detect whether another writer changed
        /// the stored item.
        /// </summary>
        internal Relief.ReliefAdvancedParameters? ReadCommittedAdvanced(Guid id)
        {
            if (!IsCurrentReliefDraft)
            {
                return null;
            }
            return Component!.Program.Advanced.FirstOrDefault(item => item.Id == id);
        }

        /// <summary>
        /// The page is created once per id with the basis as it is at that moment. Later lookups
        /// return the cached page even if the parameters changed, until Cleanup empties the cache.
        /// </summary>
        internal ReliefAdvancedDraftPage? GetAdvancedDraftPage(Guid id)
        {
            var parameters = ReadAdvancedDraft(id);
            if (parameters == null)
            {
                return null;
            }
            // A null parameter read above also prevents an entry from being cached for an id that
            // is missing.
            if (!_AdvancedDraftPages.TryGetValue(id, out var page))
            {
                page = new ReliefAdvancedDraftPage(this, id, parameters, AdvancedBasis());
                _AdvancedDraftPages.Add(id, page);
            }
            return page;
        }

        /// <summary>
        /// Optimistic write: the caller passes the program it last saw, and the commit is refused
        /// when the Draft holds anything else.
        /// </summary>
        internal bool CommitProgramDraft(
            Relief.ReliefProcessingProgram expected, Relief.ReliefProcessingProgram next)
        {
            // Equals compares values, so an equal but rebuilt program still passes.
            if (!IsCurrentReliefDraft || !Draft!.Program.Equals(expected))
            {
                return false;
            }
            // The Draft is updated first so the page already shows the new program; on failure it
            // is rolled back below.
            var previous = Draft.Program;
            Draft.Program = next;
            try
            {
                // Only the Program field is sent, so other pending Draft edits stay unapplied.
                var part = Component!.PrepareObjectEdit(_Owner!, _Body!,
                    new Dictionary<Relief.ReliefSettingsComponent.EditField, object?>
                    {
                        [Relief.ReliefSettingsComponent.EditField.Program] = next,
                    });
                if (!part.IsNoOp)
                {
                    ObjectEditTransaction.Apply(_Owner!, new[] { part });
                }
                // A false result here means the transaction ran but the component does not hold
                // the program that was requested.
                return Component.Program.Equals(next);
            }
            catch (Exception ex)
            {
                // The rollback only happens when no one replaced Draft.Program in the meantime, so
                // a newer value is not overwritten.
                if (ReferenceEquals(Draft?.Program, next))
                {
                    Draft!.Program = previous;
                }
                Messages.Exception("Relief advanced parameter edit failed.", ex, null);
                return false;
            }
        }

        /// <summary>
        /// Applies one advanced item straight to the component. The committed and pending programs
        /// are patched separately, so other pending rows stay pending.
        /// </summary>
        internal bool ApplyAdvancedDraft(
            Guid id,
            Relief.ReliefAdvancedParameters expected,
            Relief.ReliefAdvancedParameters committedExpected,
            Relief.ReliefAdvancedParameters next)
        {
            // committedExpected may be null when the caller found no committed item; that ends the
            // apply.
            if (_Applying || !IsCurrentReliefDraft || committedExpected == null)
            {
                return false;
            }
            var draft = Draft!;
            var component = Component!;
            var pending = draft.Program;
            var committed = component.Program;
            // FirstOrDefault with a -1 default gives the item's position or -1; the two programs
            // can hold the same id at different positions.
            int pendingIndex = Enumerable.Range(0, pending.Advanced.Count)
                .FirstOrDefault(i => pending.Advanced[i].Id == id, -1);
            int committedIndex = Enumerable.Range(0, committed.Advanced.Count)
                .FirstOrDefault(i => committed.Advanced[i].Id == id, -1);
            // Both copies must still match what the caller last saw; any drift in either rejects
            // the write instead of merging it.
            if (pendingIndex < 0 || committedIndex < 0
                || !pending.Advanced[pendingIndex].Equals(expected)
                || !committed.Advanced[committedIndex].Equals(committedExpected))
            {
                return false;
            }
            // Example: committed [A, B] and pending [A, B'] with A changed to A2 give committed
            // [A2, B] and pending [A2, B']. B' then still differs from the new baseline and stays
            // a pending write.
            var nextCommitted = committed.WithAdvanced(committedIndex, next);
            var nextPending = pending.WithAdvanced(pendingIndex, next);
            try
            {
                var part = component.PrepareObjectEdit(_Owner!, _Body!,
                    new Dictionary<Relief.ReliefSettingsComponent.EditField, object?>
                    {
                        [Relief.ReliefSettingsComponent.EditField.Program] = nextCommitted,
                    });
                // Set after the edit is prepared and before it is applied, so the component
                // notifications raised by the transaction do not rebase the Draft through
                // _ComponentChanged.
                _Applying = true;
                if (!part.IsNoOp)
                {
                    ObjectEditTransaction.Apply(_Owner!, new[] { part });
                }
                if (!component.Program.Equals(nextCommitted))
                {
                    return false;
                }
                // The baseline and Draft are only updated when the same Draft instance is still
                // current. A panel reset during the apply already took fresh values.
                if (ReferenceEquals(Draft, draft) && IsCurrentReliefDraft)
                {
                    _Baseline[Relief.ReliefSettingsComponent.EditField.Program] = nextCommitted;
                    draft.Program = nextPending;
                }
                return true;
            }
            catch (Exception ex)
            {
                Messages.Exception("Relief advanced parameter application failed.", ex, null);
                return false;
            }
            finally
            {
                _Applying = false;
            }
        }

        #endregion

        #region Defaults

        public string? ReliefDefaultsStatus { get; private set; }

        /// <summary>
        /// The Z fields in this list are filtered again in SaveReliefDefaults by the active
        /// sub-mode.
        /// </summary>
        private static bool IsReliefDefaultField(Relief.ReliefSettingsComponent.EditField field)
        {
            // The fields ReliefDefaults keeps (ReliefDefaults.FromComponent).
            return field is Relief.ReliefSettingsComponent.EditField.Relief
                or Relief.ReliefSettingsComponent.EditField.BottomUp
                or Relief.ReliefSettingsComponent.EditField.LayerHeightMm
                or Relief.ReliefSettingsComponent.EditField.MoveEveryNLayers
                or Relief.ReliefSettingsComponent.EditField.MechanicalZStepModeIndex
                or Relief.ReliefSettingsComponent.EditField.MechanicalZStepMm
                or Relief.ReliefSettingsComponent.EditField.FillPatternIndex
                or Relief.ReliefSettingsComponent.EditField.HatchMm
                or Relief.ReliefSettingsComponent.EditField.AngleIncDeg
                or Relief.ReliefSettingsComponent.EditField.ContourEnabled
                or Relief.ReliefSettingsComponent.EditField.UseAutoConnect;
        }

        /// <summary>
        /// Defaults can be saved only for a live target in mode 0, on both the Draft and the
        /// component, with no point-cloud component attached.
        /// </summary>
        private bool CanSaveReliefDefaults()
        {
            if (_HasCurrentTarget() && Draft != null && Draft.ProcessModeIndex == 0
                && Component!.ProcessModeIndex == 0
                && _Body!.FindComponent<Relief.CrystalPointCloudComponent>() == null)
            {
                var mesh = _Body.Shape as Shapes.MeshShape;
                // A mesh whose ImageWidthMm is above 1e-9 is refused; a non-mesh shape, or a mesh
                // without that width, is accepted.
                return mesh == null || !(mesh.ImageWidthMm > 1e-9);
            }
            return false;
        }

        private void SetReliefDefaultsStatus(string? value)
        {
            ReliefDefaultsStatus = value;
            RaisePropertyChanged(nameof(ReliefDefaultsStatus));
        }

        /// <summary>
        /// Builds defaults from a fresh Draft copy with the changed text of default fields laid
        /// over it, then saves them through the context. Every outcome is reported through
        /// ReliefDefaultsStatus.
        /// </summary>
        internal bool SaveReliefDefaults()
        {
            if (!CanSaveReliefDefaults())
            {
                SetReliefDefaultsStatus(Tr.T("ReliefDefaults_TargetChanged"));
                return false;
            }
            ReliefDefaults defaults;
            try
            {
                // A copy is used so that parsing and normalizing here leave the visible Draft
                // untouched.
                var settings = Draft!.CreateEditDraft();
                bool mechanical = ReliefMarkPanelViewModel.Shared.UsesMechanicalZControls;
                // The Draft value is used for any field whose text is unchanged; only edited boxes
                // are parsed.
                foreach (var (input, field) in _Inputs.Where(pair => IsReliefDefaultField(pair.Value)))
                {
                    // Example: with mechanical Z controls and step mode 1, MoveEveryNLayers text
                    // is skipped and MechanicalZStepMm is read; without mechanical controls both
                    // are skipped.
                    if (field == Relief.ReliefSettingsComponent.EditField.MoveEveryNLayers
                        && !(mechanical && settings.MechanicalZStepModeIndex == 0))
                    {
                        continue;
                    }
                    if (field == Relief.ReliefSettingsComponent.EditField.MechanicalZStepMm
                        && !(mechanical && settings.MechanicalZStepModeIndex == 1))
                    {
                        continue;
                    }
                    // Every captured input gets a baseline in _ResetDraft, so this lookup finds
                    // it.
                    if (input.Text == _TextBaseline[input]) continue;
                    string text = (input.Text ?? "").Trim();
                    object value;
                    // Integer fields are parsed in the current culture only; number fields also
                    // accept invariant text through _TryReadNumber.
                    if (Relief.ReliefSettingsComponent.EditValueType(field) == typeof(int))
                    {
                        if (!int.TryParse(text, NumberStyles.Integer,
                            CultureInfo.CurrentCulture, out var number))
                        {
                            throw new ArgumentException("Invalid relief default integer.");
                        }
                        value = number;
                    }
                    else
                    {
                        if (!_TryReadNumber(text, out var number))
                        {
                            throw new ArgumentException("Invalid relief default number.");
                        }
                        value = number;
                    }
                    settings.InstallEditValue(field,
                        Relief.ReliefSettingsComponent.NormalizeEditValue(field, value));
                }
                // Reading from the component copy keeps the saved set equal to what
                // ReliefDefaults.FromComponent chooses.
                defaults = ReliefDefaults.FromComponent(settings);
            }
            catch (ArgumentException)
            {
                SetReliefDefaultsStatus(Tr.T("ReliefDefaults_Invalid"));
                return false;
            }
            // The target is checked again after parsing, right before anything is written.
            if (!CanSaveReliefDefaults())
            {
                SetReliefDefaultsStatus(Tr.T("ReliefDefaults_TargetChanged"));
                return false;
            }
            // On failure the returned error goes to the warning log and the status shows a save
            // failure.
            if (!_Context!.TrySaveLocalSettings("SOLROVIA.ReliefDefaults", defaults, out var error))
            {
                Messages.Warning("Could not save relief defaults.", error, null);
                SetReliefDefaultsStatus(Tr.T("ReliefDefaults_SaveFailed"));
                return false;
            }
            SetReliefDefaultsStatus(Tr.T("ReliefDefaults_Saved"));
            return true;
        }

        private void SaveReliefDefaults_Click(object sender, RoutedEventArgs e)
        {
            SaveReliefDefaults();
        }

        #endregion

        #region Custom stock

        /// <summary>
        /// Bound to the UI while a DXF read runs; _TryReadDraft refuses to apply while it is true.
        /// </summary>
        public bool IsStockDxfLoading { get; private set; }

        public string? StockDxfStatus { get; private set; }

        private void SetStockDxfStatus(string? value)
        {
            StockDxfStatus = value;
            RaisePropertyChanged(nameof(StockDxfStatus));
        }

        /// <summary>
        /// Cancels the read and forgets it. Because _DxfStockRead becomes null, the read's own
        /// finally no longer resets state and its result is discarded.
        /// </summary>
        private void CancelStockDxfRead()
        {
            // Null-conditional, so calling with no read in flight only resets the flags and
            // status.
            _DxfStockRead?.Cancel();
            _DxfStockRead = null;
            IsStockDxfLoading = false;
            RaisePropertyChanged(nameof(IsStockDxfLoading));
            ClearPendingStockApplyError();
            SetStockDxfStatus(null);
        }

        /// <summary>
        /// The field is cleared first. The tool is cancelled, and the status cleared, only if it is
        /// still the controller's current tool; a tool that has already ended is just forgotten.
        /// </summary>
        private void CancelStockOutlinePick()
        {
            var picker = _StockOutlinePicker;
            _StockOutlinePicker = null;
            // Reference comparison keeps this from cancelling a different tool that replaced the
            // picker.
            if (picker != null && ReferenceEquals(_Controller?.CurrentTool, picker))
            {
                _Controller!.CancelTool(picker, true);
                SetStockDxfStatus(null);
            }
        }

        /// <summary>
        /// Cancels whichever stock source is pending; both cancels do nothing when idle.
        /// </summary>
        private void CancelStockSelection_Click(object sender, RoutedEventArgs e)
        {
            CancelStockOutlinePick();
            CancelStockDxfRead();
        }

        /// <summary>
        /// Starts the picker for a closed drawing. Its callbacks stage the outline or a message
        /// only while the same relief Draft is current.
        /// </summary>
        private void SelectStockOutline_Click(object sender, RoutedEventArgs e)
        {
            if (!_HasCurrentTarget() || !Draft!.Relief)
            {
                return;
            }
            CancelStockOutlinePick();
            CancelStockDxfRead();
            var draft = Draft;
            // The local captures the Draft instance at start, so a reset in the meantime turns
            // later callbacks into no-ops.
            bool IsCurrent() => _HasCurrentTarget() && ReferenceEquals(Draft, draft) && draft.Relief;
            var tool = new SelectReliefStockTool(
                _Body!,
                (drawing, rings) =>
                {
                    if (IsCurrent())
                    {
                        StageStockOutline(new Relief.ReliefStockOutline(string.Empty, rings), drawing);
                    }
                },
                message =>
                {
                    if (IsCurrent())
                    {
                        SetStockDxfStatus(message);
                    }
                });
            // The picker is stored, and the selection prompt shown, only if the controller
            // accepted the tool.
            if (_Controller!.StartTool(tool))
            {
                _StockOutlinePicker = tool;
                SetStockDxfStatus(Tr.T("ReliefStack_SelectClosed"));
            }
        }

        /// <summary>
        /// Clears the body's custom stock right away and then stages an empty outline in the Draft,
        /// which also sets StockShapeIndex to 2.
        /// </summary>
        private void ClearStockOutline_Click(object sender, RoutedEventArgs e)
        {
            // Refused during an apply or a stack build, since either could still be using the
            // current stock.
            if (!_HasCurrentTarget() || _Applying || _ApplyingStock)
            {
                return;
            }
            CancelStockOutlinePick();
            CancelStockDxfRead();
            try
            {
                // Acts on the body directly rather than through a Draft write; the target is
                // checked again before the Draft is touched.
                ReliefMarkPanelViewModel.ClearCustomStock(_Body!);
                if (_HasCurrentTarget())
                {
                    // Only argument and invalid-operation errors are caught, logged and shown; any
                    // other exception propagates to the caller.
                    StageStockOutline(Relief.ReliefStockOutline.Empty);
                    DraftError = null;
                    RaisePropertyChanged(nameof(DraftError));
                }
            }
            catch (Exception ex) when (ex is ArgumentException
                or InvalidOperationException)
            {
                HardwareRuntimeLog.Write(
                    "Relief.StockFile.ClearFailed", data: null, exception: ex);
                DraftError = OperatorErrorText.Format(ex);
                RaisePropertyChanged(nameof(DraftError));
            }
        }

        /// <summary>
        /// Stages an outline into the Draft and makes the stock shape follow it. The picked drawing
        /// is replaced too, so a DXF result or a clear leaves it null.
        /// </summary>
        private void StageStockOutline(Relief.ReliefStockOutline outline, Body? drawing = null)
        {
            _PickedStockDrawing = drawing;
            // Install and then publish, so bindings observing the outline field see the new value.
            Draft!.InstallEditValue(Relief.ReliefSettingsComponent.EditField.StockOutline, outline);
            Draft.PublishEditValue(Relief.ReliefSettingsComponent.EditField.StockOutline);
            // An outline with contours selects stock shape 3; an empty outline selects 2.
            Draft.StockShapeIndex = outline.HasContours ? 3 : 2;
            SetStockDxfStatus(outline.HasContours ? Tr.T("ReliefDxfStock_Ready") : null);
        }

        /// <summary>
        /// Only clears the apply-pending error that _TryReadDraft sets while a DXF read is loading;
        /// any other error stays.
        /// </summary>
        private void ClearPendingStockApplyError()
        {
            if (DraftError != Tr.T("ReliefDxfStock_ApplyPending"))
            {
                return;
            }
            DraftError = null;
            RaisePropertyChanged(nameof(DraftError));
        }

        /// <summary>
        /// Reads a DXF stock outline on a worker thread and stages it only if nothing relevant
        /// changed while reading. Returns false for a stale target, a blank path, cancellation or a
        /// failed read.
        /// </summary>
        internal async Task<bool> ImportStockDxfAsync(
            string path, CancellationToken cancellationToken = default)
        {
            if (!_HasCurrentTarget() || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            CancelStockOutlinePick();
            CancelStockDxfRead();
            var draft = Draft!;
            var before = draft.StockOutline;
            var shape = _Body!.Shape;
            var position = _Body.Position;
            var rotation = _Body.Rotation;
            int lifetime = _Lifetime;
            // Linked, so either the caller's token or CancelStockDxfRead stops the read.
            using var read = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The result is discarded when this read was superseded or cancelled, the panel was
            // recycled, the Draft replaced, the outline staged by another route, or the body
            // reshaped, moved or rotated since the read started.
            bool IsCurrent() => ReferenceEquals(_DxfStockRead, read)
                && !read.IsCancellationRequested
                && lifetime == _Lifetime
                && _HasCurrentTarget()
                && ReferenceEquals(Draft, draft)
                && draft.StockOutline.Equals(before)
                && ReferenceEquals(_Body!.Shape, shape)
                && _Body.Position.Equals(position)
                && _Body.Rotation.Equals(rotation);
            // Registered before the first await, so a cancel issued during the read already finds
            // this source.
            _DxfStockRead = read;
            IsStockDxfLoading = true;
            RaisePropertyChanged(nameof(IsStockDxfLoading));
            SetStockDxfStatus(Tr.T("ReliefDxfStock_Loading"));
            try
            {
                // Runs on the thread pool; the token can stop it before it starts or from inside
                // the importer.
                var outline = await Task.Run(
                    () => ReliefDxfStockImporter.Read(path, read.Token), read.Token);
                // Staging happens back on the calling context after the await, and only if the
                // snapshot still holds.
                if (!IsCurrent())
                {
                    return false;
                }
                StageStockOutline(outline);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write(
                    "Relief.StockFile.ReadFailed", data: null, exception: ex);
                if (IsCurrent())
                {
                    SetStockDxfStatus(Tr.T("ReliefDxfStock_Invalid"));
                }
                return false;
            }
            finally
            {
                // Only the read that still owns the field resets loading state, so a superseded
                // read cannot clear a newer read's status.
                if (ReferenceEquals(_DxfStockRead, read))
                {
                    _DxfStockRead = null;
                    IsStockDxfLoading = false;
                    RaisePropertyChanged(nameof(IsStockDxfLoading));
                    ClearPendingStockApplyError();
                    // Example: the body moves during the read, so the check above fails; the
                    // status is still Loading, the read was not cancelled and the target is live,
                    // so it becomes the TargetChanged text.
                    if (StockDxfStatus == Tr.T("ReliefDxfStock_Loading"))
                    {
                        SetStockDxfStatus(read.IsCancellationRequested || !_HasCurrentTarget()
                            ? null : Tr.T("ReliefDxfStock_TargetChanged"));
                    }
                }
            }
        }

        /// <summary>
        /// async void event handler: ImportStockDxfAsync catches read failures itself and reports
        /// them through the status.
        /// </summary>
        private async void BrowseStockDxf_Click(object sender, RoutedEventArgs e)
        {
            if (!_HasCurrentTarget())
            {
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Tr.T("VectorShape_FileFilter"),
                CheckFileExists = true,
                Multiselect = false,
                Title = Tr.T("ReliefDxfStock_Path"),
            };
            var owner = Window.GetWindow(this);
            // The dialog is owned by the panel's window when there is one, so it stays modal to
            // it.
            if ((owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true)
            {
                await ImportStockDxfAsync(dialog.FileName);
            }
        }

        private void CancelStockDxf_Click(object sender, RoutedEventArgs e)
        {
            CancelStockDxfRead();
        }

        /// <summary>
        /// Decides whether Apply must build a custom stock stack. This needs a mesh body in relief
        /// mode 0 with stock shape 3, a contoured outline, and a reason to rebuild.
        /// </summary>
        private bool NeedsCustomStockStack(
            Dictionary<Relief.ReliefSettingsComponent.EditField, object?> writes,
            bool applySavedOutline)
        {
            bool mesh = _Body!.Shape?.ShapeType == Shapes.ShapeType.Mesh;
            // && binds tighter than ||. Any stock, relief or mode write is a reason, or, for an
            // enabled Draft, an Enabled write or an Apply with no writes at all when
            // applySavedOutline is set. Example: pressing Apply with nothing changed on an enabled
            // Draft that holds a saved DXF outline gives empty writes and triggers a build.
            return mesh
                && Draft!.ProcessModeIndex == 0
                && Draft.Relief
                && Draft.StockShapeIndex == 3
                && Draft.StockOutline.HasContours
                && (writes.ContainsKey(Relief.ReliefSettingsComponent.EditField.StockOutline)
                    || writes.ContainsKey(Relief.ReliefSettingsComponent.EditField.StockShapeIndex)
                    || writes.ContainsKey(Relief.ReliefSettingsComponent.EditField.Relief)
                    || writes.ContainsKey(Relief.ReliefSettingsComponent.EditField.ProcessModeIndex)
                    || Draft.Enabled
                        && (writes.ContainsKey(Relief.ReliefSettingsComponent.EditField.Enabled)
                            || applySavedOutline && writes.Count == 0));
        }

        /// <summary>
        /// Builds the stack from a settings clone that carries the pending edits, then installs the
        /// created object together with the settings pages in one apply. Throws
        /// ReliefStockPreparationException if the pages go stale or creation returns nothing.
        /// </summary>
        private async Task<bool> ApplyCustomStockStackAsync(
            IReadOnlyList<PreparedPropertyPageEdit> pages,
            Func<bool>? isHostCurrent,
            Body target,
            Relief.ReliefSettingsComponent source,
            bool enableStack,
            Relief.ReliefStockOutline outline,
            Body[]? drawings)
        {
            // A null host check counts as current; every page must also be current.
            bool IsCurrent() => (isHostCurrent?.Invoke() ?? true)
                && pages.All(page => page.IsCurrent);
            if (!IsCurrent())
            {
                throw new ReliefStockPreparationException(Tr.T("ReliefStack_DraftChanged"));
            }
            // The clone comes from a serialize/deserialize round trip, so projecting pending edits
            // onto it leaves the source component untouched.
            var settings = TELVIBEX.Common.Serialization.Serializer.Deserialize<Relief.ReliefSettingsComponent>(
                TELVIBEX.Common.Serialization.Serializer.Serialize(source)!)!;
            // Each part is validated and then projected onto the clone, matched by the source
            // component's Guid.
            foreach (var part in pages.SelectMany(page => page.Parts))
            {
                part.ValidateBeforeInstall();
                part.ProjectToClone(id => id == source.Guid ? settings : null);
            }
            // These three assignments come after projection because the settings write disables
            // the stack and clears the stock; the clone must keep the real outline and enabled
            // state.
            settings.Enabled = enableStack;
            settings.InstallEditValue(Relief.ReliefSettingsComponent.EditField.StockOutline, outline);
            settings.StockShapeIndex = 3;
            var viewModel = ReliefMarkPanelViewModel.Shared;
            _ApplyingStock = true;
            try
            {
                SetStockDxfStatus(Tr.T("ReliefProgressWindow_Calculating"));
                // The progress window is shown only while the main window is visible. The callback
                // runs when the stack is ready and checks currency once more before installing.
                var result = await viewModel.CreateReliefSliceObjectAsync(
                    customStock: outline.CopyContours(),
                    stockSources: drawings,
                    showProgress: Application.Current?.MainWindow?.IsVisible ?? false,
                    sourceOverride: target,
                    settingsOverride: settings,
                    installPreparedStack: created =>
                    {
                        if (!IsCurrent())
                        {
                            throw new ReliefStockPreparationException(
                                Tr.T("ReliefStack_DraftChanged"));
                        }
                        var append = ModelImportTransaction.PrepareObjectEditAppend(
                            pages[0].Owner, created);
                        PreparedPropertyPageEdit.Apply(pages, IsCurrent, append);
                    });
                // A null result means creation did not finish; the view model's status becomes the
                // exception message.
                if (result == null)
                {
                    throw new ReliefStockPreparationException(viewModel.Status);
                }
                return true;
            }
            finally
            {
                // Reset in finally, so a failed build does not keep blocking Apply. The
                // Calculating status goes back to Ready only for a still-current target.
                _ApplyingStock = false;
                if (_HasCurrentTarget()
                    && StockDxfStatus == Tr.T("ReliefProgressWindow_Calculating"))
                {
                    SetStockDxfStatus(Tr.T("ReliefDxfStock_Ready"));
                }
            }
        }

        /// <summary>
        /// Returns the settings part, plus a stack-side part when the body is already a slice
        /// stack: a DXF stock edit for a written contoured outline, or a stock reset when the stock
        /// goes back to plain.
        /// </summary>
        private PreparedObjectEditPart[] PrepareStockOutlineParts(
            Dictionary<Relief.ReliefSettingsComponent.EditField, object?> writes,
            Body[]? drawings)
        {
            var part = Component!.PrepareObjectEdit(_Owner!, _Body!, writes);
            // A body that is not yet a stack only needs the settings write.
            if (_Body!.Shape is not TELVIBEX.Core.Shapes.ReliefSliceShape slice)
            {
                return new[] { part };
            }
            // When the key is missing, value stays null, which the reset check below relies on.
            if (writes.TryGetValue(Relief.ReliefSettingsComponent.EditField.StockOutline, out var value)
                && value is Relief.ReliefStockOutline outline && outline.HasContours)
            {
                return new[]
                {
                    part,
                    slice.PrepareDxfStockEdit(_Owner!, outline.CopyContours(), drawings),
                };
            }
            // A reset is added when the outline or stock shape index was written and the Draft
            // ends with shape 2 and no contours, for example after ClearStockOutline_Click staged
            // an empty outline.
            if ((value != null
                    || writes.ContainsKey(Relief.ReliefSettingsComponent.EditField.StockShapeIndex))
                && Draft!.StockShapeIndex == 2 && !Draft.StockOutline.HasContours)
            {
                return new[] { part, slice.PrepareStockReset(_Owner!) };
            }
            return new[] { part };
        }

        #endregion

        #region Polishing

        /// <summary>
        /// Bundles everything a polishing creation needs, captured once: a layer capture factory,
        /// the staleness check and the seed curve.
        /// </summary>
        private sealed record PolishingCreation(
            Func<int, ReliefPolishingCapture> Capture,
            Func<bool> IsCurrent,
            Relief.ReliefPolishingCurve Seed);

        /// <summary>
        /// Options for a polishing curve's pen: "current pen" (-1), then the model's pens. If the
        /// stored index is no longer among them, a placeholder is added so it still displays.
        /// </summary>
        internal List<PenOption> GetPolishingPenOptions(int storedIndex)
        {
            var options = new List<PenOption>
            {
                new() { Index = -1, Label = Tr.T("ReliefTree_CurrentPen") },
            };
            var pens = _Owner?.Pens?.Pens;
            if (pens != null)
            {
                foreach (var pen in pens)
                {
                    options.Add(new PenOption
                    {
                        Index = pen.Index,
                        Label = $"{pen.Index}  {pen.Name}",
                    });
                }
            }
            // Example: a stored index 7 with no pen 7 in the model adds an entry built from the
            // ReliefTree_MissingPen format with 7 inserted.
            if (storedIndex >= 0 && options.All(item => item.Index != storedIndex))
            {
                options.Add(new PenOption
                {
                    Index = storedIndex,
                    Label = string.Format(CultureInfo.CurrentCulture,
                        Tr.T("ReliefTree_MissingPen"), storedIndex),
                });
            }
            return options;
        }

        /// <summary>
        /// Returns null when the pen does not resolve, so the page has no inherited values to show.
        /// </summary>
        internal TELVIBEX.Core.Shapes.ObjectEngravingValues? PolishingInheritedBasis(int index)
        {
            if (ReliefMarkPanelViewModel.Shared.ResolveReliefPen(index) != null)
            {
                return AdvancedBasis(index, false);
            }
            return null;
        }

        internal Relief.ReliefPolishingCurve? ReadPolishingDraft(Guid id)
        {
            if (!IsCurrentReliefDraft)
            {
                return null;
            }
            return Draft!.Polishing.Items.FirstOrDefault(item => item.Id == id);
        }

        /// <summary>
        /// One page per curve id, created from the curve as it was first read; Cleanup empties the
        /// cache.
        /// </summary>
        internal ReliefPolishingDraftPage? GetPolishingDraftPage(Guid id)
        {
            var curve = ReadPolishingDraft(id);
            if (curve == null)
            {
                return null;
            }
            // A curve missing from the Draft returns null above, so no page is cached for it.
            if (!_PolishingDraftPages.TryGetValue(id, out var page))
            {
                page = new ReliefPolishingDraftPage(this, curve);
                _PolishingDraftPages.Add(id, page);
            }
            return page;
        }

        /// <summary>
        /// Same optimistic pattern as CommitProgramDraft, applied to the polishing program; only
        /// the Polishing field is written to the component.
        /// </summary>
        internal bool CommitPolishingDraft(
            Relief.ReliefPolishingProgram expected, Relief.ReliefPolishingProgram next)
        {
            if (!IsCurrentReliefDraft || !Draft!.Polishing.Equals(expected))
            {
                return false;
            }
            // The Draft is set first so pages reflect the change; on an exception it is restored
            // only if still holding next.
            var previous = Draft.Polishing;
            Draft.Polishing = next;
            try
            {
                var part = Component!.PrepareObjectEdit(_Owner!, _Body!,
                    new Dictionary<Relief.ReliefSettingsComponent.EditField, object?>
                    {
                        [Relief.ReliefSettingsComponent.EditField.Polishing] = next,
                    });
                if (!part.IsNoOp)
                {
                    ObjectEditTransaction.Apply(_Owner!, new[] { part });
                }
                // False means the transaction did not leave the component holding the requested
                // polishing program.
                return Component.Polishing.Equals(next);
            }
            catch (Exception ex)
            {
                // The failure report passes _Body as its last argument, unlike the program path,
                // which passes null.
                if (ReferenceEquals(Draft?.Polishing, next))
                {
                    Draft!.Polishing = previous;
                }
                Messages.Exception("Polishing object edit failed.", ex, _Body);
                return false;
            }
        }

        /// <summary>
        /// Replaces one curve by id when the Draft's copy still equals what the caller edited, then
        /// commits the whole program through CommitPolishingDraft.
        /// </summary>
        internal bool ApplyPolishingDraft(
            Relief.ReliefPolishingCurve expected, Relief.ReliefPolishingCurve next)
        {
            if (!IsCurrentReliefDraft)
            {
                return false;
            }
            var polishing = Draft!.Polishing;
            // Looked up by the expected curve's id, so a curve removed meanwhile returns false.
            var current = polishing.Items.FirstOrDefault(item => item.Id == expected.Id);
            return current != null && current.Equals(expected)
                && CommitPolishingDraft(polishing, polishing.Replace(current.Id, next));
        }

        /// <summary>
        /// Returns a Draft copy with the changed layer height and the active stock size texts
        /// applied, so polishing capture sees values typed but not yet applied. An invalid entry
        /// sets DraftError and returns null.
        /// </summary>
        internal Relief.ReliefSettingsComponent? CapturePolishingDraft()
        {
            if (!IsCurrentReliefDraft)
            {
                return null;
            }
            var snapshot = Draft!.CreateEditDraft();
            // Layer height is always captured. The stock sizes are captured only when relief is
            // on, X/Y/Z for shape 0 and the size for shape 1, following the same precedence as
            // _IsDraftFieldActive.
            bool Captured(Relief.ReliefSettingsComponent.EditField field)
                => field == Relief.ReliefSettingsComponent.EditField.LayerHeightMm
                    || snapshot.Relief
                    && (snapshot.StockShapeIndex == 0
                            && field is Relief.ReliefSettingsComponent.EditField.StockXMm
                                or Relief.ReliefSettingsComponent.EditField.StockYMm
                                or Relief.ReliefSettingsComponent.EditField.StockZMm
                        || snapshot.StockShapeIndex == 1
                            && field == Relief.ReliefSettingsComponent.EditField.StockSizeMm);
            // Unchanged text keeps the copy's Draft value; only edited boxes are parsed.
            foreach (var (input, field) in _Inputs.Where(pair => Captured(pair.Value)))
            {
                if (input.Text == _TextBaseline[input]) continue;
                if (!_TryReadNumber(input.Text, out var number))
                {
                    DraftError = Tr.T("ReliefProperty_InvalidDraft");
                    RaisePropertyChanged(nameof(DraftError));
                    return null;
                }
                snapshot.InstallEditValue(field,
                    Relief.ReliefSettingsComponent.NormalizeEditValue(field, number));
            }
            return snapshot;
        }

        /// <summary>
        /// Surface projection needs mesh data: from the stack's source for a slice stack, otherwise
        /// from a mesh body.
        /// </summary>
        internal bool CanProjectPolishing
        {
            get
            {
                if (_Body?.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape slice)
                {
                    return slice.Source?.MeshData != null;
                }
                return _Body?.Shape?.ShapeType == Shapes.ShapeType.Mesh;
            }
        }

        /// <summary>
        /// Captures the Draft snapshot, body placement, polishing program and a seed curve, and
        /// returns a request whose staleness check compares against all of them.
        /// </summary>
        private PolishingCreation? PreparePolishingCreation()
        {
            if (!IsCurrentReliefDraft)
            {
                return null;
            }
            var snapshot = CapturePolishingDraft();
            if (snapshot == null)
            {
                return null;
            }
            var draft = Draft!;
            var polishing = draft.Polishing;
            int lifetime = _Lifetime;
            var shape = _Body!.Shape;
            var position = _Body.Position;
            var rotation = _Body.Rotation;
            // The basis is resolved without the shape and for pen -1, so the seed carries
            // pen-level values only.
            var basis = AdvancedBasis(-1, false);
            bool surface = CanProjectPolishing;
            // The seed processes outline and fill, fill first, with no per-field overrides.
            var parameters = basis;
            parameters.Outline = true;
            parameters.Fill = true;
            parameters.FillFirst = true;
            parameters.Overrides = Shapes.ObjectProcessField.None;
            // The name numbers the new curve after the existing ones: with two curves the format
            // gets 3. A surface-projected curve stages every layer with no finish pass; otherwise
            // StageInterval is 0 with a finish pass.
            var seed = new Relief.ReliefPolishingCurve
            {
                Name = string.Format(CultureInfo.CurrentCulture,
                    Tr.T("ReliefTree_PolishingName"), polishing.Items.Count + 1),
                Parameters = parameters,
                HatchMm = snapshot.HatchMm,
                FillPattern = (Relief.ReliefFillPattern)snapshot.FillPatternIndex,
                AutoConnectMm = 0d,
                SpotSizeMm = 0.05,
                ProjectToModel = surface,
                StageInterval = surface ? 1 : 0,
                FinishPass = !surface,
            };
            // Any change to the lifetime, target, Draft instance, body shape, position, rotation
            // or polishing program makes the request stale.
            bool IsCurrent() => lifetime == _Lifetime
                && _HasCurrentTarget()
                && ReferenceEquals(Draft, draft)
                && ReferenceEquals(_Body!.Shape, shape)
                && _Body.Position.Equals(position)
                && _Body.Rotation.Equals(rotation)
                && draft.Polishing.Equals(polishing);
            return new PolishingCreation(
                layer =>
                {
                    if (!IsCurrent())
                    {
                        throw new InvalidOperationException(Tr.T("ReliefTree_Changed"));
                    }
                    return ReliefMarkPanelViewModel.Shared.CapturePolishingLayer(
                        _Body!, layer, snapshot, surface);
                },
                IsCurrent,
                seed);
        }

        /// <summary>
        /// Opens a window that picks a layer and stages a curve into the Draft; unlike
        /// AddPolishingAtDisplayedLayerAsync it does not commit to the component.
        /// </summary>
        internal ReliefPolishingCreateWindow? CreatePolishingEditor()
        {
            // Refused while a section is generating, since both paths seed from the same polishing
            // program.
            if (_polishingCreation != null)
            {
                return null;
            }
            var request = PreparePolishingCreation();
            if (request == null)
            {
                return null;
            }
            // The window receives the capture factory and staleness check; its callback appends
            // the curve only while the request is still current.
            return new ReliefPolishingCreateWindow(
                request.Capture,
                request.Seed,
                request.IsCurrent,
                curve =>
                {
                    if (!request.IsCurrent())
                    {
                        return false;
                    }
                    // Add returns a new program, which replaces the Draft's value as a whole.
                    Draft!.Polishing = Draft.Polishing.Add(curve);
                    return true;
                });
        }

        /// <summary>
        /// Signals the running generation and clears the status. The field itself is reset by that
        /// method's finally once it unwinds.
        /// </summary>
        private void CancelPolishingCreation()
        {
            _polishingCreation?.Cancel();
            ShowPolishingStatus("");
        }

        /// <summary>
        /// An empty text hides the status line; any other text shows it.
        /// </summary>
        private void ShowPolishingStatus(string text)
        {
            // The named status element can be null, for example when Cleanup runs before
            // InitializeComponent.
            if (PolishingCreationStatus == null)
            {
                return;
            }
            PolishingCreationStatus.Text = text;
            PolishingCreationStatus.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Generates a polishing section at the layer on display, commits it straight to the
        /// component, and reports progress and failures in the status line. Returns true only when
        /// the commit succeeded.
        /// </summary>
        internal async Task<bool> AddPolishingAtDisplayedLayerAsync(
            ReliefPolishingSchedule? schedule = null)
        {
            if (_polishingCreation != null)
            {
                return false;
            }
            var request = PreparePolishingCreation();
            if (request == null)
            {
                return false;
            }
            // A non-stack body has no displayed layer, so layer 1 is used.
            int layer = _Body!.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape slice ? slice.DisplayLayer : 1;
            using var cancellation = new CancellationTokenSource();
            // Published as the single-flight guard and as the target of CancelPolishingCreation.
            _polishingCreation = cancellation;
            ShowPolishingStatus(Tr.T("ReliefTree_Generating"));
            try
            {
                using var capture = request.Capture(layer);
                // The capture is built synchronously on this thread; only Generate runs on the
                // thread pool, and the capture is disposed when the try block exits.
                var plane = await Task.Run(
                    () => capture.Generate(cancellation.Token), cancellation.Token);
                // A cancel or target change during generation discards the plane without any
                // status change.
                if (cancellation.IsCancellationRequested || !request.IsCurrent())
                {
                    return false;
                }
                // The seed's schedule holds unless the caller chose one; the plane comes from this
                // generation.
                var curve = request.Seed with { Plane = plane };
                if (schedule is { } chosen)
                {
                    curve = curve with
                    {
                        StageInterval = chosen.StageInterval,
                        FinishPass = chosen.FinishPass,
                    };
                }
                var polishing = Draft!.Polishing;
                // Commits against the polishing program read just now. A concurrent change makes
                // the commit fail and shows the Changed status.
                if (!CommitPolishingDraft(polishing, polishing.Add(curve)))
                {
                    ShowPolishingStatus(Tr.T("ReliefTree_Changed"));
                    return false;
                }
                ShowPolishingStatus("");
                return true;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only a cancellation of this operation's own token is swallowed quietly; any
                // other OperationCanceledException is reported like a failure by the next catch.
                return false;
            }
            catch (Exception ex)
            {
                Messages.Exception("Polishing section generation failed.", ex, null);
                if (request.IsCurrent())
                {
                    ShowPolishingStatus(ex.Message);
                }
                return false;
            }
            finally
            {
                _polishingCreation = null;
            }
        }

        /// <summary>
        /// The options window starts from the last curve's schedule, or the default schedule when
        /// there are none. The button stays disabled until the generation finishes or fails.
        /// </summary>
        private async void CreatePolishing_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || _polishingCreation != null || !_HasCurrentTarget())
            {
                return;
            }
            // The check above has already confirmed a live target, so Draft is set here.
            var last = Draft!.Polishing.Items.LastOrDefault();
            ReliefPolishingSchedule schedule = last != null
                ? new ReliefPolishingSchedule(last.StageInterval, last.FinishPass)
                : default;
            var options = new ReliefPolishingOptionsWindow(CanProjectPolishing, schedule);
            var owner = Window.GetWindow(this);
            if (owner != null)
            {
                options.Owner = owner;
            }
            if (options.ShowDialog() != true)
            {
                return;
            }
            // Re-enabled in finally, so an exception from the generation cannot leave the button
            // dead.
            button.IsEnabled = false;
            try
            {
                await AddPolishingAtDisplayedLayerAsync(options.Schedule);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Modal; the window itself stages the curve through the callback from
        /// CreatePolishingEditor.
        /// </summary>
        private void ChoosePolishingLayer_Click(object sender, RoutedEventArgs e)
        {
            var editor = CreatePolishingEditor();
            if (editor == null)
            {
                return;
            }
            var owner = Window.GetWindow(this);
            if (owner != null)
            {
                editor.Owner = owner;
            }
            editor.ShowDialog();
        }

        #endregion

        #region PropertyPanel contract

        /// <summary>
        /// The order matters: the Draft and pen options must exist before InitializeComponent so
        /// the first bindings resolve, and inputs can only be captured after the controls exist.
        /// Initialize expects a ReliefSettingsComponent instance.
        /// </summary>
        public override void Initialize(TELVIBEX.Common.BaseObject instance)
        {
            Component = instance as Relief.ReliefSettingsComponent;
            _Context = InteractiveContext.Current;
            _Owner = (Component?.Owner as Body)?.Model;
            _Body = Component?.Owner as Body;
            _Controller = _Context?.WorkspaceController;
            _Selection = _Context?.WorkspaceController?.Selection?
                .SelectedEntities.Cast<object>().ToArray() ?? Array.Empty<object>();
            Draft = Component?.CreateEditDraft();
            _BuildPenOptions();
            // Builds the controls whose bindings read Draft.* and CleaningPenOptions.
            InitializeComponent();
            // Needs the controls created above; it reads each box's binding path.
            _CaptureNumberInputs();
            // Replaces the Draft created above with a fresh one, captures the value baseline and
            // records the text each box shows as its baseline.
            _ResetDraft(resetProcessingPlan: true);
            // Subscribed after the baselines exist, because _ComponentChanged indexes them by
            // field and by input.
            Component!.PropertyChanged += _ComponentChanged;
            if (_Body != null)
            {
                _Body.PropertyChanged += LayerCountBodyChanged;
            }
            // Static event covering all shapes; Cleanup must remove it, or the shape class would
            // keep this panel alive.
            TELVIBEX.Core.Shapes.Shape.ShapeChanged += LayerCountShapeChanged;
        }

        /// <summary>
        /// Undoes Initialize: event subscriptions are removed, pending tools and reads cancelled,
        /// caches and baselines emptied, and every target reference dropped.
        /// </summary>
        public override void Cleanup()
        {
            // Incremented first, so any callback that checks the lifetime during the cancellations
            // below already sees the panel as stale.
            _Lifetime++;
            CancelStockOutlinePick();
            CancelPolishingCreation();
            CancelStockDxfRead();
            if (Component != null) Component.PropertyChanged -= _ComponentChanged;
            if (_Body != null) _Body.PropertyChanged -= LayerCountBodyChanged;
            TELVIBEX.Core.Shapes.Shape.ShapeChanged -= LayerCountShapeChanged;
            _LayerCountModelHeight = null;
            _PickedStockDrawing = null;
            _Inputs.Clear();
            _TextBaseline.Clear();
            _Baseline.Clear();
            _AdvancedDraftPages.Clear();
            _PolishingDraftPages.Clear();
            Draft = null;
            Component = null; _Body = null; _Owner = null; _Context = null;
            _Controller = null; _Selection = Array.Empty<object>();
        }

        #endregion

        #region Draft

        /// <summary>
        /// Raises a change only when a different instance is set; assigning the same component
        /// again is silent.
        /// </summary>
        public Relief.ReliefSettingsComponent? Component
        {
            get => _Component;
            set
            {
                if (!ReferenceEquals(_Component, value))
                {
                    _Component = value;
                    RaisePropertyChanged(nameof(Component));
                }
            }
        }

        private Relief.ReliefSettingsComponent? _Component;

        // A page-local copy of the settings under edit.
        public Relief.ReliefSettingsComponent? Draft { get; private set; }
        /// <summary>
        /// Set by _TryReadDraft, preparation failures and stock actions; some paths raise the
        /// change notification separately, after setting it.
        /// </summary>
        public string? DraftError { get; private set; }

        /// <summary>The last draft rejection, reported as the apply-failure
        /// detail.</summary>
        internal override string? ApplyFailureDetail => DraftError;

        /// <summary>
        /// Suppress XAML-refresh-driven commits: explicit Apply collects values
        /// directly from the editable controls, so the whole-panel refresh that
        /// opening/closing a picker causes must not commit controls whose
        /// bindings still hold the loaded model values.
        /// </summary>
        protected override void OnSourceUpdated(object? sender, DataTransferEventArgs e)
        {
            // No direct control commits in this panel.
        }

        /// <summary>
        /// Depth-first, pre-order walk of the logical tree; children that are not
        /// DependencyObjects, such as plain strings, are skipped.
        /// </summary>
        private static IEnumerable<DependencyObject> Children(DependencyObject root)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                yield return child;
                foreach (var grandChild in Children(child)) yield return grandChild;
            }
        }

        /// <summary>
        /// Maps each TextBox whose Text binding path is "Draft." followed by an EditField name. For
        /// example "Draft.HatchMm" gives EditField.HatchMm after the six-character prefix is
        /// removed.
        /// </summary>
        private void _CaptureNumberInputs()
        {
            foreach (var input in Children(this).OfType<TextBox>())
            {
                var path = input.GetBindingExpression(TextBox.TextProperty)
                    ?.ParentBinding?.Path?.Path;
                // Boxes with other paths, no binding, or an unknown field name are left out and
                // are never parsed on Apply.
                if (path?.StartsWith("Draft.", StringComparison.Ordinal) != true
                    || !Enum.TryParse(path.Substring(6),
                        out Relief.ReliefSettingsComponent.EditField field)) continue;
                _Inputs.Add(input, field);
            }
        }

        /// <summary>
        /// A target is current only if three layers hold: the same context, document and
        /// controller; the same body and component instances still live in the model; and the same
        /// selection in the same order.
        /// </summary>
        private bool _HasCurrentTarget()
        {
            // These are reference comparisons, so a reopened document or a new controller counts
            // as a different target even when it looks the same.
            if (Component == null || _Owner == null
                || !ReferenceEquals(_Context, InteractiveContext.Current)
                || !ReferenceEquals(_Context?.Document, _Owner)
                || !ReferenceEquals(_Context?.WorkspaceController, _Controller))
            {
                return false;
            }
            // Delete/insert can recreate hosts for the same reference sets.
            // The older and current Relief settings then only compare equal;
            // keep edits bound to the live body and component instance.
            if (_Body?.Model != _Owner
                || !_Owner.Contains(_Body)
                || !ReferenceEquals(_Owner.FindInstance(_Body.Guid), _Body)
                || !ReferenceEquals(_Body.FindComponent<Relief.ReliefSettingsComponent>(), Component)
                || !ReferenceEquals(_Owner.FindInstance(Component.Guid), Component))
            {
                return false;
            }
            // SequenceEqual is order-sensitive, so reselecting the same objects in another order
            // also ends the target.
            var selection = _Context?.WorkspaceController?.Selection;
            return selection != null
                && _Selection.SequenceEqual(selection.SelectedEntities.Cast<object>());
        }

        /// <summary>
        /// Discards every pending edit and starts over from the committed component.
        /// resetProcessingPlan chooses between replacing the plan rows and refreshing them in
        /// place.
        /// </summary>
        private void _ResetDraft(bool resetProcessingPlan = true)
        {
            if (Component == null) return;
            // A new Draft invalidates any picked stock drawing.
            // A staged file result targeted the old Draft instance too.
            CancelStockOutlinePick();
            CancelPolishingCreation();
            CancelStockDxfRead();
            _PickedStockDrawing = null;
            // A new instance, not a refresh: snapshots that hold the old Draft by reference become
            // stale.
            Draft = Component.CreateEditDraft();
            _Baseline = Component.CaptureEditValues();
            // Raised before the text update below, so UpdateTarget reads from the new Draft.
            RaisePropertyChanged(nameof(Draft));
            foreach (var input in _Inputs.Keys)
            {
                input.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                // The text baseline is recorded after the update, so it matches exactly what the
                // box shows, including formatting.
                _TextBaseline[input] = input.Text;
            }
            RaisePropertyChanged(nameof(EstimatedLayerCountText));
            if (resetProcessingPlan)
            {
                // Target changes replace rows; ordinary notifications keep
                // the operator's focused row editors.
                ProcessingPlanPage?.ResetRows();
            }
            else
            {
                ProcessingPlanPage?.RefreshRows();
            }
            DraftError = null;
            RaisePropertyChanged(nameof(DraftError));
        }

        /// <summary>
        /// Handles changes made to the committed component by other writers, such as undo/redo.
        /// Pristine fields follow the new value; fields with their own edits keep them.
        /// </summary>
        private void _ComponentChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_Applying || !_HasCurrentTarget() || !ReferenceEquals(sender, Component)) return;
            // Other writers can replace the committed undo/validation
            // baseline. Rebase only pristine fields and retain any field
            // with an independent edit.
            foreach (var committed in Component.CaptureEditValues())
            {
                var field = committed.Key;
                object? value = committed.Value;
                // A field is pristine when its Draft value still equals the old baseline and none
                // of its boxes has changed text.
                bool draftChanged = !Equals(Draft!.ReadEditValue(field), _Baseline[field]);
                var editors = _Inputs.Where(pair => pair.Value == field).Select(pair => pair.Key).ToArray();
                // Example: the operator typed a new hatch spacing, then an undo changes the layer
                // height. The layer height is pristine and takes the new value, while the hatch
                // text stays.
                bool textChanged = editors.Any(input => input.Text != _TextBaseline[input]);
                if (!draftChanged && !textChanged)
                {
                    // Pristine field: take the committed value into the draft
                    // and rebase its visible text.
                    Draft!.InstallEditValue(field, value);
                    Draft.PublishEditValue(field);
                    foreach (var input in editors)
                    {
                        input.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        _TextBaseline[input] = input.Text;
                    }
                }
                // The baseline moves for every field, edited or not, so a kept edit is compared
                // with the newest committed value on Apply.
                _Baseline[field] = value;
            }
            RaisePropertyChanged(nameof(EstimatedLayerCountText));
            // Plan rows are local draft data too. Reflect external undo/redo
            // in the visible rows while preserving focused row editors.
            ProcessingPlanPage?.RefreshRows();
        }

        /// <summary>
        /// Tries the current culture first, then the invariant one. Under a comma-decimal culture
        /// "0,05" parses first time, while "0.05" fails there (Float has no group separators) and
        /// then parses invariantly as 0.05. NaN and infinities are rejected.
        /// </summary>
        private static bool _TryReadNumber(string? text, out double number)
        {
            return (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture,
                    out number) || double.TryParse(text, NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out number))
                && double.IsFinite(number);
        }

        /// <summary>
        /// Collects the writes for Apply: Draft values that differ from the baseline, then parsed
        /// text from edited boxes, then the plan rows. The first problem sets DraftError and
        /// returns false; callers raise the notification.
        /// </summary>
        private bool _TryReadDraft(
            out Dictionary<Relief.ReliefSettingsComponent.EditField, object?> writes,
            bool includeProcessingPlan)
        {
            writes = new();
            if (!_HasCurrentTarget())
            {
                DraftError = Tr.T("ObjEng_TargetGone");
                return false;
            }
            // A DXF read in progress blocks Apply; ClearPendingStockApplyError removes this
            // message when the read ends.
            if (IsStockDxfLoading)
            {
                DraftError = Tr.T("ReliefDxfStock_ApplyPending");
                return false;
            }
            if (_ApplyingStock)
            {
                DraftError = Tr.T("ReliefStack_CreateBusy");
                return false;
            }
            // Draft-level edits, such as check boxes or staged outlines, enter here; for a field
            // that also has an edited box, the parsed text below overwrites the entry.
            foreach (var (field, value) in Draft!.CaptureEditValues())
            {
                if (!Equals(value, _Baseline[field])) writes[field] = value;
            }
            foreach (var (input, field) in _Inputs)
            {
                // The Custom Stock sizing fields are hidden whenever the
                // Height Source is a custom or DXF stock — a hidden
                // control's leftover text must not block Apply.
                if ((Draft.StockShapeIndex == 2 || Draft.StockShapeIndex == 3)
                    && field is Relief.ReliefSettingsComponent.EditField.StockXMm
                        or Relief.ReliefSettingsComponent.EditField.StockYMm
                        or Relief.ReliefSettingsComponent.EditField.StockZMm
                        or Relief.ReliefSettingsComponent.EditField.StockSizeMm)
                {
                    continue;
                }
                // Text equal to its load baseline is not parsed, so a box the operator never
                // touched cannot block Apply.
                if (input.Text == _TextBaseline[input]) continue;
                string text = (input.Text ?? "").Trim();
                object parsed;
                if (Relief.ReliefSettingsComponent.EditValueType(field) == typeof(int))
                {
                    // A blank layer start or end is written as 0; blank text in any other integer
                    // field fails parsing.
                    if (text.Length == 0
                        && field is Relief.ReliefSettingsComponent.EditField.LayerStartN
                            or Relief.ReliefSettingsComponent.EditField.LayerEndN)
                    {
                        parsed = 0;
                    }
                    else
                    {
                        if (!int.TryParse(text, NumberStyles.Integer,
                            CultureInfo.CurrentCulture, out var number))
                        {
                            // A hidden/irrelevant field with a stale partial
                            // entry must not block every setting.
                            if (!_IsDraftFieldActive(field)) continue;
                            DraftError = _InvalidDraftNumber(input, field);
                            return false;
                        }
                        parsed = number;
                    }
                }
                else if (_TryReadNumber(text, out var number)) parsed = number;
                else
                {
                    // A hidden/irrelevant field with a stale partial entry
                    // must not block EVERY setting.
                    if (!_IsDraftFieldActive(field)) continue;
                    DraftError = _InvalidDraftNumber(input, field);
                    return false;
                }
                writes[field] = parsed;
            }
            // The plan is read only for paths that include it; its rows become a Program write
            // only when they differ from the committed baseline.
            if (includeProcessingPlan && ProcessingPlanPage != null)
            {
                // Add the plan rows only when they differ from the committed
                // program.
                if (!ProcessingPlanPage.TryReadProgram(
                        out var programAndLayer, out string error))
                {
                    DraftError = error;
                    return false;
                }
                else if (!programAndLayer.Equals(
                    _Baseline[Relief.ReliefSettingsComponent.EditField.Program]))
                    writes[Relief.ReliefSettingsComponent.EditField.Program] =
                        programAndLayer;
            }
            DraftError = null;
            return true;
        }

        // Input-specific wording for the one concrete reason an Apply can be
        // rejected.
        private static string _InvalidDraftNumber(
            TextBox input, Relief.ReliefSettingsComponent.EditField field)
        {
            // Picks a label for the field, or falls back to the box's ToolTip when that is a
            // string; without any label only the generic invalid text is returned.
            var name = field switch
            {
                Relief.ReliefSettingsComponent.EditField.LayerHeightMm =>
                    Tr.T("ReliefProperty_CutLayerHeightLabel"),
                Relief.ReliefSettingsComponent.EditField.HatchMm =>
                    Tr.T("Wizard_HatchSpacing"),
                Relief.ReliefSettingsComponent.EditField.AngleIncDeg =>
                    Tr.T("ReliefProperty_IncrementLabel"),
                Relief.ReliefSettingsComponent.EditField.MoveEveryNLayers
                    or Relief.ReliefSettingsComponent.EditField.MechanicalZStepMm =>
                    Tr.T("ReliefProperty_ZStepLabel"),
                Relief.ReliefSettingsComponent.EditField.CleaningEveryNLayers =>
                    Tr.T("ReliefProperty_CleanEvery"),
                Relief.ReliefSettingsComponent.EditField.CleaningHatchMm =>
                    Tr.T("ReliefProperty_FillSpacing"),
                Relief.ReliefSettingsComponent.EditField.StockXMm => "X (mm)",
                Relief.ReliefSettingsComponent.EditField.StockYMm => "Y (mm)",
                Relief.ReliefSettingsComponent.EditField.StockZMm => "Z (mm)",
                Relief.ReliefSettingsComponent.EditField.StockSizeMm =>
                    Tr.T("Relief_Lbl_Diameter"),
                Relief.ReliefSettingsComponent.EditField.CleaningPasses =>
                    Tr.T("ReliefProperty_CleanPasses"),
                Relief.ReliefSettingsComponent.EditField.CleaningRadiusMm =>
                    Tr.T("ReliefProperty_ManualRadius"),
                Relief.ReliefSettingsComponent.EditField.CleaningAngleDeg =>
                    Tr.T("ReliefProperty_CleanAngle"),
                Relief.ReliefSettingsComponent.EditField.LayerStartN
                    or Relief.ReliefSettingsComponent.EditField.LayerEndN
                    => Tr.T("ReliefProperty_LayerRange"),
                _ => input.ToolTip as string,
            };
            string invalid = Tr.T("ReliefProperty_InvalidDraft");
            // Example: a bad Y entry reads "Y (mm) · " followed by the ReliefProperty_InvalidDraft
            // text.
            return string.IsNullOrWhiteSpace(name) ? invalid : $"{name} · {invalid}";
        }

        /// <summary>
        /// The property page host's path, which includes the processing plan rows.
        /// </summary>
        internal override bool TryPrepareObjectEdit(
            out PreparedPropertyPageEdit? edit)
        {
            return _TryPrepareObjectEdit(out edit, true);
        }

        /// <summary>
        /// Turns the current Draft into a prepared edit, together with a snapshot-based liveness
        /// check. It swaps in a stack build when NeedsCustomStockStack says so, and reports
        /// preparation errors through DraftError.
        /// </summary>
        private bool _TryPrepareObjectEdit(
            out PreparedPropertyPageEdit? edit,
            bool includeProcessingPlan,
            bool applySavedOutline = false)
        {
            edit = null;
            if (!_TryReadDraft(out var writes, includeProcessingPlan))
            {
                RaisePropertyChanged(nameof(DraftError));
                return false;
            }

            // Everything the edit depends on is snapshotted here: lifetime, selection revision,
            // the Draft instance and values, every box's text, the picked drawing and the plan
            // rows.
            int lifetime = _Lifetime;
            int selectionRevision = _Controller!.Selection.SelectionRevision;
            // Snapshot the exact Draft instance. Liveness rejects a replaced,
            // rebound or browsed-away model before the transaction touches it.
            var draft = Draft!;
            var values = draft.CaptureEditValues();
            var texts = _Inputs.Keys.ToDictionary(input => input, input => input.Text);
            var picked = _PickedStockDrawing;
            var plan = includeProcessingPlan ? ProcessingPlanPage : null;
            var ranges = plan?.SnapshotRows();
            // The check runs again later, before and during the apply; any typing, Draft change,
            // pick, reselection or plan row edit in the meantime cancels the edit.
            bool IsCurrent()
            {
                if (lifetime != _Lifetime || !ReferenceEquals(Draft, draft)
                    || !_HasCurrentTarget()
                    || _Controller!.Selection.SelectionRevision != selectionRevision
                    || !ReferenceEquals(picked, _PickedStockDrawing)
                    || !values.All(pair => Equals(
                        Draft!.ReadEditValue(pair.Key), pair.Value))
                    || !texts.All(pair => pair.Key.Text == pair.Value)
                    || ranges != null
                    && (!ReferenceEquals(ProcessingPlanPage, plan)
                    || !ranges.SequenceEqual(plan!.SnapshotRows())))
                {
                    return false;
                }
                return true;
            }
            try
            {
                var target = _Body!;
                var source = Component!;
                var outline = writes.GetValueOrDefault(
                    Relief.ReliefSettingsComponent.EditField.StockOutline)
                    as Relief.ReliefStockOutline;
                Body[]? drawings = null;
                // A picked drawing is used only for stock shape 3 with relief on. It must still
                // belong to this model and yield closed areas; otherwise preparation fails with
                // the select-closed message.
                if (picked != null && draft.Relief
                    && draft.StockShapeIndex == 3)
                {
                    // Contains together with the Model reference check ensures the drawing was not
                    // moved to, or deleted from, another model.
                    if (!_Owner!.Contains(picked)
                        || !ReferenceEquals(picked.Model, _Owner)
                        || !Shapes.ManagedVectorUnionTool.TryCaptureStockArea(
                            new[] { picked }, out var areas, out _))
                    {
                        throw new ReliefStockPreparationException(
                            Tr.T("ReliefStack_SelectClosed"));
                    }
                    drawings = new[] { picked };
                    // Match successful file staging: status and undo identify
                    // the actual contour write.
                    outline = new Relief.ReliefStockOutline(
                        string.Empty, areas!.Select(ring => ring.Coordinates).ToArray());
                    writes[Relief.ReliefSettingsComponent.EditField.StockOutline] =
                        outline;
                }
                // This decision uses the writes as they now stand, including the outline
                // recaptured from a picked drawing.
                bool stack = NeedsCustomStockStack(writes, applySavedOutline);
                if (stack)
                {
                    // With no outline write, the stack reuses the Draft's saved outline.
                    if (outline == null) outline = draft.StockOutline;
                    // The settings edit clears the stock; the stack build
                    // installs the outline on its own copy of the settings.
                    writes[Relief.ReliefSettingsComponent.EditField.Enabled] = false;
                    writes[Relief.ReliefSettingsComponent.EditField.StockOutline] =
                        Relief.ReliefStockOutline.Empty;
                    writes[Relief.ReliefSettingsComponent.EditField.StockShapeIndex] = 2;
                }

                // The settings part is prepared from the rewritten writes, so in the stack case
                // the component ends disabled with plain stock.
                var parts = PrepareStockOutlineParts(writes, drawings);

                // The enter callback guards re-entry through _Applying. The completion callback
                // resets the Draft only if the edit is still current, then reports an applied
                // contoured outline with its ring count.
                edit = new PreparedPropertyPageEdit(
                    this,
                    _Owner!,
                    parts,
                    IsCurrent,
                    () => PreparedPropertyPageEdit.Enter(
                        () => _Applying,
                        value => _Applying = value),
                    () =>
                    {
                        // A stale completion leaves the newer page state alone.
                        if (!IsCurrent())
                        {
                            return;
                        }
                        _ResetDraft(resetProcessingPlan: includeProcessingPlan);
                        if (outline != null && outline.HasContours)
                        {
                            SetStockDxfStatus(Tr.T("ReliefDxfStock_Applied"));
                            HardwareRuntimeLog.Write("Relief.StockFile.Applied",
                                data: new Dictionary<string, object?>
                                    { ["rings"] = outline.RingCount });
                        }
                    });
                // The enabled state is captured now, because the settings write above disables the
                // component before the stack build reads it.
                if (stack)
                {
                    bool enableStack = draft.Enabled;
                    edit.PrepareAndApplyAsync = (pages, isHostCurrent) =>
                        ApplyCustomStockStackAsync(pages, isHostCurrent,
                            target, source, enableStack, outline!, drawings);
                }
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException
                or InvalidOperationException)
            {
                HardwareRuntimeLog.Write(
                    "UI.Relief.PrepareApplyFailed", data: null, exception: ex);
                // Stock preparation errors show their own message; other failures while an outline
                // is being written show the generic DXF apply message.
                DraftError = ex is ReliefStockPreparationException
                    ? ex.Message
                    : writes.ContainsKey(Relief.ReliefSettingsComponent.EditField.StockOutline)
                    ? Tr.T("ReliefDxfStock_ApplyInvalid")
                    : OperatorErrorText.Format(ex);
                RaisePropertyChanged(nameof(DraftError));
                return false;
            }
        }

        /// <summary>Applies the settings draft; the processing plan rows are
        /// not included.</summary>
        private void ApplyDraft_Click(object sender, RoutedEventArgs e)
        {
            // Routes through ApplyPendingChanges, which leaves the plan rows out.
            ApplyPendingChanges();
        }

        // Applies the settings and any staged custom stock stack; a rejected
        // draft is logged, a failure is shown on the still-current page.
        public override async void ApplyPendingChanges()
        {
            // Refused during an apply or a stack build; the Draft is captured so a late error is
            // shown only on the same page.
            if (_Applying || _ApplyingStock) return;
            var draft = Draft;
            try
            {
                // applySavedOutline lets an Apply with no other change still rebuild the stack
                // from a saved outline.
                if (_TryPrepareObjectEdit(out var edit, includeProcessingPlan: false,
                        applySavedOutline: true))
                {
                    await PreparedPropertyPageEdit.ApplyAsync(
                        new[] { edit! }, null);
                }
                else
                    HardwareRuntimeLog.Write(
                        "UI.Relief.ApplyRejected", DraftError);
            }
            catch (OperationCanceledException)
            {
                // Superseded work: leave the current page's status alone.
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write(
                    "UI.Relief.ApplyFailed", data: null, exception: ex);
                // An error reaches DraftError only while the same Draft and target are current;
                // otherwise it is just logged.
                if (_HasCurrentTarget() && ReferenceEquals(draft, Draft))
                {
                    DraftError = ex is ReliefStockPreparationException
                        or Relief.ReliefOpenModelContourException
                        ? ex.Message : OperatorErrorText.Format(ex);
                    RaisePropertyChanged(nameof(DraftError));
                }
            }
        }

        // Roll Draft (and through it, the Clean/Fill tabs) back to committed.
        private void CancelDraft_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the plan row editors and refreshes them in place; refused during an apply or
            // for a stale target.
            if (!_Applying && _HasCurrentTarget()) _ResetDraft(resetProcessingPlan: false);
        }

        #endregion
    }
}
