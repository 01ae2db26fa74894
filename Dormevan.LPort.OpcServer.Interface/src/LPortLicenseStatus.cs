/*
 * Pairs a license status code with an optional message.
 */
using System.Runtime.Serialization;

namespace Dormevan.LPort.OpcServer.Interface
{
	[DataContract]
	public class LPortLicenseStatus
	{
		[DataMember]
		public LicenseStatus Status;

		[DataMember]
		public string Message;

		public LPortLicenseStatus()
		{
		}

		public LPortLicenseStatus(LicenseStatus status)
			: this(status, (string)null)
		{
		}

		public LPortLicenseStatus(LicenseStatus status, string message)
		{
			Status = status;
			Message = message;
		}

		/// <summary>
		/// A null message leaves a trailing space, so Expired with no message gives "Expired ".
		/// </summary>
		public string Readable => $"{Status} {Message}";
	}
}
