/*
 * Exposes the LPort license records together with one overall validity flag.
 */
using System.Collections.Generic;
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.Ui.Services.Interfaces;

public interface ILicensesService
{
    IEnumerable<LPortLicenseInfo> GetLicenses();
    bool IsLicenseValid { get; }
}
