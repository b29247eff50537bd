/*
 * Wraps an asynchronous delegate as a command that refuses to start again while an earlier run is
 * still awaiting. The busy flag is set before the await and cleared in finally. CanExecuteChanged
 * is raised on both changes, so bound controls disable and then re-enable.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TordaVel.UI.ViewModels;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> execute;
    private readonly Func<bool>? canExecute;
    private bool isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate only the busy flag decides.
    /// </summary>
    public bool CanExecute(object? parameter) => !isExecuting && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            isExecuting = true;
            NotifyCanExecuteChanged();
            // ConfigureAwait(true) resumes on the captured context, so the finally block raises
            // the event on that same thread.
            await execute().ConfigureAwait(true);
        }
        finally
        {
            isExecuting = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
