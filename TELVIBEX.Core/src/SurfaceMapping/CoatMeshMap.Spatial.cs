/*
 * Supplies the total order that groups equal edges in the sort-based adjacency build, and a walker
 * over the ring of faces sharing one edge. Edge numbers are face*3+side, and the ring is the
 * circular chain of links in the adjacency array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace TELVIBEX.Core.SurfaceMapping;

/// <summary>Edge ordering for adjacency and traversal of the faces that
/// share an edge.</summary>
internal sealed partial class CoatMeshMap
{
    /// <summary>
    /// Orders by hash, then by the sorted quantised endpoints, then by edge number, so equal edges
    /// sit together, a face's own edges stay in side order, and the result does not depend on the
    /// sort's tie handling; cancellation is checked every 4096 comparisons.
    /// </summary>
    private sealed class EdgeComparer(CoatMeshMap map, int[] hashes, CancellationToken cancel) : IComparer<int>
    {
        private int _comparisons;
        public int Compare(int x, int y)
        {
            if ((++_comparisons & 4095) == 0) cancel.ThrowIfCancellationRequested();
            int hash = hashes[x].CompareTo(hashes[y]); if (hash != 0) return hash;
            map.EdgeKeys(x, out VertexKey xa, out VertexKey xb); map.EdgeKeys(y, out VertexKey ya, out VertexKey yb);
            int c = xa.CompareTo(ya); if (c != 0) return c;
            c = xb.CompareTo(yb); return c != 0 ? c : x.CompareTo(y);
        }
    }

    private readonly struct Incidents(int[] links, int edge)
    {
        /// <summary>
        /// An edge used by one face links back into its own face.
        /// </summary>
        public bool IsBoundary => links[edge] / 3 == edge / 3;
        public Enumerator GetEnumerator() => new(links, edge);
        public override string ToString()
        {
            var result = new System.Text.StringBuilder();
            foreach (int face in this)
            {
                if (result.Length > 0) result.Append(',');
                result.Append(face);
            }
            return result.ToString();
        }
        public struct Enumerator(int[] links, int edge)
        {
            private readonly int[] _links = links;
            private readonly int _firstFace = edge / 3;
            private int _edge = edge;
            private bool _first = true;
            public int Current { get; private set; } = -1;
            public bool MoveNext()
            {
                // The walk stops on returning to the starting face, so each face comes out once
                // per turn of the ring.
                if (!_first && _edge / 3 == _firstFace) return false;
                _first = false; Current = _edge / 3; _edge = _links[_edge]; return true;
            }
        }
    }
}
