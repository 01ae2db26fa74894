using System;

namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Управляет обменом с устройством по гибкому протоколу (TRF)
	/// </summary>
	public interface IBinaryChannel : IDisposable
	{

		/// <summary>
		/// Послать запросы (если несколько) и получить ответы (в том же порядке)
		/// Замечание 1: при ошибках ответ null, а error - описание причины отсутствия ответа, в какой момент на какой пакет
		/// Замечание 2: если часть ответов была получена, они все равно будут возвращены
		/// </summary>
		/// <param name="requests">Запросы</param>
		/// <param name="error">Исключение, которое возникло при выдаче запросов или приеме ответов</param>
		/// <returns>Ответы в том же порядке, что запросы</returns>
		BinaryResponse[] GetResponses(ITrfSessionContext context, byte[][] requests, out Exception error);
	}
}
