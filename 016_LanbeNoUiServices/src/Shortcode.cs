/*
 * Wraps a ShortcodeDataObject as a bindable shortcode item. The constructor copies the object's
 * name, description, code and two default inputs into local fields, then subscribes to its
 * PropertyChanged event. Later changes on the data object flow through the handler into the
 * matching setters, and each setter raises its paired Have flag when Set reports a change. Dispose
 * unsubscribes and drops the reference, after which the handler ignores further events.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class Shortcode : LanbeNoObject, IShortcode
    {
        bool _disposed;
        ShortcodeDataObject _dataObject;
        string _title;
        string _code;
        string _description;
        string _defaultValue1;
        string _defaultValue2;


        public Shortcode(ShortcodeDataObject dataObject)
        {
            // A null data object is rejected before any field is read or the event is hooked.
            _dataObject = dataObject ?? throw new ArgumentNullException("dataObject");
            _title = dataObject.CommonName;
            _description = dataObject.Description;
            _code = dataObject.Code;
            _defaultValue1 = dataObject.DefaultInput1;
            _defaultValue2 = dataObject.DefaultInput2;
            // Subscribing after the copies means only changes made from here on reach the handler,
            // and Dispose must run to remove this subscription.
            dataObject.PropertyChanged += DataObject_PropertyChanged;
        }


        void DataObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            // Values are read from the stored data object, not from sender, so once Dispose clears
            // the field, late events return here without touching any property.
            ShortcodeDataObject subscriber = this._dataObject;
            if (subscriber == null)
                return;

            // Property names other than these five are ignored, so edits to other data-object
            // members leave this wrapper unchanged.
            switch (e.PropertyName)
            {
                case "CommonName": Title = subscriber.CommonName; break;
                case "Description": Description = subscriber.Description; break;
                case "Code": Code = subscriber.Code; break;
                case "DefaultInput1": DefaultValue1 = subscriber.DefaultInput1; break;
                case "DefaultInput2": DefaultValue2 = subscriber.DefaultInput2; break;
            }
        }


        public ContentItemType ContentType
        {
            get { return ContentItemType.Shortcode; }
        }


        public string Code
        {
            get { return _code; }
            set
            {
                // The derived HaveCode flag is announced only when Set reports a change, so
                // bindings to it refresh together with Code.
                if (Set(ref _code, value))
                    OnPropertyChanged("HaveCode");
            }
        }


        public bool HaveCode
        {
            // Whitespace-only codes count as absent, so "  " gives false.
            get { return !string.IsNullOrWhiteSpace(_code); }
        }


        public string Title
        {
            get { return _title; }
            set
            { 
                if (Set(ref _title, value)) 
                    OnPropertyChanged("HaveTitle"); 
            }
        }


        public bool HaveTitle
        {
            get { return !string.IsNullOrWhiteSpace(_title); }
        }


        public string Description
        {
            get { return _description; }
            set 
            { 
                if (Set(ref _description, value)) 
                    OnPropertyChanged("HaveDescription"); 
            }
        }


        public bool HaveDescription
        {
            get { return !string.IsNullOrWhiteSpace(_description); }
        }


        /// <summary>
        /// No image is ever supplied, so HavePicture is always false.
        /// </summary>
        public BitmapImage Picture
        {
            get { return null; }
        }


        public bool HavePicture
        {
            get { return Picture != null; }
        }


        public string DefaultValue1
        {
            get { return _defaultValue1; }
            set 
            { 
                if (Set(ref _defaultValue1, value)) 
                    OnPropertyChanged("HaveDefaultValue1"); 
            }
        }


        public bool HaveDefaultValue1
        {
            get { return !string.IsNullOrWhiteSpace(_defaultValue1); }
        }


        public string DefaultValue2
        {
            get { return _defaultValue2; }
            set 
            { 
                if (Set(ref _defaultValue2, value)) 
                    OnPropertyChanged("HaveDefaultValue2"); 
            }
        }


        public bool HaveDefaultValue2
        {
            get { return !string.IsNullOrWhiteSpace(_defaultValue2); }
        }


        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }


        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Taking the reference into a local and clearing the field first lets the handler
                // see null while the event is being detached.
                ShortcodeDataObject subscriber = this._dataObject;
                this._dataObject = null;
                if (subscriber != null)
                    subscriber.PropertyChanged -= DataObject_PropertyChanged;
            }

            // The flag is set only on a disposing call, so a Dispose() after an earlier Dispose()
            // returns early at the check above.
            _disposed = disposing;
        }
    }
}
