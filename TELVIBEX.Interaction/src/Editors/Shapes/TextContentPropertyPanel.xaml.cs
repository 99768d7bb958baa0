/*
 * Edits a text shape's content from a property panel, either as static text typed into the content
 * box or as an ordered list of auto-text rules that supply the displayed text once enabled. The
 * panel keeps its own working list _autoTextConfigs. After each add, delete, move or edit it
 * copies that list onto the target through ApplyAutoTextConfigsToTarget, refreshes the list view
 * and content box, then calls CommitChange. Enabling auto text with an empty list turns the
 * current static text into a first fixed rule, and disabling it writes the evaluated result back
 * as static text, so the visible string survives either switch. Flags such as
 * _WritingAutoTextConfigs, _SynchronizingAutoTextConfigs and _ApplyingPendingChanges are saved and
 * restored around writes so nested calls keep the outer state. The panel also handles the height
 * and spacing boxes and the matrix array dialog, and it loads a font catalog asynchronously,
 * dropping the result when a newer request or another target has taken over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Utilities;
using Application = System.Windows.Application;
using MatrixCopyOrder = TELVIBEX.Core.Shapes.MatrixCopyOrder;
using Path = System.IO.Path;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// 文字内容编辑区
    /// </summary>
    public partial class TextContentPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the evaluated rule result rather than the stored static text, so the content box
        /// shows what the auto text currently produces.
        /// </summary>
        private string GetAutoTextContentForTextBox()
        {
            return EvaluateCurrentAutoText();
        }

        /// <summary>
        /// Freezes the current evaluation into the static content and refreshes the box; it does
        /// nothing unless auto text is enabled on the target.
        /// </summary>
        private void PreserveEvaluatedAutoTextAsStaticFallback()
        {
            if (Target?.AutoTextEnabled != true) return;

            // The panel list is loaded first so EvaluateCurrentAutoText can fall back to it when
            // the target reports no effective rules.
            EnsureAutoTextConfigListLoaded();

            string text = EvaluateCurrentAutoText();
            SetStaticTextContent(text);
            _RefreshContentTextBox();
        }

        /// <summary>
        /// 构建内部"直接显示"规则。
        /// </summary>
        private AutoTextConfig CreateFixedTextConfig(string text)
        {
            // Each fixed rule gets a fresh Guid as its Id, even when another rule holds the same
            // text.
            var config = new AutoTextConfig
            {
                Id = System.Guid.NewGuid(),
            };
            // Name and Prefix both carry the text, with null mapped to the empty string; for
            // example "ABC" yields a fixed rule named and prefixed "ABC" before
            // NormalizeFixedAutoTextConfigName adjusts the name.
            config.Name = text ?? "";
            config.Kind = AutoTextKind.Fixed;
            config.Prefix = text ?? "";
            NormalizeFixedAutoTextConfigName(config);
            return config;
        }

        private void RefreshAutoTextListView()
        {
            // Fixed rule names are normalised here only when RequireActiveTargetDocument is false.
            if (!RequireActiveTargetDocument) NormalizeFixedAutoTextConfigNames(_autoTextConfigs);
            // The flag is restored to its previous value rather than to false, so a refresh nested
            // inside another synchronisation does not clear the outer flag.
            bool previous = _SynchronizingAutoTextConfigs;
            _SynchronizingAutoTextConfigs = true;
            try
            {
                LbAutoTextList?.Items.Refresh();
                RaisePropertyChanged(nameof(AutoTextConfigs));
                RaisePropertyChanged(nameof(SelectedAutoTextConfig));
            }
            finally
            {
                _SynchronizingAutoTextConfigs = previous;
            }
        }

        private void SyncContentTextBoxEnabled()
        {
            // The box is disabled whenever auto text is on, because the rules then own the text;
            // with no target it stays enabled.
            if (TbContent != null)
                TbContent.IsEnabled = Target?.AutoTextEnabled != true;
        }

        private void CbEnableAutoText_Checked(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget()) return;

            // When RequireActiveTargetDocument is set and the target already has auto text on,
            // checking only reloads the list and syncs the box, without enabling again or
            // committing.
            if (RequireActiveTargetDocument && Target.AutoTextEnabled)
            {
                EnsureAutoTextConfigListLoaded();
                SyncContentTextBoxEnabled();
                return;
            }

            if (Target != null)
            {
                // Enabling turns the current text into rule state and commits once, then notifies
                // the three bound properties so the checkbox, rule list and selection update.
                EnableAutoTextPreservingCurrentText();
                CommitChange();
                RaisePropertyChanged(nameof(IsAutoTextEnabled));
                RaisePropertyChanged(nameof(AutoTextConfigs));
                RaisePropertyChanged(nameof(SelectedAutoTextConfig));
            }

            SyncContentTextBoxEnabled();
        }

        private void EnableAutoTextPreservingCurrentText()
        {
            // The flag stays raised while the panel writes the target's auto-text state, and the
            // finally block restores it even if the inner method throws.
            bool previous = _WritingAutoTextConfigs;
            _WritingAutoTextConfigs = true;
            try { _EnableAutoTextPreservingCurrentText(); }
            finally { _WritingAutoTextConfigs = previous; }
        }

        private void _EnableAutoTextPreservingCurrentText()
        {
            if (!_CanEditTarget()) return;
            if (Target == null) return;

            EnsureAutoTextConfigListLoaded();

            // Only an empty list gets a seed rule; an existing list is kept and reused as it is.
            if (_autoTextConfigs.Count == 0)
            {
                // 首次启用时将页内文字生成一条规则，不回退到工具默认值
                string existingText = TbContent?.Text ?? "";
                // The box text wins, and the stored static content is used only when the box is
                // empty or missing; for example an empty box over static "A01" seeds a fixed rule
                // "A01".
                if (string.IsNullOrEmpty(existingText))
                {
                    existingText = GetStaticTextContent();
                }

                _autoTextConfigs.Add(CreateFixedTextConfig(existingText));
                // The seeded text is recorded as the last committed value.
                _lastCommittedText = existingText;
            }

            Target.AutoTextEnabled = true;
            // The target's current rule stays selected if the panel list still holds it; otherwise
            // the first rule is chosen, or null for an empty list.
            var selectedConfig = Target.AutoText != null && _autoTextConfigs.Contains(Target.AutoText)
                ? Target.AutoText
                : _autoTextConfigs.FirstOrDefault();
            ApplyAutoTextConfigsToTarget(selectedConfig);
            SyncContentTextBoxEnabled();
            _RefreshContentTextBox();
        }

        private void CbEnableAutoText_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget()) return;

            // Unchecking acts only when auto text is actually on; otherwise it just resyncs the
            // box state.
            if (Target != null && Target.AutoTextEnabled)
            {
                DisableAutoTextPreservingEvaluatedText();
                CommitChange();
                RaisePropertyChanged(nameof(IsAutoTextEnabled));
            }

            SyncContentTextBoxEnabled();
        }

        private void DisableAutoTextPreservingEvaluatedText()
        {
            if (!_CanEditTarget()) return;
            if (Target == null) return;

            // 恢复静态期：把当前动态求值结果固化为静态内容写回 Text
            string evaluated = EvaluateCurrentAutoText();
            // An empty evaluation leaves the existing static text untouched instead of blanking
            // it.
            if (!string.IsNullOrEmpty(evaluated))
            {
                SetStaticTextContent(evaluated);
            }

            // The flag is cleared after the frozen text is written, so the box refresh shows that
            // text as the static content.
            Target.AutoTextEnabled = false;
            SyncContentTextBoxEnabled();
            _RefreshContentTextBox();
        }

        /// <summary>
        /// 返回当前实际生效的动态文本求值结果。
        /// </summary>
        private string EvaluateCurrentAutoText()
        {
            // The lookup tries the target's effective rules first, then the panel list, then the
            // single AutoText. For example, a target that reports no effective rules while the
            // panel holds two has those two evaluated together by EvaluateMany.
            if (Target == null) return "";

            var configs = Target.GetEffectiveAutoTextConfigs();
            if ((configs == null || configs.Count == 0) && _autoTextConfigs.Count > 0)
            {
                // ToList hands the engine a separate list instance built from the panel list.
                configs = _autoTextConfigs.ToList();
            }

            if (configs != null && configs.Count > 0)
            {
                return AutoTextEngine.EvaluateMany(configs);
            }

            return AutoTextEngine.Evaluate(Target.AutoText);
        }

        private void BtnAddAutoText_Click(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget()) return;

            // The target is captured before the modal dialog opens, and the result is applied only
            // if that same target can still be edited when the dialog closes.
            var ownerTarget = Target;
            if (ownerTarget == null) return;

            var dialog = new TextElementDialog
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow,
            };
            if (dialog.ShowDialog() == true && dialog.ResultConfig != null)
            {
                if (!_CanEditTarget(ownerTarget)) return;
                AppendAutoTextConfig(dialog.ResultConfig);
            }
        }

        private void BtnDeleteAutoText_Click(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget()) return;

            var selectedConfig = SelectedAutoTextConfig;
            // IndexOf gives -1 when the selection is null or not in the list, and then nothing is
            // deleted.
            int deleteIndex = _autoTextConfigs.IndexOf(selectedConfig);
            if (deleteIndex < 0) return;

            // After removal the selection moves to the rule now at the deleted position, or to the
            // new last rule. For example, deleting index 2 of three selects index 1, and deleting
            // the only rule selects null.
            EditAutoTextConfigs(
                () => _autoTextConfigs.RemoveAt(deleteIndex),
                () => _autoTextConfigs.Count == 0
                    ? null
                    : _autoTextConfigs[Math.Min(deleteIndex, _autoTextConfigs.Count - 1)]);
        }

        /// <summary>
        /// All list edits take this path. The mutation and the target write run under
        /// _WritingAutoTextConfigs, and the selector runs after the edit so it sees the new list.
        /// View refresh, box sync and a single commit follow once the flag is restored.
        /// </summary>
        private void EditAutoTextConfigs(Action edit, Func<AutoTextConfig> select)
        {
            bool previous = _WritingAutoTextConfigs;
            _WritingAutoTextConfigs = true;
            try
            {
                edit();
                ApplyAutoTextConfigsToTarget(select());
            }
            finally { _WritingAutoTextConfigs = previous; }

            RefreshAutoTextListView();
            SyncContentTextBoxEnabled();
            _RefreshContentTextBox();
            CommitChange();
            RaisePropertyChanged(nameof(IsAutoTextEnabled));
        }

        private void BtnMoveUpAutoText_Click(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget()) return;
            if (Target == null || Target.AutoText == null) return;

            // Moving works on the target's selected rule, and the first rule cannot move up.
            int currentIndex = _autoTextConfigs.IndexOf(Target.AutoText);
            if (currentIndex > 0)
            {
                // The moved rule is captured so it stays selected at its new position.
                var selected = Target.AutoText;
                EditAutoTextConfigs(
                    () => _autoTextConfigs.Move(currentIndex, currentIndex - 1),
                    () => selected);
            }
        }

        private void BtnMoveDownAutoText_Click(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget()) return;
            if (Target == null || Target.AutoText == null) return;

            int currentIndex = _autoTextConfigs.IndexOf(Target.AutoText);
            // This guard rejects both a rule missing from the list (index -1) and the last rule,
            // which cannot move down.
            if (currentIndex >= 0 && currentIndex < _autoTextConfigs.Count - 1)
            {
                var selected = Target.AutoText;
                EditAutoTextConfigs(
                    () => _autoTextConfigs.Move(currentIndex, currentIndex + 1),
                    () => selected);
            }
        }

        private void BtnEditAutoText_Click(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget()) return;

            var ownerTarget = Target;
            if (Target != null && Target.AutoText != null)
            {
                // The dialog receives the existing rule, and ApplyEditedAutoTextConfig replaces it
                // only when the result differs.
                var editingConfig = Target.AutoText;
                var dialog = new TextElementDialog(editingConfig)
                {
                    Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow,
                };
                if (dialog.ShowDialog() == true)
                {
                    ApplyEditedAutoTextConfig(ownerTarget, editingConfig, dialog.ResultConfig);
                }
            }
        }

        private void BtnArrayText_Click(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget()) return;

            var ownerTarget = Target;
            if (Target == null) return;
            var shape = Target.Body;
            if (shape == null) return;

            // These are the defaults for a new array: two columns, one row, spacing 10 in each
            // direction, rows first, bidirectional order on.
            int xCount = 2, yCount = 1;
            double xSpacing = 10, ySpacing = 10;
            MatrixCopyOrder copyOrder = MatrixCopyOrder.RowsAsFirst;
            bool bidirectionalOrder = true;

            // 如果已经存在构形阵列，先加载已有配置
            var existingArray = ShapeMatrixCopier.FindMatrixArrayForSource(shape);
            // The existing values are used only when the found array's Shape is a
            // MatrixArrayShape; anything else keeps the defaults.
            if (existingArray?.Shape is MatrixArrayShape arrayShape)
            {
                xCount = arrayShape.Columns;
                yCount = arrayShape.Rows;
                xSpacing = arrayShape.ColumnSpacing;
                ySpacing = arrayShape.RowSpacing;
                copyOrder = arrayShape.CopyOrder;
                bidirectionalOrder = arrayShape.BidirectionalOrder;
            }

            var dialog = new MatrixArrayDialog(xCount, yCount, xSpacing, ySpacing, copyOrder, bidirectionalOrder)
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow,
            };
            if (dialog.ShowDialog() == true)
            {
                // As with the rule dialog, the result is dropped if the target captured before the
                // dialog can no longer be edited.
                if (!_CanEditTarget(ownerTarget)) return;

                // MatrixUseShapeSpacing is set to false, and the entered spacing is stored both as
                // the spacing and as its input value.
                var config = new EngravingConfig
                {
                    MatrixColumns = dialog.XCount,
                    MatrixRows = dialog.YCount,
                    MatrixColumnSpacing = dialog.XSpacing,
                    MatrixRowSpacing = dialog.YSpacing,
                    MatrixCopyOrder = dialog.CopyOrder,
                    MatrixBidirectionalOrder = dialog.BidirectionalOrder,
                    MatrixUseShapeSpacing = false,
                    MatrixColumnSpacingInput = dialog.XSpacing,
                    MatrixRowSpacingInput = dialog.YSpacing
                };

                // The same helper creates a new array or updates the one found for this source
                // shape; its third argument is passed as null.
                ShapeMatrixCopier.CreateOrUpdateMatrixArray(
                    shape,
                    config,
                    null
                );

                CommitChange();
            }
        }

        /// <summary>
        /// Applies what the page holds (the body page's apply request, and the code pages after
        /// their prepared path left it). A change of font kind converts the target: a text in a
        /// group through the prepared group conversion, any other in place, its body's stack
        /// collapsing onto the converted shape. Otherwise the staged code format is written first
        /// (the code pages push theirs in before calling), then the content, height and spacing
        /// boxes commit as their own handlers do, which wait for _ApplyingPendingChanges while a
        /// prepared draft holds the edits; last the chosen fonts, styles and text jump, as one
        /// more commit when any of them changed the text.
        /// </summary>
        public override void ApplyPendingChanges()
        {
            // Reentry is blocked by _ApplyingPendingChanges, and an invalid text jump draft stops
            // the whole apply before anything is written.
            if (Target == null || _ApplyingPendingChanges || !_CanEditTarget() || !ValidateTextJumpDraft()) return;
            if (HasPendingShapeConversion)
            {
                // A group text hands the conversion to TryApplyGroupConversion with the embedded
                // body page and returns without committing here.
                if (IsGroupTextTarget) { TryApplyGroupConversion(this, EmbeddedBody); return; }
                // Barcode fonts convert the target to a barcode and other kinds to text of the
                // selected type; a null result ends the apply without a commit.
                var converted = _SelectedFontType.IsBarcodeFont
                    ? _ConvertTargetToBarCode() : _ConvertTargetToText(_SelectedFontType.Type);
                if (converted == null) return;
                // The chosen font is applied to the shape returned by the conversion, not to the
                // previous Target reference.
                if (!_SelectedFontType.IsBarcodeFont) _ApplyFontSelection(converted, _SelectedFont);
                CommitChange();
                return;
            }
            _ApplyingPendingChanges = true;
            try
            {
                // The staged barcode format is written and committed only when it differs. It is
                // cleared either way so it is not applied again.
                if (_PendingFormat is { } format && Target is TELVIBEX.Core.Shapes.Primitives.BarCode code)
                {
                    if (code.Format != format) { code.Format = format; CommitChange(); }
                    _PendingFormat = null;
                    RaisePropertyChanged(nameof(SelectedFormat));
                }
                // Calling the box handlers directly with _ApplyingPendingChanges set lets them
                // pass the prepared-draft and pending-format guards that otherwise hold their
                // edits back.
                TbContent_Commit(this, null);
                TbHeight_Commit(this, null);
                TbSpacing_Commit(this, null);
                // The target and the style draft are captured once, so every later step works on
                // the same snapshot.
                var text = Target;
                var style = CaptureTextStyleDraft();
                var changed = false;
                if (_FontDraftChanged && _SelectedFont != null)
                {
                    // The draft stays pending when the entry can't be applied (the import entry or
                    // the placeholder).
                    if (!_IsFontSelectionCurrent(text, _SelectedFont)) changed = _ApplyFontSelection(text, _SelectedFont);
                    // The font draft flag clears only once the selection matches the target, so an
                    // entry that could not be applied stays pending for the next apply.
                    if (_IsFontSelectionCurrent(text, _SelectedFont)) _FontDraftChanged = false;
                }

                // Using |= keeps changed true once any step altered the text while still running
                // every step; for example, a change to the style alone still yields one
                // CommitChange at the end.
                changed |= _ApplyOtherFontSelection(text);
                changed |= ApplyTextStyleDraft(text, style);
                // AcceptTextStyleDraft runs whether or not the style draft changed the text.
                AcceptTextStyleDraft(style);
                changed |= ApplyTextJumpDraft(text);
                if (changed) CommitChange();
            }
            finally { _ApplyingPendingChanges = false; }
        }


        #region 偏移/高度手动输入



        private void TbSpacing_Commit(object sender, RoutedEventArgs e)
        {
            // The box is ignored while a prepared code draft is open unless ApplyPendingChanges
            // drives it, and also while the panel itself is writing the boxes.
            if (_PreparedCodeDraft && !_ApplyingPendingChanges) return;
            if (!_CanEditTarget()) return;

            if (Target == null || _UpdatingTextBoxes) return;

            // Parsing uses the invariant culture, so "1.5" reads as one and a half in any locale;
            // unparsable text leaves both the spacing and the box unchanged.
            if (double.TryParse(TbSpacing.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double val))
            {
                // Differences under 1e-6 count as equal and do not commit, but the boxes are still
                // refreshed from the target.
                if (Math.Abs(_GetActiveSpacing() - val) > 1e-6)
                {
                    _SetActiveSpacing(val);
                    CommitChange();
                }

                _RefreshSizeTextBoxes();
            }
        }

        private void TbSpacing_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the box immediately and marks the key handled.
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                TbSpacing_Commit(sender, e);
                e.Handled = true;
            }
        }

        private void TbHeight_Commit(object sender, RoutedEventArgs e)
        {
            // For a RectangleText the height box takes effect only through ApplyPendingChanges,
            // never on its own commit.
            if (Target is RectangleText && !_ApplyingPendingChanges) return;

            if (_PreparedCodeDraft && !_ApplyingPendingChanges) return;
            if (!_CanEditTarget()) return;

            if (Target == null || _UpdatingTextBoxes) return;

            // Unparsable text and heights at or below 0.001 are ignored, with no refresh of the
            // boxes.
            if (double.TryParse(TbHeight.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double val) && val > 0.001)
            {
                // Comparing against the effective height shown in the box means re-entering the
                // displayed value commits nothing.
                double currentEffectiveHeight = GetEffectiveHeight(Target);
                if (Math.Abs(currentEffectiveHeight - val) > 1e-6)
                {
                    // GetBaseHeight derives the stored base height from the entered value. Both
                    // Height and, when it differs by more than 1e-6, SingleHeight then receive it.
                    double baseHeight = GetBaseHeight(Target, val);
                    Target.Height = baseHeight;
                    if (Math.Abs(Target.SingleHeight - baseHeight) > 1e-6)
                    {
                        Target.SingleHeight = baseHeight;
                    }
                    
                    CommitChange();
                }

                _RefreshSizeTextBoxes();
            }
        }

        private void TbHeight_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                TbHeight_Commit(sender, e);
                e.Handled = true;
            }
        }

        #endregion

        #region 文本内容编辑

        /// <summary>
        /// TextBox 失去焦点时的处理：静态文字有变化时写回目标并提交。
        /// </summary>
        private void TbContent_Commit(object sender, RoutedEventArgs e)
        {
            // This follows the same draft and reentry guards as the height and spacing boxes.
            if (_PreparedCodeDraft && !_ApplyingPendingChanges) return;
            if (!_CanEditTarget()) return;

            if (Target == null || _UpdatingContentTextBox) return;

            string newText = TbContent.Text ?? "";

            // A barcode draft that fails validation blocks the write. A pending format change also
            // holds the content back until ApplyPendingChanges writes the format first.
            if (!ValidateBarcodeDraft(null, false)) return;
            if (_PendingFormat.HasValue && !_ApplyingPendingChanges) return;

            // With auto text on, the rules own the content and the box text is never written back.
            if (Target.AutoTextEnabled) return;

            string currentContent = GetStaticTextContent();
            // Only a real difference writes the text, records _lastCommittedText and commits;
            // equal text commits nothing.
            if (currentContent != newText)
            {
                SetStaticTextContent(newText);
                _lastCommittedText = newText;
                CommitChange();
            }
        }

        /// <summary>
        /// TbContent 文字变化时的处理。
        /// </summary>
        private void TbContent_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Programmatic box updates are ignored, and typing refreshes only the font preview
            // text without touching the target.
            if (_UpdatingContentTextBox) return;
            RaisePropertyChanged(nameof(FontPreviewText));
        }

        /// <summary>
        /// 编辑已有的动态规则。它在私有编辑快照上工作，
        /// 只有在实际修改后才向当前形体提交。
        /// </summary>
        private void ApplyEditedAutoTextConfig(Text expectedTarget, AutoTextConfig editingConfig, AutoTextConfig newConfig)
        {
            // The target captured when the dialog opened must still be editable, and a null result
            // leaves the rule unchanged.
            if (!_CanEditTarget(expectedTarget) || newConfig == null) return;

            // The original rule must still be in the list; if it was removed in the meantime, the
            // edit is dropped.
            int index = _autoTextConfigs.IndexOf(editingConfig);
            if (index < 0) return;

            // 使用属性序列化的稳定表达比较。
            var comparisonContext = new SerializationContext(SerializationScope.Local);
            // Equal serialized forms mean the dialog changed nothing, so neither an edit nor a
            // commit follows.
            if (Serializer.Serialize(editingConfig, comparisonContext) == Serializer.Serialize(newConfig, comparisonContext))
            {
                return;
            }

            // The new rule replaces the old one at the same index and becomes the selection.
            EditAutoTextConfigs(
                () => _autoTextConfigs[index] = newConfig,
                () => newConfig);
        }

        /// <summary>
        /// 追加一个动态/预设规则，并记录调整后的求值结果。
        /// </summary>
        private void AppendAutoTextConfig(AutoTextConfig config)
        {
            if (!_CanEditTarget()) return;
            if (Target == null || config == null) return;

            // Adding to a shape without auto text first enables it. That step may seed a fixed
            // rule from the current text, in which case the new rule follows it in the list.
            if (!Target.AutoTextEnabled)
            {
                EnableAutoTextPreservingCurrentText();
            }

            NormalizeFixedAutoTextConfigName(config);
            _autoTextConfigs.Add(config);
            // _lastCommittedText holds this rule's own evaluation, not the combined result of all
            // rules.
            _lastCommittedText = AutoTextEngine.Evaluate(config);

            // AutoText is set directly only when RequireActiveTargetDocument is false, while the
            // following apply selects the new rule in both cases.
            if (!RequireActiveTargetDocument)
            {
                Target.AutoText = config;
            }

            // 重新应用新追加的规则，避免自动文本逻辑重新求值时
            // 使用的仍是前一个 AutoText 值。
            ApplyAutoTextConfigsToTarget(config);
            CommitChange();

            SyncContentTextBoxEnabled();
            _RefreshContentTextBox();

            RaisePropertyChanged(nameof(IsAutoTextEnabled));
            RaisePropertyChanged(nameof(SelectedAutoTextConfig));
            RaisePropertyChanged(nameof(AutoTextConfigs));
        }

        /// <summary>
        /// The target receives a new List copied from the panel list, so later edits to
        /// _autoTextConfigs reach it only on the next apply. A given config in the list is
        /// selected, otherwise the last rule, or null when empty; for example, passing a rule
        /// already removed selects the final remaining rule.
        /// </summary>
        private void ApplyAutoTextConfigsToTarget(AutoTextConfig selectedConfig = null)
        {
            if (!_CanEditTarget()) return;
            if (Target == null) return;

            if (!RequireActiveTargetDocument) NormalizeFixedAutoTextConfigNames(_autoTextConfigs);
            bool previous = _WritingAutoTextConfigs;
            _WritingAutoTextConfigs = true;
            try
            {
                Target.AutoTextList = _autoTextConfigs.ToList();
                Target.AutoText = selectedConfig != null && _autoTextConfigs.Contains(selectedConfig)
                    ? selectedConfig
                    : _autoTextConfigs.LastOrDefault();
                // The notification is raised after both the list and the selection are set, so
                // listeners see them together.
                Target.NotifyAutoTextListChanged();
            }
            finally
            {
                _WritingAutoTextConfigs = previous;
            }

            RefreshAutoTextListView();
        }

        private void TbContent_KeyDown(object sender, KeyEventArgs e)
        {
            // 单行可编辑文本通过 Ctrl+Enter 提交当前输入框中的静态文字。
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // Plain Enter is left to the box, and only Ctrl+Enter commits.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    TbContent_Commit(sender, e);
                    e.Handled = true;
                }
            }
        }

        #endregion

        public override void Cleanup()
        {
            // The prepared draft is closed and the preview font restored while the target is still
            // set, before any handlers are detached.
            DisablePreparedCodeDraft();
            _RestoreSelectedFontPreview();
            if (_FontPreviewTimer != null)
            {
                _FontPreviewTimer.Tick -= _FontPreviewTimer_Tick;
                _FontPreviewTimer = null;
            }

            if (FontCombo != null)
            {
                FontCombo.IsDropDownOpen = false;
                FontCombo.DropDownClosed -= FontCombo_DropDownClosed;
            }

            Unloaded -= FontPreview_Unloaded;

            if (OtherFontCombo != null)
            {
                OtherFontCombo.IsDropDownOpen = false;
            }

            if (FontPreviewPopup != null)
            {
                FontPreviewPopup.DataContext = null;
            }

            if (EmbeddedBody != null)
            {
                EmbeddedBody.ApplyRequested -= EmbeddedBody_ApplyRequested;
            }
            EmbeddedBody?.Cleanup();

            if (Target != null)
            {
                Target.PropertyChanged -= Target_PropertyChanged;
            }

            // Incrementing the request number makes any catalog load still in flight fail its
            // request check and discard its result; the queued publication is reset as well.
            _FontCatalogRequest++;
            _FontCatalogPublication.Reset();
            // The target is cleared only after its PropertyChanged handler has been removed.
            Target = null;
            _TargetDocument = null;
        }

        private void _SyncFontSelectionFromTarget()
        {
            if (Target == null) return;

            // Any CodeBase target selects the barcode font option. Other targets select the
            // non-barcode option whose Type matches their font type, or null when none does.
            _SelectedFontType = Target is CodeBase
                ? FontTypes.FirstOrDefault(option => option.IsBarcodeFont)
                : FontTypes.FirstOrDefault(option => !option.IsBarcodeFont && option.Type == Target.FontType);

            // The path depends on the font kind: DotMatrixFontPath for dot matrix, EnFontPath
            // falling back to CnFontPath for SHX, and FontPath otherwise.
            string fontPath = Target.FontType switch
            {
                TextFontType.DotMatrix => Target.DotMatrixFontPath,
                TextFontType.Shx => Target.EnFontPath ?? Target.CnFontPath,
                _ => Target.FontPath,
            };
            // The target's own font is added to the loaded catalog when it is missing, so
            // _MatchCurrentFont can still find it.
            if (_AllFontsByType != null && !string.IsNullOrEmpty(fontPath))
            {
                _AddFontIfMissing(_AllFontsByType, new FontEntry
                {
                    FullPath = fontPath,
                    FontType = Target.FontType,
                    DisplayName = Path.GetFileNameWithoutExtension(fontPath),
                });
            }

            _RefreshFontList();
            _SelectedFont = _MatchCurrentFont();
            _SyncOtherFontSelection();
            // Any pending preview is cancelled and the preview reset to the selected font before
            // the bindings are notified.
            _CancelPendingFontPreview();
            _PreviewFont = _SelectedFont;
            _RaiseFontTypeChanged();
            RaisePropertyChanged(nameof(SelectedFont));
            RaisePropertyChanged(nameof(PreviewFont));
        }

        private async void _BeginLoadFontCatalog(string preferredFontPath = null)
        {
            // Each call takes a new request number and records the current target; a later call or
            // Cleanup makes this call's result stale.
            long request = ++_FontCatalogRequest;
            var target = Target;
            // An explicit preferred path wins over the current selection's path.
            string selectedPath = preferredFontPath ?? _SelectedFont?.FullPath;

            try
            {
                var catalog = await ApplicationFontCatalog.GetAsync();
                // When the continuation is not on the panel's dispatcher thread, publication is
                // marshalled there at Background priority.
                if (!Dispatcher.CheckAccess())
                {
                    await Dispatcher.InvokeAsync(
                        () => _QueueFontCatalogPublication(catalog, target, request, selectedPath),
                        DispatcherPriority.Background);
                    return;
                }

                _QueueFontCatalogPublication(catalog, target, request, selectedPath);
            }
            catch (Exception ex)
            {
                // Failures are only traced, and the panel keeps its current font list.
                System.Diagnostics.Trace.TraceError("Font catalog load failed: {0}", ex);
            }
        }

        private void _QueueFontCatalogPublication(
            IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>> catalog,
            Text target, long request, string selectedPath)
        {
            // Results from an older request or for a different target are dropped before they are
            // queued.
            if (request != _FontCatalogRequest || target != Target) return;

            // The queue receives the publication together with a runner that simply invokes it.
            _FontCatalogPublication.Queue(
                () => _PublishFontCatalog(catalog, target, request, selectedPath),
                action => action());
        }

        private void _PublishFontCatalog(
            IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>> catalog,
            Text target, long request, string selectedPath)
        {
            // The check is repeated because the target or request may change between queuing and
            // running.
            if (request != _FontCatalogRequest || target != Target) return;

            // If the catalog no longer matches the cached one, a reload starts with the same
            // preferred path instead of publishing the older data.
            if (!ApplicationFontCatalog.TryGetCached(out var cached) || catalog != cached)
            {
                _BeginLoadFontCatalog(selectedPath);
                return;
            }

            _AllFontsByType = _CreatePanelCatalog(catalog, Target);
            _RefreshFontList();

            // In these modes the preferred path is kept only when the font draft changed;
            // otherwise it becomes null, and the match falls through to the target's own font via
            // _MatchCurrentFont.
            if (RequireActiveTargetDocument || _PreparedCodeDraft)
            {
                selectedPath = _FontDraftChanged ? _SelectedFont?.FullPath : null;
            }

            // Paths compare ignoring case, and the import option is never matched.
            _SelectedFont = AvailableFonts.FirstOrDefault(entry =>
                    !entry.IsImportOption && string.Equals(entry.FullPath, selectedPath, StringComparison.OrdinalIgnoreCase))
                ?? _MatchCurrentFont();
            _SyncOtherFontSelection();
            _CancelPendingFontPreview();
            _PreviewFont = _SelectedFont;
            RaisePropertyChanged(nameof(SelectedFont));
            RaisePropertyChanged(nameof(PreviewFont));
        }

        private static Dictionary<TextFontType, List<FontEntry>> _CreatePanelCatalog(
            IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>> catalog, Text target)
        {
            // Only these three kinds get lists, so catalog entries of any other kind are skipped.
            var fontsByType = new Dictionary<TextFontType, List<FontEntry>>
            {
                [TextFontType.TrueType] = new List<FontEntry>(),
                [TextFontType.Shx] = new List<FontEntry>(),
                [TextFontType.DotMatrix] = new List<FontEntry>(),
            };

            if (catalog != null)
            {
                foreach (var pair in catalog)
                {
                    if (fontsByType.TryGetValue(pair.Key, out var fonts))
                    {
                        fonts.AddRange(pair.Value.Select(entry => new FontEntry
                        {
                            DisplayName = entry.DisplayName,
                            FullPath = entry.FullPath,
                            FontType = entry.FontType,
                        }));
                    }
                }
            }

            if (target != null)
            {
                TextFontType fontType = target.FontType;
                string fontPath = fontType switch
                {
                    TextFontType.DotMatrix => target.DotMatrixFontPath,
                    TextFontType.Shx => target.EnFontPath ?? target.CnFontPath,
                    _ => target.FontPath,
                };
                if (!string.IsNullOrWhiteSpace(fontPath))
                {
                    _AddFontIfMissing(fontsByType, new FontEntry
                    {
                        DisplayName = Path.GetFileNameWithoutExtension(fontPath),
                        FullPath = fontPath,
                        FontType = fontType,
                    });
                }
            }

            // The target's separate TrueType font in OtherTtfFontPath is added to the TrueType
            // list when missing.
            if (!string.IsNullOrWhiteSpace(target?.OtherTtfFontPath))
            {
                _AddFontIfMissing(fontsByType, new FontEntry
                {
                    FullPath = target.OtherTtfFontPath,
                    DisplayName = Path.GetFileNameWithoutExtension(target.OtherTtfFontPath),
                    FontType = TextFontType.TrueType,
                });
            }

            return fontsByType;
        }

        private static void _AddFontIfMissing(Dictionary<TextFontType, List<FontEntry>> catalog, FontEntry entry)
        {
            // An entry whose kind has no list is dropped, and a path already present (ignoring
            // case) is not added again.
            if (!catalog.TryGetValue(entry.FontType, out var fonts)) return;

            if (!fonts.Any(existing => string.Equals(existing.FullPath, entry.FullPath, StringComparison.OrdinalIgnoreCase)))
            {
                fonts.Add(entry);
            }
        }

    }
}
