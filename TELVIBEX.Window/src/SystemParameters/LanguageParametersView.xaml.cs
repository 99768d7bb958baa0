/*
 * Fills a combo box with the language packs found by LangManager, sorted by display name, and
 * records the chosen pack's ID as a draft instead of applying it. Refilling the list is shielded
 * by _Suppress so programmatic selection never counts as a choice. The pack ID is looked up by
 * index in _Languages, and CaptureDraft reports it only while the session is open and only if it
 * differs from the starting language.
 */
using System;
using System.Linq;
using TELVIBEX.Common;
using System.Windows.Controls;
using WpfUserControl = System.Windows.Controls.UserControl;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// 语言参数子页：选择当前使用的语言。
///
/// 语言包清单经 <see cref="LangManager"/> 动态扫描，下拉列表不写死任何名称；
/// 展示名与语言包 ID 均取自语言包本身，因此新增语言包无需修改程序。
///
/// 所选语言只记为草稿，经 <see cref="CaptureDraft"/> 交给调用方。
/// </summary>
public partial class LanguageParametersView : WpfUserControl
{
    /// <summary>
    /// Set while the list is refilled so programmatic selection is not recorded as an operator
    /// choice.
    /// </summary>
    private bool _Suppress;

    /// <summary>打开本页时的初始语言。</summary>
    private readonly string _originalLanguage;

    /// <summary>用户已选择但尚未保存的语言；<c>null</c> 为没有相对初始的改动。</summary>
    private string? _pendingLanguage;

    /// <summary>会话结束标志：置位后不再响应选择，也不再交出草稿。</summary>
    private bool _closed;

    /// <remarks>
    /// 同时携带展示名与语言包 ID，按下标取得 ID，因此改名不会改变语言包身份。
    /// </remarks>
    private (string DisplayName, string Id)[] _Languages = Array.Empty<(string, string)>();

    public LanguageParametersView() : this(AppPreferences.Instance.Language)
    {
    }

    internal LanguageParametersView(string language)
    {
        _originalLanguage = language;
        InitializeComponent();
        ReloadLanguageList();
    }

    /// <summary>
    /// Returns null once closed, when nothing was chosen, or when the choice matches the starting
    /// language ignoring case, so reselecting the original counts as no change.
    /// </summary>
    internal string? CaptureDraft() => !_closed && !string.Equals(_pendingLanguage, _originalLanguage, StringComparison.OrdinalIgnoreCase)
        ? _pendingLanguage : null;

    /// <summary>会话结束时丢弃尚未保存的选择。</summary>
    internal void DiscardPending()
    {
        _closed = true;
        _pendingLanguage = null;
    }

    /// <summary>
    /// 重新扫描语言包并（重新）填充下拉列表。
    /// </summary>
    private void ReloadLanguageList()
    {
        LangManager.RefreshAvailablePacks();
        // 展示名取自语言包，按展示名排序。
        _Languages = LangManager.AvailablePacks
            .Select(p => (p.DisplayName, p.Id))
            .OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        _Suppress = true;
        LanguageComboBox.Items.Clear();
        foreach (var (text, _) in _Languages)
            LanguageComboBox.Items.Add(new ComboBoxItem { Content = text });

        // A pending choice wins over the starting language; if both are blank, the active pack is
        // selected.
        string? current = _pendingLanguage ?? _originalLanguage;
        if (string.IsNullOrWhiteSpace(current)) current = LangManager.CurrentPackId;
        // With no matching ID the first entry is shown, and because _Suppress is still set this
        // does not become a pending change.
        int sel = 0;
        for (int i = 0; i < _Languages.Length; i++)
        {
            // 语言包 ID 大小写无关地匹配当前语言。
            if (string.Equals(_Languages[i].Id, current, StringComparison.OrdinalIgnoreCase))
            {
                sel = i;
                break;
            }
        }
        // With no packs nothing is selected, and the combo box stays empty.
        if (_Languages.Length > 0) LanguageComboBox.SelectedIndex = sel;
        _Suppress = false;
    }

    private void LanguageComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_Suppress || _closed) return;

        int sel = LanguageComboBox.SelectedIndex;
        // SelectedIndex is -1 while Items.Clear runs or when nothing is selected.
        if (sel < 0 || sel >= _Languages.Length) return;

        // 保存的是对应语言包的稳定 ID，而非下标。
        _pendingLanguage = _Languages[sel].Id;
    }
}
