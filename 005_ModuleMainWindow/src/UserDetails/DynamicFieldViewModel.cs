/*
 * Presents one labelled value from a user's details with a glyph, tooltip, click action and
 * context menu, all chosen by its data type. The constructor stores the type and value, builds the
 * commands, picks the glyph and tooltip, and builds the context menu last, because the menu needs
 * all of these. A click sends the value to the client. A phone number starts a call, a chat
 * address opens a chat, an email address starts an email, and any other type publishes a search
 * event. The context menu exists only for a non-empty value.
 */
using ModuleMainWindow.CommonViews;
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using System.Windows;
using Welnolin;
using System.Runtime.Remoting.Lifetime;

namespace ModuleMainWindow.UserDetails
{
    public class DynamicFieldViewModel : BaseViewModel
    {
        #region Fields
        private LogWriter _log;

        /// <summary>
        /// Set only by the constructor that takes an IDynamicfield; it stays null when the object
        /// is built from plain values.
        /// </summary>
        private System.WeakReference<IDynamicfield>/*!*/ _weakDynamicfield;

        private DynamicfieldDataType _dataType;

        private bool _hintVisible;

        private string _toolTip;

        #endregion
        #region Properties
        public ObservableCollection<ContextMenuItemViewModel<object>> ContextMenuItems { get; } = new ObservableCollection<ContextMenuItemViewModel<object>>();


        #endregion
        
        #region ctor
        /// <summary>
        /// A null or empty Value leaves the menu empty. For a Phonenumber with value "123", the
        /// first item is the Call resource text, a space and "123", bound to ClickCommand with
        /// "123" as parameter. The Copy item follows it.
        /// </summary>
        private void CreateContextMenu()
        {
            if (!HaveValue)
                return;

            // Types other than these four get no action item, only the Copy item below.
            switch (_dataType)
            {
                case DynamicfieldDataType.Phonenumber:
                    {
                        var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer];
                        string title = Resources.Call + " " + this.Value;
                        var item = new ContextMenuItemViewModel<object>(icon, title, this.ClickCommand, this.Value);

                        this.ContextMenuItems.Add(item);
                    }
                    break;

                case DynamicfieldDataType.EmailAddress:
                    {
                        var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Email];
                        string title = Resources.SendEmailToMenuItem + " " + this.Value;
                        var item = new ContextMenuItemViewModel<object>(icon, title, this.ClickCommand, this.Value ?? "");

                        this.ContextMenuItems.Add(item);
                    }
                    break;


                case DynamicfieldDataType.IMAddress:
                    {
                        var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Im];
                        string title = Resources.SendChat + " " + Value;
                        var item = new ContextMenuItemViewModel<object>(icon, title, this.ClickCommand, this.Value);

                        this.ContextMenuItems.Add(item);
                    }
                    break;

                case DynamicfieldDataType.SearchText:
                    {
                        var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Search];
                        string title = Resources.ClickToSearch + " " + Value;
                        var item = new ContextMenuItemViewModel<object>(icon, title, this.ClickCommand, this.Value);

