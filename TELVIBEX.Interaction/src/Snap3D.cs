/*
 * Turns a mouse event into a 3D snap result. When snapping is on, the base snap on the detected
 * shape or AIS object is tried first, then guide points on the working plane, then the grid. The
 * result is stored in CurrentInfo. Supported modes are grid, vertex and edge.
 */
using System;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
	public sealed class Snap3D : SnapBase
    {
		public Snap3D()
		{
			SupportedModes = SnapModes.Grid | SnapModes.Vertex | SnapModes.Edge;
		}

		public SnapInfo3D Snap(MouseEventData mouseEvent) =>
			_Snap(mouseEvent, null);

		internal SnapInfo3D SnapWithPickAxis(MouseEventData mouseEvent, Ax1 pickAxis) =>
			_Snap(mouseEvent, pickAxis);

		private SnapInfo3D _Snap(MouseEventData mouseEvent, Ax1? pickAxis)
		{
			// With snapping disabled, Empty is returned before CurrentInfo is assigned, so the
			// previous result stays.
			if (!InteractiveContext.Current.EditorState.SnappingEnabled)
				return SnapInfo3D.Empty;
			var info = SnapInfo3D.Empty;
            var (targetModes, snappedPoint, snappedCurve) = Snap(mouseEvent.ScreenPoint, mouseEvent.DetectedBrepShape, mouseEvent.DetectedAisObject, pickAxis);
			if (targetModes != SnapModes.None)
			{
				info = new SnapInfo3D(targetModes, snappedPoint, snappedCurve)
				{ TargetName = mouseEvent.DetectedEntity?.Name };
			}
			else
			{
				// Guide points are tried only when vertex or edge mode is supported. The event's
				// viewport is used, falling back to the active one.
				var view = mouseEvent.ViewportController ?? WorkspaceController.ActiveViewControlller;
				if (view is not null && (SupportedModes & (SnapModes.Vertex | SnapModes.Edge)) != 0
					&& GuidePointSnap.TryFind(WorkspaceController, view,
						WorkspaceController.Workspace.WorkingPlane, mouseEvent.ScreenPoint,
						GuidePointSnap.PixelTolerance(view), out var guide, mouseEvent.PlaneProjection))
					info = new SnapInfo3D(GuidePointSnap.Mode(guide.Kind, SupportedModes),
						guide.Point, null)
					{ TargetName = Tr.T(DrawingSnapFeedback.HintKey(guide.Kind)) };
				else info = _SnapGrid(mouseEvent.ScreenPoint);
			}
			CurrentInfo = info;
			return info;
		}
        /// <summary>
        /// Needs grid mode support, grid snapping and the workspace grid enabled. The screen
        /// coordinates are rounded to whole pixels for ProjectToGrid.
        /// </summary>
        private SnapInfo3D _SnapGrid(Point screenPoint)
        {
            if (SupportedModes.HasFlag(SnapModes.Grid)
				&& WorkspaceController.GridSnapEnabled && WorkspaceController.Workspace.GridEnabled
				&& ProjectToGrid(WorkspaceController.ActiveViewport, Convert.ToInt32(screenPoint.X), Convert.ToInt32(screenPoint.Y), out var point))
                return new SnapInfo3D(SnapModes.Grid, point, null);
            return SnapInfo3D.Empty;
        }
	}
}
