/*
 * Adapts an activity button to the ICommand interface so XAML can bind to it. Setting the button
 * subscribes to its PropertyChanged event. Each "CanActivate" change recomputes a cached result,
 * and CanExecuteChanged is raised only when that result flips. Execute checks CanActivate again
 * before calling Activate, and Dispose detaches the handler from the button.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui
{
    /// <summary>
    /// Wrapper for an activity button with <see cref="ICommand"/> interface implementation
    /// to allow accessing the Activity Buttons from the XAML layout
    /// </summary>
    public sealed class SystrayActivityButtonCommand : ICommand, IDisposable
    {
        private bool _disposed = false;
        private IActivityButton _button;
        /// <summary>
        /// Last CanExecute result that was reported; it starts false, so a button that can already
        /// activate raises CanExecuteChanged once, during construction.
        /// </summary>
        private bool _canExecuteButton = false;

        /// <summary>
        /// Creates an instance of the command
        /// </summary>
        /// <param name="button">The button to activate when this command gets executed</param>
        public SystrayActivityButtonCommand(IActivityButton button)
        {
            Button = button;
        }
        
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Swapping buttons moves the PropertyChanged subscription from the old instance to the new
        /// one, so only the current button drives notifications; assigning the same instance does
        /// nothing.
        /// </summary>
        private IActivityButton Button
        {
            get { return _button; }
            set
            {
                if (_button != value)
                {
                    if (_button != null)
                    {
                        _button.PropertyChanged -= ButtonOnPropertyChanged;
                    }
                    _button = value;
                    if (_button != null)
                    {
                        _button.PropertyChanged += ButtonOnPropertyChanged;
                    }
                    // A null button gives false here.
                    CanExecuteButton = CanExecute(null);
                }
            }
        }

        private bool CanExecuteButton
        {
            set
            {
                // Comparing with the cache means listeners hear only real transitions: true then
                // true raises nothing.
                if (_canExecuteButton != value)
                {
                    _canExecuteButton = value;
                    var handler = CanExecuteChanged;
                    handler?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void ButtonOnPropertyChanged(Object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs != null)
            {
                // Only CanActivate affects whether the command can run; other property changes are
                // ignored.
                if (propertyChangedEventArgs.PropertyName == "CanActivate")
                {
                    CanExecuteButton = CanExecute(null);
                }
            }
        }

        public bool CanExecute(Object parameter)
        {
            return Button != null && Button.CanActivate;
        }

        public void Execute(Object parameter)
        {
            // Checked again because Execute can be called without a preceding CanExecute call.
            if (Button != null && Button.CanActivate)
            {
                Button.Activate();
            }
        }
        
        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(Boolean disposing)
        {
            // A second Dispose call returns here without touching the button again.
            if (_disposed)
            {
                return;
            }
            
            if (disposing)
            {
                if (_button != null)
                {
                    _button.PropertyChanged -= ButtonOnPropertyChanged;
                }
            }
            
            _disposed = true;
        }
        #endregion
    }
}
