/*
 * Sends one XML request to an LPort endpoint over a fresh TCP connection and reads the reply until
 * the server closes it, tracing every chunk. The reply bytes are decoded as UTF-8. A failure while
 * receiving becomes an LportPartialAnswerException carrying how many bytes had arrived.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorteBex.Library;
using Dormevan.LPort.Remote;

namespace Dormevan.LPort.OpcServer
{
    public class LPortChannelTcp : ILPort
    {
        string host;
        int port;

        public LPortChannelTcp(string urlString)
        {
            var uri = new Uri(urlString);
            host = uri.Host;
            port = uri.Port;

        }
        public string GetResponseXml(string requestXml)
        {
            // The socket is IPv4, so only the resolved IPv4 addresses are tried, in order.
            var ips = Array.FindAll(System.Net.Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
            string answerXml;
            
            using (var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                sock.Connect(ips, port);
                // This is set after connecting, so it governs only the reads: each Receive may
                // block up to one hour (3,600,000 ms) before throwing.
                sock.ReceiveTimeout = (int)TimeSpan.FromHours(1).TotalMilliseconds;
                TraceHlp2.Write("==Соединение открыто {0}, порт {1}", host, port);
                var send_bytes = Encoding.UTF8.GetBytes(requestXml);
                var len = sock.Send(send_bytes, SocketFlags.None);
                TraceHlp2.Write(String.Format("======Отослано {0} байт:\n{1}", len, Encoding.UTF8.GetString(send_bytes, 0, len)));
                using (var ms = new MemoryStream())
                {
                    try
                    {
                        var buf = new byte[4096];
                        int count;
                        // The loop ends only when Receive returns 0, meaning the peer has shut
                        // down its side. The reply has no length prefix, so the server must close
                        // the connection to finish a response.
                        do
                        {
                            count = sock.Receive(buf);
                            if (count >= 0)
                            {
                                TraceHlp2.Write(String.Format("======Получено {0} байт:\n{1}", count, Encoding.UTF8.GetString(buf, 0, count)));
                                ms.Write(buf, 0, count);
                            }
                        }
                        while (count > 0);
                        TraceHlp2.Write("======Все данные получены");

                    }
                    catch (Exception ex)
                    {
                        throw new LportPartialAnswerException(ms.ToArray().Length, ex);
                    }

                    answerXml = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            TraceHlp2.Write("==Соединение закрыто {0}, порт {1}", host, port);
            return answerXml;
        }
    }

    public class LportPartialAnswerException : Exception
    {
        public int AnswerLength;
        public LportPartialAnswerException(int length, Exception innerException)
            : base(String.Format("Частичный ответ: {0} байт", length), innerException)
        {
            AnswerLength = length;
        }
    }
}
