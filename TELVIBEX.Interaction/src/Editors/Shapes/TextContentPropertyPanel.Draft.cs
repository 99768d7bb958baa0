/*
 * Captures the text page's unapplied input into a draft and puts it back later. Each field is
 * stored under a name, with its raw value and a dirty flag. Restoring is allowed only onto the
 * same target. The text boxes and drafts are written while _UpdatingTextBoxes is set, then the
 * embedded transforms are restored. Finally the draft version is bumped and the style state is
 * raised.
 */
using System;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class TextContentPropertyPanel
{
    /// <summary>
    /// The page's unapplied input: the raw text of the content, spacing and height boxes, the
    /// chosen fonts and styles, the jump and spacing-mode drafts, and the embedded transform group.
    /// A field is dirty when it differs from what the target holds or carries a pending draft.
    /// </summary>
    PropertyTopologyDraft IPropertyTopologyDraftPage.CaptureTopologyDraft()
    {
        // Target is read once, so the draft's source and every dirty check below see the same
        // text.
        var target = Target;
        var draft = new PropertyTopologyDraft(
            typeof(TextContentPropertyPanel), target, (target as IEngravable)?.Engraving);
        // Null is compared as "", so a null content against an empty box is clean. Without a
        // target, this field is never dirty.
        draft.Add("Content", TbContent.Text, target != null && (TbContent.Text ?? "") != (target.TextContent ?? ""));
        draft.Add("Spacing", TbSpacing.Text, TbSpacing.Text != _CodeAcceptedSpacingText);
        draft.Add("Height", TbHeight.Text, TbHeight.Text != _CodeAcceptedHeightText);
        draft.Add("SpacingMode", _PendingCodeSpacingMode, _PendingCodeSpacingMode != null);
        draft.Add("Format", _PendingFormat, _PendingFormat != null);
        draft.Add("Font", (_SelectedFontType, _SelectedFont), _FontDraftChanged);
        draft.Add("OtherFont", _SelectedOtherFont, _OtherFontDraftChanged);
        var style = CaptureTextStyleDraft();
        // The style counts as dirty only when some part of the captured style draft differs from
        // its default.
        draft.Add("Style", style, style != default);
        draft.Add("Jump", (_TextJumpEnabledDraft, _TextJumpSizeDraft),
            _TextJumpEnabledDraft != null || _TextJumpSizeDraft != null);
        // The embedded transform group adds its own entries to this same draft.
        EmbeddedBody?.CurveTransformGroup?.CaptureTopologyTransform(draft);
        return draft;
    }

    void IPropertyTopologyDraftPage.RestoreTopologyDraft(PropertyTopologyDraft draft)
    {
        // A draft of another text must never be restored onto this page.
        if (!ReferenceEquals(draft.Source, Target))
            throw new InvalidOperationException("The replacement text page has a different source.");
        // The flag stays set while the boxes are written, and finally clears it even when a token
        // cast throws.
        _UpdatingTextBoxes = true;
        try
        {
            // A field missing from the draft leaves the page's current value as it is.
            if (draft.Fields.TryGetValue("Content", out var content)) TbContent.Text = (string)content.Token;
            if (draft.Fields.TryGetValue("Spacing", out var spacing)) TbSpacing.Text = (string)spacing.Token;
            if (draft.Fields.TryGetValue("Height", out var height)) TbHeight.Text = (string)height.Token;
            if (draft.Fields.TryGetValue("SpacingMode", out var mode)) _PendingCodeSpacingMode = (TextSpacingMode?)mode.Token;
            if (draft.Fields.TryGetValue("Format", out var format)) _PendingFormat = (BarcodeFormat?)format.Token;
            if (draft.Fields.TryGetValue("Font", out var font))
            {
                (_SelectedFontType, _SelectedFont) = ((FontTypeOption, FontEntry))font.Token;
                // The dirty flag comes from the draft rather than being set, so a font restored
                // unchanged stays clean.
                _FontDraftChanged = font.Dirty;
            }
            if (draft.Fields.TryGetValue("OtherFont", out var other))
            {
                _SelectedOtherFont = (FontEntry)other.Token;
                _OtherFontDraftChanged = other.Dirty;
            }
            if (draft.Fields.TryGetValue("Style", out var style))
            {
                var value = (TextStyleDraft)style.Token;
                // The style drafts are bound to the current target before they are written.
                _TextStyleTarget = Target;
                _PrimaryBoldDraft = value.Bold;
                _PrimaryItalicDraft = value.Italic;
                _OtherBoldDraft = value.OtherBold;
                _OtherItalicDraft = value.OtherItalic;
            }
            if (draft.Fields.TryGetValue("Jump", out var jump))
            {
                _TextJumpTarget = Target;
                (_TextJumpEnabledDraft, _TextJumpSizeDraft) = ((bool?, string))jump.Token;
            }
        }
        finally
        {
            _UpdatingTextBoxes = false;
        }
        // Transforms are restored only after the flag is cleared and all text fields are back.
        EmbeddedBody?.CurveTransformGroup?.RestoreTopologyTransform(draft);
        // Edits prepared before the restore are stale now.
        _CodeDraftVersion++;
        RaiseTextStyleState();
    }
}
