/*
 * Starts a subshape pick limited to edges and faces of the target body, and each finished pick
 * toggles the picked subshape in a list that pairs its reference with a highlight shape drawn on
 * the top layer. The hint shows the current count after each change. Enter with at least one entry
 * stops the tool and hands the collected references to the callback. Cleanup removes and disposes
 * every highlight still held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Key = System.Windows.Input.Key;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// Multi-selects boundary subshapes of a body. Picking a selected subshape again
    /// deselects it; Enter confirms the selection.
    /// </summary>
    public sealed class SelectSurfaceBoundaryTool : Tool
    {
        private readonly Body _target;
        private readonly Action<SubshapeReference[]> _selected;
        /// <summary>
        /// Each entry pairs a reference with the highlight that marks it; the highlight is owned
        /// here and must be removed from the context and disposed whenever its entry goes.
        /// </summary>
        private readonly List<(SubshapeReference Ref, AIS_Shape Shape)> _selection;

        public SelectSurfaceBoundaryTool(Body target, Action<SubshapeReference[]> selected)
        {
            _target = target;
            _selected = selected;
            _selection = new List<(SubshapeReference, AIS_Shape)>();
        }

        protected override bool OnStart()
        {
            var action = new SelectSubshapeAction(SubshapeTypes.Edge | SubshapeTypes.Face, _target);

            if (!StartAction(action))
                return false;

            SetCursor(Cursors.SelectFace);
            ShowHint();

            action.Finished += OnSelectFinished;

            return true;
        }

        private void ShowHint()
        {
            SetHintMessage(SurfaceMappingText.F("BoundaryPickHint", _selection.Count));
        }

        public override bool OnKeyPressed(Key key, ModifierKeys modifiers)
        {
            // With an empty selection Enter falls through to the base handling, so nothing is
            // confirmed.
            if (key == Key.Enter && _selection.Count > 0)
            {
                // ToArray copies the references so the array passed to the callback is unaffected
                // when Cleanup later clears _selection.
                var chosen = _selection.Select(s => s.Ref).ToArray();
                Stop();
                _selected(chosen);

                return true;
            }

            return base.OnKeyPressed(key, modifiers);
        }

        protected override void Cleanup()
        {
            foreach (var (_, shape) in _selection)
            {
                // Passing false defers the viewer update while highlights are removed.
                WorkspaceController.AisContext.Remove(shape, false);
                shape.Dispose();
            }

            _selection.Clear();

            base.Cleanup();
        }

        public override bool OnEntitySelectionChanging(IEnumerable<InteractiveEntity> toSelect, IEnumerable<InteractiveEntity> toUnselect)
        {
            // Returns true only when at least one entity is being selected, so a change that only
            // unselects is refused.
            return toSelect.Any();
        }

        private void OnSelectFinished(SelectSubshapeAction sender, SelectSubshapeAction.EventArgs args)
        {
            // Picks of any other subshape type are dropped, and the action is reset so picking can
            // continue.
            if (args.SelectedSubshapeType != SubshapeTypes.Edge && args.SelectedSubshapeType != SubshapeTypes.Face)
            {
                sender.Reset();
                return;
            }

            // The pick is resolved against the body's transformed BRep; a null result is dropped
            // like an unsupported type.
            var reference = _target.Shape.GetSubshapeReference(_target.Shape.GetTransformedBRep(), args.SelectedSubshape);

            if (reference is null)
            {
                sender.Reset();
                return;
            }

            // References are matched with Equals, so picking an already selected edge or face a
            // second time deselects it.
            var index = _selection.FindIndex(s => Equals(s.Ref, reference));

            if (index >= 0)
            {
                // The highlight is removed and disposed before RemoveAt, while the entry is still
                // at this index.
                WorkspaceController.AisContext.Remove(_selection[index].Shape, false);
                _selection[index].Shape.Dispose();
                _selection.RemoveAt(index);
            }
            else
            {
                var shape = new AIS_Shape(args.SelectedSubshape);
                shape.SetColor(new Quantity_Color(0.9, 0.25, 0.08, Quantity_TypeOfColor.Quantity_TOC_RGB));
                shape.SetWidth(3);
                shape.SetZLayer((int)Graphic3d_ZLayerId.Graphic3d_ZLayerId_Top);

                WorkspaceController.AisContext.Display(shape, false);
                // Deactivating the highlight keeps it out of picking, so later picks land on the
                // body's own subshapes.
                WorkspaceController.AisContext.Deactivate(shape);

                _selection.Add((reference, shape));
            }

            // Reset runs on every path so the action keeps accepting picks; Invalidate redraws
            // because the display calls passed false.
            sender.Reset();
            ShowHint();

            WorkspaceController.Invalidate();
        }
    }
}
