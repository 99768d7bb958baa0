/*
 * Recognizes an unowned creation preview of a supported shape and completes it by committing its
 * body to the active model as one undo step.
 */
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Shapes
{
  /// <summary>Shared finalization contract for creation previews.</summary>
  internal static class CreationPreview
  {
    /// <summary>
    /// The shape must be a listed type, flagged as a preview, and outside any document; it must
    /// also be bodiless or the root of a body that no model holds.
    /// </summary>
    internal static bool IsDetached(Shape shape)
    {
      bool supported = shape is Rectangle || shape is Ellipse
        || shape is Primitives.Circle || shape is PolyLine
        || shape is FreehandCurve || shape is EllipticArc
        || shape is PathCurve || shape is BezierCurve
        || shape is Point2D;
      Body body;
      return supported && shape is ICreationPreview preview
        && preview.IsCreationPreview && shape.OwnerDocument == null
        && ((body = shape.Body) == null || (body.Model == null && ReferenceEquals(body.RootShape, shape)));
    }

    /// <summary>
    /// Throws unless the shape is still detached, has a body, and owner is both the current
    /// document and the workspace model. It then names the body, ends the preview, adds the body,
    /// marks the model unsaved and commits undo.
    /// </summary>
    internal static Body Complete(Shape shape, Model owner)
    {
      Body body = shape?.Body;
      if (!IsDetached(shape) || body == null || owner == null
        || !ReferenceEquals(CoreContext.Current?.Document, owner)
        || !ReferenceEquals(CoreContext.Current?.Workspace?.Model, owner))
        throw new System.InvalidOperationException(
          "A creation preview must complete in its active owner workspace.");
      body.AssignCreationPreviewName(owner);
      ((ICreationPreview)shape).EndPreview();
      owner.Add(body, true);
      owner.MarkAsUnsaved();
      owner.UndoHandler.Commit();
      return body;
    }
  }
}
