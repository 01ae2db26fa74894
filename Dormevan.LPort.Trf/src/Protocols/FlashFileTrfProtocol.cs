/*
 * Serves TRF protocol reads from a dump file instead of a live device. The constructor checks that
 * the file exists and loads it once as a FlashTrfBinaryDump, choosing plain XML or gzip by the
 * file extension. Every read then returns the stored bytes, whatever device, config, time range or
 * item arguments are passed. Writes and time operations throw NotSupportedException.
 */
using TorteBex.Library;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Dormevan.LPort.Trf.Protocols
{
	public class FlashFileTrfProtocol : ITrfProtocol
	{
		private FlashTrfBinaryDump dump;

		public FlashFileTrfProtocol(string filePath)
		{
			if (!File.Exists(filePath))
				throw new Exception($"Не найден файл '{filePath}'");

			this.dump = LoadDump(filePath);
		}

		static FlashTrfBinaryDump LoadDump(string filePath)
		{
			var ext = Path.GetExtension(filePath);
			// The match is exact and case-sensitive, so '.XML' or 'dump.xml.bak' falls to the
			// default branch and throws.
			switch (ext)
			{
				case ".xml":
					return XmlSerialization2.Load<FlashTrfBinaryDump>(filePath);
				case ".gz":
					return XmlSerialization2.LoadFromZip<FlashTrfBinaryDump>(filePath);
				default:
					throw new Exception("Неподдерживаемое расширение файла дампа: " + ext);
			}
		}

		public byte[] ReadConfiguration(ITrfSessionContext context)
		{
			// The configuration reply is rebuilt: the stored template and item bytes come first,
			// followed by a GETCFG_DATAORDER packet built from the stored item order, all
			// concatenated into one buffer.
			var configCommandsResult = LPortTrfParser.GetItemOrderBytes(dump.ConfigItemOrder);
			var configCommands = LPortTrfParser.UnparsePacket(new Packet
			{
				CommandId = CommandId.GETCFG_DATAORDER,
				Data = configCommandsResult,
			});
			return ArrayHlp2.Merge(new byte[][] { dump.ConfigTemplates, dump.ConfigItems, configCommands });
		}

		public byte[] ReadDaData(ITrfSessionContext context, int deviceId, int configId)
		{
			return this.dump.Da;
		}

		/// <summary>
		/// error is always null here; an unknown kind throws instead of being reported through it.
		/// </summary>
		public byte[] ReadHdaData(ITrfSessionContext context, int deviceId, int configId, HdaDataKind kind, DateTime startTime, DateTime endTime, int[] itemIds, out Exception error)
		{
			error = null;
			switch (kind)
			{
				case HdaDataKind.Statistics:
					return this.dump.Hda;
				case HdaDataKind.Journal:
					return this.dump.HdaJournals;
				default:
					throw new Exception("Неподдерживаемый HdaDataKind: " + kind);
			}
		}

		public byte[] WriteItems(ITrfSessionContext context, int deviceId, int configId, TrfItemValue[] itemValues, DeviceConfiguration deviceConfig)
		{
			throw new NotSupportedException();
		}

		public byte[] WriteParams(ITrfSessionContext context, int deviceId, int configId, TrfItemParamValue[] itemParamValues, DeviceConfiguration deviceConfig)
		{
			throw new NotSupportedException();
		}

		public void AdjustTime(TimeSpan delta, DateTime transmitTimestamp)
		{
			throw new NotSupportedException();
		}

		public DateTime GetTime(ITrfSessionContext context)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// The XmlRoot name TrfBinaryDump is the root element the dump file must carry; each public
	/// field maps to one element.
	/// </summary>
	[XmlRoot("TrfBinaryDump")]
	public class FlashTrfBinaryDump
	{
		public byte[] ConfigTemplates;

		public byte[] ConfigItems;

		public int[] ConfigItemOrder;

		public byte[] Da;

		public byte[] Hda;

		public byte[] HdaJournals;
	}
}
