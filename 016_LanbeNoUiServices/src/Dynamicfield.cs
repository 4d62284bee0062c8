using System;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Helpers;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;

// ReSharper disable LocalizableElement

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Represents a field with some display name, value, type and call capabilities
    /// </summary>
    public class Dynamicfield : IDynamicfield
    {
        #region - Interface methods

        /* Interface methods and properties defined in IDynamicfield */

        private readonly AttributeDataObject _dataObject;

        /// <summary>
        /// Builds a field from an attribute definition and the user's data; both arguments are
        /// required and a null throws ArgumentNullException.
        /// </summary>
        public Dynamicfield(AttributeDataObject attrObj, UserDataObject userDataObj)
        {
            this._dataObject = attrObj ?? throw new ArgumentNullException(nameof(attrObj));

            if (userDataObj == null)
                throw new ArgumentNullException(nameof(userDataObj));

            Title = attrObj.CommonName;

            // When the user has no such attribute the constructor returns early, so Value stays
            // null, HaveValue is false and DataType keeps its default.
            if (!userDataObj.TryGetAttribute(attrObj.AttributeName, out DataAttribute attribute))
            {
                Missing = true;
                return;
            }

            // Check the value
            var value = attribute.GetString(0);
            // The raw value is stored first; for phone number attributes it may be replaced below
            // by the cleaned-up form.
            _value = value;
            _valueIsPhonenumber = ValidateValueAsPhoneNumber(value);

            Missing = false;

            // The mobile category is applied before the switch, so a dialable phone number still
            // ends up as tel instead of mobile.
            if (attrObj.Category == AttributeCategory.Mobile)
                DataType = DynamicfieldDataType.Phonenumber;

            switch (attrObj.AttributeType)
            {
                case DataAttributeType.PhoneNumber:
                    // The value is only replaced when the cleaned number is dialable; otherwise
                    // the raw text is kept and DataType does not become tel.
                    var clean = PhoneNumberHelper.Cleanup(attribute.GetString(0));
                    if (PhoneNumberHelper.IsDialable(clean))
                    {
                        // The setter is used so that the phone number flag is checked again
                        // against the cleaned text.
                        Value = clean;
                        DataType = DynamicfieldDataType.Phonenumber;
                    }
                    break;

                case DataAttributeType.MailAddress:
                    DataType = DynamicfieldDataType.EmailAddress;
                    break;

                case DataAttributeType.Image:
                    // An image only takes the image type when no earlier step has set a type, so a
                    // mobile category wins over image.
                    if (DataType == DynamicfieldDataType.Unknown)
                        DataType = DynamicfieldDataType.image; 
                    break;
            }

            // IsMobile needs both a parseable number, after any cleanup above, and the Mobile flag
            // in the gateway device class; either one alone leaves it false.
            IsMobile = _valueIsPhonenumber && (attrObj.GatewayDeviceClass & GatewayDeviceClass.Mobile) == GatewayDeviceClass.Mobile;
        }

        /// <summary>
        /// Returns the display alias
        /// </summary>
        public string Title { get; }

        /// <summary>
        /// Returns true if this instance is not empty
        /// </summary>
        public bool HaveValue => !string.IsNullOrWhiteSpace(_value);

        // Backing _value holder
        private string _value;
        private bool _valueIsPhonenumber;

        /// <summary>
        /// Stores the phone or link value
        /// </summary>
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                // The phone number flag is only checked again when the text actually changes.
                if (_value != value)
                {
                    _value = value;
                    _valueIsPhonenumber = ValidateValueAsPhoneNumber(value);
                }
            }
        }

        /// <summary>
        /// Returns true when a call can be made to the phonenumber of this instance
        /// </summary>
        public bool AllowCall => _dataObject.AttributeType == DataAttributeType.PhoneNumber && _valueIsPhonenumber;

        /// <summary>
        /// Returns true when a transfer can be made to the phonenumber of this instance
        /// </summary>
        public bool AllowBlindTransfer => _dataObject.AttributeType == DataAttributeType.PhoneNumber && _valueIsPhonenumber;

        /// <summary>
        /// Returns true when the attribute is missing from the user data
        /// </summary>
        public bool Missing { get; }

        /// <summary>
        /// Returns true when the value is a phonenumber
        /// </summary>
        public bool IsPhoneNumber => _valueIsPhonenumber;

        /// <summary>
        /// The endpoint is a mobile gateway device
        /// </summary>
        public bool IsMobile { get; }

        /// <summary>
        /// The type of data the value contains
        /// </summary>
        public DynamicfieldDataType DataType { get; }

        #endregion

        /// <summary>
        /// Make a call
        /// </summary>
        public void Call()
        {
            // The call is skipped without a message when the field can't be dialled or there is no
            // current user.
            if (AllowCall)
            {
                ClientService.ClientContext.CurrentUser?.CallService.MakeCall(_value);
            }
        }

                /// <summary>
        /// Blind transfer the active call
        /// </summary>
        public void BlindTransfer()
        {
            if (AllowBlindTransfer)
            {
                // Nothing happens when there is no current user or no active party to transfer.
                ClientService.ClientContext.CurrentUser?.CallService.GetActiveParty()?.BlindTransferTo(_value);
            }
        }

        public override string ToString()
        {
            return Title + " : " + _value;
        } 

        /// <summary>
        /// Validates a given value as a phonenumber.
        /// Numbers and + are valid, spaces and wildcards not
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool ValidateValueAsPhoneNumber(string value)
        {
            // Only the parse result is used; the parsed number is thrown away.
            return PhoneNumber.TryParse(value, out var _);
        }
    }
}
