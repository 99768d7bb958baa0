using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Occt;
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

/// <summary>
/// The key over a normal 3D compilation's inputs: prepared output is reused only while the key
/// stays the same.
/// </summary>
public class NormalThreeDPreparationKeyTests
{
    private static TELVIBEXPenGroup Group(double z = 1, HashSet<int>? anchors = null) => new()
    {
        Label = "pen 1",
        PowerPercent = 50,
        SpeedMmPerS = 1000,
        FrequencyHz = 30,
        Tracks = [new LaserTrack { Points = [new Pnt(0, 0, 1), new Pnt(10, 0, z), new Pnt(10, 10, 1)], AnchorIndices = anchors ?? [2, 0] }],
    };

    private static MainWindow.NormalThreeDCompilationContext Context(double? pulseWidthUs = null,
        CC3DFiberSignalSettings? fiberSignal = null) => new()
    {
        FieldSizeMm = 110,
        CalibrationFieldSizeMm = 110,
        CalibrationReady = true,
        ProfileHash = "profile",
        FiberPrrPulseWidthUs = pulseWidthUs,
        FiberSignal = fiberSignal,
    };

    private static string Key(TELVIBEXPenGroup group, MainWindow.NormalThreeDCompilationContext context,
        LaserPhysicalType laser = LaserPhysicalType.Fiber) => NormalThreeDPreparationKey.Create([group], context, laser);

    /// <summary>
    /// Equal inputs give one key, whatever order the anchor set holds; a moved point, an absent
    /// pulse width set to 0 and another laser each give another. The fiber signal counts only
    /// for the two laser types that use it.
    /// </summary>
    [Fact]
    public void TheKeyFollowsWhatChangesPreparation()
    {
        var key = Key(Group(), Context());

        Assert.Equal(key, Key(Group(anchors: [0, 2]), Context()));
        Assert.NotEqual(key, Key(Group(z: 1.5), Context()));
        Assert.NotEqual(key, Key(Group(), Context(pulseWidthUs: 0)));
        Assert.NotEqual(key, Key(Group(), Context(), LaserPhysicalType.Uv));

        var signal = new CC3DFiberSignalSettings(12, 2);
        Assert.Equal(key, Key(Group(), Context(fiberSignal: signal)));
        Assert.NotEqual(Key(Group(), Context(), LaserPhysicalType.Ultrafast),
            Key(Group(), Context(fiberSignal: signal), LaserPhysicalType.Ultrafast));
    }

    /// <summary>
    /// A track whose state the key does not write (a derived track type, an object's own process
    /// values) is refused rather than given a key that could match an unrelated job.
    /// </summary>
    [Fact]
    public void TracksTheKeyCannotDescribeAreRefused()
    {
        var derived = Group();
        derived.Tracks = [new DerivedTrack { Points = derived.Tracks[0].Points }];
        Assert.Throws<NotSupportedException>(() => Key(derived, Context()));

        var withProcess = Group();
        withProcess.Tracks[0].ProcessSnapshot = ObjectProcessSnapshot.Capture(Guid.NewGuid(),
            new ObjectEngravingValues { Speed = 100, Overrides = ObjectProcessField.Speed });
        Assert.Throws<NotSupportedException>(() => Key(withProcess, Context()));
    }

    private sealed class DerivedTrack : LaserTrack;
}
