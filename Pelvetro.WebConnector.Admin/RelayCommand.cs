/*
 * Adapts delegates to WPF's ICommand. The non-generic command runs a parameterless action and asks
 * an optional predicate whether it may run. The generic one casts the command parameter to T and
 * always reports itself executable. Both pass CanExecuteChanged subscriptions on to
 * CommandManager.RequerySuggested, so WPF re-evaluates CanExecute on its own requery passes rather
 * than on a signal from the command.
 */
using System;
using System.Windows.Input;

namespace Pelvetro.WebConnector.Admin
{
    /// <summary>
    /// Command that runs an action; CanExecute asks the optional function, and WPF requeries it
    /// through CommandManager.RequerySuggested.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        /// <summary>
        /// A null predicate makes the command always executable; see CanExecute.
        /// </summary>
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute)
            : this(execute, null)
        { }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // The parameter is ignored, and with no predicate the result is true.
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// Command that runs an action on its parameter.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The parameter is cast directly. A parameter of another type throws
            // InvalidCastException, and a null parameter with a value-type T throws
            // NullReferenceException.
            _execute((T)parameter);
        }
    }
}
