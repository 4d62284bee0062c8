/*
 * Fills the information pane for the current user. Once a context with a user is set, it adds the
 * extension, email and company name fields and a subheader, then one field for each dynamic field
 * of a supported type. Unloading empties the list. The log writer named "User" is fetched once at
 * construction and shared with every field it creates.
 */
using ModuleMainWindow.CommonViews;
using LanbeNo.Ui.Infrastructure;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using LanbeNo.Ui.Infrastructure.Properties;
using Welnolin;

namespace ModuleMainWindow.UserDetails
{
    public class InformationViewModel : DetailsContentBaseViewModel
    {
        #region Fields
        private readonly LogWriter _log;

        private DynamicFieldViewModel/*?*/ _extensionField;
        private DynamicFieldViewModel/*?*/ _emailField;
        private DynamicFieldViewModel/*?*/ _companynameField;
        private GroupSubheaderViewModel/*?*/ _dynamicFieldsHeader;
        #endregion
        #region Properties
        public ObservableCollection<IViewModel> Items { get; } = new ObservableCollection<IViewModel>();

        #endregion
        #region ctor
        internal InformationViewModel()
        {
            this._log = Welnolin.Platform.Current.GetLogWriter("User");
        }
        #endregion
        #region Simple methods

        /// <summary>
        /// Throws InvalidOperationException when the context has no current user. Items are
        /// appended in display order and are not cleared here.
        /// </summary>
        protected override void OnLoad()
        {
            var user = this.Context?.CurrentUser;

            if (user is null)
                throw new InvalidOperationException("Dont have any user to load");

            _extensionField = new DynamicFieldViewModel(_log, DynamicfieldDataType.Phonenumber, Resources.PhoneNumberTypeExtension, user.Extension);
            _emailField = new DynamicFieldViewModel(_log, DynamicfieldDataType.EmailAddress, Resources.PhoneNumberTypeEMail, user.Email);
            // The company name is a SearchText field, so clicking it searches for the organization
            // name.
            _companynameField = new DynamicFieldViewModel(_log, DynamicfieldDataType.SearchText, Resources.CompanyTitle, user.OrganizationName);

            Items.Add(_extensionField);
            Items.Add(_emailField);
            Items.Add(_companynameField);

            // The subheader is added even when the user has no dynamic fields.
            _dynamicFieldsHeader = new GroupSubheaderViewModel(Resources.DynamicfieldsTitle);

            Items.Add(_dynamicFieldsHeader);

            var dynamicfields = user.Dynamicfields;

            if (dynamicfields != null && dynamicfields.Any())
            {
                foreach (var dynamicfield in dynamicfields)
                {
                    DynamicfieldDataType type = dynamicfield.DataType;

                    // Dynamic fields of any other data type are skipped and get no item.
                    switch(type)
                    {
                        case DynamicfieldDataType.Phonenumber:
                        case DynamicfieldDataType.EmailAddress:
                        case DynamicfieldDataType.SearchText:
                        case DynamicfieldDataType.IMAddress:
                            {
                                var vmField = new DynamicFieldViewModel(_log,dynamicfield);
                                Items.Add(vmField);
                            }
                            break;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Only Items is cleared. The cached field references stay set until the next load replaces
        /// them.
        /// </summary>
        protected override void OnUnload()
        {
            this.Items.Clear();
        }

        #endregion
    }
}
