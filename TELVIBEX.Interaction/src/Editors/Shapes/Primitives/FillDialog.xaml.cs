/*
 * Edits the fill settings of an EngravingConfig in a WPF dialog that offers three fill slots but
 * one shared set of controls. Each slot lives in a FillSlotCache. Switching slots writes the
 * controls into the outgoing cache and then loads the incoming one. The constructor works out the
 * body, the preview shape and the default pen, loads the config into caches and controls, and last
 * takes a JSON snapshot of the editor state. ApplySettings compares a fresh snapshot with that
 * baseline: if nothing changed it only finalizes a default fill; otherwise it writes global,
 * common and all three slot values back into the config. A live preview follows pen changes while
 * the window is open and is cleared on close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Text.Json;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    /// <summary>
    /// Dialog for editing the fill (hatch) parameters of an engraving configuration.
    /// </summary>
    public partial class FillDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set to true by ApplySettings and OnDelete_Click; cancelling leaves it false.
        /// </summary>
        internal bool SettingsApplied { get; private set; }
        /// <summary>
        /// Target that ApplySettings and OnDelete_Click write to; _PreviewConfig is the one the
        /// preview draws and equals _Config unless a separate one was passed.
        /// </summary>
        private readonly EngravingConfig _Config;
        private readonly EngravingConfig _PreviewConfig;
        /// <summary>
        /// JSON baseline from CaptureEditorState, taken as the constructor's last step so that it
        /// reflects the freshly loaded controls.
        /// </summary>
        private string? _InitialEditorState;

        /// <summary>
        /// True when a non-null config has no enabled fill; forces slot 1 enabled and active, and
        /// lets an unedited OK still switch the fill on.
        /// </summary>
        private readonly bool _StartsDefaultFill;

        /// <summary>
        /// Text last written by DisplayNumber for each box; TryReadEditedNumber compares against it
        /// to tell user edits from the rounded display.
        /// </summary>
        private readonly Dictionary<TextBox, string> _DisplayedNumberText = new();

        private readonly Body _Body;
        /// <summary>
        /// Null means there is nothing to preview, so the preview methods return early.
        /// </summary>
        private readonly Shape? _PreviewShape;
        /// <summary>
        /// Stays false until the constructor finishes and is reset on close, so Loaded or pen
        /// changes cannot preview a half-built or closed dialog.
        /// </summary>
        private bool _PreviewReady;
        /// <summary>
        /// Set only when the selected child of the root group carries the preview config;
        /// invalidated after the config is written so the group redraws.
        /// </summary>
        private readonly Group2D? _RootGroup;
        private bool _FillBeforeOutline = true;
        /// <summary>
        /// These two flags are dialog-wide and share the single chkReverse box; which one it shows
        /// depends on the current hatch style.
        /// </summary>
        private bool _CalculateAsWhole;
        private bool _ReverseFillDirection;
        /// <summary>
        /// Pen used by any slot whose PenNumber is negative; -1 when a group's children have no
        /// common pen.
        /// </summary>
        private int _DefaultPenNumber;
        /// <summary>
        /// Order in which the style button steps through the styles; None is not part of the cycle.
        /// </summary>
        private static readonly HatchStyle[] _HatchCycle =
        {
            HatchStyle.Horz,
            HatchStyle.Arc,
            HatchStyle.OptimizedArc,
            HatchStyle.ZigZag,
            HatchStyle.Reve,
            HatchStyle.Circ,
            HatchStyle.Cros
        };

        /// <summary>
        /// Style of the active slot while editing; it reaches the slot cache only through
        /// _StoreUIToSlot.
        /// </summary>
        private HatchStyle _HatchStyle = HatchStyle.Horz;

        /// <summary>Cache for a single fill slot.</summary>
        private sealed class FillSlotCache
        {
            public bool Enabled;
            public HatchStyle Style = HatchStyle.Horz;
            public double StartAngle;
            public double HatchSpacing = 1.0;
            public double OutlineMargin;
            public double OptimizedSnakeConnectionToleranceRatio = 0.10;
            public bool AutoRotateHatchAngle;
            public double IncrementAngle = 10.0;
            /// <summary>
            /// -1 means no explicit pen; SelectedPenNumber and ApplySettings then fall back to
            /// _DefaultPenNumber.
            /// </summary>
            public int PenNumber = -1;
            public System.Windows.Media.Color HatchColor = System.Windows.Media.Colors.Black;
        }

        /// <summary>
        /// Index 0 maps to the config's base fill fields and indexes 1 and 2 to its Slot2 and Slot3
        /// fields. All stay null when there is no config, which the null checks on _Slots[0] guard.
        /// </summary>
        private readonly FillSlotCache[] _Slots = new FillSlotCache[3];
        private int _ActiveSlot;
        /// <summary>
        /// While true, the radio, enable and preview handlers ignore events raised by programmatic
        /// control changes.
        /// </summary>
        private bool _SwitchingSlot;

        /// <summary>
        /// Replaced as a whole by _PopulatePenItems, which then raises change notifications for it.
        /// </summary>
        public List<PenItem> PenItems { get; private set; } = new List<PenItem>();

        /// <summary>
        /// Only builds the controls and hooks Loaded to the preview; on its own it previews nothing
        /// because _PreviewReady stays false.
        /// </summary>
        public FillDialog()
        {
            InitializeComponent();
            Loaded += (_, _) => _PreviewSelectedFillColor();
        }

        public FillDialog(EngravingConfig config) : this(config, null, null)
        {
        }

        /// <summary>
        /// Step order matters: resolve config, body, preview shape and default pen, then load the
        /// controls, build the pen list, enable preview and snapshot the baseline.
        /// </summary>
        public FillDialog(
            EngravingConfig config,
            Body? body,
            EngravingConfig? previewConfig = null) : this()
        {
            _Config = config;
            _StartsDefaultFill = config != null && !config.HasEnabledFill;
            _PreviewConfig = previewConfig ?? config;
            // With no body given, the preview config's body is used.
            _Body = body ?? _PreviewConfig?.Body!;
            // A body passed without a separate preview config is attached to the edited config.
            if (previewConfig == null && _Config != null && _Body != null)
                _Config.Body = _Body;

            // When the body is a group whose selected child uses the previewed config, that child
            // is previewed and its pen becomes the default.
            if (_Body?.Shape is Group2D rootGroup &&
                rootGroup.TryGetSelectedChild(out _, out var activeEntry) &&
                activeEntry.Shape is IEngravable activeEngraving &&
                activeEngraving.Engraving == _PreviewConfig)
            {
                _RootGroup = rootGroup;
                _PreviewShape = activeEntry.Shape;
                _DefaultPenNumber = activeEntry.PenNumber;
            }
            else if (_Body?.Shape is Group2D previewGroup)
            {
                // For any other group the default pen is the children's shared pen, or -1 if they
                // differ.
                _DefaultPenNumber = previewGroup.TryGetUniformChildPenNumber(out int uniformPen)
                    ? uniformPen
                    : -1;
            }
            else
            {
                // A plain body supplies its own pen; without a body the document's current pen is
                // used, or 0 when there is no document.
                _DefaultPenNumber = _Body?.PenNumber ?? (CoreContext.Current?.Document?.Pens?.CurrentIndex ?? 0);
            }

            // The body's own shape is previewed when it carries the previewed config itself.
            if (_PreviewShape == null && _Body?.Shape is IEngravable ownerEngraving &&
                ownerEngraving.Engraving == _PreviewConfig)
                _PreviewShape = _Body.Shape;

            LoadFromConfig();
            // Runs after LoadFromConfig because the placeholder entry depends on
            // SelectedPenNumber, which reads the slot caches.
            _PopulatePenItems();

            _PreviewReady = true;
            _InitialEditorState = CaptureEditorState();
        }

        /// <summary>
        /// Draws the preview in the active slot's pen; a negative pen, such as the -1 for a
        /// mixed-pen group, shows nothing.
        /// </summary>
        private void _PreviewSelectedFillColor()
        {
            if (!_PreviewReady || _SwitchingSlot || _PreviewShape is null || SelectedPenNumber < 0)
                return;

            EngravingVisualUpdater.Preview(
                _PreviewShape, _PreviewConfig, this, SelectedPenNumber);
        }

        /// <summary>
        /// _PreviewReady is cleared first so nothing re-previews during teardown; base.OnClosed
        /// sits in finally so the window still closes if clearing the preview throws.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _PreviewReady = false;
            try
            {
                EngravingVisualUpdater.ClearPreview(
                    _PreviewShape, _PreviewConfig, this, refresh: true);
            }
            finally
            {
                base.OnClosed(e);
            }
        }

        #region Pen selection

        public event PropertyChangedEventHandler? PropertyChanged;
        private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Bound pen selection for the active slot: its own pen if set, otherwise the default, e.g.
        /// slot pen -1 with default 3 gives 3.
        /// </summary>
        public int SelectedPenNumber
        {
            get
            {
                var slot = (_ActiveSlot >= 0 && _ActiveSlot < _Slots.Length)
                    ? _Slots[_ActiveSlot] : null;
                return (slot is null || slot.PenNumber < 0) ? _DefaultPenNumber : slot.PenNumber;
            }
            set
            {
                // Stored per active slot; -1 means no explicit choice yet (the default pen is used).
                if (value < 0)
                    return;
                // Guards against an out-of-range slot index.
                if (_ActiveSlot < 0 || _ActiveSlot >= _Slots.Length)
                    return;
                var slot = _Slots[_ActiveSlot];
                // Slots are null without a config, and re-selecting the same pen skips a redundant
                // preview refresh.
                if (slot == null || slot.PenNumber == value)
                    return;
                // Take the hatch color from the chosen pen and refresh the preview.
                slot.PenNumber = value;
                // If the pen is not found, the slot keeps its previous hatch color.
                var pen = _GetPen(value);
                if (pen != null)
                    slot.HatchColor = _PenColorToWpfColor(pen);
                RaisePropertyChanged(nameof(SelectedPenNumber));
                _PreviewSelectedFillColor();
            }
        }

        // Pen list entry: number plus a color swatch.
        public sealed class PenItem
        {
            public int Index { get; set; }
            public string? DisplayText { get; set; }
            public System.Windows.Media.Brush? DisplayBrush { get; set; }
            /// <summary>
            /// Falls back to the pen index when no display text is set.
            /// </summary>
            public override string ToString() => DisplayText ?? Index.ToString();
        }
        /// <summary>
        /// Builds the pen combo entries from the document's pens, or pens 0 to 7 without color when
        /// the document has none.
        /// </summary>
        private void _PopulatePenItems()
        {
            var items = new List<PenItem>();
            var pens = CoreContext.Current?.Document?.Pens?.Pens;
            if (pens != null && pens.Count > 0)
            {
                foreach (var p in pens)
                    items.Add(new PenItem
                    {
                        Index = p.Index,
                        DisplayText = p.Index.ToString(),
                        DisplayBrush = _CreateFrozenBrush(p.ColorArgb)
                    });
            }
            else
            {
                // Fallback: pens 0 to 7 without color.
                for (int i = 0; i < 8; i++)
                    items.Add(new PenItem
                    {
                        Index = i,
                        DisplayText = i.ToString(),
                        DisplayBrush = System.Windows.Media.Brushes.Transparent
                    });
            }

            // Keep a placeholder entry when the selected pen is not in the current pen list.
            int selectedPenNumber = SelectedPenNumber;
            // Example: with a mixed-pen group and no slot pen, SelectedPenNumber is -1, so an
            // entry with index -1 and a dash is added and the combo still has an item to select.
            if (items.All(item => item.Index != selectedPenNumber))
                items.Add(new PenItem
                {
                    Index = selectedPenNumber,
                    DisplayText = "—",
                    DisplayBrush = System.Windows.Media.Brushes.Transparent
                });
            PenItems = items;
            // Both notifications are raised so the combo re-selects the pen after its item list is
            // replaced.
            RaisePropertyChanged(nameof(PenItems));
            RaisePropertyChanged(nameof(SelectedPenNumber));
        }

        /// <summary>
        /// Unpacks a 32-bit ARGB value from the high byte down, e.g. 0xFF112233 gives A=FF, R=11,
        /// G=22, B=33. Freezing makes the brush immutable so the list can share it.
        /// </summary>
        private static System.Windows.Media.Brush _CreateFrozenBrush(uint argb)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
                (byte)((argb >> 24) & 0xFF), (byte)((argb >> 16) & 0xFF),
                (byte)((argb >> 8) & 0xFF), (byte)(argb & 0xFF)));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Returns null when there is no current document or pen table.
        /// </summary>
        private static PenConfig? _GetPen(int penNumber)
        {
            var doc = CoreContext.Current?.Document;
            return doc?.Pens?.GetPen(penNumber);
        }

        /// <summary>
        /// Same ARGB unpacking as _CreateFrozenBrush, but returns a Color for the slot cache.
        /// </summary>
        private static System.Windows.Media.Color _PenColorToWpfColor(PenConfig pen)
            => System.Windows.Media.Color.FromArgb(
                (byte)((pen.ColorArgb >> 24) & 0xFF),
                (byte)((pen.ColorArgb >> 16) & 0xFF),
                (byte)((pen.ColorArgb >> 8) & 0xFF),
                (byte)(pen.ColorArgb & 0xFF));

        #endregion

        #region Loading state

        /// <summary>
        /// Copies the config into the three slot caches and the controls; without a config it
        /// returns early, so the slots stay null and the controls keep their XAML values.
        /// </summary>
        private void LoadFromConfig()
        {
            if (_Config == null) return;

            // Initialize the three slot caches; slot 1 is enabled when the config starts without any fill.
            _Slots[0] = new FillSlotCache
            {
                Enabled = _Config.IsFillEnabled || _StartsDefaultFill,
                Style = _Config.Style == HatchStyle.None ? HatchStyle.Horz : _Config.Style, // None is shown as Horz
                StartAngle = _Config.StartAngle,
                HatchSpacing = _Config.HatchSpacing,
                OutlineMargin = _Config.OutlineMargin,
                OptimizedSnakeConnectionToleranceRatio = _Config.OptimizedSnakeConnectionToleranceRatio,
                AutoRotateHatchAngle = _Config.AutoRotateHatchAngle,
                IncrementAngle = _Config.IncrementAngle,
                PenNumber = _Config.HatchPenNumber,
                HatchColor = ColorHelper.ToWpfColor(_Config.HatchColor)
            };
            // Slots 2 and 3 take their style as stored, including None; _LoadSlotToUI maps None to
            // the first cycle style when the slot is shown.
            _Slots[1] = new FillSlotCache
            {
                Enabled = _Config.Slot2Enabled,
                Style = _Config.Slot2Style,
                StartAngle = _Config.Slot2StartAngle,
                HatchSpacing = _Config.Slot2HatchSpacing,
                OutlineMargin = _Config.Slot2OutlineMargin,
                OptimizedSnakeConnectionToleranceRatio = _Config.Slot2OptimizedSnakeConnectionToleranceRatio,
                AutoRotateHatchAngle = _Config.Slot2AutoRotateHatchAngle,
                IncrementAngle = _Config.Slot2IncrementAngle,
                PenNumber = _Config.Slot2PenNumber,
                HatchColor = ColorHelper.ToWpfColor(_Config.Slot2HatchColor)
            };
            _Slots[2] = new FillSlotCache
            {
                Enabled = _Config.Slot3Enabled,
                Style = _Config.Slot3Style,
                StartAngle = _Config.Slot3StartAngle,
                HatchSpacing = _Config.Slot3HatchSpacing,
                OutlineMargin = _Config.Slot3OutlineMargin,
                OptimizedSnakeConnectionToleranceRatio = _Config.Slot3OptimizedSnakeConnectionToleranceRatio,
                AutoRotateHatchAngle = _Config.Slot3AutoRotateHatchAngle,
                IncrementAngle = _Config.Slot3IncrementAngle,
                PenNumber = _Config.Slot3PenNumber,
                HatchColor = ColorHelper.ToWpfColor(_Config.Slot3HatchColor)
            };
            // A stored active slot outside 0 to 2, or a config that starts without fill, falls
            // back to slot 1.
            _ActiveSlot = (!_StartsDefaultFill && _Config.ActiveFillSlot is >= 0 and <= 2)
                ? _Config.ActiveFillSlot : 0;

            // Global properties (not per slot)
            chkOutline.IsChecked              = _Config.IsOutlineEnabled;
            chkDistributeEvenly.IsChecked     = _Config.DistributeEvenly;

            // Suppresses _SwitchActiveSlot while the radio button is set, so the controls, which
            // are not loaded yet, are not stored into a slot.
            _SwitchingSlot = true;
            if (_ActiveSlot == 0)
                rbFill1.IsChecked = true;
            else if (_ActiveSlot == 1)
                rbFill2.IsChecked = true;
            else if (_ActiveSlot == 2)
                rbFill3.IsChecked = true;
            _SwitchingSlot = false;

            // Common parameters
            DisplayNumber(txtStartOffset,   _Config.HatchOffset);
            DisplayNumber(txtEndOffset,     _Config.HatchEndOffset);
            DisplayNumber(txtLineShorten,   _Config.LineShorten);
            // Loop count is shown as a plain integer, not through DisplayNumber, so ApplySettings
            // parses it directly.
            txtLoopCount.Text =
                _Config.LoopCount.ToString(CultureInfo.InvariantCulture);
            DisplayNumber(txtLoopSpacing,   _Config.LoopSpacing);
            // Shows the hatch count already normalized, the same way ApplySettings will store it.
            txtHatchCount.Text =
                EngravingConfig.NormalizeHatchCount(_Config.HatchCount)
                    .ToString(CultureInfo.InvariantCulture);

            _FillBeforeOutline = _Config.FillBeforeOutline;
            UpdateFillOrderIcon();
            // Must be set before _LoadSlotToUI, whose PresentDirectionOption call reads these
            // flags to fill chkReverse.
            _CalculateAsWhole = _Config.CalculateAsWhole;
            _ReverseFillDirection = _Config.ReverseFillDirection;

            // Load the active slot
            _LoadSlotToUI(_ActiveSlot);

            // Global switches are read after the slot is loaded
            chkEdgeOnce.IsChecked           = _Config.FillEdgeOnce;
            // Read after the slot load; ApplyEnableState then runs once more with all switches in
            // place.
            chkCrossFill.IsChecked          = _Config.CrossFill;

            ApplyEnableState();
        }

        /// <summary>
        /// Auto-rotate toggles whether the rotate-angle box is editable.
        /// </summary>
        private void OnAutoRotateChanged(object sender, RoutedEventArgs e)
        {
            ApplyEnableState();
        }

        /// <summary>
        /// Reads the hatch count box clamped to 1 to 100 and writes the result back. Parsing as
        /// BigInteger lets oversized input clamp instead of failing: "250" gives 100, "0" or "-5"
        /// gives 1, and non-integer text such as "abc" gives the config's normalized count, or 1
        /// without a config.
        /// </summary>
        private int _NormalizeHatchCount()
        {
            int hatchCount = EngravingConfig.NormalizeHatchCount(_Config?.HatchCount ?? 1);

            // Clamp the entered count to 1..100.
            BigInteger parsedHatchCount;
            if (BigInteger.TryParse(
                    txtHatchCount?.Text?.Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out parsedHatchCount))
            {
                hatchCount = parsedHatchCount <= 1
                    ? 1
                    : parsedHatchCount >= 100
                        ? 100
                        : (int)parsedHatchCount;
            }

            if (txtHatchCount != null)
            {
                txtHatchCount.Text = hatchCount.ToString(CultureInfo.InvariantCulture);
                // Moves the caret to the end after the text is rewritten.
                txtHatchCount.CaretIndex = txtHatchCount.Text.Length;
            }

            return hatchCount;
        }

        private void OnHatchCountCommitted(object sender, RoutedEventArgs e)
        {
            _NormalizeHatchCount();
        }

        /// <summary>
        /// Puts a slot's values into the shared controls; _HatchStyle must be set before the
        /// direction option, icon and enable state are refreshed, since all three depend on it.
        /// </summary>
        private void _LoadSlotToUI(int slotIdx)
        {
            var slot = _Slots[slotIdx];
            // Stops OnEnableChanged from writing back into the slot while the box is set from it.
            _SwitchingSlot = true;
            chkEnable.IsChecked                = slot.Enabled;
            _SwitchingSlot = false;
            // A slot without a style is shown with the first style of the cycle.
            _HatchStyle = slot.Style == HatchStyle.None ? _HatchCycle[0] : slot.Style;
            PresentDirectionOption();
            DisplayNumber(txtStartAngle,               slot.StartAngle);
            DisplayNumber(txtHatchSpacing,             slot.HatchSpacing);
            DisplayNumber(txtOutlineMargin,            slot.OutlineMargin);
            DisplayNumber(txtOptimizedSnakeConnectionTolerance,
                EngravingConfig.NormalizeOptimizedSnakeConnectionToleranceRatio(
                    slot.OptimizedSnakeConnectionToleranceRatio));
            chkAutoRotate.IsChecked                 = slot.AutoRotateHatchAngle;
            DisplayNumber(txtRotateAngle,              slot.IncrementAngle);

            // Makes the pen combo show the newly loaded slot's pen.
            RaisePropertyChanged(nameof(SelectedPenNumber));
            UpdateHatchStyleIcon();
            ApplyEnableState();
        }

        /// <summary>
        /// Reads the shared controls back into one slot. The direction option is captured first so
        /// chkReverse lands in the flag of the style being left.
        /// </summary>
        private void _StoreUIToSlot(int slotIdx)
        {
            CaptureDirectionOption();
            var slot = _Slots[slotIdx];
            slot.Enabled                = chkEnable.IsChecked == true;
            slot.Style                  = _HatchStyle;
            // Boxes still showing their rounded text leave the full-precision slot value alone;
            // unparsable text also keeps the old value.
            if (TryReadEditedNumber(txtStartAngle, out double startAngle))
                slot.StartAngle = startAngle;
            if (TryReadEditedNumber(txtHatchSpacing, out double hatchSpacing))
                slot.HatchSpacing = hatchSpacing;
            if (TryReadEditedNumber(txtOutlineMargin, out double outlineMargin))
                slot.OutlineMargin = outlineMargin;
            if (TryReadEditedNumber(
                    txtOptimizedSnakeConnectionTolerance,
                    out double optimizedSnakeToleranceRatio))
            {
                slot.OptimizedSnakeConnectionToleranceRatio =
                    EngravingConfig.NormalizeOptimizedSnakeConnectionToleranceRatio(
                        optimizedSnakeToleranceRatio);
            }
            slot.AutoRotateHatchAngle   = chkAutoRotate.IsChecked == true;
            if (TryReadEditedNumber(txtRotateAngle, out double incrementAngle))
                slot.IncrementAngle = incrementAngle;
        }

        /// <summary>
        /// Shows at most three decimals, e.g. 1.23456 becomes "1.235", and remembers that text for
        /// TryReadEditedNumber.
        /// </summary>
        private void DisplayNumber(TextBox box, double value)
        {
            box.Text = value.ToString("0.###", CultureInfo.InvariantCulture);
            _DisplayedNumberText[box] = box.Text;
        }

        /// <summary>
        /// Returns false when the box still holds the text DisplayNumber wrote, so an untouched
        /// 1.23456 is not replaced by 1.235. Also false for unparsable text, NaN or infinity; a box
        /// never displayed is simply parsed.
        /// </summary>
        private bool TryReadEditedNumber(TextBox box, out double value)
        {
            value = 0.0;
            if (_DisplayedNumberText.TryGetValue(box, out string? display) &&
                box.Text == display)
            {
                return false;
            }

            return double.TryParse(
                       box.Text,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value) &&
                   double.IsFinite(value);
        }

        #endregion

        #region Slot switching

        private void OnFillSlot1_Checked(object sender, RoutedEventArgs e) => _SwitchActiveSlot(0);
        private void OnFillSlot2_Checked(object sender, RoutedEventArgs e) => _SwitchActiveSlot(1);
        private void OnFillSlot3_Checked(object sender, RoutedEventArgs e) => _SwitchActiveSlot(2);

        /// <summary>
        /// Ignored during programmatic radio changes, before slots exist, or when the slot does not
        /// change. Storing must precede loading, or edits in the controls would be lost.
        /// </summary>
        private void _SwitchActiveSlot(int newSlotIdx)
        {
            if (_SwitchingSlot || _Slots[0] == null) return;
            if (newSlotIdx == _ActiveSlot)
                return;
            // Store the current UI into the previous slot
            _StoreUIToSlot(_ActiveSlot);
            _ActiveSlot = newSlotIdx;
            // Load the new slot into the UI
            _LoadSlotToUI(_ActiveSlot);

            // Refresh the preview with the new slot's pen
            _PreviewSelectedFillColor();
        }

        /// <summary>
        /// Stores the shared check box into the option that belongs to the current hatch style:
        /// whole-object calculation or reverse direction.
        /// </summary>
        private void CaptureDirectionOption()
        {
            // All styles in the cycle fall in one of the two groups; for any other style, such as
            // None, the box is not captured.
            if (IsWholeObjectStyle(_HatchStyle))
                _CalculateAsWhole = chkReverse.IsChecked == true;
            else if (IsReverseStyle(_HatchStyle))
                _ReverseFillDirection = chkReverse.IsChecked == true;
        }

        /// <summary>Shows the option that belongs to the current hatch style in the shared check box.</summary>
        private void PresentDirectionOption()
        {
            // For a style in neither group the box is shown unchecked.
            chkReverse.IsChecked = IsWholeObjectStyle(_HatchStyle)
                ? _CalculateAsWhole
                : IsReverseStyle(_HatchStyle) && _ReverseFillDirection;
        }

        /// <summary>
        /// Includes Cros, which IsLinearStyle excludes; internal so other code can ask which styles
        /// use whole-object calculation.
        /// </summary>
        internal static bool IsWholeObjectStyle(HatchStyle s)
            => s == HatchStyle.Horz || s == HatchStyle.Arc ||
               s == HatchStyle.OptimizedArc || s == HatchStyle.ZigZag ||
               s == HatchStyle.Cros;

        /// <summary>
        /// Same set as IsRingStyle; used here only to route chkReverse.
        /// </summary>
        private static bool IsReverseStyle(HatchStyle s)
            => s == HatchStyle.Reve || s == HatchStyle.Circ;

        #endregion

        #region Buttons and option box

        /// <summary>
        /// Records the enable state in the active slot unless a slot is being loaded, then
        /// refreshes which controls are editable.
        /// </summary>
        private void OnEnableChanged(object sender, RoutedEventArgs e)
        {
            if (!_SwitchingSlot && _Slots[0] != null)
                _Slots[_ActiveSlot].Enabled = chkEnable.IsChecked == true;
            ApplyEnableState();
        }

        /// <summary>
        /// Enables controls by the active slot's enable box and style; each control is null-checked
        /// so the method can run before all named controls are assigned.
        /// </summary>
        private void ApplyEnableState()
        {
            // Ring styles, Reve and Circ, disable angle, offset, shorten, loop, rotation and
            // distribution controls.
            bool isRing = IsRingStyle(_HatchStyle);
            bool isOptimizedSnake = _HatchStyle == HatchStyle.OptimizedArc;
            bool on     = chkEnable != null && chkEnable.IsChecked == true;
            if (txtHatchSpacing != null) txtHatchSpacing.IsEnabled = on;
            if (txtOutlineMargin != null) txtOutlineMargin.IsEnabled = on;
            if (rowOptimizedSnakeConnectionTolerance != null)
            {
                // The tolerance row is shown only for OptimizedArc and stays hidden for every
                // other style.
                rowOptimizedSnakeConnectionTolerance.Visibility =
                    isOptimizedSnake ? Visibility.Visible : Visibility.Collapsed;
            }
            if (txtOptimizedSnakeConnectionTolerance != null)
                txtOptimizedSnakeConnectionTolerance.IsEnabled = on && isOptimizedSnake;
            if (txtStartAngle != null) txtStartAngle.IsEnabled = on && !isRing;
            if (txtStartOffset != null) txtStartOffset.IsEnabled = on && !isRing;
            if (txtEndOffset != null) txtEndOffset.IsEnabled = on && !isRing;
            if (txtLineShorten != null) txtLineShorten.IsEnabled = on && !isRing;
            if (txtLoopCount != null) txtLoopCount.IsEnabled = on && !isRing;
            if (txtLoopSpacing != null) txtLoopSpacing.IsEnabled = on && !isRing;
            if (txtHatchCount != null) txtHatchCount.IsEnabled = on;
            // The rotate-angle box also needs auto-rotate checked.
            if (txtRotateAngle != null) txtRotateAngle.IsEnabled = on && !isRing && chkAutoRotate != null && chkAutoRotate.IsChecked == true;
            if (chkDistributeEvenly != null) chkDistributeEvenly.IsEnabled = on && !isRing;
            if (chkAutoRotate != null) chkAutoRotate.IsEnabled = on && !isRing;
            if (chkEdgeOnce != null) chkEdgeOnce.IsEnabled = on;
            // Cross fill is offered only for the four linear styles, so not for Cros or ring
            // styles.
            if (chkCrossFill != null) chkCrossFill.IsEnabled = on && IsLinearStyle(_HatchStyle);
            if (btnHatchStyle != null) btnHatchStyle.IsEnabled = on;
        }

        private void OnOutlineChanged(object sender, RoutedEventArgs e)
        {
            ApplyEnableState();
        }

        /// <summary>
        /// Writes the settings before setting DialogResult, which closes the dialog.
        /// </summary>
        private void OnOk_Click(object sender, RoutedEventArgs e)
        {
            ApplySettings();
            DialogResult = true;
            Close();
        }

        internal void ApplySettings()
        {
            // Syncing chkReverse into its flag first keeps the snapshot and the written config
            // consistent.
            CaptureDirectionOption();

            // An unchanged snapshot means nothing was edited, so stored values are not rewritten
            // from rounded display text.
            if (_InitialEditorState != null && _InitialEditorState == CaptureEditorState())
            {
                // Nothing edited: a config that started without fill still gets the default fill enabled.
                if (_StartsDefaultFill && _Slots[0] != null)
                {
                    // Slot 1 was enabled by LoadFromConfig for a fill-less config, so this
                    // switches on the default fill.
                    _Config.Style            = _Slots[0].Style;
                    _Config.ActiveFillSlot   = _ActiveSlot;
                    _Config.DisplayFillSlot  = _ActiveSlot;
                    _Config.IsFillEnabled    = _Slots[0].Enabled;
                    if (_Config == _PreviewConfig)
                        _RootGroup?.Invalidate();
                }
                SettingsApplied = true;
                return;
            }

            // Without a config only SettingsApplied is set.
            if (_Config != null)
            {
                // The visible controls belong to the active slot and must be stored before the
                // slots are written.
                _StoreUIToSlot(_ActiveSlot);

                // Take each slot's hatch color from its pen so the stored color matches the pen.
                for (int si = 0; si < _Slots.Length; si++)
                {
                    var s = _Slots[si];
                    if (s == null) continue;
                    // A slot without a pen takes the default pen's color, e.g. PenNumber -1 with
                    // default 2 uses pen 2, while -1 itself is still stored; if no pen is found,
                    // the cached color stays.
                    int pn = (s.PenNumber >= 0) ? s.PenNumber : _DefaultPenNumber;
                    var pen = _GetPen(pn);
                    if (pen != null)
                        s.HatchColor = _PenColorToWpfColor(pen);
                }

                // Global properties (not per slot)
                _Config.IsOutlineEnabled   = chkOutline.IsChecked == true;
                _Config.DistributeEvenly   = chkDistributeEvenly.IsChecked == true;

                // Common parameters
                if (TryReadEditedNumber(txtStartOffset, out double hatchOffset))
                    _Config.HatchOffset = hatchOffset;
                if (TryReadEditedNumber(txtEndOffset, out double hatchEndOffset))
                    _Config.HatchEndOffset = hatchEndOffset;
                if (TryReadEditedNumber(txtLineShorten, out double lineShorten))
                    _Config.LineShorten = lineShorten;
                // Loop count is parsed directly; text that is not an integer leaves the config's
                // value unchanged.
                if (int.TryParse(
                        txtLoopCount.Text,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int loopCount))
                {
                    _Config.LoopCount = loopCount;
                }
                if (TryReadEditedNumber(txtLoopSpacing, out double loopSpacing))
                    _Config.LoopSpacing = loopSpacing;
                // Also rewrites the box with the clamped value.
                _Config.HatchCount         = _NormalizeHatchCount();
                _Config.FillBeforeOutline  = _FillBeforeOutline;
                _Config.CalculateAsWhole   = _CalculateAsWhole;
                _Config.ReverseFillDirection = _ReverseFillDirection;
                _Config.FillEdgeOnce       = chkEdgeOnce.IsChecked == true;
                // Depends on the active slot's style only: cross fill is saved as off unless that
                // style is linear.
                _Config.CrossFill          = chkCrossFill.IsChecked == true && IsLinearStyle(_HatchStyle);

                // Slot 1 is written to the base fields.
                var s1 = _Slots[0];
                _Config.Style             = s1.Style;
                _Config.StartAngle        = s1.StartAngle;
                _Config.HatchSpacing      = s1.HatchSpacing;
                _Config.OutlineMargin     = s1.OutlineMargin;
                _Config.OptimizedSnakeConnectionToleranceRatio = s1.OptimizedSnakeConnectionToleranceRatio;
                _Config.AutoRotateHatchAngle = s1.AutoRotateHatchAngle;
                _Config.IncrementAngle    = s1.IncrementAngle;
                // A -1 pen number is written as is, keeping slot 1 on the default pen.
                _Config.HatchPenNumber    = s1.PenNumber;
                _Config.HatchColor        = ColorHelper.ToMmColor(s1.HatchColor);

                var s2 = _Slots[1];
                _Config.Slot2Enabled            = s2.Enabled;
                _Config.Slot2Style              = s2.Style;
                _Config.Slot2StartAngle         = s2.StartAngle;
                _Config.Slot2HatchSpacing       = s2.HatchSpacing;
                _Config.Slot2OutlineMargin      = s2.OutlineMargin;
                _Config.Slot2OptimizedSnakeConnectionToleranceRatio =
                    s2.OptimizedSnakeConnectionToleranceRatio;
                _Config.Slot2AutoRotateHatchAngle = s2.AutoRotateHatchAngle;
                _Config.Slot2IncrementAngle     = s2.IncrementAngle;
                _Config.Slot2PenNumber          = s2.PenNumber;
                _Config.Slot2HatchColor         = ColorHelper.ToMmColor(s2.HatchColor);

                var s3 = _Slots[2];
                _Config.Slot3Enabled            = s3.Enabled;
                _Config.Slot3Style              = s3.Style;
                _Config.Slot3StartAngle         = s3.StartAngle;
                _Config.Slot3HatchSpacing       = s3.HatchSpacing;
                _Config.Slot3OutlineMargin      = s3.OutlineMargin;
                _Config.Slot3OptimizedSnakeConnectionToleranceRatio =
                    s3.OptimizedSnakeConnectionToleranceRatio;
                _Config.Slot3AutoRotateHatchAngle = s3.AutoRotateHatchAngle;
                _Config.Slot3IncrementAngle     = s3.IncrementAngle;
                _Config.Slot3PenNumber          = s3.PenNumber;
                _Config.Slot3HatchColor         = ColorHelper.ToMmColor(s3.HatchColor);

                // Active and display slot are both set to the slot open when OK was pressed.
                _Config.ActiveFillSlot   = _ActiveSlot;
                _Config.DisplayFillSlot  = _ActiveSlot;
                // Overall fill enablement follows slot 1 alone.
                _Config.IsFillEnabled    = s1.Enabled;

                // Only a config that is also the previewed one triggers a redraw of the root
                // group.
                if (_Config == _PreviewConfig)
                    _RootGroup?.Invalidate();
            }
            SettingsApplied = true;
        }

        /// <summary>
        /// "R" keeps full precision, so the snapshot sees slot values that differ beyond the three
        /// shown decimals.
        /// </summary>
        internal static string FormatRoundTrip(double value) =>
            value.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Serializes everything an edit can touch: active slot, style, dialog-wide flags, raw box
        /// texts, check box states and every slot cache. Switching slots and back without edits
        /// yields the same string, while a pen change alters the slot's pen and color.
        /// </summary>
        private string CaptureEditorState()
        {
            return JsonSerializer.Serialize(new
            {
                Active = _ActiveSlot,
                Style = _HatchStyle,
                FillFirst = _FillBeforeOutline,
                Whole = _CalculateAsWhole,
                Reverse = _ReverseFillDirection,
                Text = new[]
                {
                    txtStartAngle.Text,
                    txtHatchSpacing.Text,
                    txtOutlineMargin.Text,
                    txtOptimizedSnakeConnectionTolerance.Text,
                    txtStartOffset.Text,
                    txtEndOffset.Text,
                    txtLineShorten.Text,
                    txtLoopCount.Text,
                    txtLoopSpacing.Text,
                    txtHatchCount.Text,
                    txtRotateAngle.Text
                },
                Flags = new[]
                {
                    chkOutline.IsChecked,
                    chkEnable.IsChecked,
                    chkReverse.IsChecked,
                    chkEdgeOnce.IsChecked,
                    chkCrossFill.IsChecked,
                    chkDistributeEvenly.IsChecked,
                    chkAutoRotate.IsChecked
                },
                Slots = _Slots.Select(slot => slot == null ? null : new[]
                {
                    slot.Enabled.ToString(),
                    slot.Style.ToString(),
                    FormatRoundTrip(slot.StartAngle),
                    FormatRoundTrip(slot.HatchSpacing),
                    FormatRoundTrip(slot.OutlineMargin),
                    FormatRoundTrip(slot.OptimizedSnakeConnectionToleranceRatio),
                    slot.AutoRotateHatchAngle.ToString(),
                    FormatRoundTrip(slot.IncrementAngle),
                    slot.PenNumber.ToString(CultureInfo.InvariantCulture),
                    slot.HatchColor.ToString(CultureInfo.InvariantCulture)
                }).ToArray()
            });
        }

        /// <summary>
        /// Writes nothing; the preview is still cleared in OnClosed.
        /// </summary>
        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Removes the fill by setting only Style to None and IsFillEnabled to false; the Slot2 and
        /// Slot3 fields keep their values.
        /// </summary>
        private void OnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_Config != null)
            {
                // Delete removes the fill: no style and fill disabled.
                _Config.Style         = HatchStyle.None;
                _Config.IsFillEnabled = false;
                if (_Config == _PreviewConfig)
                    _RootGroup?.Invalidate();
            }
            SettingsApplied = true;
            // Reports success like OK, so the caller sees a change.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Fill order is dialog-wide and is written only by ApplySettings.
        /// </summary>
        private void OnFillOrder_Click(object sender, RoutedEventArgs e)
        {
            _FillBeforeOutline = !_FillBeforeOutline;
            UpdateFillOrderIcon();
        }

        /// <summary>
        /// Updates icon, automation name and tooltip so they match the current fill order.
        /// </summary>
        private void UpdateFillOrderIcon()
        {
            string resourceName = _FillBeforeOutline ? "Prop-Hatch-FillFirst" : "Prop-Hatch-OutlineFirst";
            imgFillOrder.Source = (ImageSource)new IconResourceExtension(resourceName)
                .ProvideValue(null);
            AutomationProperties.SetName(btnFillOrder,
                _FillBeforeOutline ? "FillBeforeOutline" : "OutlineBeforeFill");
            btnFillOrder.ToolTip = _FillBeforeOutline ? Tr.T("FillDlg_TtOutlineFirst") : Tr.T("FillDlg_TtOutlineFirstThenFill");
        }

        /// <summary>
        /// Steps to the next style, wrapping at the end: Cros at index 6 gives (6+1)%7=0, Horz. A
        /// style not in the cycle starts over at Horz.
        /// </summary>
        private void OnHatchStyle_Click(object sender, RoutedEventArgs e)
        {
            int index = Array.IndexOf(_HatchCycle, _HatchStyle);
            index = index < 0 ? 0 : (index + 1) % _HatchCycle.Length;

            // Capture before the style changes and present afterwards, so each direction flag
            // stays with its own style group.
            CaptureDirectionOption();
            _HatchStyle = _HatchCycle[index];

            PresentDirectionOption();
            UpdateHatchStyleIcon();
            ApplyEnableState();
        }

        private void UpdateHatchStyleIcon()
        {
            // Icon resources follow the enum name, e.g. "Prop-HatchStyle-Arc".
            string resourceName = "Prop-HatchStyle-" + _HatchStyle.ToString();
            imgTypePreview.Source = (ImageSource)new IconResourceExtension(resourceName)
                .ProvideValue(null);
            string displayName = HatchStyleDisplayName(_HatchStyle);

            AutomationProperties.SetName(btnHatchStyle, _HatchStyle.ToString());
            // The tooltip's format string receives the localized style name.
            btnHatchStyle.ToolTip = string.Format(Strings.WTitle_FillStyleClickSwitch, displayName);

            if (txtHatchStyleName != null)
                txtHatchStyleName.Text = displayName;
            // The shared check box's label changes with the style, so it is refreshed here too.
            UpdateReverseLabel();
        }

        private static bool IsRingStyle(HatchStyle s)
            => s == HatchStyle.Reve || s == HatchStyle.Circ;

        /// <summary>
        /// Excludes Cros; these four are the styles that allow cross fill.
        /// </summary>
        private static bool IsLinearStyle(HatchStyle s)
            => s == HatchStyle.Horz || s == HatchStyle.Arc ||
               s == HatchStyle.OptimizedArc || s == HatchStyle.ZigZag;

        private void UpdateReverseLabel()
        {
            if (chkReverse == null) return;
            // Linear styles and Cros label the box as whole-object calculation; ring and any other
            // styles label it as reverse.
            chkReverse.Content = _HatchStyle switch
            {
                HatchStyle.Reve or HatchStyle.Circ => Tr.T("Common_Reverse"),
                HatchStyle.Horz or HatchStyle.Arc or HatchStyle.ZigZag or HatchStyle.Cros or HatchStyle.OptimizedArc =>
                    Tr.T("FillDlg_CalcAsWhole"),
                _ => Tr.T("Common_Reverse")
            };
        }

        /// <summary>
        /// Localized name per style; an unlisted value falls back to its enum name.
        /// </summary>
        private static string HatchStyleDisplayName(HatchStyle s) => s switch
        {
            HatchStyle.None => Tr.T("FillDlg_HatchNone"),
            HatchStyle.Horz => Tr.T("FillDlg_HatchParallelNoConnect"),
            HatchStyle.Arc => Tr.T("FillDlg_HatchBow"),
            HatchStyle.OptimizedArc => Tr.T("FillDlg_HatchBowOptimized"),
            HatchStyle.ZigZag => Tr.T("FillDlg_HatchZNoConnect"),
            HatchStyle.Reve => Tr.T("FillDlg_HatchConcentric"),
            HatchStyle.Circ => Tr.T("FillDlg_HatchCircle"),
            HatchStyle.Cros => Tr.T("FillDlg_HatchCrossHatch"),
            _ => s.ToString()
        };

        #endregion
    }
}
