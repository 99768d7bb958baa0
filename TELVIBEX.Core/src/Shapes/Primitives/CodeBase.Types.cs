/*
 * Nested helpers of CodeBase. They build a padded boolean module grid from encoder rows, carry
 * matrix and geometry results, and apply code property edits inside an edit transaction.
 * PreparedCodeData captures the current property values when it is built and keeps only the
 * requested fields whose value differs. Before install it checks again that the capture still
 * matches the live object. InstallRaw writes the new values, RollbackRaw writes back the captured
 * ones, and Publish hands runtime invalidation and property-change callbacks to
 * ObjectEditTransaction.Notify. CaptureUndoState stores the old values as a CodeDataState, whose
 * Prepare resolves the code again and builds a history edit.
 */
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using CoelWu.Zint.Net;

namespace TELVIBEX.Core.Shapes.Primitives
{
    public abstract partial class CodeBase : Text, IResizableShape, IDisplayPoint2DProvider
    {
        protected readonly partial struct CodeMatrix
        {
            /// <summary>
            /// Lays the source rows into a row-major grid framed by the margins; any nonzero byte
            /// becomes true. Example: two rows of lengths 3 and 5 with every margin 1 give 5+2=7
            /// columns and 2+2=4 rows, so 28 cells. Source row 0 starts at index (0+1)*7+1=8, and
            /// its cells 3 and 4 stay false.
            /// </summary>
            public static CodeMatrix FromRows(IReadOnlyList<byte[]> rows, int topMarginModules, int rightMarginModules, int bottomMarginModules, int leftMarginModules)
            {
                var sourceRows = rows?.Count ?? 0;
                // A null or empty row list returns a 0x0 matrix before margins are applied, so
                // margins alone never produce an all-blank matrix.
                if (sourceRows <= 0) return new CodeMatrix(0, 0, Array.Empty<bool>());
                // Negative margins are clamped to zero rather than cropping the code.
                topMarginModules = Math.Max(0, topMarginModules);
                rightMarginModules = Math.Max(0, rightMarginModules);
                bottomMarginModules = Math.Max(0, bottomMarginModules);
                leftMarginModules = Math.Max(0, leftMarginModules);
                var sourceColumns = 0;
                // Holds the same row array references, so each list element is read once and the
                // widest non-null row sets the content width.
                var copied = new byte[sourceRows][];
                for (var y = 0; y < sourceRows; y++)
                {
                    var row = rows![y];
                    copied[y] = row;
                    if (row is not null) sourceColumns = Math.Max(sourceColumns, row.Length);
                }
                var columns = sourceColumns + leftMarginModules + rightMarginModules;
                var rowCount = sourceRows + topMarginModules + bottomMarginModules;
                // With at least one source row the row count is positive, so this only triggers
                // when every row is null or empty and both side margins are zero.
                if (columns <= 0 || rowCount <= 0) return new CodeMatrix(0, 0, Array.Empty<bool>());
                var values = new bool[columns * rowCount];
                for (var y = 0; y < sourceRows; y++)
                {
                    var row = copied[y];
                    // A null row stays as an all-false line at its position.
                    if (row is null) continue;
                    // Start offset of the row inside the padded grid: rows are shifted down by the
                    // top margin and right by the left margin.
                    var destination = (y + topMarginModules) * columns + leftMarginModules;
                    var rowLength = Math.Min(row.Length, sourceColumns);
                    for (var x = 0; x < rowLength; x++) values[destination + x] = row[x] != 0;
                }
                return new CodeMatrix(columns, rowCount, values);
            }
        }

        /// <summary>
        /// Immutable pairing of a module grid with rendering flags; UseLegacyPointFill defaults to
        /// false.
        /// </summary>
        protected readonly struct DirectCodeMatrixInfo
        {
            public DirectCodeMatrixInfo(CodeMatrix matrix, bool isTwoDimensional,
                bool effectiveInvert, bool useLegacyPointFill = false)
            {
                Matrix = matrix;
                IsTwoDimensional = isTwoDimensional;
                EffectiveInvert = effectiveInvert;
                UseLegacyPointFill = useLegacyPointFill;
            }
            public CodeMatrix Matrix { get; }
            public bool IsTwoDimensional { get; }
            public bool EffectiveInvert { get; }
            public bool UseLegacyPointFill { get; }
        }

