/*
 * Checks one license against CurrentDate, DeviceCount and the dongle probes, and returns the first
 * failing check in the order signature, dongle, expiry, device limit, otherwise OK.
 */
using System;
using System.Linq;

namespace Dormevan.LPort.OpcServer.Interface
{
	public class LPortServerConstrainableInfo
	{
		public Func<string[], bool>[] DongleGetters;

		public DateTime CurrentDate;

		public int DeviceCount;

		private bool DongleExists(string[] args)
		{
			Func<string[], bool>[] dongleGetters = DongleGetters;
			for (int i = 0; i < dongleGetters.Length; i++)
			{
				if (dongleGetters[i](args))
				{
					return true;
				}
			}
			return false;
		}

		public LPortLicenseStatus GetLicenseStatus(LPortLicenseInfo licenseInfo)
		{
			if (licenseInfo.Status.Status == LicenseStatus.SignatureCheckFailed)
			{
				return licenseInfo.Status;
			}
			string[] array;
			// The key "NONE" skips the dongle check. Any other key is split on colons, so "A:B"
			// gives ["A","B"] and a null or empty key gives one empty argument. The license passes
			// when any getter accepts the arguments.
			if (licenseInfo.DongleKey != "NONE")
			{
				array = (string.IsNullOrEmpty(licenseInfo.DongleKey) ? "" : licenseInfo.DongleKey).Split(':').ToArray();
				if (!DongleExists(array))
				{
					return new LPortLicenseStatus(LicenseStatus.DongleCheckFailed);
				}
			}
			DateTime? expireDate = licenseInfo.ExpireDate;
			DateTime currentDate = CurrentDate;
			// A date strictly earlier than CurrentDate is expired, and a null expiry never
			// expires.
			if ((expireDate.HasValue ? (expireDate.GetValueOrDefault() < currentDate) : false))
			{
				return new LPortLicenseStatus(LicenseStatus.Expired);
			}
			int? deviceLimit = licenseInfo.DeviceLimit;
			int deviceCount = DeviceCount;
			// With a limit of 5, six devices fail and five pass; a null limit means no limit.
			if (deviceLimit.GetValueOrDefault() < deviceCount && deviceLimit.HasValue)
			{
				return new LPortLicenseStatus(LicenseStatus.DeviceLimitExceeded);
			}
			return new LPortLicenseStatus(LicenseStatus.OK);
		}
	}
}
