/*
 * Represents a call the user has planned to a stored address, with a display name and a count of
 * calls made. MakeCallAsync dials through the current user's call service on a worker thread and
 * increments the count after each dial. DeleteAsync hands the item to the planned calls service.
 * Custom binary serialization writes and reads the same four named values.
 */
namespace LanbeNo.Ui.Services
{
    using System;
    using System.Runtime.Serialization;
    using System.Threading.Tasks;
    using Welnolin;
    using LanbeNo.Ui.Infrastructure;

    [Serializable]
    public class PlannedCall : ContentItemBase, IPlannedCall, ISerializable
    {
        private bool _disposed;
        private int _callsMadeCount;
        private string _address;
        private string _displayname = "";

        public PlannedCall() : base(Platform.Current.GetLogWriter("Calls"))
        {
            // Each new item gets a fresh GUID string as its id; the deserialization constructor
            // overwrites it.
            ObjectId = Guid.NewGuid().ToString();
        }

        public PlannedCall(LogWriter log) : base(log)
        {
            ObjectId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Chains to the parameterless constructor for the log writer, then restores the four
        /// values written by GetObjectData, whose names must match these.
        /// </summary>
        public PlannedCall(SerializationInfo info, StreamingContext context) : this()
        {
            ObjectId = info.GetString("ObjectId");
            Displayname = info.GetString("Displayname");
            Address = info.GetString("Address");
            CallsMadeCount = info.GetInt32("CallsMadeCount");
        }

        public override ContentItemType ContentType => ContentItemType.PlannedCall;

        public string Displayname
        {
            get => _displayname;
            set => Set(ref _displayname, value);
        }

        public string Address
        {
            get => _address;
            set { Set(ref _address, value); }
        }

        public int CallsMadeCount
        {
            get => _callsMadeCount;
            set => Set(ref _callsMadeCount, value);
        }

        private void IncrementCallAttemptsMade()
        {
            CallsMadeCount++;
        }

        public bool CanMakeCall()
        {
            // Only a null or empty address blocks a call; the address is not otherwise checked.
            return !string.IsNullOrEmpty(_address);
        }

        public async Task<bool> MakeCallAsync()
        {
            try
            {
                if (CanMakeCall())
                {
                    // The call runs on the thread pool, and the count rises after MakeCall
                    // returns, whether it reported true or false.
                    return await Task.Run(() =>
                    {
                        bool retVal = ClientService.ClientContext.CurrentUser.CallService.MakeCall(_address,
                            Title);
                        IncrementCallAttemptsMade();
                        return retVal;
                    }).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dial or from the count update are logged with the address
                // and reported as false.
                p_log.Error($"Failed to make call to '{_address}'", ex);
                return false;
            }

            // Reached when there is no address to call.
            return false;
        }

        public bool CanDelete()
        {
            return true;
        }

        public async Task<bool> DeleteAsync()
        {
            try
            {
                // Deletion is passed to the planned calls service with this item; any exception it
                // throws is logged and turned into false.
                return await ClientService.ClientContext.PlannedCallsService.DeleteAsync(this);
            }
            catch (Exception ex)
            {
                p_log.Error("Failed to remove PlannedCall: ", ex);
                return false;
            }
        }

        private void OnPlannedCallDataObject_PropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e == null) return;
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = disposing;
            base.Dispose(disposing);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ObjectId", ObjectId);
            info.AddValue("Displayname", Displayname);
            info.AddValue("Address", Address);
            info.AddValue("CallsMadeCount", CallsMadeCount);
        }
    }
}
