/*
 * Holds the page state of a document (work-area rectangle, ruler unit, grid, keyboard nudge,
 * guides, display options and viewports) and turns edits of it into property notifications, grid
 * and guide events and unsaved marks on the owning Model. Almost every setter goes through
 * SetField, which ignores equal values, raises PropertyChanged and marks the model unsaved unless
 * deserialization is running; SetGridField adds GridChanged, and SetGuides handles the guide
 * arrays. ApplyPageEdit validates a batch of page fields, asks the model's undo handler to record
 * them, then writes them through WritePageField; RestorePageFields reuses that writer, so undo
 * replays writes with notifications but no new record. Dragging a guide is a Begin, Update, End
 * sequence that shares the dragged-guide index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core
{
    /// <summary>
    /// The page of a document: the working plane and the work area (limit rectangle), rulers,
    /// grid, guides, nudge steps, display colours and the viewports looking at it. Page fields
    /// edited through ApplyPageEdit are recorded for undo in the owning model.
    /// </summary>
    [SerializeType]
    public class Workspace : BaseObject, IDisposable
    {
        /// <summary>
        /// Several names share each of the two values, so Enum.Parse accepts any of these spellings
        /// while the stored value is always 0 or 1; .NET does not specify which name ToString
        /// returns for a shared value.
        /// </summary>
        public enum RulerUnits
        {
            Millimeter = 0,
            Inch = 1,
            Mm = Millimeter,
            Millimeters = Millimeter,
            mm = Millimeter,
            Inches = Inch,
            INCH = Inch,
            Imperial = Inch,
            In = Inch,
            inch = Inch
        }

        /// <summary>
        /// Circles is an alias of Circle, so only 0 and 1 pass Enum.IsDefined.
        /// </summary>
        public enum GridTypes
        {
            Rect = 0,
            Circle = 1,
            Circles = Circle
        }

        private Pln _WorkingPlane = Pln.XOY;
        /// <summary>
        /// The page starts as a 100 by 100 square at the origin, with grid steps equal to the page
        /// size and nudge steps of 0.1.
        /// </summary>
        private double _LimitRectOriginX;
        private double _LimitRectOriginY;
        private double _LimitRectWidth = 100;
        private double _LimitRectHeight = 100;
        private RulerUnits _RulerUnit = RulerUnits.Millimeter;
        private bool _RulersVisible = true;
        private bool _GridEnabled;
        private GridTypes _GridType = GridTypes.Rect;
        private double _GridStepX = 100;
        private double _GridStepY = 100;
        private bool _GridSnapOverride;
        private bool _KeyboardNudgeEnabled = true;
        private double _GridNudgeStepX = 0.1;
        private double _GridNudgeStepY = 0.1;
        private bool _UseDirectionalNudge = true;
        /// <summary>
        /// Guide positions per direction; SetGuides replaces these arrays rather than editing them,
        /// and its SequenceEqual change test relies on that.
        /// </summary>
        private double[] _HorizontalGuides = Array.Empty<double>();
        private double[] _VerticalGuides = Array.Empty<double>();
        /// <summary>
        /// Which guide a drag is moving, as a direction plus an array index; null when no drag is
        /// running.
        /// </summary>
        private (bool Horizontal, int Index)? _DraggedGuide;
        /// <summary>
        /// A new workspace always starts with one viewport; Dispose empties the list.
        /// </summary>
        private readonly List<Viewport> _Viewports = new() { new Viewport() };

        public Workspace()
        {
        }

        public Workspace(Model model)
        {
            // Model may stay null, as with the parameterless constructor; every use below goes
            // through ?., so edits still apply but record no undo and mark nothing unsaved.
            Model = model;
        }

        /// <summary>
        /// Raised when a grid setting changed.
        /// </summary>
        public event Action<Workspace> GridChanged;

        /// <summary>
        /// Raised when a guide was added, moved or removed.
        /// </summary>
        public event Action<Workspace> GuidesChanged;

        public Model Model { get; internal set; }

        /// <summary>
        /// Returns the live list, so callers add and remove viewports directly and no notification
        /// is raised.
        /// </summary>
        public List<Viewport> Viewports => _Viewports;

        /// <summary>
        /// The plane new shapes are drawn on; the editor sets it, it is not stored.
        /// </summary>
        public Pln WorkingPlane
        {
            get => _WorkingPlane;
            // Not serialized, so every new instance starts at XOY.
            set => SetField(ref _WorkingPlane, value);
        }

        /// <summary>
        /// The rotation that turns the global XY plane into the working plane.
        /// </summary>
        public Quaternion GetWorkingPlaneRotation()
        {
            // The rotation matrix has the plane's X, Y and normal directions as columns.
            var position = _WorkingPlane.Position;
            // Reads the plane axes as matrix columns, named m(row)(column); for example m10 is the
            // Y component of the X direction.
            Dir x = position.XDirection, y = position.YDirection, z = position.Direction;
            double m00 = x.X, m10 = x.Y, m20 = x.Z;
            double m01 = y.X, m11 = y.Y, m21 = y.Z;
            double m02 = z.X, m12 = z.Y, m22 = z.Z;
            double qw, qx, qy, qz;
            // Matrix-to-quaternion conversion: the branch follows the largest of the trace and the
            // diagonal entries, so the divisor s never gets small and the result stays accurate.
            double trace = m00 + m11 + m22;
            if (trace > 0)
            {
                // Example: a plane turned 90° about Z has X=(0,1,0) and Y=(-1,0,0), so trace is 1,
                // s = 2√2, qw ≈ 0.707, qz = (1 - (-1)) / s ≈ 0.707 and qx = qy = 0.
                double s = Math.Sqrt(trace + 1.0) * 2;
                qw = 0.25 * s; qx = (m21 - m12) / s; qy = (m02 - m20) / s; qz = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2;
                qw = (m21 - m12) / s; qx = 0.25 * s; qy = (m01 + m10) / s; qz = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2;
                qw = (m02 - m20) / s; qx = (m01 + m10) / s; qy = 0.25 * s; qz = (m12 + m21) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2;
                qw = (m10 - m01) / s; qx = (m02 + m20) / s; qy = (m12 + m21) / s; qz = 0.25 * s;
            }
            // sine is the length of the vector part, sin(angle/2) for a unit quaternion; the
            // result is built from the unit axis and the full angle 2·atan2(sine, qw). In the 90°
            // example, sine ≈ 0.707 gives axis (0,0,1) and angle 2·atan2(0.707, 0.707) = π/2.
            double sine = Math.Sqrt(qx * qx + qy * qy + qz * qz);
            // A near-zero vector part means no rotation, as for XOY, where trace is 3, qw is 1 and
            // the rest are 0; dividing by it would blow up the axis.
            if (sine < 1e-12)
                return Quaternion.Identity;
            return new Quaternion(new Vec(qx / sine, qy / sine, qz / sine), 2 * Math.Atan2(sine, qw));
        }

        #region Page

        [SerializeMember]
        public double LimitRectOriginX
        {
            get => _LimitRectOriginX;
            // The direct setters only notify and mark unsaved; unlike ApplyPageEdit, they record
            // no undo.
            set => SetPageField(ref _LimitRectOriginX, value);
        }

        [SerializeMember]
        public double LimitRectOriginY
        {
            get => _LimitRectOriginY;
            set => SetPageField(ref _LimitRectOriginY, value);
        }

        [SerializeMember]
        public double LimitRectWidth
        {
            get => _LimitRectWidth;
            set => SetPageField(ref _LimitRectWidth, value);
        }

        [SerializeMember]
        public double LimitRectHeight
        {
            get => _LimitRectHeight;
            set => SetPageField(ref _LimitRectHeight, value);
        }

        /// <summary>
        /// Derived, not stored: origin 0 and width 100 give a centre of 50.
        /// </summary>
        public double LimitRectCenterX => _LimitRectOriginX + _LimitRectWidth / 2;

        public double LimitRectCenterY => _LimitRectOriginY + _LimitRectHeight / 2;

        [SerializeMember]
        public RulerUnits RulerUnit
        {
            get => _RulerUnit;
            // Setting the unit here skips the undo record that ApplyPageEdit makes for the same
            // field.
            set => SetField(ref _RulerUnit, value);
        }

        [SerializeMember]
        public bool RulersVisible
        {
            get => _RulersVisible;
            set => SetField(ref _RulersVisible, value);
        }

        /// <summary>
        /// Reads one page field as ApplyPageEdit writes it.
        /// </summary>
        internal object ReadPageField(WorkspacePageField field, WorkingContext gridContext) => field switch
        {
            WorkspacePageField.OriginX => _LimitRectOriginX,
            WorkspacePageField.OriginY => _LimitRectOriginY,
            WorkspacePageField.Width => _LimitRectWidth,
            WorkspacePageField.Height => _LimitRectHeight,
            WorkspacePageField.RulerUnit => _RulerUnit,
            WorkspacePageField.NudgeX => _GridNudgeStepX,
            WorkspacePageField.NudgeY => _GridNudgeStepY,
            WorkspacePageField.GridX => _GridStepX,
            WorkspacePageField.GridY => _GridStepY,
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };

        /// <summary>
        /// Equals on the boxed values compares by value, so two boxed doubles of 100 are equal;
        /// null equals only null.
        /// </summary>
        internal bool PageFieldValueEquals(object before, object current) => Equals(before, current);

        /// <summary>
        /// Writes recorded page fields back, with notification but without a new undo record; the
        /// caller records the current values first.
        /// </summary>
        internal void RestorePageFields(IReadOnlyDictionary<WorkspacePageField, object> values, WorkingContext gridContext)
        {
            // Each field is written independently, so the dictionary's order does not change the
            // final state.
            foreach (var (field, value) in values)
                WritePageField(field, value);
        }

        private void WritePageField(WorkspacePageField field, object value)
        {
            // Each value must be boxed as exactly the field's type (double, or RulerUnits for
            // RulerUnit), or the unboxing cast throws InvalidCastException; an unknown field is
            // ignored. Grid steps go through SetGridField so GridChanged fires; the rest use
            // SetField.
            switch (field)
            {
                case WorkspacePageField.OriginX: SetField(ref _LimitRectOriginX, (double)value, nameof(LimitRectOriginX)); break;
                case WorkspacePageField.OriginY: SetField(ref _LimitRectOriginY, (double)value, nameof(LimitRectOriginY)); break;
                case WorkspacePageField.Width: SetField(ref _LimitRectWidth, (double)value, nameof(LimitRectWidth)); break;
                case WorkspacePageField.Height: SetField(ref _LimitRectHeight, (double)value, nameof(LimitRectHeight)); break;
                case WorkspacePageField.RulerUnit: SetField(ref _RulerUnit, (RulerUnits)value, nameof(RulerUnit)); break;
                case WorkspacePageField.NudgeX: SetField(ref _GridNudgeStepX, (double)value, nameof(GridNudgeStepX)); break;
                case WorkspacePageField.NudgeY: SetField(ref _GridNudgeStepY, (double)value, nameof(GridNudgeStepY)); break;
                case WorkspacePageField.GridX: SetGridField(ref _GridStepX, (double)value, nameof(GridStepX)); break;
                case WorkspacePageField.GridY: SetGridField(ref _GridStepY, (double)value, nameof(GridStepY)); break;
            }
        }

        /// <summary>
        /// Applies the set fields of a page edit as one undoable change. Sizes and steps must be
        /// finite and positive, origins finite; a bad field throws ArgumentException naming it and
        /// nothing is applied. Returns whether anything changed; the caller commits.
        /// </summary>
        public bool ApplyPageEdit(WorkspacePageEdit edit)
        {
            ArgumentNullException.ThrowIfNull(edit);
            // Validated values are collected first and nothing is written until every field has
            // passed, so a throw leaves the workspace untouched.
            var values = new Dictionary<WorkspacePageField, object>();
            // A null field is left out of the edit; a present one must be finite and, when
            // positive is set, above zero. For example, Width 0 or NaN throws naming Width.
            void Finite(WorkspacePageField field, double? value, string name, bool positive)
            {
                if (value is not double v)
                    return;
                if (!double.IsFinite(v) || (positive && v <= 0))
                    throw new ArgumentOutOfRangeException(name);
                values[field] = v;
            }
            Finite(WorkspacePageField.OriginX, edit.OriginX, nameof(edit.OriginX), false);
            Finite(WorkspacePageField.OriginY, edit.OriginY, nameof(edit.OriginY), false);
            Finite(WorkspacePageField.Width, edit.Width, nameof(edit.Width), true);
            Finite(WorkspacePageField.Height, edit.Height, nameof(edit.Height), true);
            // An explicit NudgeX wins; otherwise UniformFineStep fills in. UniformFineStep 0.5
            // with NudgeY 0.2 gives X 0.5 and Y 0.2.
            Finite(WorkspacePageField.NudgeX, edit.NudgeX ?? edit.UniformFineStep, nameof(edit.NudgeX), true);
            Finite(WorkspacePageField.NudgeY, edit.NudgeY ?? edit.UniformFineStep, nameof(edit.NudgeY), true);
            Finite(WorkspacePageField.GridX, edit.GridX, nameof(edit.GridX), true);
            Finite(WorkspacePageField.GridY, edit.GridY, nameof(edit.GridY), true);
            if (edit.RulerUnit is RulerUnits unit)
            {
                // Rejects cast numbers outside the enum, such as (RulerUnits)2.
                if (!Enum.IsDefined(unit))
                    throw new ArgumentOutOfRangeException(nameof(edit.RulerUnit));
                values[WorkspacePageField.RulerUnit] = unit;
            }

            // Keeps only fields whose value differs from the current one; Width 100 on a 100-wide
            // page is dropped. An edit with no real change returns false and records no undo.
            var changed = values.Where(pair => !Equals(ReadPageField(pair.Key, default), pair.Value)).ToArray();
            if (changed.Length == 0)
                return false;
            // Recorded before any write, while the fields still hold their old values, and only
            // for the changed fields.
            Model?.UndoHandler.AddWorkspacePageChange(this, changed.Select(pair => pair.Key), default);
            // Writes through WritePageField, so changed grid steps also raise GridChanged.
            foreach (var (field, value) in changed)
                WritePageField(field, value);
            // Marks unsaved once more after all writes; committing the undo step is left to the
            // caller.
            Model?.MarkAsUnsaved();
            return true;
        }

        #endregion

        #region Grid and nudge

        [SerializeMember]
        public bool GridEnabled
        {
            get => _GridEnabled;
            // Grid setters use SetGridField, so GridChanged fires besides PropertyChanged.
            set => SetGridField(ref _GridEnabled, value);
        }

        [SerializeMember]
        public GridTypes GridType
        {
            get => _GridType;
            set => SetGridField(ref _GridType, value);
        }

        [SerializeMember]
        public double GridStepX
        {
            get => _GridStepX;
            set => SetGridField(ref _GridStepX, value);
        }

        [SerializeMember]
        public double GridStepY
        {
            get => _GridStepY;
            set => SetGridField(ref _GridStepY, value);
        }

        /// <summary>
        /// The step snapping rounds to: the finer of the two grid steps.
        /// </summary>
        public double GridStep => Math.Min(_GridStepX, _GridStepY);

        /// <summary>
        /// Snaps to the grid even while the grid is hidden.
        /// </summary>
        [SerializeMember]
        public bool GridSnapOverride
        {
            get => _GridSnapOverride;
            set => SetGridField(ref _GridSnapOverride, value);
        }

        [SerializeMember]
        public bool KeyboardNudgeEnabled
        {
            get => _KeyboardNudgeEnabled;
            // Nudge settings use plain SetField and raise no GridChanged.
            set => SetField(ref _KeyboardNudgeEnabled, value);
        }

        [SerializeMember]
        public double GridNudgeStepX
        {
            get => _GridNudgeStepX;
            set => SetField(ref _GridNudgeStepX, value);
        }

        [SerializeMember]
        public double GridNudgeStepY
        {
            get => _GridNudgeStepY;
            set => SetField(ref _GridNudgeStepY, value);
        }

        [SerializeMember]
        public bool UseDirectionalNudge
        {
            get => _UseDirectionalNudge;
            set => SetField(ref _UseDirectionalNudge, value);
        }

        /// <summary>
        /// The step one arrow key moves along X: the X nudge step, or the Y one for both axes when
        /// nudging is not directional.
        /// </summary>
        public double EffectiveNudgeX => _GridNudgeStepX;

        /// <summary>
        /// With directional nudge off, both axes use the X step: with X 0.1 and Y 0.5 each axis
        /// moves 0.1; with it on, Y moves 0.5.
        /// </summary>
        public double EffectiveNudgeY => _UseDirectionalNudge ? _GridNudgeStepY : _GridNudgeStepX;

        #endregion

        #region Guides

        [SerializeMember]
        public double[] HorizontalGuides
        {
            get => _HorizontalGuides;
            // Each setter keeps the other direction as it is; the assigned array itself is stored,
            // not copied.
            set => SetGuides(value, _VerticalGuides);
        }

        [SerializeMember]
        public double[] VerticalGuides
        {
            get => _VerticalGuides;
            set => SetGuides(_HorizontalGuides, value);
        }

        /// <summary>
        /// Fresh lists copied from the arrays, so changes to them do not touch the workspace until
        /// they are passed to InstallPreparedGuides.
        /// </summary>
        internal (List<double> Horizontal, List<double> Vertical) PreparedGuides => (new List<double>(_HorizontalGuides), new List<double>(_VerticalGuides));

        /// <summary>
        /// Installs guide lists without notification; PublishPreparedGuides raises it.
        /// </summary>
        internal void InstallPreparedGuides(IEnumerable<double> horizontal, IEnumerable<double> vertical)
        {
            // Null lists become empty arrays; nothing is compared or raised here, so listeners are
            // out of step until PublishPreparedGuides runs.
            _HorizontalGuides = horizontal?.ToArray() ?? Array.Empty<double>();
            _VerticalGuides = vertical?.ToArray() ?? Array.Empty<double>();
        }

        internal void PublishPreparedGuides(Action<Action> run)
        {
            // Each notification is handed to run, which decides when it executes; all three are
            // sent whether or not the guides changed, in the order horizontal, vertical,
            // GuidesChanged.
            run(() => RaisePropertyChanged(nameof(HorizontalGuides)));
            run(() => RaisePropertyChanged(nameof(VerticalGuides)));
            run(() => GuidesChanged?.Invoke(this));
        }

        /// <summary>
        /// Takes the guides of an import; a null list leaves that direction as it is.
        /// </summary>
        public void ApplyImportedGuides(double[] horizontal, double[] vertical)
        {
            // Both null means there is nothing to import, so it returns without marking unsaved.
            if (horizontal == null && vertical == null)
                return;
            SetGuides(horizontal ?? _HorizontalGuides, vertical ?? _VerticalGuides);
            // Runs even when the imported lists equal the current ones.
            Model?.MarkAsUnsaved();
        }

        /// <summary>
        /// Appends at the end; duplicates are kept, because nothing here checks for an existing
        /// guide at the value.
        /// </summary>
        public void AddHorizontalGuide(double value) => SetGuides(_HorizontalGuides.Append(value).ToArray(), _VerticalGuides);

        public void AddVerticalGuide(double value) => SetGuides(_HorizontalGuides, _VerticalGuides.Append(value).ToArray());

        public void RemoveHorizontalGuide(double value)
        {
            // Exact match on the value, so only the first equal guide is removed and a value off
            // by rounding removes nothing.
            int index = Array.IndexOf(_HorizontalGuides, value);
            if (index >= 0 && index < _HorizontalGuides.Length)
                SetGuides(_HorizontalGuides.Where((_, i) => i != index).ToArray(), _VerticalGuides);
        }

        public void RemoveVerticalGuide(double value)
        {
            int index = Array.IndexOf(_VerticalGuides, value);
            if (index >= 0 && index < _VerticalGuides.Length)
                SetGuides(_HorizontalGuides, _VerticalGuides.Where((_, i) => i != index).ToArray());
        }

        /// <summary>
        /// Starts moving the guide at the value (or a new one there); UpdateDragGuide moves it and
        /// EndDragGuide ends the drag.
        /// </summary>
        public void BeginDragGuide(bool horizontal, double value)
        {
            var guides = horizontal ? _HorizontalGuides : _VerticalGuides;
            // Matches within 1e-9, so a value with tiny rounding error still finds its guide;
            // among equal guides the first is taken.
            int index = Array.FindIndex(guides, g => Math.Abs(g - value) <= 1e-9);
            if (index < 0)
            {
                if (horizontal) AddHorizontalGuide(value); else AddVerticalGuide(value);
                // The new guide was appended, so it is the last entry.
                index = (horizontal ? _HorizontalGuides : _VerticalGuides).Length - 1;
            }
            _DraggedGuide = (horizontal, index);
        }

        public void UpdateDragGuide(double value)
        {
            // Does nothing when no drag is running.
            if (_DraggedGuide is not var (horizontal, index))
                return;
            // Cloned so SetGuides gets a new array; writing into the live array would make
            // SequenceEqual compare it with itself, find no change and raise nothing.
            var guides = (double[])(horizontal ? _HorizontalGuides : _VerticalGuides).Clone();
            // Returns if the list has shrunk since BeginDragGuide, for example after a removal.
            if (index >= guides.Length)
                return;
            guides[index] = value;
            if (horizontal) SetGuides(guides, _VerticalGuides); else SetGuides(_HorizontalGuides, guides);
        }

        public void EndDragGuide()
        {
            // Only clears the drag state; the guide keeps its last value and no extra event is
            // raised.
            _DraggedGuide = null;
        }

        /// <summary>
        /// True between BeginDragGuide and EndDragGuide.
        /// </summary>
        public bool IsDraggingGuide => _DraggedGuide != null;

        private void SetGuides(double[] horizontal, double[] vertical)
        {
            // Null means no guides in that direction.
            horizontal ??= Array.Empty<double>();
            vertical ??= Array.Empty<double>();
            // Change is judged by content, so assigning an equal array raises nothing, though the
            // new array is still stored.
            bool h = !horizontal.SequenceEqual(_HorizontalGuides);
            bool v = !vertical.SequenceEqual(_VerticalGuides);
            _HorizontalGuides = horizontal;
            _VerticalGuides = vertical;
            if (h) RaisePropertyChanged(nameof(HorizontalGuides));
            if (v) RaisePropertyChanged(nameof(VerticalGuides));
            // PropertyChanged fires even during deserialization, but GuidesChanged only outside
            // it.
            if ((h || v) && !IsDeserializing)
                GuidesChanged?.Invoke(this);
        }

        #endregion

        #region Display and behaviour options

        /// <summary>
        /// Display and behaviour options use plain SetField: notification and unsaved mark, no
        /// undo.
        /// </summary>
        [SerializeMember] public bool ObjectInfoEnabled { get => _ObjectInfoEnabled; set => SetField(ref _ObjectInfoEnabled, value); }
        [SerializeMember] public int ObjectInfoDelayMs { get => _ObjectInfoDelayMs; set => SetField(ref _ObjectInfoDelayMs, value); }
        [SerializeMember] public int ObjectInfoDurationMs { get => _ObjectInfoDurationMs; set => SetField(ref _ObjectInfoDurationMs, value); }
        [SerializeMember] public Color ObjectInfoBackground { get => _ObjectInfoBackground; set => SetField(ref _ObjectInfoBackground, value); }
        [SerializeMember] public bool ObjectInfoShade { get => _ObjectInfoShade; set => SetField(ref _ObjectInfoShade, value); }
        [SerializeMember] public bool ShowWorkspace { get => _ShowWorkspace; set => SetField(ref _ShowWorkspace, value); }
        [SerializeMember] public bool ShowCenterCross { get => _ShowCenterCross; set => SetField(ref _ShowCenterCross, value); }
        [SerializeMember] public bool ShowCenterMark { get => _ShowCenterMark; set => SetField(ref _ShowCenterMark, value); }
        [SerializeMember] public double PasteOffsetX { get => _PasteOffsetX; set => SetField(ref _PasteOffsetX, value); }
        [SerializeMember] public double PasteOffsetY { get => _PasteOffsetY; set => SetField(ref _PasteOffsetY, value); }
        [SerializeMember] public double KeyboardCoarseRatio { get => _KeyboardCoarseRatio; set => SetField(ref _KeyboardCoarseRatio, value); }
        [SerializeMember] public double KeyboardRotateAngle { get => _KeyboardRotateAngle; set => SetField(ref _KeyboardRotateAngle, value); }
        [SerializeMember] public int? PlaceOriginIndex { get => _PlaceOriginIndex; set => SetField(ref _PlaceOriginIndex, value); }
        [SerializeMember] public double PlaceOriginX { get => _PlaceOriginX; set => SetField(ref _PlaceOriginX, value); }
        [SerializeMember] public double PlaceOriginY { get => _PlaceOriginY; set => SetField(ref _PlaceOriginY, value); }
        [SerializeMember] public bool AutoBackupEnabled { get => _AutoBackupEnabled; set => SetField(ref _AutoBackupEnabled, value); }
        [SerializeMember] public int AutoBackupIntervalMinutes { get => _AutoBackupIntervalMinutes; set => SetField(ref _AutoBackupIntervalMinutes, value); }
        [SerializeMember] public Color BackgroundColor { get => _BackgroundColor; set => SetField(ref _BackgroundColor, value); }
        [SerializeMember] public Color WorkspaceColor { get => _WorkspaceColor; set => SetField(ref _WorkspaceColor, value); }
        [SerializeMember] public Color XAxisColor { get => _XAxisColor; set => SetField(ref _XAxisColor, value); }
        [SerializeMember] public Color YAxisColor { get => _YAxisColor; set => SetField(ref _YAxisColor, value); }
        [SerializeMember] public Color AuxiliaryColor { get => _AuxiliaryColor; set => SetField(ref _AuxiliaryColor, value); }
        /// <summary>
        /// GridColor alone in this group uses SetGridField, so a colour change also raises
        /// GridChanged.
        /// </summary>
        [SerializeMember] public Color GridColor { get => _GridColor; set => SetGridField(ref _GridColor, value); }

        /// <summary>
        /// The input bits (1-based mask) the controller has; ports outside it are greyed.
        /// </summary>
        [SerializeMember] public ushort AllowedInputMask { get => _AllowedInputMask; set => SetField(ref _AllowedInputMask, value); }
        [SerializeMember] public ushort AllowedOutputMask { get => _AllowedOutputMask; set => SetField(ref _AllowedOutputMask, value); }

        /// <summary>
        /// Defaults for the options above; colours are given as three float components.
        /// </summary>
        private bool _ObjectInfoEnabled = true;
        private int _ObjectInfoDelayMs = 1000;
        private int _ObjectInfoDurationMs = 5000;
        private Color _ObjectInfoBackground = new(1f, 1f, 0.5019608f);
        private bool _ObjectInfoShade = true;
        private bool _ShowWorkspace = true;
        private bool _ShowCenterCross = true;
        private bool _ShowCenterMark;
        private double _PasteOffsetX;
        private double _PasteOffsetY;
        private double _KeyboardCoarseRatio = 10;
        private double _KeyboardRotateAngle = 90;
        private int? _PlaceOriginIndex;
        private double _PlaceOriginX;
        private double _PlaceOriginY;
        private bool _AutoBackupEnabled;
        private int _AutoBackupIntervalMinutes = 10;
        private Color _BackgroundColor = new(1f, 1f, 1f);
        private Color _WorkspaceColor = new(0.9f, 0.9f, 0.9f);
        private Color _XAxisColor = new(1f, 0f, 0f);
        private Color _YAxisColor = new(0f, 0.6f, 0f);
        private Color _AuxiliaryColor = new(0f, 0.5f, 1f);
        private Color _GridColor = new(0.75f, 0.75f, 0.75f);
        /// <summary>
        /// 0xFFFF sets every bit of the ushort, so by default the masks exclude nothing.
        /// </summary>
        private ushort _AllowedInputMask = 0xFFFF;
        private ushort _AllowedOutputMask = 0xFFFF;

        #endregion

        /// <summary>
        /// Shared by every setter: a value equal by the default EqualityComparer returns false with
        /// no event. Otherwise it stores the value, raises PropertyChanged with the calling
        /// property's name and marks the model unsaved unless deserializing. Returns whether the
        /// value changed.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            RaisePropertyChanged(propertyName);
            if (!IsDeserializing)
                Model?.MarkAsUnsaved();
            return true;
        }

        /// <summary>
        /// Behaves exactly like SetField; undo for page fields comes only through ApplyPageEdit.
        /// </summary>
        private void SetPageField(ref double field, double value, [CallerMemberName] string propertyName = "")
        {
            SetField(ref field, value, propertyName);
        }

        private void SetGridField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            // GridChanged fires only on a real change and never while deserializing.
            if (SetField(ref field, value, propertyName) && !IsDeserializing)
                GridChanged?.Invoke(this);
        }

        public void Dispose()
        {
            // Dropping the handlers releases subscribers; clearing the list leaves the workspace
            // with no viewports.
            GridChanged = null;
            GuidesChanged = null;
            _Viewports.Clear();
        }
    }

    /// <summary>
    /// The page fields ApplyPageEdit writes and the undo history restores.
    /// </summary>
    public enum WorkspacePageField
    {
        /// <summary>
        /// ReadPageField and WritePageField switch on each member; a new member needs a case in
        /// both, or reading throws and writing silently ignores it.
        /// </summary>
        OriginX,
        OriginY,
        Width,
        Height,
        RulerUnit,
        NudgeX,
        NudgeY,
        GridX,
        GridY
    }

    /// <summary>
    /// The coordinate frame an editor's grid works in: the workspace page or the edited shape.
    /// </summary>
    public enum WorkingContext
    {
        Global,
        Local
    }

    /// <summary>
    /// The camera of one view on a workspace.
    /// </summary>
    [SerializeType]
    public class Viewport : BaseObject
    {
        /// <summary>
        /// The default camera looks from 100 units up Z toward the origin, so the view direction is
        /// (0,0,-1).
        /// </summary>
        private Pnt _EyePoint = new(0, 0, 100);
        private Pnt _TargetPoint = Pnt.Origin;
        private double _Twist;
        private double _Scale = 1;

        [SerializeMember]
        public Pnt EyePoint
        {
            get => _EyePoint;
            // Viewport setters raise PropertyChanged on every assignment, even of an equal value,
            // and mark nothing unsaved.
            set { _EyePoint = value; RaisePropertyChanged(); }
        }

        [SerializeMember]
        public Pnt TargetPoint
        {
            get => _TargetPoint;
            set { _TargetPoint = value; RaisePropertyChanged(); }
        }

        [SerializeMember]
        public double Twist
        {
            get => _Twist;
            set { _Twist = value; RaisePropertyChanged(); }
        }

        [SerializeMember]
        public double Scale
        {
            get => _Scale;
            set { _Scale = value; RaisePropertyChanged(); }
        }

        /// <summary>
        /// The direction from the eye to the target.
        /// </summary>
        public Dir GetViewDirection() => new Dir(new Vec(_EyePoint, _TargetPoint));
    }
}
