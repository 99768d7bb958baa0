/*
 * Tints the rendered clouds of a sketch body's visual with an outside color wherever they leave an
 * axis-aligned box, and keeps that tint current. Attach subscribes to static shape and AIS-object
 * change events and to the current workspace's grid event, then calls Refresh, which runs
 * ApplyRangeColoring to re-read the box from the workspace and push it to the main, hatch and
 * surface artwork clouds. Detach unsubscribes and turns the coloring off on those same clouds, and
 * Dispose detaches once and then blocks any further refresh. The _IsUpdating flag stops nested
 * refreshes. A cached local-bounds test lets shape changes that keep the shape fully inside skip
 * recoloring.
 */
using System;
using System.Windows;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;
using Color = TELVIBEX.Common.Color;

namespace TELVIBEX.Interaction.Visual
{
    /// <summary>
    /// Monitors a document shape (sketch entity) and applies soft-clip range coloring.
    /// </summary>
    public class RangeDetector : IDisposable
    {
        private readonly WorkspaceController _WsController;
        private readonly Body _Body;
        private bool _IsApplied;
        private bool _IsDisposed;
        /// <summary>
        /// Set while ApplyRangeColoring runs so that a nested Refresh call returns at once instead
        /// of recursing.
        /// </summary>
        private bool _IsUpdating;
        /// <summary>
        /// The workspace subscribed in Attach, kept so Detach unsubscribes from that same instance
        /// even if the current workspace has changed since.
        /// </summary>
        private Workspace? _GridWorkspace;

        // Box bounds
        private double _BoxMinX = -100, _BoxMaxX = 100;
        private double _BoxMinY = -100, _BoxMaxY = 100;
        /// <summary>
        /// _SyncBoxFromWorkspace only writes X and Y, so the Z range comes from these defaults or
        /// from SetBoxSize.
        /// </summary>
        private double _BoxMinZ = -15, _BoxMaxZ = 15;
        private bool _LocalBoundsValid;
        /// <summary>
        /// Together with _LocalBoundsValid, records which DisplaySignature the cached _LocalBounds
        /// belong to. A different signature forces a reload.
        /// </summary>
        private long _LocalBoundsSig = -1;
        private DisplayBounds2D _LocalBounds;
        /// <summary>
        /// Containment result taken at the end of the last ApplyRangeColoring, which OnShapeChanged
        /// uses to skip work.
        /// </summary>
        private bool _LastFullyInside;

        // Colors
        private static readonly Occt.Quantity_Color ColorOutside = new(1.0, 0.0, 0.0, Quantity_TypeOfColor.Quantity_TOC_RGB);

        /// <summary>Whether range detection is currently applied.</summary>
        public bool IsApplied => _IsApplied;

        /// <summary>The sketch body being monitored.</summary>
        public Body Body => _Body;

        public RangeDetector(WorkspaceController wsController, Body body)
        {
            _WsController = wsController;
            _Body = body;
            // With no current workspace the defaults above stay in place.
            _SyncBoxFromWorkspace();
        }

        /// <summary>Update the box size for range checks.</summary>
        public void SetBoxSize(double width, double height, double depth)
        {
            // Centers the box on the origin, so width 200 gives X from -100 to 100. When a current
            // workspace exists, ApplyRangeColoring re-reads X and Y from it, and only the depth
            // set here persists.
            _BoxMinX = -width / 2;
            _BoxMaxX = width / 2;
            _BoxMinY = -height / 2;
            _BoxMaxY = height / 2;
            _BoxMinZ = -depth / 2;
            _BoxMaxZ = depth / 2;

            if (_IsApplied)
                Refresh(true);
        }

        /// <summary>Attach and apply range coloring.</summary>
        public void Attach(bool refreshView = true)
        {
            // Repeated calls do nothing. A non-sketch body is never attached, so IsApplied stays
            // false.
            if (_IsDisposed || _IsApplied) return;
            if (!IsSketchShapeBody(_Body)) return;

            // These are static events, so they hold a reference to this instance until Detach
            // removes the handlers.
            Shape.ShapeChanged += OnShapeChanged;
            VisualObject.AisObjectChanged += OnAisObjectChanged;

            var ws = CoreContext.Current?.Workspace;
            if (ws is not null)
                ws.GridChanged += _OnWorkspaceGridChanged;
            _GridWorkspace = ws;

            // Must be set before Refresh, which returns early when not applied.
            _IsApplied = true;
            Refresh(refreshView);
        }

