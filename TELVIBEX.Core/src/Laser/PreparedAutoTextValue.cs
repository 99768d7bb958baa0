/*
 * Carries prepared auto-text content alongside its history entries.
 */
using System.Collections.Concurrent;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// Segments stays null unless supplied.
/// </summary>
internal readonly record struct PreparedAutoTextValue(
    string Content,
    IReadOnlyList<AutoTextHistoryEntry> History,
    IReadOnlyList<string>? Segments = null);
