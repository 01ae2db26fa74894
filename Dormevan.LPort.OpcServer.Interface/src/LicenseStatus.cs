namespace Dormevan.LPort.OpcServer.Interface
{
	/// <summary>
	/// OK is 0 and so is the default. Unknown is only the fallback used by LPortLicenseInfo.
	/// </summary>
	public enum LicenseStatus
	{
		/// <summary>
		/// Values run 0 to 5 in declaration order. The names below only repeat existing values.
		/// </summary>
		OK,
		Unknown,
		SignatureCheckFailed,
		DongleCheckFailed,
		Expired,
		DeviceLimitExceeded,
		// The spellings the server's code (004) uses; a value's first name stays the one serialized.
		Ok = OK,
		Success = OK,
		Incorrect = SignatureCheckFailed,
		NoDevices = DeviceLimitExceeded
	}
}
