using System;
using System.Runtime.CompilerServices;
using Welnolin;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Base of the service-side items wrapping a server data object: a log writer, a title and
    /// subtitle, and the dispose pattern; Unload runs as part of Dispose.
    /// </summary>
    public class LanbeNoDataObject : LanbeNoObject, IDisposable
    {
        protected LogWriter _log;

        private string _title;
        private string _subtitle;
        private bool _disposed;

        protected void SetLogger(LogWriter log)
        {
            _log = log;
        }

        public string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }

        public string Subtitle
        {
            get => _subtitle;
            set => Set(ref _subtitle, value);
        }

        protected void SetTitle(string title) => Title = title;

        protected void SetSubtitle(string subtitle) => Subtitle = subtitle;

        /// <summary>
        /// The object this one belongs to, such as the user or group that holds it.
        /// </summary>
        public LanbeNoObject Owner { get; set; }

        /// <summary>
        /// Set that also logs the new value.
        /// </summary>
        protected bool Set<T>(ref T field, T value, string propertyName, LogWriter log)
        {
            if (!Set(ref field, value, propertyName))
                return false;
            if (log != null && log.IsVerboseEnabled)
                log.Verbose($"{propertyName} => '{value}'");
            return true;
        }

        protected bool SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
            => Set(ref field, value, propertyName);

        public bool IsDisposed => _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            _disposed = true;
            if (disposing && !IsUnloading)
                Unload();
        }
    }
}
