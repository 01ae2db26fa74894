/*
 * Exception types for modem failures: ModemErrorException carries a ModemError code, and its
 * constructors without a message use that code's enum display name as the text, while
 * RemoteModemProblemException carries only a message.
 */
namespace Dormevan.AtModem
{
  using System;

  using TorteBex.Library;

  public class ModemErrorException : Exception
  {
    /// <summary>
    /// Public field, so catch blocks can branch on the code instead of parsing the message.
    /// </summary>
    public ModemError ModemError;

    public ModemErrorException(ModemError error)
        : this(error, ReflectionHlp.GetEnumDisplayName(error))
    {
    }

    public ModemErrorException(ModemError error, Exception innerException)
        : this(error, ReflectionHlp.GetEnumDisplayName(error), innerException)
    {
    }

    public ModemErrorException(ModemError error, string message)
        : base(message)
    {
      ModemError = error;
    }

    public ModemErrorException(ModemError error, string message, Exception innerException)
        : base(message, innerException)
    {
      ModemError = error;
    }
  }

  public class RemoteModemProblemException : Exception
  {
    public RemoteModemProblemException(string message)
        : base(message)
    {
    }

    public RemoteModemProblemException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
  }
}
