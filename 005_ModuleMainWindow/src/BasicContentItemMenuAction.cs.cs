/*
 * Holds the settings of a menu action for a content item and a callback in Execute, and reports
 * itself as neither checkable, checked nor callable. Clone makes a shallow copy, and disposing
 * drops the Execute delegate.
 */
using System;
using LanbeNo.Ui.Infrastructure;
using Prism.Events;
using Prism.Regions;

namespace ModuleMainWindow
{
    public class BasicContentItemMenuAction : IContentItemAction, IDisposable
    {
        private bool _disposed;

        public bool IsHint { get; set; }

        public object Parameter { get; set; }

        public Action<IContentItemAction> Execute { get; set; }

        public ActionDataType DataType { get; set; }

        public ActionClasses ActionClass { get; set; }

        public string Displayname { get; set; }

        public string Target { get; }

        public bool IsCheckable { get { return false; } }

        public bool IsChecked { get { return false; } }

        public bool IsCallable()
        {
            return false;
        }

        /// <summary>
        /// The copy shares the same Parameter object and Execute delegate, and Target is not
        /// copied.
        /// </summary>
        public IContentItemAction Clone()
        {
            return new BasicContentItemMenuAction
            {
                IsHint = IsHint,
                Parameter = Parameter,
                Execute = Execute,
                DataType = DataType,
                ActionClass = ActionClass,
                Displayname = Displayname,
            };
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose call returns here without touching anything.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dropping the delegate lets whatever it captured be collected, though clones
                // still hold their own reference.
                Execute = null;
            }

            // Only a disposing call sets the flag, so a call with false can be followed by a later
            // full disposal.
            _disposed = disposing;
        }
    }
}
