// Stand-in for the Guardant licensing API (grdlic, a .NET wrapper over the native Guardant dongle
// library), which is not served here. It is a licence device: no dongle is ever attached, so every
// call that needs a dongle answers DongleNotFound. Only the members the server calls exist.
namespace grdlic
{
	public enum Status : uint
	{
		GrdlicOk = 0,
		DongleNotFound = 1
	}

	public sealed class VendorCodes
	{
		public readonly uint PublicCode, PrivateReadCode, PrivateWriteCode;

		public VendorCodes(uint publicCode, uint privateReadCode, uint privateWriteCode)
		{
			PublicCode = publicCode;
			PrivateReadCode = privateReadCode;
			PrivateWriteCode = privateWriteCode;
		}
	}

	public static class GrdlicApi
	{
		// Version of this stand-in library itself (needs no dongle).
		public static Status GrdGetApiVersion(out uint version, out uint major, out uint minor)
		{
			major = 1;
			minor = 0;
			version = (major << 16) | minor;
			return Status.GrdlicOk;
		}

		public static Status GrdGetLicenseInfo(string details, string licenseId, out string licenseInfo)
		{
			licenseInfo = null;
			return Status.DongleNotFound;
		}

		public static Status GrdLedBlink(uint dongleId)
		{
			return Status.DongleNotFound;
		}

		public sealed class Feature
		{
			public readonly uint FeatureNumber;

			public Feature(uint featureNumber)
			{
				FeatureNumber = featureNumber;
			}

			public Status Login(VendorCodes vendorCodes, string details)
			{
				return Status.DongleNotFound;
			}

			public Status Check(string data)
			{
				return Status.DongleNotFound;
			}

			public Status Logout()
			{
				return Status.DongleNotFound;
			}
		}
	}
}
