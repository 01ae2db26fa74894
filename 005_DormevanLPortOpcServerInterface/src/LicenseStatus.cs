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
		DeviceLimitExceeded,
		// Написания, которыми пользуется код сервера (004); первое имя значения остаётся основным при сериализации.
		Ok = OK,
		Success = OK,
		Incorrect = SignatureCheckFailed,
		NoDevices = DeviceLimitExceeded
	}
}
