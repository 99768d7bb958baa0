/*
 * Orders laser tracks to shorten the travel between them, using simulated annealing over an array
 * of lightweight node copies. Optimize filters the tracks, copies them into nodes, orients open
 * tracks greedily, then keeps applying random flip, swap, segment-reverse and relocate moves until
 * the time limit runs out. Each move is priced by a local delta function and is then kept or
 * undone. Candidate neighbour lists steer move partners toward nearby tracks, and the best
 * arrangement seen is saved as a snapshot. The best order is then turned back into tracks,
 * reversing point lists and rotating the seam of closed tracks where needed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics;
namespace TELVIBEX.Core.Laser
{
    public static class SAPathOptimizer
    {
        /// <summary>
        /// Tags the move just applied so that the rejection branch knows which inverse to run.
        /// </summary>
        private enum MoveType : byte { Flip, Swap, SegReverse, Relocate }
        /// <summary>
        /// Node is a value type, so Array.Copy between nodes and bestNodes makes independent
        /// snapshots of positions, endpoints and flags; only the Points array reference is shared.
        /// </summary>
        struct Node
        {
            /// <summary>
            /// Index into the filtered list valid, not into the caller's tracks, because tracks
            /// with no points are dropped first.
            /// </summary>
            public int OriginalIndex;
            /// <summary>
            /// Start and End are swapped by FlipNode, so Start is always the current entry and End
            /// the current exit, whatever the orientation.
            /// </summary>
            public Occt.Pnt Start;
            public Occt.Pnt End;
            public Occt.Pnt[] Points;
            public bool IsClosed;
            /// <summary>
            /// Compared at output time against the source track's flag; a mismatch means the point
            /// list must be emitted reversed.
            /// </summary>
            public bool IsReversed;
            public double JumpSpeed;
            public double JumpDelay;
            public double MarkDelay;
            public double LaserOnDelay;
            /// <summary>
            /// Entry and exit simply alias Start and End; closed tracks are never flipped here, so
            /// theirs keep the original first and last points.
            /// </summary>
            public Occt.Pnt EntryPoint { get => Start; }
            public Occt.Pnt ExitPoint { get => End; }
        }
        /// <summary>
        /// Returns null for null input and the filtered list unchanged when fewer than two tracks
        /// have points. Otherwise it returns every valid track once in the optimised order, as the
        /// same objects unless a reversal or seam rotation forced a clone. penX, penY and penZ
        /// scale each axis of every distance, reverseCost is charged per reversed open track, and
        /// jumpCostParam is added to every jump.
        /// </summary>
        public static List<LaserTrack> Optimize(
            List<LaserTrack> tracks, int timeLimitMs, Occt.Pnt startPnt,
            double penX = 1.0, double penY = 1.0, double penZ = 1.0,
            double reverseCost = 0.0, double jumpCostParam = 0.0)
        {
            if (tracks == null) return tracks;
            var valid = new List<LaserTrack>(tracks.Count);
            foreach (var t in tracks)
                if (t?.Points != null && t.Points.Count > 0) valid.Add(t);
            if (valid.Count < 2) return valid;
            int n = valid.Count;
            var nodes = new Node[n];
            for (int i = 0; i < n; i++)
            {
                var t = valid[i];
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
            double rCost = reverseCost;
            double jCost = jumpCostParam;
            var sw = Stopwatch.StartNew();
            // A fixed seed repeats the same random sequence on every run, but how many moves are
            // tried still depends on elapsed time.
            var rng = new Random(42);
            // Gives the annealing a better starting point by orienting open tracks one at a time
            // before any reordering.
            GreedyFlipAll(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);
            // Candidate count grows with the square root of n and is clamped to 6..24: n=16 gives
            // 2.5*4=10, n=4 gives 5 raised to 6, n=100 gives 25 lowered to 24.
            int k = Math.Max(6, Math.Min(24, (int)(2.5 * Math.Sqrt(n))));
            int[][] cand = BuildCandidateList(nodes, n, k, penX, penY, penZ);
            double currentScore = Evaluate(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);
            double bestScore = currentScore;
            var bestNodes = new Node[n];
            Array.Copy(nodes, bestNodes, n);

            // The starting temperature is 3% of the initial cost, so a move that worsens cost by
            // T0 is first accepted with probability e^-1, about 0.37.
            double T0 = Math.Max(1e-6, currentScore * 0.03);
            double T = T0;
            double Tmin = Math.Max(1e-15, currentScore * 1e-6);
            // Cooling factor per iteration; at 0.9997 the temperature falls to about 74% after
            // 1000 iterations. It is tuned below from the acceptance rate.
            double alpha = 0.9997;
            // Longest random segment for the reverse move: the whole array below 200 tracks (n=50
            // gives 49), otherwise 20.
            int win = Math.Min(n - 1, n < 200 ? n - 1 : 20);
            long iter = 0, lastImp = 0;
            int reheat = 0, acceptWin = 0, windowMoves = 0, totalWin = 0, sinceEval = 0;

            while (sw.ElapsedMilliseconds < timeLimitMs)
            {
                iter++;
                double delta;
                MoveType mt;
                int a = 0, b = 0;
                // The roll splits moves into Flip 15%, Swap 30%, SegReverse 25% and Relocate 30%.
                // Every move is applied before the accept test, so a rejected move must be undone
                // below.
                double roll = rng.NextDouble();
                if (roll < 0.15)
                {
                    mt = MoveType.Flip;
                    a = rng.Next(n);
                    // Closed tracks are never flipped; their seam is chosen only at output time.
                    if (nodes[a].IsClosed) continue;
                    delta = CalcFlipDelta(nodes, a, n, startPnt, penX, penY, penZ, rCost, jCost);
                    FlipNode(ref nodes[a]);
                }
                else if (roll < 0.45)
                {
                    mt = MoveType.Swap;
                    a = rng.Next(n);
                    var cl = cand[a];
                    // 80% of swaps pair a with one of its nearest candidates. The candidate
                    // entries are array positions recorded when the list was built.
                    if (cl.Length > 0 && rng.NextDouble() < 0.8) b = cl[rng.Next(cl.Length)];
                    else b = rng.Next(n);
                    if (a == b) continue;
                    // Sorting the pair keeps i < j for CalcSwapDelta, whose adjacent-pair
                    // correction checks only j == i + 1.
                    if (a > b) { int tmp = a; a = b; b = tmp; }
                    delta = CalcSwapDelta(nodes, a, b, n, startPnt, penX, penY, penZ, rCost, jCost);
                    var tmpN = nodes[a]; nodes[a] = nodes[b]; nodes[b] = tmpN;
                }
                else if (roll < 0.7)
                {
                    mt = MoveType.SegReverse;
                    // a is drawn from 0..n-2 so that a segment of at least two nodes fits after
                    // it.
                    a = rng.Next(n - 1);
                    var cl = cand[a];
                    if (cl.Length > 0 && rng.NextDouble() < 0.7)
                    {
                        b = cl[rng.Next(cl.Length)];
                        // A candidate at or before a is pushed to a+1 and clamped to n-1, giving a
                        // valid segment [a, b].
                        if (b <= a) b = a + 1;
                        if (b >= n) b = n - 1;
                    }
                    else
                    {
                        // The random length is 1..min(win, n-a); b is clamped to the last index,
                        // so a segment may end up shorter.
                        int len = rng.Next(1, Math.Min(win, n - a) + 1);
                        b = a + len;
                        if (b >= n) b = n - 1;
                    }
                    if (a >= b) continue;
                    delta = CalcSegReverseDelta(nodes, a, b, n, startPnt, penX, penY, penZ, rCost, jCost);
                    ApplySegmentReverse(nodes, a, b);
                }
                else
                {
                    mt = MoveType.Relocate;
                    a = rng.Next(n);
                    var cl = cand[a];
                    if (cl.Length > 0 && rng.NextDouble() < 0.8) b = cl[rng.Next(cl.Length)];
                    else b = rng.Next(n + 1) - 1;
                    if ((b >= a && b <= a) || b == a - 1 || b < -1 || b >= n) continue;
                    delta = CalcRelocateDelta(nodes, a, b, n, startPnt, penX, penY, penZ, rCost, jCost);
                    ApplyRelocate(nodes, n, a, b);
                }
                windowMoves++;

                bool accept;
                // Strict improvements beyond a 1e-9 tolerance are always accepted; other moves
                // follow the Metropolis rule exp(-delta/T).
                if (delta < -1e-9)
                {
                    accept = true;
                    acceptWin++;
                    totalWin++;
                }
                else
                {
                    double p = Math.Exp(-delta / Math.Max(T, 1e-15));
                    accept = rng.NextDouble() < p;
                    if (accept)
                    {
                        acceptWin++;
                        totalWin++;
                    }
                }

                if (accept)
                {
                    // The running score is updated only from deltas, which saves a full evaluation
                    // per move; sinceEval counts how many such updates have built up.
                    currentScore += delta;
                    sinceEval++;
                }
                else
                {
                    // Flip, swap and segment reverse are their own inverses, so reapplying them
                    // restores the array; relocate needs a matching inverse move.
                    switch (mt)
                    {
                        case MoveType.Flip: FlipNode(ref nodes[a]); break;
                        case MoveType.Swap:
                            var tt = nodes[a]; nodes[a] = nodes[b]; nodes[b] = tt; break;
                        case MoveType.SegReverse: ApplySegmentReverse(nodes, a, b); break;
                        case MoveType.Relocate: UndoRelocate(nodes, n, a, b); break;
                    }
                }

                // Every 500 moves the acceptance ratio tunes the cooling: above 45% alpha drops by
                // 0.0002, but not below 0.999, to cool faster. Below 15% it rises by 0.0001, up to
                // 0.99999.
                if (windowMoves >= 500)
                {
                    double ar = (double)totalWin / windowMoves;
                    if (ar > 0.45) alpha = Math.Max(0.999, alpha - 0.0002);
                    else if (ar < 0.15) alpha = Math.Min(0.99999, alpha + 0.0001);
                    totalWin = 0; windowMoves = 0;
                }

                T *= alpha;

                // After 300 accepted moves the score is rebuilt from the full tour so that small
                // delta errors cannot build up.
                if (sinceEval >= 300)
                {
                    currentScore = Evaluate(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);
                    sinceEval = 0;
                }

                // An apparent new best is checked against an exact evaluation before it is saved,
                // so a wrong delta cannot store a worse tour as the best.
                if (currentScore < bestScore - 1e-9)
                {
                    double exact = Evaluate(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);
                    currentScore = exact;
                    sinceEval = 0;
                    if (exact < bestScore - 1e-9)
                    {
                        bestScore = exact;
                        Array.Copy(nodes, bestNodes, n);
                        lastImp = iter;
                    }
                }

                long stag = iter - lastImp;
                // After each stretch of 6000 iterations without improvement, once T is below 0.5%
                // of T0, the search restarts from the best tour at 15% of T0.
                if (stag > 0 && stag % 6000 == 0 && T < T0 * 0.005)
                {
                    Array.Copy(bestNodes, nodes, n);
                    currentScore = bestScore;
                    T = T0 * 0.15;
                    reheat++;
                    // Candidate lists hold array positions, so they are rebuilt for the restored
                    // order.
                    cand = BuildCandidateList(nodes, n, k, penX, penY, penZ);
                }
            }

            var outList = new List<LaserTrack>(n);
            var curPos = startPnt;
            int flipped = 0;
            for (int i = 0; i < n; i++)
            {
                var node = bestNodes[i];
                var orig = valid[node.OriginalIndex];
                // Always restore the point sequence from this immutable source.
                LaserTrack lt = orig;
                // Flags match after an even number of flips, so the source track is reused without
                // copying.
                if (node.IsReversed != orig.IsReversed)
                {
                    var reversed = CloneTrack(orig);
                    reversed.Points.Reverse();
                    reversed.IsReversed = node.IsReversed;
                    lt = reversed;
                }
                if (node.IsClosed)
                {
                    bool hasNext = i < n - 1;
                    // For the last track nextEntry is only a placeholder; hasNext false makes
                    // RebaseScore ignore it.
                    var nextEntry = hasNext ? bestNodes[i + 1].EntryPoint : curPos;
                    // The seam is chosen from the actual previous exit point curPos, not from the
                    // node's stored endpoint.
                    var rebased = RebaseClosedTrack(lt, curPos, hasNext, nextEntry, penX, penY, penZ);
                    if (!ReferenceEquals(rebased, lt)) flipped++;
                    lt = rebased;
                }
                outList.Add(lt);
                if (lt.Points != null && lt.Points.Count > 0)
                {
                    // curPos follows the emitted geometry, so a rotated seam shifts the entry
                    // point used for the next closed track.
                    curPos = lt.Points[lt.Points.Count - 1];
                    // The output geometry can change the represented path, for
                    // example rotating a closed polygon's seam.  Keep the search
                    // node consistent with the emitted track before the final
                    // diagnostic scores it.
                    node.Start = lt.Points[0];
                    node.End = curPos;
                    node.IsReversed = lt.IsReversed;
                    bestNodes[i] = node;
                }
            }
            sw.Stop();
            // Rescores the tour after endpoints were synced to the emitted tracks, so the number
            // reflects the real output.
            bestScore = Evaluate(bestNodes, n, startPnt, penX, penY, penZ, rCost, jCost);
            return outList;
        }

        /// <summary>
        /// Makes one left-to-right pass and keeps a flip only if it strictly lowers the local cost
        /// (ties are reverted). Later tracks are judged against earlier tracks' chosen exits.
        /// </summary>
        static void GreedyFlipAll(Node[] nodes, int n, Occt.Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            for (int i = 0; i < n; i++)
            {
                if (nodes[i].IsClosed) continue;
                double before = GetLocalCost(nodes, i, n, startPnt, px, py, pz, rCost, jCost);
                FlipNode(ref nodes[i]);
                double after = GetLocalCost(nodes, i, n, startPnt, px, py, pz, rCost, jCost);
                if (after >= before) FlipNode(ref nodes[i]);
            }
        }

        /// <summary>
        /// Prices a flip without changing the array. The track is entered at its old End and left
        /// at its old Start, and the reversal penalty follows the toggled flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static double CalcFlipDelta(Node[] nodes, int i, int n, Occt.Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            double oldCost = GetLocalCost(nodes, i, n, startPnt, px, py, pz, rCost, jCost);
            var entry = (i == 0) ? startPnt : nodes[i - 1].ExitPoint;
            var exit = nodes[i].End;
            var newEntry = nodes[i].Start;
            bool isRev = !nodes[i].IsReversed;
            double newCost = CalcJump(entry, exit, px, py, pz, jCost);
            if (i < n - 1)
                newCost += CalcJump(newEntry, nodes[i + 1].EntryPoint, px, py, pz, jCost);
            // Closed tracks never reach here from the main loop, but the check keeps the penalty
            // rule the same as in Evaluate.
            if (isRev && !nodes[i].IsClosed) newCost += rCost;
            return newCost - oldCost;
        }

        /// <summary>
        /// Swaps the two nodes in place, measures local costs, then swaps them back, so the array
        /// is unchanged on return. Requires i &lt; j.
        /// </summary>
        static double CalcSwapDelta(Node[] nodes, int i, int j, int n, Occt.Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            double oldCost = GetLocalCost(nodes, i, n, startPnt, px, py, pz, rCost, jCost)
                           + GetLocalCost(nodes, j, n, startPnt, px, py, pz, rCost, jCost);
            // For adjacent nodes the shared jump i to j appears in both local costs; subtracting
            // one copy keeps it from being counted twice.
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
        /// Prices reversing nodes i..j as a block without moving them. Old cost counts the two
        /// boundary jumps, the inner jumps and the reversal penalties.
        /// </summary>
        static double CalcSegReverseDelta(Node[] nodes, int i, int j, int n, Occt.Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            var oldEntry = (i == 0) ? startPnt : nodes[i - 1].ExitPoint;
            double oldCost = CalcJump(oldEntry, nodes[i].EntryPoint, px, py, pz, jCost);
            if (j < n - 1) oldCost += CalcJump(nodes[j].ExitPoint, nodes[j + 1].EntryPoint, px, py, pz, jCost);
            for (int k = i; k <= j; k++) if (nodes[k].IsReversed && !nodes[k].IsClosed) oldCost += rCost;
            // After reversal the old node j comes first and, if open, is entered at its former
            // End; closed nodes keep their entry.
            var newStartPnt = nodes[j].IsClosed ? nodes[j].EntryPoint : nodes[j].End;
            double newCost = CalcJump(oldEntry, newStartPnt, px, py, pz, jCost);
            if (j < n - 1)
            {
                var newEndPnt = nodes[i].IsClosed ? nodes[i].ExitPoint : nodes[i].Start;
                newCost += CalcJump(newEndPnt, nodes[j + 1].EntryPoint, px, py, pz, jCost);
            }
            for (int k = i; k <= j; k++)
            {
                bool newRev = !nodes[k].IsReversed;
                // Closed nodes keep their flag because ApplySegmentReverse does not flip them.
                if (nodes[k].IsClosed) newRev = nodes[k].IsReversed;
                if (newRev && !nodes[k].IsClosed) newCost += rCost;
            }
            for (int k = i; k < j; k++) oldCost += CalcJump(nodes[k].ExitPoint, nodes[k + 1].EntryPoint, px, py, pz, jCost);
            // New inner jumps run backward through the old order: each old node k, now flipped,
            // exits at its former Start toward old node k-1.
            for (int k = j; k > i; k--)
            {
                var eOut = nodes[k].IsClosed ? nodes[k].ExitPoint : nodes[k].Start;
                var eInThis = nodes[k - 1].IsClosed ? nodes[k - 1].EntryPoint : nodes[k - 1].End;
                newCost += CalcJump(eOut, eInThis, px, py, pz, jCost);
            }
            return newCost - oldCost;
        }

        /// <summary>
        /// Prices moving the node at src to just after position dest, where -1 means the front, as
        /// removal gain plus insertion cost.
        /// </summary>
        static double CalcRelocateDelta(Node[] nodes, int src, int dest, int n,
            Occt.Pnt startPnt, double px, double py, double pz, double rCost, double jCost)
        {
            if (dest >= src && dest <= src) return 0;
            if (dest == src - 1) return 0;
            ref var sNode = ref nodes[src];
            var prevPos = (src == 0) ? startPnt : nodes[src - 1].ExitPoint;
            // Removal drops the jumps into and out of src and, if a node follows, adds a direct
            // jump from src's predecessor to it.
            double removeGain = -CalcJump(prevPos, sNode.EntryPoint, px, py, pz, jCost);
            if (src < n - 1)
            {
                removeGain -= CalcJump(sNode.ExitPoint, nodes[src + 1].EntryPoint, px, py, pz, jCost);
                removeGain += CalcJump(prevPos, nodes[src + 1].EntryPoint, px, py, pz, jCost);
            }
            int pAfter = dest;
            // For a destination after src, positions past src shift left once it is removed, so
            // pAfter is corrected by one.
            if (dest > src) pAfter--;
            Occt.Pnt posBefore;
            if (pAfter == -1) posBefore = startPnt;
            else if (pAfter < src) posBefore = nodes[pAfter].ExitPoint;
            else posBefore = nodes[pAfter + 1].ExitPoint;
            double insertCost = CalcJump(posBefore, sNode.EntryPoint, px, py, pz, jCost);
            int origNextAfter = (dest < src) ? dest + 1 : dest + 1;
            if (origNextAfter == src) origNextAfter = src + 1;
            if (origNextAfter >= 0 && origNextAfter < n && origNextAfter != src)
            {
                insertCost -= CalcJump(posBefore, nodes[origNextAfter].EntryPoint, px, py, pz, jCost);
                insertCost += CalcJump(sNode.ExitPoint, nodes[origNextAfter].EntryPoint, px, py, pz, jCost);
            }
            return removeGain + insertCost;
        }

        /// <summary>
        /// Builds the relocate that puts the node back. Forward to dest &lt; src leaves it at
        /// dest+1, moved back after originalSrc; forward to dest &gt; src leaves it at dest, moved
        /// back after originalSrc-1.
        /// </summary>
        static void UndoRelocate(Node[] nodes, int n, int originalSrc, int originalDest)
        {
            int backSrc, backDest;
            if (originalDest < originalSrc) { backSrc = originalDest + 1; backDest = originalSrc; }
            else { backSrc = originalDest; backDest = originalSrc - 1; }
            ApplyRelocate(nodes, n, backSrc, backDest);
        }

        /// <summary>
        /// For each node, lists the positions of its k nearest other nodes by MinNodeDist, nearest
        /// first, in O(n² log n) time; with n=1 or k&lt;=0 every list is empty.
        /// </summary>
        static int[][] BuildCandidateList(Node[] nodes, int n, int k, double px, double py, double pz)
        {
            var cand = new int[n][];
            int kk = Math.Min(k, n - 1);
            if (kk <= 0)
            {
                for (int i = 0; i < n; i++) cand[i] = Array.Empty<int>();
                return cand;
            }
            var tmp = new (double d, int id)[n];
            for (int i = 0; i < n; i++)
            {
                int m = 0;
                for (int j = 0; j < n; j++)
                {
                    if (j == i) continue;
                    double d = MinNodeDist(nodes[i], nodes[j], px, py, pz);
                    tmp[m++] = (d, j);
                }
                Array.Sort(tmp, 0, m, Comparer<(double d, int id)>.Create((x, y) => x.d.CompareTo(y.d)));
                int take = Math.Min(kk, m);
                cand[i] = new int[take];
                for (int t = 0; t < take; t++) cand[i][t] = tmp[t].id;
            }
            return cand;
        }

        /// <summary>
        /// Takes the smallest squared distance over all four endpoint pairings, so the neighbour
        /// choice stays valid whichever way either track is flipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static double MinNodeDist(in Node a, in Node b, double px, double py, double pz)
        {
            double d1 = DistSq(a.End, b.Start, px, py, pz);
            double d2 = DistSq(a.End, b.End, px, py, pz);
            if (d2 < d1) d1 = d2;
            double d3 = DistSq(a.Start, b.Start, px, py, pz);
            if (d3 < d1) d1 = d3;
            double d4 = DistSq(a.Start, b.End, px, py, pz);
            if (d4 < d1) d1 = d4;
            return d1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void FlipNode(ref Node node)
        {
            var t = node.Start; node.Start = node.End; node.End = t;
            node.IsReversed = !node.IsReversed;
        }

        /// <summary>
        /// Reverses the slice in place, then flips each open node so that the block runs backward;
        /// closed nodes are only moved.
        /// </summary>
        static void ApplySegmentReverse(Node[] nodes, int i, int j)
        {
            Array.Reverse(nodes, i, j - i + 1);
            for (int k = i; k <= j; k++) if (!nodes[k].IsClosed) FlipNode(ref nodes[k]);
        }

        /// <summary>
        /// Inserts the node from src right after position dest, with -1 meaning the front.
        /// Out-of-range input is ignored. Example src=5, dest=1: slots 2..4 shift right and the
        /// node lands at 2; src=1, dest=4: slots 2..4 shift left and the node lands at 4.
        /// </summary>
        static void ApplyRelocate(Node[] nodes, int n, int src, int dest)
        {
            if (src < 0 || src >= n || dest < -1 || dest >= n) return;
            var temp = nodes[src];
            if (dest < src)
            {
                int start = dest + 1;
                int shift = src - start;
                if (shift > 0) Array.Copy(nodes, start, nodes, start + 1, shift);
                nodes[start] = temp;
            }
            else
            {
                int shift = dest - src;
                if (shift > 0) Array.Copy(nodes, src + 1, nodes, src, shift);
                nodes[dest] = temp;
            }
        }

        /// <summary>
        /// Full tour cost: a jump from startPnt into each track's entry, chained exit to entry,
        /// plus reverseCost for each reversed open track. Time spent marking is not included.
        /// </summary>
        static double Evaluate(Node[] nodes, int n, Occt.Pnt startPnt, double px, double py,
            double pz, double rCost, double jCost)
        {
            double cost = 0;
            Occt.Pnt curPos = startPnt;
            for (int i = 0; i < n; i++)
            {
                ref Node node = ref nodes[i];
                cost += CalcJump(curPos, node.EntryPoint, px, py, pz, jCost);
                if (node.IsReversed && !node.IsClosed) cost += rCost;
                curPos = node.ExitPoint;
            }
            return cost;
        }

        /// <summary>
        /// Cost of the jumps into and out of node i plus its reversal penalty; deltas compare this
        /// before and after a change near i.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static double GetLocalCost(Node[] nodes, int i, int n, Occt.Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            double cost = 0;
            var prevPos = (i == 0) ? startPnt : nodes[i - 1].ExitPoint;
            cost += CalcJump(prevPos, nodes[i].EntryPoint, px, py, pz, jCost);
            if (i < n - 1) cost += CalcJump(nodes[i].ExitPoint, nodes[i + 1].EntryPoint, px, py, pz, jCost);
            if (nodes[i].IsReversed && !nodes[i].IsClosed) cost += rCost;
            return cost;
        }

        /// <summary>
        /// Scaled straight-line distance plus a fixed cost per jump. Example: (0,0,0) to (3,4,0)
        /// with unit penalties and jCost 2 gives 5+2=7; with penX 2 it gives sqrt(36+16)+2, about
        /// 9.21.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static double CalcJump(Occt.Pnt p1, Occt.Pnt p2, double px, double py, double pz, double jCost)
        {
            double dx = (p2.X - p1.X) * px, dy = (p2.Y - p1.Y) * py, dz = (p2.Z - p1.Z) * pz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) + jCost;
        }

        /// <summary>
        /// Squared scaled distance, used only for ranking, where skipping the square root keeps the
        /// order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static double DistSq(Occt.Pnt a, Occt.Pnt b, double px, double py, double pz)
        {
            double dx = (a.X - b.X) * px, dy = (a.Y - b.Y) * py, dz = (a.Z - b.Z) * pz;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Picks which vertex of a closed track to start from so that the jump in and the jump out
        /// are short. Tracks with fewer than three points, or open tracks, come back unchanged. If
        /// the best start is 0 the same instance is returned, so callers can detect a change with
        /// ReferenceEquals.
        /// </summary>
        static LaserTrack RebaseClosedTrack(
            LaserTrack track,
            Occt.Pnt prevPos,
            bool hasNext,
            Occt.Pnt nextEntry,
            double px,
            double py,
            double pz)
        {
            if (track?.Points == null || !track.IsClosed || track.Points.Count < 3)
                return track;

            var pts = track.Points;
            int count = pts.Count;
            double closeX = pts[0].X - pts[count - 1].X;
            double closeY = pts[0].Y - pts[count - 1].Y;
            double closeZ = pts[0].Z - pts[count - 1].Z;
            // A last point within 1e-9 of the first counts as a repeated closing point, which is
            // left out of the ring and added again after rotation.
            bool hasDuplicateClosure = closeX * closeX + closeY * closeY + closeZ * closeZ <= 1e-18;
            int ringCount = hasDuplicateClosure ? count - 1 : count;
            if (ringCount < 2) return track;

            int bestStart = 0;
            double bestScore = RebaseScore(pts, ringCount, 0, prevPos, hasNext, nextEntry, px, py, pz);
            for (int start = 1; start < ringCount; start++)
            {
                double score = RebaseScore(pts, ringCount, start, prevPos, hasNext, nextEntry, px, py, pz);
                // A new start must win by more than 1e-12, so on ties the earlier index, and start
                // 0 in particular, is kept.
                if (score < bestScore - 1e-12)
                {
                    bestScore = score;
                    bestStart = start;
                }
            }
            if (bestStart == 0) return track;

            var clone = CloneTrack(track);
            var rotated = new List<Occt.Pnt>(count);
            // Rotation example: ring A,B,C,D with a repeated closing A and bestStart 2 gives
            // C,D,A,B followed by C.
            for (int i = 0; i < ringCount; i++)
                rotated.Add(pts[(bestStart + i) % ringCount]);
            if (hasDuplicateClosure) rotated.Add(rotated[0]);
            clone.Points = rotated;
            return clone;
        }

        /// <summary>
        /// Scores a candidate start as squared distance from the previous position plus, when a
        /// next track exists, squared distance from the exit to its entry; squaring makes one long
        /// jump weigh more than two short ones.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static double RebaseScore(
            List<Occt.Pnt> pts,
            int ring,
            int start,
            Occt.Pnt prev,
            bool hasNext,
            Occt.Pnt next,
            double px,
            double py,
            double pz)
        {
            var pt = pts[start];
            double dx = (prev.X - pt.X) * px;
            double dy = (prev.Y - pt.Y) * py;
            double dz = (prev.Z - pt.Z) * pz;
            double score = dx * dx + dy * dy + dz * dz;
            if (hasNext)
            {
                // A ring shorter than pts repeats its first point, so it exits at start. Otherwise
                // the exit is the point just before start: start 0 of a 5-point ring exits at index 4.
                var exit = pts[ring < pts.Count ? start : (start + ring - 1) % ring];
                dx = (exit.X - next.X) * px;
                dy = (exit.Y - next.Y) * py;
                dz = (exit.Z - next.Z) * pz;
                score += dx * dx + dy * dy + dz * dz;
            }
            return score;
        }

        /// <summary>
        /// Copies the listed settings and makes a new point list, so reversing or rotating the
        /// clone's points leaves the source track unchanged.
        /// </summary>
        static LaserTrack CloneTrack(LaserTrack src) => new LaserTrack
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
            Points = new List<Occt.Pnt>(src.Points)
        };
    }
}