        private sealed class DirectCodeGeometry
        {
            /// <summary>
            /// Shared default instance, with IsValid false and both lists empty.
            /// </summary>
            public static readonly DirectCodeGeometry Empty = new();
            public bool IsValid { get; init; }
            public IReadOnlyList<Pnt2d[]> Polylines { get; init; } = Array.Empty<Pnt2d[]>();
            public IReadOnlyList<Pnt2d> Points { get; init; } = Array.Empty<Pnt2d>();
        }

        /// <summary>
        /// Couples an engraving configuration with the polylines and points drawn for it.
        /// </summary>
        internal sealed record MarkingPart(
            EngravingConfig Fill,
            IReadOnlyList<Pnt2d[]> Polylines,
            IReadOnlyList<Pnt2d> Points);

        /// <summary>
        /// Mutable holder whose fields are set from outside; TextPen and Signature start at -1 and
        /// the rest at their type defaults.
        /// </summary>
        private sealed class OutlineDisplaySource
        {
            internal DirectCodeMatrixInfo Matrix;
            internal TopoDS_Shape? ReadableText;
            internal Affine2D Transform;
            internal long ModuleSignature;
            internal PenIndexedPolylines? Contours;
            internal bool Failed;
            internal int TextPen = -1;
            internal long Signature = -1;
        }

        /// <summary>
        /// One transactional edit of a single code's data fields, tied to the body and engraving
        /// configuration the code had when the edit was prepared.
        /// </summary>
        private sealed class PreparedCodeData : PreparedObjectEditPart
        {
            private readonly CodeBase _Code;
            private readonly Body _Body;
            private readonly EngravingConfig _Config;
            private readonly Dictionary<CodeDataField, object> _Before;
            private readonly Dictionary<CodeDataField, object> _Writes;
            private readonly bool _History;
            private readonly bool _AutoTextEnabled;
            private readonly string _EffectiveContent;

            internal override Model Owner { get; }
            /// <summary>
            /// The suffix keeps this key apart from other edit kinds that target the same code
            /// Guid.
            /// </summary>
            internal override string TargetKey => _Code.Guid + "/code-data";
            /// <summary>
            /// The constructor drops values equal to the captured ones, so an edit that changes
            /// nothing has no writes.
            /// </summary>
            internal override bool IsNoOp => _Writes.Count == 0;
            internal override IEnumerable<Shape> AffectedShapes { get { yield return _Code; } }
            internal override IEnumerable<Shape> ChangedGeometryShapes
            {
                get
                {
                    // History edits never report geometry changes; a normal edit reports the code
                    // only when it writes at least one field.
                    if (!_History && !IsNoOp)
                        yield return _Code;
                }
            }

            /// <summary>
            /// Every key must exist in the captured snapshot and hold an accepted type, or an
            /// ArgumentException is thrown. Example: if TextHeight is already 2.0, passing
            /// TextHeight 2.0 and CodeWidth 10 keeps only CodeWidth.
            /// </summary>
            internal PreparedCodeData(
                Model owner,
                CodeBase code,
                IReadOnlyDictionary<CodeDataField, object> values,
                bool history = false)
            {
                ArgumentNullException.ThrowIfNull(values);
                Owner = owner;
                _Code = code;
                _Body = code.Body;
                _Config = code.Engraving;
                _History = history;
                _Before = code.CapturePreparedCodeData();
                _Writes = new Dictionary<CodeDataField, object>();
                _AutoTextEnabled = code.AutoTextEnabled;
                // Captured only for QR codes with auto text enabled and null otherwise, so
                // validation can detect that the variable content changed.
                _EffectiveContent = code is QrCode && _AutoTextEnabled ? code.GetEffectiveCodeContent() : null;
                foreach (var (field, value) in values)
                {
                    if (!_Before.TryGetValue(field, out var before) || !IsPreparedCodeType(field, value))
                        throw new ArgumentException("The code property has an invalid value type.", nameof(values));
                    if (!Equals(before, value)) _Writes.Add(field, value);
                }
                // History replays restore stored values exactly, so the two text heights are
                // coupled only for normal edits.
                if (!history) CoupleTextHeight();
                // Validating here makes an invalid edit fail at preparation rather than at
                // install.
                ValidateBeforeInstall();
            }

