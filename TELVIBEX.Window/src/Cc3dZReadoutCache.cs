/*
 * Caches the latest Z pulse count and 16-bit input word read from a CC3D extension axis, and
 * converts them into a position and input bits. Every read is tied to a connection owner, a
 * connection generation and an axis configuration. Begin hands out a token stamped with an epoch,
 * and ObservePosition and ObserveInputs store a value only while that token still matches. Any
 * change of owner, generation or configuration, a disconnect, or an Invalidate call bumps the
 * epoch and drops the cached values, so late results from an older read are discarded.
 */
using System;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;


/// <summary>
/// Axis settings the readout depends on; because it is a record struct, a change in any field, even
/// Minimum or Limits, counts as a new configuration and clears the cache.
/// </summary>
internal readonly record struct Cc3dZReadoutConfiguration(
    uint PulsesPerRevolution,
    float LengthPerRevolution,
    double ScaleCompensation,
    bool Reverse,
    bool Rotary,
    float Minimum,
    float Maximum,
    bool Limits,
    bool AutomaticRelief,
    int HomeInput)
{
    internal static Cc3dZReadoutConfiguration From(
        TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig c) =>
        new(
            c.PulsesPerRevolution,
            c.LengthPerRevolution,
            c.ScaleCompensation,
            c.InvertDirection,
            c.IsRotaryAxis,
            c.MinCoord,
            c.MaxCoord,
            c.LimitEnabled,
            c.Cc3dMechanicalZEnabled,
            c.Cc3dHomeInputIndex);

    /// <summary>
    /// Pulses per unit of length, e.g. 1000 pulses per revolution, compensation 1.0 and 5 per
    /// revolution give 200 pulses per unit.
    /// </summary>
    internal double Scale => PulsesPerRevolution *
        ScaleCompensation / LengthPerRevolution;

    /// <summary>
    /// Rotary axes are rejected, and every factor of Scale must be finite and positive, so Position
    /// never divides by zero or returns NaN.
    /// </summary>
    internal bool Valid =>
        !Rotary &&
        PulsesPerRevolution > 0 &&
        float.IsFinite(LengthPerRevolution) &&
        LengthPerRevolution > 0f &&
        double.IsFinite(ScaleCompensation) &&
        ScaleCompensation > 0 &&
        double.IsFinite(Scale) &&
        Scale > 0;
}

internal readonly record struct Cc3dZReadoutToken(
    object Owner,
    long ConnectionGeneration,
    Cc3dZReadoutConfiguration Configuration,
    long Epoch);

/// <summary>
/// All state is guarded by _gate; members ending in Locked assume the caller already holds it.
/// </summary>
internal sealed class Cc3dZReadoutCache
{
    private readonly object _gate = new();
    private object? _owner;
    private long _connectionGeneration;
    /// <summary>
    /// Bumped by every Begin and clear, so only the most recent token can write values.
    /// </summary>
    private long _epoch;
    private Cc3dZReadoutConfiguration? _configuration;
    private int? _pulses;
    private ushort? _inputs;

    /// <summary>
    /// Raising the epoch here makes every outstanding token fail MatchesLocked.
    /// </summary>
    private void ClearLocked()
    {
        _epoch++;
        _pulses = null;
        _inputs = null;
    }

    private void BindLocked(
        object? owner,
        long generation,
        Cc3dZReadoutConfiguration configuration,
        bool connected)
    {
        if (!connected || owner is null)
        {
            // Clears only if something was bound or cached, which avoids needless epoch bumps
            // while idle.
            if (_owner is not null || _pulses is not null ||
                _inputs is not null)
                ClearLocked();
            _owner = null;
            _configuration = null;
            return;
        }

        // A different owner, generation or configuration means cached values belong to another
        // binding and must go.
        if (owner != _owner ||
            generation != _connectionGeneration ||
            _configuration != configuration)
        {
            ClearLocked();
            _owner = owner;
            _connectionGeneration = generation;
            _configuration = configuration;
        }
    }

