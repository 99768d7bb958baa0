using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TELVIBEX.Occt;
namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// All working state lives in the locals of Optimize and in the thread-static scratch buffers
    /// near the end; the only static shared across calls is the jump-cost call counter.
    /// </summary>
    public static class ILSPathOptimizer
    {
        /// <summary>
        /// Counts every call of the point-based CalcJumpCost; Optimize sets it to zero at its
        /// start, so after a call it holds the number of cost evaluations that run made.
        /// </summary>
        internal static long _jumpCostCallCount;
        /// <summary>
        /// Working copy of one track during the search. The search only permutes and edits these
        /// structs; LaserTrack objects are not touched until the final result is built.
        /// </summary>
        private struct Node
        {
            /// <summary>
            /// Index into the filtered validTracks list, not into the caller's list, so dropped
            /// tracks do not shift it.
            /// </summary>
            public int OriginalIndex;
            /// <summary>
            /// Current entry point. For an open node ApplyFlip swaps it with End. For a closed node
            /// it stays equal to Points[0], because no move flips a closed node and
            /// ApplyRotateClosed resets it from the rotated array.
            /// </summary>
            public Pnt Start;
            public Pnt End;
            /// <summary>
            /// Copy of the track's points. Only ApplyRotateClosed replaces it, and it does so with
            /// a new array, so node copies sharing the old array, such as those in bestNodes, keep
            /// their own order. Open nodes never reorder it: their direction lives in Start, End
            /// and IsReversed alone.
            /// </summary>
            public Pnt[] Points;
            /// <summary>
            /// Closed nodes are never flipped and never pay reverseCost; they change only by
            /// position and by phase rotation.
            /// </summary>
            public bool IsClosed;
            /// <summary>
            /// Starts as the track's own flag and is toggled by every flip. The final build
            /// compares it with the track's flag to decide whether to clone and reverse the points.
            /// </summary>
            public bool IsReversed;
            /// <summary>
            /// JumpSpeed and the three delay fields are passed to CalcJumpCost, but its result does
            /// not use them; the cost depends only on the points, the axis weights and
            /// jumpCostParam.
            /// </summary>
            public double JumpSpeed;
            public double JumpDelay;
            public double MarkDelay;
            public double LaserOnDelay;
            /// <summary>
            /// Entry and exit are aliases for Start and End, so the delta helpers can use either
            /// name for the same points.
            /// </summary>
            public Pnt EntryPoint => Start;
            public Pnt ExitPoint => End;
        }

        /// <summary>
        /// One indexed point for the kd-tree: a node's point scaled by the axis weights and
        /// narrowed to float, tagged with the position of the node it came from. A node contributes
        /// several entries, so neighbour queries must merge hits per node.
        /// </summary>
        private struct KdEntry { public float X, Y, Z; public int NodeIndex; }
        private struct Move { public int Type; public int I, J, K, L; public double Delta; }
        /// <summary>
        /// Index ranges, in the array after the kick, whose neighbourhoods a kick changed; the
        /// caller widens them and queues the nodes inside them again.
        /// </summary>
        private struct PerturbResult { public int RangeALo, RangeAHi, RangeBLo, RangeBHi; public bool HasRangeB; }
        /// <summary>
        /// Outcome of RunMiniTabu: the best cost seen, starting at the incoming best, whether that
        /// best was beaten, and the number of outer iterations run.
        /// </summary>
        private struct TabuPhaseResult { public double BestCost; public bool FoundNewBasin; public int Iterations; }

        /// <summary>
        /// Returns a new list in the optimised order. Tracks whose direction and phase are
        /// unchanged are the caller's own objects; only reversed or rebased tracks are clones.
        /// penX, penY and penZ weight the axis differences; reverseCost is charged once per open
        /// node flagged reversed; a jumpCostParam of zero scores a jump by squared weighted
        /// distance, any other value by distance plus that constant. timeLimitMs bounds the search
        /// by wall clock, checked at intervals, so it can be slightly exceeded.
        /// </summary>
        public static List<LaserTrack> Optimize(
            List<LaserTrack> tracks,
            int timeLimitMs,
            Pnt startPnt,
            double penX = 1.0,
            double penY = 1.0,
            double penZ = 1.0,
            double reverseCost = 0.0,
            double jumpCostParam = 0.0)
        {
            // A null input is passed back as null rather than as an empty list.
            if (tracks == null) return tracks;

            var validTracks = new List<LaserTrack>(tracks.Count);
            for (int t = 0; t < tracks.Count; t++)
            {
                var tr = tracks[t];
                // Null tracks and tracks whose point list is null or empty are left out of the
                // search and out of the returned list.
                if (tr?.Points != null && tr.Points.Count > 0)
                    validTracks.Add(tr);
            }
            // With zero or one usable track there is nothing to order; the filtered list is
            // returned without any flip or rebase.
            if (validTracks.Count < 2) return validTracks;

            int n = validTracks.Count;
            var nodes = new Node[n];
            for (int i = 0; i < n; i++)
            {
                var t = validTracks[i];
                // Start and End come from the track's stored point order, so the search begins
                // from the input direction. A non-positive JumpSpeed is replaced by a default and
                // the delays are divided by 1000.
                nodes[i] = new Node
                {
                    OriginalIndex = i,
                    Start = t.Points[0],
                    End = t.Points[t.Points.Count - 1],
                    Points = t.Points.ToArray(),
                    IsClosed = t.IsClosed,
                    IsReversed = t.IsReversed,
                    JumpSpeed = t.JumpSpeed > 0 ? t.JumpSpeed : 5000.0,
                    JumpDelay = t.JumpDelay / 1000.0,
                    MarkDelay = t.MarkDelay / 1000.0,
                    LaserOnDelay = t.LaserOnDelay / 1000.0,
                };
            }

            double rCost = reverseCost;
            double jCost = jumpCostParam;

            var sw = Stopwatch.StartNew();
            // Fixed seed: the random draws repeat from run to run, though the result can still
            // vary because every phase stops on elapsed time.
            var rnd = new Random(42);
            // Reset so the counter reflects only this call.
            _jumpCostCallCount = 0L;

            // Pre-ILS: greedy flip pass — fix obviously bad flips before candidate list is built
            for (int i = 0; i < n; i++)
            {
                // One left-to-right pass flips each open node whose flip lowers the cost. Flips
                // are applied at once, so each decision sees the corrected exits of the nodes
                // before it. Example: previous exit (0,0), node Start (10,0), End (1,0), no
                // successor, no reverse cost, squared metric: 100 before, 1 after, delta -99, so
                // it flips.
                if (!nodes[i].IsClosed && CalcFlipDelta(nodes, i, startPnt, penX, penY, penZ, rCost, jCost) < -1e-9)
                    ApplyFlip(ref nodes[i]);
            }

            // Build candidate list AFTER greedy flips so edges reflect corrected entry/exit
            int k = Math.Max(12, Math.Min(60, (int)Math.Round(4.0 * Math.Sqrt(n))));
            // k grows with the square root of n within [12, 60]: n=100 gives 4*10=40, n=4 gives 8
            // raised to 12, n=400 gives 80 capped at 60. Candidate lists hold array positions, not
            // node identities, so they describe only the order they were built from; they are
            // rebuilt after restarts, tabu successes and later kicks.
            var candidates = BuildCandidates(nodes, k, penX, penY, penZ);

            // From here currentCost is kept up to date by adding move deltas and is replaced from
            // time to time by a full Evaluate to remove drift.
            double currentCost = Evaluate(nodes, startPnt, penX, penY, penZ, rCost, jCost);
            double bestCost = currentCost;
            long itCount = 0;
            int kdRebuilds = 1;
            int basinImprovements = 0;
            int basinCount = 0;
            int kicks = 0, shortBridges = 0, longBridges = 0;

            // Node is a struct, so Array.Copy copies its fields; the Points arrays are shared by
            // reference but are never changed in place.
            var bestNodes = new Node[n];
            Array.Copy(nodes, bestNodes, n);

            // Per-operator attempt/acceptance counters
            long fullTries = 0, shortTries = 0, relTries = 0, crossTries = 0, segTries = 0, rotTries = 0;
            // These attempt and acceptance counters feed only the totals computed after the
            // search.
            long fullAccept = 0, shortAccept = 0, relAccept = 0, crossAccept = 0, rotAccept = 0;

            // Cost trace sampling
            var traceT = new List<long> { 0L };
            // Pairs of elapsed milliseconds and cost, starting with the initial cost at time zero;
            // a pair is added at most every 25 ms, and only when a move is applied.
            var traceCost = new List<double> { currentCost };
            long lastSample = 0L;

            // Drift check between incremental and evaluated cost
            int movesSinceCheck = 0;
            // Number of applied moves between full re-evaluations; it adapts between 25 and 500
            // depending on the drift measured.
            int checkInterval = 100;

            // --- Time budget ---
            int ilsThreads;
            bool tabuOnly;
            // The budget decides the number of search rounds: under 150 ms one round that never
            // calls the tabu phase; under 400 ms two rounds; otherwise timeLimitMs/200 clamped to
            // [2, 4], so 600 ms gives 3 and 1000 ms gives 4. The rounds run one after another on
            // the calling thread in the loop below.
            if (timeLimitMs < 150)
            {
                ilsThreads = 1;
                tabuOnly = true;
            }
            else if (timeLimitMs < 400)
            {
                ilsThreads = 2;
                tabuOnly = false;
            }
            else
            {
                ilsThreads = Math.Max(2, Math.Min(4, timeLimitMs / 200));
                tabuOnly = false;
            }

            // localSearches counts rounds started. stagnantKicks counts consecutive basins that
            // did not improve the best; it carries over between rounds and selects the kick
            // strength and whether cross-exchange and long reversals are tried.
            int localSearches = 0;
            int stagnantKicks = 0;

            // --- DLB queue (heap-allocated) — survives kicks ---
            int[] dlbQueue = new int[n];
            // dlbQueue is a ring of capacity n indexed modulo n, and inDirty marks positions
            // already queued. Every enqueue checks inDirty first, so a position is queued at most
            // once and the count never exceeds n, which keeps the ring from overwriting unread
            // entries.
            bool[] inDirty = new bool[n];
            int dlbHead = 0, dlbTail = 0, dlbCount = 0;

            // Relocation destination scratch
            int[] destBuf = new int[n + 2];
            // Relocation destinations range from -1 (the front) to n-1, at most n+1 distinct
            // values, so destBuf of n+2 holds them all. destStamp is indexed by destination plus
            // one and compared with destGen, so each call removes duplicates by bumping the
            // generation instead of clearing the array.
            int[] destStamp = new int[n + 2];
            int destGen = 0;
            // Or-opt block sizes tried for each scanned node.
            int[] blockLengths = { 1, 2, 3 };

            // Nodes scanned per batch before one move is chosen: all of them when n <= 32,
            // otherwise n/8 clamped to [4, 16], so n=100 gives 12 and n=400 gives 16.
            int batch = n <= 32 ? n : Math.Max(4, Math.Min(16, n / 8));
            // Each scanned node adds at most one move, so batch slots suffice.
            var moveBuf = new Move[batch];
            var idxBuf = new int[batch];

            // Open-addressed self-sizing tabu hash table
            int tabuSize = NextPow2(Math.Max(256, n * 4));
            // The table size is the next power of two at or above max(256, 4n), so masking a hash
            // with tabuMask yields an index; n=100 gives 512.
            int tabuMask = tabuSize - 1;
            // Each slot holds the tabuClock value until which moves hashing there are forbidden;
            // distinct moves that collide share a slot and so share tabu status.
            var tabuTable = new int[tabuSize];
            int tabuClock = 0;
            // Tenure counted in applied moves, scaled by sqrt(n) and the batch size: n=100 with
            // batch 12 gives (int)(10*12/8)=15; small inputs get the floor of 5.
            int tabuTenure = Math.Max(5, (int)(Math.Sqrt(n) * batch / 8));

            // Each round is one restart of the local search; the elapsed-time test stops new
            // rounds from starting once the budget is spent.
            for (int tid = 0; tid < ilsThreads && sw.ElapsedMilliseconds < timeLimitMs; tid++)
            {
                localSearches++;

                // Round 0 starts from the greedy-flipped input order. Later rounds restart from
                // the best order found so far and perturb it, more strongly the longer the search
                // has gone without improving.
                if (tid > 0)
                {
                    // Restart from the best order, not from wherever the previous round stopped.
                    Array.Copy(bestNodes, nodes, n);
                    currentCost = bestCost;

                    // Escalating kick strength: try increasingly aggressive perturbations
                    int stuckLevel = stagnantKicks;
                    // stagnantKicks 0 to 2: one block kick; 3 to 4: two; 5 to 6: mini
                    // double-bridge; 7 or more: unrestricted double-bridge.
                    if (stuckLevel <= 2)
                    {
                        ApplyKick(nodes, rnd);
                        kicks += 1;
                    }
                    else if (stuckLevel <= 4)
                    {
                        ApplyKick(nodes, rnd);
                        ApplyKick(nodes, rnd);
                        kicks += 2;
                    }
                    else if (stuckLevel <= 6)
                    {
                        ApplyMiniDoubleBridgeKick(nodes, rnd);
                        shortBridges++;
                    }
                    else
                    {
                        ApplyDoubleBridgeKick(nodes, rnd);
                        longBridges++;
                    }

                    // Kicks return no delta, so the cost is recomputed; candidates are rebuilt
                    // because the positions they hold no longer point at the same nodes.
                    currentCost = Evaluate(nodes, startPnt, penX, penY, penZ, rCost, jCost);
                    candidates = BuildCandidates(nodes, k, penX, penY, penZ);
                    kdRebuilds++;

                    // Fresh tabu memory for the restart
                    Array.Clear(tabuTable, 0, tabuSize);
                    // Tabu entries refer to positions in the previous order, so they are dropped
                    // together with the clock.
                    tabuClock = 0;
                }

                // --- ILS: Don't-Look Bits + Steepest Descent with budgeted deadline ---
                // Seed DLB with every node
                dlbHead = 0; dlbTail = 0; dlbCount = 0;
                // Every position starts queued, so each node is examined at least once per round.
                for (int di = 0; di < n; di++)
                {
                    dlbQueue[di] = di;
                    inDirty[di] = true;
                }
                dlbTail = n;
                dlbCount = n;

                // The time left is shared evenly among the rounds still to run, with a 25 ms floor
                // and never past the overall limit. Example: limit 1000 ms, 4 rounds, 10 ms
                // elapsed in round 0: 990/4 = 247, deadline 257 ms.
                long iterRemaining = timeLimitMs - sw.ElapsedMilliseconds;
                int iterThreadsLeft = Math.Max(1, ilsThreads - tid);
                long lsBudget = Math.Max(25L, iterRemaining / iterThreadsLeft);
                long threadDeadline = Math.Min(timeLimitMs, sw.ElapsedMilliseconds + lsBudget);

                long threadOps = 0;
                // Swaps with a candidate are limited by index distance: any pair when n < 200,
                // otherwise positions at most 48 apart.
                int maxSwapSpan = n < 200 ? n - 1 : 48;

                // The loop leaves through one of the breaks below: after each basin the handling
                // either breaks or queues nodes again, so the queue is not left empty.
                while (dlbCount > 0)
                {
                    // Dequeued positions lose their queued mark, so a move applied in this batch
                    // can queue them again.
                    int scanCount = Math.Min(batch, dlbCount);
                    for (int bi = 0; bi < scanCount; bi++)
                    {
                        // Head and tail grow without bound and are reduced modulo n at each
                        // access.
                        idxBuf[bi] = dlbQueue[dlbHead % n];
                        dlbHead++;
                        dlbCount--;
                        inDirty[idxBuf[bi]] = false;
                    }
                    // itCount and threadOps count scanned nodes, not applied moves.
                    itCount += scanCount;
                    threadOps += scanCount;

                    // The clock is read only when the running operation count crosses a
                    // multiple of 64. With a full batch of 16 that happens every fourth batch.
                    if ((threadOps >> 6) != ((threadOps - scanCount) >> 6) && sw.ElapsedMilliseconds >= threadDeadline) break;

                    int moveCount = 0;
                    for (int bi = 0; bi < scanCount; bi++)
                    {
                        int i = idxBuf[bi];
                        // Guards against a null or short candidate array; a null list turns off
                        // the candidate-driven operators for this node.
                        int[] cands = candidates != null && i < candidates.Length ? candidates[i] : null;
                        // With a baseline delta of zero, only moves that improve by more than 1e-6
                        // can replace it; the best over all operators for this node is kept.
                        var bestMove = new Move { Delta = 0.0 };

                        // --- 2-Opt Flip ---
                        if (!nodes[i].IsClosed)
                        {
                            // Only open nodes are tried, matching CalcFlipDelta, which returns
                            // zero for closed ones.
                            fullTries++;
                            double d = CalcFlipDelta(nodes, i, startPnt, penX, penY, penZ, rCost, jCost);
                            if (d < bestMove.Delta - 1e-6) bestMove = new Move { Type = 0, I = i, Delta = d };
                        }

                        // --- Swap with candidate neighbours (candidate-based only — no O(n) full scan) ---
                        if (cands != null)
                        {
                            for (int ci = 0; ci < cands.Length; ci++)
                            {
                                int j = cands[ci];
                                if (i == j) continue;
                                // Pairs farther apart than maxSwapSpan are not scored.
                                if (Math.Abs(j - i) > maxSwapSpan) continue;
                                // A swap is symmetric, so the pair is stored lower index first;
                                // the tabu hash is order-independent as well.
                                int li = Math.Min(i, j), hj = Math.Max(i, j);
                                shortTries++;
                                double d = CalcSwapDelta(nodes, li, hj, startPnt, penX, penY, penZ, rCost, jCost);
                                if (d < bestMove.Delta - 1e-6) bestMove = new Move { Type = 1, I = li, J = hj, Delta = d };
                            }
                        }

                        // --- Or-Opt Block Relocate (lengths 1,2,3) ---
                        for (int lenIdx = 0; lenIdx < blockLengths.Length; lenIdx++)
                        {
                            int len = blockLengths[lenIdx];
                            // A block as long as the whole array has nowhere to go, and longer
                            // lengths neither.
                            if (len >= n) break;

                            // Block starting at i moved to enumerated destinations
                            if (i + len <= n)
                            {
                                // Destinations are the front, the end, one step either way, and
                                // the positions at and just before each candidate of every node in
                                // the block, nearest first.
                                int destCount = BuildRelocateDestCandidates(i, len, n, candidates, destBuf, destStamp, ref destGen);
                                for (int di = 0; di < destCount; di++)
                                {
                                    relTries++;
                                    // The delta helper also tries inserting the block in reverse
                                    // order with every node flipped and reports which form was
                                    // cheaper.
                                    double d = CalcRelocateBlockDelta(nodes, i, len, destBuf[di], startPnt, penX, penY, penZ, rCost, jCost, out bool chooseRev);
                                    if (d < bestMove.Delta - 1e-6) bestMove = new Move { Type = 2, I = i, J = len, K = destBuf[di], L = chooseRev ? 1 : 0, Delta = d };
                                }
                            }

                            // Peer-driven: move a block starting at a candidate to directly after node i
                            if (cands != null)
                            {
                                // The opposite direction: for up to eight candidates of i, a block
                                // starting at the candidate is moved to sit right after i. Blocks
                                // that run past the end or contain i are skipped.
                                for (int ci = 0; ci < Math.Min(cands.Length, 8); ci++)
                                {
                                    int destPeer = cands[ci];
                                    if (destPeer + len > n) continue;
                                    if (i >= destPeer && i < destPeer + len) continue;
                                    relTries++;
                                    double dr = CalcRelocateBlockDelta(nodes, destPeer, len, i, startPnt, penX, penY, penZ, rCost, jCost, out bool chooseRevR);
                                    if (dr < bestMove.Delta - 1e-6) bestMove = new Move { Type = 2, I = destPeer, J = len, K = i, L = chooseRevR ? 1 : 0, Delta = dr };
                                }
                            }
                        }

                        // --- Cross-Exchange (random probes near candidates, once the search stagnates) ---
                        if (n >= 4 && cands != null && stagnantKicks >= 2)
                        {
                            // Runs only after two or more unimproved basins. Up to 20 random
                            // probes, each of which consumes random draws, so switching this on
                            // changes the random stream seen by later kicks.
                            int probeCount = Math.Min(cands.Length, 20);
                            for (int probe = 0; probe < probeCount; probe++)
                            {
                                // Block lengths with P(len=1)=0.75, P(len=2)=0.25
                                int pLen = (rnd.NextDouble() < 0.75) ? 1 : 2;
                                int bLen = (rnd.NextDouble() < 0.75) ? 1 : 2;
                                // Both blocks must fit with at least one node left over.
                                if (pLen + bLen >= n) continue;

                                // First block starts at node i
                                int mStart = Math.Max(0, Math.Min(n - pLen, i));

                                // Second block: 85% near a candidate peer, else uniform
                                int mIdx;
                                // mStart is i clamped so its block fits: with pLen 2, i = n-1
                                // becomes n-2. The second block starts at a candidate position,
                                // clamped the same way, with probability 0.85, else anywhere.
                                if (rnd.NextDouble() < 0.85)
                                {
                                    int peerPick = cands[rnd.Next(cands.Length)];
                                    mIdx = Math.Max(0, Math.Min(n - bLen, peerPick));
                                }
                                else
                                {
                                    mIdx = rnd.Next(0, n - bLen + 1);
                                }
                                // Equal starts would exchange a block with itself.
                                if (mStart == mIdx) continue;

                                // Canonical ordering: mStart < mIdx
                                if (mStart > mIdx)
                                {
                                    // Swapping the starts also swaps the lengths so each length
                                    // stays with its block.
                                    int swap = mStart; mStart = mIdx; mIdx = swap;
                                    int swapLen = pLen; pLen = bLen; bLen = swapLen;
                                }

                                // Ensure the blocks are non-overlapping
                                int mPEnd = mStart + pLen - 1;
                                // If the first block reaches into the second, the second is pushed
                                // to start right after the first, and the probe is dropped if it
                                // then overruns the array. Example: mStart 3, pLen 2, mIdx 4
                                // becomes 5.
                                if (mPEnd >= mIdx)
                                {
                                    mIdx = mPEnd + 1;
                                    if (mIdx + bLen > n) continue;
                                }

                                crossTries++;
                                // No reverse cost is passed: a cross-exchange moves nodes without
                                // flipping them, so reverse penalties stay the same.
                                double bd = CalcCrossExchangeDelta(nodes, mStart, pLen, mIdx, bLen, startPnt, penX, penY, penZ, jCost);
                                if (bd < bestMove.Delta - 1e-6)
                                    bestMove = new Move { Type = 3, I = mStart, J = pLen, K = mIdx, L = bLen, Delta = bd };
                            }
                        }

                        // --- Segment reversal with up to 4 neighbours on either side ---
                        int rdLimit = Math.Min(n - 1, i + 4);
                        // Short reversals pair i with up to four following positions and up to
                        // four preceding ones, each scored exactly by CalcSegReverseDelta.
                        int rlLimit = Math.Max(0, i - 4);
                        for (int rt = i + 1; rt <= rdLimit; rt++)
                        {
                            segTries++;
                            double d = CalcSegReverseDelta(nodes, i, rt, startPnt, penX, penY, penZ, rCost, jCost);
                            if (d < bestMove.Delta - 1e-6) bestMove = new Move { Type = 4, I = i, J = rt, Delta = d };
                        }
                        for (int rt = i - 1; rt >= rlLimit; rt--)
                        {
                            segTries++;
                            double d = CalcSegReverseDelta(nodes, rt, i, startPnt, penX, penY, penZ, rCost, jCost);
                            if (d < bestMove.Delta - 1e-6) bestMove = new Move { Type = 4, I = rt, J = i, Delta = d };
                        }

                        // --- Long segment reversal towards candidate peers (once the search stagnates) ---
                        if (cands != null && stagnantKicks >= 2)
                        {
                            // Long reversals run only after two or more unimproved basins, between
                            // i and each of its first six candidates, for lengths above the four
                            // covered above and up to n-1 when n < 200, otherwise up to 20.
                            int segMaxL = Math.Min(n - 1, n < 200 ? n - 1 : 20);
                            int segRandProbes = Math.Min(cands.Length, 6);
                            for (int cc = 0; cc < segRandProbes; cc++)
                            {
                                int peer = cands[cc];
                                int segLo, segHi2;
                                if (peer <= i)
                                {
                                    segLo = peer; segHi2 = i;
                                }
                                else
                                {
                                    segLo = i; segHi2 = peer;
                                }
                                int segLen = segHi2 - segLo;
                                if (segLen > 4 && segLen <= segMaxL)
                                {
                                    // Pre-filter: compare only the two boundary jumps before and
                                    // after reversing; in the reversed range the segment's last
                                    // node is entered first and its first node is left last. The
                                    // exact O(length) score is computed only for segments whose
                                    // boundary change alone is below the current best delta.
                                    Pnt segFrom = segLo == 0 ? startPnt : nodes[segLo - 1].ExitPoint;
                                    double jcLo = CalcJumpCost(segFrom, nodes[segLo].EntryPoint, nodes[segLo].JumpSpeed, nodes[segLo].JumpDelay, nodes[segLo].LaserOnDelay, penX, penY, penZ, jCost);
                                    double jcHi = CalcJumpCost(segFrom, GetEntry(nodes[segHi2], toggledBySegmentReverse: true), nodes[segHi2].JumpSpeed, nodes[segHi2].JumpDelay, nodes[segHi2].LaserOnDelay, penX, penY, penZ, jCost);
                                    if (segHi2 < n - 1)
                                    {
                                        jcLo += CalcJumpCost(nodes[segHi2].ExitPoint, nodes[segHi2 + 1].EntryPoint, nodes[segHi2 + 1].JumpSpeed, nodes[segHi2 + 1].JumpDelay, nodes[segHi2 + 1].LaserOnDelay, penX, penY, penZ, jCost);
                                        jcHi += CalcJumpCost(GetExit(nodes[segLo], toggledBySegmentReverse: true), nodes[segHi2 + 1].EntryPoint, nodes[segHi2 + 1].JumpSpeed, nodes[segHi2 + 1].JumpDelay, nodes[segHi2 + 1].LaserOnDelay, penX, penY, penZ, jCost);
                                    }
                                    if (jcHi - jcLo >= bestMove.Delta) continue; // boundary-only pre-filter

                                    segTries++;
                                    double d = CalcSegReverseDelta(nodes, segLo, segHi2, startPnt, penX, penY, penZ, rCost, jCost);
                                    if (d < bestMove.Delta - 1e-6) bestMove = new Move { Type = 4, I = segLo, J = segHi2, Delta = d };
                                }
                            }
                        }

                        // --- Closed phase rotation ---
                        if (nodes[i].IsClosed)
                        {
                            // Closed nodes get a phase-rotation check; an offset of -1 means no
                            // sampled offset improved.
                            rotTries++;
                            int rotOffset;
                            double d = CalcRotateClosedDelta(nodes, i, startPnt, penX, penY, penZ, jCost, out rotOffset);
                            if (rotOffset >= 0 && d < bestMove.Delta - 1e-6) bestMove = new Move { Type = 5, I = i, J = rotOffset, Delta = d };
                        }

                        // Collect negative-delta move into batch
                        if (bestMove.Delta < -1e-6)
                        {
                            // Each scanned node contributes at most its single best improving
                            // move.
                            moveBuf[moveCount++] = bestMove;
                        }
                    }

                    // Score-based move selection with tabu + aspiration criteria (open-addressed hash)
                    int selMove = -1;
                    // Among the batch's moves the lowest delta wins unless it is tabu; a tabu move
                    // still qualifies when it would bring the cost below the best found
                    // (aspiration). Only one move is applied per batch because the other deltas
                    // were computed on the array before it changed.
                    double selScore = double.MaxValue;
                    for (int mi = 0; mi < moveCount; mi++)
                    {
                        int h = HashMove(moveBuf[mi].Type, moveBuf[mi].I, moveBuf[mi].J, moveBuf[mi].K) & tabuMask;
                        // A slot is tabu while its stored expiry is ahead of the move clock.
                        bool isTabu = tabuTable[h] > tabuClock;
                        bool aspiration = isTabu && (currentCost + moveBuf[mi].Delta) < bestCost - 1e-9;
                        if ((!isTabu || aspiration) && moveBuf[mi].Delta < selScore)
                        {
                            selScore = moveBuf[mi].Delta;
                            selMove = mi;
                        }
                    }

                    // selMove stays -1 when the batch had no improving move or all were tabu
                    // without aspiration; then the scanned nodes stay off the queue, which is how
                    // the queue eventually empties.
                    if (selMove >= 0)
                    {
                        // Apply selected move
                        var m = moveBuf[selMove];
                        ApplyMove(nodes, ref m);
                        // The tracked cost is updated by the delta, which is exact only up to
                        // rounding; the drift check below corrects it.
                        currentCost += m.Delta;
                        movesSinceCheck++;

                        // --- Per-operator accept counter ---
                        switch (m.Type)
                        {
                            case 0: fullAccept++; break;     // Flip
                            case 1: shortAccept++; break;    // Swap
                            case 2: relAccept++; break;      // OrOpt
                            case 3: crossAccept++; break;    // CrossExchange
                            case 4: shortAccept++; break;    // SegReverse (shares the swap counter)
                            case 5: rotAccept++; break;      // Closed
                        }

                        // Record trace cost sample
                        long curSw = sw.ElapsedMilliseconds;
                        // Samples the cost at most once per 25 ms.
                        if (curSw >= lastSample + 25)
                        {
                            traceT.Add(curSw);
                            traceCost.Add(currentCost);
                            lastSample = curSw;
                        }

                        // --- Write tabu entry ---
                        tabuClock++;
                        // The applied move becomes tabu for tabuTenure further applied moves; the
                        // hash uses type and positions, not node identity, so any move of the same
                        // type at the same positions is blocked.
                        tabuTable[HashMove(m.Type, m.I, m.J, m.K) & tabuMask] = tabuClock + tabuTenure;

                        // Mark dirty nodes
                        MarkDirtyForMove(ref m, n, dlbQueue, inDirty, ref dlbTail, ref dlbCount);

                        // Adaptive current-cost updater: drift check
                        if (movesSinceCheck >= checkInterval)
                        {
                            // Relative drift = |actual - tracked| / |actual|. Above 1e-6 the
                            // interval shrinks by a third (100 becomes 66, floor 25); otherwise it
                            // grows by a quarter (100 becomes 125, cap 500).
                            double actual = Evaluate(nodes, startPnt, penX, penY, penZ, rCost, jCost);
                            double drift = Math.Abs(actual - currentCost) / (Math.Abs(actual) + 1e-12);
                            currentCost = actual;
                            movesSinceCheck = 0;
                            if (drift > 1e-6)
                                checkInterval = Math.Max(25, checkInterval * 2 / 3);
                            else
                                checkInterval = Math.Min(500, checkInterval + checkInterval / 4);
                        }
                    }

                    // Re-enqueue non-selected batch indices so they remain eligible
                    if (selMove >= 0)
                    {
                        for (int mi = 0; mi < scanCount; mi++)
                        {
                            // Scanned nodes not already queued by the move go back on the queue,
                            // because their best move was computed against the order before this
                            // move.
                            if (!inDirty[idxBuf[mi]])
                            {
                                dlbQueue[dlbTail % n] = idxBuf[mi];
                                dlbTail++;
                                dlbCount++;
                                inDirty[idxBuf[mi]] = true;
                            }
                        }
                    }

                    // --- Basin reached: DLB queue exhausted ---
                    if (dlbCount == 0)
                    {
                        // Queue empty: no queued node had an improving allowed move, so this is a
                        // local optimum. Its exact cost replaces the tracked one and decides
                        // between a new best and one more stagnant basin.
                        double polishedUntil = Evaluate(nodes, startPnt, penX, penY, penZ, rCost, jCost);
                        basinCount++;

                        currentCost = polishedUntil;
                        movesSinceCheck = 0;
                        if (polishedUntil < bestCost - 1e-6)
                        {
                            bestCost = polishedUntil;
                            // Snapshot of the improved order; later kicks and tabu steps work on
                            // nodes and may make it worse.
                            Array.Copy(nodes, bestNodes, n);
                            basinImprovements++;  // new best
                            stagnantKicks = 0;
                        }
                        else
                        {
                            stagnantKicks++;
                        }
                        // No time left for another basin in this round.
                        if (sw.ElapsedMilliseconds >= threadDeadline) break;

                        // --- Next-basin selection ---
                        if (!tabuOnly) // tabu phase first, perturbation when it finds nothing
                        {
                            long localRemaining = threadDeadline - sw.ElapsedMilliseconds;
                            // The tabu phase gets 25, 40 or 60 percent of the round's remaining
                            // time as stagnation grows, never more than half of it and never under
                            // 10 ms, halved again with a 5 ms floor for budgets from 150 to 399
                            // ms. Example: 200 ms left, stagnantKicks 0: min(100, 50) = 50 ms.
                            int budgetPct2 = stagnantKicks < 3 ? 25 : stagnantKicks < 6 ? 40 : 60;
                            int tabuBudgetMs = (int)(Math.Max(10L, Math.Min(localRemaining / 2, localRemaining * budgetPct2 / 100)));
                            if (timeLimitMs >= 150 && timeLimitMs < 400)
                                tabuBudgetMs = Math.Max(5, tabuBudgetMs / 2);

                            // RunMiniTabu edits nodes in place and copies any order better than
                            // bestCost into bestNodes itself.
                            var tabuResult = RunMiniTabu(
                                nodes, bestNodes, n, currentCost, bestCost,
                                startPnt, penX, penY, penZ, rCost, jCost,
                                candidates, rnd, sw, threadDeadline, tabuBudgetMs
                            );

                            // The tabu phase already wrote its best order into bestNodes; the
                            // search continues from it.
                            if (tabuResult.FoundNewBasin)
                            {
                                bestCost = tabuResult.BestCost;
                                basinImprovements++;
                                stagnantKicks = 0;
                                Array.Copy(bestNodes, nodes, n);
                                currentCost = bestCost;
                                movesSinceCheck = 0;
                                // All positions are queued again because a tabu walk can change
                                // the order anywhere.
                                for (int di = 0; di < n; di++)
                                {
                                    if (!inDirty[di])
                                    {
                                        dlbQueue[dlbTail % n] = di;
                                        dlbTail++;
                                        dlbCount++;
                                        inDirty[di] = true;
                                    }
                                }
                                candidates = BuildCandidates(nodes, k, penX, penY, penZ);
                                kdRebuilds++;
                            }
                            else
                            {
                                // Restore best and escalate perturbation strength
                                Array.Copy(bestNodes, nodes, n);
                                // The tabu walk found nothing better: its changes are discarded
                                // and the best order is kicked instead.
                                currentCost = bestCost;
                                movesSinceCheck = 0;
                                if (sw.ElapsedMilliseconds >= threadDeadline) break;

                                // Escalating perturbation: aggressive (stagnant → expensive-edge + double-bridge)
                                PerturbResult pr;
                                // stagnantKicks up to 3: guided block kick; 4 to 6: guided
                                // double-bridge with nearby cuts; above 6: guided double-bridge
                                // with cuts anywhere.
                                if (stagnantKicks <= 3)
                                {
                                    pr = ApplyGuidedKick(nodes, rnd, startPnt, penX, penY, penZ, jCost);
                                    kicks += 1;
                                }
                                else if (stagnantKicks <= 6)
                                {
                                    pr = ApplyGuidedDoubleBridge(nodes, rnd, startPnt, penX, penY, penZ, jCost, restrictGap: true);
                                    shortBridges++;
                                }
                                else
                                {
                                    pr = ApplyGuidedDoubleBridge(nodes, rnd, startPnt, penX, penY, penZ, jCost, restrictGap: false);
                                    longBridges++;
                                }
                                // Kicks return ranges, not deltas, so the full cost is recomputed.
                                currentCost = Evaluate(nodes, startPnt, penX, penY, penZ, rCost, jCost);
                                movesSinceCheck = 0;

                                // Mark nodes from ranges with ±2 margin for context changes
                                pr.RangeALo = Math.Max(0, pr.RangeALo - 2);
                                // The returned ranges already include one neighbour on each side;
                                // two more are added so nodes whose surroundings changed are
                                // examined again.
                                pr.RangeAHi = Math.Min(n - 1, pr.RangeAHi + 2);
                                if (pr.HasRangeB)
                                {
                                    pr.RangeBLo = Math.Max(0, pr.RangeBLo - 2);
                                    pr.RangeBHi = Math.Min(n - 1, pr.RangeBHi + 2);
                                }
                                // Only nodes around the kick's cut points are queued, so descent
                                // resumes locally.
                                MarkDirtyFromPerturb(pr, n, dlbQueue, inDirty, ref dlbTail, ref dlbCount);

                                // From five stagnant basins on, candidates are rebuilt after every
                                // kick so they match the kicked order; below that the existing
                                // lists are reused.
                                if (stagnantKicks >= 5)
                                {
                                    candidates = BuildCandidates(nodes, k, penX, penY, penZ);
                                    kdRebuilds++;
                                }
                            }
                        }
                        else // tabuOnly path: simple perturb + re-seed, no tabu
                        {
                            // Short budgets skip the tabu phase and kick straight from the best
                            // order, with the same escalation and queue marking as above.
                            Array.Copy(bestNodes, nodes, n);
                            currentCost = bestCost;
                            movesSinceCheck = 0;
                            if (sw.ElapsedMilliseconds >= threadDeadline) break;

                            PerturbResult pr;
                            if (stagnantKicks <= 3)
                            {
                                pr = ApplyGuidedKick(nodes, rnd, startPnt, penX, penY, penZ, jCost);
                                kicks += 1;
                            }
                            else if (stagnantKicks <= 6)
                            {
                                pr = ApplyGuidedDoubleBridge(nodes, rnd, startPnt, penX, penY, penZ, jCost, restrictGap: true);
                                shortBridges++;
                            }
                            else
                            {
                                pr = ApplyGuidedDoubleBridge(nodes, rnd, startPnt, penX, penY, penZ, jCost, restrictGap: false);
                                longBridges++;
                            }
                            currentCost = Evaluate(nodes, startPnt, penX, penY, penZ, rCost, jCost);
                            movesSinceCheck = 0;

                            pr.RangeALo = Math.Max(0, pr.RangeALo - 2);
                            pr.RangeAHi = Math.Min(n - 1, pr.RangeAHi + 2);
                            if (pr.HasRangeB)
                            {
                                pr.RangeBLo = Math.Max(0, pr.RangeBLo - 2);
                                pr.RangeBHi = Math.Min(n - 1, pr.RangeBHi + 2);
                            }
                            MarkDirtyFromPerturb(pr, n, dlbQueue, inDirty, ref dlbTail, ref dlbCount);

                            if (stagnantKicks >= 5)
                            {
                                candidates = BuildCandidates(nodes, k, penX, penY, penZ);
                                kdRebuilds++;
                            }
                        }

                        // Ten basins without improvement end this round early when another round
                        // remains, handing over to a restart whose first kick is chosen from the
                        // same stagnation count.
                        if (stagnantKicks >= 10 && tid + 1 < ilsThreads) break;
                    } // end if (dlbCount == 0)
                }

                // End-of-iter polish — catch cost drift in large random neighborhoods
                double polishedEnd = Evaluate(nodes, startPnt, penX, penY, penZ, rCost, jCost);
                // nodes may hold a kicked or partly descended order when the round stops; its
                // exact cost is checked once more so a better order is not lost.
                if (polishedEnd < bestCost - 1e-6)
                {
                    bestCost = polishedEnd;
                    Array.Copy(nodes, bestNodes, n);
                    basinImprovements++;
                    stagnantKicks = 0;
                }
            } // end for tid loop

            // --- Build final result ---
            var result = new List<LaserTrack>(n);
            // The final pass walks the best order from startPnt while tracking where the previous
            // output track really ends, because rebasing a closed track moves its end point.
            Pnt curPntFin = startPnt;
            int baseSplitCount = 0;

            for (int i = 0; i < n; i++)
            {
                var node = bestNodes[i];
                // OriginalIndex maps back into validTracks.
                LaserTrack origTrack = validTracks[node.OriginalIndex];
                LaserTrack outTrack = origTrack;
                // The direction differs from the caller's flag only after an odd number of flips;
                // then a clone with reversed points is emitted so the caller's track is not
                // modified.
                if (node.IsReversed != origTrack.IsReversed)
                {
                    var cloned = CloneTrack(origTrack);
                    // Reversing the clone's point list makes its stored order match the chosen
                    // direction.
                    cloned.Points.Reverse();
                    cloned.IsReversed = node.IsReversed;
                    outTrack = cloned;
                }
                if (node.IsClosed)
                {
                    bool hasNext = i < n - 1;
                    // For the last track nextEntry is ignored because hasNext is false.
                    Pnt nextEntry = hasNext ? bestNodes[i + 1].EntryPoint : curPntFin;
                    // The phase of a closed track is chosen here over all offsets against the real
                    // previous end and the next track's entry; rotations made during the search do
                    // not reach the output, which starts from the track's own points.
                    var rebased = RebaseClosedTrack(outTrack, curPntFin, hasNext, nextEntry, penX, penY, penZ);
                    // RebaseClosedTrack returns the same instance when no offset beats the current
                    // start, so a different reference means a rebase took place.
                    if (!ReferenceEquals(rebased, outTrack)) baseSplitCount++;
                    outTrack = rebased;
                }
                result.Add(outTrack);
                // bestNodes is updated with the output's real endpoints so the cost recomputed
                // below describes the returned order.
                if (outTrack.Points != null && outTrack.Points.Count > 0)
                {
                    curPntFin = outTrack.Points[outTrack.Points.Count - 1];
                    node.Start = outTrack.Points[0];
                    node.End = curPntFin;
                    node.IsReversed = outTrack.IsReversed;
                    bestNodes[i] = node;
                }
            }

            // --- Recompute final cost from output ---
            bestCost = Evaluate(bestNodes, startPnt, penX, penY, penZ, rCost, jCost);

            sw.Stop();

            // --- Cost trace termination sample ---
            traceT.Add(sw.ElapsedMilliseconds);
            // The trace ends with that final recomputed cost.
            traceCost.Add(bestCost);

            // --- Trace summary ---
            long totalAttempts = fullTries + shortTries + relTries + crossTries + segTries + rotTries;
            long totalAccepts = fullAccept + shortAccept + relAccept + crossAccept + rotAccept;
            // Acceptance share over all operator attempts, in percent; zero when nothing was
            // tried.
            double acceptPct = totalAttempts > 0 ? (100.0 * totalAccepts / totalAttempts) : 0.0;

            // Trace text of the form [ILS-Trace] (ms,cost),(ms,cost)..., with costs to one
            // decimal.
            var trace = new StringBuilder("[ILS-Trace] ");
            for (int ti = 0; ti < traceT.Count; ti++)
            {
                if (ti > 0) trace.Append(',');
                trace.Append('(').Append(traceT[ti]).Append(',').Append(traceCost[ti].ToString("F1")).Append(')');
            }

            // The result follows the order of bestNodes and has one entry per valid track.
            return result;
        }
        /// <summary>
        /// Queues idx and its two sequence neighbours, clamped to the array and skipping any
        /// already queued. Used after a flip or a closed rotation, which change only the jumps into
        /// and out of one node.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void MarkDirtyNeighbors(int idx, int n, int[] queue, bool[] inDirty, ref int tail, ref int count)
        {
            for (int di = -1; di <= 1; di++)
            {
                int ni = idx + di;
                if (ni >= 0 && ni < n && !inDirty[ni])
                {
                    queue[tail % n] = ni; tail++; count++; inDirty[ni] = true;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void MarkDirtyRange(int lo, int hi, int n, int[] queue, bool[] inDirty, ref int tail, ref int count)
        {
            // Clamping lets callers pass lo-1 or hi+1 at the ends of the array.
            lo = Math.Max(0, lo);
            hi = Math.Min(n - 1, hi);
            for (int di = lo; di <= hi; di++)
            {
                if (!inDirty[di])
                {
                    queue[tail % n] = di; tail++; count++; inDirty[di] = true;
                }
            }
        }

        /// <summary>
        /// Queues both swapped positions and their neighbours, the positions whose incoming or
        /// outgoing jumps changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void MarkDirtySwap(int i, int j, int n, int[] queue, bool[] inDirty, ref int tail, ref int count)
        {
            int a = Math.Min(i, j), b = Math.Max(i, j);
            for (int di = -1; di <= 1; di++)
            {
                int ni = a + di;
                if (ni >= 0 && ni < n && !inDirty[ni]) { queue[tail % n] = ni; tail++; count++; inDirty[ni] = true; }
                ni = b + di;
                if (ni >= 0 && ni < n && !inDirty[ni]) { queue[tail % n] = ni; tail++; count++; inDirty[ni] = true; }
            }
        }

        /// <summary>
        /// Queues the block's former span with one neighbour each side, then its new span. d2 is
        /// dest when the block moved toward the front (new start dest+1) and the new start
        /// otherwise. Example: src 5, len 2, dest 1: positions 4..7 are queued, the block now sits
        /// at 2..3, d2 = 1, and 0..4 are queued.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void MarkDirtyRelocate(int srcStart, int blockLen, int destIdx, int n, int[] queue, bool[] inDirty, ref int tail, ref int count)
        {
            for (int di = Math.Max(0, srcStart - 1); di <= Math.Min(n - 1, srcStart + blockLen); di++)
                if (!inDirty[di]) { queue[tail % n] = di; tail++; count++; inDirty[di] = true; }
            int d2 = destIdx < srcStart ? destIdx : destIdx - blockLen + 1;
            for (int di = Math.Max(0, d2 - 1); di <= Math.Min(n - 1, d2 + blockLen + 1); di++)
                if (!inDirty[di]) { queue[tail % n] = di; tail++; count++; inDirty[di] = true; }
        }

        /// <summary>
        /// Chooses the positions to queue from the move's type, matching what ApplyMove changed.
        /// </summary>
        private static void MarkDirtyForMove(ref Move m, int n, int[] queue, bool[] inDirty, ref int tail, ref int count)
        {
            switch (m.Type)
            {
                case 0: MarkDirtyNeighbors(m.I, n, queue, inDirty, ref tail, ref count); break;
                case 1: MarkDirtySwap(m.I, m.J, n, queue, inDirty, ref tail, ref count); break;
                case 2: MarkDirtyRelocate(m.I, m.J, m.K, n, queue, inDirty, ref tail, ref count); break;
                // K+L is one past the second block, which covers its successor.
                case 3: MarkDirtyRange(m.I - 1, m.K + m.L, n, queue, inDirty, ref tail, ref count); break; // Cross exchange: mark the whole affected span
                case 4: MarkDirtyRange(m.I - 1, m.J + 1, n, queue, inDirty, ref tail, ref count); break; // Reverse: mark entire range
                case 5: MarkDirtyNeighbors(m.I, n, queue, inDirty, ref tail, ref count); break; // Closed
            }
        }

        // ==========================================
        //  CROSS-EXCHANGE: ENRICH CANDIDATES + DELTA + APPLY
        // ==========================================

        private static void EnrichCandidatesWithSequenceNeighbors(int[][] candidates, Node[] nodes, int n)
        {
            // Appends positions i-2, i-1, i+1 and i+2 that lie inside the array to each candidate
            // list unless already present, after the kd-tree neighbours so those keep first place;
            // a null list becomes just these positions. Lists are left alone when n < 4. Example:
            // i=0 with n=10 adds 1 and 2 if missing.
            if (candidates == null || n < 4) return;
            for (int i = 0; i < n; i++)
            {
                var existing = candidates[i];
                if (existing == null)
                {
                    int count = 0;
                    var tmp = new int[4];
                    for (int d = -2; d <= 2; d++)
                    {
                        if (d == 0) continue;
                        int idx = i + d;
                        if (idx >= 0 && idx < n) tmp[count++] = idx;
                    }
                    var res = new int[count];
                    Array.Copy(tmp, res, count);
                    candidates[i] = res;
                    continue;
                }
                // added is at most four, the size of newTmp.
                int added = 0;
                var newTmp = new int[4];
                for (int d = -2; d <= 2; d++)
                {
                    if (d == 0) continue;
                    int idx = i + d;
                    if (idx < 0 || idx >= n) continue;
                    bool exists = false;
                    for (int e = 0; e < existing.Length; e++)
                    {
                        if (existing[e] == idx) { exists = true; break; }
                    }
                    if (!exists) newTmp[added++] = idx;
                }
                if (added > 0)
                {
                    var merged = new int[existing.Length + added];
                    Array.Copy(existing, merged, existing.Length);
                    for (int a = 0; a < added; a++) merged[existing.Length + a] = newTmp[a];
                    candidates[i] = merged;
                }
            }
        }

        /// <summary>
        /// Cost change from exchanging block A at aStart (lenA nodes) with block B at bStart (lenB
        /// nodes), leaving the nodes between them in place, giving the order B, middle, A. Requires
        /// aStart+lenA &lt;= bStart. Only jumps at block boundaries change: into the first
        /// position, around the middle or between the blocks, and out to B's successor; internal
        /// jumps and directions are untouched.
        /// </summary>
        private static double CalcCrossExchangeDelta(
            Node[] nodes, int aStart, int lenA, int bStart, int lenB,
            Pnt startPnt, double px, double py, double pz, double jCost)
        {
            int n = nodes.Length;
            int aEnd = aStart + lenA - 1, bEnd = bStart + lenB - 1;
            double before = 0, after = 0;

            // Entry point for the first position: either startPnt or exit of node (aStart-1)
            Pnt entryA = aStart > 0 ? nodes[aStart - 1].ExitPoint : startPnt;

            // --- Edge into the first position: A before, B after ---
            before += CalcJumpCost(entryA, nodes[aStart].EntryPoint, nodes[aStart].JumpSpeed, nodes[aStart].JumpDelay, nodes[aStart].LaserOnDelay,
                                    px, py, pz, jCost);
            // After the exchange B's first node is entered from A's former predecessor.
            after += CalcJumpCost(entryA, nodes[bStart].EntryPoint, nodes[bStart].JumpSpeed, nodes[bStart].JumpDelay, nodes[bStart].LaserOnDelay,
                                    px, py, pz, jCost);

            // With a middle segment four boundary jumps change; with adjacent blocks the single
            // A-to-B jump becomes B-to-A.
            if (aEnd + 1 < bStart)
            {
                // Middle segment between the blocks
                int midFirst = aEnd + 1, midLast = bStart - 1;
                before += CalcJumpCost(nodes[aEnd].ExitPoint, nodes[midFirst].EntryPoint,
                    nodes[midFirst].JumpSpeed, nodes[midFirst].JumpDelay, nodes[midFirst].LaserOnDelay, px, py, pz, jCost);
                after += CalcJumpCost(nodes[bEnd].ExitPoint, nodes[midFirst].EntryPoint,
                    nodes[midFirst].JumpSpeed, nodes[midFirst].JumpDelay, nodes[midFirst].LaserOnDelay, px, py, pz, jCost);
                before += CalcJumpCost(nodes[midLast].ExitPoint, nodes[bStart].EntryPoint,
                    nodes[bStart].JumpSpeed, nodes[bStart].JumpDelay, nodes[bStart].LaserOnDelay, px, py, pz, jCost);
                after += CalcJumpCost(nodes[midLast].ExitPoint, nodes[aStart].EntryPoint,
                    nodes[aStart].JumpSpeed, nodes[aStart].JumpDelay, nodes[aStart].LaserOnDelay, px, py, pz, jCost);
            }
            else
            {
                // Adjacent blocks
                before += CalcJumpCost(nodes[aEnd].ExitPoint, nodes[bStart].EntryPoint,
                    nodes[bStart].JumpSpeed, nodes[bStart].JumpDelay, nodes[bStart].LaserOnDelay, px, py, pz, jCost);
                after += CalcJumpCost(nodes[bEnd].ExitPoint, nodes[aStart].EntryPoint,
                    nodes[aStart].JumpSpeed, nodes[aStart].JumpDelay, nodes[aStart].LaserOnDelay, px, py, pz, jCost);
            }

            // Edge out of the second position: B → successor before, A → successor after
            if (bEnd + 1 < n)
            {
                // When B ends the array there is no outgoing jump to rescore.
                int succ = bEnd + 1;
                before += CalcJumpCost(nodes[bEnd].ExitPoint, nodes[succ].EntryPoint,
                    nodes[succ].JumpSpeed, nodes[succ].JumpDelay, nodes[succ].LaserOnDelay, px, py, pz, jCost);
                after += CalcJumpCost(nodes[aEnd].ExitPoint, nodes[succ].EntryPoint,
                    nodes[succ].JumpSpeed, nodes[succ].JumpDelay, nodes[succ].LaserOnDelay, px, py, pz, jCost);
            }

            return after - before;
        }

        /// <summary>
        /// Applies a Move found by the batch search; its delta was computed on this same array, so
        /// it must run before anything else reorders it.
        /// </summary>
        private static void ApplyMove(Node[] nodes, ref Move m)
        {
            switch (m.Type)
            {
                case 0: ApplyFlip(ref nodes[m.I]); break;
                case 1:
                    var t = nodes[m.I]; nodes[m.I] = nodes[m.J]; nodes[m.J] = t;
                    break;
                case 2:
                    ApplyRelocateBlock(nodes, m.I, m.J, m.K);
                    // Reversed relocation: the block is first moved as is, then its span is
                    // reversed and every node in it flipped. block_start is dest+1 when the
                    // destination lies before the source and dest-len+1 when after, exactly where
                    // ApplyRelocateBlock put the block. Example: src 5, len 3, dest 1: the block
                    // occupies 2..4.
                    if (m.L == 1)
                    {
                        int block_start = (m.K < m.I) ? m.K + 1 : m.K - m.J + 1;
                        if (m.J > 1)
                            Array.Reverse(nodes, block_start, m.J);
                        // Only open nodes reach here, because CalcRelocateBlockDelta offers the
                        // reversed form only for blocks without closed nodes.
                        for (int flipIdx = block_start; flipIdx < block_start + m.J; flipIdx++)
                            ApplyFlip(ref nodes[flipIdx]);
                    }
                    break;
                case 3: ApplyCrossExchange(nodes, m.I, m.J, m.K, m.L); break;
                case 4: ApplySegReverse(nodes, m.I, m.J); break;
                case 5: ApplyRotateClosed(ref nodes[m.I], m.J); break;
            }
        }

        /// <summary>
        /// Full cost of an order: the jump from startPnt to the first entry, each
        /// exit-to-next-entry jump, and reverseCost for each open node flagged reversed. There is
        /// no jump back to startPnt after the last node. O(n); used to seed and correct the tracked
        /// cost.
        /// </summary>
        private static double Evaluate(Node[] nodes, Pnt startPnt, double px, double py, double pz, double rCost, double jumpCostParam)
        {
            double cost = 0;
            Pnt curPnt = startPnt;
            for (int i = 0; i < nodes.Length; i++)
            {
                var node = nodes[i];
                cost += CalcJumpCost(curPnt, node.EntryPoint, node.JumpSpeed, node.JumpDelay, node.LaserOnDelay, px, py, pz, jumpCostParam);
                if (node.IsReversed && !node.IsClosed) cost += rCost;
                curPnt = node.ExitPoint;
            }
            return cost;
        }

        // Local cost around one node: jump-in + node reversed-flag + jump-out
        private static double GetLocalCost(Node[] nodes, int i, Pnt startPnt, double px, double py, double pz, double rCost, double jumpCostParam)
        {
            // Jump into node i, jump out to its successor if any, plus its reverse cost: the parts
            // of the total that depend on node i's direction.
            double cost = 0;
            int n = nodes.Length;
            Pnt from = i == 0 ? startPnt : nodes[i - 1].ExitPoint;
            cost += CalcJumpCost(from, nodes[i].EntryPoint, nodes[i].JumpSpeed, nodes[i].JumpDelay, nodes[i].LaserOnDelay, px, py, pz, jumpCostParam);
            if (i < n - 1)
                cost += CalcJumpCost(nodes[i].ExitPoint, nodes[i + 1].EntryPoint, nodes[i + 1].JumpSpeed, nodes[i + 1].JumpDelay, nodes[i + 1].LaserOnDelay, px, py, pz, jumpCostParam);
            if (nodes[i].IsReversed && !nodes[i].IsClosed) cost += rCost;
            return cost;
        }

        // Squared distance with axis weights, no allocation.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double WeightedDistSq(Pnt p1, Pnt p2, double px, double py, double pz)
        {
            // Same squared weighted distance as CalcJumpCost's zero-parameter case, without
            // touching the call counter; its only caller is the rebase score, which is always
            // squared distance.
            double dx = (p2.X - p1.X) * px, dy = (p2.Y - p1.Y) * py, dz = (p2.Z - p1.Z) * pz;
            return dx * dx + dy * dy + dz * dz;
        }

        // Inline evaluate flip status. toggledBySegmentReverse means the node lies inside a reversed range,
        // so the flip flag is inverted only in that case.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool GetIsReversed(in Node node, bool toggledBySegmentReverse)
        {
            // Closed nodes keep their flag inside a reversed range because ApplySegReverse does
            // not flip them.
            if (toggledBySegmentReverse && !node.IsClosed) return !node.IsReversed;
            return node.IsReversed;
        }

        // Entry point, swapped to End when the node lies inside a reversed range
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Pnt GetEntry(in Node node, bool toggledBySegmentReverse) =>
            toggledBySegmentReverse ? node.End : node.Start;

        // Exit point, swapped to Start when the node lies inside a reversed range
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Pnt GetExit(in Node node, bool toggledBySegmentReverse) =>
            toggledBySegmentReverse ? node.Start : node.End;

        /// <summary>
        /// Node-to-node form: the exit of from, and the entry and parameters of to.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double CalcJumpCost(Node from, Node to, double px, double py, double pz, double jumpCostParam) =>
            CalcJumpCost(from.ExitPoint, to.EntryPoint, to.JumpSpeed, to.JumpDelay, to.LaserOnDelay, px, py, pz, jumpCostParam);

        /// <summary>
        /// With jumpCostParam 0 the cost is the squared weighted distance; otherwise the weighted
        /// distance plus jumpCostParam per jump. Example with unit weights and a jump of (3,4,0):
        /// 25 when the parameter is 0, 5+2=7 when it is 2. The squared form weighs one long jump
        /// more than several short ones of the same total length. speed, jumpDelay and laserOnDelay
        /// do not enter the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double CalcJumpCost(Pnt p1, Pnt p2, double speed, double jumpDelay, double laserOnDelay, double px, double py, double pz, double jumpCostParam)
        {
            _jumpCostCallCount++;
            double dx = (p2.X - p1.X) * px, dy = (p2.Y - p1.Y) * py, dz = (p2.Z - p1.Z) * pz;
            double sqDist = dx * dx + dy * dy + dz * dz;
            // The exact test against zero picks the metric, so any nonzero parameter, however
            // small, switches to linear distance.
            return jumpCostParam == 0 ? sqDist : Math.Sqrt(sqDist) + jumpCostParam;
        }

        // Delta helpers — O(1), match Evaluate() arithmetic exactly
        private static double CalcFlipDelta(
            Node[] nodes, int i, Pnt startPnt,
            double px, double py, double pz,
            double rCost, double jCost)
        {
            // Delta for reversing open node i in place: the jumps in and out are rescored with
            // Start and End swapped, and the reverse cost switches on or off. Closed nodes give
            // zero. O(1).
            int n = nodes.Length;
            if (nodes[i].IsClosed) return 0.0;

            Pnt from = i == 0 ? startPnt : nodes[i - 1].ExitPoint;
            double before = CalcJumpCost(from, nodes[i].EntryPoint, nodes[i].JumpSpeed, nodes[i].JumpDelay, nodes[i].LaserOnDelay, px, py, pz, jCost);
            if (i < n - 1)
                before += CalcJumpCost(nodes[i].ExitPoint, nodes[i + 1].EntryPoint, nodes[i + 1].JumpSpeed, nodes[i + 1].JumpDelay, nodes[i + 1].LaserOnDelay, px, py, pz, jCost);
            // reverseCost counts now only if the node is reversed, and after the flip only if it
            // was not.
            if (nodes[i].IsReversed) before += rCost;

            Pnt flippedEntry = nodes[i].End;
            Pnt flippedExit = nodes[i].Start;
            double after = CalcJumpCost(from, flippedEntry, nodes[i].JumpSpeed, nodes[i].JumpDelay, nodes[i].LaserOnDelay, px, py, pz, jCost);
            if (i < n - 1)
                after += CalcJumpCost(flippedExit, nodes[i + 1].EntryPoint, nodes[i + 1].JumpSpeed, nodes[i + 1].JumpDelay, nodes[i + 1].LaserOnDelay, px, py, pz, jCost);
            if (!nodes[i].IsReversed) after += rCost;

            return after - before;
        }

        /// <summary>
        /// Delta for exchanging the nodes at positions i and j without flipping them. Adjacent
        /// positions need their own branch because the jump between them is shared: i's jump into j
        /// becomes j's jump into i. The reverse-cost terms cover the same two nodes on both sides
        /// and cancel.
        /// </summary>
        private static double CalcSwapDelta(Node[] nodes, int i, int j, Pnt startPnt, double px, double py, double pz, double rCost, double jCost)
        {
            int n = nodes.Length;
            if (i > j) { int t = i; i = j; j = t; }
            ref var n1 = ref nodes[i];
            ref var n2 = ref nodes[j];

            Pnt from1 = i == 0 ? startPnt : nodes[i - 1].ExitPoint;
            // j's predecessor: in the adjacent case this is node i itself, giving the jump between
            // them; otherwise nodes[j-1] stays put and feeds node i after the swap.
            Pnt from2 = nodes[j - 1].ExitPoint;

            double before = CalcJumpCost(from1, n1.EntryPoint, n1.JumpSpeed, n1.JumpDelay, n1.LaserOnDelay, px, py, pz, jCost);
            if (n1.IsReversed && !n1.IsClosed) before += rCost;
            double beforeJ = CalcJumpCost(from2, n2.EntryPoint, n2.JumpSpeed, n2.JumpDelay, n2.LaserOnDelay, px, py, pz, jCost);
            if (n2.IsReversed && !n2.IsClosed) beforeJ += rCost;

            double after;
            if (j == i + 1)
            {
                // Adjacent: n1 directly precedes n2
                before += beforeJ;
                if (j < n - 1)
                    before += CalcJumpCost(n2.ExitPoint, nodes[j + 1].EntryPoint, nodes[j + 1].JumpSpeed, nodes[j + 1].JumpDelay, nodes[j + 1].LaserOnDelay, px, py, pz, jCost);
                after = CalcJumpCost(from1, n2.EntryPoint, n2.JumpSpeed, n2.JumpDelay, n2.LaserOnDelay, px, py, pz, jCost);
                if (n2.IsReversed && !n2.IsClosed) after += rCost;
                after += CalcJumpCost(n2.ExitPoint, n1.EntryPoint, n1.JumpSpeed, n1.JumpDelay, n1.LaserOnDelay, px, py, pz, jCost);
                if (n1.IsReversed && !n1.IsClosed) after += rCost;
                if (j < n - 1) after += CalcJumpCost(n1.ExitPoint, nodes[j + 1].EntryPoint, nodes[j + 1].JumpSpeed, nodes[j + 1].JumpDelay, nodes[j + 1].LaserOnDelay, px, py, pz, jCost);
                return after - before;
            }

            // Non-adjacent
            if (i < n - 1)
                before += CalcJumpCost(n1.ExitPoint, nodes[i + 1].EntryPoint, nodes[i + 1].JumpSpeed, nodes[i + 1].JumpDelay, nodes[i + 1].LaserOnDelay, px, py, pz, jCost);
            before += beforeJ;
            if (j < n - 1)
                before += CalcJumpCost(n2.ExitPoint, nodes[j + 1].EntryPoint, nodes[j + 1].JumpSpeed, nodes[j + 1].JumpDelay, nodes[j + 1].LaserOnDelay, px, py, pz, jCost);

            after = CalcJumpCost(from1, n2.EntryPoint, n2.JumpSpeed, n2.JumpDelay, n2.LaserOnDelay, px, py, pz, jCost);
            if (n2.IsReversed && !n2.IsClosed) after += rCost;
            if (i < n - 1)
                after += CalcJumpCost(n2.ExitPoint, nodes[i + 1].EntryPoint, nodes[i + 1].JumpSpeed, nodes[i + 1].JumpDelay, nodes[i + 1].LaserOnDelay, px, py, pz, jCost);
            after += CalcJumpCost(from2, n1.EntryPoint, n1.JumpSpeed, n1.JumpDelay, n1.LaserOnDelay, px, py, pz, jCost);
            if (n1.IsReversed && !n1.IsClosed) after += rCost;
            if (j < n - 1)
                after += CalcJumpCost(n1.ExitPoint, nodes[j + 1].EntryPoint, nodes[j + 1].JumpSpeed, nodes[j + 1].JumpDelay, nodes[j + 1].LaserOnDelay, px, py, pz, jCost);

            return after - before;
        }

        /// <summary>
        /// Delta for reversing positions i..j: the order is reversed and each open node flipped,
        /// while closed nodes keep their entry and exit. before sums every jump from i's
        /// predecessor to j's successor plus the range's reverse costs; after walks the reversed
        /// order. O(j - i).
        /// </summary>
        private static double CalcSegReverseDelta(Node[] nodes, int i, int j, Pnt startPnt, double px, double py, double pz, double rCost, double jCost)
        {
            int n = nodes.Length;
            Pnt from = i == 0 ? startPnt : nodes[i - 1].ExitPoint;
            double before = CalcJumpCost(from, nodes[i].EntryPoint, nodes[i].JumpSpeed, nodes[i].JumpDelay, nodes[i].LaserOnDelay, px, py, pz, jCost);
            for (int k = i; k < j; k++)
                before += CalcJumpCost(nodes[k].ExitPoint, nodes[k + 1].EntryPoint, nodes[k + 1].JumpSpeed, nodes[k + 1].JumpDelay, nodes[k + 1].LaserOnDelay, px, py, pz, jCost);
            if (j < n - 1)
                before += CalcJumpCost(nodes[j].ExitPoint, nodes[j + 1].EntryPoint, nodes[j + 1].JumpSpeed, nodes[j + 1].JumpDelay, nodes[j + 1].LaserOnDelay, px, py, pz, jCost);
            for (int k = i; k <= j; k++)
                if (nodes[k].IsReversed && !nodes[k].IsClosed) before += rCost;

            // After reversal: nodes swapped in position
            double after = CalcJumpCost(from, nodes[j].IsClosed ? nodes[j].EntryPoint : nodes[j].End,
                nodes[j].JumpSpeed, nodes[j].JumpDelay, nodes[j].LaserOnDelay, px, py, pz, jCost);
            // In the reversed order node k is followed by node k-1, leaving through k's new exit
            // and entering k-1's new entry.
            for (int k = j; k > i; k--)
            {
                Pnt fromExit = nodes[k].IsClosed ? nodes[k].ExitPoint : nodes[k].Start;
                Pnt toEntry = nodes[k - 1].IsClosed ? nodes[k - 1].EntryPoint : nodes[k - 1].End;
                after += CalcJumpCost(fromExit, toEntry, nodes[k - 1].JumpSpeed, nodes[k - 1].JumpDelay, nodes[k - 1].LaserOnDelay, px, py, pz, jCost);
            }
            if (j < n - 1)
            {
                Pnt fromExit = nodes[i].IsClosed ? nodes[i].ExitPoint : nodes[i].Start;
                after += CalcJumpCost(fromExit, nodes[j + 1].EntryPoint, nodes[j + 1].JumpSpeed, nodes[j + 1].JumpDelay, nodes[j + 1].LaserOnDelay, px, py, pz, jCost);
            }
            // After reversal an open node is reversed exactly when it was not before; closed nodes
            // add nothing.
            for (int k = i; k <= j; k++)
                if ((nodes[k].IsClosed ? nodes[k].IsReversed : !nodes[k].IsReversed) && !nodes[k].IsClosed) after += rCost;

            return after - before;
        }

        /// <summary>
        /// Delta for moving the single node at src to sit right after dest, -1 meaning the front,
        /// without changing its direction; used by RunMiniTabu. The first part removes src and
        /// joins its neighbours, the second inserts it between dest and dest's successor.
        /// Out-of-range or no-op moves return zero.
        /// </summary>
        private static double CalcRelocateDelta(Node[] nodes, int src, int dest, Pnt startPnt, double px, double py, double pz, double jCost)
        {
            int n = nodes.Length;
            // Valid destinations run from -1 to n-1.
            if (src < 0 || src >= n || dest < -1 || dest >= n) return 0.0;
            if (dest == src || dest == src - 1) return 0.0;

            ref var node = ref nodes[src];
            Pnt prev = src == 0 ? startPnt : nodes[src - 1].ExitPoint;
            double before = 0;
            before -= CalcJumpCost(prev, node.EntryPoint, node.JumpSpeed, node.JumpDelay, node.LaserOnDelay, px, py, pz, jCost);
            if (src < n - 1)
            {
                before -= CalcJumpCost(node.ExitPoint, nodes[src + 1].EntryPoint, nodes[src + 1].JumpSpeed, nodes[src + 1].JumpDelay, nodes[src + 1].LaserOnDelay, px, py, pz, jCost);
                before += CalcJumpCost(prev, nodes[src + 1].EntryPoint, nodes[src + 1].JumpSpeed, nodes[src + 1].JumpDelay, nodes[src + 1].LaserOnDelay, px, py, pz, jCost);
            }

            // Only dest -1 falls back to startPnt here, since other out-of-range values returned
            // above.
            Pnt destExit = dest >= 0 && dest < n ? nodes[dest].ExitPoint : startPnt;
            double after = CalcJumpCost(destExit, node.EntryPoint, node.JumpSpeed, node.JumpDelay, node.LaserOnDelay, px, py, pz, jCost);
            int origSuccIdx = dest + 1;
            if (origSuccIdx == src) origSuccIdx++;
            if (origSuccIdx >= 0 && origSuccIdx < n && origSuccIdx != src)
            {
                after -= CalcJumpCost(destExit, nodes[origSuccIdx].EntryPoint, nodes[origSuccIdx].JumpSpeed, nodes[origSuccIdx].JumpDelay, nodes[origSuccIdx].LaserOnDelay, px, py, pz, jCost);
                after += CalcJumpCost(node.ExitPoint, nodes[origSuccIdx].EntryPoint, nodes[origSuccIdx].JumpSpeed, nodes[origSuccIdx].JumpDelay, nodes[origSuccIdx].LaserOnDelay, px, py, pz, jCost);
            }
            return before + after;
        }

        private static double CalcRotateClosedDelta(Node[] nodes, int idx, Pnt startPnt, double px, double py, double pz, double jCost, out int bestOffset)
        {
            bestOffset = -1;
            int n = nodes.Length;
            if (!nodes[idx].IsClosed) return 0.0;
            var pts = nodes[idx].Points;
            // Rings with fewer than three stored points are not rotated.
            if (pts == null || pts.Length < 3) return 0.0;

            int ringCount = pts.Length;
            // A ring whose last point repeats the first is treated as ringCount distinct points,
            // and after any rotation it starts and ends at the same point.
            bool hasDup = IsSamePoint(pts[0], pts[ringCount - 1]);
            if (hasDup) ringCount--;
            // Fewer than two distinct points leave nothing to rotate.
            if (ringCount < 2) return 0.0;

            Pnt prev = idx == 0 ? startPnt : nodes[idx - 1].ExitPoint;
            bool hasNext = idx < n - 1;
            double currentScore = CalcJumpCost(prev, nodes[idx].EntryPoint, nodes[idx].JumpSpeed, nodes[idx].JumpDelay, nodes[idx].LaserOnDelay, px, py, pz, jCost);
            if (hasNext) currentScore += CalcJumpCost(nodes[idx].ExitPoint, nodes[idx + 1].EntryPoint, nodes[idx + 1].JumpSpeed, nodes[idx + 1].JumpDelay, nodes[idx + 1].LaserOnDelay, px, py, pz, jCost);

            // Rotation candidate sampling: ≤16 offsets, step = max(1, ringCount/16)
            int maxCands = Math.Min(16, ringCount);
            // Example: 64 ring points give maxCands 16 and step 4, so offsets 4, 8, ..., 60; 10
            // points give step 1 and offsets 1 to 9. Offset 0 is the current start and is not
            // scored.
            int step = Math.Max(1, ringCount / maxCands);
            double bestDelta = 0.0;
            for (int offset = step; offset < ringCount; offset += step)
            {
                Pnt start = pts[offset];
                // Without a repeated closing point the rotated sequence ends at the point just
                // before the new start.
                Pnt end = hasDup ? start : pts[(offset + ringCount - 1) % ringCount];

                double newScore = CalcJumpCost(prev, start, nodes[idx].JumpSpeed, nodes[idx].JumpDelay,
                    nodes[idx].LaserOnDelay, px, py, pz, jCost);
                if (hasNext) newScore += CalcJumpCost(end, nodes[idx + 1].EntryPoint, nodes[idx + 1].JumpSpeed,
                    nodes[idx + 1].JumpDelay, nodes[idx + 1].LaserOnDelay, px, py, pz, jCost);

                double delta = newScore - currentScore;
                // Only offsets better than the current phase by more than 1e-6 are kept.
                if (delta < bestDelta - 1e-6) { bestDelta = delta; bestOffset = offset; }
            }
            return bestDelta;
        }

        // ==========================================
        //  2-OPT FLIP: O(1) Edge Reversal
        // ==========================================
        private static void ApplyFlip(ref Node node)
        {
            // Only the endpoints and the flag change; Points keeps its order, which is why the
            // output reverses the track's own point list instead.
            var tmp = node.Start; node.Start = node.End; node.End = tmp;
            node.IsReversed = !node.IsReversed;
        }

        // ==========================================
        //  SEGMENT REVERSAL
        // ==========================================
        private static void ApplySegReverse(Node[] nodes, int i, int j)
        {
            // Array.Reverse changes the order; the loop then flips open nodes so each still runs
            // from its new entry to its new exit. Example: [a,b,c] becomes [c,b,a] with a, b and c
            // flipped if open.
            Array.Reverse(nodes, i, j - i + 1);
            for (int k = i; k <= j; k++)
                if (!nodes[k].IsClosed) ApplyFlip(ref nodes[k]);
        }

        // ==========================================
        //  ROTATE-CLOSED: Phase-Rotate Closed Polygon
        // ==========================================
        private static void ApplyRotateClosed(ref Node node, int offset)
        {
            // Example: points A,B,C,D,A with offset 2: the ring is A,B,C,D, the result C,D,A,B,C,
            // and Start and End both become C. Without the repeated point, A,B,C,D with offset 1
            // gives B,C,D,A with Start B and End A.
            var pts = node.Points;
            int n = pts.Length;
            bool hasDup = IsSamePoint(pts[0], pts[n - 1]);
            if (hasDup) n--; // work with ring without duplicate
            int totalLen = hasDup ? n + 1 : n;
            var newPts = new Pnt[totalLen];
            for (int j = 0; j < n; j++) newPts[j] = pts[(offset + j) % n];
            if (hasDup) newPts[n] = newPts[0];
            node.Points = newPts;
            node.Start = newPts[0];
            node.End = newPts[totalLen - 1];
        }

        // ==========================================
        //  TABU HASH DEDUP
        // ==========================================
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int HashMove(int moveType, int i, int j, int k = 0)
        {
            // Symmetric in i and j, so (i,j) and (j,i) hash alike; k is mixed in and the move's L
            // is not. The value can be negative, but callers mask it with a non-negative
            // power-of-two mask, which keeps the index in range.
            return (moveType * 1000003) ^ (Math.Min(i, j) * 65537) ^ (Math.Max(i, j) * 31) ^ (k * 2017);
        }

        // ==========================================
        //  BIT HELPERS + XORSHIFT32 — Fast non-cryptographic PRNG
        // ==========================================
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int NextPow2(int v)
        {
            // Smallest power of two at or above a positive v: 300 becomes 512, 256 stays 256.
            // Decrementing first keeps exact powers unchanged.
            v--;
            v |= v >> 1; v |= v >> 2; v |= v >> 4; v |= v >> 8; v |= v >> 16;
            return v + 1;
        }

        /// <summary>
        /// Xorshift step on 32 bits with shifts 13, 17 and 5. A zero state maps to zero forever, so
        /// it must be seeded non-zero; RunMiniTabu draws its seed from [1, int.MaxValue).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static uint XorShift(ref uint state)
        {
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            return state;
        }

        /// <summary>
        /// Value in [0, max) by modulo; max must be positive.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int XorNext(ref uint state, int max) => (int)(XorShift(ref state) % (uint)max);

        /// <summary>
        /// Keeps the low 31 bits and scales by 2^-31, giving a value in [0, 1).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double XorNextDouble(ref uint state) => (XorShift(ref state) & 0x7fffffff) * (1.0 / 2147483648.0);

        // ==========================================
        //  POST-OPT CLOSED BASE CENTER REBASER
        // ==========================================
        private static LaserTrack RebaseClosedTrack(
            LaserTrack track, Pnt prevPos, bool hasNext, Pnt nextEntry,
            double px, double py, double pz)
        {
            // Rotates a closed output track so it starts at the ring point that minimises the
            // squared weighted jump from prevPos plus, when a track follows, the jump from its end
            // to nextEntry. Every offset is tried, unlike the sampled search. Open, null or short
            // tracks are returned unchanged.
            if (track?.Points == null || !track.IsClosed || track.Points.Count < 3)
                return track;

            var pts = track.Points;
            int count = pts.Count;
            bool hasDup = IsSamePoint(pts[0], pts[count - 1]);
            int ringCount = hasDup ? count - 1 : count;
            if (ringCount < 2) return track;

            int bestOffset = 0;
            double bestScore = EvaluateClosedRebaseScore(pts, ringCount, 0, prevPos, hasNext, nextEntry, px, py, pz);
            for (int offset = 1; offset < ringCount; offset++)
            {
                double score = EvaluateClosedRebaseScore(pts, ringCount, offset, prevPos, hasNext, nextEntry, px, py, pz);
                // A later offset must beat the best by more than 1e-12, so ties keep the earliest;
                // offset 0 wins ties and returns the track itself.
                if (score < bestScore - 1e-12)
                {
                    bestScore = score;
                    bestOffset = offset;
                }
            }

            if (bestOffset == 0) return track;

            // The clone receives the rotated list; the caller's track is not modified.
            var rebased = CloneTrack(track);
            var newPts = new List<Pnt>(count);
            // Example: ring A,B,C,D stored with a closing A, best offset 1: B,C,D,A, then B is
            // appended.
            for (int i = 0; i < ringCount; i++)
                newPts.Add(pts[(bestOffset + i) % ringCount]);
            if (hasDup) newPts.Add(newPts[0]);
            rebased.Points = newPts;
            return rebased;
        }

        /// <summary>
        /// Score for starting the ring at startIndex.
        /// </summary>
        private static double EvaluateClosedRebaseScore(
            List<Pnt> points, int ringCount, int startIndex,
            Pnt prevPos, bool hasNext, Pnt nextEntry,
            double px, double py, double pz)
        {
            Pnt start = points[startIndex];
            // A ring shorter than points has a repeated closing point and ends where it starts;
            // otherwise it ends at the point just before the new start.
            Pnt end = points[ringCount < points.Count ? startIndex : (startIndex + ringCount - 1) % ringCount];
            // Squared weighted distance whatever jumpCostParam is.
            double score = WeightedDistSq(prevPos, start, px, py, pz);
            if (hasNext) score += WeightedDistSq(end, nextEntry, px, py, pz);
            return score;
        }

        private static bool IsSamePoint(Pnt a, Pnt b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            // Points within 1e-9 units of each other, compared as squared distance against 1e-18,
            // count as the same.
            return dx * dx + dy * dy + dz * dz <= 1e-18;
        }

        /// <summary>
        /// Copies the listed settings and a new point list, so reversing or rotating the clone's
        /// points leaves the source untouched. Any property not assigned here keeps the value
        /// LaserTrack's constructor gives it.
        /// </summary>
        private static LaserTrack CloneTrack(LaserTrack src) => new LaserTrack
        {
            IsClosed = src.IsClosed, MarkSpeed = src.MarkSpeed, JumpSpeed = src.JumpSpeed,
            JumpDelay = src.JumpDelay, MarkDelay = src.MarkDelay, PolyDelay = src.PolyDelay,
            EnableHighSpeedTurnCompensation = src.EnableHighSpeedTurnCompensation,
            HighSpeedTurnResponsePercent = src.HighSpeedTurnResponsePercent,
            LaserOnDelay = src.LaserOnDelay, LaserOffDelay = src.LaserOffDelay,
            Passes = src.Passes, FillStyle = src.FillStyle, TrajectoryStyle = src.TrajectoryStyle,
            IsPointCloud = src.IsPointCloud, IsReversed = src.IsReversed,
            Points = new List<Pnt>(src.Points)
        };

        // ==========================================
        //  KD-TREE FOR CANDIDATE LIST CONSTRUCTION
        // ==========================================
        private static int[][] BuildCandidateList(Node[] nodes, int k, double px, double py, double pz)
        {
            // Builds k-nearest lists for all nodes in one method, doing what BuildKdTreeIndex and
            // QueryCandidatesFromTree do separately. Each list holds up to k other node positions
            // ordered by the smallest weighted squared distance between either queried endpoint
            // and any indexed point of the other node.
            int n = nodes.Length;
            var candidates = new int[n][];
            // Empty lists for trivial inputs so callers can still index every node.
            if (n <= 1 || k <= 0) { for (int i = 0; i < n; i++) candidates[i] = Array.Empty<int>(); return candidates; }

            // --- KD-Tree k-NN: O(n log n) replaces O(n²) brute-force ---

            // Build KD-tree over both endpoints of every node
            int capHint = 0;
            // Open nodes index Start and End; closed nodes index Start plus evenly spaced ring
            // samples, so nearness to any part of a ring counts.
            for (int i = 0; i < n; i++)
                capHint += nodes[i].IsClosed ? (1 + Math.Min(8, Math.Max(1, nodes[i].Points.Length / 8))) : 2;
            var kdBuild = new KdEntry[capHint];
            int kdLen = 0;
            for (int i = 0; i < n; i++)
            {
                kdBuild[kdLen++] = new KdEntry
                {
                    X = (float)(nodes[i].Start.X * px),
                    Y = (float)(nodes[i].Start.Y * py),
                    Z = (float)(nodes[i].Start.Z * pz),
                    NodeIndex = i
                };
                if (nodes[i].IsClosed)
                {
                    int step = Math.Max(1, nodes[i].Points.Length / Math.Min(8, Math.Max(1, nodes[i].Points.Length / 8)));
                    for (int p = step; p < nodes[i].Points.Length; p += step)
                    {
                        var pp = nodes[i].Points[p];
                        kdBuild[kdLen++] = new KdEntry
                        {
                            X = (float)(pp.X * px), Y = (float)(pp.Y * py), Z = (float)(pp.Z * pz),
                            NodeIndex = i
                        };
                    }
                }
                else
                {
                    kdBuild[kdLen++] = new KdEntry
                    {
                        X = (float)(nodes[i].End.X * px), Y = (float)(nodes[i].End.Y * py), Z = (float)(nodes[i].End.Z * pz),
                        NodeIndex = i
                    };
                }
            }
            int kdCount = kdBuild.Length;
            KdBuild(kdBuild, 0, kdCount, 0);

            // k-NN query per node — O(log n) per query instead of O(n)
            int heapCap = Math.Min(k * 3 + 4, kdCount);
            // More heap slots than k because one node can fill several entries (two endpoints or
            // ring samples); k=12 gives 40 slots, capped at the number of entries.
            var bestDistSq = new double[heapCap];
            var bestNodeIdx = new int[heapCap];

            // bestCand holds each node's smallest distance seen for the current query node,
            // double.MaxValue meaning not yet seen, and candList lists the nodes seen. Only those
            // entries are reset afterwards, so each query's cleanup is independent of n.
            var bestCand = new double[n];
            for (int i = 0; i < n; i++) bestCand[i] = double.MaxValue;
            var candList = new int[n];
            int candCount = 0;

            for (int i = 0; i < n; i++)
            {
                candCount = 0;
                int bestCount = 0;
                double bestWorst = double.MaxValue;
                // Query Start endpoint
                KdQueryTopK(kdBuild, 0, kdCount, 0,
                    (float)(nodes[i].Start.X * px), (float)(nodes[i].Start.Y * py), (float)(nodes[i].Start.Z * pz),
                    i, heapCap, bestDistSq, bestNodeIdx, ref bestCount, ref bestWorst);
                for (int h = 0; h < bestCount; h++)
                {
                    int ci = bestNodeIdx[h];
                    // A node's first hit adds it to the list; later hits only lower its distance.
                    if (bestCand[ci] == double.MaxValue) candList[candCount++] = ci;
                    if (bestDistSq[h] < bestCand[ci]) bestCand[ci] = bestDistSq[h];
                }

                // Query End endpoint
                bestCount = 0;
                bestWorst = double.MaxValue;
                KdQueryTopK(kdBuild, 0, kdCount, 0,
                    (float)(nodes[i].End.X * px), (float)(nodes[i].End.Y * py), (float)(nodes[i].End.Z * pz),
                    i, heapCap, bestDistSq, bestNodeIdx, ref bestCount, ref bestWorst);
                for (int h = 0; h < bestCount; h++)
                {
                    int ci = bestNodeIdx[h];
                    if (bestCand[ci] == double.MaxValue) candList[candCount++] = ci;
                    if (bestDistSq[h] < bestCand[ci]) bestCand[ci] = bestDistSq[h];
                }

                // Select k nearest from merged candidate set
                int take = Math.Min(k, candCount);
                // Partial selection sort: only the first take slots are put in order.
                for (int c = 0; c < take; c++)
                {
                    int best = c;
                    for (int e = c + 1; e < candCount; e++)
                        if (bestCand[candList[e]] < bestCand[candList[best]]) best = e;
                    if (best != c) { int tmp = candList[c]; candList[c] = candList[best]; candList[best] = tmp; }
                }
                candidates[i] = new int[take];
                for (int c = 0; c < take; c++) candidates[i][c] = candList[c];

                // Reset bestCand for next node
                for (int e = 0; e < candCount; e++) bestCand[candList[e]] = double.MaxValue;
            }

            return candidates;
        }

        // Candidate lists come from a kd-tree built for the current order, enriched with sequence
        // neighbours (used by the main build and every rebuild)
        private static int[][] BuildCandidates(Node[] nodes, int k, double px, double py, double pz)
        {
            var kdTree = BuildKdTreeIndex(nodes, px, py, pz);
            var candidates = QueryCandidatesFromTree(nodes, kdTree, k, px, py, pz);
            EnrichCandidatesWithSequenceNeighbors(candidates, nodes, nodes.Length);
            return candidates;
        }

        // Pre-build kd-tree from node endpoints (used by restart rebuild and main build)
        private static KdEntry[] BuildKdTreeIndex(Node[] nodes, double px, double py, double pz)
        {
            // capHint counts the entries: two per open node, and one plus min(8, max(1, len/8))
            // per closed node of len points.
            int n = nodes.Length;
            int capHint = 0;
            for (int i = 0; i < n; i++)
                capHint += nodes[i].IsClosed ? (1 + Math.Min(8, Math.Max(1, nodes[i].Points.Length / 8))) : 2;
            var arr = new KdEntry[capHint];
            int kdLen = 0;
            for (int i = 0; i < n; i++)
            {
                arr[kdLen++] = new KdEntry
                {
                    X = (float)(nodes[i].Start.X * px),
                    Y = (float)(nodes[i].Start.Y * py),
                    Z = (float)(nodes[i].Start.Z * pz),
                    NodeIndex = i
                };
                if (nodes[i].IsClosed)
                {
                    // step spreads the samples over the ring: a closed node of 32 points has len/8
                    // = 4, step 8, and gets samples 8, 16 and 24 besides Start, four entries
                    // against a capHint of five, hence the resize below.
                    int step = Math.Max(1, nodes[i].Points.Length / Math.Min(8, Math.Max(1, nodes[i].Points.Length / 8)));
                    for (int p = step; p < nodes[i].Points.Length; p += step)
                    {
                        var pp = nodes[i].Points[p];
                        arr[kdLen++] = new KdEntry
                        {
                            X = (float)(pp.X * px), Y = (float)(pp.Y * py), Z = (float)(pp.Z * pz),
                            NodeIndex = i
                        };
                    }
                }
                else
                {
                    arr[kdLen++] = new KdEntry
                    {
                        X = (float)(nodes[i].End.X * px), Y = (float)(nodes[i].End.Y * py), Z = (float)(nodes[i].End.Z * pz),
                        NodeIndex = i
                    };
                }
            }
            if (kdLen < capHint)
                Array.Resize(ref arr, kdLen);
            // Arranges the array in place as an implicit kd-tree; queries must halve ranges the
            // same way.
            KdBuild(arr, 0, kdLen, 0);
            return arr;
        }

        // Query k-nearest neighbor candidates from a pre-built kd-tree
        private static int[][] QueryCandidatesFromTree(Node[] nodes, KdEntry[] kdTree, int k, double px, double py, double pz)
        {
            int n = nodes.Length;
            var candidates = new int[n][];
            // Same query and merge logic as BuildCandidateList, against a tree built elsewhere;
            // candList and bestCand are allocated once and reused for every node.
            if (n <= 1 || k <= 0) { for (int i = 0; i < n; i++) candidates[i] = Array.Empty<int>(); return candidates; }

            int kdCount = kdTree.Length;
            int heapCap = Math.Min(k * 3 + 4, kdCount);
            var bestDistSq = new double[heapCap];
            var bestNodeIdx = new int[heapCap];

            var bestCand = new double[n];
            for (int i = 0; i < n; i++) bestCand[i] = double.MaxValue;
            var candList = new int[n];

            for (int i = 0; i < n; i++)
            {
                int candCount = 0;
                int bestCount = 0;
                double bestWorst = double.MaxValue;

                KdQueryTopK(kdTree, 0, kdCount, 0,
                    (float)(nodes[i].Start.X * px), (float)(nodes[i].Start.Y * py), (float)(nodes[i].Start.Z * pz),
                    i, heapCap, bestDistSq, bestNodeIdx, ref bestCount, ref bestWorst);
                for (int h = 0; h < bestCount; h++)
                {
                    int ci = bestNodeIdx[h];
                    if (bestCand[ci] == double.MaxValue) candList[candCount++] = ci;
                    if (bestDistSq[h] < bestCand[ci]) bestCand[ci] = bestDistSq[h];
                }

                bestCount = 0;
                bestWorst = double.MaxValue;
                KdQueryTopK(kdTree, 0, kdCount, 0,
                    (float)(nodes[i].End.X * px), (float)(nodes[i].End.Y * py), (float)(nodes[i].End.Z * pz),
                    i, heapCap, bestDistSq, bestNodeIdx, ref bestCount, ref bestWorst);
                for (int h = 0; h < bestCount; h++)
                {
                    int ci = bestNodeIdx[h];
                    if (bestCand[ci] == double.MaxValue) candList[candCount++] = ci;
                    if (bestDistSq[h] < bestCand[ci]) bestCand[ci] = bestDistSq[h];
                }

                int take = Math.Min(k, candCount);
                for (int c = 0; c < take; c++)
                {
                    int best = c;
                    for (int e = c + 1; e < candCount; e++)
                        if (bestCand[candList[e]] < bestCand[candList[best]]) best = e;
                    if (best != c) { int tmp = candList[c]; candList[c] = candList[best]; candList[best] = tmp; }
                }
                candidates[i] = new int[take];
                for (int c = 0; c < take; c++) candidates[i][c] = candList[c];

                for (int e = 0; e < candCount; e++) bestCand[candList[e]] = double.MaxValue;
            }

            return candidates;
        }

        // Incremental candidate update for a single node — avoids a full rebuild
        private static void UpdateNodeCandidates(Node[] nodes, int nodeIdx, KdEntry[] kdTree, int[][] candidates, int k, double px, double py, double pz)
        {
            // Recomputes one node's list against an existing tree, without the sequence-neighbour
            // additions; the tree records positions at build time, so the result is only
            // meaningful while those positions still hold.
            int n = nodes.Length;
            int kdCount = kdTree.Length;
            if (kdCount == 0 || k <= 0) return;

            int heapCap = Math.Min(k * 3 + 4, kdCount);
            var bestDistSq = new double[heapCap];
            var bestNodeIdx = new int[heapCap];
            var bestCand = new double[n];
            for (int j = 0; j < n; j++) bestCand[j] = double.MaxValue;
            var candList = new int[n];

            int candCount = 0;
            int bestCount = 0;
            double bestWorst = double.MaxValue;

            KdQueryTopK(kdTree, 0, kdCount, 0,
                (float)(nodes[nodeIdx].Start.X * px), (float)(nodes[nodeIdx].Start.Y * py), (float)(nodes[nodeIdx].Start.Z * pz),
                nodeIdx, heapCap, bestDistSq, bestNodeIdx, ref bestCount, ref bestWorst);
            for (int h = 0; h < bestCount; h++)
            {
                int ci = bestNodeIdx[h];
                if (bestCand[ci] == double.MaxValue) candList[candCount++] = ci;
                if (bestDistSq[h] < bestCand[ci]) bestCand[ci] = bestDistSq[h];
            }

            bestCount = 0;
            bestWorst = double.MaxValue;
            KdQueryTopK(kdTree, 0, kdCount, 0,
                (float)(nodes[nodeIdx].End.X * px), (float)(nodes[nodeIdx].End.Y * py), (float)(nodes[nodeIdx].End.Z * pz),
                nodeIdx, heapCap, bestDistSq, bestNodeIdx, ref bestCount, ref bestWorst);
            for (int h = 0; h < bestCount; h++)
            {
                int ci = bestNodeIdx[h];
                if (bestCand[ci] == double.MaxValue) candList[candCount++] = ci;
                if (bestDistSq[h] < bestCand[ci]) bestCand[ci] = bestDistSq[h];
            }

            int take = Math.Min(k, candCount);
            for (int c = 0; c < take; c++)
            {
                int best = c;
                for (int e = c + 1; e < candCount; e++)
                    if (bestCand[candList[e]] < bestCand[candList[best]]) best = e;
                if (best != c) { int tmp = candList[c]; candList[c] = candList[best]; candList[best] = tmp; }
            }
            candidates[nodeIdx] = new int[take];
            for (int c = 0; c < take; c++) candidates[nodeIdx][c] = candList[c];
        }

        // Median-split kd-tree build — in-place partition (no heap alloc for subarray)
        private static void KdBuild(KdEntry[] arr, int lo, int hi, int depth)
        {
            // Ranges of zero or one entry are already trees. The median of [lo, hi) on axis depth
            // % 3 lands at mid, with entries not greater on that axis to its left and not smaller
            // to its right; both halves are then built on the next axis.
            if (hi - lo <= 1) return;
            int mid = (lo + hi) / 2;
            int axis = depth % 3;
            KdNthElement(arr, lo, hi - 1, mid, axis);
            KdBuild(arr, lo, mid, depth + 1);
            KdBuild(arr, mid + 1, hi, depth + 1);
        }

        private static void KdNthElement(KdEntry[] arr, int lo, int hi, int mid, int axis)
        {
            // Quickselect with Hoare partitioning on the inclusive range [lo, hi]. After a
            // partition, positions up to j are at most the pivot and positions from i on are at
            // least it; the search continues on the side holding mid and stops when mid falls
            // between j and i, where values equal the pivot.
            for (int lo0 = lo, hi0 = hi; lo0 < hi0;)
            {
                float pivotVal = KdGetAxis(arr[(lo0 + hi0) / 2], axis);
                int i = lo0, j = hi0;
                while (true)
                {
                    while (KdGetAxis(arr[i], axis) < pivotVal) i++;
                    while (KdGetAxis(arr[j], axis) > pivotVal) j--;
                    if (i <= j)
                    {
                        var tmp = arr[i]; arr[i] = arr[j]; arr[j] = tmp;
                        i++; j--;
                    }
                    if (i > j) break;
                }
                if (mid <= j) hi0 = j;
                else if (mid < i) break;
                else lo0 = i;
            }
        }

        /// <summary>
        /// Axes 0, 1 and 2 are X, Y and Z.
        /// </summary>
        private static float KdGetAxis(in KdEntry e, int axis)
        {
            switch (axis)
            {
                case 0: return e.X;
                case 1: return e.Y;
                default: return e.Z;
            }
        }

        /// <summary>
        /// Recursive k-nearest search over the implicit tree in [lo, hi). Visits the median, then
        /// the half on the query's side, then the far half only while the heap is not full or the
        /// squared distance to the splitting plane is below the worst kept distance. Entries of
        /// excludeNodeIdx are skipped so a node is not its own neighbour; the heap may hold several
        /// entries of one node, which callers merge.
        /// </summary>
        private static void KdQueryTopK(
            KdEntry[] tree, int lo, int hi, int depth,
            float qx, float qy, float qz,
            int excludeNodeIdx, int topK,
            double[] bestDistSq, int[] bestNodeIdx,
            ref int bestCount, ref double bestWorst)
        {
            if (lo >= hi) return;

            // mid must match the split KdBuild used for the same range.
            int mid = (lo + hi) / 2;
            ref var node = ref tree[mid];

            double dx = node.X - qx, dy = node.Y - qy, dz = node.Z - qz;
            double dSq = dx * dx + dy * dy + dz * dz;

            if (node.NodeIndex != excludeNodeIdx)
            {
                // Until topK entries are held they are appended unsorted; on reaching topK they
                // are heapified and bestWorst becomes the largest kept distance, so before that
                // nothing is pruned.
                if (bestCount < topK)
                {
                    bestDistSq[bestCount] = dSq;
                    bestNodeIdx[bestCount] = node.NodeIndex;
                    bestCount++;
                    if (bestCount == topK)
                    {
                        KdHeapBuild(bestDistSq, bestNodeIdx, bestCount);
                        bestWorst = bestDistSq[0];
                    }
                }
                else if (dSq < bestWorst)
                {
                    // A closer entry replaces the worst one at the root and is sifted down.
                    bestDistSq[0] = dSq;
                    bestNodeIdx[0] = node.NodeIndex;
                    KdHeapSiftDown(bestDistSq, bestNodeIdx, 0, bestCount);
                    bestWorst = bestDistSq[0];
                }
            }

            // Split axis for this depth, on the same cycle as KdBuild.
            int axis = depth % 3;
            float qVal;
            switch (axis)
            {
                case 0: qVal = qx; break;
                case 1: qVal = qy; break;
                default: qVal = qz; break;
            }
            float splitVal = KdGetAxis(node, axis);

            double diff = qVal - splitVal;
            double diffSq = diff * diff;

            int nearLo, nearHi, farLo, farHi;
            // A query lying on the splitting plane searches the lower half first.
            if (diff <= 0.0)
            {
                nearLo = lo; nearHi = mid; farLo = mid + 1; farHi = hi;
            }
            else
            {
                nearLo = mid + 1; nearHi = hi; farLo = lo; farHi = mid;
            }

            KdQueryTopK(tree, nearLo, nearHi, depth + 1, qx, qy, qz, excludeNodeIdx, topK, bestDistSq, bestNodeIdx, ref bestCount, ref bestWorst);

            // The far half can only hold closer points when the squared distance to the plane is
            // below the worst kept distance.
            if (bestCount < topK || diffSq < bestWorst)
            {
                KdQueryTopK(tree, farLo, farHi, depth + 1, qx, qy, qz, excludeNodeIdx, topK, bestDistSq, bestNodeIdx, ref bestCount, ref bestWorst);
            }
        }

        // Max-heap of size topK on double distances. Root = worst (largest distSq).
        private static void KdHeapBuild(double[] distSq, int[] nodeIdx, int count)
        {
            // Bottom-up heapify starting from the last parent at count/2 - 1.
            for (int i = count / 2 - 1; i >= 0; i--)
                KdHeapSiftDown(distSq, nodeIdx, i, count);
        }

        /// <summary>
        /// Max-heap sift-down on parallel arrays: the larger child is swapped up until the parent
        /// is not smaller than either child.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void KdHeapSiftDown(double[] distSq, int[] nodeIdx, int i, int count)
        {
            for (;;)
            {
                int largest = i;
                int left = 2 * i + 1, right = 2 * i + 2;
                if (left < count && distSq[left] > distSq[largest]) largest = left;
                if (right < count && distSq[right] > distSq[largest]) largest = right;
                if (largest == i) break;
                double tmpD = distSq[i]; distSq[i] = distSq[largest]; distSq[largest] = tmpD;
                int tmpI = nodeIdx[i]; nodeIdx[i] = nodeIdx[largest]; nodeIdx[largest] = tmpI;
                i = largest;
            }
        }

        // ==========================================
        //  LOCAL SEARCH OPERATIONS
        // ==========================================
        private static bool TryFlip(Node[] nodes, int i, Pnt startPnt, double px, double py, double pz, double rCost, double jumpCostParam, ref double currentTotalCost)
        {
            // Apply-if-better form of the flip delta: flips node i and adds the delta to the
            // running total when it improves by more than 1e-6.
            if (nodes[i].IsClosed) return false;
            Pnt entry = i == 0 ? startPnt : nodes[i - 1].ExitPoint;
            int n = nodes.Length;
            double oldCost = CalcJumpCost(entry, nodes[i].EntryPoint, nodes[i].JumpSpeed, nodes[i].JumpDelay, nodes[i].LaserOnDelay, px, py, pz, jumpCostParam);
            if (i < n - 1)
                oldCost += CalcJumpCost(nodes[i].ExitPoint, nodes[i + 1].EntryPoint, nodes[i + 1].JumpSpeed, nodes[i + 1].JumpDelay, nodes[i + 1].LaserOnDelay, px, py, pz, jumpCostParam);
            if (nodes[i].IsReversed) oldCost += rCost;

            Pnt fStart = nodes[i].End;
            Pnt fEnd = nodes[i].Start;
            double newFwd = CalcJumpCost(entry, fStart, nodes[i].JumpSpeed, nodes[i].JumpDelay, nodes[i].LaserOnDelay, px, py, pz, jumpCostParam);
            if (i < n - 1)
                newFwd += CalcJumpCost(fEnd, nodes[i + 1].EntryPoint, nodes[i + 1].JumpSpeed, nodes[i + 1].JumpDelay, nodes[i + 1].LaserOnDelay, px, py, pz, jumpCostParam);
            if (!nodes[i].IsReversed) newFwd += rCost;

            double delta = newFwd - oldCost;
            if (delta < -1e-6)
            {
                var tmp = nodes[i].Start; nodes[i].Start = nodes[i].End; nodes[i].End = tmp;
                nodes[i].IsReversed = !nodes[i].IsReversed;
                currentTotalCost += delta;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Swaps i and j when CalcSwapDelta reports an improvement of more than 1e-6, adding the
        /// delta to the running total.
        /// </summary>
        private static bool TrySwap(Node[] nodes, int i, int j, Pnt startPnt, double px, double py, double pz, double rCost, double jumpCostParam, ref double currentTotalCost)
        {
            if (i == j) return false;
            if (i > j) { int t = i; i = j; j = t; }
            double delta = CalcSwapDelta(nodes, i, j, startPnt, px, py, pz, rCost, jumpCostParam);
            if (delta < -1e-6)
            {
                var temp = nodes[i]; nodes[i] = nodes[j]; nodes[j] = temp;
                currentTotalCost += delta;
                return true;
            }
            return false;
        }

        // ==========================================
        //  CROSS-EXCHANGE: swap blocks A and B (with the middle segment kept in place)
        //  via segment reversals. Node orientation is preserved (no flips).
        // ==========================================
        
        private static void ApplyCrossExchange(Node[] nodes, int aStart, int lenA, int bStart, int lenB)
        {
            // aEnd and bEnd are one past each block here. Invalid or overlapping blocks leave the
            // array unchanged.
            int n = nodes.Length;
            int aEnd = aStart + lenA, bEnd = bStart + lenB;
            if (aStart < 0 || bStart < 0 || lenA <= 0 || lenB <= 0 || aEnd > n || bEnd > n || aEnd > bStart)
                return; // invalid range

            // Reversing A, the middle and B separately and then the whole span yields B, middle,
            // A, each in its own internal order. Example: A=[1,2], middle=[3], B=[4]: [2,1,3,4]
            // after the first three reversals, [4,3,1,2] after the last. Only array order changes;
            // no node is flipped.
            ReverseSegment(nodes, aStart, aEnd - 1);
            if (aEnd < bStart)
                ReverseSegment(nodes, aEnd, bStart - 1);
            ReverseSegment(nodes, bStart, bEnd - 1);
            ReverseSegment(nodes, aStart, bEnd - 1);
        }

        /// <summary>
        /// Plain element swap, unlike ApplySegReverse, which also flips open nodes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ReverseSegment(Node[] nodes, int left, int right)
        {
            while (left < right)
            {
                var temp = nodes[left];
                nodes[left] = nodes[right];
                nodes[right] = temp;
                left++;
                right--;
            }
        }
        /// <summary>
        /// Apply-if-better segment reversal for i &lt; j. A quick test on the two boundary jumps
        /// comes first: without reverse cost the boundary must improve; with it, the boundary may
        /// worsen by less than segLen * rCost, the most the reverse costs could fall if every node
        /// in the range is reversed now. Only then is the whole range scored, and the reversal
        /// applied when the total improves by more than 1e-6.
        /// </summary>
        private static bool TrySegmentReverse(Node[] nodes, int i, int j, Pnt startPnt, double px, double py, double pz, double rCost, double jumpCostParam, ref double currentTotalCost)
        {
            if (i >= j) return false;
            int n = nodes.Length;

            Pnt from = i == 0 ? startPnt : nodes[i - 1].ExitPoint;
            double currentEdgeCost = CalcJumpCost(from, nodes[i].EntryPoint, nodes[i].JumpSpeed, nodes[i].JumpDelay, nodes[i].LaserOnDelay, px, py, pz, jumpCostParam);
            double nextGraphEdge = CalcJumpCost(from, GetEntry(nodes[j], true), nodes[j].JumpSpeed, nodes[j].JumpDelay, nodes[j].LaserOnDelay, px, py, pz, jumpCostParam);
            if (j < n - 1)
            {
                var nextNode = nodes[j + 1];
                currentEdgeCost += CalcJumpCost(nodes[j].ExitPoint, nextNode.EntryPoint, nextNode.JumpSpeed, nextNode.JumpDelay, nextNode.LaserOnDelay, px, py, pz, jumpCostParam);
                nextGraphEdge += CalcJumpCost(GetExit(nodes[i], true), nextNode.EntryPoint, nextNode.JumpSpeed, nextNode.JumpDelay, nextNode.LaserOnDelay, px, py, pz, jumpCostParam);
            }

            double jumpDelta = nextGraphEdge - currentEdgeCost;

            if (rCost > 0.0)
            {
                int segLen = j - i + 1;
                if (jumpDelta >= segLen * rCost - 1e-6) return false;
            }
            else
            {
                if (jumpDelta >= -1e-6) return false;
            }

            // Calculate actual true cost
            double baselineJumpCost = currentEdgeCost;
            // Both totals start from the boundary terms already computed and add the internal
            // jumps of the current and of the reversed order.
            double baselineReverseCost = nextGraphEdge;
            for (int k = i; k < j; k++)
            {
                baselineJumpCost += CalcJumpCost(nodes[k].ExitPoint, nodes[k + 1].EntryPoint, nodes[k + 1].JumpSpeed, nodes[k + 1].JumpDelay, nodes[k + 1].LaserOnDelay, px, py, pz, jumpCostParam);
            }
            for (int k = j; k > i; k--)
            {
                var nodeCurr = nodes[k];
                var nodePrev = nodes[k - 1];
                baselineReverseCost += CalcJumpCost(GetExit(nodeCurr, true), GetEntry(nodePrev, true),
                    nodePrev.JumpSpeed, nodePrev.JumpDelay, nodePrev.LaserOnDelay, px, py, pz, jumpCostParam);
            }

            for (int k = i; k <= j; k++)
            {
                if (nodes[k].IsReversed && !nodes[k].IsClosed) baselineJumpCost += rCost;
                if (GetIsReversed(nodes[k], true) && !nodes[k].IsClosed) baselineReverseCost += rCost;
            }

            double total_delta = baselineReverseCost - baselineJumpCost;
            if (total_delta < -1e-6)
            {
                Array.Reverse(nodes, i, j - i + 1);
                for (int k = i; k <= j; k++)
                {
                    if (!nodes[k].IsClosed)
                    {
                        var tmp = nodes[k].Start; nodes[k].Start = nodes[k].End; nodes[k].End = tmp;
                        nodes[k].IsReversed = !nodes[k].IsReversed;
                    }
                }
                currentTotalCost += total_delta;
                return true;
            }

            return false;
        }

        // Relocates a contiguous block [srcStart, srcStart + blockLen - 1] to directly
        // AFTER destIdx (or to index 0 if destIdx == -1). Supports orientation flipping
        // for each node and reversing the block order when chosen.
        private static double CalcRelocateBlockDelta(Node[] nodes, int srcStart, int blockLen, int destIdx, Pnt startPnt, double px, double py, double pz, double rCost, double jumpCostParam, out bool chooseReversed)
        {
            // Delta for moving the block [srcStart, srcStart+blockLen-1] to after destIdx, taking
            // the cheaper of two forms: the block as is, or in reverse order with each node
            // flipped. For the first form, splitCost removes the block and joins its neighbours,
            // and insertCost breaks dest's outgoing jump and adds the jumps into and out of the
            // block. Destinations inside the block or right before it return zero.
            chooseReversed = false;
            int n = nodes.Length;
            if (blockLen <= 0 || srcStart < 0 || srcStart + blockLen > n) return 0.0;
            int srcEnd = srcStart + blockLen - 1;
            if (destIdx < -1 || destIdx >= n) return 0.0;
            if (destIdx >= srcStart && destIdx <= srcEnd) return 0.0;
            if (destIdx == srcStart - 1) return 0.0;

            var firstNode = nodes[srcStart];
            var lastNode = nodes[srcEnd];

            // When the block ends the array, removing it only deletes its incoming jump.
            Node? nextNode = (srcEnd < n - 1) ? nodes[srcEnd + 1] : null;
            Pnt srcPrevExit = srcStart == 0 ? startPnt : nodes[srcStart - 1].ExitPoint;
            double splitCost = -CalcJumpCost(srcPrevExit, firstNode.EntryPoint, firstNode.JumpSpeed, firstNode.JumpDelay, firstNode.LaserOnDelay, px, py, pz, jumpCostParam);
            if (nextNode != null) {
                splitCost -= CalcJumpCost(lastNode.ExitPoint, nextNode.Value.EntryPoint, nextNode.Value.JumpSpeed, nextNode.Value.JumpDelay, nextNode.Value.LaserOnDelay, px, py, pz, jumpCostParam);
                splitCost += CalcJumpCost(srcPrevExit, nextNode.Value.EntryPoint, nextNode.Value.JumpSpeed, nextNode.Value.JumpDelay, nextNode.Value.LaserOnDelay, px, py, pz, jumpCostParam);
            }

            Pnt destExit = destIdx == -1 ? startPnt : nodes[destIdx].ExitPoint;
            // destIdx n-1 appends at the end, with no successor to reconnect.
            Node? originalSucc = (destIdx < n - 1) ? nodes[destIdx + 1] : null;
            double insertCost = 0.0;
            if (originalSucc != null) insertCost -= CalcJumpCost(destExit, originalSucc.Value.EntryPoint, originalSucc.Value.JumpSpeed, originalSucc.Value.JumpDelay, originalSucc.Value.LaserOnDelay, px, py, pz, jumpCostParam);
            insertCost += CalcJumpCost(destExit, firstNode.EntryPoint, firstNode.JumpSpeed, firstNode.JumpDelay, firstNode.LaserOnDelay, px, py, pz, jumpCostParam);
            if (originalSucc != null) insertCost += CalcJumpCost(lastNode.ExitPoint, originalSucc.Value.EntryPoint, originalSucc.Value.JumpSpeed, originalSucc.Value.JumpDelay, originalSucc.Value.LaserOnDelay, px, py, pz, jumpCostParam);

            double deltaForward = splitCost + insertCost;
            double bestDelta = deltaForward;

            // --- Reversed order candidate ---
            bool canReverseOrder = true;
            // The reversed form flips every node in the block, which closed nodes never undergo,
            // so a single closed node rules it out.
            for (int k = srcStart; k <= srcEnd; k++)
                if (nodes[k].IsClosed) { canReverseOrder = false; break; }

            if (canReverseOrder)
            {
                double revSplitCost = 0.0;
                if (originalSucc != null)
                    revSplitCost -= CalcJumpCost(destExit, originalSucc.Value.EntryPoint, originalSucc.Value.JumpSpeed, originalSucc.Value.JumpDelay, originalSucc.Value.LaserOnDelay, px, py, pz, jumpCostParam);
                // The reversed block is entered through the last node's End, its entry once
                // flipped, and left through the first node's Start.
                revSplitCost += CalcJumpCost(destExit, lastNode.End, lastNode.JumpSpeed, lastNode.JumpDelay, lastNode.LaserOnDelay, px, py, pz, jumpCostParam);
                if (originalSucc != null)
                    revSplitCost += CalcJumpCost(firstNode.Start, originalSucc.Value.EntryPoint, originalSucc.Value.JumpSpeed, originalSucc.Value.JumpDelay, originalSucc.Value.LaserOnDelay, px, py, pz, jumpCostParam);

                double revInternalCost = 0.0;
                double revInternalCostReversed = 0.0;
                for (int k = srcStart; k < srcEnd; k++)
                    revInternalCost += CalcJumpCost(nodes[k].ExitPoint, nodes[k + 1].EntryPoint, nodes[k + 1].JumpSpeed, nodes[k + 1].JumpDelay, nodes[k + 1].LaserOnDelay, px, py, pz, jumpCostParam);
                // Internal jumps after reversal run from each node's Start, its flipped exit, to
                // the previous node's End, its flipped entry; their difference from the current
                // internal jumps is added.
                for (int k = srcEnd; k > srcStart; k--)
                    revInternalCostReversed += CalcJumpCost(nodes[k].Start, nodes[k - 1].End, nodes[k - 1].JumpSpeed, nodes[k - 1].JumpDelay, nodes[k - 1].LaserOnDelay, px, py, pz, jumpCostParam);

                double flipPenalty = 0.0;
                double flipPenaltyReversed = 0.0;
                // Every node in the block changes direction, so its reverse cost moves from one
                // total to the other.
                for (int k = srcStart; k <= srcEnd; k++)
                {
                    if (nodes[k].IsReversed) flipPenalty += rCost;
                    else flipPenaltyReversed += rCost;
                }

                // splitCost is shared by both forms; revSplitCost takes the place of insertCost.
                double deltaReversed = splitCost + revSplitCost + (revInternalCostReversed - revInternalCost) + (flipPenaltyReversed - flipPenalty);
                if (deltaReversed < bestDelta - 1e-6)
                {
                    bestDelta = deltaReversed;
                    chooseReversed = true;
                }
            }

            return bestDelta;
        }

        /// <summary>
        /// Apply-if-better block relocation, including the reversed form; it places and flips the
        /// block the same way as ApplyMove's type 2.
        /// </summary>
        private static bool TryRelocateBlock(Node[] nodes, int srcStart, int blockLen, int destIdx, Pnt startPnt, double px, double py, double pz, double rCost, double jumpCostParam, ref double currentTotalCost)
        {
            double delta = CalcRelocateBlockDelta(nodes, srcStart, blockLen, destIdx, startPnt, px, py, pz, rCost, jumpCostParam, out bool chooseReversed);
            if (delta < -1e-6)
            {
                ApplyRelocateBlock(nodes, srcStart, blockLen, destIdx);
                if (chooseReversed)
                {
                    int block_start = (destIdx < srcStart) ? destIdx + 1 : destIdx - blockLen + 1;
                    if (blockLen > 1)
                        Array.Reverse(nodes, block_start, blockLen);
                    for (int flipIdx = block_start; flipIdx < block_start + blockLen; flipIdx++)
                    {
                        var tmp = nodes[flipIdx].Start;
                        nodes[flipIdx].Start = nodes[flipIdx].End;
                        nodes[flipIdx].End = tmp;
                        nodes[flipIdx].IsReversed = !nodes[flipIdx].IsReversed;
                    }
                }
                currentTotalCost += delta;
                return true;
            }

            return false;
        }

        // Block move: extract contiguous block and insert after `dest`.
        private static void ApplyRelocateBlock(Node[] nodes, int srcStart, int blockLen, int destIdx)
        {
            // Handles destinations before or after the block, including -1 for the front;
            // destinations inside the block are filtered out by callers.
            int srcEnd = srcStart + blockLen - 1;

            // Pull the block out
            var tmp = new Node[blockLen];
            // The block is copied out first because the shift below overwrites its slots.
            Array.Copy(nodes, srcStart, tmp, 0, blockLen);

            // Example moving toward the front: [a,b,c,d,e], block d (src 3, len 1), dest 0: b and
            // c shift right and d lands at 1, giving [a,d,b,c,e].
            if (destIdx < srcStart)
            {
                // Shift nodes between dest+1 and srcStart-1 towards the end by blockLen
                int firstMoved = destIdx + 1;
                int copyLen = srcStart - firstMoved;
                if (copyLen > 0)
                    Array.Copy(nodes, firstMoved, nodes, firstMoved + blockLen, copyLen);
                Array.Copy(tmp, 0, nodes, firstMoved, blockLen);
            }
            else
            {
                // dest > srcEnd: shift nodes between srcEnd+1 and dest towards the front by blockLen,
                // then place block at index dest - blockLen + 1.
                int copyLen = destIdx - srcEnd;
                // Example moving toward the end: [a,b,c,d,e], block a,b (src 0, len 2), dest 3: c
                // and d shift to 0..1 and the block lands at 2, giving [c,d,a,b,e], right after d.
                if (copyLen > 0)
                    Array.Copy(nodes, srcEnd + 1, nodes, srcStart, copyLen);
                int insertPos = srcStart + copyLen;
                Array.Copy(tmp, 0, nodes, insertPos, blockLen);
            }
        }

        // Or-Opt destination enumeration: fixed positions (front, end, around the block) plus
        // candidate-driven positions (candidate idx-1 / idx), sorted by distance to the source.
        // No-op positions filtered.
        private static int BuildRelocateDestCandidates(int srcStart, int blockLen, int n, int[][] candidates, int[] destBuf, int[] destStamp, ref int destGen)
        {
            // Fills destBuf with distinct destinations that really change the order and returns
            // their number; sorting by index distance from srcStart puts nearby moves first.
            // Without candidate lists at most four destinations exist, which is why the kick
            // buffers hold six.
            int srcEnd = srcStart + blockLen - 1;
            // A new generation makes all older stamps stale, so destStamp never needs clearing.
            destGen++;
            int gen = destGen;
            int count = 0;

            // Guaranteed baseline destinations
            count = TryAddDest(-1, srcStart, srcEnd, n, gen, destStamp, destBuf, count);
            count = TryAddDest(n - 1, srcStart, srcEnd, n, gen, destStamp, destBuf, count);
            // srcStart-2 places the block one position earlier and srcEnd+1 one position later.
            count = TryAddDest(srcStart - 2, srcStart, srcEnd, n, gen, destStamp, destBuf, count);
            count = TryAddDest(srcEnd + 1, srcStart, srcEnd, n, gen, destStamp, destBuf, count);

            // Candidate-driven destinations for every index in source range
            if (candidates != null)
            {
                for (int idx = srcStart; idx <= srcEnd && idx < candidates.Length; idx++)
                {
                    int[] cands = candidates[idx];
                    if (cands != null)
                    {
                        for (int c = 0; c < cands.Length; c++)
                        {
                            // Destinations before and after each candidate node, so the block can
                            // land on either side of it.
                            count = TryAddDest(cands[c] - 1, srcStart, srcEnd, n, gen, destStamp, destBuf, count);
                            count = TryAddDest(cands[c], srcStart, srcEnd, n, gen, destStamp, destBuf, count);
                        }
                    }
                }
            }

            // Sort by distance to source (selection sort, ascending)
            for (int s = 0; s < count - 1; s++)
            {
                // Selection sort, quadratic in the number of destinations.
                int bi = s;
                int bestDist = Math.Abs(destBuf[s] - srcStart);
                for (int i2 = s + 1; i2 < count; i2++)
                {
                    int dist = Math.Abs(destBuf[i2] - srcStart);
                    if (dist < bestDist) { bi = i2; bestDist = dist; }
                }
                if (bi != s) { int tmp = destBuf[s]; destBuf[s] = destBuf[bi]; destBuf[bi] = tmp; }
            }

            return count;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int TryAddDest(int d, int srcStart, int srcEnd, int n, int gen, int[] stamp, int[] buf, int count)
        {
            // Rejects out-of-range values, destinations inside the block, srcStart-1 (which leaves
            // the order as it is) and repeats within this generation; stamp is indexed d+1 so -1
            // fits.
            if (d < -1 || d >= n) return count;
            if (d >= srcStart && d <= srcEnd) return count;
            if (d == srcStart - 1) return count;
            if (stamp[d + 1] == gen) return count;
            stamp[d + 1] = gen;
            buf[count] = d;
            return count + 1;
        }

        // Selection of the top-K most expensive edges without sorting the whole edge list.
        // Edge index E represents edge from node (E-1) to node E; edge 0 is startPnt → node[0].
        private static int FindExpensiveEdges(Node[] nodes, int n, Pnt startPnt, double px, double py, double pz, double jCost, int topK, int[] result)
        {
            // Fills result with indices of costly edges and returns how many, at most min(topK,
            // n). For each slot it keeps the costliest of the remaining slots, and any later edge
            // costing more than that running maximum replaces the cheapest remaining slot and
            // becomes the new maximum, so slot 0 ends with the costliest edge overall. Cost
            // evaluations grow with topK squared times n.
            if (n < 2) return 0;
            topK = Math.Min(topK, n);
            for (int i = 0; i < topK; i++) result[i] = i;

            // Selection pass over the small topK array (4–6 elements)
            for (int i = 0; i < topK; i++)
            {
                int maxIdx = i;
                double maxCost = GetEdgeCost(nodes, result[i], startPnt, px, py, pz, jCost);
                for (int j = i + 1; j < topK; j++)
                {
                    double cost = GetEdgeCost(nodes, result[j], startPnt, px, py, pz, jCost);
                    if (cost > maxCost) { maxCost = cost; maxIdx = j; }
                }
                // Insert any larger element from the rest of the array
                for (int j = topK; j < n; j++)
                {
                    double cost = GetEdgeCost(nodes, j, startPnt, px, py, pz, jCost);
                    if (cost > maxCost && Array.IndexOf(result, j, 0, topK) < 0)
                    {
                        maxCost = cost;
                        int minIdx = i;
                        double minCost = GetEdgeCost(nodes, result[i], startPnt, px, py, pz, jCost);
                        for (int k = i + 1; k < topK; k++)
                        {
                            double c = GetEdgeCost(nodes, result[k], startPnt, px, py, pz, jCost);
                            if (c < minCost) { minCost = c; minIdx = k; }
                        }
                        result[minIdx] = j;
                        maxIdx = minIdx;
                    }
                }
                if (maxIdx != i) { int tmp = result[i]; result[i] = result[maxIdx]; result[maxIdx] = tmp; }
            }
            return topK;
        }

        /// <summary>
        /// Cost of the jump into position edgeIdx, with the same metric as Evaluate.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double GetEdgeCost(Node[] nodes, int edgeIdx, Pnt startPnt, double px, double py, double pz, double jCost)
        {
            return CalcJumpCost(edgeIdx == 0 ? startPnt : nodes[edgeIdx - 1].ExitPoint,
                                 nodes[edgeIdx].EntryPoint,
                                 nodes[edgeIdx].JumpSpeed, nodes[edgeIdx].JumpDelay, nodes[edgeIdx].LaserOnDelay,
                                 px, py, pz, jCost);
        }

        // ==========================================
        //  ESCALATING PERTURBATION KICKS
        //  Guided Kick: block relocate starting near expensive edges
        //  Guided Double-Bridge: expensive-edge gap selection
        //  Both return the affected index ranges for selective DLB marking.
        // ==========================================

        /// <summary>
        /// Guided kick: relocate a block of 2–5 nodes, usually starting near one of the most
        /// expensive jumps, to a random destination taken from the relocation candidates.
        /// </summary>
        private static PerturbResult ApplyGuidedKick(Node[] nodes, Random rnd,
            Pnt startPnt, double px, double py, double pz, double jCost)
        {
            // Arrays of fewer than three nodes are left unchanged and the whole array is reported
            // as affected.
            int n = nodes.Length;
            if (n < 3) return new PerturbResult { RangeALo = 0, RangeAHi = n - 1 };

            int minBlock = 2, maxBlock = Math.Min(5, n - 1);
            if (maxBlock < minBlock) return new PerturbResult { RangeALo = 0, RangeAHi = n - 1 };
            // Block length is uniform in [2, min(5, n-1)].
            int blockLen = rnd.Next(minBlock, maxBlock + 1);

            int src;
            if (rnd.NextDouble() < 0.8)
            {
                if (_expensiveEdges == null || _expensiveEdges.Length < 8)
                    _expensiveEdges = new int[8];
                int expCount = FindExpensiveEdges(nodes, n, startPnt, px, py, pz, jCost, 6, _expensiveEdges);
                if (expCount > 0)
                {
                    // Taking the smaller of two uniform draws favours low slots, where the
                    // costliest edge sits first: with six slots, slot 0 is picked with probability
                    // 1-(5/6)^2, about 0.31.
                    int topK = rnd.Next(expCount);
                    if (expCount > 1)
                        topK = Math.Min(rnd.Next(expCount), rnd.Next(expCount));
                    int edgeIdx = _expensiveEdges[topK];
                    // The block starts up to blockLen-1 positions before the node the expensive
                    // jump leads into, and both clamps keep that node inside the block.
                    src = Math.Max(0, Math.Min(n - blockLen, edgeIdx - rnd.Next(blockLen)));
                }
                else
                {
                    src = rnd.Next(0, n - blockLen + 1);
                }
            }
            else
            {
                src = rnd.Next(0, n - blockLen + 1);
            }

            // Destinations + distance-sorted list
            if (_kickBuf == null || _kickBuf.Length < 6) _kickBuf = new int[6];
            if (_kickStamp == null || _kickStamp.Length < n + 2) _kickStamp = new int[n + 2];
            // No candidate lists are passed, so the destinations are only the front, the end and
            // one step either way.
            int dc = BuildRelocateDestCandidates(src, blockLen, n, null, _kickBuf, _kickStamp, ref _kickGen);

            if (dc == 0) return new PerturbResult { RangeALo = 0, RangeAHi = n - 1 };

            // Uniform random pick from sorted list
            int dest = _kickBuf[rnd.Next(dc)];

            ApplyRelocateBlock(nodes, src, blockLen, dest);

            // RangeA covers the block's former span plus one each side, RangeB its new span plus
            // one each side, placed the same way as ApplyRelocateBlock places it.
            int lo = Math.Max(0, src - 1);
            int hi = Math.Min(n - 1, src + blockLen);
            int dNew = (dest < src) ? dest + 1 : dest - blockLen + 1;
            int lo2 = Math.Max(0, dNew - 1);
            int hi2 = Math.Min(n - 1, dNew + blockLen);
            return new PerturbResult { RangeALo = lo, RangeAHi = hi, RangeBLo = lo2, RangeBHi = hi2, HasRangeB = true };
        }


        /// <summary>
        /// Guided double-bridge: pick gaps that frame one of the highest-cost edges.
        /// Three variants, the selected variant is randomized:
        /// (A) expensive edge is the first cut.
        /// (B) expensive edge is the second cut.
        /// (C) expensive edge is the third cut.
        /// Constraint for restrictGap=true: (gap2-gap1) and (gap3-gap2) ≤ max(1,n/3).
        /// </summary>
        private static PerturbResult ApplyGuidedDoubleBridge(Node[] nodes, Random rnd,
            Pnt startPnt, double px, double py, double pz, double jCost, bool restrictGap)
        {
            int n = nodes.Length;
            // Fallback for small tours
            if (n < 8) return ApplyGuidedKick(nodes, rnd, startPnt, px, py, pz, jCost);

            // Find expensive edges for guided anchoring
            if (_expensiveEdges == null || _expensiveEdges.Length < 8)
                _expensiveEdges = new int[8];
            int expCount = FindExpensiveEdges(nodes, n, startPnt, px, py, pz, jCost, 6, _expensiveEdges);

            int gap1, gap2, gap3;
            // With probability 0.85, when costly edges were found, one of the three cuts is
            // anchored at a costly edge index clamped to [1, n-2]; otherwise the cuts are random,
            // limited in spacing or not.
            if (expCount > 0 && rnd.NextDouble() < 0.85)
            {
                int topK = expCount > 1 ? Math.Min(rnd.Next(expCount), rnd.Next(expCount)) : 0;
                int anchor = _expensiveEdges[topK];
                anchor = Math.Max(1, Math.Min(n - 2, anchor));

                int variant = rnd.Next(3);
                if (variant == 0) // A: anchor is gap1
                {
                    gap1 = anchor;
                    if (restrictGap)
                    {
                        // restrictGap keeps consecutive cuts at most about n/3 apart, so the moved
                        // segments are shorter.
                        int max = Math.Max(1, n / 3);
                        gap2 = gap1 + 1 + rnd.Next(Math.Min(max, n - gap1 - 2));
                        gap3 = gap2 + 1 + rnd.Next(Math.Min(max, n - gap2 - 1));
                    }
                    else
                    {
                        gap2 = rnd.Next(gap1 + 1, n - 1);
                        gap3 = rnd.Next(gap2 + 1, n);
                    }
                }
                else if (variant == 1) // B: anchor is gap2
                {
                    gap2 = anchor;
                    gap1 = rnd.Next(1, gap2);
                    if (restrictGap)
                    {
                        int max = Math.Max(1, n / 3);
                        gap1 = Math.Max(1, gap2 - max + rnd.Next(max));
                        if (gap1 >= gap2) gap1 = Math.Max(1, gap2 - 1);
                        gap3 = gap2 + 1 + rnd.Next(Math.Min(max, n - gap2 - 1));
                    }
                    else
                    {
                        gap3 = rnd.Next(gap2 + 1, n);
                    }
                }
                else // C: anchor is gap3
                {
                    // gap3 of at least 3 leaves room for gap1 and gap2 below it.
                    gap3 = Math.Max(3, anchor);
                    if (restrictGap)
                    {
                        int max = Math.Max(1, n / 3);
                        gap2 = Math.Max(2, gap3 - max + rnd.Next(max));
                        if (gap2 >= gap3) gap2 = gap3 - 1;
                        gap1 = Math.Max(1, gap2 - max + rnd.Next(max));
                        if (gap1 >= gap2) gap1 = Math.Max(1, gap2 - 1);
                    }
                    else
                    {
                        gap2 = rnd.Next(2, gap3);
                        gap1 = rnd.Next(1, gap2);
                    }
                }

                // Clamp each gap independently
                gap1 = Math.Max(1, Math.Min(gap1, n - 3));
                // These clamps restore 1 <= gap1 < gap2 < gap3 <= n-1 whatever the variant
                // produced; with n >= 8 the bounds leave room.
                gap2 = Math.Max(gap1 + 1, Math.Min(gap2, n - 2));
                gap3 = Math.Max(gap2 + 1, Math.Min(gap3, n - 1));
            }
            else if (restrictGap)
            {
                // Context restriction: span ≤ max(1, n/3) between consecutive gaps
                int maxSpan = Math.Max(1, n / 3);
                // Spacing-limited random cuts: each cut lies within maxSpan after the previous
                // one.
                gap1 = rnd.Next(1, n - 2);                                  // [1, n-3]
                int hi2 = Math.Min(n - 2, gap1 + maxSpan);
                gap2 = gap1 + 1 <= hi2 ? rnd.Next(gap1 + 1, hi2 + 1) : gap1 + 1;
                int hi3 = Math.Min(n - 1, gap2 + maxSpan);
                gap3 = gap2 + 1 <= hi3 ? rnd.Next(gap2 + 1, hi3 + 1) : gap2 + 1;
                gap1 = Math.Max(1, Math.Min(gap1, n - 3));
                gap2 = Math.Max(gap1 + 1, Math.Min(gap2, n - 2));
                gap3 = Math.Max(gap2 + 1, Math.Min(gap3, n - 1));
            }
            else
            {
                // Unlimited random cuts: each cut is uniform above the previous one.
                gap1 = rnd.Next(1, n - 2);
                gap2 = rnd.Next(gap1 + 1, n - 1);
                gap3 = rnd.Next(gap2 + 1, n);
            }

            ApplyDoubleBridgeReorder(nodes, gap1, gap2, gap3);

            // View ranges for DLB marking — margins applied at kick sites
            int A = gap1;
            // After reordering to A+D+C+B the three new joins sit at gap1 (D after A), gap1+|D| (C
            // after D) and that plus |C| (B after C). Example: n=8, gaps 2, 4, 6 give joins at 2,
            // 4 and 6.
            int B = gap1 + (n - gap3);
            int C = B + (gap3 - gap2);
            return new PerturbResult
            {
                RangeALo = Math.Max(0, A - 1),
                RangeAHi = Math.Min(n - 1, A + 1),
                RangeBLo = Math.Max(0, Math.Min(B, C) - 1),
                RangeBHi = Math.Min(n - 1, Math.Max(B, C) + 1),
                HasRangeB = true
            };
        }

        /// <summary>
        /// Apply double-bridge: cut at three gap positions and reorder four segments.
        /// A: nodes[0..gap1-1], B: nodes[gap1..gap2-1], C: nodes[gap2..gap3-1], D: nodes[gap3..n-1].
        /// New order: A + D + C + B.
        /// </summary>
        private static void ApplyDoubleBridgeReorder(Node[] nodes, int gap1, int gap2, int gap3)
        {
            // Example: n=8 with gaps 2, 4, 6 splits [0..7] into A=[0,1], B=[2,3], C=[4,5], D=[6,7]
            // and writes [0,1,6,7,4,5,2,3]. The nodes are staged in a per-thread buffer and copied
            // back; no node is flipped and A stays in front.
            int n = nodes.Length;
            // The buffer only ever grows, so it can be longer than n; only its first n slots are
            // used.
            if (_bridgeBuf == null || _bridgeBuf.Length < n) _bridgeBuf = new Node[n];
            Node[] newNodes = _bridgeBuf;
            int idx = 0;

            // A: before gap1
            System.Array.Copy(nodes, 0, newNodes, idx, gap1); idx += gap1;
            // D: after gap3
            int dLen = n - gap3; System.Array.Copy(nodes, gap3, newNodes, idx, dLen); idx += dLen;
            // C: between gap2 and gap3
            int cLen = gap3 - gap2; System.Array.Copy(nodes, gap2, newNodes, idx, cLen); idx += cLen;
            // B: between gap1 and gap2
            int bLen = gap2 - gap1; System.Array.Copy(nodes, gap1, newNodes, idx, bLen);

            System.Array.Copy(newNodes, nodes, n);
        }

        /// <summary>
        /// Enqueue the nodes of the perturbed ranges for re-examination.
        /// </summary>
        private static void MarkDirtyFromPerturb(PerturbResult pr, int n,
            int[] queue, bool[] inDirty, ref int tail, ref int count)
        {
            // Same enqueue rule as the other marking helpers, with both ranges clamped again here.
            int loA = Math.Max(0, pr.RangeALo), hiA = Math.Min(n - 1, pr.RangeAHi);
            for (int k = loA; k <= hiA; k++)
                if (!inDirty[k])
                {
                    queue[tail % n] = k; tail++; count++; inDirty[k] = true;
                }
            if (pr.HasRangeB)
            {
                int loB = Math.Max(0, pr.RangeBLo), hiB = Math.Min(n - 1, pr.RangeBHi);
                for (int k = loB; k <= hiB; k++)
                    if (!inDirty[k])
                    {
                        queue[tail % n] = k; tail++; count++; inDirty[k] = true;
                    }
            }
        }

        // Scratch buffers for kick candidate lists — avoids per-call heap churn
        [ThreadStatic] private static int[] _kickBuf;
        /// <summary>
        /// ThreadStatic fields start null or zero on every thread, which the size checks at each
        /// use handle; callers on different threads get separate buffers.
        /// </summary>
        [ThreadStatic] private static int[] _kickStamp;
        [ThreadStatic] private static int _kickGen;
        [ThreadStatic] private static Node[] _bridgeBuf;
        [ThreadStatic] private static int[] _expensiveEdges; // scratch for top-K selection

        // Perturbation kick: relocate a contiguous block of 2–5 nodes to a new position.
        private static void ApplyKick(Node[] nodes, Random rnd)
        {
            // Unguided form of ApplyGuidedKick: a random block of 2 to 5 nodes from a random start
            // to a random nearby or end destination. It reports no ranges because the restarts
            // that use it rebuild candidates and queue every node.
            int n = nodes.Length;
            if (n < 3) return;

            int minBlock = 2, maxBlock = Math.Min(5, n - 1);
            if (maxBlock < minBlock) return;
            int blockLen = rnd.Next(minBlock, maxBlock + 1);

            int src = rnd.Next(0, n - blockLen + 1);

            if (_kickBuf == null || _kickBuf.Length < 6) _kickBuf = new int[6];
            if (_kickStamp == null || _kickStamp.Length < n + 2) _kickStamp = new int[n + 2];
            int dc = BuildRelocateDestCandidates(src, blockLen, n, null, _kickBuf, _kickStamp, ref _kickGen);

            if (dc == 0) return;

            // Uniform random pick from sorted list
            int dest = _kickBuf[rnd.Next(dc)];

            ApplyRelocateBlock(nodes, src, blockLen, dest);
        }

        /// <summary>
        /// Miniature double-bridge: three cuts with consecutive gaps at most ⌊n/3⌋ apart.
        /// Retries up to 16 times; falls back to a block relocate kick for small tours
        /// or when no valid cut set is found.
        /// ApplyDoubleBridgeReorder swaps segments without reversing any of them.
        /// </summary>
        private static void ApplyMiniDoubleBridgeKick(Node[] nodes, Random rnd)
        {
            int n = nodes.Length;
            // Arrays of fewer than four nodes are left unchanged; four to seven use a block kick
            // instead.
            if (n < 4) return;

            if (n < 8)
            {
                ApplyKick(nodes, rnd);
                return;
            }

            // Each cut lies at most n/3 after the previous one; n=30 allows spans up to 10.
            int maxSpan = Math.Max(1, n / 3);

            for (int attempt = 0; attempt < 16; attempt++)
            {
                int gap1 = rnd.Next(1, n - 2);
                int hi2 = Math.Min(n - 2, gap1 + maxSpan);
                if (gap1 + 1 > hi2) continue;
                int gap2 = rnd.Next(gap1 + 1, hi2 + 1);
                int hi3 = Math.Min(n - 1, gap2 + maxSpan);
                if (gap2 + 1 > hi3) continue;
                int gap3 = rnd.Next(gap2 + 1, hi3 + 1);

                ApplyDoubleBridgeReorder(nodes, gap1, gap2, gap3);
                return;
            }

            ApplyKick(nodes, rnd);
        }

        // Unrestricted random double-bridge; falls back to a block relocate kick for small tours.
        private static void ApplyDoubleBridgeKick(Node[] nodes, Random rnd)
        {
            // Cuts drawn uniformly with 1 <= gap1 < gap2 < gap3 <= n-1.
            int n = nodes.Length;
            if (n < 4) return;

            if (n < 8)
            {
                ApplyKick(nodes, rnd);
                return;
            }

            int gap1 = rnd.Next(1, n - 2);                    // [1, n-3]
            int gap2 = rnd.Next(gap1 + 1, n - 1);              // [gap1+1, n-2]
            int gap3 = rnd.Next(gap2 + 1, n);                  // [gap2+1, n-1]

            ApplyDoubleBridgeReorder(nodes, gap1, gap2, gap3);
        }

        // ==========================================
        //  MINIATURE TABU LOCAL SEARCH
        //  Best-of-sample moves with a short tabu list to break
        //  cycling and reach deeper basins.
        // ==========================================
        private static TabuPhaseResult RunMiniTabu(
            Node[] nodes, Node[] bestNodes, int n,
            double currentCost, double bestCost,
            Pnt startPnt, double px, double py, double pz, double rCost, double jCost,
            int[][] candidates, Random rnd,
            Stopwatch stopwatch, long deadlineMs, int budgetMs)
        {
            // Short tabu walk from the current local optimum: each iteration samples random moves,
            // applies the best allowed one even if it raises the cost, and marks it tabu, which
            // lets the walk leave the basin. Any order better than the incoming best is copied
            // into bestNodes and reported through FoundNewBasin; nodes is left wherever the walk
            // ended. It uses its own tabu table and xorshift stream, seeded once from rnd.
            var result = new TabuPhaseResult { BestCost = bestCost, FoundNewBasin = false, Iterations = 0 };
            if (n < 3) return result;

            // Ends at the phase budget or the round deadline, whichever comes first.
            long phaseDeadline = Math.Min(deadlineMs, stopwatch.ElapsedMilliseconds + budgetMs);

            int tabuSize = NextPow2(Math.Max(256, n * 4));
            int tabuMask = tabuSize - 1;
            var tabu = new long[tabuSize];
            // Tabu tenure: starts at max(3, sqrt(n)), adapts within [3, max(8, n/4)].
            int tabuT = Math.Max(3, (int)Math.Sqrt(n));
            int tabuTenureMin = 3;
            // n=100 starts the tenure at 10 with a cap of 25. Tenure drops by one on each new best
            // and rises by one every 3*tenure iterations counted since the last new best.
            int tabuTenureMax = Math.Max(8, n / 4);
            // Between 20 and 80 sampled moves per iteration, equal to n in between.
            int maxItersPerPhase = Math.Max(20, Math.Min(80, n));
            // Cap on random segment length for reversals: n-1 when n < 200, otherwise 16.
            int mintFit = n < 200 ? n - 1 : 16;

            long tabuIter = 0;
            int noImprove = 0;
            double tabuCost = currentCost;

            uint tabuState = (uint)rnd.Next(1, int.MaxValue);
            long lastPolish = 0;
            while (stopwatch.ElapsedMilliseconds < phaseDeadline)
            {
                tabuIter++;
                int bestMoveType = -1, bestI = -1, bestJ = -1;
                double bestDelta = double.MaxValue;

                for (int trial = 0; trial < maxItersPerPhase; trial++)
                {
                    // The clock is read on trial 0 and every 64th trial.
                    if ((trial & 63) == 0 && stopwatch.ElapsedMilliseconds >= phaseDeadline) break;

                    double rand01 = XorNextDouble(ref tabuState);
                    int moveType, i, j;
                    double delta;

                    // Move mix: 12% flip, 30% swap, 20% segment reversal, 38% single-node
                    // relocate. These type numbers are local to this method and its tabu table.
                    if (rand01 < 0.12)
                    {
                        moveType = 0; i = XorNext(ref tabuState, n);
                        if (nodes[i].IsClosed) continue;
                        j = i;
                        delta = CalcFlipDelta(nodes, i, startPnt, px, py, pz, rCost, jCost);
                    }
                    else if (rand01 < 0.42)
                    {
                        moveType = 1; i = XorNext(ref tabuState, n);
                        int[] cands = candidates != null && i < candidates.Length ? candidates[i] : null;
                        // 85% of swap partners come from i's candidate positions, the rest from
                        // anywhere.
                        if (cands != null && cands.Length > 0 && XorNextDouble(ref tabuState) < 0.85)
                            j = cands[XorNext(ref tabuState, cands.Length)];
                        else
                            j = XorNext(ref tabuState, n);
                        if (i == j) continue;
                        if (i > j) { int t = i; i = j; j = t; }
                        delta = CalcSwapDelta(nodes, i, j, startPnt, px, py, pz, rCost, jCost);
                    }
                    else if (rand01 < 0.62)
                    {
                        // i stays below n-1 so a segment of at least two positions fits; its end
                        // comes from a candidate after i or from i plus a random length.
                        moveType = 2; i = XorNext(ref tabuState, n - 1);
                        int[] cands = candidates != null && i < candidates.Length ? candidates[i] : null;
                        if (cands != null && cands.Length > 0 && XorNextDouble(ref tabuState) < 0.7)
                        {
                            j = cands[XorNext(ref tabuState, cands.Length)];
                            // A candidate at or before i becomes i+1, giving a two-node reversal.
                            if (j <= i) j = Math.Min(n - 1, i + 1);
                        }
                        else
                        {
                            int span = Math.Min(mintFit, n - i);
                            int len = span <= 1 ? 1 : 1 + XorNext(ref tabuState, span);
                            j = i + len;
                        }
                        if (j >= n) j = n - 1;
                        if (i >= j) continue;
                        delta = CalcSegReverseDelta(nodes, i, j, startPnt, px, py, pz, rCost, jCost);
                    }
                    else
                    {
                        moveType = 3; i = XorNext(ref tabuState, n);
                        int[] cands = candidates != null && i < candidates.Length ? candidates[i] : null;
                        if (cands != null && cands.Length > 0 && XorNextDouble(ref tabuState) < 0.85)
                            j = cands[XorNext(ref tabuState, cands.Length)];
                        else
                            j = XorNext(ref tabuState, n + 1) - 1;
                        // j = -1 means the front; j = i and j = i-1 leave the order as it is.
                        if (j == i || j == i - 1 || j < -1 || j >= n) continue;
                        delta = CalcRelocateDelta(nodes, i, j, startPnt, px, py, pz, jCost);
                    }

                    // k is zero, so the tabu key is the move type plus the position pair.
                    int hashIdx = HashMove(moveType, i, j, 0) & tabuMask;
                    bool isTabu = tabu[hashIdx] > tabuIter;
                    // Aspiration: a tabu move is allowed when it would reach below the best cost
                    // of this phase.
                    bool aspiration = isTabu && (tabuCost + delta) < result.BestCost - 1e-9;

                    if ((!isTabu || aspiration) && delta < bestDelta)
                    {
                        bestDelta = delta;
                        bestMoveType = moveType;
                        bestI = i;
                        bestJ = j;
                    }
                }

                // Every sampled move was skipped or tabu; a new iteration samples again.
                if (bestMoveType < 0) continue;

                switch (bestMoveType)
                {
                    case 0: ApplyFlip(ref nodes[bestI]); break;
                    case 1:
                        { var t = nodes[bestI]; nodes[bestI] = nodes[bestJ]; nodes[bestJ] = t; break; }
                    case 2: ApplySegReverse(nodes, bestI, bestJ); break;
                    case 3:
                        {
                            // Single-node relocate matching CalcRelocateDelta: moving toward the
                            // front, nodes dest+1..i-1 shift right one and the node lands at
                            // dest+1; moving toward the end, nodes i+1..dest shift left one and it
                            // lands at dest.
                            var mt = nodes[bestI];
                            if (bestJ < bestI)
                            {
                                Array.Copy(nodes, bestJ + 1, nodes, bestJ + 2, bestI - bestJ - 1);
                                nodes[bestJ + 1] = mt;
                            }
                            else
                            {
                                Array.Copy(nodes, bestI + 1, nodes, bestI, bestJ - bestI);
                                nodes[bestJ] = mt;
                            }
                            break;
                        }
                }

                // tabuCost follows the deltas and is replaced by a full Evaluate every 150
                // iterations and whenever it seems to beat the best.
                tabuCost += bestDelta;

                int idx = HashMove(bestMoveType, bestI, bestJ, 0) & tabuMask;
                // Expires after tabuT more iterations.
                tabu[idx] = tabuIter + tabuT;

                if (tabuIter % 150 == 0)
                {
                    tabuCost = Evaluate(nodes, startPnt, px, py, pz, rCost, jCost);
                }

                if (tabuCost < result.BestCost - 1e-6)
                {
                    // An apparent improvement is confirmed with an exact cost before nodes is
                    // copied into bestNodes.
                    double polished = Evaluate(nodes, startPnt, px, py, pz, rCost, jCost);
                    tabuCost = polished;
                    if (polished < result.BestCost - 1e-6)
                    {
                        result.BestCost = polished;
                        Array.Copy(nodes, bestNodes, n);
                        result.FoundNewBasin = true;
                        noImprove = 0;
                        tabuT = Math.Max(tabuTenureMin, tabuT - 1);

                        // Grant a small local polish window after a new best (5–20 ms)
                        long nowMs = stopwatch.ElapsedMilliseconds;
                        long remaining = phaseDeadline - nowMs;
                        // Polish window of a third of the phase time left, clamped to 5 to 20 ms;
                        // once it passes the phase ends, so the caller can resume descent from the
                        // new best.
                        long polishMs = Math.Max(5, Math.Min(20, remaining / 3));
                        lastPolish = Math.Min(phaseDeadline, nowMs + polishMs);
                    }
                }

                noImprove++;
                // lastPolish is zero until the first new best, so the window only applies after
                // one.
                if (lastPolish > 0 && stopwatch.ElapsedMilliseconds >= lastPolish) break;
                // Stagnation lengthens the tenure one step at a time, up to tabuTenureMax.
                if (noImprove > 0 && noImprove % (tabuT * 3) == 0)
                    tabuT = Math.Min(tabuTenureMax, tabuT + 1);
            }

            result.Iterations = (int)tabuIter;
            return result;
        }
    }
}
