/*
 * Exception type whose constructors pass an optional message and inner exception straight to the
 * base Exception.
 */
using System;

namespace Dormevan.Ui.Data.Exceptions;

public class UserNameExistException : Exception
{
    public UserNameExistException()
    {
    }

    public UserNameExistException(string message)
        : base(message)
    {
    }

    public UserNameExistException(string message, Exception innerException)
        : base(message, innerException)
    {

    }
}
