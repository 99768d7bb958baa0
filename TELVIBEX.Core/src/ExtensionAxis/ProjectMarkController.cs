/*
 * Runs projection marking as a series of layers spaced along Z, optionally driving an extension
 * axis between layers. The Z position of each layer is derived from LayerCount and LayerStep and
 * recomputed whenever either changes. StartMarkAsync rebuilds those positions, applies the axis
 * offset once, and then takes one of two routes. It either hands a per-layer transform snapshot to
 * PrepareWorkpieceAsync or falls back to the base marking flow. The remaining overrides position
 * the axis, decide whether to continue, advance CurrentLayer and build the transform matrix from
 * the cone angle, projection angle, focus offset and current layer Z.
 */
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// 投影打标控制器
    /// 支持多层打标、锥角打标、焦点偏移等功能
    /// </summary>
    public class ProjectMarkController : ExtensionAxisMarkController
    {
        // ========== 工艺参数 ==========
        private double _focusOffset = 0.0;         // 焦点偏移量
        private double _layerStep = 0.0;          // 层步长 (mm)
        private double _projectionAngle = 0.0;    // 投影角度
        private double _coneAngle = 0.0;          // 锥角 (度)
        private bool _useExtensionAxis = false;   // 是否使用扩展轴
        private double _axisOffset = 0.0;         // 扩展轴偏移

        private int _currentLayer = 0;            // 当前层索引
        private double _currentZ = 0.0;           // 当前Z轴位置

        private bool _continuousMark = false;  // 连续打标模式
        private bool _returnToStartAfterMark = false;  // 打标后回到起点
        private double _startPosition = 0;         // 起始位置

        /// <summary>
        /// 振镜镜面到聚焦面的距离（同步写入配置）
        /// </summary>
        private double _focusLength = 100.0;
        public double FocusLength
        {
            get => _focusLength;
            set
            {
                // A change is applied only when it differs by more than 1e-9, so no change event
                // fires and the config is not written for equal values; the config copy is skipped
                // when _config is null.
                if (Math.Abs(_focusLength - value) > 1e-9)
                {
                    _focusLength = value;
                    RaisePropertyChanged(nameof(FocusLength));
                    if (_config != null) _config.FocusLength = value;
                }
            }
        }

        /// <summary>
        /// 焦点偏移量（叠加 DSP Z 坐标补偿）
        /// </summary>
        public double FocusOffset
        {
            get => _focusOffset;
            set
            {
                if (Math.Abs(_focusOffset - value) > 1e-9)
                {
                    _focusOffset = value;
                    RaisePropertyChanged(nameof(FocusOffset));
                }
            }
        }

        /// <summary>
        /// 打标层数
        /// </summary>
        private int _layerCount = 1;
        public int LayerCount
        {
            get => _layerCount;
            set
            {
                // Values below 1 are clamped, so 0 or -3 become 1; the Z list is rebuilt so it
                // always has exactly LayerCount entries.
                int count = Math.Max(1, value);
                if (_layerCount != count)
                {
                    _layerCount = count;
                    RaisePropertyChanged(nameof(LayerCount));
                    CalculateZPositions();
                }
            }
        }

        /// <summary>
        /// 层步长
        /// </summary>
        public double LayerStep
        {
            get => _layerStep;
            set
            {
                if (Math.Abs(_layerStep - value) > 1e-9)
                {
                    _layerStep = value;
                    RaisePropertyChanged(nameof(LayerStep));
                    // Rebuilds the Z list so the spacing follows the new step.
                    CalculateZPositions();
                }
            }
        }

        /// <summary>
        /// 投影角度（斜坐标 / Perspective Warp 投影角度）
        /// </summary>
        public double ProjectionAngle
        {
            get => _projectionAngle;
            set
            {
                if (Math.Abs(_projectionAngle - value) > 1e-9)
                {
                    _projectionAngle = value;
                    RaisePropertyChanged(nameof(ProjectionAngle));
                }
            }
        }

        /// <summary>
        /// 锥角（圆锥滤镜）
        /// </summary>
        public double ConeAngle
        {
            get => _coneAngle;
            set
            {
                if (Math.Abs(_coneAngle - value) > 1e-9)
                {
                    _coneAngle = value;
                    RaisePropertyChanged(nameof(ConeAngle));
                }
            }
        }

        /// <summary>
        /// 启用扩展轴（电动 Z）—— 配合层间换层使用
        /// </summary>
        public bool UseExtensionAxis
        {
            get => _useExtensionAxis;
            set
            {
                if (_useExtensionAxis != value)
                {
                    _useExtensionAxis = value;
                    RaisePropertyChanged(nameof(UseExtensionAxis));
                }
            }
        }

        /// <summary>
        /// 扩展轴偏移（工艺微调，叠加 LayerStep 之后的附加偏移）
        /// </summary>
        public double AxisOffset
        {
            get => _axisOffset;
            set
            {
                if (Math.Abs(_axisOffset - value) > 1e-9)
                {
                    _axisOffset = value;
                    RaisePropertyChanged(nameof(AxisOffset));
                }
            }
        }

        /// <summary>
        /// 连续打标模式
        /// </summary>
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

        /// <summary>
        /// 打标完成后回到起始位置
        /// </summary>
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

        /// <summary>
        /// 当前层索引
        /// </summary>
        public int CurrentLayer
        {
            get => _currentLayer;
            protected set
            {
                if (_currentLayer != value)
                {
                    _currentLayer = value;
                    RaisePropertyChanged(nameof(CurrentLayer));
                    // Progress is reported as (layer, total layers), for example 2 of 3.
                    ReportProgress(value, _layerCount);
                }
            }
        }

        /// <summary>
        /// 当前Z位置
        /// </summary>
        public double CurrentZ
        {
            get => _currentZ;
            protected set
            {
                if (Math.Abs(_currentZ - value) > 1e-9)
                {
                    _currentZ = value;
                    RaisePropertyChanged(nameof(CurrentZ));
                    RaisePropertyChanged(nameof(CurrentZText));
                }
            }
        }
        /// <summary>
        /// Three decimals, so 1.5 is shown as "1.500 mm".
        /// </summary>
        public string CurrentZText => $"{_currentZ:F3} mm";

        /// <summary>
        /// Z位置列表（用于多层打标），由 CalculateZPositions 填充
        /// </summary>
        private List<double> _zPositions = new List<double>();

        public ProjectMarkController(ExtensionAxisConfig config, IMotionCard motionCard)
            : base(config, motionCard)
        {
        }

        /// <summary>
        /// 计算各层Z坐标
        /// </summary>
        private void CalculateZPositions()
        {
            _zPositions.Clear();
            // LayerCount's setter already keeps the count at 1 or more, so this return only guards
            // the field itself.
            if (_layerCount <= 0) return;

            // Layers are centred on Z 0: with 3 layers and step 0.5, the range is 1.0 and the
            // positions are -0.5, 0, 0.5; with 4 layers and step 1, they are -1.5, -0.5, 0.5, 1.5.
            // A negative step gives descending positions.
            double totalRange = (_layerCount - 1) * _layerStep;
            double startZ = -totalRange / 2;

            for (int i = 0; i < _layerCount; i++)
            {
                _zPositions.Add(startZ);
                startZ += _layerStep;
            }
        }

        /// <summary>
        /// 计算投影/锥角变换矩阵
        /// </summary>
        private void CalculateProjectionMatrix()
        {
            // The matrix is rebuilt from identity on each call, so a cone or projection angle that
            // was since set to zero leaves no trace.
            _transformMatrix = ExtensionAxisTransformMatrix.Identity();
            _transformMatrix.Initialize();

            // 锥角（圆锥滤镜）
            if (Math.Abs(_coneAngle) > 0.01)
            {
                // Angles with a magnitude of 0.01 degrees or less count as zero; otherwise the
                // angle is converted from degrees and its tangent is stored, so 45 degrees gives
                // 1.0, and flag bit 2 is set.
                double tanAngle = Math.Tan(_coneAngle * Math.PI / 180);
                _transformMatrix.ScaleOrAngle = (float)tanAngle;
                _transformMatrix.Flags |= 2u;
            }

            // 投影角（斜坐标 / Perspective Warp）
            if (Math.Abs(_projectionAngle) > 0.01)
            {
                // The projection angle is stored unconverted, in the same units as the property.
                _transformMatrix.BaseOffset = (float)_projectionAngle;
            }
        }

        // ========== 重写方法 ==========

        /// <summary>
        /// 获取待打标图形
        /// </summary>
        protected override TopoDS_Shape GetShapeToMark()
        {
            return base.GetShapeToMark();
        }

        /// <summary>
        /// 计算变换矩阵
        /// </summary>
        protected override void CalculateTransformMatrix()
        {
            // This must run first because it resets the matrix; the focus offset and layer Z are
            // written on top of it.
            CalculateProjectionMatrix();
            _transformMatrix.Transform0 = (float)_focusOffset;

            // CurrentLayer can equal LayerCount after the last non-continuous ScheduleNextMark, so
            // ExtParams[0] keeps its initialised value in that case.
            if (CurrentLayer < _zPositions.Count)
            {
                _transformMatrix.ExtParams[0] = (float)_zPositions[CurrentLayer];
            }
        }

        /// <summary>
        /// Receives the layer count, a function mapping a layer index to its scanner transform, and
        /// the cancellation token, and returns the prepared workpiece.
        /// </summary>
        public Func<int, Func<int, Trsf>, CancellationToken, Task<ILayerMarkWorkpiece>> PrepareWorkpieceAsync { get; set; }

        /// <summary>
        /// 预先生成每层固定扫描器坐标变换。
        /// </summary>
        private Func<int, Trsf> SnapshotLayerTransforms()
        {
            // The matrix and the positions are captured once, so later edits to LayerStep or the
            // angles do not affect a job already handed to PrepareWorkpieceAsync.
            CalculateTransformMatrix();
            ExtensionAxisTransformMatrix template = _transformMatrix;
            double[] positions = _zPositions.ToArray();
            return layer =>
            {
                ExtensionAxisTransformMatrix matrix = template;
                // A fresh ExtParams array is written for each layer, so the template's array never
                // receives a layer's Z. An index outside 0..LayerCount-1 throws from the array
                // access.
                matrix.ExtParams = (float[])template.ExtParams.Clone();
                matrix.ExtParams[0] = (float)positions[layer];
                return ExtensionAxisShapeTransform.BuildTrsfFromMatrix(matrix);
            };
        }

        /// <summary>
        /// New workpieces keep being prepared only in continuous mode, whatever the completed
        /// count.
        /// </summary>
        protected override bool ContinuePreparedWorkpieces(int completedPieces) => _continuousMark;

        protected override async Task PositionPreparedLayerAsync(int layer, int layers, int completedPieces, CancellationToken ct)
        {
            if (_useExtensionAxis && _zPositions.Count > layer)
            {
                // The move is relative to CurrentZ: from -0.5 to layer Z 0 the axis moves +0.5.
                // The axis offset cancels out because neither value includes it.
                double delta = _zPositions[layer] - CurrentZ;
                if (Math.Abs(delta) > 1e-9) await RotateInMarkLoopAsync(delta, ct);
            }

            // Layer and Z are updated even without the axis, so progress is still reported.
            CurrentLayer = layer;
            if (_zPositions.Count > layer) CurrentZ = _zPositions[layer];
        }

        protected override bool ShouldContinue()
        {
            if (_continuousMark)
            {
                // 连续模式下虽层数到底，还是会在 MoveAxisToNextPositionAsync 里回到 0
                // 只要 LayerCount > 0 我们总是继续
                return _layerCount > 0;
            }
            // 非连续：还没到最后一层就继续
            return CurrentLayer + 1 < _layerCount;
        }

        protected override void MoveAxisToNextPosition()
        {
            // Blocks until the axis move has finished, so move failures reach the caller.
            MoveAxisToNextPositionAsync().GetAwaiter().GetResult();
        }

        protected override async Task MoveAxisToNextPositionAsync(CancellationToken ct = default)
        {
            // Nothing moves when the axis is disabled or no positions exist.
            if (!_useExtensionAxis || _zPositions.Count == 0) return;

            int nextLayer = CurrentLayer + 1;
            if (nextLayer >= _layerCount)
            {
                // Past the last layer, continuous mode wraps to layer 0; otherwise nextLayer
                // equals CurrentLayer and the check below skips the move.
                nextLayer = _continuousMark ? 0 : CurrentLayer;
            }

            if (nextLayer < 0 || nextLayer >= _zPositions.Count) return;
            if (nextLayer == CurrentLayer) return;

            double nextZ = _zPositions[nextLayer] + _axisOffset;
            // The clamp keeps an out-of-range CurrentLayer inside the list, and the offset in both
            // terms cancels. Wrapping from layer 2 to layer 0 with positions -0.5, 0, 0.5 gives a
            // delta of -1.0.
            double currentZ = _zPositions[Math.Clamp(CurrentLayer, 0, _zPositions.Count - 1)] + _axisOffset;
            double delta = nextZ - currentZ;

            if (Math.Abs(delta) > 1e-9)
            {
                await RotateInMarkLoopAsync(delta, ct);
            }
        }

        protected override void ScheduleNextMark()
        {
            // 计算下一层层号（由 MoveAxisToNextPositionAsync 配合使用）
            int nextLayer = CurrentLayer + 1;
            if (nextLayer >= _layerCount)
            {
                // Without continuous mode the layer becomes LayerCount, one past the last, which
                // makes ShouldContinue false and reports progress as LayerCount of LayerCount;
                // CurrentZ is then left unchanged.
                nextLayer = _continuousMark ? 0 : _layerCount;
            }

            CurrentLayer = nextLayer;
            if (CurrentLayer >= 0 && CurrentLayer < _zPositions.Count)
            {
                CurrentZ = _zPositions[CurrentLayer];
            }
        }

        /// <summary>
        /// Left empty: progress comes from the CurrentLayer setter instead.
        /// </summary>
        protected override void UpdateTotalDistance()
        {
            // ProjectMark 不按「总距离」进度报告，由 CurrentLayer/LayerCount 驱动
        }

        // ========== 打标执行 ==========

        protected override async Task ExecuteSingleMarkAsync(CancellationToken ct)
        {
            // Nothing is marked when no cloned shape exists.
            if (_clonedShape is null) return;
            await ExecuteRealMarkOrFallbackAsync(_clonedShape, ct);
        }

        public override async Task StartMarkAsync(CancellationToken ct = default)
        {
            // A start request made while busy is ignored.
            if (IsBusy) return;

            // A start needs either the prepare delegate or a shape to mark.
            if (PrepareWorkpieceAsync == null && GetShapeToMark() == null) return;

            // This writes the field directly, so no change event is raised.
            if (_layerCount < 1) _layerCount = 1;
            CalculateZPositions();

            // The position is recorded before the offset move, so returning to start also undoes
            // the offset.
            _startPosition = CurrentPosition;
            // Every layer's axis position is its Z plus the axis offset, and the moves between
            // layers keep that shift, so the axis moves by the offset once before layer 0.
            if (_useExtensionAxis && Math.Abs(_axisOffset) > 1e-9) await RotateInMarkLoopAsync(_axisOffset, ct);
            // If CurrentLayer is already 0, the setter raises no event and reports no progress.
            CurrentLayer = 0;
            CurrentZ = _zPositions.Count > 0 ? _zPositions[0] : 0.0;

            if (PrepareWorkpieceAsync != null)
            {
                // The workpiece route returns here and never calls the base start.
                await StartLayerWorkpiecesAsync(token => PrepareWorkpieceAsync(_layerCount, SnapshotLayerTransforms(), token), ct);
                return;
            }

            await base.StartMarkAsync(ct);
        }

        protected override async Task AfterMarkingCompletedAsync(CancellationToken ct = default)
        {
            // 投影打标特有：回到起始位置
            if (!_returnToStartAfterMark || !_useExtensionAxis) return;

            // The delta is taken from the real axis position, and moves of 1e-6 or less are
            // skipped; afterwards CurrentZ holds the raw axis position rather than a layer Z.
            double delta = _startPosition - CurrentPosition;
            if (Math.Abs(delta) > 1e-6)
            {
                await MoveAxisRelativeAsync(delta, ct);
                CurrentZ = CurrentPosition;
            }
        }

        /// <summary>
        /// 获取层Z坐标
        /// </summary>
        public double GetLayerZ(int layerIndex)
        {
            // An out-of-range index returns 0.0, which cannot be told apart from a real layer at Z
            // 0, such as the middle layer of an odd count.
            if (layerIndex >= 0 && layerIndex < _zPositions.Count)
                return _zPositions[layerIndex];
            return 0.0;
        }

        /// <summary>
        /// 计算Z轴总行程
        /// </summary>
        public double CalculateTotalZRange()
        {
            // With fewer than 2 layers the result is 0; otherwise it equals |(LayerCount - 1) *
            // LayerStep|, so 4 layers at a step of 0.5 give 1.5.
            if (_zPositions.Count < 2) return 0.0;
            return Math.Abs(_zPositions[_zPositions.Count - 1] - _zPositions[0]);
        }

        /// <summary>
        /// 设置焦距（外部设置时同时归零焦点偏移）
        /// </summary>
        public void SetFocusLength(double focusLength)
        {
            // The focus length is applied before the offset is reset; each setter raises a change
            // event only when its value actually differs.
            FocusLength = focusLength;
            FocusOffset = 0.0; // 外部设置新焦距时重置偏移
        }
    }
}
