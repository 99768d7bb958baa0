/*
 * Declares the viewport settings as a parameter set. Each setting is a Parameter field that the
 * constructor adds to the set, and each public property reads and writes that parameter's Value,
 * so the property and the set hold one value. Both settings carry the Storable flag.
 */
using TELVIBEX.Common;

namespace TELVIBEX.Interaction;

/// <summary>
/// Settings of the viewports: the projection of the view and how close to an object, in screen
/// pixels, the pointer must come to pick it.
/// </summary>
public sealed class ViewportParameterSet : ParameterSet
{
    public enum ProjectionTypes
    {
        Orthographic,
        Perspective
    }

    public ViewportParameterSet()
    {
        // Field initializers run before the constructor body, so both parameter objects already
        // exist when they are added here.
        AddParameter(_ProjectionType);
        AddParameter(_SelectionPixelTolerance);
    }

    public ProjectionTypes ProjectionType
    {
        get => _ProjectionType.Value;
        set => _ProjectionType.Value = value;
    }

    public int SelectionPixelTolerance
    {
        get => _SelectionPixelTolerance.Value;
        set => _SelectionPixelTolerance.Value = value;
    }

    private readonly Parameter<ProjectionTypes> _ProjectionType = new()
    {
        Name = nameof(ProjectionType),
        DisplayName = "Projection",
        DefaultValue = ProjectionTypes.Orthographic,
        Description = "How the 3D view projects the model.",
        Flags = Parameter.ParameterFlags.Storable
    };

    /// <summary>
    /// The editor hints suggest a range of 0 to 20 pixels around the default of 2.
    /// </summary>
    private readonly Parameter<int> _SelectionPixelTolerance = new()
    {
        Name = nameof(SelectionPixelTolerance),
        DisplayName = "Selection tolerance",
        DefaultValue = 2,
        Description = "How many screen pixels the pointer may be off an object to pick it.",
        EditorHints = new Dictionary<string, object>
        {
            ["MinValue"] = 0,
            ["MaxValue"] = 20
        },
        Flags = Parameter.ParameterFlags.Storable
    };
}
