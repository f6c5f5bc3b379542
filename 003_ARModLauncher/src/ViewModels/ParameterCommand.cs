using System.Windows.Input;

namespace ARModLauncher.ViewModels;

/// <summary>
/// A command taking a parameter of type <typeparamref name="T"/>. With <see cref="NullableMode.DisallowNull"/> a null
/// or mistyped parameter makes it not executable; <see cref="SetCanExecute"/> can switch it off as a whole.
/// </summary>
public class ParameterCommand<T> : ICommand
{
    private readonly Func<T, Task> _action;
    private readonly NullableMode _nullableMode;
    private bool _canExecute = true;
    private bool _isExecuting;

    public event EventHandler? CanExecuteChanged;

    public ParameterCommand(Action<T> action) : this(parameter =>
    {
        action(parameter);
        return Task.CompletedTask;
    }, NullableMode.DisallowNull)
    {
    }

    public ParameterCommand(Func<T, Task> action, NullableMode nullableMode)
    {
        _action = action;
        _nullableMode = nullableMode;
    }

    public void SetCanExecute(bool canExecute)
    {
        _canExecute = canExecute;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool CanExecute(object? parameter)
    {
        if (!_canExecute || _isExecuting)
        {
            return false;
        }

        return _nullableMode != NullableMode.DisallowNull || parameter is T;
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _isExecuting = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            await _action((T)parameter!);
        }
        finally
        {
            _isExecuting = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
