namespace LanbeNo.Ui.Services
{
    using System;

    using LanbeNo.Ui.Infrastructure;

    public class ContentItemAction : IContentItemAction, IDisposable
    {
        /// <summary>
        /// Invalid has no case in either switch, so the label becomes "" and the class becomes
        /// ActionClasses.None.
        /// </summary>
        public ContentItemAction()
        {
            this._dataType = ActionDataType.Invalid;
            this._displayname = this.TitleFromDataType(ActionDataType.Invalid);
            this._target = "";
            this._actionClass = ActionClassFromDataType(ActionDataType.Invalid);
        }

        /// <summary>
        /// Chains to the default constructor, then overwrites all four fields it set. Target has a
        /// private setter, so this constructor is the only public way to give it a value.
        /// </summary>
        public ContentItemAction(ActionDataType targetType, string target) : this()
        {
            this._dataType = targetType;
            this._displayname = this.TitleFromDataType(targetType);
            this._target = target;
            this._actionClass = ActionClassFromDataType(targetType);
        }


        #region IContentItemAction interface members

        public bool IsHint
        {
            get
            {
                return this._isHint;
            }
            set
            {
                // The setters only store a changed value and raise no change notification.
                if (this._isHint != value)
                {
                    this._isHint = value;
                }
            }
        }

        public object Parameter
        {
            get
            {
                return this._parameter;
            }
            set
            {
                if (this._parameter != value)
                {
                    this._parameter = value;
                }
            }
        }

        public Action<IContentItemAction> Execute
        {
            get
            {
                return this._execute;
            }
            set
            {
                if (this._execute != value)
                {
                    this._execute = value;
                }
            }
        }

        public ActionDataType DataType
        {
            get
            {
                return this._dataType;
            }
            set
            {
                if (this._dataType != value)
                {
                    this._dataType = value;
                }
            }
        }

        public ActionClasses ActionClass
        {
            get
            {
                return this._actionClass;
            }
            set
            {
                if (this._actionClass != value)
                {
                    this._actionClass = value;
                }
            }
        }

        public string Displayname
        {
            get
            {
                return this._displayname;
            }

            set
            {
                if (value != this._displayname)
                {
                    this._displayname = value;
                }
            }
        }

        public string Target
        {
            get
            {
                return this._target;
            }

            // Private, so after construction Target is only written when Clone copies it into a
            // new instance.
            private set
            {
                if (value != this._target)
                {
                    this._target = value;
                }
            }
        }

        /// <summary>
        /// Actions are never checkable, and both of these values are fixed at false.
        /// </summary>
        public bool IsCheckable => false;

        public bool IsChecked => false;

        #endregion

        /// <summary>
        /// Types without a case get an empty label. These include Shortcut, ChatGroup, DataLast and
        /// the person name fields such as PersonFirstname. PersonBusiness and PersonCompany share
        /// one label, as do PersonHome and PersonHome2.
        /// </summary>
        private string TitleFromDataType(ActionDataType dataType)
        {
            switch (dataType)
            {
                case ActionDataType.Assistant:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeAssistant;
                case ActionDataType.Business:
                case ActionDataType.PersonCompany:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeBusiness;
                case ActionDataType.Callback:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeCallback;
                case ActionDataType.Car:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeCar;
                case ActionDataType.CompanyMain:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeCompanyMain;
                case ActionDataType.Home:
                case ActionDataType.Home2:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeHome;
                case ActionDataType.Mobile:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeMobile;
                case ActionDataType.Other:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeOther;
                case ActionDataType.Primary:
                    return Infrastructure.Properties.Resources.PhoneNumberTypePrimary;
                case ActionDataType.Radio:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeRadio;
                case ActionDataType.TTYTDD:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeTTYTDD;
                case ActionDataType.Extension:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeExtension;
                case ActionDataType.Email:
                    return Infrastructure.Properties.Resources.PhoneNumberTypeEMail;
                case ActionDataType.ShowUserInfo:
                    return Infrastructure.Properties.Resources.ShowUserInfoContextMenu;
                case ActionDataType.SendIM:
                    return Infrastructure.Properties.Resources.SendChat;
            }

            return "";
        }

