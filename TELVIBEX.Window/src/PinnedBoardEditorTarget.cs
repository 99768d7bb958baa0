/*
 * Pins a board connection at open and refuses to save unless the current connection is the same
 * object with the same stable id and device path. Both strings are compared case-insensitively
 * against copies taken at construction. Save checks this first and then persists under the
 * captured stable id.
 */
namespace TELVIBEX.Window;

using System;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;

/// <summary>The board captured at open. Provenance is identity, with stable identity and device path as redundant guards.</summary>
internal sealed class PinnedBoardEditorTarget
{
    private readonly string _stableId;
    private readonly string _devicePath;

    internal LaserBoardConnection Board { get; }

    internal PinnedBoardEditorTarget(LaserBoardConnection board)
    {
        Board = board ?? throw new ArgumentNullException(nameof(board));
        _stableId = board.StableId;
        _devicePath = board.DevicePath;
    }

    internal string? FailureReason(LaserBoardConnection? current)
    {
        // A null current fails the reference check, because Board is never null, and the
        // short-circuit stops it before any member access.
        if (!ReferenceEquals(current, Board)
            || !string.Equals(current.StableId, _stableId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(current.DevicePath, _devicePath, StringComparison.OrdinalIgnoreCase))
            return Tr.T("ReferenceUi_CorrectionTargetChanged");

        return null;
    }

    internal void Save(
        ConfigParametersSettings settings,
        Func<LaserBoardConnection?> current,
        Action<ConfigParametersSettings, string> persist)
    {
        string? reason = FailureReason(current());
        if (reason is not null)
            throw new InvalidOperationException(reason);

        // The captured id is passed rather than reading it from the current connection.
        persist(settings, _stableId);
    }
}
