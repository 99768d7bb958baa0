/*
 * Exposes the frustum's center in world coordinates for binding, mapping it through the body's
 * transformation. Edits to those values move the body rather than the center. Initialize
 * subscribes to the frustum and its body, and _SubscribedBody remembers which body holds the
 * handler so a body swap or Cleanup detaches that one. A change of center, body, body position or
 * body rotation re-raises both world properties.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class PolygonalFrustumPropertyPanel : Panels.PropertyPanel
{
    public PolygonalFrustum PolygonalFrustum { get; private set; }

    /// <summary>
    /// This is the body that currently holds _Body_PropertyChanged. It can differ from
    /// PolygonalFrustum.Body after a swap until the swap notification is handled.
    /// </summary>
    private INotifyPropertyChanged _SubscribedBody;

    public double WorldCenterX
    {
        get
        {
            // With no body the local center is returned; with no frustum it returns 0.
            if (PolygonalFrustum?.Body == null)
            {
                return PolygonalFrustum?.CenterX ?? 0;
            }

            // The local center is lifted to Z = 0 and transformed into world space.
            var transform = PolygonalFrustum.Body.GetTransformation();
            var localPnt = new Pnt(PolygonalFrustum.CenterX, PolygonalFrustum.CenterY, 0);
            localPnt.Transform(transform);
            return localPnt.X;
        }
        set
        {
            if (PolygonalFrustum?.Body == null)
            {
                if (PolygonalFrustum != null)
                {
                    PolygonalFrustum.CenterX = value;
                }
                return;
            }

            // The world offset is applied to the body's position, and CenterX is left as it is. A
            // world center of 10 set to 12 adds 2 to Position.X. Offsets under 1e-4 are ignored,
            // so binding write-backs do nothing.
            var delta = value - WorldCenterX;
            if (Math.Abs(delta) > 1e-4)
            {
                var body = PolygonalFrustum.Body.Position;
                body.X += delta;
                
                // The changed position is assigned back to Body.Position, and WorldCenterX is
                // raised here as well as through the body's notification.
                PolygonalFrustum.Body.Position = body;
                RaisePropertyChanged(nameof(WorldCenterX));
            }
        }
    }

    public double WorldCenterY
    {
        get
        {
            if (PolygonalFrustum?.Body == null)
            {
                return PolygonalFrustum?.CenterY ?? 0;
            }

            var transform = PolygonalFrustum.Body.GetTransformation();
            var localPnt = new Pnt(PolygonalFrustum.CenterX, PolygonalFrustum.CenterY, 0);
            localPnt.Transform(transform);
            return localPnt.Y;
        }
        set
        {
            if (PolygonalFrustum?.Body == null)
            {
                if (PolygonalFrustum != null)
                {
                    PolygonalFrustum.CenterY = value;
                }
                return;
            }

            // This is the same as WorldCenterX: the world Y offset moves the body's Position.Y,
            // and CenterY stays.
            var delta = value - WorldCenterY;
            if (Math.Abs(delta) > 1e-4)
            {
                var body = PolygonalFrustum.Body.Position;
                body.Y += delta;
                
                PolygonalFrustum.Body.Position = body;
                RaisePropertyChanged(nameof(WorldCenterY));
            }
        }
    }

    #region Lifetime

    public override void Initialize(
        BaseObject instance)
    {
        PolygonalFrustum = instance as PolygonalFrustum;
        if (PolygonalFrustum != null)
        {
            PolygonalFrustum.PropertyChanged += _PolygonalFrustum_PropertyChanged;
            if (PolygonalFrustum.Body != null)
            {
                PolygonalFrustum.Body.PropertyChanged += _Body_PropertyChanged;
                _SubscribedBody = PolygonalFrustum.Body;
            }
        }

        // Subscriptions are made before InitializeComponent, so changes during binding setup are
        // already observed.
        InitializeComponent();
    }

    private void _PolygonalFrustum_PropertyChanged(
        object sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PolygonalFrustum.CenterX) ||
            e.PropertyName == nameof(PolygonalFrustum.CenterY))
        {
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
        else if (e.PropertyName == nameof(PolygonalFrustum.Body))
        {
            // On a body swap, the handler is detached from the previously tracked body before the
            // new body is tracked.
            if (_SubscribedBody != null)
                _SubscribedBody.PropertyChanged -= _Body_PropertyChanged;
            _SubscribedBody = PolygonalFrustum.Body;
            if (PolygonalFrustum.Body != null)
            {
                // The handler is removed before it is added, so the new body never holds it twice.
                PolygonalFrustum.Body.PropertyChanged -= _Body_PropertyChanged;
                PolygonalFrustum.Body.PropertyChanged += _Body_PropertyChanged;
            }
            // World values are re-raised because a different body gives a different
            // transformation.
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
    }

    private void _Body_PropertyChanged(
        object sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PolygonalFrustum.Body.Position) ||
            e.PropertyName == nameof(PolygonalFrustum.Body.Rotation))
        {
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
        }
    }

    /// <summary>
    /// The tracked body is detached rather than the current Body, so the body that holds the
    /// handler is the one released. Without a frustum nothing is detached.
    /// </summary>
    public override void Cleanup()
    {
        if (PolygonalFrustum != null)
        {
            PolygonalFrustum.PropertyChanged -= _PolygonalFrustum_PropertyChanged;
            if (_SubscribedBody != null)
            {
                _SubscribedBody.PropertyChanged -= _Body_PropertyChanged;
                _SubscribedBody = null;
            }
        }
    }

    #endregion
}
