/*
 * Freezes a set of selected model bodies together with the Shape instance each held at capture. It
 * can then read their combined world bounding box and move them so that the box center reaches a
 * typed coordinate. Capture accepts only bodies that resolve to themselves in the given document.
 * IsCurrent rejects the frozen set once the document, the selected set or any body's Shape
 * reference differs. TrySetCenter runs that check before every write and commits an undo step only
 * when the move reports a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// 模型工具栏在一次新的 Select 周期中冻结本次采集到的真实 3D 实例。
    /// 后续属性框、对齐和布尔只复用这里保存的对象引用；发生真实选择变化时必须重新采集。
    /// </summary>
    internal sealed class ModelToolbarSelection
    {
        private readonly Model _document;
        private readonly Body[] _bodies;
        /// <summary>
        /// The shapes are stored by the same index as the bodies, so IsCurrent can detect a body
        /// whose Shape was replaced.
        /// </summary>
        private readonly Shape[] _shapes;

        public IReadOnlyList<Body> Bodies => _bodies;

        private ModelToolbarSelection(Model document, Body[] bodies)
        {
            _document = document;
            _bodies = bodies;
            _shapes = bodies.Select(static body => body.Shape).ToArray();
        }

        private static Body[] SelectedModels(IEnumerable<InteractiveEntity> selection)
        {
            // A null selection gives an empty array, and Distinct makes counts compare unique
            // bodies.
            return selection?.OfType<Body>()
                .Where(ThreeDWorkflowState.IsModelBody)
                .Distinct()
                .ToArray() ?? Array.Empty<Body>();
        }

        public static ModelToolbarSelection Capture(Model document, IEnumerable<InteractiveEntity> selection)
        {
            var bodies = SelectedModels(selection);
            // Each body must point back to the document, be contained in it and be the instance
            // its Guid resolves to. One failing body rejects the whole capture.
            if (document == null
                || bodies.Length == 0
                || bodies.Any(body => body.Model != document
                    || !document.Contains(body)
                    || document.FindInstance(body.Guid) != body))
            {
                return null;
            }

            return new ModelToolbarSelection(document, bodies);
        }

        /// <summary>
        /// 判断工具栏输入是否仍对应当前画布选择。框体 Shape 可能被布尔等操作替换，
        /// 因此这里同时校验 Model、Body GUID 和具体 Shape 实例；引用不一致必须废弃输入。
        /// </summary>
        public bool IsCurrent(Model currentDocument, IEnumerable<InteractiveEntity> currentSelection)
        {
            if (!ReferenceEquals(currentDocument, _document))
            {
                return false;
            }

            var current = SelectedModels(currentSelection);
            // Both arrays hold distinct bodies, so equal counts plus every captured body being
            // present means the same set, in any order.
            if (current.Length != _bodies.Length)
            {
                return false;
            }

            for (var i = 0; i < _bodies.Length; i++)
            {
                var body = _bodies[i];
                if (!current.Contains(body)
                    || !ReferenceEquals(body.Model, _document)
                    || !ReferenceEquals(_document.FindInstance(body.Guid), body)
                    || !_document.Contains(body)
                    || !ReferenceEquals(body.Shape, _shapes[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool AddWorldBox(Body body, Bnd_Box combined)
        {
            // Solid and mesh bodies use the lightweight helpers. Each returned box is disposed
            // after merging, and a void or open box fails the body.
            if (body.Shape is Solid)
            {
                if (!LightweightBoundsHelper.TryGetSolidWorldBox(body, out var worldBox))
                {
                    return false;
                }

                using (worldBox)
                {
                    if (worldBox == null || worldBox.IsVoid() || worldBox.IsOpen())
                        return false;

                    combined.Add(worldBox);
                }

                return true;
            }

            if (body.Shape is MeshShape)
            {
                if (!LightweightBoundsHelper.TryGetMeshWorldBox(body, out var worldBox))
                {
                    return false;
                }

                using (worldBox)
                {
                    if (worldBox == null || worldBox.IsVoid() || worldBox.IsOpen())
                        return false;

                    combined.Add(worldBox);
                }

                return true;
            }

            // 平面对象不会出现在该场景的 Model 容器中；遇到异常形状时仍以 BREP 边界作为最终守卫。
            var shape = body.GetTransformedBRep(false);
            if (shape == null || shape.IsNull())
                return false;

            using var bounds = new Bnd_Box();
            BRepBndLib.AddOptimal(shape, bounds, false, false);
            bounds.SetGap(0.0);
            if (bounds.IsVoid() || bounds.IsOpen())
                return false;

            combined.Add(bounds);
            return true;
        }

        public bool TryReadWorldBox(out Pnt center, out Vec size)
        {
            center = Pnt.Origin;
            size = new Vec(0.0, 0.0, 0.0);
            using var combined = new Bnd_Box();
            foreach (var body in _bodies)
            {
                // A single body without a usable box fails the whole read, and the outputs stay at
                // the origin with zero size.
                if (!AddWorldBox(body, combined))
                    return false;
            }

            if (combined.IsVoid() || combined.IsOpen())
                return false;

            var corner = combined.CornerMin();
            var top = combined.CornerMax();
            if (!double.IsFinite(corner.X) || !double.IsFinite(corner.Y) || !double.IsFinite(corner.Z)
                || !double.IsFinite(top.X) || !double.IsFinite(top.Y) || !double.IsFinite(top.Z))
            {
                return false;
            }

            // Example: min (0,0,0) and max (10,4,2) give size (10,4,2) and center (5,2,1).
            size = new Vec(corner, top);
            center = new Pnt(
                corner.X + size.X * 0.5,
                corner.Y + size.Y * 0.5,
                corner.Z + size.Z * 0.5);
            return true;
        }

        internal enum Axis
        {
            X,
            Y,
            Z,
        }

        /// <summary>
        /// 只有输入仍属于当前 Select 采集并通过身份校验时才写文档。调用方以返回值判断账本是否真的改变。
        /// </summary>
        public bool TrySetCenter(Model currentDocument, IEnumerable<InteractiveEntity> currentSelection, Axis axis, double absoluteMm)
        {
            if (!double.IsFinite(absoluteMm) || !IsCurrent(currentDocument, currentSelection)
                || !TryReadWorldBox(out var currentCenter, out _))
            {
                return false;
            }

            // Only the chosen axis moves. With a current center X of 5 and a target of 12, the
            // translation is (7,0,0).
            var translation = axis switch
            {
                Axis.X => new Vec(absoluteMm - currentCenter.X, 0.0, 0.0),
                Axis.Y => new Vec(0.0, absoluteMm - currentCenter.Y, 0.0),
                Axis.Z => new Vec(0.0, 0.0, absoluteMm - currentCenter.Z),
                _ => throw new ArgumentOutOfRangeException(nameof(axis)),
            };

            // The return value reports only whether the move was applied; a move that applies but
            // reports no change commits no undo step.
            var applied = TransformUtils.TryCenterLinkedThreeDBodies(_document, _bodies, translation, out var changed);
            if (applied && changed)
            {
                _document.UndoHandler.Commit();
            }

            return applied;
        }
    }
}
