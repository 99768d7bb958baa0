/*
 * Holds the immutable data for a photo focus trial: sweep and panel options, a world-space
 * rectangle, per-sample records, and metadata that bundles identifiers, hashes, the frame
 * rectangle, the options and the samples. PhotoFocusTrial pairs a Mm3dWizardTrialPlan with that
 * metadata and reads its options from it.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Omitted arguments take these defaults, and as a record it compares by value, StepIsStfSuggestion
/// included.
/// </summary>
internal sealed record PhotoFocusTrialOptions(
    int CentreDeltaS = 0,
    int StepS = 100,
    int HalfCount = 3,
    double PanelWidthMm = 12.0,
    double SamplePitchMm = 4.0)
{
    /// <summary>Pitch derived only from supporting-415s STF evidence.</summary>
    public bool StepIsStfSuggestion { get; init; }
}

internal readonly record struct PhotoFocusWorldRect(double XMin, double YMin, double Width, double Height)
{
    /// <summary>
    /// Derived edge rather than stored, so it always follows XMin and Width; for example, XMin 10
    /// and Width 12 give 22.
    /// </summary>
    public double XMax => XMin + Width;

    public double YMax => YMin + Height;
}

internal sealed record PhotoFocusTrialSample(
    int Index,
    int ActualFocusS,
    int CompensationS,
    PhotoFocusWorldRect RoiRect);

internal sealed class PhotoFocusTrialMetadata
{
    public string PlanId { get; }

    /// <summary>
    /// A constant, the same for every instance and not passed in.
    /// </summary>
    public string GeometryKind => "CompactNeighbourhood";

    public int RowId { get; }

    public double AnchorX { get; }

    public double AnchorY { get; }

    public int ReferenceS { get; }

    public int? OriginalRowDeltaS { get; }

    public bool HasStfReference { get; }

    public string SourceHash { get; }

    public string StateHash { get; }

    public string CorrectionSha256 { get; }

    public string DefinitionSha256 { get; }

    public PhotoFocusWorldRect FrameRect { get; }
    public PhotoFocusTrialOptions Options { get; }
    public IReadOnlyList<PhotoFocusTrialSample> Samples { get; }

    internal PhotoFocusTrialMetadata(
        string planId,
        int rowId,
        double anchorX,
        double anchorY,
        int referenceS,
        int? originalRowDeltaS,
        bool hasStfReference,
        string sourceHash,
        string stateHash,
        string correctionSha256,
        string definitionSha256,
        PhotoFocusWorldRect frameRect,
        PhotoFocusTrialOptions options,
        IEnumerable<PhotoFocusTrialSample> samples)
    {
        PlanId = planId;
        RowId = rowId;
        AnchorX = anchorX;
        AnchorY = anchorY;
        ReferenceS = referenceS;
        OriginalRowDeltaS = originalRowDeltaS;
        HasStfReference = hasStfReference;
        SourceHash = sourceHash;
        StateHash = stateHash;
        CorrectionSha256 = correctionSha256;
        DefinitionSha256 = definitionSha256;
        FrameRect = frameRect;
        Options = options;
        // ToArray reads the sequence once into a snapshot, so later changes to the caller's
        // collection do not show here; a null sequence throws ArgumentNullException.
        Samples = Array.AsReadOnly(samples.ToArray());
    }
}

internal sealed class PhotoFocusTrial
{
    public Mm3dWizardTrialPlan Plan { get; }
    public PhotoFocusTrialMetadata Metadata { get; }

    /// <summary>
    /// Read through Metadata, so it is the same options object as Metadata.Options.
    /// </summary>
    public PhotoFocusTrialOptions Options => Metadata.Options;

    internal PhotoFocusTrial(Mm3dWizardTrialPlan plan, PhotoFocusTrialMetadata metadata)
    {
        Plan = plan;
        Metadata = metadata;
    }
}