        /// <summary>Detach and remove range coloring.</summary>
        public void Detach(bool refreshView = true)
        {
            // Runs even when not applied. Removing a handler that was never added has no effect on
            // a C# event.
            if (_IsDisposed) return;

            Shape.ShapeChanged -= OnShapeChanged;
            VisualObject.AisObjectChanged -= OnAisObjectChanged;

            if (_GridWorkspace is not null)
                _GridWorkspace.GridChanged -= _OnWorkspaceGridChanged;
            _GridWorkspace = null;

            // Reset coloring on cloud(s)
            var visual = _WsController.VisualObjects.Get(_Body);
            if (visual?.AisObject is AISX_BatchCloud cloud)
            {
                cloud.SetRangeColoringEnabled(false);
                cloud.Redisplay(true);
            }
            // Also cover the hatch cloud
            if (visual is VisualShape vsh && vsh.HatchAisObject is AISX_BatchCloud hCloud)
            {
                hCloud.SetRangeColoringEnabled(false);
                hCloud.Redisplay(true);
            }
            // Also cover surface artwork clouds
            if (visual is VisualShape vs)
            {
                foreach (var (srfCloud, _) in vs.SurfaceArtwork)
                {
                    // Skips the surface cloud that is the hatch object, because it was already
                    // reset just above.
                    if (!ReferenceEquals(srfCloud, vs.HatchAisObject))
                    {
                        srfCloud.SetRangeColoringEnabled(false);
                        srfCloud.Redisplay(true);
                    }
                }
            }

            // Dispose passes false, so it neither updates the viewer nor invalidates.
            if (refreshView)
            {
                _WsController.AisContext?.UpdateCurrentViewer();
                _WsController.Invalidate();
            }

            _IsApplied = false;
        }

        /// <summary>Recompute range coloring based on current transform.</summary>
        public void Refresh(bool refreshView = true)
        {
            if (_IsDisposed || !_IsApplied) return;
            if (_IsUpdating) return;
            _IsUpdating = true;
            try
            {
                ApplyRangeColoring(refreshView);
            }
            finally
            {
                // Cleared in finally, so an exception during coloring does not block later
                // refreshes.
                _IsUpdating = false;
            }
        }

        public void Dispose()
        {
            if (_IsDisposed) return;
            Detach(refreshView: false);
            _IsDisposed = true;
        }

        public static bool IsSketchShapeBody(Body? body)
        {
            if (body?.Shape is null) return false;
            return body.Shape.ShapeType == ShapeType.Sketch;
        }

        #region Events

        private void OnShapeChanged(Shape shape)
        {
            // The static event fires for every shape, so only this body's shape is handled.
            if (!ReferenceEquals(shape, _Body?.Shape)) return;
            // Skips only when the shape is inside now and was also inside at the last apply. A
            // shape moving back inside from outside still triggers a refresh.
            if (_ShapeFullyInsideBox() && _LastFullyInside)
                return; // All points still inside, skip redundant update
            Refresh();
        }

