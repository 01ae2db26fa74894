/*
 * Receives the license records to list as a required parameter, and gets the modem view service
 * and the modem sort state service through dependency injection.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.ViewServices;
using Dormevan.Ui.StateServices;

namespace Dormevan.Ui.Components.LicensesComponents;

public partial class LicensesTable
{
    [Parameter] [EditorRequired] public IEnumerable<LPortLicenseInfo> LicenseInfos { get; set; }

    [Inject] private ModemsViewService ModemsViewService { get; set; }

    [Inject] private StateModemsSortService StateModemsSortService { get; set; }
}
