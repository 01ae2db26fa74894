namespace Dormevan.LPort.OpcServer.Interface
{
	/// <summary>
	/// Unknown is 0 and is therefore the default value.
	/// </summary>
	public enum CommunicationStatus
	{
		Unknown,
		Idle,
		Queued,
		Connecting,
		Communicating
	}
}