            /// <summary>
            /// Merges two edits of the same code. Both must have captured the same auto-text state,
            /// effective content and source values. Right's writes are laid over copies of left's,
            /// and the same field with different values throws.
            /// </summary>
            private PreparedCodeData(PreparedCodeData left, PreparedCodeData right)
            {
                Owner = left.Owner;
                _Code = left._Code;
                _Body = left._Body;
                _Config = left._Config;
                _History = left._History;
                _Before = new Dictionary<CodeDataField, object>(left._Before);
                _Writes = new Dictionary<CodeDataField, object>(left._Writes);
                _AutoTextEnabled = left._AutoTextEnabled;
                _EffectiveContent = left._EffectiveContent;
                if (_AutoTextEnabled != right._AutoTextEnabled || _EffectiveContent != right._EffectiveContent)
                    throw new InvalidOperationException("The code pages captured different variable content.");
                if (!Same(_Before, right._Before))
                    throw new InvalidOperationException("The code pages captured different source values.");
                foreach (var (field, value) in right._Writes)
                {
                    if (_Writes.TryGetValue(field, out var existing) && !Equals(existing, value))
                        throw new InvalidOperationException("The code pages contain conflicting values.");
                    _Writes[field] = value;
                }
                ValidateBeforeInstall();
            }

            /// <summary>
            /// Keeps TextHeight and TextSingleHeight equal. Example: with writes {TextSingleHeight:
            /// 4} and both captured values 2, both fields are written as 4. Supplying both fields
            /// with different values throws.
            /// </summary>
            private void CoupleTextHeight()
            {
                var hasHeight = _Writes.TryGetValue(CodeDataField.TextHeight, out var height);
                var hasSingle = _Writes.TryGetValue(CodeDataField.TextSingleHeight, out var single);
                if (!hasHeight && !hasSingle) return;
                if (hasHeight && hasSingle && !Equals(height, single))
                    throw new ArgumentException("Text height and single-line height describe the same authored size.");
                var normalized = hasHeight ? height : single;
                foreach (var field in new[] { CodeDataField.TextHeight, CodeDataField.TextSingleHeight })
                    if (!Equals(_Before[field], normalized)) _Writes[field] = normalized;
            }

            /// <summary>
            /// True when both maps have the same keys and each pair of values compares equal with
            /// object.Equals, so boxed numbers and enums compare by value.
            /// </summary>
            private static bool Same(
                IReadOnlyDictionary<CodeDataField, object> a,
                IReadOnlyDictionary<CodeDataField, object> b)
                => a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var value)
                    && Equals(pair.Value, value));

