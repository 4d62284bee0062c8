/*
 * Base class for objects that raise PropertyChanged only when a stored value really changes, and
 * that drop their event subscribers once disposed. A derived property setter passes its backing
 * field by reference to one of the SetProperty helpers. The helper compares the old and new
 * values, assigns the new one, and raises PropertyChanged with the caller's member name.
 * IDisposable.Dispose runs Dispose(true), stops finalization, raises Disposed and then clears both
 * events.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Welnolin.LanbeNo
{
    public abstract class Component : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler Disposed;

        /// <summary>
        /// Being internal, this constructor lets only types in this assembly derive from the class.
        /// </summary>
        internal Component() { }

        ~Component()
        {
            Dispose(false);
        }


        protected virtual void InvokePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void SetPropertyComparable<T>(ref T field, T value, [CallerMemberName] string propertyName = null) where T : IComparable
        {
            // Two nulls count as no change. A switch between null and non-null always raises. For
            // example, changing "a" to null skips CompareTo, assigns null and notifies.
            if (field == null)
            {
                if (value == null) return;
            }
            else
            {
                if (value != null && field.CompareTo(value) == 0) return;
            }

            field = value;

            InvokePropertyChanged(propertyName);
        }

        protected virtual void SetPropertyComparableStruct<T>(ref T field, T value, [CallerMemberName] string propertyName = null) where T : struct, IComparable
        {
            // The struct constraint means no value can be null, so equality rests only on
            // CompareTo returning 0.
            if (field.CompareTo(value) == 0) return;

            field = value;

            InvokePropertyChanged(propertyName);
        }

        protected virtual void SetPropertyDirect<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Assigns and notifies every time, even when the new value equals the old one.
            field = value;

            InvokePropertyChanged(propertyName);
        }

        protected virtual void SetPropertyEquatable<T>(ref T field, T value, [CallerMemberName] string propertyName = null) where T : IEquatable<T>
        {
            if (field == null)
            {
                if (value == null) return;
            }
            else
            {
                if (value != null && field.Equals(value)) return;
            }

            field = value;

            InvokePropertyChanged(propertyName);
        }

        protected virtual void SetPropertyEquatableStruct<T>(ref T field, T value, [CallerMemberName] string propertyName = null) where T : struct, IEquatable<T>
        {
            if (field.Equals(value)) return;

            field = value;

            InvokePropertyChanged(propertyName);
        }

        protected void SetPropertyNullableStruct<T>(ref T? field, T? value, [CallerMemberName] string propertyName = null) where T : struct, IComparable
        {
            // Notifies when exactly one side has a value, or both do and they differ. So 5 to null
            // raises, but null to null does not.
            if (field.HasValue)
            {
                if (value.HasValue)
                {
                    if (field.Value.CompareTo(value.Value) == 0) return;
                }
            }
            else
            {
                if (!value.HasValue) return;
            }

            field = value;

            InvokePropertyChanged(propertyName);
        }

        protected void SetPropertyNullableEquatableStruct<T>(ref T? field, T? value, [CallerMemberName] string propertyName = null) where T : struct, IEquatable<T>
        {
            if (field.HasValue)
            {
                if (value.HasValue)
                {
                    if (field.Value.Equals(value.Value)) return;
                }
            }
            else
            {
                if (!value.HasValue) return;
            }

            field = value;

            InvokePropertyChanged(propertyName);
        }

        /// <summary>
        /// Hook for derived cleanup. disposing is true from IDisposable.Dispose and false from the
        /// finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        void IDisposable.Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);

                // Subscribers hear Disposed only after cleanup has run and finalization is
                // suppressed.
                Disposed?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                // Being in finally, this releases handler references even if Dispose or a Disposed
                // handler throws.
                PropertyChanged = null;
                Disposed = null;
            }
        }
    }
}
