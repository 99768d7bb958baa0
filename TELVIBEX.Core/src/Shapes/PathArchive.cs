/*
 * Holds two serializable path records: PathClosingArchive keeps the segment appended when an open
 * path was closed, with a fingerprint of the open geometry and the endpoints before closing.
 * CompactPolylinePath stores a path as a flat array of doubles with a closed flag and an operand
 * index.
 */
using System;
using System.IO;
using Clipper2Lib;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes
{
    #region Path Closed State Archive (路径闭合状态存档)
    // ─────────────────────────────────────────────────────
    //  路径闭合状态存档 — 记录路径闭合时追加的线段与原始端点
    // ─────────────────────────────────────────────────────
    [SerializeType]
    internal sealed class PathClosingArchive
    {
        /// <summary>在 OperandPaths 中的顺序</summary>
        [SerializeMember]
        public int PathIndex { get; set; }
        /// <summary>是否为 CompactPolyline 路径</summary>
        [SerializeMember]
        public bool IsCompact { get; set; }
        /// <summary>广义线段所属操作数索引</summary>
        [SerializeMember]
        public int OperandIndex { get; set; }
        /// <summary>闭合时追加的线段（起止点 + bulge）</summary>
        [SerializeMember]
        public Boolean2DTool.SerializedSegment? ClosingSegment { get; set; }
        /// <summary>开放几何内容指纹，用于防止 PathIndex 漂移导致误闭合。</summary>
        [SerializeMember]
        public string? OpenGeometryFingerprint { get; set; }
        // ── 闭合前原始端点 ──
        [SerializeMember]
        public double RawFirstStartX { get; set; }
        [SerializeMember]
        public double RawFirstStartY { get; set; }
        /// <summary>
        /// End point of the remaining path before closing, stored as separate X and Y doubles like
        /// the first start point above.
        /// </summary>
        [SerializeMember]
        public double RawRemainingEndX { get; set; }
        [SerializeMember]
        public double RawRemainingEndY { get; set; }
    }
    #endregion

    #region Compact Polyline Path Archive (紧凑几何路径存档)

    /// <summary>紧凑序列化几何路径，存储点坐标。</summary>
    [SerializeType]
    public sealed class CompactPolylinePath
    {
        [SerializeMember]
        public bool IsClosed { get; set; }

        /// <summary>
        /// A new instance starts with an empty array rather than null.
        /// </summary>
        [SerializeMember]
        public double[] Coordinates { get; set; } = Array.Empty<double>();

        /// <summary>
        /// Defaults to -1, a value no zero-based index takes, so an unassigned path can be told
        /// apart from one owned by operand 0.
        /// </summary>
        [SerializeMember]
        public int OperandIndex { get; set; } = -1;
    }

    #endregion
}