            internal override void ValidateBeforeInstall()
            {
                // Rechecks that the code still belongs to the captured owner, body and
                // configuration, and that no property changed since the capture.
                _Code.ValidatePreparedCodeOwner(Owner, _Body, _Config);
                if (!Same(_Before, _Code.CapturePreparedCodeData()))
                    throw new InvalidOperationException("The prepared code data changed before application.");
                // History edits stop after the ownership and snapshot checks and skip content and
                // range checks.
                if (_History) return;
                object value;
                if (_Code is QrCode)
                {
                    // The pending size mode wins over the captured one.
                    value = _Writes.GetValueOrDefault(CodeDataField.SizeMode) ?? _Before[CodeDataField.SizeMode];
                    // A fixed-cell QR code with pending writes fails when auto text was toggled,
                    // or when its effective content no longer matches the captured content.
                    if (value is QrSizeMode { } mode && mode == QrSizeMode.FixedCell && !IsNoOp
                        && (_AutoTextEnabled != _Code.AutoTextEnabled
                            || (_AutoTextEnabled && _EffectiveContent != _Code.GetEffectiveCodeContent())))
                        throw new InvalidOperationException("The variable code content changed before application.");
                }
                foreach (var (field, candidate) in _Writes)
                {
                    // Doubles must be finite, and enum values must be defined members.
                    var valid = candidate is not double number || double.IsFinite(number);
                    if (candidate is BarcodeFormat f) valid &= Enum.IsDefined(f);
                    if (candidate is DataMatrixDrawMode m) valid &= Enum.IsDefined(m);
                    if (candidate is DataMatrixSize s) valid &= Enum.IsDefined(s);
                    if (candidate is TextSpacingMode t) valid &= Enum.IsDefined(t);
                    if (candidate is QrSizeMode q) valid &= Enum.IsDefined(q);
                    // Per-field ranges. Example: CodeWidth -5 passes because only its magnitude is
                    // tested, while 0.0005 fails; TextSpacing must exceed 0.0001;
                    // DataMatrixDotMultiplier must lie in 1 to 5.
                    valid &= field switch
                    {
                        CodeDataField.CodeWidth or CodeDataField.CodeHeight => Math.Abs((double)candidate) >= 0.001,
                        CodeDataField.TextHeight or CodeDataField.TextSingleHeight => (double)candidate >= 0.001,
                        CodeDataField.TextSpacing => (double)candidate > 0.0001,
                        CodeDataField.DataMatrixErrorCorrectionLevel or CodeDataField.DataMatrixEncoding
                            => (int)candidate is >= 0 and <= 8,
                        CodeDataField.DataMatrixDotMultiplier => (int)candidate is >= 1 and <= 5,
                        CodeDataField.DataMatrixRectangleModuleRatio
                            => (double)candidate is >= 0.05 and <= 1.0,
                        CodeDataField.DataMatrixDeleteCenterCount => (int)candidate is >= 1 and <= 99,
                        CodeDataField.UserDefineRows or CodeDataField.UserDefineColumns
                            => (int)candidate is >= 1 and <= 144,
                        CodeDataField.UserDefineDataMode => (int)candidate is >= 0 and <= 1,
                        CodeDataField.QuietZoneTopRatio or CodeDataField.QuietZoneLeftRatio
                            or CodeDataField.QuietZoneRightRatio or CodeDataField.QuietZoneBottomRatio
                            => (double)candidate >= 0d,
                        CodeDataField.CellWidth or CodeDataField.CellHeight => (double)candidate > 0d,
                        CodeDataField.GenerateFaces or CodeDataField.DataMatrixDrawMode
                            or CodeDataField.DataMatrixBlackWhiteInvert
                            or CodeDataField.DataMatrixSymbolSize
                            or CodeDataField.DataMatrixDeleteCenter => true,
                        _ => true,
                    };
                    // The field name becomes the exception's parameter name.
                    if (!valid)
                        throw new ArgumentOutOfRangeException(field.ToString());
                }
            }

            /// <summary>
            /// Merging requires the same code, owner, body, configuration and history flag; the
            /// merge constructor can still throw when the values conflict.
            /// </summary>
            internal override bool TryMerge(PreparedObjectEditPart other, out PreparedObjectEditPart? merged)
            {
                merged = null;
                if (other is not PreparedCodeData data || !ReferenceEquals(_Code, data._Code)
                    || !ReferenceEquals(Owner, data.Owner) || !ReferenceEquals(_Body, data._Body)
                    || !ReferenceEquals(_Config, data._Config) || _History != data._History)
                    return false;
                merged = new PreparedCodeData(this, data);
                return true;
            }

            /// <summary>
            /// Compares only pending writes, not captured source values.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other)
                => other is PreparedCodeData data && ReferenceEquals(_Code, data._Code)
                   && Same(_Writes, data._Writes);

