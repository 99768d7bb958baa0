/*
 * Keeps the 3D machining panel's UI in step with the relief view model and the workspace
 * selection. It dims the floating panel when it is not engaged, locks setup cards while marking or
 * model operations run, and colours status text by localized tokens. Import, extrude, scale and
 * transform buttons are routed to view-model and workspace calls. View-model and selection events
 * can arrive off the UI thread, so handlers marshal through the Dispatcher before touching
 * controls. A selected 2D or extruded artwork body takes priority over the imported source when
 * filling the size and status fields.
 */
using System; using System.Diagnostics; using System.Collections.Concurrent; using System.Collections.Generic; using System.ComponentModel; using System.Globalization; using System.Linq; using System.Runtime.CompilerServices; using System.IO; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using TELVIBEX.Common; using TELVIBEX.Core; using TELVIBEX.Core.Relief; using TELVIBEX.Core.Shapes; using TELVIBEX.Interaction; using TELVIBEX.Resources; using TELVIBEX.Resources.Localization;
using System.Windows.Interop;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Presentation;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;
namespace TELVIBEX.Window {public partial class ThreeDMachiningControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector { private void UpdateDim() { bool docked = false; try { docked = MainWindow.Current?.Docking?.IsThreeDControlFloating() == true; } catch { } var target = docked ? ResolveDimElement() : null; bool engaged = IsKeyboardFocusWithin || IsMouseOver; if (_dimTarget != null && !ReferenceEquals(_dimTarget, target)) { _dimTarget.BeginAnimation(UIElement.OpacityProperty, null); _dimTarget.Opacity = 1; } _dimTarget = target; if (target == null) return; double want = engaged ? 1d : 0.62; if (Math.Abs(target.Opacity - want) < 0.01) return; target.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(want, TimeSpan.FromMilliseconds(140))); }
/// <summary>
/// Each of these engagement handlers just re-runs UpdateDim, so the panel's opacity follows window
/// activation, keyboard focus and mouse hover.
/// </summary>
private void OnHostActivated(object sender, EventArgs e) { UpdateDim(); }
private void OnHostDeactivated(object sender, EventArgs e) { UpdateDim(); }
private void OnMainActivated(object sender, EventArgs e) { UpdateDim(); }
private void OnFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e) { UpdateDim(); }
private void OnEngagementMouse(object sender, System.Windows.Input.MouseEventArgs e) { UpdateDim(); }
/// <summary>
/// Prefers the Window that is the root visual of the HwndSource hosting this control, and falls
/// back to Window.GetWindow when the control is not rooted directly in one.
/// </summary>
private System.Windows.Window ResolveHostWindow() => PresentationSource.FromVisual(this) is HwndSource source && source.RootVisual is System.Windows.Window root ? root : System.Windows.Window.GetWindow(this);
private void OnGuidePreview(object sender, RoutedEventArgs e) { TryHandleModePreview(); }
/// <summary>
/// Uses the same arguments as the keyboard F2 path in OnHostPreviewKeyDown, so the button and the
/// hotkey behave alike.
/// </summary>
private void OnGuideMark(object sender, RoutedEventArgs e) { TryHandleModeHotkey(Key.F2, null, true); }
private void OnHostPreviewKeyDown(object sender, KeyEventArgs e) {
 // Gestures that MachiningShortcutRouting refuses are left unhandled and keep routing to other
 // handlers.
 if (!MachiningShortcutRouting.AcceptsWindowGesture(e.Key, Keyboard.Modifiers)) return;
 // Escape is taken over only while some operation is running, such as a commit starting, marking,
 // focus finding, previews, a wizard Z move, homing or focus motion. Otherwise it passes through
 // untouched.
 if (e.Key == Key.Escape && (_layerCommitStarting || ReliefVm.IsMarking || ReliefVm.IsFocusFinding || ReliefVm.IsPreviewing || ReliefVm.IsRedLightPreviewing || _wizardZMoving || _homing || ReliefVm.IsSurfaceFocusMoving || ReliefVm.IsOpticalFocusBusy)) {
  StopOperations(true); e.Handled = true; return;
 }
 // F2 is consumed only when keyboard focus is inside this control; elsewhere the key event
 // continues on.
 if (e.Key == Key.F2 && IsKeyboardFocusWithin) { TryHandleModeHotkey(Key.F2, null, true); e.Handled = true; }
}
/// <summary>
/// Applies two lock levels. modelBusy disables the whole setup scroll and the marking card. busy
/// also covers marking and focus motion, and disables the setup cards, the preview button and the
/// relief window.
/// </summary>
private void UpdateMachiningInterlock() {
 bool marking = ReliefVm?.IsMarking == true;
 bool modelBusy = ReliefVm?.IsModelOperationBusy == true;
 bool busy = marking || modelBusy || ReliefVm.IsSurfaceFocusMoving || ReliefVm.IsOpticalFocusBusy;
 // 模型操作、加工和打光任一进行中都锁住流程阶段，防止切换上下文或切阶段。
 SetupScroll.IsEnabled = !modelBusy;
 ZCalibrationCard.IsEnabled = !busy;
 FocusCard.IsEnabled = !busy;
 ModelCard.IsEnabled = !busy;
 PositionCard.IsEnabled = !busy;
 MarkingCard.IsEnabled = !modelBusy;
 GuidePreviewButton.IsEnabled = !busy;
 // During marking the mark button stays enabled and is relabelled as stop, so the same button can
 // end the task.
 GuideMarkButton.IsEnabled = !modelBusy; GuideMarkButton.Content = Tr.T(marking ? "ThreeD_Button_StopCurrentTask" : "ThreeD_Guide_MarkF2");
 if (_reliefWindow?.Content is UIElement reliefContent) reliefContent.IsEnabled = !busy;
 UpdateWizardNavigation();
}
/// <summary>
/// Returns true when the action must be refused, after already showing the reason. Checks run in
/// order: focus motion, then model operation, then marking. For example, an import while marking
/// shows the machining-locked text with the action name filled in.
/// </summary>
private bool RejectDuringMarking(string action) {
 if (ReliefVm?.IsSurfaceFocusMoving == true || ReliefVm?.IsOpticalFocusBusy == true) { UpdateStatusVisual(Tr.T("Wizard_Busy")); return true; }
 if (ReliefVm?.IsModelOperationBusy == true) { UpdateStatusVisual(string.Format(Tr.T("ThreeD_Status_ActionLockedModelOperation"), action)); return true; }
 if (ReliefVm?.IsMarking != true) return false; UpdateStatusVisual(string.Format(Tr.T("ThreeD_Status_ActionLockedMachining"), action)); return true; }
