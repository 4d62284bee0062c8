/*
 * Defines the exception type used to signal unsupported media.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Exceptions
{
    public class UnsupportedMediaException : Exception
    {
        /// <summary>
        /// With no arguments, Message falls back to the default text of the base Exception class.
        /// </summary>
        public UnsupportedMediaException()
        {

        }
        public UnsupportedMediaException(string message) : base(message)
        {

        }
        public UnsupportedMediaException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
