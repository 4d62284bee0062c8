/*
 * Holds the display state of one call party (name, address, image, glyph and a context menu) and
 * raises change notifications so bound views refresh. Subclasses fill these values through the
 * protected setters or the Set* helpers. HideAddress masks the address shown to the view, while
 * HiddenAddress still returns the stored value. A static helper formats call durations for
 * display.
 */
using Welnolin;
using Welnolin.LanbeNo.Softphone;
using System;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace ModuleMainWindow.CallWindow2
{
    public abstract class CallPartBaseViewModel : CallWindowContentBaseViewModel
    {
        private LogWriter _log;
        private string _displayname;
        private string _address;
        private BitmapImage _image;
        private string _glyph;
        private bool _hideAddress;

        public LogWriter Log
        {
            get => _log;
            protected set => _log = value;
        }

        public BitmapImage Image
        {
            get => _image;
            protected set
            {
                // The enabled check comes first so the message string is only built when verbose
                // logging is on, and the null-conditional lets this run before a subclass assigns
                // Log.
                if (_log?.IsVerboseEnabled ?? false) _log?.Verbose($"Image->Set [{(value == null ? "null" : "not-null")}]");

                _image = value;
                OnPropertyChanged(nameof(Image));
                // HaveImage is computed from _image, so it has to be re-notified whenever Image
                // changes.
                OnPropertyChanged(nameof(HaveImage));
            }
        }

        public bool HaveImage => _image != null;

        public string Glyph
        {
            get => _glyph;
            set
            {
                if (_glyph == value)
                    return;

                _glyph = value;
                OnPropertyChanged(nameof(Glyph));
            }
        }

        public string Displayname
        {
            get
            {
                if (_log?.IsVerboseEnabled ?? false) _log?.Verbose($"Displayname->Get [{_displayname}]");
                return _displayname;
            }

            protected set
            {
                // Setting an equal value returns early, so no log entry and no notification is
                // produced.
                if (_displayname == value)
                    return;

                if (_log?.IsVerboseEnabled ?? false) _log?.Verbose($"Displayname->Set [{value}]");
                _displayname = value;
                OnPropertyChanged(nameof(Displayname));
                OnPropertyChanged(nameof(HaveDisplayname));
            }
        }

        public bool HaveDisplayname() => !string.IsNullOrEmpty(_displayname);

        public string Address
        {
            get
            {
                if (_log?.IsVerboseEnabled ?? false) _log?.Verbose($"Address->Get [{_address}]");
                // While HideAddress is true the getter returns an empty string instead of the
                // stored address; HiddenAddress ignores the flag.
                return !HideAddress ? _address : "";
            }

            protected set
            {
                if (_address == value)
                    return;

                if (_log?.IsVerboseEnabled ?? false) _log?.Verbose($"Address->Set [{value}]");
                _address = value;
                OnPropertyChanged(nameof(Address));
                OnPropertyChanged(nameof(HaveAddress));
            }
        }

        public bool HideAddress
        {
            get => _hideAddress;
            protected set
            {
                // Address and HaveAddress both read _hideAddress, so both are re-notified every
                // time this setter runs, even when the value does not change.
                Set(ref _hideAddress, value);
                OnPropertyChanged(nameof(Address));
                OnPropertyChanged(nameof(HaveAddress));
            }
        }

        /// <summary>
        /// A null address comes back as an empty string.
        /// </summary>
        public string HiddenAddress => _address ?? "";

        /// <summary>
        /// An address made only of whitespace counts as no address.
        /// </summary>
        public bool HaveAddress => !HideAddress && !string.IsNullOrWhiteSpace(_address);

        public ObservableCollection<ContextMenuItemViewModel<object>> ContextMenuItems { get; } = new ObservableCollection<ContextMenuItemViewModel<object>>();

        protected void SetDisplayname(string name) => Displayname = name;
        protected void SetAddress(string address) => Address = address;
        protected void SetImage(BitmapImage image) => Image = image;
        protected void SetGlyph(string glyph) => Glyph = glyph;

        public static string FormatDuration(TimeSpan duration)
        {
            // An exact zero duration shows as a placeholder instead of "00:00".
            if (duration == TimeSpan.Zero)
                return "--:--";

            // TimeSpan.Hours is the 0–23 hour component, so days are dropped: 3723 seconds gives
            // "01:02:03", 65 seconds gives "01:05", and 25 hours gives "01:00:00".
            return
                duration.Hours > 0
                    ? $"{duration.Hours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}"
                    : $"{duration.Minutes:D2}:{duration.Seconds:D2}";
        }
    }
}
