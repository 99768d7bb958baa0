/*
 * Keeps multi-head record counts inside a fixed budget and throws a localized error when a source
 * or a running total would exceed it.
 */
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Window;

/// <summary>
/// Keeps the record count of a multi-head job inside a fixed memory budget.
/// </summary>
internal static class MultiHeadCc3dBudget {
 internal const int MaximumRecords = 500_000;

 internal static void ValidateSource(long sourcePoints, int heads, MultiHeadOperationMode mode) {
  // Duplicate mode doubles the groups per head. Dividing the maximum rather than multiplying the
  // points avoids overflow: 4 duplicated heads give 8 groups, so at most 62,500 source points.
  long groups = heads * (mode == MultiHeadOperationMode.Duplicate ? 2L : 1L);
  if (sourcePoints < 0 || groups < 1 || sourcePoints > MaximumRecords / groups)
   throw new InvalidOperationException(TELVIBEX.Resources.Localization.AxisSettingsText.T("MultiHeadMemoryBudget"));
 }

 internal static int Remaining(long used) {
  if (used < 0 || used > MaximumRecords)
   throw new InvalidOperationException(TELVIBEX.Resources.Localization.AxisSettingsText.T("MultiHeadMemoryBudget"));
  return MaximumRecords - (int)used;
 }
}
