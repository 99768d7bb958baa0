/*
 * Holds the arc's radii, start, end and Equal flag as an immutable record struct compared by
 * value, where any field may be null.
 */
namespace TELVIBEX.Core.Shapes;

internal readonly record struct ArcInspectorDraft(
    double? RadiusX,
    double? RadiusY,
    double? Start,
    double? End,
    bool? Equal);
