/*
 * Draws a 2D WPF geometry as flat polylines in the 3D workspace, rotated about its bounding-box
 * center by an angle in degrees. Show flattens the geometry and packs every figure into one array
 * of coordinates plus an array of per-figure point counts. It then pushes both into a single
 * reusable cloud object that is displayed through the workspace scope. Cleanup removes and
 * disposes the cloud and ends the scope; the scope also receives Cleanup as its callback, and Show
 * calls Cleanup on empty input, too few points or a display failure.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    internal sealed class RotaryPlanarWorkspacePreview
    {
        private readonly RotaryWorkspacePreviewScope _scope;
        /// <summary>
        /// Created lazily on the first successful Show and reused across calls until Cleanup
        /// disposes it.
        /// </summary>
        private AISX_BatchCloud _cloud;

        public RotaryPlanarWorkspacePreview()
        {
            _scope = new RotaryWorkspacePreviewScope(Cleanup);
        }

        internal bool IsOpen => _scope.IsActive;
        internal AIS_InteractiveObject Presentation => _cloud;

        public void Show(Geometry geometry, double angle)
        {
            if (geometry == null || geometry.IsEmpty())
            {
                Cleanup();
                return;
            }

            // Empty geometry is checked first, so a non-finite angle with empty geometry cleans up
            // instead of throwing.
            if (!double.IsFinite(angle))
                throw new ArgumentOutOfRangeException(nameof(angle));

            // Flattening approximates curves with straight segments; only line and polyline
            // segments are read below, so any other segment kind adds no points.
            PathGeometry flat = geometry.GetFlattenedPathGeometry();
            var points = new List<double>();
            var counts = new List<int>();
            foreach (PathFigure figure in flat.Figures)
            {
                // Each point adds three doubles, so the growth divided by three is this figure's
                // point count.
                int beforeCount = points.Count;
                AddPoint(figure.StartPoint);
                foreach (PathSegment segment in figure.Segments)
                {
                    if (segment is PolyLineSegment polyline)
                    {
                        foreach (Point point in polyline.Points)
                            AddPoint(point);
                    }
                    else if (segment is LineSegment line)
                    {
                        AddPoint(line.Point);
                    }
                }

                // Closed figures repeat the start point so the closing edge is drawn; a closed
                // triangle yields 4 points.
                if (figure.IsClosed)
                    AddPoint(figure.StartPoint);

                counts.Add((points.Count - beforeCount) / 3);
            }

            // Fewer than 6 doubles means fewer than two points across all figures, which is too
            // few to draw a line.
            if (points.Count < 6)
            {
                Cleanup();
                return;
            }

            try
            {
                // The scope is begun before any context call, because the context comes from the
                // scope's workspace.
                _scope.Begin(false);
                if (_cloud == null)
                {
                    _cloud = new AISX_BatchCloud();
                    _cloud.SetLineColor(new Quantity_Color(0.08, 0.16, 0.25, Quantity_TypeOfColor.Quantity_TOC_sRGB));
                    _cloud.SetLineWidth(1.5);
                }

                // The array holds x, y, z triples in figure order, and counts gives the points per
                // figure in the same order, as the loop filled them.
                _cloud.UpdateFromPolylines(points.ToArray(), counts.ToArray(), false);

                Rect bounds = flat.Bounds;
                // Y is negated to match AddPoint; for example, bounds at (10, 20) sized 40 by 60
                // give the center (30, -50, 0).
                var center = new Pnt(bounds.X + bounds.Width / 2.0, -(bounds.Y + bounds.Height / 2.0), 0);
                Trsf transform = default;
                // Rotates about the Z axis through that center after converting degrees to
                // radians; as a local transformation, it leaves the point data unrotated.
                transform.SetRotation(new Ax1(center, Dir.DZ), angle * Math.PI / 180.0);
                _cloud.SetLocalTransformation(transform);

                AIS_InteractiveContext context = _scope.Workspace.AisContext;
                context.Display(_cloud, false);
                context.Redisplay(_cloud, false);
                // Deactivating its selection modes shows the cloud without making it selectable.
                context.Deactivate(_cloud);
                _scope.Workspace.Invalidate(false, false);
            }
            catch
            {
                Cleanup();
                throw;
            }

            void AddPoint(Point point)
            {
                // Applies the flattened geometry's own transform when it has one, then flips Y so
                // WPF's downward Y maps onto an upward-Y plane at z 0.
                point = flat.Transform?.Transform(point) ?? point;
                points.Add(point.X);
                points.Add(-point.Y);
                points.Add(0.0);
            }
        }

        /// <summary>
        /// Errors from removal are swallowed so the cloud is still disposed, and the finally block
        /// ends the scope even if disposal throws.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (_cloud != null)
                {
                    try
                    {
                        _scope.Workspace?.AisContext?.Remove(_cloud, false);
                    }
                    catch
                    {
                    }

                    _cloud.Dispose();
                    _cloud = null;
                }
            }
            finally
            {
                _scope.Dispose();
            }
        }
    }
}
