using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// Text marking around a rotary axis: the text is oriented, split into segments along its
/// width, and each segment is marked after the axis turned it under the lens. The turn between two
/// segments is the arc between their centres on the work diameter. Clockwise marks the segments
/// from the first to the last, counterclockwise from the last to the first.
/// </summary>
public class RotTextMarkController : ExtensionAxisMarkController
{
    private string _textContent = "";
    private double _charSpacing;
    private double _textDirection;
    private double _startAngle;
    private bool _clockwise = true;
    private double _workDiameter = 50.0;
    private double _fieldWidthMm = 100.0;
    private bool _splitByCharacter;
    private int _textRotateQuadrant;
    private bool _continuousMark;
    private int _totalCount;
    private bool _returnToStartAfterMark;
    private double _currentAngle;
    private int _currentCharIndex;
    private double _runStartAngle;

    public RotTextMarkController(ExtensionAxisConfig config, IMotionCard motionCard)
        : base(config, motionCard)
    {
    }

    /// <summary>The text being marked; its non-blank characters are the count a split by character expects.</summary>
    public string TextContent
    {
        get => _textContent;
        set { if (_textContent != value) { _textContent = value ?? ""; RaisePropertyChanged(nameof(TextContent)); } }
    }

    /// <summary>字间距（mm）。</summary>
    public double CharSpacing
    {
        get => _charSpacing;
        set { if (_charSpacing != value) { _charSpacing = value; RaisePropertyChanged(nameof(CharSpacing)); } }
    }

    /// <summary>In-plane turn of the text in degrees, added to the quarter turns.</summary>
    public double TextDirection
    {
        get => _textDirection;
        set { if (_textDirection != value) { _textDirection = value; RaisePropertyChanged(nameof(TextDirection)); } }
    }

    /// <summary>Angle the first segment is marked at; 0 marks where the axis stands.</summary>
    public double StartAngle
    {
        get => _startAngle;
        set { if (_startAngle != value) { _startAngle = value; RaisePropertyChanged(nameof(StartAngle)); } }
    }

    public bool Clockwise
    {
        get => _clockwise;
        set { if (_clockwise != value) { _clockwise = value; RaisePropertyChanged(nameof(Clockwise)); } }
    }

    /// <summary>Workpiece diameter (mm) the turns between segments are measured on.</summary>
    public double WorkDiameter
    {
        get => _workDiameter;
        set { if (_workDiameter != value) { _workDiameter = value; RaisePropertyChanged(nameof(WorkDiameter)); } }
    }

    /// <summary>Width (mm) of one segment when the text is not split by character.</summary>
    public double FieldWidthMm
    {
        get => _fieldWidthMm;
        set { if (_fieldWidthMm != value) { _fieldWidthMm = value; RaisePropertyChanged(nameof(FieldWidthMm)); } }
    }

    public bool SplitByCharacter
    {
        get => _splitByCharacter;
        set { if (_splitByCharacter != value) { _splitByCharacter = value; RaisePropertyChanged(nameof(SplitByCharacter)); } }
    }

    /// <summary>Quarter turns (90° each) applied to the text before it is split.</summary>
    public int TextRotateQuadrant
    {
        get => _textRotateQuadrant;
        set { if (_textRotateQuadrant != value) { _textRotateQuadrant = value; RaisePropertyChanged(nameof(TextRotateQuadrant)); } }
    }

    /// <summary>true = 连续打标，直到总次数或手动停止</summary>
    public bool ContinuousMark
    {
        get => _continuousMark;
        set { if (_continuousMark != value) { _continuousMark = value; RaisePropertyChanged(nameof(ContinuousMark)); } }
    }

    /// <summary>总次数，0 或负数表示无限循环；仅 ContinuousMark 时有效</summary>
    public int TotalCount
    {
        get => _totalCount;
        set { if (_totalCount != value) { _totalCount = value; RaisePropertyChanged(nameof(TotalCount)); } }
    }

    /// <summary>打完后旋转轴是否回到本次打标起始角</summary>
    public bool ReturnToStartAfterMark
    {
        get => _returnToStartAfterMark;
        set { if (_returnToStartAfterMark != value) { _returnToStartAfterMark = value; RaisePropertyChanged(nameof(ReturnToStartAfterMark)); } }
    }

