/*
 * Settings dialog whose panel binds directly to the caller's ZAxisConfig, so edits change that
 * object in place. Validation, JSON export and import, and reset to defaults all work on the same
 * instance. Import and reset copy values into it through CopyProperties instead of replacing it.
 * Outcomes are reported through localized TaskDialog messages, and file errors are caught and
 * shown rather than thrown.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using TELVIBEX.Core.ZAxis;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ZAxis;

/// <summary>
/// ZAxis 配置项编辑窗口 ------ 全量参数可调，含参数验证。
/// </summary>
public partial class ZAxisSettingsDialog : Dialog
{
    private readonly ZAxisConfig _config;

    public ZAxisSettingsDialog(ZAxisConfig config) : base(owner: null)
    {
        InitializeComponent();

        _config = config ?? throw new ArgumentNullException(nameof(config));
        // Only the settings panel gets the config as its DataContext, not the whole window.
        SettingsPanel.DataContext = _config;

        // 关闭前清焦点，确保 TextBox 提交绑定
        this.Closing += (_, _) =>
        {
            Keyboard.ClearFocus();
        };
    }

    // ============================================================
    // 标题栏按钮
    // ============================================================

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Clears focus before Close is called, matching what the Closing handler does for every
        // other way of closing.
        Keyboard.ClearFocus();
        Close();
    }

    /// <summary>
    /// 参数验证按钮 —— 调用 ZAxisConfig.Validate()，显示违规参数列表。
    /// </summary>
    private void Validate_Click(object sender, RoutedEventArgs e)
    {
        // Validate returns violation messages, and an empty collection means the config passed.
        var violations = _config.Validate();
        if (violations.Count == 0)
        {
            TaskDialog.ShowMessage(
                owner: this,
                title: Tr.T("ZAxisSet_ValidationPassTitle"),
                message: Tr.T("ZAxisSet_ValidationPassBody"),
                caption: Tr.T("ZAxis_ParamValidation"),
                buttons: TaskDialogCommonButtons.OK,
                icon: TaskDialogIcon.Information);
        }
        else
        {
            // Example: violations A and B are joined as A, then a newline and B with a bullet; the
            // prefix below adds the first bullet before A.
            var bullets = string.Join("\n• ", violations);
            TaskDialog.ShowMessage(
                owner: this,
                title: Tr.T("ZAxisSet_ValidationFailTitle"),
                message: string.Format(Tr.T("ZAxisSet_ValidationFailBody"), violations.Count,
                    "\n\n• " + bullets),
                caption: Tr.T("ZAxis_ParamValidation"),
                buttons: TaskDialogCommonButtons.OK,
                icon: TaskDialogIcon.Warning);
        }
    }

    // ============================================================
    // 配置文件导入 / 导出 / 恢复默认
    // ============================================================

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name appends the current local time, as yyyyMMdd-HHmm, to the
        // localized base name.
        var dlg = new SaveFileDialog
        {
            Filter = $"{Tr.T("ZAxisSet_ConfigFilter")}|*.json|{Tr.T("ZAxisSet_AllFiles")}|*.*",
            FileName = $"{Tr.T("ZAxisSet_ConfigFileName")}-{DateTime.Now:yyyyMMdd-HHmm}.json",
            DefaultExt = "json",
        };

        // Closing the save dialog without choosing a file returns before anything is written.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
            // Any serialization or file-system error lands in the catch below and is shown as an
            // error message.
            File.WriteAllText(dlg.FileName, json);

            TaskDialog.ShowMessage(
                owner: this,
                title: Tr.T("ZAxisSet_ExportOkTitle"),
                message: string.Format(Tr.T("ZAxisSet_ExportOkBody"), "\n" + dlg.FileName),
                caption: Tr.T("ZAxisSet_ExportTitle"),
                buttons: TaskDialogCommonButtons.OK,
                icon: TaskDialogIcon.Information);
        }
        catch (Exception ex)
        {
            TaskDialog.ShowMessage(
                owner: this,
                title: Tr.T("ZAxisSet_ExportFailTitle"),
                message: ex.Message,
                caption: Tr.T("ZAxisSet_ExportTitle"),
                buttons: TaskDialogCommonButtons.OK,
                icon: TaskDialogIcon.Error);
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = $"{Tr.T("ZAxisSet_ConfigFilter")}|*.json|{Tr.T("ZAxisSet_AllFiles")}|*.*",
        };

        if (dlg.ShowDialog(this) != true) return;

        // 导入覆盖前需用户确认（当前 _config 为生效配置）。
        var confirm = TaskDialog.ShowMessage(
            owner: this,
            title: Tr.T("ZAxisSet_ImportConfirmTitle"),
            message: string.Format(Tr.T("ZAxisSet_ImportConfirmBody"), "\n" + dlg.FileName + "\n\n"),
            caption: Tr.T("ZAxisSet_ImportTitle"),
            buttons: TaskDialogCommonButtons.OK | TaskDialogCommonButtons.Cancel,
            icon: TaskDialogIcon.Warning);
        // Nothing is read until the user confirms, so cancelling either dialog leaves the config
        // untouched.
        if (confirm != TaskDialogResults.OK) return;

        try
        {
            var json = File.ReadAllText(dlg.FileName);
            // Property names match case-insensitively. Properties absent from the file keep the
            // values the new object was created with, and those are then copied over the current
            // config too.
            var loaded = JsonSerializer.Deserialize<ZAxisConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });

            // A file containing the JSON literal null deserializes to null without throwing;
            // malformed JSON throws and reaches the catch.
            if (loaded is null)
            {
                TaskDialog.ShowMessage(
                    owner: this,
                    title: Tr.T("ZAxisSet_ImportFailTitle"),
                    message: Tr.T("ZAxisSet_ImportParseFail"),
                    caption: Tr.T("ZAxisSet_ImportTitle"),
                    buttons: TaskDialogCommonButtons.OK,
                    icon: TaskDialogIcon.Error);
                return;
            }

            // 覆盖当前配置（通过属性赋值，保持绑定）
            CopyProperties(loaded, _config);

            TaskDialog.ShowMessage(
                owner: this,
                title: Tr.T("ZAxisSet_ImportOkTitle"),
                message: Tr.T("ZAxisSet_ImportOkBody"),
                caption: Tr.T("ZAxisSet_ImportTitle"),
                buttons: TaskDialogCommonButtons.OK,
                icon: TaskDialogIcon.Information);
        }
        catch (Exception ex)
        {
            TaskDialog.ShowMessage(
                owner: this,
                title: Tr.T("ZAxisSet_ImportFailTitle"),
                message: ex.Message,
                caption: Tr.T("ZAxisSet_ImportTitle"),
                buttons: TaskDialogCommonButtons.OK,
                icon: TaskDialogIcon.Error);
        }
    }

    private void ResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        var result = TaskDialog.ShowMessage(
            owner: this,
            title: Tr.T("ZAxisSet_RestoreTitle"),
            message: Tr.T("ZAxisSet_RestoreBody"),
            caption: Tr.T("ZAxisSet_RestoreTitle"),
            buttons: TaskDialogCommonButtons.OK | TaskDialogCommonButtons.Cancel,
            icon: TaskDialogIcon.Warning);

        if (result != TaskDialogResults.OK) return;

        // 用默认值创建一个新配置，然后复制属性
        var defaults = new ZAxisConfig();
        CopyProperties(defaults, _config);
    }
    private static void CopyProperties(ZAxisConfig src, ZAxisConfig dst)
    {
        // Together, these filters leave dst's inherited, indexed, read-only and JsonIgnore
        // properties unchanged.
        foreach (var prop in typeof(ZAxisConfig).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanRead || !prop.CanWrite) continue;
            if (prop.GetIndexParameters().Length > 0) continue;

            // 跳过被 JsonIgnore 标记的属性
            if (prop.GetCustomAttribute<JsonIgnoreAttribute>() is not null) continue;

            // 只复制本类型自身定义的属性，跳过父类属性
            if (prop.DeclaringType != typeof(ZAxisConfig)) continue;
            try
            {
                // A getter or setter that throws skips only that property, so dst can end up
                // partly updated without any message.
                prop.SetValue(dst, prop.GetValue(src));
            }
            catch
            {
                // 忽略复制失败（如只读属性或类型不匹配）
            }
        }
    }
}