    internal Cc3dZReadoutToken Begin(
        object? owner,
        long generation,
        Cc3dZReadoutConfiguration configuration,
        bool connected)
    {
        lock (_gate)
        {
            // The binding is updated before the checks, so even a failing call drops stale values.
            BindLocked(owner, generation, configuration, connected);
            if (!connected || owner is null || !configuration.Valid)
            {
                throw new InvalidOperationException(
                    AxisSettingsText.T("ZRuntimeUnavailable"));
            }

            // Starting a read retires any earlier token, so only this read may store results.
            _epoch++;
            return new Cc3dZReadoutToken(
                owner,
                generation,
                configuration,
                _epoch);
        }
    }

    private bool MatchesLocked(
        Cc3dZReadoutToken token,
        object? owner,
        long generation,
        Cc3dZReadoutConfiguration configuration,
        bool connected)
    {
        // Both the token and the cache must agree with the caller's current values, and the epoch
        // must be unchanged since the token was issued.
        return connected &&
            configuration.Valid &&
            token.Owner == owner &&
            _owner == owner &&
            token.ConnectionGeneration == generation &&
            _connectionGeneration == generation &&
            token.Configuration == configuration &&
            _configuration == configuration &&
            token.Epoch == _epoch;
    }

    internal bool IsCurrent(
        Cc3dZReadoutToken token,
        object? owner,
        long generation,
        Cc3dZReadoutConfiguration configuration,
        bool connected)
    {
        lock (_gate)
        {
            return MatchesLocked(
                token,
                owner,
                generation,
                configuration,
                connected);
        }
    }

    internal bool ObservePosition(
        Cc3dZReadoutToken token,
        object? owner,
        long generation,
        Cc3dZReadoutConfiguration configuration,
        bool connected,
        int pulses)
    {
        lock (_gate)
        {
            if (!MatchesLocked(
                    token,
                    owner,
                    generation,
                    configuration,
                    connected))
                return false;
            _pulses = pulses;
            return true;
        }
    }

    internal bool ObserveInputs(
        Cc3dZReadoutToken token,
        object? owner,
        long generation,
        Cc3dZReadoutConfiguration configuration,
        bool connected,
        ushort inputs)
    {
        lock (_gate)
        {
            if (!MatchesLocked(
                    token,
                    owner,
                    generation,
                    configuration,
                    connected))
                return false;
            _inputs = inputs;
            return true;
        }
    }

    internal double? Position(
        object? owner,
        long generation,
        Cc3dZReadoutConfiguration configuration,
        bool connected)
    {
        lock (_gate)
        {
            BindLocked(owner, generation, configuration, connected);
            // Converts pulses to length and flips the sign for Reverse, e.g. 400 pulses at scale
            // 200 give 2.0, or -2.0 when reversed; null if nothing is cached or the configuration
            // is invalid.
            return connected && configuration.Valid && _pulses is { } pulses
                ? pulses / configuration.Scale *
                    (configuration.Reverse ? -1d : 1d)
                : null;
        }
    }

    internal bool? Input(
        object? owner,
        long generation,
        Cc3dZReadoutConfiguration configuration,
        bool connected,
        int bit)
    {
        lock (_gate)
        {
            BindLocked(owner, generation, configuration, connected);
            // The uint cast rejects negative bits as well as bits 16 and up, returning null.
            return connected &&
                (uint)bit < 16 &&
                _inputs is { } inputs
                    ? (inputs & (1 << bit)) != 0
                    : null;
        }
    }

    /// <summary>
    /// Returns true when the binding was dropped because of a disconnect or an owner or generation
    /// change; the configuration is not compared here.
    /// </summary>
    internal bool CheckConnection(
        object? owner,
        long generation,
        bool connected)
    {
        lock (_gate)
        {
            if (!connected || owner != _owner ||
                generation != _connectionGeneration)
            {
                ClearLocked();
                _owner = null;
                _configuration = null;
                return true;
            }
            return false;
        }
    }

    internal void Invalidate()
    {
        lock (_gate)
        {
            ClearLocked();
        }
    }

    internal void Invalidate(Cc3dZReadoutToken token)
    {
        End(token, false);
    }

    internal void End(Cc3dZReadoutToken token, bool successful)
    {
        lock (_gate)
        {
            // A token from an older epoch or owner must not affect the current read.
            if (token.Owner != _owner || token.Epoch != _epoch) return;
            // Success only retires the token and keeps the stored values; failure also discards
            // them.
            if (successful)
                _epoch++;
            else
                ClearLocked();
        }
    }
}