    /// <summary>Marks the text as one segment instead of splitting it.</summary>
    public bool MarkWholeShape { get; set; }

    /// <summary>
    /// The provided shape holds marking geometry only, so its free points are kept next to its
    /// edges when it is split.
    /// </summary>
    public bool SourceContainsOnlyMarkingGeometry { get; set; }

    /// <summary>
    /// Filters the prepared segments; it gets the segments and the transform from the source
    /// to the oriented text.
    /// </summary>
    public Func<IReadOnlyList<RotaryTextSplitter.TextSegment>, Trsf, IReadOnlyList<RotaryTextSplitter.TextSegment>>? SegmentFilter { get; set; }

    /// <summary>
    /// Prepares one text workpiece per round. When set, the rounds mark its segments; otherwise
    /// the segments of the provided shape go to <see cref="ExtensionAxisMarkController.RealMarkAsync"/>.
    /// </summary>
    public Func<CancellationToken, Task<IRotTextMarkWorkpiece>>? PrepareWorkpieceAsync { get; set; }

    /// <summary>当前角度（0-360）</summary>
    public double CurrentAngle
    {
        get => _currentAngle;
        protected set { if (_currentAngle != value) { _currentAngle = value; RaisePropertyChanged(nameof(CurrentAngle)); } }
    }

    /// <summary>Position in marking order of the segment being marked.</summary>
    public int CurrentCharIndex
    {
        get => _currentCharIndex;
        protected set { if (_currentCharIndex != value) { _currentCharIndex = value; RaisePropertyChanged(nameof(CurrentCharIndex)); } }
    }

    /// <summary>Turn in degrees that carries an arc of <paramref name="arcMm"/> on the diameter.</summary>
    public static double ComputeSegmentMoveDegrees(double arcMm, double diameterMm)
        => diameterMm > 1e-9 ? arcMm / (Math.PI * diameterMm) * 360.0 : 0.0;

    /// <summary>
    /// The start angle in the turning direction, in 0..360: counterclockwise turns the other way,
    /// so 30° becomes 330°.
    /// </summary>
    public static double ComputeDirectionalStartAngle(double startAngle, bool clockwise)
        => NormalizeAngle(clockwise ? startAngle : -startAngle);

    /// <summary>Angle in degrees that the oriented text spans on the work diameter.</summary>
    public double CalculateTotalAngleRange()
    {
        var shape = GetShapeToMark();
        if (shape is null || shape.IsNull()) return 0;
        var oriented = ApplyTextOrientation(shape);
        return RotaryTextSplitter.TryGetContentXBounds(oriented, out double xMin, out double xMax, SourceContainsOnlyMarkingGeometry)
            ? ComputeSegmentMoveDegrees(xMax - xMin, _workDiameter)
            : 0;
    }

    public TopoDS_Shape ApplyTextOrientation(TopoDS_Shape shape)
    {
        var centeredToSource = default(Trsf);
        return ApplyTextOrientation(shape, ref centeredToSource);
    }

    /// <summary>
    /// Centres the text on the origin and turns it by the quarter turns and the text direction.
    /// <paramref name="centeredToSource"/> receives the transform from the oriented text back to
    /// the source.
    /// </summary>
    public TopoDS_Shape ApplyTextOrientation(TopoDS_Shape shape, ref Trsf centeredToSource)
    {
        centeredToSource = new Trsf();
        if (shape is null || shape.IsNull()) return shape;

        var box = new Bnd_Box();
        BRepBndLib.Add(shape, box);
        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
        if (!box.IsVoid())
            box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

        var toCentre = new Trsf();
        toCentre.SetTranslation(new Vec(-(xMin + xMax) / 2.0, -(yMin + yMax) / 2.0, 0));
        var turn = new Trsf();
        turn.SetRotation(new Ax1(Pnt.Origin, new Dir(0.0, 0.0, 1.0)),
            (_textRotateQuadrant * 90.0 + _textDirection) * Math.PI / 180.0);
        var sourceToCentered = turn.Multiplied(toCentre);
        centeredToSource = sourceToCentered.Inverted();
        return shape.Moved(new TopLoc_Location(sourceToCentered));
    }

