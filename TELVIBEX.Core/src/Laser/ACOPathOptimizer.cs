/*
 * Orders laser tracks to cut weighted travel between them, using an ant colony search that runs
 * until a time limit. Optimize reduces each usable track to its two endpoints and builds
 * nearest-neighbour candidate lists with cached heuristic values and per-edge pheromone. It then
 * repeatedly lets ants build tours, improves each round's best tour with a windowed swap search,
 * and updates pheromone within min/max bounds. A tour is a node order plus a per-position flip
 * flag that says whether an open track is entered at its end. BuildResult turns the best tour into
 * output tracks, reversing flipped tracks on copies and rotating closed tracks to start near the
 * previous exit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// Ant colony TSP optimizer for laser track ordering.
    /// 
    /// Key optimizations:
    /// 1. SIFT-DOWN k-nearest (no O(k) insertion sort / array shift);
    /// 2. candidate / eta^beta / pheromone caches;
    /// 3. inline distance helpers;
    /// 4. exact closed-track rebasing before contour output.
    /// </summary>
    public static class ACOPathOptimizer
    {
        /// <summary>
        /// Endpoint summary of one valid track; OriginalIndex indexes validTracks, not the caller's
        /// list, because it is set from the filtered position.
        /// </summary>
        private struct NodeInfo
        {
            public int OriginalIndex;
            /// <summary>
            /// First and last points of the track's point list as given; flips only choose which
            /// one is the entry, and the nodes array is not changed after setup.
            /// </summary>
            public Pnt Start;
            public Pnt End;
            public bool IsClosed;
            /// <summary>
            /// Copied from the track; an open track pays the reverse cost in EvaluateTour whenever
            /// this flag and the tour's flip flag differ.
            /// </summary>
            public bool IsReversed;
        }

        /// <summary>
        /// Returns null for null input, and the filtered list when fewer than two tracks have
        /// points. Otherwise it searches until timeLimitMs elapses. jumpCostParam is added to every
        /// jump, and reverseCost to each open track run against its stored direction.
        /// </summary>
        public static List<LaserTrack> Optimize(
            List<LaserTrack> tracks,
            int timeLimitMs,
            Pnt startPnt,
            double penX = 1.0, double penY = 1.0, double penZ = 1.0,
            double reverseCost = 0.0, double jumpCostParam = 0.0)
        {
            if (tracks == null) return tracks;
            List<LaserTrack> validTracks = new(tracks.Count);
            for (int i = 0; i < tracks.Count; i++)
            {
                LaserTrack t = tracks[i];
                // Tracks that are null or have no points are dropped here and do not appear in the
                // result.
                if (t?.Points != null && t.Points.Count > 0)
                    validTracks.Add(t);
            }
            if (validTracks.Count < 2) return validTracks;

            int n = validTracks.Count;
            var nodes = new NodeInfo[n];
            for (int i = 0; i < n; i++)
            {
                LaserTrack t = validTracks[i];
                nodes[i] = new NodeInfo
                {
                    OriginalIndex = i,
                    Start = t.Points[0],
                    End = t.Points[t.Points.Count - 1],
                    IsClosed = t.IsClosed,
                    IsReversed = t.IsReversed
                };
            }

            double reverseCostLocal = reverseCost;
            double jumpCost = jumpCostParam;

            // Twelve ants below 100 tracks and eight otherwise; the outer Max/Min keep the count
            // within 5..25.
            int antCount = Math.Max(5, Math.Min(25, n < 100 ? 12 : 8));
            double beta = 2.5;
            double rho = 0.12;
            // Candidate count grows with the square root of n: n = 16 gives 10, n = 100 gives 25
            // clamped to 24, and n = 4 gives 5 raised to 6, which BuildCandidateList later caps at
            // n - 1 = 3.
            int k = Math.Max(6, Math.Min(24, (int)(2.5 * Math.Sqrt(n))));
            // A fixed seed makes the random choices repeat for the same input, though how many
            // iterations run still depends on elapsed time.
            Random rng = new(42);

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            int[][] candidates = BuildCandidateList(nodes, n, k, penX, penY, penZ);
            // Per-slot caches for each candidate: jump distance including jumpCost, and eta^beta
            // with eta = 1/(d + 1e-8). For d = 2 and beta 2.5, eta 0.5 gives 0.25 * sqrt(0.5) ≈
            // 0.177.
            var candDist = new double[n][];
            double[][] candEtaBeta = new double[n][];
            // reverseCandIdx[i][j] is j's slot in i's candidate list, or -1 when j is not a
            // candidate; DepositTour uses it to find the pheromone cell for a tour edge. It holds
            // n*n ints.
            int[][] reverseCandIdx = new int[n][];
            for (int i = 0; i < n; i++)
            {
                int[] ci = candidates[i];
                candDist[i] = new double[ci.Length];
                candEtaBeta[i] = new double[ci.Length];
                reverseCandIdx[i] = new int[n];
                for (int c = 0; c < n; c++) reverseCandIdx[i][c] = -1;

                for (int c = 0; c < ci.Length; c++)
                {
                    // This distance ignores flips and closedness: it is the nearest of the four
                    // endpoint pairings, plus the jump cost.
                    double d = MinDistNodes(nodes[i], nodes[ci[c]], penX, penY, penZ) + jumpCost;
                    candDist[i][c] = d;
                    double eta = 1.0 / (d + 1e-8);
                    candEtaBeta[i][c] = Pow(eta, beta);
                    reverseCandIdx[i][ci[c]] = c;
                }
            }

            // The greedy tour length sets the pheromone scale. With greedyCost 200, n 10 and rho
            // 0.12: tauInit = 1/2000 = 0.0005, tauMax = 1/24 ≈ 0.0417, and tauMin ≈ 0.00208, so
            // the first clamp lifts every cell from tauInit up to tauMin.
            double greedyCost = EstimateGreedyCost(nodes, n, startPnt, penX, penY, penZ, jumpCost, candidates);
            double tauInit = 1.0 / (n * Math.Max(1e-6, greedyCost));
            double tauMax = 1.0 / (rho * Math.Max(1e-6, greedyCost));
            double tauMin = tauMax / (2.0 * n);

            // tauDefault is one shared level for edges outside the candidate lists. It decays with
            // the cells, gains a tenth of deposits on such edges, and is clamped like them.
            double tauDefault = tauInit;
            var pheromone = new double[n][];
            for (int i = 0; i < n; i++)
            {
                pheromone[i] = new double[candidates[i].Length];
                for (int c = 0; c < candidates[i].Length; c++)
                    pheromone[i][c] = tauInit;
            }

            // Tour buffers are reused every iteration, so the best tour is cloned out before they
            // are overwritten.
            var tours = new int[antCount][];
            var tourFlips = new bool[antCount][];
            var tourCosts = new double[antCount];
            for (int i = 0; i < antCount; i++)
            {
                tours[i] = new int[n];
                tourFlips[i] = new bool[n];
            }
            var visited = new bool[n];
            // One slot per candidate; candidate lists never exceed k entries, so k + 1 always
            // fits.
            var probs = new double[k + 1];

            int[] bestTour = null;
            bool[] bestFlips = null;
            double bestCost = double.MaxValue;
            int totalIter = 0;
            int improvementCount = 0;
            int stagnant = 0;
            int reinitLocalCount = 0;

            // Each pass is one colony iteration: build antCount tours, improve the round's best,
            // then evaporate, deposit, clamp and possibly reset pheromone.
            while (sw.ElapsedMilliseconds < timeLimitMs)
            {
                totalIter++;
                int iterBestAnt = -1;
                double iterBestCost = double.MaxValue;

                for (int a = 0; a < antCount; a++)
                {
                    if (sw.ElapsedMilliseconds >= timeLimitMs) break;

                    var tour = tours[a];
                    var flipped = tourFlips[a];
                    // visited is shared by all ants, so it is cleared before each tour.
                    Array.Clear(visited, 0, n);
                    Pnt currentPos = startPnt;

                    for (int step = 0; step < n; step++)
                    {
                        // The first step has no previous node, so SelectNext falls back to the
                        // nearest unvisited track from startPnt.
                        int prev = step == 0 ? -1 : tour[step - 1];
                        int next = SelectNext(nodes, n, prev, currentPos, visited,
                                              candidates, pheromone, candEtaBeta,
                                              tauDefault, beta,
                                              penX, penY, penZ,
                                              reverseCostLocal, jumpCost,
                                              rng, probs, out bool shouldFlip);

                        // Taken when SelectNext returns -1; the lowest-index unvisited track is
                        // used, and the tour stops only when none is left.
                        if (next < 0)
                        {
                            for (int i2 = 0; i2 < n; i2++)
                            {
                                if (!visited[i2]) { next = i2; break; }
                            }
                            if (next < 0) break;
                            shouldFlip = ShouldFlip(nodes, next, currentPos, penX, penY, penZ, reverseCostLocal, jumpCost);
                        }

                        tour[step] = next;
                        flipped[step] = shouldFlip;
                        visited[next] = true;

                        ref NodeInfo nd = ref nodes[next];
                        // The exit point becomes the position for the next choice: Start for a
                        // flipped open track, End otherwise, closed tracks included.
                        currentPos = (shouldFlip && !nd.IsClosed) ? nd.Start : nd.End;
                    }

                    double cost = EvaluateTour(tour, flipped, nodes, n, startPnt, penX, penY, penZ, reverseCostLocal, jumpCost);
                    tourCosts[a] = cost;
                    if (cost < iterBestCost)
                    {
                        iterBestCost = cost;
                        iterBestAnt = a;
                    }
                }

                if (iterBestAnt >= 0)
                {
                    // The swap search runs only when at least 2 ms remain, and its own deadline
                    // check can stop it part way. When it changes the tour, tourCosts still holds
                    // the pre-search cost, so the full cost is recomputed.
                    if (sw.ElapsedMilliseconds < timeLimitMs - 2 &&
                        LocalSearch2Opt(tours[iterBestAnt], tourFlips[iterBestAnt], nodes, n, startPnt, penX, penY, penZ, reverseCostLocal, jumpCost, sw, timeLimitMs))
                    {
                        tourCosts[iterBestAnt] = EvaluateTour(tours[iterBestAnt], tourFlips[iterBestAnt], nodes, n, startPnt, penX, penY, penZ, reverseCostLocal, jumpCost);
                        reinitLocalCount++;
                    }

                    // The 1e-9 margin keeps equal-cost tours from counting as improvements. A new
                    // best lowers the cost and so raises tauMax = 1/(rho*bestCost), with tauMin
                    // kept at tauMax/(2n).
                    if (tourCosts[iterBestAnt] < bestCost - 1e-9)
                    {
                        bestCost = tourCosts[iterBestAnt];
                        bestTour = (int[])tours[iterBestAnt].Clone();
                        bestFlips = (bool[])tourFlips[iterBestAnt].Clone();
                        improvementCount++;
                        stagnant = 0;
                        tauMax = 1.0 / (rho * bestCost);
                        tauMin = tauMax / (2.0 * n);
                    }
                    else
                    {
                        stagnant++;
                    }

                    // Evaporation multiplies every cell and tauDefault by 0.88 before this round's
                    // deposits.
                    double decay = 1.0 - rho;
                    for (int i = 0; i < n; i++)
                    {
                        var phArr = pheromone[i];
                        for (int c = 0; c < phArr.Length; c++) phArr[c] *= decay;
                    }
                    tauDefault *= decay;

                    if (iterBestAnt >= 0)
                    {
                        // The round best deposits 0.4/cost and the global best 0.6/cost, so
                        // shorter tours add more; when both are the same tour, it receives both
                        // deposits.
                        double dep = 0.4 / iterBestCost;
                        DepositTour(tours[iterBestAnt], n, dep, candidates, reverseCandIdx, pheromone, ref tauDefault);
                    }

                    if (bestTour != null)
                    {
                        double globalDep = 0.6 / bestCost;
                        DepositTour(bestTour, n, globalDep, candidates, reverseCandIdx, pheromone, ref tauDefault);
                    }

                    // After deposits, each candidate edge's weight is held inside [tauMin,
                    // tauMax].
                    for (int i = 0; i < n; i++)
                    {
                        var phArr = pheromone[i];
                        for (int c = 0; c < phArr.Length; c++)
                        {
                            if (phArr[c] > tauMax) phArr[c] = tauMax;
                            else if (phArr[c] < tauMin) phArr[c] = tauMin;
                        }
                    }
                    tauDefault = Math.Max(tauMin, Math.Min(tauMax, tauDefault));

                    // Each time stagnant reaches a multiple of antCount*5 (60 with 12 ants), every
                    // cell moves halfway back toward tauInit. A new best resets stagnant to zero.
                    if (stagnant > 0 && stagnant % (antCount * 5) == 0)
                    {
                        double mixing = 0.5;
                        for (int i = 0; i < n; i++)
                        {
                            var phArr = pheromone[i];
                            for (int c = 0; c < phArr.Length; c++)
                                phArr[c] = phArr[c] * (1.0 - mixing) + tauInit * mixing;
                        }
                        tauDefault = tauDefault * (1.0 - mixing) + tauInit * mixing;
                    }
                }
            }

            // No iteration finished a tour, for example with a zero time limit, so input order is
            // kept with no flips.
            if (bestTour == null)
            {
                bestTour = new int[n];
                bestFlips = new bool[n];
                for (int i = 0; i < n; i++) bestTour[i] = i;
            }

            // Convert tour to output tracks
            var result = BuildResult(bestTour, bestFlips, nodes, validTracks, n, startPnt, penX, penY, penZ);
            sw.Stop();
            return result;
        }

        #region Selection / Build helpers

        /// <summary>
        /// Roulette choice over fromNode's unvisited candidates, weighted by pheromone * eta^beta.
        /// It falls back to SelectNearest on the first step, or when every candidate is visited or
        /// the total weight is below 1e-15. Direction is decided afterwards by ShouldFlip from pos,
        /// not by the roulette.
        /// </summary>
        private static int SelectNext(
            NodeInfo[] nodes, int n, int fromNode, Pnt pos, bool[] visited,
            int[][] candidates, double[][] pheromone, double[][] candEtaBeta,
            double tauDefault, double beta,
            double px, double py, double pz,
            double rCost, double jCost,
            Random rnd, double[] probs,
            out bool flip)
        {
            flip = false;

            if (fromNode < 0 || fromNode >= n)
                return SelectNearest(nodes, n, pos, visited, px, py, pz, rCost, jCost, out flip);

            int[] cand = candidates[fromNode];
            double[] phArr = pheromone[fromNode];
            double[] eta = candEtaBeta[fromNode];
            int deg = cand.Length;

            double sum = 0;
            int feasible = 0;
            for (int c = 0; c < deg; c++)
            {
                if (visited[cand[c]])
                {
                    probs[c] = 0;
                }
                else
                {
                    double prob = phArr[c] * eta[c];
                    probs[c] = prob;
                    sum += prob;
                    feasible++;
                }
            }

            if (feasible > 0 && sum > 1e-15)
            {
                // r lies in [0, sum), and the first candidate whose running total reaches r wins.
                // Weights 1 and 3 with r = 2.5 pick the second.
                double r = rnd.NextDouble() * sum;
                double cum = 0;
                for (int c = 0; c < deg; c++)
                {
                    if (probs[c] <= 0) continue;
                    cum += probs[c];
                    if (cum >= r)
                    {
                        flip = ShouldFlip(nodes, cand[c], pos, px, py, pz, rCost, jCost);
                        return cand[c];
                    }
                }
                // Reached only if rounding leaves the running total just under r; the last
                // candidate with positive weight is taken.
                for (int c = deg - 1; c >= 0; c--)
                {
                    if (probs[c] > 0)
                    {
                        flip = ShouldFlip(nodes, cand[c], pos, px, py, pz, rCost, jCost);
                        return cand[c];
                    }
                }
            }

            return SelectNearest(nodes, n, pos, visited, px, py, pz, rCost, jCost, out flip);
        }

        /// <summary>
        /// Linear scan for the unvisited track with the nearest entry point: either end if open,
        /// Start only if closed. Ties keep the lower index, and it returns -1 when all are visited.
        /// </summary>
        private static int SelectNearest(NodeInfo[] nodes, int n, Pnt pos, bool[] visited,
            double px, double py, double pz, double rCost, double jCost, out bool flip)
        {
            flip = false;
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (visited[i]) continue;
                double d = MinDistSq(pos, nodes[i], px, py, pz);
                if (d < bestD) { bestD = d; best = i; }
            }
            if (best >= 0)
                flip = ShouldFlip(nodes, best, pos, px, py, pz, rCost, jCost);
            return best;
        }

        /// <summary>
        /// Flips an open track when entering at End is cheaper than at Start, even after paying
        /// rCost; jCost appears on both sides and cancels. With d1 = 10, d2 = 7 and rCost = 2, 9
        /// &lt; 10 flips. Closed tracks are never flipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool ShouldFlip(NodeInfo[] nodes, int idx, Pnt pos,
            double px, double py, double pz, double rCost, double jCost)
        {
            ref NodeInfo nd = ref nodes[idx];
            if (nd.IsClosed) return false;
            double d1 = CalcJump(pos, nd.Start, px, py, pz, jCost);
            double d2 = CalcJump(pos, nd.End, px, py, pz, jCost);
            return d2 + rCost < d1;
        }

        /// <summary>
        /// Adds deposit to each consecutive tour edge that is a candidate edge; an edge outside the
        /// lists adds a tenth of the deposit to tauDefault instead. The jump from startPnt to the
        /// first track gets nothing.
        /// </summary>
        private static void DepositTour(
            int[] tour, int n, double deposit,
            int[][] candidates, int[][] reverseCandIdx,
            double[][] pheromone, ref double tauDefault)
        {
            for (int i = 0; i < n - 1; i++)
            {
                int from = tour[i];
                int to = tour[i + 1];
                int edgeIdx = reverseCandIdx[from][to];
                if (edgeIdx >= 0)
                    pheromone[from][edgeIdx] += deposit;
                else
                    tauDefault += deposit * 0.1;
            }
        }

        /// <summary>
        /// Tries swapping position i with each of the next six positions (fewer near the end),
        /// comparing the local cost at both positions before and after. A kept swap has both flips
        /// recomputed greedily, and a rejected one is swapped back. The deadline is checked every
        /// 16 values of i. Returns whether any swap was kept; tours of fewer than three tracks are
        /// left alone.
        /// </summary>
        private static bool LocalSearch2Opt(
            int[] tour, bool[] flipped, NodeInfo[] nodes, int n,
            Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost,
            System.Diagnostics.Stopwatch sw = null, long deadlineMs = long.MaxValue)
        {
            if (n < 3) return false;
            bool improved = false;
            int window = Math.Min(6, n - 1);
            for (int i = 0; i < n - 1; i++)
            {
                if (sw != null && (i & 15) == 0 && sw.ElapsedMilliseconds >= deadlineMs) break;
                int jMax = Math.Min(n - 1, i + window);
                for (int j = i + 1; j <= jMax; j++)
                {
                    double oldCost = LocalEdgeCost(tour, flipped, nodes, i, n, startPnt, px, py, pz, rCost, jCost)
                                   + LocalEdgeCost(tour, flipped, nodes, j, n, startPnt, px, py, pz, rCost, jCost);

                    int tmp = tour[i]; tour[i] = tour[j]; tour[j] = tmp;
                    bool tb = flipped[i]; flipped[i] = flipped[j]; flipped[j] = tb;

                    double newCost = LocalEdgeCost(tour, flipped, nodes, i, n, startPnt, px, py, pz, rCost, jCost)
                                   + LocalEdgeCost(tour, flipped, nodes, j, n, startPnt, px, py, pz, rCost, jCost);
                    if (newCost < oldCost - 1e-9)
                    {
                        improved = true;
                        GreedyFlipAt(tour, flipped, nodes, i, n, startPnt, px, py, pz, rCost, jCost);
                        GreedyFlipAt(tour, flipped, nodes, j, n, startPnt, px, py, pz, rCost, jCost);
                    }
                    else
                    {
                        tmp = tour[i]; tour[i] = tour[j]; tour[j] = tmp;
                        tb = flipped[i]; flipped[i] = flipped[j]; flipped[j] = tb;
                    }
                }
            }
            return improved;
        }

        /// <summary>
        /// Cost at position i is the jump in from the previous exit (startPnt at i = 0), plus the
        /// jump out to the next entry unless i is last. It adds rCost when an open track runs
        /// against its stored direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double LocalEdgeCost(
            int[] tour, bool[] flipped, NodeInfo[] nodes, int i,
            int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            int id = tour[i];
            ref NodeInfo nd = ref nodes[id];
            bool fi = flipped[i];
            Pnt ent = (fi && !nd.IsClosed) ? nd.End : nd.Start;
            Pnt ext = (fi && !nd.IsClosed) ? nd.Start : nd.End;

            Pnt pred = i == 0 ? startPnt : GetExitPnt(tour, flipped, nodes, i - 1);
            double cost = CalcJump(pred, ent, px, py, pz, jCost);
            if (i < n - 1)
            {
                Pnt succ = GetEntryPnt(tour, flipped, nodes, i + 1);
                cost += CalcJump(ext, succ, px, py, pz, jCost);
            }
            if ((nd.IsReversed ^ fi) && !nd.IsClosed) cost += rCost;
            return cost;
        }

        /// <summary>
        /// Sets the flip at i from its predecessor's exit alone, by the same rule as ShouldFlip;
        /// the jump to the successor is not considered. Closed tracks keep their flag.
        /// </summary>
        private static void GreedyFlipAt(int[] tour, bool[] flipped, NodeInfo[] nodes, int i, int n, Pnt start,
            double px, double py, double pz, double rCost, double jCost)
        {
            int id = tour[i];
            ref NodeInfo nd = ref nodes[id];
            if (nd.IsClosed) return;
            Pnt pred = i == 0 ? start : GetExitPnt(tour, flipped, nodes, i - 1);
            double c1 = CalcJump(pred, nd.Start, px, py, pz, jCost);
            double c2 = CalcJump(pred, nd.End, px, py, pz, jCost) + rCost;
            flipped[i] = c2 < c1;
        }

        /// <summary>
        /// The entry is End for a flipped open track and Start otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Pnt GetEntryPnt(int[] tour, bool[] flipped, NodeInfo[] nodes, int i)
        {
            ref NodeInfo nd = ref nodes[tour[i]];
            return (flipped[i] && !nd.IsClosed) ? nd.End : nd.Start;
        }

        /// <summary>
        /// Mirror of GetEntryPnt: a flipped open track leaves from Start.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Pnt GetExitPnt(int[] tour, bool[] flipped, NodeInfo[] nodes, int i)
        {
            ref NodeInfo nd = ref nodes[tour[i]];
            return (flipped[i] && !nd.IsClosed) ? nd.Start : nd.End;
        }

        #endregion

        #region Spatial acceleration (SIFT-DOWN max-heap)

        /// <summary>
        /// For each node, keeps the actualK nearest others, ranked by the smallest of four
        /// endpoint-pair squared distances. A max-heap holds the farthest kept node at its root,
        /// and a closer node replaces the root and sifts down. Kept entries are then sorted nearest
        /// first, for O(n^2 log k) work. With n = 5 and k = 6, actualK = 4, so every node lists all
        /// others.
        /// </summary>
        private static int[][] BuildCandidateList(
            NodeInfo[] nodes, int n, int k,
            double px, double py, double pz)
        {
            int[][] candidates = new int[n][];
            int actualK = Math.Min(k, n - 1);
            // actualK is zero only when n is 1, and then every list is empty.
            if (actualK <= 0)
            {
                for (int i = 0; i < n; i++) candidates[i] = Array.Empty<int>();
                return candidates;
            }

            var heap = new (double dist, int idx)[actualK];

            for (int i = 0; i < n; i++)
            {
                int size = 0;
                for (int j = 0; j < n; j++)
                {
                    if (j == i) continue;
                    double d = MinNodeDistSq(nodes[i], nodes[j], px, py, pz);
                    if (size < actualK)
                    {
                        heap[size] = (d, j);
                        size++;
                        // Heap order is built once, when the buffer first fills; before that,
                        // entries are just appended.
                        if (size == actualK) BuildMaxHeap(heap, size);
                    }
                    else if (d < heap[0].dist)
                    {
                        heap[0] = (d, j);
                        SiftDown(heap, 0, size);
                    }
                }

                // The heap buffer is reused for the next node, so indices are copied out after
                // sorting.
                Array.Sort(heap, 0, size,
                    Comparer<(double dist, int idx)>.Create((a, b) => a.dist.CompareTo(b.dist)));

                candidates[i] = new int[size];
                for (int c = 0; c < size; c++) candidates[i][c] = heap[c].idx;
            }
            return candidates;
        }

        /// <summary>
        /// Bottom-up heapify: sifts down each internal node from the last parent (size/2 - 1) to
        /// the root.
        /// </summary>
        private static void BuildMaxHeap((double dist, int idx)[] heap, int size)
        {
            for (int i = size / 2 - 1; i >= 0; i--)
                SiftDown(heap, i, size);
        }

        /// <summary>
        /// Moves the entry at i down while a child has a larger distance, swapping with the larger
        /// child, so the largest distance stays at index 0.
        /// </summary>
        private static void SiftDown((double dist, int idx)[] heap, int i, int size)
        {
            for (;;)
            {
                int largest = i;
                int left = 2 * i + 1;
                int right = 2 * i + 2;
                if (left < size && heap[left].dist > heap[largest].dist) largest = left;
                if (right < size && heap[right].dist > heap[largest].dist) largest = right;
                if (largest == i) break;
                var t = heap[i]; heap[i] = heap[largest]; heap[largest] = t;
                i = largest;
            }
        }

        #endregion

        #region Cost / Distance

        /// <summary>
        /// Full tour cost: the weighted jump from startPnt to the first entry and from each exit to
        /// the next entry, each with jCost. It adds rCost for each open track whose flip disagrees
        /// with its stored reversal. Mark lengths and any move after the last track are not
        /// counted.
        /// </summary>
        private static double EvaluateTour(
            int[] tour, bool[] flipped, NodeInfo[] nodes, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            double total = 0;
            Pnt cur = startPnt;
            for (int i = 0; i < n; i++)
            {
                ref NodeInfo nd = ref nodes[tour[i]];
                bool fi = flipped[i];
                Pnt ent = (fi && !nd.IsClosed) ? nd.End : nd.Start;
                Pnt ext = (fi && !nd.IsClosed) ? nd.Start : nd.End;
                total += CalcJump(cur, ent, px, py, pz, jCost);
                if ((nd.IsReversed ^ fi) && !nd.IsClosed) total += rCost;
                cur = ext;
            }
            return total;
        }

        /// <summary>
        /// Nearest-neighbour tour from startPnt, used here to scale the pheromone bounds. Each step
        /// adds the square root of the nearest squared entry distance plus jCost, then leaves from
        /// the other end: if End was nearer, the next position is Start. The result is at least
        /// 1e-6.
        /// </summary>
        private static double EstimateGreedyCost(NodeInfo[] nodes, int n,
            Pnt startPnt, double px, double py, double pz, double jCost, int[][] candidates)
        {
            double cost = 0;
            Pnt pos = startPnt;
            bool[] visited = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int best = -1;
                double bd = double.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    if (visited[j]) continue;
                    double d = MinDistSq(pos, nodes[j], px, py, pz);
                    if (d < bd) { bd = d; best = j; }
                }
                if (best < 0) break;
                visited[best] = true;
                cost += Math.Sqrt(bd) + jCost;
                ref NodeInfo nd = ref nodes[best];
                double dStart = DistSq(pos, nd.Start, px, py, pz);
                pos = DistSq(pos, nd.End, px, py, pz) < dStart ? nd.Start : nd.End;
            }
            return Math.Max(cost, 1e-6);
        }

        /// <summary>
        /// Squared weighted distance to the nearer endpoint; a closed track is only entered at
        /// Start.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double MinDistSq(Pnt pos, in NodeInfo nd, double px, double py, double pz)
        {
            double d1 = DistSq(pos, nd.Start, px, py, pz);
            if (nd.IsClosed) return d1;
            double d2 = DistSq(pos, nd.End, px, py, pz);
            return Math.Min(d1, d2);
        }

        /// <summary>
        /// Square root of the smallest of the four endpoint-pair squared distances, that is, the
        /// closest pairing whatever the flips. MinNodeDistSq is the same without the root and is
        /// used for ranking.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double MinDistNodes(in NodeInfo a, in NodeInfo b, double px, double py, double pz)
        {
            double m = DistSq(a.End, b.Start, px, py, pz);
            double d = DistSq(a.End, b.End, px, py, pz); if (d < m) m = d;
            d = DistSq(a.Start, b.Start, px, py, pz); if (d < m) m = d;
            d = DistSq(a.Start, b.End, px, py, pz); if (d < m) m = d;
            return Math.Sqrt(m);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double MinNodeDistSq(in NodeInfo a, in NodeInfo b, double px, double py, double pz)
        {
            double m = DistSq(a.End, b.Start, px, py, pz);
            double d = DistSq(a.End, b.End, px, py, pz); if (d < m) m = d;
            d = DistSq(a.Start, b.Start, px, py, pz); if (d < m) m = d;
            d = DistSq(a.Start, b.End, px, py, pz); if (d < m) m = d;
            return m;
        }

        /// <summary>
        /// Pen weights scale each axis before squaring: with px = 2, a 3 mm X gap counts as 6,
        /// giving 36.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double DistSq(Pnt a, Pnt b, double px, double py, double pz)
        {
            double dx = (a.X - b.X) * px;
            double dy = (a.Y - b.Y) * py;
            double dz = (a.Z - b.Z) * pz;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Weighted Euclidean length plus jCost; with all weights 1, a (3,4,0) move with jCost 0.5
        /// costs 5.5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double CalcJump(Pnt p1, Pnt p2, double px, double py, double pz, double jCost)
        {
            double dx = (p2.X - p1.X) * px;
            double dy = (p2.Y - p1.Y) * py;
            double dz = (p2.Z - p1.Z) * pz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) + jCost;
        }

        /// <summary>
        /// Fast paths for common exponents; beta is 2.5 here, so x^2 * sqrt(x) is used instead of
        /// Math.Pow.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Pow(double x, double e)
        {
            if (e == 2.5) return x * x * Math.Sqrt(x);
            if (e == 2.0) return x * x;
            if (e == 1.0) return x;
            return Math.Pow(x, e);
        }

        #endregion

        #region Build output tracks

        /// <summary>
        /// Walks the tour from startPnt and emits one track per position. A flipped track is
        /// copied, its points reversed and IsReversed toggled, leaving the caller's track objects
        /// unchanged. Closed tracks with more than two points are then rotated toward the current
        /// position and the next track's entry. cur follows the last point actually emitted, so
        /// each rotation carries into the next rebase.
        /// </summary>
        private static List<LaserTrack> BuildResult(
            int[] tour, bool[] flipped,
            NodeInfo[] nodes,
            List<LaserTrack> validTracks, int n, Pnt startPnt,
            double px, double py, double pz)
        {
            var result = new List<LaserTrack>(n);
            Pnt cur = startPnt;
            for (int i = 0; i < n; i++)
            {
                int id = tour[i];
                LaserTrack orig = validTracks[nodes[id].OriginalIndex];
                bool applyFlip = flipped != null && flipped[i];

                LaserTrack reorient = orig;
                // needReverse differs from orig.IsReversed exactly when applyFlip is true, so only
                // flipped tracks are copied.
                bool needReverse = orig.IsReversed ^ applyFlip;
                if (needReverse != orig.IsReversed)
                {
                    reorient = CloneTrack(orig);
                    reorient.Points.Reverse();
                    reorient.IsReversed = needReverse;
                }

                if (reorient.IsClosed && reorient.Points.Count > 2)
                {
                    bool hasNext = i < n - 1;
                    // For the last track, nextEntry is not used because hasNext is false.
                    Pnt nextEntry = cur;
                    if (hasNext)
                    {
                        // The next entry comes from the next node's stored endpoints, before any
                        // reversal or rotation is applied to it.
                        ref NodeInfo nextNd = ref nodes[tour[i + 1]];
                        bool nextFlip = flipped != null && flipped[i + 1];
                        nextEntry = (nextFlip && !nextNd.IsClosed) ? nextNd.End : nextNd.Start;
                    }
                    reorient = RebaseClosedTrack(reorient, cur, hasNext, nextEntry, px, py, pz);
                }

                result.Add(reorient);
                if (reorient.Points != null && reorient.Points.Count > 0)
                    cur = reorient.Points[reorient.Points.Count - 1];
            }
            return result;
        }

        /// <summary>
        /// Picks the start vertex of a closed ring that minimises RebaseScore and rotates the
        /// points to begin there, returning a copy. The track is returned as is when start 0 is
        /// already best or it has fewer than three points. Example: A,B,C,D,A with best 2 becomes
        /// C,D,A,B,C.
        /// </summary>
        private static LaserTrack RebaseClosedTrack(
            LaserTrack track, Pnt prevPos, bool hasNext, Pnt nextEntry,
            double px, double py, double pz)
        {
            if (track?.Points == null || !track.IsClosed || track.Points.Count < 3)
                return track;

            List<Pnt> pts = track.Points;
            int count = pts.Count;
            double dx = pts[0].X - pts[count - 1].X;
            double dy = pts[0].Y - pts[count - 1].Y;
            double dz = pts[0].Z - pts[count - 1].Z;
            // The last point counts as a repeat of the first when their unweighted squared gap is
            // at most 1e-18; the ring then excludes it, and it is re-added after rotation.
            bool repeated = dx * dx + dy * dy + dz * dz <= 1e-18;
            int ring = repeated ? count - 1 : count;
            if (ring < 2) return track;

            int best = 0;
            double bestScore = RebaseScore(pts, ring, 0, prevPos, hasNext, nextEntry, px, py, pz);
            for (int start = 1; start < ring; start++)
            {
                double score = RebaseScore(pts, ring, start, prevPos, hasNext, nextEntry, px, py, pz);
                // A later start must beat the best by more than 1e-12, so ties keep the earliest
                // vertex.
                if (score < bestScore - 1e-12)
                {
                    bestScore = score;
                    best = start;
                }
            }

            if (best == 0) return track;

            LaserTrack clone = CloneTrack(track);
            var rebased = new List<Pnt>(count);
            for (int i = 0; i < ring; i++)
                rebased.Add(pts[(best + i) % ring]);
            if (repeated) rebased.Add(rebased[0]);
            clone.Points = rebased;
            return clone;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double RebaseScore(
            List<Pnt> pts, int ring, int start, Pnt prev,
            bool hasNext, Pnt next, double px, double py, double pz)
        {
            // Squared weighted gap from prev to the candidate first vertex. When a track follows,
            // it adds the squared gap from the exit to next: a ring shorter than pts repeats its
            // first point and ends at the entry, any other ends at the vertex before it.
            Pnt head = pts[start];
            double dx = (prev.X - head.X) * px;
            double dy = (prev.Y - head.Y) * py;
            double dz = (prev.Z - head.Z) * pz;
            double score = dx * dx + dy * dy + dz * dz;
            if (hasNext)
            {
                // For A,B,C,D,A (ring 4) and start 2 the tail is C; for A,B,C,D (ring 4) and start
                // 0 it is pts[3], D.
                Pnt tail = pts[ring < pts.Count ? start : (start + ring - 1) % ring];
                double sx = (tail.X - next.X) * px;
                double sy = (tail.Y - next.Y) * py;
                double sz = (tail.Z - next.Z) * pz;
                score += sx * sx + sy * sy + sz * sz;
            }
            return score;
        }

        /// <summary>
        /// Copies the listed settings and makes a new point list, so reversing or rotating the copy
        /// leaves the source's list as it was.
        /// </summary>
        private static LaserTrack CloneTrack(LaserTrack src)
        {
            return new LaserTrack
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
                Points = new List<Pnt>(src.Points)
            };
        }

        #endregion
    }
}
