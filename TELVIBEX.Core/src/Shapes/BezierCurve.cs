/*
 * Models an editable 2D cubic Bezier path: a local start point, a chain of segments, an open or
 * closed flag and a scale-and-shear transform applied when world geometry is produced. Geometry
 * edits run through _ApplyGeometryState, which records undo for each changed property, installs
 * the new values, invalidates and then raises notifications; during undo replay or deserialization
 * the setters write fields directly instead. Opening a curve whose last segment is a separate
 * closing connection moves that segment into an archive, so that closing it again can restore the
 * segment if the ends still match. PreparedBezierClosure wraps before and after snapshots so a
 * document edit transaction can validate, install, roll back and publish closure and resize
 * changes. Outputs are world-space curve paths, an OCCT wire that is hatched into the BRep, and
 * tessellated polylines for display and boolean work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

using Pnt = TELVIBEX.Occt.Pnt;
using Pnt2d = TELVIBEX.Occt.Pnt2d;
namespace TELVIBEX.Core.Shapes;

    /// <summary>
    /// Stored points are in local space. TransformPoint applies ScaleX, ScaleY, SkewAngle and
    /// SkewAngleY, and every world-space output (curve paths, wire, bounds, polylines) goes through
    /// that map or the same formula.
    /// </summary>
    [SerializeType]
    public sealed class BezierCurve : Shape2D, IEngravable, INodeEditable, IResizableShape,
        IDisplay2DProvider
        , ICreationPreview
    {
        /// <summary>
        /// Set only by CreatePreview and cleared through ICreationPreview.EndPreview.
        /// </summary>
        public bool IsCreationPreview { get; private set; }

        internal static BezierCurve CreatePreview() =>
            new() { IsCreationPreview = true };
        void ICreationPreview.EndPreview() => IsCreationPreview = false;
        internal Body CompletePreview(Model owner) =>
            CreationPreview.Complete(this, owner);
        /// <summary>
        /// Only a detached preview may take draft geometry. The incoming segments are copied into
        /// new instances, so the caller's objects are never hooked to this curve's change handlers.
        /// Because the curve is detached, no undo is recorded, and _ApplyGeometry skips the call
        /// when nothing differs.
        /// </summary>
        internal void SetCreationPreviewGeometry(
            Pnt start,
            IEnumerable<BezierSegment> segments,
            bool closed)
        {
            // CreationPreview.IsDetached also gates SaveUndo and RaisePropertyChanged below, so
            // draft updates neither enter history nor raise document-level notifications.
            if (!CreationPreview.IsDetached(this))
                throw new InvalidOperationException("Only a detached creation preview can receive draft geometry.");
            var copy = new ObservableCollection<BezierSegment>();
            foreach (var segment in segments)
                copy.Add(new BezierSegment(segment.ControlPoint1, segment.ControlPoint2, segment.EndPoint));
            _ApplyGeometry(start, copy, closed);
        }

        /// <summary>
        /// A detached preview records no undo. Any other owner state passes through to the base
        /// implementation.
        /// </summary>
        protected override void SaveUndo(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "", object value = null)
        {
            if (CreationPreview.IsDetached(this)) return;
            base.SaveUndo(propertyName, value);
        }

        /// <summary>
        /// A detached preview still tells runtime listeners about a change, but not through the
        /// document notification path.
        /// </summary>
        protected override void RaisePropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (CreationPreview.IsDetached(this))
            {
                RaiseRuntimePropertyChanged(propertyName);
                return;
            }
            base.RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// True while deserializing or while an undo handler is restoring. It uses the owning
        /// Model's handler, or the current context's handler when the curve has no Model owner.
        /// Setters then write stored values as given instead of recomputing closure, archive or
        /// tolerance logic.
        /// </summary>
        private bool _IsGeometryReplay =>
            IsDeserializing || (OwnerDocument is Model model
                ? model.UndoHandler.IsRestoring
                : CoreContext.Current?.UndoHandler?.IsRestoring ?? false);

        /// <summary>
        /// Records undo for one geometry property. Segments is snapshotted as a deep copy because
        /// the live collection and its segments are mutated in place later. For a Model owner that
        /// snapshot is recorded only when the curve is actually inserted. A non-Model owner goes
        /// through SaveUndo, and with no owner nothing is recorded.
        /// </summary>
        private void _SaveGeometryPropertyUndo(string name)
        {
            if (IsDeserializing || CreationPreview.IsDetached(this)) return;
            if (name == nameof(Segments))
            {
                if (OwnerDocument is Model)
                {
                    // Goes straight to the model's undo handler with an explicit old value.
                    // Passing the snapshot keeps the history from pointing at the collection that
                    // is about to change.
                    var owner = _GetInsertedCurveOwner();
                    owner?.UndoHandler.AddPropertyChange(this, name, _CopySegments(_Segments));
                    owner?.MarkAsUnsaved();
                    return;
                }
                if (OwnerDocument is not null) SaveUndo(name, _CopySegments(_Segments));
                return;
            }
            // Other properties use SaveGeometryUndo inside a Model and plain SaveUndo otherwise.
            // Either way this runs before the field is overwritten, so the old value is what gets
            // captured.
            if (OwnerDocument is Model) SaveGeometryUndo(name);
            else SaveUndo(name);
        }

        /// <summary>
        /// Returns the owning Model only when the whole chain agrees: owner is a Model, the body
        /// belongs to it and is contained in it, and the model's lookups by Guid resolve to this
        /// exact body and this exact curve. Any mismatch yields null.
        /// </summary>
        private Model _GetInsertedCurveOwner()
        {
            var body = Body;
            if (OwnerDocument is not Model model || body is null || body.Model != model ||
                !model.Contains(body) || model.FindInstance(body.Guid) != body ||
                model.FindInstance(Guid) != this) return null;
            return model;
        }

        /// <summary>
        /// Deep copy that never returns null: null input gives an empty collection, and null
        /// entries stay null at the same positions.
        /// </summary>
        private static ObservableCollection<BezierSegment> _CopySegments(
            ObservableCollection<BezierSegment> values)
        {
            var copy = new ObservableCollection<BezierSegment>();
            if (values is not null)
                foreach (var value in values)
                    copy.Add(_CopySegment(value));
            return copy;
        }

        /// <summary>
        /// Picks the notification route: runtime-only while deserializing, geometry notification
        /// inside a Model, and the overridable RaisePropertyChanged otherwise.
        /// </summary>
        private void _RaiseGeometryPropertyChanged(string name)
        {
            if (IsDeserializing)
                RaiseRuntimePropertyChanged(name);
            else if (OwnerDocument is Model)
                RaiseGeometryPropertyChanged(name);
            else
                RaisePropertyChanged(name);
        }

        /// <summary>
        /// Serialized so the archive survives save and load. The setter stores a copy, so later
        /// edits to the assigned segment cannot change the archive. A value-equal assignment is
        /// ignored.
        /// </summary>
        [SerializeMember]
        internal BezierSegment ArchivedClosingSegment
        {
            get => _ArchivedClosingSegment;
            set
            {
                if (_SameSegment(_ArchivedClosingSegment, value)) return;
                _SaveGeometryPropertyUndo(nameof(ArchivedClosingSegment));
                _ArchivedClosingSegment = _CopySegment(value);
                _RaiseGeometryPropertyChanged(nameof(ArchivedClosingSegment));
            }
        }
        /// <summary>
        /// Anchor for the archive: the end point the curve had before its closing segment was
        /// removed. Pnt.Origin is treated as "no anchor" in _InvalidateArchiveAfterInPlaceEdit.
        /// </summary>
        [SerializeMember]
        internal Pnt ArchivedClosingStart
        {
            get => _ArchivedClosingStart;
            set
            {
                if (_SamePoint(_ArchivedClosingStart, value)) return;
                _SaveGeometryPropertyUndo(nameof(ArchivedClosingStart));
                _ArchivedClosingStart = value;
                _RaiseGeometryPropertyChanged(nameof(ArchivedClosingStart));
            }
        }
        /// <summary>
        /// True when the last stored segment ends exactly on the start point and opening would not
        /// trim it. The curve qualifies when it is already open, or when it is closed without a
        /// distinct closing connection. Example: a closed curve with a single segment that ends at
        /// the start stays true, because _HasDistinctClosingConnection needs at least two segments.
        /// </summary>
        public bool KeepsClosedGeometryWhenOpened =>
            _Segments is { Count: > 0 } && _Segments[^1] is not null &&
            _SamePoint(_Segments[^1].EndPoint, _StartPoint) && (!_IsClosed ||
            !_HasDistinctClosingConnection());
        /// <summary>
        /// Outside replay, toggling goes through PrepareClosureValues, so opening may archive the
        /// closing segment and closing may restore it. During replay only the flag is written,
        /// because the archive and segments are restored as separate properties.
        /// </summary>
        [SerializeMember]
        public bool IsClosed
        {
            get => _IsClosed;
            set
            {
                if (_IsClosed == value) return;
                if (_IsGeometryReplay)
                {
                    _SaveGeometryPropertyUndo(nameof(IsClosed));
                    _IsClosed = value;
                    Invalidate();
                    _RaiseGeometryPropertyChanged(nameof(IsClosed));
                    _RaiseGeometryPropertyChanged(nameof(Length));
                    _RaiseGeometryPropertyChanged(nameof(KeepsClosedGeometryWhenOpened));
                    return;
                }
                var prepared = PrepareClosureValues(value);
                _ApplyGeometryState(prepared.Start, prepared.Segments, prepared.Closed,
                    prepared.Archive, prepared.ArchiveStart);
            }
        }

        /// <summary>
        /// True when the last segment returns exactly to the start and the previous segment ends
        /// elsewhere, so the last segment is a separate closing connection. Example: with start
        /// (0,0) and segment ends (5,0), (5,5), (0,0) it is true; with ends (5,0), (0,0), (0,0) it
        /// is false.
        /// </summary>
        private bool _HasDistinctClosingConnection()
        {
            if (_Segments is not { Count: >= 2 } || _Segments[^1] is null ||
                _Segments[^2] is null || !_SamePoint(_Segments[^1].EndPoint, _StartPoint))
                return false;
            return !_SamePoint(_Segments[^2].EndPoint, _StartPoint);
        }

        /// <summary>
        /// An archive is restored only if the curve still ends at the recorded anchor and still
        /// starts where the archived segment ends. If the end or start has moved since the archive
        /// was made, closing falls back to the implicit closing segment.
        /// </summary>
        private bool _CanRestoreArchivedClosingSegment() =>
            _ArchivedClosingSegment is not null && _Segments?.Count > 0 &&
            _Segments[^1] is not null && _SamePoint(_Segments[^1].EndPoint, _ArchivedClosingStart) &&
            _SamePoint(_StartPoint, _ArchivedClosingSegment.EndPoint);

        /// <summary>
        /// Copies the three points into a new segment, so edits to the source cannot reach the
        /// copy. Null stays null.
        /// </summary>
        private static BezierSegment _CopySegment(BezierSegment value) =>
            value is null ? null : new BezierSegment(
                value.ControlPoint1, value.ControlPoint2, value.EndPoint);

        /// <summary>
        /// Value comparison that treats two nulls as equal, and one null against a non-null as
        /// different.
        /// </summary>
        private static bool _SameSegment(BezierSegment a, BezierSegment b) =>
            ReferenceEquals(a, b) || (a is not null && b is not null &&
            _SamePoint(a.ControlPoint1, b.ControlPoint1) && _SamePoint(a.ControlPoint2, b.ControlPoint2) &&
            _SamePoint(a.EndPoint, b.EndPoint));

        /// <summary>
        /// Exact coordinate equality with no tolerance. A NaN coordinate never compares equal, even
        /// to itself.
        /// </summary>
        private static bool _SamePoint(Pnt a, Pnt b) =>
            a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        /// <summary>
        /// Unhooks the old collection and its segments before swapping, so stale objects stop
        /// invalidating this curve, then hooks the new ones. Null becomes an empty collection, and
        /// null entries are skipped for hooking.
        /// </summary>
        private void _ReplaceSegments(ObservableCollection<BezierSegment> value)
        {
            if (_Segments is not null)
            {
                _Segments.CollectionChanged -= _Segments_CollectionChanged;
                foreach (var segment in _Segments)
                    if (segment is not null)
                    {
                        segment.PropertyChanging -= _Segment_PropertyChanging;
                        segment.PropertyChanged -= _Segment_PropertyChanged;
                    }
            }
            _Segments = value ?? [];
            _Segments.CollectionChanged += _Segments_CollectionChanged;
            foreach (var segment in _Segments)
                if (segment is not null)
                {
                    segment.PropertyChanging += _Segment_PropertyChanging;
                    segment.PropertyChanged += _Segment_PropertyChanged;
                }
        }

        /// <summary>
        /// Element-wise value comparison. A null entry matches only a null entry at the same index,
        /// and different counts never match.
        /// </summary>
        private static bool _SameSegments(
            ObservableCollection<BezierSegment> a,
            ObservableCollection<BezierSegment> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null || a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
            {
                if (a[i] is null || b[i] is null)
                {
                    if (!ReferenceEquals(a[i], b[i])) return false;
                    continue;
                }
                if (!_SamePoint(a[i].ControlPoint1, b[i].ControlPoint1) ||
                    !_SamePoint(a[i].ControlPoint2, b[i].ControlPoint2) ||
                    !_SamePoint(a[i].EndPoint, b[i].EndPoint)) return false;
            }
            return true;
        }

        /// <summary>
        /// Any geometry replaced through this path clears the closing archive, because the new
        /// geometry may not fit it. When start, segments and closure already match, it returns
        /// early and the archive is left as it is.
        /// </summary>
        private void _ApplyGeometry(
            Pnt start,
            ObservableCollection<BezierSegment> segments,
            bool closed)
        {
            if (_SamePoint(_StartPoint, start) && _SameSegments(_Segments, segments) &&
                _IsClosed == closed)
                return;
            _ApplyGeometryState(start, segments, closed, null, Pnt.Origin);
        }

        /// <summary>
        /// Works in three phases: detect which values differ, record undo for each changed property
        /// before any field is written, then install, invalidate and raise notifications. A null
        /// affine keeps the current scale and shear. Length and KeepsClosedGeometryWhenOpened are
        /// raised after every real change, because both depend on all of the state.
        /// </summary>
        private void _ApplyGeometryState(
            Pnt start,
            ObservableCollection<BezierSegment> segments,
            bool closed,
            BezierSegment archived,
            Pnt archivedStart,
            BezierAffineValues? affine = null)
        {
            var startChanged = !_SamePoint(_StartPoint, start);
            var segmentsChanged = !_SameSegments(_Segments, segments);
            var closedChanged = _IsClosed != closed;
            var archiveChanged = !_SameSegment(_ArchivedClosingSegment, archived);
            var archivedStartChanged = !_SamePoint(_ArchivedClosingStart, archivedStart);
            var before = ReadAffineValues();
            var after = affine ?? before;
            var scaleXChanged = !before.ScaleX.Equals(after.ScaleX);
            var scaleYChanged = !before.ScaleY.Equals(after.ScaleY);
            var skewChanged = !before.SkewX.Equals(after.SkewX);
            var skewYChanged = !before.SkewY.Equals(after.SkewY);
            // Returns when nothing differs, so no undo entry, invalidation or notification is
            // produced.
            if (!startChanged && !segmentsChanged && !closedChanged &&
                !archiveChanged && !archivedStartChanged && !scaleXChanged && !scaleYChanged &&
                !skewChanged && !skewYChanged) return;
            if (startChanged) _SaveGeometryPropertyUndo(nameof(StartPoint));
            if (segmentsChanged) _SaveGeometryPropertyUndo(nameof(Segments));
            if (closedChanged) _SaveGeometryPropertyUndo(nameof(IsClosed));
            if (archiveChanged) _SaveGeometryPropertyUndo(nameof(ArchivedClosingSegment));
            if (archivedStartChanged) _SaveGeometryPropertyUndo(nameof(ArchivedClosingStart));
            if (scaleXChanged) _SaveGeometryPropertyUndo(nameof(ScaleX));
            if (scaleYChanged) _SaveGeometryPropertyUndo(nameof(ScaleY));
            if (skewChanged) _SaveGeometryPropertyUndo(nameof(SkewAngle));
            if (skewYChanged) _SaveGeometryPropertyUndo(nameof(SkewAngleY));
            _StartPoint = start;
            // The collection is replaced only when its values differ. This keeps the existing
            // instance and its handler hooks for a value-equal input.
            if (segmentsChanged) _ReplaceSegments(segments);
            _IsClosed = closed;
            if (archiveChanged) _ArchivedClosingSegment = _CopySegment(archived);
            _ArchivedClosingStart = archivedStart;
            InstallAffineRaw(after);
            Invalidate();
            if (startChanged) _RaiseGeometryPropertyChanged(nameof(StartPoint));
            if (segmentsChanged) _RaiseGeometryPropertyChanged(nameof(Segments));
            if (closedChanged) _RaiseGeometryPropertyChanged(nameof(IsClosed));
            if (archiveChanged) _RaiseGeometryPropertyChanged(nameof(ArchivedClosingSegment));
            if (archivedStartChanged) _RaiseGeometryPropertyChanged(nameof(ArchivedClosingStart));
            if (scaleXChanged) _RaiseGeometryPropertyChanged(nameof(ScaleX));
            if (scaleYChanged) _RaiseGeometryPropertyChanged(nameof(ScaleY));
            if (skewChanged) _RaiseGeometryPropertyChanged(nameof(SkewAngle));
            if (skewYChanged) _RaiseGeometryPropertyChanged(nameof(SkewAngleY));
            _RaiseGeometryPropertyChanged(nameof(Length));
            _RaiseGeometryPropertyChanged(nameof(KeepsClosedGeometryWhenOpened));
        }

        /// <summary>
        /// Yields the stored segments unchanged, including null entries. A closed curve whose last
        /// segment does not end on the start also gets a synthetic straight closing segment.
        /// Example: start (0,0) and last end (10,0) add a segment with cp1 (10,0), cp2 (0,0) and
        /// end (0,0). Nothing is added when the last entry is null.
        /// </summary>
        private IEnumerable<BezierSegment> _EffectiveSegments()
        {
            if (_Segments is null) yield break;
            if (_Segments.Count == 0) yield break;
            foreach (var s in _Segments)
                yield return s;
            var last = _Segments[^1];
            if (_IsClosed && last is not null && !_SamePoint(last.EndPoint, _StartPoint))
                yield return new BezierSegment(last.EndPoint, _StartPoint, _StartPoint);
        }

        /// <summary>
        /// Only a different collection reference counts as a change here. Outside replay the value
        /// goes through _ApplyGeometry, which compares by value and clears the archive. During
        /// replay the collection is swapped in directly and the archive is left to its own restored
        /// property.
        /// </summary>
        [SerializeMember]
        public ObservableCollection<BezierSegment> Segments
        {
            get => _Segments;
            set
            {
                if (ReferenceEquals(_Segments, value)) return;
                if (!_IsGeometryReplay)
                {
                    _ApplyGeometry(_StartPoint, value ?? [], _IsClosed);
                    return;
                }
                _SaveGeometryPropertyUndo(nameof(Segments));
                _ReplaceSegments(value);
                Invalidate();
                _RaiseGeometryPropertyChanged(nameof(Segments));
                _RaiseGeometryPropertyChanged(nameof(Length));
                _RaiseGeometryPropertyChanged(nameof(KeepsClosedGeometryWhenOpened));
            }
        }

        /// <summary>
        /// Outside replay a move within 1e-9 is ignored. During replay exact equality decides, so
        /// restored values are always written as stored.
        /// </summary>
        [SerializeMember]
        public Pnt StartPoint
        {
            get => _StartPoint;
            set
            {
                var unchanged = _IsGeometryReplay ? _SamePoint(_StartPoint, value) : _StartPoint.IsEqual(value, 1e-9);
                if (unchanged) return;
                if (!_IsGeometryReplay)
                {
                    _ApplyGeometry(value, _Segments, _IsClosed);
                    return;
                }
                _SaveGeometryPropertyUndo(nameof(StartPoint));
                _StartPoint = value;
                Invalidate();
                _RaiseGeometryPropertyChanged(nameof(StartPoint));
                _RaiseGeometryPropertyChanged(nameof(Length));
                _RaiseGeometryPropertyChanged(nameof(KeepsClosedGeometryWhenOpened));
            }
        }

        /// <summary>
        /// ScaleX and ScaleY ignore changes within 1e-12. The two skew angles below ignore changes
        /// within 1e-7 radians.
        /// </summary>
        [SerializeMember]
        public double ScaleX
        {
            get => _ScaleX;
            set => _SetAffineValue(ref _ScaleX, value, nameof(ScaleX), 1e-12);
        }

        [SerializeMember]
        public double ScaleY
        {
            get => _ScaleY;
            set => _SetAffineValue(ref _ScaleY, value, nameof(ScaleY), 1e-12);
        }

        [SerializeMember]
        public double SkewAngle
        {
            get => _SkewAngle;
            set => _SetAffineValue(ref _SkewAngle, value, nameof(SkewAngle), 1e-7);
        }

        [SerializeMember]
        public double SkewAngleY
        {
            get => _SkewAngleY;
            set => _SetAffineValue(ref _SkewAngleY, value, nameof(SkewAngleY), 1e-7);
        }

        /// <summary>
        /// Outside replay, non-finite values are silently ignored, as are changes within the
        /// tolerance. During replay only an exactly equal value is skipped. The archive is not
        /// touched, because it is stored in local space while these values only change the world
        /// mapping.
        /// </summary>
        private void _SetAffineValue(ref double field, double value,
            string property, double tolerance)
        {
            var unchanged = _IsGeometryReplay ? field.Equals(value)
                : !double.IsFinite(value) || Math.Abs(field - value) <= tolerance;
            if (unchanged) return;
            _SaveGeometryPropertyUndo(property);
            field = value;
            Invalidate();
            _RaiseGeometryPropertyChanged(property);
            _RaiseGeometryPropertyChanged(nameof(Length));
        }

        /// <summary>
        /// Uses the generic SaveUndo and RaisePropertyChanged path rather than the geometry routes.
        /// A null assignment becomes an empty collection.
        /// </summary>
        [SerializeMember]
        public ObservableCollection<Pnt> FrameworkCorners
        {
            get => _FrameworkCorners;
            set
            {
                if (!ReferenceEquals(_FrameworkCorners, value))
                {
                    SaveUndo(nameof(FrameworkCorners));
                    _FrameworkCorners = value ?? [];
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Measures whatever BRep currently holds with OCCT linear properties, whose mass is the
        /// total edge length. Returns 0 until MakeInternal has built a BRep. The measured shape is
        /// the hatched or 3D result described in MakeInternal.
        /// </summary>
        public double Length
        {
            get
            {
                if (BRep is null) return 0.0;
                var gp = new GProp_GProps();
                BRepGProp.LinearProperties(BRep, gp);
                return gp.Mass();
            }
        }

        /// <summary>
        /// Reports world-space visible bounds after the affine map. Each dimension is floored at
        /// 0.001, so a horizontal straight curve reports height 0.001 instead of 0.
        /// </summary>
        public void GetDimensions(out double width, out double height)
        {
            var bounds = TryVisibleBounds(ReadClosureValues(), out var visible)
                ? visible : DisplayBounds2D.Empty;
            width = Math.Max(0.001, bounds.Width);
            height = Math.Max(0.001, bounds.Height);
        }

        /// <summary>
        /// Direct resizing drops the archive (preserveArchive false). It keeps a zero-extent axis
        /// at ratio 1 (preserveFlatAxes true), so a flat curve is not asked to grow along the axis
        /// it has no extent in.
        /// </summary>
        public void SetDimensions(double newWidth, double newHeight)
        {
            var prepared = PrepareSizedValues(ReadClosureValues(),
                newWidth, newHeight, false, true);
            _ApplyGeometryState(prepared.Start, prepared.Segments, prepared.Closed,
                prepared.Archive, prepared.ArchiveStart, prepared.Affine);
        }

        /// <summary>
        /// The curve always reports false, so the caller may change width and height independently.
        /// </summary>
        public bool KeepAspectRatio => false;

        /// <summary>
        /// Falls back to (0,0) when visible bounds cannot be computed, for example with no finite
        /// geometry.
        /// </summary>
        public void GetBoundingBoxMin(out double minX, out double minY)
        {
            if (TryVisibleBounds(ReadClosureValues(), out var bounds))
            {
                minX = bounds.XMin;
                minY = bounds.YMin;
                return;
            }
            minX = minY = 0;
        }

        /// <summary>
        /// Bounds in local space without the affine map. When no cubic bounds are available it
        /// collapses to the start point, with non-finite coordinates replaced by 0.
        /// </summary>
        private void _GetRawBounds(out double minX, out double maxX,
            out double minY, out double maxY)
        {
            if (CurveGeometryBounds.TryCubic(
                _StartPoint, _Segments, out var bounds))
            {
                minX = bounds.XMin;
                maxX = bounds.XMax;
                minY = bounds.YMin;
                maxY = bounds.YMax;
                return;
            }
            minX = maxX = double.IsFinite(_StartPoint.X)
                ? _StartPoint.X : 0;
            minY = maxY = double.IsFinite(_StartPoint.Y)
                ? _StartPoint.Y : 0;
        }

        /// <summary>
        /// Reports ShapeType.Sketch.
        /// </summary>
        public override ShapeType ShapeType => ShapeType.Sketch;

        /// <summary>
        /// Drives hatching in MakeInternal, the optional 3D projection and direct hatch support.
        /// </summary>
        [SerializeMember]
        public EngravingConfig Engraving { get; set; } = new();

        /// <summary>
        /// Closing segment removed when the curve was opened. It is null when no archive is held.
        /// </summary>
        private BezierSegment _ArchivedClosingSegment;
        private Pnt _ArchivedClosingStart;
        private bool _IsClosed;
        // skew state (shear angles along the x-axis and y-axis respectively, in radians)
        private double _ScaleX = 1.0;
        private double _ScaleY = 1.0;
        private double _SkewAngle = 0.0;
        private double _SkewAngleY = 0.0;
        /// <summary>
        /// Live segment collection. Its CollectionChanged and each segment's PropertyChanging and
        /// PropertyChanged are hooked to this curve.
        /// </summary>
        private ObservableCollection<BezierSegment> _Segments = [];
        private Pnt _StartPoint = new(0, 0, 0);
        private ObservableCollection<Pnt> _FrameworkCorners = [];

        /// <summary>
        /// The constructor hooks the initial collection so that additions, such as those in Create,
        /// invalidate the curve and get their segments hooked.
        /// </summary>
        public BezierCurve()
        {
            Engraving ??= new EngravingConfig();
            _StartPoint = new Pnt(0, 0, 0);
            _Segments = [];
            _Segments.CollectionChanged += _Segments_CollectionChanged;
        }

        /// <summary>
        /// Any in-place edit of the segments drops the archive, because its anchor and end may no
        /// longer match. An anchor exactly at the origin counts as absent. Undo for the archive is
        /// captured only when requested and only for values that were set. Skipped entirely during
        /// replay.
        /// </summary>
        private void _InvalidateArchiveAfterInPlaceEdit(bool captureUndo)
        {
            if (_IsGeometryReplay) return;
            var hadArchive = _ArchivedClosingSegment is not null;
            var hadAnchor = !_SamePoint(_ArchivedClosingStart, Pnt.Origin);
            if (captureUndo && hadArchive) _SaveGeometryPropertyUndo(nameof(ArchivedClosingSegment));
            if (captureUndo && hadAnchor) _SaveGeometryPropertyUndo(nameof(ArchivedClosingStart));
            _GetInsertedCurveOwner()?.MarkAsUnsaved();
            _ArchivedClosingSegment = null;
            _ArchivedClosingStart = Pnt.Origin;
            if (hadArchive) _RaiseGeometryPropertyChanged(nameof(ArchivedClosingSegment));
            if (hadAnchor) _RaiseGeometryPropertyChanged(nameof(ArchivedClosingStart));
        }

        /// <summary>
        /// Events from a collection that is no longer current are ignored. Removed segments are
        /// unhooked and added ones hooked before the archive is cleared and the geometry
        /// invalidated. No undo is captured for the archive on this path.
        /// </summary>
        private void _Segments_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _Segments)) return;
            if (e.OldItems is not null)
                foreach (var item in e.OldItems)
                    if (item is BezierSegment segment)
                    {
                        segment.PropertyChanging -= _Segment_PropertyChanging;
                        segment.PropertyChanged -= _Segment_PropertyChanged;
                    }
            if (e.NewItems is not null)
                foreach (var item in e.NewItems)
                    if (item is BezierSegment segment)
                    {
                        segment.PropertyChanging += _Segment_PropertyChanging;
                        segment.PropertyChanged += _Segment_PropertyChanged;
                    }
            _InvalidateArchiveAfterInPlaceEdit(false);
            Invalidate();
            _RaiseGeometryPropertyChanged(nameof(Length));
            _RaiseGeometryPropertyChanged(nameof(KeepsClosedGeometryWhenOpened));
        }

        /// <summary>
        /// Builds a standalone curve with every Z forced to 0 and fresh segment instances. Each Add
        /// fires the constructor's handler, which invalidates the curve. There is no owner yet, so
        /// nothing is recorded as undo.
        /// </summary>
        public static BezierCurve Create(Pnt start, params BezierSegment[] segments)
        {
            var curve = new BezierCurve
            {
                _StartPoint = new Pnt(start.X, start.Y, 0)
            };
            foreach (var s in segments)
            {
                var cp1 = new Pnt(s.ControlPoint1.X, s.ControlPoint1.Y, 0);
                var cp2 = new Pnt(s.ControlPoint2.X, s.ControlPoint2.Y, 0);
                var ep = new Pnt(s.EndPoint.X, s.EndPoint.Y, 0);
                curve._Segments.Add(new BezierSegment(cp1, cp2, ep));
            }

            return curve;
        }

        /// <summary>
        /// Snapshots the whole segment collection for undo before a segment point changes, so undo
        /// restores the old points. Ignored during replay and for segments that are no longer in
        /// the collection.
        /// </summary>
        private void _Segment_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (_IsGeometryReplay || sender is not BezierSegment segment ||
                _Segments is null || !_Segments.Contains(segment)) return;
            _SaveGeometryPropertyUndo(nameof(Segments));
        }

        /// <summary>
        /// After a point of a contained segment changes, the archive is dropped with undo capture,
        /// and the geometry and dependent values are refreshed.
        /// </summary>
        private void _Segment_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not BezierSegment segment || _Segments is null ||
                !_Segments.Contains(segment)) return;
            _InvalidateArchiveAfterInPlaceEdit(true);
            Invalidate();
            _RaiseGeometryPropertyChanged(nameof(Length));
            _RaiseGeometryPropertyChanged(nameof(KeepsClosedGeometryWhenOpened));
        }

        /// <summary>
        /// When non-empty, these paths replace the stored segments as the source for MakeInternal,
        /// display bounds and tessellation. The exact outline returns null while they are set.
        /// </summary>
        public List<CurvePath> TransientCurvePaths { get; set; }

        /// <summary>
        /// Returns a single world-space path, or an empty list when there are no segments. Each
        /// cubic starts where the previous one ended, beginning at the transformed start point, and
        /// the implicit closing segment of a closed curve is included.
        /// </summary>
        public List<CurvePath> GetCurvePaths()
        {
            var paths = new List<CurvePath>();
            if (_Segments is null || _Segments.Count == 0) return paths;
            var path = new CurvePath { IsClosed = _IsClosed, OperandIndex = 0 };
            var current = TransformPoint(_StartPoint);
            foreach (var s in _EffectiveSegments())
            {
                var cp1 = TransformPoint(s.ControlPoint1);
                var cp2 = TransformPoint(s.ControlPoint2);
                var ep = TransformPoint(s.EndPoint);
                var seg = new Bezier3Segment(
                    new Pnt2d(current.X, current.Y), new Pnt2d(cp1.X, cp1.Y),
                    new Pnt2d(cp2.X, cp2.Y), new Pnt2d(ep.X, ep.Y));
                path.Segments.Add(seg);
                current = ep;
            }
            paths.Add(path);
            return paths;
        }

        // True only when the incoming curve exactly matches the current
        // geometry, so no-op updates are not applied again.
        private bool _MatchesCurrentCurvePath(CurvePath incoming)
        {
            // Compares exactly against this curve's own world-space output. A segment count
            // difference, a closure difference or any incoming segment that is not a cubic counts
            // as a mismatch.
            var current = GetCurvePaths();
            if (current.Count != 1 || incoming.IsClosed != current[0].IsClosed ||
                incoming.Segments.Count != current[0].Segments.Count)
                return false;
            for (var i = 0; i < incoming.Segments.Count; i++)
            {
                if (incoming.Segments[i] is Bezier3Segment a &&
                    current[0].Segments[i] is Bezier3Segment b &&
                    _SamePoint2d(a.StartPoint, b.StartPoint) &&
                    _SamePoint2d(a.ControlPoint1, b.ControlPoint1) &&
                    _SamePoint2d(a.ControlPoint2, b.ControlPoint2) &&
                    _SamePoint2d(a.EndPoint, b.EndPoint))
                    continue;
                return false;
            }
            return true;
        }

        private static bool _SamePoint2d(Pnt2d a, Pnt2d b) =>
            a.X == b.X && a.Y == b.Y;

        /// <summary>
        /// Uses only the first path. Cubics are mapped back to local space. Straight lines become
        /// cubics with control points at 0.333 and 0.666 of the local delta; for example
        /// (0,0)→(3,0) gives cp1 (0.999,0) and cp2 (1.998,0). Other segment types are dropped.
        /// </summary>
        public void SetCurvePaths(List<CurvePath> paths)
        {
            if (paths == null || paths.Count == 0)
                return;
            var path = paths[0];
            if (path.Segments.Count == 0)
                return;
            if (_MatchesCurrentCurvePath(path))
                return;

            // Convert back from world-space to local space
            // The first segment start point defines our new StartPoint
            var firstSeg = path.Segments[0];
            // Only the first segment's start point is read. Every later segment is assumed to
            // start where the previous one ended.
            var newStart = InverseTransformPoint(new Pnt(firstSeg.StartPoint.X, firstSeg.StartPoint.Y, 0));
            var newSegments = new ObservableCollection<BezierSegment>();
            foreach (var seg in path.Segments)
            {
                if (seg is Bezier3Segment b)
                {
                    newSegments.Add(new BezierSegment(
                        InverseTransformPoint(new Pnt(b.ControlPoint1.X, b.ControlPoint1.Y, 0)),
                        InverseTransformPoint(new Pnt(b.ControlPoint2.X, b.ControlPoint2.Y, 0)),
                        InverseTransformPoint(new Pnt(b.EndPoint.X, b.EndPoint.Y, 0))));
                    continue;
                }
                if (seg is Boolean2DTool.LineSegment line)
                {
                    var start = InverseTransformPoint(new Pnt(line.StartPoint.X, line.StartPoint.Y, 0));
                    var end = InverseTransformPoint(new Pnt(line.EndPoint.X, line.EndPoint.Y, 0));
                    var delta = new Vec(start, end);
                    newSegments.Add(new BezierSegment(
                        start.Translated(delta.Multiplied(0.333)), start.Translated(delta.Multiplied(0.666)), end));
                    continue;
                }
            }

            // A closed path is stored with an explicit segment back to the start, so
            // _EffectiveSegments adds no extra closing segment later. _ApplyGeometry then clears
            // the archive.
            if (path.IsClosed && newSegments.Count > 0 &&
                !_SamePoint(newSegments[^1].EndPoint, newStart))
                newSegments.Add(new BezierSegment(newSegments[^1].EndPoint, newStart, newStart));
            _ApplyGeometry(newStart, newSegments, path.IsClosed);
        }

        /// <summary>
        /// Node editing sees a scale of 1 through this interface, whatever ScaleX and ScaleY hold.
        /// </summary>
        double INodeEditable.ScaleX => 1.0;
        double INodeEditable.ScaleY => 1.0;

        /// <summary>
        /// Computes x' = ScaleX·x + tan(SkewAngle)·y and y' = ScaleY·y + tan(SkewAngleY)·x, with Z
        /// forced to 0. Example: ScaleX 2, ScaleY 1 and SkewAngle π/4 map (1,1) to (3,1).
        /// </summary>
        public Pnt TransformPoint(Pnt pt)
        {
            double tanSkewX = Math.Tan(_SkewAngle);
            double tanSkewY = Math.Tan(_SkewAngleY);
            return new Pnt(pt.X * _ScaleX + pt.Y * tanSkewX, pt.Y * _ScaleY + pt.X * tanSkewY, 0);
        }

        /// <summary>
        /// Inverts the 2×2 matrix of TransformPoint. When |det| &lt; 1e-12 the point is returned
        /// unchanged. Example: with the values above det = 2, and (3,1) maps back to ((3−1)/2,
        /// (0+2)/2) = (1,1).
        /// </summary>
        public Pnt InverseTransformPoint(Pnt pt)
        {
            double tanSkewX = Math.Tan(_SkewAngle);
            double tanSkewY = Math.Tan(_SkewAngleY);
            double det = _ScaleX * _ScaleY - tanSkewX * tanSkewY;
            if (Math.Abs(det) < 1e-12)
                return pt;
            double inv = 1.0 / det;
            return new Pnt(
                inv * (_ScaleY * pt.X - tanSkewX * pt.Y),
                inv * (-tanSkewY * pt.X + _ScaleX * pt.Y), 0);
        }

        /// <summary>
        /// Builds the wire from TransientCurvePaths when present, otherwise from the exact outline.
        /// It hatches the wire into a face and may wrap it with a projected 3D result. Any
        /// exception, or a missing wire, leaves BRep null and returns false.
        /// </summary>
        protected override bool MakeInternal(Shape.MakeFlags flags)
        {
            try
            {
                TopoDS_Wire wire = null;

                if (TransientCurvePaths != null && TransientCurvePaths.Count > 0)
                {
                    // From a compound, only the first wire found is used.
                    var shape = Boolean2DTool.RebuildAsWires(TransientCurvePaths);
                    if (shape != null)
                    {
                        if (shape.ShapeType() == TopAbs_ShapeEnum.TopAbs_WIRE)
                            wire = TopoDS.Wire(shape);
                        else if (shape.ShapeType() == TopAbs_ShapeEnum.TopAbs_COMPOUND)
                        {
                            var exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_WIRE);
                            if (exp.More())
                                wire = TopoDS.Wire(exp.Current());
                        }
                    }
                }

                // The exact outline returns null while transient paths are set, so in that case a
                // failed rebuild leaves no wire.
                if (wire == null)
                    wire = CreateExactOutlineForDirectMarking();

                if (wire == null)
                {
                    BRep = null;
                    return false;
                }

                (var face, _, _) = HatchBuilder.CreateHatchedShapeStructured(
                    wire, Engraving);
                // Only the first element of the hatch result is kept as the BRep.
                BRep = face;

                // The 3D path skips slope and cylinder models and requires a built BRep with a
                // non-void bounding box.
                if (GetType() == typeof(BezierCurve) && Engraving.Enable3D)
                {
                    var model = Engraving.Model3D;
                    if (model is not null and not SlopeModel and not CylinderModel &&
                        BRep is not null)
                    {
                        var box = new Bnd_Box();
                        BRepBndLib.Add(BRep, box);
                        if (!box.IsVoid())
                        {
                            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                            box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                            var width = xMax - xMin;
                            var height = yMax - yMin;

                            // A 2.0 margin on each side sizes the model box. Example: a 10 × 4
                            // engraving gives a 14 × 8 box centred on the engraving's bounds.
                            var buffer = 2.0;
                            var boxWidth = width + buffer * 2;
                            var boxHeight = height + buffer * 2;

                            var centerX = (xMin + xMax) / 2;
                            var centerY = (yMin + yMax) / 2;
                            var boxCenter = new Pnt(centerX, centerY, 0);

                            var parentTransform = Body?.GetTransformation() ?? Trsf.Identity;

                            var boxShape = Engraving.Model3D.MakeShape(
                                boxWidth, boxHeight, boxCenter, parentTransform);
                            if (boxShape != null)
                            {
                                var projectedEngraving = BRep;
                                var projected = ProjectionHelper
                                    .ProjectForEngraving(
                                        boxShape,
                                        BRep,
                                        Engraving,
                                        Body?.GetTransformation() ?? Trsf.Identity);
                                // The projected result is used only when it has children;
                                // otherwise the flat engraving goes into the compound.
                                if (projected?.NbChildren() > 0)
                                    projectedEngraving = projected;

                                var builder = new BRep_Builder();
                                TopoDS_Compound compound = new();
                                builder.MakeCompound(compound);
                                // The 3D body joins the compound only when its model asks to
                                // render it; the engraving is always added.
                                if (Engraving.Model3D.ShouldRender) builder.Add(compound, boxShape);
                                builder.Add(compound, projectedEngraving);
                                BRep = compound; // Replace BRep with compound
                            }
                        }
                    }
                }

                return base.MakeInternal(flags);
            }
            catch
            {
                BRep = null;
                return false;
            }
        }

        /// <summary>
        /// Returns null while transient paths are set, when there are no segments, or when any
        /// effective segment is null or an edge fails. Segments whose control points and end all
        /// lie within 1e-6 of the current point are skipped. A wire is returned only if at least
        /// one edge was added.
        /// </summary>
        internal TopoDS_Wire CreateExactOutlineForDirectMarking()
        {
            if (TransientCurvePaths is not null || _Segments is null || _Segments.Count == 0)
                return null;

            var builder = new BRepBuilderAPI_MakeWire();
            var current = TransformPoint(_StartPoint);
            var edgeCount = 0;
            foreach (var segment in _EffectiveSegments())
            {
                if (segment is null) return null;
                var cp1 = TransformPoint(segment.ControlPoint1);
                var cp2 = TransformPoint(segment.ControlPoint2);
                var end = TransformPoint(segment.EndPoint);
                if (current.Distance(end) < 1e-6 &&
                    current.Distance(cp1) < 1e-6 &&
                    current.Distance(cp2) < 1e-6)
                {
                    current = end;
                    continue;
                }
                // Each cubic becomes an OCCT Bezier with four poles in world space, starting at
                // the previous end.
                var poles = new TColgp_Array1OfPnt(1, 4);
                poles.SetValue(1, current);
                poles.SetValue(2, cp1);
                poles.SetValue(3, cp2);
                poles.SetValue(4, end);
                var curve = new Geom_BezierCurve(poles);
                var edge = new BRepBuilderAPI_MakeEdge(curve);
                if (!edge.IsDone()) return null;
                builder.Add(edge.Edge());
                edgeCount++;
                current = end;
            }
            return edgeCount > 0 && builder.IsDone() ? builder.Wire() : null;
        }

        /// <summary>
        /// Without transient paths the bounds come from exact cubic bounds. With them, the bounds
        /// are the union of the finite display polyline points; non-finite points are ignored.
        /// </summary>
        public DisplayBounds2D GetDisplayBounds()
        {
            if (TransientCurvePaths is null || TransientCurvePaths.Count == 0)
                return TryVisibleBounds(ReadClosureValues(), out var bounds)
                    ? bounds : DisplayBounds2D.Empty;

            var result = DisplayBounds2D.Empty;
            foreach (var line in GetDisplayPolylines())
                foreach (var point in line)
                    if (double.IsFinite(point.X) && double.IsFinite(point.Y))
                        result = result.Union(new DisplayBounds2D(
                            point.X, point.Y, point.X, point.Y));
            return result;
        }

        /// <summary>
        /// Display tessellation uses a fixed tolerance of 0.01 without the strict tolerance and
        /// closure checks.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetDisplayPolylines() =>
            BuildManagedPolylines(0.01, requireTolerance: false);

        public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance) =>
            BuildManagedPolylines(localTolerance, requireTolerance: true);

        public IReadOnlyList<Pnt2d[]> GetPathPolylines(double localTolerance) =>
            BuildManagedPolylines(localTolerance, requireTolerance: true);

        /// <summary>
        /// Builds the local curve polylines and checks their closure
        /// against the supplied continuity tolerance.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetPathPolylines(
            double localTolerance,
            double localContinuityTolerance) =>
            BuildManagedPolylines(
                localTolerance, requireTolerance: true,
                localContinuityTolerance);

        /// <summary>
        /// Returns at most one contour set holding every polyline of the curve, or an empty array.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(
            double localTolerance, double localClosureTolerance)
        {
            var lines = BuildManagedPolylines(
                localTolerance, true, localClosureTolerance);
            return lines.Count == 0
                ? Array.Empty<IReadOnlyList<Pnt2d[]>>()
                : [lines];
        }

        /// <summary>
        /// Transient paths are already in world space and are tessellated as given. Otherwise the
        /// cubics are tessellated in local space with tolerances converted through the affine map,
        /// and the points are then mapped to world space. Strict mode passes 2000000 instead of
        /// 4096 as the tessellator's limit argument.
        /// </summary>
        private IReadOnlyList<Pnt2d[]> BuildManagedPolylines(
            double requestedTolerance, bool requireTolerance,
            double requestedClosureTolerance = 1e-7)
        {
            if (TransientCurvePaths is { Count: > 0 })
            {
                // In strict mode a non-finite or non-positive closure tolerance yields no
                // polylines instead of an exception.
                if (requireTolerance && (!double.IsFinite(requestedClosureTolerance) ||
                    requestedClosureTolerance <= 0))
                    return Array.Empty<Pnt2d[]>();
                return ManagedCurveTessellator.Build(
                    TransientCurvePaths, requestedTolerance,
                    requireTolerance ? 2000000 : 4096,
                    requireTolerance,
                    requireTolerance ? requestedClosureTolerance : 1e-7);
            }

            var tan = Math.Tan(_SkewAngle);
            var tany = Math.Tan(_SkewAngleY);
            var tolerance = ManagedCurveTessellator.GetLocalTolerance(
                _ScaleX, tan, tany, _ScaleY, requestedTolerance);
            var closureLocalTolerance = requireTolerance
                ? ManagedCurveTessellator.GetStrictLocalTolerance(
                    _ScaleX, tan, tany, _ScaleY, requestedClosureTolerance)
                : 1e-7;
            // Written as !(x > 0) so that a NaN tolerance also yields an empty result.
            if (requireTolerance && !(closureLocalTolerance > 0))
                return Array.Empty<Pnt2d[]>();
            if (_Segments is null || _Segments.Count == 0)
                return Array.Empty<Pnt2d[]>();

            var path = new CurvePath { IsClosed = _IsClosed, OperandIndex = 0 };
            var start = new Pnt2d(_StartPoint.X, _StartPoint.Y);
            foreach (var segment in _EffectiveSegments())
            {
                // A null segment is skipped, and the next segment starts from the last non-null
                // end.
                if (segment is null) continue;
                var end = new Pnt2d(segment.EndPoint.X, segment.EndPoint.Y);
                path.Segments.Add(new Bezier3Segment(
                    start,
                    new Pnt2d(segment.ControlPoint1.X, segment.ControlPoint1.Y),
                    new Pnt2d(segment.ControlPoint2.X, segment.ControlPoint2.Y),
                    end));
                start = end;
            }

            var lines = new List<Pnt2d[]>(ManagedCurveTessellator.Build(
                new[] { path }, tolerance, requireTolerance ? 2000000 : 4096,
                requireTolerance, closureLocalTolerance));
            // Maps each point in place with the same formula as TransformPoint.
            for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                var line = lines[lineIndex];
                for (var i = 0; i < line.Length; i++)
                {
                    var point = line[i];
                    line[i] = new Pnt2d(
                        point.X * _ScaleX + tan * point.Y,
                        tany * point.X + point.Y * _ScaleY);
                }
            }
            return lines;
        }

        public bool SupportsDirectHatch =>
            DirectHatchHelper.SupportsLinearFill(Engraving);

        public IReadOnlyList<Pnt2d[]> GetDisplayHatches() =>
            DirectHatchHelper.Hatches(this, Engraving);

        /// <summary>
        /// Value equality of this record struct is what SameClosureValues uses to compare the
        /// affine parts.
        /// </summary>
        private readonly record struct BezierAffineValues(
            double ScaleX, double ScaleY, double SkewX, double SkewY);

        private BezierAffineValues ReadAffineValues() =>
            new(_ScaleX, _ScaleY, _SkewAngle, _SkewAngleY);

        private void InstallAffineRaw(BezierAffineValues values)
        {
            _ScaleX = values.ScaleX;
            _ScaleY = values.ScaleY;
            _SkewAngle = values.SkewX;
            _SkewAngleY = values.SkewY;
        }

        /// <summary>
        /// Snapshot of all closure-related state. ReadClosureValues shares the live segment
        /// collection, so callers that keep a snapshot call Copy, which deep-copies the segments
        /// and the archive.
        /// </summary>
        private sealed record BezierClosureValues(
            Pnt Start,
            ObservableCollection<BezierSegment> Segments,
            bool Closed,
            BezierSegment Archive,
            Pnt ArchiveStart,
            BezierAffineValues Affine)
        {
            internal BezierClosureValues Copy() => new(
                Start, _CopySegments(Segments), Closed, _CopySegment(Archive),
                ArchiveStart, Affine);
        }

        private BezierClosureValues ReadClosureValues() =>
            new(_StartPoint, _Segments, _IsClosed, _ArchivedClosingSegment,
                _ArchivedClosingStart, ReadAffineValues());

        /// <summary>
        /// Opening a curve with a distinct closing connection archives a copy of the last segment,
        /// anchors it at the previous end and drops it. Example: start (0,0), ends (5,0), (5,5),
        /// (0,0) become ends (5,0), (5,5) with anchor (5,5). Closing restores the archive only if
        /// it still fits, and clears the archive either way.
        /// </summary>
        private BezierClosureValues PrepareClosureValues(bool value)
        {
            // Same value: returns a detached copy of the current state, so the result never
            // aliases live segments.
            if (_IsClosed == value) return ReadClosureValues().Copy();
            var segments = _Segments;
            var archive = _ArchivedClosingSegment;
            var archiveStart = _ArchivedClosingStart;
            // Opening without a distinct closing connection keeps segments and archive unchanged.
            if (!value && _HasDistinctClosingConnection())
            {
                archiveStart = _Segments[^2].EndPoint;
                archive = _CopySegment(_Segments[^1]);
                segments = new(_Segments.Take(_Segments.Count - 1));
            }
            else if (value)
            {
                if (_CanRestoreArchivedClosingSegment())
                {
                    segments = new(_Segments);
                    segments.Add(_CopySegment(archive));
                }
                archive = null;
                archiveStart = Pnt.Origin;
            }
            return new(
                _StartPoint, segments, value, archive,
                archiveStart, ReadAffineValues());
        }

        /// <summary>
        /// Refuses to prepare an edit for a curve that is not inserted in the given document.
        /// </summary>
        internal PreparedObjectEditPart PrepareClosureEdit(
            Model owner, bool closed)
        {
            if (_GetInsertedCurveOwner() != owner)
                throw new InvalidOperationException(
                    "The curve is not in the captured document.");
            return new PreparedBezierClosure(
                owner, this, ReadClosureValues(), PrepareClosureValues(closed));
        }

        /// <summary>
        /// Combines an optional closure change with an optional resize into one prepared edit. The
        /// archive is scaled and kept only when this edit toggles closure; otherwise a resize
        /// clears it. Throws when the current or resulting geometry has no finite bounds.
        /// </summary>
        internal PreparedCurveGeometry PrepareGeometryEdit(
            Model owner, bool? closed = null, double? width = null, double? height = null)
        {
            if (_GetInsertedCurveOwner() != owner)
                throw new InvalidOperationException(
                    "The curve is not in the captured document.");
            var before = ReadClosureValues();
            var after = (closed is { } value ? PrepareClosureValues(value) : before)
                .Copy();
            if (!TryVisibleBounds(before, out var beforeBounds))
                throw new InvalidOperationException(
                    "The curve does not have finite geometry bounds.");
            after = PrepareSizedValues(after, width, height,
                closed is { } requested && requested != before.Closed);
            if (!TryVisibleBounds(after, out var afterBounds))
                throw new InvalidOperationException(
                    "The requested curve dimensions are not finite.");
            return new PreparedCurveGeometry(
                new PreparedBezierClosure(owner, this, before, after),
                beforeBounds, afterBounds);
        }

        /// <summary>
        /// Cubic bounds after the same scale and shear as TransformPoint. Returns false when bounds
        /// are not available.
        /// </summary>
        private static bool TryVisibleBounds(
            BezierClosureValues values,
            out DisplayBounds2D bounds)
        {
            var affine = values.Affine;
            var tx = Math.Tan(affine.SkewX);
            var ty = Math.Tan(affine.SkewY);
            return CurveGeometryBounds.TryCubic(
                values.Start, values.Segments, out bounds,
                p => new Pnt(
                    affine.ScaleX * p.X + tx * p.Y,
                    ty * p.X + affine.ScaleY * p.Y, 0));
        }

        /// <summary>
        /// Ratios come from world-space bounds, but points are scaled in local space about the
        /// local minimum corner. Example: with XMin 2 and sx 3, x = 4 becomes 2 + 2·3 = 8. Both
        /// shears are adjusted with the ratio of the two scales. Ratios of exactly 1 return the
        /// input unchanged, archive included.
        /// </summary>
        private static BezierClosureValues PrepareSizedValues(
            BezierClosureValues after, double? width, double? height,
            bool preserveArchive, bool preserveFlatAxes = false)
        {
            if (!TryVisibleBounds(after, out var bounds) ||
                !CurveGeometryBounds.TryCubic(after.Start, after.Segments,
                    out var rawBounds))
                throw new InvalidOperationException(
                    "The curve does not have finite geometry bounds.");
            var sx = preserveFlatAxes && bounds.Width == 0 ? 1.0
                : CurveGeometryBounds.ResizeRatio(
                    width, bounds.Width, nameof(width));
            var sy = preserveFlatAxes && bounds.Height == 0 ? 1.0
                : CurveGeometryBounds.ResizeRatio(
                    height, bounds.Height, nameof(height));
            if (sx == 1 && sy == 1) return after;
            Pnt scalePoint(Pnt point) => new(
                rawBounds.XMin + (point.X - rawBounds.XMin) * sx,
                rawBounds.YMin + (point.Y - rawBounds.YMin) * sy, 0);
            BezierSegment scaleSegment(BezierSegment segment) => segment is null ? null
                : new BezierSegment(scalePoint(segment.ControlPoint1),
                    scalePoint(segment.ControlPoint2), scalePoint(segment.EndPoint));
            var affine = after.Affine with
            {
                SkewX = CurveGeometryBounds.StretchShearRadians(
                    after.Affine.SkewX, sx / sy),
                SkewY = CurveGeometryBounds.StretchShearRadians(
                    after.Affine.SkewY, sy / sx)
            };
            return after with
            {
                Start = scalePoint(after.Start),
                Segments = new(after.Segments.Select(scaleSegment)),
                Archive = preserveArchive ? scaleSegment(after.Archive) : null,
                ArchiveStart = preserveArchive && after.Archive is not null
                    ? scalePoint(after.ArchiveStart) : Pnt.Origin,
                Affine = affine
            };
        }

        /// <summary>
        /// Exact comparison of every snapshot part, including affine values.
        /// </summary>
        private static bool SameClosureValues(BezierClosureValues a, BezierClosureValues b)
            => _SamePoint(a.Start, b.Start) && _SameSegments(a.Segments, b.Segments) &&
               a.Closed == b.Closed && _SameSegment(a.Archive, b.Archive) &&
               _SamePoint(a.ArchiveStart, b.ArchiveStart) && a.Affine == b.Affine;

        /// <summary>
        /// Writes the fields with no undo, invalidation or notification; publishing is done
        /// separately. A value-equal segment collection keeps the live instance. The archive is
        /// stored as given, without a copy.
        /// </summary>
        private void InstallClosureRaw(BezierClosureValues value)
        {
            _StartPoint = value.Start;
            if (!_SameSegments(_Segments, value.Segments))
                _ReplaceSegments(value.Segments);
            _IsClosed = value.Closed;
            _ArchivedClosingSegment = value.Archive;
            _ArchivedClosingStart = value.ArchiveStart;
            InstallAffineRaw(value.Affine);
        }

        /// <summary>
        /// Invalidation and notifications are queued on the edit transaction. Each lambda captures
        /// its own local name.
        /// </summary>
        private void PublishPreparedClosure()
        {
            ObjectEditTransaction.Notify(InvalidateRuntime);
            foreach (var property in new[] {
                nameof(StartPoint), nameof(Segments), nameof(IsClosed),
                nameof(ArchivedClosingSegment), nameof(ArchivedClosingStart),
                nameof(Length), nameof(KeepsClosedGeometryWhenOpened)
            })
            {
                var name = property;
                ObjectEditTransaction.Notify(() =>
                    RaiseGeometryPropertyChanged(name));
            }
        }

        /// <summary>
        /// One closure or resize edit for a transaction. The sequence is validate, install,
        /// optionally roll back, then publish. _Before and _After are deep copies, so later changes
        /// to the live curve cannot change them. With history set, the edit reports no changed
        /// geometry shapes.
        /// </summary>
        private sealed class PreparedBezierClosure(
            Model owner,
            BezierCurve curve,
            BezierClosureValues before,
            BezierClosureValues after,
            bool history = false)
            : PreparedObjectEditPart
        {
            private readonly BezierCurve _Curve = curve;
            private readonly BezierClosureValues _Before = before.Copy();
            private readonly BezierClosureValues _After = after.Copy();
            private readonly bool _History = history;
            private BezierClosureValues _Original = before;
            private BezierClosureValues _Install;
            internal override Model Owner { get; } = owner;
            internal override string TargetKey => _Curve.Guid + "/closure";
            internal override bool IsNoOp => SameClosureValues(_Before, _After);
            internal override IEnumerable<Shape> AffectedShapes { get { yield return _Curve; } }
            internal override IEnumerable<Shape> ChangedGeometryShapes
            {
                get { if (!_History && !IsNoOp) yield return _Curve; }
            }
            /// <summary>
            /// Throws if the curve has left the document or changed since preparation. It keeps the
            /// live state for rollback and prepares a fresh copy to install, so the stored _After
            /// is never adopted as the live collection.
            /// </summary>
            internal override void ValidateBeforeInstall()
            {
                if (_Curve._GetInsertedCurveOwner() != Owner ||
                    !SameClosureValues(_Before, _Curve.ReadClosureValues()))
                    throw new InvalidOperationException(
                        "The prepared curve changed before application.");
                _Original = _Curve.ReadClosureValues();
                if (!IsNoOp) _Install = _After.Copy();
            }
            /// <summary>
            /// Answers only for this curve. The bounds are those of the prepared result under its
            /// own affine map followed by the supplied map, and the method throws when they cannot
            /// be computed.
            /// </summary>
            internal override bool TryGetPreparedArrayBounds(
                Shape source, Affine2D map, out DisplayBounds2D bounds)
            {
                bounds = DisplayBounds2D.Empty;
                if (!ReferenceEquals(source, _Curve)) return false;
                var affine = _After.Affine;
                var tx = Math.Tan(affine.SkewX);
                var ty = Math.Tan(affine.SkewY);
                if (!CurveGeometryBounds.TryCubic(
                    _After.Start, _After.Segments, out bounds,
                    point =>
                    {
                        var xy = map.TransformPoint(
                            affine.ScaleX * point.X + tx * point.Y,
                            ty * point.X + affine.ScaleY * point.Y);
                        return new Pnt(xy.Item1, xy.Item2, 0);
                    }))
                    throw new InvalidOperationException(
                        "The prepared Bezier array-unit bounds are unavailable.");
                return true;
            }
            /// <summary>
            /// Undo stores a copy of the pre-edit values; applying it prepares an edit back to
            /// them.
            /// </summary>
            internal override ObjectEditState CaptureUndoState() =>
                new BezierClosureState(_Curve.Guid, _Before.Copy());
            /// <summary>
            /// Installs the result on a cloned document's curve with the same Guid, if there is
            /// one.
            /// </summary>
            internal override void ProjectToClone(
                Func<Guid, Entity> resolve)
            {
                if (resolve(_Curve.Guid) is BezierCurve clone)
                    clone.InstallClosureRaw(_After.Copy());
            }
            internal override void InstallRaw() => _Curve.InstallClosureRaw(_Install);
            /// <summary>
            /// Restores the state read during validation. That snapshot holds the live collection
            /// instance of that moment, so the original collection is re-hooked.
            /// </summary>
            internal override void RollbackRaw()
            {
                _Curve._ReplaceSegments(_Original.Segments);
                _Curve._StartPoint = _Original.Start;
                _Curve._IsClosed = _Original.Closed;
                _Curve._ArchivedClosingSegment = _Original.Archive;
                _Curve._ArchivedClosingStart = _Original.ArchiveStart;
                _Curve.InstallAffineRaw(_Original.Affine);
            }
            /// <summary>
            /// Publishes the closure notifications, then notifications for each scale or shear
            /// value that differs between before and after.
            /// </summary>
            internal override void Publish()
            {
                _Curve.PublishPreparedClosure();
                if (!_Before.Affine.ScaleX.Equals(_After.Affine.ScaleX))
                    ObjectEditTransaction.Notify(() =>
                        _Curve.RaiseGeometryPropertyChanged(nameof(ScaleX)));
                if (!_Before.Affine.ScaleY.Equals(_After.Affine.ScaleY))
                    ObjectEditTransaction.Notify(() =>
                        _Curve.RaiseGeometryPropertyChanged(nameof(ScaleY)));
                if (!_Before.Affine.SkewX.Equals(_After.Affine.SkewX))
                    ObjectEditTransaction.Notify(() =>
                        _Curve.RaiseGeometryPropertyChanged(nameof(SkewAngle)));
                if (!_Before.Affine.SkewY.Equals(_After.Affine.SkewY))
                    ObjectEditTransaction.Notify(() =>
                        _Curve.RaiseGeometryPropertyChanged(nameof(SkewAngleY)));
            }
            /// <summary>
            /// Two edits match when they target the same curve instance and produce value-equal
            /// results.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other) =>
                other is PreparedBezierClosure item &&
                ReferenceEquals(_Curve, item._Curve) &&
                SameClosureValues(_After, item._After);
        }

        /// <summary>
        /// Undo record holding the curve's Guid and the values to return to.
        /// </summary>
        private sealed class BezierClosureState(Guid curve,
            BezierClosureValues values) : ObjectEditState
        {
            private readonly Guid _CurveId = curve;
            private readonly BezierClosureValues _Values = values;
            /// <summary>
            /// Resolves the curve by Guid, throws if it is missing, and prepares an edit from its
            /// current values to the stored ones, flagged as history.
            /// </summary>
            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                if (owner.FindInstance(_CurveId) is not BezierCurve curve)
                    throw new InvalidOperationException(
                        "The curve history target is missing.");
                return new PreparedBezierClosure(
                    owner, curve, curve.ReadClosureValues(), _Values,
                    history: true);
            }
        }
    }
