namespace TELVIBEX.Core.Laser;

/// <summary>
/// What SketchConverter.InspectAggregateChildPrograms found for a group whose children carry their
/// own ordered programs: the two supported paths (joint outlines, slope projection) and the
/// reasons the aggregate path is not taken.
/// </summary>
internal enum AggregateChildProgramSupport
{
    NotApplicable,
    JointAndParentProjection,
    OtherParentProjection,
    DashedAggregate,
    NativeParentPostprocessing,
    NativeJointPostprocessing,
    NestedProjection,
    IndependentControl,
    JointChildFillOwnership,
    NestedJointAggregate,
    LegacyArrayDescendant,
    JointOutlinePrograms,
    SlopePrograms
}
