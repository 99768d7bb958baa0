/*
 * Holds the relief, dot, stock and cleaning settings of one body as a serializable component. Each
 * public setter first normalizes its input, returns early when nothing changes, and otherwise
 * calls SaveUndo, stores the value and raises a change notification. A second edit path built on
 * EditField skips the setters. CaptureEditValues snapshots the backing fields, NormalizeEditValue
 * applies the same limits, InstallEditValue writes the raw fields, and PublishEditValue raises the
 * notifications afterwards. PreparedRelief turns authored values into a diff against that
 * snapshot. It checks ownership and staleness, and can install, roll back, merge and record a
 * ReliefState for undo. ReliefState rebuilds a PreparedRelief later by Guid lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Relief
{
    /// <summary>
    /// Editor/runtime settings for relief/cleaning, serialized into TopoDS_Shape.TELVIBEXObject.
    /// This object is not persisted as a TopoDS tag; it is encoded after the stable 49-byte
    /// part prefix within the length-delimited TELVIBEXObject blob.
    /// </summary>
    [SerializeType]
    public sealed class ReliefSettingsComponent : Components.Component
    {
        /// <summary>
        /// StockShapeIndex values. ModelOutlineStock is the field's initial value, and CustomStock
        /// is the upper bound of the clamp in both the setter and NormalizeEditValue, so any index
        /// above 3 becomes CustomStock.
        /// </summary>
        public const int ModelOutlineStock = 2;
        public const int CustomStock = 3;

        /// <summary>
        /// Raw store behind CustomStockContours and one of the two inputs to the cached
        /// StockOutline. The public getter hands out deep copies, so this array changes only
        /// through the setter, InstallStockOutline or CreateEditDraft.
        /// </summary>
        private double[][]? _customStockContours;

        /// <summary>True for the generated top-level exposure object. Cleaning does not inherit it.</summary>
        [SerializeMember]
        public bool IsDeepEngravingSource { get; set; } = false;

        /// <summary>
        /// Starts true, so a freshly constructed component, including an edit draft before values
        /// are installed, counts as enabled.
        /// </summary>
        private bool _Enabled = true;
        /// <summary>Browser-facing processing item enable, independent from export CAM enable.</summary>
        [SerializeMember]
        public bool Enabled
        {
            get => _Enabled;
            set
            {
                // The early return keeps a no-op assignment from recording an undo step or raising
                // a notification. SaveUndo is called while the field still holds the old value,
                // the same order every setter in this class follows.
                if (_Enabled == value) return;
                SaveUndo(nameof(Enabled));
                _Enabled = value;
                RaisePropertyChanged(nameof(Enabled));
            }
        }

        /// <summary>
        /// Backing fields for UseZRange, ZStartMm and ZEndMm, whose properties sit near the end of
        /// the class. ReadEditValue and InstallEditValue also address these fields directly.
        /// </summary>
        private bool _UseZRange = false;

        private double _ZStartMm = 0.0;
        private double _ZEndMm = 0.0;

        private bool _Relief = false;
        /// <summary>If true, generates relief (model topology); if false, generates cleaning/bea fill only.</summary>
        [SerializeMember]
        public bool Relief
        {
            get => _Relief;
            set
            {
                if (_Relief == value) return;
                SaveUndo(nameof(Relief));
                _Relief = value;
                RaisePropertyChanged(nameof(Relief));
                // ReliefModeIndex has no field of its own and is derived from _Relief, so its
                // listeners must be told here as well.
                RaisePropertyChanged(nameof(ReliefModeIndex));
            }
        }

        /// <summary>
        /// Integer view of Relief for index-based selectors. It carries no SerializeMember, so only
        /// Relief is persisted.
        /// </summary>
        public int ReliefModeIndex
        {
            get => _Relief ? 1 : 0;
            // Only exactly 1 selects relief. Any other index, for example 2 or -1, sets Relief to
            // false and reads back as 0.
            set => Relief = value == 1;
        }

        private bool _BottomUp = true;
        /// <summary>If true, reverses stack order before slicing (bottom-up).</summary>
        [SerializeMember]
        public bool BottomUp
        {
            get => _BottomUp;
            set
            {
                if (_BottomUp == value) return;
                SaveUndo(nameof(BottomUp));
                _BottomUp = value;
                RaisePropertyChanged(nameof(BottomUp));
            }
        }

        private int _ProcessModeIndex = 0;
        [SerializeMember]
        public int ProcessModeIndex
        {
            get => _ProcessModeIndex;
            set
            {
                // The value is normalized before the comparison: 5 becomes 1 and -3 becomes 0, so
                // assigning 7 while 1 is stored is a no-op with no undo step.
                int normalized = Math.Clamp(value, 0, 1);
                if (_ProcessModeIndex == normalized) return;
                SaveUndo(nameof(ProcessModeIndex));
                _ProcessModeIndex = normalized;
                RaisePropertyChanged(nameof(ProcessModeIndex));
            }
        }

        // Layer height (Z delta per step) in mm. For dots it's the initial/fixed delta.
        private double _LayerHeightMm = 0.05;
        [SerializeMember]
        public double LayerHeightMm
        {
            get => _LayerHeightMm;
            set
            {
                // Do not clamp to hatch: 300 dpi hatch is ~85 µm, but the layer can legitimately
                // stay finer (for example 50 µm). Keep only a tiny numeric guard here.
                // Legacy imported 10-micron fixed layers must stay exact; do not coarsen them
                // because of the display hatch used during the original import.
                double normalized = Math.Max(0.0001, value);
                // The 1e-12 tolerance treats rounding noise as unchanged. Input 0 or -0.2 becomes
                // 0.0001 and is then compared against the stored value.
                if (Math.Abs(_LayerHeightMm - normalized) < 1e-12) return;
                SaveUndo(nameof(LayerHeightMm));
                _LayerHeightMm = normalized;
                RaisePropertyChanged(nameof(LayerHeightMm));
            }
        }

        private int _PassesPerLayer = 1;
        [SerializeMember]
        public int PassesPerLayer
        {
            get => _PassesPerLayer;
            set
            {
                // Zero or negative pass counts become 1, so at least one pass per layer is always
                // stored.
                int passes = Math.Max(1, value);
                if (_PassesPerLayer == passes) return;
                SaveUndo(nameof(PassesPerLayer));
                _PassesPerLayer = passes;
                RaisePropertyChanged(nameof(PassesPerLayer));
            }
        }

        private int _MoveEveryNLayers = 1;
        [SerializeMember]
        public int MoveEveryNLayers
        {
            get => _MoveEveryNLayers;
            set
            {
                // Zero or negative values become 1, meaning every layer. The same clamp is
                // repeated in NormalizeEditValue.
                int move = Math.Max(1, value);
                if (_MoveEveryNLayers == move) return;
                SaveUndo(nameof(MoveEveryNLayers));
                _MoveEveryNLayers = move;
                RaisePropertyChanged(nameof(MoveEveryNLayers));
            }
        }

        private int _MechanicalZStepModeIndex = 0; // 0 = auto from focal distance, 1 = custom mm
        [SerializeMember]
        public int MechanicalZStepModeIndex
        {
            get => _MechanicalZStepModeIndex;
            set
            {
                // Only exactly 1 selects the custom step. 2 maps to 0 here, whereas the Math.Clamp
                // used by other index setters would give 1.
                int normalized = value == 1 ? 1 : 0;
                if (_MechanicalZStepModeIndex == normalized) return;
                SaveUndo(nameof(MechanicalZStepModeIndex));
                _MechanicalZStepModeIndex = normalized;
                RaisePropertyChanged(nameof(MechanicalZStepModeIndex));
            }
        }

        private double _MechanicalZStepMm = 0.0;
        [SerializeMember]
        public double MechanicalZStepMm
        {
            get => _MechanicalZStepMm;
            set
            {
                // NaN and infinities fall back to 0, and negatives become 0. The comparison below
                // is exact rather than tolerance-based, since normalized values are always finite.
                double normalized = double.IsFinite(value) ? Math.Max(0.0, value) : 0.0;
                if (_MechanicalZStepMm == normalized) return;
                SaveUndo(nameof(MechanicalZStepMm));
                _MechanicalZStepMm = normalized;
                RaisePropertyChanged(nameof(MechanicalZStepMm));
            }
        }

        // Point size / spacing (mm)
        private double _DotPitchMm = 0.1;
        [SerializeMember]
        public double DotPitchMm
        {
            get => _DotPitchMm;
            set
            {
                // Pitches below 0.0001 mm, including zero and negatives, are raised to 0.0001.
                // Example: 0.00005 stores 0.0001.
                double normalized = value < 0.0001 ? 0.0001 : value;
                if (Math.Abs(_DotPitchMm - normalized) < 1e-12) return;
                SaveUndo(nameof(DotPitchMm));
                _DotPitchMm = normalized;
                RaisePropertyChanged(nameof(DotPitchMm));
            }
        }
        /// <summary>
        /// Dot dwell time in milliseconds. Neither this setter nor NormalizeEditValue applies a
        /// bound, so the value is stored as given.
        /// </summary>
        private double _DotDurationMs = 0.2;
        [SerializeMember]
        public double DotDurationMs
        {
            get => _DotDurationMs;
            set
            {
                if (Math.Abs(_DotDurationMs - value) < 1e-12) return;
                SaveUndo(nameof(DotDurationMs));
                _DotDurationMs = value;
                RaisePropertyChanged(nameof(DotDurationMs));
            }
        }

        private int _DotSurfaceIndex = 0; // 0 = flat, 1 = follow surface
        [SerializeMember]
        public int DotSurfaceIndex
        {
            get => _DotSurfaceIndex;
            set
            {
                // Two choices only: 0 flat and 1 follow surface. Out-of-range input snaps to the
                // nearer end.
                int normalized = Math.Clamp(value, 0, 1);
                if (_DotSurfaceIndex == normalized) return;
                SaveUndo(nameof(DotSurfaceIndex));
                _DotSurfaceIndex = normalized;
                RaisePropertyChanged(nameof(DotSurfaceIndex));
            }
        }

        private bool _DotScanContinuous = false;
        [SerializeMember]
        public bool DotScanContinuous
        {
            get => _DotScanContinuous;
            set
            {
                if (_DotScanContinuous == value) return;
                SaveUndo(nameof(DotScanContinuous));
                _DotScanContinuous = value;
                RaisePropertyChanged(nameof(DotScanContinuous));
            }
        }

        private int _DotOrderIndex = 3; // 0..3: L-path, L-ray, Hilbert, Spiral
        [SerializeMember]
        public int DotOrderIndex
        {
            get => _DotOrderIndex;
            set
            {
                // Clamped to the four orders listed on the field, so 9 selects index 3 and -1
                // selects index 0.
                int normalized = Math.Clamp(value, 0, 3);
                if (_DotOrderIndex == normalized) return;
                SaveUndo(nameof(DotOrderIndex));
                _DotOrderIndex = normalized;
                RaisePropertyChanged(nameof(DotOrderIndex));
            }
        }
        /// <summary>
        /// Defaults to 1.52. The setter keeps the value at or above 1.0.
        /// </summary>
        private double _RefractionIndex = 1.52;
        [SerializeMember]
        public double RefractionIndex
        {
            get => _RefractionIndex;
            set
            {
                // Indices below 1.0 become 1.0, for example 0.8 becomes 1.0. Values of 1.0 and
                // above are kept unchanged.
                double normalized = value < 1.0 ? 1.0 : value;
                if (Math.Abs(_RefractionIndex - normalized) < 1e-12) return;
                SaveUndo(nameof(RefractionIndex));
                _RefractionIndex = normalized;
                RaisePropertyChanged(nameof(RefractionIndex));
            }
        }

        // Stock shape
        private int _StockShapeIndex = ModelOutlineStock;
        [SerializeMember]
        public int StockShapeIndex
        {
            get => _StockShapeIndex;
            set
            {
                // Index 0 through CustomStock (3) are accepted. Example: 5 becomes 3 and -2
                // becomes 0.
                int normalized = Math.Clamp(value, 0, CustomStock);
                if (_StockShapeIndex == normalized) return;
                SaveUndo(nameof(StockShapeIndex));
                _StockShapeIndex = normalized;
                RaisePropertyChanged(nameof(StockShapeIndex));
            }
        }

        private double _StockSizeMm = 0.0;
        /// <summary>TELVIBEX mm. Legacy: countersink reference Z only; no stored box size.</summary>
        [SerializeMember]
        public double StockSizeMm
        {
            get => _StockSizeMm;
            set
            {
                // Negative sizes become 0, so 0 is the smallest stored value and is also the
                // default.
                double normalized = Math.Max(0.0, value);
                if (Math.Abs(_StockSizeMm - normalized) < 1e-12) return;
                SaveUndo(nameof(StockSizeMm));
                _StockSizeMm = normalized;
                RaisePropertyChanged(nameof(StockSizeMm));
            }
        }

        /// <summary>
        /// Three legacy box dimensions. Each has its own setter that clamps negatives to 0 with the
        /// same tolerance check.
        /// </summary>
        private double _StockXMm = 0.0;
        private double _StockYMm = 0.0;
        private double _StockZMm = 0.0;
        /// <summary>Legacy fields: old files may still carry them, but stock is now derived from the target folder.</summary>
        [SerializeMember]
        public double StockXMm
        {
            get => _StockXMm;
            set
            {
                // Negative input becomes 0. The same applies to StockYMm and StockZMm below.
                double normalized = Math.Max(0.0, value);
                if (Math.Abs(_StockXMm - normalized) < 1e-12) return;
                SaveUndo(nameof(StockXMm));
                _StockXMm = normalized;
                RaisePropertyChanged(nameof(StockXMm));
            }
        }
        [SerializeMember]
        public double StockYMm
        {
            get => _StockYMm;
            set
            {
                double normalized = Math.Max(0.0, value);
                if (Math.Abs(_StockYMm - normalized) < 1e-12) return;
                SaveUndo(nameof(StockYMm));
                _StockYMm = normalized;
                RaisePropertyChanged(nameof(StockYMm));
            }
        }
        [SerializeMember]
        public double StockZMm
        {
            get => _StockZMm;
            set
            {
                double normalized = Math.Max(0.0, value);
                if (Math.Abs(_StockZMm - normalized) < 1e-12) return;
                SaveUndo(nameof(StockZMm));
                _StockZMm = normalized;
                RaisePropertyChanged(nameof(StockZMm));
            }
        }

        /// <summary>
        /// Plain flag with the standard undo-and-notify setter, default false.
        /// </summary>
        private bool _CutStockBottom = false;
        [SerializeMember]
        public bool CutStockBottom
        {
            get => _CutStockBottom;
            set
            {
                if (_CutStockBottom == value) return;
                SaveUndo(nameof(CutStockBottom));
                _CutStockBottom = value;
                RaisePropertyChanged(nameof(CutStockBottom));
            }
        }

        private double _CrystalSizeXMm = 0.0;
        [SerializeMember]
        public double CrystalSizeXMm
        {
            get => _CrystalSizeXMm;
            set
            {
                // Negative crystal widths become 0. The default of 0 is also the lowest value that
                // can be stored.
                double normalized = Math.Max(0.0, value);
                if (Math.Abs(_CrystalSizeXMm - normalized) < 1e-12) return;
                SaveUndo(nameof(CrystalSizeXMm));
                _CrystalSizeXMm = normalized;
                RaisePropertyChanged(nameof(CrystalSizeXMm));
            }
        }
        private double _CrystalSizeYMm = 0.0;
        [SerializeMember]
        public double CrystalSizeYMm
        {
            get => _CrystalSizeYMm;
            set
            {
                // Same non-negative clamp as CrystalSizeXMm, applied to the Y extent.
                double normalized = Math.Max(0.0, value);
                if (Math.Abs(_CrystalSizeYMm - normalized) < 1e-12) return;
                SaveUndo(nameof(CrystalSizeYMm));
                _CrystalSizeYMm = normalized;
                RaisePropertyChanged(nameof(CrystalSizeYMm));
            }
        }

        // Fill pattern
        private int _FillPatternIndex = 0;
        [SerializeMember]
        public int FillPatternIndex
        {
            get => _FillPatternIndex;
            set
            {
                // Four fill patterns, indices 0 to 3. Out-of-range input is clamped rather than
                // rejected.
                int normalized = Math.Clamp(value, 0, 3);
                if (_FillPatternIndex == normalized) return;
                SaveUndo(nameof(FillPatternIndex));
                _FillPatternIndex = normalized;
                RaisePropertyChanged(nameof(FillPatternIndex));
            }
        }

        /// <summary>
        /// Hatch spacing in mm with a lower bound of 0.0001. CleaningHatchMm, by contrast, may be
        /// 0.
        /// </summary>
        private double _HatchMm = 0.05;
        [SerializeMember]
        public double HatchMm
        {
            get => _HatchMm;
            set
            {
                double normalized = Math.Max(0.0001, value);
                if (Math.Abs(_HatchMm - normalized) < 1e-12) return;
                SaveUndo(nameof(HatchMm));
                _HatchMm = normalized;
                RaisePropertyChanged(nameof(HatchMm));
            }
        }

        private double _AngleIncDeg = 90.0;
        [SerializeMember]
        public double AngleIncDeg
        {
            get => _AngleIncDeg;
            set
            {
                // Stored as given: 450 stays 450 and is not wrapped into 0..360.
                // NormalizeEditValue also passes it through.
                if (Math.Abs(_AngleIncDeg - value) < 1e-12) return;
                SaveUndo(nameof(AngleIncDeg));
                _AngleIncDeg = value;
                RaisePropertyChanged(nameof(AngleIncDeg));
            }
        }

        private bool _UseAutoConnect = false;
        [SerializeMember]
        public bool UseAutoConnect
        {
            get => _UseAutoConnect;
            set
            {
                // Boolean with no normalization. It is compared directly and uses the standard
                // undo-and-notify pattern.
                if (_UseAutoConnect == value) return;
                SaveUndo(nameof(UseAutoConnect));
                _UseAutoConnect = value;
                RaisePropertyChanged(nameof(UseAutoConnect));
            }
        }

        // Post-engraving cleaning
        private bool _CleaningEnabled = false;
        [SerializeMember]
        public bool CleaningEnabled
        {
            get => _CleaningEnabled;
            set
            {
                // Master switch for post-engraving cleaning, stored independently of the other
                // cleaning fields.
                if (_CleaningEnabled == value) return;
                SaveUndo(nameof(CleaningEnabled));
                _CleaningEnabled = value;
                RaisePropertyChanged(nameof(CleaningEnabled));
            }
        }

        private bool _CleaningAutoSize = true;
        [SerializeMember]
        public bool CleaningAutoSize
        {
            get => _CleaningAutoSize;
            set
            {
                // Defaults to true, unlike the other cleaning flags, which default to false.
                if (_CleaningAutoSize == value) return;
                SaveUndo(nameof(CleaningAutoSize));
                _CleaningAutoSize = value;
                RaisePropertyChanged(nameof(CleaningAutoSize));
            }
        }

        private bool _CleaningWholeArea = false;
        [SerializeMember]
        public bool CleaningWholeArea
        {
            get => _CleaningWholeArea;
            set
            {
                // Plain flag with the standard setter pattern.
                if (_CleaningWholeArea == value) return;
                SaveUndo(nameof(CleaningWholeArea));
                _CleaningWholeArea = value;
                RaisePropertyChanged(nameof(CleaningWholeArea));
            }
        }

        private int _CleaningEveryNLayers = 1;
        [SerializeMember]
        public int CleaningEveryNLayers
        {
            get => _CleaningEveryNLayers;
            set
            {
                int n = Math.Max(1, value);
                // The stored value already equals the clamped one, but the caller passed something
                // else, for example 0 while 1 is stored. A notification is still raised without an
                // undo step so that a bound editor re-reads and shows 1.
                if (_CleaningEveryNLayers == n)
                {
                    if (value != n) RaisePropertyChanged(nameof(CleaningEveryNLayers));
                    return;
                }
                SaveUndo(nameof(CleaningEveryNLayers));
                _CleaningEveryNLayers = n;
                RaisePropertyChanged(nameof(CleaningEveryNLayers));
            }
        }

        private int _CleaningPasses = 1;
        [SerializeMember]
        public int CleaningPasses
        {
            get => _CleaningPasses;
            set
            {
                // Same clamp-and-renotify scheme as CleaningEveryNLayers: assigning -2 while 1 is
                // stored raises only a notification.
                int n = Math.Max(1, value);
                if (_CleaningPasses == n)
                {
                    if (value != n) RaisePropertyChanged(nameof(CleaningPasses));
                    return;
                }
                SaveUndo(nameof(CleaningPasses));
                _CleaningPasses = n;
                RaisePropertyChanged(nameof(CleaningPasses));
            }
        }

        private double _CleaningAngleDeg = 137.0;
        [SerializeMember]
        public double CleaningAngleDeg
        {
            get => _CleaningAngleDeg;
            set
            {
                // Non-finite input falls back to 137, the field's initial value, instead of being
                // rejected. NormalizeEditValue rejects the same input outright.
                double normalized = double.IsFinite(value) ? value : 137.0;
                if (Math.Abs(_CleaningAngleDeg - normalized) < 1e-12) return;
                SaveUndo(nameof(CleaningAngleDeg));
                _CleaningAngleDeg = normalized;
                RaisePropertyChanged(nameof(CleaningAngleDeg));
            }
        }

        private int _CleaningShapeIndex = 0;
        [SerializeMember]
        public int CleaningShapeIndex
        {
            get => _CleaningShapeIndex;
            set
            {
                // Two cleaning shapes, 0 and 1. Any other index is clamped to the nearer one.
                int normalized = Math.Clamp(value, 0, 1);
                if (_CleaningShapeIndex == normalized) return;
                SaveUndo(nameof(CleaningShapeIndex));
                _CleaningShapeIndex = normalized;
                RaisePropertyChanged(nameof(CleaningShapeIndex));
            }
        }

        private double _CleaningRadiusMm = 10.0;
        [SerializeMember]
        public double CleaningRadiusMm
        {
            get => _CleaningRadiusMm;
            set
            {
                // Negative radii become 0, so a zero radius can be stored.
                double normalized = Math.Max(0.0, value);
                if (Math.Abs(_CleaningRadiusMm - normalized) < 1e-12) return;
                SaveUndo(nameof(CleaningRadiusMm));
                _CleaningRadiusMm = normalized;
                RaisePropertyChanged(nameof(CleaningRadiusMm));
            }
        }

        private double _CleaningHatchMm = 0.05;
        [SerializeMember]
        public double CleaningHatchMm
        {
            get => _CleaningHatchMm;
            set
            {
                // The floor here is 0.0, not the 0.0001 used by HatchMm, so a zero cleaning hatch
                // is accepted.
                double normalized = Math.Max(0.0, value);
                if (Math.Abs(_CleaningHatchMm - normalized) < 1e-12) return;
                SaveUndo(nameof(CleaningHatchMm));
                _CleaningHatchMm = normalized;
                RaisePropertyChanged(nameof(CleaningHatchMm));
            }
        }

        // -1 means “no cleaning-specific override”
        private int _CleaningPenIndex = -1;
        [SerializeMember]
        public int CleaningPenIndex
        {
            get => _CleaningPenIndex;
            set
            {
                // Every value below -1 collapses to -1, the no-override marker described above.
                // Example: -5 stores -1.
                int normalized = Math.Max(-1, value);
                if (_CleaningPenIndex == normalized) return;
                SaveUndo(nameof(CleaningPenIndex));
                _CleaningPenIndex = normalized;
                RaisePropertyChanged(nameof(CleaningPenIndex));
            }
        }

        // Layer range
        private int _LayerStartN = 0;
        [SerializeMember]
        public int LayerStartN
        {
            get => _LayerStartN;
            set
            {
                // Negative start layers become 0, the first layer.
                int nn = Math.Max(0, value);
                if (_LayerStartN == nn) return;
                SaveUndo(nameof(LayerStartN));
                _LayerStartN = nn;
                RaisePropertyChanged(nameof(LayerStartN));
            }
        }

        // 0 = unlimited
        private int _LayerEndN = 0;
        [SerializeMember]
        public int LayerEndN
        {
            get => _LayerEndN;
            set
            {
                // Negatives become 0, which per the field comment means no end limit.
                int nn = Math.Max(0, value);
                if (_LayerEndN == nn) return;
                SaveUndo(nameof(LayerEndN));
                _LayerEndN = nn;
                RaisePropertyChanged(nameof(LayerEndN));
            }
        }

        [SerializeMember]
        public bool UseZRange
        {
            get => _UseZRange;
            set
            {
                // Toggles whether ZStartMm and ZEndMm apply. The two Z values are kept either way.
                if (_UseZRange == value) return;
                SaveUndo(nameof(UseZRange));
                _UseZRange = value;
                RaisePropertyChanged(nameof(UseZRange));
            }
        }

        [SerializeMember]
        public double ZStartMm
        {
            get => _ZStartMm;
            set
            {
                // double.Equals is used instead of a tolerance, so assigning NaN over NaN counts
                // as unchanged. The Z values have no range limits.
                if (_ZStartMm.Equals(value)) return;
                SaveUndo(nameof(ZStartMm));
                _ZStartMm = value;
                RaisePropertyChanged(nameof(ZStartMm));
            }
        }
        [SerializeMember]
        public double ZEndMm
        {
            get => _ZEndMm;
            set
            {
                // Same exact comparison as ZStartMm. There is no ordering check against the start,
                // so the end may be set below it.
                if (_ZEndMm.Equals(value)) return;
                SaveUndo(nameof(ZEndMm));
                _ZEndMm = value;
                RaisePropertyChanged(nameof(ZEndMm));
            }
        }

        private string _StockDxfPath = string.Empty;
        [SerializeMember]
        public string StockDxfPath
        {
            get => _StockDxfPath;
            set
            {
                // Null is mapped to the empty string, so the stored path is never null.
                value ??= string.Empty;
                if (_StockDxfPath == value) return;
                SaveUndo(nameof(StockDxfPath));
                _StockDxfPath = value;
                // Dropping the cache makes the next StockOutline read rebuild it from the new
                // path. Both notifications follow because the outline is derived from this field.
                _stockOutline = null;
                RaisePropertyChanged(nameof(StockDxfPath));
                RaisePropertyChanged(nameof(StockOutline));
            }
        }

        private ReliefStockOutline? _stockOutline;
        /// <summary>
        /// Lazily built from the path and the raw contours on first read and cached. It is rebuilt
        /// after StockDxfPath or CustomStockContours clears the cache.
        /// </summary>
        public ReliefStockOutline StockOutline
            => _stockOutline ??= ReliefStockOutline.FromStored(_StockDxfPath, _customStockContours);

        /// <summary>
        /// Writes the cache and both of its sources directly, without SaveUndo or notifications.
        /// Only InstallEditValue uses it, and PublishEditValue raises the matching notifications
        /// afterwards.
        /// </summary>
        private void InstallStockOutline(ReliefStockOutline value)
        {
            // Installed together: reading StockOutline then derives the identical source.
            _stockOutline = value;
            _StockDxfPath = value.SourcePath;
            // The contours are taken from the outline's own copy, so this component never shares
            // ring arrays with the installed outline.
            _customStockContours = value.CopyContours();
        }

        /// <summary>
        /// Deep copy. The outer array and each ring are cloned, null rings stay null, and null
        /// input returns null. Example: {{0,0,5,0,5,5}} yields new arrays with the same six
        /// numbers.
        /// </summary>
        private static double[][]? CopyStock(double[][]? rings)
            => rings?.Select(ring => ring is null ? null! : (double[])ring.Clone()).ToArray();

        /// <summary>
        /// Custom stock contour(s) from DXF import, in TELVIBEX mm, world coordinates.
        /// Each ring is interleaved {X0,Y0,X1,Y1,...}. Multiple rings = annulus/donut/multi-object.
        /// Empty/null means no explicit contour (legacy behaviour: rectangular bbox + radius).
        /// </summary>
        [SerializeMember]
        public double[][]? CustomStockContours
        {
            // Each read allocates a fresh deep copy, so callers can modify the result without
            // affecting stored contours.
            get => CopyStock(_customStockContours);
            set
            {
                // The incoming arrays are copied so the caller keeps no reference that could later
                // mutate the stored rings.
                var normalized = CopyStock(value);
                // No equality check precedes this, so every assignment records an undo step and
                // clears the cached outline, even when the rings are identical.
                SaveUndo(nameof(CustomStockContours));
                _customStockContours = normalized;
                _stockOutline = null;
                // Deserialization supplies this path last; rebuilding here would prematurely
                // clear validity before that member has been read.
                if (!IsDeserializing) _StockDxfPath = string.Empty;
                RaisePropertyChanged(nameof(CustomStockContours));
                RaisePropertyChanged(nameof(StockOutline));
                // Three notifications, because the contours, the derived outline and the path
                // (possibly just cleared) may all have changed.
                RaisePropertyChanged(nameof(StockDxfPath));
            }
        }

        /// <summary>
        /// Contour engraving: true laser depth follows the part shape (model Z above the block
        /// bottom). For the Custom stock this is the historic "check with Custom" behaviour —
        /// the bottom surface of the model is carved using non-relief shape(s) as Stock (legacy).
        /// When off, bidirectional-cut (deep engraving) applies to laser-engraving shapes too.
        /// </summary>
        private bool _ContourEnabled = false;
        /// <summary>
        /// Plain flag with the standard setter pattern. Its meaning is given in the comment above.
        /// </summary>
        [SerializeMember]
        public bool ContourEnabled
        {
            get => _ContourEnabled;
            set
            {
                if (_ContourEnabled == value) return;
                SaveUndo(nameof(ContourEnabled));
                _ContourEnabled = value;
                RaisePropertyChanged(nameof(ContourEnabled));
            }
        }

        /// <summary>
        /// Cleaning follows the bottom relief shell into laser-engraving shapes (same idea as
        /// Contour on the relief branch). Off: cleaning trims to the block's rectangular
        /// footprint, so flat laser-engraving contours are cleaned fully. Default off.
        /// </summary>
        private bool _CleaningContourEnabled = false;
        /// <summary>
        /// Plain flag with the standard setter pattern, default off as described above.
        /// </summary>
        [SerializeMember]
        public bool CleaningContourEnabled
        {
            get => _CleaningContourEnabled;
            set
            {
                if (_CleaningContourEnabled == value) return;
                SaveUndo(nameof(CleaningContourEnabled));
                _CleaningContourEnabled = value;
                RaisePropertyChanged(nameof(CleaningContourEnabled));
            }
        }

        /// <summary>
        /// Editor-facing edit of the mixed ReliefSettings and RelativeModel modal. Unlike the
        /// dialog-open draft, a prepared edit is authored on this live selected child, validated
        /// without mutation, and installed only through one object-edit history record.
        /// </summary>
        internal enum EditField
        {
            /// <summary>
            /// Every member must have an arm in ReadEditValue, EditValueType and InstallEditValue.
            /// CaptureEditValues walks all members, so a missing arm makes even a snapshot throw
            /// ArgumentOutOfRangeException. PublishEditValue uses member names as property names,
            /// and each one matches a public property of this class.
            /// </summary>
            Enabled,
            Program,
            ModelEngravingParameters,
            Polishing,
            StockOutline,
            Relief,
            BottomUp,
            ProcessModeIndex,
            LayerHeightMm,
            PassesPerLayer,
            MoveEveryNLayers,
            MechanicalZStepModeIndex,
            MechanicalZStepMm,
            DotPitchMm,
            DotDurationMs,
            DotSurfaceIndex,
            DotScanContinuous,
            DotOrderIndex,
            RefractionIndex,
            StockShapeIndex,
            StockSizeMm,
            StockXMm,
            StockYMm,
            StockZMm,
            CutStockBottom,
            CrystalSizeXMm,
            CrystalSizeYMm,
            FillPatternIndex,
            HatchMm,
            AngleIncDeg,
            UseAutoConnect,
            ContourEnabled,
            CleaningContourEnabled,
            CleaningEnabled,
            CleaningAutoSize,
            CleaningWholeArea,
            CleaningEveryNLayers,
            CleaningPasses,
            CleaningAngleDeg,
            CleaningShapeIndex,
            CleaningRadiusMm,
            CleaningHatchMm,
            CleaningPenIndex,
            LayerStartN,
            LayerEndN,
            UseZRange,
            ZStartMm,
            ZEndMm
        }

        /// <summary>
        /// Snapshot of every EditField, boxed. The StockOutline entry goes through the lazy
        /// property, so taking a snapshot may populate the cache.
        /// </summary>
        internal System.Collections.Generic.Dictionary<EditField, object?> CaptureEditValues()
            => System.Enum.GetValues<EditField>().ToDictionary(field => field, ReadEditValue);

        /// <summary>
        /// Reads backing fields directly, not the public getters. StockOutline is the exception and
        /// returns the cached outline, so no copies are made. Value-type results are boxed, so
        /// callers compare them with object.Equals rather than by reference.
        /// </summary>
        internal object? ReadEditValue(EditField field) => field switch
        {
            EditField.Enabled => _Enabled,
            EditField.Program => _Program,
            EditField.ModelEngravingParameters => _ModelEngravingParameters,
            EditField.Polishing => _Polishing,
            EditField.StockOutline => StockOutline,
            EditField.Relief => _Relief,
            EditField.BottomUp => _BottomUp,
            EditField.ProcessModeIndex => _ProcessModeIndex,
            EditField.LayerHeightMm => _LayerHeightMm,
            EditField.PassesPerLayer => _PassesPerLayer,
            EditField.MoveEveryNLayers => _MoveEveryNLayers,
            EditField.MechanicalZStepModeIndex => _MechanicalZStepModeIndex,
            EditField.MechanicalZStepMm => _MechanicalZStepMm,
            EditField.DotPitchMm => _DotPitchMm,
            EditField.DotDurationMs => _DotDurationMs,
            EditField.DotSurfaceIndex => _DotSurfaceIndex,
            EditField.DotScanContinuous => _DotScanContinuous,
            EditField.DotOrderIndex => _DotOrderIndex,
            EditField.RefractionIndex => _RefractionIndex,
            EditField.StockShapeIndex => _StockShapeIndex,
            EditField.StockSizeMm => _StockSizeMm,
            EditField.StockXMm => _StockXMm,
            EditField.StockYMm => _StockYMm,
            EditField.StockZMm => _StockZMm,
            EditField.CutStockBottom => _CutStockBottom,
            EditField.CrystalSizeXMm => _CrystalSizeXMm,
            EditField.CrystalSizeYMm => _CrystalSizeYMm,
            EditField.FillPatternIndex => _FillPatternIndex,
            EditField.HatchMm => _HatchMm,
            EditField.AngleIncDeg => _AngleIncDeg,
            EditField.UseAutoConnect => _UseAutoConnect,
            EditField.ContourEnabled => _ContourEnabled,
            EditField.CleaningContourEnabled => _CleaningContourEnabled,
            EditField.CleaningEnabled => _CleaningEnabled,
            EditField.CleaningAutoSize => _CleaningAutoSize,
            EditField.CleaningWholeArea => _CleaningWholeArea,
            EditField.CleaningEveryNLayers => _CleaningEveryNLayers,
            EditField.CleaningPasses => _CleaningPasses,
            EditField.CleaningAngleDeg => _CleaningAngleDeg,
            EditField.CleaningShapeIndex => _CleaningShapeIndex,
            EditField.CleaningRadiusMm => _CleaningRadiusMm,
            EditField.CleaningHatchMm => _CleaningHatchMm,
            EditField.CleaningPenIndex => _CleaningPenIndex,
            EditField.LayerStartN => _LayerStartN,
            EditField.LayerEndN => _LayerEndN,
            EditField.UseZRange => _UseZRange,
            EditField.ZStartMm => _ZStartMm,
            EditField.ZEndMm => _ZEndMm,
            _ => throw new System.ArgumentOutOfRangeException(nameof(field))
        };

        /// <summary>
        /// Exact runtime type each field expects. NormalizeEditValue checks values against it, and
        /// no widening is allowed: an int for a double field does not match.
        /// </summary>
        internal static System.Type EditValueType(EditField field) => field switch
        {
            EditField.Enabled => typeof(bool),
            EditField.Program => typeof(ReliefProcessingProgram),
            EditField.ModelEngravingParameters => typeof(ObjectEngravingValues),
            EditField.Polishing => typeof(ReliefPolishingProgram),
            EditField.StockOutline => typeof(ReliefStockOutline),
            EditField.Relief => typeof(bool),
            EditField.BottomUp => typeof(bool),
            EditField.ProcessModeIndex => typeof(int),
            EditField.LayerHeightMm => typeof(double),
            EditField.PassesPerLayer => typeof(int),
            EditField.MoveEveryNLayers => typeof(int),
            EditField.MechanicalZStepModeIndex => typeof(int),
            EditField.MechanicalZStepMm => typeof(double),
            EditField.DotPitchMm => typeof(double),
            EditField.DotDurationMs => typeof(double),
            EditField.DotSurfaceIndex => typeof(int),
            EditField.DotScanContinuous => typeof(bool),
            EditField.DotOrderIndex => typeof(int),
            EditField.RefractionIndex => typeof(double),
            EditField.StockShapeIndex => typeof(int),
            EditField.StockSizeMm => typeof(double),
            EditField.StockXMm => typeof(double),
            EditField.StockYMm => typeof(double),
            EditField.StockZMm => typeof(double),
            EditField.CutStockBottom => typeof(bool),
            EditField.CrystalSizeXMm => typeof(double),
            EditField.CrystalSizeYMm => typeof(double),
            EditField.FillPatternIndex => typeof(int),
            EditField.HatchMm => typeof(double),
            EditField.AngleIncDeg => typeof(double),
            EditField.UseAutoConnect => typeof(bool),
            EditField.ContourEnabled => typeof(bool),
            EditField.CleaningContourEnabled => typeof(bool),
            EditField.CleaningEnabled => typeof(bool),
            EditField.CleaningAutoSize => typeof(bool),
            EditField.CleaningWholeArea => typeof(bool),
            EditField.CleaningEveryNLayers => typeof(int),
            EditField.CleaningPasses => typeof(int),
            EditField.CleaningAngleDeg => typeof(double),
            EditField.CleaningShapeIndex => typeof(int),
            EditField.CleaningRadiusMm => typeof(double),
            EditField.CleaningHatchMm => typeof(double),
            EditField.CleaningPenIndex => typeof(int),
            EditField.LayerStartN => typeof(int),
            EditField.LayerEndN => typeof(int),
            EditField.UseZRange => typeof(bool),
            EditField.ZStartMm => typeof(double),
            EditField.ZEndMm => typeof(double),
            _ => throw new System.ArgumentOutOfRangeException(nameof(field))
        };

        /// <summary>
        /// Mirrors the setter limits for a value that will bypass the setters. Example:
        /// LayerHeightMm -1.0 yields 0.0001 and CleaningPenIndex -7 yields -1. Booleans,
        /// DotDurationMs, AngleIncDeg, CleaningAngleDeg, the Z values and the object-valued fields
        /// pass through unchanged.
        /// </summary>
        internal static object? NormalizeEditValue(EditField field, object? value)
        {
            // Exact typing rejects conversions (for example double -> int); double.IsFinite
            // likewise rejects NaN/Infinity. Normal setters still apply their domain limits.
            if (value is null || value.GetType() != EditValueType(field) || (value is double real && !double.IsFinite(real)))
                throw new System.ArgumentException("Invalid relief property value: " + field);

            // The casts cannot fail because the type check above already matched EditValueType
            // exactly.
            return field switch
            {
                EditField.ProcessModeIndex => Math.Clamp((int)value, 0, 1),
                EditField.LayerHeightMm => Math.Max(0.0001, (double)value),
                EditField.PassesPerLayer => Math.Max(1, (int)value),
                EditField.MoveEveryNLayers => Math.Max(1, (int)value),
                EditField.MechanicalZStepModeIndex => (int)value == 1 ? 1 : 0,
                EditField.MechanicalZStepMm => Math.Max(0.0, (double)value),
                EditField.DotPitchMm => Math.Max(0.0001, (double)value),
                EditField.DotSurfaceIndex => Math.Clamp((int)value, 0, 1),
                EditField.DotOrderIndex => Math.Clamp((int)value, 0, 3),
                EditField.RefractionIndex => Math.Max(1.0, (double)value),
                EditField.StockShapeIndex => Math.Clamp((int)value, 0, CustomStock),
                EditField.FillPatternIndex => Math.Clamp((int)value, 0, 3),
                EditField.HatchMm => Math.Max(0.0001, (double)value),
                EditField.CleaningEveryNLayers => Math.Max(1, (int)value),
                EditField.CleaningPasses => Math.Max(1, (int)value),
                EditField.CleaningShapeIndex => Math.Clamp((int)value, 0, 1),
                EditField.CleaningPenIndex => Math.Max(-1, (int)value),
                EditField.StockSizeMm => Math.Max(0.0, (double)value),
                EditField.StockXMm => Math.Max(0.0, (double)value),
                EditField.StockYMm => Math.Max(0.0, (double)value),
                EditField.StockZMm => Math.Max(0.0, (double)value),
                EditField.CrystalSizeXMm => Math.Max(0.0, (double)value),
                EditField.CrystalSizeYMm => Math.Max(0.0, (double)value),
                EditField.CleaningRadiusMm => Math.Max(0.0, (double)value),
                EditField.CleaningHatchMm => Math.Max(0.0, (double)value),
                EditField.LayerStartN => Math.Max(0, (int)value),
                EditField.LayerEndN => Math.Max(0, (int)value),
                _ => value
            };
        }

        /// <summary>
        /// Raw write with no normalization, undo or notification. Callers must normalize first and
        /// publish afterwards. A boxed value of the wrong type fails at the cast with
        /// InvalidCastException, and StockOutline updates three fields through InstallStockOutline.
        /// </summary>
        internal void InstallEditValue(EditField field, object value)
        {
            switch (field)
            {
                case EditField.Enabled: _Enabled = (bool)value; break;
                case EditField.Program: _Program = (ReliefProcessingProgram)value; break;
                case EditField.ModelEngravingParameters: _ModelEngravingParameters = (ObjectEngravingValues)value; break;
                case EditField.Polishing: _Polishing = (ReliefPolishingProgram)value; break;
                case EditField.StockOutline: InstallStockOutline((ReliefStockOutline)value); break;
                case EditField.Relief: _Relief = (bool)value; break;
                case EditField.BottomUp: _BottomUp = (bool)value; break;
                case EditField.ProcessModeIndex: _ProcessModeIndex = (int)value; break;
                case EditField.LayerHeightMm: _LayerHeightMm = (double)value; break;
                case EditField.PassesPerLayer: _PassesPerLayer = (int)value; break;
                case EditField.MoveEveryNLayers: _MoveEveryNLayers = (int)value; break;
                case EditField.MechanicalZStepModeIndex: _MechanicalZStepModeIndex = (int)value; break;
                case EditField.MechanicalZStepMm: _MechanicalZStepMm = (double)value; break;
                case EditField.DotPitchMm: _DotPitchMm = (double)value; break;
                case EditField.DotDurationMs: _DotDurationMs = (double)value; break;
                case EditField.DotSurfaceIndex: _DotSurfaceIndex = (int)value; break;
                case EditField.DotScanContinuous: _DotScanContinuous = (bool)value; break;
                case EditField.DotOrderIndex: _DotOrderIndex = (int)value; break;
                case EditField.RefractionIndex: _RefractionIndex = (double)value; break;
                case EditField.StockShapeIndex: _StockShapeIndex = (int)value; break;
                case EditField.StockSizeMm: _StockSizeMm = (double)value; break;
                case EditField.StockXMm: _StockXMm = (double)value; break;
                case EditField.StockYMm: _StockYMm = (double)value; break;
                case EditField.StockZMm: _StockZMm = (double)value; break;
                case EditField.CutStockBottom: _CutStockBottom = (bool)value; break;
                case EditField.CrystalSizeXMm: _CrystalSizeXMm = (double)value; break;
                case EditField.CrystalSizeYMm: _CrystalSizeYMm = (double)value; break;
                case EditField.FillPatternIndex: _FillPatternIndex = (int)value; break;
                case EditField.HatchMm: _HatchMm = (double)value; break;
                case EditField.AngleIncDeg: _AngleIncDeg = (double)value; break;
                case EditField.UseAutoConnect: _UseAutoConnect = (bool)value; break;
                case EditField.ContourEnabled: _ContourEnabled = (bool)value; break;
                case EditField.CleaningContourEnabled: _CleaningContourEnabled = (bool)value; break;
                case EditField.CleaningEnabled: _CleaningEnabled = (bool)value; break;
                case EditField.CleaningAutoSize: _CleaningAutoSize = (bool)value; break;
                case EditField.CleaningWholeArea: _CleaningWholeArea = (bool)value; break;
                case EditField.CleaningEveryNLayers: _CleaningEveryNLayers = (int)value; break;
                case EditField.CleaningPasses: _CleaningPasses = (int)value; break;
                case EditField.CleaningAngleDeg: _CleaningAngleDeg = (double)value; break;
                case EditField.CleaningShapeIndex: _CleaningShapeIndex = (int)value; break;
                case EditField.CleaningRadiusMm: _CleaningRadiusMm = (double)value; break;
                case EditField.CleaningHatchMm: _CleaningHatchMm = (double)value; break;
                case EditField.CleaningPenIndex: _CleaningPenIndex = (int)value; break;
                case EditField.LayerStartN: _LayerStartN = (int)value; break;
                case EditField.LayerEndN: _LayerEndN = (int)value; break;
                case EditField.UseZRange: _UseZRange = (bool)value; break;
                case EditField.ZStartMm: _ZStartMm = (double)value; break;
                case EditField.ZEndMm: _ZEndMm = (double)value; break;
                default: throw new System.ArgumentOutOfRangeException(nameof(field));
            }
        }

        internal void PublishEditValue(EditField field)
        {
            // Raises a notification named after the enum member, which works because each member
            // name matches a public property here.
            RaiseRuntimePropertyChanged(field.ToString());
            // ReliefModeIndex is derived from _Relief, so it is announced alongside Relief, as the
            // Relief setter does.
            if (field == EditField.Relief) RaiseRuntimePropertyChanged(nameof(ReliefModeIndex));
            if (field == EditField.StockOutline)
            {
                // The derived outline intentionally exposes two source members.
                RaiseRuntimePropertyChanged(nameof(CustomStockContours));
                RaiseRuntimePropertyChanged(nameof(StockDxfPath));
            }
        }

        /// <summary>
        /// Builds a detached copy through the raw install path, so the draft records no undo and
        /// raises nothing during population.
        /// </summary>
        internal ReliefSettingsComponent CreateEditDraft()
        {
            var draft = new ReliefSettingsComponent();
            // The values come from this component's snapshot, so the types and limits already hold
            // and the null-forgiving operator assumes every field holds a value.
            foreach (var (field, value) in CaptureEditValues()) draft.InstallEditValue(field, value!);
            // Replaces the contours set by InstallStockOutline with a direct deep copy of this
            // component's own array.
            draft._customStockContours = CopyStock(_customStockContours);
            return draft;
        }

        /// <summary>
        /// Authored values are treated as new edits (history false), so each passes through
        /// NormalizeEditValue. The constructor also validates at once and throws for stale or
        /// detached targets.
        /// </summary>
        internal PreparedObjectEditPart PrepareObjectEdit(Model owner, Body body,
            IReadOnlyDictionary<EditField, object?> authored)
            => new PreparedRelief(owner, body, this, authored, history: false);

        private sealed class PreparedRelief : PreparedObjectEditPart
        {
            private readonly Body _Body;
            private readonly ReliefSettingsComponent _Source;
            /// <summary>
            /// Full snapshot taken at construction. It is used to find real changes, to detect
            /// later outside changes, and to supply rollback and undo values.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<EditField, object?> _Before;
            /// <summary>
            /// Only the fields whose normalized value differs from the snapshot. An empty map makes
            /// the edit a no-op.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<EditField, object> _Writes;
            /// <summary>
            /// True when rebuilt from a ReliefState. Those values came from a snapshot and are
            /// installed verbatim without renormalizing.
            /// </summary>
            private readonly bool _History;
            internal override Model Owner { get; }
            // One slot per physical child. Restoring an old same-named child after its owner is
            // deleted must not silently address the freshly allocated replacement body.
            internal override string TargetKey => _Source.Guid + "/relief-settings";
            internal override bool IsNoOp => _Writes.Count == 0;
            // The editor establishes a new display state using a partial-update signal, but
            // ReliefSettingsComponent exposes no Shape geometry delta. Never claim one.
            internal override IEnumerable<TELVIBEX.Core.Shapes.Shape> AffectedShapes => System.Array.Empty<TELVIBEX.Core.Shapes.Shape>();

            internal PreparedRelief(Model owner, Body body, ReliefSettingsComponent source,
                IReadOnlyDictionary<EditField, object?> authored, bool history)
            {
                Owner = owner; _Body = body; _Source = source; _History = history;
                _Before = source.CaptureEditValues();
                _Writes = new System.Collections.Generic.Dictionary<EditField, object>();
                foreach (var (field, val) in authored)
                {
                    // A missing field is an authoring bug; an invalid value must fail before any
                    // install instead of being silently skipped.
                    if (!_Before.TryGetValue(field, out var before) || val is null ||
                        val.GetType() != before!.GetType())
                        throw new System.ArgumentException("Invalid relief property.");
                    // Example: PassesPerLayer 0 normalizes to 1. If 1 is already stored, no write
                    // is recorded and IsNoOp stays true.
                    object normalized = history ? val : NormalizeEditValue(field, val)!;
                    if (!Equals(normalized, before)) _Writes.Add(field, normalized);
                }
                // Runs immediately, so a request against a detached component or already-changed
                // settings fails while it is being prepared.
                ValidateBeforeInstall();
            }

            internal override void ValidateBeforeInstall()
            {
                // Checks that the owner model contains the body and that the body and component
                // still resolve, by Guid and by reference, to the same instances. The component
                // must belong to that body and be its ReliefSettingsComponent. Any mismatch means
                // the page refers to replaced or removed objects.
                if (Owner == null || !ReferenceEquals(_Body?.Model, Owner) || !Owner.Contains(_Body) ||
                    !ReferenceEquals(Owner.FindInstance(_Body.Guid), _Body) ||
                    !ReferenceEquals(_Source.Owner, _Body) || _Body.FindComponent<ReliefSettingsComponent>(includeSelf: false) != _Source ||
                    !ReferenceEquals(Owner.FindInstance(_Source.Guid), _Source))
                    throw new System.InvalidOperationException("The relief object no longer belongs to this property page.");
                // Every snapshot field is compared, not only the written ones, so any outside
                // change to an unrelated field since preparation also blocks the install.
                if (_Before.Any(pair => !Equals(_Source.ReadEditValue(pair.Key), pair.Value)))
                    throw new System.InvalidOperationException("The relief settings changed before application.");
            }

            /// <summary>
            /// Same target component and identical write sets, with values compared by Equals. The
            /// snapshots themselves are not compared.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other)
                => other is PreparedRelief p && ReferenceEquals(p._Source, _Source) &&
                   p._Writes.Count == _Writes.Count && _Writes.All(pair =>
                       p._Writes.TryGetValue(pair.Key, out var value) && Equals(value, pair.Value));

            internal override bool TryMerge(PreparedObjectEditPart other, out PreparedObjectEditPart? merged)
            {
                merged = null;
                // Edits for different models or components never merge, and neither do history
                // edits and fresh edits.
                if (other is not PreparedRelief p || !ReferenceEquals(Owner, p.Owner) ||
                    !ReferenceEquals(_Source, p._Source) || _History != p._History)
                    return false;
                // When either edit is a no-op, the other one is the merged result unchanged.
                if (_Writes.Count == 0 || p._Writes.Count == 0) { merged = _Writes.Count == 0 ? p : this; return true; }

                var combined = new System.Collections.Generic.Dictionary<EditField, object>(_Writes);
                foreach (var (field, value) in p._Writes)
                {
                    // Conflicting values for the same field refuse the merge, while equal values
                    // are allowed. Example: HatchMm 0.1 and 0.2 fail, but HatchMm 0.1 plus
                    // PassesPerLayer 2 merge.
                    if (combined.TryGetValue(field, out var old) && !Equals(old, value)) return false;
                    combined[field] = value;
                }
                // The constructor takes a fresh snapshot from the current source and validates
                // again. Fields that now equal the stored value drop out of the merged writes.
                merged = new PreparedRelief(Owner, _Body, _Source, combined, _History);
                return true;
            }

            /// <summary>
            /// Stores the pre-edit values of the written fields only, keyed by Guids rather than
            /// references, so undo can find replacement instances of the body and component.
            /// </summary>
            internal override ObjectEditState CaptureUndoState() => new ReliefState(_Body.Guid, _Source.Guid,
                _Writes.Keys.ToDictionary(field => field, field => _Before[field])!);

            internal override void InstallRaw()
            {
                // Raw installs only. Notifications come later from Publish, so listeners never see
                // a half-applied set.
                foreach (var (field, value) in _Writes)
                    _Source.InstallEditValue(field, value);
            }

            internal override void RollbackRaw()
            {
                // Restores the snapshot values of exactly the written fields. Those values came
                // from ReadEditValue and therefore have the types InstallEditValue casts to.
                foreach (var field in _Writes.Keys) _Source.InstallEditValue(field, _Before[field]!);
            }

            internal override void Publish()
            {
                // One notification per written field, each passed through
                // ObjectEditTransaction.Notify.
                foreach (var field in _Writes.Keys) ObjectEditTransaction.Notify(() => _Source.PublishEditValue(field));
            }

            internal override void ProjectToClone(System.Func<System.Guid, Entity?> resolve)
            {
                // Keep the alternate model projection's deep-engraving source on its matching clone.
                if (resolve(_Source.Guid) is ReliefSettingsComponent clone)
                    foreach (var (field, value) in _Writes) clone.InstallEditValue(field, value);
            }
        }

        private sealed class ReliefState : ObjectEditState
        {
            // Replacement instances revalidate their generation from the supplied model.
            private readonly System.Guid _Body, _Component;
            private readonly System.Collections.Generic.Dictionary<EditField, object> _Values;
            internal ReliefState(System.Guid body, System.Guid component,
                System.Collections.Generic.Dictionary<EditField, object> values)
            { _Body = body; _Component = component; _Values = values; }
            /// <summary>
            /// Resolves the stored Guids in the given model and rebuilds a history edit. That edit
            /// still diffs against the current values, so fields that already hold the restored
            /// value are skipped.
            /// </summary>
            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                if (owner.FindInstance(_Body) is not Body body ||
                    owner.FindInstance(_Component) is not ReliefSettingsComponent comp)
                    throw new System.InvalidOperationException("The relief history target is missing.");
                return new PreparedRelief(owner, body, comp, _Values, history: true);
            }
        }

        /// <summary>Laser hatch Z delta snapshot; covered by object hash (geometry-affecting).</summary>
        private ObjectEngravingValues _ModelEngravingParameters;
        /// <summary>
        /// The internal setter writes the field directly, without undo or notification. Persistence
        /// goes through ModelEngravingStorage, not this property.
        /// </summary>
        public ObjectEngravingValues ModelEngravingParameters
        {
            get => _ModelEngravingParameters;
            internal set => _ModelEngravingParameters = value;
        }

        /// <summary>Whole-object RelativeModel code stored in the length-delimited TELVIBEXObject blob.</summary>

        [SerializeMember]
        private string? ModelEngravingStorage
        {
            // A value equal to default is stored as null. Any other value is JSON-encoded with
            // System.Text.Json.
            get => _ModelEngravingParameters == default ? null : JsonSerializer.Serialize(_ModelEngravingParameters);
            // Null or empty text reads back as default, so a missing member round-trips to the
            // same value that wrote null.
            set => _ModelEngravingParameters = string.IsNullOrEmpty(value) ? default : JsonSerializer.Deserialize<ObjectEngravingValues>(value);
        }
        private ReliefPolishingProgram _Polishing = ReliefPolishingProgram.Empty;
        /// <summary>The standalone polish segment; it does not claim the CAM jobs below it.</summary>
        [SerializeMember(ReaderFunc = nameof(ReadPolishing), WriterFunc = nameof(WritePolishing))]
        public ReliefPolishingProgram Polishing
        {
            get => _Polishing;
            set
            {
                // Null is rejected. Equality is decided by ReliefPolishingProgram.Equals, not by
                // reference.
                ArgumentNullException.ThrowIfNull(value);
                if (_Polishing.Equals(value)) return;
                SaveUndo(nameof(Polishing));
                _Polishing = value;
                RaisePropertyChanged(nameof(Polishing));
            }
        }

        private bool WritePolishing(TELVIBEX.Common.Serialization.Writer writer,
            TELVIBEX.Common.Serialization.SerializationContext context)
        {
            // Custom writer: the program is converted to its storage string and written as a
            // quoted string.
            string value = _Polishing.ToStorageString();
            writer.WriteQuotedString(ref value);
            return true;
        }

        private bool ReadPolishing(TELVIBEX.Common.Serialization.Reader reader,
            TELVIBEX.Common.Serialization.SerializationContext context)
        {
            // Assigns the field directly, so reading a file records no undo and raises no
            // notification. It receives exactly the text WritePolishing produced.
            _Polishing = ReliefPolishingProgram.FromStorageString(reader.ReadQuotedString());
            return true;
        }

        private ReliefProcessingProgram _Program = ReliefProcessingProgram.Legacy;
        /// <summary>The serialized processing timeline; independent of the selected project file.</summary>
        [SerializeMember(ReaderFunc = nameof(ReadProgram), WriterFunc = nameof(WriteProgram))]
        public ReliefProcessingProgram Program
        {
            get => _Program;
            set
            {
                // Null is rejected. Equal programs by ReliefProcessingProgram.Equals are a no-op
                // with no undo step.
                ArgumentNullException.ThrowIfNull(value);
                if (_Program.Equals(value)) return;
                SaveUndo(nameof(Program));
                _Program = value;
                RaisePropertyChanged(nameof(Program));
            }
        }
        private bool WriteProgram(TELVIBEX.Common.Serialization.Writer writer,
            TELVIBEX.Common.Serialization.SerializationContext context)
        {
            // Same quoted-string scheme as WritePolishing, using the processing program's storage
            // string.
            string value = _Program.ToStorageString();
            writer.WriteQuotedString(ref value);
            return true;
        }

        private bool ReadProgram(TELVIBEX.Common.Serialization.Reader reader,
            TELVIBEX.Common.Serialization.SerializationContext context)
        {
            // Writes the field directly during deserialization, bypassing SaveUndo and
            // RaisePropertyChanged as ReadPolishing does.
            _Program = ReliefProcessingProgram.FromStorageString(reader.ReadQuotedString());
            return true;
        }
    }
}
