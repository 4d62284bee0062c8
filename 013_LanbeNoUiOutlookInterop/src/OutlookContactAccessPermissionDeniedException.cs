/*
 * A serializable exception that adds no state of its own, passing any message and inner exception
 * straight to the base Exception constructors.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace LanbeNo.Ui.OutlookInterop {
    [Serializable]
    [Localizable(false)]
    public class OutlookContactAccessPermissionDeniedException : Exception {
        public OutlookContactAccessPermissionDeniedException(string message, Exception innerException)
            :base(message, innerException) { }

        public OutlookContactAccessPermissionDeniedException(string message)
            :base(message) { }

        public OutlookContactAccessPermissionDeniedException() { }

        /// <summary>
        /// Called by the runtime during deserialization, so that the base class restores the
        /// message and inner exception it stored.
        /// </summary>
        protected OutlookContactAccessPermissionDeniedException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            :base(serializationInfo, streamingContext) { }
    }
}
