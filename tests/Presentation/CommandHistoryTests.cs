/*
 * Checks that the recent-command list keeps only commands tracked in history, newest first, with
 * repeats folded into one entry, whether a command runs directly or through ICommand.
 */
using System.Linq;
using System.Windows.Input;
using TELVIBEX.Presentation;
using Xunit;

namespace TELVIBEX.Tests.Presentation;

// The viewport menu offers to repeat the commands run last (CommandHistory.GetRecent(2)).
public class CommandHistoryTests
{
    [Fact]
    public void RepeatListHoldsTrackedCommandsNewestFirstAndOnce()
    {
        var scale = new ActionCommand<string>(_ => { }) { Header = p => "Scale " + p };
        var untracked = new ActionCommand(() => { }) { TrackInHistory = false };
        ICommand fromMenu = scale;

        scale.Execute("x");
        fromMenu.Execute("y");
        untracked.Execute();
        scale.Execute("x");

        // Running "x" again moves it ahead of "y" without adding a second entry, and the untracked
        // command leaves no entry.
        Assert.Equal(new[] { "Scale x", "Scale y" }, CommandHistory.GetRecent(2).Select(e => e.Label));
    }
}
