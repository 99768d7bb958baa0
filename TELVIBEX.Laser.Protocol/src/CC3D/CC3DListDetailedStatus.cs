namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
///     Parsed reply to the detailed LIST write-command status query.
/// </summary>
internal sealed class CC3DListDetailedStatus
{
    private readonly byte[] _rawResponse;

    internal CC3DListDetailedStatus(
        CC3DSummaryStatus status,
        ushort rawDetail,
        byte[] rawResponse)
    {
        Status = status;
        RawDetail = rawDetail;
        // Cloned here and on read, so neither the caller nor a consumer can change the stored
        // reply.
        _rawResponse = (byte[])rawResponse.Clone();
    }

    public CC3DSummaryStatus Status { get; }
    public ushort RawDetail { get; }
    public byte[] RawResponse => (byte[])_rawResponse.Clone();

    public bool HasCommandError
        => (Status & CC3DSummaryStatus.CommandError) != 0;

    public bool HasListError
        => (Status & CC3DSummaryStatus.ListExecutionError) != 0;

    public bool HasError => HasCommandError || HasListError;

    /// <summary>
    /// On a command error the high byte of RawDetail is the failing opcode and the low byte is the
    /// reason, so 0x2A05 gives opcode 0x2A and reason 5.
    /// </summary>
    public byte? FailingOpcode
        => HasCommandError ? (byte)(RawDetail >> 8) : null;

    public CC3DErrorReason? Reason
        => HasCommandError ? (CC3DErrorReason)(byte)RawDetail : null;

    /// <summary>
    /// When a command error is also set, RawDetail describes the command error, so no list tag is
    /// reported.
    /// </summary>
    public ushort? ListErrorTag
        => !HasCommandError && HasListError ? RawDetail : null;

    /// <summary>
    ///     A combined command and list-execution error is not complete by
    ///     itself; the separate list-execution error still has to be read.
    /// </summary>
    public bool RequiresListErrorFollowup
        => HasCommandError && HasListError;
}
