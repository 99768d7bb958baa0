/*
 * Enumerations for the calibration bench: method, test pattern and wizard stage. Every member has
 * an explicit number starting at 0, so the default of each enum is its first member.
 */
namespace SOLROVIA.CalibrationBench
{
    internal enum BenchMethod
    {
        TwoLengths = 0,
        FourLengths = 1,
        PhoneGrid = 2,
    }

    internal enum BenchPattern
    {
        Measure = 0,
        Check = 1,
        Focus = 2,
        Plane = 3,
        Scale = 4,
        Range = 5,
        Bow = 6,
        FocusCheck = 7,
    }

    internal enum BenchWizardStage
    {
        Lens = 0,
        Connection = 1,
        CenterFocus = 2,
        ScaleCheck = 3,
        PlaneFocus = 4,
        Measurement = 5,
        EdgeBow = 6,
        Verification = 7,
        Save = 8,
    }
}
