/*
 * Holds the nested types of the text content property panel. PreparedCodeContent takes a snapshot
 * of the panel's code-draft state when it is built: version counters, textbox texts, pending
 * format and spacing mode, and the selected font type and font. IsCurrent compares that snapshot
 * with the live panel so a stale preparation can be detected. Begin marks a draft as being
 * applied, and Accept writes the accepted values back. FontTypeOption and FontEntry are list items
 * shown by DisplayName, and FontEntry loads its preview font metadata lazily, at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Panels;
using BarcodeFormat = TELVIBEX.Core.Shapes.Primitives.BarcodeFormat;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class TextContentPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
    {
        #region 内部类
        internal sealed partial class PreparedCodeContent
        {
            internal PreparedCodeContent(TextContentPropertyPanel page,CodeBase code,Dictionary<CodeDataField,object> values)
            { _Page=page;_Code=code;Values=values;_Version=page._CodeDraftVersion;_Text=page.TbContent.Text;
              _FormatVersion=page._CodeFormatDraftVersion;_SpacingVersion=page._CodeSpacingDraftVersion;_AutoText=code.AutoTextEnabled;
              _Spacing=page.TbSpacing.Text;_Height=page.TbHeight.Text;_Format=page._PendingFormat;
              _Mode=page._PendingCodeSpacingMode;_FontType=page._SelectedFontType;_Font=page._SelectedFont; }
            /// <summary>
            /// Requires that the panel is still flagged as holding a prepared draft and that Target
            /// is the very same object, compared by reference rather than by equality.
            /// </summary>
            private bool SameTarget => _Page._PreparedCodeDraft && ReferenceEquals(_Page.Target,_Code);
            /// <summary>
            /// Any edit since the snapshot makes it stale, including a bumped version counter,
            /// changed textbox text, toggled AutoText, or a different pending format or mode. Fonts
            /// are compared by reference, so a new but equal entry also counts as a change.
            /// </summary>
            internal bool IsCurrent => SameTarget && _Version==_Page._CodeDraftVersion && _FormatVersion==_Page._CodeFormatDraftVersion
                                       && _SpacingVersion==_Page._CodeSpacingDraftVersion && _AutoText==_Code.AutoTextEnabled
                                       && _Text==_Page.TbContent.Text && _Spacing==_Page.TbSpacing.Text && _Height==_Page.TbHeight.Text
                                       && _Format==_Page._PendingFormat && _Mode==_Page._PendingCodeSpacingMode
                                       && ReferenceEquals(_FontType,_Page._SelectedFontType)
                                       && ReferenceEquals(_Font,_Page._SelectedFont);
            /// <summary>
            /// Hands a getter and setter of _ApplyingCodeDraft to PreparedPropertyPageEdit.Enter
            /// and returns its disposable, so the caller should dispose it to end the scope.
            /// </summary>
            internal IDisposable Begin()=>PreparedPropertyPageEdit.Enter(()=>_Page._ApplyingCodeDraft,value=>_Page._ApplyingCodeDraft=value);
            internal void Accept()
            {
                // Does nothing once the target has changed. A null Content is recorded as an empty
                // string.
                if(!SameTarget)return; _Page._lastCommittedText=_Code.Content??"";
                // If the spacing box still shows the snapshot text, that text is kept. Otherwise
                // the active spacing is formatted invariantly with at most three decimals, e.g.
                // 1.25 gives "1.25", 2.0 gives "2" and 0.12345 gives "0.123".
                _Page._CodeAcceptedSpacingText=_Page.TbSpacing.Text==_Spacing?_Spacing:_Page._GetActiveSpacing().ToString("0.###",CultureInfo.InvariantCulture);
                _Page._CodeAcceptedHeightText=_Page.TbHeight.Text==_Height?_Height:GetEffectiveHeight(_Code).ToString("0.###",CultureInfo.InvariantCulture);
                // The pending format is cleared only when both its version and its value match the
                // snapshot, so a choice made after the snapshot survives.
                if(_Page._CodeFormatDraftVersion==_FormatVersion&&_Page._PendingFormat==_Format)_Page._PendingFormat=null;
                if(_Page._CodeSpacingDraftVersion==_SpacingVersion&&_Page._PendingCodeSpacingMode==_Mode)_Page._PendingCodeSpacingMode=null;
                // Raised because clearing the pending format can change what SelectedFormat
                // reports.
                _Page.RaisePropertyChanged(nameof(SelectedFormat));
            }
        }
        private sealed record ConversionFont(bool Barcode,TextFontType Type,FontEntry Font);
        public class FontTypeOption
        {
            public string DisplayName { get; set; }
            public TextFontType Type { get; set; }
            public bool IsBarcodeFont { get; set; }

            public override string ToString()
            {
                return DisplayName;
            }
        }

        public class FontEntry
        {
            private readonly object _PreviewMetadataLock = new();
            /// <summary>
            /// These defaults stand until _EnsurePreviewMetadata replaces them through the out
            /// arguments.
            /// </summary>
            private FontFamily _PreviewFontFamily = new FontFamily("Segoe UI");
            private FontWeight _PreviewFontWeight = FontWeights.Normal;
            private FontStyle _PreviewFontStyle = FontStyles.Normal;
            private FontStretch _PreviewFontStretch = FontStretches.Normal;
            private bool _PreviewMetadataLoaded;

            public string DisplayName { get; set; }
            public string FullPath { get; set; }
            public TextFontType FontType { get; set; }
            public bool IsImportOption { get; set; }

            public FontFamily PreviewFontFamily
            {
                get
                {
                    _EnsurePreviewMetadata();
                    return _PreviewFontFamily;
                }
            }

            public FontWeight PreviewFontWeight
            {
                get
                {
                    _EnsurePreviewMetadata();
                    return _PreviewFontWeight;
                }
            }

            public FontStyle PreviewFontStyle
            {
                get
                {
                    _EnsurePreviewMetadata();
                    return _PreviewFontStyle;
                }
            }

            public FontStretch PreviewFontStretch
            {
                get
                {
                    _EnsurePreviewMetadata();
                    return _PreviewFontStretch;
                }
            }

            /// <summary>
            /// Uses double-checked locking. The outer check skips the lock after loading, and the
            /// inner check stops a second load when two threads race. The flag is set only after
            /// _LoadPreviewMetadata returns, so an exception leaves it false and a later getter
            /// tries again.
            /// </summary>
            private void _EnsurePreviewMetadata()
            {
                if (_PreviewMetadataLoaded)
                    return;

                lock (_PreviewMetadataLock)
                {
                    if (_PreviewMetadataLoaded)
                        return;

                    _LoadPreviewMetadata(
                        this,
                        out _PreviewFontFamily,
                        out _PreviewFontWeight,
                        out _PreviewFontStyle,
                        out _PreviewFontStretch);
                    _PreviewMetadataLoaded = true;
                }
            }

            public override string ToString()
            {
                return DisplayName;
            }
        }
        #endregion
    }
}
