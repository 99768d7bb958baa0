/*
 * Holds a draft start angle and center offset, raising property-change notifications only when a
 * value moves by more than 1e-6. ScaleLayers always reads 0 and ignores assignments, and
 * IsScaleLayersVisible is always false.
 */
using System;

using TELVIBEX.Common;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    internal sealed class RotarySplitAdvancedDraftViewModel : BaseObject
    {
        private double _startAngle;
        private double _centerOffset;

        public double StartAngle
        {
            get => _startAngle;
            set
            {
                // Changes within the tolerance are dropped entirely: setting 10.0000005 over 10
                // keeps 10 and raises nothing.
                if (Math.Abs(_startAngle - value) > 1e-6)
                {
                    _startAngle = value;
                    RaisePropertyChanged();
                }
            }
        }

        public double CenterOffset
        {
            get => _centerOffset;
            set
            {
                if (Math.Abs(_centerOffset - value) > 1e-6)
                {
                    _centerOffset = value;
                    RaisePropertyChanged();
                }
            }
        }

        public int ScaleLayers
        {
            get => 0;
            set { }
        }

        public bool IsScaleLayersVisible => false;

        public RotarySplitAdvancedDraftViewModel(double startAngle, double centerOffset)
        {
            // Fields are set directly, so construction raises no notifications.
            _startAngle = startAngle;
            _centerOffset = centerOffset;
        }
    }
}