    /// <summary>The segments of the provided shape, as a mark round would use them.</summary>
    public IReadOnlyList<RotaryTextSplitter.TextSegment> PrepareSegments()
    {
        var shape = GetShapeToMark();
        if (shape is null || shape.IsNull()) return Array.Empty<RotaryTextSplitter.TextSegment>();
        var centeredToSource = default(Trsf);
        var oriented = ApplyTextOrientation(shape, ref centeredToSource);
        return SplitOriented(oriented, _textContent, centeredToSource);
    }

    /// <summary>
    /// The segments of a caller's text geometry. <paramref name="apply"/> gets the orientation
    /// as a shape map and applies it to <paramref name="compound"/>; the oriented compound is then
    /// split. <paramref name="target"/> receives the transform from the oriented text back to the
    /// source.
    /// </summary>
    public IReadOnlyList<RotaryTextSplitter.TextSegment> PrepareSegments(
        TopoDS_Shape compound,
        string content,
        Action<Func<TopoDS_Shape, TopoDS_Shape>> apply,
        ref Trsf target)
    {
        if (compound is null || compound.IsNull()) return Array.Empty<RotaryTextSplitter.TextSegment>();
        var centeredToSource = default(Trsf);
        ApplyTextOrientation(compound, ref centeredToSource);
        var sourceToCentered = centeredToSource.Inverted();
        apply?.Invoke(shape => shape.Moved(new TopLoc_Location(sourceToCentered)));
        target = centeredToSource;
        return SplitOriented(compound, content, centeredToSource);
    }

    private IReadOnlyList<RotaryTextSplitter.TextSegment> SplitOriented(TopoDS_Shape oriented, string content, Trsf centeredToSource)
    {
        bool preserveMixed = SourceContainsOnlyMarkingGeometry;
        List<RotaryTextSplitter.TextSegment> segments;
        if (MarkWholeShape)
        {
            segments = RotaryTextSplitter.TryGetContentXBounds(oriented, out double xMin, out double xMax, preserveMixed)
                ? RotaryTextSplitter.SplitAtBounds(oriented, new[] { xMin, xMax })
                : new List<RotaryTextSplitter.TextSegment>();
        }
        else
        {
            int charCount = (content ?? "").Count(c => !char.IsWhiteSpace(c));
            segments = RotaryTextSplitter.Split(oriented, _fieldWidthMm, _splitByCharacter, charCount, preserveMixed);
        }
        return SegmentFilter?.Invoke(segments, centeredToSource.Inverted()) ?? segments;
    }

    protected override void CalculateTransformMatrix()
    {
        // 不做旋转矩阵变换：分段之间的转动由标记循环完成。
        _transformMatrix = default;
    }

    // The base loop is not used: StartMarkAsync runs its own rounds of segments.
    protected override bool ShouldContinue() => false;

    protected override void MoveAxisToNextPosition() { }

    protected override void ScheduleNextMark() { }

    protected override void Cleanup()
    {
        base.Cleanup();
        CurrentCharIndex = 0;
    }

    public override async Task StartMarkAsync(CancellationToken ct = default)
    {
        if (IsBusy)
            return;

        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;
        CurrentAngle = CurrentPosition;
        _runStartAngle = _currentAngle;
        try
        {
            bool completed = false;
            int roundsDone = 0;
            SetState(ExtensionAxisRunState.Marking);
            while (!token.IsCancellationRequested)
            {
                if (InputTriggerEnabled)
                    await WaitForInputTriggerAsync(token, 30000);

                bool marked = PrepareWorkpieceAsync != null
                    ? await MarkPreparedRoundAsync(token)
                    : await MarkSegmentsRoundAsync(token);
                token.ThrowIfCancellationRequested();
                // A round that marked nothing ends the run uncounted and not completed.
                if (!marked) break;

                roundsDone++;
                TotalMarkCount++;
                RaisePropertyChanged(nameof(TotalMarkCount));
                if (!_continuousMark || (_totalCount > 0 && roundsDone >= _totalCount)) { completed = true; break; }

                // 继续下一轮前，先回到本次起始角。
                await TurnToAsync(_runStartAngle, token);
            }

            Cleanup();
            SetState(ExtensionAxisRunState.Idle);
            if (completed && !token.IsCancellationRequested)
                await AfterMarkingCompletedAsync(token);
        }
        catch (OperationCanceledException ex) { ObserveProductionRunFailure(ex); Cleanup(); SetState(ExtensionAxisRunState.Idle); }
        catch (Exception ex)
        {
            ObserveProductionRunFailure(ex);
            RotaryAxisDesktopLog.Log($"[RotTextMark] Marking error: {ex}");
            Cleanup();
            var safe = OperatorErrorText.FormatKnownExecutionFailure(ex) ?? ex.Message;
            SetState(ExtensionAxisRunState.Error, safe);
            ReportError(safe);
        }
    }

