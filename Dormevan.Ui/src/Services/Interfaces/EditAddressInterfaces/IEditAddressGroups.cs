using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;

/// <summary>
/// These empty interfaces give each protocol group its own injectable type.
/// </summary>
public interface IEditAddressGsmGroup : IEditAddressProtocolGroupsType<GsmViewModel>
{
}

public interface IEditAddressTcpGroupType : IEditAddressProtocolGroupsType<TcpIpViewModel>
{
}

public interface IEditAddressOpcUaGroup : IEditAddressProtocolGroupsType<OpcUaViewModel>
{
}