            /// <summary>
            /// Predicts the code's bounds after the edit without installing it. Captured values
            /// overlaid with writes give the frame size, and the frame's four corners, centered on
            /// the origin, are mapped.
            /// </summary>
            internal override bool TryGetPreparedArrayBounds(
                Shape source,
                Affine2D map,
                out DisplayBounds2D bounds)
            {
                bounds = DisplayBounds2D.Empty;
                // A different shape reports false with empty bounds.
                if (!ReferenceEquals(source, _Code)) return false;
                var candidate = new Dictionary<CodeDataField, object>(_Before);
                foreach (var (field, value) in _Writes) candidate[field] = value;
                var (width, height) = _Code.ResolvePreparedCodeFrame(candidate, _EffectiveContent);
                if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0d || height <= 0d)
                    throw new ArgumentException("The prepared code frame is unavailable.");
                // Bit 0 picks the x sign and bit 1 picks the y sign. Example: width 10 and height
                // 4 give corners (-5,-2), (5,-2), (-5,2) and (5,2) before mapping.
                for (var bits = 0; bits < 4; bits++)
                {
                    var (x, y) = map.TransformPoint((bits & 1) == 0 ? -width / 2 : width / 2,
                        (bits & 2) == 0 ? -height / 2 : height / 2);
                    if (!double.IsFinite(x) || !double.IsFinite(y))
                        throw new ArgumentException("The prepared code frame is not finite.");
                    bounds = bounds.Union(new DisplayBounds2D(x, y, x, y));
                }
                return true;
            }

            /// <summary>
            /// Stores only the written fields with their captured values, plus the configuration
            /// Guid and exact runtime type needed to resolve the code again.
            /// </summary>
            internal override ObjectEditState CaptureUndoState()
                => new CodeDataState(
                    ObjectEditSourceIdentity.Capture(_Code),
                    _Config.Guid,
                    _Code.GetType(),
                    _Writes.Keys.ToDictionary(field => field, field => _Before[field]));

            internal override void ProjectToClone(Func<Guid, Entity?> resolve)
            {
                // The edit is skipped when the clone has no CodeBase with this Guid.
                if (resolve(_Code.Guid) is not CodeBase code) return;
                foreach (var (field, value) in _Writes)
                    code.InstallPreparedCodeData(field, value);
            }

            internal override void InstallRaw()
            {
                foreach (var (field, value) in _Writes)
                    _Code.InstallPreparedCodeData(field, value);
            }

            internal override void RollbackRaw()
            {
                // Restores only the fields this edit wrote, using the captured values.
                foreach (var field in _Writes.Keys)
                    _Code.InstallPreparedCodeData(field, _Before[field]);
            }

            internal override void Publish()
            {
                // The runtime invalidation is notified before the per-field property
                // notifications.
                ObjectEditTransaction.Notify(_Code.InvalidateRuntime);
                foreach (var field in _Writes.Keys)
                    ObjectEditTransaction.Notify(() => _Code.RaiseGeometryPropertyChanged(field switch
                    {
                        CodeDataField.TextHeight => "Height",
                        CodeDataField.TextSingleHeight => "SingleHeight",
                        _ => field.ToString(),
                    }));
            }
        }

        /// <summary>
        /// Undo record holding pre-edit values of written fields, resolved against a model when it
        /// is replayed.
        /// </summary>
        private sealed class CodeDataState : ObjectEditState
        {
            private readonly ObjectEditSourceIdentity _Identity;
            private readonly Guid _Config;
            private readonly Type _Type;
            private readonly Dictionary<CodeDataField, object> _Values;

            internal CodeDataState(
                ObjectEditSourceIdentity identity,
                Guid config,
                Type type,
                Dictionary<CodeDataField, object> values)
            {
                _Identity = identity;
                _Config = config;
                _Type = type;
                _Values = values;
            }

            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                // The configuration must resolve to an EngravingConfig, and the identity to a code
                // of exactly the recorded runtime type.
                if (owner.FindInstance(_Config) is not EngravingConfig engraving
                    || _Identity.Resolve(owner, engraving) is not CodeBase code
                    || code.GetType() != _Type)
                    throw new InvalidOperationException("The code history target is missing.");
                // The stored old values become the new writes with the history flag set, so only
                // fields that now differ from them are written.
                return new PreparedCodeData(owner, code, _Values, true);
            }
        }
    }
}
