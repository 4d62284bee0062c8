using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// Describes single call profile. 
    /// this class is used as datacontext for views.
    /// </summary>
    public class CallProfileViewModel : Overview.OverviewItemViewModelBase
    {
        private         string _value;
        private         string _address;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="CallProfileViewModel"/> class.
        /// </summary>
        /// <param name="callProfile">The call profile.</param>
        /// <exception cref="System.ArgumentNullException">
        /// callProfile
        /// </exception>
        public CallProfileViewModel(ICallProfile callProfile) 
        {
            // ObjectId is taken from the profile; the uri constructor leaves it as the base class
            // sets it.
            CallProfile   = callProfile ?? throw new ArgumentNullException(nameof(callProfile));
            ObjectId      = callProfile.ObjectId;

            Title = callProfile.DisplayName;
            // A null CallUri leaves Value null, while Address is normalised to an empty string.
            _value = callProfile.CallUri?.ToString();
            _address = callProfile.Address ?? "";
        }

        /// <summary>
        /// Creates a profile with no ICallProfile behind it, so CallProfile is null and Address
        /// starts empty.
        /// </summary>
        public CallProfileViewModel(string displayname, Uri uri)
        {
            CallProfile   = null;
            Title         = displayname;
            _value        = uri?.ToString();
            _address      = "";
        }

        /// <summary>
        /// gets or sets the call uri of this profile.
        /// </summary>
        /// <value>
        /// The call uri.
        /// </value>
        public string Value
        {
            get { return _value; }
            set
            {
                // Ordinal-culture comparison: a change in letter case alone still counts as a
                // change and raises PropertyChanged.
                if (!string.Equals(_value, value, StringComparison.InvariantCulture))
                {
                    _value = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Address
        {
            get
            {
                return _address;
            }
            set
            {
                if (!string.Equals(_address, value, StringComparison.InvariantCulture))
                {
                    _address = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool HaveAddress
        {
            get
            {
                string addr = _address;
                // Blank addresses and any address containing "anonym" in any letter case count as
                // having none, so ToString shows only the title.
                return !string.IsNullOrWhiteSpace(addr) &&
                       !addr.ToLower(CultureInfo.InvariantCulture).Contains("anonym");
            }
        }

        /// <summary>
        /// gets the call profile instance that is to be represented by this type.
        /// </summary>
        /// <value>
        /// The call profile.
        /// </value>
        public ICallProfile CallProfile { get; }

        #region PROPERTY GETTERS
        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            if (HaveAddress)
                return $"{Title} ({Address})";

            return Title;
        }
        #endregion
    }
}
