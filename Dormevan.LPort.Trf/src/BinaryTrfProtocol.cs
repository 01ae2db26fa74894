/*
 * Builds binary TRF requests with LPortTrfParser, sends them over the injected IBinaryChannel and
 * returns the response bytes, or parsed values for identifiers and time. Every exchange goes
 * through GetTrfResponseData, which first sets the channel's read timeout if the channel supports
 * one. The timeout therefore stays on the shared channel and is reset before each request. Data
 * reads use a shorter timeout so that a silent device can be checked for changed identifiers. Time
 * adjustment is the one operation that bypasses requests and writes a LAPB XID frame to the stream
 * beneath the channel.
 */
using System;
using System.Linq;
using System.Text;
using TorteBex.Library;
using Dormevan.IO.Lapb;
using System.IO;
using Dormevan.LPort.Channels;

namespace Dormevan.LPort.Trf
{
    public class BinaryTrfProtocol : ITrfProtocol
    {
        /// <summary>
        /// Every request and response goes through this channel. AdjustTime also unwraps it to
        /// reach the underlying LAPB stream.
        /// </summary>
        public readonly IBinaryChannel Channel;

        public BinaryTrfProtocol(IBinaryChannel channel)
        {
            Channel = channel;
        }

        public byte[] ReadConfiguration(ITrfSessionContext context)
        {
            byte[][] requestsData = LPortTrfParser.UnparseConfigRequest();
            return GetTrfResponseData(context, requestsData);
        }

        /// <summary>
        /// Any error from the exchange, including an identifier-change exception, reaches the
        /// caller as a thrown exception.
        /// </summary>
        public byte[] ReadDaData(ITrfSessionContext context, int deviceId, int configId)
        {
            byte[][] requestsData = LPortTrfParser.UnparseDaRequest(deviceId, configId);

            Exception error;
            byte[] result = GetDataResponse(context, deviceId, configId, requestsData, out error);
            if (error != null)
                throw error;

            return result;
        }

        /// <summary>
        /// Unlike ReadDaData, this reports failures through error and does not throw. An exception
        /// raised while sending is caught and returned as error along with an empty array.
        /// </summary>
        public byte[] ReadHdaData(ITrfSessionContext context, int deviceId, int configId, 
            HdaDataKind kind, DateTime startTime, DateTime endTime, int[] itemIds, out Exception error)
        {
            byte[][] requestsData = LPortTrfParser.UnparseHdaRequest(deviceId, configId, kind, startTime, endTime, itemIds);
            try
            {
                return GetDataResponse(context, deviceId, configId, requestsData, out error);
            }
            catch (Exception ex)
            {
                error = ex;
                return Array<byte>.Empty;
            }
        }

        /// <summary>
        /// Sends with the 30-second timeout. An error is passed back through error, not thrown,
        /// unless the identifier check below finds a change.
        /// </summary>
        private byte[] GetDataResponse(ITrfSessionContext context, int deviceId, int configId, byte[][] requestsData, out Exception error)
        {
            byte[] result = GetTrfResponseData(context, requestsData, suspectIdChangeReadTimeout, out error);
            // A timeout with no bytes at all suggests the device's configuration may have changed.
            // A partial response that then times out skips this check.
            if ((error is TimeoutException) && (result.Length == 0))
            {
                TraceHlp2.Write("Прибор не отвечает - возможно сменилась его конфигурация. Проверяем идентификаторы...");

                int newId, newConfigId;
                // This follow-up request uses the three-minute timeout and throws on its own
                // failure.
                ReadIds(context, out newId, out newConfigId);
                if ((newId != deviceId) || (newConfigId != configId))
                {
                    throw (new Exception(string.Format("Изменились идентификаторы прибора. Были {0}:{1}, стали {2}:{3}",
                        deviceId, configId, newId, newConfigId)));
                }
            }
            // If the identifiers match, the empty result is returned with the TimeoutException
            // still in error.
            return result;
        }

        /// <summary>
        /// Asks with device and config identifiers of zero and reads the current identifiers from
        /// the first packet of the reply. It throws if no packet arrives or if that packet has a
        /// different command id.
        /// </summary>
        private void ReadIds(ITrfSessionContext context, out int deviceId, out int configId)
        {
            byte[] request = LPortTrfParser.UnparsePacket(new Packet()
            {
                CommandId = CommandId.GETCFG_DATAORDER,
                DeviceId = 0, ConfigId = 0, TimeStamp = DateTime.UtcNow,
            });
            byte[][] requestsData = new byte[][] { request };
            Packet[] packets = LPortTrfParser.ParseResponse(GetTrfResponseData(context, requestsData));
            if (packets.Length < 1)
            {
                throw (new Exception("В ответе ожидалось не менее 1 пакета, а пришло " + packets.Length.ToString()));
            }
            LPortTrfParser.CheckPacketCommandId(packets[0], CommandId.GETCFG_DATAORDER);
            deviceId = packets[0].DeviceId;
            configId = packets[0].ConfigId;
        }

