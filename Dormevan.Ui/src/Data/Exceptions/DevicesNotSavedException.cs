/*
 * Exception type whose three constructors pass an optional message and inner exception straight to
 * Exception, and which is marked serializable.
 */
using System;

namespace Dormevan.Ui.Data.Exceptions;
[Serializable]
public class DevicesNotSavedException : Exception
{
    public DevicesNotSavedException()
    {
    }

    public DevicesNotSavedException(string message)
        : base(message)
    {
    }

    public DevicesNotSavedException(string message, Exception innerException)
        : base(message, innerException)
    {

    }
}
