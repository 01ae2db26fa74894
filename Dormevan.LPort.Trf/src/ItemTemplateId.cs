/*
 * Numeric identifiers for templates and data items, grouped into ranges.
 */
namespace Dormevan.LPort.Trf
{
	enum ItemTemplateId
	{
		ITMP_EMPTY = 0, // 2 bytes: (uint16)id
		/// <summary>
		/// TPFIRST and TpMain share the value 1, so they are aliases that both mark the start of
		/// the template range.
		/// </summary>
		TPFIRST = 1,
		TpMain = 1,
		TelephonModem = 2,
		RadioModem = 3,
		ColdWaterPumps = 4,
		CircularPumps = 5,
		ExtFeedPumps = 6,
		TpHotWater = 7,
		TpHeater = 8,
		TpLimHeater = 9,
		TpPress = 10,
		TpVentilationInputReg = 11,
		TpVentilationInput = 12,
		TpVentilationOutput = 13,
		BoilerControl = 14,
		TDoorWDG = 15,
		TGrp89 = 16,
		IndGroup = 17,
		MixingDTPumps = 18,
		TeploCounter = 19,
		PulseCounter = 20,
		InputVentilation = 21,
		OutputVentilation = 22,
		GrpDiscrSens = 23,
		TpHeatCalc = 24, // для КПТ СПГ-761
		TpWaterCalc = 25, // для КПТ СПГ-761
		TpHeatCalcHolder = 26, // для КПТ СПГ-761
		TpElectroCalc = 27, // для КПТ СПГ-761
		TpMasterTRF = 28, // Сводный шаблон для "ПРАКТИКА М.83"
		TpMainEx = 29,
		/// <summary>
		/// TPLAST, 999, is the upper bound of the template range; the template members actually
		/// listed stop at 29.
		/// </summary>
		TPLAST = 999,
         

		/// <summary>
		/// Item identifiers start at 1000, above TPLAST, and are spread over separate blocks such
		/// as 1500, 2000, 4000, 5000, 6000 and 10000.
		/// </summary>
		ItemEkm = 1000,
		ItemKoncevik = 1001,
		ItemRks = 1002,
		ItemPress = 1003,
		ItemTemperature = 1004,
		ItemConsumption = 1005,
		ItemConsumptionTonn = 1006,
		ItemConsumptionElectroPower = 1007,
		ItemTeploPower = 1008,
		ItemConsumptionSumm = 1009,
		ItemKSUContakts = 1010,
		ItemAnalogSwitch = 1011,
		ItemEnergy = 1012, // double
		ItemPower = 1013, // FLOAT4
		ItemPowerCalorie = 1014, // FLOAT4
		ItemTemperatureTC = 1015, // FLOAT4
		ItemConsumptionTC = 1016, // FLOAT4
		ItemVolume = 1017, // FLOAT4
		ItemConsumptionADC = 1018, // FLOAT4
		ItemConsumptionTCTonn = 1019, // FLOAT4
		ItemPressTC = 1020, // FLOAT4
		
		
		ItemKPower = 1500,
		ItemVoltage = 1501,
		ItemCurrent = 1502,
		ItemFrequency = 1503,
		ItemElCntStatus = 1504, // Структура POINT_STATUS_EL_CNT_INFO (7 бит+4*3)
		ItemTCStatus = 1505, // Структура POINT_STATUS_TC_INFO (7 бит+3*3+11+3*1)
		
		ItemPump = 2000,
		ItemValve = 2001,
		ItemPumpValve = 2002,
		ItemKotelPump = 2003,
		ItemKnob = 2004,
		ItemCattle2 = 2005,
		
		ItemSupply = 4000,
		ItemDirTemperature = 5000,
		ItemDeviationTemperature = 5001,
		ItemDirPressure = 5002,
		ItemDeviationPressure = 5003,
		
		ItemMean = 6000,
		ItemMinMax = 6001,
		ItemPercent = 6002,
		ItemDateTime = 6003,
		ItemCounter = 6004,
		ItemErrList = 6005,
		ItemManager = 10000,

		/// <summary>
		/// 0x8000 is 32768, which is bit 15 alone. It and TTMP_END, 0x8001, lie above every other
		/// member, so a plain comparison can tell them apart from template and item ids.
		/// </summary>
		ItemBlockId = 0x8000,//<<15
		TTMP_END = 0x8001,//<<15+1
	}
}