        public byte[] WriteItems(ITrfSessionContext context, int deviceId, int configId, TrfItemValue[] itemValues, DeviceConfiguration deviceConfig)
        {
            byte[][] requestsData = LPortTrfParser.UnparseWriteItemsRequest(deviceId, configId, itemValues, deviceConfig);
            return GetTrfResponseData(context, requestsData);
        }

        public byte[] WriteParams(ITrfSessionContext context, int deviceId, int configId, TrfItemParamValue[] itemParamValues, DeviceConfiguration deviceConfig)
        {
            byte[][] requestsData = LPortTrfParser.UnparseWriteItemParamsRequest(deviceId, configId, itemParamValues, deviceConfig);
            return GetTrfResponseData(context, requestsData);
        }

        /// <summary>
        /// The three-minute timeout applies to ordinary requests. The 30-second one applies only to
        /// data reads, where a timeout triggers the identifier check.
        /// </summary>
        private static readonly TimeSpan commonReadTimeout = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan suspectIdChangeReadTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// This throwing wrapper is used by configuration reads, writes, ReadIds and GetTime.
        /// </summary>
        internal byte[] GetTrfResponseData(ITrfSessionContext context, byte[][] requestsData)
        {
            Exception error;
            byte[] response = GetTrfResponseData(context, requestsData, commonReadTimeout, out error);
            if (error != null)
                throw error;
            return response;
        }

        private byte[] GetTrfResponseData(ITrfSessionContext context, byte[][] requestsData, TimeSpan timeout, out Exception error)
        {
            // Channels without timeout support, or with CanTimeout false, keep whatever read
            // timeout they already had.
            if (Channel is IBinaryChannel_WithTimeout)
            {
                IBinaryChannel_WithTimeout timeoutChannel = (IBinaryChannel_WithTimeout)Channel;
                if (timeoutChannel.CanTimeout)
                    timeoutChannel.ReadTimeout = timeout;
            }

            // Only the leading non-null responses are kept. For responses [a, null, c], only a is
            // used even though c arrived, and Merge combines the kept arrays into the returned
            // bytes. Any exchange error is still passed out through error alongside these bytes.
            byte[] result = Channel
                .GetResponses(context, requestsData, out error)
                .Select(x => x.data)
                .ToArray()
                .TakeWhile(response => response != null) // вернуть все ответы, которые успели получить
                .ToArray()
                .Merge();

            LPortTrfBridge.LogPackets("Получены ТРФ пакеты", result);
            return result;
        }

        /// <summary>
        /// Синхронизирует внутреннее время прибора с UniPortal-ом.
        /// </summary>
        /// <remarks>
        /// Никаких запросов домену прибора не посылает, а использует сообщение <see cref="Dormevan.IO.Lapb.XidFrame"/>.
        /// Если связь по данному каналу не поддерживает отправку пакетов LAPB, будет выброшено исключение!
        /// </remarks>
        public void AdjustTime(TimeSpan delta, DateTime transmitTimestamp)
        {
            // A null stream means the channel is not a BaseBinaryChannel, or has no
            // LapbConnectionStream under its wrappers.
            var stream = GetLapbStream();
            if (stream == null)
                throw new Exception("Не поддерживается подстройка времени для данного вида связи");

            // The frame carries only the transmit timestamp, converted by ToPraktikaTime. It is
            // sent on the stream directly, with no response read.
            XidFrame frame = new XidFrame();
            frame.Add_SyncTime(LPortTrfParser.ToPraktikaTime(transmitTimestamp));
            var buffer = frame.GetBytes();
            stream.SendXidFrame(buffer, 0, buffer.Length);
        }

        private LapbConnectionStream GetLapbStream()
        {
            var baseChannel = Channel as BaseBinaryChannel;
            if (baseChannel == null)
                return null;

            Stream stream = baseChannel.BaseStream;
            // Unwraps nested StreamWrapper layers until a non-wrapper stream is reached.
            while (stream is StreamWrapper)
                stream = ((StreamWrapper)stream).BaseStream;
            return stream as LapbConnectionStream;
        }

        /// <summary>
        /// Sends the same zero-identifier GETCFG_DATAORDER request as ReadIds but returns the first
        /// packet's TimeStamp. It throws on an empty reply or a mismatched command id.
        /// </summary>
        public DateTime GetTime(ITrfSessionContext context)
        {
            byte[] request = LPortTrfParser.UnparsePacket(new Packet()
            {
                CommandId = CommandId.GETCFG_DATAORDER,
                DeviceId = 0, ConfigId = 0, TimeStamp = DateTime.UtcNow,
            });
            byte[][] requestsData = new byte[][] { request };
            Packet[] packets = LPortTrfParser.ParseResponse(GetTrfResponseData(context, requestsData));
            if (packets.Length < 1)
            {
                throw (new Exception("В ответе ожидалось не менее 1 пакета, а пришло " + packets.Length.ToString()));
            }
            LPortTrfParser.CheckPacketCommandId(packets[0], CommandId.GETCFG_DATAORDER);
            return packets[0].TimeStamp;
        }
    }
}