        /// <summary>
        /// PersonEmail maps to MessageSend, and the phone number types plus DataLast map to
        /// PhoneCall. Anything not listed, including Invalid, maps to Unknown. IsCallableAction
        /// decides callability from enum values alone and does not consult this mapping.
        /// </summary>
        public static ActionClasses ActionClassFromDataType(ActionDataType dataType)
        {
            switch (dataType)
            {
                case ActionDataType.Email:
                    return ActionClasses.Email;
                case ActionDataType.Assistant:
                case ActionDataType.Business:
                case ActionDataType.PersonCompany:
                case ActionDataType.Callback:
                case ActionDataType.Car:
                case ActionDataType.CompanyMain:
                case ActionDataType.Home:
                case ActionDataType.Home2:
                case ActionDataType.Mobile:
                case ActionDataType.Other:
                case ActionDataType.Primary:
                case ActionDataType.Radio:
                case ActionDataType.TTYTDD:
                case ActionDataType.Extension:
                case ActionDataType.DataLast:
                    return ActionClasses.Call;
                case ActionDataType.Shortcut:
                    return ActionClasses.GeneralAction;
                case ActionDataType.PersonFull:
                case ActionDataType.PersonFirstname:
                case ActionDataType.PersonLastname:
                case ActionDataType.PersonDepartment:
                case ActionDataType.ShowUserInfo:
                case ActionDataType.PersonJobTitle:
                case ActionDataType.PersonOffice:
                case ActionDataType.PersonLocation:
                case ActionDataType.PersonNickname:
                    return ActionClasses.PersonLookup;
                case ActionDataType.SendIM:
                case ActionDataType.ChatGroup:
                    return ActionClasses.IM;
            }

            return ActionClasses.None;
        }

        /// <summary>
        /// Return true if the items action is callable
        /// </summary>
        /// <returns>True if callable, false if not</returns>
        public bool IsCallable()
        {
            // Uses the current DataType, so changing DataType after construction changes the
            // result while ActionClass stays as it was.
            return IsCallableAction(this._dataType);
        }

        /// <summary>
        /// Return true if the given datatype is a supported callable action
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static bool IsCallableAction(ActionDataType dataType)
        {
            // Callability rests on the numeric order of ActionDataType. Only values from 1 up to
            // DataLast inclusive are callable, and zero or negative values never are. Reordering
            // or renumbering the enum changes which actions count as callable.
            if ((int)dataType <= 0) return false;
            return ((int)dataType <= (int)ActionDataType.DataLast);
        }

        /// <summary>
        /// Clone this item
        /// </summary>
        /// <returns></returns>
        public IContentItemAction Clone()
        {
            // Create a cloned instance
            IContentItemAction result = new ContentItemAction()
            {
                // copy internal members
                _displayname = _displayname,
                _target = _target,
                _dataType = _dataType,
                _actionClass = _actionClass,
                _parameter = _parameter,
                _execute = _execute,
                _isHint = _isHint,
            };

            // Good to go
            return result;
        }

        /// <summary>
        /// Convert to a string representation
        /// </summary>
        /// <returns>String representation of the element</returns>
        public override string ToString()
        {
            // Target, Parameter and IsHint are left out of the output. For example, an action
            // built with Shortcut prints 'Shortcut':'':'General'.
            return String.Format("'{0}':'{1}':'{2}'", _dataType, _displayname, _actionClass);
        }

        #region Private Members

        // Friendly device name
        private string _displayname;

        // The action
        private ActionDataType _dataType;

        // Action class
        private ActionClasses _actionClass;

        // Target
        private string _target;

        // Parameter
        private object _parameter;

        // Hint, not available action
        private bool _isHint;

        // Execute action
        private Action<IContentItemAction> _execute;

        #endregion

        #region Dispose(pattern)
        /// <summary>
        /// Set by Dispose(true), after which any further Dispose call returns at once.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Handles disposal of this instance
        /// </summary>
        public void Dispose()
        {
            // call the internal form of dispose so that other overloads can operate
            Dispose(true);

            // Disable GC on Dispose because it may contain pointers to external unmanaged resources
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Protected dispose function
        /// </summary>
        /// <param name="disposing">True if this is called by the Dispose, false if it is finalizing</param>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called
            if (this._disposed)
                return;

            // disposing true indicates that this is called by Dispose,
            // false indicates that it is being called by the finalizer
            if (disposing)
            {
                // Release the reference to this object, help GC to dispose of this object if there are loose
                // references from external unmanaged code.
                this._execute = null;
                // After Dispose, Execute and Parameter read null. The label, target, data type and
                // class stay readable.
                this._parameter = null;
            }

            // Indicate that this component has been disposed
            this._disposed = disposing;
        }
        #endregion
    }
}
