/*
 * Orders laser tracks and picks a travel direction for each so the summed weighted jump distance
 * from a start point stays small, using a time-limited genetic algorithm. Optimize caches each
 * track's endpoints in NodeInfo, builds nearest-neighbour candidate lists and seeds a population
 * kept sorted by cost. Each generation breeds children by tournament selection, order crossover
 * and mutation and merges the cheapest back, with a periodic swap search on the leader, re-rolling
 * of near-duplicates and adaptive mutation. Individuals are parallel Perm and Flipped arrays
 * scored by Evaluate. BuildResult emits the best one, reversing flipped tracks on clones and
 * rotating closed rings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// GA-based path optimizer (flip-friendly).
    /// 
    /// Key property: Shapes that share a vertex (e.g., a side wall
    /// of a rectangle) are NEVER connected via laser travel. Each shape must be
    /// burned independently. Output = EXACTLY as many LaserTracks as input (1:1),
    /// with IsReversed flipped where beneficial.
    /// 
    /// Key optimizations:
    /// 1. PRECOMPUTE per-node info: (start, end, closed, reversed) → removes 5 ifs from hot path
    /// 2. "Greedy flip" for each new candidate
    /// 3. In-place 2-opt on flat array; O(1) per move evaluation
    /// 4. Periodic dedup + diversity injection to prevent premature convergence
    /// 5. Time deadline always honored — no overshoot
    /// </summary>
    public static class GAPathOptimizer
    {
        /// <summary>
        /// penX, penY and penZ scale each axis of every distance. jumpCostParam is added once per
        /// jump, and reverseCost once per open track that ends up reversed. Returns null for null
        /// input, and returns the filtered list as it is when fewer than two tracks have points.
        /// Only the generation loop watches timeLimitMs; the candidate lists and the initial
        /// population are built in full first, so with a timeLimitMs of zero or less the result is
        /// simply the best seed.
        /// </summary>
        public static List<LaserTrack> Optimize(List<LaserTrack> tracks, int timeLimitMs, Pnt startPnt,
            double penX = 1.0, double penY = 1.0, double penZ = 1.0,
            double reverseCost = 0.0, double jumpCostParam = 0.0)
        {
            if (tracks == null) return tracks;

            var validTracks = new List<LaserTrack>(tracks.Count);
            for (int i = 0; i < tracks.Count; i++)
            {
                var t = tracks[i];
                // Tracks that are null or have no points are dropped here and do not appear in the
                // output.
                if (t?.Points != null && t.Points.Count > 0)
                    validTracks.Add(t);
            }
            if (validTracks.Count < 2) return validTracks;

            int n = validTracks.Count;

            // ----- PRECOMPUTE PER-NODE INFO (hot path: no branches in inner loop) -----
            var nodes = new NodeInfo[n];
            for (int i = 0; i < n; i++)
            {
                var t = validTracks[i];
                // Node i matches validTracks[i], so Perm entries index both arrays. Start and End
                // are the first and last authored points, taken before any flip.
                nodes[i] = new NodeInfo
                {
                    OriginalIndex = i,
                    Start = t.Points[0],
                    End = t.Points[t.Points.Count - 1],
                    IsClosed = t.IsClosed,
                    IsReversed = t.IsReversed,
                    JumpSpeed = t.JumpSpeed > 0 ? t.JumpSpeed : 5000.0,
                    JumpDelay = t.JumpDelay / 1000.0,
                    LaserOnDelay = t.LaserOnDelay / 1000.0
                };
            }

            double rCost = reverseCost;
            double jCost = jumpCostParam;

            // VERY TIGHT population + bursty 2-opt amortized across generations
            int populationSize = Math.Max(16, Math.Min(60, n < 50 ? 30 : n < 500 ? 24 : 16));
            int eliteSize = 2;
            double crossoverRate = 0.9;
            int tournamentSize = 3;
            // One swap-search burst every populationSize/3 generations, clamped to 3..15: that is
            // 10 for a population of 30, 8 for 24 and 5 for 16.
            int localSearchEvery = Math.Max(3, Math.Min(15, populationSize / 3));

            // With a fixed seed the sequence of random choices repeats between runs, though how
            // many generations fit in the time limit still varies.
            var rnd = new Random(42);
            var sw = Stopwatch.StartNew();

            // Precompute K-nearest-neighbor candidates
            int knn = Math.Max(5, Math.Min(16, (int)(2 * Math.Sqrt(n))));
            // knn is 2·sqrt(n) clamped to 5..16; for example n = 100 gives 20, which is clamped to
            // 16. BuildCandidateList further caps it at n - 1.
            int[][] candidates = BuildCandidateList(nodes, n, knn, penX, penY, penZ);

            // Initialize population: each entry has Perm & Flipped allocated once
            var population = new Individual[populationSize];
            int popCount = 0;
            // The seeds are the input order, three nearest-neighbour tours from random first
            // nodes, one perturbed copy of the input order, and random permutations for the rest.
            // populationSize is at least 16, so all of these fit.
            population[popCount++] = CreateFromInput(nodes, n, startPnt, penX, penY, penZ, rCost, jCost);
            for (int i = 0; i < 3 && popCount < populationSize; i++)
                population[popCount++] = CreateNearestNeighbor(nodes, n, startPnt, penX, penY, penZ, rCost, jCost, rnd, candidates);
            if (popCount < populationSize && population[0] != null)
            {
                var bi = population[0].Clone();
                for (int p = 0; p < 3; p++) {
                    // i lies in 0..n-2, and j is between 2 and 7 places past it, clamped to n-1.
                    // For n = 2, Next(2, 2) returns 2 and j becomes 1. The flips left by these
                    // reversals are replaced by GreedyFlip below.
                    int i = rnd.Next(n - 1), j = Math.Min(n - 1, i + rnd.Next(2, Math.Min(8, n / 4 + 2)));
                    ReverseSegment(bi, i, j);
                }
                GreedyFlip(bi, nodes, startPnt, penX, penY, penZ, rCost, jCost);
                bi.Cost = Evaluate(bi, nodes, startPnt, penX, penY, penZ, rCost, jCost);
                population[popCount++] = bi;
            }
            while (popCount < populationSize)
                population[popCount++] = CreateRandom(nodes, n, startPnt, penX, penY, penZ, rCost, jCost, rnd);

            // From here on the population is kept sorted by ascending cost. MergeTopN relies on
            // that order, and population[0] is taken as the current best.
            Array.Sort(population, (a, b) => a.Cost.CompareTo(b.Cost));

            var bestEver = population[0].Clone();
            var nextPopulation = new Individual[populationSize];
            // nextPopulation's individuals are allocated once and overwritten every generation.
            // MergeTopN clones any of them it keeps, so the population never shares arrays with
            // this buffer. inChild is scratch space for OrderCrossover.
            for (int i = 0; i < populationSize; i++) nextPopulation[i] = new Individual(n);
            var inChild = new bool[n];

            double mutationRate = 0.30;
            int generation = 0;
            int stuckCounter = 0;
            int totalDedupReplaced = 0;

            while (sw.ElapsedMilliseconds < timeLimitMs)
            {
                generation++;

                int nextCount = 0;
                // The two best individuals pass unchanged into the next generation.
                for (int i = 0; i < eliteSize && i < popCount; i++)
                    nextPopulation[nextCount++].CopyFrom(population[i]);

                while (nextCount < populationSize)
                {
                    // Stopping mid-generation leaves nextCount below populationSize; only the
                    // filled prefix is then sorted and merged.
                    if (sw.ElapsedMilliseconds >= timeLimitMs) break;

                    var p1 = TournamentSelect(population, popCount, tournamentSize, rnd);
                    var p2 = TournamentSelect(population, popCount, tournamentSize, rnd);
                    var child = nextPopulation[nextCount];

                    // p1 != p2 compares references, so when the tournament returns the same
                    // individual twice this falls through to a plain copy.
                    if (rnd.NextDouble() < crossoverRate && p1 != p2)
                    {
                        OrderCrossover(p1, p2, child, n, inChild, rnd);
                        // After OX: re-pick orientations greedily
                        GreedyFlip(child, nodes, startPnt, penX, penY, penZ, rCost, jCost);
                    }
                    else
                    {
                        child.CopyFrom(rnd.NextDouble() < 0.5 ? p1 : p2);
                    }

                    // A mutated child's flips are not recomputed; Evaluate scores them as they
                    // stand.
                    if (rnd.NextDouble() < mutationRate)
                        Mutate(child, n, nodes, candidates, rnd, penX, penY, penZ);

                    // Heavy mutation delivers diversity escape from local optima
                    if (rnd.NextDouble() < mutationRate * 0.3)
                        Mutate(child, n, nodes, candidates, rnd, penX, penY, penZ);

                    child.Cost = Evaluate(child, nodes, startPnt, penX, penY, penZ, rCost, jCost);
                    nextCount++;
                }

                // Sorting the children lets MergeTopN do a single two-way merge. The new
                // population is the cheapest populationSize of old and new together, with ties
                // going to the old individual. The elite copies compete too, so equal-cost copies
                // can enter until the dedup pass re-rolls them.
                Array.Sort(nextPopulation, 0, nextCount, Comparer<Individual>.Create((a, b) => a.Cost.CompareTo(b.Cost)));
                MergeTopN(population, popCount, nextPopulation, nextCount, populationSize);

                // The 1e-9 margin ignores rounding-level changes, so bestEver is only recopied on
                // a real gain.
                if (population[0].Cost < bestEver.Cost - 1e-9)
                    bestEver.CopyFrom(population[0]);

                // Periodic bursty 2-opt (amortize over generations)
                if (generation % localSearchEvery == 0 && sw.ElapsedMilliseconds < timeLimitMs - 5)
                {
                    // The swap search changes population[0] in place and re-scores it when it
                    // improves anything.
                    bool improved = LocalSearch2Opt(population[0], nodes, n, startPnt, penX, penY, penZ, rCost, jCost, sw, timeLimitMs);
                    if (improved)
                    {
                        stuckCounter++;
                        if (population[0].Cost < bestEver.Cost - 1e-9)
                            bestEver.CopyFrom(population[0]);
                    }
                }

                // Anti-premature-convergence: dedupe + diversity injection
                if (generation % 10 == 0)
                {
                    // Every tenth generation, near-equal neighbours in the sorted population are
                    // replaced by fresh seeds.
                    int dedupCount = DeduplicateAndInject(population, popCount, nodes, n, startPnt, penX, penY, penZ, rCost, jCost, rnd, candidates);
                    totalDedupReplaced += dedupCount;
                }

                // Adaptive mutation
                double spread = population[popCount - 1].Cost / (population[0].Cost + 1e-12);
                // spread is worst cost over best cost. Below 1.02 the population has converged, so
                // mutation rises by 0.02 up to 0.6; above 1.15 it falls by 0.01 down to 0.15. For
                // example, best 100 and worst 101 give 1.01, and a rate of 0.30 becomes 0.32. The
                // 1e-12 keeps a zero best cost from dividing by zero.
                if (spread < 1.02) mutationRate = Math.Min(0.6, mutationRate + 0.02);
                else if (spread > 1.15) mutationRate = Math.Max(0.15, mutationRate - 0.01);
            }

            // Build result: EXACTLY n LaserTracks, in GA order (each shape burned independently).
            var result = BuildResult(bestEver, nodes, validTracks, n, startPnt, penX, penY, penZ);
            sw.Stop();
            return result;
        }

        /// <summary>Individual that keeps the input order, with greedy orientation.</summary>
        private static Individual CreateFromInput(NodeInfo[] nodes, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            var ind = new Individual(n);
            for (int i = 0; i < n; i++) ind.Perm[i] = i;
            GreedyFlip(ind, nodes, startPnt, px, py, pz, rCost, jCost);
            ind.Cost = Evaluate(ind, nodes, startPnt, px, py, pz, rCost, jCost);
            return ind;
        }

        /// <summary>
        /// Nearest-neighbor tour from a random first node; K-NN candidates are tried first,
        /// then all unused nodes.
        /// </summary>
        private static Individual CreateNearestNeighbor(NodeInfo[] nodes, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost, Random rnd, int[][] candidates)
        {
            // Orientation here is chosen by squared distance alone, without reverseCost or
            // GreedyFlip; Evaluate then scores the tour as built.
            var ind = new Individual(n);
            var used = new bool[n];
            Pnt pos = startPnt;

            int first = rnd.Next(n);
            ind.Perm[0] = first;
            used[first] = true;
            ref var firstNd = ref nodes[first];
            double dStart = DistSq(pos, firstNd.Start, px, py, pz);
            double dEnd = DistSq(pos, firstNd.End, px, py, pz);
            // A closed track is never flipped and is left at End. An open one is flipped when its
            // End is nearer, so the tool then leaves from Start.
            ind.Flipped[0] = !firstNd.IsClosed && dEnd < dStart;
            pos = ind.Flipped[0] ? firstNd.Start : firstNd.End;

            for (int i = 1; i < n; i++)
            {
                int bestIdx = -1;
                double bestDist = double.MaxValue;
                int prevIdx = ind.Perm[i - 1];
                // Candidates are the previous node's nearest nodes by any endpoint pair, while pos
                // is that node's actual exit, so the short list is an approximation. The full scan
                // below covers the case where every candidate is already used.
                foreach (int c in candidates[prevIdx])
                {
                    if (used[c]) continue;
                    double d = MinDistToNode(pos, nodes[c], px, py, pz);
                    if (d < bestDist) { bestDist = d; bestIdx = c; }
                }
                if (bestIdx < 0)
                {
                    for (int c = 0; c < n; c++)
                    {
                        if (used[c]) continue;
                        double d = MinDistToNode(pos, nodes[c], px, py, pz);
                        if (d < bestDist) { bestDist = d; bestIdx = c; }
                    }
                }
                if (bestIdx < 0) break;

                used[bestIdx] = true;
                ind.Perm[i] = bestIdx;
                ref var nd = ref nodes[bestIdx];
                dStart = DistSq(pos, nd.Start, px, py, pz);
                dEnd = DistSq(pos, nd.End, px, py, pz);
                ind.Flipped[i] = !nd.IsClosed && dEnd < dStart;
                pos = ind.Flipped[i] ? nd.Start : nd.End;
            }

            ind.Cost = Evaluate(ind, nodes, startPnt, px, py, pz, rCost, jCost);
            return ind;
        }

        /// <summary>Random permutation (Fisher–Yates), with greedy orientation.</summary>
        private static Individual CreateRandom(NodeInfo[] nodes, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost, Random rnd)
        {
            var ind = new Individual(n);
            for (int i = 0; i < n; i++) ind.Perm[i] = i;
            for (int i = n - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                int tmp = ind.Perm[i]; ind.Perm[i] = ind.Perm[j]; ind.Perm[j] = tmp;
            }
            GreedyFlip(ind, nodes, startPnt, px, py, pz, rCost, jCost);
            ind.Cost = Evaluate(ind, nodes, startPnt, px, py, pz, rCost, jCost);
            return ind;
        }

        /// <summary>
        /// Greedy flip pass: at each step, choose flipped or not based on immediate jump cost.
        /// Run after every individual creation to ensure starting state is good.
        /// </summary>
        private static void GreedyFlip(Individual ind, NodeInfo[] nodes, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            // Orientations are decided left to right, each from the exit of the previous choice,
            // so one pass is O(n) but never looks ahead.
            int n = ind.Perm.Length;
            Pnt prev = startPnt;
            for (int i = 0; i < n; i++)
            {
                int nodeIdx = ind.Perm[i];
                ref var nd = ref nodes[nodeIdx];
                // Closed tracks keep Flipped false and are treated as leaving from End.
                if (nd.IsClosed)
                {
                    ind.Flipped[i] = false;
                    prev = nd.End;
                }
                else
                {
                    // jCost is added to both options and cancels out. reverseCost is charged to
                    // the flipped option whatever IsReversed is, whereas Evaluate charges it when
                    // IsReversed XOR Flipped. For example, from (0,0) to a track running
                    // (10,0)→(1,0) with reverseCost 2, jIn is 10 and jOut is 1 + 2 = 3, so the
                    // track is flipped and prev becomes (10,0).
                    double jIn = CalcJump(prev, nd.Start, px, py, pz, jCost);
                    double jOut = CalcJump(prev, nd.End, px, py, pz, jCost) + rCost;
                    // Ties keep the authored direction.
                    ind.Flipped[i] = jOut < jIn;
                    prev = ind.Flipped[i] ? nd.Start : nd.End;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Individual TournamentSelect(Individual[] pop, int popSize, int tournSize, Random rnd)
        {
            // Draws tournSize members with replacement and returns the cheapest; the same
            // individual may be drawn more than once.
            var best = pop[rnd.Next(popSize)];
            for (int i = 1; i < tournSize; i++)
            {
                var c = pop[rnd.Next(popSize)];
                if (c.Cost < best.Cost) best = c;
            }
            return best;
        }

        private static void OrderCrossover(Individual p1, Individual p2, Individual child,
            int n, bool[] inChild, Random rnd)
        {
            // The segment copied from p1 is between n/5 (at least 1) and 3n/5 (at least one more)
            // positions long. For example, n = 10 gives a length from 2 to 6, and n = 2 gives 1 or
            // 2.
            int seg1 = Math.Max(1, n / 5);
            int seg2 = Math.Max(seg1 + 1, n * 3 / 5);
            int size = rnd.Next(seg1, seg2 + 1);
            int start = rnd.Next(n - size + 1);
            int end = start + size;

            Array.Clear(inChild, 0, n);
            for (int i = start; i < end; i++)
            {
                child.Perm[i] = p1.Perm[i];
                child.Flipped[i] = p1.Flipped[i];
                inChild[p1.Perm[i]] = true;
            }

            // Remaining slots fill from just after the segment, wrapping around, in p2's order
            // read from that same position. Nodes already placed are skipped, and each placed node
            // carries p2's flip. For example, n = 5, p1 = [0,1,2,3,4], p2 = [4,3,2,1,0] and
            // segment 1..2 give [3,1,2,0,4]. The loop ends because p2 holds every node once.
            int ip = end % n, ic = end % n;
            int filled = end - start;
            while (filled < n)
            {
                int nodeIdx = p2.Perm[ic];
                if (!inChild[nodeIdx])
                {
                    child.Perm[ip] = nodeIdx;
                    child.Flipped[ip] = p2.Flipped[ic];
                    ip = (ip + 1) % n;
                    filled++;
                }
                ic = (ic + 1) % n;
            }
        }

        private static void Mutate(Individual ind, int n, NodeInfo[] nodes, int[][] candidates,
            Random rnd, double px, double py, double pz)
        {
            if (n < 2) return;
            double r = rnd.NextDouble();

            // 25% — neighbor swap: pick a node and swap with one of its K-NN
            if (r < 0.25)
            {
                int i = rnd.Next(n);
                int j;
                var cand = candidates[ind.Perm[i]];
                // 80% of the time the partner is one of the node's nearest neighbours, located by
                // a linear scan of Perm. Otherwise, or when that lands on i itself, the partner is
                // random.
                if (cand.Length > 0 && rnd.NextDouble() < 0.8)
                {
                    int target = cand[rnd.Next(cand.Length)];
                    // find its current index
                    j = -1;
                    for (int t = 0; t < n; t++) if (ind.Perm[t] == target) { j = t; break; }
                    if (j < 0 || j == i) j = rnd.Next(n);
                }
                else j = rnd.Next(n);
                if (i != j)
                {
                    // Swapping Flipped along with Perm keeps each track's direction as it moves.
                    int tmp = ind.Perm[i]; ind.Perm[i] = ind.Perm[j]; ind.Perm[j] = tmp;
                    bool b = ind.Flipped[i]; ind.Flipped[i] = ind.Flipped[j]; ind.Flipped[j] = b;
                }
            }
            // 30% — 2-opt reverse
            else if (r < 0.55)
            {
                int i = rnd.Next(n), j = rnd.Next(n);
                if (i > j) { int t = i; i = j; j = t; }
                int seg = j - i + 1;
                // Segments of length 1 or longer than 20 positions leave the individual unchanged,
                // so this branch is sometimes a no-op.
                if (seg >= 2 && seg <= Math.Min(n, 20)) // cap segment for speed
                    ReverseSegment(ind, i, j);
            }
            // 25% — Or-opt: extract 1 node and reinsert at another position
            else if (r < 0.80)
            {
                int i = rnd.Next(n), j = rnd.Next(n);
                if (i != j)
                {
                    int nodeIdx = ind.Perm[i];
                    bool fl = ind.Flipped[i];
                    // Moving the node from i to j shifts the nodes between them one place toward
                    // i. For example, [a,b,c,d,e] with i = 1, j = 3 gives [a,c,d,b,e], and with i
                    // = 3, j = 1 gives [a,d,b,c,e]. Array.Copy handles the overlapping ranges.
                    if (j < i)
                    {
                        Array.Copy(ind.Perm, j, ind.Perm, j + 1, i - j);
                        Array.Copy(ind.Flipped, j, ind.Flipped, j + 1, i - j);
                    }
                    else
                    {
                        Array.Copy(ind.Perm, i + 1, ind.Perm, i, j - i);
                        Array.Copy(ind.Flipped, i + 1, ind.Flipped, i, j - i);
                    }
                    ind.Perm[j] = nodeIdx;
                    ind.Flipped[j] = fl;
                }
            }
            // 20% — flip a single node (keeps winning paths recoverable)
            else
            {
                // A flip on a closed track changes no cost, since its entry and exit ignore
                // Flipped.
                int i = rnd.Next(n);
                ind.Flipped[i] = !ind.Flipped[i];
            }
        }

        /// <summary>
        /// Running positions i..j (inclusive) backwards also runs each of those tracks in the other
        /// direction, so every flag is toggled as well. For example, Perm [a,b,c] with Flipped
        /// [F,T,F] over 0..2 becomes Perm [c,b,a] with Flipped [T,F,T].
        /// </summary>
        private static void ReverseSegment(Individual ind, int i, int j)
        {
            int seg = j - i + 1;
            Array.Reverse(ind.Perm, i, seg);
            Array.Reverse(ind.Flipped, i, seg);
            // Flip the orientation of each node in the segment (since path reversed)
            for (int k = i; k <= j; k++)
                ind.Flipped[k] = !ind.Flipped[k];
        }

        /// <summary>
        /// Swap improvement pass with O(1) delta evaluation.
        /// Only considers pairs of positions at most K apart to keep cost linear-ish.
        /// </summary>
        private static bool LocalSearch2Opt(Individual ind, NodeInfo[] nodes, int n,
            Pnt startPnt, double px, double py, double pz, double rCost, double jCost,
            Stopwatch sw = null, long deadlineMs = long.MaxValue)
        {
            if (n < 3) return false;
            bool improved = false;
            // Each position is paired with at most the next eight positions, so one pass costs
            // about 8n pairs of EdgeCost calls.
            int K = Math.Min(8, n - 1);

            for (int i = 0; i < n - 1; i++)
            {
                // The deadline is checked every 16 outer steps, which keeps Stopwatch reads off
                // the inner loop.
                if (sw != null && (i & 15) == 0 && sw.ElapsedMilliseconds >= deadlineMs) break;

                for (int dj = System.Math.Min(n - 1, i + K), j = i + 1; j <= dj; j++)
                {
                    // Summing EdgeCost for both positions covers every jump the swap changes. For
                    // adjacent positions the jump between them is counted in both terms, before
                    // and after alike. The incremental Cost is only a running figure, because any
                    // accepted swap leads to a full re-flip and re-evaluation below.
                    double before = EdgeCost(ind, nodes, i, n, startPnt, px, py, pz, rCost, jCost)
                                  + EdgeCost(ind, nodes, j, n, startPnt, px, py, pz, rCost, jCost);

                    int tp = ind.Perm[i]; ind.Perm[i] = ind.Perm[j]; ind.Perm[j] = tp;
                    bool tf = ind.Flipped[i]; ind.Flipped[i] = ind.Flipped[j]; ind.Flipped[j] = tf;

                    double after = EdgeCost(ind, nodes, i, n, startPnt, px, py, pz, rCost, jCost)
                                 + EdgeCost(ind, nodes, j, n, startPnt, px, py, pz, rCost, jCost);

                    // A rejected swap is undone by swapping back, so the arrays return to their
                    // state before the trial.
                    if (after < before - 1e-9)
                    {
                        ind.Cost += after - before;
                        improved = true;
                    }
                    else
                    {
                        tp = ind.Perm[i]; ind.Perm[i] = ind.Perm[j]; ind.Perm[j] = tp;
                        tf = ind.Flipped[i]; ind.Flipped[i] = ind.Flipped[j]; ind.Flipped[j] = tf;
                    }
                }
            }
            if (improved)
            {
                // GreedyFlip may change orientations kept during the search, and Evaluate then
                // replaces the running cost with an exact total.
                GreedyFlip(ind, nodes, startPnt, px, py, pz, rCost, jCost);
                ind.Cost = Evaluate(ind, nodes, startPnt, px, py, pz, rCost, jCost);
            }
            return improved;
        }

        /// <summary>Cost to REACH node i: from entry (start or end based on flip)</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double EdgeCost(Individual ind, NodeInfo[] nodes, int i, int n, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            // Covers the jump into position i, the jump out to position i+1 when there is one, and
            // reverseCost for i. Orientation follows the same closed-track rule as Evaluate.
            int nodeIdx = ind.Perm[i];
            ref var nd = ref nodes[nodeIdx];
            bool flipped = ind.Flipped[i];
            Pnt entry = (flipped && !nd.IsClosed) ? nd.End : nd.Start;
            Pnt exit = (flipped && !nd.IsClosed) ? nd.Start : nd.End;

            Pnt prev = (i == 0) ? startPnt : GetExit(ind, nodes, i - 1);
            double d = CalcJump(prev, entry, px, py, pz, jCost);
            if (i < n - 1)
            {
                Pnt next = GetEntry(ind, nodes, i + 1);
                d += CalcJump(exit, next, px, py, pz, jCost);
            }
            // ^ binds tighter than &&, so reverseCost applies to an open track whose final
            // IsReversed, as BuildResult computes it, is true.
            if (nd.IsReversed ^ flipped && !nd.IsClosed) d += rCost;
            return d;
        }

        /// <summary>
        /// Entry and exit of a closed track are always Start and End, whatever Flipped says.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Pnt GetEntry(Individual ind, NodeInfo[] nodes, int i)
        {
            int idx = ind.Perm[i];
            ref var nd = ref nodes[idx];
            return (ind.Flipped[i] && !nd.IsClosed) ? nd.End : nd.Start;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Pnt GetExit(Individual ind, NodeInfo[] nodes, int i)
        {
            int idx = ind.Perm[i];
            ref var nd = ref nodes[idx];
            return (ind.Flipped[i] && !nd.IsClosed) ? nd.Start : nd.End;
        }

        /// <summary>Merge top `takeN` from src into front of dest by cost (dest assumed sorted)</summary>
        private static void MergeTopN(Individual[] dest, int destLen, Individual[] src, int srcLen, int takeN)
        {
            // Use a temp array for merged top N (bounded, small)
            var merged = new Individual[takeN];
            // Takes dest items by reference and src items as clones, because src is the reusable
            // child buffer; ties go to dest.
            int di = 0, si = 0, outIdx = 0;
            while (outIdx < takeN)
            {
                // Both inputs must be sorted ascending. If together they hold fewer than takeN,
                // the loop stops early and dest beyond outIdx is left as it was.
                if (di < destLen && (si >= srcLen || dest[di].Cost <= src[si].Cost))
                    merged[outIdx++] = dest[di++];
                else if (si < srcLen)
                    merged[outIdx++] = src[si++].Clone();
                else break;
            }
            for (int i = 0; i < outIdx; i++) dest[i] = merged[i];
        }

        /// <summary>Find near-duplicata in population (nearly same cost), re-roll randomly</summary>
        private static int DeduplicateAndInject(Individual[] pop, int popSize, NodeInfo[] nodes, int n,
            Pnt startPnt, double px, double py, double pz, double rCost, double jCost, Random rnd, int[][] candidates)
        {
            int injected = 0;
            // The loop starts at 1, so the best individual is never replaced. Each entry is
            // compared with the one before it, which may itself have just been replaced.
            for (int i = 1; i < popSize; i++)
            {
                // For example, a best cost of 1000 gives a threshold of 0.1; with a best cost of
                // zero no pair qualifies.
                double delta = Math.Abs(pop[i].Cost - pop[i - 1].Cost);
                // Tight interval: both in the same "bucket" (< 0.01% of best)
                if (delta < pop[0].Cost * 0.0001)
                {
                    // Inject diversity: replace one with a random/NN candidate
                    if (rnd.NextDouble() < 0.5)
                        pop[i] = CreateNearestNeighbor(nodes, n, startPnt, px, py, pz, rCost, jCost, rnd, candidates);
                    else
                        pop[i] = CreateRandom(nodes, n, startPnt, px, py, pz, rCost, jCost, rnd);
                    injected++;
                }
            }
            // The sort restores the ascending order that MergeTopN and the rest of the loop depend
            // on.
            if (injected > 0)
                Array.Sort(pop, (a, b) => a.Cost.CompareTo(b.Cost));
            return injected;
        }

        /// <summary>
        /// Build k-nearest-neighbor candidate list: for each node, up to k nodes
        /// whose minimum-distance endpoints are close. Used by NN construction and mutation.
        /// </summary>
        private static int[][] BuildCandidateList(NodeInfo[] nodes, int n, int k, double px, double py, double pz)
        {
            var result = new int[n][];
            int kk = Math.Min(k, n - 1);
            // kk is zero only for a single node, which then has no candidates.
            if (kk <= 0)
            {
                for (int i = 0; i < n; i++) result[i] = Array.Empty<int>();
                return result;
            }
            // Sort all distances per node and keep the closest k
            var topDist = new (double d, int idx)[n];
            // topDist is one scratch buffer reused for every node. Building all the lists costs
            // O(n² log n).
            for (int i = 0; i < n; i++)
            {
                int count = 0;
                for (int j = 0; j < n; j++)
                {
                    if (j == i) continue;
                    // Distance is the smallest of the four endpoint pairings, worked out the same
                    // way for open and closed tracks.
                    double d = MinNodeDistSq(nodes[i], nodes[j], px, py, pz);
                    topDist[count++] = (d, j);
                }
                // Sorts the n - 1 distances to the other nodes; the order among equal distances is
                // unspecified.
                Array.Sort(topDist, 0, count, Comparer<(double, int)>.Create((a, b) => a.Item1.CompareTo(b.Item1)));
                int take = Math.Min(kk, count);
                result[i] = new int[take];
                for (int t = 0; t < take; t++) result[i][t] = topDist[t].idx;
            }
            return result;
        }

        private static double Evaluate(Individual ind, NodeInfo[] nodes, Pnt startPnt,
            double px, double py, double pz, double rCost, double jCost)
        {
            // The total is the sum of weighted jumps from startPnt into each track's entry, each
            // taken from the previous track's exit, plus reverseCost per reversed open track. Burn
            // lengths do not depend on the order and are left out, and there is no jump back to
            // startPnt.
            double total = 0;
            Pnt prev = startPnt;
            int n = ind.Perm.Length;
            for (int i = 0; i < n; i++)
            {
                int nodeIdx = ind.Perm[i];
                ref var nd = ref nodes[nodeIdx];
                bool flipped = ind.Flipped[i];
                Pnt entry = (flipped && !nd.IsClosed) ? nd.End : nd.Start;
                Pnt exit = (flipped && !nd.IsClosed) ? nd.Start : nd.End;
                total += CalcJump(prev, entry, px, py, pz, jCost);
                if (nd.IsReversed ^ flipped && !nd.IsClosed) total += rCost;
                prev = exit;
            }
            return total;
        }

        /// <summary>
        /// Weighted Euclidean length plus the fixed per-jump cost: (0,0,0) to (3,4,0) with unit
        /// weights and a jCost of 0.5 gives 5.5.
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
        /// Squared weighted distance without jCost, used where only comparisons matter, so no
        /// square root is taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double DistSq(Pnt a, Pnt b, double px, double py, double pz)
        {
            double dx = (a.X - b.X) * px, dy = (a.Y - b.Y) * py, dz = (a.Z - b.Z) * pz;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// A closed track is only entered at Start, so End is not considered for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double MinDistToNode(Pnt pos, in NodeInfo nd, double px, double py, double pz)
        {
            double d1 = DistSq(pos, nd.Start, px, py, pz);
            if (nd.IsClosed) return d1;
            double d2 = DistSq(pos, nd.End, px, py, pz);
            return d1 < d2 ? d1 : d2;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double MinNodeDistSq(in NodeInfo a, in NodeInfo b, double px, double py, double pz)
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

        /// <summary>
        /// Output follows best.Perm, one track per node. Tracks that are not flipped and not
        /// rotated are added as the same instances that came in; the others are clones.
        /// </summary>
        private static List<LaserTrack> BuildResult(Individual best, NodeInfo[] nodes,
            List<LaserTrack> validTracks, int n, Pnt startPnt,
            double px, double py, double pz)
        {
            var result = new List<LaserTrack>(n);
            Pnt prevPos = startPnt; // track last laser-off position for ring rebase
            for (int i = 0; i < n; i++)
            {
                int origIdx = best.Perm[i];
                var track = validTracks[nodes[origIdx].OriginalIndex];
                bool flip = best.Flipped[i];

                LaserTrack toAdd = track;
                // Flipped is applied whether or not the track is closed, so a closed track whose
                // flag is set is also reversed here, even though the cost model ignores its flag.
                bool finalReverse = track.IsReversed ^ flip;
                if (finalReverse != track.IsReversed)
                {
                    toAdd = CloneTrack(track);
                    toAdd.Points.Reverse();
                    toAdd.IsReversed = finalReverse;
                }

                // Closed ring starting-point optimization:
                // Since a closed ring is geometrically identical under any rotation,
                // we rebase it so that the starting vertex sits nearest to the previous
                // exit position (and next entry).
                if (toAdd.IsClosed && toAdd.Points.Count > 2)
                {
                    // nextEntry is the next track's entry from its cached endpoints and flip,
                    // taken before that track is itself rotated; without a next track it goes
                    // unused.
                    bool hasNext = i < n - 1;
                    Pnt nextEntry = prevPos; // fallback
                    if (hasNext)
                    {
                        int nextOrig = best.Perm[i + 1];
                        bool nextFlip = best.Flipped[i + 1];
                        ref var nextNd = ref nodes[nextOrig];
                        nextEntry = (nextFlip && !nextNd.IsClosed) ? nextNd.End : nextNd.Start;
                    }
                    // Rotation happens only here, so the GA scored every closed track as entered
                    // at its first point and left at its last.
                    toAdd = RebaseClosedTrack(toAdd, prevPos, hasNext, nextEntry, px, py, pz);
                }

                // After this, prevPos becomes the last point of the emitted track, after any
                // reversal and rotation; the next ring rebase measures from there.
                result.Add(toAdd);

                // Track laser-off position: last point of this burned track
                if (toAdd.Points != null && toAdd.Points.Count > 0)
                    prevPos = toAdd.Points[toAdd.Points.Count - 1];
            }
            return result;
        }

        /// <summary>
        /// Rotate a closed ring so that its new starting vertex is the one closest
        /// (in the weighted-metric sense) to both the incoming jump position
        /// (prevPos) and the outgoing jump (to nextEntry). The ring stays closed
        /// (last point duplicates the first after rebase for authored closed rings).
        /// </summary>
        private static LaserTrack RebaseClosedTrack(LaserTrack track, Pnt prevPos,
            bool hasNext, Pnt nextEntry, double px, double py, double pz)
        {
            // The same instance is returned whenever nothing is rotated.
            if (track?.Points == null || !track.IsClosed || track.Points.Count < 3)
                return track;

            var pts = track.Points;
            int cnt = pts.Count;
            // For closed tracks, internally points can be:
            //   [A, B, ..., Z] (implicit close, no trailing duplicate of A)
            //   [A, B, ..., Z, A] (explicit trailing duplicate)
            // Treat only the "ring" (excluding trailing dup if present) as the
            // set of distinct nodes we are allowed to reorder.
            double ex = pts[0].X - pts[cnt - 1].X;
            double ey = pts[0].Y - pts[cnt - 1].Y;
            double ez = pts[0].Z - pts[cnt - 1].Z;
            // First and last points closer than 1e-9 (squared 1e-18, unweighted) count as the same
            // point. For example, [A,B,C,D,A] has cnt 5 and ring 4.
            bool explicitDup = ex * ex + ey * ey + ez * ez <= 1e-18;
            int ring = explicitDup ? cnt - 1 : cnt;
            if (ring < 2) return track;

            // Evaluate each candidate rotation start by its approach + exit cost.
            int bestStart = 0;
            // A later start must beat the current best by more than 1e-12, so ties keep the
            // earliest start, and start 0 wins any tie.
            double bestScore = RebaseScore(pts, ring, 0, prevPos, hasNext, nextEntry, px, py, pz);
            for (int s = 1; s < ring; s++)
            {
                double sc = RebaseScore(pts, ring, s, prevPos, hasNext, nextEntry, px, py, pz);
                if (sc < bestScore - 1e-12) { bestScore = sc; bestStart = s; }
            }
            if (bestStart == 0) return track;  // no improvement; keep as-is

            // For example, [A,B,C,D,A] with bestStart 2 becomes [C,D,A,B,C]. The clone gets its
            // own point list, so the input track is unchanged.
            var rebased = CloneTrack(track);
            var newPts = new List<Pnt>(cnt);
            for (int k = 0; k < ring; k++)
                newPts.Add(pts[(bestStart + k) % ring]);
            if (explicitDup) newPts.Add(newPts[0]);  // preserve trailing dup for firmware CloseFigure
            rebased.Points = newPts;
            return rebased;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double RebaseScore(List<Pnt> pts, int ring, int start,
            Pnt prev, bool hasNext, Pnt next, double px, double py, double pz)
        {
            var cand = pts[start];       // new ring-start node
            // Incoming jump: prev → cand (reach this ring start)
            double dx = (prev.X - cand.X) * px;
            double dy = (prev.Y - cand.Y) * py;
            double dz = (prev.Z - cand.Z) * pz;
            // Scores add squared weighted distances, so one long jump weighs more than two shorter
            // ones with the same total length.
            double score = dx * dx + dy * dy + dz * dz;

            // Outgoing jump: the ring leaves to nextEntry from its last point. A ring shorter
            // than pts repeats its first point, so it ends at cand; otherwise it ends at
            // pts[(start + ring - 1) mod ring].
            if (hasNext)
            {
                var lastPt = pts[ring < pts.Count ? start : (start + ring - 1) % ring];
                double odx = (lastPt.X - next.X) * px;
                double ody = (lastPt.Y - next.Y) * py;
                double odz = (lastPt.Z - next.Z) * pz;
                score += odx * odx + ody * ody + odz * odz;
            }

            return score;
        }

        /// <summary>
        /// Copies the listed properties and gives the clone its own point list, so reversing or
        /// rotating it leaves the source track's list as it was.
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
            Points = new List<Pnt>(src.Points)
        };

        /// <summary>
        /// Per-track data cached once, so the cost loops read endpoints and flags from one array.
        /// It is read through ref to avoid copying the struct.
        /// </summary>
        private struct NodeInfo
        {
            /// <summary>
            /// Equals the node's position in nodes and in validTracks.
            /// </summary>
            public int OriginalIndex;
            public Pnt Start, End;
            public bool IsClosed;
            public bool IsReversed;
            public double JumpSpeed;
            public double JumpDelay;
            public double LaserOnDelay;
        }

        /// <summary>
        /// One candidate solution. Perm[k] is the node burned at step k and Flipped[k] is its
        /// direction at that step, so a flag belongs to a position and must move with its node.
        /// Cost is double.MaxValue until evaluated and must be refreshed after any change to the
        /// arrays.
        /// </summary>
        private sealed class Individual
        {
            public int[] Perm;
            public bool[] Flipped;
            public double Cost;
            public Individual(int n) { Perm = new int[n]; Flipped = new bool[n]; Cost = double.MaxValue; }
            public Individual Clone()
            {
                var c = new Individual(Perm.Length);
                Array.Copy(Perm, c.Perm, Perm.Length);
                Array.Copy(Flipped, c.Flipped, Flipped.Length);
                c.Cost = Cost;
                return c;
            }
            /// <summary>
            /// Reuses this instance's arrays, so src must have the same length; this lets the
            /// generation loop fill children without allocating.
            /// </summary>
            public void CopyFrom(Individual src)
            {
                Array.Copy(src.Perm, Perm, Perm.Length);
                Array.Copy(src.Flipped, Flipped, Flipped.Length);
                Cost = src.Cost;
            }
        }
    }
}
