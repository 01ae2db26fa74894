namespace Dormevan.LPort.Trf
{
	/// <summary>
	/// Тип данных отдельного поля блока данных
	/// </summary>
	public enum BlockTemplateValueType
	{
				/// <summary>
				/// The numbers are wire codes; don't renumber.
				/// </summary>
				Float	= 0, //!< Single, число с плавающей точкой
				Int		= 1, //!< Int, целое число со знаком
				UInt	= 2, //!< UInt	целое число без знака
				Bool	= 3, //!< Boolean	логический тип
				TDateTime = 4, //!< Double	дата и время
				/// <summary>
				/// For example, SIZE 5 takes 2 + 5 = 7 bytes on the wire.
				/// </summary>
				ByteArray	 = 5, //!< поле, задающее размер массива байт. Всегда идущее после поля ByteArray следующее поле - массив байт, размер которого равен значению первого.
					// имеет тип: первые 2 байта - значение SIZE, далее ""SIZE"" байт. 
					// используется для передачи данных типа  String (вддд - строка фиксированную длину), НМЭА, ASCII, TPARAM. 
					// в протоколах персонала (TRTPersonal и наследники) не используется - там имеется отдельная поддержка строковых данных.
	};
}
