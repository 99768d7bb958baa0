/*
 * Turns a tile plan into one user-facing message, checking in order: a null plan, uncovered
 * segments, a duplicate-mode out-of-field error, then the plan's first raw error.
 */
using System;
using System.Linq;
using TELVIBEX.Core.Laser;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Window
{
    internal static class MultiHeadPlanMessageFormatter
    {
        public static string Describe(MultiHeadTilePlan plan)
        {
            if (plan == null)
                return Tr.T("MultiHead_Error_InvalidPlan");
            if (plan.UncoveredSegmentCount > 0)
                return Tr.F("MultiHead_Error_UncoveredGeometry", plan.UncoveredSegmentCount);
            // The error is matched by a fixed English prefix, and its raw text is replaced by a
            // localized message that quotes the layout's field width and height.
            if (plan.Layout?.OperationMode == MultiHeadOperationMode.Duplicate
                && (plan.Errors ?? Array.Empty<string>())
                    .Any(error => error?.StartsWith("The synchronized duplicate document must fit inside", StringComparison.Ordinal) == true))
                return Tr.F("MultiHead_Error_DuplicateOutOfField", plan.Layout.FieldWidthMm, plan.Layout.FieldHeightMm);
            return (plan.Errors ?? Array.Empty<string>()).FirstOrDefault()
                ?? Tr.T("MultiHead_Error_InvalidPlan");
        }
    }
}
