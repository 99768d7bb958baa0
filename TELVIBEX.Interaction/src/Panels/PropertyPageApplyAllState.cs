/*
 * Decides, for one property page, whether an "apply to all" operation can go ahead, and records
 * the outcome as Ready, Clean or Blocked. Capture dispatches on the page's runtime type. Most
 * branches delegate to the page's own capture method. The relief and object-edit branches build
 * the state here. A Ready or Clean state keeps a guard closure and a scope factory: IsCurrent
 * re-runs the guard to confirm the captured snapshot still matches the page, and Begin opens the
 * scope. A Blocked state keeps only a localized message. The static shape helpers test whether a
 * shape is the one the body edits directly.
 */
using System.Security.Cryptography;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels;

internal sealed class PropertyPageApplyAllState
{
    private readonly Func<bool> _Current;
    private readonly Func<IDisposable> _Begin;
    internal PropertyPageApplyAllKind Kind { get; }
    internal PropertyPanel Page { get; }
    internal PreparedPropertyPageEdit Edit { get; }
    internal IReadOnlyList<object> Covered { get; }
    internal string Message { get; }
    /// <summary>
    /// Blocked states store a null guard; testing Kind first means the guard is never invoked for
    /// them, so a Blocked state is never current.
    /// </summary>
    internal bool IsCurrent => Kind is not PropertyPageApplyAllKind.Blocked && _Current();
    /// <summary>
    /// Only Ready and Clean states supply a scope factory. Ready always returns the shared no-op
    /// scope.
    /// </summary>
    internal IDisposable Begin() => _Begin();
    private PropertyPageApplyAllState(PropertyPanel page, PropertyPageApplyAllKind kind,
        PreparedPropertyPageEdit edit, Func<bool> current, Func<IDisposable> begin,
        IEnumerable<object> covered, string message)
    {
        Page = page;
        Kind = kind;
        Edit = edit;
        _Current = current;
        _Begin = begin;
        // The covered items are copied into an array, so later changes to the caller's sequence do
        // not show here. A null sequence, as Blocked states pass, becomes an empty list.
        Covered = covered?.ToArray() ?? Array.Empty<object>();
        Message = message;
    }
    /// <summary>
    /// The guard holds only while the prepared edit is current and the optional extra guard passes;
    /// a null extraGuard counts as passing. With no covered items, the page itself is covered.
    /// </summary>
    internal static PropertyPageApplyAllState Ready(PreparedPropertyPageEdit edit, Func<bool> extraGuard = null, params object[] covered)
        => new(edit.Page, PropertyPageApplyAllKind.Ready, edit,
            () => edit.IsCurrent && (extraGuard?.Invoke() ?? true), () => EmptyScope.Instance,
            covered.Length == 0 ? new object[] { edit.Page } : covered, null);
    internal static PropertyPageApplyAllState Clean(PropertyPanel page, Model owner,
        Func<bool> current, Func<IDisposable> begin = null, params object[] covered)
    {
        begin ??= () => EmptyScope.Instance;
        // Wraps an edit with no parts and a no-op final action, so consumers can handle a Clean
        // state through the same Edit as a Ready one.
        var edit = new PreparedPropertyPageEdit(page, owner, Array.Empty<PreparedObjectEditPart>(), current, begin, () => { });
        return new(page, PropertyPageApplyAllKind.Clean, edit, current, begin,
            covered.Length == 0 ? new object[] { page } : covered, null);
    }
    /// <summary>
    /// Both reason and field are localization keys. The field key is prefixed with
    /// "PropertyApplyAll_Field_", and a null field becomes an empty string.
    /// </summary>
    internal static PropertyPageApplyAllState Blocked(PropertyPanel page, string reason, string field = null)
        => BlockedWithDetail(page, Tr.T(reason), field is null ? "" : Tr.T("PropertyApplyAll_Field_" + field));
    internal static PropertyPageApplyAllState BlockedWithDetail(PropertyPanel page, string detail, string field = "")
        => new(page, PropertyPageApplyAllKind.Blocked, null, null, null, null,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Tr.T("PropertyApplyAll_PageError"), page?.Header ?? Tr.T("PropertyApplyAll_Title"), field, detail));
    internal static PropertyPageApplyAllState BlockedChild(PropertyPanel parent, PropertyPageApplyAllState child)
        => new(parent, PropertyPageApplyAllKind.Blocked, null, null, null, null, parent.Header + " / " + child.Message);
    internal static PropertyPageApplyAllState Capture(PropertyPanel page, Model owner)
    {
        if (page is null || owner is null) return Blocked(page, "PropertyApplyAll_Stale");
        // A page whose initialization is deferred supplies its own state before any type dispatch.
        if (page.IsInitializationDeferred) return page.CaptureDeferredState(owner);
        // Cases are tested in order, so a page matching several patterns is handled by the first
        // one.
        switch (page)
        {
            case CurvePropertyPanel curve: return curve.CaptureApplyAll(owner);
            case EllipseArcPropertyPanel arc: return arc.CaptureApplyAll(owner);
            case IRoundPropertyPage round: return round.CaptureRoundApplyAll(owner);
            case SpiralPropertyPanel spiral: return spiral.CaptureApplyAll(owner);
            case QrCodePropertyPanel qr: return qr.CaptureApplyAll(owner);
            case TextContentPropertyPanel text: return text.CaptureConversionApplyAll(owner);
            case BarCodePropertyPanel bar: return bar.CaptureConversionApplyAll(owner);
            case RectangleTextPropertyPanel text: return text.CaptureApplyAll(owner);
            case RectanglePropertyPanel rect: return rect.CaptureApplyAll(owner);
            case BodyPropertyPanel body: return body.CaptureApplyAllClean(owner);
            case BodyShapePropertyPanel shape: return shape.CaptureApplyAllStructure(owner);
            case ReliefProcessingPlanPropertyPanel relief:
                // The guard stays true only while the page holds the same settings object, that
                // object still points back to this page, and its relief draft is still current.
                return relief.Settings is { } captured
                    ? Clean(page, owner, () => ReferenceEquals(relief.Settings, captured) && ReferenceEquals(captured.ProcessingPlanPage, relief) && captured.IsCurrentReliefDraft) : Blocked(page, "PropertyApplyAll_UnsupportedPage");
            case ReliefFillPropertyPanel relief:
                return relief.Settings is { } capturedFill
                    ? Clean(page, owner, () => ReferenceEquals(relief.Settings, capturedFill) && capturedFill.IsCurrentReliefDraft) : Blocked(page, "PropertyApplyAll_UnsupportedPage");
            case ReliefSettingsPropertyPanel or ReliefModelEngravingPropertyPanel
                or ObjectArrayPropertyPanel or ObjectEngravingPropertyPanel or QrModulePropertyPanel
                or ObjectDelayParametersPropertyPanel or ObjectThreeDParametersPropertyPanel or FillPropertyPanel:
                if (!page.TryPrepareObjectEdit(out var edit) || edit?.Owner is null || !ReferenceEquals(edit.Owner, owner))
                    return BlockedWithDetail(page, page.ApplyFailureDetail ?? Tr.T("PropertyApplyAll_Invalid"));
                return Ready(edit);
            default: return Blocked(page, "PropertyApplyAll_UnsupportedPage");
        }
    }
    /// <summary>
    /// True when the shape is the body's root shape, a direct array source, or the entry currently
    /// selected in a root group.
    /// </summary>
    internal static bool IsDirectOrSelectedChild(Shape shape)
        => shape?.Body is { } body &&
            (ReferenceEquals(body.Shape, shape) || IsDirectArraySource(shape) ||
            body.Shape is Group2D group && group.TryGetSelectedChild(out _, out var entry) && ReferenceEquals(entry.Shape, shape));
    /// <summary>
    /// The body's root must be a matrix or ring array whose predecessor is this shape, and a model
    /// lookup by Guid must resolve to this same instance.
    /// </summary>
    internal static bool IsDirectArraySource(Shape shape)
        => shape?.Body?.Shape is ModifierBase2D modifier
            && modifier is MatrixArrayShape or RingArrayShape
            && ReferenceEquals(modifier.Predecessor, shape)
            && shape.Body.Model?.FindInstance(shape.Guid) is Shape instance
            && ReferenceEquals(instance, shape);
    private sealed class EmptyScope : IDisposable { internal static readonly EmptyScope Instance = new(); public void Dispose() { } }
}
