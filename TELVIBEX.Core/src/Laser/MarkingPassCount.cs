/*
 * Computes how many marking passes a set of pen groups needs: the largest count over all tracks,
 * where a track that marks nothing counts as zero.
 */
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser
{
    public static class MarkingPassCount
    {
        /// <summary>
        /// Returns the largest number of marking passes needed by any track of the groups.
        /// </summary>
        public static int ForGroups(IEnumerable<TELVIBEXPenGroup> groups)
        {
            // Starting at zero means no groups, or only non-marking tracks, give 0.
            int total = 0;
            foreach (var group in groups)
            {
                if (group?.Tracks is null) continue;
                foreach (var track in group.Tracks)
                {
                    total = Math.Max(total, ForTrack(track));
                }
            }
            return total;
        }

        internal static int ForTrack(LaserTrack track)
        {
            // Input waits, output writes, delay-only tracks, empty tracks and suppressed tracks
            // need no passes.
            if (!(track is { IsInputWait: false, IsOutputWrite: false, IsDelayOnly: false }
                  && track.Points is { Count: > 0 }
                  && !ObjectMarkingParticipation.IsSuppressed(track)))
                return 0;
            // A marking track needs at least one pass; for example, Passes 0 with
            // UnsplitMarkingPasses 3 gives 3, and Passes 2 with 1 gives 2.
            return Math.Max(Math.Max(1, track.Passes), track.UnsplitMarkingPasses);
        }
    }
}
