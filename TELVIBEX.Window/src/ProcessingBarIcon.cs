/*
 * Lets a ContentPresenter show an icon next to a text label: setting the attached Key creates the
 * matching image and stores it in the attached Source property, where a template can bind to it.
 * As a template selector, it returns LabelTemplate for string content and defers to the default
 * lookup for everything else.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

/// <summary>
/// 流程条（ProgressBar）文案经核心层 I18n 解析时不携带图标键（产出端零改动）。
/// 本属性把「图标键 → 保活彩图」绑到显示该文案的 <c>ContentPresenter</c>，
/// 并配合 <see cref="ProcessingBarIconTemplateSelector"/> 把该 presenter 的
/// 内容模板切到带图标的变体。图标解析集中于此（仅本聚焦模式用到），
/// 不走通用文案解析层，避免为关闭模式承担无谓开销。
/// </summary>
public sealed class ProcessingBarIcon : DataTemplateSelector
{
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string),
            typeof(ProcessingBarIcon),
            new PropertyMetadata(null, OnKeyChanged));

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(ImageSource),
            typeof(ProcessingBarIcon), new PropertyMetadata(null));

    public static string GetKey(DependencyObject item)
        => (string)item.GetValue(KeyProperty);

    public static void SetKey(DependencyObject item, string value)
        => item.SetValue(KeyProperty, value);

    public static ImageSource GetSource(DependencyObject item)
        => (ImageSource)item.GetValue(SourceProperty);

    private static void OnKeyChanged(DependencyObject item,
        DependencyPropertyChangedEventArgs e)
    {
        // A null or non-string key clears Source, so removing the key also removes the icon.
        item.SetValue(SourceProperty, e.NewValue is string key
            ? IconThemeManager.Current.CreateImageSource(key)
            : null);
    }

    public DataTemplate LabelTemplate { get; set; }

    /// <summary>
    /// Returning null makes WPF fall back to its normal template choice for non-string content.
    /// </summary>
    public override DataTemplate SelectTemplate(object item,
        DependencyObject container)
        => item is string ? LabelTemplate : null;
}
