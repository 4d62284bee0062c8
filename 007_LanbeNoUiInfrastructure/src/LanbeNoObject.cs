using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Base of the observable UI objects, and home of the UI-thread helpers: work is queued on the
    /// application's dispatcher, or run at once where there is no application or the caller is
    /// already on its thread.
    /// </summary>
    public class LanbeNoObject : ILanbeNoObject
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler Unloading;

        public virtual string ObjectId { get; set; }

        public bool IsStale { get; set; }

        public bool IsUnloading { get; private set; }

        public virtual void Unload()
        {
            IsUnloading = true;
            Unloading?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Drops every PropertyChanged and Unloading subscriber, so a disposed object holds no
        /// listeners alive.
        /// </summary>
        protected void ClearEventHandlers()
        {
            PropertyChanged = null;
            Unloading = null;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged; returns false when the value is unchanged.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// The application's dispatcher; null without an application, or where the WPF
        /// assemblies are absent (as under Mono), so the work then runs at once.
        /// </summary>
        private static Dispatcher UiDispatcher
        {
            get
            {
                try
                {
                    return ApplicationDispatcher();
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dispatcher ApplicationDispatcher() => Application.Current?.Dispatcher;

        public static bool IsCalledFromUiThread
        {
            get
            {
                var dispatcher = UiDispatcher;
                return dispatcher == null || dispatcher.CheckAccess();
            }
        }

        public static void RunOnUiThread(Action action, string caller = null)
        {
            var dispatcher = UiDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }

        public static void RunOnUiThread<T>(Action<T> action, T arg, string caller = null)
            => RunOnUiThread(() => action(arg), caller);

        public static void RunOnUiThread<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2, string caller = null)
            => RunOnUiThread(() => action(arg1, arg2), caller);

        public static void RunOnUiThread<T1, T2, T3>(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3, string caller = null)
            => RunOnUiThread(() => action(arg1, arg2, arg3), caller);

        /// <summary>
        /// Reports a call from another thread: in debug builds by an assertion, or by an exception
        /// when throwIfNot is set.
        /// </summary>
        public static void EnsureIsCalledFromUiThread(bool throwIfNot = false, [CallerMemberName] string caller = null)
        {
            if (IsCalledFromUiThread)
                return;
            if (throwIfNot)
                throw new InvalidOperationException($"{caller} must be called from the UI thread.");
            System.Diagnostics.Debug.Fail($"{caller} must be called from the UI thread.");
        }

        public static void ThrowIfNotCalledFromUiThread([CallerMemberName] string caller = null)
            => EnsureIsCalledFromUiThread(true, caller);
    }
}