                        this.ContextMenuItems.Add(item);
                    }
                    break;
            }

            // Each non-empty value ends its menu with a Copy item bound to CopyToClipboardCommand,
            // with the value as parameter.
            if (HaveValue)
            {
                var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Create];
                string title = Resources.Copy;
                var item = new ContextMenuItemViewModel<object>(icon, title, this.CopyToClipboardCommand, this.Value);

                this.ContextMenuItems.Add(item);
            }
        }
        /// <summary>
        /// Throws ArgumentNullException when log is null. ClickCommandTitle is always the raw
        /// value.
        /// </summary>
        public DynamicFieldViewModel(Welnolin.LogWriter log, DynamicfieldDataType dataType, string title, string value)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            this._dataType = dataType;
            this.Title = title;
            this.Value = value;
            // The command parameter is ignored on click. OnClickDynamicfield always acts on Value.
            this.ClickCommand = new Prism.Commands.DelegateCommand<object>(this.OnClickDynamicfield, this.CanClickDynamicfield);
            this.ClickCommandTitle = value;

            

            this.CopyToClipboardCommand = new Prism.Commands.DelegateCommand<object>(this.OnCopyToClipboard, this.CanCopyToClipboard);

            // Types outside these four get an empty Glyph and leave the tooltip null.
            switch (_dataType)
            {
                case DynamicfieldDataType.IMAddress:
                    Glyph = "V";
                    _toolTip = Resources.SendChat + " (" + this.ClickCommandTitle + ")";
                    break;
                case DynamicfieldDataType.Phonenumber:
                    Glyph = "x";
                    _toolTip = Resources.ClickToCall + " " + this.ClickCommandTitle;
                    break;
                case DynamicfieldDataType.EmailAddress:
                    Glyph = "b";
                    _toolTip = Resources.ClickToEMail + " " + this.ClickCommandTitle;
                    break;
                case DynamicfieldDataType.SearchText:
                    Glyph = "j";
                    // For a search the value is quoted and followed by a period, for example the
                    // ClickToSearch text followed by "Acme".
                    _toolTip = Resources.ClickToSearch + " \"" + this.ClickCommandTitle + "\".";
                    break;
                default:
                    Glyph = "";
                    break;
            }

            CreateContextMenu();
        }

        /// <summary>
        /// Copies the type, title and value from the field through the other constructor, then
        /// keeps a weak reference to the field.
        /// </summary>
        public DynamicFieldViewModel(Welnolin.LogWriter log, IDynamicfield field)
            : this(log, field.DataType, field.Title, field.Value)
        {
            var dynamicfield = field ?? throw new ArgumentNullException(nameof(field));

            this._weakDynamicfield = new WeakReference<IDynamicfield>(dynamicfield);
        }
        #endregion
        #region Private methods
        private bool CanCopyToClipboard(object obj)
        {
            return true;

        }
        /// <summary>
        /// A null or empty parameter does nothing. A non-string parameter fails the cast, and that
        /// error is caught and logged, as is any clipboard failure.
        /// </summary>
        private void OnCopyToClipboard(object obj)
        {
            if (obj is null)
                return;

            try
            {
                var text = (string)obj;

                if (string.IsNullOrEmpty(text))
                    return;

                Clipboard.SetText(text);


            }
            catch(Exception ex)
            {
                _log.Error("Error when copying to clipboard", ex);
            }
        }

        private bool CanClickDynamicfield(object obj)
        {
            return true;
        }

        /// <summary>
        /// SearchText and any type not listed fall to the default case, which publishes a
        /// SearchEvent carrying the value through the client's event aggregator.
        /// </summary>
        private void OnClickDynamicfield(object obj)
        {
            switch (_dataType)
            {
                case DynamicfieldDataType.Phonenumber:
                    // With no current user the call is skipped without notice.
                    ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(this.Value, "");
                    break;

                case DynamicfieldDataType.IMAddress:
                    ModuleMainWindowModule.Client.SendChat(this.Value, this.Title);
                    break;

                case DynamicfieldDataType.EmailAddress:
                    ModuleMainWindowModule.Client.SendEmail(this.Value);
                    break;

                default:
                    {
                        ModuleMainWindowModule.Client.EventAggregator
                            .GetEvent<LanbeNo.Ui.Infrastructure.Events.SearchEvent>()
                            .Publish(new LanbeNo.Ui.Infrastructure.Events.SearchEventArgs(this.Value));

                    }
                    break;
            }

        }
        #endregion
        #region Public methods

        #endregion
        #region Properties
        public string ToolTip
        {
            get => this._toolTip;
            set
            {
                // Unlike Title in the header view models, this comparison is case-sensitive.
                if (this._toolTip != value)
                {
                    this._toolTip = value;

                    this.OnPropertyChanged(nameof(ToolTip));
                }
            }
        }

        public Prism.Commands.DelegateCommand<object> ClickCommand { get; }
        public string ClickCommandTitle { get; }

        public Prism.Commands.DelegateCommand<object> CallCommand { get; }
        public Prism.Commands.DelegateCommand<object> EmailCommand { get; }
        public Prism.Commands.DelegateCommand<object> ChatCommand { get; }
        public Prism.Commands.DelegateCommand<object> SearchCommand { get; }
        public Prism.Commands.DelegateCommand<object> CopyToClipboardCommand { get; }

        public string Glyph { get; }

        public string Title { get; }

        public string Subtitle { get; }
        public string Value { get; }
        /// <summary>
        /// True only when Value is neither null nor empty; it gates the whole context menu.
        /// </summary>
        public bool HaveValue => !string.IsNullOrEmpty(this.Value);

        public bool HintVisible
        {
            get => this._hintVisible;
            set
            {
                if (this._hintVisible != value)
                {
                    this._hintVisible = value;
                    this.OnPropertyChanged(nameof(HintVisible));
                }
            }
        }

        public bool HasContextMenu { get; }
        #endregion

    }
}
