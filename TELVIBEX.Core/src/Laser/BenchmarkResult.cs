/*
 * Holds one algorithm's benchmark figures, its ranking and comparison flags, and two computed
 * display strings; every other property is set by callers.
 */
namespace TELVIBEX.Core.Laser
{
    public class BenchmarkResult
    {
        public string AlgorithmName { get; set; }
        public int TimeLimitMs { get; set; }
        /// <summary>
        /// A limit of zero or below shows "-"; for example, 500 shows "500ms".
        /// </summary>
        public string TimeLimitMsDisplay => TimeLimitMs > 0 ? $"{TimeLimitMs}ms" : "-";
        public long TotalElapsedMs { get; set; }
        public long PipelineMs { get; set; }
        /// <summary>
        /// N0 groups digits using the current culture, so 12345 shows "12,345ms" under en-US.
        /// </summary>
        public string PipelineMsDisplay => $"{PipelineMs:N0}ms";
        public int TrackCount { get; set; }
        public double TotalMarkDistance { get; set; }
        public double TotalJumpDistance { get; set; }
        public double TotalTimeMs { get; set; }
        public double JumpRatio { get; set; }
        public double TotalDistance { get; set; }
        public double EstimatedTimeS { get; set; }
        public int Rank { get; set; }
        public double ValueIndex { get; set; }
        public string StarRating { get; set; }
        public string ImprovementVsBaseline { get; set; }
        public bool IsBest { get; set; }
        public bool IsWorst { get; set; }
        public bool IsBaseline { get; set; }
    }
}
