/*
 * Translates between array shapes and a flat ObjectArrayValues bag used for editing. ReadValues
 * copies a matrix- or ring-array shape's settings into the bag. ActiveValues trims a bag to the
 * fields of its Kind, and ValidateValues rejects out-of-range input. InstallValues writes a bag
 * plus a PreparedArrayUnit back into the matching shape type. PrepareObjectArrayEdit only passes
 * its arguments to a new PreparedArrayEditPart.
 */
#nullable enable
using System;
using TELVIBEX.Core.Topology;
namespace TELVIBEX.Core.Shapes;
internal static class ObjectArrayEditing
{
    internal static ObjectArrayValues ReadValues(Body body)
    {
        // A null body and a body whose Shape is null both throw ArgumentNullException naming body.
        var shape = body?.Shape ?? throw new ArgumentNullException(nameof(body));
        return ReadValues(shape);
    }

    internal static ObjectArrayValues ReadValues(Shape shape)
    {
        switch (shape)
        {
            // One matrix-array shape serves three kinds, chosen by its ArrayMode. Custom text,
            // file path and reload flag are kept only in Custom mode and are reset to empty
            // strings or false otherwise. The matrix fields are copied in every mode.
            case MatrixArrayShape array:
                return new ObjectArrayValues
                {
                    Kind = array.ArrayMode == MatrixArrayMode.Custom ? ObjectArrayKind.Custom : array.ArrayMode == MatrixArrayMode.None ? ObjectArrayKind.None : ObjectArrayKind.Matrix,
                    CustomCoordinates = array.ArrayMode == MatrixArrayMode.Custom ? array.CustomCoordinates : "",
                    CustomFilePath = array.ArrayMode == MatrixArrayMode.Custom ? array.CustomFilePath : "",
                    ReloadCustomFileOnOpen = array.ArrayMode == MatrixArrayMode.Custom && array.ReloadCustomFileOnOpen,
                    MatrixColumns = array.Columns,
                    MatrixRows = array.Rows,
                    MatrixColumnSpacing = array.ColumnSpacing,
                    MatrixRowSpacing = array.RowSpacing,
                    MatrixCopyOrder = array.CopyOrder,
                    MatrixBidirectionalOrder = array.BidirectionalOrder,
                    MatrixUseShapeSpacing = array.UseShapeSpacing,
                    MatrixColumnSpacingInput = array.ColumnSpacingInput,
                    MatrixRowSpacingInput = array.RowSpacingInput,
                    MatrixProtectSerialText = array.ProtectSerialText
                };
            case RingArrayShape ring:
                return new ObjectArrayValues
                {
                    Kind = ObjectArrayKind.Ring,
                    RingRadius = ring.Radius,
                    RingTotalCount = ring.TotalCount,
                    RingStartAngle = ring.StartAngle,
                    RingObjectAngle = ring.ObjectAngle,
                    RingEvenDistribution = ring.EvenDistribution,
                    RingRotateObjects = ring.RotateObjects,
                    RingCounterClockwise = ring.CounterClockwise,
                    RingProtectSerialText = ring.ProtectSerialText
                };
            // Shapes of neither array type yield a default-constructed bag, whose Kind is the
            // ObjectArrayValues default.
            default:
                return new ObjectArrayValues();
        }
    }

    internal static PreparedArrayEditPart PrepareObjectArrayEdit(
        Model owner, Body body, ObjectArrayValues values)
        => new(owner, body, values);

    internal static bool IsArray(Shape shape)
        => shape is MatrixArrayShape or RingArrayShape;

    internal static void InstallValues(
        Shape shape, ObjectArrayValues values, PreparedArrayUnit unit)
    {
        // Any other shape type is left untouched without error, so callers can check IsArray
        // first.
        if (shape is MatrixArrayShape matrix)
            matrix.InstallPreparedArrayValues(values, unit);
        else if (shape is RingArrayShape ring)
            ring.InstallPreparedArrayValues(values, unit);
    }

