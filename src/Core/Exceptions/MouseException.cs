/*
 * Carries an ErrorType alongside the message, so callers can tell device, connection,
 * communication, configuration, network and scan failures apart without parsing text.
 */
using System;

namespace WinMouse.Core.Exceptions
{
    public class MouseException : Exception
    {
        public enum ErrorType
        {
            DeviceNotFound,
            ConnectionFailed,
            CommunicationError,
            ConfigurationError,
            NetworkError,
            ScanFailed
        }

        public ErrorType Type { get; }

        public MouseException(ErrorType type, string message, Exception innerException)
            : base(message, innerException)
        {
            Type = type;
        }
    }
}
