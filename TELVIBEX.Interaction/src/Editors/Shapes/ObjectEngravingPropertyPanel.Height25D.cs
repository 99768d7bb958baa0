/*
 * Manages the 2.5D tab of the object engraving panel: an enable flag, a process height and a
 * passes value edited there are written back to every targeted shape source. Edits are held as
 * drafts and compared with baselines that are rebased from the sources. Drafts are committed
 * through ObjectEditTransaction when the tab, panel or window is left, on F2, Enter or Escape, or
 * by the static flush. Otherwise they are kept per model in HeightDrafts, under a key built from
 * the target GUIDs, so a later panel on the same targets can restore them. A save that cannot run
 * during an apply is queued on the dispatcher and dropped if the model changes first. After each
 * step that raises events, the code compares _EditLifetime and _Source, because handlers can
 * retarget the panel midway.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class ObjectEngravingPropertyPanel
    {
        /// <summary>
        /// Writes a general preset into the panel through a PresetInstallJournal. It returns false
        /// if the preset fails validation, the panel is no longer current, or the draft state has
        /// moved since before was taken. It also returns false if any journal step fails; a failed
        /// install on the same page is rolled back. samePage and current are re-asked during the
        /// install, because property notifications can switch the page or target partway through.
        /// </summary>
        private bool InstallGeneralPreset(
            ObjectEngravingPreset preset,
            GeneralDraftState before,
            Func<bool> samePage,
            Func<bool> current)
        {
            // Validation runs before any state is touched, so a preset that throws here leaves the
            // panel unchanged.
            preset.Validate();
            if (!current() || !before.Matches(this))
                return false;
            var parameters = new Dictionary<ObjectProcessField, double>
            {
                [ObjectProcessField.Speed] = preset.Speed,
                [ObjectProcessField.Power] = preset.Power,
                [ObjectProcessField.Frequency] = preset.Frequency,
                [ObjectProcessField.PulseWidth] = preset.PulseWidth,
                [ObjectProcessField.Passes] = preset.Passes,
                [ObjectProcessField.CarvingsPasses] = preset.CarvingsPasses,
                [ObjectProcessField.PointTime] = preset.PointTime
            };
            // Both restore delegates are published in fields so that Remember25DDraft, if reached
            // while the install runs, replays the pre-install draft instead of recording the
            // half-installed values.
            Action restorePasses = CaptureGeneralPreset25DDraft();
            Action restoreProgram = CapturePresetProgramRestore();
            _RememberPresetProgramDraft = restoreProgram;
            _RememberPreset25DDraft = restorePasses;
            var installation = new PresetInstallJournal(this, samePage, current);
            // The prior _Loading value is kept so the finally block puts it back instead of
            // forcing it to false.
            bool passesAcknowledged = _Loading;
            bool committed = false;
            // While _Loading is set, Observe25DInput ignores the Passes writes and Save25DOnLeave
            // refuses to run, so preset values are never taken as a user 2.5D edit.
            _InstallingGeneralPreset = true;
            _Loading = true;
            try
            {
                // Order matters: the journal first clears any reset and 2.5D passes state, marks
                // every process field as explicit, then sets the outline and fill flags. Any false
                // result means the page or target changed, and the whole install stops.
                if (!installation.Set(installation.Reset, false)
                    || !installation.Set(installation.Passes25D, false)
                    || !installation.Set(installation.Explicit, ObjectProcessField.All)
                    || !installation.Set<bool?>(installation.Outline, preset.Outline)
                    || !installation.Set<bool?>(installation.Fill, preset.Fill)
                    || !installation.Set<bool?>(installation.First, preset.FillFirst))
                    return false;
                // Backing values are all written before any input box is touched, so input-change
                // handlers see the new preset values instead of a mix of old and new.
                foreach (var pair in parameters)
                    if (!installation.SetBacking(pair.Key, pair.Value))
                        return false;
                foreach (var pair in parameters)
                    if (!installation.SetInput(pair.Key, pair.Value))
                        return false;
                // Change notifications come last, after both backing values and inputs agree. A
                // failed notify aborts the install like any other step.
                foreach (string property in new[]
                    {
                    nameof(Speed), nameof(Power), nameof(Frequency),
                    nameof(PulseWidth), nameof(Passes), nameof(CarvingsPasses),
                    nameof(PointTime), nameof(Outline), nameof(Fill), nameof(FillFirst)
                }) if (!installation.Notify(property))
                        return false;
                // A final currency check decides the commit; if the target changed during the
                // notifications, the install counts as failed and is rolled back.
                committed = installation.Current();
                return committed;
            }
            finally
            {
                try
                {
                    // Rollback is skipped when the page itself has changed, since the journal
                    // would then write into a page that no longer shows these values.
                    if (!committed && samePage())
                        installation.Rollback();
                }
                finally
                {
                    // Each field is cleared only if it still holds this call's delegate, so a
                    // nested install that replaced it keeps its own restore action.
                    if (ReferenceEquals(_RememberPresetProgramDraft, restoreProgram))
                        _RememberPresetProgramDraft = null;
                    if (ReferenceEquals(_RememberPreset25DDraft, restorePasses))
                        _RememberPreset25DDraft = null;
                    // The flags are restored only on the same page. Remember25DDraft then runs
                    // with the restore field already cleared, so it records the real post-install
                    // draft.
                    if (samePage())
                    {
                        _InstallingGeneralPreset = false;
                        _Loading = passesAcknowledged;
                        Remember25DDraft();
                        RefreshDraftState();
                    }
                }
            }
        }

        public bool? Enable25D
        {
            get => _Enable25D;
            set
            {
                // Nullable comparison: null equals only null, so switching between a mixed (null)
                // state and a definite value always counts as a change.
                if (_Enable25D == value)
                    return;

                _Enable25D = value;
                RaisePropertyChanged(nameof(Enable25D));
                RefreshDraftState();
            }
        }

        public double Height25D
        {
            get => _Height25D;
            set
            {
                // double.Equals is used so that NaN compares equal to NaN, and assigning NaN twice
                // does not raise a notification loop.
                if (_Height25D.Equals(value))
                    return;

                _Height25D = value;
                RaisePropertyChanged(nameof(Height25D));
                RefreshDraftState();
            }
        }

        public string Height25DError
        {
            get => _Height25DError;
            // Unlike the other properties, the error setter always raises, even when the text is
            // unchanged.
            private set
            {
                _Height25DError = value;
                RaisePropertyChanged(nameof(Height25DError));
            }
        }

        /// <summary>
        /// True when the 2.5D tab does not exist yet or is not selected.
        /// </summary>
        public bool IsGeneralPage => Height25DTab?.IsSelected != true;
        public void SelectGeneralParameters()
        {
            GeneralParametersTab.IsSelected = true;
        }

        /// <summary>
        /// Returns false without switching tabs when the panel has no current target to edit.
        /// </summary>
        public bool Select25DParameters()
        {
            if (!HasCurrentTarget())
                return false;
            Height25DTab.IsSelected = true;
            return true;
        }

        /// <summary>
        /// Any of the three drafts counts, but only once a source and the height input exist.
        /// Before that, nothing can be saved.
        /// </summary>
        private bool Has25DDraft =>
            _Source != null && Height25DInput != null && (_Enable25D != _InitialEnable25D
            || HeightFieldHasDraft() || Has25DPassesDraft);

        /// <summary>
        /// Passes is shared with the general page, so it only counts as a 2.5D draft after a passes
        /// edit was observed on the 2.5D tab.
        /// </summary>
        private bool Has25DPassesDraft => _25DPassesEdited && PassesInput != null
            && FieldHasDraft(ObjectProcessField.Passes, PassesInput);

        private void Observe25DInput(object source)
        {
            // Programmatic writes during loading, and edits made from the general page, do not
            // mark passes as a 2.5D edit.
            if (!_Loading && Height25DTab?.IsSelected == true
                && ReferenceEquals(source, PassesInput))
                _25DPassesEdited = true;
        }

        /// <summary>
        /// Reports whether the height box holds a value the user has changed. For mixed selections,
        /// any non-blank text counts. Otherwise the box is clean when its value equals the initial
        /// height and its text is that value in three-decimal invariant form: with an initial 1.5,
        /// the text "1.500" is clean. Text like "1.5" falls through to the pending-value check and
        /// is a draft only if it cannot be read or reads as a different height.
        /// </summary>
        private bool HeightFieldHasDraft()
        {
            if (Height25DInput == null)
                return false;
            if (_Height25DMixed)
                return !string.IsNullOrWhiteSpace(Height25DInput.Text);
            if (Height25DInput.Value.Equals(_InitialHeight25D)
                && Height25DInput.Text == Height25DInput.Value.ToString(
                    "F3", CultureInfo.InvariantCulture))
                return false;
            return !Height25DInput.TryGetPendingValue(out var value)
                || !value.Equals(_InitialHeight25D);
        }

        /// <summary>
        /// Snapshot of the enable flag and of both boxes' value and text, taken so later code can
        /// tell whether the user typed while an apply or rebase was running.
        /// </summary>
        private HeightInput Capture25DInput() => new(
            _Enable25D, Height25DInput.Value, Height25DInput.Text,
            PassesInput.Value, PassesInput.Text);

        private bool Same25DInput(HeightInput capture) =>
            capture == Capture25DInput();

        /// <summary>
        /// GUIDs are sorted before joining, so the same target set gives the same key in any order.
        /// For example, targets b and a both give "a/b".
        /// </summary>
        private string HeightDraftKey() => string.Join("/", _TargetSources.Values
            .Select(config => config.Guid.ToString()).OrderBy(id => id));

        /// <summary>
        /// Registers the panel as a weak reference under its model so Flush25DParameters can reach
        /// it, then loads baselines and reapplies a saved draft. A draft is reapplied only if its
        /// source list matches the current targets in count and membership. Restored passes text
        /// re-marks passes as a 2.5D edit so it is saved later.
        /// </summary>
        private void Initialize25D()
        {
            if (_Owner != null)
                HeightPages.GetOrCreateValue(_Owner).Add(new WeakReference<ObjectEngravingPropertyPanel>(this));
            // A retiring panel restarts from unloaded state, so Refresh25DValues overwrites the
            // boxes instead of keeping what looks like a draft.
            if (PropertyTopologyHandoff.IsRetiring(this))
            {
                _HeightInitialized = false;
                _25DPassesEdited = false;
            }
            Refresh25DValues();
            Saved25DDraft saved;
            if (!PropertyTopologyHandoff.IsRetiring(this) && _Owner != null
                && HeightDrafts.TryGetValue(_Owner, out var panels)
                && panels.TryGetValue(HeightDraftKey(), out saved)
                && saved.Sources.Length == _TargetSources.Count
                && saved.Sources.All(_TargetSources.Values.Contains))
            {
                if (saved.HasEnable)
                    Enable25D = saved.Enabled;
                if (saved.Text != null)
                    Height25DInput.Text = saved.Text;
                if (saved.PassesText != null)
                {
                    _25DPassesEdited = true;
                    PassesInput.Text = saved.PassesText;
                }
            }
            Loaded += Height25D_Loaded;
            Unloaded += Height25D_Unloaded;
            PreviewKeyDown += Height25D_KeyDown;
        }

        /// <summary>
        /// Unless the panel is retiring, it first tries to save the draft, then remembers whatever
        /// is left, then queues a deferred save if an apply is in progress. Dead references and
        /// this panel are pruned from the page list before the handlers are detached.
        /// </summary>
        private void Cleanup25D()
        {
            if (!PropertyTopologyHandoff.IsRetiring(this))
            {
                Save25DOnLeave();
                Remember25DDraft();
                Queue25DSaveAfterPublication();
            }
            if (_Owner != null && HeightPages.TryGetValue(_Owner, out var panels))
                panels.RemoveAll(reference => !reference.TryGetTarget(out var panel) || panel == this);
            Loaded -= Height25D_Loaded;
            Unloaded -= Height25D_Unloaded;
            PreviewKeyDown -= Height25D_KeyDown;
            DetachHeightWindow();
        }

        /// <summary>
        /// Every captured source must still be current. One deleted or replaced target makes the
        /// whole 2.5D edit stale.
        /// </summary>
        private bool HasCaptured25DTarget() =>
            _Owner != null && _Source != null && _TargetSources.Count > 0
            && _TargetSources.All(IsCurrentSource);
        /// <summary>
        /// Appends one 2.5D edit per target and, when includeCommonPasses is set and passes were
        /// edited on this tab, one engraving edit per target. It returns true with nothing added
        /// when there is no draft. On a stale target, missing permission or unreadable input, it
        /// sets Height25DError and returns false. Parts may already have been added for earlier
        /// targets before a later one throws.
        /// </summary>
        private bool TryPrepare25DParts(
            List<PreparedObjectEditPart> parts,
            bool includeCommonPasses = false)
        {
            if (!Has25DDraft)
                return true;
            if (!HasCaptured25DTarget())
            {
                Height25DError = Tr.T("ObjEng_TargetGone");
                return false;
            }
            if (!CanEditProcess)
            {
                Height25DError = Tr.T("UserAccess_PermissionDeniedTitle");
                return false;
            }

            bool hasHeight = HeightFieldHasDraft();
            double height = 0;
            if (hasHeight && !Height25DInput.TryGetPendingValue(out height))
            {
                Height25DError = Tr.T("ObjEng_25DInvalid");
                return false;
            }

            double passes = 0;
            bool hasPasses = includeCommonPasses && Has25DPassesDraft;
            if (hasPasses && (!PassesInput.TryGetPendingValue(out passes)
                              || !ValidValue(ObjectProcessField.Passes, passes)))
            {
                Height25DError = InvalidValueText(ObjectProcessField.Passes);
                return false;
            }

            foreach (var pair in _TargetSources)
            {
                var values = Object25DValues.Read(pair.Value);
                // Enabled is overridden only when the flag is definite and differs from the
                // baseline. Otherwise each target keeps its own value, which preserves mixed
                // selections.
                if (_Enable25D is { } enable && enable != _InitialEnable25D)
                    values = values with { Enabled = _Enable25D.Value };
                if (hasHeight)
                    values = values with { Height = height };
                parts.Add(pair.Value.PrepareObject25DEdit(_Owner, pair.Key, values));
                if (hasPasses)
                {
                    var engraving = ObjectEngravingValues.Read(pair.Value);
                    // The cast truncates toward zero, and Passes is added to the existing override
                    // mask so the value is stored as an explicit override on each target.
                    engraving.Passes = (int)passes;
                    engraving.Overrides = pair.Value.ObjectProcessOverrides
                        | ObjectProcessField.Passes;
                    parts.Add(pair.Value.PrepareObjectEngravingEdit(
                        _Owner, pair.Key, engraving));
                }
            }
            return true;
        }

        /// <summary>
        /// Commits the current 2.5D draft if one exists and no load, apply or undo restore is
        /// running. The input snapshot is taken before the apply, so Accept25DInput can keep
        /// anything typed while the model was publishing. The model, source and lifetime are
        /// captured first, because the apply can retarget or rebuild the panel. Errors and flag
        /// resets are applied only if it has not been retargeted.
        /// </summary>
        private void Save25DOnLeave()
        {
            if (PropertyTopologyHandoff.IsRetiring(this) || _Loading25D || _Loading
                || _Applying || !Has25DDraft || _Owner?.UndoHandler.IsRestoring == true)
                return;

            var model = _Owner;
            var config = _Source;
            int lifetime = _EditLifetime;
            var capture = Capture25DInput();
            var parts = new List<PreparedObjectEditPart>();
            try
            {
                // When preparation fails, the draft is remembered so it survives the panel
                // closing, and the error text set by TryPrepare25DParts stays visible.
                if (!TryPrepare25DParts(parts, includeCommonPasses: true))
                {
                    Remember25DDraft();
                    return;
                }
                _Applying = true;
                ObjectEditTransaction.Apply(model, parts);
                if (lifetime == _EditLifetime && ReferenceEquals(config, _Source))
                    Accept25DInput(capture);
            }
            catch (Exception exception)
            {
                if (lifetime == _EditLifetime && ReferenceEquals(config, _Source))
                    Height25DError = TELVIBEX.Resources.Localization.OperatorErrorText.Format(exception);
            }
            finally
            {
                if (lifetime == _EditLifetime && ReferenceEquals(config, _Source))
                {
                    _Applying = false;
                    Remember25DDraft();
                    RefreshDraftState();
                }
            }
        }

        /// <summary>
        /// Save25DOnLeave returns early while _Applying is set, so this covers a panel that is
        /// unloaded or cleaned up during an apply. Parts are prepared now, while the targets are
        /// known, and applied later at Background priority. It only acts when a remembered draft
        /// exists under the same key, and swallows preparation errors, since the draft itself is
        /// still kept.
        /// </summary>
        private void Queue25DSaveAfterPublication()
        {
            if (PropertyTopologyHandoff.IsRetiring(this)
                || !_Applying || !HasCaptured25DTarget() || _Owner.UndoHandler.IsRestoring
                || !Has25DDraft)
                return;
            var model = _Owner;
            var key = HeightDraftKey();
            if (!HeightDrafts.TryGetValue(model, out var drafts)
                || !drafts.TryGetValue(key, out var saved))
                return;
            var parts = new List<PreparedObjectEditPart>();
            try
            {
                if (!TryPrepare25DParts(parts, includeCommonPasses: true)
                    || parts.All(part => part.IsNoOp))
                    return;
            }
            catch
            {
                return;
            }
            // The change stamp and the undo and redo counts mark the model state these parts were
            // built against. Any difference when the save runs means another edit happened, and
            // the save is dropped.
            long stamp = model.ChangeStamp;
            uint undo = model.UndoHandler.UndoStack.Count;
            uint redo = model.UndoHandler.RedoStack.Count;
            var pending = PendingHeightSaves.GetOrCreateValue(model);
            Action save = null;
            save = () =>
            {
                // Only the latest queued save per key runs. An older one finds itself replaced and
                // returns. Removing the entry first makes a second call, such as from
                // FlushPending25D and then the dispatcher, do nothing.
                if (!pending.TryGetValue(key, out var current) || current != save)
                    return;
                pending.Remove(key);
                // Besides model changes, the save also stops when the remembered draft was
                // replaced, when either edit permission has been lost, or when any affected shape
                // sits on a locked layer.
                if (!drafts.TryGetValue(key, out var same) || same != saved
                    || model.UndoHandler.IsRestoring || model.ChangeStamp != stamp
                    || model.UndoHandler.UndoStack.Count != undo
                    || model.UndoHandler.RedoStack.Count != redo
                    || !UserAccessRuntime.HasPermission(
                        UserPermission.EditObjectProcess)
                    || !UserAccessRuntime.HasPermission(UserPermission.Edit)
                    || parts.SelectMany(part => part.AffectedShapes).Any(shape
                        => shape.Body?.Layer?.IsLocked == true))
                    return;
                try
                {
                    ObjectEditTransaction.Apply(model, parts);
                    // TryGetValue observes a replacement after publication; a
                    // different draft is never discarded by unrelated success.
                    if (drafts.TryGetValue(key, out same) && same == saved)
                        drafts.Remove(key);
                }
                catch (Exception exception)
                {
                    // No panel is left to show the error, so it goes to the global message log.
                    Core.Messages.Error("2.5D parameter save: "
                        + TELVIBEX.Resources.Localization.OperatorErrorText.Format(exception));
                }
            };
            pending[key] = save;
            Dispatcher.BeginInvoke(save, DispatcherPriority.Background);
        }

        /// <summary>
        /// On first initialization, both keep flags are forced off so the boxes take the source
        /// values even if leftover text looks like a draft. Afterwards, existing drafts are kept
        /// across rebases.
        /// </summary>
        private void Refresh25DValues()
        {
            if (_Source == null || Height25DInput == null || _Loading25D || _Applying)
                return;
            bool keepEnable = _Enable25D != _InitialEnable25D;
            bool keepHeight = HeightFieldHasDraft();
            if (!_HeightInitialized)
            {
                keepEnable = keepHeight = false;
                _HeightInitialized = true;
            }
            Rebase25D(keepEnable, keepHeight);
        }

        /// <summary>
        /// Runs after a successful apply. The enable flag and height are kept as drafts only if
        /// they changed since the capture, that is, the user edited during the apply. Otherwise
        /// they take the new source values.
        /// </summary>
        private void Accept25DInput(HeightInput capture)
        {
            var config = _Source;
            int lifetime = _EditLifetime;
            bool changedEnable = _Enable25D != capture.Enabled;
            bool heightStillDrafted = !Height25DInput.Value.Equals(capture.Value)
                || Height25DInput.Text != capture.Text;
            Rebase25D(changedEnable, heightStillDrafted);
            if (lifetime != _EditLifetime || !ReferenceEquals(config, _Source))
                return;

            // The passes baseline is moved to the new effective values. If the box still shows
            // what was saved, it is presented as acknowledged and the edit flag is recomputed.
            // Otherwise the newer typed value is kept in _Values as a pending draft.
            if (_25DPassesEdited)
            {
                double passes = PassesInput.Value;
                string passesText = PassesInput.Text;
                SetBaseline(ObjectProcessField.Passes, Effective(false));
                if (passes.Equals(capture.PassesValue)
                    && passesText == capture.PassesText)
                {
                    PresentAcknowledgedField(ObjectProcessField.Passes, PassesInput);
                    if (lifetime != _EditLifetime || !ReferenceEquals(config, _Source))
                        return;
                    RaisePropertyChanged(nameof(Passes));
                    if (lifetime != _EditLifetime || !ReferenceEquals(config, _Source))
                        return;
                    _25DPassesEdited = FieldHasDraft(ObjectProcessField.Passes, PassesInput);
                }
                else
                    _Values[ObjectProcessField.Passes] = passes;
            }
            if (lifetime != _EditLifetime || !ReferenceEquals(config, _Source))
                return;
            // The error is cleared unless a remaining height draft still cannot be read.
            Height25DError = HeightFieldHasDraft()
                && !Height25DInput.TryGetPendingValue(out _)
                ? Tr.T("ObjEng_25DInvalid") : null;
        }

        /// <summary>
        /// Recomputes the baselines from the current targets and resets the enable flag and height
        /// box unless they are kept as drafts. _Loading25D blocks Refresh25DValues and
        /// Save25DOnLeave from re-entering while the notifications run.
        /// </summary>
        private void Rebase25D(bool keepEnable, bool keepHeight)
        {
            var capture = Capture25DInput();
            var source = _Source;
            int lifetime = _EditLifetime;
            bool Alive() => lifetime == _EditLifetime && ReferenceEquals(source, _Source);
            _Loading25D = true;
            try
            {
                _InitialEnable25D = SharedFlag(config => config.Enable25D);
                // Distinct with Take(2) is enough to get the first height and whether they differ.
                // For heights 2, 2 and 3 this gives [2, 3]: a baseline of 2 and mixed. With no
                // targets, the baseline is 0 and not mixed.
                var heights = _TargetSources.Values.Select(config => config.ProcessHeight)
                    .Distinct().Take(2).ToArray();
                _InitialHeight25D = heights.FirstOrDefault();
                _Height25DMixed = heights.Length > 1;
                if (!keepEnable)
                {
                    _Enable25D = _InitialEnable25D;
                    RaisePropertyChanged(nameof(Enable25D));
                }
                if (!Alive())
                    return;
                // The box is rewritten only if it still matches the snapshot. If raising Enable25D
                // let a handler or the user change it, that text is left alone.
                if (!keepHeight
                    && (Height25DInput.Value.Equals(capture.Value)
                        && Height25DInput.Text == capture.Text))
                {
                _Height25D = _InitialHeight25D;
                if (_Height25DMixed)
                {
                    Height25DInput.IsMixed = true;
                    // A mixed box that already shows text keeps it. Only an empty one gets the
                    // first height as its value.
                    if (!string.IsNullOrEmpty(Height25DInput.Text))
                        return;
                    Height25DInput.SetCurrentValue(ValueEditBox.ValueProperty,
                        _Height25D);
                }
                else
                {
                    Height25DInput.IsMixed = false;
                    // When the value already matches, only the text is normalized to three
                    // decimals, so 2 shows as "2.000", which HeightFieldHasDraft treats as clean.
                    if (!Height25DInput.Value.Equals(_Height25D))
                        Height25DInput.SetCurrentValue(ValueEditBox.ValueProperty,
                            _Height25D);
                    else
                        Height25DInput.Text = _Height25D.ToString("F3",
                            CultureInfo.InvariantCulture);
                }
                    if (!Alive())
                        return;
                    RaisePropertyChanged(nameof(Height25D));
                }
            }
            finally
            {
                _Loading25D = false;
            }
        }

        /// <summary>
        /// Saves every 2.5D draft for the model before it is used elsewhere. Queued saves run
        /// first, then each live panel on that model saves on its own dispatcher. Dead references
        /// are pruned. Queued saves run again to catch any queued while the panels were saving.
        /// </summary>
        public static void Flush25DParameters(Model model)
        {
            if (model == null)
                return;
            // The page list and the pending saves are changed on the UI thread, so a flush from
            // another thread runs there synchronously instead of reading them while they change.
            Dispatcher ui = Application.Current?.Dispatcher;
            if (ui != null && !ui.CheckAccess())
            {
                ui.Invoke(() => Flush25DParameters(model));
                return;
            }
            FlushPending25D(model);
            if (!HeightPages.TryGetValue(model, out var panels))
                return;
            // The list is copied because saving can unload panels, and cleanup removes entries
            // from this same list.
            foreach (var reference in panels.ToArray())
                if (reference.TryGetTarget(out var panel) && panel._Owner == model)
                {
                    if (panel.Dispatcher.CheckAccess())
                        panel.Save25DOnLeave();
                    else
                        panel.Dispatcher.Invoke(panel.Save25DOnLeave);
                }
            panels.RemoveAll(reference => !reference.TryGetTarget(out _));
            FlushPending25D(model);
        }

        private static void FlushPending25D(Model model)
        {
            if (!PendingHeightSaves.TryGetValue(model, out var actions))
                return;
            // The actions are copied first, because each one removes its own entry from the
            // dictionary while running.
            foreach (var action in actions.Values.ToArray())
                action();
        }

        /// <summary>
        /// Records the draft per model and target key so a later panel can restore it. Each part is
        /// stored only if it differs from what the targets actually hold. Unreadable input counts
        /// as different, and raw text is saved so it survives as typed. When nothing differs, the
        /// entry is removed. During a preset install, the install's restore delegate runs instead.
        /// </summary>
        private void Remember25DDraft()
        {
            var restore = _RememberPreset25DDraft;
            if (restore != null)
            {
                restore();
                return;
            }
            if (!HasCaptured25DTarget() || Height25DInput == null)
                return;
            bool hasEnable = _Enable25D.HasValue
                && _TargetSources.Values.Any(config => config.Enable25D != _Enable25D.Value);
            bool hasHeight = HeightFieldHasDraft() && (!Height25DInput.TryGetPendingValue(out var height)
                || _TargetSources.Values.Any(config => !config.ProcessHeight.Equals(height)));
            bool hasPasses = Has25DPassesDraft && (!PassesInput.TryGetPendingValue(out var passes)
                || Effective(false).Any(values => values.Passes != passes));
            var set = HeightDrafts.GetOrCreateValue(_Owner);
            string key = HeightDraftKey();
            if (!hasEnable && !hasHeight && !hasPasses)
            {
                set.Remove(key);
                return;
            }
            set[key] = new Saved25DDraft(
                _TargetSources.Values.ToArray(), hasEnable, _Enable25D,
                hasHeight ? Height25DInput.Text : null,
                hasPasses ? PassesInput.Text : null);
        }

        private void Height25D_Leave(object sender, RoutedEventArgs e) =>
            Save25DOnLeave();

        private void ProcessTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles from nested selectors inside the tabs, so only changes
            // raised by ProcessTabs itself are handled.
            if (!ReferenceEquals(e.Source, ProcessTabs))
                return;
            if (e.RemovedItems.Contains(Height25DTab))
                Save25DOnLeave();
            RaisePropertyChanged(nameof(IsGeneralPage));
        }

        private void Height25D_KeyDown(object sender, KeyEventArgs e)
        {
            // F2 saves from any page, while Enter and Escape save only when the 2.5D tab is
            // showing.
            if (e.Key == Key.F2 || (Height25DTab?.IsSelected == true
                    && e.Key is Key.Enter or Key.Escape))
                Save25DOnLeave();
        }

        /// <summary>
        /// The window is rehooked only when it changes, so repeated Loaded events never subscribe
        /// Closing twice.
        /// </summary>
        private void Height25D_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window == _HeightWindow)
                return;
            DetachHeightWindow();
            _HeightWindow = window;
            if (_HeightWindow != null)
                _HeightWindow.Closing += Height25D_Closing;
        }

        /// <summary>
        /// Mirrors the non-retiring path of Cleanup25D: save if possible, remember the rest, queue
        /// a deferred save if an apply is running, then release the window.
        /// </summary>
        private void Height25D_Unloaded(object sender, RoutedEventArgs e)
        {
            Save25DOnLeave();
            Remember25DDraft();
            Queue25DSaveAfterPublication();
            DetachHeightWindow();
        }

        private void Height25D_Closing(object sender, System.ComponentModel.CancelEventArgs e) =>
            Save25DOnLeave();

        private void DetachHeightWindow()
        {
            if (_HeightWindow != null)
                _HeightWindow.Closing -= Height25D_Closing;
            _HeightWindow = null;
        }
    }
}
