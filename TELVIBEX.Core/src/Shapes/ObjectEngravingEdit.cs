/*
 * Pairs a shape with a set of object engraving values.
 */
namespace TELVIBEX.Core.Shapes;

public readonly record struct ObjectEngravingEdit(Shape Source, ObjectEngravingValues Values);
