/*
 * Drives a rotary ring-marking job on an extension axis. It keeps the angle, layer and laser
 * offset as change-notifying properties, turns them into rotation transforms, and turns the axis
 * between layers. StartMarkAsync records the axis position as the start angle. It then either
 * hands a per-layer transform function to PrepareWorkpieceAsync through the layer-workpiece loop,
 * or falls back to the base single-shape mark. The protected overrides position each layer, decide
 * whether to continue and advance the layer index. CurrentAngle is reloaded from CurrentPosition
 * after direct moves so the two stay aligned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.ExtensionAxis;

public class RotRingMarkController : ExtensionAxisMarkController
{
    /// <summary>
    /// The defaults 100 and 50 give a RingWidth of 25 until either diameter is set.
    /// </summary>
    private double _outerDiameter = 100;
    private double _innerDiameter = 50;
    private double _laserOffsetX;
    private double _laserOffsetY;
    private double _currentAngle;
    private double _currentRadius;
    private double _layerStep;
    private int _layerCount = 1;
    private int _currentLayer;
    private bool _continuousMark;
    private bool _returnToStartAfterMark;
    private double _startPosition;

    public double OuterDiameter
    {
        get => _outerDiameter;
        set
        {
            // Changes smaller than 1e-9 count as equal, so repeated or round-tripped values raise
            // no notification; the other double properties use the same tolerance.
            if (Math.Abs(_outerDiameter - value) > 0.000000001)
            {
                _outerDiameter = value;
                RaisePropertyChanged(nameof(OuterDiameter));
                // RingWidth is computed from both diameters, so its listeners are notified here
                // too.
                RaisePropertyChanged(nameof(RingWidth));
            }
        }
    }

    public double InnerDiameter
    {
        get => _innerDiameter;
        set
        {
            if (Math.Abs(_innerDiameter - value) > 0.000000001)
            {
                _innerDiameter = value;
                RaisePropertyChanged(nameof(InnerDiameter));
                RaisePropertyChanged(nameof(RingWidth));
            }
        }
    }

    /// <summary>
    /// Half the diameter difference, e.g. 100 and 50 give 25; the result is negative if
    /// InnerDiameter exceeds OuterDiameter.
    /// </summary>
    public double RingWidth => (_outerDiameter - _innerDiameter) / 2;

    public double LaserOffsetX
    {
        get => _laserOffsetX;
        set
        {
            if (Math.Abs(_laserOffsetX - value) > 0.000000001)
            {
                _laserOffsetX = value;
                RaisePropertyChanged(nameof(LaserOffsetX));
            }
        }
    }

    public double LaserOffsetY
    {
        get => _laserOffsetY;
        set
        {
            if (Math.Abs(_laserOffsetY - value) > 0.000000001)
            {
                _laserOffsetY = value;
                RaisePropertyChanged(nameof(LaserOffsetY));
            }
        }
    }

    public double CurrentAngle
    {
        get => _currentAngle;
        protected set
        {
            if (Math.Abs(_currentAngle - value) > 0.000000001)
            {
                _currentAngle = value;
                RaisePropertyChanged(nameof(CurrentAngle));
            }
        }
    }

    public double CurrentRadius
    {
        get => _currentRadius;
        protected set
        {
            if (Math.Abs(_currentRadius - value) > 0.000000001)
            {
                _currentRadius = value;
                RaisePropertyChanged(nameof(CurrentRadius));
            }
        }
    }

    public int LayerCount
    {
        get => _layerCount;
        set
        {
            // Values below 1 are stored as 1, so 0 or -5 both become 1.
            var normalized = Math.Max(1, value);
            if (_layerCount != normalized)
            {
                _layerCount = normalized;
                RaisePropertyChanged(nameof(LayerCount));
            }
        }
    }

    public double LayerStep
    {
        get => _layerStep;
        set
        {
            if (Math.Abs(_layerStep - value) > 0.000000001)
            {
                _layerStep = value;
                RaisePropertyChanged(nameof(LayerStep));
            }
        }
    }

    public int CurrentLayer
    {
        get => _currentLayer;
        protected set
        {
            if (_currentLayer != value)
            {
                _currentLayer = value;
                RaisePropertyChanged(nameof(CurrentLayer));
            }
        }
    }

    public bool ContinuousMark
    {
        get => _continuousMark;
        set
        {
            if (_continuousMark != value)
            {
                _continuousMark = value;
                RaisePropertyChanged(nameof(ContinuousMark));
            }
        }
    }

    public bool ReturnToStartAfterMark
    {
        get => _returnToStartAfterMark;
        set
        {
            if (_returnToStartAfterMark != value)
            {
                _returnToStartAfterMark = value;
                RaisePropertyChanged(nameof(ReturnToStartAfterMark));
            }
        }
    }

    public RotRingMarkController(ExtensionAxisConfig config, IMotionCard motionCard)
        : base(config, motionCard)
    {
    }

    protected override TopoDS_Shape? GetShapeToMark()
    {
        return base.GetShapeToMark();
    }

    protected override void CalculateTransformMatrix()
    {
        // Builds the rotation from the live angle and outer diameter, then shifts it by the laser
        // offsets: X goes into BaseOffset and Y into Transform0.
        _transformMatrix = ExtensionAxisTransformMatrix.CreateRotation(
            (float)_currentAngle,
            (float)_outerDiameter,
            RotaryAxisOrientation.Z);

        _transformMatrix.BaseOffset += (float)_laserOffsetX;
        _transformMatrix.Transform0 += (float)_laserOffsetY;
    }

    /// <summary>
    /// Called with the layer count, a function from layer index to transform, and a token; when
    /// set, it replaces the single-shape mark in StartMarkAsync.
    /// </summary>
    public Func<int, Func<int, Trsf>, CancellationToken, Task<ILayerMarkWorkpiece?>>? PrepareWorkpieceAsync { get; set; }
    /// <summary>
    /// Freezes the layer angles, diameter and offsets at call time, so later property changes do
    /// not alter an already prepared workpiece. Angles start at CurrentAngle and grow by LayerStep:
    /// start 10, step 30 and three layers give 10, 40, 70. The returned function accepts only
    /// indices 0 to LayerCount-1 as they were when snapshotted.
    /// </summary>
    private Func<int, Trsf> SnapshotLayerTransforms()
    {
        var angles = new double[_layerCount];
        var angle = _currentAngle;
        for (var i = 0; i < angles.Length; i++)
        {
            angles[i] = angle;
            angle += _layerStep;
        }

        var diameter = (float)_outerDiameter;
        var offsetX = (float)_laserOffsetX;
        var offsetY = (float)_laserOffsetY;
        return layer =>
        {
            var matrix = ExtensionAxisTransformMatrix.CreateRotation(
                (float)angles[layer], diameter, RotaryAxisOrientation.Z);
            matrix.BaseOffset += offsetX;
            matrix.Transform0 += offsetY;
            return ExtensionAxisShapeTransform.BuildTrsfFromMatrix(matrix);
        };
    }

    /// <summary>
    /// Prepared workpieces repeat only in continuous mode; the completed count is ignored.
    /// </summary>
    protected override bool ContinuePreparedWorkpieces(int completedPieces)
        => _continuousMark;

    protected override async Task PositionPreparedLayerAsync(int layer, int layers, int completedPieces,
        CancellationToken ct)
    {
        // The target is absolute from the start angle, so rounding does not accumulate: start 10,
        // step 30, 3 layers, 1 piece done and layer 2 give 10 + (1*3+2)*30 = 160.
        var targetPosition = _startPosition + ((double)completedPieces * layers + layer) * _layerStep;
        var delta = targetPosition - CurrentAngle;
        // The axis only turns when the gap exceeds 1e-9, but CurrentAngle and CurrentLayer are set
        // to the target either way.
        if (Math.Abs(delta) > 0.000000001) await RotateInMarkLoopAsync(delta, ct);
        CurrentAngle = targetPosition;
        CurrentLayer = layer;
    }

    protected override bool ShouldContinue()
    {
        // In continuous mode this stays true, because LayerCount is held at 1 or more; otherwise
        // it stops after the last layer index.
        if (_continuousMark) return _layerCount > 0;
        return CurrentLayer + 1 < _layerCount;
    }

    protected override void MoveAxisToNextPosition()
    {
        // Starts the async move without awaiting it, so the caller goes on before the rotation
        // finishes.
        _ = MoveAxisToNextPositionAsync();
    }

    protected override async Task MoveAxisToNextPositionAsync(CancellationToken ct = default)
    {
        // A zero step would be an empty move, so it is skipped and CurrentAngle is left unchanged.
        if (Math.Abs(_layerStep) < 1e-9)
        {
            return;
        }

        await RotateInMarkLoopAsync(_layerStep, ct);
        CurrentAngle += _layerStep;
    }

    protected override void ScheduleNextMark()
    {
        var nextLayer = CurrentLayer + 1;
        // Past the last layer, the index wraps to 0 in continuous mode and otherwise parks at
        // LayerCount: with 3 layers, index 2 becomes 0 or 3.
        if (nextLayer >= _layerCount)
        {
            nextLayer = _continuousMark ? 0 : _layerCount;
        }

        CurrentLayer = nextLayer;
        ReportProgress(CurrentLayer, _layerCount);
    }

    protected override void UpdateTotalDistance()
    {
    }

    protected override async Task ExecuteSingleMarkAsync(CancellationToken ct)
    {
        // Nothing is marked when there is no cloned shape.
        if (_clonedShape != null)
        {
            await ExecuteRealMarkOrFallbackAsync(_clonedShape, ct);
        }
    }

    /// <summary>
    /// Writes both fields directly and notifies unconditionally, unlike the setters, which skip
    /// tiny changes.
    /// </summary>
    public void SetLaserOffset(double offsetX, double offsetY)
    {
        _laserOffsetX = offsetX;
        _laserOffsetY = offsetY;
        RaisePropertyChanged(nameof(LaserOffsetX));
        RaisePropertyChanged(nameof(LaserOffsetY));
    }

    public void ResetLaserOffset()
    {
        SetLaserOffset(0, 0);
    }

    /// <summary>
    /// Converts degrees to radians and scales by the radius: 90 degrees at radius 10 gives about
    /// 15.708.
    /// </summary>
    public double CalculateArcLength(double angleDegrees, double radius)
    {
        return angleDegrees * Math.PI * radius / 180;
    }

    public override async Task StartMarkAsync(CancellationToken ct = default)
    {
        if (IsBusy)
        {
            return;
        }

        // Without a preparation callback a shape is required; without either, the call returns
        // without marking.
        if (PrepareWorkpieceAsync is null && GetShapeToMark() is null)
            return;

        if (_layerCount < 1)
        {
            _layerCount = 1;
        }

        // The start angle comes from the axis, not from CurrentAngle. It is the base for
        // PositionPreparedLayerAsync and for the return move.
        _startPosition = CurrentPosition;
        CurrentLayer = 0;
        CurrentAngle = CurrentPosition;
        // The radius begins at the inner edge, half of InnerDiameter.
        CurrentRadius = _innerDiameter / 2;

        if (PrepareWorkpieceAsync is not null)
        {
            // The transform snapshot is built each time this callback runs, from the angle and
            // settings current at that moment.
            await StartLayerWorkpiecesAsync(token =>
                    PrepareWorkpieceAsync!(_layerCount, SnapshotLayerTransforms(), token),
                ct);
        }
        else
        {
            await base.StartMarkAsync(ct);
        }
    }

    protected override async Task AfterMarkingCompletedAsync(CancellationToken ct = default)
    {
        if (!_returnToStartAfterMark)
        {
            return;
        }

        // Wraps the difference into -180..180 so the axis takes the shorter way round: start 10
        // and current 350 give -340, which becomes 20.
        var delta = _startPosition - CurrentPosition;
        while (delta > 180)
        {
            delta -= 360;
        }

        while (delta < -180)
        {
            delta += 360;
        }

        // Uses a looser 1e-6 threshold; the move goes through the override below, which does
        // nothing while IsBusy is true.
        if (Math.Abs(delta) > 0.000001)
        {
            await MoveAxisRelativeAsync(delta, ct);
            CurrentAngle = CurrentPosition;
        }
    }

    public override async Task MoveAxisRelativeAsync(double distance, CancellationToken ct = default)
    {
        // Ignored while a job is busy; after the move, CurrentAngle is reloaded from the axis
        // position.
        if (IsBusy)
        {
            return;
        }

        await base.MoveAxisRelativeAsync(distance, ct);
        CurrentAngle = CurrentPosition;
    }

    public override async Task GoZeroAsync(CancellationToken ct = default)
    {
        // Reloads CurrentAngle so later transforms start from the position the axis reached.
        await base.GoZeroAsync(ct);
        CurrentAngle = CurrentPosition;
    }
}
