/*
 * Attaches a box-shaped gizmo action to a body, fitted to the body's bounds. Attach always starts
 * with an oriented box, registers the action with the owning editor, and listens for box-type
 * switches. Each switch recomputes the box and redraws the workspace. Detach unsubscribes, stops
 * the action, then disposes the last box geometry.
 */
using System;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Topology
{
    public sealed class Body3DStretchBox {
        private readonly BodyEditor _Owner;
        private readonly Body _Body;
        private Solid3DBoxAction _Action;

        public Body3DStretchBox(BodyEditor owner, Body body) {
            _Owner = owner;
            _Body = body;
        }

        /// <summary>
        /// A null body fails the Solid/MeshShape test. Beyond that, the viewport must not be locked
        /// to a plane, a workspace must exist, the body must not use the model selection colour,
        /// and it must be visible.
        /// </summary>
        public static bool IsApplicable(Body body) {
            InteractiveContext context = InteractiveContext.Current;
            if (body?.Shape is not Solid and not MeshShape
                || context?.ViewportController?.LockedToPlane == true)
                return false;

            WorkspaceController workspace = context?.WorkspaceController;
            return workspace != null
                && !workspace.UsesModelSelectionColor(body)
                && workspace.IsEntityVisibleInWorkspace(body);
        }

        public bool Attach() {
            // Repeated calls return true without creating a second action.
            if (_Action != null) return true;
            if (!_TryComputeBox(Solid3DBoxAction.BoundingBoxType.OBB,
                    out Pnt min, out Pnt max, out Trsf frameTransform)) return false;

            _Action = new Solid3DBoxAction(false, _Body, false);
            // On refusal the field is cleared so a later Attach can retry.
            if (!_Owner.StartGizmoAction(_Action)) { _Action = null; return false; }

            _Action.BoxTypeChanged += _BoxTypeChanged;
            _SetBox(min, max, frameTransform);
            return true;
        }

        public void Detach() {
            if (_Action == null) return;
            // The box is captured before the action is stopped, then disposed only after the
            // action is released.
            Bnd_Box box = _Action.Box;
            _Action.BoxTypeChanged -= _BoxTypeChanged;
            _Owner.StopGizmoAction(_Action);
            _Action = null;
            box?.Dispose();
        }

        /// <summary>返回包围盒角点及对应帧变换：OBB=局部Min/Max+Body变换帧；AABB=世界框+默认帧。</summary>
        private bool _TryComputeBox(Solid3DBoxAction.BoundingBoxType type,
            out Pnt min, out Pnt max, out Trsf frameTransform) {
            // Defaults for every failure return.
            min = Pnt.Origin;
            max = Pnt.Origin;
            frameTransform = default;

            // For meshes, OBB uses the local bounds in the body's frame. AABB transforms the eight
            // corners into world space and bounds them there.
            if (_Body.Shape is MeshShape mesh) {
                if (!mesh.TryGetLocalBounds(
                        out double lxMin, out double lxMax,
                        out double lyMin, out double lyMax,
                        out double lzMin, out double lzMax)) return false;

                if (type == Solid3DBoxAction.BoundingBoxType.OBB) {
                    min = new Pnt(lxMin, lyMin, lzMin);
                    max = new Pnt(lxMax, lyMax, lzMax);
                    frameTransform = _Body.GetTransformation();
                    return true;
                }

                Trsf tf = _Body.GetTransformation();
                using Bnd_Box acc = new();
                // Each bit of index picks min or max on one axis. For example, index 5 (binary
                // 101) gives (lxMax, lyMin, lzMax).
                for (int index = 0; index < 8; index++) {
                    Pnt local = new(
                        (index & 1) == 0 ? lxMin : lxMax,
                        (index & 2) == 0 ? lyMin : lyMax,
                        (index & 4) == 0 ? lzMin : lzMax);
                    acc.Add(local.Transformed(tf));
                }
                if (acc.IsVoid()) return false;
                min = acc.CornerMin();
                max = acc.CornerMax();
                return true;
            }

            if (_Body.Shape is not Solid solid) return false;
            if (type == Solid3DBoxAction.BoundingBoxType.OBB) {
                // The helper's box is disposed as soon as its corners have been read.
                if (!LightweightBoundsHelper.TryGetSolidLocalBox(solid, out Bnd_Box box)) return false;

                using (box) {
                    min = box.CornerMin();
                    max = box.CornerMax();
                }
                frameTransform = _Body.GetTransformation();
                return true;
            }

            // 世界AABB
            if (!LightweightBoundsHelper.TryGetSolidWorldBox(_Body, out Bnd_Box worldBox)) return false;

            using (worldBox) {
                min = worldBox.CornerMin();
                max = worldBox.CornerMax();
            }
            // World-space corners need no body frame, so the default transform is used.
            frameTransform = default;
            return true;
        }

        /// <summary>
        /// Uses the action's current box type. On failure the previous box is kept.
        /// </summary>
        public void UpdateBox() {
            if (_Action != null && _TryComputeBox(_Action.BoxType,
                out Pnt min, out Pnt max, out Trsf frameTransform))
                _SetBox(min, max, frameTransform);
        }

        /// <summary>
        /// Each extent is at least 1e-6, so a flat body with equal min.Z and max.Z gets a Z extent
        /// of 1e-6. The box sits at the origin, and min is moved into the placement as frame ×
        /// translation(min).
        /// </summary>
        private void _SetBox(Pnt min, Pnt max, Trsf frame) {
            Pnt extent = new(Math.Max(max.X - min.X, 1e-6),
                Math.Max(max.Y - min.Y, 1e-6), Math.Max(max.Z - min.Z, 1e-6));
            Trsf localOriginTransform = default;
            localOriginTransform.SetTranslation(min.ToVec());

            // _Action.Box is read before the call, so the old box is disposed after being
            // replaced.
            using (_Action.Box)
                _Action.SetBoxGeometry(new Bnd_Box(Pnt.Origin, extent), frame.Multiplied(localOriginTransform));
        }

        private void _BoxTypeChanged(Solid3DBoxAction sender, Solid3DBoxAction.BoundingBoxType type) {
            UpdateBox();
            // Redraw after the box has been recomputed for the new type.
            _Owner.WorkspaceController.Invalidate(false, false);
        }
    }
}
