/*
 * Converts modems between the server's IModemInfo, the page view model and the edit form. It also
 * translates between ModemKind and ModemUsageKind and their display texts, which are the same
 * strings the string overload reads back.
 */
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Extensions.MapExtensions;

public static class ModemsMapExtensions
{
    public static PageModemViewModel MapIModemToModemViewModelWithNumberGeneration(this IModemInfo modemInfo, int number)
    {
        // When ServerInfo is null, Host becomes "localhost" and Port becomes an empty string.
        // Otherwise the numeric port is turned into text.
        var modem = new PageModemViewModel(
            Number: number,
            Id: modemInfo.Id,
            Host: modemInfo.ServerInfo == null ? "localhost" : modemInfo.ServerInfo.Host,
            Port: modemInfo.ServerInfo == null ? "" : modemInfo.ServerInfo.Port.ToString(),
            SimId: modemInfo.SimId,
            InitString: modemInfo.InitString, 
            UsageKind: BuildUsageKindText(modemInfo),
            SelfPhone: modemInfo.SelfPhoneNumber,
            PortName: modemInfo.PortName,
            CurrentState: modemInfo.CurrentState);

        return modem;
    }
    
    public static IModemInfo MapAddedModemToServerModem(this EditedModem modem)
    {
        var serverModem = new ModelModem(
            host: modem.Host,
            port: modem.Port,
            name: modem.Name,
            init: modem.InitString, 
            kind: ModemKindToUsageKind(modem.UsageKind));

        return serverModem;
    }
    
    public static EditedModem MapPageModemToEditedModem(this PageModemViewModel modem)
    {
        // If the port text does not parse, for example "", then port stays 0.
        int.TryParse(modem.Port, out var port);
        
        var mod = new EditedModem()
        {
            Id = modem.Id,
            Host = modem.Host,
            Port = port,
            Name = modem.Name,
            InitString = modem.InitString, 
            UsageKind = UsageKindToModemKind(modem.ModemUsageKind)
        };

        return mod;
    }
    
    /// <summary>
    /// Any ModemKind outside the three known members maps to НеОпределен.
    /// </summary>
    public static ModemUsageKind ModemKindToUsageKind(this ModemKind k)
    {
        return k switch
        {
            ModemKind.Опрос => ModemUsageKind.Инициатор,
            ModemKind.Прием => ModemUsageKind.Приёмник,
            ModemKind.Универсальный => ModemUsageKind.Универсальный,
            _ => ModemUsageKind.НеОпределен
        };
    }

    /// <summary>
    /// НеОпределен and any unknown value fall back to Опрос. As a result, a modem with no defined
    /// kind comes back from the edit form as Опрос.
    /// </summary>
    private static ModemKind UsageKindToModemKind(ModemUsageKind k)
    {
        return k switch
        {
            ModemUsageKind.Инициатор => ModemKind.Опрос,
            ModemUsageKind.Приёмник => ModemKind.Прием,
            ModemUsageKind.Универсальный => ModemKind.Универсальный,
            _ => ModemKind.Опрос
        };
    }
    
    /// <summary>
    /// Reads the texts made by BuildUsageKindText. An empty or unknown text, which is what
    /// НеОпределен produces, falls back to Опрос.
    /// </summary>
    private static ModemKind UsageKindToModemKind(string k)
    {
        return k switch
        {
            "Опрос" => ModemKind.Опрос,
            "Прием" => ModemKind.Прием,
            "Универсальный" => ModemKind.Универсальный,
            _ => ModemKind.Опрос
        };
    }

    /// <summary>
    /// НеОпределен and unmatched values give an empty string, which the page then shows as no usage
    /// kind.
    /// </summary>
    private static string BuildUsageKindText(IModemInfo modem)
    {
        string text = modem.UsageKind switch
        {
            ModemUsageKind.НеОпределен => string.Empty,
            ModemUsageKind.Инициатор => "Опрос",
            ModemUsageKind.Приёмник => "Прием",
            ModemUsageKind.Универсальный => "Универсальный",
            _ => string.Empty
        };

        return text;
    }
}
