using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Base of the view models: change notification, the visible / selected / enabled flags, the
    /// activation and modified states, removal marking and the dispose pattern.
    /// </summary>
    public abstract class BaseViewModel : IViewModel, IDisposable
    {
        /// <summary>
        /// A new view model is visible and enabled, but not selected.
        /// </summary>
        private bool _isVisible = true;
        private bool _isSelected;
        private bool _isEnabled = true;
        private bool _isModified;
        private bool _isRemoved;
        private bool _disposed;

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual string ObjectId { get; set; }

        /// <summary>
        /// A plain flag that raises no change notification.
        /// </summary>
        public bool IsStale { get; set; }

        public bool IsRemoved => _isRemoved;

        /// <summary>
        /// Marks the view model as removed; lists watching IsRemoved take it out.
        /// </summary>
        public void SetIsRemoved()
        {
            // One-way: nothing in this class clears the removed mark.
            Set(ref _isRemoved, true, nameof(IsRemoved));
        }

        public virtual bool IsVisible
        {
            get => _isVisible;
            set => Set(ref _isVisible, value);
        }

        public void Show() => IsVisible = true;

        public void Hide() => IsVisible = false;

        public virtual bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        public virtual bool IsEnabled
        {
            get => _isEnabled;
            set => Set(ref _isEnabled, value);
        }

        public virtual bool HaveToolTip => false;

        public bool IsActivated { get; private set; }

        /// <summary>
        /// Set by view models that load data, so changes made while loading do not count as
        /// modifications.
        /// </summary>
        public bool IsInitialized { get; protected set; }

        public void Activated()
        {
            // Repeated calls do nothing. IsActivated is raised before OnActivated runs.
            if (IsActivated)
                return;
            IsActivated = true;
            OnPropertyChanged(nameof(IsActivated));
            OnActivated();
        }

        public void Deactivated()
        {
            if (!IsActivated)
                return;
            IsActivated = false;
            OnPropertyChanged(nameof(IsActivated));
            OnDeactivated();
        }

        protected virtual void OnActivated()
        {
        }

        protected virtual void OnDeactivated()
        {
        }

        public bool IsModified => _isModified;

        public void SetModified(bool modified = true)
        {
            // OnModified runs only when the flag changes to true. Clearing the flag, or setting
            // true again, does not call it.
            if (Set(ref _isModified, modified, nameof(IsModified)) && modified)
                OnModified();
        }

        public void SetModifiedIfInitialized()
        {
            // Does nothing until IsInitialized is set.
            if (IsInitialized)
                SetModified();
        }

        protected virtual void OnModified()
        {
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only a member access body such as () =&gt; Title raises a change. Any other expression
        /// is ignored without an error.
        /// </summary>
        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            if (property.Body is MemberExpression member)
                OnPropertyChanged(member.Member.Name);
        }

        protected static void RunOnUiThread(Action action, string caller = null) => LanbeNoObject.RunOnUiThread(action, caller);

        protected static void RunOnUiThread<T>(Action<T> action, T arg, string caller = null) => LanbeNoObject.RunOnUiThread(action, arg, caller);

        /// <summary>
        /// Lists show the item with its compact template.
        /// </summary>
        public bool UseCompactLayout
        {
            get => _useCompactLayout;
            set => Set(ref _useCompactLayout, value);
        }

        private bool _useCompactLayout;

        /// <summary>
        /// Set with forceNotify raises the change even when the value is the same.
        /// </summary>
        protected bool Set<T>(ref T field, T value, bool forceNotify, [CallerMemberName] string propertyName = null)
        {
            // With forceNotify, the value is always assigned and raised, and the method returns
            // true.
            if (!forceNotify && EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values under the default comparer change nothing and raise nothing. Callers
            // use the false return to act only on real changes.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first call acts.
            if (_disposed)
                return;
            _disposed = true;
            // Dropping all handlers releases subscribers. No change notification is delivered
            // after this.
            if (disposing)
                PropertyChanged = null;
        }
    }
}
