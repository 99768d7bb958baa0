/*
 * Pairs a wizard stage with a label, which ToString returns.
 */
namespace SOLROVIA.CalibrationBench;

internal sealed record StageItem(BenchWizardStage Stage, string Label)
{
    public override string ToString() => Label;
}
