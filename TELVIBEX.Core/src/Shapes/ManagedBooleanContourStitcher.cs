/*
 * Joins boolean section fragments into closed polylines on an all-or-nothing basis: a null, short
 * or non-finite fragment, an ambiguous junction or a broken loop makes Stitch return an empty
 * list. Fragments already closed within tolerance are kept whole. The rest become edges between
 * nodes, and FindNode merges endpoints lying within tolerance by searching a grid of
 * tolerance-wide cells. Each node must join exactly two edges; every unused edge then starts a
 * walk that follows node-to-edge links back to its start node.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

internal static class ManagedBooleanContourStitcher
{
	public static IReadOnlyList<Pnt2d[]> Stitch(
		IReadOnlyList<Pnt2d[]> fragments,
		double tolerance = 1.0e-7,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		if (fragments == null || fragments.Count == 0 ||
			!double.IsFinite(tolerance) || tolerance <= 0)
		{
			return Array.Empty<Pnt2d[]>();
		}

		var closed = new List<Pnt2d[]>();
		var nodes = new List<Node>();
		var buckets = new Dictionary<(long X, long Y), List<int>>();
		var edges = new List<Edge>();

		int pointCounter = 0;
		foreach (var fragment in fragments)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (fragment == null || fragment.Length < 2)
				return Array.Empty<Pnt2d[]>();
			foreach (var point in fragment)
			{
				// The mask checks for cancellation once every 256 points.
				if ((++pointCounter & 0xFF) == 0)
					cancellationToken.ThrowIfCancellationRequested();
				if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
					return Array.Empty<Pnt2d[]>();
			}

			// One OCCT Section result per piece: preserve it independently of coordinate values.
			// Nested closed result windows must never be approximated into one outer contour.
			if (fragment.Length >= 4 && fragment[0].Distance(fragment[^1]) <= tolerance)
			{
				// The clone leaves the caller's array untouched while the last point is snapped
				// exactly onto the first.
				var directClosed = (Pnt2d[])fragment.Clone();
				directClosed[^1] = directClosed[0];
				closed.Add(directClosed);
				continue;
			}

			int start = FindNode(fragment[0], nodes, buckets, tolerance);
			int end = FindNode(fragment[^1], nodes, buckets, tolerance);
			// Both endpoints merged into one node, so the fragment closes on itself. A three-point
			// fragment A, B, A' with A' near A lands here and fails the whole result.
			if (start == end)
			{
				// A self-closed section boundary has both endpoints on the same node.
				// Keep the original exact/Section-order points instead of stitching it as an edge.
				if (fragment.Length < 4)
					return Array.Empty<Pnt2d[]>();
				var selfClosed = (Pnt2d[])fragment.Clone();
				selfClosed[0] = nodes[start].Point;
				selfClosed[^1] = selfClosed[0];
				closed.Add(selfClosed);
				continue;
			}

			int edgeIndex = edges.Count;
			edges.Add(new Edge { Points = fragment, Start = start, End = end });
			nodes[start].Edges.Add(edgeIndex);
			nodes[end].Edges.Add(edgeIndex);
		}

		foreach (var node in nodes)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Every node must join exactly two edges; anything else is ambiguous.
			if (node.Edges.Count != 2)
				return Array.Empty<Pnt2d[]>();
		}

		for (int i = 0; i < edges.Count; i++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (edges[i].Used)
				continue;
			var contour = new List<Pnt2d>();
			int loopStart = edges[i].Start;
			int current = loopStart;
			int edgeIndex = i;
			int visited = 0;
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// A walk steps once per edge it consumes, so exceeding the edge count means the
				// links never lead back to the start.
				if (++visited > edges.Count + 1)
					return Array.Empty<Pnt2d[]>();
				var edge = edges[edgeIndex];
				if (edge.Used)
					return Array.Empty<Pnt2d[]>();
				edge.Used = true;
				// Direction comes from which end touches the current node, so fragments may arrive
				// in either orientation.
				bool forward = edge.Start == current;
				int next = forward ? edge.End : edge.Start;

				if (contour.Count == 0)
					contour.Add(nodes[current].Point);
				if (forward)
				{
					// Copy only strictly interior fragment points. Contour substructure must survive traversal;
					// global collinear simplification is forbidden at this layer.
					for (int p = 1; p < edge.Points.Length - 1; p++)
					{
						if ((p & 0xFF) == 0)
							cancellationToken.ThrowIfCancellationRequested();
						contour.Add(edge.Points[p]);
					}
				}
				else
				{
					for (int p = edge.Points.Length - 2; p > 0; p--)
					{
						if ((p & 0xFF) == 0)
							cancellationToken.ThrowIfCancellationRequested();
						contour.Add(edge.Points[p]);
					}
				}
				// The merged node point, not the fragment endpoint, ends each edge, so
				// neighbouring fragments meet on identical coordinates.
				contour.Add(nodes[next].Point);
				current = next;
				if (current == loopStart)
					break;
				var incident = nodes[current].Edges;
				// Every node has exactly two edges, so the next edge is simply the one not just
				// walked.
				edgeIndex = incident[0] == edgeIndex ? incident[1] : incident[0];
			}
			// Two two-point fragments between nodes A and B walk to A, B, A. That is only three
			// points, so the stitch fails.
			if (contour.Count < 4)
				return Array.Empty<Pnt2d[]>();
			contour[^1] = contour[0];
			closed.Add(contour.ToArray());
		}

		cancellationToken.ThrowIfCancellationRequested();
		return closed;
	}

	private static int FindNode(
		Pnt2d point,
		List<Node> nodes,
		Dictionary<(long X, long Y), List<int>> buckets,
		double tolerance)
	{
		// Deterministic grid whose cell width equals the tolerance; the neighbouring
		// cells are searched for an existing node within tolerance.
		if (!Cell(point, out long cellX, out long cellY, tolerance))
			return AddNode(point, 0, 0);

		// With cells one tolerance wide, any node within tolerance lies in the 3x3 block around
		// the point's cell, and the first match in insertion order wins. For example, with
		// tolerance 1e-7, x = 3.5e-7 falls in cell 3.
		for (long dy = -1; dy <= 1; dy++)
			for (long dx = -1; dx <= 1; dx++)
			{
				var key = (cellX + dx, cellY + dy);
				if (!buckets.TryGetValue(key, out var candidates))
					continue;
				foreach (var candidate in candidates)
				{
					if (nodes[candidate].Point.Distance(point) <= tolerance)
						return candidate;
				}
			}

		return AddNode(point, cellX, cellY);

		int AddNode(Pnt2d p, long x, long y)
		{
			int index = nodes.Count;
			nodes.Add(new Node { Point = p });
			if (!buckets.TryGetValue((x, y), out var cell))
				buckets[(x, y)] = cell = new List<int>();
			cell.Add(index);
			return index;
		}
	}

	private static bool Cell(Pnt2d point, out long x, out long y, double size)
	{
		double rawX = Math.Floor(point.X / size);
		double rawY = Math.Floor(point.Y / size);
		// When the cell index would not fit a long, this returns false and FindNode files the node
		// under cell (0, 0) without searching.
		if (rawX < long.MinValue || rawX > long.MaxValue ||
			rawY < long.MinValue || rawY > long.MaxValue)
		{
			x = y = 0;
			return false;
		}
		x = (long)rawX;
		y = (long)rawY;
		return true;
	}

	/// <summary>
	/// Point is the first endpoint seen for a merge group; Edges holds indices into the edge list.
	/// </summary>
	private sealed class Node
	{
		public Pnt2d Point;
		public readonly List<int> Edges = new();
	}

	private sealed class Edge
	{
		public Pnt2d[] Points;
		public int Start;
		public int End;
		public bool Used;
	}
}
