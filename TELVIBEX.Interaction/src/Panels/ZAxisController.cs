using TELVIBEX.Core.ZAxis;

namespace TELVIBEX.Interaction.Panels;

/// <summary>
/// Drives the Z axis through its motion card: relative moves in millimetres (at the configured
/// speed, scaled by the speed percentage), the homing sequence and setting the current position
/// as the origin. One operation runs at a time; State and LastError tell how the last one went,
/// and StateChanged reports each change (possibly from a worker thread). The card reports the
/// position through the updater it was made with.
/// </summary>
public sealed class ZAxisController
{
    private readonly ZAxisConfig _Config;
    private readonly IZMotionCard _Card;
    private readonly Action<double> _SetPosition;
    private CancellationTokenSource? _Cancellation;
    private ZAxisRunState _State;

    public ZAxisController(ZAxisConfig config, IZMotionCard card, Action<double> setPosition)
    {
        _Config = config ?? throw new ArgumentNullException(nameof(config));
        _Card = card ?? throw new ArgumentNullException(nameof(card));
        _SetPosition = setPosition ?? (_ => { });
        ZAxisControllerHost.Current = this;
    }

    public event EventHandler? StateChanged;

    public ZAxisRunState State => _State;

    public bool IsBusy => _State is ZAxisRunState.Moving or ZAxisRunState.Homing;

    /// <summary>
    /// Why the last operation failed; null after one that succeeded.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Moves the axis by the distance (positive up). Throws when an operation already runs, and
    /// passes the card's failure on after recording it.
    /// </summary>
    public Task MoveAxisMillimeters(double deltaMm, CancellationToken ct = default)
    {
        if (!double.IsFinite(deltaMm))
            throw new ArgumentOutOfRangeException(nameof(deltaMm));
        return _Run(ZAxisRunState.Moving, async token =>
        {
            double speed = _Config.Speed * (_Config.SpeedPercent > 0 ? Math.Min(_Config.SpeedPercent, 100) / 100.0 : 1.0);
            _Card.SetAxisSpeed(Math.Min(_Config.StartSpeed, speed), speed, _Config.AccelTime);
            int pulses = _Config.MmToPulses(deltaMm);
            if (_Config.InvertMotor)
                pulses = -pulses;
            await _Card.MoveAxisRelativeAsync(pulses, token);
        }, ct);
    }

    /// <summary>
    /// Runs the homing sequence; the position is zero afterwards.
    /// </summary>
    public Task RunHomingSequence(Func<double> currentPosition, CancellationToken ct = default)
    {
        return _Run(ZAxisRunState.Homing, async token =>
        {
            _Card.SetAxisSpeed(_Config.StartSpeed, _Config.HomeSpeed > 0 ? _Config.HomeSpeed : _Config.Speed, _Config.AccelTime);
            await _Card.HomeAxisAsync(_Config.InvertHome, token);
            if (!token.IsCancellationRequested)
            {
                _Card.ResetCommandPosition();
                _SetPosition(0);
            }
        }, ct);
    }

    /// <summary>
    /// Makes the current position the origin; false while the axis moves.
    /// </summary>
    public bool ResetOrigin(double currentPosition)
    {
        if (IsBusy)
            return false;
        _Card.ResetCommandPosition();
        _Card.SetEncoderOffset(-_Card.GetEncoderPosition());
        _SetPosition(0);
        LastError = null;
        _SetState(ZAxisRunState.Idle);
        return true;
    }

    /// <summary>
    /// Stops the running operation.
    /// </summary>
    public void Cancel()
    {
        _Cancellation?.Cancel();
        _Card.Stop();
    }

    private async Task _Run(ZAxisRunState state, Func<CancellationToken, Task> operation, CancellationToken ct)
    {
        if (IsBusy)
            throw new InvalidOperationException("The Z axis is busy.");
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _Cancellation = cancellation;
        LastError = null;
        _SetState(state);
        try
        {
            await operation(cancellation.Token);
            _SetState(ZAxisRunState.Idle);
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            _SetState(ZAxisRunState.Error);
            throw;
        }
        finally
        {
            _Cancellation = null;
        }
    }

    private void _SetState(ZAxisRunState state)
    {
        _State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
