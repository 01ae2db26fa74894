namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Действия с временным хранилищем данных
	/// <remarks>Используется для связи между компонентами одного процесса</remarks>
	/// </summary>
	public interface IRuntimeStorage
	{
		/// <summary>Сохранить в хранилище</summary>
		void Store(string key, object obj);

		/// <summary>Считать из хранилища</summary>
		object Retrieve(string key);
	}
}
