namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Действия с постоянным хранилищем данных
	/// <remarks>Используется, например, что хранить ID клиента между сеансами работы программы</remarks>
	/// </summary>
	public interface IPersistStorage
	{
		/// <summary>Сохранить в хранилище</summary>
		void Store(string key, byte[] data);

		/// <summary>Считать из хранилища</summary>
		byte[] Retrieve(string key);
	}
}
