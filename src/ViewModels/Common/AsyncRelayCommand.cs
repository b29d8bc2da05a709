using System.Windows.Input;

namespace MitaRix.DesktopPos.ViewModels.Common;

/// <summary>
/// Command over an asynchronous action, with or without the command parameter. The actions catch
/// their own errors and report them through the view model.
/// </summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;

    public AsyncRelayCommand(Func<Task> execute) : this(_ => execute())
    {
    }

    public AsyncRelayCommand(Func<object?, Task> execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public async void Execute(object? parameter) => await _execute(parameter);
}
