using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction
{
	/// <summary>
	/// Displays an in-progress transform as a display-layer location of the visuals'
	/// AIS objects, without touching the underlying shape.
	///
	/// On the first edit each AIS object's current local transformation is stored as its
	/// baseline, and the delta is composed onto that baseline, so repeated edits never
	/// compound. Restore reinstalls the baselines and releases the visuals.
	/// Active maps each visual to the preview that last applied a transform to it.
	/// </summary>
	internal sealed class TransformPreview
	{
		internal static bool IsActive(VisualObject visual)
		{
			return visual != null && Active.TryGetValue(visual, out _);
		}

		internal void Apply(VisualObject visual, Trsf delta)
		{
			// A null visual yields a one-element array holding null, which the loop skips.
			var objects = visual is VisualShape visualShape ? visualShape.EnumerateTransformAisObjects() : new[] { visual?.AisObject };

			foreach (var o in objects)
			{
				if (o == null || o.IsDisposed())
					continue;

				// On the first object of a visual, this preview takes over its Active entry. The
				// Remove comes first because ConditionalWeakTable.Add throws on an existing key.
				if (_visuals.Add(visual))
				{
					Active.Remove(visual);
					Active.Add(visual, this);
				}

				if (!_baselines.TryGetValue(o, out var baseline))
				{
					// An object with no transformation gets default(Trsf) as its baseline.
					baseline = o.HasTransformation() ? o.LocalTransformation() : default(Trsf);
					_baselines.Add(o, baseline);
				}

				// The delta replaces the previous one instead of stacking: Apply with a 5 mm move
				// and then an 8 mm move leaves the object 8 mm from its baseline.
				visual.WorkspaceController.AisContext.SetLocation(o, new TopLoc_Location(delta.Multiplied(baseline)));
			}
		}

		internal void Restore(WorkspaceController workspace)
		{
			if (workspace?.AisContext != null && !workspace.AisContext.IsDisposed())
			{
				foreach (var (o, baseline) in _baselines)
				{
					if (o.IsDisposed())
						continue;

					workspace.AisContext.SetLocation(o, new TopLoc_Location(baseline));
					// Selection is recomputed so that picking matches the restored positions.
					workspace.AisContext.RecomputeSelectionOnly(o);
				}

				if (_baselines.Count > 0)
					workspace.AisContext.UpdateSelected(false);
			}

			// Baselines are cleared even when the context is gone, so the next Apply records fresh
			// ones.
			_baselines.Clear();

			foreach (var visual in _visuals)
			{
				// Only entries this preview still owns are removed; a visual that a later preview
				// took over keeps its entry.
				if (Active.TryGetValue(visual, out var owner) && ReferenceEquals(owner, this))
					Active.Remove(visual);
			}

			_visuals.Clear();
		}

		/// <summary>
		/// The weak table does not keep visuals alive after they are released.
		/// </summary>
		private static readonly ConditionalWeakTable<VisualObject, TransformPreview> Active = new();
		private readonly Dictionary<AIS_InteractiveObject, Trsf> _baselines = new();
		private readonly HashSet<VisualObject> _visuals = new();
	}
}
