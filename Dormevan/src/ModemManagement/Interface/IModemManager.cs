/*
 * Lists modems in full, by consumer or by id, replaces the modem set, and captures a free modem
 * for a consumer within a timeout, optionally of a given usage kind.
 */
namespace Dormevan.ModemManagement.Interface
{
  using System;
  using System.Collections.Generic;

  using Dormevan.LPort.OpcServer.Interface;

  public interface IModemManager
  {
    ModemInfo[] GetAllModemInfos();
    ModemInfo[] GetConsumerFixedModemInfos(string consumerName);
    ModemInfo[] GetModemInfos(string[] modemIds);
    void SetModems(IEnumerable<IModemInfo> modems);
    IModemCapture CaptureFreeModem(string consumerName, TimeSpan timeOut);
    IModemCapture CaptureFreeModem(string consumerName, ModemUsageKind usageKind, TimeSpan timeOut);
  }
}
