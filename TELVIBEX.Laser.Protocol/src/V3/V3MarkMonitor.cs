/*
 * Provides the mark-session monitor API without recording anything. Getters return fixed values,
 * setters discard their input, and every Note, Begin, End and Log method has an empty body.
 */
namespace TELVIBEX.Laser.Protocol.V3
{
    /// <summary>Production-mode no-op monitor to avoid disk I/O.</summary>
    public static class V3MarkMonitor
    {
        public static string LogPath => null;
        public static bool Active => false;
        /// <summary>
        /// Assignments such as those made by the status monitor handlers have no effect, and reads
        /// always give an empty string.
        /// </summary>
        public static string Phase { get => string.Empty; set { } }
        public static string LayerInfo { get => string.Empty; set { } }
        public static string SessionStatus { get => string.Empty; set { } }
        public static string JobTitle { get => string.Empty; set { } }
        public static int ForcedPushes => 0;
        public static int Ep2Timeouts => 0;
        public static int WatchdogRenews => 0;
        public static int WatchdogRenewFails => 0;
        public static int StallEvents => 0;
        public static int LayersDone => 0;
        /// <summary>
        /// These two counters report -1, while the other counters report 0.
        /// </summary>
        public static int Ep2WedgeFires => -1;
        public static int Ep4WedgeFires => -1;
        /// <summary>
        /// Because these methods are marked Conditional("DEBUG"), calls compiled without DEBUG are
        /// removed together with their argument expressions, so BuildMarkMonitorTitle in the
        /// marking engine is not evaluated in that case.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void NoteForcedPush() { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void NoteEp2Timeout() { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void NoteWatchdogRenew(bool ok) { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void NoteStall() { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void NoteLayerDone() { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void NoteWedgeFires(int ep2Fires, int ep4Fires) { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Begin(string jobTitle) { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void End(string summary) { }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Log(string line) { }
        /// <summary>
        /// The sequence number is echoed back unchanged and the list is always new and empty, so a
        /// polling caller never sees progress.
        /// </summary>
        public static System.Collections.Generic.List<string> GetLinesSince(long sinceSeq, out long newSeq)
        {
            newSeq = sinceSeq;
            return new System.Collections.Generic.List<string>();
        }
    }
}
