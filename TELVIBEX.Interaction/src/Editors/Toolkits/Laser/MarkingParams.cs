/*
 * Holds four laser marking values as doubles, starting at power 20, speed 400, frequency 20 and
 * pulse width 10. Each setter stores the value without checking it and calls RaisePropertyChanged
 * with its property name, even when the value is unchanged.
 */
using TELVIBEX.Common;

namespace TELVIBEX.Interaction.Editors.Toolkits.Laser
{
    /// <summary>
    /// 激光参数
    /// </summary>
    public class MarkingParams : BaseObject
    {
        /// <summary>
        /// 当前功率参数
        /// </summary>
        private double _power = 20.0;
        public double Power { get => _power; set { _power = value; RaisePropertyChanged(nameof(Power)); } }

        /// <summary>
        /// 当前速度
        /// </summary>
        private double _speed = 400;
        public double Speed { get => _speed; set { _speed = value; RaisePropertyChanged(nameof(Speed)); } }

        /// <summary>
        /// 脉冲频率
        /// </summary>
        private double _frequency = 20;
        /// <summary>
        /// Frequency and pulse width carry no units here and are not checked against each other.
        /// </summary>
        public double Frequency { get => _frequency; set { _frequency = value; RaisePropertyChanged(nameof(Frequency)); } }

        /// <summary>
        /// 脉冲宽度
        /// </summary>
        private double _pulseWidth = 10;
        public double PulseWidth { get => _pulseWidth; set { _pulseWidth = value; RaisePropertyChanged(nameof(PulseWidth)); } }
    }
}
