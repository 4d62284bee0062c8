using System.ComponentModel;
using System.Runtime.CompilerServices;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// The fixed or the mobile devices of a user: whether the user has them and their state.
    /// </summary>
    public sealed class UserDeviceClass : IDeviceClass
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _isAvailable;
        private DeviceClassState _state = DeviceClassState.Unknown;

        public bool IsAvailable
        {
            get => _isAvailable;
            set => Set(ref _isAvailable, value);
        }

        public DeviceClassState State
        {
            get => _state;
            set => Set(ref _state, value);
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose() => PropertyChanged = null;
    }
}
