/*
 * Applies a planar linear map about an anchor point to a body, in two phases. TryPrepare works out
 * the new pose and the shape-specific geometry from the source body, then returns a deferred
 * action that installs them. TryApply runs that action at once on the same body. Only ellipses,
 * circles, spirals and 2D groups get an action; every other shape kind passes with a null action.
 */
using System;
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes;

public static class DimensionDrawingTransform {
    /// <summary>
    /// Returns false when a group holds a vector union object. Body kinds
    /// without a transform contract return true and leave apply null.
    /// </summary>
    public static bool TryPrepare(
        Body body, Pnt anchor, Affine2D linear,
        out Action<Body>? apply) {
        apply = null;
        // Shape kinds outside this list report success but leave apply null, so TryApply returns
        // false for them.
        if (body.Shape is not (Ellipse
            or Primitives.Circle or Primitives.Spiral or Group2D))
            return true;
        // An identity linear part produces a no-op action and skips the pose and geometry work
        // entirely.
        if (linear.M11 == 1 && linear.M22 == 1
            && linear.M12 == 0 && linear.M21 == 0) {
            apply = _ => { };
            return true;
        }
        // The pose is computed once from the source body, and every closure below captures it.
        var change = PlanarDrawingTransform.About(body, anchor, linear);
        switch (body.Shape) {
        case Ellipse native: {
            var data = native.MapDrawingGeometry(
                change.Local, RoundPrimitiveGeometry.Read(native), false, out _);
            // The action casts target.Shape, so whatever body it runs on must hold the same shape
            // kind as the prepared one.
            apply = target => ((Ellipse)target.Shape).InstallDrawingTransform(
                change, data);
            break;
        }
        case Primitives.Circle circle: {
            // A circle is mapped through its elliptical outline with the flag set to true, and the
            // returned turn is handed to the install call.
            var data = circle.GetEllipticalOutline().MapDrawingGeometry(
                change.Local, RoundPrimitiveGeometry.Read(circle), true,
                out var turn);
            apply = target => ((Primitives.Circle)target.Shape)
                .InstallDrawingTransform(change, data, turn);
            break;
        }
        case Primitives.Spiral spiral: {
            var map = spiral.PrepareDrawingTransform(change);
            apply = target => ((Primitives.Spiral)target.Shape)
                .ApplyDrawingTransform(change, map);
            break;
        }
        case Group2D group:
            if (VectorUnionTransformGuard.ContainsVectorUnionObject(group)) {
                VectorUnionTransformGuard.Warn();
                return false;
            }
            apply = target => ((Group2D)target.Shape).ApplyDrawingTransform(change);
            break;
        }
        return true;
    }

    /// <summary>
    /// Transforms a body in place by the planar linear map about the
    /// anchor. Returns false when no transform could be prepared.
    /// </summary>
    public static bool TryApply(
        Body body, Pnt anchor, Affine2D linear) {
        // Returns false both for a group refused by the vector-union guard and for shape kinds
        // that have no transform.
        if (!TryPrepare(body, anchor, linear, out var apply) || apply == null)
            return false;
        apply(body);
        return true;
    }
}
