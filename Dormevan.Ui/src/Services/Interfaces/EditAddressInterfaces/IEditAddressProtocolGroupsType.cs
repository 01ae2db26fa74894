/*
 * Maps a protocol address URI to a model of type T and a protocol type, and builds links back from
 * parameters.
 */
using System;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.ViewModels;

namespace Dormevan.Ui.Services.Interfaces.EditAddressInterfaces;

public interface IEditAddressProtocolGroupsType<out T> where T : class, new()
{
	T GetModelDataByUrl(Uri url);

	ProtocolType GetProtocolType(Uri url);
	string BuildLink(ProtocolAddressParams addressParams);
}
