/*
 * Enumerations for the 3D calibration tools and wizard: tool, plane-focus method, trial scope,
 * height mode and probe, substep, interpolation, method, pattern, speed mode, stage and XY input
 * kind. A production-log editor mode is also defined here. Every member is numbered explicitly
 * from 0, so an unset field takes the first member.
 */
namespace TELVIBEX.Window.SystemParameters
{
    internal enum Mm3dCalibrationTool
    {
        Guided = 0,
        Xy = 1,
        Plane = 2,
        Height = 3,
    }

    internal enum Mm3dPlaneFocusMethod
    {
        Radial = 0,
        Directional = 1,
    }

    /// <summary>
    /// The default value, 0, is Current.
    /// </summary>
    internal enum Mm3dPlaneTrialScope
    {
        Current = 0,
        AllUniform = 1,
        AllRows = 2,
    }

    internal enum Mm3dWizardHeightMode
    {
        LargeField = 0,
        NonLargeField = 1,
        CustomNatural = 2,
    }

    internal enum Mm3dWizardHeightReferenceProbe
    {
        Nature = 0,
        Minimum = 1,
        Maximum = 2,
    }

    internal enum Mm3dWizardHeightSubstep
    {
        Position = 0,
        Focus = 1,
        XyScale = 2,
        Complete = 3,
    }

    /// <summary>
    /// The default value, 0, is BiLinear.
    /// </summary>
    internal enum Mm3dWizardInterpolation
    {
        BiLinear = 0,
        BiSpline = 1,
        Polynomial = 2,
    }

    internal enum Mm3dWizardMethod
    {
        Proportional = 0,
        Grid = 1,
    }

    internal enum Mm3dWizardPattern
    {
        Frame = 0,
        Line = 1,
        Point = 2,
        Cross = 3,
        Numbered = 4,
        ZSteps = 5,
        Circle = 6,
        Mm3dSample = 7,
    }

    internal enum Mm3dWizardSpeedMode
    {
        Normal = 0,
        Spray = 1,
    }

    /// <summary>
    /// Stages are numbered 0 to 5 in declaration order.
    /// </summary>
    internal enum Mm3dWizardStage
    {
        Baseline = 0,
        Range = 1,
        Xy = 2,
        PlaneFocus = 3,
        Height = 4,
        Validation = 5,
    }

    internal enum Mm3dWizardXyInputKind
    {
        Manual = 0,
        Photo300 = 1,
        Grid150 = 2,
    }

    /// <summary>
    /// The default value, 0, is Events.
    /// </summary>
    internal enum ProductionLogEditorMode
    {
        Events = 0,
        Formats = 1,
        Limits = 2,
    }
}
