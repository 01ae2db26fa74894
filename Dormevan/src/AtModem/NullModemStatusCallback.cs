/*
 * Implements the status callback with empty methods, so any report sent to it is dropped with no
 * effect.
 */
namespace Dormevan.AtModem
{
  using System;

  internal class NullModemStatusCallback : IModemStatusCallback
  {
    public void ReportModemState(ModemState modemState)
    {
    }

    public void ReportRegistrationState(RegistrationState registrationState)
    {
    }

    public void ReportError(ModemError error, Exception exc)
    {
    }

    public void ReportSignalQuality(int signalQuality)
    {
    }
  }
}
