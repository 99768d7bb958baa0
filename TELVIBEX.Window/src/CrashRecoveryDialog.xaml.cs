/*
 * Code-behind for a localized dialog that lists crash-recovery candidates and records the user's
 * choice. Each candidate becomes a display row bound through DataContext. Each button sets Choice
 * and then DialogResult, which closes the modal dialog; RestoreAll and DiscardAll yield true,
 * while Later yields false.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using TELVIBEX.Interaction;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class CrashRecoveryDialog
{
    public CrashRecoveryChoice Choice { get; private set; }

    public CrashRecoveryDialog(IReadOnlyList<RecoveryCandidate> candidates)
    {
        InitializeComponent();
        Title = Tr.T("Recovery_Title");
        HeadingText.Text = Tr.T("Recovery_Heading");
        ExplanationText.Text = Tr.T("Recovery_Explanation");
        RestoreButton.Content = Tr.T("Recovery_RestoreAll");
        DiscardButton.Content = Tr.T("Recovery_DiscardAll");
        LaterButton.Content = Tr.T("Recovery_Later");
        // ToArray builds the rows once, so later changes to the candidate list are not shown.
        DataContext = candidates.Select(candidate => new RecoveryRow(candidate)).ToArray();
    }

    private void RestoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        Choice = CrashRecoveryChoice.RestoreAll;
        DialogResult = true;
    }

    private void DiscardButton_OnClick(object sender, RoutedEventArgs e)
    {
        Choice = CrashRecoveryChoice.DiscardAll;
        DialogResult = true;
    }

    private void LaterButton_OnClick(object sender, RoutedEventArgs e)
    {
        Choice = CrashRecoveryChoice.Later;
        // Callers must read Choice to tell Later apart, since DialogResult alone is false here.
        DialogResult = false;
    }

    private sealed class RecoveryRow
    {
        public string DisplayName { get; }
        public string OriginalPath { get; }
        public string SavedAt { get; }

        public RecoveryRow(RecoveryCandidate candidate)
        {
            // A blank path shows a localized placeholder; otherwise only the file name is shown,
            // e.g. "C:\docs\report.txt" becomes "report.txt".
            DisplayName = string.IsNullOrWhiteSpace(candidate.OriginalFilePath)
                ? Tr.T("Recovery_UnnamedDocument")
                : Path.GetFileName(candidate.OriginalFilePath);
            OriginalPath = string.IsNullOrWhiteSpace(candidate.OriginalFilePath)
                ? Tr.T("Recovery_NoOriginalPath")
                : candidate.OriginalFilePath;
            // The localized text is used as a format string with {0}, filled with the UTC save
            // time converted to local time in the current culture's short date and time ("g").
            SavedAt = string.Format(
                Tr.T("Recovery_SavedAt"),
                candidate.SavedAtUtc.LocalDateTime.ToString("g"));
        }
    }
}
