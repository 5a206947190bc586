/*
 * Provides a small MVVM layer. DelegateCommand turns an action and an optional predicate into an
 * ICommand, and VpnloginModelBase raises PropertyChanged only when a setter actually changes its
 * field. VpnloginModel builds on both with user name and password properties and a command that
 * sets the user name to a fixed string. After running, that command announces a can-execute change
 * so bound controls disable it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Input;

namespace GaldaRia
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _executeAction;
        private readonly Func<object, bool> _canExecuteAction;

        public DelegateCommand(Action<object> executeAction, Func<object, bool> canExecuteAction)
        {
            _executeAction = executeAction;
            _canExecuteAction = canExecuteAction;
        }

        public void Execute(object parameter)
        {
            _executeAction(parameter);
        }

        public bool CanExecute(object parameter)
        {
            // A null predicate means the command can always run.
            return _canExecuteAction == null ? true : _canExecuteAction(parameter);
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Nothing raises this event on its own, so callers must invoke it after a change that
        /// affects CanExecute. The handler is copied first so that an unsubscribe in between cannot
        /// leave a null call.
        /// </summary>
        public void InvokeCanExecuteChanged()
        {
            EventHandler handler = this.CanExecuteChanged;
            if(handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    // https://codereview.stackexchange.com/questions/17808/is-notifypropertychangedbase-advised-for-mvvm
    public abstract class VpnloginModelBase: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the value is equal under the default comparer.
        /// CallerMemberName fills in the calling property's name, so setting Username raises
        /// "Username".
        /// </summary>
        protected bool SetProperty<T>(
            ref T field,
            T newValue,
            [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, newValue))
            {
                field = newValue;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }
    }

    public class VpnloginModel: VpnloginModelBase
    {
        private readonly DelegateCommand _changeNameCommand;
        public ICommand ChangeNameCommand => _changeNameCommand;
        // Backing field for property
        private string _username;

        // Properties
        public string Username
        {
            get { return _username; }
            set { SetProperty(ref _username, value); }
        }

        
        private string _password;

        // Properties
        public string Password
        {
            get { return _password; }
            set { SetProperty(ref _password, value); }
        }

        public VpnloginModel()
        {
            _changeNameCommand = new DelegateCommand(OnChangeName, CanChangeName);
        }

        private void OnChangeName(object commandParameter)
        {
            Username = "Walter";
            // Username now equals the fixed string, so CanChangeName returns false and bound
            // controls re-query and disable the command.
            _changeNameCommand.InvokeCanExecuteChanged();
        }

        private bool CanChangeName(object commandParameter)
        {
            return Username != "Walter";
        }
    }
}
