/*
 * Keeps at most one preview pen number per shape, tagged with the object that set it, so only that
 * owner can clear it. Every access goes through one shared lock, and entries vanish with their
 * shape because the table holds keys weakly.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Query-only preview pen for display/export fill approximations,
/// stored per shape together with the owner that set it.
/// </summary>
internal static class DisplayFillPenPreview
{
    private static readonly ConditionalWeakTable<Shape, Preview> Previews = new();
    private static readonly object Gate = new();

    private sealed record Preview(object Owner, int PenNumber);

    internal static void Set(Shape shape, object owner, int penNumber)
    {
        // A null argument or negative pen is ignored, and any existing preview stays.
        if (shape is null || owner is null || penNumber < 0)
            return;
        lock (Gate)
        {
            // The old entry is removed first because Add throws when the key is already present.
            // This lets a new owner replace the preview.
            Previews.Remove(shape);
            Previews.Add(shape, new Preview(owner, penNumber));
        }
    }

    internal static int? GetPen(Shape shape)
    {
        lock (Gate)
        {
            return shape is not null && Previews.TryGetValue(shape, out var preview)
                ? preview.PenNumber
                : null;
        }
    }

    internal static bool Clear(Shape shape, object owner)
    {
        lock (Gate)
        {
            // The owner is compared by reference, so a different owner gets false and the preview
            // stays.
            return shape is not null
                && Previews.TryGetValue(shape, out var preview)
                && preview.Owner == owner
                && Previews.Remove(shape);
        }
    }
}
