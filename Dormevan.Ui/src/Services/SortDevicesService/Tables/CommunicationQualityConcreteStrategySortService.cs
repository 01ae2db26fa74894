/*
 * Orders port devices for a table column by communication quality, which is computed per device.
 * The keys are success percentage, then successful call count, then total call count. Each device
 * is wrapped in a table view model that holds its quality, sorted on that, and projected back to
 * the original device. The Not order sorts by Id without computing any quality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;
using Dormevan.Ui.Data.Enums;
using Dormevan.Ui.ViewModels.OpcStateViewModels;

namespace Dormevan.Ui.Services.SortDevicesService.Tables
{
    public class CommunicationQualityConcreteStrategySortService: ISortDevicesServiceStrategy
    {
        public IEnumerable<ILPortDevice> SortPortDevices(IEnumerable<ILPortDevice> portDevices, SortOrder sortOrder)
        {
          
            // Materialises the input once, so the Not branch and the view-model query read the
            // same devices.
            var devices = portDevices.ToList();

            // Deferred query: quality is computed only when an Asc or Desc result is enumerated,
            // and again on every enumeration.
            var deviceViewModels = from device 
                    in devices 
                select new TableDeviceViewModel(0,device, CommunicationQuality.CalcCommunicationQuality(device));
            IEnumerable<ILPortDevice> result;
            switch (sortOrder)
            {
                case SortOrder.Not:
                    result = devices.OrderBy(delegate(ILPortDevice device)
                    {
                        return device.Id;
                    });
                    break;
                case SortOrder.Asc:
                    // Null qualities compare below any value, so devices without a quality come
                    // first here. Ties on percent fall through to the counts: two devices at 80
                    // percent with 4 and 8 successful calls are ordered 4, then 8.
                    result = from device in
                            deviceViewModels.OrderBy(delegate(TableDeviceViewModel device)
                            {
                                // Lifts the percent into a nullable float, so a missing quality
                                // yields null instead of a default zero.
                                CommunicationQuality? communicationQuality = device.CommunicationQuality;
                                return (communicationQuality != null) ? new float?(communicationQuality.GetValueOrDefault().SuccessfulCallsPercent) : null;
                            }).ThenBy(delegate(TableDeviceViewModel device)
                            {
                                CommunicationQuality? communicationQuality = device.CommunicationQuality;
                                return (communicationQuality != null) ? new int?(communicationQuality.GetValueOrDefault().SuccessfulCallsCount) : null;
                            }).ThenBy(delegate(TableDeviceViewModel device)
                            {
                                CommunicationQuality? communicationQuality = device.CommunicationQuality;
                                return (communicationQuality != null) ? new int?(communicationQuality.GetValueOrDefault().TotalCallsCount) : null;
                            })
                        select device.PortDevice;
                    break;
                case SortOrder.Desc:
                    // Mirrors the Asc keys in descending order, which puts devices without a
                    // quality last.
                    result = from device in
                            deviceViewModels.OrderByDescending(delegate(TableDeviceViewModel device)
                            {
                                CommunicationQuality? communicationQuality = device.CommunicationQuality;
                                return (communicationQuality != null) ? new float?(communicationQuality.GetValueOrDefault().SuccessfulCallsPercent) : null;
                            }).ThenByDescending(delegate(TableDeviceViewModel device)
                            {
                                CommunicationQuality? communicationQuality = device.CommunicationQuality;
                                return (communicationQuality != null) ? new int?(communicationQuality.GetValueOrDefault().SuccessfulCallsCount) : null;
                            }).ThenByDescending(delegate(TableDeviceViewModel device)
                            {
                                CommunicationQuality? communicationQuality = device.CommunicationQuality;
                                return (communicationQuality != null) ? new int?(communicationQuality.GetValueOrDefault().TotalCallsCount) : null;
                            })
                        select device.PortDevice;
                    break;
                default:
                    // Thrown when the method is called, before any quality is computed.
                    throw new ArgumentOutOfRangeException(nameof(sortOrder), sortOrder, null);
            }

            return result;
        }
    }
}
