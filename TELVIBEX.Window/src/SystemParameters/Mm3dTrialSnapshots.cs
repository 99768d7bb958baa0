/*
 * Holds values for a calibration wizard in two mutable classes, the second nested in the first
 * through Trial; neither has behavior, so callers do all reading and writing.
 */
using TELVIBEX.Core.Laser.Calibration;
using System.Text.Json.Nodes;
using System.Collections.ObjectModel;


namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// No setter validates input, so a start height above an end height is stored as given.
/// </summary>
internal sealed class Mm3dCalibrationWizardState
{
    public int XMinimumFieldPercent { get; set; }

    public int YUpperField { get; set; }

    public int YMinimumFieldPercent { get; set; }

    public int XUpperField { get; set; }

    public int SUpperField { get; set; }

    public int SMinimumField { get; set; }

    public int SFieldPrecentage { get; set; }

    public double ZaxisStartingHeight { get; set; }

    public double ZaxisEndingHeight { get; set; }

    public double ZaxisHeight { get; set; }

    /// <summary>
    /// Defaults to an empty array rather than null, so Length or foreach works on a fresh instance.
    /// </summary>
    public double[] ZaxisHeights { get; set; } = [];

    /// <summary>
    /// Starts at -1, outside every index of ZaxisHeights, even an empty one.
    /// </summary>
    public int SelectedZaxisIndex { get; set; } = -1;

    public double ActualGalvoPointSize { get; set; }

    public double NorminalGalvoPointSize { get; set; }

    public double SprayAngle { get; set; }

    public double CorrectionCoefficientMinY { get; set; }

    public double CorrectionCoefficientMaxY { get; set; }

    /// <summary>
    /// Non-null from construction until a caller assigns null.
    /// </summary>
    public Mm3dWizardTrialSettings Trial { get; set; } = new();

    public Mm3dFocusSettings[] FocusSettings { get; set; } = [];

    /// <summary>
    /// Adding, removing or replacing rows raises CollectionChanged for any listener.
    /// </summary>
    public ObservableCollection<Mm3dWizardMeasurementRow> MeasurementRows { get; set; } = new();

    /// <summary>
    /// Jagged, so inner arrays may differ in length; the outer array starts empty.
    /// </summary>
    public double[][] SpotSpacings { get; set; } = [];

    public int OutputDimensionX { get; set; }

    public int OutputDimensionY { get; set; }

    public double OutputPointSize { get; set; }

    public double OutputAngleValueX { get; set; }

    public double OutputAngleValueY { get; set; }

    public double OutputWorkingDistance { get; set; }
}

/// <summary>
/// Its correction coefficients are kept apart from the wizard state's same-named properties, so the
/// two can differ.
/// </summary>
internal sealed class Mm3dWizardTrialSettings
{
    public int SMin { get; set; }

    public int SMax { get; set; }

    public int SFieldPercentage { get; set; }

    public double CorrectionCoefficientMinY { get; set; }

    public double CorrectionCoefficientMaxY { get; set; }

    public double ZMin { get; set; }

    public double ZMax { get; set; }
}
