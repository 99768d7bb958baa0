/*
 * Builds the child list shown under a body in the document explorer tree, combining the body's own
 * children with nodes for relief advanced-parameter ranges and polishing curves.
 * DocumentExplorerBodyChildren listens to the body and its relief settings component and rebuilds
 * the list when relevant properties change. It keeps one node per id and kind, so the same node
 * instance is reused across rebuilds. Each node looks up its data by id on every read, so its text
 * follows the current settings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels;

public sealed record ReliefBrowserSelectionToken(
    Model Document,
    Body Owner,
    Guid ChildId,
    ReliefBrowserSelectionKind Kind);

public sealed class DocumentExplorerReliefNode : BaseObject
{
    /// <summary>
    /// One-based position among items of the same kind, set in the constructor and by Refresh; only
    /// the advanced-parameters Name uses it.
    /// </summary>
    private int _number;

    public Model Document { get; }
    public Body Owner { get; }
    public Guid ChildId { get; }
    public ReliefBrowserSelectionKind Kind { get; }

    /// <summary>
    /// Searched again on each access; null when the body has no settings component or no curve with
    /// this id.
    /// </summary>
    private ReliefPolishingCurve? Polishing =>
        Owner.FindComponent<ReliefSettingsComponent>(false)?.Polishing.Items
            .FirstOrDefault(item => item.Id == ChildId);

    public string IconText => Kind == ReliefBrowserSelectionKind.PolishingCurve ? "C" : "P";

    /// <summary>
    /// Polishing curves show their stored name, while advanced entries show the numbered template,
    /// for example position 2 fills the placeholder with 2.
    /// </summary>
    public string Name => Kind == ReliefBrowserSelectionKind.PolishingCurve
        ? Polishing?.Name ?? Tr.T("ReliefTree_Missing")
        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Tr.T("ReliefTree_AdvancedName"), _number);

    public string Summary
    {
        get
        {
            if (Kind == ReliefBrowserSelectionKind.PolishingCurve)
            {
                var polishing = Polishing;
                return polishing is null
                    ? Tr.T("ReliefTree_Missing")
                    : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Tr.T("ReliefTree_SourcePlane"),
                        polishing.Plane.SourceLayerNumber,
                        polishing.Plane.SourceWorldHeightMm.ToString("G",
                            System.Globalization.CultureInfo.CurrentCulture));
            }

            var settings = Owner.FindComponent<ReliefSettingsComponent>(false);
            var advanced = settings?.Program.Advanced
                .FirstOrDefault(a => a.Id == ChildId);
            // An EndLayer of -1 shows the last-layer text instead of a number, so start 10, end
            // -1, interval 5 fills the template with 10, that text, and 5.
            return advanced is null
                ? Tr.T("ReliefTree_Missing")
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Tr.T("ReliefTree_Range"),
                    advanced.StartLayer,
                    advanced.EndLayer == -1
                        ? Tr.T("ReliefTree_Last")
                        : advanced.EndLayer.ToString(),
                    advanced.Interval);
        }
    }

    internal DocumentExplorerReliefNode(
        Body owner,
        Guid id,
        int number,
        ReliefBrowserSelectionKind kind = ReliefBrowserSelectionKind.AdvancedParameters)
    {
        Document = owner.Model;
        Owner = owner;
        ChildId = id;
        _number = number;
        Kind = kind;
    }

    /// <summary>
    /// Raises both notifications because the position and the underlying item data may change while
    /// the node instance stays the same.
    /// </summary>
    internal void Refresh(int number)
    {
        _number = number;
        RaisePropertyChanged(nameof(Name));
        RaisePropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// Nodes match by the same document and owner instances plus id and kind, which lets the
    /// SequenceEqual check in Refresh treat equivalent nodes as unchanged.
    /// </summary>
    public override bool Equals(object? value) =>
        value is DocumentExplorerReliefNode node &&
        ReferenceEquals(Document, node.Document) &&
        ReferenceEquals(Owner, node.Owner) &&
        ChildId == node.ChildId &&
        Kind == node.Kind;

    public override int GetHashCode() => HashCode.Combine(Document, Owner, ChildId, Kind);
}

internal sealed class DocumentExplorerBodyChildren : ObservableCollection<object>, IDisposable
{
    private readonly Body _body;
    private ReliefSettingsComponent? _settings;
    /// <summary>
    /// Caches nodes by id and kind; entries are only removed on Dispose.
    /// </summary>
    private readonly Dictionary<(Guid ChildId, ReliefBrowserSelectionKind Kind), DocumentExplorerReliefNode> _nodes = new();

    internal DocumentExplorerBodyChildren(Body body)
    {
        _body = body;
        body.PropertyChanged += Changed;
        // Fills the list and attaches to the settings component if one exists.
        Refresh();
    }

    /// <summary>
    /// Both the body and the settings component report here, and the sender decides which property
    /// names trigger a rebuild.
    /// </summary>
    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (sender == _body && e.PropertyName is "Components" or "Shape" or "Children")
            Refresh();
        else if (sender == _settings && e.PropertyName is nameof(ReliefSettingsComponent.Program) or nameof(ReliefSettingsComponent.Polishing) or nameof(ReliefSettingsComponent.ProcessModeIndex))
            Refresh();
    }

    internal void Refresh()
    {
        var settings = _body.FindComponent<ReliefSettingsComponent>(false);
        // Moves the subscription when the component is added, removed or replaced, so stale
        // settings no longer trigger rebuilds.
        if (!ReferenceEquals(settings, _settings))
        {
            if (_settings is not null)
                _settings.PropertyChanged -= Changed;
            _settings = settings;
            if (_settings is not null)
                _settings.PropertyChanged += Changed;
        }

        var items = _body.Children?.Cast<object>().ToList() ?? new List<object>();
        // Relief nodes appear only in process mode 0 and come after the body's own children.
        if (_settings?.ProcessModeIndex == 0)
            AddReliefChildren(items);
        // Leaves the collection alone when nothing changed, avoiding Clear and Add notifications
        // to the bound tree.
        if (this.SequenceEqual(items))
            return;

        Clear();
        foreach (var item in items)
            Add(item);
    }

    public void Dispose()
    {
        _body.PropertyChanged -= Changed;
        if (_settings is not null)
            _settings.PropertyChanged -= Changed;
        _settings = null;
        Clear();
        _nodes.Clear();
    }

    private void AddReliefChildren(List<object> items)
    {
        // _settings is non-null here because the caller only runs when ProcessModeIndex equals 0;
        // advanced entries are added before polishing curves.
        for (var index = 0; index < _settings!.Program.Advanced.Count; index++)
            AddReliefChild(items, _settings.Program.Advanced[index].Id, index + 1,
                ReliefBrowserSelectionKind.AdvancedParameters);
        for (var index = 0; index < _settings.Polishing.Items.Count; index++)
            AddReliefChild(items, _settings.Polishing.Items[index].Id, index + 1,
                ReliefBrowserSelectionKind.PolishingCurve);
    }

    private void AddReliefChild(
        List<object> items,
        Guid id,
        int number,
        ReliefBrowserSelectionKind kind)
    {
        var key = (id, kind);
        if (!_nodes.TryGetValue(key, out var node))
            _nodes.Add(key, node = new DocumentExplorerReliefNode(_body, id, number, kind));
        // Updates the number for reused nodes, whose position may have shifted after an item was
        // removed.
        node.Refresh(number);
        items.Add(node);
    }
}

public sealed class DocumentExplorerBodyChildrenConverter : IMultiValueConverter
{
    /// <summary>
    /// Returns null unless the first value is a Body and the second is the panel model.
    /// </summary>
    public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Length >= 2 && values[0] is Body body && values[1] is DocumentExplorerPanelModel panel
            ? panel.GetReliefBodyChildren(body)
            : null;

    /// <summary>
    /// One-way only; converting back always throws.
    /// </summary>
    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
