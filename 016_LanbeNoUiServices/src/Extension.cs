using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// A parsed phone extension with call and transfer permissions. Both permissions are only
    /// honoured while a parsed number is present.
    /// </summary>
    public class Extension : IExtension
    {
        /// <summary>
        /// Validated input string
        /// </summary>
        private readonly PhoneNumber _extension;
        private bool _allowTransfer;
        private bool _allowCall;

        public Extension(string extension, bool isPrimary = false)
        {
            // When the text doesn't parse, the extension is null and both permissions start as
            // false.
            if (!PhoneNumber.TryParse(extension, out _extension))
            {
                // Parse failure
                _extension = null;
            }

            IsPrimary = isPrimary;

            _allowCall = _allowTransfer = _extension != null;
        }

        #region - Call/transfer controls

        /// <summary>
        /// The clientService argument is not used.
        /// </summary>
        public Extension(PhoneNumber extension, IClientService clientService, bool isPrimary = false)
        {
            _extension = extension; ;
            IsPrimary = isPrimary;

            _allowCall = _allowTransfer = extension != null;
        }

        /// <summary>
        /// Returns true when a transfer can be made to the destination of this instance
        /// </summary>
        public bool AllowBlindTransfer
        {
            // The stored flag is combined with the null check, so setting it to true on an
            // extension with no number still gives false.
            get => _allowTransfer && _extension != null;
            internal set => _allowTransfer = value;
        }

        /// <summary>
        /// Returns true when a call can be made to the destination of this instance
        /// </summary>
        public bool AllowCall
        {
            get => _allowCall && _extension != null;
            internal set => _allowCall = value;
        }

        #endregion

        /// <summary>
        /// Returns the destination as text, or an empty string when there is none
        /// </summary>
        public string DestinationOrEmpty => _extension?.ToString() ?? string.Empty;

        /// <summary>
        /// When this instance is the primary choice of whoever is the user of this instance
        /// </summary>
        public bool IsPrimary { get; }
        
        /// <summary>
        /// Make an outgoing blind transfer
        /// </summary>
        public void BlindTransfer()
        {
            // The destination is read before the permission check, but it is only used when the
            // transfer is allowed.
            string destination = DestinationOrEmpty;
            if (AllowBlindTransfer)
            {
                ClientService.ClientContext.CurrentUser?.CallService.GetActiveParty()?.BlindTransferTo(destination);
            }
        }

        public void Call()
        {
            string destination = DestinationOrEmpty;
            if (AllowCall)
            {
                ClientService.ClientContext.CurrentUser?.CallService.MakeCall(destination);
            }
        }

        public override string ToString()
        {
            return _extension?.ToString() ?? "";
        }
    }
}
