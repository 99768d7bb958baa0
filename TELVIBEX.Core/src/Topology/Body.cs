/*
 * Keeps one body of the model: a shape stack, a pose made of a position and a quaternion rotation,
 * a pen number, owned components and weakly held dependents. The root shape heads a chain linked
 * through modifier Predecessor references, and an optional current shape picks which link is
 * active. Setters record undo through the model's UndoHandler before they write, then invalidate
 * shapes and dependents and raise change notifications. Position and Rotation first pass through
 * TryPrepareSurfacePlacement, which for surface-mapped engravings builds a prepared object edit.
 * The nested prepared parts validate a snapshot, install raw values, roll back, publish
 * notifications and capture undo states that rebuild them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Components;
using TELVIBEX.Core.History;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// 刀身 - 继承自 InteractiveEntity,代表一个可交互的刀具刀身。
    /// </summary>
    public class Body : InteractiveEntity, IUndoableDataBlob, IDecorable, ITransformable
    {
        /// <summary>
        /// Null when the root is the active shape, so Shape falls back to _RootShape; the RootShape
        /// setter, the Shape setter and RemoveShape store null instead of a copy of the root.
        /// </summary>
        private Shape _CurrentShape;
        /// <summary>
        /// Head of the shape chain; walking Predecessor links from here reaches every shape of the
        /// stack, which deserialization, AssignToDocument and CollapseShapeStack rely on.
        /// </summary>
        private Shape _RootShape;
        /// <summary>
        /// Factories and the pen helper write this field directly so that no undo entry or change
        /// event is produced.
        /// </summary>
        private int _PenNumber = 0;

        // Raw placement fields, so prepared edits and rollback can restore the
        // previous pose without going through the property setters.
        private Pnt _Position = Pnt.Origin;
        private Quaternion _Rotation = Quaternion.Identity;

        /// <summary>
        /// Weak references, so this list does not keep dependents alive; entries whose target was
        /// collected stay in the list and are skipped by every loop that reads it.
        /// </summary>
        private readonly List<WeakReference<IShapeDependent>> _Dependents = new();

        /// <summary>
        /// Any object the program hangs on the body; it is not saved with the document. The
        /// viewport's delete-model command leaves a body tagged with a label or picture control.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// <see cref="Body"/> 的位置属性。
        /// </summary>
        [SerializeMember]
        public Pnt Position
        {
            get => _Position;
            set
            {
                // With double.Epsilon as tolerance, almost any coordinate difference counts as a
                // move.
                if (!_Position.IsEqual(value, double.Epsilon))
                {
                    // A false result (cancelled or failed surface mapping) drops the new value
                    // with no undo entry; a true result with a null preparation means no surface
                    // edit is needed, hence the null-conditional calls below.
                    if (!TryPrepareSurfacePlacement(value, _Rotation,
                        out EngravingConfig.CustomSurfaceEditPreparation preparation)) return;
                    // The using block disposes the preparation even if a later step throws; a null
                    // preparation is allowed there.
                    using (preparation)
                    {
                        // Prepared surface edits are installed before the pose changes so both
                        // belong to the same edit.
                        preparation?.Install(1);
                        // The undo entry is recorded while _Position still holds the previous
                        // pose.
                        SavePlacementUndo(nameof(Position));
                        _Position = value;
                        // Clears both cached transforms and tells the shape and the live
                        // dependents that the placement moved.
                        _InvalidateTransformation();
                        RaisePlacementPropertyChanged(nameof(Position));
                        // Commit runs after the change notification, and preview publishing comes
                        // last.
                        preparation?.Commit();
                        preparation?.PublishPreparedPreviews();
                    }
                }
            }
        }

        /// <summary>
        /// <see cref="Body"/> 的旋转属性。
        /// </summary>
        [SerializeMember]
        public Quaternion Rotation
        {
            get => _Rotation;
            set
            {
                // Uses the default tolerance of Quaternion.IsEqual, unlike the explicit epsilon in
                // the Position setter.
                if (!_Rotation.IsEqual(value))
                {
                    // Same flow as the Position setter, with the current position kept and only
                    // the rotation proposed.
                    if (!TryPrepareSurfacePlacement(_Position, value,
                        out EngravingConfig.CustomSurfaceEditPreparation preparation)) return;
                    using (preparation)
                    {
                        preparation?.Install(1);
                        SavePlacementUndo(nameof(Rotation));
                        _Rotation = value;
                        _InvalidateTransformation();
                        RaisePlacementPropertyChanged(nameof(Rotation));
                        preparation?.Commit();
                        preparation?.PublishPreparedPreviews();
                    }
                }
            }
        }

        /// <summary>
        /// <see cref="Body"/> 的根形状属性。
        /// </summary>
        [SerializeMember]
        public Shape RootShape
        {
            get => _RootShape;
            // Private: the root changes only through AddShape and CollapseShapeStack inside this
            // class.
            private set
            {
                if (_RootShape != value)
                {
                    // Records both the Shape property and the serialized root before the root is
                    // replaced.
                    SaveTopologyUndo();
                    _RootShape = value;
                    // Keeps the rule that the current shape is null rather than equal to the root.
                    if (_RootShape == _CurrentShape)
                        _CurrentShape = null;
                    
                    Invalidate();
                    // Shape and ShapeEngraving are raised too because both read the root while no
                    // current shape is set.
                    RaisePropertyChanged(nameof(RootShape));
                    RaisePropertyChanged(nameof(Shape));
                    RaisePropertyChanged(nameof(ShapeEngraving));
                    RaiseVisualChanged();
                }
            }
        }

        /// <summary>
        /// 获取当前活动形状(栈顶或根形状)。
        /// </summary>
        [SerializeMember]
        public Shape Shape
        {
            get => _CurrentShape ?? _RootShape;
            set
            {
                if (_CurrentShape != value)
                {
                    // Non-null only while the model's UndoHandler is restoring; that path records
                    // the change itself and skips the overridden notification.
                    var restoring = Model is { UndoHandler.IsRestoring: true } model ? model : null;

                    // The first shape given to an empty body becomes the root, without an undo
                    // entry.
                    if (_RootShape == null)
                    {
                        _RootShape = value;
                        _CurrentShape = null;
                    }
                    else
                    {
                        if (restoring != null)
                            restoring.UndoHandler.AddPropertyChange(this, nameof(Shape), null);
                        else
                            SaveUndo(nameof(Shape), null);
                        // Selecting the root stores null; any other shape becomes the current
                        // shape.
                        _CurrentShape = _RootShape == value ? null : value;
                    }

                    Invalidate();
                    // During a restore the base notifier is called directly, so the model is not
                    // marked unsaved.
                    if (restoring != null)
                    {
                        base.RaisePropertyChanged(nameof(Shape));
                        base.RaisePropertyChanged(nameof(ShapeEngraving));
                    }
                    else
                    {
                        RaisePropertyChanged(nameof(Shape));
                        RaisePropertyChanged(nameof(ShapeEngraving));
                    }
                    // Error state follows the newly active shape.
                    UpdateErrorState();
                    RaiseVisualChanged();
                }
            }
        }

        /// <summary>
        /// Null when the active shape is not IEngravable or there is no shape.
        /// </summary>
        public EngravingConfig ShapeEngraving => (Shape as IEngravable)?.Engraving;

        /// <summary>
        /// 刀具号属性,用于控制器刷写时的刀沿对应关系。
        /// </summary>
        [SerializeMember]
        public int PenNumber
        {
            get => _PenNumber;
            set
            {
                if (_PenNumber != value)
                {
                    // The undo entry is saved before the field is overwritten.
                    SaveUndo(nameof(PenNumber), null);
                    _PenNumber = value;
                    RaisePropertyChanged(nameof(PenNumber));
                }
            }
        }

        private List<Component> _Components;

        /// <summary>
        /// 刀身组件列表属性。
        /// </summary>
        [SerializeMember(SortKey = 900)]
        public List<Component> Components
        {
            // Always a list: the constructor creates an empty one.
            get => _Components;
            set
            {
                if (_Components != value)
                {
                    var oldComponents = _Components;
                    // While deserializing only the list is swapped; ownership is fixed later in
                    // OnDeserialized.
                    if (IsDeserializing)
                    {
                        _Components = value;
                    }
                    if (!IsDeserializing)
                    {
                        // The incoming list is copied, so later changes to the caller's list do
                        // not reach this body.
                        var newComponents = new List<Component>(value);
                        // The previous membership is recorded as a copy before the field changes,
                        // so undo can rebuild it.
                        Model?.UndoHandler.AddComponentMembershipChange(
                            this,
                            new List<Component>(oldComponents));

                        _Components = newComponents;

                        // A component dropped from the list that this body still owns is
                        // unregistered from the model and loses its document and owner.
                        foreach (var component in oldComponents)
                        {
                            // Components that now belong to another owner are left untouched.
                            if (!_Components.Contains(component)
                                && component.Owner == this)
                            {
                                Model?.UnregisterInstance(component);
                                component.Document = null;
                                component.Owner = null;
                            }
                        }

                        // Every component in the new list is claimed by this body and placed in
                        // its document.
                        foreach (var component in _Components)
                        {
                            if (component.Owner != this)
                                component.Owner = this;

                            if (component.Document != Document)
                                component.Document = Document;
                        }
                    }
                    // Raised in both branches, including during deserialization.
                    Invalidate();
                    RaisePropertyChanged(nameof(Components));
                }
            }
        }

        /// <summary>
        /// 获取拥有此 <see cref="Body"/> 的模型对象。
        /// </summary>
        public Model Model => Document as Model;

        public IEnumerable<object> Children
        {
            get
            {
                // Read once so the loop works on one shape even if Shape changes meanwhile.
                var shape = Shape;

                // Group2D is transparent: group children appear as direct children
                // of the Body in the DocumentExplorer tree.
                if (shape is Group2D group)
                {
                    // Only a Group2D yields children; any other shape gives an empty sequence.
                    for (int i = 0; i < group.Children.Count; i++)
                    {
                        var entry = group.Children[i];
                        // Entries without a shape are skipped, but the index passed on stays the
                        // entry's position in group.Children; e.g. with entries [A, null, B], B is
                        // passed index 2.
                        if (entry.Shape != null)
                            yield return new GroupChildItem(entry, this, i);
                    }
                }
            }
        }

        public bool IsVisibleInDocumentExplorer
        {
            get
            {
                // Any single live PathText dependent that attaches and hides its path is enough to
                // hide the body.
                foreach (var dependent in GetDependents())
                    if (dependent is PathText { AttachAndHidePath: true })
                        return false;
                return true;
            }
        }

        public void RaiseChildrenChanged()
            => RaisePropertyChanged(nameof(Children));

        /// <summary>
        /// Called by AddDependent and RemoveDependent when a PathText joins or leaves, since that
        /// can flip visibility.
        /// </summary>
        public void RaiseIsVisibleInDocumentExplorerChanged()
        {
            RaisePropertyChanged(nameof(IsVisibleInDocumentExplorer));
            // Also tells the model the instance changed, next to the property notification.
            Model?.InstanceChanged(this);
        }

        /// <summary>
        /// 获取变换(平移和旋转)。
        /// </summary>
        public Trsf GetTransformation()
        {
            // Built lazily from the current pose; _InvalidateTransformation and
            // InstallPlacementRaw clear the cache, RollbackRaw restores it.
            if (!_CachedTransformation.HasValue)
            {
                _CachedTransformation = new Trsf(Rotation, Position.ToVec());
            }
            return _CachedTransformation.Value;
        }

        /// <summary>
        /// 获取坐标系Ax3。
        /// </summary>
        public Ax3 GetCoordinateSystem()
        {
            // Cached like the transformation and cleared by the same methods.
            if (!_CachedCoordinateSystem.HasValue)
            {
                _CachedCoordinateSystem = Rotation.ToAx3(Position);
            }
            return _CachedCoordinateSystem.Value;
        }

        private Ax3? _CachedCoordinateSystem;
        private Trsf? _CachedTransformation;

        /// <summary>
        /// Clears caches first, so even an early return leaves no stale transform.
        /// </summary>
        private void _InvalidateTransformation()
        {
            _CachedCoordinateSystem = null;
            _CachedTransformation = null;

            // During deserialization only the caches are cleared.
            if (IsDeserializing)
                return;

            // Outside deserialization the active shape and every live dependent learn that the
            // placement changed.
            Shape?.InvalidateTransformation();

            // Notify the dependents of the changed transformation.
            foreach (var weakRef in _Dependents)
            {
                if (weakRef.TryGetTarget(out var dependent))
                    dependent.OnTransformInvalidated(this);
            }
        }

        /// <summary>
        /// Empty when the active shape is not an IShapeOperand.
        /// </summary>
        public IEnumerable<ITransformable> GetLinkedTransformables()
        {
            var list = new List<Body>();
            (Shape as IShapeOperand)?.GetLinkedBodies(list);
            return list;
        }

        /// <summary>
        /// 添加形状
        /// </summary>
        /// <param name="shape">要添加的形状对象。如果是修改器(Modifier),会自动作为Predecessor串联到栈顶。</param>
        /// <param name="saveUndo">是否保存撤销状态。</param>
        /// <returns>添加是否成功。</returns>
        public bool AddShape(Shape shape, bool saveUndo = true)
        {
            // Null for any shape that is not a modifier; only a modifier can be stacked on an
            // existing root.
            ModifierBase2D modifier = shape as ModifierBase2D;
            if (_RootShape != null && modifier == null)
            {
                Messages.Error("Cannot add a non-modifier shape to a Body that already has a root shape. Use CollapseShapeStack to replace the root.", null, null);
                return false;
            }

            // Undo is saved before any link below is changed.
            if (saveUndo) SaveTopologyUndo();

            // A shape still attached to another body is taken from it first.
            if (shape.Body != null && shape.Body != this)
            {
                Body originalBody = shape.Body;
                // A modifier is removed from the source stack, which fails when its predecessor is
                // not a Shape, and the add is then abandoned.
                if (modifier != null)
                {
                    if (!shape.Body.RemoveShape(shape, saveUndo)) return false;
                    // Preserve the original Body linkage by wrapping it in a BodyShapeOperand that points
                    // back to the source body when it becomes a Predecessor.
                    modifier.Predecessor = new BodyShapeOperand(originalBody);
                }
                else
                {
                    // A non-modifier is detached from its old body after recording that body's
                    // undo, without being unlinked from the old stack.
                    if (saveUndo) originalBody.SaveTopologyUndo();
                    shape.Body = null;
                }
            }

            // The shape is bound to this body before it is linked into the stack.
            _AttachShapeToBody(shape);

            // An empty body takes the shape, modifier or not, as its root.
            if (_RootShape == null)
            {
                RootShape = shape;
                return true;
            }
            
            // Pre-emptively rewire ALL branches that depend on the current leaf BEFORE applying the modifier.
            if (_CurrentShape != null && _CurrentShape != _RootShape)
            {
                // Find all shapes currently using _CurrentShape as their predecessor...
                var deps = _CurrentShape.GetDependents().ToList();
                // Example: current shape C feeds modifier D (D.Operands[0] == C); after this loop
                // D reads the new modifier M, then M reads C, and M becomes current.
                foreach (var dep in deps)
                {
                        if (dep is ModifierBase2D mod)
                        {
                            for (int i = 0; i < mod.Operands.Count; i++)
                            {
                                if (mod.Operands[i] == _CurrentShape)
                                {
                                    mod.ReplaceOperand(i, modifier);
                                }
                            }
                        }
                }
                modifier.Predecessor = _CurrentShape;
                // Going through the Shape setter records undo and stores M as the current shape.
                Shape = modifier;
                return true;
            }

            // The current shape is the root: stack the modifier on top of it.
            modifier.Predecessor = _RootShape;
            RootShape = modifier;
            return true;
        }

        /// <summary>
        /// 移除形状
        /// </summary>
        /// <param name="shape">要移除的形状</param>
        /// <param name="saveUndo">是否保存撤销状态</param>
        /// <returns>操作是否成功。</returns>
        public bool RemoveShape(Shape shape, bool saveUndo = true)
        {
            // Undo is saved before the check below.
            if (saveUndo) SaveTopologyUndo();

            // Only a modifier can be removed; its predecessor takes its place.
            var item = shape as ModifierBase2D;
            
            // Only a modifier whose predecessor is a Shape can be removed; any other input returns
            // false.
            var replacement = item?.Predecessor as Shape;
            if (replacement == null)
                return false;

            // Each consumer of the removed modifier is redirected to its predecessor, so the chain
            // closes over the gap.
            foreach (var dep in item.GetDependents().ToList())
            {
                if (dep is ModifierBase2D modifier)
                {
                    for (int i = 0; i < modifier.Operands.Count; i++)
                    {
                        if (modifier.Operands[i] == item)
                            modifier.ReplaceOperand(i, replacement);
                    }
                }
            }

            // If the removed modifier was active, its predecessor becomes active.
            if (_CurrentShape == item)
                _CurrentShape = replacement;

            // If it was the root, its predecessor becomes the root, and the current shape is
            // cleared when it now equals the root.
            if (_RootShape == item)
            {
                _RootShape = replacement;
                if (_RootShape == _CurrentShape)
                    _CurrentShape = null;

                RaisePropertyChanged(nameof(RootShape));
            }

            // The removed shape leaves this body while the replacement is bound to it.
            shape.Body = null;
            replacement.Body = this;
            Invalidate();

            RaisePropertyChanged(nameof(Shape));
            RaiseVisualChanged();
            
            return true;
        }

        /// <summary>
        /// 使缓存失效。
        /// </summary>
        public override void Invalidate()
        {
            // Shape and dependent invalidation are skipped while deserializing, because the stack
            // may not be fully linked yet.
            if (!IsDeserializing)
            {
                Shape?.Invalidate();
                InvalidateDependents();
            }
            _InvalidateTransformation();   // runs even during deserialization
        }

        /// <summary>
        /// 获取所有引用的其他 Body
        /// </summary>
        public List<Body> GetReferencedBodies()
        {
            // Empty when the active shape is not an IShapeOperand.
            var list = new List<Body>();
            (Shape as IShapeOperand)?.GetReferencedBodies(list);
            return list;
        }

        public void UpdateErrorState()
        {
            // A body without a shape has no errors.
            HasErrors = Shape?.HasErrors ?? false;
        }

        /// <summary>
        /// 折叠形状栈,并将其替换为全新的根形状。
        /// </summary>
        /// <param name="newRootShape">要替换成的全新的根形状。</param>
        /// <param name="saveUndo">是否保存撤销状态。</param>
        public void CollapseShapeStack(Shape newRootShape, bool saveUndo = true)
        {
            // Undo is recorded before the old stack is detached.
            if (saveUndo) SaveTopologyUndo();

            // Walk the entire stack, re-apply each dependent's operand and
            // detach every shape from this body.
            Shape current = _RootShape;
            // Walks from the root through Predecessor links that are Shapes; the walk stops at the
            // first predecessor that is not a Shape.
            while (current != null)
            {
                var deps = current.GetDependents().ToList();
                foreach (var dep in deps)
                {
                    if (dep is ModifierBase2D modifier)
                    {
                        for (int i = 0; i < modifier.Operands.Count; i++)
                        {
                            if (modifier.Operands[i] == current)
                            {
                                modifier.ReplaceOperand(i, current);
                            }
                        }
                    }
                }

                // Every shape reached by the walk loses its body binding.
                current.Body = null;

                if (current is ModifierBase2D modifier2 && modifier2.Predecessor is Shape p)
                    current = p;
                else
                    current = null;
            }
            

            _AttachShapeToBody(newRootShape);

            // The RootShape setter records topology undo whenever the root differs, independent of
            // saveUndo.
            RootShape = newRootShape;
            
            // Cleared after the setter so the new root is the active shape.
            _CurrentShape = null;

            Invalidate();

            RaisePropertyChanged(nameof(RootShape));
            RaisePropertyChanged(nameof(Shape));
            RaiseVisualChanged();
        }

        /// <summary>
        /// 检查目标形状是否是当前形状流水线中的有效环节。
        /// </summary>
        public bool IsShapeEffective(Shape shape)
        {
            // A skipped shape is never effective, wherever it sits.
            if (shape.IsSkipped) return false;
            
            // Starts at the active shape, so shapes above the current shape are not effective.
            Shape current = Shape;
            while (current != null)
            {
                if (shape == current) return true;
                // A BodyShapeOperand predecessor continues the walk into the other body's shape.
                if (current.Predecessor is BodyShapeOperand bso)
                {
                    current = bso.Shape;
                }
                else if (current.Predecessor is Shape p)
                {
                    current = p;
                }
                else
                {
                    // A predecessor of any other kind ends the walk without a match.
                    return false;
                }
            }
            return false;
        }

        internal void AssignToDocument(IDocument document)
        {
            // Components owned by this body follow it to the new document; foreign ones are not
            // touched.
            Document = document;
            foreach (var component in Components)
            {
                if (component.Owner == this
                    && component.Document != document)
                {
                    component.Document = document;
                }
            }
            // Every shape of the root chain is rebound to this body, and groups update their
            // children's bodies.
            var current = RootShape;
            while (current != null)
            {
                current.Body = this;
                if (current is Group2D group)
                    group.UpdateChildBodies(this);
                current = (current as ModifierBase2D)?.Predecessor as Shape;
            }
        }

        /// <summary>
        /// 静态创建方法。
        /// </summary>
        public static Body Create(Shape shape)
        {
            // The English type name is localized, then the current document adds a unique suffix;
            // without a document the localized name is used as is.
            string chineseName = GetChineseDisplayName(shape.Name);
            var body = new Body()
            {
                Name = CoreContext.Current.Document?.AddNextNameSuffix(chineseName) ?? chineseName,
                Layer = CoreContext.Current.Layers?.ActiveLayer,
                Document = CoreContext.Current.Document,
            };
            // The pen is applied before the shape is attached, writing raw fields so no undo is
            // recorded.
            _ApplyCurrentPenToNewBody(body, shape);
            // saveUndo is false because a freshly built body has no undo history.
            body.AddShape(shape, false);

            return body;
        }

        /// <summary>
        /// 使新创建的Body使用当前文档当前笔的编号与轮廓颜色。
        /// 文档尚无笔时什么都不做,沿用原始默认行为。
        /// </summary>
        private static void _ApplyCurrentPenToNewBody(Body body, Shape shape)
        {
            // Any missing input, document or pen leaves the defaults of the new body.
            if (body == null || shape == null) return;
            var document = CoreContext.Current?.Document;
            if (document == null) return;

            // 文档的当前笔
            var penCollection = document.Pens;
            var pen = penCollection?.GetPen(penCollection.CurrentIndex);
            if (pen == null) return;

            // Written to the field directly to keep pen assignment out of undo.
            body._PenNumber = pen.Index;

            // 轮廓色是 PenConfig.ColorArgb(0x00RRGGBB) 分量化为 0..1;仅改轮廓色。
            if (shape is IEngravable engravable && engravable.Engraving != null)
            {
                // Example: ColorArgb 0x00FF8000 gives red 255/255 = 1.0, green 128/255 ≈ 0.502,
                // blue 0.
                var argb = pen.ColorArgb;
                engravable.Engraving.OutlineColor = new TELVIBEX.Common.Color(
                    (argb >> 16 & 0xFF) / 255.0f,
                    (argb >> 8 & 0xFF) / 255.0f,
                    (argb & 0xFF) / 255.0f);
            }
        }

        /// <summary>
        /// 静态创建方法(用于导入)。
        /// </summary>
        public static Body CreateForImport(Shape shape, string displayName = null)
        {
            // Writes raw fields only: no document, layer, pen, undo or change events; the caller
            // places the body.
            var body = new Body()
            {
                _Name = displayName ?? GetChineseDisplayName(shape.Name),
                _RootShape = shape,
            };
            body._AttachShapeToBody(shape);

            return body;
        }

        internal void AssignCreationPreviewName(Model owner)
        {
            // Throws for a missing owner, for a body already in a model, or when the root is not a
            // detached creation preview.
            if (owner == null || Model != null || !CreationPreview.IsDetached(RootShape))
                throw new InvalidOperationException("Only a detached creation preview can receive its creation name.");
            // The name is only stored, with no change notification.
            _Name = owner.AddNextNameSuffix(GetChineseDisplayName(RootShape.Name));
        }

        /// <summary>
        /// 创建转移后的实体实例(用于导入)。
        /// </summary>
        public static Body CreateForTopologyTransfer(Shape shape, string displayName, Layer layer, int penNumber, Pnt position, Quaternion rotation)
        {
            // A null shape throws before any body is built.
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            // Initializers call the property setters; Position and Rotation run before _RootShape
            // is set, while the body has no model, so no surface preparation or placement undo
            // happens.
            var body = new Body
            {
                Name = displayName ?? GetChineseDisplayName(shape.Name),
                Layer = layer,
                PenNumber = penNumber,
                Position = position,
                Rotation = rotation,
                _RootShape = shape
            };
            body._AttachShapeToBody(shape);
            return body;
        }

        /// <summary>
        /// Unlike CreateForTopologyTransfer, every value is written to raw fields, and the layer is
        /// applied with the owner model given.
        /// </summary>
        public static Body CreateForOwnedTopologyTransfer(
            Shape shape,
            string displayName,
            Layer layer,
            int penNumber,
            Pnt position,
            Quaternion rotation,
            Model owner)
        {
            // Both the shape and the owner model are required.
            ArgumentNullException.ThrowIfNull(shape);
            ArgumentNullException.ThrowIfNull(owner);
            var body = new Body
            {
                _Name = displayName ?? GetChineseDisplayName(shape.Name),
                _PenNumber = penNumber,
                _Position = position,
                _Rotation = rotation,
                _RootShape = shape
            };
            body.SetTopologyLayer(layer, owner);
            body._AttachShapeToBody(shape);
            return body;
        }

        /// <summary>
        /// Binds one shape to this body without following its predecessor chain; callers walk the
        /// chain when needed.
        /// </summary>
        private void _AttachShapeToBody(Shape shape)
        {
            // A null shape is ignored.
            if (shape == null) return;
            shape.Body = this;

            if (shape is Group2D group)
                group.UpdateChildBodies(this);
            // A unit array shape whose predecessor is another body's operand also registers this
            // body on that operand.
            if (shape is IUnitArrayShape)
                (shape.Predecessor as BodyShapeOperand)?.AttachArrayLocalUnit(this);
        }

        // 显示名资源键映射:键为 Shape.Name 给出的英文类型名。
        // 表中没有的类型原样保留英文名。
        private static readonly Dictionary<string, string> _DisplayNameResourceKeys = new(StringComparer.Ordinal)
        {
            ["Box"] = "BodyType_Box",
            ["Cylinder"] = "BodyType_Cylinder",
            ["Sphere"] = "BodyType_Sphere",
            ["Cone"] = "BodyType_Cone",
            ["Bowl"] = "BodyType_Bowl",
            ["Frustum"] = "BodyType_Frustum",
            ["PolygonalFrustum"] = "BodyType_PolygonalFrustum",
            ["HalfPipe"] = "BodyType_HalfPipe",
            ["Solid"] = "BodyType_Solid",
            ["Mesh"] = "BodyType_Mesh",
            ["Rectangle"] = "BodyType_Rectangle",
            ["Polygon"] = "BodyType_Polygon",
            ["PolyLine"] = "BodyType_PolyLine",
            ["Line1"] = "BodyType_Line",
            ["Ellipse"] = "BodyType_Ellipse",
            ["EllipticArc"] = "BodyType_EllipticArc",
            ["ArcCurve"] = "BodyType_Arc",
            ["CompositeArcCurve"] = "BodyType_CompositeArc",
            ["BezierCurve"] = "BodyType_Bezier",
            ["Spiral"] = "BodyType_Spiral",
            ["Point2D"] = "BodyType_Point",
            ["FreehandCurve"] = "BodyType_Freehand",
            ["VectorShape"] = "BodyType_Vector",
            ["OffsetShape"] = "BodyType_OffsetShape",
            ["Group2D"] = "BodyType_Group",
            ["DelayTimer"] = "BodyType_DelayTimer",
            ["ExtensionAxis"] = "BodyType_ExtensionAxis",
            ["InputPort"] = "BodyType_InputPort",
            ["OutputPort"] = "BodyType_OutputPort",
            ["Text"] = "BodyType_Text",
            ["ArcText"] = "BodyType_ArcText",
            ["PathText"] = "BodyType_PathText",
            ["RectangleText"] = "BodyType_RectangleText",
            ["QrCode"] = "BodyType_QrCode",
            ["BarCode"] = "BodyType_BarCode",
            ["ImageGeneratedShape"] = "BodyType_Image",
            ["MatrixArrayShape"] = "BodyType_MatrixArray",
            ["Matrix Array"] = "BodyType_MatrixArray",
            ["RingArrayShape"] = "BodyType_RingArray",
            ["Ring Array"] = "BodyType_RingArray",
            ["LinearArray"] = "BodyType_LinearArray",
            ["Linear Array"] = "BodyType_LinearArray",
            ["CircularArray"] = "BodyType_CircularArray",
            ["Circular Array"] = "BodyType_CircularArray",
            ["BooleanCut"] = "BodyType_BooleanCut",
            ["Boolean Cut"] = "BodyType_BooleanCut",
            ["BooleanFuse"] = "BodyType_BooleanFuse",
            ["Boolean Fuse"] = "BodyType_BooleanFuse",
            ["BooleanCommon"] = "BodyType_BooleanCommon",
            ["Boolean Common"] = "BodyType_BooleanCommon",
            ["PathCurve"] = "BodyType_PathCurve",
            ["Mirror"] = "BodyType_Mirror",
            ["Scale"] = "BodyType_Scale",
            ["Taper"] = "BodyType_Taper",
            ["Offset"] = "BodyType_Offset",
            ["Chamfer"] = "BodyType_Chamfer",
            ["Fillet"] = "BodyType_Fillet",
            ["Imprint"] = "BodyType_Imprint",
            ["Reference"] = "BodyType_Reference",
            ["Extrude"] = "BodyType_Extrude",
            ["Revolve"] = "BodyType_Revolve",
            ["Loft"] = "BodyType_Loft",
            ["Pipe"] = "BodyType_Pipe",
            ["CrossSection"] = "BodyType_CrossSection",
            ["HalvedJoint"] = "BodyType_HalvedJoint",
            ["Halved Joint"] = "BodyType_HalvedJoint",
            ["BoxJoint"] = "BodyType_BoxJoint",
            ["Box Joint"] = "BodyType_BoxJoint",
            ["FlangeSheet"] = "BodyType_FlangeSheet",
            ["Flange Sheet"] = "BodyType_FlangeSheet",
            ["UnfoldSheet"] = "BodyType_UnfoldSheet",
            ["Unfold Sheet"] = "BodyType_UnfoldSheet",
            ["Sketch"] = "BodyType_Sketch",
            ["DatumPlane"] = "BodyType_DatumPlane",
            ["Drawing"] = "BodyType_Drawing",
            ["Profile"] = "BodyType_Profile"
        };

        /// <summary>把 Shape.Name(英文显示名)映射成中文名,未映射的类型原样返回。</summary>
        public static string GetChineseDisplayName(string name)
            => string.IsNullOrEmpty(name) || !_DisplayNameResourceKeys.TryGetValue(name, out var key)
                ? name
                : Tr.T(key);

        /// <summary>
        /// 构造函数。
        /// </summary>
        public Body()
        {
            // Components starts empty, so code reading it never sees null for a newly built body.
            _Components = new List<Component>();
        }

        #region Serialization

        /// <summary>
        /// 反序列化开始时的上下文处理。
        /// </summary>
        public override void OnBeginDeserializing(SerializationContext context)
        {
            base.OnBeginDeserializing(context);
            // Registers this body in the context so objects deserialized inside it can resolve it.
            context.SetInstance(this);
        }

        /// <summary>
        /// 反序列化完成后的处理。
        /// </summary>
        public override void OnDeserialized(SerializationContext context)
        {
            base.OnDeserialized(context);
            // After loading, components get this body as owner and every shape of the root chain
            // is rebound to it.
            Components.ForEach(c =>
            {
                c.RestoreOwnerAfterDeserialization(this);
            });
            for (var s = _RootShape; s != null; s = s.Predecessor as Shape)
            {
                _AttachShapeToBody(s);
            }
        }

        internal override void DetachForUndo()
        {
            // Owned components lose their document while the body is detached for undo.
            base.DetachForUndo();

            foreach (var component in Components)
            {
                if (component.Owner == this)
                    component.Document = null;
            }

            // Walks the root chain and refreshes group children for shapes still bound to this
            // body.
            var current = _RootShape;
            while (current != null)
            {
                if (current.Body == this)
                {
                    current.Body = this;
                    if (current is Group2D group)
                        group.UpdateChildBodies(this);
                }

                current = (current as ModifierBase2D)?.Predecessor as Shape;
            }
        }

        #endregion

        /// <inheritdoc/>
        public override void Remove()
        {
            // The root is removed before the field is cleared, and owned components leave the
            // document before the list is emptied.
            _RootShape?.Remove();
            _RootShape = null;
            foreach (var component in Components)
            {
                if (component.Owner == this)
                    component.Document = null;
            }
            Components.Clear();
            base.Remove();
        }

        /// <summary>
        /// Public so other bodies can record their topology undo, as AddShape does for a source
        /// body.
        /// </summary>
        public void SaveTopologyUndo()
        {
            // Nothing is recorded while deserializing or while the body is not part of its model.
            if (IsDeserializing) return;
            if (Model is { } model && model.Contains(this))
            {
                // Both the Shape property and the serialized root data block are recorded.
                model.UndoHandler.AddPropertyChange(this, nameof(Shape));
                model.UndoHandler.AddDataBlockChange(this);
            }
        }

        /// <summary>
        /// Records the placement property for undo when the body belongs to its model.
        /// </summary>
        private void SavePlacementUndo(string propertyName)
        {
            // Placement undo needs a model that contains this body.
            if (IsDeserializing) return;
            if (Model is { } model && model.Contains(this))
                model.UndoHandler.AddPropertyChange(this, propertyName);
        }

        private void RaisePlacementPropertyChanged(string propertyName)
        {
            // Calls the base notifier directly and marks the model unsaved only when the model
            // contains this body.
            base.RaisePropertyChanged(propertyName);
            if (!IsDeserializing && Model is { } model && model.Contains(this))
                model.MarkAsUnsaved();
        }

        /// <summary>
        /// Marks the model unsaved after any change outside deserialization, unless the body has no
        /// model and its root is a detached creation preview.
        /// </summary>
        protected override void RaisePropertyChanged(
            [CallerMemberName] string propertyName = "")
        {
            base.RaisePropertyChanged(propertyName);
            if (!IsDeserializing
                && (Model != null || !CreationPreview.IsDetached(RootShape)))
            {
                Model?.MarkAsUnsaved();
            }
        }

        /// <summary>
        /// Raises UI change events after prepared topology has been installed.
        /// </summary>
        public void RaiseShapeTopologyChanged()
        {
            // Children is raised with Shape because a Group2D shape supplies the explorer
            // children.
            RaisePropertyChanged(nameof(Shape));
            RaisePropertyChanged(nameof(Children));
        }

        /// <summary>
        /// 获取用于撤销的数据。
        /// </summary>
        public SerializedText GetUndoDataBlob()
        {
            // A body without a root yields an empty blob rather than null.
            if (_RootShape == null)
                return new Writer().ToSerializedText();

            var writer = new Writer();
            // A failed serialization returns null.
            return Serializer.Serialize(writer, _RootShape, new SerializationContext(SerializationScope.Document)) == false
                ? null
                : writer.ToSerializedText();
        }

        /// <summary>
        /// 设置撤销数据。
        /// </summary>
        public void SetUndoDataBlob(SerializedText dataBlob)
        {
            // The current state is recorded first, but only when the model's Guid lookup returns
            // this same body.
            var model = Model;
            if (model != null && model.Contains(this) && model.FindInstance(Guid) == this)
            {
                model.UndoHandler.AddPropertyChange(this, nameof(Shape));
                model.UndoHandler.AddDataBlockChange(this);
            }

            // The old root is removed and both shape fields cleared before loading.
            _RootShape?.Remove();
            _RootShape = null;
            _CurrentShape = null;
            // A null or empty blob leaves the body with no shape.
            if (dataBlob != null && dataBlob.Length > 0)
            {
                // The context gets the model, the document, this body and the model's first
                // workspace so deserialized shapes can resolve them.
                var context = new SerializationContext(SerializationScope.Document);
                context.SetInstance(Model);
                context.SetInstance<IDocument>(Model);
                context.SetInstance(this);
                context.SetInstance(model?.Workspaces.FirstOrDefault());
                _RootShape = Serializer.Deserialize<Shape>(new Reader(dataBlob), context);
            }

            Invalidate();
            // The base notifier is used directly, so restoring undo data does not mark the model
            // unsaved.
            base.RaisePropertyChanged(nameof(RootShape));
            base.RaisePropertyChanged(nameof(Shape));
            base.RaisePropertyChanged(nameof(ShapeEngraving));
            RaiseVisualChanged();
        }

        public Model GetOwnerModel() => Model;

        /// <summary>
        /// Returns the Body's attached components.
        /// </summary>
        /// <param name="inherited">Ignored.</param>
        public IEnumerable<Component> GetComponents(bool inherited)
            => Components;

        /// <summary>
        /// Returns the first component of type T, or null when there is none. A body inherits no
        /// components, so an inherited search covers only the body itself, and none at all when
        /// includeSelf is false. A plain search always covers the body's own components.
        /// </summary>
        public T FindComponent<T>(bool inherited = false, bool includeSelf = true) where T : Component
            => inherited && !includeSelf ? null : (T)Components.Find(c => c is T);

        public void AddComponent(Component component)
        {
            // Appends in place: unlike the Components setter, no membership undo is recorded.
            Components.Add(component);
            component.Owner = this;
            component.Document = Document;
            RaisePropertyChanged(nameof(Components));
        }

        public void RemoveComponent(Component component)
        {
            // Goes through the Components setter with a new list, so membership undo and ownership
            // cleanup take place; a component not in the list returns with no change.
            var nextComponents = new List<Component>(Components);
            if (!nextComponents.Remove(component)) return;

            Components = nextComponents;
        }

        internal void RemoveGeneratedComponent(Component component)
        {
            // Removes in place without membership undo; a component not in the list returns
            // silently.
            if (!Components.Remove(component))
                return;

            // Only a component this body still owns is unregistered and detached.
            if (component.Owner == this)
            {
                Model?.UnregisterInstance(component);
                component.Document = null;
                component.Owner = null;
            }

            RaisePropertyChanged(nameof(Components));
        }

        /// <summary>
        /// 获取 B-Rep 形状。
        /// </summary>
        public TopoDS_Shape GetBRep()
        {
            // Untransformed geometry; null when there is no shape.
            return Shape?.GetBRep();
        }

        /// <summary>
        /// 获取变换后的 B-Rep 形状。
        /// </summary>
        /// <param name="findValidShape">是否查找有效的形状。</param>
        public TopoDS_Shape GetTransformedBRep(bool findValidShape = false)
        {
            // Without findValidShape the active shape's transformed B-Rep is returned, even when
            // null.
            TopoDS_Shape shape = Shape?.GetTransformedBRep();
            if (findValidShape)
            {
                // Walks down the chain, crossing into another body through BodyShapeOperand; e.g.
                // a failing modifier over a valid base returns the base's B-Rep, and null if none
                // yields one.
                Shape current = Shape;
                while (current != null && shape == null)
                {
                    current = (current.Predecessor as Shape) 
                               ?? (current.Predecessor as BodyShapeOperand)?.Shape;
                    
                    shape = current?.GetTransformedBRep();
                }
            }

            return shape;
        }

        /// <summary>
        /// 注册一个依赖此实体的对象（弱引用）。
        /// </summary>
        public void AddDependent(IShapeDependent dependent)
        {
            // Duplicates are not checked, so adding the same dependent twice registers it twice.
            _Dependents.Add(new WeakReference<IShapeDependent>(dependent));
            // A PathText may hide this body from the explorer, so visibility is refreshed.
            if (dependent is PathText)
                RaiseIsVisibleInDocumentExplorerChanged();
        }

        /// <summary>
        /// 移除一个依赖对象。
        /// </summary>
        public void RemoveDependent(IShapeDependent dependent)
        {
            // Only the first live match is removed.
            int idx = _Dependents.FindIndex(wr =>
                wr.TryGetTarget(out var d) && d == dependent);
            if (idx >= 0) _Dependents.RemoveAt(idx);
            if (dependent is PathText)
                RaiseIsVisibleInDocumentExplorerChanged();
        }

        /// <summary>
        /// 通知所有依赖者此实体已失效。
        /// </summary>
        public void InvalidateDependents()
        {
            foreach (var weakRef in _Dependents)
            {
                if (weakRef.TryGetTarget(out var dependent))
                    dependent.OnShapeInvalidated(null);
            }
        }

        /// <summary>
        /// 获取当前活跃的依赖列表。
        /// </summary>
        public IEnumerable<IShapeDependent> GetDependents()
        {
            foreach (var weakRef in _Dependents)
            {
                if (weakRef.TryGetTarget(out var dependent))
                    yield return dependent;
            }
        }

        /// <summary>
        /// The snapshot copies the weak references, including dead ones.
        /// </summary>
        internal WeakReference<IShapeDependent>[] ReadPreparedArrayDependents()
            => _Dependents.ToArray();

        internal void RestorePreparedArrayDependents(
            WeakReference<IShapeDependent>[] snapshot)
        {
            // Replaces the whole list with the snapshot, as prepared edits need for install and
            // rollback.
            _Dependents.Clear();
            _Dependents.AddRange(snapshot);
        }

        internal (Shape Root, Shape Current) ReadPreparedArrayTopology()
            => (_RootShape, _CurrentShape);

        /// <summary>
        /// Writes both fields with no undo, invalidation or notification;
        /// PublishPreparedArrayTopology raises the events later.
        /// </summary>
        internal void InstallPreparedArrayTopology(Shape root, Shape current)
        {
            _RootShape = root;
            _CurrentShape = current;
        }

        internal void PublishPreparedArrayTopology(Model owner)
        {
            // Each notification is handed to ObjectEditTransaction.Notify, including the model's
            // InstanceChanged.
            ObjectEditTransaction.Notify(() => base.RaisePropertyChanged(nameof(RootShape)));
            ObjectEditTransaction.Notify(() => base.RaisePropertyChanged(nameof(Shape)));
            ObjectEditTransaction.Notify(() => base.RaisePropertyChanged(nameof(ShapeEngraving)));
            ObjectEditTransaction.Notify(() => base.RaisePropertyChanged(nameof(Children)));
            ObjectEditTransaction.Notify(() => owner.InstanceChanged(this));
            ObjectEditTransaction.Notify(RaiseVisualChanged);
        }

        /// <summary>
        /// history is false, so the constructor checks the primitive scale conversion and gives the
        /// replacement the old Guid.
        /// </summary>
        internal PreparedObjectEditPart PrepareModelScaleReplacement(
            Model owner,
            Shape expected,
            Shape replacement) =>
            new PreparedModelScaleReplacement(owner, this, expected, replacement, false);

        internal PreparedObjectEditPart PreparePlacementEdit(Model owner,
            Shape expectedShape, Pnt position, Quaternion rotation)
        {
            // The part validates itself when constructed, so a stale target throws here.
            return new PreparedPlacement(owner, this, expectedShape,
                new PlacementValues(position, rotation));
        }

        /// <summary>
        /// Selects this body's atomically proposed placement when one exists.
        /// </summary>
        internal Trsf GetPreparedTransformation(
            IReadOnlyList<PreparedObjectEditPart> parts)
        {
            // The first placement part that targets this exact body wins; without one the current
            // transformation is used.
            return parts.OfType<PreparedPlacement>()
                .FirstOrDefault(edit => ReferenceEquals(edit.Target, this))
                ?.ProposedTransformation ?? GetTransformation();
        }

        private PlacementValues ReadPlacementValues() => new(_Position, _Rotation);

        private PlacementCaches ReadPlacementCaches() =>
            new(_CachedTransformation, _CachedCoordinateSystem);

        /// <summary>
        /// Exact equality per component, with no tolerance; double.Equals treats NaN as equal to
        /// NaN.
        /// </summary>
        private static bool SamePlacement(PlacementValues a, PlacementValues b)
        {
            return SamePlacementPoint(a.Position, b.Position)
                && SamePlacementRotation(a.Rotation, b.Rotation);
        }

        private static bool SamePlacementPoint(Pnt a, Pnt b)
        {
            return a.X.Equals(b.X) && a.Y.Equals(b.Y) && a.Z.Equals(b.Z);
        }

        private static bool SamePlacementRotation(Quaternion a, Quaternion b)
        {
            return a.X.Equals(b.X) && a.Y.Equals(b.Y)
                && a.Z.Equals(b.Z) && a.W.Equals(b.W);
        }

        /// <summary>
        /// Writes the pose and clears caches only; no undo, shape invalidation or notification
        /// happens here.
        /// </summary>
        private void InstallPlacementRaw(PlacementValues value)
        {
            _Position = value.Position;
            _Rotation = value.Rotation;
            _CachedTransformation = null;
            _CachedCoordinateSystem = null;
        }

        private void PublishPreparedPlacement(
            PlacementValues before,
            IShapeDependent[] bodyDependents)
        {
            // Dependents come from the snapshot taken at validation, not from the live list.
            ObjectEditTransaction.Notify(() =>
                Shape?.InvalidateObjectEditTransformationRuntime());
            foreach (var dependent in bodyDependents)
                ObjectEditTransaction.Notify(() => dependent.OnTransformInvalidated(this));
            // Position and Rotation are raised only when that part of the pose actually changed.
            if (!SamePlacementPoint(before.Position, _Position))
                ObjectEditTransaction.Notify(() => base.RaisePropertyChanged(nameof(Position)));
            if (!SamePlacementRotation(before.Rotation, _Rotation))
                ObjectEditTransaction.Notify(() => base.RaisePropertyChanged(nameof(Rotation)));
            ObjectEditTransaction.Notify(() => RaiseVisualChanged());
        }

        /// <summary>
        /// A body move may affect several projected surfaces, so it is one atomic
        /// engraving edit. Edits on the drawing plane are deferred when the model allows it.
        /// </summary>
        private bool TryPrepareSurfacePlacement(
            Pnt position, Quaternion rotation,
            out EngravingConfig.CustomSurfaceEditPreparation preparation)
        {
            // A true result with a null preparation tells the setter to apply the change directly.
            preparation = null;
            if (SurfaceMappingPreparation.Runner == null || IsDeserializing
                || Model == null || Model.UndoHandler.IsRestoring
                || CoreContext.Current?.Document != Model
                || Shape is not IEngravable { Engraving: { Enable3D: true } placementEngraving }
                || placementEngraving.Model3D is not CustomBackingModel { HasChartMapping: true } backingModel)
            {
                // No surface work is needed without a runner, while deserializing, outside the
                // current document's model, during an undo restore, or unless the active shape has
                // a 3D engraving on a chart-mapped custom backing model.
                return true;
            }

            // When the backing model can defer projection and the model is being edited on the
            // drawing plane, the change is applied directly.
            if (backingModel.CanDeferProjectionIn2D
                && CoreContext.Current.IsEditingOnDrawingPlane(Model))
            {
                return true;
            }

            // A coat workspace scope is opened only for Coat mapping mode and closes when the
            // method returns, after Run.
            using var coatScope = Shape is IEngravable
                {
                    Engraving:
                    {
                        Model3D: CustomBackingModel { Mapping.Mode:
                            SurfaceMappingMode.Coat }
                    }
                }
                ? SurfaceCoatWorkspace.Begin()
                : null;
            try
            {
                preparation = EngravingConfig.PrepareCustomSurfaceObjectEdits(
                    new[] { PreparePlacementEdit(Model, Shape, position, rotation) }, false);
                // Run does the surface work now, before the setter installs and commits.
                preparation.Run();
                return true;
            }
            catch (OperationCanceledException)
            {
                preparation?.Dispose();
                preparation = null;
                return false;
            }
            catch (SurfaceMappingException exception)
            {
                preparation?.Dispose();
                preparation = null;
                Trace.TraceWarning("Surface placement: {0}", exception);
                Messages.Error(exception.Message, target: this);
                return false;
            }
            catch
            {
                preparation?.Dispose();
                preparation = null;
                throw;
            }
        }

        /// <summary>
        /// Replaces the active shape with a detached scaled replacement inside an object edit,
        /// swapping registry entry, dependents, ownership and consumer operands, and undoing all of
        /// it on rollback.
        /// </summary>
        private sealed class PreparedModelScaleReplacement : PreparedTopologyEditPart
        {
            private readonly Body _body;
            private readonly Shape _before;
            private readonly Shape _after;
            private readonly Shape _root;
            private readonly Shape _current;
            /// <summary>
            /// Registry entries of the old and new shape, kept so InstallRaw and RollbackRaw can
            /// swap them.
            /// </summary>
            private readonly WeakReference<Entity> _beforeRegistry;
            private readonly WeakReference<Entity> _afterRegistry;
            /// <summary>
            /// Dependent snapshots of both shapes, taken before any change.
            /// </summary>
            private readonly WeakReference<IShapeDependent>[] _beforeDependents;
            private readonly WeakReference<IShapeDependent>[] _afterDependents;
            /// <summary>
            /// Consumer modifiers whose operand lists are rewritten from _before to _after.
            /// </summary>
            private readonly Rewire[] _rewires;
            /// <summary>
            /// DisplaySignature snapshots; a differing value during validation means a shape
            /// changed after preparation.
            /// </summary>
            private readonly long _revision;
            private readonly long _afterRevision;
            private readonly Pnt _position;
            private readonly Quaternion _rotation;
            private readonly bool _history;
            /// <summary>
            /// Set by InstallRaw so RollbackRaw knows whether anything needs restoring.
            /// </summary>
            private bool _started;
            internal override Model Owner { get; }
            internal override Body Body => _body;
            internal override Shape BeforeShape => _before;
            internal override Shape ResultShape => _after;
            internal override bool HasTopologyChange => true;
            internal override bool ReplacesSource => true;
            internal override bool IsHistory => _history;
            internal override EngravingConfig Configuration => null;
            internal override bool IsNoOp => false;
            internal override string TargetKey =>
                _body.Guid + "/model-scale-topology";
            internal override IEnumerable<Shape> AffectedShapes =>
                new[] { _before, _after }.Concat(_rewires.Select(r => r.Shape));
            internal override IEnumerable<Shape> ChangedGeometryShapes =>
                new[] { _before };

            /// <summary>
            /// True only while the body still sits in the owner model with the replacement as its
            /// active, registered shape.
            /// </summary>
            internal override bool IsResultCurrent =>
                _body.Model == Owner
                && Owner.FindInstance(_body.Guid) == _body
                && _body.Shape == _after
                && _after.Body == _body
                && _after.OwnerDocument == Owner
                && Owner.FindInstance(_after.Guid) == _after;

            internal PreparedModelScaleReplacement(
                Model owner, Body body, Shape expected, Shape replacement, bool history)
            {
                Owner = owner;
                _body = body;
                _before = expected;
                _after = replacement;
                _history = history;
                // The replacement must be a distinct shape with no body and no document.
                if (_before == null || _after == null || _before == _after
                    || _after.Body != null || _after.OwnerDocument != null)
                {
                    throw new InvalidOperationException(
                        "A scaled replacement must be detached.");
                }
                // A non-history part must be a supported primitive scaled into a Solid; the
                // replacement then takes the old Guid and its prepared array flags.
                if (!history)
                {
                    if (!PrimitiveModelScale.Supports(_before) || _after is not Solid)
                        throw new InvalidOperationException(
                            "The scaled replacement is not an exact primitive conversion.");
                    _after.Guid = _before.Guid;
                    _after.CopyPreparedArrayFlags(_before);
                }
                // Snapshot of the stack and pose checked again by ValidateBeforeInstall.
                _root = body._RootShape;
                _current = body._CurrentShape;
                _position = body.Position;
                _rotation = body.Rotation;
                _revision = _before.DisplaySignature;
                _afterRevision = _after.DisplaySignature;
                // Leaves _beforeRegistry null when the Guid is not registered.
                owner.Instances.TryGetValue(_before.Guid, out _beforeRegistry);
                _afterRegistry = new WeakReference<Entity>(_after);
                _beforeDependents = _before.ReadPreparedArrayDependents();
                _afterDependents = _after.ReadPreparedArrayDependents();
                // Distinct modifiers that read _before, each with its full operand list before and
                // after; e.g. operands [X, before] become [X, after].
                _rewires = _before.GetDependents().OfType<ModifierBase2D>()
                    .Where(shape => shape.Operands.Any(input => input == _before))
                    .Distinct<ModifierBase2D>(ReferenceEqualityComparer.Instance)
                    .Select(shape => new Rewire(shape, [.. shape.Operands],
                        [.. shape.Operands.Select(input => input == _before ? (IShapeOperand)_after : input)]))
                    .ToArray();
                // Validates at once, so an inconsistent setup throws from the constructor.
                ValidateBeforeInstall();
            }

            internal override void ValidateBeforeInstall()
            {
                // Any change to body, stack, pose (within 1e-12), signatures, Guids, ownership or
                // registry since the snapshot aborts the edit.
                if (_body.Model != Owner || !Owner.Contains(_body)
                    || Owner.FindInstance(_body.Guid) != _body || _body.Shape != _before
                    || _body._RootShape != _root || _body._CurrentShape != _current
                    || _before.Body != _body || _before.OwnerDocument != Owner
                    || _before.DisplaySignature != _revision
                    || _after.DisplaySignature != _afterRevision
                    || _after.Body != null || _after.OwnerDocument != null
                    || _after.Guid != _before.Guid
                    || !_body.Position.IsEqual(_position, 1e-12)
                    || !_body.Rotation.IsEqual(_rotation)
                    || !Owner.Instances.TryGetValue(_before.Guid, out var registry)
                    || registry != _beforeRegistry)
                {
                    throw new InvalidOperationException(
                        "The model or prepared replacement changed before scaling.");
                }
                // Each consumer must still be in the owner document with exactly the operands seen
                // at preparation.
                foreach (var rewire in _rewires)
                    if (rewire.Shape.OwnerDocument != Owner
                        || !rewire.Shape.Operands.SequenceEqual(
                            rewire.Before, ReferenceEqualityComparer.Instance))
                    {
                        throw new InvalidOperationException(
                            "A model dependent changed before scaling.");
                    }
            }

            internal override void InstallRaw()
            {
                // Flagged before the first write, so a rollback after a partial install still
                // restores.
                _started = true;
                foreach (var rewire in _rewires)
                {
                    rewire.Shape.Operands.Clear();
                    rewire.Shape.Operands.AddRange(rewire.After);
                }
                // The old shape's dependents move to the replacement and the old shape ends with
                // none.
                _before.RestorePreparedArrayDependents([]);
                _after.RestorePreparedArrayDependents(_beforeDependents);
                _before.InstallPreparedArrayOwnership(null, null);
                _after.InstallPreparedArrayOwnership(_body, Owner);
                // The registry entry for the shared Guid now points to the replacement.
                Owner.Instances[_before.Guid] = _afterRegistry;
                // Only the stack slots that held the old shape are switched.
                _body._RootShape = _root == _before ? _after : _root;
                _body._CurrentShape = _current == _before ? _after : _current;
            }

            internal override void RollbackRaw()
            {
                // Nothing to restore if InstallRaw never ran.
                if (!_started)
                    return;
                // Restores operands, stack, registry, ownership and dependents, then clears the
                // flag.
                foreach (var rewire in _rewires)
                {
                    rewire.Shape.Operands.Clear();
                    rewire.Shape.Operands.AddRange(rewire.Before);
                }
                _body._RootShape = _root;
                _body._CurrentShape = _current;
                Owner.Instances[_before.Guid] = _beforeRegistry;
                _after.InstallPreparedArrayOwnership(null, null);
                _before.InstallPreparedArrayOwnership(_body, Owner);
                _before.RestorePreparedArrayDependents(_beforeDependents);
                _after.RestorePreparedArrayDependents(_afterDependents);
                _started = false;
            }

            internal override void Publish() => _body.PublishPreparedArrayTopology(Owner);

            /// <summary>
            /// Undo keeps the old shape as the desired one; preparing that state builds a history
            /// replacement back to it.
            /// </summary>
            internal override ObjectEditState CaptureUndoState() =>
                new ModelScaleReplacementState(_body.Guid, _before);

            /// <summary>
            /// Same result means the same body and the very same replacement instance.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other) =>
                other is PreparedModelScaleReplacement result
                && ReferenceEquals(result._body, _body)
                && ReferenceEquals(result._after, _after);

            internal override void ProjectToClone(Func<Guid, Entity> resolve)
            {
                // No projection when the clone has no matching body.
                if (resolve(_body.Guid) is not Body body)
                    return;
                // The old shape must resolve from the clone map and only while the cloned body has
                // no owner document; otherwise the preview fails.
                var before = (body.OwnerDocument == null ? resolve(_before.Guid) as Shape : null)
                    ?? throw new SurfaceMappingException(
                        "The scaled workpiece preview is unavailable.");
                // A new geometry clone of the replacement is made for the preview.
                var after = (Shape)ExistingGeometryClone.Create(_after, out _);
                // Maps source shapes into the clone: the old shape to the new clone, null to null,
                // anything else by Guid or the projection fails.
                Shape Map(Shape source) => source == _before
                    ? after
                    : source == null ? null
                    : resolve(source.Guid) as Shape
                        ?? throw new SurfaceMappingException(
                            "The workpiece preview topology is unavailable.");
                // The clone takes the old shape's Guid, like the real replacement.
                after.Guid = before.Guid;
                after.InstallPreparedArrayOwnership(body, null);
                body.InstallPreparedArrayTopology(Map(_root), Map(_current));
                // Cloned consumers read the new clone where they read the old shape.
                foreach (var rewire in _rewires)
                    if (resolve(rewire.Shape.Guid) is ModifierBase2D clone)
                        for (int i = 0; i < clone.Operands.Count; i++)
                            if (clone.Operands[i] == before)
                                clone.Operands[i] = after;
            }

            /// <summary>
            /// The cloned shape that the replacement stands in for, found by the old Guid.
            /// </summary>
            internal override Shape ReplacedClone(Func<Guid, Entity> resolve) =>
                resolve(_before.Guid) as Shape;

            /// <summary>
            /// The cloned body's active shape is taken as the result.
            /// </summary>
            internal override Shape ResolveCloneResult(Func<Guid, Entity> resolve) =>
                (resolve(_body.Guid) as Body)?.Shape;

            /// <summary>
            /// The old shape projects onto the cloned result when that resolves; any other source
            /// keeps its copy.
            /// </summary>
            internal override Shape ResolveCloneProjectionRoot(
                Shape source, Shape copy, Func<Guid, Entity> resolve) =>
                source == _before ? ResolveCloneResult(resolve) ?? copy : copy;

            private sealed record Rewire(
                ModifierBase2D Shape, IShapeOperand[] Before, IShapeOperand[] After);
        }

        private sealed class ModelScaleReplacementState : ObjectEditState
        {
            /// <summary>
            /// Body Guid and the shape to reinstall.
            /// </summary>
            private Guid _BodyId;
            private Shape _Desired;

            public ModelScaleReplacementState(Guid bodyId, Shape desired)
            {
                _BodyId = bodyId;
                _Desired = desired;
            }

            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                // A body that is no longer in the model ends the history step with an exception.
                if (owner.FindInstance(_BodyId) is not Body body)
                    throw new InvalidOperationException(
                        "The scaled model history target is unavailable.");
                // Expects the body's present shape and swaps in the stored one as a history part,
                // which skips the primitive check.
                return new PreparedModelScaleReplacement(
                    owner, body, body.Shape, _Desired, true);
            }
        }

        /// <summary>
        /// The two values of one pose, compared exactly by SamePlacement.
        /// </summary>
        readonly record struct PlacementValues(Pnt Position, Quaternion Rotation);
        /// <summary>
        /// Cached transforms saved for RollbackRaw so the previous caches come back unchanged.
        /// </summary>
        readonly record struct PlacementCaches(
            Trsf? Transformation, Ax3? CoordinateSystem);

        /// <summary>
        /// One Body move as a part of an object edit transaction. The proposed
        /// pose is installed only by <see cref="InstallRaw"/>.
        /// </summary>
        private sealed class PreparedPlacement : PreparedObjectEditPart
        {
            private readonly Body _Body;
            private readonly Shape _ExpectedShape;
            /// <summary>
            /// Root snapshot; a different root at validation aborts the edit.
            /// </summary>
            private readonly Shape _ExpectedRoot;
            private readonly PlacementValues _Before;
            private readonly PlacementValues _After;
            private readonly bool _History;
            private PlacementCaches _OriginalCaches;
            internal override Model Owner { get; }
            internal override string TargetKey => _Body.Guid + "/placement";
            internal Body Target => _Body;
            /// <summary>
            /// Built the same way as GetTransformation, but from the proposed pose.
            /// </summary>
            internal Trsf ProposedTransformation => new(_After.Rotation, _After.Position.ToVec());
            /// <summary>
            /// A no-op when the proposed pose equals the current one component by component.
            /// </summary>
            internal override bool IsNoOp => SamePlacement(_Before, _After);
            internal override IEnumerable<Shape> AffectedShapes => _Affected;
            /// <summary>
            /// Filled during ValidateBeforeInstall.
            /// </summary>
            private Shape[] _Affected = Array.Empty<Shape>();
            private IShapeDependent[] _BodyDependents = Array.Empty<IShapeDependent>();

            /// <summary>
            /// The current pose is read from the raw fields, then validated at once.
            /// </summary>
            internal PreparedPlacement(Model owner, Body body, Shape expectedShape,
                PlacementValues after, bool history = false)
            {
                Owner = owner;
                _Body = body;
                _ExpectedShape = expectedShape;
                _ExpectedRoot = body.RootShape;
                _Before = body.ReadPlacementValues();
                _After = after;
                _History = history;
                ValidateBeforeInstall();
            }

            internal override void ValidateBeforeInstall()
            {
                // The body must still be in the owner model with the same shapes and exactly the
                // pose read at construction.
                if (Owner == null || _Body.Model != Owner || _Body.OwnerDocument != Owner
                    || !Owner.Contains(_Body) || Owner.FindInstance(_Body.Guid) != _Body
                    || _Body.Shape != _ExpectedShape || _Body.RootShape != _ExpectedRoot
                    || (_ExpectedShape != null && (_ExpectedShape.Body != _Body
                        || Owner.FindInstance(_ExpectedShape.Guid) != _ExpectedShape))
                    || !SamePlacement(_Before, _Body.ReadPlacementValues()))
                {
                    throw new InvalidOperationException(
                        "The prepared Body placement target or pose changed.");
                }
                // History parts restore recorded poses and skip the range checks below.
                if (!_History)
                {
                    // Only a changed position is checked; e.g. X = NaN or infinity throws.
                    if (!SamePlacementPoint(_Before.Position, _After.Position))
                    {
                        if (!double.IsFinite(_After.Position.X)
                            || !double.IsFinite(_After.Position.Y)
                            || !double.IsFinite(_After.Position.Z))
                        {
                            throw new ArgumentOutOfRangeException(
                                nameof(Position), "Position must be finite.");
                        }
                    }
                    // Only a changed rotation is checked.
                    if (!SamePlacementRotation(_Before.Rotation, _After.Rotation))
                    {
                        var q = _After.Rotation;
                        // Example: (0,0,0,1) gives 1 and passes; (0,0,0,0) gives 0 and throws;
                        // components near 1e200 overflow to infinity and throw too.
                        double lengthSquared = q.X * q.X + q.Y * q.Y
                            + q.Z * q.Z + q.W * q.W;
                        if (!double.IsFinite(q.X) || !double.IsFinite(q.Y)
                            || !double.IsFinite(q.Z) || !double.IsFinite(q.W)
                            || !double.IsFinite(lengthSquared) || lengthSquared <= 0)
                        {
                            throw new ArgumentOutOfRangeException(
                                nameof(Rotation), "Rotation must be finite and nonzero.");
                        }
                    }
                }

                // Caches, dependents and affected shapes are captured at the last validation,
                // right before install.
                _OriginalCaches = _Body.ReadPlacementCaches();
                _BodyDependents = _Body.GetDependents().ToArray();
                // Root, expected shape and shape dependents, without nulls and deduplicated by
                // reference.
                _Affected = new[] { _ExpectedRoot, _ExpectedShape }
                    .Concat(_BodyDependents.OfType<Shape>())
                    .Where(shape => shape != null)
                    .Distinct<Shape>(ReferenceEqualityComparer.Instance).ToArray();
            }

            /// <summary>
            /// Undo stores the pose from before this edit.
            /// </summary>
            internal override ObjectEditState CaptureUndoState() =>
                new PlacementState(_Body.Guid, _Before);

            internal override void ProjectToClone(Func<Guid, Entity> resolve)
            {
                // The cloned body, when it resolves, takes the proposed pose directly.
                if (resolve(_Body.Guid) is Body body) body.InstallPlacementRaw(_After);
            }
            internal override void InstallRaw() => _Body.InstallPlacementRaw(_After);
            /// <summary>
            /// Restores the exact previous pose and caches instead of clearing them.
            /// </summary>
            internal override void RollbackRaw()
            {
                _Body._Position = _Before.Position;
                _Body._Rotation = _Before.Rotation;
                _Body._CachedTransformation = _OriginalCaches.Transformation;
                _Body._CachedCoordinateSystem = _OriginalCaches.CoordinateSystem;
            }
            /// <summary>
            /// Notifications use the pose before the edit to decide which properties changed.
            /// </summary>
            internal override void Publish() => _Body.PublishPreparedPlacement(
                _Before, _BodyDependents);

            /// <summary>
            /// Same result means the same body with an identical proposed pose.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other) =>
                other is PreparedPlacement result && ReferenceEquals(result._Body, _Body)
                && SamePlacement(result._After, _After);
        }

        private sealed class PlacementState : ObjectEditState
        {
            /// <summary>
            /// Body Guid and the pose to return to.
            /// </summary>
            private readonly Guid _BodyId;
            private readonly PlacementValues _Values;

            internal PlacementState(Guid body, PlacementValues values)
            {
                _BodyId = body;
                _Values = values;
            }

            /// <summary>
            /// Builds a history placement against the body's present shape, which skips the
            /// finiteness checks; a missing body throws.
            /// </summary>
            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                if (owner.FindInstance(_BodyId) is not Body body)
                    throw new InvalidOperationException(
                        "The Body placement history target is missing.");
                return new PreparedPlacement(owner, body, body.Shape, _Values, true);
            }
        }
    }
}
