namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Byte-sized because XidFrame writes each id as one byte. These are device command codes;
	/// don't renumber.
	/// </summary>
	enum XidCommandId : byte
	{
		SetSosPhone_Legacy = 0x61,		// <Номер 1>;<Номер 2>;<Номер 3> (номера - старого формата uint32)
		SyncTime = 0x62,
		SetSosPhone = 0xC5,			    // <Номер 1>;<Номер 2>;<Номер 3> (номера - строковые, dual tone)
		SetSelfPhone = 0xC6,	        // <Номер1>
		SetTime_WithArchiveReset = 0xE2	// установка времени с перезапуском посуточных архивов
	}
}
