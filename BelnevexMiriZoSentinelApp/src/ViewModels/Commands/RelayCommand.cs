#region Information

// The RelayCommand classes let the use of commands in WPF, even if the commands are not a dependency property.

#endregion

using System;
using System.Windows.Input;

namespace Belnevex.MiriZo.Sentinel.App.ViewModels.Commands
{
    /// <summary>
    /// A command whose sole purpose is to relay its functionality to other objects by invoking delegates.  
    /// The default return value for the CanExecute method is 'true'.
    /// </summary>
    /// <typeparam name="T">Parameter of hanlder.</typeparam>
    internal class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        private readonly Predicate<T> _canExecute;
          
        /// <summary>
        /// Creates new command that can always execute.
        /// </summary>
        /// <param name="execute">Command execution logic.</param>
        public RelayCommand(Action<T> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        /// <param name="canExecute">The execution status logic (when to disable or enable command).</param>
        /// <exception cref="System.ArgumentNullException">Parameter execute can not be null.</exception>
        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            if (execute == null) {
                throw new ArgumentNullException("execute");
            }
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Implements ICommand.CanExecute;
        /// </summary>
        /// <param name="parameter">Command parameter.</param>
        /// <returns>Indicates whether the command should be executed or not.</returns>
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute((T)parameter);
        }

        /// <summary>
        /// Notifies whenever execution status is changed.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                if (_canExecute != null) {
                    CommandManager.RequerySuggested += value;
                }
            }
            remove
            {
                if (_canExecute != null) {
                    CommandManager.RequerySuggested -= value;
                }
            }
        }

        /// <summary>
        /// Implements ICommand.Execute;
        /// </summary>
        /// <param name="parameter">Command parameter.</param>
        public void Execute(object parameter)
        {
            this._execute((T)parameter);
        }
    }
}
