/*
 * Works on address strings: finds the communication type, parses one into a model T, and builds a
 * URL from address parameters.
 */
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;

public interface IEditAddressService
{
	DeviceCommunicationType GetCommunicationTypeByAddress(string url);

	T GetModelByUrl<T>(string url) where T : class, new();

	string BuildUrlLinkByModel<T, TU>(TU addressParams)
		where T : class, new()
		where TU : SaveAddressParams;
}
