/*
 * Hosts the preview and sampling controls and mirrors state that lives on
 * MainWindowProcessingParameterBar. The constructor binds the selection toggle, the elapsed-time
 * text and the enabled state of the red-light and trial-mark buttons to the bar's own controls.
 * RefreshActions then sets enablement and button labels from the bar's current action pair. Each
 * click handler forwards to the bar and checks CanConfigureEngravingRepeat first, except the
 * settings button. ProcessingActionContent builds an icon-and-label button body, looks up action
 * names in a resource table picked by the current language pack, and caches the icon key so an
 * image source is created only when the icon changes.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// 流程条右侧常驻「预览采样」下拉（聚焦模式）：离线预览 / F1 采样 /
    /// F2 试标 + 已用时，与「只处理所选对象」。控件用 x:Name 自动绑定
    /// <see cref="MainWindowProcessingParameterBar"/> 的同名字段/命令
    /// （见其类注释）；本类只接线与刷新其托管外壳。
    /// </summary>
    public partial class PreviewSamplePane : UserControl
    {
        private readonly MainWindowProcessingParameterBar _processing;

        internal PreviewSamplePane(MainWindowProcessingParameterBar processing)
        {
            _processing = processing;
            InitializeComponent();
            // TwoWay, so toggling this control also writes back to the bar's
            // SelectionProcessing.IsChecked, and changes there show here.
            SelectedOnly.SetBinding(
                ToggleButton.IsCheckedProperty,
                new Binding(nameof(MainWindowProcessingParameterBar.SelectionProcessing.IsChecked))
                {
                    Source = processing.SelectionProcessing,
                    Mode = BindingMode.TwoWay
                });
            // OneWay: elapsed time only flows from the bar's CurrentMarkTime into this text, never
            // back.
            Elapsed.SetBinding(
                TextBlock.TextProperty,
                new Binding(nameof(MainWindowProcessingParameterBar.CurrentMarkTime.Text))
                {
                    Source = processing.CurrentMarkTime,
                    Mode = BindingMode.OneWay
                });
            // 显式建绑定的控件不自动吃托管外壳，此处补齐。
            SelectedOnly.SetBinding(
                UIElement.IsEnabledProperty,
                new Binding(nameof(MainWindowProcessingParameterBar.SelectionProcessing.IsEnabled))
                {
                    Source = processing.SelectionProcessing
                });
            RedLight.SetBinding(
                UIElement.IsEnabledProperty,
                new Binding(nameof(MainWindowProcessingParameterBar.RedLightButton.IsEnabled))
                {
                    Source = processing.RedLightButton
                });
            TrialMark.SetBinding(
                UIElement.IsEnabledProperty,
                new Binding(nameof(MainWindowProcessingParameterBar.MarkButton.IsEnabled))
                {
                    Source = processing.MarkButton
                });
            // Fills the labels and enablement from the bar's current action pair right away, so
            // the pane is correct before any later refresh.
            RefreshActions(processing.ToolbarActionState);
        }

        internal void RefreshActions((ProcessingAction Primary, ProcessingAction Secondary) actions)
        {
            // When engraving repeat can't be configured, the whole pane is disabled, which also
            // disables every child control.
            IsEnabled = _processing.CanConfigureEngravingRepeat;
            OfflinePreview.IsEnabled = _processing.CanPreviewFromToolbar;
            // Label yields the localized action name plus the key, e.g. "<name> (F1)".
            RedLight.Content = ProcessingActionContent.Label(actions.Primary, Key.F1);
            // 试标固有快捷键 F2（与动作标签的按键徽章同构：固有键恒显示，
            // 不随触发源切换）。
            TrialMark.Content = actions.Secondary == ProcessingAction.Mark
                ? Tr.T("Inspection_TrialMark") + " (F2)"
                : ProcessingActionContent.Label(actions.Secondary, Key.F2);
        }

        private void OfflinePreview_OnClick(object sender, RoutedEventArgs e)
        {
            // The handlers check the flag again at click time instead of relying only on the
            // pane's IsEnabled.
            if (_processing.CanConfigureEngravingRepeat)
                _processing.PreviewFromToolbar();
        }

        // F1/F2 直接稳定执行既有采样动作（与 MainWindow 快捷键同源）。
        private void RedLight_OnClick(object sender, RoutedEventArgs e)
        {
            if (_processing.CanConfigureEngravingRepeat)
                _processing.InvokeToolbarKey(Key.F1);
        }

        private void TrialMark_OnClick(object sender, RoutedEventArgs e)
        {
            if (_processing.CanConfigureEngravingRepeat)
                _processing.InvokeToolbarKey(Key.F2);
        }

        private void RedLightSettings_OnClick(object sender, RoutedEventArgs e)
        {
            // Opening the red-light settings tab is not gated by CanConfigureEngravingRepeat.
            _processing.OpenDeviceSettings(ConfigParametersDialog.Tab.RedLight);
        }
    }

    /// <summary>
    /// 采样按钮的动作化块：
    /// 状态由图标、配色和去饱和效果共同表达，禁用文本保持原始颜色。
    /// </summary>
    internal sealed class ProcessingActionContent : Grid
    {
        /// <summary>
        /// Strings are looked up by the ProcessingAction enum name in this resource table, which
        /// lives in the assembly of LangManager.
        /// </summary>
        private static readonly System.Resources.ResourceManager Texts =
            new("TELVIBEX.Resources.Strings.ProcessingAction", typeof(LangManager).Assembly);
        private readonly Image _image = new()
        {
            Width = 20, Height = 20, Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        private readonly TextBlock _label = new()
        {
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// The icon key last loaded into _image; Set compares against it so an unchanged action
        /// does not create a new image source.
        /// </summary>
        private string _iconKey;
        internal ProcessingAction Action { get; private set; }

        private ProcessingActionContent()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var image = new Style(typeof(Image));
            // The trigger is on the image style only: when the image inherits IsEnabled false from
            // its button, it fades to 0.38 opacity and turns grayscale, while the label has no
            // such trigger.
            var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(OpacityProperty, 0.38));
            disabled.Setters.Add(new Setter(EffectProperty, new Fluent.GrayscaleEffect()));
            image.Triggers.Add(disabled);
            _image.Style = image;
            Grid.SetColumn(_label, 1);
            Children.Add(_image);
            Children.Add(_label);
            HorizontalAlignment = HorizontalAlignment.Center;
            // With hit testing off, this grid does not take mouse input, so presses go to the
            // button around it.
            IsHitTestVisible = false;
        }

        internal static string Text(string name)
        {
            // The pack id is lowercased first, so "CHT" and "cht" match. Null or "chs" selects the
            // invariant culture (the neutral resources), "cht" selects zh-TW, and any other pack
            // falls back to "en".
            var culture = LangManager.CurrentPackId?.ToLowerInvariant() switch
            {
                null or "chs" => "", "cht" => "zh-TW", _ => "en"
            };
            // A name with no resource entry is returned unchanged, so a missing string shows the
            // enum name instead of nothing.
            return Texts.GetString(name, System.Globalization.CultureInfo.GetCultureInfo(culture)) ?? name;
        }

        internal static string Label(ProcessingAction action, Key key)
            => Text(action.ToString()) + " (" + key + ")";

        internal static void SetCompact(Button button, ProcessingAction action,
            Key key, string hint = null)
        {
            // RedLightUnavailable and MarkUnavailable share one "unavailable" icon.
            var iconKey = action is ProcessingAction.RedLightUnavailable
                or ProcessingAction.MarkUnavailable
                    ? "Processing-Unavailable"
                    : "Processing-" + action;
            // The compact form only swaps the icon when the button already holds an Image; its Tag
            // stores the current key so the source is rebuilt only on change. Without an Image,
            // only the name and tooltip are set.
            if (button.Content is Image image
                && !Equals(image.Tag, iconKey))
            {
                image.Tag = iconKey;
                image.Source = IconThemeManager.Current.CreateImageSource(iconKey);
            }
            var content = Label(action, key);
            AutomationProperties.SetName(button, content);
            // The hint is appended on a new line only when it adds something: a blank hint, or one
            // equal to the label, leaves the tooltip as the label alone.
            button.ToolTip = string.IsNullOrWhiteSpace(hint) || hint == content
                ? content : content + "\n" + hint;
        }

        internal static void Set(Button button, ProcessingAction action, Key key,
            string hint = null)
        {
            if (button is null) return;
            // Reuses an existing ProcessingActionContent and replaces any other content with a new
            // one, so repeated calls keep the same grid.
            if (button.Content is not ProcessingActionContent content)
                button.Content = content = new ProcessingActionContent();
            content.Action = action;
            // Same mapping as SetCompact: both unavailable actions share one icon key.
            var iconKey = action is ProcessingAction.RedLightUnavailable
                or ProcessingAction.MarkUnavailable
                    ? "Processing-Unavailable"
                    : "Processing-" + action;
            if (content._iconKey != iconKey)
            {
                content._iconKey = iconKey;
                content._image.Source = IconThemeManager.Current.CreateImageSource(iconKey);
            }
            content._label.Text = Label(action, key);
            AutomationProperties.SetName(button, content._label.Text);
            // Unlike SetCompact, the tooltip is the hint alone; a null hint clears it.
            button.ToolTip = hint;
        }

        internal static void Release(Button button)
        {
            // Only clears the name and tooltip when the button still holds this content; the
            // content itself stays in place.
            if (button.Content is not ProcessingActionContent) return;
            button.ClearValue(AutomationProperties.NameProperty);
            button.ClearValue(ToolTipProperty);
        }
    }
}
