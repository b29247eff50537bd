/*
 * Two ICommand implementations wrap delegates: one ignores the command parameter, and the other
 * requires a parameter of type T and passes it to its delegates.
 */
using System.Windows.Input;

namespace TordaVel.UI.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action execute;
    private readonly Func<bool>? canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
        => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
        => execute();

    /// <summary>
    /// Nothing raises CanExecuteChanged automatically. Owners call this after the state read by
    /// canExecute changes, so bound controls query it again.
    /// </summary>
    public void NotifyCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> execute;
    private readonly Predicate<T>? canExecute;

    public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A null or wrongly typed parameter makes the command unavailable, and Execute then does
    /// nothing.
    /// </summary>
    public bool CanExecute(object? parameter)
        => parameter is T typed && (canExecute?.Invoke(typed) ?? true);

    public void Execute(object? parameter)
    {
        if (parameter is T typed && CanExecute(typed))
        {
            execute(typed);
        }
    }

    public void NotifyCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
