namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// A program-zero commit of one position sample. <see cref="Commit"/> hands the publishing step to
/// the runtime, which runs it only while the sample's reference and motion revision still hold.
/// </summary>
public sealed class MechanicalZProgramCommit : IDisposable
{
    private readonly Action<Action> _commit;
    private bool _ended;

    public MechanicalZProgramCommit(MechanicalZPositionSample sample, Action<Action> commit)
    {
        Sample = sample ?? throw new ArgumentNullException(nameof(sample));
        _commit = commit ?? throw new ArgumentNullException(nameof(commit));
    }

    public MechanicalZPositionSample Sample { get; }

    /// <summary>
    /// True once a commit went through.
    /// </summary>
    public bool IsCommitted { get; private set; }

    /// <summary>
    /// Refused once the scope has ended.
    /// </summary>
    public void Commit(Action publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        ObjectDisposedException.ThrowIf(_ended, this);
        _commit(publish);
        IsCommitted = true;
    }

    /// <summary>
    /// Ends the scope, committed or not.
    /// </summary>
    public void Dispose() => _ended = true;
}
