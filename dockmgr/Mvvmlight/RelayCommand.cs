/*
 * Wraps a method taking one object parameter as a command; subscribing to CanExecuteChanged
 * subscribes to CommandManager.RequerySuggested instead.
 */
using System;
using System.Windows.Input;

namespace DockManger.Mvvmlight
{
    /// <summary>
    /// A command that runs the given method with the command parameter.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;

        public RelayCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Always true, so controls bound to this command are never disabled by it.
        /// </summary>
        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute(parameter);
    }
}
