/*
 * Exposes the ModemInfo of a captured modem and is IDisposable, so whoever holds it should dispose
 * it.
 */
namespace Dormevan.ModemManagement.Interface
{
  using System;

  public interface IModemCapture : IDisposable
  {
    ModemInfo ModemInfo { get; }
  }
}
