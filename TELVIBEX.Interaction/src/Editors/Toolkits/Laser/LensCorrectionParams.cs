/*
 * Keeps lens-correction settings as doubles: field size, X/Y offset, percentage scales, rotation
 * angle and center, separate negative- and positive-half-axis distortion coefficients, and
 * trapezoid and shear terms. Every setter stores the value exactly as given, with no range check
 * or clamping, then calls RaisePropertyChanged with its own property name. No setter compares
 * against the old value, so assigning the same number still makes the call. Field size and both
 * scales start at 100, and every other value starts at 0.
 */
using TELVIBEX.Common;

namespace TELVIBEX.Interaction.Editors.Toolkits.Laser
{
    /// <summary>
    /// 镜头校正参数
    /// </summary>
    public class LensCorrectionParams : BaseObject
    {
        /// <summary>整体视野尺寸 (mm) - 默认 100mm</summary>
        private double _fieldSize = 100.0;
        /// <summary>
        /// Zero, negative or NaN sizes are stored unchanged, and no other field here is derived
        /// from this size.
        /// </summary>
        public double FieldSize { get => _fieldSize; set { _fieldSize = value; RaisePropertyChanged(nameof(FieldSize)); } }

        /// <summary>X 方向位移量</summary>
        private double _offsetX;
        public double OffsetX { get => _offsetX; set { _offsetX = value; RaisePropertyChanged(nameof(OffsetX)); } }

        /// <summary>Y 方向位移量</summary>
        private double _offsetY;
        public double OffsetY { get => _offsetY; set { _offsetY = value; RaisePropertyChanged(nameof(OffsetY)); } }

        /// <summary>X 方向缩放 (%) - 默认 100%</summary>
        private double _scaleX = 100.0;
        /// <summary>
        /// Units are percent, so an entry of 1.0 means 1 percent rather than a factor of one;
        /// ScaleY follows the same rule.
        /// </summary>
        public double ScaleX { get => _scaleX; set { _scaleX = value; RaisePropertyChanged(nameof(ScaleX)); } }

        /// <summary>Y 方向缩放 (%) - 默认 100%</summary>
        private double _scaleY = 100.0;
        public double ScaleY { get => _scaleY; set { _scaleY = value; RaisePropertyChanged(nameof(ScaleY)); } }

        /// <summary>旋转角度 (°)</summary>
        private double _angle;
        /// <summary>
        /// Degrees are not normalized, so 370 is stored as 370 and not as 10.
        /// </summary>
        public double Angle { get => _angle; set { _angle = value; RaisePropertyChanged(nameof(Angle)); } }

        /// <summary>旋转中心 X (mm)</summary>
        private double _centerX;
        public double CenterX { get => _centerX; set { _centerX = value; RaisePropertyChanged(nameof(CenterX)); } }

        /// <summary>旋转中心 Y (mm)</summary>
        private double _centerY;
        public double CenterY { get => _centerY; set { _centerY = value; RaisePropertyChanged(nameof(CenterY)); } }

        /// <summary>X 方向负半轴镜头畸变系数</summary>
        private double _distX_Neg;
        /// <summary>
        /// The negative and positive half-axis coefficients are independent fields, and setting one
        /// never updates its counterpart, so a symmetric correction needs both of them set.
        /// </summary>
        public double DistX_Neg { get => _distX_Neg; set { _distX_Neg = value; RaisePropertyChanged(nameof(DistX_Neg)); } }

        /// <summary>X 方向正半轴镜头畸变系数</summary>
        private double _distX_Pos;
        public double DistX_Pos { get => _distX_Pos; set { _distX_Pos = value; RaisePropertyChanged(nameof(DistX_Pos)); } }

        /// <summary>Y 方向负半轴镜头畸变系数</summary>
        private double _distY_Neg;
        public double DistY_Neg { get => _distY_Neg; set { _distY_Neg = value; RaisePropertyChanged(nameof(DistY_Neg)); } }

        /// <summary>Y 方向正半轴镜头畸变系数</summary>
        private double _distY_Pos;
        public double DistY_Pos { get => _distY_Pos; set { _distY_Pos = value; RaisePropertyChanged(nameof(DistY_Pos)); } }

        /// <summary>X 方向梯形畸变 (Trapezoid)</summary>
        private double _trapX;
        /// <summary>
        /// The trapezoid and shear terms default to 0, like the offsets and distortion
        /// coefficients.
        /// </summary>
        public double TrapX { get => _trapX; set { _trapX = value; RaisePropertyChanged(nameof(TrapX)); } }

        /// <summary>Y 方向梯形畸变 (Trapezoid)</summary>
        private double _trapY;
        public double TrapY { get => _trapY; set { _trapY = value; RaisePropertyChanged(nameof(TrapY)); } }

        /// <summary>X 方向剪切 (Shear)</summary>
        private double _shearX;
        public double ShearX { get => _shearX; set { _shearX = value; RaisePropertyChanged(nameof(ShearX)); } }

        /// <summary>Y 方向剪切 (Shear)</summary>
        private double _shearY;
        public double ShearY { get => _shearY; set { _shearY = value; RaisePropertyChanged(nameof(ShearY)); } }
    }
}
