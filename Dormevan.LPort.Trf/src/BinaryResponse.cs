namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Ответ от устройства, полученный по любому каналу связи и предназначенный для TRF-слоя
	/// </summary>
	public struct BinaryResponse
	{
		/// <summary>
		///	Полезные данные (без транспортной информации)
		/// </summary>
		public byte[] data;
		/// <summary>
		/// Это сообщение BCS (True) или SOS (False)
		/// </summary>
		public bool isSos;
	}
}
