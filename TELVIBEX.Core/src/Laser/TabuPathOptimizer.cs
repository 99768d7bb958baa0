/*
 * Reorders laser tracks to shorten the travel between them, using a tabu search over a private
 * array of Node copies. Cost is the axis-weighted distance of every jump, from startPnt into the
 * first track and then from each exit to the next entry. It also adds a fixed jumpCostParam per
 * jump and reverseCost for each open track marked reversed. Each iteration samples flip, swap,
 * segment-reverse and relocate moves, guided by nearest-neighbour candidate lists, applies the
 * best allowed one and records it in a hashed tabu table. When progress stalls, the search
 * restores the best order before perturbing it. The best order is then turned back into tracks,
 * cloning those whose direction changed and rotating the start of closed rings where another ring
 * point scores better.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// 激光路径 Tabu Search 寻优器（2opt / swap / relocate 邻域 + flip + 候选集 + 双桥摆脱）。
    /// </summary>
    public static class TabuPathOptimizer
    {
        /// <summary>
        /// Kinds of local move; the byte value feeds HashMove, so each kind hashes into its own
        /// pattern of tabu slots.
        /// </summary>
        private enum MoveType : byte
        {
            Flip = 0,
            Swap = 1,
            SegReverse = 2,
            Relocate = 3,
        }

        /// <summary>
        /// Search-side copy of one track; Start and End are the current entry and exit and are
        /// swapped by FlipNode, while the track's own point list stays untouched until output.
        /// </summary>
        private struct Node
        {
            /// <summary>
            /// Index into the filtered track list built in Optimize, not into the caller's list.
            /// </summary>
            public int OriginalIndex;
            public Pnt Start;
            public Pnt End;
            public Pnt[] Points;
            public bool IsClosed;
            /// <summary>
            /// Starts from the track's own flag and toggles on every flip; the output compares it
            /// with the input flag to decide whether points must be reversed.
            /// </summary>
            public bool IsReversed;
            public double JumpSpeed;
            public double JumpDelay;
            public double MarkDelay;
            public double LaserOnDelay;

            /// <summary>
            /// Aliases read by most cost routines, so a flip changes entry and exit just by
            /// swapping Start and End.
            /// </summary>
            public Pnt EntryPoint => Start;
            public Pnt ExitPoint => End;
        }

        // ─── 公共入口 ─────────────────────────────────────────────────────────────

        public static List<LaserTrack> Optimize(
            List<LaserTrack> tracks, int timeLimitMs, Pnt startPnt,
            double penX = 1.0, double penY = 1.0, double penZ = 1.0,
            double reverseCost = 0.0, double jumpCostParam = 0.0)
        {
            // A null list is returned as is.
            if (tracks == null) return tracks;

            // Only tracks with at least one point take part; null or empty ones are dropped from
            // the result.
            var optTracks = new List<LaserTrack>(tracks.Count);
            for (int i = 0; i < tracks.Count; i++)
            {
                var t = tracks[i];
                if (t?.Points != null && t.Points.Count > 0) optTracks.Add(t);
            }
            // With zero or one usable track there is nothing to order, so the filtered list is
            // returned unchanged.
            if (optTracks.Count < 2) return optTracks;

            int n = optTracks.Count;
            var nodes = new Node[n];
            for (int i = 0; i < n; i++)
            {
                var t = optTracks[i];
                // Delays are divided by 1000 and a non-positive jump speed becomes 5000; the cost
                // functions below read only the endpoints and the two flags.
                nodes[i] = new Node
                {
                    OriginalIndex = i,
                    Start = t.Points[0],
                    End = t.Points[t.Points.Count - 1],
                    Points = t.Points.ToArray(),
                    IsClosed = t.IsClosed,
                    IsReversed = t.IsReversed,
                    JumpSpeed = t.JumpSpeed > 0 ? t.JumpSpeed : 5000,
                    JumpDelay = t.JumpDelay / 1000.0,
                    MarkDelay = t.MarkDelay / 1000.0,
                    LaserOnDelay = t.LaserOnDelay / 1000.0,
                };
            }

            var sw = Stopwatch.StartNew();
            // The fixed seed gives the same random sequence each run, but the number of iterations
            // depends on elapsed time, so results can still differ between runs.
            var rng = new Random(42);

            double rCost = reverseCost;
            double jCost = jumpCostParam;

            // 0) 贪心翻转（O(n)，快速清扫明显错误方向的弧）
            GreedyFlipAll(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);

            // 1) 候选集
            int candK = Math.Max(5, Math.Min(20, (int)(2.0 * Math.Sqrt(n))));
            // Candidate count is 2·sqrt(n) clamped to 5..20, e.g. n=49 gives 14 and n=4 gives 5,
            // which BuildCandidateList then caps at n-1=3. The lists hold array positions as of
            // this build.
            var cand = BuildCandidateList(nodes, n, candK, penX, penY, penZ);

            // 2) 初始代价
            double curCost = Evaluate(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);
            double bestCost = curCost;

            var best = new Node[n];
            Array.Copy(nodes, best, n);

            // 3) Tabu hash
            int tabuSizeBits = NextPow2(Math.Max(1024, n * 8));
            // Table length is NextPow2(max(1024, 8n)), e.g. n=300 gives 2400 rounded up to 4096,
            // so masking a hash maps it into 0..4095; distinct moves can share a slot and then
            // share tabu status.
            int tabuMask = tabuSizeBits - 1;
            var tabuExpiry = new long[tabuSizeBits];

            // Tenure starts at sqrt(n) with a floor of 5, e.g. n=100 gives 10; it shrinks on
            // improvements and grows on stagnation, within minTenure..maxTenure.
            int tabuDuration = Math.Max(5, (int)Math.Sqrt(n));
            int minTenure = 5;
            int maxTenure = Math.Max(10, n / 3);

            // n attempts per iteration, clamped to 30..120.
            int attemptsPerIter = Math.Max(30, Math.Min(120, n));
            // Random segment reversals may span the whole order below 200 tracks and at most 20
            // steps from that size on.
            int maxSegLen = Math.Min(n - 1, n < 200 ? n - 1 : 20);

            long iters = 0;
            int nImproves = 0;
            int aspirations = 0;
            int noImprGlobal = 0;
            long lastImproveIter = 0;
            int sinceRecompute = 0;

            // The time limit is the only stop condition; a timeLimitMs of zero or less runs no
            // iteration and returns the greedy-flipped order.
            while (sw.ElapsedMilliseconds < timeLimitMs)
            {
                iters++;
                MoveType bestMoveType = MoveType.Flip;
                int bestI = -1, bestJ = -1;
                double bestDelta = double.MaxValue;
                bool bestAsp = false;

                // Samples moves and keeps the lowest delta that is not tabu or passes aspiration;
                // the kept delta may be positive, which lets the search climb out of local minima.
                for (int att = 0; att < attemptsPerIter; att++)
                {
                    // The clock is checked only every 32 attempts to keep Stopwatch reads
                    // infrequent.
                    if ((att & 31) == 0 && sw.ElapsedMilliseconds >= timeLimitMs) break;

                    // Move mix: 15% flip, 30% swap, 25% segment reverse, 30% relocate.
                    double r = rng.NextDouble();
                    double delta;
                    MoveType mt;
                    int i, j;

                    if (r < 0.15)
                    {
                        i = rng.Next(n);
                        // Closed tracks have no direction to flip, so the attempt is dropped.
                        if (nodes[i].IsClosed) continue;
                        mt = MoveType.Flip;
                        j = i;
                        delta = CalcFlipDelta(nodes, i, n, startPnt, penX, penY, penZ, rCost, jCost);
                    }
                    else if (r < 0.45)
                    {
                        mt = MoveType.Swap;
                        i = rng.Next(n);
                        var cl = cand[i];
                        // With probability 0.85 the partner comes from i's candidate list,
                        // otherwise uniformly from all positions.
                        if (cl.Length > 0 && rng.NextDouble() < 0.85) j = cl[rng.Next(cl.Length)];
                        else j = rng.Next(n);
                        if (i == j) continue;
                        // A swap is symmetric, so the indices are ordered to keep i < j, which
                        // CalcSwapDelta's adjacency check relies on.
                        if (i > j) { int t = i; i = j; j = t; }
                        delta = CalcSwapDelta(nodes, i, j, n, startPnt, penX, penY, penZ, rCost, jCost);
                    }
                    else if (r < 0.7)
                    {
                        mt = MoveType.SegReverse;
                        // i is drawn from 0..n-2 so at least one position remains after it for the
                        // segment end.
                        i = rng.Next(n - 1);
                        var cl = cand[i];
                        if (cl.Length > 0 && rng.NextDouble() < 0.7)
                        {
                            j = cl[rng.Next(cl.Length)];
                            // Reversal needs j > i, so a candidate at or before i falls back to
                            // the next position.
                            if (j <= i) j = Math.Min(n - 1, i + 1);
                        }
                        else
                        {
                            // Length is uniform in 1..min(maxSegLen, n-i); at the top of that
                            // range j would be n, which the clamp below pulls back to n-1.
                            int segLen = rng.Next(1, Math.Min(maxSegLen, n - i) + 1);
                            j = i + segLen;
                        }
                        if (j >= n) j = n - 1;
                        if (i >= j) continue;
                        delta = CalcSegReverseDelta(nodes, i, j, n, startPnt, penX, penY, penZ, rCost, jCost);
                    }
                    else
                    {
                        mt = MoveType.Relocate;
                        i = rng.Next(n);
                        var cl = cand[i];
                        if (cl.Length > 0 && rng.NextDouble() < 0.85) j = cl[rng.Next(cl.Length)];
                        else j = rng.Next(n + 1) - 1; // -1 = 移到起点前
                        // j equal to i or i-1 would leave the order unchanged, so those draws are
                        // skipped.
                        if ((j >= i && j <= i) || j == i - 1 || j < -1 || j >= n) continue;
                        delta = CalcRelocateDelta(nodes, i, j, n, startPnt, penX, penY, penZ, jCost);
                    }

                    int moveHash = HashMove(mt, i, j);
                    // A slot is tabu while its recorded expiry iteration lies beyond the current
                    // one.
                    bool isTabu = tabuExpiry[moveHash & tabuMask] > iters;
                    // Aspiration: a tabu move is still allowed when it would give a cost below the
                    // best found so far.
                    bool isAsp = isTabu && (curCost + delta < bestCost - 1e-9);

                    if (!isTabu || isAsp)
                    {
                        if (delta < bestDelta)
                        {
                            bestDelta = delta;
                            bestMoveType = mt;
                            bestI = i; bestJ = j;
                            bestAsp = isAsp;
                        }
                    }
                }

                // bestI stays -1 when every attempt was skipped or tabu, and then the iteration
                // changes nothing.
                if (bestI >= 0)
                {
                    if (bestAsp) aspirations++;

                    switch (bestMoveType)
                    {
                        case MoveType.Flip:
                            FlipNode(ref nodes[bestI]);
                            break;
                        case MoveType.Swap:
                            {
                                var tmp = nodes[bestI]; nodes[bestI] = nodes[bestJ]; nodes[bestJ] = tmp;
                                break;
                            }
                        case MoveType.SegReverse:
                            ApplySegmentReverse(nodes, bestI, bestJ);
                            break;
                        case MoveType.Relocate:
                            ApplyRelocate(nodes, n, bestI, bestJ);
                            break;
                    }

                    // Cost is tracked incrementally from deltas; the periodic and confirming
                    // Evaluate calls below replace it with an exact value.
                    curCost += bestDelta;
                    sinceRecompute++;

                    // The move just made becomes tabu; since the hash ignores index order,
                    // repeating it (such as swapping the same pair back) is blocked for
                    // tabuDuration iterations unless aspiration applies.
                    int mh = HashMove(bestMoveType, bestI, bestJ);
                    tabuExpiry[mh & tabuMask] = iters + tabuDuration;

                    // Every 200 applied moves the running total is recomputed to limit drift from
                    // summed floating-point deltas.
                    if (sinceRecompute >= 200)
                    {
                        curCost = Evaluate(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);
                        sinceRecompute = 0;
                    }

                    if (curCost < bestCost - 1e-9)
                    {
                        // An apparent record is confirmed with a full evaluation before best is
                        // overwritten, so best only takes orders whose exact cost beats the
                        // previous best by more than 1e-9.
                        double actual = Evaluate(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);
                        curCost = actual; sinceRecompute = 0;
                        if (actual < bestCost - 1e-9)
                        {
                            bestCost = actual;
                            Array.Copy(nodes, best, n);
                            nImproves++;
                            noImprGlobal = 0;
                            lastImproveIter = iters;

                            // Each confirmed improvement shortens tenure by one, down to
                            // minTenure.
                            tabuDuration = Math.Max(minTenure, tabuDuration - 1);
                        }
                        else
                        {
                            noImprGlobal++;
                        }
                    }
                    else
                    {
                        noImprGlobal++;
                    }

                    // Iterations since the last confirmed record; escapes do not reset
                    // lastImproveIter, so repeated escapes during one stall reach higher levels.
                    long noImprovedIters = iters - lastImproveIter;
                    // Fires when the stall length hits a multiple of four times the current
                    // tenure, e.g. tenure 10 triggers at 40 stalled iterations.
                    if (noImprovedIters > 0 && noImprovedIters % (tabuDuration * 4) == 0)
                    {
                        // 停滞：放大 tabu + 回退到 best + 双桥摆脱
                        tabuDuration = Math.Min(maxTenure, tabuDuration + 2);
                        // The search restarts from the best order before perturbing it, discarding
                        // the current order.
                        Array.Copy(best, nodes, n);
                        curCost = bestCost; sinceRecompute = 0;

                        // Level uses the already enlarged tenure, e.g. 40 stalled iterations with
                        // tenure now 12 gives 40/48 = 0; levels 0..2 do random swaps, 3..5 a
                        // segment reversal, higher ones a double bridge.
                        int escapeLevel = (int)(noImprovedIters / (tabuDuration * 4));
                        if (escapeLevel <= 2)
                        {
                            // Three to five random position swaps; a pair that draws the same
                            // position twice is skipped.
                            int swaps = 3 + rng.Next(3);
                            for (int k = 0; k < swaps && n >= 2; k++)
                            {
                                int a = rng.Next(n), b = rng.Next(n);
                                if (a == b) continue;
                                var tmp = nodes[a]; nodes[a] = nodes[b]; nodes[b] = tmp;
                            }
                        }
                        else if (escapeLevel <= 5)
                        {
                            int p1 = rng.Next(n - 1);
                            // Segment length is 3 up to min(n/3, 15), with a floor of 3, clipped
                            // at the last position; open tracks inside are flipped as well.
                            int p2 = Math.Min(n - 1, p1 + rng.Next(3, Math.Max(3, Math.Min(n / 3, 15)) + 1));
                            ApplySegmentReverse(nodes, p1, p2);
                        }
                        else
                        {
                            // A double bridge needs cut points 1 <= a < b < c <= n-1; below eight
                            // tracks this level leaves the restored best order unperturbed.
                            if (n >= 8)
                            {
                                int a = rng.Next(1, n - 2);
                                int b = rng.Next(a + 1, n - 1);
                                int c = rng.Next(b + 1, n);
                                ApplyDoubleBridge(nodes, n, a, b, c);
                            }
                        }

                        // Perturbations change the cost arbitrarily, so it is evaluated from
                        // scratch.
                        curCost = Evaluate(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);
                        sinceRecompute = 0;

                        // Stronger escapes also rebuild the candidate lists from the current
                        // positions.
                        if (escapeLevel >= 3) cand = BuildCandidateList(nodes, n, candK, penX, penY, penZ);
                    }
                }
            }

            // —— 决策性优化产出的 best 顺序 + 单环起点 rebase ——
            var resultTracks = new List<LaserTrack>(n);
            // Position where the previously emitted track ends, starting at startPnt; it is used
            // to choose the start point of closed rings.
            var chainEnd = startPnt;
            int rebasedCount = 0;
            for (int i = 0; i < n; i++)
            {
                var node = best[i];
                var origTrack = optTracks[node.OriginalIndex];

                LaserTrack outTrack = origTrack;
                // Points are reversed only on a clone, so input tracks whose direction is
                // unchanged are returned as the same objects.
                if (node.IsReversed != origTrack.IsReversed)
                {
                    var ct = CloneTrack(origTrack);
                    ct.Points.Reverse();
                    ct.IsReversed = node.IsReversed;
                    outTrack = ct;
                }

                if (node.IsClosed)
                {
                    bool hasNext = i < n - 1;
                    // For the last track hasNext is false, so RebaseScore ignores nextEntry and
                    // scores only the approach; otherwise the next entry is read from best[i+1]
                    // before that track is itself rebased.
                    Pnt nextEntry = hasNext ? best[i + 1].EntryPoint : chainEnd;
                    var rebased = RebaseClosedTrack(outTrack, chainEnd, hasNext, nextEntry, penX, penY, penZ);
                    if (!ReferenceEquals(rebased, outTrack)) rebasedCount++;
                    outTrack = rebased;
                }

                resultTracks.Add(outTrack);
                // A track without points leaves chainEnd and best[i] as they were.
                if (outTrack.Points != null && outTrack.Points.Count > 0)
                {
                    chainEnd = outTrack.Points[outTrack.Points.Count - 1];
                    // Writing the emitted endpoints back into best keeps the following Evaluate in
                    // line with the rotated and reversed output.
                    node.Start = outTrack.Points[0];
                    node.End = chainEnd;
                    node.IsReversed = outTrack.IsReversed;
                    best[i] = node;
                }
            }

            sw.Stop();
            bestCost = Evaluate(best, n, startPnt, penX, penY, penZ, rCost, jCost);
            return resultTracks;
        }

        // ─── 代价计算 ────────────────────────────────────────────────────────────

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double CalcFlipDelta(Node[] nodes, int i, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            // Cost change of reversing track i in place: only its incoming and outgoing jumps
            // change, plus the reverse penalty, which the old side pays if the track is already
            // reversed and the new side pays if it is not. Example with rCost 2 on an unreversed
            // open track: the new side adds 2, so the flip must shorten the two jumps by more than
            // 2 to give a negative delta.
            Pnt prevEnd = (i == 0) ? startPnt : nodes[i - 1].ExitPoint;
            double oldCost = CalcJump(prevEnd, nodes[i].EntryPoint, px, py, pz, jCost);
            if (i < n - 1) oldCost += CalcJump(nodes[i].ExitPoint, nodes[i + 1].EntryPoint, px, py, pz, jCost);
            if (nodes[i].IsReversed && !nodes[i].IsClosed) oldCost += rCost;

            double newCost = CalcJump(prevEnd, nodes[i].End, px, py, pz, jCost);
            if (i < n - 1) newCost += CalcJump(nodes[i].Start, nodes[i + 1].EntryPoint, px, py, pz, jCost);
            if (!nodes[i].IsReversed && !nodes[i].IsClosed) newCost += rCost;

            return newCost - oldCost;
        }

        /// <summary>
        /// Computes the delta by swapping i and j in place, summing the local costs around both
        /// positions and swapping back, so the array is the same on return. Directions do not
        /// change, so the reverse penalties cancel.
        /// </summary>
        private static double CalcSwapDelta(Node[] nodes, int i, int j, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            double oldCost = GetLocalCost(nodes, i, n, startPnt, px, py, pz, rCost, jCost)
                           + GetLocalCost(nodes, j, n, startPnt, px, py, pz, rCost, jCost);
            // When j = i+1 the jump between them appears in both local costs, so one copy is
            // removed on each side to count it once.
            if (j == i + 1)
                oldCost -= CalcJump(nodes[i].ExitPoint, nodes[j].EntryPoint, px, py, pz, jCost);

            var tmp = nodes[i]; nodes[i] = nodes[j]; nodes[j] = tmp;

            double newCost = GetLocalCost(nodes, i, n, startPnt, px, py, pz, rCost, jCost)
                           + GetLocalCost(nodes, j, n, startPnt, px, py, pz, rCost, jCost);
            if (j == i + 1)
                newCost -= CalcJump(nodes[i].ExitPoint, nodes[j].EntryPoint, px, py, pz, jCost);

            tmp = nodes[i]; nodes[i] = nodes[j]; nodes[j] = tmp;

            return newCost - oldCost;
        }

        /// <summary>
        /// Prices reversing the block i..j exactly as ApplySegmentReverse performs it: order
        /// reversed, open tracks flipped, closed ones kept. The old cost covers the jump into i,
        /// the internal jumps and the jump out of j; the new cost walks from j down to i, using
        /// each open track's Start as exit and End as entry.
        /// </summary>
        private static double CalcSegReverseDelta(Node[] nodes, int i, int j, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            Pnt prevEnd = (i == 0) ? startPnt : nodes[i - 1].ExitPoint;
            double oldCost = CalcJump(prevEnd, nodes[i].EntryPoint, px, py, pz, jCost);
            for (int k = i; k < j; k++) oldCost += CalcJump(nodes[k].ExitPoint, nodes[k + 1].EntryPoint, px, py, pz, jCost);
            if (j < n - 1) oldCost += CalcJump(nodes[j].ExitPoint, nodes[j + 1].EntryPoint, px, py, pz, jCost);

            for (int k = i; k <= j; k++)
                if (nodes[k].IsReversed && !nodes[k].IsClosed) oldCost += rCost;

            double newCost;
            Pnt newEntry1 = nodes[j].IsClosed ? nodes[j].EntryPoint : nodes[j].End;
            newCost = CalcJump(prevEnd, newEntry1, px, py, pz, jCost);
            for (int k = j; k > i; k--)
            {
                Pnt exitK = nodes[k].IsClosed ? nodes[k].ExitPoint : nodes[k].Start;
                Pnt entryPrev = nodes[k - 1].IsClosed ? nodes[k - 1].EntryPoint : nodes[k - 1].End;
                newCost += CalcJump(exitK, entryPrev, px, py, pz, jCost);
            }
            if (j < n - 1)
            {
                Pnt lastExit = nodes[i].IsClosed ? nodes[i].ExitPoint : nodes[i].Start;
                newCost += CalcJump(lastExit, nodes[j + 1].EntryPoint, px, py, pz, jCost);
            }

            for (int k = i; k <= j; k++)
            {
                // For open tracks the new flag is the negation of the current one; closed tracks
                // never pay the penalty.
                bool curRev = nodes[k].IsClosed ? nodes[k].IsReversed : !nodes[k].IsReversed;
                if (curRev && !nodes[k].IsClosed) newCost += rCost;
            }

            return newCost - oldCost;
        }

        /// <summary>
        /// Delta of moving src so it follows old position dest (-1 = front), matching
        /// ApplyRelocate. Removal drops src's two jumps and adds the bridge between its neighbours;
        /// insertion replaces destPrev→next with destPrev→src→next. Example: A B C D, src=0,
        /// dest=2: remove start→A and A→B, add start→B, then add C→A and A→D, remove C→D, giving B
        /// C A D. Directions are kept, so no reverse penalty appears.
        /// </summary>
        private static double CalcRelocateDelta(Node[] nodes, int src, int dest, int n, Pnt startPnt,
            double px, double py, double pz, double jCost)
        {
            ref var node = ref nodes[src];

            Pnt prev = (src == 0) ? startPnt : nodes[src - 1].ExitPoint;
            double removeGain = -CalcJump(prev, node.EntryPoint, px, py, pz, jCost);
            if (src < n - 1)
            {
                removeGain -= CalcJump(node.ExitPoint, nodes[src + 1].EntryPoint, px, py, pz, jCost);
                removeGain += CalcJump(prev, nodes[src + 1].EntryPoint, px, py, pz, jCost);
            }

            Pnt destPrev;
            // 简化：dest 是插入位置的 '在 index<dest 序列末尾之后'，即插入点的前驱是 nodes[dest]
            if (dest >= 0 && dest < n) destPrev = nodes[dest].ExitPoint;
            else destPrev = startPnt;

            double insertCost = CalcJump(destPrev, node.EntryPoint, px, py, pz, jCost);
            int nextIdx = dest + 1;
            if (nextIdx == src) nextIdx++;
            if (nextIdx >= 0 && nextIdx < n && nextIdx != src)
            {
                insertCost -= CalcJump(destPrev, nodes[nextIdx].EntryPoint, px, py, pz, jCost);
                insertCost += CalcJump(node.ExitPoint, nodes[nextIdx].EntryPoint, px, py, pz, jCost);
            }

            return removeGain + insertCost;
        }

        // ─── 翻转优化 ────────────────────────────────────────────────────────────

        private static void GreedyFlipAll(Node[] nodes, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            // One left-to-right pass; each decision sees earlier tracks as already flipped in this
            // pass, and only flips that lower the cost by more than 1e-9 are taken.
            for (int i = 0; i < n; i++)
            {
                if (nodes[i].IsClosed) continue;
                double d = CalcFlipDelta(nodes, i, n, startPnt, px, py, pz, rCost, jCost);
                if (d < -1e-9) FlipNode(ref nodes[i]);
            }
        }

        // ─── 候选集 ─────────────────────────────────────────────────────────────

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int HashMove(MoveType type, int i, int j)
        {
            // Orders the pair so (i, j) and (j, i) share a hash; * binds tighter than ^, so the
            // three products are XORed. The result may be negative, but masking with the positive
            // mask yields a valid index.
            int lo = i < j ? i : j;
            int hi = i > j ? i : j;
            return (byte)type * 1000003 ^ lo * 65537 ^ hi * 31;
        }

        /// <summary>
        /// Smallest power of two not below a positive v, e.g. 2400 → 4096 and 1024 → 1024, found by
        /// copying the top set bit of v-1 into all lower bits.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int NextPow2(int v)
        {
            v--;
            v |= v >> 1; v |= v >> 2; v |= v >> 4; v |= v >> 8; v |= v >> 16;
            return v + 1;
        }

        /// <summary>
        /// For each position, keeps the k closest others by MinNodeDistSq in a max-heap whose root
        /// is the farthest one kept, replacing the root whenever a closer one appears, then sorts
        /// the kept ones nearest first. Every list has min(k, n-1) entries; with a single node all
        /// lists are empty.
        /// </summary>
        private static int[][] BuildCandidateList(Node[] nodes, int n, int k,
            double px, double py, double pz)
        {
            var cand = new int[n][];
            int actualK = Math.Min(k, n - 1);
            if (actualK <= 0)
            {
                for (int i = 0; i < n; i++) cand[i] = Array.Empty<int>();
                return cand;
            }

            // One buffer serves every i, since count restarts at zero for each row.
            var dists = new (double d, int idx)[actualK];
            for (int i = 0; i < n; i++)
            {
                int count = 0;
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    double d = MinNodeDistSq(nodes[i], nodes[j], px, py, pz);
                    if (count < actualK)
                    {
                        dists[count] = (d, j);
                        count++;
                        // The heap is only built once the buffer is full; before that, entries are
                        // appended unordered.
                        if (count == actualK) BuildMaxHeap(dists, count);
                    }
                    else if (d < dists[0].d)
                    {
                        dists[0] = (d, j);
                        SiftDown(dists, 0, count);
                    }
                }
                Array.Sort(dists, 0, count, Comparer<(double, int)>.Create((a, b) => a.Item1.CompareTo(b.Item1)));
                cand[i] = new int[count];
                for (int c = 0; c < count; c++) cand[i][c] = dists[c].idx;
            }
            return cand;
        }

        /// <summary>
        /// Bottom-up heapify starting at the last parent, s/2-1.
        /// </summary>
        private static void BuildMaxHeap((double d, int idx)[] h, int s)
        {
            for (int i = s / 2 - 1; i >= 0; i--) SiftDown(h, i, s);
        }

        /// <summary>
        /// Max-heap sift on the d field: swaps i with its larger child until i is no smaller than
        /// both children.
        /// </summary>
        private static void SiftDown((double d, int idx)[] h, int i, int s)
        {
            while (true)
            {
                int largest = i, l = 2 * i + 1, r = 2 * i + 2;
                if (l < s && h[l].d > h[largest].d) largest = l;
                if (r < s && h[r].d > h[largest].d) largest = r;
                if (largest == i) break;
                var tmp = h[i]; h[i] = h[largest]; h[largest] = tmp;
                i = largest;
            }
        }

        // ─── 移动应用 ────────────────────────────────────────────────────────────

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void FlipNode(ref Node node)
        {
            // Only the cached endpoints are swapped; the track's point list is reversed later,
            // when output is built.
            var t = node.Start; node.Start = node.End; node.End = t;
            node.IsReversed = !node.IsReversed;
        }

        /// <summary>
        /// Reverses positions i..j inclusive and flips every open track in them so each runs
        /// forward through the new order; closed tracks keep their start.
        /// </summary>
        private static void ApplySegmentReverse(Node[] nodes, int i, int j)
        {
            Array.Reverse(nodes, i, j - i + 1);
            for (int k = i; k <= j; k++)
                if (!nodes[k].IsClosed) FlipNode(ref nodes[k]);
        }

        /// <summary>
        /// Moves the node at src so it ends up just after the old node at dest, shifting the tracks
        /// in between by one; out-of-range indices do nothing. Example: src=5, dest=2 shifts
        /// positions 3..4 to 4..5 and places it at 3; src=2, dest=5 shifts 3..5 down to 2..4 and
        /// places it at 5.
        /// </summary>
        private static void ApplyRelocate(Node[] nodes, int n, int src, int dest)
        {
            if (src < 0 || src >= n) return;
            if (dest < -1 || dest >= n) return;
            var node = nodes[src];
            if (dest < src)
            {
                int insertAt = dest + 1;
                int count = src - insertAt;
                if (count > 0) Array.Copy(nodes, insertAt, nodes, insertAt + 1, count);
                nodes[insertAt] = node;
            }
            else
            {
                int count = dest - src;
                if (count > 0) Array.Copy(nodes, src + 1, nodes, src, count);
                nodes[dest] = node;
            }
        }

        /// <summary>
        /// Cuts the order at a&lt;b&lt;c into four runs and rejoins them as [0,a) [c,n) [b,c) [a,b)
        /// with no track flipped, e.g. n=8, a=2, b=4, c=6 gives 0 1 6 7 4 5 2 3.
        /// </summary>
        private static void ApplyDoubleBridge(Node[] nodes, int n, int a, int b, int c)
        {
            var tmp = new Node[n];
            int idx = 0;
            Array.Copy(nodes, 0, tmp, idx, a);      idx += a;
            int segC = n - c;                       
            Array.Copy(nodes, c, tmp, idx, segC);   idx += segC;
            int segB = c - b;                       
            Array.Copy(nodes, b, tmp, idx, segB);   idx += segB;
            int segA = b - a;                       
            Array.Copy(nodes, a, tmp, idx, segA);
            Array.Copy(tmp, nodes, n);
        }

        // ─── Evaluate ────────────────────────────────────────────────────────────

        private static double Evaluate(Node[] nodes, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            // Full cost: n jumps starting from startPnt, with no jump back after the last track,
            // plus rCost for each reversed open track.
            double total = 0;
            Pnt curPos = startPnt;
            for (int i = 0; i < n; i++)
            {
                ref var node = ref nodes[i];
                total += CalcJump(curPos, node.EntryPoint, px, py, pz, jCost);
                if (node.IsReversed && !node.IsClosed) total += rCost;
                curPos = node.ExitPoint;
            }
            return total;
        }

        // ─── 辅助 ────────────────────────────────────────────────────────────────

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double GetLocalCost(Node[] nodes, int i, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            // Cost terms touching position i: the jump in, the jump out when a successor exists,
            // and its reverse penalty; CalcSwapDelta sums these before and after a trial swap.
            double c = 0;
            Pnt prev = (i == 0) ? startPnt : nodes[i - 1].ExitPoint;
            c += CalcJump(prev, nodes[i].EntryPoint, px, py, pz, jCost);
            if (i < n - 1) c += CalcJump(nodes[i].ExitPoint, nodes[i + 1].EntryPoint, px, py, pz, jCost);
            if (nodes[i].IsReversed && !nodes[i].IsClosed) c += rCost;
            return c;
        }

        /// <summary>
        /// Each axis difference is scaled by its weight before the Euclidean norm, and jCost is
        /// added once per jump.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double CalcJump(Pnt p1, Pnt p2, double px, double py, double pz, double jCost)
        {
            double dx = (p2.X - p1.X) * px, dy = (p2.Y - p1.Y) * py, dz = (p2.Z - p1.Z) * pz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) + jCost;
        }

        /// <summary>
        /// Smallest squared weighted distance over the four endpoint pairings, so the measure does
        /// not depend on either track's current direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double MinNodeDistSq(in Node a, in Node b, double px, double py, double pz)
        {
            double dE = DistSq(a.End, b.Start, px, py, pz);
            double d2 = DistSq(a.End, b.End, px, py, pz);
            if (d2 < dE) dE = d2;
            double d3 = DistSq(a.Start, b.Start, px, py, pz);
            if (d3 < dE) dE = d3;
            double d4 = DistSq(a.Start, b.End, px, py, pz);
            if (d4 < dE) dE = d4;
            return dE;
        }

        /// <summary>
        /// Squared weighted distance, used where only comparisons matter, so no square root is
        /// taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double DistSq(Pnt a, Pnt b, double px, double py, double pz)
        {
            double dx = (a.X - b.X) * px, dy = (a.Y - b.Y) * py, dz = (a.Z - b.Z) * pz;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// For a closed track of at least three points, picks the ring point that minimises
        /// RebaseScore as the new start and rotates the points to begin there; ties keep the lower
        /// index, and a best start of 0 returns the same object.
        /// </summary>
        private static LaserTrack RebaseClosedTrack(LaserTrack track, Pnt prevPos, bool hasNext, Pnt nextEntry,
            double px, double py, double pz)
        {
            if (track?.Points == null || !track.IsClosed || track.Points.Count < 3) return track;

            var pts = track.Points;
            int count = pts.Count;
            double cdx = pts[0].X - pts[count - 1].X, cdy = pts[0].Y - pts[count - 1].Y, cdz = pts[0].Z - pts[count - 1].Z;
            // First and last points count as one closure point when they coincide within an
            // unweighted squared distance of 1e-18; ring then excludes the duplicate, which is
            // re-added after rotation.
            bool closurePoint = (cdx * cdx + cdy * cdy + cdz * cdz) <= 1e-18;
            int ring = closurePoint ? count - 1 : count;
            if (ring < 2) return track;

            int bestStart = 0;
            double bestScore = RebaseScore(pts, ring, 0, prevPos, hasNext, nextEntry, px, py, pz);
            for (int start = 1; start < ring; start++)
            {
                double score = RebaseScore(pts, ring, start, prevPos, hasNext, nextEntry, px, py, pz);
                if (score < bestScore - 1e-12) { bestScore = score; bestStart = start; }
            }
            if (bestStart == 0) return track;

            var variant = CloneTrack(track);
            var re = new List<Pnt>(count);
            // Example: ring p0 p1 p2 p3 with a closure point and bestStart 2 gives p2 p3 p0 p1 p2.
            for (int i = 0; i < ring; i++) re.Add(pts[(bestStart + i) % ring]);
            if (closurePoint) re.Add(re[0]);
            variant.Points = re;
            return variant;
        }

        /// <summary>
        /// Sum of squared weighted distances from prev to the candidate start and, when a next
        /// track exists, from the ring's exit to its entry; unlike CalcJump it uses squares and no
        /// jump cost.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double RebaseScore(List<Pnt> pts, int ring, int start, Pnt prev,
            bool hasNext, Pnt next, double px, double py, double pz)
        {
            var s = pts[start];
            double dx0 = (prev.X - s.X) * px, dy0 = (prev.Y - s.Y) * py, dz0 = (prev.Z - s.Z) * pz;
            double score = dx0 * dx0 + dy0 * dy0 + dz0 * dz0;
            if (hasNext)
            {
                // The scored exit is start itself when the ring repeats its first point (ring is
                // then shorter than pts), else the ring point just before start.
                var e = pts[ring < pts.Count ? start : (start + ring - 1) % ring];
                double dx1 = (e.X - next.X) * px, dy1 = (e.Y - next.Y) * py, dz1 = (e.Z - next.Z) * pz;
                score += dx1 * dx1 + dy1 * dy1 + dz1 * dz1;
            }
            return score;
        }

        /// <summary>
        /// Copies the listed settings into a new track with a new point list, so reversing or
        /// replacing points on the clone leaves the input track's list as it is.
        /// </summary>
        private static LaserTrack CloneTrack(LaserTrack src) => new LaserTrack
        {
            IsClosed = src.IsClosed,
            MarkSpeed = src.MarkSpeed,
            JumpSpeed = src.JumpSpeed,
            JumpDelay = src.JumpDelay,
            MarkDelay = src.MarkDelay,
            PolyDelay = src.PolyDelay,
            EnableHighSpeedTurnCompensation = src.EnableHighSpeedTurnCompensation,
            HighSpeedTurnResponsePercent = src.HighSpeedTurnResponsePercent,
            LaserOnDelay = src.LaserOnDelay,
            LaserOffDelay = src.LaserOffDelay,
            Passes = src.Passes,
            FillStyle = src.FillStyle,
            TrajectoryStyle = src.TrajectoryStyle,
            IsPointCloud = src.IsPointCloud,
            IsReversed = src.IsReversed,
            Points = new List<Pnt>(src.Points),
        };
    }
}
