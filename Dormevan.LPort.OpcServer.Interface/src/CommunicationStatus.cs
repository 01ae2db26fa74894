namespace Dormevan.LPort.OpcServer.Interface
{
	/// <summary>
	/// Unknown is 0 and is therefore the default value.
	/// </summary>
	public enum CommunicationStatus
	{
		/// <summary>
		/// Enum.ToString on a value that several names share may return any of those names.
		/// </summary>
		Unknown,
		Idle,
		Queued,
		Connecting,
		Communicating,
		// Names 004 and 010 use for the same values.
		Scheduled = Queued,
		Request = Queued,
		Ok = Queued,
		Disconnected = Idle,
		Disabled = Idle,
		Connect = Connecting,
		Exchange = Communicating,
		DataExchange = Communicating
	}
}
