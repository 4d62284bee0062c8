using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure;
using Welnolin;
using Welnolin.LanbeNo.Monitoring;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Base of the services scoped to an owner (a user or a group). Start marks the service started
    /// before OnStarting runs, and Stop marks it stopped before OnStopping, so a state change
    /// reported from those hooks already carries the new IsStarted; a service that turned itself
    /// off in OnStarting does not stay started.
    /// </summary>
    public abstract class ServiceBase<TParent> : ILanbeNoService
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _enabled = true;
        private bool _isStarted;

        protected ServiceBase(LogWriter log)
        {
            Log = log ?? Platform.NullLogWriter;
        }

        protected LogWriter Log { get; }

        protected TParent Owner { get; set; }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                OnPropertyChanged();
            }
        }

        public bool IsStarted
        {
            get => _isStarted;
            private set
            {
                if (_isStarted == value) return;
                _isStarted = value;
                OnPropertyChanged();
            }
        }

        public Task EnableAsync()
        {
            Enabled = true;
            return StartAsync();
        }

        public Task DisableAsync()
        {
            Enabled = false;
            return StopAsync();
        }

        public void Start()
        {
            IsStarted = Enabled;
            OnStarting();
            IsStarted = Enabled;
        }

        public void Stop()
        {
            IsStarted = false;
            OnStopping();
        }

        public Task StartAsync() => Task.Run(Start);

        public Task StopAsync() => Task.Run(Stop);

        protected virtual void OnStarting()
        {
        }

        protected virtual void OnStopping()
        {
        }

        /// <summary>
        /// Drops the service's content, as on log off.
        /// </summary>
        public virtual void Clear()
        {
        }

        public virtual void RegisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
        }

        public virtual void UnregisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
        }

        /// <summary>
        /// True when the server of the current session serves the data object class.
        /// </summary>
        protected bool IsDataObjectEnabled(string name)
            => ClientService.ClientContext?.Context?.ServerSupportsDataObject(name) ?? false;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                PropertyChanged = null;
        }
    }
}
