using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// The fill (hatch) page of the selected object, or of the focused child of an engraving group:
/// it shows the fill of the object's engraving and opens the fill dialog, which applies its
/// settings when confirmed. The page itself holds nothing pending.
/// </summary>
public sealed class FillPropertyPanel : PropertyPanel
{
    private readonly TextBlock _Summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2) };
    private Shape _Shape;
    private Body _Body;
    private EngravingConfig _Engraving;

    /// <summary>
    /// The page's header for the object.
    /// </summary>
    public static string HeaderFor(BaseObject entity)
    {
        return Tr.T("FillDlg_Title");
    }

    public override void Initialize(BaseObject instance)
    {
        _Body = instance as Body;
        _Shape = _Body?.Shape ?? instance as Shape;
        _Body ??= _Shape?.Body;
        _Engraving = (_Shape as IEngravable)?.Engraving;
        if (_Engraving != null)
            _Engraving.PropertyChanged += _Engraving_PropertyChanged;
        Header ??= HeaderFor(instance);

        var edit = new Button { Content = Tr.T("FillDlg_Title"), Margin = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left };
        edit.Click += (_, _) => _EditFill();
        var panel = new StackPanel();
        panel.Children.Add(_Summary);
        panel.Children.Add(edit);
        Content = panel;
        _UpdateSummary();
    }

    public override void Cleanup()
    {
        if (_Engraving != null)
            _Engraving.PropertyChanged -= _Engraving_PropertyChanged;
        _Engraving = null;
        _Shape = null;
        _Body = null;
    }

    /// <summary>
    /// True: the fill is edited in its dialog and applied there, so no typed value waits here.
    /// </summary>
    internal bool ValidatePendingFill() => true;

    /// <summary>
    /// A page with nothing pending takes part in an apply-all as a clean edit of its document.
    /// </summary>
    internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit)
    {
        edit = null;
        var owner = _Body?.Model;
        var engraving = _Engraving;
        if (owner == null || engraving == null)
            return false;
        edit = new PreparedPropertyPageEdit(this, owner, Array.Empty<PreparedObjectEditPart>(),
            () => ReferenceEquals(_Engraving, engraving) && ReferenceEquals(_Body?.Model, owner),
            () => owner.UndoHandler.BeginPreparedObjectEdit(), () => { });
        return true;
    }

    private void _EditFill()
    {
        if (_Engraving == null || _Body?.Layer?.IsLocked == true)
            return;
        var dialog = new FillDialog(_Engraving, _Body) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true && !dialog.SettingsApplied)
            return;
        _Shape?.Invalidate();
        WorkspaceController?.Invalidate();
        CommitChange();
        _UpdateSummary();
    }

    private void _Engraving_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        _UpdateSummary();
    }

    private void _UpdateSummary()
    {
        if (_Engraving == null)
        {
            _Summary.Text = string.Empty;
            return;
        }
        _Summary.Text = string.Format(CultureInfo.CurrentCulture, "{0}: {1}  {2:0.###}  {3:0.##}°",
            Tr.T("EngP_FillStyle"), _Engraving.Style, _Engraving.HatchSpacing, _Engraving.StartAngle);
    }
}
