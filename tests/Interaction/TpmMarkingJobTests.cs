using System;
using System.Collections.Generic;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Exchange.Tpm;
using TELVIBEX.Interaction.Dialogs.Tpm;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class TpmMarkingJobTests
{
    /// <summary>
    /// A layer's path groups become pen groups whose points carry the layer height; empty paths
    /// and groups left empty drop out, and a layer outside the document is refused.
    /// </summary>
    [Fact]
    public void LayerBecomesPenGroupsAtItsHeight()
    {
        var groups = new List<TpmPathGroup>
        {
            new(3, 7, new List<TpmPolyline> { new(3, new float[] { 0, 0, 4, 0, 4, 2 }), new(3, Array.Empty<float>()) }),
            new(4, 8, new List<TpmPolyline> { new(4, Array.Empty<float>()) }),
        };
        var document = new TpmDocument { Layers = new[] { new TpmLayer(1.5, new List<TpmPolyline>(), groups) } };
        var job = new TpmMarkingJob(document, new PenConfig(), LaserPhysicalType.Fiber);

        var result = job.BuildLayer(0);

        var group = Assert.Single(result);
        Assert.Equal("TPM 1 / part 3 / process 7", group.Label);
        var track = Assert.Single(group.Tracks);
        Assert.Equal(3, track.Points.Count);
        Assert.All(track.Points, p => Assert.Equal(1.5, p.Z));
        Assert.Equal(4, track.Points[2].X);
        Assert.Throws<ArgumentOutOfRangeException>(() => job.BuildLayer(1));
    }
}
