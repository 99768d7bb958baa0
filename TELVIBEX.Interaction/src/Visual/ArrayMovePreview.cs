/*
 * Shows a blue preview of a 2D array body being dragged. The preview has two parts: a highlighted
 * copy of the array's displayed presentation and a separate cloud of its unit shape. TryCreate
 * checks that the array is shown as a plain batch cloud that can be copied, and returns null on
 * any mismatch. Move places both parts at a translation from the placements captured at creation,
 * and Dispose erases and releases them.
 */
using System;
using ColorExtensions = TELVIBEX.Core.ColorExtensions;
using Colors = TELVIBEX.Core.Colors;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;

namespace TELVIBEX.Interaction.Visual;

internal sealed class ArrayMovePreview : IDisposable
{
	private readonly WorkspaceController _workspace;
	private readonly Trsf _sourcePlacement;
	private readonly Trsf _unitPlacement;

	internal Graphic3d_Structure Instances { get; private set; }
	internal AISX_BatchCloud UnitCloud { get; private set; }

	private ArrayMovePreview(WorkspaceController workspace, Trsf sourcePlacement, Trsf unitPlacement) =>
		(_workspace, _sourcePlacement, _unitPlacement) = (workspace, sourcePlacement, unitPlacement);

	internal static ArrayMovePreview TryCreate(WorkspaceController workspace, ModifierBase2D array)
	{
		// Any of these states means the visible presentation cannot simply be copied: a 3D or
		// plane-locked view, an unsupported array, a body whose shape is not this array, or a
		// visual that is hidden, overridden, hatched or not a batch cloud.
		if (workspace.IsNormalThreeDModeActive || workspace.ActiveViewControlller?.LockedToPlane == true
		    || !ArrayTranslationBounds.Supports(array) || array.Body is not { } body || body.Shape != array
		    || workspace.VisualObjects.Get(body, create: false) is not VisualShape visual
		    || visual.IsHidden || visual.OverrideBrep != null || visual.AisObject is not AISX_BatchCloud cloud
		    || visual.HatchAisObject != null)
			return null;

		Trsf bodyPlacement = body.GetTransformation();
		// Only placements whose third matrix row has no x or y term (within 1e-10) are accepted,
		// so z never depends on in-plane coordinates.
		if (Math.Abs(bodyPlacement.Value(3, 1)) > 1e-10 || Math.Abs(bodyPlacement.Value(3, 2)) > 1e-10)
			return null;

		AIS_InteractiveContext context = workspace.AisContext;
		if (context == null || context.IsDisposed() || !context.IsDisplayed(cloud))
			return null;
		using PrsMgr_PresentationManager manager = context.MainPrsMgr();
		// Uses display mode 0 when the cloud is shown in it, otherwise the context's default mode,
		// and requires an existing presentation in that mode to copy.
		int mode = context.IsDisplayed(cloud, 0) ? 0 : context.DisplayMode();
		if (!manager.HasPresentation(cloud, mode))
			return null;
		using PrsMgr_Presentation source = manager.Presentation(cloud, mode);
		if (source == null || source.IsDeleted() || source.NumberOfGroups() == 0)
			return null;

		TopoDS_Shape unit = ((IUnitArrayShape)array).GetUnitBRep();
		if (unit == null || unit.IsNull())
			return null;

		// The presentation copy moves relative to the cloud's own local transformation, and the
		// unit cloud moves relative to the body placement.
		var preview = new ArrayMovePreview(workspace, cloud.LocalTransformation(), bodyPlacement);
		try
		{
			using Graphic3d_StructureManager structures = workspace.V3dViewer.StructureManager();
			using var color = ColorExtensions.ToQuantityColor(Colors.ActionBlue);
			using var highlight = new Graphic3d_PresentationAttributes();
			highlight.SetColor(color);
			// The structure is built from the cloud's presentation, put on the same z-layer and
			// highlighted in the action colour.
			preview.Instances = new Graphic3d_Structure(structures, source);
			preview.Instances.SetZLayer(cloud.ZLayer());
			preview.Instances.SetInfiniteState(true);
			preview.Instances.Highlight(highlight, false);
			preview.Instances.Display();

			preview.UnitCloud = new AISX_BatchCloud(unit);
			preview.UnitCloud.SetLineColor(color);
			preview.UnitCloud.SetLineWidth(1d);
			preview.UnitCloud.SetZLayer(cloud.ZLayer());
			preview.UnitCloud.SetInfiniteState(true);
			context.Display(preview.UnitCloud, 0, -1, false);
			return preview;
		}
		catch
		{
			// Releases whatever was already built before rethrowing, so a half-made preview does
			// not stay displayed.
			preview.Dispose();
			throw;
		}
	}

	internal void Move(Vec delta)
	{
		// Each call applies delta to the captured placements rather than to the last move, so
		// Move(1,0,0) then Move(2,0,0) leaves both parts offset by 2, not 3.
		var translation = new Trsf(delta);
		using var moved = new TopLoc_Datum3D(translation.Multiplied(_sourcePlacement));
		Instances.SetTransformation(moved);
		UnitCloud.SetLocalTransformation(translation.Multiplied(_unitPlacement));
		_workspace.Invalidate(false, false);
	}

	/// <summary>
	/// Each part is set to null after release, so a second call leaves them alone; the unit cloud
	/// is removed from the context only while that context is alive.
	/// </summary>
	public void Dispose()
	{
		if (Instances is { } instances)
		{
			if (!instances.IsDeleted())
			{
				if (instances.IsHighlighted()) instances.UnHighlight();
				if (instances.IsDisplayed()) instances.Erase();
				instances.Remove();
			}
			instances.Dispose(); Instances = null;
		}
		if (UnitCloud is { } cloud)
		{
			AIS_InteractiveContext context = _workspace.AisContext;
			if (context != null && !context.IsDisposed() && cloud.HasInteractiveContext())
				context.Remove(cloud, false);
			cloud.Dispose(); UnitCloud = null;
		}
		// Redraws only while the context is still usable.
		if (_workspace.AisContext != null && !_workspace.AisContext.IsDisposed())
			_workspace.Invalidate(false, false);
	}
}
