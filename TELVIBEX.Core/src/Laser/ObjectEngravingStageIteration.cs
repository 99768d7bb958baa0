/*
 * Records identifying one occurrence of an ordered program stage and each individual repeat or
 * spatial iteration of it.
 */
namespace TELVIBEX.Core.Laser;

public sealed record ObjectEngravingStageIteration(
    ObjectEngravingStageOccurrence Occurrence,
    int RepeatIndex,
    int SpatialIndex);

public sealed record ObjectEngravingStageOccurrence(
    Guid ProgramOccurrenceId,
    Guid SourceId,
    Guid StageId,
    int StageIndex,
    int RepeatCount);
