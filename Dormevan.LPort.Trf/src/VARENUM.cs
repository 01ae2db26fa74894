namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Коды типов значений TRF (те же числа, что VarType в TrfReader); массив - флаг VT_BYREF или VT_BYINDEX, тип элемента - в младшем байте.
	/// </summary>
	public enum VARENUM
	{
		VT_I2 = 2,
		VT_I4 = 3,
		VT_R4 = 4,
		VT_R8 = 5,
		VT_DATE = 7,
		VT_I1 = 16,
		VT_UI1 = 17,
		VT_UI2 = 18,
		VT_UI4 = 19,
		VT_VERSIONED_STREAM = 73, // время, uint секунд от 1980 года
		VT_BITFIELD = 80, // BCD, один байт
		VT_BYINDEX = 0x0800,
		VT_BYREF = 0x4000,
		/// <summary>
		/// Example: VT_BYREF | VT_R8 is 0x4005; masking with 0xFF gives 5, which is VT_R8.
		/// </summary>
		VT_TYPEMASK_TRF = 0xFF,
	}

	/// <summary>
	/// Уровень важности события параметра; от Sos и выше прибор шлет SOS.
	/// </summary>
	public enum EventLevel : byte
	{
		Sos = 6,
	}
}
