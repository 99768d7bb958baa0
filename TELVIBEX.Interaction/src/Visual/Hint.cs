/*
 * Base for guide shapes drawn in the workspace. It holds an optional override colour and turns
 * HintStyle flags into line aspects, transparency and z-layer on a given interactive object.
 * ApplyStyle styles each object passed to it; setting Color afterwards recolours and redisplays
 * the current AisObject.
 */
using TELVIBEX.Common;
using TELVIBEX.Occt;
using Color = TELVIBEX.Common.Color;
using ColorExtensions = TELVIBEX.Core.ColorExtensions;

namespace TELVIBEX.Interaction.Visual;
public abstract class Hint : VisualObject
{
	/// <summary>
	/// Default grey; it is applied to objects only after the Color setter has set _HasColor.
	/// </summary>
	Color _Color = new Color(0.753f, 0.753f, 0.753f);
	bool _HasColor;

	protected Hint(WorkspaceController workspaceController)
		: base(workspaceController, null)
	{
	}

	/// <summary>
	/// The guide's colour; without one, the style's colour is used.
	/// </summary>
	public Color Color
	{
		get => _Color;
		set
		{
			_Color = value;
			_HasColor = true;
			// Before an AisObject exists the colour is only stored, and ApplyStyle applies it
			// later.
			if (AisObject != null)
			{
				AisObject.SetColor(ColorExtensions.ToQuantityColor(value));
				Display(AisObject);
			}
		}
	}

	/// <summary>
	/// Gives a newly made guide shape its style: the aspects, the colour if one was set, and the
	/// topmost layer for a Topmost style.
	/// </summary>
	protected void ApplyStyle(AIS_InteractiveObject obj, HintStyle style)
	{
		SetAspects(obj, style);
		// Runs after SetAspects so an explicit colour replaces the grey of the line aspect.
		if (_HasColor)
			obj.SetColor(ColorExtensions.ToQuantityColor(_Color));
		// Applied last, so Topmost wins over the layer -3 that ExtraUndercut sets in SetAspects.
		if (style.HasFlag(HintStyle.Topmost))
			obj.SetZLayer((int)Graphic3d_ZLayerId.Graphic3d_ZLayerId_Topmost);
	}
	protected void SetAspects(AIS_InteractiveObject obj, HintStyle style)
	{
		var attributes = obj.Attributes();
		// Only the bits within Styles pick the line aspect; a value matching no case leaves the
		// existing line aspect in place.
		switch (style & HintStyle.Styles)
		{
			case HintStyle.ThinDashed:
				attributes.SetLineAspect(new Prs3d_LineAspect(ColorExtensions.ToQuantityColor(new Color(0.753f, 0.753f, 0.753f)), Aspect_TypeOfLine.Dash, 0.5));
				obj.SetTransparency(0.5);
				break;
			case HintStyle.WorkingAxis:
				attributes.SetLineAspect(new Prs3d_LineAspect(ColorExtensions.ToQuantityColor(new Color(1f, 1f, 0f)), Aspect_TypeOfLine.Dash, 2d));
				break;
			case HintStyle.Dashed:
				attributes.SetLineAspect(new Prs3d_LineAspect(ColorExtensions.ToQuantityColor(new Color(0.753f, 0.753f, 0.753f)), Aspect_TypeOfLine.Dash, 2d));
				obj.SetTransparency(0.5);
				break;
			case HintStyle.Solid:
				attributes.SetLineAspect(new Prs3d_LineAspect(ColorExtensions.ToQuantityColor(new Color(0.753f, 0.753f, 0.753f)), Aspect_TypeOfLine.Solid, 2d));
				obj.SetTransparency(0.5);
				break;
			case HintStyle.ThinSolid:
				attributes.SetLineAspect(new Prs3d_LineAspect(ColorExtensions.ToQuantityColor(new Color(0.753f, 0.753f, 0.753f)), Aspect_TypeOfLine.Solid, 1d));
				obj.SetTransparency(0.7);
				break;
			case HintStyle.Crisp:
				attributes.SetLineAspect(new Prs3d_LineAspect(ColorExtensions.ToQuantityColor(new Color(0.753f, 0.753f, 0.753f)), Aspect_TypeOfLine.Solid, 1.5));
				break;
		}
		attributes.SetFaceBoundaryDraw(style.Has(HintStyle.Boundary));
		// Comes after the switch, so 0.75 replaces any transparency the line style set.
		if ((style & HintStyle.TranslucentFromVisualClass) > HintStyle.None)
			obj.SetTransparency(0.75);
		if ((style & HintStyle.ExtraUndercut) > HintStyle.None)
			obj.SetZLayer(-3);
	}
}
