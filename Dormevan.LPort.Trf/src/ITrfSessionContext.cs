using Dormevan.LPort.Protocol;

namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Текущий контекст сеанса взаимодействия с прибором
	/// Обеспечивает логические функции, не относящиеся к конкретному протоколу взаимодействия
	/// </summary>
	public interface ITrfSessionContext
	{
		/// <summary>
		/// Receives raw SOS bytes that arrive during a session.
		/// </summary>
		void OnSosData(byte[] data);
	}
}
