using System.Windows.Input;

namespace ARModLauncher.ViewModels;

/// <summary>
/// A command running an action, or an asynchronous one; while an asynchronous run is under way the command cannot be
/// executed again.
/// </summary>
public class ActionCommand : ICommand
{
    private readonly Func<Task> _action;
    private bool _isExecuting;

    public event EventHandler? CanExecuteChanged;

    public ActionCommand(Action action) : this(() =>
    {
        action();
        return Task.CompletedTask;
    })
    {
    }

    public ActionCommand(Func<Task> action)
    {
        _action = action;
    }

    public bool CanExecute(object? parameter) => DoCanExecute(parameter!);

    public void Execute(object? parameter) => DoExecute(parameter!);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    protected virtual bool DoCanExecute(object parameter) => !_isExecuting;

    /// <summary>
    /// Starts the action; an exception it throws reaches the dispatcher's unhandled-exception handler.
    /// </summary>
    protected virtual async void DoExecute(object parameter)
    {
        _isExecuting = true;
        RaiseCanExecuteChanged();
        try
        {
            await _action();
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }
}
