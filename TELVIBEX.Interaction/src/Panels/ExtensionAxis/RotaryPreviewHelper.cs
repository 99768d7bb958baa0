/*
 * Rotates only the displayed transformation of a solid body and of the bodies engraved onto it,
 * leaving document geometry as it is. Begin picks the model: either the first solid among the
 * selected bodies, or the first solid visible body in the document. It then collects the visible
 * bodies whose 3D engraving targets that model and stores the model's bounding-box center in world
 * coordinates. Update sets a rotation about that center on each collected body's visual, and Reset
 * clears those transformations. Update and Reset do nothing until a Begin call succeeds, and Reset
 * is needed to restore the visuals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 在文档已有的 3D 基体上预览「假滚」：把基体及投影到其上的刻印用
    /// LocalTransformation 绕旋转轴改变显示矩阵；X/Y/Z 轴均按当前配置计算。
    /// </summary>
    internal sealed class RotaryPreviewHelper
    {
        private readonly ExtensionAxisConfig _config;
        /// <summary>
        /// Holds the model first, followed by its projected bodies; null whenever the helper is
        /// inactive.
        /// </summary>
        private List<Body> _bodies;
        private bool _active;
        /// <summary>
        /// World-space pivot computed once in Begin, so a model moved afterwards still turns about
        /// the earlier center.
        /// </summary>
        private Pnt _center;

        public RotaryPreviewHelper(ExtensionAxisConfig config)
        {
            _config = config;
        }

        public void Begin(bool selectMarkOnly)
        {
            // State is cleared first so a failed Begin leaves Update and Reset as no-ops.
            _active = false;
            _bodies = null;
            Body model = ResolveModelAndProjections(selectMarkOnly, out List<Body> bodies);
            if (model == null || bodies.Count == 0)
                return;

            var brep = model.Shape?.GetEngravingBRep();
            if (brep == null)
                return;

            // The local center is the midpoint of the shape's box; for example, x from 0 to 100
            // gives 50.
            var (xMin, yMin, zMin, xMax, yMax, zMax) = ExtensionAxisShapeTransform.ComputeBoundingBox(brep);
            var localCenter = new Pnt(
                (xMin + xMax) * 0.5,
                (yMin + yMax) * 0.5,
                (zMin + zMax) * 0.5);
            // Moved into document coordinates with the model's transformation, because
            // BuildRotation works in that frame.
            _center = localCenter.Transformed(model.GetTransformation());

            _bodies = bodies;
            _active = true;
        }

        public void Update(double angleDeg)
        {
            if (!_active)
                return;

            // Without a controller nothing changes, but the helper stays active for a later call.
            var controller = InteractiveContext.Current?.WorkspaceController;
            if (controller == null)
                return;

            // The same transform goes to every collected body so the engravings turn together with
            // the model.
            Trsf transform = BuildRotation(angleDeg, _center);
            foreach (Body body in _bodies)
            {
                var visual = controller.VisualObjects?.Get(body, false);
                if (visual == null)
                    continue;
                visual.SetLocalTransformation(transform);
            }
            // A single invalidate follows all visual changes rather than one per body.
            controller.Invalidate(false, false);
        }

        public void Reset()
        {
            if (!_active)
                return;

            var controller = InteractiveContext.Current?.WorkspaceController;
            if (controller != null && _bodies != null)
            {
                foreach (Body body in _bodies)
                {
                    var visual = controller.VisualObjects?.Get(body, false);
                    if (visual == null)
                        continue;
                    // A null local transformation removes the rotation, so the visual shows the
                    // body at its document placement again.
                    visual.SetLocalTransformation(null);
                }
                controller.Invalidate(false, false);
            }
            _active = false;
            _bodies = null;
        }

        /// <summary>
        /// 在文档坐标系中构造绕旋转轴、过模型包围盒中心的 Ax1 旋转。
        /// </summary>
        private Trsf BuildRotation(double angleDeg, Pnt centerWorld)
        {
            double angleRad = angleDeg * Math.PI / 180.0;

            // Any orientation other than X or Y, including unlisted values, rotates about Z.
            Dir axisDir = _config.RotaryAxisOrientation switch
            {
                RotaryAxisOrientation.X => Dir.DX,
                RotaryAxisOrientation.Y => Dir.DY,
                _ => Dir.DZ
            };

            Trsf transform = default;
            transform.SetRotation(new Ax1(centerWorld, axisDir), angleRad);
            return transform;
        }

        /// <summary>
        /// Returns null with an empty list when there is no document, no visible shaped body or no
        /// solid candidate; otherwise the list starts with the model.
        /// </summary>
        private static Body ResolveModelAndProjections(bool selectMarkOnly, out List<Body> bodies)
        {
            bodies = new List<Body>();

            var ctx = InteractiveContext.Current;
            if (ctx?.Document == null)
                return null;

            var docBodies = ctx.Document.OfType<Body>()
                .Where(b => b.IsVisible && b.Shape != null)
                .ToList();
            if (docBodies.Count == 0)
                return null;

            // 在"正常加工预览"场景下总是降级到全文档第一个 SolidBody。
            Body model;
            // In selection mode only selected, visible, shaped bodies are candidates, and an empty
            // selection yields null instead of a fallback.
            if (selectMarkOnly)
            {
                var picked = ctx.WorkspaceController?.Selection?.SelectedEntities?
                    .OfType<Body>()
                    .Where(b => b.IsVisible && b.Shape != null)
                    .ToList();
                model = picked?.FirstOrDefault(IsSolidBody);
            }
            else
            {
                model = docBodies.FirstOrDefault(IsSolidBody);
            }

            if (model == null)
                return null;

            Guid modelGuid = model.Guid;

            bodies.Add(model);

            // Candidates come only from visible shaped document bodies, so hidden engravings are
            // not rotated.
            foreach (Body body in docBodies)
            {
                if (ReferenceEquals(body, model))
                    continue;
                if (!IsProjectedOnto(body, modelGuid))
                    continue;
                bodies.Add(body);
            }

            return model;
        }

        private static bool IsSolidBody(Body b)
        {
            var brep = b.Shape?.GetEngravingBRep();
            if (brep == null)
                return false;
            // A body counts as solid when its engraving B-rep contains at least one solid.
            using var e = new TopExp_Explorer(brep, TopAbs_ShapeEnum.TopAbs_SOLID);
            return e.More();
        }

        private static bool IsProjectedOnto(Body b, Guid modelGuid)
        {
            if (!(b.Shape is IEngravable engravable))
                return false;
            EngravingConfig engraving = engravable.Engraving;
            if (engraving == null || !engraving.Enable3D)
                return false;
            // Only bodies that have 3D engraving enabled on a custom backing model targeting this
            // model's Guid qualify.
            return engraving.Model3D is CustomBackingModel cb && cb.TargetBodyGuid == modelGuid;
        }
    }
}
