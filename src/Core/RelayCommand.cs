/*
 * Wraps a delegate as a WPF command: Execute hands the command parameter straight to the stored
 * action, and CanExecute never refuses.
 */
using System;
using System.Windows.Input;

namespace ToolBox.Core
{
    /// <summary>
    /// An ICommand that runs an action and can always execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        readonly Action<object> execute;

        public RelayCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Handlers are dropped and the event is never raised, since CanExecute is fixed at true
        /// and has no change to report.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
