/*
 * View models for a device status page: aggregate device counters, a page of table rows with
 * paging metadata, paging link descriptors and table rows wrapping a port device. Row equality and
 * hashing look only at the wrapped device's Id, so two rows for the same device match in sets and
 * comparisons whatever their number or communication quality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.Ui.ViewModels.OpcStateViewModels
{
    public record DevicesStatisticViewModel(int Devices,  int Enabled, int WithConfig,int Subscribed, int Today, int PrevHour,
        int CurrentHour,int InQueue);
    public record PageDevicesViewModel
    {
        public DevicesMetaData MetaData { get; init; }
        public IEnumerable<TableDeviceViewModel> TableDevicesViewModels { get; init; }
    }

    public class PagingLinkViewModel
    {
        public int Page { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsActive { get; set; }
        public string Text { get; set; }

        public PagingLinkViewModel(int page, bool isEnabled, string text, bool isActive = false)
        {
            Page = page;
            IsEnabled = isEnabled;
            Text = text;
            IsActive = isActive;
        }
    }

    public class TableDeviceViewModel
    {
        public int DeviceNumber { get; }
        public ILPortDevice PortDevice { get; }
        /// <summary>
        /// Nullable because the single-argument constructor leaves it unset, and DeviceNumber then
        /// stays 0.
        /// </summary>
        public CommunicationQuality? CommunicationQuality { get; }

        public TableDeviceViewModel(int deviceNumber, ILPortDevice portDevice, CommunicationQuality communicationQuality)
        {
            DeviceNumber = deviceNumber;
            PortDevice = portDevice;
            CommunicationQuality = communicationQuality;
        }

        public TableDeviceViewModel(ILPortDevice portDevice)
        {
            PortDevice = portDevice;
        }
        
        /// <summary>
        /// True if any row in the sequence wraps a device with the same Id as this row.
        /// </summary>
        public bool CompareDeviceWithDevicesById(IEnumerable<TableDeviceViewModel> comparedDevices) => 
            comparedDevices.Any(devices => devices.PortDevice.Id == PortDevice.Id); 

        protected bool Equals(TableDeviceViewModel other) => PortDevice.Id.Equals(other.PortDevice.Id);

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check stops a derived row type from comparing equal to a base row.
            if (obj.GetType() != GetType()) return false;
            return Equals((TableDeviceViewModel) obj);
        }

        /// <summary>
        /// Hashes only the Id, matching Equals, so equal rows share a hash.
        /// </summary>
        public override int GetHashCode() => EqualityComparer<object>.Default.GetHashCode(PortDevice.Id); 
    }
}
