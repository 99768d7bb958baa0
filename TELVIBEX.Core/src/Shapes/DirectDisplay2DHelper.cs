/*
 * Decides whether a 2D shape tree must take the BRep route instead of direct display geometry. It
 * walks down from a root shape through Group2D children and the SourceShape of MatrixArrayShape
 * and RingArrayShape, and stops at the first node that forces it. The composite checks share one
 * core walker; its forDisplay flag switches the fill rule and adds the enabled-3D-model test. The
 * code-only check and the surface-projection probe walk the same containers with narrower tests.
 */
using System.Collections.Generic;
using System.Linq;


namespace TELVIBEX.Core.Shapes;

public static class DirectDisplay2DHelper
{
	internal static bool ContainsSurfaceProjection(Shape shape)
	{
		var seen = new HashSet<Shape>();
		// The seen set stops revisits, so a shape reached a second time or through a cycle yields
		// false on that visit. Any stops at the first child that returns true.
		bool Visit(Shape item)
		{
			if (item == null || !seen.Add(item))
				return false;
			if (item is IEngravable engravable &&
				engravable.Engraving is { Enable3D: true, Model3D: not null })
			{
				return true;
			}

			return item switch
			{
				Group2D group => group.Children.Any(child => Visit(child?.Shape)),
				MatrixArrayShape matrix => Visit(matrix.SourceShape),
				RingArrayShape ring => Visit(ring.SourceShape),
				_ => false,
			};
		}

		return Visit(shape);
	}

	public static bool RequiresBRepForCompositeDescendants(
		Shape shape,
		int depth = 0)
	{
		return RequiresBRepForCompositeDescendantsCore(shape, depth, false);
	}

	public static bool RequiresBRepForCompositeDisplay(Shape shape)
	{
		return RequiresBRepForCompositeDescendantsCore(shape, 0, true);
	}

	private static bool RequiresBRepForCompositeDescendantsCore(
		Shape shape,
		int depth,
		bool forDisplay)
	{
		if (shape == null)
			return false;

		// The root is depth 0 and each container level adds one, so a shape 17 levels down returns
		// true without being inspected.
		if (depth > 16)
			return true;

		if (forDisplay &&
			shape is IEngravable projection &&
			projection.Engraving is { Enable3D: true, Model3D: not null })
		{
			return true;
		}

		// A unit-array modifier whose source frame ArrayPlacement2D cannot resolve forces true.
		if (shape is ModifierBase2D unitArrayReference &&
			shape is IUnitArrayShape &&
			!ArrayPlacement2D.TryGetSourceFrame(
				unitArrayReference,
				out _))
		{
			return true;
		}

		// The result for a code shape is settled here: true unless it supports direct code
		// geometry and GetDisplayPoints gives null or no points.
		if (shape is TELVIBEX.Core.Shapes.Primitives.CodeBase code)
		{
			if (!code.SupportsDirectCodeGeometry)
				return true;

			var bounds = code.GetDisplayPoints();
			return bounds != null && bounds.Count > 0;
		}

		// Display uses HasEnabledFill. Otherwise fill counts only when it is enabled with a hatch
		// style, and on matrix or ring arrays only when a 3D model is also enabled. Such fill
		// needs BRep unless the shape is a provider with SupportsDirectHatch.
		bool enableFill =
			shape is IEngravable engravable &&
			engravable.Engraving is { } engraving &&
			(forDisplay
				? engraving.HasEnabledFill
				: engraving.IsFillEnabled &&
				  engraving.Style != HatchStyle.None &&
				  (!(shape is MatrixArrayShape or RingArrayShape) ||
				   engraving.Enable3D && engraving.Model3D != null));

		if (enableFill &&
			(shape is not IDisplay2DProvider provider ||
			 !provider.SupportsDirectHatch))
		{
			return true;
		}

		if (shape is Group2D group2d)
		{
			var children = group2d.Children;
			if (children == null)
				return false;

			foreach (var child in children)
			{
				if (RequiresBRepForCompositeDescendantsCore(
						child?.Shape,
						depth + 1,
						forDisplay))
				{
					return true;
				}
			}

			return false;
		}

		if (shape is MatrixArrayShape matrix)
		{
			// Serial-number auto text anywhere in the array source forces true unless the array
			// protects serial text.
			if (!matrix.ProtectSerialText && ContainsSerialAutoText(matrix.SourceShape))
				return true;

			return RequiresBRepForCompositeDescendantsCore(
				matrix.SourceShape,
				depth + 1,
				forDisplay);
		}

		if (shape is RingArrayShape ring)
		{
			if (!ring.ProtectSerialText && ContainsSerialAutoText(ring.SourceShape))
				return true;

			return RequiresBRepForCompositeDescendantsCore(
				ring.SourceShape,
				depth + 1,
				forDisplay);
		}

		return false;
	}

	private static bool ContainsSerialAutoText(Shape shape)
	{
		foreach (var pair in AutoTextShapeTraversal.GetAdvanceCounts(shape))
		{
			if (pair.Key?.Kind == AutoTextKind.SerialNumber)
				return true;
		}

		return false;
	}

	public static bool RequiresBRepForCodeDescendants(
		Shape shape,
		int depth = 0)
	{
		if (shape == null)
			return false;

		if (depth > 16)
			return true;

		if (shape is TELVIBEX.Core.Shapes.Primitives.CodeBase code)
		{
			if (!code.SupportsDirectCodeGeometry)
				return true;

			var bounds = code.GetDisplayPoints();
			return bounds != null && bounds.Count > 0;
		}

		if (shape is Group2D group)
		{
			var children = group.Children;
			if (children == null)
				return false;

			foreach (var child in children)
			{
				if (RequiresBRepForCodeDescendants(child?.Shape, depth + 1))
					return true;
			}

			return false;
		}

		if (shape is MatrixArrayShape matrix)
			return RequiresBRepForCodeDescendants(matrix.SourceShape, depth + 1);

		if (shape is RingArrayShape ring)
			return RequiresBRepForCodeDescendants(ring.SourceShape, depth + 1);

		return false;
	}
}
