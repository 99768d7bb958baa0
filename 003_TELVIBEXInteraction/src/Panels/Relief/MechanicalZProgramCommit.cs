namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// A program-zero commit of one position sample. <see cref="Commit"/> hands the publishing step to
/// the runtime, which runs it only while the sample's reference and motion revision still hold.
/// </summary>
public sealed class MechanicalZProgramCommit
{
    private readonly Action<Action> _commit;

    public MechanicalZProgramCommit(MechanicalZPositionSample sample, Action<Action> commit)
    {
        Sample = sample ?? throw new ArgumentNullException(nameof(sample));
        _commit = commit ?? throw new ArgumentNullException(nameof(commit));
    }

    public MechanicalZPositionSample Sample { get; }

    public void Commit(Action publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        _commit(publish);
    }
}
