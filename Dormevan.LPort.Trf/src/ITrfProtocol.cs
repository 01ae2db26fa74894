/*
 * Contract for one TRF data source: reading configuration, Da and Hda data as raw byte arrays,
 * writing item values and parameters, and reading or adjusting device time.
 */
using System;

namespace Dormevan.LPort.Trf
{
	public interface ITrfProtocol
	{
		byte[] ReadConfiguration(ITrfSessionContext context);
		byte[] ReadDaData(ITrfSessionContext context, int deviceId, int configId);
		/// <summary>
		/// This is the only member here that reports failure through an out Exception as well as
		/// its return value.
		/// </summary>
		byte[] ReadHdaData(ITrfSessionContext context, int deviceId, int configId, HdaDataKind kind, DateTime startTime, DateTime endTime, int[] itemIds, out Exception error);
		byte[] WriteItems(ITrfSessionContext context, int deviceId, int configId, TrfItemValue[] itemValues, DeviceConfiguration deviceConfig);
		byte[] WriteParams(ITrfSessionContext context, int deviceId, int configId, TrfItemParamValue[] itemParamValues, DeviceConfiguration deviceConfig);
		void AdjustTime(TimeSpan delta, DateTime transmitTimestamp);
		DateTime GetTime(ITrfSessionContext context);
	}
}
