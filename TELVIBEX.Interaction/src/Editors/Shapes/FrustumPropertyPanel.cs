/*
 * Backs the frustum property panel by exposing the frustum's center in world coordinates and
 * keeping that value current for the view. World X and Y come from the local center (CenterX,
 * CenterY, 0) carried through the body transformation, and setting them shifts the body position
 * instead of the local center. The panel listens to the frustum and to its current body,
 * resubscribing when the body is replaced, and raises change notices for both world coordinates on
 * any relevant change; Cleanup removes these listeners.
 */
using System;
using System.ComponentModel;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class FrustumPropertyPanel
{
    public Frustum? Frustum
    {
        get;
        private set;
    }

    private INotifyPropertyChanged? _SubscribedBody;

    /// <summary>
    /// 获取或设置圆台中心在世界坐标系中的 X 坐标。
    /// </summary>
    public double WorldCenterX
    {
        get
        {
            // Without a body the local center is reported as is, or 0 when no frustum is set.
            if (Frustum?.Body == null)
            {
                return Frustum?.CenterX ?? 0;
            }

            var trans = Frustum.Body.GetTransformation();
            var center = new Pnt(Frustum.CenterX, Frustum.CenterY, 0);
            center.Transform(trans);
            return center.X;
        }
        set
        {
            if (Frustum?.Body == null)
            {
                if (Frustum != null)
                {
                    Frustum.CenterX = value;
                }
                return;
            }

            // Setting works by difference: e.g. current world X 12.3 and value 15 shift Position.X
            // by 2.7; differences within 1e-4 change nothing and raise no notice.
            var currentWorldX = WorldCenterX;
            var deltaX = value - currentWorldX;

            if (Math.Abs(deltaX) > 1e-4)
            {
                // 直接修改 Position
                var currentPos = Frustum.Body.Position;
                currentPos.X += deltaX;
                Frustum.Body.Position = currentPos;
                RaisePropertyChanged(nameof(WorldCenterX));
            }
        }
    }

    /// <summary>
    /// 获取或设置圆台中心在世界坐标系中的 Y 坐标。
    /// </summary>
    public double WorldCenterY
    {
        get
        {
            if (Frustum?.Body == null)
            {
                return Frustum?.CenterY ?? 0;
            }

            var trans = Frustum.Body.GetTransformation();
            var center = new Pnt(Frustum.CenterX, Frustum.CenterY, 0);
            center.Transform(trans);
            return center.Y;
        }
        set
        {
            if (Frustum?.Body == null)
            {
                if (Frustum != null)
                {
                    Frustum.CenterY = value;
                }
                return;
            }

            // Same difference rule as WorldCenterX, applied to Position.Y.
            var currentWorldY = WorldCenterY;
            var deltaY = value - currentWorldY;

            if (Math.Abs(deltaY) > 1e-4)
            {
                var currentPos = Frustum.Body.Position;
                currentPos.Y += deltaY;
                Frustum.Body.Position = currentPos;
                RaisePropertyChanged(nameof(WorldCenterY));
            }
        }
    }

    /// <inheritdoc/>
    public override void Initialize(BaseObject instance)
    {
        Frustum = instance as Frustum;

        if (Frustum != null)
        {
            // The body is remembered so body swaps and Cleanup unsubscribe the same instance that
            // was hooked.
            Frustum.PropertyChanged += _Frustum_PropertyChanged;
            if (Frustum.Body != null)
            {
                Frustum.Body.PropertyChanged += _Body_PropertyChanged;
                _SubscribedBody = Frustum.Body;
            }
        }

        InitializeComponent();
    }

    private void _Frustum_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A local center change can alter both world coordinates once the rotation is applied, so
        // both are raised.
        if (e.PropertyName == nameof(Frustum.CenterX) ||
            e.PropertyName == nameof(Frustum.CenterY))
        {
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
        else if (e.PropertyName == nameof(Frustum.Body))
        {
            // The old body is released and the new one tracked; the -= before += keeps a single
            // subscription if the new body was already hooked.
            if (_SubscribedBody != null)
                _SubscribedBody.PropertyChanged -= _Body_PropertyChanged;
            _SubscribedBody = Frustum!.Body;
            if (Frustum.Body != null)
            {
                Frustum.Body.PropertyChanged -= _Body_PropertyChanged;
                Frustum.Body.PropertyChanged += _Body_PropertyChanged;
            }

            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
    }

    private void _Body_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Either change moves the transformed center, so both world coordinates are raised.
        if (e.PropertyName == nameof(Core.Topology.Body.Position) ||
            e.PropertyName == nameof(Core.Topology.Body.Rotation))
        {
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
    }

    /// <inheritdoc/>
    public override void Cleanup()
    {
        if (Frustum != null)
        {
            // Unhooks through _SubscribedBody, the instance actually subscribed, rather than
            // reading Frustum.Body again.
            Frustum.PropertyChanged -= _Frustum_PropertyChanged;
            if (_SubscribedBody != null)
            {
                _SubscribedBody.PropertyChanged -= _Body_PropertyChanged;
                _SubscribedBody = null;
            }
        }
    }
}
