using Dormevan.LPort.OpcServer.Interface;
using Xunit;

namespace Dormevan.Tests.Interface
{
	public class LicenseStatusTests
	{
		/// <summary>
		/// A fixed date keeps the expiry checks independent of the clock.
		/// </summary>
		static readonly DateTime Now = new DateTime(2026, 6, 1);

		static LPortServerConstrainableInfo Info(int devices, params Func<string[], bool>[] dongles) =>
			new LPortServerConstrainableInfo { DongleGetters = dongles, CurrentDate = Now, DeviceCount = devices };

		static LPortLicenseInfo License(string dongle = "NONE", DateTime? expire = null, int? limit = null) =>
			new LPortLicenseInfo { DongleKey = dongle, ExpireDate = expire, DeviceLimit = limit };

		[Fact]
		public void SignatureFailureIsPassedThroughWithItsMessage()
		{
			var license = License(expire: Now.AddDays(-1));
			// The licence has also expired, so a signature failure has to win over expiry, and the
			// same status object comes back.
			license.Status = new LPortLicenseStatus(LicenseStatus.SignatureCheckFailed, "подпись");
			var status = Info(0).GetLicenseStatus(license);
			Assert.Same(license.Status, status);
		}

		[Fact]
		public void DongleKeyNoneSkipsTheDongleOtherKeysAskTheGetters()
		{
			Assert.Equal(LicenseStatus.OK, Info(1).GetLicenseStatus(License()).Status);
			// With no getters, any key other than "NONE" fails the dongle check.
			Assert.Equal(LicenseStatus.DongleCheckFailed, Info(1).GetLicenseStatus(License("a:b")).Status);
			string[] seen = null;
			// The key is split at ':' into the arguments the getter receives.
			var ok = Info(1, args => { seen = args; return true; }).GetLicenseStatus(License("a:b"));
			Assert.Equal(LicenseStatus.OK, ok.Status);
			Assert.Equal(new[] { "a", "b" }, seen);
		}

		[Fact]
		public void ExpiryIsStrict()
		{
			// A licence that expires exactly at CurrentDate is still valid; one tick earlier it is
			// not.
			Assert.Equal(LicenseStatus.OK, Info(1).GetLicenseStatus(License(expire: Now)).Status);
			Assert.Equal(LicenseStatus.Expired, Info(1).GetLicenseStatus(License(expire: Now.AddTicks(-1))).Status);
		}

		[Fact]
		public void DeviceLimitCountsDevicesAndNullIsUnlimited()
		{
			// A limit equal to the device count passes, and 11 devices against 10 exceed it.
			Assert.Equal(LicenseStatus.OK, Info(10).GetLicenseStatus(License(limit: 10)).Status);
			Assert.Equal(LicenseStatus.DeviceLimitExceeded, Info(11).GetLicenseStatus(License(limit: 10)).Status);
			Assert.Equal(LicenseStatus.OK, Info(1000).GetLicenseStatus(License()).Status);
		}
	}
}
