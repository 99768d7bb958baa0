/*
 * Builds the panel's shared look. Apply merges the section resource dictionary into a root once,
 * marks the root as a section scope, and layers implicit Button, TextBox, ComboBox, CheckBox and
 * RadioButton styles over any existing ones. Section wraps content in a numbered card and stores
 * its badge and number text in the card's Tag, with the first section starting highlighted. Focus
 * or a mouse press in a card walks up to the nearest scope-marked ancestor and re-highlights every
 * tagged card below it, so only the selected card is accented. RefreshAutomationTree separately
 * queues a rebuild of automation peers along an element's ancestor chain.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace TELVIBEX.Window;
/// <summary>配置面板卡片和字段的共享样式。</summary>
internal static class MachiningPanelStyle
{
    /// <summary>
    /// Lets HighlightSection(card, active) reach a card's badge and number directly; a Border
    /// without this Tag is never treated as a section card.
    /// </summary>
    private sealed record class SectionParts(Border Badge, TextBlock Number);

    /// <summary>
    /// Added by Apply only when no merged dictionary's source already ends with the file name.
    /// </summary>
    private const string SectionsUri = "/TELVIBEX;component/Window/MainWindow/MachiningPanelStyles.xaml";
    /// <summary>字段标签列宽。</summary>
    internal const double LabelColumnWidth = 120;
    /// <summary>
    /// Returns at once if the element is not loaded or its dispatcher is shutting down; otherwise
    /// the walk runs later at Loaded priority.
    /// </summary>
    internal static void RefreshAutomationTree(FrameworkElement element)
    {
        if (!element.IsLoaded || element.Dispatcher.HasShutdownStarted)
        {
            return;
        }
        element.Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() =>
            {
                // Re-checked because the element may have unloaded between queuing and running.
                if (!element.IsLoaded)
                {
                    return;
                }
                // Goes from the element up through its visual parents, so every ancestor peer
                // drops its cached children and is re-queried.
                for (DependencyObject? current = element;
                     current is not null;
                     current = VisualTreeHelper.GetParent(current))
                {
                    if (current is not UIElement uiElement)
                    {
                        continue;
                    }
                    // Returns only an already created peer; elements with none are skipped rather
                    // than given one.
                    var peer = UIElementAutomationPeer.FromElement(uiElement);
                    if (peer is null)
                    {
                        continue;
                    }
                    peer.ResetChildrenCache();
                    peer.InvalidatePeer();
                }
            }));
    }

    /// <summary>
    /// Each new style takes the current implicit style from root.Resources or its merged
    /// dictionaries as its base, so its setters override that base and keep the rest; with no base,
    /// only these setters apply.
    /// </summary>
    internal static void Apply(FrameworkElement root)
    {
        var hasSections = false;
        foreach (var dictionary in root.Resources.MergedDictionaries)
        {
            // A dictionary without a Source gives null here, which is not true, so it does not
            // count as the section dictionary.
            if (dictionary.Source?.OriginalString.EndsWith(
                "MachiningPanelStyles.xaml",
                StringComparison.OrdinalIgnoreCase) == true)
            {
                hasSections = true;
            }
        }
        if (!hasSections)
        {
            root.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri(SectionsUri, UriKind.Relative)
            });
        }
        // Marks the boundary where ActivateSection stops its upward search.
        root.SetValue(SectionScopeProperty,
            true);
        var button = new Style(
            typeof(Button),
            root.Resources[typeof(Button)] as Style);
        button.Setters.Add(new Setter(
            Control.FontSizeProperty,
            13.0));
        button.Setters.Add(new Setter(
            Control.PaddingProperty,
            new Thickness(8, 6, 8, 6)));
        button.Setters.Add(new Setter(
            FrameworkElement.MinWidthProperty,
            64.0));
        button.Setters.Add(new Setter(
            FrameworkElement.MinHeightProperty,
            30.0));
        button.Setters.Add(new Setter(
            Control.BackgroundProperty,
            Brushes.White));
        button.Setters.Add(new Setter(
            Control.BorderBrushProperty,
            Line));
        root.Resources[typeof(Button)] = button;
        foreach (var type in new[] { typeof(TextBox), typeof(ComboBox) })
        {
            var style = new Style(
                type,
                root.Resources[type] as Style);
            style.Setters.Add(new Setter(
                Control.FontSizeProperty,
                13.0));
            style.Setters.Add(new Setter(
                Control.PaddingProperty,
                new Thickness(6, 4, 6, 4)));
            style.Setters.Add(new Setter(
                Control.BorderBrushProperty,
                Line));
            style.Setters.Add(new Setter(
                Control.BackgroundProperty,
                Brushes.White));
            style.Setters.Add(new Setter(
                FrameworkElement.MinHeightProperty,
                28.0));
            style.Setters.Add(new Setter(
                Control.VerticalContentAlignmentProperty,
                VerticalAlignment.Center));
            root.Resources[type] = style;
        }
        // Check boxes and radio buttons get only font size and centering, with no padding, border
        // or size changes.
        foreach (var type in new[] { typeof(CheckBox), typeof(RadioButton) })
        {
            var style = new Style(
                type,
                root.Resources[type] as Style);
            style.Setters.Add(new Setter(
                Control.FontSizeProperty,
                13.0));
            style.Setters.Add(new Setter(
                Control.VerticalContentAlignmentProperty,
                VerticalAlignment.Center));
            root.Resources[type] = style;
        }
    }



    internal static readonly Brush Surface = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xF8));

    internal static readonly Brush Hint = new SolidColorBrush(Color.FromRgb(0x65, 0x75, 0x8B));

    internal static readonly Brush Line = new SolidColorBrush(Color.FromRgb(0xD3, 0xDE, 0xEB));

    /// <summary>
    /// Accent marks the active card border and badge; Line and BadgeBackground mark inactive ones.
    /// </summary>
    internal static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x21, 0x48, 0x81));
    internal static readonly Brush BadgeBackground = new SolidColorBrush(Color.FromRgb(0xE5, 0xEA, 0xF0));
    internal static readonly Brush BadgeText = Brushes.SlateGray;

    internal static readonly Thickness RowMargin = new(0, 0, 0, 8);

    internal static readonly Thickness FieldMargin = new(8, 0, 0, 8);
    /// <summary>
    /// Defaults to false; only roots passed to Apply are set to true.
    /// </summary>
    private static readonly DependencyProperty SectionScopeProperty =
        DependencyProperty.RegisterAttached(
            "SectionScope",
            typeof(bool),
            typeof(MachiningPanelStyle),
            new PropertyMetadata(false));
    /// <summary>
    /// The style is a resource reference, so "SectionCard" resolves from the card's ancestors once
    /// it is in the tree.
    /// </summary>
    internal static Border Card(UIElement content)
    {
        var card = new Border
        {
            Child = content
        };
        card.SetResourceReference(FrameworkElement.StyleProperty, "SectionCard");
        return card;
    }
    /// <summary>
    /// A null title becomes empty text; the automation id is set only when one is given.
    /// </summary>
    internal static TextBlock SectionTitle(string title, string? id = null)
    {
        var text = new TextBlock
        {
            Text = title ?? "",
            TextWrapping = TextWrapping.Wrap
        };
        text.SetResourceReference(FrameworkElement.StyleProperty, "SectionTitle");
        if (id is not null)
        {
            AutomationProperties.SetAutomationId(
                text,
                id);
        }
        return text;
    }
    /// <summary>紧凑左列标签。</summary>
    internal static TextBlock FieldLabel(string text, bool emphasis = false)
    {
        var label = new TextBlock { Text = text ?? "" };
        label.SetResourceReference(FrameworkElement.StyleProperty, "MachiningFieldLabel");
        if (emphasis)
        {
            label.FontWeight = FontWeights.SemiBold;
        }
        return label;
    }


    internal static TextBlock Readout(string? text = null)
    {
        var readout = new TextBlock { Text = text ?? "" };
        readout.SetResourceReference(
            FrameworkElement.StyleProperty,
            "MachiningReadout");
        return readout;
    }
    /// <summary>
    /// A StackPanel passed as content is reused as the body, so the header is inserted into the
    /// caller's panel; any other element is wrapped in a new StackPanel. For number 3 with cardId
    /// "Lens", the badge shows "3", gets id "LensBadge", and the card starts inactive; only number
    /// 1 starts active.
    /// </summary>
    internal static Border Section(UIElement content, string title, int number, string cardId, string? titleId = null)
    {
        var body = content as StackPanel;
        if (body is null)
        {
            body = new StackPanel();
            body.Children.Add(content);
        }
        var header = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10)
        };
        var numberText = new TextBlock
        {
            Text = number.ToString(CultureInfo.InvariantCulture)
        };
        numberText.SetResourceReference(
            FrameworkElement.StyleProperty,
            "StepNumber");
        var badge = new Border
        {
            Child = numberText
        };
        badge.SetResourceReference(
            FrameworkElement.StyleProperty,
            "StepBadge");
        DockPanel.SetDock(badge, Dock.Left);
        header.Children.Add(badge);
        var titleText = SectionTitle(title, titleId);
        titleText.Margin = new Thickness(0);
        header.Children.Add(titleText);
        // Index 0 puts the header above all existing content.
        body.Children.Insert(0, header);
        var card = Card(body);
        card.Tag = new SectionParts(badge, numberText);
        AutomationProperties.SetAutomationId(card, cardId);
        AutomationProperties.SetAutomationId(badge, cardId + "Badge");
        // Preview events tunnel from the card down, so focus or a press on any child activates the
        // card before the child handles it.
        card.PreviewGotKeyboardFocus += (_, _) => ActivateSection(card);
        card.PreviewMouseDown += (_, _) => ActivateSection(card);
        HighlightSection(card, number == 1);
        return card;
    }


    /// <summary>
    /// Does nothing for cards not built by Section, since they carry no SectionParts tag.
    /// </summary>
    internal static void HighlightSection(Border card, bool active)
    {
        if (card.Tag is not SectionParts parts)
        {
            return;
        }
        HighlightSection(card, parts.Badge, active);
    }
    internal static void HighlightSection(Border card, Border badge, bool active)
    {
        // Null card or badge is ignored instead of throwing.
        if (card is null || badge is null)
        {
            return;
        }
        card.BorderBrush = active ? Accent : Line;
        badge.Background = active ? Accent : BadgeBackground;
        if (badge.Child is TextBlock number)
        {
            number.Foreground = active ? Brushes.White : BadgeText;
        }
    }

    /// <summary>激活选中的分节卡片：向上找到所属分节区域，仅高亮区域内选中的卡片。</summary>
    private static void ActivateSection(Border selected)
    {
        DependencyObject? current = selected;
        // Climbs visual parents and falls back to the logical parent where no visual one exists;
        // if no ancestor has the scope flag, no highlight changes.
        while (current is not null && !(current.GetValue(SectionScopeProperty) is true))
        {
            current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }
        if (current is null)
        {
            return;
        }
        SetSectionEmphasis(current, selected);
    }

    /// <summary>
    /// Recurses through visual children only, setting each tagged card active exactly when it is
    /// the selected one, so cards reachable only through the logical tree keep their state.
    /// </summary>
    private static void SetSectionEmphasis(DependencyObject element, Border selected)
    {
        if (element is Border card && card.Tag is SectionParts)
        {
            HighlightSection(card, ReferenceEquals(card, selected));
        }
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            SetSectionEmphasis(VisualTreeHelper.GetChild(element, index), selected);
        }
    }
}
