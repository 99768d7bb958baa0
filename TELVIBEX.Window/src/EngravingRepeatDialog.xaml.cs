/*
 * Stores one optional repeat plan (round count and delay) per topology model and lets the user
 * edit it in a dialog. The dialog reads the current plan for its document when it is built. On
 * save it writes a new plan, or clears it, but only if that document is still the active
 * interaction document.
 */
namespace TELVIBEX.Window;

using System;
using System.Windows;
using System.Windows.Controls;
using Resources.Localization;

internal sealed record EngravingRepeatPlan(int Count, int DelayMilliseconds)
{
    /// <summary>
    /// Weakly keyed by model, so a plan lives only as long as its model object and never keeps the
    /// model alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TELVIBEX.Core.Topology.Model, EngravingRepeatPlan> Plans = [];

    internal static EngravingRepeatPlan For(TELVIBEX.Core.Topology.Model model)
        => model is not null && Plans.TryGetValue(model, out var plan) ? plan : null;

    internal static void Set(TELVIBEX.Core.Topology.Model model, EngravingRepeatPlan plan)
    {
        // The old entry is removed first because adding an existing key throws; a null plan
        // therefore just clears the entry.
        Plans.Remove(model);
        if (plan is not null) Plans.Add(model, plan);
    }
    /// <summary>
    /// With Count 2, rounds 0 and 1 return true and round 2 returns false.
    /// </summary>
    internal bool HasNextRound(int completedRounds) => completedRounds < Count;
}

public partial class EngravingRepeatDialog : Window
{
    private readonly TELVIBEX.Core.Topology.Model _Document;
    internal EngravingRepeatDialog(TELVIBEX.Core.Topology.Model document)
    {
        InitializeComponent();
        _Document = document;
        var current = EngravingRepeatPlan.For(document);
        EnableRepeat.IsChecked = current is not null;
        // Without a stored plan the fields show 2 rounds and 0 seconds; a stored delay of 1500 ms
        // is shown as 1.5 seconds.
        Count.Text = (current?.Count ?? 2).ToString(global::System.Globalization.CultureInfo.CurrentCulture);
        Delay.Text = ((current?.DelayMilliseconds ?? 0) / 1000d).ToString(global::System.Globalization.CultureInfo.CurrentCulture);
    }
    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        // If another document became active while the dialog was open, it closes without saving
        // and without setting DialogResult.
        if (!ReferenceEquals(_Document, TELVIBEX.Interaction.InteractiveContext.Current?.Document))
        {
            Close();
            return;
        }
        EngravingRepeatPlan plan = null;
        if (EnableRepeat.IsChecked == true)
        {
            // The upper bound on seconds keeps the millisecond value inside int range.
            if (!int.TryParse(Count.Text, out var count) || count <= 0 ||
                !double.TryParse(Delay.Text, global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.CurrentCulture, out var seconds) || !double.IsFinite(seconds) || seconds < 0d ||
                seconds > int.MaxValue / 1000d)
            {
                InvalidInput.Text = Tr.T("Inspection_RepeatInvalid");
                return;
            }
            // Seconds become whole milliseconds, for example 0.25 becomes 250.
            plan = new EngravingRepeatPlan(count, (int)Math.Round(seconds * 1000d));
        }
        EngravingRepeatPlan.Set(_Document, plan);
        DialogResult = true;
    }
}
