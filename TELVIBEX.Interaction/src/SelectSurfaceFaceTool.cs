/*
 * Starts a face-only subshape pick on the target body and resolves a finished face pick to a
 * reference against the body's transformed BRep. When a reference is found, the action and the
 * tool are stopped and that single reference is passed to the callback, so one successful pick
 * ends the tool. A null reference resets the action so another face can be picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// Picks a single face of a body and reports its subshape reference.
    /// </summary>
    public sealed class SelectSurfaceFaceTool : Tool
    {
        private readonly Body _target;
        private readonly Action<SubshapeReference> _selected;

        public SelectSurfaceFaceTool(Body target, Action<SubshapeReference> selected)
        {
            _target = target;
            _selected = selected;
        }

        protected override bool OnStart()
        {
            var action = new SelectSubshapeAction(SubshapeTypes.Face, _target);

            if (!StartAction(action))
                return false;

            SetCursor(Cursors.SelectFace);
            SetHintMessage(SurfaceMappingText.T("PickFaceHint"));

            action.Finished += (sender, args) =>
            {
                if (args.SelectedSubshapeType != SubshapeTypes.Face)
                    return;

                var reference = _target.Shape.GetSubshapeReference(_target.Shape.GetTransformedBRep(), args.SelectedSubshape);

                if (reference is null)
                {
                    sender.Reset();
                    return;
                }

                // The action and the tool are stopped before the callback runs, so the callback
                // sees a tool that has already finished.
                StopAction(sender);
                Stop();
                _selected(reference);
            };

            return true;
        }

        public override bool OnEntitySelectionChanging(IEnumerable<InteractiveEntity> entitiesToSelect, IEnumerable<InteractiveEntity> entitiesToUnSelect)
        {
            // Returns true only when at least one entity is being selected, so a change that only
            // unselects is refused.
            return entitiesToSelect.Any();
        }
    }
}
