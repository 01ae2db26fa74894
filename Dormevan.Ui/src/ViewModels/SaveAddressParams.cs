using Dormevan.Ui.Data.Enums;

namespace Dormevan.Ui.ViewModels;

/// <summary>
/// Данные для сборки адреса устройства: адрес связи и LAPB-адрес.
/// </summary>
public class SaveAddressParams
{
    /// <summary>
    /// Starts as an empty string, so the parameterless constructors never leave Link null.
    /// </summary>
    public string Link { get; set; } = string.Empty;
    public int? LapbAddress { get; set; }
}

public class ProtocolAddressParams : SaveAddressParams
{
    public ProtocolType ProtocolType { get; set; }

    /// <summary>
    /// Leaves ProtocolType at its enum default and LapbAddress null until set.
    /// </summary>
    public ProtocolAddressParams() { }

    public ProtocolAddressParams(string link, int? lapbAddress, ProtocolType protocolType)
    {
        Link = link;
        LapbAddress = lapbAddress;
        ProtocolType = protocolType;
    }
}

public class SpeedAddressParams : SaveAddressParams
{
    public int? Speed { get; set; }

    public SpeedAddressParams() { }

    public SpeedAddressParams(string link, int? lapbAddress, int? speed)
    {
        Link = link;
        LapbAddress = lapbAddress;
        Speed = speed;
    }
}
