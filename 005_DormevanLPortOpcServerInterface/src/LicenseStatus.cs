namespace Dormevan.LPort.OpcServer.Interface
{
	/// <summary>
	/// OK is 0 and so is the default. Unknown is only the fallback used by LPortLicenseInfo.
	/// </summary>
	public enum LicenseStatus
	{
		OK,
		Unknown,
		SignatureCheckFailed,
		DongleCheckFailed,
		Expired,
		DeviceLimitExceeded
	}
}
