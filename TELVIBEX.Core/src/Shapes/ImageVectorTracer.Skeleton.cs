/*
 * Turns a thinned binary image into centerline pixel paths. _ReadSkeleton copies the Mat into a
 * flat 0/1 byte array, and all neighbour logic works on that array through the fixed offset table
 * and _SkeletonDegree. _PruneShortSpurs edits the array and writes it back into the same Mat as
 * 0/255, so a later _TraceSkeleton on that Mat sees the pruned skeleton. _TraceSkeleton first
 * walks out from every node pixel, then sweeps again for inked pixels left unvisited and traces
 * each as a closed ring.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using OpenCvSharp;
using Mat = OpenCvSharp.Mat;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Centerline tracing on a one-pixel skeleton (8-connected, non-zero = ink): short spurs are
/// pruned, then the skeleton is walked into pixel paths between its end and junction pixels,
/// with the remaining rings traced as closed paths.
/// </summary>
public static partial class ImageVectorTracer
{
    /// <summary>
    /// Offsets start east and turn through south, with y growing downward; this order decides which
    /// candidate a walk takes when several qualify.
    /// </summary>
    private static readonly (int X, int Y)[] _SkeletonNeighbours =
        { (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1) };

    /// <summary>
    /// Copies row by row through Ptr(y), so padding in the Mat is skipped; it reads width bytes per
    /// row, one byte per pixel, stored at y·width + x.
    /// </summary>
    private static byte[] _ReadSkeleton(Mat skeleton, out int width, out int height)
    {
        width = skeleton.Width;
        height = skeleton.Height;
        var pixels = new byte[width * height];
        var row = new byte[width];
        for (int y = 0; y < height; y++)
        {
            System.Runtime.InteropServices.Marshal.Copy(skeleton.Ptr(y), row, 0, width);
            for (int x = 0; x < width; x++) pixels[y * width + x] = row[x] != 0 ? (byte)1 : (byte)0;
        }
        return pixels;
    }

    /// <summary>
    /// Outside the image counts as background; 1 marks an end, 2 a stroke pixel, 3 or more a
    /// junction, 0 an isolated dot.
    /// </summary>
    private static int _SkeletonDegree(byte[] pixels, int width, int height, int x, int y)
    {
        int degree = 0;
        foreach (var (dx, dy) in _SkeletonNeighbours)
        {
            int nx = x + dx, ny = y + dy;
            if (nx >= 0 && ny >= 0 && nx < width && ny < height && pixels[ny * width + nx] != 0) degree++;
        }
        return degree;
    }

    /// <summary>
    /// Removes branches of at most <paramref name="maxLength"/> pixels that run from an end pixel
    /// into a junction (the junction stays). Free-standing short strokes are kept: the length
    /// filter after tracing decides on them.
    /// </summary>
    private static void _PruneShortSpurs(Mat skeleton, int maxLength)
    {
        var pixels = _ReadSkeleton(skeleton, out int width, out int height);
        var branch = new List<int>();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Pixels erased by earlier spurs in this same scan already read as 0 here.
                if (pixels[y * width + x] == 0 || _SkeletonDegree(pixels, width, height, x, y) != 1) continue;
                branch.Clear();
                int cx = x, cy = y, previous = -1;
                bool reachesJunction = false;
                // The walk stops at maxLength + 1 pixels, already too long to erase, which bounds
                // the work per end pixel.
                while (branch.Count <= maxLength)
                {
                    branch.Add(cy * width + cx);
                    int next = -1, count = 0;
                    foreach (var (dx, dy) in _SkeletonNeighbours)
                    {
                        int nx = cx + dx, ny = cy + dy;
                        if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                        int index = ny * width + nx;
                        // Earlier branch pixels are skipped too, since after a diagonal step one
                        // can still be adjacent.
                        if (pixels[index] == 0 || index == previous || branch.Contains(index)) continue;
                        next = index; count++;
                    }
                    // No way forward means the stroke ended without meeting a junction, so it is
                    // kept.
                    if (count == 0) break;
                    int nextX = next % width, nextY = next / width;
                    // The junction pixel itself never enters the branch, so it survives. Example
                    // with maxLength 3: end A, then B, then junction J gives branch {A, B}, which
                    // is erased.
                    if (count > 1 || _SkeletonDegree(pixels, width, height, nextX, nextY) > 2)
                    {
                        reachesJunction = true;
                        break;
                    }
                    previous = cy * width + cx;
                    cx = nextX; cy = nextY;
                }
                if (reachesJunction && branch.Count <= maxLength)
                    foreach (int index in branch) pixels[index] = 0;
            }
        }
        var row = new byte[width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++) row[x] = pixels[y * width + x] != 0 ? (byte)255 : (byte)0;
            System.Runtime.InteropServices.Marshal.Copy(row, 0, skeleton.Ptr(y), width);
        }
    }

    /// <summary>
    /// Walks the skeleton into paths: every stroke between two node pixels (ends and junctions,
    /// i.e. pixels without exactly two neighbours) once, then each ring without nodes as a closed
    /// path. Cancellation is checked once per row of start pixels.
    /// </summary>
    private static List<RasterPath> _TraceSkeleton(Mat skeleton, CancellationToken cancellationToken)
    {
        // linkedNodes keys a node pair as (smaller index, larger index), so two touching nodes
        // give one link whichever is scanned first.
        var pixels = _ReadSkeleton(skeleton, out int width, out int height);
        var paths = new List<RasterPath>();
        var visited = new bool[pixels.Length];
        var linkedNodes = new HashSet<(int, int)>();
        bool IsNode(int index) =>
            _SkeletonDegree(pixels, width, height, index % width, index / width) != 2;

        IEnumerable<int> Neighbours(int index)
        {
            int x = index % width, y = index / width;
            foreach (var (dx, dy) in _SkeletonNeighbours)
            {
                int nx = x + dx, ny = y + dy;
                if (nx >= 0 && ny >= 0 && nx < width && ny < height && pixels[ny * width + nx] != 0)
                    yield return ny * width + nx;
            }
        }

        // An open walk ends on the next node, which is added to the path but not marked visited,
        // so that node can still start its own walks.
        RasterPath Walk(int start, int first, bool closedRing)
        {
            var path = new RasterPath { IsClosed = closedRing };
            path.Points.Add(new Point2d(start % width, start / width));
            int previous = start, current = first;
            while (true)
            {
                path.Points.Add(new Point2d(current % width, current / width));
                // Reaching start again closes a ring, or for an open walk a loop that leaves and
                // re-enters the same node.
                if (current == start) break;
                if (!closedRing && IsNode(current)) break;
                visited[current] = true;
                int next = -1;
                foreach (int neighbour in Neighbours(current))
                {
                    if (neighbour == previous) continue;
                    // Returning to start needs at least three points on the path, so a closing
                    // loop has at least two pixels besides start.
                    if (neighbour == start && path.Points.Count > 2) { next = neighbour; break; }
                    if (visited[neighbour] && neighbour != start) continue;
                    // The first candidate in table order is kept, but an open walk switches to any
                    // node neighbour, so it stops on an adjacent junction instead of running past
                    // it.
                    if (next < 0 || (!closedRing && IsNode(neighbour))) next = neighbour;
                }
                if (next < 0) break;
                previous = current;
                current = next;
            }
            return path;
        }

        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                // Every inner pixel of a walked stroke becomes visited, so the node at the
                // stroke's other end skips it and the stroke is listed once.
                if (pixels[index] == 0 || !IsNode(index)) continue;
                visited[index] = true;
                foreach (int neighbour in Neighbours(index))
                {
                    if (IsNode(neighbour))
                    {
                        // Two touching nodes form a one-step stroke, listed once.
                        if (linkedNodes.Add((Math.Min(index, neighbour), Math.Max(index, neighbour))))
                        {
                            var link = new RasterPath();
                            link.Points.Add(new Point2d(x, y));
                            link.Points.Add(new Point2d(neighbour % width, neighbour / width));
                            paths.Add(link);
                        }
                        continue;
                    }
                    // A visited neighbour lies on a stroke already walked from its other end.
                    if (visited[neighbour]) continue;
                    paths.Add(Walk(index, neighbour, false));
                }
            }
        }

        // Inked pixels still unvisited were reached from no node; each one found starts a closed
        // walk that marks the rest of its ring visited.
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                if (pixels[index] == 0 || visited[index]) continue;
                visited[index] = true;
                int first = -1;
                foreach (int neighbour in Neighbours(index)) { first = neighbour; break; }
                if (first < 0) continue;
                paths.Add(Walk(index, first, true));
            }
        }
        return paths;
    }
}
