using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// Progress of the 3D workflow for the active document.
/// </summary>
public sealed class ThreeDWorkflowSnapshot
{
    public ThreeDWorkflowStep CurrentStep { get; init; }

    public bool CalibrationReady { get; init; }

    public bool HasModel { get; init; }

    public bool HasArtwork { get; init; }

    public bool HasProjection { get; init; }

    public int ModelCount { get; init; }

    public int ArtworkCount { get; init; }

    public int ProjectedArtworkCount { get; init; }
}

/// <summary>
/// Ordering is intentional: projection cannot be meaningful until both data
/// domains exist in the active document.
/// </summary>
public static class ThreeDWorkflowState
{
    /// <summary>
    /// Evaluates the next step from the bodies of the document.
    /// </summary>
    public static ThreeDWorkflowSnapshot Evaluate(Model? document, bool calibrationReady)
    {
        // Bodies without a shape are ignored. A null document yields no bodies, which gives
        // Model.
        var bodies = document?.OfType<Body>().Where(body => body.Shape != null)
            .ToArray() ?? [];
        var models = bodies.Where(IsModelBody).ToArray();
        var artworks = bodies.Where(IsArtworkBody).ToArray();
        var projected = artworks.Count(body => HasValidProjection(body, document));
        // Projection counts as done only when every artwork is projected. With no artwork it is
        // false.
        var hasProjection = artworks.Length > 0 && projected == artworks.Length;
        // Steps are checked in order. With models and 3 artworks of which 2 are projected, the
        // step is Projection.
        var step = models.Length == 0 ? ThreeDWorkflowStep.Model
            : artworks.Length == 0 ? ThreeDWorkflowStep.Artwork
            : !hasProjection ? ThreeDWorkflowStep.Projection
            : ThreeDWorkflowStep.Ready;
        return new ThreeDWorkflowSnapshot
        {
            CurrentStep = step,
            CalibrationReady = calibrationReady,
            HasModel = models.Length > 0,
            HasArtwork = artworks.Length > 0,
            HasProjection = hasProjection,
            ModelCount = models.Length,
            ArtworkCount = artworks.Length,
            ProjectedArtworkCount = projected
        };
    }

    /// <summary>
    /// Solids and meshes count as models unless they carry a crystal point cloud component.
    /// </summary>
    public static bool IsModelBody(Body? body) =>
        body?.Shape?.ShapeType is ShapeType.Solid or ShapeType.Mesh
        && body.FindComponent<CrystalPointCloudComponent>(false) is null;

    /// <summary>
    /// The model bodies of the document, in document order; none for a null document.
    /// </summary>
    public static IReadOnlyList<Body> ModelBodies(Model? document) =>
        document?.OfType<Body>().Where(IsModelBody).ToArray() ?? Array.Empty<Body>();

    public static bool IsArtworkBody(Body? body) =>
        body?.Shape is IEngravable && body.Shape.ShapeType == ShapeType.Sketch;

    public static bool HasValidProjection(Body? body, Model? document)
    {
        // This needs 3D engraving enabled with a custom backing model that names a non-empty
        // target.
        if (body?.Shape is not IEngravable { Engraving.Enable3D: true, Engraving.Model3D: CustomBackingModel model }
            || model.TargetBodyGuid == Guid.Empty)
            return false;
        // A target that was deleted or is no longer a model leaves the artwork unprojected.
        return document?.FindInstance(model.TargetBodyGuid) is Body target && IsModelBody(target);
    }

    public static IReadOnlyList<Body> GetUnprojectedArtwork(Model? document) =>
        document?.OfType<Body>().Where(body => IsArtworkBody(body) && !HasValidProjection(body, document)).ToArray()
        ?? Array.Empty<Body>();
}
