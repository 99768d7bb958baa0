using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// The placement inputs of a body page: position X, Y, Z and the rotation about Z of the page's
    /// transform target. Typed values stay pending until the page applies them
    /// (TryApplyPendingChanges). While a shape page has taken over the apply (EnableCurveDraft), the
    /// pending placement becomes part of that page's prepared edit instead: the page captures it
    /// (TryCaptureCurveDraft), prepares its parts with it and accepts it once applied.
    /// </summary>
    public class TransformablePropertyGroup : UserControl
    {
        private const string DraftKeyPrefix = "Transform.";

        private readonly ValueEditBox[] _Inputs;
        private readonly double?[] _Pending = new double?[4];
        private BodyPropertyPanel _Host;
        private ITransformable _Target;
        private (Body Body, Shape Shape, Workspace Workspace)? _CurveDraft;
        private int _Revision;
        private int _PreparedCaptures;
        private bool _Loading;

        public TransformablePropertyGroup()
        {
            _Inputs = new[]
            {
                new ValueEditBox { Units = ValueUnits.Length },
                new ValueEditBox { Units = ValueUnits.Length },
                new ValueEditBox { Units = ValueUnits.Length },
                new ValueEditBox { Units = ValueUnits.Angle },
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            string[] labels = { "X", "Y", "Z", "∠" };
            for (int i = 0; i < _Inputs.Length; i++)
            {
                int index = i;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock { Text = labels[i], Margin = new Thickness(2, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(label, i);
                Grid.SetRow(_Inputs[i], i);
                Grid.SetColumn(_Inputs[i], 1);
                _Inputs[i].Margin = new Thickness(2);
                _Inputs[i].LostKeyboardFocus += (_, _) => _ReadInput(index);
                _Inputs[i].KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter)
                        _ReadInput(index);
                };
                grid.Children.Add(label);
                grid.Children.Add(_Inputs[i]);
            }
            Content = grid;
            Loaded += (_, _) => _AttachHost();
            Unloaded += (_, _) => _DetachHost();
        }

        /// <summary>
        /// Keeps pending values when the target reports a change (a shape refresh) instead of
        /// loading the model's values over them.
        /// </summary>
        public bool PreservePendingOnShapeRefresh { get; set; }

        /// <summary>
        /// True while a shape page owns the apply and the user typed a placement.
        /// </summary>
        public bool HasCurveInputDraft => _CurveDraft != null && _HasPending;

        /// <summary>
        /// True while a captured placement has been prepared and not yet accepted or dropped.
        /// </summary>
        public bool HasPreparedCurveDraft => _PreparedCaptures > 0;

        private bool _HasPending => _Pending.Any(value => value.HasValue);

        #region Target

        private void _AttachHost()
        {
            var host = _FindHost();
            if (ReferenceEquals(host, _Host))
                return;
            _DetachHost();
            _Host = host;
            if (_Host != null)
                _Host.PropertyChanged += _Host_PropertyChanged;
            _SetTarget(_Host?.TransformTarget);
        }

        private void _DetachHost()
        {
            if (_Host != null)
                _Host.PropertyChanged -= _Host_PropertyChanged;
            _Host = null;
            _SetTarget(null);
        }

        private BodyPropertyPanel _FindHost()
        {
            DependencyObject node = this;
            while (node != null && node is not BodyPropertyPanel)
                node = LogicalTreeHelper.GetParent(node) ?? VisualTreeHelper.GetParent(node);
            return node as BodyPropertyPanel;
        }

        private void _Host_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BodyPropertyPanel.TransformTarget))
                _SetTarget(_Host?.TransformTarget);
        }

        private void _SetTarget(ITransformable target)
        {
            if (ReferenceEquals(target, _Target))
                return;
            if (_Target != null)
                _Target.PropertyChanged -= _Target_PropertyChanged;
            _Target = target;
            if (_Target != null)
                _Target.PropertyChanged += _Target_PropertyChanged;
            _ClearPending();
            RefreshFromModel();
        }

        private void _Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PreservePendingOnShapeRefresh && _HasPending)
                return;
            RefreshFromModel();
        }

        #endregion

        #region Values

        private double _ModelValue(int index)
        {
            if (_Target == null)
                return 0;
            var position = _Target.Position;
            switch (index)
            {
                case 0: return position.X;
                case 1: return position.Y;
                case 2: return position.Z;
                default:
                    double z = 0, y = 0, x = 0;
                    _Target.Rotation.GetEulerAngles(EulerSequence.Intrinsic_ZYX, ref z, ref y, ref x);
                    return z.ToDeg();
            }
        }

        private double _Value(int index) => _Pending[index] ?? _ModelValue(index);

        private void _ReadInput(int index)
        {
            if (_Loading || _Target == null || _Inputs[index].EvaluationError)
                return;
            double value = _Inputs[index].Value;
            double? pending = Math.Abs(value - _ModelValue(index)) < 1e-9 ? null : value;
            if (_Pending[index] == pending)
                return;
            _Pending[index] = pending;
            _Revision++;
        }

        private void _ClearPending()
        {
            if (!_HasPending)
                return;
            Array.Clear(_Pending);
            _Revision++;
        }

        /// <summary>
        /// Shows the target's placement, keeping the pending values.
        /// </summary>
        public void RefreshFromModel()
        {
            _Loading = true;
            try
            {
                for (int i = 0; i < _Inputs.Length; i++)
                    _Inputs[i].Value = _Value(i);
                IsEnabled = _Target != null;
            }
            finally
            {
                _Loading = false;
            }
        }

        /// <summary>
        /// Takes the text still being typed into the pending values; false when a box cannot be
        /// evaluated.
        /// </summary>
        public bool TryCommitModelInputs()
        {
            for (int i = 0; i < _Inputs.Length; i++)
            {
                _Inputs[i].TryCommitPendingText();
                if (_Inputs[i].EvaluationError)
                    return false;
                _ReadInput(i);
            }
            return true;
        }

        /// <summary>
        /// Writes the pending placement to the target (recorded for undo by the target), unless a
        /// shape page owns the apply.
        /// </summary>
        public bool TryApplyPendingChanges()
        {
            if (_Target == null)
                return false;
            if (_CurveDraft != null || !_HasPending)
                return true;
            var (position, rotation) = _PendingPlacement();
            _ClearPending();
            _Target.Position = position;
            _Target.Rotation = rotation;
            RefreshFromModel();
            return true;
        }

        private (Pnt Position, Quaternion Rotation) _PendingPlacement()
        {
            var position = new Pnt(_Value(0), _Value(1), _Value(2));
            var rotation = _Target.Rotation;
            if (_Pending[3].HasValue)
            {
                double z = 0, y = 0, x = 0;
                rotation.GetEulerAngles(EulerSequence.Intrinsic_ZYX, ref z, ref y, ref x);
                rotation.SetEulerAngles(EulerSequence.Intrinsic_ZYX, Maths.DegreesToRadians(_Pending[3].Value), y, x);
            }
            return (position, rotation);
        }

        #endregion

        #region Curve draft

        /// <summary>
        /// A shape page takes over the apply: the pending placement goes into its prepared edit.
        /// </summary>
        public void EnableCurveDraft(Body body, Shape shape, Workspace workspace)
        {
            _CurveDraft = (body, shape, workspace);
        }

        public void DisableCurveDraft()
        {
            if (_CurveDraft == null)
                return;
            _CurveDraft = null;
            _ClearPending();
            RefreshFromModel();
        }

        /// <summary>
        /// Drops the typed placement and shows the target's again.
        /// </summary>
        public void ResetCurveDraft()
        {
            _ClearPending();
            RefreshFromModel();
        }

        /// <summary>
        /// True when the inputs are this group's boxes while a shape page owns the apply, so
        /// their edits are not committed one by one.
        /// </summary>
        public bool OwnsCurveDraftInput(object targetObject)
        {
            return _CurveDraft != null && targetObject is ValueEditBox box && _Inputs.Contains(box);
        }

        /// <summary>
        /// Where a point of the shape (in its own plane) lands with the pending placement; false
        /// when nothing is pending.
        /// </summary>
        public bool TryReadCurveDraftPoint(Pnt2d localPoint, out double x, out double y)
        {
            x = y = 0;
            if (_CurveDraft == null || _Target == null || !_HasPending)
                return false;
            var (position, rotation) = _PendingPlacement();
            var world = new Pnt(localPoint.X, localPoint.Y, 0).Transformed(new Trsf(rotation, position.ToVec()));
            x = world.X;
            y = world.Y;
            return true;
        }

        /// <summary>
        /// The pending position; false when no position is pending.
        /// </summary>
        public bool TryReadCurveDraftCenter(out double x, out double y)
        {
            x = _Value(0);
            y = _Value(1);
            return _CurveDraft != null && (_Pending[0].HasValue || _Pending[1].HasValue);
        }

        /// <summary>
        /// True while a shape page owns the apply and the group has a target, so its placement can
        /// go into that page's prepared edit.
        /// </summary>
        public bool CanPrepareCurveDraft => _CurveDraft != null && _Target != null;

        /// <summary>
        /// True when every box of the group evaluates, so the page's own (legacy) apply can take
        /// the typed values.
        /// </summary>
        public bool ValidateLegacyCurveDraft()
        {
            return _Inputs.All(input => !input.EvaluationError);
        }

        /// <summary>
        /// The oriented width and height of the target (in the workspace's display unit); null when
        /// neither the target nor the draft shape has dimensions. Setting one resizes the target,
        /// keeping the other.
        /// </summary>
        public double? SizeX
        {
            get => _TryGetSize(out double width, out _) ? _ToDisplay(width) : null;
            set => _SetSize(value, null);
        }

        public double? SizeY
        {
            get => _TryGetSize(out _, out double height) ? _ToDisplay(height) : null;
            set => _SetSize(null, value);
        }

        private bool _TryGetSize(out double width, out double height)
        {
            width = height = 0;
            if (_Target is IPropertyTransformTarget target)
                return target.TryGetOrientedDimensions(out width, out height);
            if (_CurveDraft?.Shape is IResizableShape shape)
            {
                shape.GetDimensions(out width, out height);
                return true;
            }
            return false;
        }

        private void _SetSize(double? width, double? height)
        {
            if ((width == null && height == null) || !_TryGetSize(out double currentWidth, out double currentHeight))
                return;
            double newWidth = width.HasValue ? _FromDisplay(width.Value) : currentWidth;
            double newHeight = height.HasValue ? _FromDisplay(height.Value) : currentHeight;
            if (_Target is IPropertyTransformTarget target)
            {
                if (target.TrySetOrientedDimensions(newWidth, newHeight))
                    target.NotifyShapeGeometryChanged();
            }
            else if (_CurveDraft?.Shape is IResizableShape shape)
                shape.SetDimensions(newWidth, newHeight);
        }

        private bool _IsInch => (_CurveDraft?.Workspace ?? InteractiveContext.Current?.Workspace)?.RulerUnit == Workspace.RulerUnits.Inch;

        private double _ToDisplay(double millimeters) => _IsInch ? millimeters / 25.4 : millimeters;

        private double _FromDisplay(double value) => _IsInch ? value * 25.4 : value;

        public bool TryCaptureCurveDraft(out CurveTransformCapture capture)
        {
            return TryCaptureCurveDraft(out capture, out _);
        }

        /// <summary>
        /// Captures the pending placement for a shape page's prepared edit; false (naming the
        /// field) when a box cannot be evaluated or no shape page owns the apply.
        /// </summary>
        public bool TryCaptureCurveDraft(out CurveTransformCapture capture, out string field)
        {
            capture = null;
            field = null;
            if (_CurveDraft is not { } draft || _Target == null)
                return false;
            for (int i = 0; i < _Inputs.Length; i++)
            {
                if (_Inputs[i].EvaluationError)
                {
                    field = i < 3 ? "Position" : "Rotation";
                    return false;
                }
            }
            var (position, rotation) = _PendingPlacement();
            capture = new CurveTransformCapture(this, draft.Body, draft.Shape, _HasPending, position, rotation);
            return true;
        }

        /// <summary>
        /// True while the capture was taken from this group and still holds.
        /// </summary>
        public bool CurveTransformDraftMatches(CurveTransformCapture capture)
        {
            return capture != null && capture.IsFrom(this) && capture.IsCurrent;
        }

        /// <summary>
        /// Apply-all for a shape page: its prepared edit covers the pending placement, so the rest
        /// of the group is clean while nothing is typed outside the draft.
        /// </summary>
        public bool TryCaptureApplyAllCurveRemainder(out ApplyAllCleanTransform remainder, out string reason)
        {
            remainder = null;
            reason = null;
            if (_Inputs.Any(input => input.EvaluationError))
            {
                reason = "Transform";
                return false;
            }
            remainder = new ApplyAllCleanTransform(this);
            return true;
        }

        /// <summary>
        /// Apply-all for the body page: the group takes part only while it holds nothing pending.
        /// </summary>
        public bool TryCaptureApplyAllClean(out ApplyAllCleanTransform transform, out string reason)
        {
            transform = null;
            reason = null;
            if (_HasPending || _Inputs.Any(input => input.EvaluationError))
            {
                reason = "Transform";
                return false;
            }
            transform = new ApplyAllCleanTransform(this);
            return true;
        }

        /// <summary>
        /// The placement captured from the group for a shape page's prepared edit.
        /// </summary>
        public sealed class CurveTransformCapture : IDisposable
        {
            private readonly TransformablePropertyGroup _Group;
            private readonly Body _Body;
            private readonly Shape _Shape;
            private readonly bool _HasPlacement;
            private readonly Pnt _Position;
            private readonly Quaternion _Rotation;
            private readonly int _Revision;
            private readonly Pnt _TargetPosition;
            private readonly Quaternion _TargetRotation;
            private bool _Prepared;

            internal CurveTransformCapture(TransformablePropertyGroup group, Body body, Shape shape, bool hasPlacement, Pnt position, Quaternion rotation)
            {
                _Group = group;
                _Body = body;
                _Shape = shape;
                _HasPlacement = hasPlacement;
                _Position = position;
                _Rotation = rotation;
                _Revision = group._Revision;
                _TargetPosition = group._Target.Position;
                _TargetRotation = group._Target.Rotation;
            }

            internal bool IsFrom(TransformablePropertyGroup group) => ReferenceEquals(_Group, group);

            /// <summary>
            /// True while nothing was typed in the group and the target was not moved since the
            /// capture.
            /// </summary>
            public bool IsCurrent =>
                _Group._Revision == _Revision &&
                _Group._Target != null &&
                _Group._Target.Position.IsEqual(_TargetPosition, 1e-9) &&
                _Group._Target.Rotation.IsEqual(_TargetRotation);

            /// <summary>
            /// The parts that place the body as captured. The page's own parts carry the shape's
            /// geometry; the other arguments are the values those parts propose, which the
            /// placement does not depend on.
            /// </summary>
            internal IReadOnlyList<PreparedObjectEditPart> PrepareParts(Model owner, bool? closed = null, object codeValues = null,
                object textFields = null, object corners = null, double? centerX = null, double? centerY = null,
                object arcInspector = null, object round = null, object options = null, double? transformX = null, double? transformY = null)
            {
                if (!_Prepared)
                {
                    _Prepared = true;
                    _Group._PreparedCaptures++;
                }
                if (!_HasPlacement || _Body == null)
                    return Array.Empty<PreparedObjectEditPart>();
                return new[] { _Body.PreparePlacementEdit(owner, _Shape, _Position, _Rotation) };
            }

            /// <summary>
            /// The scope in which the prepared edit installs.
            /// </summary>
            public IDisposable Begin()
            {
                return _Body?.Model?.UndoHandler?.BeginPreparedObjectEdit() ?? new EmptyScope();
            }

            /// <summary>
            /// The prepared edit was applied: what was captured is no longer pending.
            /// </summary>
            public void Accept()
            {
                if (_Group._Revision == _Revision)
                    _Group._ClearPending();
                _Group.RefreshFromModel();
                Dispose();
            }

            public void Dispose()
            {
                if (!_Prepared)
                    return;
                _Prepared = false;
                _Group._PreparedCaptures--;
            }
        }

        /// <summary>
        /// The group's part of an apply-all: current while nothing is typed in the group.
        /// </summary>
        public sealed class ApplyAllCleanTransform
        {
            private readonly TransformablePropertyGroup _Group;
            private readonly int _Revision;

            internal ApplyAllCleanTransform(TransformablePropertyGroup group)
            {
                _Group = group;
                _Revision = group._Revision;
            }

            public bool IsCurrent => _Group._Revision == _Revision;

            public IDisposable Begin() => new EmptyScope();
        }

        private sealed class EmptyScope : IDisposable
        {
            public void Dispose()
            {
            }
        }

        #endregion

        #region Topology hand-over

        /// <summary>
        /// Keeps the pending placement in a page draft while the body's topology is rebuilt.
        /// </summary>
        internal void CaptureTopologyTransform(PropertyTopologyDraft draft)
        {
            for (int i = 0; i < _Pending.Length; i++)
                draft.Add(DraftKeyPrefix + i, _Pending[i] ?? double.NaN, _Pending[i].HasValue);
        }

        internal void RestoreTopologyTransform(PropertyTopologyDraft draft)
        {
            for (int i = 0; i < _Pending.Length; i++)
            {
                if (draft.Fields.TryGetValue(DraftKeyPrefix + i, out var field) && field.Token is double value && !double.IsNaN(value))
                    _Pending[i] = value;
            }
            _Revision++;
            RefreshFromModel();
        }

        /// <summary>
        /// The body's shape was replaced: the group follows the page's target again.
        /// </summary>
        internal void RefreshAfterTopologyHandoff(Body body)
        {
            _AttachHost();
            _SetTarget(_Host?.TransformTarget);
            RefreshFromModel();
        }

        #endregion
    }
}