        /// <summary>Whether the transformed display bounds lie fully inside the box; local bounds are cached until the display signature changes.</summary>
        private bool _ShapeFullyInsideBox()
        {
            if (!_IsApplied) return false;
            var shape = _Body?.Shape;
            if (shape is not IDisplay2DProvider provider) return false;

            long sig = shape.DisplaySignature;
            if (!_LocalBoundsValid || sig != _LocalBoundsSig)
            {
                var lb = provider.GetDisplayBounds();
                // Invalid bounds report "not inside", so the caller always refreshes in that case.
                if (!lb.IsValid) return false;
                _LocalBounds = lb;
                _LocalBoundsSig = sig;
                _LocalBoundsValid = true;
            }

            var trsf = _Body.GetTransformation();
            double wMinX = double.MaxValue, wMinY = double.MaxValue;
            double wMaxX = double.MinValue, wMaxY = double.MinValue;

            // Bit 0 of i picks the X bound and bit 1 the Y bound, so i=3 gives (XMax, YMax). After
            // rotation, the world extent is the min and max over all four transformed corners.
            for (int i = 0; i < 4; i++)
            {
                double x = (i & 1) == 0 ? _LocalBounds.XMin : _LocalBounds.XMax;
                double y = (i & 2) == 0 ? _LocalBounds.YMin : _LocalBounds.YMax;
                var p = new Occt.Pnt(x, y, 0).Transformed(trsf);
                if (p.X < wMinX) wMinX = p.X;
                if (p.X > wMaxX) wMaxX = p.X;
                if (p.Y < wMinY) wMinY = p.Y;
                if (p.Y > wMaxY) wMaxY = p.Y;
            }

            // Only X and Y are compared, and a corner lying exactly on the box edge counts as
            // inside.
            return wMinX >= _BoxMinX && wMaxX <= _BoxMaxX &&
                   wMinY >= _BoxMinY && wMaxY <= _BoxMaxY;
        }

        private void OnAisObjectChanged(VisualObject visualObject)
        {
            if (!ReferenceEquals(visualObject?.Entity, _Body)) return;
            Refresh();
        }

        private void _OnWorkspaceGridChanged(Workspace sender)
        {
            // Re-syncs before refreshing. A detector that is not applied still picks up the new
            // box here.
            _SyncBoxFromWorkspace();
            Refresh();
        }

        /// <summary>Update box bounds from the workspace display work area, or LimitRect.</summary>
        private void _SyncBoxFromWorkspace()
        {
            var ws = CoreContext.Current?.Workspace;
            if (ws is null) return;

            // The override rectangle wins whenever it is set. For example, X=10 and Width=50 give
            // an X range of 10 to 60; without an override the LimitRect origin and size are used.
            Rect? ovr = _WsController.DisplayWorkAreaOverride;
            _BoxMinX = ovr?.X ?? ws.LimitRectOriginX;
            _BoxMaxX = _BoxMinX + (ovr?.Width ?? ws.LimitRectWidth);
            _BoxMinY = ovr?.Y ?? ws.LimitRectOriginY;
            _BoxMaxY = _BoxMinY + (ovr?.Height ?? ws.LimitRectHeight);
        }

        #endregion

        #region Apply Coloring

        /// <summary>
        /// Apply range coloring to the body's batch cloud.
        /// </summary>
        private void ApplyRangeColoring(bool refreshView)
        {
            if (_Body?.Shape is null) return;
            // Re-reads the box on every apply, which replaces any X and Y set through SetBoxSize
            // whenever a workspace exists.
            _SyncBoxFromWorkspace();

            var visual = _WsController.VisualObjects.Get(_Body);
            if (visual is null) return;

            // Apply to batch cloud
            if (visual.AisObject is AISX_BatchCloud cloud)
                _ApplyRangeToBatchCloud(cloud);

            // Also apply to hatch cloud
            if (visual is VisualShape vsh && vsh.HatchAisObject is AISX_BatchCloud hCloud)
                _ApplyRangeToBatchCloud(hCloud);

            // Also apply to surface artwork clouds
            if (visual is VisualShape vs2)
            {
                foreach (var (srfCloud, _) in vs2.SurfaceArtwork)
                    if (!ReferenceEquals(srfCloud, vs2.HatchAisObject))
                        _ApplyRangeToBatchCloud(srfCloud);
            }

            if (refreshView)
                _WsController.AisContext?.UpdateCurrentViewer();

            // Taken after coloring so that the next shape change can compare against this state.
            _LastFullyInside = _ShapeFullyInsideBox();
        }

        private void _ApplyRangeToBatchCloud(AISX_BatchCloud cloud)
        {
            cloud.SetRangeBounds(_BoxMinX, _BoxMinY, _BoxMinZ, _BoxMaxX, _BoxMaxY, _BoxMaxZ);
            cloud.SetOutsideColor(ColorOutside);
            cloud.SetRangeColoringEnabled(true);
            cloud.ResetTransformation();
            cloud.Redisplay(false);
        }

        #endregion
    }
}
