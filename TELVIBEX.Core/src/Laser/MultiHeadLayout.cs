/*
 * Serializable description of several marking heads placed in one field, together with the
 * per-head jobs and the overall result of splitting work across them. Members marked with
 * SerializeMember make up the stored form. DeepClone copies the head list and each head, so
 * editing the clone leaves the source unchanged.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Laser
{
    [SerializeType]
    public sealed class MultiHeadLayout
    {
        [SerializeMember]
        public string Name { get; set; } = "Multi-head layout";
        [SerializeMember]
        public MultiHeadOperationMode OperationMode { get; set; }
        [SerializeMember]
        public double FieldWidthMm { get; set; } = 110.0;
        [SerializeMember]
        public double FieldHeightMm { get; set; } = 110.0;
        [SerializeMember]
        public List<MultiHeadDefinition> Heads { get; set; } = new();

        /// <summary>
        /// A null head list gives an empty list, and null entries are dropped rather than copied.
        /// </summary>
        public MultiHeadLayout DeepClone()
        {
            return new MultiHeadLayout
            {
                Name = Name,
                OperationMode = OperationMode,
                FieldWidthMm = FieldWidthMm,
                FieldHeightMm = FieldHeightMm,
                Heads = (Heads ?? new List<MultiHeadDefinition>()).Where(head => head != null).Select(head => head.DeepClone()).ToList()
            };
        }
    }

    [SerializeType]
    public sealed class MultiHeadDefinition
    {
        /// <summary>
        /// Each new head gets a fresh GUID in "N" format (32 hex digits, no hyphens), so heads
        /// created separately get distinct ids.
        /// </summary>
        [SerializeMember]
        public string HeadId { get; set; } = Guid.NewGuid().ToString("N");
        [SerializeMember]
        public string Name { get; set; } = "Head";
        [SerializeMember]
        public bool Enabled { get; set; } = true;
        [SerializeMember]
        public string StableBoardId { get; set; } = string.Empty;
        [SerializeMember]
        public int Priority { get; set; }
        [SerializeMember]
        public double CenterXMm { get; set; }
        [SerializeMember]
        public double CenterYMm { get; set; }
        [SerializeMember]
        public double RotationDeg { get; set; }
        [SerializeMember]
        public bool MirrorX { get; set; }
        [SerializeMember]
        public bool MirrorY { get; set; }
        [SerializeMember]
        public bool SwapXY { get; set; }
        [SerializeMember]
        public double MarkRegionCenterXMm { get; set; }
        [SerializeMember]
        public double MarkRegionCenterYMm { get; set; }
        [SerializeMember]
        public double MarkRegionWidthMm { get; set; }
        [SerializeMember]
        public double MarkRegionHeightMm { get; set; }

        /// <summary>
        /// MemberwiseClone is enough for an independent copy, since every member is a value type or
        /// an immutable string.
        /// </summary>
        public MultiHeadDefinition DeepClone() => (MultiHeadDefinition)MemberwiseClone();
    }

    public sealed class MultiHeadBoardJob
    {
        /// <summary>
        /// null! only silences the nullable warning, so callers are expected to set Head in the
        /// initializer.
        /// </summary>
        public MultiHeadDefinition Head { get; init; } = null!;
        public List<TELVIBEXPenGroup> Groups { get; init; } = new();
        public int TrackCount { get; init; }
        public int PointCount { get; init; }
    }

    public sealed class MultiHeadTilePlan
    {
        public MultiHeadLayout Layout { get; init; } = null!;
        public IReadOnlyList<MultiHeadBoardJob> Jobs { get; init; } = Array.Empty<MultiHeadBoardJob>();
        public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
        public int UncoveredSegmentCount { get; init; }
        /// <summary>
        /// Needs no errors and at least one job; UncoveredSegmentCount does not affect the result.
        /// </summary>
        public bool IsValid => Errors.Count == 0 && Jobs.Count > 0;
    }
}
