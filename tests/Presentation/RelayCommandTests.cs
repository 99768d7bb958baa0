using System.Windows.Input;
using TELVIBEX.Presentation;
using Xunit;

namespace TELVIBEX.Tests.Presentation;

// Menus and buttons reach a typed command through ICommand with their CommandParameter, which
// XAML passes as a string.
public class RelayCommandTests
{
    [Fact]
    public void TypedCommandReadsStringParameterAsEnumAndRefusesNull()
    {
        DayOfWeek? ran = null;
        ICommand command = new RelayCommand<DayOfWeek>(day => ran = day, day => day != DayOfWeek.Sunday);

        Assert.False(command.CanExecute(null));
        Assert.False(command.CanExecute("Sunday"));
        Assert.True(command.CanExecute("Friday"));
        command.Execute("Friday");
        Assert.Equal(DayOfWeek.Friday, ran);
    }
}
