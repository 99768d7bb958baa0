/*
 * Decides whether a model-scale operation may make the allocations it estimates, and throws when
 * it may not. Mesh counts or buffer sizes become an estimate of extra bytes plus the largest
 * single allocation. Evaluate compares these with a memory snapshot only in 32-bit processes. The
 * Ensure methods capture the current snapshot and turn a refusal into an
 * InvalidOperationException.
 */
using System;

namespace TELVIBEX.Core.Auxiliary
{
    /// <summary>
    /// Budgets native mesh work created by a one-time model-scale change.
    /// </summary>
    internal static class ModelScaleMemoryBudget
    {
        // Estimates vertices, triangles, source buffers, candidate buffers, and a conservative
        // serializer copy allowance. The largest single contiguous allocation is factored separately
        // because 32-bit processes can have ample total headroom but no single large heap region.
        internal static SurfaceMeshMemoryBudget.Decision EvaluateMesh(
            int vertices,
            int triangles,
            SurfaceMeshMemoryBudget.Snapshot snapshot)
        {
            // Empty meshes, and counts above 3,000,000 vertices or 2,000,000 triangles, are
            // refused before any arithmetic.
            if (vertices <= 0 || triangles <= 0 || vertices > 3_000_000 || triangles > 2_000_000)
                return new SurfaceMeshMemoryBudget.Decision(false, "模型网格数量超出已有导入范围。", 0L, 0L);

            // Checked arithmetic throws OverflowException instead of wrapping to a small or
            // negative estimate.
            long vertexBuffers = checked(20L + 24L * vertices + 12L * triangles);
            // Example: 1,000 vertices and 2,000 triangles give vertexBuffers 48,020, additional
            // 1,336,616 and largest 144,000.
            long additional = checked(24L * vertices + 84L * triangles + 2L * vertexBuffers + 1024L * 1024L);
            long largest = Math.Max(72L * triangles, Math.Max(24L * vertices, vertexBuffers));
            return Evaluate(additional, largest, snapshot);
        }

        internal static SurfaceMeshMemoryBudget.Decision Evaluate(
            long additional,
            long largest,
            SurfaceMeshMemoryBudget.Snapshot snapshot)
        {
            if (additional < 0L || largest < 0L)
                throw new ArgumentOutOfRangeException(nameof(additional));
            // Processes that are not 32-bit are allowed unconditionally, and the estimates are
            // passed through.
            if (!snapshot.Is32BitProcess)
                return new SurfaceMeshMemoryBudget.Decision(true, string.Empty, additional, largest);

            // The checks run in order and the first failure supplies the reason. They fail on any
            // negative snapshot value, on commit below additional plus 128 MiB, on address space
            // below additional plus 256 MiB, or on a largest free region below the larger of 64
            // MiB and largest plus 16 MiB. With largest 144,000, that last floor is 64 MiB.
            string reason =
                snapshot.PrivateBytes < 0L || snapshot.FreeAddressBytes < 0L ||
                snapshot.LargestFreeRegionBytes < 0L || snapshot.AvailableCommitBytes < 0L
                    ? "无法确认模型缩放所需的可用内存。"
                    : snapshot.AvailableCommitBytes < additional + 128L * 1024L * 1024L
                        ? "当前可用内存不足以准备模型缩放。"
                        : snapshot.FreeAddressBytes < additional + 256L * 1024L * 1024L
                            ? "当前可用地址空间不足以准备模型缩放。"
                            : snapshot.LargestFreeRegionBytes <
                                Math.Max(64L * 1024L * 1024L, largest + 16L * 1024L * 1024L)
                                ? "当前连续可用内存不足以准备模型缩放。"
                                : string.Empty;
            return new SurfaceMeshMemoryBudget.Decision(reason.Length == 0, reason, additional, largest);
        }

        internal static void EnsureMesh(int vertices, int triangles)
        {
            Ensure(EvaluateMesh(vertices, triangles, SurfaceMeshMemoryBudget.CaptureCurrent()));
        }

        internal static void EnsureSolidBuffers(int sourceBytes, int candidateBytes = 0)
        {
            // Source and candidate sizes are each counted twice; 10 MB of source alone needs 20 MB
            // extra and a 10 MB contiguous block.
            Ensure(Evaluate(
                checked(2L * sourceBytes + 2L * candidateBytes),
                Math.Max(sourceBytes, candidateBytes),
                SurfaceMeshMemoryBudget.CaptureCurrent()));
        }

        internal static void Ensure(SurfaceMeshMemoryBudget.Decision decision)
        {
            if (decision.Allowed) return;
            // The estimates travel in Exception.Data so handlers can report them alongside the
            // reason text.
            var exception = new InvalidOperationException(decision.Reason);
            exception.Data["EstimatedAdditionalBytes"] = decision.EstimatedAdditionalBytes;
            exception.Data["LargestAllocationBytes"] = decision.LargestAllocationBytes;
            throw exception;
        }
    }
}