private void UpdateStatusVisual(string? text) {
 text = OperatorErrorText.ForDisplay(text);
 // Outside the crystal wizard, the two select-material prompts are blanked so the label collapses.
 // Both sides pass through ForDisplay, so the comparison matches the displayed form.
 if (!IsCrystalWizard && (text == OperatorErrorText.ForDisplay(Tr.T("ThreeD_Status_SelectMaterial")) || text == OperatorErrorText.ForDisplay(Tr.T("ReliefVm_Status_SelectMaterialAndProcess")))) text = "";
 StlStatusText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
 StlStatusText.Text = text;
 StlStatusText.ToolTip = string.IsNullOrWhiteSpace(text) ? null : text;
 // The first matching token group wins, checked as error, warning, info and then success. Text
 // holding both an error and a warning token is shown in the error colour.
 StlStatusText.Foreground = ContainsStatusToken(text, "StatusTokens_Error") ? StatusError : ContainsStatusToken(text, "StatusTokens_Warning") ? StatusWarning : ContainsStatusToken(text, "StatusTokens_Info") ? StatusInfo : ContainsStatusToken(text, "StatusTokens_Success") ? StatusSuccess : StatusNeutral;
}
/// <summary>
/// The resource holds '|'-separated tokens matched as case-insensitive substrings. Blank tokens are
/// skipped because Contains with an empty string is always true and would match any text.
/// </summary>
private static bool ContainsStatusToken(string text, string resourceKey) {
 if (string.IsNullOrWhiteSpace(text)) return false;
 foreach (var token in Tr.T(resourceKey).Split('|'))
  if (!string.IsNullOrWhiteSpace(token) && text.Contains(token.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
 return false;
}
private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e) {
 // Property changes are ignored while the wizard is initializing. Each handled property returns
 // early, and only Status reaches the final status update.
 if (_wizardInitializing) return;
 if (e.PropertyName is "IsMarking" or "IsModelOperationBusy") { if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke((Action)UpdateMachiningInterlock); else UpdateMachiningInterlock(); return; }
 // BeginInvoke queues the update asynchronously when called off the UI thread. The invariant
 // "0.###" format turns 12.34567 into "12.346".
 if (e.PropertyName == "WorkpieceHeightMm") { if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke((Action)(() => WorkpieceHeightBox.Text = ReliefVm.WorkpieceHeightMm.ToString("0.###", CultureInfo.InvariantCulture))); else WorkpieceHeightBox.Text = ReliefVm.WorkpieceHeightMm.ToString("0.###", CultureInfo.InvariantCulture); return; }
 if (e.PropertyName is "ModelSizeText" or "ModelHeightMm") { if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke((Action)_SyncModelSizeUi); else _SyncModelSizeUi(); return; }
 if (e.PropertyName != "Status") return;
 if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke((Action)(() => UpdateStatusVisual(ReliefVm.Status)));
 else UpdateStatusVisual(ReliefVm.Status);
}
private void _SyncModelSizeUi() {
 // When selected artwork refreshes successfully it owns the size text, so the view model's model
 // size is not written over it.
 if (_selectedArtworkBody != null && RefreshSelectedArtworkUi(false)) return;
 ModelSizeText.Text = ReliefVm.ModelSizeText;
 // The height box is left alone while the user is typing in it. A non-positive height clears it,
 // and 25.456 shows as "25.46".
 if (!ScaleHeightBox.IsKeyboardFocused) ScaleHeightBox.Text = ReliefVm.ModelHeightMm > 0 ? ReliefVm.ModelHeightMm.ToString("0.##", CultureInfo.InvariantCulture) : "";
}
private async void OnImportStl(object sender, RoutedEventArgs e) {
 if (RejectDuringMarking(Tr.T("ThreeD_Action_ImportStl"))) return;
 // Fitting must commit successfully before importing when in the crystal wizard or when auto-fit
 // is checked. A failed commit cancels the import.
 if ((IsCrystalWizard || ReliefAutoFitImportCheckBox.IsChecked == true) && !TryCommitCrystalFit()) return;
 var window = System.Windows.Window.GetWindow(this);
 if (await TryImportReliefModelAsync(false, false,
     requestedProcessModeIndex: ReliefVm.IsCrystalWorkspaceActive ? 1 : (int?)null,
     autoFitOverride: IsCrystalWizard ? null : ReliefAutoFitImportCheckBox.IsChecked == true, window)) {
  RefreshImportedModelUi();
  UpdateWizardNavigation();
 }
}
private async void OnImportGrayscale(object sender, RoutedEventArgs e) {
 // && binds tighter than ||, so this rejects when marking blocks the action, or when fitting is
 // required and its commit fails.
 if (RejectDuringMarking(Tr.T("ThreeD_Action_ImportGrayscale"))
     || (IsCrystalWizard || ReliefAutoFitImportCheckBox.IsChecked == true) && !TryCommitCrystalFit()) return;
 // After a successful grayscale import, the model is fitted to the wizard before the UI is
 // refreshed.
 if (await PromptImportGrayscale(System.Windows.Window.GetWindow(this))) { await FitImportedWizardModelAsync(); RefreshImportedModelUi(); UpdateWizardNavigation(); }
}
/// <summary>
/// Photo selection is synchronous, and the UI refresh runs whether or not a photo was picked.
/// </summary>
private void OnImportPhoto(object sender, RoutedEventArgs e) { if (RejectDuringMarking(Tr.T("ThreeD_Action_ImportPhoto"))) return; ReliefVm.PromptSelectPhoto(System.Windows.Window.GetWindow(this)); RefreshImportedModelUi(); }
/// <summary>
/// These static entry points differ only in the grayscale and surface-model flags. They pass no
/// mode index and no auto-fit override.
/// </summary>
public static Task<bool> PromptImportStl(System.Windows.Window owner) => TryImportReliefModelAsync(false, false, null, null, owner);
public static Task<bool> PromptImportGrayscale(System.Windows.Window owner) => TryImportReliefModelAsync(true, false, null, null, owner);
internal static Task<bool> PromptImportSurfaceModel(System.Windows.Window owner) => TryImportReliefModelAsync(false, true, null, null, owner);
/// <summary>
/// Returns true only when the watched selection manager changed. It detaches from the previous
/// manager before attaching, so the handler is never registered twice on a manager.
/// </summary>
private bool EnsureSelectionSubscription() { var selection = InteractiveContext.Current?.WorkspaceController?.Selection; if (ReferenceEquals(selection, _selectionManager)) return false; if (_selectionManager != null) _selectionManager.SelectionChanged -= OnWorkspaceSelectionChanged; _selectionManager = selection; if (_selectionManager != null) _selectionManager.SelectionChanged += OnWorkspaceSelectionChanged; return true; }
private void OnWorkspaceSelectionChanged(SelectionManager selectionManager) {
 void RefreshSelection() { RefreshImportedModelUi(); if (ReliefVm.IsCrystalWorkspaceActive) RefreshCrystalImageEditor(); }
 // Any selection change cancels a pending red-light mark handoff before the UI refresh, which the
 // Dispatcher runs on the UI thread.
 ReliefVm.CancelRedLightMarkHandoff();
 if (Dispatcher.CheckAccess()) RefreshSelection();
 else Dispatcher.BeginInvoke((Action)RefreshSelection);
}
/// <summary>
/// Succeeds only for exactly one selected Body without a PhotoEngravingComponent. That body must
/// either hold an Extrude, which is returned in extrude, or be a Machining shape, where extrude
/// stays null.
/// </summary>
private static bool TryGetSelectedArtwork(out Body? body, out Extrude? extrude) {
 body = null; extrude = null; var selected = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities;
 if (selected == null || selected.Count != 1 || selected[0] is not Body selectedBody) return false;
 if (selectedBody.FindComponent<PhotoEngravingComponent>(false) != null) return false;
 if (selectedBody.Shape is Extrude currentExtrude) { body = selectedBody; extrude = currentExtrude; return true; }
 if (selectedBody.Shape?.ShapeType != ShapeType.Machining) return false;
 body = selectedBody; return true;
}
/// <summary>
/// Caches the body, its shape and its extrude depth, with NaN meaning no extrude, so later calls
/// can tell what changed. Returns false and clears the cache when no artwork is selected.
/// </summary>
private bool RefreshSelectedArtworkUi(bool forceStatus) {
 if (!TryGetSelectedArtwork(out var body, out var extrude)) {
  _selectedArtworkBody = null; _selectedArtworkShape = null; _selectedExtrudeDepth = double.NaN;
  ExtrudeButton.IsEnabled = false; ExtrudeButton.Content = Tr.T("ThreeD_Button_Extrude3D");
  ExtrudeHintText.Text = Tr.T("ThreeD_Hint_Extrude");
  ScaleModelRow.Visibility = Visibility.Visible;
  return false;
 }
 // Unextruded 2D artwork offers a default depth of 1.
 double depth = extrude?.Depth ?? 1;
 bool identityChanged = !ReferenceEquals(body, _selectedArtworkBody) || !ReferenceEquals(body!.Shape, _selectedArtworkShape);
 // A previous NaN depth counts as a change. Otherwise the depth must differ by more than 1e-9.
 bool depthChanged = extrude != null && (double.IsNaN(_selectedExtrudeDepth) || Math.Abs(depth - _selectedExtrudeDepth) > 1e-9);
 _selectedArtworkBody = body; _selectedArtworkShape = body!.Shape; _selectedExtrudeDepth = extrude?.Depth ?? double.NaN;
 ExtrudeButton.IsEnabled = true;
 ExtrudeButton.Content = Tr.T(extrude == null ? "ThreeD_Button_Extrude3D" : "ThreeD_Button_UpdateZHeight");
 ExtrudeHintText.Text = Tr.T(extrude == null ? "ThreeD_Hint_Selected2D" : "ThreeD_Hint_Extruded3D");
 ScaleModelRow.Visibility = Visibility.Collapsed;
 // The depth box is rewritten only when it is not focused and something changed or a refresh was
 // forced, so typing is not overwritten.
 if (!ExtrudeDepthBox.IsKeyboardFocused && (identityChanged || depthChanged || forceStatus)) ExtrudeDepthBox.Text = depth.ToString("0.###", CultureInfo.InvariantCulture);
 ModelSizeText.Text = GetArtworkSizeText(body, extrude);
 // The selection status is posted only when no relief operation is active, so it does not hide
 // that operation's status.
 if ((identityChanged || forceStatus) && !IsReliefOperationActive()) {
  string name = string.IsNullOrWhiteSpace(body!.Name) ? Tr.T("ThreeD_CurrentObject") : body.Name;
  UpdateStatusVisual(extrude == null ? string.Format(Tr.T("ThreeD_Status_Selected2D"), name) : string.Format(Tr.T("ThreeD_Status_SelectedExtrude"), name, depth));
 }
 return true;
}
private static string GetArtworkSizeText(Body? body, Extrude? extrude) {
 try {
  // Bounds come from the first extrude operand when it provides a 2D display, and from the body's
  // shape otherwise.
  var provider = body?.Shape as IDisplay2DProvider; var displayBody = extrude?.Operands is { Count: > 0 } operands ? operands[0] as IDisplay2DProvider : null; if (displayBody != null) provider = displayBody;
  var bounds = provider?.GetDisplayBounds() ?? DisplayBounds2D.Empty;
  // For an extrude, width, height and the absolute depth are shown, plus signed Z. A depth of -2
  // gives "×2 mm · Z -2", and 0.5 gives "Z +0.5".
  if (bounds.IsValid) { return extrude == null ? string.Format(Tr.T("ThreeD_Size_2D"), bounds.Width, bounds.Height) : $"{bounds.Width:0.##}×{bounds.Height:0.##}×{Math.Abs(extrude.Depth):0.###} mm · Z {extrude.Depth:+0.###;-0.###;0}"; }
 } catch { }
 // Reached when bounds are invalid or an exception was swallowed, so the fallback shows only Z or
 // the 2D material label.
 return extrude != null ? $"Z {extrude.Depth:+0.###;-0.###;0} mm" : Tr.T("ThreeD_Material_2D");
}
private bool IsReliefOperationActive() => ReliefVm?.IsMarking == true || ReliefVm?.IsModelOperationBusy == true || ReliefVm?.IsPreviewing == true || ReliefVm?.IsFocusFinding == true || ReliefVm?.IsRedLightPreviewing == true;
private void RefreshImportedModelUi() { if (RefreshSelectedArtworkUi(forceStatus: true)) return; RefreshImportedSourceUi(); }
/// <summary>
/// Status priority runs photo, then grayscale source, then loaded STL triangles, then the raw
/// view-model status. Scaling controls are disabled for photos.
/// </summary>
private void RefreshImportedSourceUi() {
 bool isPhoto = ReliefVm.IsPhotoPanel && ReliefVm.HasPhoto;
 StlStatusText.Text = isPhoto ? string.Format(Tr.T("ThreeD_Status_Photo"), ReliefVm.PhotoFileName) : ReliefVm.HasLoadedGrayscaleSource ? string.Format(Tr.T("ThreeD_Status_Grayscale"), ReliefVm.LoadedModelName, ReliefVm.LoadedTriangles.Count) : ReliefVm.HasLoadedTriangles ? string.Format(Tr.T("ThreeD_Status_Stl"), ReliefVm.LoadedModelName, ReliefVm.LoadedTriangles.Count) : ReliefVm.Status ?? "";
 ModelSizeText.Text = isPhoto ? string.Format(Tr.T("ThreeD_Size_Finished"), ReliefVm.PhotoWidthMm, ReliefVm.PhotoHeightMm) : ReliefVm.ModelSizeText;
 ScaleHeightBox.Text = !isPhoto && ReliefVm.ModelHeightMm > 0 ? ReliefVm.ModelHeightMm.ToString("0.##", CultureInfo.InvariantCulture) : "";
 // Re-running the text through UpdateStatusVisual normalizes it, applies its colour and hides the
 // label when the text is empty.
 ScaleHeightBox.IsEnabled = !isPhoto; ScaleModelButton.IsEnabled = !isPhoto; UpdateStatusVisual(StlStatusText.Text);
}
private bool TryReadExtrudeDepth(out double depth) {
 string? text = ExtrudeDepthBox.Text?.Trim();
 // Parses with invariant culture first and then current culture, so "1,5" still reads as 1.5 under
 // a comma-decimal culture. Negative depths are accepted, while non-finite or near-zero values are
 // rejected.
 if ((double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out depth) || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out depth)) && double.IsFinite(depth) && Math.Abs(depth) > 1e-9) return true;
 depth = 0;
 UpdateStatusVisual(Tr.T("ThreeD_Status_InvalidZVector")); ExtrudeDepthBox.Focus(); ExtrudeDepthBox.SelectAll(); return false;
}
private void OnExtrudeArtwork(object sender, RoutedEventArgs e) {
 if (RejectDuringMarking(Tr.T("ThreeD_Action_ModifyZExtrusion")) || !TryReadExtrudeDepth(out double depth)) return;
 if (!TryGetSelectedArtwork(out var body, out var extrude)) { UpdateStatusVisual(Tr.T("ThreeD_Status_SelectExtrudable")); return; }
 var context = InteractiveContext.Current; if (context?.WorkspaceController is not { } controller) { UpdateStatusVisual(Tr.T("ThreeD_Status_No3DWorkspace")); return; }
 try {
  bool created = extrude == null;
  // 2D artwork gets a new Extrude created here. A null result means the body cannot be extruded.
  if (created) { extrude = Extrude.Create(body!); if (extrude == null) { UpdateStatusVisual(Tr.T("ThreeD_Status_CannotExtrude")); return; } }
  extrude!.Depth = depth;
  ReliefVm.RefreshModelSizeFromLiveBody(true);
  // The depth and model size are updated before the undo commit, so the commit captures both. The
  // view is then invalidated, and the UI refresh runs without forcing status because the final
  // message follows.
  context!.UndoHandler?.Commit(); context.WorkspaceController?.Invalidate(false, false); RefreshSelectedArtworkUi(false);
  string name = string.IsNullOrWhiteSpace(body!.Name) ? Tr.T("ThreeD_CurrentObject") : body.Name;
  UpdateStatusVisual(created ? string.Format(Tr.T("ThreeD_Status_ExtrudeComplete"), name, depth) : string.Format(Tr.T("ThreeD_Status_ZHeightUpdated"), name, depth));
 } catch (Exception ex) { UpdateStatusVisual(string.Format(Tr.T("ThreeD_Status_ExtrudeFailed"), OperatorErrorText.Format(ex, null))); }
}
private async void OnScaleModel(object sender, RoutedEventArgs e) {
 if (RejectDuringMarking(Tr.T("ThreeD_Action_ScaleModel"))) return;
 if (!ReliefVm.HasLoadedTriangles) { UpdateStatusVisual(Tr.T("ThreeD_Status_ImportStlFirst")); return; }
 // ParseBox falls back to 0, so unreadable text is rejected by the positivity check.
 double target = ParseBox(ScaleHeightBox, 0d); if (target <= 0) { UpdateStatusVisual(Tr.T("ThreeD_Status_TargetHeightPositive")); return; }
 if (await ReliefVm.ScaleModelToHeightAsync(target)) ModelSizeText.Text = ReliefVm.ModelSizeText;
}
private void OnMoveModel(object sender, RoutedEventArgs e) => StartTransform(ModelCommands.MoveModel);
private void OnRotateModel(object sender, RoutedEventArgs e) => StartTransform(ModelCommands.RotateModel);
private async void OnMergeModels(object sender, RoutedEventArgs e) {
 if (RejectDuringMarking(Tr.T("ThreeD_Action_MergeModels"))) return;
 // On failure, the view model's status is written straight to the label without the colouring
 // UpdateStatusVisual applies.
 if (await ReliefVm.MergeSelectedLinkedModelsToOneModelAsync()) RefreshImportedModelUi(); else StlStatusText.Text = OperatorErrorText.ForDisplay(ReliefVm.Status);
}
private void StartTransform(ICommand cmd) {
 if (RejectDuringMarking(Tr.T("ThreeD_Action_MoveRotateModel"))) return;
 var context = InteractiveContext.Current;
 // A body counts as current only if its owner is the active document, the document contains it,
 // and a Guid lookup returns that same instance, which rejects bodies from replaced documents.
 bool IsCurrentBody(Body? candidate) => candidate != null && context?.Document != null && candidate.OwnerDocument == context.Document && context.Document.Contains(candidate) && context.Document.FindInstance(candidate.Guid) == candidate;
 var selection = context?.WorkspaceController?.Selection;
 // With nothing selected, the linked model is selected automatically if it is still current, so
 // move and rotate can act on it.
 if (selection?.SelectedEntities.Count == 0 && IsCurrentBody(ReliefVm.LinkedBody))
  selection!.SelectEntity(ReliefVm.LinkedBody!, SelectionManager.SelectionMode.Replace);
 if ((selection?.SelectedEntities.FirstOrDefault()) is Body body && IsCurrentBody(body) && cmd.CanExecute(null)) {
  cmd.Execute(null);
 }
 else { UpdateStatusVisual(Tr.T("ThreeD_Status_Select3DModels")); }
}
}}
