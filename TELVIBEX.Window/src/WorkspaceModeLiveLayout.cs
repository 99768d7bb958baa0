/*
 * Restores a saved AvalonDock layout onto the live one by adjusting sizes and selection in place
 * rather than rebuilding it. The live model and the saved XML are each reduced to a Node tree that
 * skips transient panes and collapses single-child groups. Sizes and the selected tab are copied
 * only when the two trees match exactly. Every value is parsed and checked into a list of deferred
 * setters first, and the setters run only after all of them succeeded.
 */
using AvalonDock.Layout;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
namespace TELVIBEX.Window { internal static class WorkspaceModeLiveLayout {
/// <summary>
/// Content ids left out of pane keys, so toolbars, side docks and the listed workflow panes never
/// affect matching; a null id counts as not transient.
/// </summary>
static bool Transient(string id) { return id == "NormalThreeDWorkflow" || id == "ThreeDControl" || id == "MachiningSettings" || id?.StartsWith("ToolbarDock", StringComparison.Ordinal) == true || id?.StartsWith("SideDock", StringComparison.Ordinal) == true; }
static Node Read(ILayoutElement model) {
    if (model is LayoutDocumentPane pane) return new Node("Document", pane, pane, []);
    // A pane's key is its sorted non-transient ids, such as "Tools:A|B", so tab order doesn't
    // matter; a pane holding only transient items yields null and drops out of the tree.
    if (model is LayoutAnchorablePane tools) { string[] ids = tools.Children.Select(item => item.ContentId).Where(id => !Transient(id)).OrderBy(id => id).ToArray(); return ids.Length == 0 ? null : new Node("Tools:" + string.Join("|", ids), tools, tools, []); }
    if (model is not ILayoutContainer container) return null;
    Node[] children = container.Children.Select(Read).Where(child => child != null).ToArray();
    // Empty containers vanish, and a container left with one child is replaced by that child with
    // this container as its Outer, so width is later taken from the wrapper.
    return children is not { Length: > 0 } ? null : children.Length == 1 ? children[0] with { Outer = model } : new Node("Group:" + model.GetType().GetProperty("Orientation")?.GetValue(model), model, model, children);
}
static Node Read(XElement element) {
    if (element.Name.LocalName == "LayoutDocumentPane") return new Node("Document", element, element, []);
    if (element.Name.LocalName == "LayoutAnchorablePane") { string[] ids = element.Elements("LayoutAnchorable").Select(item => (string)item.Attribute("ContentId")).Where(id => !Transient(id)).OrderBy(id => id).ToArray(); return ids.Length == 0 ? null : new Node("Tools:" + string.Join("|", ids), element, element, []); }
    if (element.Name.LocalName is not ("RootPanel" or "LayoutPanel" or "LayoutAnchorablePaneGroup" or "LayoutDocumentPaneGroup")) return null;
    Node[] children = element.Elements().Select(Read).Where(child => child != null).ToArray();
    // Same reduction over saved XML; a missing Orientation attribute is keyed as Horizontal.
    return children is not { Length: > 0 } ? null : children.Length == 1 ? children[0] with { Outer = element } : new Node("Group:" + ((string)element.Attribute("Orientation") ?? "Horizontal"), element, element, children);
}
/// <summary>
/// Requires equal keys and child counts at every level, which lets Prepare pair children by index.
/// </summary>
static bool Match(Node current, Node saved) { return current != null && saved != null && current.Key == saved.Key && current.Children.Length == saved.Children.Length && current.Children.Zip(saved.Children).All(pair => Match(pair.First, pair.Second)); }
internal static bool TryApply(LayoutRoot current, XDocument saved) {
    // Gives up when floating windows, auto-hidden content or filled saved side areas exist, since
    // the compared tree doesn't cover them.
    if (current?.RootPanel is not { } root || saved.Root?.Element("RootPanel") is not { } saplingPanel || current.FloatingWindows.Any() || current.Descendents().OfType<LayoutAnchorable>().Any(item => item.IsAutoHidden) || saved.Root.Elements().Any(element => element.Name.LocalName is "FloatingWindows" or "LeftSide" or "RightSide" or "TopSide" or "BottomSide" && element.HasElements)) return false;
    Node liveTree = Read(root), savedTree = Read(saplingPanel);
    if (!Match(liveTree, savedTree)) return false;
    var mutations = new List<Action>();
    // Parse or reflection failures return false before any setter has run, leaving the live layout
    // untouched.
    try { Prepare(liveTree, savedTree, mutations); }
    catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException or NotSupportedException) { return false; }
    foreach (Action mutation in mutations) mutation();
    return true;
}
/// <summary>
/// Width comes from the outermost saved element and height from the pane itself. An Engraving pane
/// that stands alone live but was wrapped in a saved pane group takes its width from the saved
/// pane. The saved selected tab is reselected if it exists live.
/// </summary>
static void Prepare(Node live, Node saved, List<Action> mutations) { var node = (XElement)saved.Outer; if (live.Inner is LayoutAnchorablePane pane && pane.Children.Any(item => item.ContentId == "Engraving") && live.Inner == live.Outer && saved.Inner != saved.Outer && node.Name.LocalName == "LayoutAnchorablePaneGroup") node = (XElement)saved.Inner; PrepareValue(live.Outer, node, "DockWidth", new GridLength(1, GridUnitType.Star), mutations); PrepareValue(live.Outer, node, "DockMinWidth", 25d, mutations); PrepareValue(live.Inner, (XElement)saved.Inner, "DockHeight", new GridLength(1, GridUnitType.Star), mutations); PrepareValue(live.Inner, (XElement)saved.Inner, "DockMinHeight", 25d, mutations); if (live.Inner is LayoutAnchorablePane target && ((XElement)saved.Inner).Elements("LayoutAnchorable").FirstOrDefault(d => (string)d.Attribute("IsSelected") is "True" or "true")?.Attribute("ContentId")?.Value is { Length: > 0 } selected && !Transient(selected) && target.Children.FirstOrDefault(h => h.ContentId == selected) is { } item) mutations.Add(() => item.IsSelected = true); for (int i = 0; i < live.Children.Length; i++) Prepare(live.Children[i], saved.Children[i], mutations); }
/// <summary>
/// Copies only the workflow pane's width, and only when it sat directly in a panel without
/// Engraving; a missing DockWidth means 370 pixels, and the setter runs immediately.
/// </summary>
internal static void RestoreWorkflowWidth(LayoutAnchorablePane pane, XDocument saved) { var node = saved?.Descendants("LayoutAnchorable").FirstOrDefault(item => (string)item.Attribute("ContentId") == "NormalThreeDWorkflow")?.Parent; if (pane == null || node?.Name.LocalName != "LayoutAnchorablePane" || node.Parent?.Name.LocalName is not ("RootPanel" or "LayoutPanel") || node.Elements("LayoutAnchorable").Any(item => (string)item.Attribute("ContentId") == "Engraving")) return; var mutations = new List<Action>(); PrepareValue(pane, node, "DockWidth", new GridLength(370), mutations); foreach (Action mutation in mutations) mutation(); }
/// <summary>
/// A property missing on the model throws. Missing attributes use the fallback. Grid lengths other
/// than Auto are prechecked: "2.5*" strips to 2.5, a bare "*" counts as 1, and negative or
/// non-finite values throw. The setter writes only when the value differs.
/// </summary>
static void PrepareValue(object model, XElement saved, string name, object fallback, List<Action> mutations) { System.Reflection.PropertyInfo property = model.GetType().GetProperty(name); if (property == null) throw new NotSupportedException(name); string text = (string)saved.Attribute(name); if (fallback is GridLength && text != null && !text.Equals("Auto", StringComparison.OrdinalIgnoreCase)) { string dimension = text.TrimEnd('*'); if (dimension.Length == 0) dimension = "1"; if (!double.TryParse(dimension, NumberStyles.Float, CultureInfo.InvariantCulture, out double finite) || !double.IsFinite(finite) || finite < 0) throw new ArgumentException("Invalid saved grid geometry."); } object value = text == null ? fallback : fallback is GridLength ? new GridLengthConverter().ConvertFromInvariantString(text) : double.Parse(text, CultureInfo.InvariantCulture); double numeric = value is GridLength length ? length.Value : (double)value; if (!double.IsFinite(numeric) || numeric < 0) throw new ArgumentException("Invalid saved geometry."); mutations.Add(() => { if (!Equals(property.GetValue(model), value)) property.SetValue(model, value); }); }
/// <summary>
/// Outer is the outermost element a node stands for after collapsing; Inner is the pane or group
/// itself.
/// </summary>
sealed record Node(string Key, object Outer, object Inner, Node[] Children); } }
