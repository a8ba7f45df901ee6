/*
 * Adapts plain delegates to WPF's ICommand so that views can bind controls to actions. Both
 * variants re-query CanExecute whenever WPF's CommandManager raises RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace ObteRo.Commands;

public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        this._execute = execute ?? throw new ArgumentNullException(nameof(execute));
        this._canExecute = canExecute;
    }

    /// <summary>
    /// With no predicate the command is always enabled, and the parameter is ignored either way.
    /// </summary>
    public bool CanExecute(object parameter) => this._canExecute?.Invoke() ?? true;
    public void Execute(object parameter) => this._execute();
    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}

public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;

    public RelayCommand(Action<T> execute)
    {
        this._execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    /// <summary>
    /// Always enabled. The parameter is passed on to the action as T.
    /// </summary>
    public bool CanExecute(object parameter) => true;
    /// <summary>
    /// If the parameter is of another type, the cast throws InvalidCastException. If T is a
    /// non-nullable value type and the parameter is null, it throws NullReferenceException.
    /// </summary>
    public void Execute(object parameter) => this._execute((T)parameter);
    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
