namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// What a mechanical Z coordinate was read against: the board and its connection generation, the
/// coordinate version, the board's key, its coordinate system and the program connection revision.
/// A reference read later matches only when every part is unchanged.
/// </summary>
public sealed class MechanicalZCoordinateReference
{
    public MechanicalZCoordinateReference(
        object board,
        long generation,
        long coordinateVersion,
        string boardKey,
        MechanicalZCoordinateSystem coordinates,
        long programConnectionRevision)
    {
        Board = board;
        Generation = generation;
        CoordinateVersion = coordinateVersion;
        BoardKey = boardKey;
        Coordinates = coordinates;
        ProgramConnectionRevision = programConnectionRevision;
    }

    public object Board { get; }
    public long Generation { get; }
    public long CoordinateVersion { get; }
    public string BoardKey { get; }
    public MechanicalZCoordinateSystem Coordinates { get; }
    public long ProgramConnectionRevision { get; }

    public bool Matches(MechanicalZCoordinateReference? other) =>
        other is not null
        && ReferenceEquals(Board, other.Board)
        && Generation == other.Generation
        && CoordinateVersion == other.CoordinateVersion
        && BoardKey == other.BoardKey
        && Coordinates == other.Coordinates
        && ProgramConnectionRevision == other.ProgramConnectionRevision;
}
