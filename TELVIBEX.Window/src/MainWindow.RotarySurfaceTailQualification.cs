/*
 * Records a snapshot of each qualified tail track's rotary-surface fragment and points, together
 * with the same data for its peer track. ForContext then returns a predicate that accepts a track
 * only if it is registered and both it and its peer are unchanged since Add. The predicate is only
 * handed out for the compilation context given at construction.
 */
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>Only these frozen rows may probe a final rotary-surface suffix; authorship is not enough.</summary>
    internal sealed class RotarySurfaceTailQualification
    {
        private readonly NormalThreeDCompilationContext _context;
        /// <summary>
        /// Keyed by tail track. The point arrays are copies made with ToArray, so later edits to a
        /// track's point list show up as a mismatch.
        /// </summary>
        private readonly Dictionary<LaserTrack, (
            RotarySurfaceCutFragment FragmentBefore,
            Pnt[] PointsBefore,
            LaserTrack Peer,
            RotarySurfaceCutFragment PeerFragmentBefore,
            Pnt[] PeerPointsBefore)> _proofs = new();

        internal RotarySurfaceTailQualification(NormalThreeDCompilationContext context) => _context = context;
        internal int Count => _proofs.Count;

        /// <summary>
        /// Dictionary.Add throws when the same tail is added twice.
        /// </summary>
        internal void Add(LaserTrack tail, LaserTrack peer) => _proofs.Add(
            tail,
            (tail.RotarySurfaceCut, tail.Points.ToArray(), peer, peer.RotarySurfaceCut, peer.Points.ToArray()));

        internal Func<LaserTrack, bool> ForContext(NormalThreeDCompilationContext context)
        {
            // The context must be the very same instance, not just an equal one, or an
            // InvalidOperationException is thrown.
            if (!ReferenceEquals(context, _context))
                throw new InvalidOperationException("曲面残片资格不属于本次冻结校准，必须重新预检。");
            // The track must also be open and be neither dot mode nor a point cloud, and both
            // fragments must be the same objects captured at Add.
            return track => _proofs.TryGetValue(track, out var proof) &&
                !track.IsClosed && !track.IsDotMode && !track.IsPointCloud &&
                ReferenceEquals(track.RotarySurfaceCut, proof.FragmentBefore) &&
                ReferenceEquals(proof.Peer.RotarySurfaceCut, proof.PeerFragmentBefore) &&
                SamePoints(track.Points, proof.PointsBefore) &&
                SamePoints(proof.Peer.Points, proof.PeerPointsBefore);
        }

        private static bool SamePoints(IReadOnlyList<Pnt> actual, Pnt[] snapshot)
        {
            // A null list or a different count fails; for example, 5 current points against a
            // 4-point snapshot.
            if (actual == null || actual.Count != snapshot.Length) return false;
            for (var i = 0; i < actual.Count; i++)
                if (actual[i].SquareDistance(snapshot[i]) != 0.0) return false;
            return true;
        }
    }
}
