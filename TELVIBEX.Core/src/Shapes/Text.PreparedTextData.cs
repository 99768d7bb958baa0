/*
 * Prepares an edit that writes a set of text data fields onto one Text shape and can be checked,
 * installed, rolled back, merged and undone. The constructor snapshots every field the text
 * exposes, keeps only the requested values that differ from that snapshot, and for non-history
 * edits keeps the two font height fields equal. ValidateBeforeInstall runs at construction and
 * again before install: it rejects the edit if the text, its body or its engraving config has left
 * the model, or if the text changed since the snapshot. CaptureUndoState stores the old values of
 * the written fields in a TextDataState, whose Prepare builds a history-mode edit that writes them
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Shapes
{
    public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
    {
        private sealed class PreparedTextData : PreparedObjectEditPart
        {
            private readonly Text _Text;
            private readonly Body _Body;
            private readonly EngravingConfig _Config;
            /// <summary>
            /// Snapshot of every field CapturePreparedTextData returns, taken at construction;
            /// staleness checks, rollback and undo read old values from it.
            /// </summary>
            private readonly Dictionary<TextDataField, object> _Before;
            /// <summary>
            /// Only the fields whose requested value differs from _Before; an empty map makes the
            /// edit a no-op.
            /// </summary>
            private readonly Dictionary<TextDataField, object> _Writes;
            /// <summary>
            /// True for edits rebuilt from undo state; they skip height syncing and range checks
            /// and report no changed geometry.
            /// </summary>
            private readonly bool _History;
            private readonly bool _AutoText;
            /// <summary>
            /// Display signature at capture time; a different value before install means the text
            /// changed in between.
            /// </summary>
            private readonly long _Signature;

            internal override Model Owner { get; }
            internal override string TargetKey => _Text.Guid + "/text-data";
            internal override bool IsNoOp => _Writes.Count == 0;
            internal override IEnumerable<Shape> AffectedShapes
            {
                get { yield return _Text; }
            }

            internal override IEnumerable<Shape> ChangedGeometryShapes
            {
                get
                {
                    // History edits and no-op edits list no shapes with changed geometry.
                    if (!_History && !IsNoOp)
                    {
                        yield return _Text;
                    }
                }
            }

            /// <summary>
            /// With updateGeometryBox the values first pass through the text's draft preparation,
            /// so a rectangle text's box follows the edit (its height is refitted to a changed line
            /// count) and spacing edits are marked as glyph spacing. Callers that prepared the
            /// draft themselves pass false.
            /// </summary>
            internal PreparedTextData(
                Model owner,
                Text text,
                IReadOnlyDictionary<TextDataField, object> values,
                bool history = false,
                bool updateGeometryBox = false)
            {
                ArgumentNullException.ThrowIfNull(values);
                if (!text.SupportsPreparedTextData)
                {
                    throw new ArgumentException("This text layout has no prepared data adapter.");
                }
                // The draft step may replace the requested values, for example with a refitted box
                // height, before they are compared with the snapshot.
                if (updateGeometryBox)
                {
                    values = text.PrepareGlyphSpacingDraft(values);
                }
                Owner = owner; _Text = text; _Body = text.Body; _Config = text.Engraving;
                _History = history; _AutoText = text.AutoTextEnabled;
                _Signature = text.DisplaySignature;
                _Before = text.CapturePreparedTextData();
                _Writes = new Dictionary<TextDataField, object>();
                foreach (var (field, value) in values)
                {
                    // A field missing from the snapshot is rejected with the same exception as a
                    // wrong value type.
                    if (!_Before.TryGetValue(field, out var old) || !ValidType(field, value))
                    {
                        throw new ArgumentException("The text field has an invalid value type.");
                    }
                    // Unchanged values are dropped. If Height is already 5.0 and 5.0 is requested,
                    // nothing is written for it.
                    if (!Equals(old, value))
                    {
                        _Writes.Add(field, value);
                    }
                }
                // Non-history writes keep both height slots synchronized.
                if (!history &&
                    (_Writes.ContainsKey(TextDataField.Height) || _Writes.ContainsKey(TextDataField.SingleHeight)))
                {
                    // Height wins if written, otherwise SingleHeight is used; the enclosing
                    // condition guarantees one of them is present. Before Height=4,
                    // SingleHeight=4, request SingleHeight=6: height becomes 6 and Height is added
                    // as 6.
                    object height = _Writes.GetValueOrDefault(TextDataField.Height)
                        ?? _Writes[TextDataField.SingleHeight];
                    if (_Writes.TryGetValue(TextDataField.Height, out var heightValue) &&
                        _Writes.TryGetValue(TextDataField.SingleHeight, out var singleValue) &&
                        !Equals(heightValue, singleValue))
                    {
                        // Writing both heights with different values is refused, since they must
                        // stay equal.
                        throw new ArgumentException("Both font heights describe one authored size.");
                    }
                    TextDataField[] heightFields =
                    {
                        TextDataField.Height, TextDataField.SingleHeight
                    };
                    foreach (TextDataField field in heightFields)
                    {
                        // Only a slot whose old value differs from the shared height is added, so
                        // an unchanged slot stays out of _Writes.
                        if (!Equals(_Before[field], height))
                        {
                            _Writes[field] = height;
                        }
                    }
                }
                // Runs here so a bad edit fails when prepared, not only when installed.
                ValidateBeforeInstall();
            }

            /// <summary>
            /// Accepts one value type per field; null is allowed only where listed,
            /// GlyphSpacingVersion must be a non-negative int, and unlisted fields are rejected.
            /// </summary>
            private static bool ValidType(TextDataField field, object value) => field switch
            {
                TextDataField.TextContent => value is null or string,
                TextDataField.FontType => value is TextFontType,
                TextDataField.FontPath => value is null or string,
                TextDataField.OtherTtfFontPath => value is null or string,
                TextDataField.EnFontPath => value is null or string,
                TextDataField.CnFontPath => value is null or string,
                TextDataField.DotMatrixFontPath => value is null or string,
                TextDataField.Height => value is double,
                TextDataField.SingleHeight => value is double,
                TextDataField.CharSpacing => value is double,
                TextDataField.TextSpacing => value is double,
                TextDataField.SpacingMode => value is TextSpacingMode,
                TextDataField.GlyphSpacingVersion => value is int number && number >= 0,
                TextDataField.ScaleX => value is double,
                TextDataField.ScaleY => value is double,
                TextDataField.SkewAngle => value is double,
                TextDataField.SkewAngleY => value is double,
                TextDataField.IsMirrored => value is bool,
                TextDataField.IsFlippedY => value is bool,
                TextDataField.JumpEnabled => value is bool,
                TextDataField.JumpSize => value is double,
                TextDataField.LineGapMm => value is null or double,
                TextDataField.IsBold or TextDataField.IsItalic => value is bool,
                TextDataField.OtherIsBold or TextDataField.OtherIsItalic => value is null or bool,
                TextDataField.OriginalRegularFontPath => value is null or string,
                TextDataField.BoxWidth or TextDataField.BoxHeight
                    or TextDataField.MarginLeft or TextDataField.MarginRight
                    or TextDataField.MarginTop or TextDataField.MarginBottom => value is double,
                TextDataField.ShowRect => value is bool,
                _ => false
            };

            /// <summary>
            /// Order-insensitive comparison: equal counts and each key of a found in b with an
            /// Equals value.
            /// </summary>
            private static bool Same(
                IReadOnlyDictionary<TextDataField, object> a,
                IReadOnlyDictionary<TextDataField, object> b)
                => a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var other) &&
                    Equals(other, pair.Value));

            internal override void ValidateBeforeInstall()
            {
                // The text must still sit on the captured body, the body must be in this model,
                // and the text, body and config must still resolve to these instances by Guid.
                if (Owner == null || _Body == null || _Text.Body != _Body ||
                    _Body.Model != Owner || !Owner.Contains(_Body) ||
                    Owner.FindInstance(_Body.Guid) != _Body || Owner.FindInstance(_Text.Guid) != _Text ||
                    _Text.Engraving != _Config || Owner.FindInstance(_Config.Guid) != _Config)
                {
                    throw new InvalidOperationException("The text no longer belongs to the captured document.");
                }
                // Any change to the text's fields, display signature or auto-text flag since
                // capture makes the prepared values stale.
                if (!Same(_Before, _Text.CapturePreparedTextData()) ||
                    _Signature != _Text.DisplaySignature || _AutoText != _Text.AutoTextEnabled)
                {
                    throw new InvalidOperationException("The captured text changed before application.");
                }
                // History edits write back captured values, so the range checks below are skipped
                // for them.
                if (_History)
                {
                    return;
                }
                foreach (var (field, value) in _Writes)
                {
                    // Rejects NaN and infinities in any double value, and enum values outside
                    // their defined members.
                    bool ok = value is not double number || double.IsFinite(number);
                    if (value is TextFontType fontType)
                    {
                        ok &= Enum.IsDefined(fontType);
                    }
                    if (value is TextSpacingMode mode)
                    {
                        ok &= Enum.IsDefined(mode);
                    }
                    if (field is TextDataField.Height or TextDataField.SingleHeight)
                    {
                        // These casts are sound because ValidType already required a double for
                        // these fields. Heights below MinScale are rejected.
                        ok &= (double)value >= MinScale;
                    }
                    if (field is TextDataField.BoxWidth or TextDataField.BoxHeight)
                    {
                        // The box bound is strict: 0.1 itself fails.
                        ok &= (double)value > 0.1;
                    }
                    if (field == TextDataField.JumpSize)
                    {
                        // A jump size of 0 passes; only negative values fail.
                        ok &= (double)value >= 0;
                    }
                    if (!ok)
                    {
                        throw new ArgumentOutOfRangeException(field.ToString());
                    }
                }
            }

            internal override bool TryMerge(PreparedObjectEditPart other, out PreparedObjectEditPart? merged)
            {
                merged = null;
                // Edits on another text, another model or in the other history mode are simply not
                // mergeable.
                if (other is not PreparedTextData o || !ReferenceEquals(_Text, o._Text) ||
                    !ReferenceEquals(Owner, o.Owner) || _History != o._History)
                {
                    return false;
                }
                // Same text but different snapshots means the two parts were prepared against
                // different states, which is an error rather than a non-merge.
                if (!Same(_Before, o._Before) || _Signature != o._Signature ||
                    _AutoText != o._AutoText)
                {
                    throw new InvalidOperationException(
                        "The text pages captured different source values.");
                }
                var values = new Dictionary<TextDataField, object>(_Writes);
                foreach (var (field, value) in o._Writes)
                {
                    // A field written by both parts must have equal values; equal duplicates merge
                    // into one write.
                    if (values.TryGetValue(field, out var existing) && !Equals(existing, value))
                    {
                        throw new InvalidOperationException(
                            "The text pages contain conflicting values.");
                    }
                    values[field] = value;
                }
                // Rebuilt through the constructor, so the merged writes are re-captured,
                // height-synced and validated; the geometry draft step is not repeated.
                merged = new PreparedTextData(Owner!, _Text, values, _History);
                return true;
            }

            /// <summary>
            /// Compares only the target text and the written values; history mode and snapshots are
            /// ignored.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other)
                => other is PreparedTextData o && ReferenceEquals(_Text, o._Text) &&
                    Same(_Writes, o._Writes);

            internal override bool TryGetPreparedArrayBounds(
                Shape source, Affine2D map, out DisplayBounds2D bounds)
            {
                bounds = DisplayBounds2D.Empty;
                if (!ReferenceEquals(source, _Text))
                {
                    return false;
                }
                // Frame of the text as it would be with the pending writes, computed without
                // installing them.
                var raw = _Text.PreparedTextBounds(_Writes);
                if (!raw.IsValid)
                {
                    throw new ArgumentException("The text frame is unavailable.");
                }
                // Bit 0 of i picks X and bit 1 picks Y: 0=(XMin,YMin), 1=(XMax,YMin),
                // 2=(XMin,YMax), 3=(XMax,YMax). Uniting the four mapped corners gives axis-aligned
                // bounds even when the map rotates or skews.
                for (int i = 0; i < 4; i++)
                {
                    var point = map.TransformPoint((i & 1) == 0 ? raw.XMin : raw.XMax,
                        (i & 2) == 0 ? raw.YMin : raw.YMax);
                    bounds = bounds.Union(new DisplayBounds2D(
                        point.Item1, point.Item2, point.Item1, point.Item2));
                }
                return true;
            }

            internal override ObjectEditState CaptureUndoState()
                => new TextDataState(
                    ObjectEditSourceIdentity.Capture(_Text),
                    _Config.Guid,
                    _Writes.Keys.ToDictionary(field => field,
                        field => _Before[field]));

            internal override void ProjectToClone(Func<Guid, Entity?> resolve)
            {
                // A clone with no matching Text is left untouched.
                if (resolve(_Text.Guid) is not Text target)
                {
                    return;
                }
                // Both skew angles are first set from the snapshot and the unit version set to 1;
                // a skew field in _Writes is then written over them by the loop.
                target.InstallPreparedTextData(
                    TextDataField.SkewAngle,
                    _Before[TextDataField.SkewAngle]);
                target.InstallPreparedTextData(
                    TextDataField.SkewAngleY,
                    _Before[TextDataField.SkewAngleY]);
                target._SkewAngleUnitVersion = 1;
                foreach (var (field, value) in _Writes)
                {
                    target.InstallPreparedTextData(field, value);
                }
                // Called once after all fields are set, not after each one.
                target.PreparedTextRawInstalled();
            }

            /// <summary>
            /// Writes every changed field, then signals once that raw installation is finished.
            /// </summary>
            internal override void InstallRaw()
            {
                foreach (var (field, value) in _Writes)
                {
                    _Text.InstallPreparedTextData(field, value);
                }
                _Text.PreparedTextRawInstalled();
            }

            /// <summary>
            /// Restores only the fields this edit wrote, from the snapshot, and signals once.
            /// </summary>
            internal override void RollbackRaw()
            {
                foreach (var field in _Writes.Keys)
                {
                    _Text.InstallPreparedTextData(field, _Before[field]);
                }
                _Text.PreparedTextRawInstalled();
            }

            internal override void Publish()
            {
                // Notifications go through ObjectEditTransaction.Notify: geometry invalidation
                // first, then one property-changed event per written field, named by the field.
                ObjectEditTransaction.Notify(_Text.InvalidateObjectEditGeometryRuntime);
                foreach (var field in _Writes.Keys)
                {
                    ObjectEditTransaction.Notify(
                        () => _Text.RaiseGeometryPropertyChanged(field.ToString()));
                }
            }
        }

        /// <summary>
        /// Undo record: the text's source identity, its engraving config Guid and the old values of
        /// the written fields.
        /// </summary>
        private sealed class TextDataState : ObjectEditState
        {
            private readonly ObjectEditSourceIdentity _Identity;
            private readonly Guid _Config;
            private readonly Dictionary<TextDataField, object> _Values;

            internal TextDataState(
                ObjectEditSourceIdentity identity,
                Guid config,
                Dictionary<TextDataField, object> values)
            {
                _Identity = identity;
                _Config = config;
                _Values = values;
            }

            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                // The config is resolved first because the identity resolves the text relative to
                // it. A missing config, an unresolvable text or an unsupported layout throws.
                var config = owner.FindInstance(_Config) as EngravingConfig;
                if (config == null ||
                    _Identity.Resolve(owner, config) is not Text text ||
                    !text.SupportsPreparedTextData)
                {
                    throw new InvalidOperationException("The text history target is missing.");
                }
                // History mode, so the values are written back as captured, without height syncing
                // or range checks.
                return new PreparedTextData(owner, text, _Values, true);
            }
        }
    }
}