    /// <summary>
    /// Builds a fresh bag holding only the fields of the selected kind, so values left over from
    /// another kind are dropped. None and Custom keep MatrixProtectSerialText, and custom
    /// coordinates are parsed and rewritten in canonical form. Every kind other than None, Custom
    /// and Matrix takes the ring branch.
    /// </summary>
    internal static ObjectArrayValues ActiveValues(ObjectArrayValues value)
    => value.Kind == ObjectArrayKind.None
        ? new ObjectArrayValues { Kind = value.Kind, MatrixProtectSerialText = value.MatrixProtectSerialText }
        : value.Kind == ObjectArrayKind.Custom
            ? new ObjectArrayValues
            {
            Kind = value.Kind,
            CustomCoordinates = CustomArrayCoordinates.Canonical(CustomArrayCoordinates.Parse(value.CustomCoordinates)),
            CustomFilePath = value.CustomFilePath,
            ReloadCustomFileOnOpen = value.ReloadCustomFileOnOpen,
            MatrixProtectSerialText = value.MatrixProtectSerialText
        }
    : value.Kind == ObjectArrayKind.Matrix
        ? new ObjectArrayValues
        {
            Kind = value.Kind,
            MatrixColumns = value.MatrixColumns,
            MatrixRows = value.MatrixRows,
            MatrixColumnSpacing = value.MatrixColumnSpacing,
            MatrixRowSpacing = value.MatrixRowSpacing,
            MatrixCopyOrder = value.MatrixCopyOrder,
            MatrixBidirectionalOrder = value.MatrixBidirectionalOrder,
            MatrixUseShapeSpacing = value.MatrixUseShapeSpacing,
            MatrixColumnSpacingInput = value.MatrixColumnSpacingInput,
            MatrixRowSpacingInput = value.MatrixRowSpacingInput,
            MatrixProtectSerialText = value.MatrixProtectSerialText
        }
        : new ObjectArrayValues
        {
            Kind = value.Kind,
            RingRadius = value.RingRadius,
            RingTotalCount = value.RingTotalCount,
            RingStartAngle = value.RingStartAngle,
            RingObjectAngle = value.RingObjectAngle,
            RingEvenDistribution = value.RingEvenDistribution,
            RingRotateObjects = value.RingRotateObjects,
            RingCounterClockwise = value.RingCounterClockwise,
            RingProtectSerialText = value.RingProtectSerialText
        };
    internal static void ValidateValues(ObjectArrayValues value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // An undefined enum value, such as a cast integer, is rejected before any kind-specific
        // check.
        if (!Enum.IsDefined<ObjectArrayKind>(value.Kind))
            throw new ArgumentOutOfRangeException(nameof(value.Kind));
        if (value.Kind == ObjectArrayKind.None)
            return;
        if (value.Kind == ObjectArrayKind.Custom)
        {
            // Custom coordinates are checked only by parsing them; the result is discarded and
            // anything Parse throws propagates.
            CustomArrayCoordinates.Parse(value.CustomCoordinates);
            return;
        }
        // Matrix needs at least one column and one row with at most 10000 copies in total; the
        // product is taken in long, so 100000 by 100000 cannot overflow int. Only the spacing pair
        // that MatrixUseShapeSpacing selects must be finite. Ring, and any other remaining kind,
        // needs 1 to 10000 copies, a finite non-negative radius and a finite start angle;
        // ObjectAngle matters only without even distribution.
        bool valid = value.Kind == ObjectArrayKind.Matrix
            ? value.MatrixColumns >= 1 && value.MatrixRows >= 1
                && (long)value.MatrixColumns * value.MatrixRows <= 10000
                && (value.MatrixUseShapeSpacing
                    ? double.IsFinite(value.MatrixColumnSpacingInput)
                        && double.IsFinite(value.MatrixRowSpacingInput)
                    : double.IsFinite(value.MatrixColumnSpacing)
                        && double.IsFinite(value.MatrixRowSpacing))
                && Enum.IsDefined<MatrixCopyOrder>(value.MatrixCopyOrder)
            : value.RingTotalCount >= 1 && value.RingTotalCount <= 10000
                && double.IsFinite(value.RingRadius) && value.RingRadius >= 0
                && double.IsFinite(value.RingStartAngle)
                && (value.RingEvenDistribution || double.IsFinite(value.RingObjectAngle));
        if (!valid)
            throw new ArgumentOutOfRangeException(nameof(value), "Array values are not finite or exceed the existing instance limit.");
    }
}
