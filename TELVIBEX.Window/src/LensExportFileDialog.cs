/*
 * Shared rules for saving lens exports: a save dialog offering two formats, a mapping from the
 * chosen path and format to the final path, and a replace prompt when that path differs from the
 * one picked. The pieces fit a sequence: Create the dialog, show it, pass its FileName and
 * FilterIndex to ResolvePath, then call ConfirmChangedTarget with the chosen and resolved paths.
 * LensPackageFileFormat holds the extensions and the checks for archive and import paths.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace TELVIBEX.Window;

/// <summary>
/// 镜头档导出对话框的共享约定：统一的筛选器、默认扩展名和路径解析规则。
/// </summary>
internal static class LensExportFileDialog
{
    /// <summary>
    /// Two filter entries: index 1 is the lens package and index 2 the zip, matching ResolvePath's
    /// format values.
    /// </summary>
    internal const string Filter = "SOLROVIA 镜头包 (*.xdlens;*.xd3dlens)|*.xdlens;*.xd3dlens|MM3D 原生文件集 (*.zip)|*.zip";

    /// <summary>
    /// OverwritePrompt covers only the name typed in the dialog; ResolvePath may change the
    /// extension, which ConfirmChangedTarget covers.
    /// </summary>
    internal static SaveFileDialog Create(string title, string name) => new()
    {
        Title = title,
        Filter = Filter,
        FilterIndex = 1,
        DefaultExt = LensPackageFileFormat.PreferredExtension,
        AddExtension = true,
        OverwritePrompt = true,
        CheckPathExists = true,
        FileName = name,
    };

    /// <summary>
    /// Format 1 keeps either package extension and otherwise replaces it, so "a.zip" becomes
    /// "a.xdlens"; format 2 always yields ".zip"; a blank path or any other format throws.
    /// </summary>
    internal static string ResolvePath(string path, int format)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        return format switch
        {
            1 => LensPackageFileFormat.IsArchivePath(full)
                ? full
                : Path.ChangeExtension(full, LensPackageFileFormat.PreferredExtension),
            2 => Path.ChangeExtension(full, ".zip"),
            _ => throw new ArgumentOutOfRangeException(nameof(format), "请选择镜头导出格式。"),
        };
    }

    /// <summary>
    /// True when the resolved path equals the chosen one ignoring case, since the dialog already
    /// asked, or when no file exists there; otherwise the user decides.
    /// </summary>
    internal static bool ConfirmChangedTarget(System.Windows.Window owner, string chosen, string resolved) =>
        string.Equals(Path.GetFullPath(chosen), resolved, StringComparison.OrdinalIgnoreCase)
        || !File.Exists(resolved)
        || System.Windows.MessageBox.Show(
            owner,
            "文件已存在，是否替换？\n" + resolved,
            "导出镜头档",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
}

/// <summary>
/// 镜头包主扩展名、旧扩展名与单镜头文件的判别。
/// </summary>
internal static class LensPackageFileFormat
{
    internal const string PreferredExtension = ".xdlens";
    internal const string LegacyExtension = ".xd3dlens";
    internal const string SingleLensExtension = ".lens";
    /// <summary>
    /// Expands to "*.xdlens;*.xd3dlens"; ImportPattern adds "*.lens".
    /// </summary>
    internal const string ArchivePattern = "*" + PreferredExtension + ";*" + LegacyExtension;
    internal const string ImportPattern = ArchivePattern + ";*" + SingleLensExtension;

    /// <summary>
    /// Matches either package extension ignoring case; a path without an extension matches neither.
    /// </summary>
    internal static bool IsArchivePath(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, PreferredExtension, StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, LegacyExtension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts package archives and single-lens files.
    /// </summary>
    internal static bool IsSupportedImportPath(string path) =>
        IsArchivePath(path) || string.Equals(Path.GetExtension(path), SingleLensExtension, StringComparison.OrdinalIgnoreCase);
}
