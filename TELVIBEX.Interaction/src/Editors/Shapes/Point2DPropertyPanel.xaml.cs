/*
 * Shows a Point2D's position in world space, in the workspace's ruler unit, and turns edits of
 * those values back into the point's local X and Y. Initialize subscribes to the point, its body,
 * the interactive context and the current workspace. Each notification re-raises WorldX and
 * WorldY, and a unit or workspace change also re-raises LengthUnitLabel, so bindings refresh. A
 * point with a body is mapped through the body's transformation; one without a body is shown by
 * its local coordinates. Cleanup detaches the same handlers and clears the point and workspace
 * references.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Property panel for editing Point2D properties.
/// Displays and allows editing of the point's X and Y coordinates.
/// </summary>
public partial class Point2DPropertyPanel : Panels.PropertyPanel
{
    #region Public properties

    /// <summary>
    /// Gets the Point2D instance being edited.
    /// </summary>
    public Point2D Point2D { get; private set; }

    public string LengthUnitLabel
    {
        // Imperial gives the inch label; metric, or no workspace at all, gives millimeters.
        get => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Imperial
            ? Tr.T("Common_Inch")
            : Tr.T("Common_Millimeter");
    }

    #endregion

    #region Lifetime

    public override void Initialize(BaseObject instance)
    {
        Point2D = instance as Point2D;
        if (Point2D != null)
        {
            Point2D.PropertyChanged += _Point2D_PropertyChanged;

            if (Point2D.Body != null)
            {
                Point2D.Body.PropertyChanged += _Body_PropertyChanged;
            }
        }

        if (InteractiveContext.Current is { } context)
        {
            context.PropertyChanged += _Context_PropertyChanged;
        }

        // The workspace is resolved before InitializeComponent so the first reads of
        // LengthUnitLabel, WorldX and WorldY already use its ruler unit.
        _UpdateWorkspaceSubscription();

        InitializeComponent();

        // This runs after InitializeComponent. The body is edited in the embedded body panel, and
        // the sibling BodyPropertyPanel for the same body is then removed.
        if (Point2D?.Body != null)
        {
            EmbeddedBody?.Initialize(Point2D.Body);
        }

        this.RemoveSiblingPanelOfType<Topology.BodyPropertyPanel>();
    }

    private void _Point2D_PropertyChanged(
        object sender,
        PropertyChangedEventArgs e)
    {
        // Both world values are raised for either local change, because under a rotated body one
        // local coordinate affects both world X and world Y.
        if (e.PropertyName == nameof(Point2D.X) || e.PropertyName == nameof(Point2D.Y))
        {
            RaisePropertyChanged(nameof(WorldX));
            RaisePropertyChanged(nameof(WorldY));
        }
    }

    private void _Body_PropertyChanged(
        object sender,
        PropertyChangedEventArgs e)
    {
        // Moving or rotating the body changes the world position without touching the point's
        // local X and Y.
        if (e.PropertyName == nameof(Point2D.Body.Position) || e.PropertyName == nameof(Point2D.Body.Rotation))
        {
            RaisePropertyChanged(nameof(WorldX));
            RaisePropertyChanged(nameof(WorldY));
        }
    }

    private void _Context_PropertyChanged(
        object sender,
        PropertyChangedEventArgs e)
    {
        // When the workspace is swapped, the handler moves to the new workspace and the values are
        // re-raised, since its ruler unit may differ.
        if (e.PropertyName == nameof(InteractiveContext.Workspace))
        {
            _UpdateWorkspaceSubscription();
            _RaiseLengthRelatedPropertiesChanged();
        }
    }

    private void _Workspace_PropertyChanged(
        object sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Workspace.RulerUnit))
        {
            _RaiseLengthRelatedPropertiesChanged();
        }
    }

    /// <summary>
    /// The handler is detached from the previous workspace before the new one is attached, so at
    /// most one workspace holds it. Without an argument, the context's current workspace is used.
    /// </summary>
    private void _UpdateWorkspaceSubscription(Workspace newWorkspace = null)
    {
        if (_TargetWorkspace != null)
        {
            _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
        }

        _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;

        if (_TargetWorkspace != null)
        {
            _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }
    }

    private void _RaiseLengthRelatedPropertiesChanged()
    {
        RaisePropertyChanged(nameof(LengthUnitLabel));
        RaisePropertyChanged(nameof(WorldX));
        RaisePropertyChanged(nameof(WorldY));
    }

    private double _ToDisplayUnits(double mmValue)
    {
        // Stored values are in millimeters. For example, 25.4 mm shows as 1 inch under Imperial;
        // otherwise the value is unchanged.
        return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Imperial ? mmValue / 25.4 : mmValue;
    }

    private double _FromDisplayUnits(double displayValue)
    {
        // This is the inverse of _ToDisplayUnits: 2 inches entered under Imperial is stored as
        // 50.8 mm.
        return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Imperial ? displayValue * 25.4 : displayValue;
    }

    /// <summary>
    /// The point is set to null here, so after Cleanup WorldX and WorldY read 0 and their setters
    /// do nothing.
    /// </summary>
    public override void Cleanup()
    {
        EmbeddedBody?.Cleanup();

        if (Point2D != null)
        {
            Point2D.PropertyChanged -= _Point2D_PropertyChanged;

            if (Point2D.Body != null)
            {
                Point2D.Body.PropertyChanged -= _Body_PropertyChanged;
            }
        }

        Point2D = null;

        if (InteractiveContext.Current is { } context)
        {
            context.PropertyChanged -= _Context_PropertyChanged;
        }

        if (_TargetWorkspace != null)
        {
            _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = null;
        }
    }

    #endregion

    #region World coordinates

    /// <summary>
    /// This is the workspace currently holding _Workspace_PropertyChanged; it also decides the
    /// display unit.
    /// </summary>
    private Workspace _TargetWorkspace;

    /// <summary>
    /// Gets or sets the X coordinate of the point in world space, in display units.
    /// </summary>
    public double WorldX
    {
        get
        {
            // With no body the local X is shown directly. With no point at all the value is 0.
            if (Point2D?.Body == null)
            {
                return _ToDisplayUnits(Point2D?.X ?? 0);
            }

            // The local point is lifted to Z = 0 and moved through the body's transformation to
            // get world X.
            var localPnt = new Pnt(Point2D.X, Point2D.Y, 0);
            var worldPnt = localPnt.Transformed(Point2D.Body.GetTransformation());
            return _ToDisplayUnits(worldPnt.X);
        }
        set
        {
            // The entered value is converted to millimeters before any geometry work.
            var worldX = _FromDisplayUnits(value);

            if (Point2D?.Body == null)
            {
                if (Point2D != null)
                {
                    Point2D.X = worldX;
                }
                return;
            }

            var transform = Point2D.Body.GetTransformation();
            var localPnt = new Pnt(Point2D.X, Point2D.Y, 0);
            var worldPnt = localPnt.Transformed(transform);

            // Changes under 1e-5 mm are ignored, so a binding that writes back the value it just
            // read leaves the point untouched. World Y is kept, and the new world point is mapped
            // back through the inverse transformation. Both local coordinates are written because
            // a rotation mixes them: with the body at the origin rotated 90° about Z, local (1,0)
            // is world (0,1); setting world X to 2 gives world (2,1) and local (1,-2).
            if (Math.Abs(worldPnt.X - worldX) > 1e-5)
            {
                var newWorldPnt = new Pnt(worldX, worldPnt.Y, worldPnt.Z);
                var newLocalPnt = newWorldPnt.Transformed(transform.Inverted());

                Point2D.X = newLocalPnt.X;
                Point2D.Y = newLocalPnt.Y;
            }
        }
    }

    /// <summary>
    /// Gets or sets the Y coordinate of the point in world space, in display units.
    /// </summary>
    public double WorldY
    {
        get
        {
            if (Point2D?.Body == null)
            {
                return _ToDisplayUnits(Point2D?.Y ?? 0);
            }

            var localPnt = new Pnt(Point2D.X, Point2D.Y, 0);
            var worldPnt = localPnt.Transformed(Point2D.Body.GetTransformation());
            return _ToDisplayUnits(worldPnt.Y);
        }
        set
        {
            // This mirrors the WorldX setter: the value goes to millimeters, world X is kept, and
            // both local coordinates are recomputed through the inverse transformation.
            var worldY = _FromDisplayUnits(value);

            if (Point2D?.Body == null)
            {
                if (Point2D != null)
                {
                    Point2D.Y = worldY;
                }
                return;
            }

            var transform = Point2D.Body.GetTransformation();
            var localPnt = new Pnt(Point2D.X, Point2D.Y, 0);
            var worldPnt = localPnt.Transformed(transform);

            if (Math.Abs(worldPnt.Y - worldY) > 1e-5)
            {
                var newWorldPnt = new Pnt(worldPnt.X, worldY, worldPnt.Z);
                var newLocalPnt = newWorldPnt.Transformed(transform.Inverted());

                Point2D.X = newLocalPnt.X;
                Point2D.Y = newLocalPnt.Y;
            }
        }
    }

    #endregion
}
