/*
 * License record: an id, a name, a dongle key, an optional expiry date and device limit, and a
 * status that never reads as null.
 */
using System;
using System.Runtime.Serialization;

namespace Dormevan.LPort.OpcServer.Interface
{
	[DataContract]
	public class LPortLicenseInfo
	{
		[DataMember]
		public Guid Id;

		[DataMember]
		public string Name;

		[DataMember]
		public string DongleKey;

		[DataMember]
		public DateTime? ExpireDate;

		[DataMember]
		public int? DeviceLimit;

		private LPortLicenseStatus _Status;

		private static readonly LPortLicenseStatus UnknownStatus;

		/// <summary>
		/// When no status was set, the getter returns one static Unknown instance that every such
		/// license shares.
		/// </summary>
		[DataMember]
		public LPortLicenseStatus Status
		{
			get
			{
				return _Status ?? UnknownStatus;
			}
			set
			{
				_Status = value;
			}
		}

		static LPortLicenseInfo()
		{
			UnknownStatus = new LPortLicenseStatus(LicenseStatus.Unknown);
		}
	}
}
