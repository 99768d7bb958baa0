/*
 * Snapshots the state of a numeric edit box so an apply-to-all action can later confirm that
 * nothing changed. TryCapture takes a snapshot only when the box holds the expected value with no
 * dirty binding, and its text either matches the formatted value or parses as a pending value
 * equal to it. IsCurrent then compares every captured field with the live control.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Core;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Editors;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels;

internal sealed class ApplyAllCleanNumber
{
    private readonly ValueEditBox _Input;
    private readonly string _Text;
    private readonly double _Value;
    private readonly double _Min;
    private readonly double _Max;
    private readonly int _Precision;
    private readonly bool _Mixed;
    private ApplyAllCleanNumber(ValueEditBox input)
    {
        _Input = input;
        _Text = input.Text;
        _Value = input.Value;
        _Min = input.MinValue;
        _Max = input.MaxValue;
        _Precision = input.Precision;
        _Mixed = input.IsMixed;
    }
    /// <summary>
    /// double.Equals is used so a NaN captured value still matches a NaN live value.
    /// </summary>
    internal bool IsCurrent =>
        _Input.Text == _Text &&
        _Input.Value.Equals(_Value) &&
        _Input.MinValue.Equals(_Min) &&
        _Input.MaxValue.Equals(_Max) &&
        _Input.Precision == _Precision &&
        _Input.IsMixed == _Mixed &&
        _Input.GetBindingExpression(ValueEditBox.ValueProperty)?.IsDirty != true;
    internal static bool TryCapture(ValueEditBox input, double expected, out ApplyAllCleanNumber capture)
    {
        capture = null;
        if (input is null || !input.Value.Equals(expected) || (input.GetBindingExpression(ValueEditBox.ValueProperty)?.IsDirty ?? false))
            return false;
        // For example, Value 2.5 with Precision 2 gives "2.50". A negative precision gives plain
        // "F", which uses the invariant culture's default of two decimals.
        var text = input.Value.ToString("F" + (input.Precision >= 0 ? input.Precision.ToString(CultureInfo.InvariantCulture) : ""), CultureInfo.InvariantCulture);
        // Text that differs from the formatted value, such as a typed "2.5" against "2.50", is
        // accepted only if its pending parsed value equals the expected value.
        if (input.Text != text && (!input.TryGetPendingValue(out var pending) || !pending.Equals(expected)))
            return false;
        capture = new(input);
        return true;
    }
}

internal sealed record TopologyDraftField(object Token, bool Dirty);