    private async Task<bool> MarkPreparedRoundAsync(CancellationToken token)
    {
        using var piece = await PrepareWorkpieceAsync(token);
        token.ThrowIfCancellationRequested();
        if (piece == null || piece.Segments.Count == 0)
            return false;

        await MarkInOrderAsync(piece.Segments,
            (index, completes, position, t) => piece.MarkAsync(index, completes, position, t), token);
        return piece.HasConfirmedOutput;
    }

    private async Task<bool> MarkSegmentsRoundAsync(CancellationToken token)
    {
        var segments = PrepareSegments();
        if (segments.Count == 0)
            return false;

        await MarkInOrderAsync(segments, async (index, completes, position, t) =>
        {
            await position(t);
            var segment = segments[index];
            if (segment.HasExposure && segment.Shape is { } shape && !shape.IsNull())
                await ExecuteRealMarkOrFallbackAsync(ApplyMisalignmentComp(shape, _currentCharIndex) ?? shape, t);
            return true;
        }, token);
        return true;
    }

    /// <summary>
    /// Marks the segments in turning order. Before the first one the axis turns to the start
    /// angle (when it is not 0), before each later one by the arc between the two centres.
    /// </summary>
    private async Task MarkInOrderAsync(
        IReadOnlyList<RotaryTextSplitter.TextSegment> segments,
        Func<int, bool, Func<CancellationToken, Task>, CancellationToken, Task<bool>> mark,
        CancellationToken token)
    {
        int count = segments.Count;
        ReportProgress(0, count);
        for (int k = 0; k < count; k++)
        {
            token.ThrowIfCancellationRequested();
            int index = _clockwise ? k : count - 1 - k;
            int previous = _clockwise ? k - 1 : count - k;
            CurrentCharIndex = k;
            Task PositionAsync(CancellationToken t)
            {
                if (k == 0)
                    return Math.Abs(_startAngle) > 1e-6
                        ? TurnToAsync(ComputeDirectionalStartAngle(_startAngle, _clockwise), t)
                        : Task.CompletedTask;
                return TurnByAsync(ComputeSegmentMoveDegrees(
                    segments[index].CenterXMm - segments[previous].CenterXMm, _workDiameter), t);
            }
            bool marked = await mark(index, k == count - 1, PositionAsync, token);
            token.ThrowIfCancellationRequested();
            if (!marked)
                throw new InvalidOperationException(Tr.T("MW_MarkFailed"));
            ReportProgress(k + 1, count);
        }
    }

    private async Task TurnByAsync(double delta, CancellationToken ct)
    {
        if (Math.Abs(delta) > 1e-9)
            await RotateInMarkLoopAsync(delta, ct);
        CurrentAngle = NormalizeAngle(_currentAngle + delta);
    }

    /// <summary>Turns the shortest way to <paramref name="angle"/>.</summary>
    private Task TurnToAsync(double angle, CancellationToken ct)
    {
        double delta = angle - _currentAngle;
        while (delta > 180) delta -= 360;
        while (delta < -180) delta += 360;
        return TurnByAsync(delta, ct);
    }

    protected override async Task AfterMarkingCompletedAsync(CancellationToken ct = default)
    {
        if (!_returnToStartAfterMark)
            return;
        double delta = _runStartAngle - _currentAngle;
        while (delta > 180) delta -= 360;
        while (delta < -180) delta += 360;
        if (delta != 0)
        {
            await MoveAxisRelativeAsync(delta, ct);
            CurrentAngle = _runStartAngle;
        }
    }
}
