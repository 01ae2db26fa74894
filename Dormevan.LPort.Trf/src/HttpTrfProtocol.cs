/*
 * Implements a read-only device protocol over HTTP or HTTPS. Each read appends a path to a fixed
 * scheme, host and port prefix and downloads the response body with a web client, optionally
 * requesting gzip and decompressing it. Configuration and current-data reads log the received
 * packets and let download failures propagate, while historical reads trace failures raised during
 * copying and return them through an out parameter. Device time is parsed from a current-data
 * response; adjusting it sends the offset in whole seconds, and both write operations always
 * throw.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

using TorteBex.Library;

namespace Dormevan.LPort.Trf
{
    public class HttpTrfProtocol : ITrfProtocol
    {
        public HttpTrfProtocol(string host, int port, bool useCompression, bool isHttps, ICredentials credentials)
        {
            // With HTTPS, the loopback address is replaced by "localhost" before the prefix is
            // built, so requests use the host name rather than the IP.
            if (isHttps && host == "127.0.0.1")
                host = "localhost";

            this.host = host;
            this.port = port;
            this.useCompression = useCompression;
            if (isHttps)
                httpRequestPrefix = $"https://{host}:{port}/";
            else
                httpRequestPrefix = $"http://{host}:{port}/";
            this.credentials = credentials;
        }

        public string Host => host;
        public int Port => port;

        public byte[] ReadConfiguration(ITrfSessionContext context)
        {
            return GetTrfResponse(httpRequestPrefix + "config");
        }

        /// <summary>
        /// The device and configuration ids are not sent, so the same "da" URL is requested
        /// whatever ids are passed.
        /// </summary>
        public byte[] ReadDaData(ITrfSessionContext context, int deviceId, int configId)
        {
            return GetTrfResponse(httpRequestPrefix + "da");
        }

        public byte[] ReadHdaData(ITrfSessionContext context, int deviceId, int configId, HdaDataKind kind, DateTime startTime, DateTime endTime, int[] itemIds, out Exception error)
        {
            // Times use the sortable "s" format, and item ids are comma-joined, so ids {3, 7} give
            // "items=3,7". Only the Journal kind selects the "hda_journal" path; every other kind
            // uses "hda".
            string requestUri = httpRequestPrefix +
                                string.Format("{0}?from={1:s}&to={2:s}&items={3}",
                                    kind == HdaDataKind.Journal ? "hda_journal" : "hda",
                                    startTime, endTime,
                                    itemIds.Select(itemId => itemId.ToString()).JoinToString(","));
            return DownloadData(requestUri, out error);
        }

        public byte[] WriteItems(ITrfSessionContext context, int deviceId, int configId, TrfItemValue[] itemValues, DeviceConfiguration deviceConfig)
        {
            throw new NotImplementedException("Запись значений в прибор по протоколу HTTP не поддерживается. Попробуйте использовать другой протокол связи.");
        }

        public byte[] WriteParams(ITrfSessionContext context, int deviceId, int configId, TrfItemParamValue[] itemParamValues, DeviceConfiguration deviceConfig)
        {
            throw new NotImplementedException("Запись значений в прибор по протоколу HTTP не поддерживается. Попробуйте использовать другой протокол связи.");
        }

        public void AdjustTime(TimeSpan delta, DateTime transmitTimestamp)
        {
            // The cast truncates toward zero, so a delta of -2.7 seconds sends "-2". The value is
            // sent as a bare query string with no parameter name.
            string requestUri = httpRequestPrefix + $"scgi/adjtime?{(int)delta.TotalSeconds}";
            DownloadData(requestUri);
        }

        public DateTime GetTime(ITrfSessionContext context)
        {
            // The time comes from the same "da" response used for current data. If no timestamp
            // can be parsed, this throws instead of returning a default.
            DateTime? timestamp = LPortTrfParser.ParseResponseTimeStamp(GetTrfResponse(httpRequestPrefix + "da"));
            if (timestamp == null)
                throw new Exception("Не удалось получить время");

            return timestamp.Value;
        }

        private byte[] GetTrfResponse(string requestUri)
        {
            byte[] data = DownloadData(requestUri);
            LPortTrfBridge.LogPackets("Получены ТРФ пакеты", data);
            return data;
        }

        private byte[] DownloadData(string requestUri)
        {
            return DownloadData(requestUri, true, out _);
        }

        private byte[] DownloadData(string requestUri, out Exception error)
        {
            return DownloadData(requestUri, false, out error);
        }

        /// <summary>
        /// The throwOnError flag only covers copying the body. Exceptions from opening the request
        /// happen outside the try block and propagate in both modes.
        /// </summary>
        private byte[] DownloadData(string requestUri, bool throwOnError, out Exception error)
        {
            MemoryStream result = new MemoryStream();
            error = null;
            using (var client = new TunableWebClient(TimeSpan.FromMinutes(10)))
            {
                if (useCompression)
                    client.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip");
                if (credentials != null)
                    client.Credentials = credentials;

                using (Stream source = OpenDataStream(client, requestUri))
                {
                    try
                    {
                        source.CopyStream(result);
                    }
                    catch (Exception ex)
                    {
                        if (throwOnError)
                            throw;
                        else
                        {
                            TraceHlp2.WriteException(ex);
                            error = ex;
                        }
                    }
                }
            }

            // When a copy error is swallowed, the returned array holds only the bytes copied
            // before the failure.
            return result.ToArray();
        }

        private static Stream OpenDataStream(WebClient client, string requestUri)
        {
            Stream source = client.OpenRead(requestUri);
            // Only "gzip" is recognised, compared case-insensitively. It is wrapped in a
            // decompressing stream whose disposal also closes the underlying response stream.
            string contentEncoding = client.ResponseHeaders[HttpResponseHeader.ContentEncoding].OrDefault("").ToLowerInvariant();
            if (contentEncoding == "gzip")
                return new GZipStream(source, CompressionMode.Decompress);
            
            return source;
        }

        private string host;
        private int port;

        /// <summary>
        /// Built once in the constructor and ending in a slash, so request paths are appended
        /// directly.
        /// </summary>
        private string httpRequestPrefix;

        private bool useCompression;

        private ICredentials credentials;
    }
}
