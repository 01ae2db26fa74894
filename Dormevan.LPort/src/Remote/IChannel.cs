namespace Dormevan.LPort.Remote
{
	/// <summary>
	/// Канал связи с устройством (модемная линия и т. п.), выдаваемый пулом каналов.
	/// </summary>
	public interface IChannel
	{
	}
}
