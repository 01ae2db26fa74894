namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Вид данных, отображаемый в HDA
	/// </summary>
	public enum HdaDataKind
	{
		/// <summary>Статистика</summary>
		Statistics,
		/// <summary>Журналы</summary>
		Journal,
		/// <summary>
		/// Alias with the same underlying value as Statistics, so both names compare equal.
		/// </summary>
		Stat = Statistics,
	}
}
