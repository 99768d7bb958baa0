/*
 * Two pickers, each shown over an optional owner window: an auto-text history record path, and a
 * day count.
 */
using System.Windows;

namespace TELVIBEX.Interaction.Dialogs;

interface IAutoTextHistoryDialogs
{
    string? PickRecordPath(Window? owner, string path);
    int? PickDays(Window? owner, int days);
}
