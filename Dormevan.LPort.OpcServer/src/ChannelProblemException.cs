/*
 * Exception for channel failures, raised when opening a modem connection fails, keeping the
 * original error as inner exception.
 */
namespace Dormevan.LPort.OpcServer
{
    using System;
    using TorteBex.Library;

    internal class ChannelProblemException : Exception
    {
        public ChannelProblemException(string message)
            : base(message)
        {
        }

        public ChannelProblemException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
