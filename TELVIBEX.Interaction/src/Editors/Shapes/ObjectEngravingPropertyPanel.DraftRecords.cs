/*
 * Snapshots and compares the engraving panel's editable state so that a saved draft can be
 * recognized later or written back. GeneralDraftState copies each input box's value, text, mixed
 * flag and error flag, along with the panel's value, baseline and mixed collections, its toggle
 * fields and a program draft. Matches then checks whether the live panel still equals that
 * snapshot. StageNumber captures one numeric box, validates its text against the box's range, and
 * can restore the captured state onto a box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Common.Evaluator;
using TELVIBEX.Interaction.Panels;
    using TELVIBEX.Presentation;
namespace TELVIBEX.Interaction.Editors.Shapes;
public partial class ObjectEngravingPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
    private sealed class GeneralDraftState
    {
        /// <summary>
        /// Keeps each box reference next to its captured state, so box identity and box content can
        /// be compared separately.
        /// </summary>
        private readonly Dictionary<ObjectProcessField,(ValueEditBox Input,double Value,string Text,bool Mixed,bool Error)> _inputs;
        private readonly Dictionary<ObjectProcessField,double> _values,_baseline;
        private readonly HashSet<ObjectProcessField> _mixed;
        private readonly ObjectProcessField _explicit;
        private readonly bool _reset,_passes25D;
        private readonly bool? _outline,_fill,_first;
        private readonly ProgramDraftState _program;
        internal GeneralDraftState(ObjectEngravingPropertyPanel page) {
            _inputs = page._Inputs.ToDictionary(pair => pair.Key,pair => (pair.Value,pair.Value.Value,((TextBox)pair.Value).Text,pair.Value.IsMixed,pair.Value.EvaluationError));
            _values = new(page._Values); _baseline = new(page._Baseline); _mixed = new(page._Mixed);
            _explicit = page._ExplicitGeneralDraft; _reset = page._ResetToPen; _passes25D = page._25DPassesEdited;
            _outline = page._Outline; _fill = page._Fill; _first = page._FillFirst; _program = page.CaptureProgramDraft();
        }
        /// <summary>
        /// True only when the panel holds exactly the same box instances, compared by reference; a
        /// rebuilt box with equal content fails this check.
        /// </summary>
        internal bool OwnsInputs(ObjectEngravingPropertyPanel page) => _inputs.Count == page._Inputs.Count && _inputs.All(pair => page._Inputs.TryGetValue(pair.Key,out var current) && ReferenceEquals(current,pair.Value.Input));
        /// <summary>
        /// Every captured piece must equal the live panel. Values are compared through Read,
        /// baseline entries must still exist with equal values, and the mixed fields are compared
        /// as sets, so order does not matter.
        /// </summary>
        internal bool Matches(ObjectEngravingPropertyPanel page) =>
            OwnsInputs(page) && _program.Matches(page) && page._ResetToPen == _reset && page._ExplicitGeneralDraft == _explicit &&
            page._25DPassesEdited == _passes25D && page._Outline == _outline && page._Fill == _fill && page._FillFirst == _first &&
            _values.All(pair => page.Read(pair.Key).Equals(pair.Value)) && _baseline.All(pair => page._Baseline.TryGetValue(pair.Key,out var value) && value.Equals(pair.Value)) &&
            _mixed.SetEquals(page._Mixed) && _inputs.All(pair => pair.Value.Input.Value.Equals(pair.Value.Value) && ((TextBox)pair.Value.Input).Text == pair.Value.Text && pair.Value.Input.IsMixed == pair.Value.Mixed && pair.Value.Input.EvaluationError == pair.Value.Error);
    }
    private sealed record Saved25DDraft(EngravingConfig[] Sources,bool HasEnable,bool? Enabled,string Text,string PassesText);
    private readonly record struct HeightInput(bool? Enabled,double Value,string Text,double PassesValue,string PassesText);
    public sealed record StageCountOption(int Count,string Caption);
    private sealed record StageNumber(double Value,string Text,bool Mixed,bool Error,int Precision,double Min,double Max)
    {
        internal static StageNumber Read(ValueEditBox input) => new(input.Value,((TextBox)input).Text,input.IsMixed,input.EvaluationError,input.Precision,input.MinValue,input.MaxValue);
        /// <summary>
        /// Compares the text with the value formatted to Precision decimals. For example, Value 2.5
        /// with Precision 2 formats as "2.50", so the text "2.5" counts as raw. A negative
        /// Precision uses the plain "F" format.
        /// </summary>
        internal bool HasRawText => Text!=Value.ToString($"F{(Precision>=0 ? Precision.ToString(CultureInfo.InvariantCulture) : "")}",CultureInfo.InvariantCulture);
        /// <summary>
        /// Text that matches the formatted value keeps the stored value. Otherwise, a leading "="
        /// evaluates the rest as an expression, and any other text is parsed with the invariant
        /// culture. Either failure returns false.
        /// </summary>
        internal bool TryValue(out double value) {
            value=Value;
            string raw=Text??"",current=Value.ToString($"F{(Precision>=0 ? Precision.ToString(CultureInfo.InvariantCulture) : "")}",CultureInfo.InvariantCulture);
            if(raw!=current) {
                if(raw.StartsWith("=",StringComparison.Ordinal)) {
                    double? parsed=Evaluator.EvaluateExpression(raw[1..],out _); if(parsed==null) return false; value=parsed.Value;
                } else if(!double.TryParse(raw,NumberStyles.Any,CultureInfo.InvariantCulture,out value)) return false;
            }
            // Rejects NaN, infinity and any value outside the inclusive Min to Max range, even
            // when the text was untouched.
            return double.IsFinite(value) && value>=Min && value<=Max;
        }
        /// <summary>
        /// Clears the mixed flag before setting the value, then reapplies the mixed flag, the saved
        /// text and the error flag, so the captured text replaces the formatted value.
        /// </summary>
        internal void Restore(ValueEditBox input) { input.IsMixed=false; input.SetCurrentValuePreservingText(Value); input.IsMixed=Mixed; ((TextBox)input).Text=Text; input.EvaluationError=Error; }
    }
}
