using System;
using System.Windows.Input;

namespace DataManagerMain.MVVM
{
    /// <summary>
    /// Public class for a Button command.
    /// </summary>
    public class ActionCommand : ICommand
    {
        #region private fields
        private readonly Action<object> executeHandler;
        private readonly Func<object,bool> canExecuteHandler;
        #endregion

        #region c'tors
        /// <summary>
        /// Primary Constructor
        /// </summary>
        /// <param name="execute"></param>
        /// <param name="canExecute"></param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public ActionCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            // Only execute is required; a null canExecute means always executable.
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            executeHandler = execute;
            canExecuteHandler = canExecute;
        }
#endregion 

        #region ICommand implementation
        /// <summary>
        /// Event that signals that the command state has changed.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Handlers go to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its
            // own input events. There is no way here to raise the change by hand.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="parameter">Not used.</param>
        public void Execute(object parameter)
        {
            executeHandler(parameter);
        }

        /// <summary>
        /// Indicates whether the command is executable.
        /// </summary>
        /// <param name="parameter">Not used.</param>
        /// <returns>true if the command is executable, false otherwise.</returns>
        public bool CanExecute(object parameter)
        {
            // With no canExecute handler the command is always enabled, whatever the parameter.
            return (canExecuteHandler == null) ? true : canExecuteHandler(parameter);
        }
#endregion
    }
}
