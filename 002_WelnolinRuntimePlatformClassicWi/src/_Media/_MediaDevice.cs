using Welnolin.Media;
using CSCore.Win32;
using System.Collections.Generic;
using System.ComponentModel;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media
{
    /// <summary>
    /// Represents a general purpose interface for a media-device.
    /// </summary>
    internal interface _MediaDevice :
        Welnolin.Media.MediaDevice,
        INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when the device state has changed unexpectedly.
        /// </summary>
        event System.EventHandler? UnexpectedStop;

        /// <summary>
        /// Gets the properties.
        /// </summary>
        /// <returns>The properties.</returns>
        IEnumerable<KeyValuePair<PropertyKey, PropertyVariant>> GetProperties();

        /// <summary>
        /// Reads the property.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns>The success-status.</returns>
        bool ReadProperty(PropertyKey key, out object? value);

        /// <summary>
        /// Restarts this instance.
        /// </summary>
        void Restart();
    }
}
