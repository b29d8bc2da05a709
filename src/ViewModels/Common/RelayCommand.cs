using System.Windows.Input;

namespace MitaRix.DesktopPos.ViewModels.Common;

/// <summary>
/// Command over a synchronous action, with or without the command parameter.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action execute) : this(_ => execute())
    {
    }

    public RelayCommand(Action<object?> execute)
    {
        _execute = execute;
    }

    // The commands are always available, so CanExecute never changes.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
