using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class ExtensionAxisMarkingTests
{
    /// <summary>A rotary axis, 3600 pulses per turn of a 50 mm work.</summary>
    private static ExtensionAxisConfig Axis()
    {
        var config = ExtensionAxisConfig.CreateDefault();
        config.PulsesPerRevolution = 3600; config.ReductionRatio = 1; config.ScaleCompensation = 1;
        config.WorkDiameter = 50; config.ReturnToStartAfterMark = false;
        return config;
    }

    private sealed class Piece(int layers, Action marked) : ILayerMarkWorkpiece
    {
        public int LayerCount => layers;
        public bool HasOutput => true;
        public Task<bool> MarkAsync(int layer, CancellationToken ct) { marked(); return Task.FromResult(true); }
        public void Dispose() { }
    }

    private static (double, double, double) At(Trsf t, double x, double y, double z = 0)
    {
        var p = new Pnt(x, y, z).Transformed(t);
        return (Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6));
    }

    private static Trsf Build(ExtensionAxisTransformMatrix m) => ExtensionAxisShapeTransform.BuildTrsfFromMatrix(m);

    /// <summary>
    /// Three ring layers 30° apart, laser offset (2, 3): the axis turns to each layer's angle
    /// before it is marked; each layer's placement turns about Z by that angle, then shifts.
    /// </summary>
    [Fact]
    public async Task RingLayersAreTurnedAndPlacedOneStepApart()
    {
        var config = Axis();
        var card = new ExtensionAxisSimulationMotionCard(config);
        var ring = new RotRingMarkController(config, card) { LayerCount = 3, LayerStep = 30 };
        ring.SetLaserOffset(2, 3);
        Func<int, Trsf>? place = null;
        var angles = new List<double>();
        ring.PrepareWorkpieceAsync = (layers, p, ct) =>
        {
            place = p;
            return Task.FromResult<ILayerMarkWorkpiece?>(new Piece(layers, () => angles.Add(ring.CurrentAngle)));
        };

        await ring.StartMarkAsync();

        Assert.Null(ring.LastError);
        Assert.Equal([0.0, 30, 60], angles);
        Assert.Equal(600, card.GetExtensionAxisPosition(ring.AxisIndex));
        for (int layer = 0; layer < 3; layer++)
        {
            double a = layer * Math.PI / 6;
            Assert.Equal((Math.Round(10 * Math.Cos(a) + 2, 6), Math.Round(10 * Math.Sin(a) + 3, 6), 0.0), At(place!(layer), 10, 0));
        }
    }

    /// <summary>
    /// Three project layers 0.5 apart with an axis offset of 0.2: every layer is marked at its
    /// place from the start plus the offset, at 0.2, 0.7 and 1.2.
    /// </summary>
    [Fact]
    public async Task ProjectLayersAreMarkedPastTheirPlaceByTheAxisOffset()
    {
        var config = Axis();
        var project = new ProjectMarkController(config, new ExtensionAxisSimulationMotionCard(config))
            { LayerCount = 3, LayerStep = 0.5, UseExtensionAxis = true, AxisOffset = 0.2 };
        var at = new List<double>();
        project.PrepareWorkpieceAsync = (layers, p, ct) =>
            Task.FromResult<ILayerMarkWorkpiece>(new Piece(layers, () => at.Add(Math.Round(project.CurrentPosition, 6))));

        await project.StartMarkAsync();

        Assert.Equal([0.2, 0.7, 1.2], at);
    }

    /// <summary>
    /// A turn about X or Y rolls the work: an arc shift along Y or X (90° on 40 mm is 10π). A
    /// shift moves X/Y; with neither flag Transform0 is a focus offset added to the layer Z.
    /// </summary>
    [Fact]
    public void RollsShiftsAndFocusOffsetBecomeThePlacement()
    {
        Assert.Equal((1, Math.Round(2 + 10 * Math.PI, 6), 3.0), At(Build(ExtensionAxisTransformMatrix.CreateRotation(90, 40, RotaryAxisOrientation.X)), 1, 2, 3));
        Assert.Equal((Math.Round(1 + 10 * Math.PI, 6), 2.0, 3.0), At(Build(ExtensionAxisTransformMatrix.CreateRotation(90, 40, RotaryAxisOrientation.Y)), 1, 2, 3));

        var shift = ExtensionAxisTransformMatrix.CreateTranslation(4, -1);
        shift.ExtParams[0] = 0.5f;
        Assert.Equal((5.0, 1.0, 0.5), At(Build(shift), 1, 2));

        var projection = ExtensionAxisTransformMatrix.Identity();
        projection.BaseOffset = 30; projection.Transform0 = 1.5f; projection.ExtParams[0] = 2;
        Assert.Equal((1.0, 2.0, 3.5), At(Build(projection), 1, 2));
        Assert.Equal(TrsfForm.Identity, Build(default).Form);
    }

    /// <summary>
    /// Ruler segments are marked in turn; between them a linear ruler turns the axis by the arc
    /// between segment centres (10 mm on 50 mm is 72/π°), skipping segments without tracks, and
    /// the ruler counts once. A reversed disk ruler turns back by the centre difference in degrees.
    /// </summary>
    [Fact]
    public async Task RulerSegmentsAreMarkedOneArcApart()
    {
        LaserTrack[] tracks = [new LaserTrack { Points = [new Pnt(0, 0, 0), new Pnt(1, 0, 0)] }];
        async Task<List<double>> Run(RulerType type, bool reverse, params double[] centres)
        {
            var config = Axis();
            var ruler = new SupRulerController(config, new ExtensionAxisSimulationMotionCard(config))
                { RulerType = type, ReverseDirection = reverse };
            var segments = new List<(IReadOnlyList<LaserTrack>, double)> { (tracks, centres[0]), ([], 12) };
            foreach (var c in centres[1..]) segments.Add((tracks, c));
            ruler.SetMarkSegments(segments);
            var at = new List<double>();
            ruler.RealMarkTracksAsync = (_, _) => { at.Add(Math.Round(ruler.CurrentPosition, 6)); return Task.FromResult(true); };
            await ruler.StartMarkAsync();
            Assert.Equal(1, ruler.TotalMarkCount);
            return at;
        }

        Assert.Equal([0.0, Math.Round(72 / Math.PI, 6), Math.Round(180 / Math.PI, 6)], await Run(RulerType.Linear, false, 0, 10, 25));
        Assert.Equal([0.0, 350], await Run(RulerType.Disk, true, 0, 10));
    }

    /// <summary>
    /// A linear ruler of one group of four ticks, 5 mm apart: every tick is marked, each one step
    /// further along the axis, and the ruler counts once.
    /// </summary>
    [Fact]
    public async Task EveryTickOfATickGroupIsMarked()
    {
        var config = Axis();
        var ruler = new SupRulerController(config, new ExtensionAxisSimulationMotionCard(config))
            { RulerType = RulerType.Linear, MoveDistance = 5 };
        ruler.SetTickGroups([RulerTickGroup.CreateLinear(0, 1, 4)]);
        ruler.ShapeProvider = () => new BRepBuilderAPI_MakeEdge(new Pnt(0, 0, 0), new Pnt(1, 0, 0)).Shape();
        var at = new List<double>();
        ruler.RealMarkAsync = (_, _) => { at.Add(Math.Round(ruler.CurrentPosition, 6)); return Task.FromResult(true); };

        await ruler.StartMarkAsync();

        Assert.Null(ruler.LastError);
        Assert.Equal([0.0, 5, 10, 15], at);
        Assert.Equal(1, ruler.TotalMarkCount);
    }

    /// <summary>The simulation card, which lands every move at once, keeping the last speed it was given.</summary>
    private sealed class SpeedCard : ExtensionAxisSimulationMotionCard, IMotionCard
    {
        public double MaxSpeed;
        void IMotionCard.SetAxisSpeed(double startSpeed, double maxSpeed, double accelTime) => MaxSpeed = maxSpeed;
    }

    /// <summary>A rotary jog at half speed leaves the card at the configured 20 for the moves after it.</summary>
    [Fact]
    public async Task RotaryJogSpeedOverrideIsNotKept()
    {
        var card = new SpeedCard();
        var rotary = new RotaryController(new RotaryConfig { Speed = 20 }, card);

        await rotary.MoveAxisDegrees(10, 50);

        Assert.Equal(20, card.MaxSpeed);
    }
}
